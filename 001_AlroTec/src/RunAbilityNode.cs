using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    /// <summary>
    /// Run an ability — make a unit use an ability mid-run, by a name from the ability list.
    /// </summary>
    /// <remarks>
    /// Game abilities are handed to the game ability cache. Ability components either run the
    /// ConditionalEvent events already on the unit that belong to an ability node of that name,
    /// or spawn a fresh copy of the ability under the unit and run its events there. A spawned
    /// copy can be removed a few seconds after running.
    /// </remarks>
    public class RunAbilityNode : IDK.NodeScripts.IBehaviorNode
    {
        /// <summary>
        /// Reads the pick, waits, runs on each target, then always pulses connection 0, even when
        /// nothing ran.
        /// </summary>
        public override IEnumerator RunNode(IDK.SavedNode savedNode, Landfall.TABS.Unit unit, List<IDK.Node.Connection> connections, string[] fields, IDK.NodeRunner nodeRunner)
        {
            string abilityName; bool useGame;
            RunAbilitySelection.Read(fields, out abilityName, out useGame);
            float delay    = X.Num(fields, 1, 0f);
            string runOn   = X.Get(fields, 2, "Self (the unit with this ability)");
            string triggerMode = X.Get(fields, 3, X.AbilityTriggerModes[0]);
            string equipMode   = X.Get(fields, 4, "Use the one on the unit (or spawn if missing)");
            string cleanupMode = X.Get(fields, 5, "Keep it on the unit");

            // A zero or negative delay runs in the same frame.
            if (delay > 0f) yield return new WaitForSeconds(delay);

            // Game abilities are run through the game ability cache.
            if (useGame)
            {
                // Any runOn value other than the exact self label uses the connected targets.
                Unit[] gameTargets = runOn == "Self (the unit with this ability)" ? X.Self(unit) : X.TargetUnits(connections, unit);
                int gameWork = 0;
                for (int gi = 0; gi < gameTargets.Length; gi++)
                {
                    // The summed counts make the warning fire only when no target took the
                    // ability.
                    if (gameTargets[gi] != null) gameWork += GameAbilityCache.Run(gameTargets[gi], abilityName);
                }
                if (gameWork == 0) Debug.LogWarning("(RunAbilityNode) game ability \"" + abilityName + "\" could not be applied.");
                yield return IDK.Utility.TriggerConnection(savedNode, nodeRunner, 0);
                // Game abilities never fall through to the component path below.
                yield break;
            }

            // An empty name means no pick, and the node still pulses so the graph goes on.
            if (string.IsNullOrEmpty(abilityName))
            {
                Debug.LogWarning("(RunAbilityNode) no ability selected.");
                yield return IDK.Utility.TriggerConnection(savedNode, nodeRunner, 0);
                yield break;
            }

            Unit[] targets = runOn == "Self (the unit with this ability)" ? X.Self(unit) : X.TargetUnits(connections, unit);
            // A prefix match, so any label starting with "Run it now" counts. Every other label
            // uses TurnOnEvent instead of DoMovesAndContinuousEvent.
            bool runNow = triggerMode.StartsWith("Run it now");
            bool spawnFresh = equipMode == "Always spawn a fresh copy";
            bool destroyAfter = cleanupMode == "Remove it after running";
            int done = 0;

            for (int i = 0; i < targets.Length; i++)
            {
                Unit t = targets[i];
                if (t == null) continue;

                // Events already on the unit are tried first. A copy is spawned only when none of
                // them ran.
                if (!spawnFresh)
                {
                    int ran = RunEquipped(t, abilityName, runNow);
                    if (ran > 0) { done += ran; continue; }
                }

                int spawned = RunSpawned(t, abilityName, runNow, destroyAfter, nodeRunner);
                // RunSpawned returns 1 once a copy is scheduled, before its events run, so done
                // counts spawns there, not events.
                done += spawned;
            }

            if (done == 0)
            {
                Debug.LogWarning("(RunAbilityNode) ability \"" + abilityName + "\" was not found and could not be created. Check the name matches an entry in the ability list.");
            }

            yield return IDK.Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }

        /// <summary>
        /// Run the ConditionalEvent events on the unit that belong to an ability node of this name.
        /// </summary>
        private static int RunEquipped(Unit t, string abilityName, bool runNow)
        {
            int ran = 0;
            // includeInactive is true, so events on disabled children run too.
            ConditionalEvent[] all = t.GetComponentsInChildren<ConditionalEvent>(true);
            for (int ci = 0; ci < all.Length; ci++)
            {
                ConditionalEvent ce = all[ci];
                if (ce == null || ce.events == null) continue;
                // Only the ones this ability brought.
                if (!BelongsTo(ce, abilityName)) continue;

                for (int e = 0; e < ce.events.Length; e++)
                {
                    if (ce.events[e] == null) continue;
                    // A throwing event is logged and skipped so the rest still run. Only events
                    // that did not throw are counted.
                    try
                    {
                        if (runNow) ce.DoMovesAndContinuousEvent(e); else ce.TurnOnEvent(e);
                        ran++;
                    }
                    catch (Exception exc) { Debug.Log("(RunAbilityNode) event " + e + " failed: " + exc); }
                }
            }
            return ran;
        }

        /// <summary>
        /// Spawn the ability's node scene as an object under the target and run its events.
        /// </summary>
        private static int RunSpawned(Unit t, string abilityName, bool runNow, bool destroyAfter, IDK.NodeRunner nodeRunner)
        {
            Dictionary<string, GameObject> map = IDK.Main.abilites;
            if (map == null || map.Count == 0) return 0;

            IDK.NodeScene scene = null;
            foreach (KeyValuePair<string, GameObject> pair in map)
            {
                // The first case-insensitive key match decides. If that entry has no runner or
                // scene, 0 is returned.
                if (!string.Equals(pair.Key, abilityName, StringComparison.OrdinalIgnoreCase) || pair.Value == null) continue;
                IDK.NodeRunner runner = pair.Value.GetComponent<IDK.NodeRunner>();
                if (runner != null && runner.nodeScene != null) scene = runner.nodeScene;
                break;
            }
            if (scene == null) return 0;

            GameObject go = X.CreateAbilityObject(scene);
            if (go == null) return 0;
            // worldPositionStays is false and the local pose is zeroed, so the copy sits at the
            // unit's origin with its rotation.
            go.transform.SetParent(t.transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;

            // The events are driven from the caller's runner. Without one, the copy stays parented
            // but its events are not run.
            if (nodeRunner != null) nodeRunner.StartCoroutine(DriveSpawned(go, runNow, destroyAfter));
            return 1;
        }

        private static IEnumerator DriveSpawned(GameObject go, bool runNow, bool destroyAfter)
        {
            // Let Awake/Start settle before running the events.
            yield return null;
            yield return null;
            // The copy may have been destroyed with its unit during the two frames.
            if (go == null) yield break;

            ConditionalEvent[] all = go.GetComponentsInChildren<ConditionalEvent>(true);
            for (int ci = 0; ci < all.Length; ci++)
            {
                ConditionalEvent ce = all[ci];
                if (ce == null || ce.events == null) continue;
                // Null events are not skipped here. A throw from one is caught per event.
                for (int e = 0; e < ce.events.Length; e++)
                {
                    try
                    {
                        if (runNow) ce.DoMovesAndContinuousEvent(e);
                        else ce.TurnOnEvent(e);
                    }
                    catch (Exception exc) { Debug.Log("(RunAbilityNode) spawned event " + e + " failed: " + exc); }
                }
            }

            // Remove the spawned copy a few seconds after running, when asked to.
            if (destroyAfter)
            {
                // The 3 seconds count from when the events were started, not from when they
                // finish.
                yield return new WaitForSeconds(3f);
                if (go != null) UnityEngine.Object.Destroy(go);
            }
        }

        /// <summary>True when this ConditionalEvent sits inside an ability node of abilityName.</summary>
        private static bool BelongsTo(ConditionalEvent ce, string abilityName)
        {
            // Searches upward, inactive parents included, so an event nested deeper under the
            // ability node still matches by scene name.
            IDK.NodeRunner[] owners = ce.GetComponentsInParent<IDK.NodeRunner>(true);
            if (owners == null) return false;
            for (int i = 0; i < owners.Length; i++)
            {
                IDK.NodeScene scene = owners[i] != null ? owners[i].nodeScene : null;
                if (scene != null && string.Equals(scene.sceneName, abilityName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
