/*
 * Harmony patches that replace repeated editor lookups with cached results: the NodeWindow's
 * NodeManager, the NodeManager's selected nodes, and a node's ID. The first two are gated by
 * NodePerfFix.Enable, and their prefixes fall back to the original getter if the cache code
 * throws. The selected-node cache is rebuilt after its time limit, when a cached node has been
 * destroyed, or right after Node.AddOutline or RemoveOutline runs. The ID patch ignores Enable and
 * returns a node's index in a NodeScene's everyNode array plus one, cached per node.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using IDK;
using UnityEngine;
using UnityEngine.UI;

namespace AlroTec
{
    /// <summary>
    /// 总开关（Enable）。为 false 时，查找节点编辑器和"选中的节点"的缓存补丁退回原行为。
    /// </summary>
    public static class NodePerfFix
    {
        /// <summary>
        /// Read on every patched getter call, so a change takes effect on the next call without
        /// re-patching.
        /// </summary>
        public static bool Enable = true;
    }

    /// <summary>
    /// 只缓存"节点编辑器本身"这一处 Find；找不到时最多每 0.5 秒重找一次。
    /// </summary>
    internal static class NodeManagerRef
    {
        private static NodeManager _cached;
        /// <summary>
        /// Holds the earliest unscaled time of the next search, so a slowed or stopped time scale
        /// never delays retries.
        /// </summary>
        private static float _nextTry;

        public static NodeManager Get()
        {
            // Unity's overloaded comparison treats a destroyed manager as null, so destroying the
            // cached manager triggers a new search.
            if (_cached != null) return _cached;
            var now = Time.unscaledTime;
            // During the cooldown the caller gets null. For example, a failed search at 10.0 s
            // means nothing is searched again before 10.5 s.
            if (now < _nextTry) return null;
            _nextTry = now + 0.5f;
            try { _cached = SafeSearch.FindObjectOfType<NodeManager>(); }
            catch { _cached = null; }
            return _cached;
        }

        public static void Reset() { _cached = null; _nextTry = 0f; }
    }

    /// <summary>
    /// 缓存"选中的节点"：即 Outline 组件的父物体上的节点。
    /// 每次节点加/删 Outline 时 Node.AddOutline / RemoveOutline 会让缓存失效，否则缓存最多保留 Ttl 秒。
    /// </summary>
    internal static class SelectedNodesRef
    {
        private const float Ttl = 2f;
        private static Node[] _cache;
        private static float _next;

        public static Node[] Get()
        {
            var now = Time.unscaledTime;
            // The cache is reused only while all three conditions hold. A destroyed node in the
            // array forces a rebuild even inside the two-second window.
            if (_cache != null && now < _next && AllAlive(_cache)) return _cache;
            _next = now + Ttl;
            _cache = Recompute();
            return _cache;
        }

        private static bool AllAlive(Node[] a)
        {
            for (int i = 0; i < a.Length; i++) if (a[i] == null) return false;
            return true;
        }

        private static Node[] Recompute()
        {
            try
            {
                var outlines = SafeSearch.FindObjectsOfType<Outline>();
                // When nothing is selected, an empty array is returned rather than null, so
                // callers can iterate the result directly.
                if (outlines == null || outlines.Length == 0) return new Node[0];
                var list = new List<Node>(outlines.Length);
                for (int i = 0; i < outlines.Length; i++)
                {
                    var o = outlines[i];
                    if (o == null) continue;
                    // Only outlines whose direct parent carries a Node count as selections.
                    var parent = o.transform.parent;
                    if (parent == null) continue;
                    var node = parent.GetComponent<Node>();
                    if (node != null) list.Add(node);
                }
                return list.ToArray();
            }
            catch { return new Node[0]; }
        }

        /// <summary>
        /// Zeroing _next as well as the cache makes the following Get rebuild at once.
        /// </summary>
        public static void Reset() { _cache = null; _next = 0f; }
    }

    /// <summary>
    /// NodeWindow.NodeManager getter 改成先用缓存的实例；缓存为 null 时才重新去找。
    /// </summary>
    [HarmonyPatch(typeof(NodeWindow), "get_NodeManager")]
    public static class NodeManagerFastPatch
    {
        private static bool Prefix(ref NodeManager __result)
        {
            if (!NodePerfFix.Enable) return true;
            // Returning false skips the original getter, so callers see the cached value, which
            // can be null during the retry cooldown.
            try { __result = NodeManagerRef.Get(); return false; }
            catch { return true; }
        }
    }

    /// <summary>选中状态增删时让缓存失效。</summary>
    [HarmonyPatch(typeof(Node), "AddOutline")]
    public static class AddOutlineInvalidatePatch
    {
        private static void Postfix() { SelectedNodesRef.Reset(); }
    }

    [HarmonyPatch(typeof(Node), "RemoveOutline")]
    public static class RemoveOutlineInvalidatePatch
    {
        private static void Postfix() { SelectedNodesRef.Reset(); }
    }

    /// <summary>NodeManager.SelectedNodes：命中缓存只返回引用，不再复制数组。</summary>
    [HarmonyPatch(typeof(NodeManager), "get_SelectedNodes")]
    public static class SelectedNodesFastPatch
    {
        private static bool Prefix(ref Node[] __result)
        {
            if (!NodePerfFix.Enable) return true;
            // Every caller receives the same array instance until the cache is rebuilt.
            try { __result = SelectedNodesRef.Get(); return false; }
            catch { return true; }
        }
    }

    /// <summary>
    /// Node.GetNodeInstanceID：逐节点缓存它在 NodeScene.everyNode 里的下标 + 1。
    ///   ① 找到对应下标  → 返回下标 + 1 并缓存；
    ///   ② 场景里找不到对应下标 → 退回原行为，并打一次日志。
    /// </summary>
    [HarmonyPatch(typeof(Node), "GetNodeInstanceID")]
    public static class NodeStableIdPatch
    {
        private static readonly Dictionary<int, int> IdCache = new Dictionary<int, int>();
        /// <summary>
        /// Maps a node's instance ID to the instance ID of the corispondingNode its cached value
        /// was computed for. A mismatch means the node now points elsewhere, so the value is
        /// recomputed.
        /// </summary>
        private static readonly Dictionary<int, int> CacheGuard = new Dictionary<int, int>();
        private static NodeScene _scene;
        /// <summary>
        /// Starting far in the past makes the first lookup run the global scene search.
        /// </summary>
        private static float _sceneLookupTime = -99f;
        private static bool _warned;

        private static NodeScene FindEditorSceneFor(Node n)
        {
            try
            {
                if (n != null)
                {
                    var root = n.transform.root;
                    if (root != null)
                    {
                        var scene = root.GetComponent<NodeScene>();
                        if (scene != null) return scene;
                        scene = root.GetComponentInChildren<NodeScene>(true);
                        if (scene != null) return scene;
                    }
                    var owned = n.GetComponentInParent<NodeScene>();
                    if (owned != null) return owned;
                }
            }
            catch { }
            return null;
        }

        private static NodeScene FindEditorScene()
        {
            try
            {
                // Picks the loaded NodeScene with the longest everyNode array. Ties keep the first
                // scene found, and a scene with an empty array still beats having none.
                var scenes = SafeSearch.FindObjectsOfType<NodeScene>();
                if (scenes == null) return null;
                NodeScene best = null;
                var bestCount = -1;
                for (var i = 0; i < scenes.Length; i++)
                {
                    var n = scenes[i];
                    if (n == null || n.everyNode == null) continue;
                    if (n.everyNode.Length <= bestCount) continue;
                    bestCount = n.everyNode.Length;
                    best = n;
                }
                return best;
            }
            catch { return null; }
        }

        private static bool Prefix(Node __instance, ref int __result)
        {
            if (__instance == null) return true;
            // IDs supplied by GraphBuildLookup take precedence over both the cache and the scene
            // search.
            if (GraphBuildLookup.TryId(__instance, out var loaderStableID))
            {
                __result = loaderStableID;
                return false;
            }
            var saved = __instance.corispondingNode;
            if (saved == null) return true;
            var nodeId = __instance.GetInstanceID();
            var savedId = saved.GetInstanceID();
            if (IdCache.TryGetValue(nodeId, out var cached) && CacheGuard.TryGetValue(nodeId, out var guard) && guard == savedId)
            {
                __result = cached;
                return false;
            }

            var owned = FindEditorSceneFor(__instance);
            if (owned != null) _scene = owned;
            // At most every half second of real time, the global search replaces the scene found
            // from the node's own hierarchy.
            if (Time.realtimeSinceStartup - _sceneLookupTime > 0.5f)
            {
                _sceneLookupTime = Time.realtimeSinceStartup;
                _scene = FindEditorScene();
            }
            var s = _scene;
            if (s == null || s.everyNode == null) return true;
            for (var i = 0; i < s.everyNode.Length; i++)
            {
                // The cast to object makes the match by reference, bypassing Unity's overloaded
                // equality. Example: a node saved at everyNode[4] yields ID 5, so IDs start at 1.
                if ((object)s.everyNode[i] == saved)
                {
                    var value = i + 1;
                    IdCache[nodeId] = value;
                    CacheGuard[nodeId] = savedId;
                    __result = value;
                    return false; // 下标 + 1，缓存后不再每次重算
                }
            }
            // 找不到这个节点在场景里的下标。
            if (!_warned)
            {
                // The warning is logged only once, because InvalidateCache does not reset _warned.
                _warned = true;
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogWarning("(NodePositionFix) 有节点在场景里找不到对应下标，已退回原行为。 如果保存后仍然挤成一团，把这个日志告我。");
            }
            return true; // 退回原行为
        }

        /// <summary>
        /// 清空下标缓存和场景引用，下一次查询时重新查找场景。
        /// </summary>
        public static void InvalidateCache()
        {
            IdCache.Clear();
            CacheGuard.Clear();
            _scene = null;
            _sceneLookupTime = -99f;
        }
    }
}
