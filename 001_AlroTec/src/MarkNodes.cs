/*
 * Defines seven graph nodes that set, clear, test, count and watch named marks on targets, plus a
 * registrar that adds them to the node database. Each node reads its settings by position from the
 * fields array, turns the scope choice into a scope object and an anchor with NodeToolX.Scope, and
 * does its work through the MarkRuntime returned by MarkRuntime.Ensure. Nodes that test or set
 * marks continue the graph once for each passing target through MarkEventFlow.Emit, while the
 * clear, watch and control nodes trigger connection 0 once. WhenMarkedNode only subscribes to the
 * runtime. MarkReg.TryRegister declares each node's fields in the same order the nodes read them.
 */
using System.Collections;
using System.Collections.Generic;
using IDK;
using IDK.Node_Related_Scripts;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;
using Variable = IDK.Node_Related_Scripts.Variable;
using static AlroTec.AlroTecPlugin;

namespace AlroTec
{
    /// <summary>
    /// Behaviour node that tries to add a stack of a mark to each picked target and continues the
    /// graph only for the targets the runtime accepts.
    /// </summary>
    public class MarkNode : IBehaviorNode
    {
        public override IEnumerator RunNode(
            SavedNode savedNode,
            Unit unit,
            List<IDK.Node.Connection> connections,
            string[] fields,
            NodeRunner nodeRunner)
        {
            // The field indices used here match the order of the MARK field list in MarkReg, so
            // target mode is 0, key 1, scope 2, max stacks 3, repeat interval 4, lifetime 5 and
            // refresh 6; reordering either side shifts every read.
            var targetMode = X.Get(fields, 0, "Self");
            var key = NodeToolX.Key(X.Get(fields, 1, "mark"));
            var scopeMode = X.Get(fields, 2, "Ability");
            // The number is rounded before clamping, so 2.6 becomes 3 and -5 becomes 0, and 0 is
            // the "unlimited" value named in the field label. The upper bound keeps a huge entry
            // from going past one million.
            var maxStacks = Mathf.Clamp(
                Mathf.RoundToInt(NodeToolX.Finite(X.Num(fields, 3, 1f), 1f)),
                0,
                1000000);
            // Negative repeat intervals are raised to 0. Unlike the watch node's repeat interval,
            // there is no small positive floor here.
            var interval = Mathf.Max(
                0f,
                NodeToolX.Finite(X.Num(fields, 4, 0f), 0f));
            var lifetime = Mathf.Max(
                0f,
                NodeToolX.Finite(X.Num(fields, 5, 0f), 0f));
            // Only the exact string "Yes" turns this on. Any other value, including "yes" or an
            // empty field, leaves it off.
            var refreshAtMax = X.Get(fields, 6, "No") == "Yes";
            // The anchor comes back from NodeToolX.Scope together with the scope. It is passed to
            // TryMark but not to Count, so reads match on scope, key and target alone.
            UnityEngine.Object anchor;
            var scope = NodeToolX.Scope(
                scopeMode,
                nodeRunner,
                unit,
                out anchor);
            var runtime = MarkRuntime.Ensure();
            MarkDiagnostics.Stage(
                savedNode,
                unit,
                "NodeStarted",
                "targetMode=" + targetMode);
            // When no targets are picked, the "NoTargetInput" report is sent and the loop below
            // runs zero times. The coroutine then ends without emitting anything.
            var targets = NodeToolX.Pick(targetMode, connections, unit);
            if (targets.Count == 0)
            {
                MarkDiagnostics.Report(
                    savedNode,
                    unit,
                    runtime,
                    scope,
                    key,
                    null,
                    "NoTargetInput",
                    0);
            }
            // Targets are handled one at a time in the order NodeToolX.Pick returns them. Each
            // accepted target's emit is yielded before the next target is tried.
            foreach (var target in targets)
            {
                int stackCount;
                // stackCount is filled even when the mark is refused, so the report below can
                // always show the count for this target.
                var accepted = runtime.TryMark(
                    scope,
                    key,
                    anchor,
                    target,
                    maxStacks,
                    interval,
                    lifetime,
                    refreshAtMax,
                    out stackCount);
                // LastDecision is read right after this target's TryMark, so the report pairs that
                // decision with this target's stack count before the next call runs.
                MarkDiagnostics.Report(
                    savedNode,
                    unit,
                    runtime,
                    scope,
                    key,
                    target,
                    runtime.LastDecision,
                    stackCount);
                if (accepted)
                {
                    // The trace string below is only built when the runtime still has trace
                    // budget, so targets past the budget skip both the diagnostic and the string
                    // concatenation.
                    if (runtime.EventTraceBudget > 0)
                    {
                        MarkDiagnostics.Accepted(
                            runtime,
                            savedNode,
                            unit,
                            scope,
                            key,
                            target,
                            stackCount,
                            "Try mark repeat=" +
                                interval +
                                " lifetime=" +
                                lifetime);
                    }
                    // The runner receives both the target and NodeToolX.UnitOf(target), along with
                    // the stack count after the mark was added.
                    yield return
                        MarkEventFlow.Emit(
                            savedNode,
                            unit,
                            nodeRunner,
                            target,
                            NodeToolX.UnitOf(target),
                            stackCount);
                }
            }
        }

