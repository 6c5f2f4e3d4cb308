/*
 * Gives the enhanced Rotate towards unit node an aim mode and an angular offset, so it can turn
 * the objects held in its returned variable without a linked unit. TryRegister appends the two
 * fields once. The RunNode prefix then hands every non-manual mode to Run, which rotates all
 * objects at once and continues to the next node. Manual mode and short field arrays fall back to
 * the original node.
 */
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace AlroTec
{
    public static class RotateAimReg
    {
        /// <summary>
        /// Stays false after an early return, so TryRegister can be called again until the database
        /// and blueprint are ready.
        /// </summary>
        public static bool Registered;

        public static void TryRegister()
        {
            if (Registered) return;
            try
            {
                Dictionary<string, NodeBlueprint> db = Main.nodeDatabase;
                if (db == null || db.Count == 0) return;
                if (!db.ContainsKey("ROTATETOUNIT")) return;
                NodeBlueprint bp = NodeVersions.Enhanced("ROTATETOUNIT");
                if (bp == null) return;
                if (bp.fields == null) bp.fields = new List<NodeBlueprint.Field>();
                for (int i = 0; i < bp.fields.Count; i++)
                    if (bp.fields[i].name == "Aim at") { Registered = true; return; } // 插件里已加过

                bp.fields.Add(AlroTecPlugin.Drop("Aim at", AimX.Modes));
                bp.fields.Add(AlroTecPlugin.Num("Aim offset (deg)", 0));
                Registered = true;
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogInfo("(RotateAim) 已给 Rotate towards unit 加「Aim at」： 不连单位也能自动找目标。");
            }
            catch (Exception e)
            {
                if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(RotateAim) 注册失败: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(RotateTowardsNode), "RunNode")]
    public static class RotateAimPatch
    {
        /// <summary>
        /// Fields are read as 0 body part, 1 aim mode and 2 offset. With fewer than three fields,
        /// or in manual mode, the original behaviour runs.
        /// </summary>
        private static bool Prefix(SavedNode savedNode, Unit unit, List<Node.Connection> connections,
                                   string[] fields, NodeRunner nodeRunner, ref IEnumerator __result)
        {
            if (!NodeVersions.IsEnhanced(savedNode, "ROTATETOUNIT")) return true;
            if (fields == null || fields.Length < 3) return true;
            if (AimX.IsManual(fields[1])) return true;          // 沿用旧版逻辑
            // Run is an iterator, so this try covers only parsing and creating it. Errors during
            // the rotation are swallowed inside DoWork instead.
            try
            {
                __result = Run(savedNode, unit, connections, fields, nodeRunner, fields[1], ParseF(fields, 2));
                return false;
            }
            catch (Exception e)
            {
                if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(RotateAim) 定向失败: " + e.Message);
                return true;
            }
        }

        private static float ParseF(string[] f, int i)
        {
            // A missing or unparsable entry reads as 0. Parsing uses the invariant culture, so
            // "1.5" means the same under any locale.
            float v; return f != null && i < f.Length && float.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
        }

        private static IEnumerator Run(SavedNode savedNode, Unit unit, List<Node.Connection> connections,
                                       string[] fields, NodeRunner nodeRunner, string aimMode, float aimOffset)
        {
            DoWork(unit, connections, fields, aimMode, aimOffset);
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }

        private static void DoWork(Unit unit, List<Node.Connection> connections, string[] fields, string aimMode, float aimOffset)
        {
            try
            {
                // A blank part name falls back to "Head".
                string headString = (fields.Length > 0 && !X.IsBlank(fields[0])) ? fields[0] : "Head";
                GameObject[] objects = GetObjects(connections, unit);
                if (objects.Length == 0) return;

                // The two directional modes aim every object along one shared vector. Every other
                // mode aims each object at a part of a chosen unit.
                bool dir = aimMode == "Camera direction" || aimMode == "Away from me";
                Vector3 dirVec = Vector3.zero;
                if (dir && !AimX.TryAim(aimMode, unit, connections,
                        unit != null ? unit.transform.position : Vector3.zero, out dirVec)) return;

                Transform tpart = null;
                if (!dir)
                {
                    Unit target = PickAimUnit(aimMode, unit, connections);
                    if (target != null && target.data != null) tpart = PartOf(target.data, headString);
                    // No target, or no matching part, means no object is rotated, but Run still
                    // continues to the next node.
                    if (tpart == null) return;
                }

                for (int i = 0; i < objects.Length; i++)
                {
                    GameObject go = objects[i];
                    if (go == null) continue;
                    Vector3 d = dir ? dirVec : (tpart.position - go.transform.position);
                    // Offsets within 0.001 degrees are ignored.
                    if (Mathf.Abs(aimOffset) > 0.001f) d = AimX.Rotate(d, unit, aimOffset);
                    // Near-zero directions are skipped because LookRotation cannot build a
                    // rotation from them, for example when an object sits on the target part.
                    if (d.sqrMagnitude < 1e-6f) continue;
                    go.transform.rotation = Quaternion.LookRotation(d);
                }
            }
            catch { }
        }

        /// <summary>
        /// Maps each mode name to a unit. An unrecognised mode or an exception returns null, which
        /// leaves all objects unrotated.
        /// </summary>
        private static Unit PickAimUnit(string mode, Unit unit, List<Node.Connection> conns)
        {
            Vector3 origin = unit != null ? unit.transform.position : Vector3.zero;
            try
            {
                if (mode == "Main target") return AimX.MainTargetUnit(unit);
                if (mode == "Nearest enemy") return AimX.NearestUnit(unit, origin, false, false);
                if (mode == "Nearest ally") return AimX.NearestUnit(unit, origin, true, false);
                if (mode == "Nearest unit") return AimX.NearestUnit(unit, origin, false, true);
                if (mode == "Unit from connection") return AimX.LinkedUnit(conns, unit);
                if (mode == "Myself (body forward)") return unit;          // 转向技能发起方自身的身体
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Never returns null: no variable link, no pool or an exception all give an empty array.
        /// </summary>
        private static GameObject[] GetObjects(List<Node.Connection> connections, Unit unit)
        {
            try
            {
                SavedNode varNode = Utility.GetNode(connections, NodeBlueprint.ConnectionType.ReturnedVariableNode);
                if (varNode == null) return new GameObject[0];
                ValuePool pool = Utility.GetValuePoolSmart(varNode, unit);
                if (pool == null) return new GameObject[0];
                return pool.GetValues<GameObject>() ?? new GameObject[0];
            }
            catch { return new GameObject[0]; }
        }

        /// <summary>
        /// When AcNodeFixes.Body is set the lookup is delegated to AcNodeFixes.Part. Otherwise
        /// names map to DataHandler transforms: knee names read the leg transforms, and unknown
        /// names fall back to the head.
        /// </summary>
        internal static Transform PartOf(global::DataHandler d, string part)
        {
            if (AcNodeFixes.Body) return AcNodeFixes.Part(d, part);
            if (d == null) return null;
            switch (part)
            {
                case "Head": return d.head;
                case "Torso": return d.head;
                case "Right Arm": return d.rightArm;
                case "Left Arm": return d.leftArm;
                case "Right Hand": return d.rightHand;
                case "Left Hand": return d.leftHand;
                case "Right Knee": return d.legRight;
                case "Left Knee": return d.legLeft;
                case "Right Foot": return d.footRight;
                case "Left Foot": return d.footLeft;
                default: return d.head;
            }
        }
    }
}
