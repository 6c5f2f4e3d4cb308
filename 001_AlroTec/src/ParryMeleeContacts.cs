/*
 * Holds parry bookkeeping for melee contacts. ParryMeleeState numbers contacts with a generation
 * counter and keeps a protection expiry time for each unit, and ParryMeleeCall saves a weapon's
 * damage and impact force so Restore can write them back.
 */
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    public sealed class ParryMeleeState : MonoBehaviour
    {
        internal int Generation;
        private readonly Dictionary<Unit, float> _protected = new Dictionary<Unit, float>();
        private float _nextLooseContact;

        internal int Version(bool hasSwing)
        {
            // Contacts without a swing share one generation per 0.12 unscaled seconds: a call at
            // 1.00 bumps it and one at 1.05 returns the same value, while a call at 1.13 bumps it
            // again.
            if (!hasSwing && Time.unscaledTime >= _nextLooseContact) { Generation++; _nextLooseContact = Time.unscaledTime + 0.12f; }
            return Generation;
        }
        internal bool Protects(Unit unit) { float until; return unit != null && _protected.TryGetValue(unit, out until) && Time.unscaledTime < until; }
        internal void Protect(Unit unit, float duration) { if (unit != null) _protected[unit] = Time.unscaledTime + duration; }
        internal void NewSwing() { Generation++; _protected.Clear(); }
        /// <summary>
        /// Zeroing the timer lets the first loose contact after pooling bump the generation at
        /// once.
        /// </summary>
        internal void ResetForPool() { NewSwing(); _nextLooseContact = 0; }
    }

    internal sealed class ParryMeleeCall
    {
        internal CollisionWeapon Weapon;
        internal float Damage;
        internal float Force;

        internal void Restore()
        {
            if (Weapon != null) { Weapon.damage = Damage; Weapon.onImpactForce = Force; }
        }
    }
}
