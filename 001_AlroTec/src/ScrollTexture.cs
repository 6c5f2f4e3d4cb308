/*
 * Exposes texture scrolling as a behaviour node. When the node runs, each resolved target gets a
 * ScrollDriver set up from the node's ten fields, and the targets are handed on through the node's
 * value pool before the flow continues. DoScroll reads the fields by index and gathers renderers
 * from the target and its children through AddFrom. It then either stops an existing driver or
 * starts or restarts one with Begin. ScrollReg adds the node to the node database once, listing
 * its fields in the same order DoScroll reads them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;

namespace AlroTec
{
    /// <summary>
    /// ★Feature Scroll texture (UV flow)
    ///
    /// 让目标物体上渲染器的贴图沿着表面滚动——而不是改形状。
    /// 它只动材质的贴图偏移 (texture offset)：实体不会变大、变粗或变亮。
    ///
    /// ── 参数里的几个词 ──
    ///   Target — 要处理的物体（默认 Connected object）
    ///   Only renderers named (empty = all) — 只动名字里带这个词的渲染器，留空 = 全部
    ///   Texture property — Auto 依次试 _MainTex、_BaseMap、_MainTexture、_Tex，
    ///     取 shader 真有的第一个
    ///   Scroll U (across) / Scroll V (along) — 每秒的偏移速度
    ///   Duration (s, 0 = forever) — 0 永久
    ///   Reset offset when done — 结束时贴图偏移回到开始时的值
    ///   Include inactive children — 连未启用的渲染器一起滚
    ///   Action — Start or update / Stop flow
    ///   Time mode — 计时方式
    /// </summary>
    [Serializable]
    public class ScrollTextureNode : IBehaviorNode
    {
        public override IEnumerator RunNode(
            SavedNode savedNode, Unit unit,
            List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            // The pool is cleared first so that only the objects handled in this run reach
            // downstream nodes through GetValuePool.
            ValuePool pool = savedNode.GetValuePool(unit);
            pool.ClearValues();

            var targets = EffectObjectX.Targets(X.Get(fields, 0, "Connected object"), connections, unit);
            // With no targets the loop does nothing, but the flow output below is still triggered.
            if (targets.Length == 0) Warn("No target object. Connect a GameObject output to this node.");

            foreach (var go in targets)
            {
                if (go == null) continue;

                DoScroll(go, fields);
                // A target is added to the pool even if DoScroll stopped, warned or failed for it,
                // since DoScroll reports problems itself and returns nothing.
                pool.AddValue(go);
            }

            // Output connection 0 continues the flow only after every target has been handled in
            // this same call.
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }

        private static void DoScroll(GameObject host, string[] fields)
        {
            try
            {
                // Field indexes 0 to 9 follow the order registered in ScrollReg.TryRegister, and
                // the third argument is the value used when a field is absent. In this method,
                // target is read only for the warning text below.
                string target = X.Get(fields, 0, "Connected object");
                string innerFilter = X.Get(fields, 1, "");
                string prop = X.Get(fields, 2, "Auto (first one the shader has)");
                float u = X.Num(fields, 3, 0.2f);
                float v = X.Num(fields, 4, 0f);
                float duration = X.Num(fields, 5, 0f);       // 0 = 永久
                bool resetOnEnd = X.Bool(fields, 6, false);
                bool inclInactive = X.Bool(fields, 7, false);
                string action = X.Get(fields, 8, "Start or update");
                string timeMode = X.Get(fields, 9, "Game time");

                var comp = host.GetComponent<ScrollDriver>();
                // Stop flow only affects a driver already on the host. If there is none, nothing
                // is created and no renderer search runs.
                if (action == "Stop flow")
                {
                    if (comp != null) comp.Stop();
                    return;
                }

                var list = new List<Renderer>();
                // Renderers come from the host and its children, filtered by name. An empty result
                // warns and leaves any existing driver as it is.
                AddFrom(list, host, innerFilter, inclInactive);

                var rs = list.ToArray();
                if (rs.Length == 0)
                {
                    Warn("找不到任何可滚动的 Renderer（目标 = " + target
                        + (string.IsNullOrEmpty(innerFilter) ? "" : "，名字过滤 = " + innerFilter) + "）。");
                    return;
                }

                // The existing driver is reused rather than a second one added, so "Start or
                // update" on a host that is already scrolling restarts that driver with the new
                // settings through Begin.
                comp = host.GetComponent<ScrollDriver>();
                if (comp == null) comp = host.AddComponent<ScrollDriver>();
                comp.Begin(rs, prop, u, v, duration, resetOnEnd, timeMode);

                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogInfo("(ScrollTex) 已绑定 " + rs.Length + " 个 Renderer，速度 (" + u.ToString("0.##")
                        + ", " + v.ToString("0.##") + ")，" + (duration > 0.01f ? "时长 " + duration.ToString("0.##") + "s" : "永久")
                        + (resetOnEnd ? "，结束时复位" : "") + "。");
            }
            catch (Exception ex) { Warn("出错: " + ex.Message); }
        }

        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit,
            List<Node.Connection> connections, string[] fields)
        {
            // Returns the same per-unit pool that RunNode clears and fills.
            return savedNode.GetValuePool(unit);
        }

        /// <summary>
        /// Resolves renderers by target mode: the unit's own hierarchy, the hierarchy of the unit's
        /// current target unit, or otherwise every object arriving on the multipleObject
        /// connection. AddFrom merges the results from several objects without duplicates.
        /// </summary>
        internal static Renderer[] Collect(string target, Unit unit,
            List<Node.Connection> connections, string nameFilter, bool inclInactive)
        {
            var list = new List<Renderer>();

            if (target == "Me (all my renderers)")
            { if (unit != null) AddFrom(list, unit.gameObject, nameFilter, inclInactive); }
            else if (target == "My main target")
            {
                // Each link of the chain is checked for null and the try swallows anything else,
                // so a unit with no target adds nothing and the array comes back empty.
                try { if (unit != null && unit.data != null && unit.data.targetData != null && unit.data.targetData.unit != null)
                          AddFrom(list, unit.data.targetData.unit.gameObject, nameFilter, inclInactive); }
                catch { }
            }
            else
            {
                var objs = GetObjects(connections, unit);
                for (int i = 0; i < objs.Length; i++) AddFrom(list, objs[i], nameFilter, inclInactive);
            }

            return list.ToArray();
        }

        private static void AddFrom(List<Renderer> list, GameObject go, string nameFilter, bool inclInactive)
        {
            if (go == null) return;

            try
            {
                // GetComponentsInChildren also returns renderers on go itself. The flag decides
                // whether renderers on inactive objects are included.
                var rs = go.GetComponentsInChildren<Renderer>(inclInactive);
                if (rs == null) return;

                for (int i = 0; i < rs.Length; i++)
                {
                    var r = rs[i];
                    if (r == null) continue;

                    // The filter is a case-insensitive substring match on the renderer's
                    // GameObject name, so "blade" matches "SwordBlade_L". An empty filter keeps
                    // every renderer.
                    if (!string.IsNullOrEmpty(nameFilter)
                        && r.gameObject.name.IndexOf(nameFilter, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    // The same list is shared across calls, so a renderer reached from two
                    // overlapping objects is added only once.
                    if (!list.Contains(r)) list.Add(r);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the objects in the value pool of the multipleObject connection. A missing node,
        /// a missing pool, null values or any exception all give an empty array, never null.
        /// </summary>
        internal static GameObject[] GetObjects(List<Node.Connection> connections, Unit unit)
        {
            try
            {
                SavedNode node = Utility.GetNode(connections, NodeBlueprint.ConnectionType.multipleObject);
                if (node == null) return new GameObject[0];

                ValuePool pool = Utility.GetValuePoolSmart(node, unit);
                if (pool == null) return new GameObject[0];

                return pool.GetValues<GameObject>() ?? new GameObject[0];
            }
            catch
            {
                return new GameObject[0];
            }
        }

        private static void Warn(string msg)
        {
            // Warnings are dropped when no logger is available.
            if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(ScrollTex) " + msg);
        }
    }

    /// <summary>
    /// ★节点注册：把 Scroll texture (UV flow) 加进节点库。
    /// </summary>
    public static class ScrollReg
    {
        public static bool Registered = false;

        public static void TryRegister()
        {
            // Once Registered is true, later calls return at once. It becomes true after a
            // successful add, or when SCROLLTEX is already in the database.
            if (Registered) return;
            try
            {
                var nodeDatabase = Main.nodeDatabase;
                // An absent or empty database returns without setting Registered, so a later call
                // can try again.
                if (nodeDatabase == null || nodeDatabase.Count == 0) return;
                if (nodeDatabase.ContainsKey("SCROLLTEX"))
                {
                    Registered = true;
                    return;
                }

                // The order of this list fixes the indexes DoScroll reads. Inserting or reordering
                // an entry shifts every X.Get, X.Num and X.Bool index there.
                var fields = new List<NodeBlueprint.Field>
                {
                    AlroTecPlugin.Drop("Target", ScrollX.Targets),
                    AlroTecPlugin.Text("Only renderers named (empty = all)"),
                    AlroTecPlugin.Drop("Texture property", ScrollX.Props),
                    AlroTecPlugin.Num("Scroll U (across)", 0.2f),
                    AlroTecPlugin.Num("Scroll V (along)", 0f),
                    AlroTecPlugin.Num("Duration (s, 0 = forever)", 0f),
                    AlroTecPlugin.Drop("Reset offset when done", X.Bool2("reset the offset to 0", "leave it where it stopped")),
                    AlroTecPlugin.Drop("Include inactive children", X.Bool2("include inactive ones too", "only active renderers")),
                    AlroTecPlugin.Drop("Action", new[] { "Start or update", "Stop flow" }),
                    AlroTecPlugin.Drop("Time mode", EffectObjectX.TimeModes),
                };

                // The node is added under the key SCROLLTEX, the same key the duplicate check
                // above looks for.
                AlroTecPlugin.Add(
                    nodeDatabase,
                    "SCROLLTEX",
                    "Scroll texture (UV flow)",
                    "Effects",
                    new Color(0.55f, 0.8f, 1f),
                    new List<NodeBlueprint.ConnectionType> { NodeBlueprint.ConnectionType.flow, NodeBlueprint.ConnectionType.specialOne, NodeBlueprint.ConnectionType.multipleObject, NodeBlueprint.ConnectionType.multipleValue },
                    fields,
                    typeof(ScrollTextureNode));

                Registered = true;
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogInfo("(ScrollTex) 已注册 Scroll texture (UV flow)。 ★ 它只让贴图流动，不改形状和亮度。");
            }
            catch (Exception ex)
            {
                // A failure leaves Registered false, so the next call to TryRegister tries again.
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogWarning("(ScrollTex) 注册失败: " + ex.Message);
            }
        }
    }
}
