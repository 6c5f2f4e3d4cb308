/*
 * Builds the ability selector menu from code once its scene is active, and admits only one entry
 * into it at a time. The EnterNodeChanger prefix asks AcSelectorTransitionGate for a ticket. A
 * second entry while one is pending is skipped unless the pending one is at least ten seconds old.
 * Build waits for the selector scene, binds the navigation buttons once, then clones the "Ability"
 * template into one row per entry of Main.nodeScenes, keeping its progress in an
 * AcSelectorBuildState on the scene's first root. Build and Guard hand their ticket to Gate.Finish
 * on their exit paths, and only the newest ticket clears the pending flag. A separate prefix skips
 * UCU.Main.MoveTo while the selector is active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using IDK;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AlroTec
{
    /// <summary>
    /// Per-scene build bookkeeping kept on the selector scene's first root; when that object is
    /// destroyed, OnDestroy removes the listeners the build added.
    /// </summary>
    public sealed class AcSelectorBuildState : MonoBehaviour
    {
        /// <summary>
        /// Building and BuildTicket mark an unfinished build and which ticket owns it. Ready is set
        /// only after every row was attempted, and NavigationBound stops navigation listeners being
        /// added twice.
        /// </summary>
        internal bool Building;
        internal bool Ready;
        internal bool NavigationBound;
        internal int BuildTicket;
        internal readonly List<Action> Unbind = new List<Action>();

        void OnDestroy()
        {
            foreach (Action action in Unbind)
            {
                // Each removal runs on its own so that one failure does not skip the rest.
                try { action(); }
                catch (Exception exception)
                {
                    if (AlroTecPlugin.Log != null)
                        AlroTecPlugin.Log.LogWarning(
                            "Selector listener cleanup: " + exception.Message);
                }
            }
            Unbind.Clear();
        }
    }

    internal static class AcSelectorRuntime
    {
        internal const string SceneName = "Ability Selector";
        internal static readonly AcSelectorTransitionGate Gate =
            new AcSelectorTransitionGate();
        /// <summary>
        /// Private StreamedSceneManager members reached by reflection; each may be null if the
        /// member is absent, which Invoke and BindNavigation check for.
        /// </summary>
        private static readonly FieldInfo DeleteButton = AccessTools.Field(
            typeof(StreamedSceneManager), "butto");
        private static readonly MethodInfo MoveMenu = AccessTools.Method(
            typeof(StreamedSceneManager), "MoveMenu", new[] { typeof(NodeScene) });
        private static readonly MethodInfo Guides = AccessTools.Method(
            typeof(StreamedSceneManager), "EnterGuides");
        private static readonly MethodInfo Units = AccessTools.Method(
            typeof(StreamedSceneManager), "EnterUnitAbilites");

        /// <summary>
        /// Steps the inner enumerator by hand because C# forbids a yield inside a try that has a
        /// catch. An exception from MoveNext ends the loop and releases the ticket. The finally
        /// disposes the inner enumerator and calls Finish again, which at most sets Pending false a
        /// second time.
        /// </summary>
        internal static IEnumerator Guard(IEnumerator inner, int ticket)
        {
            try
            {
                while (true)
                {
                    bool next;
                    try { next = inner.MoveNext(); }
                    catch (Exception exception)
                    {
                        Gate.Finish(ticket);
                        AlroTecPlugin.Log.LogError(
                            "Selector initialization failed: " + exception);
                        break;
                    }
                    if (!next) break;
                    yield return inner.Current;
                }
            }
            finally
            {
                IDisposable disposable = inner as IDisposable;
                // The nested finally releases the ticket even when Dispose throws.
                try { if (disposable != null) disposable.Dispose(); }
                finally { Gate.Finish(ticket); }
            }
        }

        /// <summary>
        /// Flattens every object under the roots, inactive ones included, into a lookup by name.
        /// The first object seen with a name wins, so later objects with the same name cannot be
        /// found by name.
        /// </summary>
        private static Dictionary<string, GameObject> ReadScene(GameObject[] roots)
        {
            Dictionary<string, GameObject> objects =
                new Dictionary<string, GameObject>(StringComparer.Ordinal);
            foreach (GameObject root in roots)
            {
                if (root == null)
                    continue;
                Transform[] all = root.GetComponentsInChildren<Transform>(true);
                foreach (Transform transform in all)
                    if (transform != null &&
                        !objects.ContainsKey(transform.name))
                        objects.Add(transform.name, transform.gameObject);
            }
            return objects;
        }

        private static GameObject Get(Dictionary<string, GameObject> objects,
            string name)
        {
            GameObject result;
            return objects.TryGetValue(name, out result) ? result : null;
        }

        private static void Bind(AcSelectorBuildState state,
            Dictionary<string, GameObject> objects, string name,
            UnityEngine.Events.UnityAction action)
        {
            GameObject selected = Get(objects, name);
            Button button = selected != null ? selected.GetComponent<Button>() : null;
            if (button != null)
            {
                button.onClick.AddListener(action);
                // Records a matching removal for OnDestroy; the null check covers a button that
                // was already destroyed.
                state.Unbind.Add(delegate
                {
                    if (button != null)
                        button.onClick.RemoveListener(action);
                });
            }
            else
            {
                // A missing button is only logged, and the other buttons are still bound.
                AlroTecPlugin.Log.LogWarning(
                    "Selector button is missing: " + name);
            }
        }

        private static void Invoke(StreamedSceneManager manager,
            MethodInfo method, params object[] arguments)
        {
            if (manager == null || method == null)
                return;
            // Failures of the reflected call, including exceptions thrown inside the target, are
            // logged instead of escaping the click handler.
            try { method.Invoke(manager, arguments); }
            catch (Exception exception)
            {
                AlroTecPlugin.Log.LogError(
                    "Selector action failed: " + exception);
            }
        }

        private static void BindNavigation(StreamedSceneManager manager,
            AcSelectorBuildState state, Dictionary<string, GameObject> objects)
        {
            Bind(state, objects, "GoMainMenu", delegate
            {
                TABSSceneManager.LoadMainMenu();
            });
            Bind(state, objects, "New Ability", delegate
            {
                if (manager != null)
                    manager.EnterNewNodeScene();
            });
            Bind(state, objects, "Guides", delegate
            {
                Invoke(manager, Guides);
            });
            Bind(state, objects, "Unit's abilites", delegate
            {
                Invoke(manager, Units);
            });

            GameObject abilities = Get(objects, "Abilites");
            RectTransform viewport = abilities != null ?
                abilities.transform as RectTransform : null;
            if (viewport != null)
            {
                // Each click moves the list's anchored position by 75 units on y, with ScrollUP
                // subtracting and ScrollDOWN adding; for example, y 150 becomes 75 after one
                // ScrollUP.
                Bind(state, objects, "ScrollUP", delegate
                {
                    if (viewport != null)
                        viewport.anchoredPosition -= Vector2.up * 75f;
                });
                Bind(state, objects, "ScrollDOWN", delegate
                {
                    if (viewport != null)
                        viewport.anchoredPosition += Vector2.up * 75f;
                });
            }

            // The object found, or null, is written into the manager's private "butto" field, and
            // its parent is hidden.
            GameObject deleteButton = Get(objects, "FuckingDeleteButton");
            if (DeleteButton != null)
                DeleteButton.SetValue(manager, deleteButton);
            if (deleteButton != null && deleteButton.transform.parent != null)
                deleteButton.transform.parent.gameObject.SetActive(false);
        }

        private static bool AddRow(StreamedSceneManager manager,
            GameObject template, Transform parent, NodeScene selected)
        {
            GameObject row = null;
            try
            {
                row = UnityEngine.Object.Instantiate(template, parent, false);
                row.name = selected.id.ToString();

                Button button = row.GetComponent<Button>();
                if (button == null)
                    throw new InvalidOperationException(
                        "Ability template has no Button");
                // The click passes this row's NodeScene to MoveMenu through reflection.
                button.onClick.AddListener(delegate
                {
                    if (selected != null)
                        Invoke(manager, MoveMenu, selected);
                });

                TextMeshProUGUI label =
                    row.GetComponentInChildren<TextMeshProUGUI>(true);
                if (label != null)
                    label.text = selected.sceneName ?? "";

                Transform iconTransform = row.transform.Find("Icon");
                Image icon = iconTransform != null ?
                    iconTransform.GetComponent<Image>() : null;
                if (icon != null)
                {
                    // A failed icon load only blanks the icon; the row still counts as built.
                    try { icon.sprite = Main.GetSprite(selected); }
                    catch (Exception exception)
                    {
                        icon.sprite = null;
                        AlroTecPlugin.Log.LogWarning(
                            "Skill icon unavailable: " + selected.sceneName +
                            ": " + exception.Message);
                    }
                }

                row.SetActive(true);
                return true;
            }
            catch (Exception exception)
            {
                // Any other failure destroys the half-built row and returns false, so the caller
                // counts it as skipped.
                if (row != null)
                    UnityEngine.Object.Destroy(row);
                AlroTecPlugin.Log.LogWarning("Skill row skipped: " +
                    exception.Message);
                return false;
            }
        }

        internal static IEnumerator Build(StreamedSceneManager manager, int ticket)
        {
            const float deadlineSeconds = 20f;
            float deadline = Time.realtimeSinceStartup + deadlineSeconds;

            Scene scene;
            while (true)
            {
                if (!Gate.IsCurrent(ticket))
                    yield break;
                if (manager == null)
                    yield break;
                scene = SceneManager.GetActiveScene();
                // While an entry is pending, this also waits until the active scene differs from
                // the scene the entry came from. Example: entry from handle 5 while the active
                // scene is still handle 5 keeps waiting for the new instance.
                if ((!Gate.Pending || scene.handle != Gate.SourceScene) &&
                    scene.IsValid() && scene.isLoaded &&
                    scene.name == SceneName)
                    break;
                // After 20 real-time seconds the ticket is released so that a later entry can try
                // again.
                if (Time.realtimeSinceStartup > deadline)
                {
                    Gate.Finish(ticket);
                    AlroTecPlugin.Log.LogError(
                        "Timed out waiting for the AC selector scene after 20 seconds; entry may be retried.");
                    yield break;
                }
                yield return null;
            }

            GameObject[] roots = scene.GetRootGameObjects();
            if (roots.Length == 0)
            {
                Gate.Finish(ticket);
                yield break;
            }
            AcSelectorBuildState state = roots[0].GetComponent<AcSelectorBuildState>();
            if (state == null)
                state = roots[0].AddComponent<AcSelectorBuildState>();
            // This scene instance is already built, so there is nothing left to do.
            if (state.Ready)
            {
                Gate.Finish(ticket);
                yield break;
            }
            // A build claimed by a superseded ticket is treated as abandoned.
            if (state.Building && !Gate.IsCurrent(state.BuildTicket))
                state.Building = false;
            // A build under the current ticket is still running: wait up to 5 seconds for it, then
            // take over if it is still marked as building.
            if (state.Building)
            {
                float buildDeadline = Time.realtimeSinceStartup + 5f;
                while (state.Building && !state.Ready &&
                    Gate.IsCurrent(ticket) && scene.isLoaded &&
                    Time.realtimeSinceStartup < buildDeadline)
                    yield return null;
                if (!Gate.IsCurrent(ticket))
                    yield break;
                if (state.Ready)
                {
                    Gate.Finish(ticket);
                    yield break;
                }
                if (state.Building)
                {
                    AlroTecPlugin.Log.LogWarning(
                        "Selector builder did not finish within 5 seconds; retrying the selector setup.");
                    state.Building = false;
                }
            }
            // Claims the build; the finally releases the claim only while this ticket still owns
            // it.
            state.Building = true;
            state.BuildTicket = ticket;
            try
            {
                Dictionary<string, GameObject> objects = ReadScene(roots);
                if (!state.NavigationBound)
                {
                    BindNavigation(manager, state, objects);
                    state.NavigationBound = true;
                }

                GameObject template = Get(objects, "Ability");
                if (template == null || template.GetComponent<Button>() == null ||
                    template.transform.parent == null)
                {
                    // Navigation is already bound; do not tear down a live
                    // selector merely because its ability template is absent.
                    AlroTecPlugin.Log.LogError(
                        "AC selector template is missing. Navigation was bound before building the list.");
                    // Leaving here still runs the finally, which releases the ticket while Ready
                    // stays false, so a later entry builds again.
                    yield break;
                }
                Transform parent = template.transform.parent;
                // The template is hidden so only its clones show; AddRow activates each clone.
                template.SetActive(false);

                // A copy, so changes to Main.nodeScenes during the yields below do not affect this
                // loop.
                NodeScene[] nodes = Main.nodeScenes != null ?
                    Main.nodeScenes.ToArray() : new NodeScene[0];
                Time.timeScale = 1f;
                int built = 0;
                int skipped = 0;
                for (int index = 0; index < nodes.Length; index++)
                {
                    // Checked again after every yield; leaving here skips Ready, so a later build
                    // starts over.
                    if (!Gate.IsCurrent(ticket) || manager == null ||
                        template == null || state == null || !scene.isLoaded)
                        yield break;
                    NodeScene selected = nodes[index];
                    if (selected != null)
                    {
                        if (AddRow(manager, template, parent, selected)) ++built;
                        else ++skipped;
                    }
                    // Yields a frame after every 8 indices. Example: 20 scenes yield after indices
                    // 7 and 15, so rows appear over three frames.
                    if ((index + 1) % 8 == 0)
                        yield return null;
                }
                state.Ready = true;
                AlroTecPlugin.Log.LogInfo("AC selector built: items=" +
                    built + " skipped=" + skipped +
                    " scene=" + scene.handle);
            }
            finally
            {
                // A build that another ticket took over keeps that ticket's claim.
                if (state != null && state.BuildTicket == ticket)
                {
                    state.Building = false;
                    state.BuildTicket = 0;
                }
                Gate.Finish(ticket);
            }
        }
    }

    [HarmonyPatch(typeof(StreamedSceneManager), "EnterNodeChanger")]
    internal static class AcSelectorEntryPatch
    {
        [HarmonyPriority(Priority.Last)]
        static bool Prefix(out int __state)
        {
            double now = Time.realtimeSinceStartup;
            bool recovered;
            bool admitted = AcSelectorRuntime.Gate.TryBegin(now,
                SceneManager.GetActiveScene().handle,
                out __state, out recovered);
            if (!admitted)
            {
                AlroTecPlugin.Log.LogInfo(
                    "(AC selector transition) ignored duplicate entry age=" +
                    AcSelectorRuntime.Gate.PendingAge(now).ToString("0.0") +
                    "s source=" + AcSelectorRuntime.Gate.SourceScene);
            }
            else if (recovered)
            {
                AlroTecPlugin.Log.LogWarning(
                    "(AC selector transition) recovered stale entry age exceeded 10 seconds; retrying ticket=" +
                    __state);
            }
            return admitted;
        }

        /// <summary>
        /// Releases the ticket only when a ticket exists and something in the call threw; returning
        /// the exception lets it propagate as before.
        /// </summary>
        static Exception Finalizer(Exception __exception, int __state)
        {
            if (__exception != null && __state != 0)
                AcSelectorRuntime.Gate.Finish(__state);
            return __exception;
        }
    }

    /// <summary>
    /// Skips UCU's MoveTo while the ability selector is the active scene or
    /// while its UI fields are not set; otherwise the original runs.
    /// </summary>
    [HarmonyPatch]
    internal static class AcSelectorUcmStaleUiPatch
    {
        /// <summary>
        /// Filled by Prepare. When Prepare returns false, the patch is not applied, which happens
        /// if UCU.Main, its expected field types or MoveTo(bool) are absent.
        /// </summary>
        private static FieldInfo ui;
        private static FieldInfo minimized;
        /// <summary>
        /// Limits reflection warnings to one per 5 real-time seconds.
        /// </summary>
        private static float nextWarning;

        static bool Prepare()
        {
            Type main = AccessTools.TypeByName("UCU.Main");
            if (main == null) return false;
            ui = AccessTools.Field(main, "UI");
            minimized = AccessTools.Field(main, "Minbutton");
            return ui != null && minimized != null &&
                ui.FieldType == typeof(Transform) &&
                minimized.FieldType == typeof(RectTransform) &&
                AccessTools.Method(main, "MoveTo",
                    new[] { typeof(bool) }) != null;
        }

        static MethodBase TargetMethod()
        {
            return AccessTools.Method(AccessTools.TypeByName("UCU.Main"), "MoveTo",
                new[] { typeof(bool) });
        }

        static bool Prefix(object __instance)
        {
            // An instance that is not a Component also skips the original.
            if (__instance as Component == null ||
                SceneManager.GetActiveScene().name ==
                    AcSelectorRuntime.SceneName)
                return false;

            try
            {
                return ui != null && minimized != null &&
                    ui.GetValue(__instance) as Transform != null &&
                    minimized.GetValue(__instance) as RectTransform != null;
            }
            catch (Exception exception)
            {
                if (AlroTecPlugin.Log != null &&
                    Time.realtimeSinceStartup >= nextWarning)
                {
                    nextWarning = Time.realtimeSinceStartup + 5f;
                    AlroTecPlugin.Log.LogWarning("Optional UCM UI guard: " +
                        exception.Message);
                }
                return false;
            }
        }
    }

    /// <summary>One pending selector entry; stale tickets cannot mutate state.</summary>
    internal sealed class AcSelectorTransitionGate
    {
        internal const double StaleAfterSeconds = 10d;
        internal int Version { get; private set; }
        internal bool Pending { get; private set; }
        internal int SourceScene { get; private set; }
        private double started;

        /// <summary>
        /// Clamped at zero in case a caller passes a time earlier than the start.
        /// </summary>
        internal double PendingAge(double now)
        {
            return Pending ? Math.Max(0.0, now - started) : 0.0;
        }

        /// <summary>
        /// Admits an entry when none is pending, or when the pending one has run for 10 seconds or
        /// more. Each admission increments Version and returns it as the ticket, making all earlier
        /// tickets stale. Example: pending since 3.0; at 13.0 the call is admitted with recovery,
        /// at 12.0 it is refused with ticket 0.
        /// </summary>
        internal bool TryBegin(double now, int sourceScene,
            out int ticket, out bool recoveredStaleRequest)
        {
            ticket = 0;
            recoveredStaleRequest = Pending &&
                now - started >= StaleAfterSeconds;
            if (Pending && !recoveredStaleRequest) return false;
            ++Version;
            Pending = true;
            SourceScene = sourceScene;
            started = now;
            ticket = Version;
            return true;
        }

        internal bool IsCurrent(int ticket) { return ticket == Version; }
        /// <summary>
        /// A stale ticket is ignored, so an old coroutine cannot clear a newer pending entry.
        /// </summary>
        internal void Finish(int ticket) { if (IsCurrent(ticket)) Pending = false; }
    }
}
