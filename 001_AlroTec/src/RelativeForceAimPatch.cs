/*
 * A Harmony prefix takes over RelativeForceNode.RunNode for enhanced CUSTOMFORCERELATIVE nodes
 * whose aim mode in fields[8] is not manual. It works out a direction for each target unit with
 * WorldForceAimPatch helpers, applies force through ForceCoreBridge, then fires output 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AlroTec.IntegratedForce;
using HarmonyLib;
using IDK;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    [HarmonyPatch(typeof(RelativeForceNode), "RunNode")]
    public static class RelativeForceAimPatch
    {
        private static bool Prefix(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner, ref IEnumerator __result)
        {
            if (!NodeVersions.IsEnhanced(savedNode, "CUSTOMFORCERELATIVE")) return true;
            // Nine fields are needed before the aim mode at index 8 can be read; shorter arrays
            // keep the game's own behaviour.
            if (fields == null || fields.Length < 9) return true;
            if (AimX.IsManual(fields[8])) return true;
            try
            {
                // Run is an iterator, so its body runs only when enumerated; this catch covers
                // only creating the enumerator, not applying the force.
                __result = Run(savedNode, unit, connections, fields, nodeRunner, fields[8], WorldForceAimPatch.ParseF(fields, 9));
                return false;
            }
            catch (Exception ex) { if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(ForceAim) RelativeForce 定向失败: " + ex.Message); return true; }
        }

        private static IEnumerator Run(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner, string aimMode, float aimOffset)
        {
            try
            {
                float amount = WorldForceAimPatch.Num(fields, 3, 2f);
                float duration = WorldForceAimPatch.Num(fields, 4, 1f);
                string forceMode = WorldForceAimPatch.Get(fields, 5, "Impulse (x body weight)");
                string partMode = WorldForceAimPatch.Get(fields, 6, "All (whole body)");
                Unit[] targets = ForceCoreBridge.TargetUnits(connections, unit);
                for (int i = 0; i < targets.Length; i++)
                {
                    Vector3 dir = WorldForceAimPatch.ResolveForTarget(aimMode, aimOffset, unit, targets[i], connections);
                    // Targets whose direction comes out near zero are skipped, and the loop goes
                    // on to the rest.
                    if (dir.sqrMagnitude < 1e-06f) continue;
                    ForceCoreBridge.Apply(targets[i], dir, partMode, amount, duration, forceMode);
                }
            }
            catch { }
            // Errors from reading fields or applying force are swallowed, and output 0 still
            // fires.
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }
}
