/*
 * Lays out every node in the scene as left-to-right layered columns. Repack gathers all nodes and
 * builds the downstream edge map. FindBackEdges then picks the edges that close cycles, so the
 * later steps can skip them and treat the graph as acyclic. Each node gets a longest-path layer,
 * and two barycentre sweeps using Bary and BaryDown order each layer. Nodes are then stacked near
 * the median height of their parents and written out through NodeGraph.SetPos, shifted so the mean
 * of all node centres sits at y = 0. Budget is reset once at the start, and both the cycle search
 * and the layering loop stop early once Budget.Expired() returns true.
 */
using System;
using System.Collections.Generic;
using IDK;
using UnityEngine;

namespace AlroTec
{
    public static class NodeCompact
    {
        /// <summary>
        /// Horizontal gap between adjacent layer columns, in anchoredPosition units; public and
        /// static, so it can be changed before calling Repack.
        /// </summary>
        public static float GapX = 60f;
        /// <summary>
        /// Minimum vertical gap kept between nodes stacked in the same layer, also used when
        /// stacking layer 0.
        /// </summary>
        public static float GapY = 24f;

        /// <summary>
        /// Packs a directed pair into one key: from fills the high 32 bits and to the low 32. The
        /// uint cast keeps a negative to from sign-extending into the high half, so from=3,to=5
        /// gives 0x0000000300000005 and (5,3) gives a different key.
        /// </summary>
        private static long EdgeKey(int from, int to) =>
            ((long)from << 32) ^ (uint)to;

        // 迭代式 DFS；栈顶 = 当前路径。遇灰色即返回边 → 打断（后面整理会当不存在）
        private static HashSet<long> FindBackEdges(Node[] nodes, Dictionary<int, List<Node>> down)
        {
            var back = new HashSet<long>();
            if (nodes == null || down == null) return back;
            // Colour per instance ID: absent means unvisited, 1 means on the current DFS path, 2
            // means all children done.
            var state = new Dictionary<int, int>(nodes.Length);
            var stack = new List<int>(nodes.Length);
            // Runs parallel to stack and holds, for each path entry, the index of the next child
            // to try.
            var iter = new List<int>(nodes.Length);
            for (int i = 0; i < nodes.Length; i++)
            {
                if (nodes[i] == null) continue;
                int root = nodes[i].GetInstanceID();
                if (state.ContainsKey(root)) continue;
                stack.Clear(); iter.Clear();
                stack.Add(root); iter.Add(0); state[root] = 1;
                // Step cap per root: with 100 nodes the walk stops after 1312 loop steps, keeping
                // whatever back edges it has found so far.
                int guard = 0, guardMax = nodes.Length * 8 + 512;
                while (stack.Count > 0)
                {
                    if (++guard > guardMax || Budget.Expired()) break;
                    int top = stack.Count - 1;
                    int cur = stack[top];
                    List<Node> outs; if (!down.TryGetValue(cur, out outs)) outs = null;
                    int it = iter[top];
                    // No children left, or a node missing from down, so it is finished and popped.
                    if (outs == null || it >= outs.Count)
                    {
                        state[cur] = 2;
                        stack.RemoveAt(top); iter.RemoveAt(top);
                        continue;
                    }
                    // The index advances before the child is examined, so a null or already
                    // finished child is simply passed over when this entry is resumed.
                    iter[top] = it + 1;
                    Node child = outs[it];
                    if (child == null) continue;
                    int cid = child.GetInstanceID();
                    int cs; if (!state.TryGetValue(cid, out cs)) cs = 0;
                    // An edge to a node still on the path closes a cycle and is recorded. A
                    // finished node (2) is ignored, since reaching it cannot form a cycle through
                    // the current path.
                    if (cs == 1) back.Add(EdgeKey(cur, cid));
                    else if (cs == 0) { state[cid] = 1; stack.Add(cid); iter.Add(0); }
                }
            }
            return back;
        }

