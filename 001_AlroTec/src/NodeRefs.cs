/*
 * Outlines nodes linked to the current NodeManager selection, using the maps from NodeGraph.
 * SelectDirect marks neighbours one edge away in either direction, and SelectConnected walks both
 * directions breadth-first to outline the whole undirected component. ClearAll strips outlines
 * from every node. Selected supplies the selection and logs how many UI Outline components exist.
 * Each public method returns a count and logs only when asked.
 */
using System;
using System.Collections.Generic;
using IDK;
using UnityEngine;

namespace AlroTec
{
    public static class NodeRefs
    {
        // 直接相连：与选中节点直接连线的全部节点
        public static int SelectDirect(bool log)
        {
            // An empty selection, including a missing NodeManager, stops here before any graph is
            // built.
            Node[] sel = Selected();
            if (sel.Length == 0) { Warn(log, "没有选中任何节点。"); return 0; }

            IDK.Node[] all = NodeGraph.All();
            Dictionary<int, List<Node>> down = NodeGraph.BuildDownstream(all);
            Dictionary<int, List<Node>> up = NodeGraph.BuildUpstream(all, down);

            // Counts outline calls, so a neighbour shared by two selected nodes is counted twice.
            int added = 0;
            for (int i = 0; i < sel.Length; i++)
            {
                Node n = sel[i];
                if (n == null) continue;
                int id = n.GetInstanceID();

                List<Node> outs;
                // Downstream children and upstream parents are both outlined, which makes the link
                // direction irrelevant.
                if (down.TryGetValue(id, out outs)) added += Outline(outs);
                List<Node> ins;
                if (up.TryGetValue(id, out ins)) added += Outline(ins);
            }
            if (log && AlroTecPlugin.Log != null)
                AlroTecPlugin.Log.LogInfo("(Refs) 直接相连：新选中 " + added + " 个节点。");
            return added;
        }

        // 整个连通块：连线两端都可（无向连通分量）
        public static int SelectConnected(bool log)
        {
            Node[] sel = Selected();
            if (sel.Length == 0) { Warn(log, "没有选中任何节点。"); return 0; }

            IDK.Node[] all = NodeGraph.All();
            Dictionary<int, List<Node>> down = NodeGraph.BuildDownstream(all);
            Dictionary<int, List<Node>> up = NodeGraph.BuildUpstream(all, down);

            // Selected nodes are marked seen from the start, so they are never outlined again or
            // counted as added.
            var seen = new HashSet<int>();
            var q = new Queue<Node>();
            for (int i = 0; i < sel.Length; i++)
                if (sel[i] != null) { seen.Add(sel[i].GetInstanceID()); q.Enqueue(sel[i]); }

            int addedTotal = 0;
            // Each node enters the queue at most once, because Walk marks it seen before enqueuing
            // it.
            while (q.Count > 0)
            {
                Node n = q.Dequeue();
                int id = n.GetInstanceID();
                List<Node> outs;
                if (down.TryGetValue(id, out outs)) addedTotal += Walk(outs, seen, q);
                List<Node> ins;
                if (up.TryGetValue(id, out ins)) addedTotal += Walk(ins, seen, q);
            }

            if (log && AlroTecPlugin.Log != null)
                AlroTecPlugin.Log.LogInfo("(Refs) 整个连通块：" + seen.Count + " 个节点（新选中 " + addedTotal + " 个）。");
            return addedTotal;
        }

        /// <summary>
        /// Outlines each unseen neighbour, marks it seen and queues it for the next step of the
        /// walk; returns how many were new.
        /// </summary>
        private static int Walk(List<Node> from, HashSet<int> seen, Queue<Node> q)
        {
            int added = 0;
            for (int i = 0; i < from.Count; i++)
            {
                Node t = from[i];
                if (t == null) continue;
                int tid = t.GetInstanceID();
                if (seen.Contains(tid)) continue;
                seen.Add(tid); q.Enqueue(t);
                t.AddOutline(); added++;
            }
            return added;
        }

        public static int ClearAll(bool log)
        {
            // Outlines are removed from every non-null node whether or not it had one, and the
            // count reflects that.
            Node[] all = NodeGraph.All();
            int n = 0;
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null) continue;
                all[i].RemoveOutline(); n++;
            }
            if (log && AlroTecPlugin.Log != null)
                AlroTecPlugin.Log.LogInfo("(Refs) 已清除所有高亮（" + n + " 个节点）。");
            return n;
        }

        private static Node[] Selected()
        {
            try
            {
                // No NodeManager yields an empty selection and a warning.
                NodeManager mgr = SafeSearch.FindObjectOfType<NodeManager>();
                if (mgr == null)
                {
                    if (AlroTecPlugin.Log != null)
                        AlroTecPlugin.Log.LogWarning("(Refs) 找不到 NodeManager。");
                    return new Node[0];
                }
                Node[] sel = mgr.SelectedNodes;
                if (sel == null) sel = new Node[0];

                // 诊断：场景里有几个 Outline
                if (AlroTecPlugin.Log != null)
                {
                    int outlineCount = 0;
                    try
                    {
                        // Diagnostic only: counts UI Outline components in the scene to log
                        // alongside the selection size.
                        UnityEngine.UI.Outline[] ol = SafeSearch.FindObjectsOfType<UnityEngine.UI.Outline>();
                        if (ol != null) outlineCount = ol.Length;
                    }
                    catch { }
                    AlroTecPlugin.Log.LogInfo(
                        "(Refs) 选择查询：SelectedNodes = " + sel.Length + " 个，场景里 Outline 组件共 " + outlineCount + " 个。" +
                        (sel.Length == 0 && outlineCount > 0 ? " （有 Outline 但父物体不是 Node —— 那些不是选中高亮）" : ""));
                }
                return sel;
            }
            catch { return new Node[0]; }
        }

        /// <summary>
        /// Outlines every non-null node in the list and returns how many; a null list gives 0.
        /// </summary>
        private static int Outline(List<Node> ns)
        {
            int n = 0;
            if (ns == null) return 0;
            for (int i = 0; i < ns.Count; i++)
            {
                Node t = ns[i];
                if (t == null) continue;
                t.AddOutline(); n++;
            }
            return n;
        }

        private static void Warn(bool log, string msg)
        {
            if (log && AlroTecPlugin.Log != null)
                AlroTecPlugin.Log.LogWarning("(Refs) " + msg);
        }
    }
}
