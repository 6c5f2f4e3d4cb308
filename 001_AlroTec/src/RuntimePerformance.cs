/*
 * Harmony patches around the node-graph runtime that time its work and shorten its costly paths.
 * While profiling is on, RunNode enumerators are wrapped for measurement. List-to-array copies and
 * Debug.Log calls inside node code are redirected to RuntimePerf helpers. Scene build and save
 * each take one object search in a prefix, keep it as a per-call state reachable through a static
 * Current, let patched lookups read it, and restore the previous state in a finalizer. Spawning
 * explosions is replaced by an equivalent enumerator that also records timings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using IDK;
using NodeScripts = IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec;

/// <summary>
/// Add runtime measurement and eliminate the measured hot paths.
/// </summary>
[HarmonyPatch(typeof(NodeRunner), nameof(NodeRunner.RunNode))]
public static class NodeExecutionMeasurePatch
{
    /// <summary>
    /// Priority.Last makes this postfix run after the other postfixes on RunNode, so it wraps
    /// whichever enumerator they leave in __result.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    static void Postfix(SavedNode node, ref IEnumerator __result)
    {
        // A null enumerator is left alone, since there would be nothing to observe.
        if (!RuntimePerf.Profiling || __result == null)
        {
            return;
        }

        RuntimePerf.Calls++;
        // The wrapper is labelled with the blueprint name, or "null" when the node or its
        // blueprint is missing.
        __result = RuntimePerf.Observe(__result, node != null && node.blueprint != null ? node.blueprint.Name : "null");
    }
}

[HarmonyPatch]
public static class RuntimeFieldSnapshotPatch
{
    /// <summary>
    /// RunNode and BeginInternal return enumerators, so their bodies are reached through
    /// RuntimePerf.Iterator, while GetValueOfConnections is patched directly.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return RuntimePerf.Iterator(AccessTools.Method(typeof(NodeRunner), nameof(NodeRunner.RunNode)));
        yield return RuntimePerf.Iterator(AccessTools.Method(typeof(NodeRunner), "BeginInternal"));
        yield return AccessTools.Method(typeof(NodeRunner), nameof(NodeRunner.GetValueOfConnections));
    }

    /// <summary>
    /// Redirects each List&lt;string&gt;.ToArray call in the target bodies to
    /// RuntimePerf.SnapshotFields and passes every other instruction through unchanged.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var original = AccessTools.Method(typeof(List<string>), nameof(List<string>.ToArray));
        var replacement = AccessTools.Method(typeof(RuntimePerf), nameof(RuntimePerf.SnapshotFields));
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(original))
            {
                // The list method is invoked through a virtual call, so the opcode is switched to
                // a plain call before it targets the RuntimePerf method; the list already on the
                // stack is what the replacement receives.
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
            }
            yield return instruction;
        }
    }
}

[HarmonyPatch]
public static class RoutineNodeLogPerformancePatch
{
    /// <summary>
    /// Lists each build, save, run and field-access path whose Debug.Log(object) calls are
    /// redirected; the enumerator-returning ones again go through RuntimePerf.Iterator.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(NodeManager), nameof(NodeManager.BuildNodeScene));
        yield return AccessTools.Method(typeof(SavedNodeScene), nameof(SavedNodeScene.Instance));
        yield return AccessTools.Method(typeof(SavedNodeScene), nameof(SavedNodeScene.SavedNodeSceneToNodeScene));
        yield return AccessTools.Method(typeof(NodeRunner), nameof(NodeRunner.GetValueOfConnections));
        yield return RuntimePerf.Iterator(AccessTools.Method(typeof(NodeRunner), nameof(NodeRunner.RunNode)));
        yield return RuntimePerf.Iterator(AccessTools.Method(typeof(NodeRunner), "TriggerConnection"));
        yield return RuntimePerf.Iterator(AccessTools.Method(typeof(NodeScripts.IfVariableNode), nameof(NodeScripts.IfVariableNode.RunNode)));
        yield return AccessTools.Method(typeof(NodeScripts.GetGameobject), "GetDynamicValue");
        yield return RuntimePerf.Iterator(AccessTools.Method(typeof(NodeScripts.DestroyNode), nameof(NodeScripts.DestroyNode.RunNode)));
        yield return AccessTools.PropertyGetter(typeof(NodeField), nameof(NodeField.Value));
        yield return AccessTools.PropertySetter(typeof(NodeField), nameof(NodeField.Value));
    }

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var original = AccessTools.Method(typeof(UnityEngine.Debug), nameof(UnityEngine.Debug.Log), new[] { typeof(object) });
        var replacement = AccessTools.Method(typeof(RuntimePerf), nameof(RuntimePerf.QuietLog));
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(original))
            {
                // Only the operand is swapped, because Debug.Log(object) is already a static call,
                // so the opcode and the argument on the stack stay valid.
                instruction.operand = replacement;
            }
            yield return instruction;
        }
    }
}

/// <summary>
/// Shares one Node search with everything that runs during a single BuildNodeScene call, so
/// repeated searches for every Node become array reads.
/// </summary>
internal static class GraphBuildLookup
{
    /// <summary>
    /// Per-build snapshot that is chained to the outer build through Previous, so nested builds
    /// unwind in order.
    /// </summary>
    internal sealed class BuildState
    {
        internal BuildState Previous;
        internal Node[] Nodes;
        /// <summary>
        /// Maps each node's instance ID to its index plus one, so a stored 0 never stands for a
        /// real node.
        /// </summary>
        internal readonly Dictionary<int, int> Ids = new Dictionary<int, int>();
        internal long Started;
    }

    /// <summary>
    /// Non-null only between the build prefix and finalizer, and shared by all threads.
    /// </summary>
    internal static BuildState Current;

    internal static Node[] Nodes()
    {
        // Outside a build this falls back to a fresh search, so the redirected call still returns
        // every Node.
        return Current == null ? SafeSearch.FindObjectsOfType<Node>() : Current.Nodes;
    }

    /// <summary>
    /// Reports false when no build is running, the node is null or the node was not found by the
    /// prefix search; id stays 0 in those cases.
    /// </summary>
    internal static bool TryId(Node node, out int id)
    {
        id = 0;
        return Current != null && node != null && Current.Ids.TryGetValue(node.GetInstanceID(), out id);
    }
}

[HarmonyPatch(typeof(NodeManager), nameof(NodeManager.BuildNodeScene))]
public static class GraphBuildPerformancePatch
{
    static void Prefix(out GraphBuildLookup.BuildState __state)
    {
        // A null state tells the finalizer that nothing was set up and nothing needs undoing.
        __state = null;
        if (!RuntimePerf.Enabled)
        {
            return;
        }
        __state = new GraphBuildLookup.BuildState
        {
            Previous = GraphBuildLookup.Current,
            Nodes = SafeSearch.FindObjectsOfType<Node>(),
            Started = Stopwatch.GetTimestamp()
        };
        for (var index = 0; index < __state.Nodes.Length; index++)
        {
            // For example, the third node found is stored as 3, matching the one-based IDs used by
            // the save lookup.
            __state.Ids[__state.Nodes[index].GetInstanceID()] = index + 1;
        }
        // Published only after the map is complete, so lookups during the build never see a
        // half-filled state.
        GraphBuildLookup.Current = __state;
    }

    static Exception Finalizer(Exception __exception, GraphBuildLookup.BuildState __state)
    {
        if (__state != null)
        {
            // Restores the outer state even when the build throws, because finalizers run on both
            // outcomes.
            GraphBuildLookup.Current = __state.Previous;
            if (AlroTecPlugin.Log != null)
            {
                AlroTecPlugin.Log.LogInfo("(Perf Build) nodes=" + __state.Nodes.Length +
                    " elapsedMs=" + RuntimePerf.Elapsed(__state.Started).ToString("0.0") +
                    " success=" + (__exception == null));
            }
        }
        // Returning the caught exception lets it propagate unchanged; returning null here would
        // swallow it.
        return __exception;
    }

    /// <summary>
    /// Points the parameterless generic Object.FindObjectsOfType&lt;Node&gt;() call inside
    /// BuildNodeScene at GraphBuildLookup.Nodes, which returns the prefix snapshot.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var replacement = AccessTools.Method(typeof(GraphBuildLookup), nameof(GraphBuildLookup.Nodes));
        foreach (var instruction in instructions)
        {
            var method = instruction.operand as MethodInfo;
            // The match is limited to the Node instantiation, so searches for other types inside
            // the build stay untouched.
            if (method != null && method.DeclaringType == typeof(UnityEngine.Object) &&
                method.Name == nameof(UnityEngine.Object.FindObjectsOfType) && method.IsGenericMethod &&
                method.GetParameters().Length == 0 && method.GetGenericArguments()[0] == typeof(Node))
            {
                instruction.operand = replacement;
            }
            yield return instruction;
        }
    }
}

/// <summary>
/// Serialization counterpart of GraphBuildLookup, holding the one-based ID map for SavedNode
/// objects during SavedNodeScene.Instance.
/// </summary>
internal static class GraphSaveLookup
{
    internal sealed class SaveState
    {
        internal SaveState Previous;
        internal readonly Dictionary<int, int> Ids = new Dictionary<int, int>();
        internal long Started;
        internal int Nodes;
    }

    /// <summary>
    /// ThreadStatic gives each thread its own chain of save states, unlike the build lookup.
    /// </summary>
    [ThreadStatic]
    internal static SaveState Current;
}

[HarmonyPatch(typeof(SavedNodeScene), nameof(SavedNodeScene.Instance))]
public static class GraphSavePerformancePatch
{
    static void Prefix(NodeScene nodescene, out GraphSaveLookup.SaveState __state)
    {
        __state = null;
        if (!RuntimePerf.Enabled)
        {
            return;
        }
        __state = new GraphSaveLookup.SaveState
        {
            Previous = GraphSaveLookup.Current,
            Started = Stopwatch.GetTimestamp(),
            Nodes = nodescene != null && nodescene.everyNode != null ? nodescene.everyNode.Length : 0
        };
        // IDs come from every SavedNode found in the scene, numbered in search order starting at
        // 1.
        var saved = SafeSearch.FindObjectsOfType<SavedNode>();
        for (var index = 0; index < saved.Length; index++)
        {
            __state.Ids[saved[index].GetInstanceID()] = index + 1;
        }
        GraphSaveLookup.Current = __state;
    }

    static Exception Finalizer(Exception __exception, GraphSaveLookup.SaveState __state)
    {
        if (__state != null)
        {
            GraphSaveLookup.Current = __state.Previous;
            if (AlroTecPlugin.Log != null)
            {
                AlroTecPlugin.Log.LogInfo("(Perf Serialize) nodes=" + __state.Nodes +
                    " elapsedMs=" + RuntimePerf.Elapsed(__state.Started).ToString("0.0") +
                    " success=" + (__exception == null));
            }
        }
        return __exception;
    }
}

[HarmonyPatch(typeof(SavedNode), nameof(SavedNode.GetNodeInstanceID))]
public static class SavedIdPerformancePatch
{
    static bool Prefix(SavedNode __instance, ref int __result)
    {
        // Falls back to the game's own method when the feature is off, no save is running or the
        // instance is null.
        if (!RuntimePerf.Enabled || GraphSaveLookup.Current == null || __instance == null)
        {
            return true;
        }
        // A SavedNode missing from the map, such as one created after the prefix search, gets 0
        // because TryGetValue zeroes the out value.
        GraphSaveLookup.Current.Ids.TryGetValue(__instance.GetInstanceID(), out __result);
        // Returning false skips the original method, so the map value is the result.
        return false;
    }
}

[HarmonyPatch(typeof(NodeScripts.SpawnExplosionNode), nameof(NodeScripts.SpawnExplosionNode.RunNode))]
public static class ExplosionPerformancePatch
{
    static readonly FieldInfo TeamField = AccessTools.Field(typeof(Explosion), "team");
    static readonly FieldInfo OwnerField = AccessTools.Field(typeof(Explosion), "ownUnit");

    static bool Prefix(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner, ref IEnumerator __result)
    {
        // If either private Explosion field cannot be found, the original node runs instead,
        // because the replacement must write both.
        if (!RuntimePerf.Enabled || TeamField == null || OwnerField == null)
        {
            return true;
        }
        __result = Run(savedNode, unit, connections, fields, nodeRunner);
        var flow = MarkEventFlow.Current;
        // The mark-event wrapper is added only when the active flow belongs to this same runner.
        if (flow != null && flow.Runner == nodeRunner)
        {
            __result = MarkEventFlow.Wrap(__result, flow);
        }
        return false;
    }

    static IEnumerator Run(SavedNode saved, Unit caster, List<Node.Connection> connections, string[] fields, NodeRunner runner)
    {
        // The first Any-type connection supplies the points to spawn at; missing links leave
        // targets null.
        var target = Utility.GetNode(connections, NodeBlueprint.ConnectionType.Any);
        var targetPool = target != null ? Utility.GetValuePoolSmart(target, caster) : null;
        var targets = targetPool != null ? targetPool.GetValues<GameObject>() : null;
        var flow = MarkEventFlow.Current;
        // Stage diagnostics are written only for a non-damage flow on this runner.
        var diagnose = flow != null && !flow.IsDamage && flow.Runner == runner;
        var pool = saved.GetValuePool(caster);
        // The node's own pool is emptied first, so it ends up holding only the explosions spawned
        // on this run.
        pool.ClearValues();
        GameObject template;
        var prefab = X.Get(fields, 0, "");
        // Field 0 names the prefab in the shared catalog; when no target exists or the name is
        // unknown, a warning is logged and the tail step runs instead of output 0.
        if (targets == null || !SharedEffectCatalog.Explosions().TryGetValue(prefab, out template) || template == null)
        {
            EffectObjectX.Warn("Summon Explosion: missing target or explosion prefab: " + prefab);
            yield return AcNodeFixes.Tail(saved, runner);
            yield break;
        }
        if (diagnose)
        {
            MarkDiagnostics.Stage(saved, caster, "ExplosionInput", "positionCount=" + targets.Length + " prefab=" + prefab);
        }
        // Field 1 is the damage, defaulting to 0, and field 2 is the team mode.
        var damage = X.Num(fields, 1, 0f);
        var mode = X.Get(fields, 2, "");
        var spawned = 0;
        foreach (var point in targets)
        {
            if (point == null)
            {
                continue;
            }
            // A timestamp of 0 means profiling is off and skips the timing below.
            var stopwatch = RuntimePerf.Profiling ? Stopwatch.GetTimestamp() : 0L;
            GameObject explosion = null;
            try
            {
                try
                {
                    explosion = DamageHooks.Tag(ObjectConstruction.Instantiate(template), DamageOrigin.Skill, caster);
                }
                finally
                {
                    // Sitting in finally, the instantiate time is added even when instantiation
                    // throws.
                    if (stopwatch != 0L)
                    {
                        RuntimePerf.InstantiateMs += RuntimePerf.Elapsed(stopwatch);
                    }
                }
                explosion.transform.position = point.transform.position;
                explosion.transform.forward = point.transform.forward;
                // Team and owner come from the Unit at the target point's root, not from the
                // caster.
                var owner = point.transform.root.GetComponent<Unit>();
                if (owner != null)
                {
                    // The team is set before activation so the object already carries it when it
                    // is switched on.
                    var holder = ObjectConstruction.GetComponentInChildren<TeamHolder>(explosion);
                    if (holder != null)
                    {
                        holder.team = owner.Team;
                    }
                    ObjectConstruction.SetActive(explosion, true);
                    // After activation the holder is looked up again if it was missing, and the
                    // team is applied once more.
                    if (holder == null)
                    {
                        holder = ObjectConstruction.GetComponentInChildren<TeamHolder>(explosion);
                    }
                    if (holder != null)
                    {
                        holder.team = owner.Team;
                    }
                    foreach (var damagePart in ObjectConstruction.GetComponentsInChildren<Explosion>(explosion))
                    {
                        damagePart.damage = damage;
                        // "My team" keeps the owner's team; any other mode value, including an
                        // empty one, uses the opposing team.
                        TeamField.SetValue(damagePart, mode == "My team" ? owner.Team : TeamUtlity.GetOtherTeam(owner.Team));
                        OwnerField.SetValue(damagePart, owner);
                    }
                }
                else
                {
                    ObjectConstruction.SetActive(explosion, true);
                }
                pool.AddValue(explosion);
                if (RuntimePerf.Profiling)
                {
                    RuntimePerf.Explosions++;
                }
                spawned++;
            }
            catch (Exception ex)
            {
                if (explosion != null)
                {
                    UnityEngine.Object.Destroy(explosion);
                }
                AcNodeFixes.Warn("Summon explosion instance", ex);
            }
        }
        if (diagnose)
        {
            MarkDiagnostics.Stage(saved, caster, "ExplosionSpawned", "count=" + spawned);
        }
        // Fires output connection 0 once, after all points, even if some spawns failed.
        yield return Utility.TriggerConnection(saved, runner, 0);
    }
}

/// <summary>Measure build transitions without altering their lifetimes or ordering.</summary>
[HarmonyPatch]
public static class EditorTransitionMeasurePatch
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(NodeManager), nameof(NodeManager.DoInAnimation));
        yield return AccessTools.Method(typeof(NodeManager), nameof(NodeManager.RefreshAbility));
        yield return AccessTools.Method(typeof(NodeManager), nameof(NodeManager.TestUnit));
    }

    static void Prefix(out long __state)
    {
        // 0 stands for disabled, so the finalizer skips logging.
        __state = RuntimePerf.Enabled ? Stopwatch.GetTimestamp() : 0L;
    }

    /// <summary>
    /// Logs the elapsed time and success per patched method, then returns the exception so it is
    /// rethrown unchanged.
    /// </summary>
    static Exception Finalizer(MethodBase __originalMethod, Exception __exception, long __state)
    {
        if (__state != 0L && AlroTecPlugin.Log != null)
        {
            AlroTecPlugin.Log.LogInfo("(Perf Transition) method=" + __originalMethod.Name +
                " elapsedMs=" + RuntimePerf.Elapsed(__state).ToString("0.0") + " success=" + (__exception == null));
        }
        return __exception;
    }
}