        // 重排所有节点
        public static int Repack(bool log)
        {
            // Reset here so the cycle search and the layering loop below draw on the same budget
            // for this call.
            Budget.Reset(2f, 2000000L);
            Node[] nodes = NodeGraph.All();
            if (nodes.Length == 0)
            {
                if (log && AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogWarning("(Compact) 当前场景没有节点。");
                return 0;
            }

            // Every non-null node also gets an indeg entry of 0 and an empty down list, so
            // isolated nodes can still become roots and get layers.
            Dictionary<int, List<Node>> down = NodeGraph.BuildDownstream(nodes);
            var indeg = new Dictionary<int, int>();
            for (int i = 0; i < nodes.Length; i++)
            {
                if (nodes[i] == null) continue;
                int id = nodes[i].GetInstanceID();
                if (!indeg.ContainsKey(id)) indeg[id] = 0;
                if (!down.ContainsKey(id)) down[id] = new List<Node>();
            }

            // In-degree counts only edges that are not back edges. In A→B→C→A, if C→A is the back
            // edge, A keeps 0 and becomes a root.
            HashSet<long> back = FindBackEdges(nodes, down);
            foreach (KeyValuePair<int, List<Node>> kv in down)
            {
                for (int i = 0; i < kv.Value.Count; i++)
                {
                    Node c = kv.Value[i];
                    if (c == null) continue;
                    int cid = c.GetInstanceID();
                    if (back.Contains(EdgeKey(kv.Key, cid))) continue;
                    indeg[cid] = (indeg.ContainsKey(cid) ? indeg[cid] : 0) + 1;
                }
            }

            var byId = new Dictionary<int, Node>();
            for (int i = 0; i < nodes.Length; i++)
                if (nodes[i] != null) byId[nodes[i].GetInstanceID()] = nodes[i];

            // Longest-path layering: roots start at 0, and a child is raised to parent+1 and
            // re-queued whenever that beats its current layer.
            var layer = new Dictionary<int, int>();
            var q = new Queue<int>();
            foreach (KeyValuePair<int, int> kv in indeg)
                if (kv.Value == 0) { layer[kv.Key] = 0; q.Enqueue(kv.Key); }
            // If no node has zero in-degree, the first non-null node is used as the only root.
            if (q.Count == 0)
            {
                for (int i = 0; i < nodes.Length; i++)
                    if (nodes[i] != null) { layer[nodes[i].GetInstanceID()] = 0; q.Enqueue(nodes[i].GetInstanceID()); break; }
            }

            // Layers above the node count are never assigned, which caps how far a remaining cycle
            // can keep raising layers.
            int maxLayer = nodes.Length;
            while (q.Count > 0)
            {
                if (Budget.Expired()) break;
                int cur = q.Dequeue();
                int curL = layer[cur];
                List<Node> outs;
                if (!down.TryGetValue(cur, out outs)) continue;
                for (int o = 0; o < outs.Count; o++)
                {
                    Node t = outs[o];
                    if (t == null) continue;
                    int tid = t.GetInstanceID();
                    if (back.Contains(EdgeKey(cur, tid))) continue;
                    // With A→B, A→C and B→C, C first gets 1 from A, then 2 from B, so C sits one
                    // column past B.
                    int nl = curL + 1;
                    if (nl > maxLayer) continue;
                    int ex; bool has = layer.TryGetValue(tid, out ex);
                    if (!has || ex < nl) { layer[tid] = nl; q.Enqueue(tid); }
                }
            }
            if (Budget.Tripped && AlroTecPlugin.Log != null)
                AlroTecPlugin.Log.LogWarning("(Layout) 分层超预算，已中止（图里可能有环）。");

            // Nodes the BFS never reached, for example because it stopped early, all go into one
            // extra layer after the deepest one.
            int maxL = 0;
            foreach (KeyValuePair<int, int> kv in layer) if (kv.Value > maxL) maxL = kv.Value;
            for (int i = 0; i < nodes.Length; i++)
            {
                if (nodes[i] == null) continue;
                int id = nodes[i].GetInstanceID();
                if (!layer.ContainsKey(id)) layer[id] = maxL + 1;
            }
            for (int i = 0; i < nodes.Length; i++)
            {
                if (nodes[i] == null) continue;
                int id = nodes[i].GetInstanceID();
                if (layer[id] > maxL) maxL = layer[id];
            }

            var layers = new List<List<Node>>();
            for (int i = 0; i <= maxL; i++) layers.Add(new List<Node>());
            for (int i = 0; i < nodes.Length; i++)
            {
                Node n = nodes[i];
                if (n == null) continue;
                layers[layer[n.GetInstanceID()]].Add(n);
            }

            // Layer 0 keeps its current top-to-bottom order: nodes with higher y come first.
            layers[0].Sort((a, b) =>
            {
                float ya = NodeGraph.Pos(a).y;
                float yb = NodeGraph.Pos(b).y;
                if (Mathf.Approximately(ya, yb)) return 0;
                return ya > yb ? -1 : 1;
            });
            // orderY holds each node's position index within its layer; layer 0 is seeded with -p
            // before the sweeps overwrite it with p.
            var orderY = new Dictionary<int, float>();
            for (int p = 0; p < layers[0].Count; p++)
                orderY[layers[0][p].GetInstanceID()] = -p;
            // Each pass sweeps forward, ordering by mean parent index, then backward, ordering by
            // mean child index; two passes are run.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int l = 1; l <= maxL; l++)
                {
                    layers[l].Sort((a, b) => Bary(a, layer, down, orderY).CompareTo(Bary(b, layer, down, orderY)));
                    for (int p = 0; p < layers[l].Count; p++) orderY[layers[l][p].GetInstanceID()] = p;
                }
                for (int l = maxL - 1; l >= 0; l--)
                {
                    layers[l].Sort((a, b) => BaryDown(a, orderY, down).CompareTo(BaryDown(b, orderY, down)));
                    for (int p = 0; p < layers[l].Count; p++) orderY[layers[l][p].GetInstanceID()] = p;
                }
            }

            // Heights are read once up front; any node missing later falls back to 130.
            var centerY = new Dictionary<int, float>();
            var height = new Dictionary<int, float>();
            for (int i = 0; i < nodes.Length; i++)
                if (nodes[i] != null) height[nodes[i].GetInstanceID()] = NodeGraph.Height(nodes[i]);

            // Layer 0 is stacked downward from y = 0. With heights 100 and 80, the centres are -50
            // and (-100 - 24) - 40 = -164.
            float curBottom = 1e9f;
            for (int i = 0; i < layers[0].Count; i++)
            {
                Node n = layers[0][i];
                float h; if (!height.TryGetValue(n.GetInstanceID(), out h)) h = 130f;
                float cy = i == 0 ? -h * 0.5f : (curBottom - GapY) - h * 0.5f;
                centerY[n.GetInstanceID()] = cy;
                curBottom = cy - h * 0.5f;
            }
            for (int L = 1; L <= maxL; L++)
            {
                List<Node> row = layers[L];
                var want = new Dictionary<int, float>();
                for (int i = 0; i < row.Count; i++)
                {
                    int nid = row[i].GetInstanceID();
                    // Parent centres are found by scanning every downstream list for this node, so
                    // only parents already placed in earlier layers count.
                    List<float> ins = new List<float>();
                    foreach (KeyValuePair<int, List<Node>> kv in down)
                    {
                        for (int o = 0; o < kv.Value.Count; o++)
                        {
                            Node t = kv.Value[o];
                            if (t == null || t.GetInstanceID() != nid) continue;
                            float pc;
                            if (centerY.TryGetValue(kv.Key, out pc)) ins.Add(pc);
                        }
                    }
                    float w;
                    // Upper median of the parent centres: for [-164, -50], index 1 gives -50.
                    if (ins.Count > 0) { ins.Sort(); w = ins[ins.Count / 2]; }
                    else
                    {
                        float p;
                        // Without any placed parent, the code looks up the previous row entry's
                        // centre and goes 120 below it, and otherwise uses 0.
                        w = (i > 0 && centerY.TryGetValue(row[i - 1].GetInstanceID(), out p)) ? p - 120f : 0f;
                    }
                    want[nid] = w;
                }
                // The row is ordered highest wanted centre first, so the top-down placement below
                // only ever pushes nodes further down.
                row.Sort((a, b) =>
                {
                    float wa = want.ContainsKey(a.GetInstanceID()) ? want[a.GetInstanceID()] : 0f;
                    float wb = want.ContainsKey(b.GetInstanceID()) ? want[b.GetInstanceID()] : 0f;
                    if (Mathf.Approximately(wa, wb)) return 0;
                    return wa > wb ? -1 : 1;
                });
                float bot = 1e9f;
                for (int i = 0; i < row.Count; i++)
                {
                    Node n = row[i];
                    int nid = n.GetInstanceID();
                    float h; if (!height.TryGetValue(nid, out h)) h = 130f;
                    float w; if (!want.TryGetValue(nid, out w)) w = 0f;
                    // Overlap clamp: with bot = -100, h = 80 and w = -50, the top edge -10 lies
                    // above -124, so w becomes -164.
                    if (w + h * 0.5f > bot - GapY) w = bot - GapY - h * 0.5f;
                    centerY[nid] = w;
                    bot = w - h * 0.5f;
                }
            }

            // minY and maxY feed only the log line; the mean of all centres is the vertical offset
            // subtracted from every node.
            float minY = float.MaxValue, maxY = float.MinValue, sum = 0f; int cnt = 0;
            for (int L = 0; L <= maxL; L++)
                for (int i = 0; i < layers[L].Count; i++)
                {
                    float cy; if (!centerY.TryGetValue(layers[L][i].GetInstanceID(), out cy)) cy = 0f;
                    if (cy < minY) minY = cy; if (cy > maxY) maxY = cy;
                    sum += cy; cnt++;
                }
            float globalMid = cnt > 0 ? sum / cnt : 0f;

            // Each column is as wide as its widest node. Widths 200 and 150 put layer 0 at x = 100
            // and layer 1 at 260 + 75 = 335.
            float[] layerX = new float[maxL + 1];
            float xCursor = 0f;
            for (int L = 0; L <= maxL; L++)
            {
                float layerW = 0f;
                for (int i = 0; i < layers[L].Count; i++)
                {
                    float w = NodeGraph.Width(layers[L][i]);
                    if (w > layerW) layerW = w;
                }
                // A layer whose widths are all 0 or less uses the grid cell width.
                if (layerW <= 0f) layerW = NodeGrid.CellX;
                layerX[L] = xCursor + layerW * 0.5f;
                xCursor += layerW + GapX;
            }

            int moved = 0;
            for (int L = 0; L <= maxL; L++)
                for (int i = 0; i < layers[L].Count; i++)
                {
                    Node n = layers[L][i];
                    if (n == null) continue;
                    float cy; if (!centerY.TryGetValue(n.GetInstanceID(), out cy)) cy = 0f;
                    // x is the column centre and y is shifted by globalMid, so the whole layout is
                    // vertically centred on 0.
                    NodeGraph.SetPos(n, new Vector2(layerX[L], cy - globalMid));
                    moved++;
                }

            if (log && AlroTecPlugin.Log != null)
            {
                // Total width drops the trailing GapX that the last column added; the height adds
                // a fixed 200 margin to the span of centres.
                float w = xCursor - GapX;
                float h = maxY - minY + 200f;
                AlroTecPlugin.Log.LogInfo(string.Format(
                    "(Compact) 整理完成：{0} 个节点，{1} 层，包围盒约 {2:0} x {3:0}px（格 {4:0}x{5:0}，间距 {6:0}/{7:0}）。",
                    moved, maxL + 1, w, h, NodeGrid.CellX, NodeGrid.CellY, GapX, GapY));
            }
            // Count of non-null nodes that were given a position.
            return moved;
        }

