/*
 * Stops runaway recursion in Utility.GetValuePoolSmart with a per-thread stack of (node, caster)
 * reads. The prefix pushes an entry and lets the original run. When the pair is already on the
 * stack or the depth reaches 64, it returns an empty ValuePool and skips the original. The
 * finalizer pops back to the token even when the original throws.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using IDK;
using NodeScripts = IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec {
// Stock Utility.GetValuePoolSmart is directly recursive. Preserve normal output
// for shallow trees, stop pathological revisits with an empty result.
// No node is disabled or rewritten.
[HarmonyPatch(typeof(Utility), "GetValuePoolSmart")]
public static class NodeValueReadGuard {
    private const int MaxDepth = 64;
    /// <summary>
    /// Thread-static, so Enter creates the list lazily on each thread.
    /// </summary>
    [System.ThreadStaticAttribute]
    private static List<NodeValueReadGuard.Read> _reads;
    private static float _nextWarning;

    internal static int Enter(SavedNode node, Unit caster) {
        if (_reads == null) _reads = new List<Read>();
        bool cycle = _reads.Count >= MaxDepth;
        for (int i = 0; !cycle && i < _reads.Count; i++)
            if (_reads[i].Node == node && _reads[i].Caster == caster) cycle = true;
        if (cycle) {
            float now = UnityEngine.Time.unscaledTime;
            // Warnings are throttled to one every 2 seconds.
            if (now >= _nextWarning) {
                _nextWarning = now + 2f;
                NodeToolX.Warn("Cyclic/deep value input stopped at " + MarkDiagnostics.NodeName(node) +
                    ". Check value wires; this read returns an empty output. Skill files are unchanged.");
            }
            return 0;
        }
        _reads.Add(new Read { Node = node, Caster = caster });
        // The token is the 1-based depth: with 3 reads stacked it returns 4, and Exit(4) removes
        // index 3 and above; a token of 0 removes nothing.
        return _reads.Count;
    }

    internal static void Exit(int token) {
        if (token > 0 && _reads != null && _reads.Count >= token) _reads.RemoveRange(token - 1, _reads.Count - token + 1);
    }

    private struct Read { internal SavedNode Node; internal Unit Caster; }

    [HarmonyPriority(Priority.First)]
    private static bool Prefix(SavedNode savedNode, Unit unit,
            ref NodeScripts.ValuePool __result, out int __state) {
        __state = 0;
        if (savedNode == null) return true;
        __state = Enter(savedNode, unit);
        if (__state != 0) return true;
        __result = new NodeScripts.ValuePool();
        return false;
    }

    private static Exception Finalizer(Exception __exception, int __state) {
        Exit(__state);
        return __exception;
    }
}
}
