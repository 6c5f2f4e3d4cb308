/*
 * Hooks the game's node editor and ability loading through Harmony, and stages objects created
 * during a construction scope. Two transpilers swap single calls inside NodeManager methods for
 * static replacements: one routes the menu's blueprint listing through NodeVersions, the other
 * routes per-frame object searches through the cached lookups in NodeSearchCache. The scene-load
 * prefix rebuilds a NodeScene from the saved lists itself and never lets the original method run.
 * It resolves each node through NodeVersions, keeps placeholders for unresolved nodes, rewires
 * only valid connections and reports each inconsistency to a GraphIntegrity attached to the scene.
 * ObjectConstruction is active while RepeatFlow.Current carries one; its static wrappers then park
 * new objects under an inactive staging object and record their intended active state until
 * Capture or Dispose.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Reflection;
using HarmonyLib;
using IDK;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using IDK.Node_Related_Scripts.connection_stuff;

namespace AlroTec
{
    // Makes the node menus read their blueprints through NodeVersions
    // instead of straight from the node database.
    [HarmonyPatch]
    public static class VersionedNodeMenuPatch
    {
        /// <summary>
        /// Harmony applies the transpiler below to each method yielded here, so the one-call check
        /// runs separately for both NodeManager methods.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(NodeManager), "GenerateTabMenu");
            yield return AccessTools.Method(typeof(NodeManager), "GetAllNodeblueprintsWithTAB");
        }

        /// <summary>
        /// The Values getter is an instance call, so the dictionary reference is already on the
        /// evaluation stack; after the swap it becomes MenuValues' single argument, so MenuValues
        /// must take that value and return something the following IL can consume in place of the
        /// value collection.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = new List<CodeInstruction>(instructions);
            MethodInfo dictionaryValues = AccessTools.PropertyGetter(typeof(Dictionary<string, NodeBlueprint>), "Values");
            MethodInfo menuValues = AccessTools.Method(typeof(NodeVersions), nameof(NodeVersions.MenuValues));
            int count = 0;
            foreach (CodeInstruction instruction in list)
            {
                if (instruction.Calls(dictionaryValues))
                {
                    // A static method has to be invoked with call, while the replaced getter may
                    // have been emitted as callvirt.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = menuValues;
                    count++;
                }
            }
            // Any count but one stops the patch of that method: zero matches means the expected
            // call is absent, and two or more would reroute more than the single listing.
            if (count != 1)
            {
                throw new InvalidOperationException("Node menu projection expected one database Values call, got " + count);
            }
            return list;
        }
    }

    // Loads a saved ability scene with versioned node resolution, keeping
    // placeholders for unresolved nodes and reporting inconsistent records.
    [HarmonyPatch(typeof(SavedNodeScene), nameof(SavedNodeScene.SavedNodeSceneToNodeScene))]
    public static class VersionedNodeLoadPatch
    {
        // Runs before the "unknown blueprint" fault can be chosen.
        [HarmonyPriority(Priority.First)]
        static bool Prefix(SavedNodeScene __instance, ref NodeScene __result)
        {
            // Registration is done before the first ResolveSaved call below.
            NodeVersions.EnsureRegistered();
            NodeScene scene = null;
            try
            {
                // Count is the shortest of the four per-node lists, a null list counting as zero;
                // with Positions 5, blueprints2 5, fields2 4 and Positions2 5 it becomes 4, and
                // only the first four records are restored.
                int Count = __instance.Positions == null ? 0 : __instance.Positions.Count;
                Count = Math.Min(Count, __instance.blueprints2 == null ? 0 : __instance.blueprints2.Count);
                Count = Math.Min(Count, __instance.fields2 == null ? 0 : __instance.fields2.Count);
                Count = Math.Min(Count, __instance.Positions2 == null ? 0 : __instance.Positions2.Count);
                // Connections are not folded into Count; a shorter connection list only limits the
                // wiring loop, and a longer one leaves its extra entries unread.
                int connectionCount = __instance.connections2 == null ? 0 : __instance.connections2.Count;

                scene = new GameObject("Node Scene (" + __instance.sceneName + ")").AddComponent<NodeScene>();
                // The integrity object collects every Problem message for the scene; its Fault,
                // Incomplete and Message values are read after loading.
                GraphIntegrity integrity = GraphIntegrity.Attach(scene, null);
                // Mismatched or null lists are reported but do not stop the load; the loop still
                // restores Count records.
                if (__instance.Positions == null || __instance.Positions.Count != Count ||
                    __instance.blueprints2 == null || __instance.blueprints2.Count != Count ||
                    __instance.fields2 == null || __instance.fields2.Count != Count ||
                    __instance.Positions2 == null || __instance.Positions2.Count != Count ||
                    connectionCount != Count)
                {
                    integrity.Problem("节点记录数量不一致");
                }
                // The legacy index lists are only checked against Count here; their per-node
                // values are compared in the loop.
                if (__instance.blueprints == null || __instance.blueprints.Count != Count ||
                    __instance.fields == null || __instance.fields.Count != Count ||
                    __instance.connections == null || __instance.connections.Count != Count)
                {
                    integrity.Problem("节点索引记录数量不一致");
                }
                // byID maps each legacy ID taken from Positions to its restored node so the wiring
                // loop can find connection targets.
                var byID = new Dictionary<int, SavedNode>();
                SavedNode[] restored = new SavedNode[Count];
                int repairs = 0;
                for (var i = 0; i < Count; i++)
                {
                    // A null field string becomes an empty array; empty entries are dropped, so
                    // "a###b######c" yields a, b and c.
                    var savedFields = (__instance.fields2[i] ?? "").Split(new[] { "###" }, StringSplitOptions.RemoveEmptyEntries);
                    // A null result counts as a repair and is replaced by a placeholder built from
                    // the raw blueprint name and field string, so the node and its position
                    // survive.
                    var versioned = NodeVersions.ResolveSaved(__instance.blueprints2[i], savedFields);
                    if (versioned == null)
                    {
                        repairs++;
                        versioned = integrity.Placeholder(__instance.blueprints2[i], __instance.fields2[i]);
                        if (string.IsNullOrEmpty(versioned.key))
                        {
                            integrity.Problem("节点 ID 为空");
                        }
                    }
                    var go = new GameObject("Saved Node");
                    go.transform.SetParent(scene.transform, false);
                    var saved = go.AddComponent<SavedNode>();
                    restored[i] = saved;
                    saved.blueprint = versioned;
                    saved.position = __instance.Positions2[i];
                    // The node keeps the split saved fields, not fields taken from the resolved
                    // blueprint.
                    saved.fields = new List<string>(savedFields);
                    // Positions holds the node's legacy ID; the three legacy lists are expected to
                    // hold that same value at the same index.
                    int legacyID = __instance.Positions[i];
                    if (__instance.blueprints == null || i >= __instance.blueprints.Count || __instance.blueprints[i] != legacyID ||
                        __instance.fields == null || i >= __instance.fields.Count || __instance.fields[i] != legacyID ||
                        __instance.connections == null || i >= __instance.connections.Count || __instance.connections[i] != legacyID)
                    {
                        integrity.Problem("节点并行索引不一致");
                    }
                    // A node with ID 999 or a repeated ID still loads but is not added to byID;
                    // for a duplicate the first node keeps the ID, so connections to that ID reach
                    // the first node.
                    if (legacyID == 999 || byID.ContainsKey(legacyID))
                    {
                        integrity.Problem("节点 ID 重复或使用了未连接标记 999");
                    }
                    else
                    {
                        byID.Add(legacyID, saved);
                    }
                }
                int droppedConnections = 0;
                // Every index below Count was filled by the loop above, so this bound is set by
                // the shorter of the node records and the connection list.
                for (int index = 0; index < Math.Min(Count, connectionCount); index++)
                {
                    if (restored[index] == null)
                    {
                        continue;
                    }
                    NodeConnections connection = __instance.connections2[index];
                    // A node with a missing record is left without connections.
                    if (connection == null || connection.connectionsTypes == null ||
                        connection.otherIDs == null)
                    {
                        integrity.Problem("缺少接线记录");
                        continue;
                    }
                    if (connection.connectionsTypes.Count != connection.otherIDs.Count)
                    {
                        integrity.Problem("接线类型和目标数量不一致");
                    }
                    // Unpaired trailing types or targets are ignored.
                    int pairCount = Math.Min(connection.connectionsTypes.Count, connection.otherIDs.Count);
                    // Each port type is accepted at most once per node, and the type is consumed
                    // even when its target lookup then fails, so a later pair with the same type
                    // is dropped as a duplicate.
                    var visiblePorts = new HashSet<NodeBlueprint.ConnectionType>();
                    for (int connectionIndex = 0; connectionIndex < pairCount; connectionIndex++)
                    {
                        // Pairs whose target ID is 999 are skipped silently, without a problem
                        // entry.
                        if (connection.otherIDs[connectionIndex] == 999)
                        {
                            continue;
                        }
                        // The stored integer is cast straight to the enum; ValidPort below decides
                        // whether the value is usable.
                        NodeBlueprint.ConnectionType type = (NodeBlueprint.ConnectionType)connection.connectionsTypes[connectionIndex];
                        SavedNode target;
                        if (!GraphIntegrity.ValidPort(type) || !visiblePorts.Add(type))
                        {
                            droppedConnections++;
                            integrity.Problem("存在未知或重复的连接端口");
                        }
                        else if (!byID.TryGetValue(connection.otherIDs[connectionIndex], out target))
                        {
                            droppedConnections++;
                            integrity.Problem("接线指向不存在的节点");
                        }
                        else
                        {
                            // The as-casts pass null for blueprints that are not
                            // MissingNodeBlueprint; for placeholders the port is added so the
                            // support checks below can pass. The target end gets the type with the
                            // Special flag toggled: a type with Special set is matched by one
                            // without it, and the other way round.
                            GraphIntegrity.AddPort(restored[index].blueprint as MissingNodeBlueprint, type);
                            GraphIntegrity.AddPort(target.blueprint as MissingNodeBlueprint, type ^ NodeBlueprint.ConnectionType.Special);
                            // Both ends must declare their port; if either does not, the pair is
                            // counted as dropped and the node keeps loading.
                            if (restored[index].blueprint.connections == null ||
                                !restored[index].blueprint.connections.Contains(type))
                            {
                                droppedConnections++;
                                integrity.Problem("节点版本不支持原接线端口");
                            }
                            else if (target.blueprint.connections == null ||
                                !target.blueprint.connections.Contains(type ^ NodeBlueprint.ConnectionType.Special))
                            {
                                droppedConnections++;
                                integrity.Problem("目标节点版本不支持原接线端口");
                            }
                            else
                            {
                                // The connection is stored only on the source node, with the
                                // original integer type and a direct reference to the target node.
                                restored[index].connections.Add(new Node.Connection
                                {
                                    connectionsType = connection.connectionsTypes[connectionIndex],
                                    savedNode = target
                                });
                            }
                        }
                    }
                }
                // Non-null nodes are gathered in their original record order.
                var destinationNodes = new List<SavedNode>(Count);
                for (int index = 0; index < Count; index++)
                {
                    if (restored[index] != null)
                    {
                        destinationNodes.Add(restored[index]);
                    }
                }
                scene.everyNode = destinationNodes.ToArray();
                scene.id = __instance.id;
                scene.zoom = __instance.zoom;
                scene.sceneName = __instance.sceneName;
                scene.sceneDescription = __instance.sceneDescription;
                scene.sceneImage = __instance.sceneImage;
                // The restored nodes are appended to the shared SavedNodes list in addition to the
                // scene's own array.
                SavedNodeSceneStorer.SavedNodes.AddRange(destinationNodes);

                // The result is assigned before the fault snapshot and the warning, which only use
                // data already built.
                __result = scene;
                // Pin the pre-repair snapshot when the scene had a fault.
                if (!string.IsNullOrEmpty(integrity.Fault))
                {
                    // The saved form is kept unchanged, so the original records stay available
                    // next to the repaired scene.
                    integrity.Original = __instance;
                }
                // The warning is written only when something was replaced, dropped or marked
                // incomplete.
                if (repairs > 0 || droppedConnections > 0 || integrity.Incomplete)
                {
                    if (AlroTecPlugin.Log != null)
                    {
                        AlroTecPlugin.Log.LogWarning("(Node versions) 技能 '" + __instance.sceneName +
                            "' 保护加载：保留 " + repairs + " 个缺失节点占位，无法显示的接线=" +
                            droppedConnections + "；" + integrity.Message);
                    }
                }
                return false;  // original is skipped; our result stands.
            }
            catch (Exception exception)
            {
                // Hand the user the fault instead of an open ability: a
                // half-restored scene would look like data loss.
                if (scene != null)
                {
                    // Unity's Destroy takes effect at the end of the frame, so the partly built
                    // scene object is gone before it can be shown.
                    UnityEngine.Object.Destroy(scene.gameObject);
                }
                // Throwing rather than returning true means the original loader never runs; the
                // first exception is kept as the inner exception.
                throw new System.IO.InvalidDataException(
                    "Cannot load ability '" + __instance.sceneName + "' (" + __instance.id + "): " + exception.Message, exception);
            }
        }
    }

    /// <summary>
    /// Caches the page root and canvas that NodeManager.Update looks up
    /// every frame; the search runs again only when the cached object is
    /// gone or inactive.
    /// </summary>
    internal static class NodeSearchCache
    {
        /// <summary>
        /// A single slot: a call with a different name, or with the cached object inactive,
        /// searches again and overwrites it.
        /// </summary>
        private static UnityEngine.GameObject _abilityPage;
        private static UnityEngine.Canvas _canvas;

        /// <summary>
        /// An empty or null name returns null and leaves the cache untouched; a failed search
        /// stores null, so the next call searches again.
        /// </summary>
        public static UnityEngine.GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) { return null; }
            if (_abilityPage != null && _abilityPage.name == name && _abilityPage.activeInHierarchy)
            {
                return _abilityPage;
            }
            _abilityPage = FindByName(name);
            return _abilityPage;
        }

        /// <summary>
        /// The canvas is reused only while it is active and enabled; otherwise the search result
        /// replaces it, null included.
        /// </summary>
        public static Canvas Canvas()
        {
            if (_canvas != null && _canvas.isActiveAndEnabled)
            {
                return _canvas;
            }
            _canvas = SafeSearch.FindObjectOfType<Canvas>();
            return _canvas;
        }

        /// <summary>Call when the node scene is reloaded (new SceneParent).</summary>
        public static void Reset()
        {
            _abilityPage = null;
            _canvas = null;
        }

        /// <summary>
        /// Searches the active objects of every loaded scene, roots first,
        /// then the persistent scene.
        /// </summary>
        private static GameObject FindByName(string name)
        {
            try
            {
                // Scene handles already searched are collected so the persistent scene is not
                // searched again when it also appears among the loaded scenes.
                var scenes = new HashSet<int>();
                for (int sceneCount = SceneManager.sceneCount, scene = 0; scene < sceneCount; scene++)
                {
                    var found = FindInScene(
                        SceneManager.GetSceneAt(scene), name, scenes);
                    if (found != null)
                    {
                        return found;
                    }
                }
                // The persistent scene is searched last, only when no loaded scene produced a
                // match.
                return FindInScene(SafePlayerCameraSearch.PersistentScene, name, scenes);
            }
            catch
            {
                return null;
            }
        }

        private static GameObject FindInScene(
            UnityEngine.SceneManagement.Scene scene, string name,
            HashSet<int> scenes)
        {
            try
            {
                // Invalid or unloaded scenes, and scenes already visited, yield no match.
                if (!scene.IsValid() || !scene.isLoaded) { return null; }
                if (!scenes.Add(scene.handle)) { return null; }
                // Two passes: a matching active root anywhere in the scene wins before any nested
                // match, and nested matches are taken from active roots in root order.
                var roots = scene.GetRootGameObjects();
                if (roots == null) { return null; }
                for (int index = 0; index < roots.Length; index++)
                {
                    var root = roots[index];
                    if (root != null && root.activeInHierarchy && root.name == name)
                    {
                        return root;
                    }
                }
                for (int index = 0; index < roots.Length; index++)
                {
                    var root = roots[index];
                    // Inactive roots and their subtrees are not searched.
                    if (root == null || !root.activeInHierarchy) { continue; }
                    var t = FindDeep(root.transform, name, 0);
                    if (t != null) { return t.gameObject; }
                }
            }
            catch
            {
                // Host scene objects can be destroyed between checks.
            }
            return null;
        }

        /// <summary>
        /// Depth-first in child order; a subtree whose object has activeSelf false is skipped, and
        /// recursion stops below depth 24 from the root.
        /// </summary>
        private static Transform FindDeep(Transform t, string name, int depth)
        {
            if (t == null || depth > 24 || !t.gameObject.activeSelf) { return null; }
            if (t.name == name) { return t; }
            for (int childCount = t.childCount, child = 0; child < childCount; child++)
            {
                var f = FindDeep(t.GetChild(child), name, depth + 1);
                if (f != null) { return f; }
            }
            return null;
        }
    }

    /// <summary>
    /// Replaces GameObject.Find(name) and FindObjectOfType&lt;Canvas&gt;()
    /// inside NodeManager.Update with the cached lookups, without changing
    /// any branch.
    /// </summary>
    [HarmonyPatch(typeof(IDK.NodeManager), "Update")]
    public static class NodeManagerZoomPerformancePatch
    {
        static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            // Only the Find(string) overload is matched; calls to other lookup methods keep
            // running unchanged.
            var findGameObject = AccessTools.Method(
                typeof(UnityEngine.GameObject), "Find", new[] { typeof(string) });
            // The parameterless FindObjectOfType may come back as a generic definition, so it is
            // closed over Canvas; only FindObjectOfType<Canvas>() calls match after that.
            var findCanvas = AccessTools.Method(
                typeof(UnityEngine.Object), "FindObjectOfType",
                Type.EmptyTypes);
            if (findCanvas != null && findCanvas.IsGenericMethodDefinition)
            {
                findCanvas = findCanvas.MakeGenericMethod(
                    typeof(UnityEngine.Canvas));
            }
            var cachedFind = AccessTools.Method(
                typeof(NodeSearchCache), nameof(NodeSearchCache.Find),
                new[] { typeof(string) });
            var cachedCanvas = AccessTools.Method(
                typeof(NodeSearchCache), nameof(NodeSearchCache.Canvas),
                Type.EmptyTypes);
            // The counts are final only after the loop has handed every instruction back, which is
            // why the log line follows the loop.
            int goCount = 0, canvasCount = 0;
            foreach (var instruction in instructions)
            {
                var method = instruction.operand as System.Reflection.MethodInfo;
                if (method != null)
                {
                    if (findGameObject != null && method == findGameObject)
                    {
                        // Both replacements are static methods with the same parameter and return
                        // types as the originals, so the stack layout around each call stays the
                        // same.
                        instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                        instruction.operand = cachedFind;
                        goCount++;
                    }
                    else if (findCanvas != null && method == findCanvas)
                    {
                        instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                        instruction.operand = cachedCanvas;
                        canvasCount++;
                    }
                }
                yield return instruction;
            }
            if (AlroTecPlugin.Log != null)
            {
                AlroTecPlugin.Log.LogInfo(
                    "(NodeZoomPerf) NodeManager.Update 里的全局搜索已换缓存：" +
                    "GameObject.Find ×" + goCount + "，FindObjectOfType<Canvas> ×" +
                    canvasCount + "（滚轮缩放不再扫全场）。");
            }
        }
    }

    /// <summary>
    /// Disables a ShieldWobble whose shield field is unset instead of letting
    /// its Update throw every frame.
    /// </summary>
    [HarmonyPatch(typeof(ShieldWobble), "Update")]
    public static class ShieldWobbleNullFix
    {
        /// <summary>
        /// Resolved once when the type initializes; if the field does not exist the value is null
        /// and every call falls through to the original Update.
        /// </summary>
        private static readonly FieldInfo ShieldField =
            AccessTools.Field(typeof(ShieldWobble), "shield");
        /// <summary>
        /// Counts disabled instances so only the first three get a warning; later ones are disabled
        /// silently.
        /// </summary>
        private static int _muted;

        // Returning false skips the original Update once we have disabled it.
        private static bool Prefix(ShieldWobble __instance)
        {
            try
            {
                if (ShieldField != null && ShieldField.GetValue(__instance) == null)
                {
                    // Unity stops calling Update on a disabled behaviour, so each such instance
                    // reaches this branch once.
                    __instance.enabled = false;
                    if (_muted++ < 3 && AlroTecPlugin.Log != null)
                    {
                        AlroTecPlugin.Log.LogWarning(
                            "(PerfFix) ShieldWobble 挂在一个没有 Renderer 的对象上" +
                            "（'" + __instance.gameObject.name + "'），已停用它的 Update，" +
                            "避免每帧 NullReferenceException。");
                    }
                    return false;
                }
            }
            catch
            {
                // If the private field is renamed/removed, keep the original
                // method and let it behave exactly as before.
            }
            return true;
        }
    }
    /// <summary>
    /// Collects the objects created while a RepeatFlow construction is current and keeps them
    /// inactive under one staging object, remembering the active state each was given. Capture
    /// turns the first created object into a mold with its pose offsets, and Dispose destroys
    /// everything that was tracked.
    /// </summary>
    internal sealed class ObjectConstruction : IDisposable
    {
        /// <summary>
        /// True only while the current RepeatFlow carries a construction; every static wrapper
        /// below checks the same Current.
        /// </summary>
        internal static bool Preparing { get { return Current != null; } }
        private static ObjectConstruction Current
        {
            get
            {
                return RepeatFlow.Current == null ? null
                    : RepeatFlow.Current.Construction;
            }
        }

        /// <summary>
        /// Maps each tracked object to the active state it is meant to have; the object itself
        /// stays inactive while it is staged.
        /// </summary>
        private readonly Dictionary<GameObject, bool> _objects =
            new Dictionary<GameObject, bool>();
        /// <summary>
        /// Kept inactive so clones parented under it stay inactive in the hierarchy, and Unity
        /// defers their Awake and OnEnable.
        /// </summary>
        private readonly GameObject _staging;
        /// <summary>
        /// The first tracked object, whose pose and copy make up the mold.
        /// </summary>
        internal GameObject First;
        private Vector3 _initialPosition;
        private Quaternion _initialRotation;
        private bool _sealed;

        internal ObjectConstruction()
        {
            _staging = new GameObject("AlroTec inactive construction");
            _staging.SetActive(false);
        }

        /// <summary>
        /// A component is tracked through its GameObject; values that are neither, such as assets,
        /// pass through untracked. The recorded state is the activeSelf seen before the object is
        /// switched off.
        /// </summary>
        private T Track<T>(T value) where T : UnityEngine.Object
        {
            GameObject go = value as GameObject;
            Component component = value as Component;
            if (go == null && component != null) { go = component.gameObject; }
            if (go != null)
            {
                _objects[go] = go.activeSelf;
                go.SetActive(false);
                if (First == null) { First = go; }
            }
            return value;
        }

        /// <summary>
        /// Remember the pose of the first created object once, before it can
        /// be moved further.
        /// </summary>
        internal void SealProducerPose()
        {
            // The pose is taken once; later calls keep the first sample.
            if (_sealed || First == null) { return; }
            _initialPosition = First.transform.position;
            _initialRotation = First.transform.rotation;
            _sealed = true;
        }

        /// <summary>Capture the first created object as a mold with its pose offset.</summary>
        internal GameObject Capture()
        {
            if (First == null)
            {
                throw new InvalidOperationException(
                    "Cast block did not create a GameObject.");
            }
            SealProducerPose();
            // If the pose was not sealed earlier, it is sealed at this point, which gives a zero
            // position offset and an identity rotation offset.
            GameObject mold = MoldVault.Capture(First);
            var template = mold.GetComponent<RuntimeObjectTemplate>()
                ?? mold.AddComponent<RuntimeObjectTemplate>();
            // The movement since sealing is expressed in the initial local frame: with an initial
            // rotation of 90° about Y and a move from (0,0,0) to (1,0,0), the inverse rotation
            // gives an offset of (0,0,1).
            template.PositionOffset = Quaternion.Inverse(_initialRotation)
                * (First.transform.position - _initialPosition);
            template.RotationOffset = Quaternion.Inverse(_initialRotation)
                * First.transform.rotation;
            return mold;
        }

        /// <summary>
        /// Only tracked objects without a tracked ancestor are destroyed, because destroying a
        /// parent also removes its tracked descendants; the memo shares ancestor answers between
        /// objects.
        /// </summary>
        public void Dispose()
        {
            var memo = new Dictionary<Transform, bool>();
            foreach (GameObject go in _objects.Keys)
            {
                if (go != null && !TrackedAncestor(go.transform.parent, memo))
                {
                    RuntimeObjectTemplate.DestroyOwned(go);
                }
            }
            _objects.Clear();
            if (_staging != null) { UnityEngine.Object.Destroy(_staging); }
        }

        /// <summary>
        /// Caches each transform's answer so sibling objects do not walk the same parent chain
        /// twice.
        /// </summary>
        private bool TrackedAncestor(Transform frame, Dictionary<Transform, bool> memo)
        {
            if (frame == null) { return false; }
            bool tracked;
            if (memo.TryGetValue(frame, out tracked)) { return tracked; }
            tracked = _objects.ContainsKey(frame.gameObject) ||
                TrackedAncestor(frame.parent, memo);
            memo[frame] = tracked;
            return tracked;
        }

        /// <summary>
        /// Inside a scope the new object goes under the staging object and is tracked, so it starts
        /// inactive; only objects created outside a scope are passed to VisualGroup.Track.
        /// </summary>
        internal static GameObject New(string name)
        {
            GameObject go = new GameObject(name);
            ObjectConstruction scope = Current;
            if (scope != null)
            {
                go.transform.SetParent(scope._staging.transform, false);
                scope.Track(go);
            }
            return scope == null ? VisualGroup.Track(go) : go;
        }
        internal static GameObject New() { return New("New Game Object"); }

        /// <summary>
        /// For a tracked object inside a scope only the intended state is recorded, and the object
        /// stays inactive; any other object, including children of tracked objects, changes at
        /// once.
        /// </summary>
        internal static void SetActive(GameObject go, bool active)
        {
            ObjectConstruction scope = Current;
            if (scope != null && go != null && scope._objects.ContainsKey(go))
            {
                scope._objects[go] = active;
                return;
            }
            go.SetActive(active);
        }

        /// <summary>
        /// Only scene objects are staged; anything else takes the normal instantiate path.
        /// </summary>
        private static bool SceneObject(UnityEngine.Object original)
        {
            return original is GameObject || original is Component;
        }

        /// <summary>
        /// Under staging the clone keeps the original's world pose, because worldPositionStays is
        /// true.
        /// </summary>
        internal static T Instantiate<T>(T original) where T : UnityEngine.Object
        {
            ObjectConstruction scope = Current;
            if (scope != null && SceneObject(original))
            {
                return scope.Track(UnityEngine.Object.Instantiate(
                    original, scope._staging.transform, true));
            }
            return VisualGroup.Track(VisualBudget.CopyPresentation(original,
                UnityEngine.Object.Instantiate(original)));
        }

        internal static T Instantiate<T>(T original, Transform parent)
            where T : UnityEngine.Object
        {
            return Instantiate(original, parent, false);
        }

        /// <summary>
        /// The clone is created under staging first and then moved to the requested parent with the
        /// same worldPositionStays, so it stays tracked and inactive after the move.
        /// </summary>
        internal static T Instantiate<T>(T original, Transform parent,
            bool worldPositionStays) where T : UnityEngine.Object
        {
            ObjectConstruction scope = Current;
            if (scope == null || !SceneObject(original))
            {
                return VisualGroup.Track(VisualBudget.CopyPresentation(original,
                    UnityEngine.Object.Instantiate(original, parent,
                        worldPositionStays)));
            }
            T clone = scope.Track(UnityEngine.Object.Instantiate(
                original, scope._staging.transform, worldPositionStays));
            Transform target = clone is GameObject ? ((GameObject)(object)clone).transform
                : ((Component)(object)clone).transform;
            target.SetParent(parent, worldPositionStays);
            return clone;
        }

        internal static T Instantiate<T>(T original, Vector3 position,
            Quaternion rotation) where T : UnityEngine.Object
        {
            return Instantiate(original, position, rotation, null);
        }

        /// <summary>
        /// Position and rotation are world values, so reparenting with worldPositionStays true
        /// keeps the pose that was asked for.
        /// </summary>
        internal static T Instantiate<T>(T original, Vector3 position,
            Quaternion rotation, Transform parent) where T : UnityEngine.Object
        {
            ObjectConstruction scope = Current;
            if (scope == null || !SceneObject(original))
            {
                return VisualGroup.Track(VisualBudget.CopyPresentation(original,
                    UnityEngine.Object.Instantiate(original, position, rotation, parent)));
            }
            T clone = scope.Track(UnityEngine.Object.Instantiate(
                original, position, rotation, scope._staging.transform));
            Transform target = clone is GameObject ? ((GameObject)(object)clone).transform
                : ((Component)(object)clone).transform;
            target.SetParent(parent, true);
            return clone;
        }

        /// <summary>
        /// An object counts as visible when its recorded state, or its activeSelf if untracked, is
        /// true and the same holds for each ancestor up to root or the top of the hierarchy.
        /// </summary>
        private static bool Visible(Transform frame, Transform root,
            ObjectConstruction scope, Dictionary<Transform, bool> memo)
        {
            bool result;
            if (memo.TryGetValue(frame, out result)) { return result; }
            bool value;
            if (!scope._objects.TryGetValue(frame.gameObject, out value))
            {
                value = frame.gameObject.activeSelf;
            }
            result = value && (frame == root || frame.parent == null ||
                Visible(frame.parent, root, scope, memo));
            memo[frame] = result;
            return result;
        }

        /// <summary>
        /// True when the object or any of its ancestors is tracked by the scope.
        /// </summary>
        private static bool Owned(GameObject go, ObjectConstruction scope)
        {
            if (scope == null || go == null) { return false; }
            for (Transform frame = go.transform; frame != null; frame = frame.parent)
            {
                if (scope._objects.ContainsKey(frame.gameObject)) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Owned objects are all inactive for the moment, so Unity's active-only search would find
        /// nothing; instead every component is fetched and filtered by the recorded states. A
        /// component on the queried object itself is always kept.
        /// </summary>
        internal static T[] GetComponentsInChildren<T>(GameObject go,
            bool includeInactive) where T : Component
        {
            ObjectConstruction scope = Current;
            if (includeInactive || !Owned(go, scope))
            {
                return go.GetComponentsInChildren<T>(includeInactive);
            }
            var list = new List<T>();
            var memo = new Dictionary<Transform, bool>();
            foreach (T component in go.GetComponentsInChildren<T>(true))
            {
                if (component.transform == go.transform || Visible(
                    component.transform, go.transform, scope, memo))
                {
                    list.Add(component);
                }
            }
            return list.ToArray();
        }
        internal static T[] GetComponentsInChildren<T>(GameObject go) where T : Component
        { return GetComponentsInChildren<T>(go, false); }
        internal static T[] GetComponentsInChildren<T>(Component component,
            bool includeInactive) where T : Component
        { return GetComponentsInChildren<T>(component.gameObject, includeInactive); }
        internal static T[] GetComponentsInChildren<T>(Component component) where T : Component
        { return GetComponentsInChildren<T>(component.gameObject, false); }

        /// <summary>
        /// The owned case takes the first entry of the filtered list, which keeps Unity's
        /// GetComponentsInChildren order.
        /// </summary>
        internal static T GetComponentInChildren<T>(GameObject go,
            bool includeInactive) where T : Component
        {
            if (includeInactive || !Owned(go, Current))
            {
                return go.GetComponentInChildren<T>(includeInactive);
            }
            T[] components = GetComponentsInChildren<T>(go, false);
            return components.Length == 0 ? null : components[0];
        }
        internal static T GetComponentInChildren<T>(GameObject go) where T : Component
        { return GetComponentInChildren<T>(go, false); }
        internal static T GetComponentInChildren<T>(Component component,
            bool includeInactive) where T : Component
        { return GetComponentInChildren<T>(component.gameObject, includeInactive); }
        internal static T GetComponentInChildren<T>(Component component) where T : Component
        { return GetComponentInChildren<T>(component.gameObject, false); }

        /// <summary>
        /// For a staged object the animation is flagged to play on Awake instead of being played
        /// now while it is inactive.
        /// </summary>
        internal static void PlayIn(CodeAnimation animation)
        {
            if (animation != null && Owned(animation.gameObject, Current))
            {
                animation.playInOnAwake = true;
                return;
            }
            animation.PlayIn();
        }
    }
}
