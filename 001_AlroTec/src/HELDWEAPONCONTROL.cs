/*
 * Swaps the weapon held by target units from a behavior node, with two supporting Harmony patches.
 * RunNode looks up a prefab in IDK.Main.weapons by the name in field 2. It passes that prefab, the
 * hand from field 1 and the node's cleared value pool to HeldWeaponControl.Replace once for each
 * distinct target. One patch skips WeaponHandler.UseHands when HeldWeaponControl.SuppressFists
 * returns true; the other fills default fields on spawned drop and replace held weapon nodes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    public sealed class ReplaceHeldWeaponNode : IBehaviorNode
    {
        public override ValuePool GetValuePool(SavedNode node, Unit unit,
            List<Node.Connection> connections, string[] fields)
        {
            return node.GetValuePool(unit);
        }

        public override IEnumerator RunNode(SavedNode savedNode, Unit unit,
            List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            if (savedNode == null || unit == null)
                yield break;

            ValuePool pool = savedNode.GetValuePool(unit);
            // Cleared on every run, so values left from an earlier run are not seen by Replace.
            pool.ClearValues();

            string target = X.Get(fields, 0, "Self");
            string hand = X.Get(fields, 1, "Right hand");
            string weaponName = X.Get(fields, 2, "(pick a weapon)");

            GameObject prefab = null;
            // An unknown or missing name becomes a logged warning instead of an exception escaping
            // the coroutine; prefab then stays null and no unit is changed.
            try
            {
                var weapons = IDK.Main.weapons;
                if (weapons != null) weapons.TryGetValue(weaponName, out prefab);
                if (prefab == null)
                    throw new InvalidOperationException(
                        "Choose an available weapon with the Weapon button.");
            }
            catch (Exception e) { AcNodeFixes.Warn("Replace held weapon selection", e); }

            if (prefab != null)
            {
                // The set skips null and repeated units, so each unit is replaced at most once per
                // run.
                var replaced = new HashSet<Unit>();
                foreach (Unit target2 in HeldWeaponControl.Targets(connections, unit, target))
                {
                    if (target2 == null || !replaced.Add(target2)) continue;
                    // Each unit has its own try, so one failed replacement is logged and the
                    // remaining units are still handled.
                    try { HeldWeaponControl.Replace(target2, prefab, hand, pool); }
                    catch (Exception e) { AcNodeFixes.Warn("Replace held weapon", e); }
                }
            }
            // Reached even when no prefab was found, so the node chain still continues.
            yield return AcNodeFixes.Tail(savedNode, nodeRunner);
        }
    }

    [HarmonyPatch(typeof(WeaponHandler), "UseHands")]
    internal static class HeldWeaponFistScopePatch
    {
        static bool Prefix(WeaponHandler __instance)
        {
            // Returning false makes Harmony skip the original UseHands.
            return !HeldWeaponControl.SuppressFists(__instance);
        }
    }

    [HarmonyPatch(typeof(NodeBlueprint), "Spawn")]
    internal static class HeldWeaponDefaultsPatch
    {
        static void Postfix(NodeBlueprint __instance, Node __result)
        {
            if (__instance == null || __result == null) return;
            // Default i goes into field i of the spawned node; blueprints with other keys are left
            // unchanged.
            string[] defaults = __instance.key == "AACEXTRA_DROPHELDWEAPON"
                ? HeldWeaponControl.DropDefaults
                : __instance.key == "AACEXTRA_REPLACEHELDWEAPON"
                ? HeldWeaponControl.ReplaceDefaults
                : null;
            if (defaults == null) return;
            for (int i = 0; i < defaults.Length; i++)
                NodeFieldDefaults.Set(__result, i, defaults[i]);
        }
    }
}
