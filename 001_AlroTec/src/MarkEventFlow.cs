/*
 * Runs the execution branch that follows a mark event or damage trigger as a tracked flow, so
 * nodes in that branch read the event's values and stop when the flow is no longer valid. EmitCore
 * and EmitDamage build a MarkFlowContext, put it in the thread-static Current only while the
 * branch's first enumerator is being created, and then wrap that enumerator. While Current is set,
 * the Harmony patches reroute RunNode through SerialNode, wrap TriggerConnection results, and
 * answer GetValuePool with the context's pool. A branch keeps yielding until its Pending count
 * falls to zero or the context stops being Alive, and Closed is set when the enumerator ends or is
 * disposed.
 */
using System; using System.Collections; using System.Collections.Generic;
using Landfall.TABS; using Landfall.TABS.AI.Components;
using HarmonyLib; using IDK; using IDK.Node_Related_Scripts; using IDK.NodeScripts;
using UnityEngine; using UnityEngine.UI; using TMPro;
namespace AlroTec
{
    /// <summary>
    /// State for one running branch; Parent links nested emissions so value lookups can walk
    /// outward to the enclosing event.
    /// </summary>
    internal sealed class MarkFlowContext
    {
        internal NodeRunner Runner;
        internal Unit Caster;
        internal SavedNode Source;
        internal ValuePool Values;
        internal float StartedAt;
        internal float CascadeStart;
        internal int EventDepth;
        internal int Pending;
        internal int NodesStarted;
        internal int Generation;
        internal bool Closed;
        internal bool Failed;
        internal MarkRuntime Runtime;
        internal MarkFlowContext Parent;
        internal Func<bool> Guard;
        internal bool IsDamage;
        internal MarkFlowContext DamageCause;
        /// <summary>
        /// Damage contexts only require a runner and caster reference; mark contexts ask
        /// MarkRuntime whether the pair is still valid.
        /// </summary>
        internal bool Alive
        {
            get
            {
                if (Closed || Failed) return false;
                bool owner = IsDamage
                    ? Runner != null && Caster != null
                    : MarkRuntime.Alive(Runner, Caster);
                if (!owner) return false;
                // The raw reference check keeps contexts created without a runtime alive. A
                // runtime that was set but now compares equal to null, or whose Generation has
                // moved on since the context was built, ends the branch.
                if ((object)Runtime != null && (Runtime == null || Runtime.Generation != Generation))
                    return false;
                // An optional extra condition; a null Guard imposes none.
                return Guard == null || Guard();
            }
        }
        /// <summary>
        /// Only the first failure is reported. Damage branches warn through AcNodeFixes, and mark
        /// branches log a BranchStopped stage plus a warning.
        /// </summary>
        internal void Fail(string reason)
        {
            if (Failed) return;
            Failed = true;
            if (IsDamage) AcNodeFixes.Warn("Damage trigger branch", new InvalidOperationException(reason));
            else
            {
                MarkDiagnostics.Stage(Source, Caster, "BranchStopped", reason);
                NodeToolX.Warn("Mark branch stopped: " + reason);
            }
        }
    }

    internal static class MarkEventFlow
    {
        /// <summary>
        /// Thread-static and set only around branch construction, so the patches below act only on
        /// calls made while a branch is being built.
        /// </summary>
        [ThreadStatic] internal static MarkFlowContext Current;

        /// <summary>
        /// Pool order is unit, then GameObject, then the count as a Variable, and null targets are
        /// left out.
        /// </summary>
        internal static ValuePool Values(GameObject target, Unit targetUnit, int count)
        {
            ValuePool pool = new ValuePool();
            if (targetUnit != null) pool.AddValue(targetUnit);
            if (target != null) pool.AddValue(target);
            pool.AddValue(new Variable { value = count });
            return pool;
        }

        /// <summary>
        /// Nests under whatever flow is current, so a mark emitted from inside another branch
        /// inherits its depth and cascade start.
        /// </summary>
        internal static IEnumerator Emit(SavedNode source, Unit caster, NodeRunner runner,
            GameObject target, Unit targetUnit, int count)
        {
            return EmitCore(source, caster, runner, target, targetUnit, count,
                Current, null);
        }

