/*
 * Shared graph helpers for layout and selection. They find all nodes, build deduplicated
 * downstream and upstream neighbour maps keyed by instance ID, and read or write a node's size and
 * position through its NodeWindow or NodeFieldView. Errors from the search and the component reads
 * are caught and replaced with empty arrays, grid sizes or a zero position, so callers never see
 * an exception from these.
 */
using System;
using System.Collections.Generic;
using IDK;
using UnityEngine;

namespace AlroTec
{
    // 节点连接图相关的几何辅助函数，两个模块共用。
    internal static class NodeGraph
    {
        /// <summary>
        /// Returns an empty array rather than null when the search yields null or throws.
        /// </summary>
        public static Node[] All()
        {
            try { return SafeSearch.FindObjectsOfType<Node>() ?? new Node[0]; }
            catch { return new Node[0]; }
        }

        // 返回 instanceID -> 下游邻居节点（去重）
        public static Dictionary<int, List<Node>> BuildDownstream(Node[] nodes)
        {
            // Each non-null node gets a list even when it has no connections, so lookups by its ID
            // succeed.
            var g = new Dictionary<int, List<Node>>();
            if (nodes == null) return g;
            for (int i = 0; i < nodes.Length; i++)
            {
                Node n = nodes[i];
                if (n == null) continue;
                int id = n.GetInstanceID();
                if (!g.ContainsKey(id)) g[id] = new List<Node>();

                // Edges come from the saved counterpart's connection list, mapped back to each
                // connected saved node's live Node.
                SavedNode s = n.corispondingNode;
                if (s == null || s.connections == null) continue;
                for (int c = 0; c < s.connections.Count; c++)
                {
                    Node.Connection conn = s.connections[c];
                    if (conn == null || conn.savedNode == null) continue;
                    Node child = conn.savedNode.corispondingNode;
                    // Self-connections are skipped, so no node lists itself as its own neighbour.
                    if (child == null || child.GetInstanceID() == id) continue;
                    // List.Contains keeps each child only once per parent, at a linear cost per
                    // added edge.
                    if (!g[id].Contains(child)) g[id].Add(child);
                }
            }
            return g;
        }

        // 反向边：在下游图上取反
        public static Dictionary<int, List<Node>> BuildUpstream(Node[] nodes,
            Dictionary<int, List<Node>> down)
        {
            var up = new Dictionary<int, List<Node>>();
            if (nodes == null) return up;
            // Parents are resolved through this map, so a down key whose node is not in the array
            // adds no upstream entry.
            var byId = new Dictionary<int, Node>();
            for (int i = 0; i < nodes.Length; i++)
                if (nodes[i] != null) byId[nodes[i].GetInstanceID()] = nodes[i];
            for (int i = 0; i < nodes.Length; i++)
            {
                Node n = nodes[i];
                if (n == null) continue;
                int id = n.GetInstanceID();
                // Every node starts with an empty upstream list, so nodes without parents can
                // still be looked up.
                if (!up.ContainsKey(id)) up[id] = new List<Node>();
            }
            foreach (KeyValuePair<int, List<Node>> kv in down)
            {
                for (int i = 0; i < kv.Value.Count; i++)
                {
                    Node c = kv.Value[i];
                    if (c == null) continue;
                    int cid = c.GetInstanceID();
                    if (!up.ContainsKey(cid)) up[cid] = new List<Node>();
                    Node parent = null;
                    if (!byId.TryGetValue(kv.Key, out parent)) parent = null;
                    if (parent != null && !up[cid].Contains(parent)) up[cid].Add(parent);
                }
            }
            return up;
        }

        /// <summary>
        /// A NodeFieldView width above 1 wins, then the drag rect width above 1, else the grid cell
        /// width; Height follows the same order.
        /// </summary>
        public static float Width(Node n)
        {
            try
            {
                NodeFieldView v = n.GetComponent<NodeFieldView>();
                if (v != null && v.Width > 1f) return v.Width;
                NodeWindow w = n.GetComponent<NodeWindow>();
                if (w != null && w.dragRectTransform != null)
                {
                    float ww = w.dragRectTransform.rect.width;
                    if (ww > 1f) return ww;
                }
            }
            catch { }
            return NodeGrid.CellX;
        }

        public static float Height(Node n)
        {
            try
            {
                NodeFieldView v = n.GetComponent<NodeFieldView>();
                if (v != null && v.Height > 1f) return v.Height;
                NodeWindow w = n.GetComponent<NodeWindow>();
                if (w != null && w.dragRectTransform != null)
                {
                    float h = w.dragRectTransform.rect.height;
                    if (h > 1f) return h;
                }
            }
            catch { }
            return NodeGrid.CellY;
        }

        /// <summary>
        /// Reads anchoredPosition of the node's drag rect, or gives zero when there is no window or
        /// the read throws.
        /// </summary>
        public static Vector2 Pos(Node n)
        {
            try
            {
                NodeWindow w = n.GetComponent<NodeWindow>();
                if (w != null && w.dragRectTransform != null)
                    return w.dragRectTransform.anchoredPosition;
            }
            catch { }
            return Vector2.zero;
        }

        /// <summary>
        /// Does nothing when the node has no NodeWindow or drag rect.
        /// </summary>
        public static void SetPos(Node n, Vector2 p)
        {
            try
            {
                NodeWindow w = n.GetComponent<NodeWindow>();
                if (w != null && w.dragRectTransform != null)
                    w.dragRectTransform.anchoredPosition = p;
            }
            catch { }
        }
    }
}
