/*
 * Turns the damage limiter node into a flow-driven node that an Enable or Disable run switches on
 * and off for each unit, with an optional timeout. Register reshapes the node's blueprint only
 * after the Harmony transpiler has rerouted DamageLimitPatch.Prefix's dictionary lookup to
 * TryGetEntry, so patching must set HookReady before Register runs. Enabling builds a
 * DamageBus.Entry from fields 0 to 3 and stores it on a runtime component kept in a static
 * per-unit map. While that entry is valid, the rerouted lookup prefers it over the legacy
 * dictionary. The component's Update fires the node's output when a trigger is pending and writes
 * the accumulated damage into the node's value pool when its window expires.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using IDK;
using IDK.Node_Related_Scripts;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlroTec
{
    internal static class ControlledDamageLimiter
    {
        /// <summary>
        /// Key of the built-in node that Register extends.
        /// </summary>
        internal const string OriginalKey = "DAMAGE_LIMITER";
        internal const string Enable = "Enable";
        internal const string Disable = "Disable";
        /// <summary>
        /// Set only by the transpiler after it replaced exactly one lookup, and cleared by the
        /// cleanup hook if patching throws; Register and RunNode do nothing while it is false.
        /// </summary>
        internal static bool HookReady;
        /// <summary>
        /// Unscaled time before which further warnings are dropped.
        /// </summary>
        private static float _nextWarning;
        /// <summary>
        /// Choices of the Operation dropdown; RunNode compares field 4 against these strings.
        /// </summary>
        internal static readonly string[] Operations = new[] { Enable, Disable };

        internal static void Register()
        {
            if (!HookReady) return;
            var blueprint = NodeVersions.Enhanced(OriginalKey);
            // Only a blueprint with exactly the original four fields is changed, so a second call,
            // which would find six, does not append the ports and fields again.
            if (blueprint == null || blueprint.fields.Count != 4) return;
            blueprint.connections.Add(NodeBlueprint.ConnectionType.Output);
            // The node now runs on flow (Enable/Disable), so it also needs the run's input port.
            blueprint.connections.Add(NodeBlueprint.ConnectionType.Do);
            // Appended fields become index 4 (operation) and index 5 (duration) after the original
            // limiter fields at 0 to 3, and Start reads them by these positions.
            blueprint.fields.Add(AlroTecPlugin.Drop("Operation", Operations));
            blueprint.fields.Add(AlroTecPlugin.Num("Active duration (s, 0 = until disabled)", 0));
            blueprint.nodeFunction = typeof(ControlledDamageLimiterNode);
        }

        /// <summary>
        /// Maps NaN, infinities and negatives to 0; for example -2 gives 0 and 7.5 stays 7.5.
        /// </summary>
        internal static float Nonnegative(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value)
                ? 0
                : Mathf.Max(0, value);
        }

        /// <summary>
        /// Logs at most one warning per 5 seconds of unscaled time, so a failure that repeats every
        /// frame does not flood the log; warnings in between are discarded.
        /// </summary>
        internal static void Warn(Exception error)
        {
            if (Time.unscaledTime < _nextWarning) return;
            _nextWarning = Time.unscaledTime + 5;
            AlroTecPlugin.Log?.LogWarning("(Damage limiter control) " + error);
        }
    }

    /// <summary>
    /// Node function installed by Register; it only switches the limiter and finishes in the same
    /// frame.
    /// </summary>
    public sealed class ControlledDamageLimiterNode : IBehaviorNode
    {
        public override System.Collections.IEnumerator RunNode(
            SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields,
            NodeRunner nodeRunner)
        {
            if (ControlledDamageLimiter.HookReady && savedNode != null && nodeRunner != null &&
                nodeRunner.isActiveAndEnabled && unit != null && unit.data != null)
            {
                // Field 4 is the operation and defaults to Enable; a value matching neither choice
                // does nothing.
                string operation = X.Get(fields, 4, ControlledDamageLimiter.Enable);
                if (operation == ControlledDamageLimiter.Disable)
                    ControlledDamageLimiterRuntime.Stop(unit);
                else if (operation == ControlledDamageLimiter.Enable)
                {
                    try { ControlledDamageLimiterRuntime.Start(unit, savedNode, nodeRunner, fields); }
                    catch (Exception ex) { ControlledDamageLimiter.Warn(ex); }
                }
            }
            yield break;
        }

        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields)
        {
            // Without a node or unit, a fresh empty pool is returned instead of null.
            return savedNode != null && unit != null ? savedNode.GetValuePool(unit) : new ValuePool();
        }
    }

    /// <summary>
    /// Per-unit component that owns the active limiter entry; Active keeps at most one per unit,
    /// and the component disables itself once any condition checked by Valid fails.
    /// </summary>
    public sealed class ControlledDamageLimiterRuntime : MonoBehaviour
    {
        /// <summary>
        /// Unit-to-owner map read by the rerouted lookup; entries leave it through Clear or when
        /// their owner is found destroyed.
        /// </summary>
        private static readonly Dictionary<Unit, ControlledDamageLimiterRuntime> Active = new Dictionary<Unit, ControlledDamageLimiterRuntime>();
        private Unit _unit;
        private SavedNode _node;
        private NodeRunner _runner;
        private DamageBus.Entry _entry;
        private bool _timed;
        private float _ends;
        /// <summary>
        /// Scene handles recorded at Start; Valid rejects the owner if either scene was unloaded or
        /// replaced since then.
        /// </summary>
        private int _unitScene;
        private int _runnerScene;

        internal static void Start(Unit unit, SavedNode node, NodeRunner runner, string[] fields)
        {
            // Starting is refused silently for dead, inactive or missing units and runners, so
            // Enable on such a unit leaves any previous limiter as it was.
            if (unit == null || unit.data == null || unit.data.Dead || node == null || runner == null ||
                !runner.isActiveAndEnabled || !unit.gameObject.activeInHierarchy) return;
            Scene unitScene = unit.gameObject.scene;
            Scene runnerScene = runner.gameObject.scene;
            if (!unitScene.IsValid() || !unitScene.isLoaded || !runnerScene.IsValid() || !runnerScene.isLoaded) return;
            var entry = new DamageBus.Entry { isLimiter = true };
            // Field 0 is the cap, made finite with 0 as the fallback.
            entry.cap = EffectObjectX.Finite(DamageNodes.FNum(fields, 0, 0), 0);
            string mode = DamageNodes.FGet(fields, 1, "Fixed (absolute)");
            // Field 1 selects the cap mode by prefix: text starting "% of current" gives 1, "% of
            // max" gives 2, and anything else, including null, gives 0.
            entry.capMode = mode != null && mode.StartsWith("% of current", StringComparison.Ordinal) ? 1
                : mode != null && mode.StartsWith("% of max", StringComparison.Ordinal) ? 2
                : 0;
            entry.limitSeconds = ControlledDamageLimiter.Nonnegative(DamageNodes.FNum(fields, 2, 0));
            float maxHits = ControlledDamageLimiter.Nonnegative(DamageNodes.FNum(fields, 3, 0));
            // Fractions are truncated, so 3.7 hits gives 3; values at or beyond int.MaxValue clamp
            // there instead of overflowing the cast.
            entry.limitHits = maxHits >= int.MaxValue ? int.MaxValue : (int)maxHits;
            // Each Enable starts with fresh window state.
            DamageBus.ResetWindow(entry);
            // Field 5 is the active duration; 0 keeps the limiter on until it is disabled, while 4
            // with Time.time at 10 ends it at 14 in scaled time.
            float activeTime = ControlledDamageLimiter.Nonnegative(X.Num(
                fields, 5, 0));
            ControlledDamageLimiterRuntime owner;
            // An owner found in the map or on the unit is reused, so a repeated Enable replaces
            // the entry and settings instead of adding a second component.
            if (!Active.TryGetValue(unit, out owner) || owner == null)
            {
                owner = unit.GetComponent<ControlledDamageLimiterRuntime>();
                if (owner == null) owner = unit.gameObject.AddComponent<ControlledDamageLimiterRuntime>();
            }
            owner._unit = unit;
            owner._node = node;
            owner._runner = runner;
            owner._entry = entry;
            owner._timed = activeTime > 0;
            owner._ends = Time.time + activeTime;
            owner._unitScene = unitScene.handle;
            owner._runnerScene = runnerScene.handle;
            Active[unit] = owner;
            // Re-enabling restarts Update on an owner that Clear had disabled.
            owner.enabled = true;
        }

        internal static void Stop(Unit unit)
        {
            ControlledDamageLimiterRuntime owner;
            // Only a live owner is cleared; no entry means the unit has no controlled limiter.
            if (unit != null && Active.TryGetValue(unit, out owner) && owner != null) owner.Clear();
        }

        private bool Valid()
        {
            // Checked every frame and on each lookup. Besides a live unit, node and runner, it
            // requires both scenes to still be the loaded ones seen at Start and, for a timed
            // limiter, the end time not yet reached.
            if (_entry == null || _unit == null || _unit.data == null || _unit.data.Dead ||
                !_unit.gameObject.activeInHierarchy || _node == null || _runner == null ||
                !_runner.isActiveAndEnabled || !isActiveAndEnabled) return false;
            Scene unitScene = _unit.gameObject.scene;
            Scene runnerScene = _runner.gameObject.scene;
            return unitScene.IsValid() && unitScene.isLoaded && unitScene.handle == _unitScene &&
                runnerScene.IsValid() && runnerScene.isLoaded && runnerScene.handle == _runnerScene &&
                (!_timed || Time.time < _ends);
        }

        /// <summary>
        /// Takes the dictionary first, then the key and the out slot, so it can replace the
        /// instance call Dictionary.TryGetValue in place with the arguments already on the stack. A
        /// valid runtime entry wins, an invalid owner is cleared, a destroyed owner is dropped from
        /// the map, and otherwise the legacy dictionary answers.
        /// </summary>
        internal static bool TryGetEntry(Dictionary<Unit, DamageBus.Entry> legacy, Unit unit, out DamageBus.Entry entry)
        {
            entry = null;
            if (unit == null) return false;
            ControlledDamageLimiterRuntime owner;
            if (Active.TryGetValue(unit, out owner))
            {
                if (owner != null)
                {
                    if (owner.Valid()) { entry = owner._entry; return true; }
                    owner.Clear();
                }
                else Active.Remove(unit);
            }
            // A null legacy dictionary gives false with entry left null.
            return legacy != null && legacy.TryGetValue(unit, out entry);
        }

        private void Update()
        {
            if (!Valid()) { Clear(); return; }
            DamageBus.Entry entry = _entry;
            try
            {
                // A flagged trigger is consumed once and fires output connection 0 of the node
                // through the runner.
                if (entry.pendingTrigger)
                {
                    entry.pendingTrigger = false;
                    _runner.StartCoroutine(Utility.TriggerConnection(_node, _runner, 0));
                    // The started coroutine may run synchronously up to its first yield and could
                    // disable or restart this limiter, so the frame ends if the entry was replaced
                    // or the owner is no longer valid.
                    if (!ReferenceEquals(_entry, entry) || !Valid()) return;
                }
                if (DamageBus.WindowExpired(entry))
                {
                    // The total is read before ResetWindow clears it and then becomes the node's
                    // single output value.
                    float reported = entry.accumulated;
                    DamageBus.ResetWindow(entry);
                    ValuePool values = _node.GetValuePool(_unit);
                    if (values != null)
                    {
                        values.ClearValues();
                        values.AddValue(new Variable { value = reported });
                    }
                }
            }
            catch (Exception ex) { ControlledDamageLimiter.Warn(ex); }
        }

        private void Clear()
        {
            ControlledDamageLimiterRuntime owner;
            // Removes the map entry only while it still points at this owner, so clearing an old
            // component does not drop a newer owner for the same unit.
            if (_unit != null && Active.TryGetValue(_unit, out owner) && ReferenceEquals(owner, this))
                Active.Remove(_unit);
            _entry = null; _node = null; _runner = null; _unit = null; _timed = false; _ends = 0;
            // Disabling calls OnDisable, which calls Clear again; by then _unit is null, so that
            // second pass changes nothing.
            enabled = false;
        }
        /// <summary>
        /// Disabling or destroying the component drops its entry, so the lookup falls back to the
        /// legacy dictionary.
        /// </summary>
        private void OnDisable() { Clear(); }
        private void OnDestroy() { Clear(); }
    }

    /// <summary>
    /// Rewrites DamageLimitPatch.Prefix so that its dlEntries lookup goes through TryGetEntry.
    /// </summary>
    [HarmonyPatch(typeof(DamageLimitPatch), "Prefix")]
    public static class ControlledDamageLimiterLookupPatch
    {
        [HarmonyCleanup]
        private static Exception Cleanup(Exception __exception)
        {
            // Any exception during patching leaves HookReady false, so Register keeps the node in
            // its original form.
            if (__exception != null) ControlledDamageLimiter.HookReady = false;
            return __exception;
        }

        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            // Reset first so that a failed transpile never leaves the flag set from an earlier
            // run.
            ControlledDamageLimiter.HookReady = false;
            var source = new System.Collections.Generic.List<CodeInstruction>(instructions);
            var entriesField = typeof(DamageBus).GetField("dlEntries",
                BindingFlags.Static | BindingFlags.Public);
            var tryGetValue = typeof(Dictionary<Unit, DamageBus.Entry>).GetMethod(
                "TryGetValue", new[] { typeof(Unit), typeof(DamageBus.Entry).MakeByRefType() });
            var provider = typeof(ControlledDamageLimiterRuntime).GetMethod("TryGetEntry",
                BindingFlags.NonPublic | BindingFlags.Static);
            int replace = -1, matches = 0;
            if (entriesField == null || tryGetValue == null || provider == null)
                throw new MissingMethodException("Damage limiter provider lookup signature differs.");
            // Looks for ldsfld dlEntries, a local load of the unit, the address of the out local,
            // and then the TryGetValue call; only the call is replaced, so the three loads become
            // the provider's arguments.
            for (int i = 0; i + 3 < source.Count; i++)
            {
                if (source[i].opcode != OpCodes.Ldsfld || !Equals(source[i].operand, entriesField) ||
                    !LoadLocal(source[i + 1].opcode) ||
                    (source[i + 2].opcode != OpCodes.Ldloca && source[i + 2].opcode != OpCodes.Ldloca_S) ||
                    !source[i + 3].Calls(tryGetValue)) continue;
                replace = i + 3; matches++;
            }
            // Zero or several matches abort the patch, since the lookup to reroute would then be
            // missing or ambiguous.
            if (matches != 1) throw new InvalidOperationException("Expected one exact DamageBus.dlEntries lookup, found " + matches);
            source[replace].opcode = OpCodes.Call;
            source[replace].operand = provider;
            ControlledDamageLimiter.HookReady = true;
            return source;
        }

        /// <summary>
        /// Accepts only the ldloc forms, so the key must be loaded directly from a local variable.
        /// </summary>
        private static bool LoadLocal(OpCode code)
        {
            return code == OpCodes.Ldloc || code == OpCodes.Ldloc_S || code == OpCodes.Ldloc_0 ||
                code == OpCodes.Ldloc_1 || code == OpCodes.Ldloc_2 || code == OpCodes.Ldloc_3;
        }
    }
}
