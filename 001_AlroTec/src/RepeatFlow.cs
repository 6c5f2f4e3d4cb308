/*
 * Runs a repeat node's body as a bounded block. The nodes after the repeat, up to its matching
 * Break node, run serially once per iteration, and flow continues past the Break only after the
 * last iteration. RepeatBlockPatch swaps in Loop when a matching Break exists. Loop gives each
 * iteration a fresh RepeatScope. The NodeRunner and TriggerConnection patches read Current and
 * route every step the same runner takes inside the body through Serial and Wrap. RepeatBreakNode
 * ends an iteration by not continuing when it is the current scope's boundary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    internal static class RepeatFlow
    {
        internal const string Key = "REPEATBREAK";
        /// <summary>
        /// Scope of the iteration running on this thread. Each patch below compares its Runner with
        /// the runner being called and does nothing when the scope is null or the runners differ.
        /// </summary>
        [ThreadStatic] internal static RepeatScope Current;
        /// <summary>
        /// Shared by all loops: only the first eight Loop runs write trace lines.
        /// </summary>
        private static int _traceBudget = 8;
        private sealed class Pair { internal SavedNode Boundary; }
        /// <summary>
        /// Caches the boundary per repeat node instance, so the chain walk happens once per
        /// SavedNode. The weak table does not keep the node alive.
        /// </summary>
        private static readonly ConditionalWeakTable<SavedNode, Pair> Pairs = new ConditionalWeakTable<SavedNode, Pair>();
        private static readonly ConditionalWeakTable<SavedNode, Pair>.CreateValueCallback PairFactory = FindPair;
        internal static SavedNode Next(SavedNode node) { return node == null ? null : Utility.GetNode(node.connections, NodeBlueprint.ConnectionType.NextNode); }
        internal static SavedNode Boundary(SavedNode repeat) { return Pairs.GetValue(repeat, PairFactory).Boundary; }
        /// <summary>
        /// Walks NextNode links from the node after the repeat and counts nested block starts. A
        /// Break at depth zero is the boundary; a deeper Break closes a nested block. Example:
        /// Repeat → Repeat → A → Break → Break. The inner repeat raises depth to 1, the first Break
        /// lowers it to 0, and the second Break is returned.
        /// </summary>
        private static Pair FindPair(SavedNode repeat)
        {
            HashSet<SavedNode> seen = new HashSet<SavedNode>();
            int depth = 0;
            // The seen set ends the walk on a cycle, which yields an empty Pair and so no
            // boundary.
            for (SavedNode node = Next(repeat); node != null && seen.Add(node); node = Next(node))
            {
                // A missing blueprint or a ReapetVarNode in the chain gives no boundary, so the
                // repeat keeps its unpatched run.
                if (node.blueprint == null) return new Pair();
                bool legacyReference = node.blueprint.nodeFunction == typeof(ReapetVarNode);
                if (legacyReference) return new Pair();
                if (IsBlockStart(node)) depth++;
                if (node.blueprint.key == Key) { if (depth == 0) return new Pair { Boundary = node }; depth--; }
            }
            return new Pair();
        }
        /// <summary>
        /// A MOLDCAST with no object connection also opens a block that needs its own
        /// break.
        /// </summary>
        private static bool IsBlockStart(SavedNode node)
        {
            return node.blueprint.nodeFunction == typeof(ReapetNode)
                || node.blueprint.key == "MOLDCAST" && Utility.GetNode(node.connections, NodeBlueprint.ConnectionType.Object) == null;
        }

        /// <summary>
        /// Each iteration waits, runs the body in a fresh scope and then waits for that scope to
        /// settle. After the last iteration it starts the node following the boundary.
        /// </summary>
        internal static System.Collections.IEnumerator Loop(SavedNode repeat, Unit unit, NodeRunner runner, string[] fields, SavedNode boundary)
        {
            RepeatScope parent = Current;
            // The count is clamped to 0..int.MaxValue and truncated, and a non-finite value counts
            // as 0. So 3.7 runs three iterations and -2 runs none.
            int count = (int)Math.Min(int.MaxValue, Math.Max(0.0, EffectObjectX.Finite(X.Num(fields,0,0), 0)));
            float interval = EffectObjectX.Finite(X.Num(fields,1,0), 0);
            SavedNode body = Next(repeat);
            bool trace = _traceBudget > 0;
            if (trace) { _traceBudget--; Trace("begin count=" + count + " interval=" + interval + " boundary=" + MarkDiagnostics.NodeName(boundary)); }
            for (int i = 0; i < count; i++)
            {
                if (runner == null || !runner.isActiveAndEnabled || unit == null) yield break;
                if (unit.data != null && unit.data.Dead) yield break;
                // An interval of 0 waits one frame, a positive interval waits that many seconds,
                // and a negative one does not wait.
                if (interval == 0) yield return null; else if (interval > 0) yield return new WaitForSeconds(interval);

                // Construction is taken from the enclosing loop's scope so nested bodies share it;
                // a top-level loop has none.
                RepeatScope scope = new RepeatScope { Runner = runner, Caster = unit, Boundary = boundary, Construction = parent == null ? null : parent.Construction };
                // The next iteration is held while the scope reports pending work and is alive.
                // The finally closes the scope and passes a failure up to the enclosing scope when
                // the iteration ends or the enumerator is disposed.
                try
                {
                    yield return Wrap(Serial(runner, body, scope), scope);
                    while (scope.Pending > 0 && scope.Alive) yield return null;
                    if (trace && i < 4) Trace("iteration=" + (i + 1) + " pending=" + scope.Pending + " alive=" + scope.Alive + " failed=" + scope.Failed);
                }
                finally { scope.Closed = true; if (scope.Failed && parent != null) parent.Failed = true; }
            }
            // Flow resumes after the Break, not after the repeat. An early yield break above skips
            // this, so nothing after the block runs.
            SavedNode next = Next(boundary);
            if (trace) Trace("complete next=" + MarkDiagnostics.NodeName(next));
            if (next != null && runner != null && runner.isActiveAndEnabled && unit != null && (unit.data == null || !unit.data.Dead))
                yield return runner.RunNode(next);
        }

        /// <summary>
        /// Runs one node inside a scope after a one-frame wait. It stops at the boundary, at a null
        /// node, or once the scope is not alive. Only exceptions raised while evaluating
        /// connections or creating the node's enumerator are caught; they mark the scope failed and
        /// are logged, not rethrown.
        /// </summary>
        internal static System.Collections.IEnumerator Serial(NodeRunner runner, SavedNode node, RepeatScope scope)
        {
            yield return null;
            if (scope.Construction != null) scope.Construction.SealProducerPose();
            if (!scope.Alive || node == null || node == scope.Boundary) yield break;
            System.Collections.IEnumerator inner = null;
            // Only an IBehaviorNode instance function produces work; any other node ends the step
            // here.
            try { runner.GetValueOfConnections(node); if (node.InstanceFunction is IBehaviorNode behavior) inner = behavior.RunNode(node, scope.Caster, node.connections, RuntimePerf.SnapshotFields(node.fields), runner); }
            catch (Exception ex) { scope.Failed = true; Warn("Node execution failed: " + ex); }
            if (inner != null) yield return inner;
        }
        internal static System.Collections.IEnumerator Wrap(System.Collections.IEnumerator inner, RepeatScope scope) { return NodeFlowEnumerator.Wrap(inner, scope, MarkEventFlow.Current); }
        private static void Trace(string text) { if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogInfo("(Repeat block) " + text); }
        /// <summary>
        /// Adds the Break node once, with an input, a NextNode output and no fields.
        /// </summary>
        internal static void Register()
        {
            var db = Main.nodeDatabase;
            if (db == null || db.ContainsKey(Key)) return;
            AlroTecPlugin.Add(db, Key, "Break (end block)", "Control", Color.grey,
                new List<NodeBlueprint.ConnectionType> { NodeBlueprint.ConnectionType.Input, NodeBlueprint.ConnectionType.NextNode },
                new List<NodeBlueprint.Field>(), typeof(RepeatBreakNode));
        }
        private static void Warn(string text) { if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(Repeat Break) " + text); }
    }

    /// <summary>
    /// When this node is the current scope's boundary it ends without triggering its next node,
    /// which finishes the iteration. Anywhere else it passes flow on through connection 0.
    /// </summary>
    public class RepeatBreakNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            if (RepeatFlow.Current != null && RepeatFlow.Current.Boundary == savedNode) yield break;
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    [HarmonyPatch(typeof(ReapetNode), "RunNode")]
    public static class RepeatBlockPatch
    {
        /// <summary>
        /// Returning true keeps the original repeat when no matching Break exists. Otherwise Loop
        /// replaces it.
        /// </summary>
        private static bool Prefix(SavedNode savedNode, Unit unit, string[] fields, NodeRunner nodeRunner, ref System.Collections.IEnumerator __result)
        {
            SavedNode boundary = RepeatFlow.Boundary(savedNode);
            if (boundary == null) return true;
            __result = RepeatFlow.Loop(savedNode, unit, nodeRunner, fields, boundary);
            return false;
        }
    }

    [HarmonyPatch(typeof(NodeRunner), "RunNode")]
    public static class RepeatSerialRunPatch
    {
        /// <summary>
        /// Runs first so that, inside an active scope for this runner, every RunNode call becomes a
        /// Serial step with the boundary check and one-frame delay. Other runners, and calls made
        /// outside a scope, run unchanged.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(NodeRunner __instance, SavedNode node, ref System.Collections.IEnumerator __result)
        {
            RepeatScope scope = RepeatFlow.Current;
            if (scope == null || scope.Runner != __instance) return true;
            __result = RepeatFlow.Wrap(RepeatFlow.Serial(__instance, node, scope), scope);
            return false;
        }
    }

    [HarmonyPatch(typeof(Utility), "TriggerConnection")]
    public static class RepeatUtilityContinuationPatch
    {
        /// <summary>
        /// Continuations for the scope's runner are wrapped so they stay tied to the scope; a null
        /// result is left alone.
        /// </summary>
        private static void Postfix(NodeRunner nodeRunner, ref System.Collections.IEnumerator __result)
        {
            RepeatScope scope = RepeatFlow.Current;
            if (scope != null && scope.Runner == nodeRunner && __result != null) __result = RepeatFlow.Wrap(__result, scope);
        }
    }

    [HarmonyPatch(typeof(NodeRunner), "TriggerConnection")]
    public static class RepeatRunnerContinuationPatch
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(NodeRunner __instance, SavedNode savedNode, ref System.Collections.IEnumerator __result)
        {
            RepeatScope scope = RepeatFlow.Current;
            if (scope == null || scope.Runner != __instance) return true;
            __result = RepeatFlow.Wrap(Utility.TriggerConnection(savedNode, __instance, 0), scope);
            return false;
        }
    }
}
