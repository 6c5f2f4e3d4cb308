/*
 * Logs how Mark-related node graphs are set up and run, with throttling so frequent events do not
 * flood the log. When a NodeRunner begins, Attach collects every mark node plus every node
 * reachable from one through NextNode links followed in either direction, stores that set per
 * runner, and logs each mark node's fields and inputs. Later RunNode calls on a traced node are
 * logged as a NodeRequested stage. Stage and Report throttle per node and caster for two seconds,
 * while Accepted and Delivered spend the runtime's EventTraceBudget. Side tables are
 * ConditionalWeakTables, so entries go away with their runner, node or unit.
 */
using System; using System.Collections; using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS; using Landfall.TABS.AI.Components; using Landfall.TABS.AI.Compass; using Landfall.TABS.GameState;
using HarmonyLib; using IDK; using IDK.Node_Related_Scripts; using IDK.NodeScripts; using TABS.Databases.Localization; using TABS.LobbyThings.LevelPreview; using TABS.NodeScripts; using TABS.Weather;
using UnityEngine; using UnityEngine.UI;
namespace AlroTec
{
    internal static class MarkDiagnostics
    {
        /// <summary>
        /// Set of nodes whose execution is worth tracing for one runner: the mark nodes and
        /// everything chained to them by NextNode links.
        /// </summary>
        private sealed class Trace
        {
            internal readonly HashSet<SavedNode> Nodes = new HashSet<SavedNode>();
        }

        /// <summary>
        /// Weak keys let a destroyed runner drop its trace without any explicit cleanup call.
        /// </summary>
        private static readonly ConditionalWeakTable<NodeRunner,Trace> Traces =
            new ConditionalWeakTable<NodeRunner,Trace>();

        /// <summary>
        /// Throttle state for one node and caster pair: Stages maps a stage name to the unscaled
        /// time before which that stage stays silent, and NextLog does the same for Report.
        /// </summary>
        private sealed class State
        {
            internal readonly Dictionary<string,float> Stages =
                new Dictionary<string,float>(StringComparer.Ordinal);
            internal float NextLog;
        }

        /// <summary>
        /// Keyed first by node and then by caster, because the same graph node can run for several
        /// units, each needing its own throttle.
        /// </summary>
        private static readonly ConditionalWeakTable<SavedNode,ConditionalWeakTable<Unit,State>> States =
            new ConditionalWeakTable<SavedNode,ConditionalWeakTable<Unit,State>>();

        /// <summary>
        /// Only these four blueprint keys count as mark nodes; a node without a blueprint never
        /// does.
        /// </summary>
        private static bool IsMark(SavedNode node)
        {
            if (node == null || node.blueprint == null) return false;
            string key = node.blueprint.key;
            return key == "MARK" || key == "IFMARKED" ||
                key == "WHENMARKED" || key == "WATCHMARK";
        }

        /// <summary>
        /// Unity's overloaded equality makes destroyed objects print as "null" as well.
        /// </summary>
        internal static string Identity(UnityEngine.Object obj)
        {
            return obj == null ? "null" : obj.name + "#" + obj.GetInstanceID().ToString();
        }

        internal static string NodeName(SavedNode node)
        {
            if (node == null) return "null";
            string name = node.blueprint == null ? "Unknown" : node.blueprint.Name;
            return name + "#" + node.GetInstanceID().ToString();
        }

        /// <summary>
        /// The runtime records the bare line, and the plugin log gets it with the category prefix.
        /// </summary>
        private static void Log(string prefix, string line)
        {
            MarkRuntime runtime = MarkRuntime.Existing;
            if (runtime != null) runtime.RecordDiagnostic(line);
            if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogInfo(prefix + line);
        }

        /// <summary>
        /// Each logged event spends one unit of the runtime's EventTraceBudget; once it reaches
        /// zero, accepted and delivered events are no longer logged until something outside this
        /// class raises the budget again.
        /// </summary>
        internal static void Accepted(MarkRuntime runtime, SavedNode source, Unit caster,
            string scope, string key, GameObject target, int stacks, string reason)
        {
            if (runtime == null || runtime.EventTraceBudget <= 0) return;
            runtime.EventTraceBudget--;
            Log("(Mark event) ", "id=" + runtime.LastAcceptedEventId.ToString()
                + " stage=Accepted source=" + NodeName(source)
                + " caster=" + Identity(caster) + " scope=" + scope + " key=" + key
                + " target=" + Identity(target) + " stacks=" + stacks.ToString()
                + " listeners=" + runtime.LastAcceptedRecipients.ToString()
                + " frame=" + Time.frameCount.ToString()
                + " gameTime=" + Time.time.ToString() + " " + reason);
        }

