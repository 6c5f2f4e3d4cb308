/*
 * Adds an optional hit filter to enhanced ONHITTRIGGER nodes and applies it when their watcher
 * reports a hit. Extend appends a Hit filter dropdown to the blueprint. After
 * OnHitTriggerNode.Attach, the register postfix parses the choice, stores it in HitFilter under
 * the watcher's GameObject, and then calls OnHitProjectiles.Attach. A prefix on
 * OnHitWatcher.Publish looks up that filter and skips Publish whenever ShouldCount rejects the
 * hit. With no stored filter, or on any error, Publish runs as before.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using IDK;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    // Per-watcher hit filter, keyed by the watcher's GameObject instance id.
    // A miss means "no filter", i.e. the original behaviour.
    public static class HitFilter
    {
        /// <summary>
        /// Set replaces any earlier entry for the same GameObject, so each object holds at most one
        /// filter.
        /// </summary>
        private static readonly Dictionary<int, Entry> Map = new Dictionary<int, Entry>();

        private class Entry
        {
            public HitTargetKind kind;
            public bool ignoreGround;
            public bool ignoreSelfTeam;
        }

        public static void Clear(MonoBehaviour watcher)
        {
            if (watcher != null) Map.Remove(watcher.gameObject.GetInstanceID());
        }

        public static void Set(MonoBehaviour watcher, HitTargetKind kind,
            bool ignoreGround, bool ignoreSelfTeam)
        {
            if (watcher == null) return;
            Map[watcher.gameObject.GetInstanceID()] = new Entry
                { kind = kind, ignoreGround = ignoreGround, ignoreSelfTeam = ignoreSelfTeam };
        }

        public static bool TryGet(MonoBehaviour watcher, out HitTargetKind kind,
            out bool ignoreGround, out bool ignoreSelfTeam)
        {
            // The outputs fall back to Both with both ignore flags on, but the false return tells
            // the caller no filter applies.
            kind = HitTargetKind.Both; ignoreGround = true; ignoreSelfTeam = true;
            if (watcher == null) return false;
            Entry e;
            if (!Map.TryGetValue(watcher.gameObject.GetInstanceID(), out e)) return false;
            kind = e.kind; ignoreGround = e.ignoreGround; ignoreSelfTeam = e.ignoreSelfTeam;
            return true;
        }

        // True means count the hit. Unit hits win over the object rules.
        public static bool ShouldCount(GameObject hitObj, Unit hitUnit, Unit owner,
            HitTargetKind kind, bool ignoreGround, bool ignoreSelfTeam)
        {
            if (hitUnit != null)
            {
                // Unit hits ignore ignoreGround. ignoreSelfTeam drops a hit on the owner unit and
                // on its team mates.
                if (kind == HitTargetKind.ObjectsOnly) return false;
                if (ignoreSelfTeam && owner != null && hitUnit.Team == owner.Team) return false;
                return true;
            }
            // A hit with neither a unit nor an object counts unless only units are wanted.
            if (hitObj == null) return kind != HitTargetKind.UnitsOnly;
            if (kind == HitTargetKind.UnitsOnly) return false;
            // Example: with Both and ignoreGround, a hit on terrain with no Unit, Damagable or
            // non-kinematic Rigidbody above it is dropped, while a crate with a non-kinematic
            // Rigidbody counts.
            if (ignoreGround && IsGroundOrStatic(hitObj)) return false;
            return true;
        }

        // A Unit is never ground; anything under a Damagable or a non-kinematic
        // body is treated as a real hit, not the map.
        public static bool IsGroundOrStatic(GameObject go)
        {
            // A missing object is treated as ground.
            if (go == null) return true;
            if (go.GetComponentInParent<Unit>() != null) return false;
            if (go.GetComponentInParent<Damagable>() != null) return false;
            Rigidbody rb = go.GetComponentInParent<Rigidbody>();
            // Kinematic bodies count as static, the same as objects with no body at all.
            if (rb != null && !rb.isKinematic) return false;
            return true;
        }
    }

    public static class OnHitTriggerFieldPatch
    {
        public const string Key = "ONHITTRIGGER";
        public const string AnyTarget = "Any target (original behaviour)";
        public const string UnitsOnly = "Enemies only (units)";
        public const string ObjectsOnly = "Objects only (non-units)";
        public const string BothTargets = "Enemies + objects (ignore ground)";

        /// <summary>
        /// Parse matches these choices by their leading words, so any change to the texts must keep
        /// the prefixes it checks.
        /// </summary>
        public static readonly string[] Choices = new string[]
        {
            AnyTarget,
            UnitsOnly,
            ObjectsOnly,
            BothTargets,
        };

        public static void Extend(Dictionary<string, NodeBlueprint> db)
        {
            // Only the enhanced blueprint is changed. An existing Hit filter field makes this a
            // no-op, so repeated calls add the field only once; a blueprint with no field list
            // gets a new list.
            NodeBlueprint bp = NodeVersions.Enhanced(Key);
            if (bp == null) return;
            List<NodeBlueprint.Field> fields = bp.fields;
            if (fields != null)
            {
                for (int i = 0; i < fields.Count; i++)
                    if (fields[i].name == "Hit filter") return;
            }
            else fields = new List<NodeBlueprint.Field>();
            fields.Add(new NodeBlueprint.Field("Hit filter", TMPro.TMP_InputField.ContentType.Standard)
            {
                isDropdown = true,
                dropDowns = Choices,
                fieldType = NodeBlueprint.Field.FieldType.Text,
            });
            bp.fields = fields;
        }
    }

    [HarmonyPatch]
    public static class OnHitTriggerRegisterPatch
    {
        internal struct FilterSetting
        {
            public bool active;
            public HitTargetKind kind;
            public bool ignoreGround;
            public bool ignoreSelfTeam;
        }

        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Looks up Attach among public and non-public static methods and yields it only when
            // it is found.
            System.Reflection.MethodInfo m = typeof(
                AlroTec.IntegratedForce.OnHitTriggerNode).GetMethod(
                "Attach", System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            if (m != null) yield return m;
        }

        // Field 3 holds the hit filter choice.
        static FilterSetting Parse(string[] fields)
        {
            // Missing, blank or Any target input gives an inactive setting. Enemies only maps to
            // UnitsOnly, and Objects only maps to ObjectsOnly with ground hits kept. Any other
            // text, including the Enemies + objects choice, maps to Both with ground ignored.
            // ignoreSelfTeam is always true.
            FilterSetting s = new FilterSetting { active = false, kind = HitTargetKind.Both, ignoreGround = true, ignoreSelfTeam = true };
            if (fields == null || fields.Length < 4) return s;
            string f = fields[3];
            if (X.IsBlank(f) || f.StartsWith("Any target")) return s;
            s.active = true;
            if (f.StartsWith("Enemies only")) { s.kind = HitTargetKind.UnitsOnly; s.ignoreGround = true; }
            else if (f.StartsWith("Objects only")) { s.kind = HitTargetKind.ObjectsOnly; s.ignoreGround = false; }
            else { s.kind = HitTargetKind.Both; s.ignoreGround = true; }
            return s;
        }

        static void Postfix(GameObject go, SavedNode savedNode)
        {
            // Clearing first removes a filter left from an earlier registration of the same
            // object, so a node set back to Any target stops filtering.
            if (go == null) return;
            AlroTec.IntegratedForce.OnHitWatcher w = go.GetComponent<AlroTec.IntegratedForce.OnHitWatcher>();
            if (w == null) return;
            HitFilter.Clear(w);
            if (NodeVersions.IsEnhanced(savedNode, OnHitTriggerFieldPatch.Key))
            {
                FilterSetting s = Parse(savedNode.fields.ToArray());
                if (s.active) HitFilter.Set(w, s.kind, s.ignoreGround, s.ignoreSelfTeam);
            }
            // Runs for every watcher found, whether or not a filter was stored.
            OnHitProjectiles.Attach(go, w);
        }
    }

    [HarmonyPatch]
    public static class OnHitFilterPatch
    {
        /// <summary>
        /// Read by reflection; if the field is missing, the owner is null and ShouldCount skips the
        /// team check.
        /// </summary>
        private static readonly System.Reflection.FieldInfo OwnerField =
            typeof(AlroTec.IntegratedForce.OnHitWatcher).GetField("unit",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            System.Reflection.MethodInfo m = typeof(AlroTec.IntegratedForce.OnHitWatcher).GetMethod(
                "Publish", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance,
                null, new Type[] { typeof(Vector3), typeof(GameObject), typeof(Unit) }, null);
            if (m != null) yield return m;
        }

        /// <summary>
        /// Returning false skips Publish, so a rejected hit is never reported. Watchers without a
        /// filter, calls with neither a hit object nor a unit, and any exception all let Publish
        /// run.
        /// </summary>
        static bool Prefix(MonoBehaviour __instance, GameObject hitObj, Unit hitUnit)
        {
            try
            {
                HitTargetKind kind; bool ignoreGround, ignoreSelfTeam;
                if (!HitFilter.TryGet(__instance, out kind, out ignoreGround, out ignoreSelfTeam)) return true;
                if (hitObj == null && hitUnit == null) return true;
                Unit owner = OwnerField != null ? OwnerField.GetValue(__instance) as Unit : null;
                return HitFilter.ShouldCount(hitObj, hitUnit, owner, kind, ignoreGround, ignoreSelfTeam);
            }
            catch { return true; }
        }
    }
}