        /// <summary>
        /// Mean orderY index of this node's parents that sit exactly one layer above it. Parents in
        /// other layers, or any back-edge parent not in the layer above, are ignored.
        /// </summary>
        private static float Bary(Node n, Dictionary<int, int> layer,
            Dictionary<int, List<Node>> down, Dictionary<int, float> orderY)
        {
            float s = 0f; int c = 0;
            int nid = n.GetInstanceID();
            int myL = layer.ContainsKey(nid) ? layer[nid] : 0;
            foreach (KeyValuePair<int, List<Node>> kv in down)
            {
                if (!layer.ContainsKey(kv.Key) || layer[kv.Key] != myL - 1) continue;
                for (int i = 0; i < kv.Value.Count; i++)
                {
                    Node t = kv.Value[i];
                    if (t == null || t.GetInstanceID() != nid) continue;
                    float py;
                    if (!orderY.TryGetValue(kv.Key, out py)) continue;
                    s += py; c++;
                }
            }
            // The large sentinel sorts nodes without a counted parent to the end of their layer.
            return c > 0 ? s / c : 99999f;
        }

        /// <summary>
        /// Mean orderY index of all of this node's children, whatever their layer; nodes without
        /// children get the same sentinel and sort last.
        /// </summary>
        private static float BaryDown(Node n, Dictionary<int, float> orderY,
            Dictionary<int, List<Node>> down)
        {
            List<Node> outs;
            if (!down.TryGetValue(n.GetInstanceID(), out outs) || outs.Count == 0) return 99999f;
            float s = 0f; int c = 0;
            for (int i = 0; i < outs.Count; i++)
            {
                float py;
                if (outs[i] == null || !orderY.TryGetValue(outs[i].GetInstanceID(), out py)) continue;
                s += py; c++;
            }
            return c > 0 ? s / c : 99999f;
        }
    }
}
