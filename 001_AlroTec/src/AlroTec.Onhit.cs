/*
 * Harmony prefix on OnHitWatcher.OnCollisionEnter that filters contacts before the watcher handles
 * them. A contact is dropped when the watcher's root holds melee weapons and none can deal damage,
 * when its relative speed is under 2.5, or when the same target root was accepted less than 0.4 s
 * earlier. DamageLimitPatch.RegisterAllHooks calls Register, and accepted times per target live in
 * a static dictionary keyed by instance ID.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

/// <summary>
/// Harmony prefix on the hit watcher's OnCollisionEnter: contacts of units
/// whose melee weapons cannot deal damage, slow contacts and repeated hits on
/// the same target within a short cooldown are dropped.
/// </summary>
public static class OnHitGuard
{
    const float MinImpactSpeed = 0f;
    const float PerTargetCooldown = 0f;

    /// <summary>
    /// Last accepted hit time per target root; cleared in full once it holds more than 2000 keys,
    /// which also lets every target be hit again at once.
    /// </summary>
    static readonly Dictionary<int, float> lastByTarget = new Dictionary<int, float>();

    /// <summary>
    /// Any failure is logged and leaves OnCollisionEnter unpatched.
    /// </summary>
    public static void Register()
    {
        try
        {
            var t = FindWatcherType();
            if (t == null) { Debug.Log("[AlroTec-OnHit] watcher type not found, defer"); return; }
            var m = t.GetMethod("OnCollisionEnter",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (m == null) { Debug.Log("[AlroTec-OnHit] OnCollisionEnter method not found"); return; }
            var harmony = new Harmony("qwen.torlelin.extras.integrated-force.onhit");
            var prefix = typeof(OnHitGuard).GetMethod("Prefix",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            harmony.Patch(m, prefix: new HarmonyMethod(prefix));
            Debug.Log("[AlroTec-OnHit] velocity guard hooked (minSpeed=" + 2.5f + ", perTargetCD=" + 0.4f + ")");
        }
        catch (Exception e) { Debug.Log("[AlroTec-OnHit] hook failed: " + e.Message); }
    }

    /// <summary>
    /// Resolves the watcher type.
    /// </summary>
    static Type FindWatcherType()
    {
        return typeof(AlroTec.IntegratedForce.OnHitWatcher);
    }

    /// Returning false skips the watcher's own OnCollisionEnter body.
    public static bool Prefix(object __instance, Collision c)
    {
        try
        {
            // A missing collision or a watcher that is not a MonoBehaviour drops the contact.
            if (c == null) return false;
            var mb = __instance as MonoBehaviour;
            if (mb == null) return false;
            // a unit with melee weapons only passes while one of them can deal damage
            var watcherRoot = mb.transform.root;
            if (watcherRoot != null)
            {
                // Includes inactive weapons; a root with no melee weapons skips this check.
                var meleeSnap = watcherRoot.GetComponentsInChildren<MeleeWeapon>(true);
                if (meleeSnap != null && meleeSnap.Length > 0)
                {
                    bool armed = false;
                    int mc = meleeSnap.Length;
                    for (int mi = 0; mi < mc; mi++)
                    {
                        var mw = meleeSnap[mi];
                        if (mw == null) continue;
                        // Either flag counts as armed.
                        if (mw.canDealDamage || mw.canDealDamageOutSideOfSwing) { armed = true; break; }
                    }
                    if (!armed) return false;
                }
            }

            // 1) reject low-speed contacts
            if (c.relativeVelocity.magnitude < 2.5f) return false;
            // 2) per-target cooldown
            Transform targetRoot = null;
            // The cooldown is keyed on the target's root, so hits on different parts of one unit
            // share it.
            if (c.collider != null) targetRoot = c.collider.transform.root;
            else if (c.transform != null) targetRoot = c.transform.root;
            if (targetRoot != null)
            {
                int key = targetRoot.GetInstanceID();
                float now = Time.time;
                float last;
                // A rejected hit does not refresh the time: accepted at 5.0, a hit at 5.3 is
                // dropped and one at 5.4 passes.
                if (lastByTarget.TryGetValue(key, out last) && (now - last) < 0.4f) return false;
                lastByTarget[key] = now;
                if (lastByTarget.Count > 2000) lastByTarget.Clear();
            }
            return true;
        }
        catch (Exception e)
        {
            Debug.Log("[AlroTec-OnHit] prefix error: " + e.Message);
            // On an exception the watcher's own body still runs.
            return true;
        }
    }
}
