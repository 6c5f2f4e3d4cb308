/*
 * Holds runtime optimisation switches and profiling counters, and replaces two node-system hot
 * paths while Enabled is true. Field lists are snapshotted into reused arrays, logs can be
 * filtered, and coroutines can be wrapped to time each step. RuntimePerfMonitor ticks the visual
 * budget and preview pool each frame. While Profiling is on, it turns the counters into a status
 * text and a top-three hot list about once a second and then resets them. When Enabled is false,
 * the Harmony prefixes return true and the original methods run instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using IDK;
using Landfall.TABS;
using UnityEngine;
using NodeScripts = IDK.NodeScripts;
namespace AlroTec {
internal static class RuntimePerf {
    internal static bool Enabled = true, VerboseLogs;
    internal static bool Profiling;
    internal static string Status = "采样未开启；运行时优化默认开启。";
    internal static long Calls, Queries;
    internal static double NodeMs, QueryMs;
    internal static string HotNodes = "";
    internal static readonly Dictionary<string, double> Hot = new Dictionary<string, double>();
    /// <summary>
    /// Keyed by the list instance itself, so a cached array does not keep its list alive and
    /// disappears along with it.
    /// </summary>
    private static readonly ConditionalWeakTable<List<string>, Fields> FieldCache =
        new ConditionalWeakTable<List<string>, Fields>();
    // List.ToArray() allocates on every call. Unchanged field lists reuse the same array;
    // a change in Count or in an element creates a new snapshot.
    internal static string[] SnapshotFields(List<string> fields) {
        if (!Enabled) return fields.ToArray();
        Fields cached = FieldCache.GetOrCreateValue(fields);
        string[] values = cached.Values;
        bool reusable = values != null && values.Length == fields.Count;
        if (reusable) for (int i = 0; i < values.Length; i++)
            if (values[i] != fields[i]) { reusable = false; break; }
        if (!reusable) cached.Values = fields.ToArray();
        return cached.Values;
    }
    private sealed class Fields { internal string[] Values; }
    internal static long Explosions;
    internal static double InstantiateMs;
    internal static double Elapsed(long start) { return (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency; }
    internal static void Reset() { Calls = Queries = Explosions = 0; NodeMs = QueryMs = InstantiateMs = 0; Hot.Clear(); }
    /// <summary>
    /// When optimisation is on and verbose logging is off, only string messages containing one of
    /// the listed markers reach the Unity log. Every other message is dropped.
    /// </summary>
    internal static void QuietLog(object message) {
        if (!Enabled || VerboseLogs) { UnityEngine.Debug.Log(message); return; }
        string text = message as string;
        if (text != null && (text.IndexOf("Something went wrong", StringComparison.OrdinalIgnoreCase) >= 0
            || text.IndexOf("exception", StringComparison.OrdinalIgnoreCase) >= 0
            || text.StartsWith("NULL ALERT", StringComparison.Ordinal)
            || text.StartsWith("No nodeFunction", StringComparison.Ordinal))) UnityEngine.Debug.Log(message);
    }
    // Finds MoveNext of the iterator class generated for a coroutine method.
    internal static MethodInfo Iterator(MethodInfo factory) {
        foreach (Type nested in factory.DeclaringType.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            if (nested.Name.StartsWith("<" + factory.Name + ">", StringComparison.Ordinal) && typeof(IEnumerator).IsAssignableFrom(nested))
                return AccessTools.Method(nested, "MoveNext");
        throw new MissingMethodException("Iterator MoveNext not found: " + factory);
    }
    /// <summary>
    /// A null coroutine stays null, so callers can pass the result on unchanged.
    /// </summary>
    internal static IEnumerator Observe(IEnumerator inner, string name) { return inner == null ? null : new TimedEnumerator(inner, name); }
    private sealed class TimedEnumerator : IEnumerator, IDisposable {
        private readonly IEnumerator _inner;
        private readonly string _name;
        internal TimedEnumerator(IEnumerator inner, string name) { _inner = inner; _name = name; }
        public object Current { get { return _inner.Current; } }
        /// <summary>
        /// Timing runs in finally, so a step that throws is still added to NodeMs and to this
        /// name's total in Hot. When Profiling is off, the step is passed straight through.
        /// </summary>
        public bool MoveNext() {
            if (!Profiling) return _inner.MoveNext();
            long start = Stopwatch.GetTimestamp();
            try { return _inner.MoveNext(); }
            finally {
                double ms = Elapsed(start);
                NodeMs += ms;
                double previous;
                Hot.TryGetValue(_name, out previous);
                Hot[_name] = previous + ms;
            }
        }
        public void Reset() { _inner.Reset(); }
        public void Dispose() { IDisposable disposable = _inner as IDisposable; if (disposable != null) disposable.Dispose(); }
    }
}

public sealed class RuntimePerfMonitor : MonoBehaviour {
    private static RuntimePerfMonitor _instance;
    private float _sampleStart, _peakFrame;
    private int _frames;
    private bool _wasProfiling;
    /// <summary>
    /// Creates at most one monitor at a time, on an object kept across scene loads.
    /// </summary>
    public static void Ensure() {
        if (_instance != null) return;
        GameObject go = new GameObject("AlroTec Performance Monitor");
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<RuntimePerfMonitor>();
    }
    private void Update() {
        // These ticks run every frame whether or not profiling is on.
        VisualBudget.Tick();
        VisualPreviewPool.Tick();
        if (!RuntimePerf.Profiling) { _wasProfiling = false; return; }
        // Switching profiling on starts a fresh sample window with all counters cleared.
        if (!_wasProfiling) { _wasProfiling = true; RuntimePerf.Reset(); _frames = 0; _peakFrame = 0; _sampleStart = Time.unscaledTime; }
        _frames++;
        _peakFrame = Mathf.Max(_peakFrame, Time.unscaledDeltaTime * 1000f);
        // Rates are worked out only after at least one second of unscaled time. For example, 120
        // frames over 1.02 s shows FPS 118, and the same division is used for the call, query and
        // explosion rates.
        float elapsed = Time.unscaledTime - _sampleStart;
        if (elapsed < 1f) return;
        RuntimePerf.Status = "FPS=" + (_frames / elapsed).ToString("0") + " · 最慢帧=" + _peakFrame.ToString("0.0") + "ms"
            + "\n节点请求=" + (RuntimePerf.Calls / elapsed).ToString("0") + "/s · 取值=" + (RuntimePerf.Queries / elapsed).ToString("0") + "/s"
            + " · 节点爆炸=" + (RuntimePerf.Enabled ? (RuntimePerf.Explosions / elapsed).ToString("0") + "/s" : "原版路径不计数")
            + "\n节点启动 CPU=" + RuntimePerf.NodeMs.ToString("0.0") + "ms · 取值 CPU=" + RuntimePerf.QueryMs.ToString("0.0")
            + "ms（部分重叠）"
            + "\n爆炸 prefab 克隆 CPU=" + RuntimePerf.InstantiateMs.ToString("0.0") + "ms（不含后续物理）";
        var rows = new List<KeyValuePair<string, double>>(RuntimePerf.Hot);
        // Sorted by descending total time, so the loop below lists the three slowest entries.
        rows.Sort((a, b) => b.Value.CompareTo(a.Value));
        RuntimePerf.HotNodes = "热点：";
        for (int i = 0; i < rows.Count && i < 3; i++) RuntimePerf.HotNodes += (i == 0 ? "" : " / ") + rows[i].Key + " " + rows[i].Value.ToString("0.0") + "ms";
        RuntimePerf.Reset(); _frames = 0; _peakFrame = 0; _sampleStart = Time.unscaledTime;
    }
    private void OnDestroy() { if (_instance == this) _instance = null; }
}

[HarmonyPatch(typeof(Utility), "GetValuePoolSmart")]
public static class SmartValuePerformancePatch {
    /// <summary>
    /// Returns false so the original method is skipped and __result is used. Non-dynamic value
    /// nodes are cached per unit in valuePools. Dynamic value nodes, behaviour nodes and trigger
    /// nodes are evaluated on every call, and any other node type yields null. On an exception, the
    /// error is logged and null is returned. Query time is added only when a timestamp was taken,
    /// that is, while profiling.
    /// </summary>
    private static bool Prefix(SavedNode savedNode, Unit unit, ref NodeScripts.ValuePool __result) {
        if (!RuntimePerf.Enabled) return true;
        long start = RuntimePerf.Profiling ? Stopwatch.GetTimestamp() : 0;
        if (RuntimePerf.Profiling) RuntimePerf.Queries++;
        try {
            __result = null;
            if (savedNode == null || savedNode.blueprint == null || savedNode.blueprint.nodeFunction == null) return false;
            Type baseType = savedNode.blueprint.nodeFunction.BaseType;
            if (baseType == typeof(NodeScripts.IValueNode)) {
                NodeScripts.IValueNode node = (NodeScripts.IValueNode)savedNode.InstanceFunction;
                if (node.IsDynamic()) __result = node.GetDynamicValue(savedNode, unit, savedNode.connections, RuntimePerf.SnapshotFields(savedNode.fields));
                else if (savedNode.valuePools.ContainsKey(unit)) __result = savedNode.GetValuePool(unit);
                else {
                    __result = node.GetValuePool(savedNode, unit, savedNode.connections, RuntimePerf.SnapshotFields(savedNode.fields));
                    // The key is checked again because the GetValuePool call may itself have
                    // stored an entry for this unit, and adding it twice would clash.
                    if (!savedNode.valuePools.ContainsKey(unit)) savedNode.valuePools.Add(unit, __result);
                }
            } else if (baseType == typeof(NodeScripts.IBehaviorNode))
                __result = ((NodeScripts.IBehaviorNode)savedNode.InstanceFunction).GetValuePool(savedNode, unit, savedNode.connections, RuntimePerf.SnapshotFields(savedNode.fields));
            else if (baseType == typeof(NodeScripts.ITriggerNode))
                __result = ((NodeScripts.ITriggerNode)savedNode.InstanceFunction).GetValuePool(savedNode, unit, savedNode.connections, RuntimePerf.SnapshotFields(savedNode.fields));
            return false;
        } catch (Exception ex) {
            if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogError("(Perf GetValuePoolSmart) node=" + (savedNode != null && savedNode.blueprint != null ? savedNode.blueprint.Name : "null") + "\n" + ex);
            __result = null;
            return false;
        } finally { if (start != 0) RuntimePerf.QueryMs += RuntimePerf.Elapsed(start); }
    }
}

[HarmonyPatch(typeof(NodeScripts.DoEveryNode), "IntervalLoop")]
public static class PeriodicTriggerPerformancePatch {
    /// <summary>
    /// The original is replaced by Loop only while optimisation is enabled.
    /// </summary>
    private static bool Prefix(NodeRunner nodeRunner, SavedNode savedNode, float seconds, ref IEnumerator __result) {
        if (!RuntimePerf.Enabled) return true;
        __result = Loop(nodeRunner, savedNode, seconds);
        return false;
    }
    private static IEnumerator Loop(NodeRunner runner, SavedNode node, float seconds) {
        // One WaitForSeconds is created and reused for the whole loop, with the interval floored
        // at 0.
        WaitForSeconds wait = new WaitForSeconds(Mathf.Max(0f, EffectObjectX.Finite(seconds, 0f)));
        // The first trigger fires after one full interval. The loop ends once the runner or node
        // becomes null, which includes a destroyed runner.
        while (runner != null && node != null) {
            yield return wait;
            if (runner == null || node == null) yield break;
            // Each trigger runs as its own coroutine, so a slow connection does not hold back the
            // next interval.
            runner.StartCoroutine(runner.TriggerConnection(node));
        }
    }
}
}