        /// <summary>
        /// Logs one line per listener that receives an event, tagged with the same event id as the
        /// Accepted line so the two can be matched.
        /// </summary>
        internal static void Delivered(MarkRuntime runtime, MarkDelivery delivery, SavedNode next)
        {
            if (runtime == null || delivery == null || delivery.Subscription == null ||
                runtime.EventTraceBudget <= 0) return;
            runtime.EventTraceBudget--;
            MarkSubscription subscription = delivery.Subscription;
            Log("(Mark event) ", "id=" + delivery.EventId.ToString()
                + " stage=Delivered listener=" + NodeName(subscription.Node)
                + " caster=" + Identity(subscription.Caster)
                + " target=" + Identity(delivery.Target)
                + " next=" + NodeName(next) + " frame=" + Time.frameCount.ToString()
                + " gameTime=" + Time.time.ToString());
        }

        /// <summary>
        /// Runners with no mark node return early, and no trace is stored for them.
        /// </summary>
        internal static void Attach(NodeRunner runner)
        {
            if (runner == null || runner.nodeScene == null || runner.nodeScene.everyNode == null) return;
            SavedNode[] all = runner.nodeScene.everyNode;
            Trace trace = new Trace();
            foreach (SavedNode node in all) if (IsMark(node)) trace.Nodes.Add(node);
            if (trace.Nodes.Count == 0) return;

            // Every NextNode link is stored in both directions, so the search below reaches
            // upstream nodes as well as downstream ones. For example, with C→A→MARK→B, the trace
            // ends with all four nodes.
            var graph = new Dictionary<SavedNode,List<SavedNode>>();
            foreach (SavedNode node in all)
            {
                if (node == null || node.connections == null) continue;
                SavedNode next = Utility.GetNode(node.connections, NodeBlueprint.ConnectionType.NextNode);
                if (next == null) continue;
                Link(graph, node, next);
                Link(graph, next, node);
            }
            // Breadth-first search from all mark nodes at once; HashSet.Add returning false stops
            // a node from being queued twice, which also ends cycles.
            var queue = new Queue<SavedNode>(trace.Nodes);
            while (queue.Count > 0)
            {
                List<SavedNode> connected;
                if (!graph.TryGetValue(queue.Dequeue(), out connected)) continue;
                foreach (SavedNode candidate in connected)
                    if (trace.Nodes.Add(candidate)) queue.Enqueue(candidate);
            }
            // ConditionalWeakTable.Add throws on an existing key, so any earlier trace from a
            // previous Begin on the same runner is removed first.
            Traces.Remove(runner); Traces.Add(runner, trace);
            MarkRuntime.Ensure();

            // The caster is taken from the runner's root transform, so the runner is expected to
            // sit under the unit's hierarchy.
            Unit caster = runner.transform.root.GetComponent<Unit>();
            Log("(Mark graph) ", "runner=" + Identity(runner)
                + " caster=" + Identity(caster)
                + " tracedNodes=" + trace.Nodes.Count.ToString()
                + " frame=" + Time.frameCount.ToString());
            foreach (SavedNode node in all)
            {
                if (!IsMark(node)) continue;
                Log("(Mark graph) ", "node=" + NodeName(node)
                    + " fields=[" + string.Join(" | ", node.fields.ToArray()) + "]"
                    + " unitInput=" + Input(node, NodeBlueprint.ConnectionType.TargetUnitInput)
                    + " objectInput=" + Input(node, NodeBlueprint.ConnectionType.TargetObjectInput)
                    + " next=" + Input(node, NodeBlueprint.ConnectionType.NextNode));
            }
        }

        /// <summary>
        /// Appends b to a's adjacency list, creating the list on first use; duplicate edges are
        /// kept.
        /// </summary>
        private static void Link(Dictionary<SavedNode,List<SavedNode>> graph, SavedNode a, SavedNode b)
        {
            List<SavedNode> list;
            if (!graph.TryGetValue(a, out list)) { list = new List<SavedNode>(); graph.Add(a, list); }
            list.Add(b);
        }

