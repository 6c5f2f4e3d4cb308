/*
 * ForceCoreBridge wraps calls into IntegratedForce, turning exceptions into false or an empty
 * array. WorldForceAimPatch is a Harmony prefix on WorldForceNode.RunNode. For enhanced
 * CUSTOMFORCEUNIT nodes whose "Aim at" field (index 6) is not manual, it swaps the node's
 * coroutine for Run. Run pushes every target unit's whole body along an aim direction worked out
 * for that target, then fires output 0. Manual mode, a field array shorter than 7, or an error
 * while building the coroutine leaves the original RunNode in charge.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using IDK;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    /// <summary>Bridges the main-assembly force patch to the integrated force core.</summary>
    internal static class ForceCoreBridge
    {
        public static bool Apply(Unit target, Vector3 direction, string part, float size, float duration, string mode)
        {
            if (target == null) return false;
            // The result only says whether the call threw, not whether any force was applied.
            try { AlroTec.IntegratedForce.ForceCore.Apply(target, direction, part, size, duration, mode); return true; }
            catch { return false; }
        }
        public static Unit[] TargetUnits(List<Node.Connection> connections, Unit unit)
        {
            // A null result becomes an empty array, so callers can loop without checking for null.
            try { return AlroTec.IntegratedForce.WorldForceNode.TargetUnits(connections, unit) ?? new Unit[0]; }
            catch { return new Unit[0]; }
        }
    }

    [HarmonyPatch(typeof(AlroTec.IntegratedForce.WorldForceNode), "RunNode")]
    public static class WorldForceAimPatch
    {
        private static bool Prefix(SavedNode savedNode, Unit unit, List<Node.Connection> connections,
            string[] fields, NodeRunner nodeRunner, ref IEnumerator __result)
        {
            if (!NodeVersions.IsEnhanced(savedNode, "CUSTOMFORCEUNIT")) return true; // 原版节点，原样走
            if (fields == null || fields.Length < 7) return true;
            if (AimX.IsManual(fields[6])) return true; // Manual / 旧存档 → 原方向模式
            try
            {
                // Run is an iterator, so this call only creates the coroutine. The catch covers
                // building it, and errors during the run are caught inside Run.
                __result = Run(savedNode, unit, connections, fields, nodeRunner, fields[6], ParseF(fields, 7));
                // Returning false skips the original RunNode, and the node runner gets Run's
                // coroutine through __result.
                return false;
            }
            catch (Exception e)
            {
                if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(ForceAim) WorldForce 定向失败: " + e.Message);
                return true; // 出错回退原行为
            }
        }

        /// <summary>
        /// Returns def when the index is out of range, the text does not parse, or the value is NaN
        /// or infinite. Invariant culture means "1.5" parses the same in every locale.
        /// </summary>
        internal static float Num(string[] f, int i, float def)
        {
            if (f == null || i < 0 || i >= f.Length) return def;
            float v; return float.TryParse(f[i], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !float.IsNaN(v) && !float.IsInfinity(v) ? v : def;
        }
        internal static string Get(string[] f, int i, string def)
        {
            if (f == null || i < 0 || i >= f.Length) return def;
            // Text that X.IsBlank rejects falls back to def.
            return X.IsBlank(f[i]) ? def : f[i];
        }
        internal static float ParseF(string[] f, int i)
        {
            // Parsed like Num, but with 0 as the default offset.
            float v; return f != null && i < f.Length && float.TryParse(f[i], System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out v) && !float.IsNaN(v) && !float.IsInfinity(v) ? v : 0f;
        }

        private static IEnumerator Run(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner, string aimMode, float aimOffset)
        {
            try
            {
                // Field 3 is the size (default 2), field 4 the duration (default 1) and field 5
                // the force mode.
                float size = Num(fields, 3, 2f);
                float duration = Num(fields, 4, 1f);
                string mode = Get(fields, 5, "Impulse (x body weight)");
                // 逐目标归一化方向。
                Unit[] targets = ForceCoreBridge.TargetUnits(connections, unit);
                for (int i = 0; i < targets.Length; i++)
                {
                    // Only "Away from me" depends on the target; every other mode gives every
                    // target the same direction from the caster.
                    Vector3 d = ResolveForTarget(aimMode, aimOffset, unit, targets[i], connections);
                    // Squared length below 1e-6 means length below 0.001; such targets are skipped
                    // instead of being pushed along an arbitrary direction.
                    if (d.sqrMagnitude < 1e-6f) continue;
                    // Whole body.
                    ForceCoreBridge.Apply(targets[i], d, "All (whole body)", size, duration, mode);
                }
            }
            catch { }
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }

        internal static Vector3 ResolveAim(string mode, float offset, Unit unit, List<Node.Connection> connections)
        {
            // The caster's position is the aim origin, or the world origin when there is no
            // caster.
            Vector3 origin = unit != null ? unit.transform.position : Vector3.zero;
            Vector3 aim;
            // A failed aim gives the zero vector, which Run treats as "skip this target".
            if (!AimX.TryAim(mode, unit, connections, origin, out aim)) return Vector3.zero;
            if (aim.sqrMagnitude < 1e-6f) return Vector3.zero;
            aim = AimX.Rotate(aim, unit, offset);
            return aim.normalized;
        }

        internal static Vector3 ResolveForTarget(string mode, float offset, Unit caster, Unit target, List<Node.Connection> connections)
        {
            if (mode == "Away from me")
            {
                // A missing caster or target, or the caster targeting itself, gives no direction.
                if (caster == null || target == null || caster == target) return Vector3.zero;
                Vector3 away = NodeToolX.Position(target) - NodeToolX.Position(caster);
                // The negated comparison also rejects a NaN length, which would fail a plain "<"
                // test.
                if (!(away.sqrMagnitude > 1e-6f)) return Vector3.zero;
                // The offset is applied around the caster, and the result is normalised again
                // after the rotation.
                return AimX.Rotate(away.normalized, caster, offset).normalized;
            }
            return ResolveAim(mode, offset, caster, connections);
        }
    }
}
