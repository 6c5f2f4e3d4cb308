/*
 * Two node-graph features share this file. GameAbilityCache indexes the combat-move prefabs that
 * ContentDatabase reports, sorted and looked up by name without regard to case. Its Run either
 * parents a copy of a prefab's SpecialAbility under a unit, or copies the prefab's DodgeMove
 * settings onto the unit and fires it. GoToAimReg adds two fields to the enhanced GOTOUNIT
 * blueprint once the node database is filled. GoToAimPatch then reads them as fields[2] and
 * fields[3] in a Harmony prefix on GoToUnitNode.RunNode, teleports the connected objects to a part
 * of a chosen unit and can orbit them around that part. With fewer than four fields the game's own
 * RunNode runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DM;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace AlroTec
{
    /// <summary>
    /// 枚举 DM.ContentDatabase 里的游戏技能/招式 prefab，供 Run ability 选择和运行。
    /// </summary>
    public static class GameAbilityCache
    {
        /// <summary>
        /// Sentinel listed as the first option; Run treats it, like an empty name, as nothing to do
        /// and returns 0.
        /// </summary>
        public const string None = "(not used - use the AC ability above)";
        /// <summary>
        /// Set by Build only when at least one name was collected, so an empty database leaves it
        /// false and the next Build call tries again.
        /// </summary>
        public static bool Built;

        public static int Count { get { return _names.Count; } }

        /// <summary>
        /// The None sentinel comes first, then the cached names in sorted order; before a
        /// successful Build the array holds just the sentinel.
        /// </summary>
        public static string[] Options()
        {
            List<string> list = new List<string>();
            list.Add(None);
            list.AddRange(_names);
            return list.ToArray();
        }

        internal static bool Has(string name)
        {
            return Find(name) != null;
        }

        /// <summary>
        /// Lookup ignores letter case because _map uses OrdinalIgnoreCase, so 'Dash' and 'dash'
        /// find the same prefab; null or empty names return null without touching the map.
        /// </summary>
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject go;
            return _map.TryGetValue(name, out go) ? go : null;
        }

        /// <summary>
        /// Fills the cache once, and later calls return true at once unless refresh is set. Returns
        /// false when the database or its move list is missing or enumeration throws; a failure
        /// before the clears leaves the earlier contents in place.
        /// </summary>
        public static bool Build(bool refresh = false)
        {
            if (Built && !refresh) return true;
            try
            {
                ContentDatabase db = ContentDatabase.Instance();
                if (db == null) return false;
                IEnumerable<GameObject> moves = db.GetAllCombatMoves();
                if (moves == null) return false;
                // Both collections are cleared and filled together, so every listed name has
                // exactly one map entry.
                _names.Clear();
                _map.Clear();
                foreach (GameObject go in moves)
                {
                    if (go == null) continue;
                    string name = go.name;
                    // Duplicates are caught through the case-insensitive map, so of 'Slash' and
                    // 'slash' only the first one seen is kept.
                    if (string.IsNullOrEmpty(name) || _map.ContainsKey(name)) continue;
                    _map[name] = go;
                    _names.Add(name);
                }
                _names.Sort(StringComparer.OrdinalIgnoreCase);
                // Build still returns true on an empty list, but Built stays false so that a later
                // call rebuilds.
                Built = _names.Count > 0;
                if (AlroTecPlugin.Log != null && !refresh) AlroTecPlugin.Log.LogInfo("(GameAbility) 枚举到 " + _names.Count + " 个游戏技能/招式，供 Run ability 搜索选择。（含 SpecialAbility 的是技能，含 DodgeMove 的是招式）");
                return true;
            }
            catch (Exception ex)
            {
                if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(GameAbility) 枚举失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns 1 on success and 0 otherwise. A SpecialAbility on the prefab takes precedence;
        /// the DodgeMove path is tried only when there is none or the first attempt threw. Each
        /// path has its own try, so a failure in one still lets the other run.
        /// </summary>
        public static int Run(Unit unit, string name)
        {
            if (unit == null || string.IsNullOrEmpty(name) || name == None) return 0;
            GameObject prefab = Find(name);
            if (prefab == null) { Warn("找不到游戏技能/招式 '" + name + "'。"); return 0; }

            try
            {
                SpecialAbility ability = prefab.GetComponent<SpecialAbility>();
                if (ability != null)
                {
                    // The copy is placed at the unit's position and rotation and parented to its
                    // transform, so it follows the unit and is destroyed along with it.
                    GameObject granted = UnityEngine.Object.Instantiate(ability.gameObject, unit.transform.position, unit.transform.rotation, unit.transform);
                    granted.name = "TORLELIN_granted_" + ability.name;
                    if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogInfo("(RunAbility) 给单位装上了游戏技能 '" + name + "'（实例化为子物体，和游戏装备技能的方式一致）。");
                    return 1;
                }
            }
            catch (Exception ex) { Warn("装游戏技能失败: " + ex.Message); }

            try
            {
                global::DodgeMove source = prefab.GetComponent<global::DodgeMove>();
                // A DodgeMove whose moves array is null or empty counts as unusable and falls
                // through to the final warning.
                if (source != null && source.moves != null && source.moves.Length != 0)
                {
                    // Any DodgeMove already under the unit is reused, and a new one is added to
                    // the unit's root object only when none exists; created records which case
                    // happened, for the log.
                    global::DodgeMove dodge = unit.gameObject.GetComponentInChildren<global::DodgeMove>();
                    bool created = false;
                    if (dodge == null)
                    {
                        dodge = unit.gameObject.AddComponent<global::DodgeMove>();
                        created = true;
                    }
                    // The array is shared by reference with the prefab's component, not copied.
                    dodge.moves = source.moves;
                    // forceMultiplier is taken only when positive, so a zero or negative value on
                    // the prefab keeps the unit's current multiplier.
                    if (source.forceMultiplier > 0f) dodge.forceMultiplier = source.forceMultiplier;
                    dodge.animationSpeed = source.animationSpeed;
                    dodge.cancelSelf = true;
                    // Run reports 1 once DoMove has been called, whatever DoMove then does.
                    dodge.DoMove();
                    if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogInfo("(RunAbility) 让单位出招 '" + name + "'（" + source.moves.Length + " 段" + (created ? "，新建了 DodgeMove" : "") + "）。 ★ 注意：DoMove 需要单位**当前有目标**，没目标它会直接返回。");
                    return 1;
                }
            }
            catch (Exception ex) { Warn("出招失败: " + ex.Message); }

            // Reached when the prefab has neither usable component, or when both attempts threw.
            Warn("'" + name + "' 既没有 SpecialAbility 也没有 DodgeMove，没法用。");
            return 0;
        }

        private static void Warn(string m)
        {
            if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(RunAbility) " + m);
        }

        /// <summary>
        /// Sorted display names; _map holds the same names for case-insensitive lookup.
        /// </summary>
        private static readonly List<string> _names = new List<string>();
        private static readonly Dictionary<string, GameObject> _map = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 给 Go to unit(GOTOUNIT) 蓝图追加「Aim at」和「Aim offset (deg)」两个字段。
    /// </summary>
    public static class GoToAimReg
    {
        public static bool Registered;

        /// <summary>
        /// Returns early until the node database exists and holds GOTOUNIT, so it can be called
        /// again and again until Registered turns true. If the enhanced blueprint already has an
        /// 'Aim at' field, the method only sets Registered, which keeps the two fields from being
        /// added twice.
        /// </summary>
        public static void TryRegister()
        {
            if (Registered) return;
            try
            {
                Dictionary<string, NodeBlueprint> db = Main.nodeDatabase;
                if (db == null || db.Count == 0) return; // 目录还没建好
                if (!db.ContainsKey("GOTOUNIT")) return; // 数据库里没有这个节点
                NodeBlueprint bp = NodeVersions.Enhanced("GOTOUNIT");
                if (bp == null) return;
                if (bp.fields == null) bp.fields = new List<NodeBlueprint.Field>();
                for (int i = 0; i < bp.fields.Count; i++) if (bp.fields[i].name == "Aim at") { Registered = true; return; } // 已经是定向版
                // GoToAimPatch reads 'Aim at' from fields[2] and the offset from fields[3], so
                // these positions must match the order the fields are added here.
                bp.fields.Add(AlroTecPlugin.Drop("Aim at", AimX.Modes));
                bp.fields.Add(AlroTecPlugin.Num("Aim offset (deg)", 0f));
                Registered = true;
                if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogInfo("(GoToAim) 已给 Go to unit 加「Aim at」： 不连单位也能自动找目标；offset = 绕目标公转。");
            }
            catch (Exception ex) { if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(GoToAim) 注册失败: " + ex.Message); }
        }
    }

    /// <summary>
    /// 覆盖 GoToUnitNode.RunNode：「Aim at」不是 Manual 时，按所选模式找目标单位，
    /// 把连接的物体传送到该单位的部位，再按偏角绕目标公转。
    /// </summary>
    [HarmonyPatch(typeof(GoToUnitNode), "RunNode")]
    public static class GoToAimPatch
    {
        /// <summary>
        /// Returning true lets the game's RunNode run unchanged: for nodes that are not enhanced,
        /// for fewer than four fields, and for a manual aim mode. Otherwise the teleport is done
        /// here and __result is replaced by Tail, so the node's first output still fires.
        /// </summary>
        private static bool Prefix(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner, ref IEnumerator __result, GoToUnitNode __instance)
        {
            if (!NodeVersions.IsEnhanced(savedNode, "GOTOUNIT")) return true;
            if (fields == null || fields.Length < 4) return true;
            if (AimX.IsManual(fields[2])) return true;
            try { DoWork(__instance, unit, connections, fields, fields[2], ParseF(fields, 3)); }
            catch (Exception ex)
            {
                if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(GoToAim) 定向失败: " + ex.Message);
                return true;
            }
            __result = Tail(savedNode, nodeRunner);
            return false;
        }

        /// <summary>
        /// Only fires output connection 0; the teleport has already been done synchronously before
        /// this enumerator is handed back.
        /// </summary>
        private static IEnumerator Tail(SavedNode savedNode, NodeRunner nodeRunner)
        {
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }

        /// <summary>
        /// Parses with the invariant culture so that '12.5' reads the same in any locale; a missing
        /// index or unparsable text gives 0, which means no orbit.
        /// </summary>
        private static float ParseF(string[] f, int i) { return (f != null && i < f.Length && float.TryParse(f[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v)) ? v : 0f; }

        private static void DoWork(GoToUnitNode node, Unit unit, List<Node.Connection> connections, string[] fields, string aimMode, float aimOffset)
        {
            try
            {
                // Blank fields fall back to 'Both' and 'Head'; any mode text other than the two
                // exact 'only' values gives a full teleport.
                string mode = fields.Length > 0 && !X.IsBlank(fields[0]) ? fields[0] : "Both";
                string partName = fields.Length > 1 && !X.IsBlank(fields[1]) ? fields[1] : "Head";
                GameObject[] objs = GetObjects(connections, unit);
                if (objs.Length == 0) return;

                // With no connected objects or no target found, the work ends silently; Prefix
                // still returns false, so only the output fires and the game's own teleport does
                // not run.
                Unit unitTarget = PickAimUnit(aimMode, unit, connections);
                if (unitTarget == null || unitTarget.data == null) return;
                Transform part = RotateAimPatch.PartOf(unitTarget.data, partName);
                if (part == null) return;
                Vector3 basePos = part.position,
                        partUp  = unitTarget.data.torso != null ? unitTarget.data.torso.up : Vector3.up;
                if (partUp.sqrMagnitude < 1e-6f) partUp = Vector3.up;
                partUp = partUp.normalized;

                for (int i = 0; i < objs.Length; i++)
                {
                    GameObject g = objs[i];
                    if (g == null) continue;
                    if (mode == "Position only") node.TeleportPos(g, part);
                    else if (mode == "Rotation only") node.TeleportRot(g, part);
                    else node.TeleportObject(g, part);

                    // Offsets within ±0.001 degrees count as zero.
                    if (Mathf.Abs(aimOffset) > 1e-3f)
                    {
                        Quaternion rot = Quaternion.AngleAxis(aimOffset, partUp);
                        // 绕选中单位的部位公转
                        g.transform.position = basePos + rot * (g.transform.position - basePos);
                        g.transform.rotation = rot * g.transform.rotation;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Maps the 'Aim at' text to a unit. Unknown modes, and any exception from the lookups,
        /// give null, which DoWork treats as nothing to do. The caller's position is the search
        /// origin, or the world origin when unit is null.
        /// </summary>
        private static Unit PickAimUnit(string mode, Unit unit, List<Node.Connection> conns)
        {
            Vector3 pos = unit != null ? unit.transform.position : Vector3.zero;
            try
            {
                if (mode == "Main target") return AimX.MainTargetUnit(unit);
                if (mode == "Nearest enemy") return AimX.NearestUnit(unit, pos, false, false);
                if (mode == "Nearest ally") return AimX.NearestUnit(unit, pos, true, false);
                if (mode == "Nearest unit") return AimX.NearestUnit(unit, pos, false, true);
                if (mode == "Unit from connection") return AimX.LinkedUnit(conns, unit);
                // Returns the caller itself, so the objects go to the caller's own part.
                if (mode == "Myself (body forward)") return unit; // 传送到自己
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Reads the GameObject values of the node wired to the GameObject connection. Every
        /// failure path returns an empty array instead of null, so DoWork can test Length directly.
        /// </summary>
        private static GameObject[] GetObjects(List<Node.Connection> connections, Unit unit)
        {
            try
            {
                SavedNode n = Utility.GetNode(connections, NodeBlueprint.ConnectionType.GameObject);
                if (n == null) return new GameObject[0];
                IDK.NodeScripts.ValuePool pool = Utility.GetValuePoolSmart(n, unit);
                return pool == null ? new GameObject[0] : (pool.GetValues<GameObject>() ?? new GameObject[0]);
            }
            catch { return new GameObject[0]; }
        }
    }
}