        private static string Input(SavedNode node, NodeBlueprint.ConnectionType type)
        {
            return node == null || node.connections == null ? "null"
                : NodeName(Utility.GetNode(node.connections, type));
        }

        /// <summary>
        /// Only runners that passed Attach and nodes inside their trace set produce a log line.
        /// </summary>
        internal static void Requested(NodeRunner runner, SavedNode node)
        {
            Trace trace;
            if (runner == null || node == null || !Traces.TryGetValue(runner, out trace) ||
                !trace.Nodes.Contains(node)) return;
            Unit caster = runner.transform.root.GetComponent<Unit>();
            Stage(node, caster, "NodeRequested", "next=" +
                Input(node, NodeBlueprint.ConnectionType.NextNode));
        }

        /// <summary>
        /// Repeats of the same stage for one node and caster are dropped for two seconds of
        /// unscaled time. For example, a stage logged at 10.0 is silent until 12.0, while a
        /// different stage name is logged at once.
        /// </summary>
        internal static void Stage(SavedNode node, Unit caster, string stage,
            string detail)
        {
            if (node == null || caster == null) return;
            State state = States.GetOrCreateValue(node).GetOrCreateValue(caster);
            float next;
            if (state.Stages.TryGetValue(stage, out next) && Time.unscaledTime < next) return;
            state.Stages[stage] = Time.unscaledTime + 2f;
            Log("(Mark path) ", "node=" + NodeName(node)
                + " caster=" + Identity(caster) + " stage=" + stage
                + " frame=" + Time.frameCount.ToString()
                + " gameTime=" + Time.time.ToString("0.000")
                + " " + detail);
        }

        /// <summary>
        /// Uses its own NextLog timer, separate from the per-stage timers, so decisions and path
        /// stages do not throttle each other.
        /// </summary>
        internal static void Report(SavedNode node, Unit caster, MarkRuntime runtime,
            string scope, string key, GameObject target, string result, int stacks)
        {
            if (node == null || caster == null || runtime == null) return;
            State state = States.GetOrCreateValue(node).GetOrCreateValue(caster);
            if (Time.unscaledTime < state.NextLog) return;
            state.NextLog = Time.unscaledTime + 2f;
            // Searched only when nothing was found on the target, to show that the mark landed on
            // a different object belonging to the same unit.
            string related = stacks == 0 && target != null
                ? runtime.RelatedMarkedTarget(scope, key, target) : null;
            string id = target == null ? "null" : target.name + "#" + target.GetInstanceID().ToString();
            // A Unit on the object itself means a unit root; otherwise a Unit on a parent marks it
            // as part of a unit.
            string targetKind = target == null ? "none" :
                target.GetComponent<Unit>() != null ? "Unit root" :
                NodeToolX.UnitOf(target) != null ? "Unit part GameObject" : "GameObject";
            string detail = "node=" + NodeName(node) + " caster=" + Identity(caster) + " key=" + key
                + " scope=" + (scope ?? "null") + " target=" + id + " targetKind=" + targetKind
                + " result=" + result + " stacks=" + stacks.ToString()
                + " frame=" + Time.frameCount.ToString()
                + " gameTime=" + Time.time.ToString("0.000")
                + " unitInput=" + Input(node, NodeBlueprint.ConnectionType.TargetUnitInput)
                + " objectInput=" + Input(node, NodeBlueprint.ConnectionType.TargetObjectInput);
            if (!string.IsNullOrEmpty(related)) detail += " | TargetIdentityMismatch: another object on this unit is marked: " + related;
            Log("(Mark decision) ", detail);
        }
    }

    /// <summary>
    /// Runs after NodeRunner.Begin, and any exception from the scan is logged rather than passed
    /// back into the game's runner.
    /// </summary>
    [HarmonyPatch(typeof(NodeRunner), "Begin")]
    public static class MarkTraceInitializationPatch
    {
        private static void Postfix(NodeRunner __instance)
        {
            try { MarkDiagnostics.Attach(__instance); }
            catch (Exception exception)
            {
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogError("(Mark graph) " + exception);
            }
        }
    }

    /// <summary>
    /// Runs after every RunNode call so traced nodes log the moment they are asked to run.
    /// </summary>
    [HarmonyPatch(typeof(NodeRunner), "RunNode")]
    public static class MarkTraceRequestPatch
    {
        private static void Postfix(NodeRunner __instance, SavedNode node)
        {
            MarkDiagnostics.Requested(__instance, node);
        }
    }
}