        /// <summary>
        /// Returns the saved node's own value pool for this unit.
        /// </summary>
        public override ValuePool GetValuePool(
            SavedNode savedNode,
            Unit unit,
            List<IDK.Node.Connection> connections,
            string[] fields)
        {
            return savedNode.GetValuePool(unit);
        }
    }

    /// <summary>
    /// Behaviour node that removes a mark, either from each picked target or from every holder of
    /// the key in the scope. It then always continues through connection 0.
    /// </summary>
    public class ClearMarkNode : IBehaviorNode
    {
        public override IEnumerator RunNode(
            SavedNode savedNode,
            Unit unit,
            List<IDK.Node.Connection> connections,
            string[] fields,
            NodeRunner nodeRunner)
        {
            var targetMode = X.Get(fields, 0, "Self");
            var key = NodeToolX.Key(X.Get(fields, 1, "mark"));
            var scopeMode = X.Get(fields, 2, "Ability");
            // The cooldown is read from the fourth CLEARMARK field. Negative values are raised to
            // 0.
            var cooldown = Mathf.Max(
                0f,
                NodeToolX.Finite(X.Num(fields, 3, 0f), 0f));
            UnityEngine.Object anchor;
            var scope = NodeToolX.Scope(
                scopeMode,
                nodeRunner,
                unit,
                out anchor);
            var runtime = MarkRuntime.Ensure();
            // This literal must match the extra "All with this key" option in the CLEARMARK target
            // dropdown. In that mode the connections and the anchor are ignored, and the clear
            // covers the whole scope and key.
            if (targetMode == "All with this key")
            {
                runtime.ClearAll(scope, key, cooldown);
            }
            else
            {
                // For the other modes each picked target is cleared against the anchor. An empty
                // pick clears nothing, but the connection still fires.
                foreach (var target in
                    NodeToolX.Pick(targetMode, connections, unit))
                {
                    runtime.Clear(scope, key, anchor, target, cooldown);
                }
            }
            yield return
                Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>
    /// Branching node that checks each picked target's stack count against a chosen condition and
    /// continues only for the targets that pass.
    /// </summary>
    public class IfMarkedNode : IBehaviorNode
    {
        public override IEnumerator RunNode(
            SavedNode savedNode,
            Unit unit,
            List<IDK.Node.Connection> connections,
            string[] fields,
            NodeRunner nodeRunner)
        {
            var targetMode = X.Get(fields, 0, "Self");
            var key = NodeToolX.Key(X.Get(fields, 1, "mark"));
            var scopeMode = X.Get(fields, 2, "Ability");
            var condition = X.Get(fields, 3, "Marked");
            // The threshold is rounded and kept at 0 or above. With threshold 0, "Stacks at least"
            // passes for any count of 0 or more, and "Stacks below" never passes for such counts.
            var threshold = Mathf.Max(
                0,
                Mathf.RoundToInt(
                    NodeToolX.Finite(X.Num(fields, 4, 1f), 1f)));
            UnityEngine.Object anchor;
            var scope = NodeToolX.Scope(
                scopeMode,
                nodeRunner,
                unit,
                out anchor);
            var runtime = MarkRuntime.Ensure();
            MarkDiagnostics.Stage(
                savedNode,
                unit,
                "NodeStarted",
                "targetMode=" + targetMode + " condition=" + condition);
            var targets = NodeToolX.Pick(targetMode, connections, unit);
            // When there are no targets, the report is sent and nothing is emitted.
            if (targets.Count == 0)
            {
                MarkDiagnostics.Report(
                    savedNode,
                    unit,
                    runtime,
                    scope,
                    key,
                    null,
                    "NoTargetInput",
                    0);
            }
            foreach (var target in targets)
            {
                var count = runtime.Count(scope, key, target);
                // The conditions are checked in order: "Not marked" needs count 0, "Stacks at
                // least" needs count >= threshold, and "Stacks below" needs count < threshold. Any
                // other text, including the default "Marked", falls through to count > 0. For
                // example, with threshold 3 and count 2, "Stacks at least" fails and "Stacks
                // below" passes.
                var passed = condition ==
                    "Not marked" ? count == 0
                    : condition == "Stacks at least"
                        ? count >= threshold
                        : condition == "Stacks below" ? count < threshold
                        : count > 0;
                MarkDiagnostics.Report(
                    savedNode,
                    unit,
                    runtime,
                    scope,
                    key,
                    target,
                    passed ? "ConditionPassed" : "ConditionFailed",
                    count);
                if (passed)
                {
                    // A passing target is emitted with its current count, not with a newly added
                    // stack, since this node never changes marks.
                    yield return
                        MarkEventFlow.Emit(
                            savedNode,
                            unit,
                            nodeRunner,
                            target,
                            NodeToolX.UnitOf(target),
                            count);
                }
            }
        }

        /// <summary>
        /// Returns the saved node's own value pool for this unit.
        /// </summary>
        public override ValuePool GetValuePool(
            SavedNode savedNode,
            Unit unit,
            List<IDK.Node.Connection> connections,
            string[] fields)
        {
            return savedNode.GetValuePool(unit);
        }
    }

    /// <summary>
    /// Value node that outputs the current stack count of a mark for each picked target as a
    /// number.
    /// </summary>
    public class MarkCountNode : IValueNode
    {
        /// <summary>
        /// Reporting dynamic means the value is recomputed on each read rather than fixed. The
        /// registrar also marks MARKCOUNT as Dynamic to match.
        /// </summary>
        public override bool IsDynamic()
        {
            return true;
        }

        public override ValuePool GetValuePool(
            SavedNode savedNode,
            Unit unit,
            List<IDK.Node.Connection> connections,
            string[] fields)
        {
            // Both entry points go through GetDynamicValue, so a plain pool request also counts
            // the marks again at that moment.
            return GetDynamicValue(
                savedNode,
                unit,
                connections,
                fields);
        }

        public override ValuePool GetDynamicValue(
            SavedNode savedNode,
            Unit unit,
            List<IDK.Node.Connection> connections,
            string[] fields)
        {
            var targetMode = X.Get(fields, 0, "Self");
            var key = NodeToolX.Key(X.Get(fields, 1, "mark"));
            UnityEngine.Object anchor;
            // Value nodes get no NodeRunner argument, so the runner needed to resolve the scope is
            // looked up with NodeToolX.Runner from the saved node and unit.
            var scope = NodeToolX.Scope(
                X.Get(fields, 2, "Ability"),
                NodeToolX.Runner(savedNode, unit),
                unit,
                out anchor);
            // The pool gets one Variable per picked target, in pick order. With no targets it is
            // returned empty.
            var pool = new ValuePool();
            var runtime = MarkRuntime.Ensure();
            foreach (var target in
                NodeToolX.Pick(targetMode, connections, unit))
            {
                pool.AddValue(
                    new Variable
                    {
                        value = runtime.Count(scope, key, target)
                    });
            }
            return pool;
        }
    }

    /// <summary>
    /// Behaviour node that sets up range watches around one or more centers. Later marking is left
    /// to the runtime, which is given a MarkRangeWatch per center and scans each one once right
    /// away.
    /// </summary>
    public class WatchMarkNode : IBehaviorNode
    {
        public override IEnumerator RunNode(
            SavedNode savedNode,
            Unit unit,
            List<IDK.Node.Connection> connections,
            string[] fields,
            NodeRunner nodeRunner)
        {
            // The field indices follow the 22-entry WATCHMARK list in MarkReg. Key is 0 here,
            // unlike the other nodes, because this node has no target-mode field first.
            var key = NodeToolX.Key(X.Get(fields, 0, "mark"));
            var scopeMode = X.Get(fields, 1, "Ability");
            var centerMode = X.Get(fields, 2, "Self");
            var targetMode = X.Get(fields, 3, "Units");
            // Radius is clamped to 0.01–1000 m, so 0 or a negative entry becomes 0.01 and not an
            // empty area.
            var radius = Mathf.Clamp(
                NodeToolX.Finite(X.Num(fields, 4, 2f), 2f),
                0.01f,
                1000f);
            var offset = new Vector3(
                NodeToolX.Finite(X.Num(fields, 5, 0f), 0f),
                NodeToolX.Finite(X.Num(fields, 6, 0f), 0f),
                NodeToolX.Finite(X.Num(fields, 7, 0f), 0f));
            var detection = X.Get(fields, 8, "Swept sphere (Capsule)");
            var team = X.Get(fields, 9, "Enemies");
            var includeCenter = X.Get(fields, 10, "No") == "Yes";
            var trigger = X.Get(fields, 11, "OnStay");
            // The check interval is clamped to 0.02–10 s. For example, 0.001 becomes 0.02 and 30
            // becomes 10.
            var interval = Mathf.Clamp(
                NodeToolX.Finite(X.Num(fields, 12, 0.05f), 0.05f),
                0.02f,
                10f);
            var maxStacks = Mathf.Clamp(
                Mathf.RoundToInt(NodeToolX.Finite(X.Num(fields, 13, 1f), 1f)),
                0,
                1000000);
            // The repeat interval has a 0.02 s floor here, while the Try mark node allows 0.
            var repeat = Mathf.Max(
                0.02f,
                NodeToolX.Finite(X.Num(fields, 14, 0.25f), 0.25f));
            var lifetime = Mathf.Max(
                0f,
                NodeToolX.Finite(X.Num(fields, 15, 0f), 0f));
            // A duration of 0 means "until stopped". It is turned into EndAt = -1 below, and a
            // positive value becomes an end time such as 12 + 5 = 17 s.
            var duration = Mathf.Max(
                0f,
                NodeToolX.Finite(X.Num(fields, 16, 0f), 0f));
            var refresh = X.Get(fields, 17, "No") == "Yes";
            var staticObjects = X.Get(fields, 18, "No") == "Yes";
            var nameFilter = X.Get(fields, 19, "");
            var debug = X.Get(fields, 20, "No") == "Yes";
            var includeDead = X.Get(fields, 21, "No") == "Yes";
            UnityEngine.Object anchor;
            var scope = NodeToolX.Scope(
                scopeMode,
                nodeRunner,
                unit,
                out anchor);
            var runtime = MarkRuntime.Ensure();
            var centers = NodeToolX.Pick(
                centerMode,
                connections,
                unit);
            // Without a scope or any center, nothing is replaced or added and only a warning is
            // logged. Connection 0 still fires after it.
            if (scope == null || centers.Count == 0)
            {
                NodeToolX.Warn("Watch mark: no valid scope or center input.");
            }
            else
            {
                // ReplaceWatches is called once with this scope, key and runner, before any of
                // this run's watches are added. The centers in the loop below are added after it.
                runtime.ReplaceWatches(scope, key, nodeRunner);
                foreach (var center in centers)
                {
                    // Each center gets its own watch object, while all of them share the settings
                    // read above.
                    var watch = new MarkRangeWatch
                    {
                        Scope = scope,
                        Key = key,
                        Anchor = anchor,
                        Runner = nodeRunner,
                        Caster = unit,
                        Source = savedNode,
                        Center = center,
                        CenterUnit = centerMode ==
                            "GameObject input"
                            ? null
                            : NodeToolX.UnitOf(center),
                        TargetType = targetMode,
                        Radius = radius,
                        Offset = offset,
                        Detection = detection,
                        Team = team,
                        IncludeCenter = includeCenter,
                        TriggerMode = trigger,
                        CheckInterval = interval,
                        MaxStacks = maxStacks,
                        RepeatInterval = repeat,
                        Lifetime = lifetime,
                        EndAt = duration > 0f
                            ? UnityEngine.Time.time + duration
                            : -1f,
                        Refresh = refresh,
                        StaticObjects = staticObjects,
                        NameFilter = nameFilter,
                        Debug = debug,
                        IncludeDead = includeDead
                    };
                    // Position is read only after the initializer has set Center and Offset.
                    // Previous, LastStart and LastEnd all start at that same point.
                    watch.Previous = watch.Position;
                    watch.LastStart = watch.LastEnd = watch.Previous;
                    // The watch is added to runtime.Watches before ScanInitial runs, so the first
                    // scan happens on a watch that is already registered.
                    runtime.Watches.Add(watch);
                    runtime.ScanInitial(watch);
                }
                // Log is reached through the static import of AlroTecPlugin and may be null, so
                // logging is skipped when it is missing.
                if (Log != null)
                {
                    Log.LogInfo(
                        "(Mark) Watching key=" +
                            key +
                            " scope=" +
                            scope +
                            " centers=" +
                            centers.Count +
                            " radius=" +
                            radius +
                            " mode=" +
                            trigger);
                }
            }
            yield return
                Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>
    /// Behaviour node that passes a stop, pause, resume or clear request for the watches of one
    /// scope and key to the runtime, then continues through connection 0.
    /// </summary>
    public class MarkWatchControlNode : IBehaviorNode
    {
        public override IEnumerator RunNode(
            SavedNode savedNode,
            Unit unit,
            List<IDK.Node.Connection> connections,
            string[] fields,
            NodeRunner nodeRunner)
        {
            var key = NodeToolX.Key(X.Get(fields, 0, "mark"));
            var scopeMode = X.Get(fields, 1, "Ability");
            // The operation text goes to Control unchanged, so it has to match one of the
            // MARKWATCHCONTROL action strings.
            var operation = X.Get(fields, 2, "Stop");
            var cooldown = Mathf.Max(
                0f,
                NodeToolX.Finite(X.Num(fields, 3, 0f), 0f));
            UnityEngine.Object anchor;
            var scope = NodeToolX.Scope(
                scopeMode,
                nodeRunner,
                unit,
                out anchor);
            MarkRuntime.Ensure().Control(scope, key, operation, cooldown);
            yield return
                Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>
    /// Trigger node that registers with the runtime for a scope and key, so the graph can continue
    /// when that key is marked.
    /// </summary>
    public class WhenMarkedNode : ITriggerNode
    {
        public override void StartFrame(
            SavedNode savedNode,
            Unit unit,
            List<IDK.Node.Connection> connections,
            string[] fields,
            NodeRunner nodeRunner)
        {
            // Key is field 0 and scope is field 1, matching the two-field WHENMARKED list.
            var key = NodeToolX.Key(X.Get(fields, 0, "mark"));
            UnityEngine.Object anchor;
            var scope = NodeToolX.Scope(
                X.Get(fields, 1, "Ability"),
                nodeRunner,
                unit,
                out anchor);
            // The subscription keeps the saved node, unit and runner, so later events can run this
            // node's graph without this method being involved.
            MarkRuntime.Ensure().Subscribe(
                scope,
                key,
                savedNode,
                unit,
                nodeRunner);
        }

        /// <summary>
        /// Left empty, so the node does no per-frame polling; it reacts only through what Subscribe
        /// registered.
        /// </summary>
        public override void EveryFrame(
            SavedNode savedNode,
            Unit unit,
            List<IDK.Node.Connection> connections,
            string[] fields,
            NodeRunner nodeRunner)
        {
        }

        public override ValuePool GetValuePool(
            SavedNode savedNode,
            Unit unit,
            List<IDK.Node.Connection> connections,
            string[] fields)
        {
            return savedNode.GetValuePool(unit);
        }
    }

    /// <summary>
    /// Adds the seven mark node blueprints to Main.nodeDatabase once, keyed by the upper-case names
    /// the log line lists.
    /// </summary>
    internal static class MarkReg
    {
        /// <summary>
        /// Set to true after a pass that got past the guard. Later calls then return at once.
        /// </summary>
        internal static bool Registered;

        internal static void TryRegister()
        {
            // If the database is missing or empty, the method returns without setting Registered,
            // so a later call can try again once the database is filled.
            if (Registered ||
                Main.nodeDatabase == null ||
                Main.nodeDatabase.Count == 0)
            {
                return;
            }
            var database = Main.nodeDatabase;
            // All seven nodes share this colour and the "Variables" category.
            var color = new Color(0.65f, 0.82f, 0.48f);
            // Each key is added only when it is absent, so an entry already in the database under
            // the same key is left as it is.
            if (!database.ContainsKey("MARK"))
            {
                Add(
                    database,
                    "MARK",
                    "Try mark",
                    "Variables",
                    color,
                    new List<NodeBlueprint.ConnectionType>
                    {
                        NodeBlueprint.ConnectionType.Input,
                        NodeBlueprint.ConnectionType.Success,
                        NodeBlueprint.ConnectionType.Failure,
                        NodeBlueprint.ConnectionType.Target,
                        NodeBlueprint.ConnectionType.TargetObjectInput,
                        NodeBlueprint.ConnectionType.Targeting,
                        NodeBlueprint.ConnectionType.targetingForceAll,
                        NodeBlueprint.ConnectionType.toggleCastSucceededWithThis
                    },
                    new List<NodeBlueprint.Field>
                    {
                        Drop(
                            "Target",
                            NodeToolX.Targets),
                        Text("Mark key (blank = mark)"),
                        Drop("Scope", NodeToolX.Scopes),
                        Num("Max stacks (0 = unlimited)", 1f),
                        Num("Repeat interval (s)", 0f),
                        Num(
                            "Lifetime (s, 0 = until cleared)",
                            0f),
                        Drop(
                            "Refresh lifetime at stack limit",
                            NodeToolX.NoYes)
                    },
                    typeof(MarkNode));
            }
            if (!database.ContainsKey("CLEARMARK"))
            {
                // The target list here is written out by hand and includes "All with this key",
                // which ClearMarkNode checks for by exact text.
                Add(
                    database,
                    "CLEARMARK",
                    "Clear mark",
                    "Variables",
                    color,
                    new List<NodeBlueprint.ConnectionType>
                    {
                        NodeBlueprint.ConnectionType.Input,
                        NodeBlueprint.ConnectionType.Success,
                        NodeBlueprint.ConnectionType.Failure,
                        NodeBlueprint.ConnectionType.Target,
                        NodeBlueprint.ConnectionType.TargetObjectInput
                    },
                    new List<NodeBlueprint.Field>
                    {
                        Drop(
                            "Target",
                            new[]
                            {
                                "Self",
                                "Unit input",
                                "GameObject input",
                                "All with this key"
                            }),
                        Text("Mark key (blank = mark)"),
                        Drop("Scope", NodeToolX.Scopes),
                        Num(
                            "Re-mark cooldown after clear (s)",
                            0f)
                    },
                    typeof(ClearMarkNode));
            }
            if (!database.ContainsKey("IFMARKED"))
            {
                // The condition strings must match the literals IfMarkedNode compares against. A
                // renamed option would fall through to the count > 0 case.
                Add(
                    database,
                    "IFMARKED",
                    "If marked",
                    "Variables",
                    color,
                    new List<NodeBlueprint.ConnectionType>
                    {
                        NodeBlueprint.ConnectionType.Input,
                        NodeBlueprint.ConnectionType.Success,
                        NodeBlueprint.ConnectionType.Failure,
                        NodeBlueprint.ConnectionType.Target,
                        NodeBlueprint.ConnectionType.TargetObjectInput,
                        NodeBlueprint.ConnectionType.Targeting,
                        NodeBlueprint.ConnectionType.targetingForceAll,
                        NodeBlueprint.ConnectionType.toggleCastSucceededWithThis
                    },
                    new List<NodeBlueprint.Field>
                    {
                        Drop(
                            "Target",
                            NodeToolX.Targets),
                        Text("Mark key (blank = mark)"),
                        Drop("Scope", NodeToolX.Scopes),
                        Drop(
                            "Condition",
                            new[]
                            {
                                "Marked",
                                "Not marked",
                                "Stacks at least",
                                "Stacks below"
                            }),
                        Num("Stack threshold", 1f)
                    },
                    typeof(IfMarkedNode));
            }
            if (!database.ContainsKey("MARKCOUNT"))
            {
                Add(
                    database,
                    "MARKCOUNT",
                    "Mark count",
                    "Variables",
                    color,
                    new List<NodeBlueprint.ConnectionType>
                    {
                        NodeBlueprint.ConnectionType.Failure,
                        NodeBlueprint.ConnectionType.Target,
                        NodeBlueprint.ConnectionType.TargetObjectInput,
                        NodeBlueprint.ConnectionType
                            .toggleCastSucceededWithThis,
                        // The stack count is a number output, read like other number values.
                        NodeBlueprint.ConnectionType.Variable2
                    },
                    new List<NodeBlueprint.Field>
                    {
                        Drop(
                            "Target",
                            NodeToolX.Targets),
                        Text("Mark key (blank = mark)"),
                        Drop("Scope", NodeToolX.Scopes)
                    },
                    typeof(MarkCountNode));
                // The type is set after Add, so MARKCOUNT is flagged Dynamic, in line with
                // MarkCountNode.IsDynamic.
                database["MARKCOUNT"].type =
                    NodeBlueprint.Type.Dynamic;
            }
            if (!database.ContainsKey("WATCHMARK"))
            {
                // This list's order sets the indices WatchMarkNode reads, 0 to 21. A field
                // inserted here shifts every setting read after it.
                var watchFields = new List<NodeBlueprint.Field>
                {
                    Text("Mark key (blank = mark)"),
                    Drop("Scope", NodeToolX.Scopes),
                    Drop(
                        "Center",
                        NodeToolX.Targets),
                    Drop(
                        "Targets to mark",
                        new[] { "Units", "GameObjects" }),
                    Num("Radius (m)", 2f),
                    Num("Center offset X (m)", 0f),
                    Num("Center offset Y (m)", 0f),
                    Num("Center offset Z (m)", 0f),
                    Drop(
                        "Detection",
                        new[]
                        {
                            "Swept sphere (Capsule)",
                            "Sphere"
                        }),
                    Drop(
                        "Team filter",
                        new[] { "Enemies", "My team", "Everyone" }),
                    Drop(
                        "Include center",
                        NodeToolX.NoYes),
                    Drop(
                        "Mark attempt",
                        new[] { "OnStay", "OnEnter", "OnExit" }),
                    Num("Check interval (s)", 0.05f),
                    Num("Max stacks (0 = unlimited)", 1f),
                    Num("Repeat interval (s)", 0.25f),
                    Num(
                        "Mark lifetime (s, 0 = until cleared)",
                        0f),
                    Num(
                        "Watch duration (s, 0 = until stopped)",
                        0f),
                    Drop(
                        "Refresh lifetime at stack limit",
                        NodeToolX.NoYes),
                    Drop(
                        "Include static GameObjects",
                        NodeToolX.NoYes),
                    Text("GameObject name contains (optional)"),
                    Drop(
                        "Debug preview",
                        NodeToolX.NoYes),
                    Drop(
                        "Include defeated units",
                        NodeToolX.NoYes)
                };
                Add(
                    database,
                    "WATCHMARK",
                    "Watch mark (range)",
                    "Variables",
                    color,
                    new List<NodeBlueprint.ConnectionType>
                    {
                        NodeBlueprint.ConnectionType.Input,
                        NodeBlueprint.ConnectionType.Success,
                        NodeBlueprint.ConnectionType.Failure,
                        NodeBlueprint.ConnectionType.Target,
                        NodeBlueprint.ConnectionType.TargetObjectInput
                    },
                    watchFields,
                    typeof(WatchMarkNode));
            }
            if (!database.ContainsKey("MARKWATCHCONTROL"))
            {
                Add(
                    database,
                    "MARKWATCHCONTROL",
                    "Control mark watch",
                    "Variables",
                    color,
                    new List<NodeBlueprint.ConnectionType>
                    {
                        NodeBlueprint.ConnectionType.Input,
                        NodeBlueprint.ConnectionType.Success
                    },
                    new List<NodeBlueprint.Field>
                    {
                        Text("Mark key (blank = mark)"),
                        Drop("Scope", NodeToolX.Scopes),
                        Drop(
                            "Action",
                            new[]
                            {
                                "Stop",
                                "Pause",
                                "Resume",
                                "Stop and clear"
                            }),
                        Num(
                            "Re-mark cooldown on clear (s)",
                            0f)
                    },
                    typeof(MarkWatchControlNode));
            }
            if (!database.ContainsKey("WHENMARKED"))
            {
                Add(
                    database,
                    "WHENMARKED",
                    "When marked",
                    "Variables",
                    color,
                    new List<NodeBlueprint.ConnectionType>
                    {
                        NodeBlueprint.ConnectionType.Success,
                        NodeBlueprint.ConnectionType.Targeting,
                        NodeBlueprint.ConnectionType.targetingForceAll,
                        NodeBlueprint.ConnectionType
                            .toggleCastSucceededWithThis
                    },
                    new List<NodeBlueprint.Field>
                    {
                        Text("Mark key (blank = mark)"),
                        Drop("Scope", NodeToolX.Scopes)
                    },
                    typeof(WhenMarkedNode));
                // WHENMARKED is flagged as a Trigger after being added, matching its ITriggerNode
                // class.
                database["WHENMARKED"].type =
                    NodeBlueprint.Type.Trigger;
            }
            // Set even when every key already existed and nothing was added.
            Registered = true;
            if (Log != null)
            {
                // The message names all seven keys, including any that were skipped because they
                // already existed.
                Log.LogInfo(
                    "(Mark) Registered MARK, CLEARMARK, IFMARKED, " +
                        "MARKCOUNT, WATCHMARK, MARKWATCHCONTROL, " +
                        "WHENMARKED in Variables.");
            }
        }
    }
}