        /// <summary>
        /// Deliveries start a fresh chain with no parent; depth and cascade start come from the
        /// delivery itself.
        /// </summary>
        internal static IEnumerator EmitDelivery(MarkDelivery delivery)
        {
            MarkSubscription subscription = delivery.Subscription;
            return EmitCore(subscription.Node, subscription.Caster, subscription.Runner,
                delivery.Target, delivery.Unit, delivery.Stacks, null, delivery);
        }

        /// <summary>
        /// Depth and cascade start come from the delivery when there is one, otherwise from the
        /// parent, and otherwise start at zero and the current unscaled time.
        /// </summary>
        private static IEnumerator EmitCore(SavedNode source, Unit caster, NodeRunner runner,
            GameObject target, Unit targetUnit, int count, MarkFlowContext parent,
            MarkDelivery delivery)
        {
            if (source == null || source.connections == null || source.valuePools == null)
                yield break;
            if (!MarkRuntime.Alive(runner, caster)) yield break;
            // Event-entry nodes are skipped while the runner's Abilities channel is blocked.
            if (UnitControlX.EventEntry(source) &&
                UnitControlRuntime.Blocked(runner, UnitControlChannel.Abilities))
            {
                MarkDiagnostics.Stage(source, caster, "EventBlockedByUnitPossessor", "This ability is disabled by another ability's Unit possessor.");
                yield break;
            }
            ValuePool pool = Values(target, targetUnit, count);
            // The pool is also written into the node's own per-caster table, so code reading
            // valuePools directly sees this event's values.
            source.valuePools[caster] = pool;
            MarkFlowContext context = new MarkFlowContext {
                Source = source, Caster = caster, Runner = runner, Values = pool,
                StartedAt = Time.time, Parent = parent, Runtime = MarkRuntime.Existing,
                EventDepth = delivery != null ? delivery.Depth :
                    parent != null ? parent.EventDepth : 0,
                CascadeStart = delivery != null ? delivery.CascadeStart :
                    parent != null ? parent.CascadeStart : Time.unscaledTime
            };
            context.Generation = context.Runtime == null ? 0 : context.Runtime.Generation;
            SavedNode next = Utility.GetNode(source.connections, NodeBlueprint.ConnectionType.NextNode);
            MarkDiagnostics.Stage(source, caster, "BranchEmitted",
                "target=" + MarkDiagnostics.Identity(target) +
                " next=" + MarkDiagnostics.NodeName(next) +
                (next == null ? " (no execution output connected)" : ""));
            if (delivery != null)
                MarkDiagnostics.Delivered(context.Runtime, delivery, next);
            // Current is restored in finally, so an exception while building the enumerator cannot
            // leave the context installed.
            MarkFlowContext previous = Current;
            Current = context;
            IEnumerator inner;
            try { inner = Wrap(Utility.TriggerConnection(source, runner, 0), context); }
            finally { Current = previous; }
            // Closing in finally also covers early disposal, so Alive turns false for any child
            // still checking it.
            try
            {
                yield return inner;
                while (context.Pending > 0 && context.Alive) yield return null;
            }
            finally { context.Closed = true; }
        }

        /// <summary>
        /// guard is called without a null check, so callers must supply one.
        /// </summary>
        internal static IEnumerator EmitDamage(SavedNode source, Unit caster, NodeRunner runner,
            Unit other, float damage, MarkFlowContext cause, Func<bool> guard)
        {
            if (source == null || source.connections == null || source.valuePools == null ||
                caster == null || runner == null) yield break;
            // The guard is checked before any pool is written.
            if (!guard()) yield break;
            ValuePool pool = new ValuePool();
            if (other != null) pool.AddValue(other);
            pool.AddValue(new Variable { value = damage });
            source.valuePools[caster] = pool;
            MarkFlowContext context = new MarkFlowContext { Source = source, Caster = caster,
                Runner = runner, Values = pool, IsDamage = true, DamageCause = cause,
                Guard = guard, StartedAt = Time.time, CascadeStart = Time.unscaledTime };
            MarkFlowContext previous = Current;
            Current = context;
            IEnumerator inner;
            try { inner = Wrap(Utility.TriggerConnection(source, runner, 0), context); }
            finally { Current = previous; }
            try
            {
                yield return inner;
                while (context.Pending > 0 && context.Alive) yield return null;
            }
            finally { context.Closed = true; }
        }

