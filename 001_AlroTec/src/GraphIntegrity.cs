/*
 * Keeps ability graphs that contain missing node types from running, and from being saved in
 * damaged form. Placeholder builds a red MissingNodeBlueprint that keeps the original key and raw
 * field text, and the GraphIntegrity component on a NodeScene records these placeholders and the
 * first fault. Harmony patches tie it in. NodeRunner prefixes stop incomplete graphs, save
 * prefixes throw while a fault is set, and the serializer postfix writes original keys and fields
 * back. Editor rebuilds carry the state to the new scene, and a check after each editor load
 * verifies nodes and wires. Each placeholder is reference-counted by its owning components and
 * spawned views.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using DM;
using HarmonyLib;
using IDK;
using IDK.Node_Related_Scripts.connection_stuff;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlroTec
{
    /// <summary>
    /// 缺失节点的占位蓝图：保留原始参数文本，并按画布和节点视图做引用计数。
    /// </summary>
    public sealed class MissingNodeBlueprint : NodeBlueprint
    {
        /// <summary>
        /// Unparsed field text; the serializer postfix writes it back unchanged on save.
        /// </summary>
        [NonSerialized] internal string RawFields;
        /// <summary>
        /// Number of current owners: each GraphIntegrity holding it in _missing plus each node view
        /// with a MissingNodeViewLease. The owner that brings it to zero destroys the asset.
        /// </summary>
        [NonSerialized] internal int References;
    }

    /// <summary>
    /// 缺失节点的行为：什么都不做，返回空值池。
    /// </summary>
    public sealed class MissingDependencyNode : IDK.NodeScripts.IBehaviorNode
    {
        /// <summary>
        /// Yields no steps and triggers no outputs, so execution stops at a placeholder.
        /// </summary>
        public override System.Collections.IEnumerator RunNode(IDK.SavedNode node, Landfall.TABS.Unit unit, System.Collections.Generic.List<IDK.Node.Connection> connections, string[] fields, IDK.NodeRunner runner)
        {
            yield break;
        }

        public override IDK.NodeScripts.ValuePool GetValuePool(IDK.SavedNode node, Landfall.TABS.Unit unit, System.Collections.Generic.List<IDK.Node.Connection> connections, string[] fields)
        {
            return new IDK.NodeScripts.ValuePool();
        }
    }

    /// <summary>
    /// 技能画布的完整性状态组件。
    /// </summary>
    public sealed class GraphIntegrity : MonoBehaviour
    {
        /// <summary>
        /// Holds the first problem reason only, since Problem never overwrites it. A non-empty
        /// Fault blocks saving, while placeholders alone only block running.
        /// </summary>
        [NonSerialized] internal string Fault;
        /// <summary>
        /// Copied across rebuilds by Attach and cleared in OnDestroy.
        /// </summary>
        [NonSerialized] internal SavedNodeScene Original;
        /// <summary>
        /// Set by CheckEditor; until then RequireEditorSave refuses to save a scene that carries
        /// this component.
        /// </summary>
        [NonSerialized] internal bool EditorChecked;
        /// <summary>
        /// Lets CanRun log its warning once per component instead of on every blocked call.
        /// </summary>
        private bool _warned;
        internal bool Incomplete { get { return !string.IsNullOrEmpty(Fault) || _missing.Count > 0; } }
        internal string Message
        {
            get
            {
                if (string.IsNullOrEmpty(Fault)) return _missing.Count == 0 ? null : "缺少 " + _missing.Count + " 个节点：红色占位保留原参数和接线，技能暂停执行；补齐依赖后重新加载。";
                return "技能结构不完整，已保护原文件并禁止保存/执行：" + Fault;
            }
        }
        internal void Problem(string reason) { if (string.IsNullOrEmpty(Fault)) Fault = reason; }
        /// <summary>
        /// The HashSet counts each blueprint once per component, so calling Attach again on the
        /// same scene does not raise References twice.
        /// </summary>
        internal void Own(MissingNodeBlueprint blueprint) { if (blueprint != null && _missing.Add(blueprint)) { blueprint.References++; } }

        /// <summary>
        /// Gets or adds the component, copies Fault and Original from source when given, and takes
        /// ownership of every placeholder used by the scene's nodes. _missing and the reference
        /// counts are not copied; they are rebuilt from this scene's nodes.
        /// </summary>
        internal static GraphIntegrity Attach(NodeScene scene, GraphIntegrity source = null)
        {
            GraphIntegrity g = scene.GetComponent<GraphIntegrity>();
            if (g == null) g = scene.gameObject.AddComponent<GraphIntegrity>();
            if (source != null)
            {
                g.Fault = source.Fault;
                g.Original = source.Original;
            }
            if (scene.everyNode != null)
                foreach (SavedNode sn in scene.everyNode)
                    if (sn != null) g.Own(sn.blueprint as MissingNodeBlueprint);
            return g;
        }

        internal static bool CanRun(NodeScene scene)
        {
            if (scene == null) return false;
            // A scene without the component gets one here, so its placeholders are counted even if
            // no earlier patch attached it.
            GraphIntegrity g = scene.GetComponent<GraphIntegrity>() ?? Attach(scene, null);
            if (!g.Incomplete) return true;
            if (!g._warned) { g._warned = true; if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(Graph integrity) '" + scene.sceneName + "': " + g.Message); }
            return false;
        }

        internal static void RequireSave(NodeScene scene)
        {
            GraphIntegrity g = scene != null ? scene.GetComponent<GraphIntegrity>() : null;
            // Throws only for a Fault; a graph that merely contains placeholders can still be
            // saved, because the serializer writes their original data back.
            if (g != null && !string.IsNullOrEmpty(g.Fault)) throw new InvalidDataException(g.Message);
        }

        /// <summary>
        /// ★ 编辑器保存守卫：画布还没做完完整性检查时拒绝保存
        /// </summary>
        internal static void RequireEditorSave(NodeScene scene)
        {
            if (scene == null) return;
            // A scene without the component passes here and again in RequireSave; only a component
            // not yet marked by CheckEditor, or one with a Fault, blocks the save.
            GraphIntegrity g = scene.GetComponent<GraphIntegrity>();
            if (g != null && !g.EditorChecked) throw new InvalidDataException("技能画布尚未完成完整性检查，请等待加载完成或重新打开技能。");
            RequireSave(scene);
        }

        /// <summary>
        /// 编辑器加载后复查这次刚打开的画布：每个节点都要显示出来，每条接线都要还原。
        /// </summary>
        internal static void CheckEditor(NodeScene scene)
        {
            if (scene == null) return;
            var g = Attach(scene, null);
            try
            {
                // Each saved node needs a view with the same blueprint, and each saved connection
                // needs a connector of its type on that view whose other end lies inside the
                // linked node's view. A missing view stops the whole scan, a bad wire stops only
                // that node's wires, and an exception is recorded as a problem too.
                foreach (var n in scene.everyNode)
                {
                    Node visible = n != null ? n.corispondingNode : null;
                    if (visible == null || visible.blueprint != n.blueprint) { g.Problem("编辑器未能显示全部节点"); break; }
                    var conns = visible.Connections;
                    foreach (var c in n.connections)
                    {
                        NodeConnector connector;
                        if (!conns.TryGetValue(c.connectionsType, out connector) || connector == null || connector.other == null || c.savedNode == null || connector.other.GetComponentInParent<Node>() != c.savedNode.corispondingNode) { g.Problem("编辑器未能还原全部接线"); break; }
                    }
                }
            }
            catch (Exception ex) { g.Problem("编辑器完整性检查失败：" + ex.Message); }
            // Set even when the check failed, so a recorded fault, not a missing check, is what
            // then blocks saving.
            g.EditorChecked = true;
            if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogInfo("(Graph integrity) Editor load checked: '" + scene.sceneName + "' complete=" + (!g.Incomplete));
            AbilitySaving.RefreshProtection(g);
            if (g.Incomplete) AbilitySaving.Notice(g.Message);
        }

        /// <summary>缺失占位蓝图。key 保留原键，原参数存在 RawFields 里。</summary>
        internal MissingNodeBlueprint Placeholder(string key, string raw)
        {
            // HideFlags.DontSave keeps this runtime-created asset out of Unity's saving; its
            // connections start empty and can be filled through AddPort.
            var bp = ScriptableObject.CreateInstance<MissingNodeBlueprint>();
            bp.name = "TORLELIN missing node";
            bp.hideFlags = HideFlags.DontSave;
            bp.key = key;
            bp.Name = "Missing: " + (key ?? "(empty ID)");
            bp.tab = "Control";
            bp.type = NodeBlueprint.Type.IfStatement;
            bp.color = new Color(0.75f, 0.18f, 0.18f); // 占位块的红色
            bp.nodeFunction = typeof(MissingDependencyNode);
            bp.fields = new List<NodeBlueprint.Field>();
            bp.connections = new List<NodeBlueprint.ConnectionType>();
            bp.RawFields = raw;
            // The creating component becomes its first owner, raising References to 1.
            Own(bp);
            return bp;
        }

        /// <summary>
        /// Rejects port values that have no named member in the enum, so AddPort never adds an
        /// undefined port.
        /// </summary>
        internal static bool ValidPort(NodeBlueprint.ConnectionType port)
        {
            return Enum.IsDefined(typeof(NodeBlueprint.ConnectionType), port);
        }

        internal static void AddPort(MissingNodeBlueprint blueprint, NodeBlueprint.ConnectionType port)
        {
            if (blueprint != null && ValidPort(port) && !blueprint.connections.Contains(port)) blueprint.connections.Add(port);
        }

        /// <summary>
        /// Releases this component's share of each placeholder; an asset is destroyed only when its
        /// count reaches zero, so node views still showing it keep it alive.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var b in _missing)
            {
                if (b != null && --b.References == 0) Destroy(b);
            }
            _missing.Clear();
            Original = null;
        }

        private readonly HashSet<MissingNodeBlueprint> _missing = new HashSet<MissingNodeBlueprint>();
    }

    /// <summary>属于具体画布节点视图的生命周期租户，销毁时释放占位蓝图。</summary>
    public sealed class MissingNodeViewLease : MonoBehaviour
    {
        internal MissingNodeBlueprint Blueprint;
        private void OnDestroy()
        {
            // The lease's share is released with its view; the last release destroys the
            // blueprint.
            if (Blueprint != null && --Blueprint.References == 0) Destroy(Blueprint);
        }
    }

    /// <summary>每个缺失节点的画布对象都拥有一个 Blueprint 租户。</summary>
    [HarmonyPatch(typeof(NodeBlueprint), "Spawn")]
    public static class MissingNodeViewPatch
    {
        /// <summary>
        /// Every view spawned from a placeholder gets a lease and adds one reference, so the
        /// blueprint stays alive as long as that view exists.
        /// </summary>
        private static void Postfix(NodeBlueprint __instance, Node __result)
        {
            var placeholder = __instance as MissingNodeBlueprint;
            if (placeholder == null || __result == null) return;
            __result.gameObject.AddComponent<MissingNodeViewLease>().Blueprint = placeholder;
            placeholder.References++;
        }
    }

    /// <summary>
    /// 编辑器加载迭代器结束后，对刚打开的画布做完整性检查。
    /// </summary>
    [HarmonyPatch]
    public static class LoadedGraphIntegrityPatch
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            // If MethodPatchSafety.Allows rejects the target, the throw stops this patch from
            // being applied.
            System.Reflection.MethodInfo method = RuntimePerf.Iterator(AccessTools.Method(typeof(StreamedSceneManager), "EnterNodeSceneEnumerator"));
            if (!MethodPatchSafety.Allows(method)) throw new InvalidOperationException("Editor load iterator cannot be patched safely");
            return method;
        }

        private static void Prefix(out NodeScene __state)
        {
            // Remembers which scene was current when this step of the load began.
            __state = StreamedSceneManager.currentscene;
        }

        private static void Postfix(bool __result, NodeScene __state)
        {
            // Acts only when the load enumeration has finished (the step returned false) and the
            // current scene is still the one captured before the step, so a load replaced partway
            // through is not checked.
            if (__result || __state == null || __state != StreamedSceneManager.currentscene) return;
            if (SceneManager.GetActiveScene().name == "AbilityCreator") GraphIntegrity.CheckEditor(__state);
        }
    }

    /// <summary>
    /// 编辑器重建画布前检查能否保存，重建后把完整性状态带到新画布上。
    /// </summary>
    [HarmonyPatch(typeof(NodeManager), "BuildNodeScene")]
    public static class BuiltGraphIntegrityPatch
    {
        private static void Prefix()
        {
            // Throws, and so stops the rebuild, when the current scene has a fault or has not yet
            // passed through CheckEditor.
            GraphIntegrity.RequireEditorSave(StreamedSceneManager.currentscene);
        }

        private static void Postfix(NodeScene __result)
        {
            if (__result == null) return;
            NodeScene current = StreamedSceneManager.currentscene;
            // The new scene inherits Fault and Original from the current scene's component and
            // counts its own placeholders.
            GraphIntegrity.Attach(__result, current != null ? current.GetComponent<GraphIntegrity>() : null);
        }
    }

    /// <summary>
    /// 画布不完整时拦截执行。
    /// </summary>
    [HarmonyPatch]
    public static class IncompleteGraphExecutionGuard
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(NodeRunner), "BeginInternal");
            yield return AccessTools.Method(typeof(NodeRunner), "RunNode");
            yield return AccessTools.Method(typeof(NodeRunner), "TriggerConnection");
        }

        /// <summary>
        /// Priority 900 makes this prefix run ahead of prefixes at Harmony's default priority.
        /// </summary>
        [HarmonyPriority(900)]
        private static bool Prefix(NodeRunner __instance, ref System.Collections.IEnumerator __result)
        {
            // Skipping the original with an empty enumerator instead of null keeps callers that
            // iterate or yield the result working.
            if (GraphIntegrity.CanRun(__instance.nodeScene)) return true;
            // 返回一个空的 IEnumerator，而不是 null。
            __result = Empty();
            return false;
        }

        private static System.Collections.IEnumerator Empty() { yield break; }
    }

    /// <summary>
    /// 保存前检查完整性；保存结果里把占位节点写回原键和原参数。
    /// </summary>
    [HarmonyPatch(typeof(SavedNodeScene), "Instance")]
    public static class SerializedGraphIntegrityPatch
    {
        private static void Prefix(NodeScene nodescene)
        {
            GraphIntegrity.RequireSave(nodescene);
        }

        private static void Postfix(NodeScene nodescene, SavedNodeScene __result)
        {
            // Index i of everyNode matches index i of blueprints2 and fields2, so each
            // placeholder's entry is overwritten with its original key and raw text and the saved
            // data keeps them unchanged.
            if ((object)__result == null || nodescene == null || nodescene.everyNode == null) return;
            for (int i = 0; i < nodescene.everyNode.Length; i++)
            {
                var missing = nodescene.everyNode[i].blueprint as MissingNodeBlueprint;
                if (missing != null) { __result.blueprints2[i] = missing.key; __result.fields2[i] = missing.RawFields; }
            }
        }
    }

    /// <summary>
    /// Ctrl+D 时拒绝复制缺失节点。
    /// </summary>
    [HarmonyPatch(typeof(NodeManager), "Update")]
    public static class MissingNodeDuplicateGuard
    {
        private static bool Prefix(NodeManager __instance)
        {
            // Acts only on the frame D is pressed while LeftControl is held; returning false skips
            // the whole NodeManager.Update for that frame.
            if (!Input.GetKey(KeyCode.LeftControl) || !Input.GetKeyDown(KeyCode.D)) return true;
            Node[] selected = __instance.SelectedNodes;
            if (selected != null)
                foreach (Node n in selected)
                    if (n != null && n.blueprint is MissingNodeBlueprint) { AbilitySaving.Notice("缺失节点暂不能复制；原参数和接线仍会保留。"); return false; }
            return true;
        }
    }
}
