/*
 * Arranges the node editor's nodes on a fixed grid and provides the hotkeys that drive the
 * arrangement. NodeGrid holds the shared cell size and snap flag, which the repacker, the overlay
 * and the hotkey status line all read. NodeGridRepacker.Repack builds a graph from FlowInput
 * connections and gives each node a layer by longest path. It then sets each window's anchored
 * position to column = layer and row = order within the layer. AutoRepairIfClustered runs it once
 * when nearly all nodes sit at the origin. NodeGridHotkeys polls Ctrl combinations each frame and
 * shows a short status line, and a Harmony postfix passes each dragged window to
 * AcNodeDrag.Ensure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using IDK;
using Landfall.TABS;

namespace AlroTec
{
    /// 栅格与整理状态（也给快捷键用）。
    public static class NodeGrid
    {
        /// 吸附（手动操作也套用，这样摆齐的情况能保持住）
        public static bool SnapEnabled = true;
        /// 当前格子大小（由大小循环切换）
        public static float CellX = 340f;
        public static float CellY = 170f;
        /// <summary>
        /// 0 = small, 1 = medium, 2 = large. It starts at 1 to match the initial 340 x 170 cell.
        /// </summary>
        public static int SizeIndex = 1;

        // 三档：小 / 中（原来的样子）/ 大。
        public const float CellXS = 260f, CellYS = 130f;
        public const float CellXM = 340f, CellYM = 170f;
        public const float CellXL = 440f, CellYL = 220f;

        public static void CycleSize()
        {
            // Cycles 1 → 2 → 0 → 1, that is medium → large → small → medium. CellX and CellY
            // change together, so the overlay and later snaps use the new size at once.
            SizeIndex = (SizeIndex + 1) % 3;
            switch (SizeIndex) {
                case 0:  CellX = CellXS; CellY = CellYS; break;
                case 2:  CellX = CellXL; CellY = CellYL; break;
                default: CellX = CellXM; CellY = CellYM; break;
            }
        }

        public static Vector2 Snap(Vector2 p)
        {
            if (!SnapEnabled) return p;
            // Rounds each axis to the nearest multiple of the current cell. With 340 x 170, (500,
            // -90) becomes (340, -170), because 500/340 ≈ 1.47 → 1 and -90/170 ≈ -0.53 → -1.
            return new Vector2(Mathf.Round(p.x / CellX) * CellX, Mathf.Round(p.y / CellY) * CellY);
        }
        /// <summary>
        /// ToCell ignores SnapEnabled. With the medium cell, FromCell(2, -1) gives (680, -170).
        /// </summary>
        public static void ToCell(Vector2 p, out int cx, out int cy)
        {
            cx = Mathf.RoundToInt(p.x / CellX);
            cy = Mathf.RoundToInt(p.y / CellY);
        }
        public static Vector2 FromCell(int cx, int cy)
        {
            return new Vector2(cx * CellX, cy * CellY);
        }
    }

    [HarmonyPatch(typeof(NodeWindow), "OnDrag")]
    public static class NodeWindowDragPatch
    {
        /// <summary>
        /// Runs after every OnDrag event of a node window, so Ensure is called repeatedly for the
        /// same window during one drag.
        /// </summary>
        static void Postfix(NodeWindow __instance)
        {
            AcNodeDrag.Ensure(__instance);
        }
    }

    public static class NodeGridRepacker
    {
        /// 把一组节点按流程依赖的层级叠成栅格；
        /// 节点挤在原点（旧布局是列表顺序摆一列）的情况会自动触发一次。
        public static int Repack(bool log)
        {
            // Caps this layout pass at 2 seconds or 2,000,000 Budget steps. Only the layering loop
            // below checks the limit.
            Budget.Reset(2f, 2000000);
            Node[] nodes = SafeSearch.FindObjectsOfType<Node>();
            if (nodes == null || nodes.Length == 0)
            {
                if (log && AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(NodeGrid) 当前场景没有节点。");
                return 0;
            }

            // --- 依赖关系（当前链接图）---
            Dictionary<int, Node> byId = new Dictionary<int, Node>();
            // Instance IDs of this batch. Connections to nodes outside it are ignored.
            for (int i = 0; i < nodes.Length; i++)
                if (nodes[i] != null) byId[nodes[i].GetInstanceID()] = nodes[i];

            // Maps each node to the distinct peers it reaches through its own FlowInput
            // connections. Each such peer ends up at least one layer further right than the node.
            Dictionary<int, List<int>> deps = new Dictionary<int, List<int>>();
            Dictionary<int, int> inDeg = new Dictionary<int, int>();
            for (int i = 0; i < nodes.Length; i++)
            {
                Node n = nodes[i];
                if (n == null) continue;
                int id = n.GetInstanceID();
                if (!deps.ContainsKey(id)) deps[id] = new List<int>();
                if (!inDeg.ContainsKey(id)) inDeg[id] = 0;

                // Connections live on the saved node data, and each connection's saved node is
                // mapped back to its scene Node.
                SavedNode sn = n.corispondingNode;
                if (sn == null || sn.connections == null) continue;
                List<Node.Connection> conns = sn.connections;
                for (int j = 0; j < conns.Count; j++)
                {
                    Node.Connection c = conns[j];
                    if (c == null || c.savedNode == null) continue;
                    Node peer = c.savedNode.corispondingNode;
                    if (peer == null) continue;
                    int pid = peer.GetInstanceID();
                    if (!byId.ContainsKey(pid)) continue;          // 只看这一批节点
                    if (pid == id) continue;                        // 自连无意义
                    if (c.connectionsType != NodeBlueprint.ConnectionType.FlowInput) continue;   // 只有流程连线决定拖出的赋值顺序
                    if (deps[id].Contains(pid)) continue;
                    deps[id].Add(pid);
                }
            }
            // 入度
            foreach (KeyValuePair<int, List<int>> kv in deps)
            {
                List<int> outs = kv.Value;
                for (int j = 0; j < outs.Count; j++)
                {
                    // Each edge adds one to its target's in-degree. Nodes left at zero become the
                    // layer-0 roots.
                    int t = outs[j];
                    if (!inDeg.ContainsKey(t)) inDeg[t] = 0;
                    inDeg[t] = inDeg[t] + 1;
                }
            }

            // --- 最长路径分配层级 ---
            Dictionary<int, int> level = new Dictionary<int, int>();
            Queue<int> q = new Queue<int>();
            foreach (KeyValuePair<int, int> kv in inDeg)
                if (kv.Value == 0) { level[kv.Key] = 0; q.Enqueue(kv.Key); }
            // 全部在环里时，取第一个非空节点做起点兜底
            if (q.Count == 0 && nodes.Length != 0)
                for (int i = 0; i < nodes.Length; i++)
                    if (nodes[i] != null) { level[nodes[i].GetInstanceID()] = 0; q.Enqueue(nodes[i].GetInstanceID()); break; }
            // Longest-path relaxation: a node is queued again each time a longer route raises its
            // layer. Example: edges A→B, B→C and A→C end as A 0, B 1, C 2. No layer may exceed the
            // node count, which bounds cycles. The Budget may also end the loop early, and then
            // nodes keep the layer reached so far.
            int maxLayer = nodes.Length;
            while (q.Count > 0)
            {
                if (Budget.Expired()) break;
                int cur = q.Dequeue();
                int lv = level[cur];
                List<int> outs;
                if (!deps.TryGetValue(cur, out outs)) continue;
                for (int j = 0; j < outs.Count; j++)
                {
                    int t = outs[j];
                    int nl = lv + 1;
                    if (nl > maxLayer) continue;
                    if (!level.ContainsKey(t) || level[t] < nl) { level[t] = nl; q.Enqueue(t); }
                }
            }
            // 没分到层级的节点，统一放到最后一层之后
            int lastLayer = 0;
            foreach (KeyValuePair<int, int> kv in level) if (kv.Value > lastLayer) lastLayer = kv.Value;
            // Nodes not reached before the loop ended go one column past the deepest layer found.
            for (int i = 0; i < nodes.Length; i++)
            {
                if (nodes[i] == null) continue;
                int id = nodes[i].GetInstanceID();
                if (!level.ContainsKey(id)) level[id] = lastLayer + 1;
            }
            // 兜底：防止层级展开到 lastLayer 之外
            for (int i = 0; i < nodes.Length; i++)
            {
                // lastLayer is raised to include that extra column, so every level in use has a
                // list below.
                if (nodes[i] == null) continue;
                int id = nodes[i].GetInstanceID();
                if (level[id] > lastLayer) lastLayer = level[id];
            }

            // --- 按层分组 ---
            Dictionary<int, List<Node>> layers = new Dictionary<int, List<Node>>();
            // Every index from 0 to lastLayer gets a list, even an empty one, so the lookups below
            // cannot miss.
            for (int lv = 0; lv <= lastLayer; lv++) layers[lv] = new List<Node>();
            for (int i = 0; i < nodes.Length; i++)
            {
                Node n = nodes[i];
                if (n == null) continue;
                layers[level[n.GetInstanceID()]].Add(n);
            }
            // 同层按编辑器里的 y 降序（编辑器 y 向上）
            for (int lv = 0; lv <= lastLayer; lv++)
            {
                // Within a layer the node highest in the editor comes first, so rows keep the
                // previous top-to-bottom order. Y values within Mathf.Approximately compare as
                // equal, and List.Sort does not keep their order.
                layers[lv].Sort(delegate(Node a, Node c)
                {
                    float ya = GetY(a), yc = GetY(c);
                    if (Mathf.Approximately(ya, yc)) return 0;
                    return ya > yc ? -1 : 1;
                });
            }

            // --- 摆位置 ---
            int placed = 0;
            for (int lv = 0; lv <= lastLayer; lv++)
            {
                List<Node> ln = layers[lv];
                for (int k = 0; k < ln.Count; k++)
                {
                    Node n = ln[k];
                    if (n == null) continue;
                    NodeWindow w = n.GetComponent<NodeWindow>();
                    // Nodes without a window or a drag transform are neither moved nor counted in
                    // the result.
                    if (w == null || w.dragRectTransform == null) continue;
                    // Rows go downward as negative y. Example: with the medium cell, the third
                    // node (k = 2) in layer 1 lands at (340, -340).
                    Vector2 cell = NodeGrid.FromCell(lv, -k);   // x 定层、y 按列表顺序定行
                    w.dragRectTransform.anchoredPosition = cell;
                    placed++;
                }
            }
            if (log && AlroTecPlugin.Log != null)
                AlroTecPlugin.Log.LogInfo(string.Format("(NodeGrid) 整理完成：{0} 个节点，{1} 层，格 {2:0}x{3:0}。", placed, lastLayer + 1, NodeGrid.CellX, NodeGrid.CellY));
            return placed;
        }

        static float GetY(Node n)
        {
            try
            {
                NodeWindow w = n.GetComponent<NodeWindow>();
                if (w != null && w.dragRectTransform != null)
                    return w.dragRectTransform.anchoredPosition.y;
            }
            catch { }
            // Missing components or any exception make the node sort as if it were at y = 0.
            return 0f;
        }

        /// 统计当前节点总数和「都挤在原点」的数量，供自动/手动整理判断用
        public static int CountAll()
        {
            try
            {
                // Prefers the node manager's list. If that is unavailable or throws, it counts
                // Node objects in the scene, and it returns 0 when both fail.
                NodeManager m = NodeManagerRef.Get();
                if (m != null && !ReferenceEquals(m.nodes, null))
                    return m.nodes.Count;
            }
            catch { }
            try
            {
                Node[] r = SafeSearch.FindObjectsOfType<Node>();
                if (r != null) return r.Length;
            }
            catch { }
            return 0;
        }
        /// <summary>
        /// A node counts as clustered when both anchored coordinates are within 1 unit of zero, and
        /// fewer than two nodes always gives 0. The manager's list is used when it has entries,
        /// otherwise a scene search.
        /// </summary>
        public static int CountClustered()
        {
            try
            {
                NodeManager m = NodeManagerRef.Get();
                if (m != null && !ReferenceEquals(m.nodes, null) && m.nodes.Count > 0)
                    return CountClusteredIn(m.nodes);
            }
            catch { }
            Node[] list = SafeSearch.FindObjectsOfType<Node>();
            if (list == null || list.Length < 2) return 0;
            int n = 0;
            for (int i = 0; i < list.Length; i++)
            {
                NodeWindow w = list[i] == null ? null : list[i].GetComponent<NodeWindow>();
                if (w == null || w.dragRectTransform == null) continue;
                Vector2 p = w.dragRectTransform.anchoredPosition;
                if (Mathf.Abs(p.x) < 1f && Mathf.Abs(p.y) < 1f) n++;
            }
            return n;
        }
        static int CountClusteredIn(List<Node> list)
        {
            if (list == null || list.Count < 2) return 0;
            int n = 0;
            for (int i = 0; i < list.Count; i++)
            {
                Node node = list[i];
                if (node == null) continue;
                NodeWindow w = node.GetComponent<NodeWindow>();
                if (w == null || w.dragRectTransform == null) continue;
                Vector2 p = w.dragRectTransform.anchoredPosition;
                if (Mathf.Abs(p.x) < 1f && Mathf.Abs(p.y) < 1f) n++;
            }
            return n;
        }

        /// 载入一段时间后自动整理（数据库加载 / 蓝图读档经常把所有节点摆在编辑器坐标系原点）。
        /// 只有当「总节点数至少 2 个，且几乎全部挤在原点」才触发，正常文件不会被动到。
        public static IEnumerator AutoRepairIfClustered()
        {
            // WaitForSeconds follows Time.timeScale, so this delay stretches when game time is
            // slowed.
            yield return new WaitForSeconds(0.6f);
            int total = CountAll();
            if (total < 2) yield break;
            int clustered = CountClustered();
            // Allows one node off the origin. Example: with 5 nodes, 4 or 5 clustered trigger a
            // repack, and 3 do not.
            if (clustered >= total - 1)
            {
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogInfo(string.Format("(NodeGrid) 检测到 {0}/{1} 个节点挤在一起，自动整理。", clustered, total));
                Repack(true);
            }
        }
    }

    /// Ctrl+F7 compact layout / Ctrl+Shift+F7 legacy grid repack; Ctrl+F8 snap, Ctrl+F9 grid size, Ctrl+G grid lines, Ctrl+F10 status.
    public class NodeGridHotkeys : MonoBehaviour
    {
        private static NodeGridHotkeys _instance;
        /// <summary>
        /// Creates one persistent hotkey object and makes sure the grid overlay exists as well.
        /// </summary>
        public static void Ensure()
        {
            if (_instance != null) return;
            GameObject go = new GameObject("AlroTec_NodeGridHotkeys");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<NodeGridHotkeys>();
            NodeGridOverlay.Ensure();
        }

        // 热键：只响应 Ctrl
        void Update()
        {
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            // Every hotkey needs Ctrl. The else-if chain handles at most one key per frame,
            // checked in the order F7, F8, F9, G, F10.
            if (!ctrl) return;
            if (Input.GetKeyDown(KeyCode.F7))
            {
                // Shift selects the layered repack in this file. Plain Ctrl+F7 uses
                // NodeCompact.Repack instead.
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                { int n = NodeGridRepacker.Repack(true); Show("Legacy grid: arranged " + n + " nodes"); }
                else
                { int n = NodeCompact.Repack(true); Show("Compact layout: arranged " + n + " nodes"); }
            }
            else if (Input.GetKeyDown(KeyCode.F8))
            {
                NodeGrid.SnapEnabled = !NodeGrid.SnapEnabled;
                Show("Snap to grid: " + (NodeGrid.SnapEnabled ? "On" : "Off"));
            }
            else if (Input.GetKeyDown(KeyCode.F9))
            {
                NodeGrid.CycleSize();
                // Indexed by SizeIndex, whose 0–2 order matches CycleSize.
                string[] names = { "Small", "Medium", "Large" };
                Show("Grid: " + names[NodeGrid.SizeIndex]
                     + "（" + NodeGrid.CellX.ToString("0") + " x " + NodeGrid.CellY.ToString("0") + "）   Grid lines: "
                     + (NodeGridOverlay.Show ? "On" : "Off") + "   Ctrl+G toggles grid lines");
            }
            else if (Input.GetKeyDown(KeyCode.G))
            {
                NodeGridOverlay.Toggle();
            }
            else if (Input.GetKeyDown(KeyCode.F10))
            {
                int total = 0, nopos = 0;
                // The total comes from a scene search, while the crowded count may come from the
                // node manager's list, so the two figures can come from different sources.
                try { Node[] list = SafeSearch.FindObjectsOfType<Node>(); total = list == null ? 0 : list.Length; } catch { }
                nopos = NodeGridRepacker.CountClustered();
                Show("Nodes: " + total + " / Crowded at origin: " + nopos
                     + " / Snap: " + (NodeGrid.SnapEnabled ? "On" : "Off")
                     + " / Grid lines: " + (NodeGridOverlay.Show ? "On" : "Off")
                     + " / Grid: " + NodeGrid.CellX.ToString("0") + "x" + NodeGrid.CellY.ToString("0"));
            }
        }

        /// <summary>
        /// Starts in the past, so no status line shows before the first hotkey.
        /// </summary>
        float _hudUntil = -99f;
        string _hudText = "";
        void Show(string msg)
        {
            _hudText = msg;
            // Keeps the message on screen for 3 seconds of unscaled time and also writes it to the
            // log.
            _hudUntil = Time.unscaledTime + 3f;
            if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogInfo("(NodeGrid) " + msg);
        }

        void OnGUI()
        {
            if (Time.unscaledTime > _hudUntil) return;
            // Builds an 18-pt yellow label style on each OnGUI call while a message shows. The
            // text sits 60 px above the bottom edge.
            GUIStyle s = new GUIStyle(GUI.skin.label);
            s.fontSize = 18;
            s.normal.textColor = Color.yellow;
            UiGUI.English.Label(new Rect(20, Screen.height - 60, 900, 40), _hudText, s);
        }
    }
}
