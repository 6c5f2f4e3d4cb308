/*
 * Gathers target game objects for a behavior node and hands each to UnitCollisionRuntime, which
 * restores or changes its collisions. The node reads a target connection, an input list, or falls
 * back to the running unit, then normalizes the mode string before applying it. CollisionX decides
 * which colliders belong to a unit, counting weapons the unit is holding, so a caller gets only
 * that unit's own colliders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using IDK;
using IDK.NodeScripts;
using UnityEngine;

namespace AlroTec
{
    public static class CollisionX
    {
        public const string KeyToggleCollision = "TOGGLEUNITCOLLISION";
        public static readonly string[] YesNo = { "Yes", "No" };
        public static readonly string[] Modes = { "Pass through units", "Restore collisions", "Disable all collisions" };
        public const string Yes = "Yes";
        public const string No = "No";
        public const string Pass = "Pass through units";
        public const string Restore = "Restore collisions";
        public const string DisableAll = "Disable all collisions";
        // A negative numeric mode selects Restore.
        public const float RestoreLayer = -1f;
        public const float DefaultLayer = 20f;

        /// <summary>
        /// Exact names match case-insensitively; otherwise a number decides, tried in invariant
        /// culture and then in current culture. For example, "-1" gives Restore, "20" gives Pass,
        /// and "disable all collisions" gives DisableAll. Any other text, including the Pass label
        /// itself, also gives Pass.
        /// </summary>
        internal static string NormalizeMode(string value)
        {
            if (string.Equals(value, DisableAll, StringComparison.OrdinalIgnoreCase)) return DisableAll;
            if (string.Equals(value, Restore, StringComparison.OrdinalIgnoreCase)) return Restore;
            float parsed;
            if (float.TryParse(value, System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out parsed) ||
                float.TryParse(value, System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.CurrentCulture, out parsed))
                return parsed < 0f ? Restore : Pass;
            return Pass;
        }

        /// <summary>
        /// A collider belongs to the nearest Unit above it. Failing that, it belongs to the unit
        /// holding the Holdable above it, but only while held is true and holderData is set;
        /// otherwise the result is null.
        /// </summary>
        internal static Unit Owner(Collider collider)
        {
            if (collider == null) return null;
            Unit unit = collider.GetComponentInParent<Unit>();
            if (unit != null) return unit;
            Holdable held = collider.GetComponentInParent<Holdable>();
            return held != null && held.held && held.holderData != null ? held.holderData.unit : null;
        }

        /// <summary>
        /// Searches the unit's children, inactive ones included, and then its left and right
        /// weapons. Only colliders whose Owner is this unit are kept, so a nested object owned by
        /// another unit is left out. The set drops duplicates when a weapon is parented under the
        /// unit.
        /// </summary>
        internal static Collider[] Colliders(Unit unit)
        {
            var found = new HashSet<Collider>();
            if (unit == null) return new Collider[0];
            foreach (Collider collider in unit.GetComponentsInChildren<Collider>(true))
                if (Owner(collider) == unit) found.Add(collider);
            if (unit.data != null && unit.data.weaponHandler != null) {
                WeaponHandler handler = unit.data.weaponHandler;
                Weapon[] weapons = { handler.leftWeapon, handler.rightWeapon };
                foreach (Weapon weapon in weapons) {
                    if (weapon == null) continue;
                    foreach (Collider collider in weapon.GetComponentsInChildren<Collider>(true))
                        if (Owner(collider) == unit) found.Add(collider);
                }
            }
            var result = new Collider[found.Count];
            found.CopyTo(result);
            return result;
        }

        /// <summary>
        /// A root with a Unit is filtered by ownership; any other root returns every collider
        /// beneath it, unfiltered.
        /// </summary>
        internal static Collider[] Colliders(GameObject root)
        {
            if (root == null) return new Collider[0];
            Unit unit = root.GetComponent<Unit>();
            return unit != null ? Colliders(unit) : root.GetComponentsInChildren<Collider>(true);
        }
    }

    public class ToggleCollisionNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections,
                                            string[] fields, NodeRunner nodeRunner)
        {
            // Without these, no output connection could be triggered, so the node ends at once.
            if (savedNode == null || nodeRunner == null) yield break;

            // A set, so an object named by both the target connection and the list is changed
            // once.
            HashSet<GameObject> targets = new HashSet<GameObject>();
            SavedNode targetInput = null;
            SavedNode listInput = null;
            try {
                bool includeWeapons = X.Bool(fields, 0, true);
                string mode = CollisionX.NormalizeMode(X.Get(fields, 1, CollisionX.Pass));
                targetInput = connections == null ? null : Utility.GetNode(connections, NodeBlueprint.ConnectionType.Target);
                listInput = connections == null ? null : Utility.GetNode(connections, NodeBlueprint.ConnectionType.InputList);
                if (targetInput != null && unit != null)
                    foreach (Unit target in X.TargetUnits(connections, unit))
                        if (target != null) targets.Add(target.gameObject);
                if (listInput != null && unit != null) {
                    ValuePool pool = Utility.GetValuePoolSmart(listInput, unit);
                    GameObject[] objects = pool == null ? null : pool.GetValues<GameObject>();
                    if (objects != null)
                        foreach (GameObject item in objects) if (item != null) targets.Add(item);
                }
                // The running unit is used only when neither input is connected; a connected input
                // that yields nothing leaves the set empty.
                if (targetInput == null && listInput == null && unit != null) targets.Add(unit.gameObject);
                foreach (GameObject target in targets) {
                    if (target == null) continue;
                    // includeWeapons and mode reach only Enable; Restore takes just the target.
                    if (mode == CollisionX.Restore) UnitCollisionRuntime.Restore(target);
                    else UnitCollisionRuntime.Enable(target, includeWeapons, mode);
                }
            } catch (Exception error) {
                // An exception stops the remaining targets, but the output connection below still
                // fires.
                if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(Collision) Target input skipped: " + error.Message);
            }
            if (nodeRunner != null) yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }

        public static void ClearAll()
        {
            UnitCollisionRuntime.ClearAll();
        }
    }
}
