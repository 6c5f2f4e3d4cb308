/*
 * Replaces the enhanced version of the make-unit-attack node with a coroutine that makes the
 * chosen units swing at once. The Harmony prefix checks the node version and the field count, then
 * hands back Run. Run reads the hand, angle mode, offset, spread and aim mode, resolves the target
 * units, and calls DoAttack for each before firing execution output 0. DoAttack works out a target
 * point and a swing direction, turns that direction around the unit's up axis, and calls Swing for
 * each chosen hand. Swing resets the cooldown, can lift the angle limit, attacks, and raises the
 * handler's attack-started event through reflection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;
using AlroTec.IntegratedForce;

namespace AlroTec
{
    /// <summary>
    /// Enhanced MakeUnitAttack: makes the target units attack with their weapons,
    /// but you can pick which hand(s) attack, ignore the angle check, and set a
    /// swing angle offset (deg) plus random spread.
    /// </summary>
    [HarmonyPatch(typeof(MakeUnitAttackNode), "RunNode")]
    public static class AttackDirectionPatch
    {
        /// <summary>
        /// Cached reflection handle for a static TargetUnits method on WorldForceNode; _tuReady
        /// marks the lookup as tried, so a missing method is not searched for again on later runs.
        /// </summary>
        static System.Reflection.MethodInfo _targetUnits;
        static bool _tuReady;
        /// <summary>
        /// Cached AttackStarted field of WeaponHandler, looked up on first use and guarded by
        /// _reflectReady in the same way.
        /// </summary>
        static FieldInfo _startedField;
        static bool _reflectReady;

        /// <summary>
        /// Returning true lets the game's own RunNode run, while returning false skips it so the
        /// game uses __result instead. Older node versions and nodes with fewer than four fields
        /// keep the stock behaviour.
        /// </summary>
        static bool Prefix(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner, ref IEnumerator __result)
        {
            if (!NodeVersions.IsEnhanced(savedNode, "MAKEUNITATTACK")) return true;
            if (fields == null || fields.Length < 4) return true;
            __result = Run(savedNode, unit, connections, fields, nodeRunner);
            return false;
        }

        static IEnumerator Run(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            string hand = Get(fields, 0, "Both hands");
            // Angle checks are skipped only when the field equals this exact dropdown text; any
            // other value keeps the check.
            bool ignoreAngle = Get(fields, 1, "Cooldown only (keep angle check)") == "Cooldown + angle (always swing)";
            // Spread is made positive so it works as a symmetric range; a field of "-15" gives a
            // jitter of ±15 degrees.
            float offset = Num(fields, 2, 0f), spread = Mathf.Abs(Num(fields, 3, 0f));
            string aimMode = Get(fields, 4, "Manual (use the values)");
            Vector3 aim = Vector3.zero;
            // When a non-manual aim mode resolves, its direction replaces each unit's own target
            // direction in DoAttack; if it fails, aim stays zero and each unit aims at its own
            // target.
            if (!AimX.IsManual(aimMode) && unit != null && AimX.TryAim(aimMode, unit, connections, unit.transform.position, out var a))
                aim = a;

            foreach (Unit u in TargetUnits(connections, unit)) DoAttack(u, hand, ignoreAngle, offset, spread, aim);
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }

        static string Get(string[] f, int i, string def)
        { return f == null || i >= f.Length || X.IsBlank(f[i]) ? def : f[i]; }
        /// <summary>
        /// Parsing uses the invariant culture, so "1.5" reads as one and a half whatever the system
        /// locale; missing or unparseable entries give the default.
        /// </summary>
        static float Num(string[] f, int i, float def)
        {
            if (f == null || i >= f.Length) return def;
            float v; return float.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }

        static Unit[] TargetUnits(List<Node.Connection> connections, Unit unit)
        {
            try
            {
                // The flag is set before the lookup, so even if GetMethod finds nothing, later
                // calls go straight to the fallback.
                if (!_tuReady) { _tuReady = true; _targetUnits = typeof(WorldForceNode).GetMethod("TargetUnits", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static); }
                if (_targetUnits != null)
                {
                    Unit[] arr = _targetUnits.Invoke(null, new object[] { connections, unit }) as Unit[];
                    if (arr != null) return arr;
                }
            }
            catch { }
            // With no usable reflected result, only the running unit attacks; with no unit the
            // array is empty and nothing swings.
            if (unit != null) return new Unit[] { unit };
            return new Unit[0];
        }

        static void DoAttack(Unit u, string hand, bool ignoreAngle, float offset, float spread, Vector3 aimOverride)
        {
            if (u == null || u.data == null) return;
            WeaponHandler wh = u.data.weaponHandler;
            if (wh == null) wh = u.WeaponHandler;
            if (wh == null) return;

            Rigidbody targetRig = null;
            Vector3 pos;
            DataHandler d = u.data.targetData;
            // With a live target the swing aims at its torso, or at its root if it has no torso;
            // otherwise it aims at a point two units ahead of the unit's forward object.
            if (d != null && d.unit != null) { pos = d.torso != null ? d.torso.position : d.unit.transform.position; targetRig = u.data.targetMainRig; }
            else { Transform f = u.data.characterForwardObject != null ? u.data.characterForwardObject : u.transform; pos = f.position + f.forward * 2f; }

            Vector3 dir = aimOverride.sqrMagnitude > 1e-6f ? aimOverride.normalized : pos - u.transform.position;   // default: toward the target
            // A zero-length direction, as when the target point sits on the unit, falls back to
            // world forward so that normalizing and rotating stay defined.
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
            else dir = dir.normalized;

            Vector3 up = u.data.torso != null ? u.data.torso.up : u.transform.up;
            if (up.sqrMagnitude < 0.0001f) up = Vector3.up;
            up = up.normalized;

            // turn the swing direction around the body's up axis by the chosen angle + random jitter
            float ang = offset;
            // Example: offset 30 with spread 10 gives an angle anywhere from 20 to 40 degrees;
            // offset 0 with no spread leaves the direction unchanged.
            if (spread > 0.001f) ang += UnityEngine.Random.Range(-spread, spread);
            if (Mathf.Abs(ang) > 1e-3f) dir = Quaternion.AngleAxis(ang, up) * dir;

            // Any hand value other than the two single-hand strings, including the default, swings
            // both weapons, left first.
            if (hand == "Left hand only") Swing(wh, wh.leftWeapon, WeaponHandler.ForceWeapon.Left, pos, targetRig, dir, ignoreAngle);
            else if (hand == "Right hand only") Swing(wh, wh.rightWeapon, WeaponHandler.ForceWeapon.Right, pos, targetRig, dir, ignoreAngle);
            else { Swing(wh, wh.leftWeapon, WeaponHandler.ForceWeapon.Left, pos, targetRig, dir, ignoreAngle); Swing(wh, wh.rightWeapon, WeaponHandler.ForceWeapon.Right, pos, targetRig, dir, ignoreAngle); }
        }

        static void Swing(WeaponHandler wh, Weapon w, WeaponHandler.ForceWeapon forceWeapon, Vector3 pos, Rigidbody targetRig, Vector3 dir, bool ignoreAngle)
        {
            if (w == null) return;
            w.internalCounter = w.internalCooldown;            // wait out the cool-down
            if (ignoreAngle)
            {
                // The finally block puts the original maxAngle back even if Attack throws, so the
                // 360-degree limit never stays on the weapon.
                float oldMax = w.maxAngle; w.maxAngle = 360f;  // no angle gating
                try { w.Attack(pos, targetRig, dir, false); } finally { w.maxAngle = oldMax; }
            }
            else w.Attack(pos, targetRig, dir, false);
            // The event fires after each swing, so in both-hands mode listeners get two calls, one
            // for each ForceWeapon value.
            RaiseAttackStarted(wh, pos, targetRig, dir, forceWeapon);
        }

        /// <summary>Direct Weapon.Attack calls do not raise WeaponHandler.AttackStarted by themselves,
        /// so it is invoked here through reflection.</summary>
        static void RaiseAttackStarted(WeaponHandler wh, Vector3 pos, Rigidbody targetRig, Vector3 dir, WeaponHandler.ForceWeapon forceWeapon)
        {
            try
            {
                Unit unit = wh.GetComponentInParent<Unit>();
                if (unit == null) return;
                if (!_reflectReady)
                {
                    _reflectReady = true;
                    _startedField = typeof(WeaponHandler).GetField("AttackStarted", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                if (_startedField == null) return;
                object eventValue = _startedField.GetValue(wh);
                if (eventValue == null) return;
                System.Reflection.MethodInfo invoke = eventValue.GetType().GetMethod("Invoke");
                if (invoke == null) return;
                // Arguments go in the order unit, target point, rigidbody, direction, hand; a null
                // delegate or any reflection failure is swallowed, and the swing itself still
                // stands.
                invoke.Invoke(eventValue, new object[] { unit, pos, targetRig, dir, forceWeapon });
            }
            catch { }
        }
    }
}
