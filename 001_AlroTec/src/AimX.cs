/*
 * Turns a mode string from a node's "Aim at" field into a world direction. TryAim resolves the
 * mode's target through MainTargetUnit, LinkedUnit or NearestUnit and takes its aim point with
 * TryPoint, returning the vector from the given origin. Other modes take a direction from the
 * unit's body or the main camera. It reports false when nothing usable is found. Rotate turns a
 * direction by an offset angle about the unit's up axis, and Apply chains the two with a fallback
 * direction; every lookup catches its own exceptions and returns null or false.
 */
using System.Collections.Generic;
using IDK;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    /// <summary>
    /// 让默认动作也能跟随目标。
    /// 取不到目标就返回「无定向」，调用方按原方向走。
    /// </summary>
    public static class AimX
    {
        public const string Manual       = "Manual (use the values)";
        public const string MainTarget   = "Main target";
        public const string Linked       = "Unit from connection";
        public const string NearestEnemy = "Nearest enemy";
        public const string NearestAlly  = "Nearest ally";
        public const string NearestAny   = "Nearest unit";
        public const string Myself       = "Myself (body forward)";
        public const string CameraDir    = "Camera direction";
        public const string AwayFromMe   = "Away from me";

        /// <summary>
        /// The choices offered in the dropdown. TryAim also accepts the three nearest-unit strings,
        /// which are not listed here.
        /// </summary>
        public static readonly string[] Modes = new string[]
        {
            Manual, MainTarget, Linked, Myself, AwayFromMe, CameraDir
        };

        /// <summary>
        /// A blank field counts as Manual, so an empty value keeps the original behaviour.
        /// </summary>
        public static bool IsManual(string mode) { return X.IsBlank(mode) || mode == Manual; }

        // ---------- 求方向 ----------

        /// <summary>origin = 施力点 / 投射起点。成功才给 dir。</summary>
        public static bool TryAim(string mode, Unit self, List<Node.Connection> connections, Vector3 origin, out Vector3 dir)
        {
            dir = Vector3.zero;
            if (IsManual(mode)) return false;                 // 原作者的输入，不碰
            if (self == null) return false;
            try
            {
                Vector3 p;
                bool ok = false;
                // Comparison is exact, so any text not matching a constant falls to default and
                // yields no aim.
                switch (mode)
                {
                    case MainTarget:
                        ok = TryPoint(MainTargetUnit(self), out p);
                        break;
                    case Linked:
                        ok = TryPoint(LinkedUnit(connections, self), out p);
                        break;
                    case NearestEnemy:
                        ok = TryPoint(NearestUnit(self, origin, false, false), out p);
                        break;
                    case NearestAlly:
                        ok = TryPoint(NearestUnit(self, origin, true, false), out p);
                        break;
                    case NearestAny:
                        ok = TryPoint(NearestUnit(self, origin, false, true), out p);
                        break;
                    case Myself:
                    {
                        // 自己身体角色的正面。
                        Transform t = self.data != null
                                    ? self.data.characterForwardObject : null;
                        if (t == null) t = self.transform;
                        dir = t.forward;                      // ← 长度为 1，沿用，不再检查 sqrMagnitude
                        return true;
                    }
                    case Manual:
                        return false;
                    case AwayFromMe:
                    {
                        // Falls back from the main target to the first linked unit. Unlike the
                        // point modes, it returns a normalized vector.
                        Unit tu = MainTargetUnit(self);
                        if (tu == null) tu = LinkedUnit(connections, self);
                        if (!TryPoint(tu, out p)) return false;
                        dir = p - origin;
                        if (dir.sqrMagnitude < 1e-6f) return false;
                        dir = dir.normalized;
                        return true;
                    }
                    case CameraDir:
                    {
                        Camera cam = Camera.main;
                        // Camera.main is null when no enabled camera carries the MainCamera tag;
                        // in that case no aim is given.
                        if (cam == null) return false;
                        dir = cam.transform.forward;
                        return true;
                    }
                    default:
                        return false;
                }
                if (!ok) return false;
                // The result is not normalized: its length is the distance to the target, so
                // callers that need a unit vector normalize it. A target within 0.001 units of the
                // origin gives no aim.
                dir = p - origin;
                if (dir.sqrMagnitude < 1e-6f) return false;
                return true;
            }
            catch { return false; }
        }

        // ---------- 偏移 ----------

        /// <summary>绕 自己的上方向（躯干的 up；没有就用 Unit.transform.up）旋转 deg 度。
        /// 0 度直接返回原向量，不动它。</summary>
        public static Vector3 Rotate(Vector3 dir, Unit self, float deg)
        {
            // Example: dir (0,0,1), axis (0,1,0) and deg 90 give (1,0,0), a quarter turn toward
            // the unit's right.
            if (Mathf.Abs(deg) < 0.001f || dir.sqrMagnitude < 1e-8f) return dir;
            Vector3 axis = Vector3.up;
            try
            {
                if (self != null
                    && self.data != null
                    && self.data.torso != null)
                    axis = self.data.torso.up;
                else if (self != null)
                    axis = self.transform.up;
            }
            catch { }
            // A near-zero axis gives AngleAxis no usable direction, so world up is used instead.
            if (axis.sqrMagnitude < 1e-6f) axis = Vector3.up;
            axis = axis.normalized;
            return Quaternion.AngleAxis(deg, axis) * dir;
        }

        /// <summary>把「求方向 → 偏移」合在一起；fallback 是原始方向（取不到就用它，再加上偏移）。</summary>
        public static Vector3 Apply(string mode, float offsetDeg, Unit self, List<Node.Connection> connections,
                                    Vector3 origin, Vector3 fallback)
        {
            Vector3 baseDir = fallback;
            Vector3 d;
            // The vector keeps the length TryAim gave, so for target modes it is as long as the
            // distance to the target, not a unit vector.
            if (TryAim(mode, self, connections, origin, out d)) baseDir = d;
            return Rotate(baseDir, self, offsetDeg);
        }

        // ---------- 目标解析 ----------

        public static Unit MainTargetUnit(Unit self)
        {
            try
            {
                if (self == null || self.data == null) return null;
                // The unit's current target as held in its data handler; null when it has none.
                DataHandler th = self.data.targetData;
                if (th == null) return null;
                return th.unit;
            }
            catch { return null; }
        }

        /// <summary>经 X.TargetUnits 取连线里第一个 Unit。取不到返回 null。</summary>
        public static Unit LinkedUnit(List<Node.Connection> connections, Unit self)
        {
            try
            {
                Unit[] us = X.TargetUnits(connections, self);
                if (us != null)
                    for (int i = 0; i < us.Length; i++)
                        if (us[i] != null) return us[i];
            }
            catch { }
            return null;
        }

        /// <summary>单位的「瞄准点」：躯干位置，其次主刚体，再不济取 transform 位置。</summary>
        public static bool TryPoint(Unit u, out Vector3 p)
        {
            p = Vector3.zero;
            if (u == null || u.data == null) return false;
            try
            {
                // Torso, then main rigidbody, then transform: the first one present is used, so
                // only a missing unit or data handler makes this fail.
                if (u.data.torso != null) { p = u.data.torso.position; return true; }
                if (u.data.mainRig != null) { p = u.data.mainRig.position; return true; }
                p = u.transform.position;
                return true;
            }
            catch { return false; }
        }

        /// <summary>取最近的一个单位。anyTeam=true 不分阵营；否则 allyOfSelf=true 只取己方、false 只取敌方。</summary>
        public static Unit NearestUnit(Unit self, Vector3 origin, bool allyOfSelf, bool anyTeam)
        {
            try
            {
                // Scans every Unit in the scene on each call, so the cost grows with the number of
                // units.
                Unit[] all = SafeSearch.FindObjectsOfType<Unit>();
                if (all == null || all.Length == 0) return null;
                Unit best = null;
                float bestSq = float.MaxValue;
                for (int i = 0; i < all.Length; i++)
                {
                    Unit u = all[i];
                    if (u == null || u.data == null) continue;
                    if (self != null && u == self) continue;   // 自己不算
                    // With no self, team filtering is skipped and any unit qualifies.
                    if (!anyTeam && self != null)
                    {
                        bool sameTeam = u.Team == self.Team;
                        // Example: allyOfSelf false keeps only units whose Team differs from
                        // self's, and allyOfSelf true keeps only same-team units.
                        if (sameTeam != allyOfSelf) continue;
                    }
                    Vector3 p;
                    if (!TryPoint(u, out p)) continue;
                    float s = (p - origin).sqrMagnitude;
                    // Strict less-than keeps the earliest unit in the array on exact distance
                    // ties.
                    if (s < bestSq) { bestSq = s; best = u; }
                }
                return best;
            }
            catch { return null; }
        }
    }
}