        /// <summary>
        /// The first yield delays each node by one step, so nodes in a branch start one after
        /// another rather than all in the same frame.
        /// </summary>
        internal static IEnumerator SerialNode(NodeRunner runner, SavedNode node, MarkFlowContext context)
        {
            yield return null;
            if (node == null || runner == null || !context.Alive) yield break;
            // The counter grows before the check, so the 2049th node in one context fails the
            // branch and does not run.
            if (++context.NodesStarted > 2048)
            {
                context.Fail("More than 2048 nodes in one mark event. Check execution loops.");
                yield break;
            }
            if (!context.IsDamage)
                MarkDiagnostics.Stage(node, context.Caster, "NodeStarted",
                    "markSource=" + MarkDiagnostics.NodeName(context.Source));
            // Input values are read before the behavior runs, and the fields are snapshotted so
            // the node sees a fixed copy.
            runner.GetValueOfConnections(node);
            IDK.NodeScripts.IBehaviorNode behavior = node.InstanceFunction as IDK.NodeScripts.IBehaviorNode;
            if (behavior != null)
                yield return behavior.RunNode(node, context.Caster, node.connections,
                    RuntimePerf.SnapshotFields(node.fields), runner);
        }

        internal static IEnumerator Wrap(IEnumerator inner, MarkFlowContext context)
        {
            return NodeFlowEnumerator.Wrap(inner, RepeatFlow.Current, context);
        }
    }

    /// <summary>
    /// When a flow for this same runner is current, the original RunNode is skipped and the node
    /// runs through SerialNode instead.
    /// </summary>
    [HarmonyPatch(typeof(NodeRunner), "RunNode")]
    public static class MarkFlowRunPatch
    {
        private static bool Prefix(NodeRunner __instance, SavedNode node,
            ref IEnumerator __result)
        {
            MarkFlowContext context = MarkEventFlow.Current;
            if (context == null || context.Runner != __instance) return true;
            __result = MarkEventFlow.Wrap(MarkEventFlow.SerialNode(__instance, node, context), context);
            return false;
        }
    }

    /// <summary>
    /// Walks from the current context out through its parents and returns the first pool whose
    /// source and caster match; otherwise the original lookup runs.
    /// </summary>
    [HarmonyPatch(typeof(SavedNode), "GetValuePool")]
    public static class MarkFlowValuePatch
    {
        private static bool Prefix(SavedNode __instance, Unit unit, ref ValuePool __result)
        {
            for (MarkFlowContext context = MarkEventFlow.Current; context != null; context = context.Parent)
                if (context.Source == __instance && context.Caster == unit)
                {
                    __result = context.Values;
                    return false;
                }
            return true;
        }
    }

    /// <summary>
    /// Continuations started while a flow is current are wrapped too, so they stay tied to the same
    /// context.
    /// </summary>
    [HarmonyPatch(typeof(Utility), "TriggerConnection")]
    public static class MarkFlowUtilityContinuationPatch
    {
        private static void Postfix(NodeRunner nodeRunner, ref IEnumerator __result)
        {
            MarkFlowContext context = MarkEventFlow.Current;
            if (context != null && context.Runner == nodeRunner && __result != null)
                __result = MarkEventFlow.Wrap(__result, context);
        }
    }

    /// <summary>
    /// Same wrapping for the runner's own TriggerConnection method.
    /// </summary>
    [HarmonyPatch(typeof(NodeRunner), "TriggerConnection")]
    public static class MarkFlowRunnerContinuationPatch
    {
        private static void Postfix(NodeRunner __instance, ref IEnumerator __result)
        {
            MarkFlowContext context = MarkEventFlow.Current;
            if (context != null && context.Runner == __instance && __result != null)
                __result = MarkEventFlow.Wrap(__result, context);
        }
    }
}
