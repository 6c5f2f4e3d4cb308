/*
 * Holds the field keys and option labels the nodes use, plus static helpers that read node field
 * strings as bools, numbers or text, gather units (self, by team, or from a Target connection),
 * test whether a unit is down, pick the rigidbodies of a named body part, and create an ability
 * object through a CreateAbility method found by reflection. The only shared state is that cached
 * method. Most helpers return a fallback, null or an empty array on missing input rather than
 * throwing; CollectBodies needs a non-null unit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using IDK;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.Workshop;

namespace AlroTec
{
    /// <summary>
    /// Shared constants and reflection helpers for TORLELIN Extras nodes.
    /// </summary>
    internal static class X
    {
        /// <summary>
        /// Keys name node fields; the other constants are option labels, which the arrays below
        /// group into the choice lists of single settings.
        /// </summary>
        public const string KeyRunAbility = "RUN_ABILITY";

        public const string KeyTripUnit = "TRIPUNIT";
        public const string KeyWhenTripped = "WHENUNITTRIPPED";

        public const string TripStumble = "Stumble (weak knees)";
        public const string TripFall = "Fall over (normal)";
        public const string TripHard = "Hard fall (long, dramatic)";

        public const string DirForward = "Forward";
        public const string DirBackward = "Backward";
        public const string DirLeft = "Left";
        public const string DirRight = "Right";
        public const string DirFromMe = "Away from me";
        public const string DirRandom = "Random";

        public const string DetectDownOnly = "Down and grounded (recommended)";
        public const string DetectFallingOnly = "Tripped at all (airborne counts)";

        public const string KeyIfFallen = "IFUNITFALLEN";
        public const string NoneStop = "Stop here (do nothing)";
        public const string NoneContinue = "Continue anyway";

        public const string KeyHitFilter = "HITFILTER";
        public const string HitUnitsOnly = "Enemies only (units)";
        public const string HitObjectsOnly = "Objects only (non-units)";
        public const string HitBoth = "Enemies + objects";

        public const string BoolYes = "Yes";
        public const string BoolNo = "No";

        public const string MatchAny = "Any of them";
        public const string MatchAll = "All of them";

        public const string UnaKeepPitch = "Keep the original pitch";
        public const string UnaKeepSpeed = "Keep the original speed";
        public const string UnaBoth = "Both pitch and speed";

        public const string OutputNow = "Immediately when down";
        public const string OutputDelay = "After being down for N seconds";

        public const string WatchSelf = "Self (the unit with this ability)";
        public const string WatchConnected = "The unit connected below";

        public const string RepeatOnce = "Once per fall";
        public const string RepeatEvery = "Every time while down";
        public const string AbilityFieldName = "Ability";
        public const string EquipReuse = "Use the one on the unit (or spawn if missing)";
        public const string EquipAlwaysSpawn = "Always spawn a fresh copy";
        public const string CleanupKeep = "Keep it on the unit";
        public const string CleanupDestroy = "Remove it after running";

        public static readonly string[] TripModes = { TripStumble, TripFall, TripHard };
        public static readonly string[] TripDirs = { DirForward, DirBackward, DirLeft, DirRight, DirFromMe, DirRandom };
        /// <summary>
        /// Entries after the first must match the case labels in CollectBodies exactly; the first
        /// only needs to start with "All" to select the whole body.
        /// </summary>
        public static readonly string[] BodyParts =
        {
            "All (whole body)", "Torso", "Head", "Hip",
            "Right Arm", "Left Arm", "Right Hand", "Left Hand",
            "Right Knee", "Left Knee", "Right Foot", "Left Foot",
        };
        public static readonly string[] DetectModes = { DetectDownOnly, DetectFallingOnly };
        public static readonly string[] NoneModes = { NoneStop, NoneContinue };
        public static readonly string[] HitKinds = { HitUnitsOnly, HitObjectsOnly, HitBoth };
        /// <summary>
        /// Built by Bool2, so index 0 is "No - don't" and index 1 is "Yes - do it"; Bool reads
        /// either back by its prefix.
        /// </summary>
        public static readonly string[] YesNo = Bool2("do it", "don't");
        public static readonly string[] MatchModes = { MatchAny, MatchAll };
        public static readonly string[] UnaModes = { UnaKeepPitch, UnaKeepSpeed, UnaBoth };
        public static readonly string[] OutputModes = { OutputNow, OutputDelay };
        public static readonly string[] WatchModes = { WatchSelf, WatchConnected };
        public static readonly string[] RepeatModes = { RepeatOnce, RepeatEvery };
        public static readonly string[] AbilityTriggerModes =
        {
            "Run it now (ignore its conditions)", "Wait for its own conditions"
        };
        public static readonly string[] EquipModes = { EquipReuse, EquipAlwaysSpawn };
        public static readonly string[] CleanupModes = { CleanupKeep, CleanupDestroy };

        public static readonly ForceMode ForceAnchor = ForceMode.Force;

        /// <summary>
        /// No comes first and Yes second, so a selected index of 1 means yes.
        /// </summary>
        public static string[] Bool2(string yesText, string noText) =>
            new[] { "No - " + noText, "Yes - " + yesText };

        /// <summary>
        /// Text starting with Yes or No (any case, after trimming) decides first, then 1/true or
        /// 0/false; an out-of-range index, empty text or anything else gives def. Example: " yes -
        /// do it" yields true, "maybe" yields def.
        /// </summary>
        public static bool Bool(string[] fields, int i, bool def)
        {
            if (fields == null || i < 0 || i >= fields.Length) return def;
            string v = fields[i];
            if (string.IsNullOrEmpty(v)) return def;
            v = v.Trim();
            if (v.StartsWith(BoolYes, StringComparison.OrdinalIgnoreCase)) return true;
            if (v.StartsWith(BoolNo, StringComparison.OrdinalIgnoreCase)) return false;
            if (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            if (v == "0" || v.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            return def;
        }

        /// <summary>
        /// Cached once found; while no match exists, the lookup repeats on every call.
        /// </summary>
        private static MethodInfo _createAbility;

        /// <summary>
        /// Uses IDK.Main's first public static CreateAbility with at least one parameter; a
        /// multi-parameter version also gets false as its second argument. Returns null when no
        /// method is found, the result is not a GameObject, or the call throws (logged).
        /// </summary>
        internal static GameObject CreateAbilityObject(NodeScene scene)
        {
            if (_createAbility == null)
            {
                foreach (var m in typeof(IDK.Main).GetMethods(BindingFlags.Public | BindingFlags.Static))
                    if (m.Name == "CreateAbility" && m.GetParameters().Length >= 1) { _createAbility = m; break; }
            }
            if (_createAbility == null) return null;
            try
            {
                object[] args = _createAbility.GetParameters().Length == 1
                    ? new object[] { scene } : new object[] { scene, false };
                return _createAbility.Invoke(null, args) as GameObject;
            }
            catch (Exception ex)
            {
                Debug.Log("(TORLELIN Extras) CreateAbility failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A unit counts as down while its fallTime is positive; with requireGrounded it must also
        /// be grounded, so an airborne tumble fails. Null unit or data gives false.
        /// </summary>
        public static bool IsDown(Unit u, bool requireGrounded)
        {
            if (u == null) return false;
            DataHandler d = u.data;
            if (d == null) return false;
            if (d.fallTime <= 0f) return false;
            if (requireGrounded && !d.isGrounded) return false;
            return true;
        }

        /// <summary>
        /// Self as a one-element array, or empty for null, so callers treat it like any unit list.
        /// </summary>
        public static Unit[] Self(Unit unit)
        {
            return unit != null ? new[] { unit } : new Unit[0];
        }

        /// <summary>
        /// With a null unit every scene unit is returned unfiltered; otherwise units without data
        /// are dropped and the rest kept when their team equality matches sameTeam, so false yields
        /// the other team and true includes the unit itself. Any exception gives an empty array.
        /// </summary>
        public static Unit[] TeamUnits(Unit unit, bool sameTeam)
        {
            try
            {
                var all = SafeSearch.FindObjectsOfType<Unit>();
                if (all == null || all.Length == 0) return new Unit[0];
                if (unit == null) return all;

                var list = new List<Unit>();
                foreach (var candidate in all)
                {
                    if (candidate == null || candidate.data == null) continue;
                    if ((candidate.Team == unit.Team) == sameTeam)
                        list.Add(candidate);
                }
                return list.ToArray();
            }
            catch { return new Unit[0]; }
        }

        /// <summary>
        /// Reads the node on the Target connection as a unit pool for this unit; a missing node,
        /// pool or array yields an empty array.
        /// </summary>
        public static Unit[] TargetUnits(List<IDK.Node.Connection> connections, Unit unit)
        {
            SavedNode targetNode = Utility.GetNode(connections, NodeBlueprint.ConnectionType.Target);
            if (targetNode == null) return new Unit[0];
            var pool = Utility.GetValuePoolSmart(targetNode, unit);
            if (pool == null) return new Unit[0];
            var arr = pool.GetValues<Unit>();
            return arr ?? new Unit[0];
        }

        /// <summary>
        /// Parses with the invariant culture, so "2.5" reads as 2.5 while "2,5" fails and returns
        /// fallback, as do a bad index and empty text.
        /// </summary>
        public static float Num(string[] fields, int index, float fallback = 0f)
        {
            if (fields == null || index < 0 || index >= fields.Length) return fallback;
            string raw = fields[index];
            if (string.IsNullOrEmpty(raw)) return fallback;
            if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                return v;
            return fallback;
        }

        /// <summary>
        /// True if the value is a placeholder ("_" / empty). Callers fall back to their default for these.
        /// </summary>
        public static bool IsBlank(string s)
        {
            if (string.IsNullOrEmpty(s)) return true;
            if (s.Length == 1 && s[0] == '_') return true;
            return false;
        }

        /// <summary>
        /// Text counterpart of Num: "_", empty, or an index outside the array returns fallback.
        /// </summary>
        public static string Get(string[] fields, int index, string fallback)
        {
            if (fields == null || index < 0 || index >= fields.Length) return fallback;
            string raw = fields[index];
            return IsBlank(raw) ? fallback : raw;
        }

        /// <summary>
        /// The target must be non-null, since its data is read before any check.
        /// </summary>
        public static List<Rigidbody> CollectBodies(Unit target, string part)
        {
            var bodies = new List<Rigidbody>();
            DataHandler dh = target.data;
            // Empty part, any label starting with All, or a unit without DataHandler selects every
            // Rigidbody under the unit, inactive children included.
            if (string.IsNullOrEmpty(part) || part.StartsWith("All") || dh == null)
            {
                Rigidbody[] rbs = target.GetComponentsInChildren<Rigidbody>(true);
                if (rbs != null) foreach (Rigidbody rb in rbs) if (rb != null) bodies.Add(rb);
                return bodies;
            }

            Transform t = null;
            Rigidbody hip = null;
            switch (part)
            {
                case "Torso": t = dh.torso; break;
                case "Head": t = dh.head; break;
                case "Hip": hip = dh.hip; break;
                case "Right Arm": t = dh.rightArm; break;
                case "Left Arm": t = dh.leftArm; break;
                case "Right Hand": t = dh.rightHand; break;
                case "Left Hand": t = dh.leftHand; break;
                // Knee labels map to the leg transforms.
                case "Right Knee": t = dh.legRight; break;
                case "Left Knee": t = dh.legLeft; break;
                case "Right Foot": t = dh.footRight; break;
                case "Left Foot": t = dh.footLeft; break;
            }
            if (hip != null) bodies.Add(hip);
            if (t != null)
            {
                // Takes the part's own Rigidbody, else the nearest one among its parents, and
                // skips it if the list already holds it.
                Rigidbody body = t.GetComponent<Rigidbody>() ?? t.GetComponentInParent<Rigidbody>();
                if (body != null && !bodies.Contains(body)) bodies.Add(body);
            }
            // An unknown label or a part without a body falls back to the whole body.
            if (bodies.Count == 0)
            {
                Rigidbody[] rbs = target.GetComponentsInChildren<Rigidbody>(true);
                if (rbs != null) foreach (Rigidbody rb in rbs) if (rb != null) bodies.Add(rb);
            }
            return bodies;
        }
    }
}
