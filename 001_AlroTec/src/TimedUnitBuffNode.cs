/*
 * For each living connected unit, a TimedUnitBuffLease heals by a share of maximum health and
 * raises weapon, movement and attack speed multipliers by that same share. The lease undoes the
 * raises when time runs out, the unit dies or the component is disabled. The node reads duration,
 * percentage and scope from its fields.
 */
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    // Applies temporary combat multipliers and a healing amount based on maximum health. Action nodes return immediately,
    // so the expiry lives on the unit and is independent of the ability sequence that triggered it.
    public sealed class TimedUnitBuffNode : IDK.NodeScripts.IBehaviorNode
    {
        public override IEnumerator RunNode(IDK.SavedNode savedNode, Unit unit, List<IDK.Node.Connection> connections, string[] fields, IDK.NodeRunner nodeRunner)
        {
            // Fields are the duration in seconds (default 1, at most 86400), the percentage
            // (default 10, limited to 0–10000, so 10 gives a ratio of 0.1) and the scope (default
            // All).
            float duration = Mathf.Clamp(EffectObjectX.Finite(X.Num(fields, 0, 1f), 1f), 0f, 86400f);
            float ratio = Mathf.Clamp(EffectObjectX.Finite(X.Num(fields, 1, 10f), 10f), 0f, 10000f) / 100f;
            string scope = X.Get(fields, 2, "All");
            foreach (Unit target in AcNodeFixes.Units(connections, unit))
            {
                if (target == null || target.data == null || target.data.Dead) continue;
                TimedUnitBuffLease lease = null;
                // Each run adds a separate lease, so buffs stack; a failure inside Apply releases
                // the lease, undoing the raises it recorded so far.
                try { lease = target.gameObject.AddComponent<TimedUnitBuffLease>(); lease.Apply(target, ratio, duration, scope); }
                catch (System.Exception error) { if (lease != null) lease.Release(); AcNodeFixes.Warn("Timed unit buff", error); }
            }
            yield return AcNodeFixes.Tail(savedNode, nodeRunner);
        }
    }

    public sealed class TimedUnitBuffLease : MonoBehaviour
    {
        /// <summary>
        /// Each lease records the exact amount it added, so Restore subtracts only that and leaves
        /// other leases' additions intact.
        /// </summary>
        private struct WeaponDelta { internal Weapon Weapon; internal float Delta; }
        private readonly List<WeaponDelta> _weapons = new List<WeaponDelta>();
        private Unit _unit;
        private MovementHandler _movement;
        private float _movementDelta;
        private float _attackDelta;
        private float _until;
        private bool _released;

        internal void Apply(Unit target, float ratio, float duration, string mode)
        {
            _unit = target;
            _until = Time.time + duration;
            if (ratio <= 0f) { Release(); return; }
            if (mode == "All" || mode == "Heal only")
                target.data.health = Mathf.Max(target.data.health, Mathf.Min(target.data.maxHealth, target.data.health + target.data.maxHealth * ratio));
            // A zero duration or heal-only scope leaves nothing to undo, so the lease ends at
            // once.
            if (duration <= 0f || mode == "Heal only") { Release(); return; }
            if (mode == "All" || mode == "Increase damage")
                foreach (Weapon weapon in target.GetComponentsInChildren<Weapon>())
                    if (weapon != null)
                    {
                        // Deltas come from the current multiplier, so stacked leases compound: two
                        // 10% leases on 1.0 add 0.1 and then 0.11, reaching 1.21.
                        float delta = EffectObjectX.Finite(weapon.levelMultiplier * ratio, 0f);
                        _weapons.Add(new WeaponDelta { Weapon = weapon, Delta = delta });
                        weapon.levelMultiplier += delta;
                    }
            if (mode == "All" || mode == "Speed up")
            {
                _movement = target.GetComponentInChildren<MovementHandler>();
                if (_movement != null)
                {
                    _movementDelta = EffectObjectX.Finite(_movement.multiplier * ratio, 0f);
                    _movement.multiplier += _movementDelta;
                }
            }
            if (mode == "All" || mode == "Speed up attacks")
            {
                _attackDelta = EffectObjectX.Finite(target.attackSpeedMultiplier * ratio, 0f);
                target.AddAttackSpeed(_attackDelta);
            }
        }

        internal void Release()
        {
            Restore();
            Destroy(this);
        }

        private void Restore()
        {
            // Guards against undoing twice, since Release, OnDisable and OnDestroy can all reach
            // here.
            if (_released) return;
            _released = true;
            foreach (WeaponDelta entry in _weapons)
                if (entry.Weapon != null) entry.Weapon.levelMultiplier -= entry.Delta;
            _weapons.Clear();
            if (_movement != null) _movement.multiplier -= _movementDelta;
            if (_unit != null && _attackDelta != 0f) { try { _unit.AddAttackSpeed(-_attackDelta); } catch (System.Exception error) { AcNodeFixes.Warn("Release attack speed buff", error); } }
        }

        private void Update()
        {
            // Expiry uses scaled game time, so slowing or pausing time stretches the buff.
            if (Time.time >= _until || _unit == null || _unit.data == null || _unit.data.Dead) Release();
        }

        /// <summary>
        /// Disabling the object ends the buff for good rather than letting it resume when
        /// re-enabled.
        /// </summary>
        private void OnDisable() { Release(); }
        private void OnDestroy() { Restore(); }
    }
}
