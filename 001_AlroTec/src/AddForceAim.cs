/*
 * Adds aiming to the force nodes. TryRegister appends an "Aim at" dropdown and an "Aim offset
 * (deg)" number to the enhanced ADDFORCE and ADDFORCEGLOBAL blueprints. Two Harmony prefixes on
 * the node classes' RunNode take over when such a node's aim mode is not Manual. The replacement
 * coroutine reads the three force amounts, collects rigidbodies from the body connection and
 * resolves one aim direction through AimX. It builds an axis frame around that direction, applies
 * each amount along one axis, then fires output connection 0. Manual mode, old nodes and short
 * field arrays all run the game's original code unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    public static class AddForceAimReg
    {
        /// <summary>
        /// Set only after both node types were extended, so callers can keep calling TryRegister
        /// until the node database is populated.
        /// </summary>
        public static bool Registered;

        public static void TryRegister()
        {
            if (Registered) return;
            try
            {
                Dictionary<string, NodeBlueprint> db = Main.nodeDatabase;
                // An empty database means nodes are not loaded yet; returning without setting
                // Registered lets a later call retry.
                if (db == null || db.Count == 0) return;
                int n = 0;
                n += Extend(db, "ADDFORCE");
                n += Extend(db, "ADDFORCEGLOBAL");
                // Extend returns 1 both when it adds the fields and when they are already present.
                // So n is 2 exactly when both keys exist and have enhanced blueprints.
                if (n == 2)
                {
                    Registered = true;
                    if (AlroTecPlugin.Log != null)
                        AlroTecPlugin.Log.LogInfo("(AddForceAim) 已给 " + n + " 个力节点加「Aim at / Aim offset」（Manual = 原行为）。");
                }
            }
            catch (Exception ex)
            {
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogWarning("(AddForceAim) 注册失败: " + ex.Message);
            }
        }

        private static int Extend(Dictionary<string, NodeBlueprint> db, string key)
        {
            if (!db.ContainsKey(key)) return 0;
            NodeBlueprint bp = NodeVersions.Enhanced(key);
            if (bp == null) return 0;
            if (bp.fields == null) bp.fields = new List<NodeBlueprint.Field>();
            for (int i = 0; i < bp.fields.Count; i++)
                if (bp.fields[i].name == "Aim at") return 1;        // 已经加过
            // The prefixes read these two as fields[3] and fields[4], after the three force
            // amounts.
            bp.fields.Add(AlroTecPlugin.Drop("Aim at", AimX.Modes));
            bp.fields.Add(AlroTecPlugin.Num("Aim offset (deg)", 0f));
            return 1;
        }
    }

    // 只在「Aim at = Manual」时放行原版；其它模式走我们的定向施力。
    [HarmonyPatch(typeof(AddForceNode), "RunNode")]
    public static class AddForceAimPatch
    {
        /// <summary>
        /// Returning true lets the original RunNode run; returning false skips it and hands the
        /// node runner the coroutine stored in __result.
        /// </summary>
        static bool Prefix(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields,
                           NodeRunner nodeRunner, ref IEnumerator __result)
        {
            if (!NodeVersions.IsEnhanced(savedNode, "ADDFORCE")) return true;     // 老节点：原样
            // Fewer than five values means the aim fields are absent, so the original code handles
            // the node.
            if (fields == null || fields.Length < 5) return true;
            string mode = fields[3];
            if (AimX.IsManual(mode)) return true;                   // Manual → 原版行为不变
            // Run is an iterator, so its body executes only when the node runner steps it.
            // Failures inside are caught there, and connection 0 still fires.
            try { __result = Run(savedNode, unit, connections, fields, nodeRunner, mode, ParseF(fields, 4)); return false; }
            catch (Exception ex)
            {
                if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(AddForceAim) AddForce 定向失败: " + ex.Message);
                return true;
            }
        }

        internal static float ParseF(string[] f, int i)
        {
            float v;
            // Parses with the invariant culture, so "12.5" reads as 12.5 in any locale. A missing
            // index or unparsable text yields 0, meaning no offset.
            return i < f.Length && float.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
        }

        private static IEnumerator Run(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields,
                                       NodeRunner nodeRunner, string aimMode, float aimOffset)
        {
            try
            {
                // Each amount is scaled by 10 before AddForce, so a field of 3 pushes with 30
                // along its axis.
                float fwd = Utility.QuickParse(fields[0]) * 10f;
                float right = Utility.QuickParse(fields[1]) * 10f;
                float up = Utility.QuickParse(fields[2]) * 10f;
                Rigidbody[] bodies = GetBodies(connections, unit);
                // One direction is computed for the whole batch from the unit's position, not per
                // body.
                Vector3 aim = ResolveAim(aimMode, aimOffset, unit, connections);
                for (int i = 0; i < bodies.Length; i++)
                {
                    Rigidbody obj = bodies[i];
                    if (obj == null) continue;
                    Vector3 f, r, u;
                    BuildFrame(obj, aim, out f, out u, out r);
                    obj.AddForce(f * fwd);
                    obj.AddForce(r * right);
                    obj.AddForce(u * up);
                }
            }
            catch { }
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }

        internal static Rigidbody[] GetBodies(List<Node.Connection> connections, Unit unit)
        {
            try
            {
                SavedNode bodyNode = Utility.GetNode(connections, NodeBlueprint.ConnectionType.FIELD_BODY);
                // An unconnected body input or a missing value pool yields an empty array: no
                // force is applied, but the node still triggers.
                if (bodyNode == null) return new Rigidbody[0];
                IDK.NodeScripts.ValuePool pool = Utility.GetValuePoolSmart(bodyNode, unit);
                if (pool == null) return new Rigidbody[0];
                return pool.GetValues<Rigidbody>() ?? new Rigidbody[0];
            }
            catch { return new Rigidbody[0]; }
        }

        internal static Vector3 ResolveAim(string mode, float offset, Unit unit, List<Node.Connection> connections)
        {
            Vector3 origin = unit != null ? unit.transform.position : Vector3.zero;
            Vector3 d;
            // A zero vector tells BuildFrame and the global patch to fall back to their default
            // axes.
            if (!AimX.TryAim(mode, unit, connections, origin, out d)) return Vector3.zero;   // ← 零向量 = 用原帧
            if (d.sqrMagnitude < 1e-6f) return Vector3.zero;
            // The offset in degrees turns the direction about the unit's torso up axis (see
            // AimX.Rotate) before it is normalized.
            d = AimX.Rotate(d, unit, offset);
            return d.normalized;
        }

        // 以 fwd 为主轴的正交基。
        internal static void BuildFrame(Rigidbody obj, Vector3 aim, out Vector3 fwd, out Vector3 up, out Vector3 right)
        {
            // The body's own up stays the frame's up, so the aim is flattened onto the body's
            // horizontal plane. With up (0,1,0) and aim (0.6,0.8,0), right = up × aim normalizes
            // to (0,0,-1), and fwd = right × up is (1,0,0).
            up = obj.transform.up;
            if (aim.sqrMagnitude > 1e-6f)
            {
                fwd = aim;
                Vector3 r = Vector3.Cross(up, fwd);
                if (r.sqrMagnitude < 1e-6f) r = Vector3.Cross(Vector3.forward, fwd);   // fwd ∥ up，取垂直方向
                right = r.normalized;
                fwd = Vector3.Cross(right, up).normalized;
            }
            else
            {
                // With no aim, the body's own forward and right axes are used unchanged.
                fwd = obj.transform.forward;
                right = obj.transform.right;
            }
        }
    }

    [HarmonyPatch(typeof(AddGlobalForceNode), "RunNode")]
    public static class AddGlobalForceAimPatch
    {
        static bool Prefix(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields,
                           NodeRunner nodeRunner, ref IEnumerator __result)
        {
            if (!NodeVersions.IsEnhanced(savedNode, "ADDFORCEGLOBAL")) return true;
            if (fields == null || fields.Length < 5) return true;
            string mode = fields[3];
            if (AimX.IsManual(mode)) return true;
            try { __result = Run(savedNode, unit, connections, fields, nodeRunner, mode, AddForceAimPatch.ParseF(fields, 4)); return false; }
            catch (Exception ex)
            {
                if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(AddForceAim) GlobalForce 定向失败: " + ex.Message);
                return true;
            }
        }

        // AddGlobalForce 用的是全局 up(0,1,0)：aim 朝向 + 垂直向上（或水平侧向）两个分量
        private static IEnumerator Run(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields,
                                       NodeRunner nodeRunner, string aimMode, float aimOffset)
        {
            try
            {
                // Field order differs from the local node: here fields[1] is the vertical amount
                // and fields[2] the sideways one.
                float fwd = Utility.QuickParse(fields[0]) * 10f;
                float up = Utility.QuickParse(fields[1]) * 10f;
                float side = Utility.QuickParse(fields[2]) * 10f;
                Rigidbody[] bodies = AddForceAimPatch.GetBodies(connections, unit);
                Vector3 aim = AddForceAimPatch.ResolveAim(aimMode, aimOffset, unit, connections);
                Vector3 gUp = Vector3.up;
                Vector3 gFwd, gRt;
                // Up is always world up, so the aim only sets a horizontal heading. An aim
                // straight up or down makes the cross product vanish, and the frame uses world
                // right, giving gFwd = (1,0,0) × (0,1,0) = (0,0,1).
                if (aim.sqrMagnitude > 1e-6f)
                {
                    gFwd = aim;
                    Vector3 r = Vector3.Cross(gUp, gFwd);
                    if (r.sqrMagnitude < 1e-6f) r = Vector3.right;
                    gRt = r.normalized;
                    gFwd = Vector3.Cross(gRt, gUp).normalized;
                }
                else
                {
                    // Without an aim, the forward amount goes along world X and the side amount
                    // along world Z.
                    gFwd = Vector3.right;
                    gRt = Vector3.forward;
                }
                for (int i = 0; i < bodies.Length; i++)
                {
                    Rigidbody obj = bodies[i];
                    if (obj == null) continue;
                    obj.AddForce(gFwd * fwd);
                    obj.AddForce(gUp * up);
                    obj.AddForce(gRt * side);
                }
            }
            catch { }
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }
}
