/*
 * Replaces a melee weapon's swing coroutine with a physics-driven stroke and can keep the weapon
 * at its end pose afterwards. Configure binds a weapon and registers its rigidbody in the static
 * ByBody map. The Harmony prefixes then send DoSwing to Run, block Attack while a swing is
 * running, and let OverrideHolding take over HoldingHandler.DoPID for that body. Run waits through
 * Windup, then pushes the weapon for SwingTime toward a locked or tracked point. Finish runs from
 * Run's finally block and after StopSwing. DisableControl unregisters the body when the owner,
 * unit or grip is lost, or when the component is disabled or destroyed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using TFBGames;
using UnityEngine;

namespace AlroTec
{
    public sealed class MeleeContinuation : MonoBehaviour
    {
        /// <summary>
        /// Maps a weapon rigidbody to its controller for the holding patch. An entry is removed
        /// only if it still points at the instance removing it.
        /// </summary>
        private static readonly Dictionary<Rigidbody, MeleeContinuation> ByBody = new Dictionary<Rigidbody, MeleeContinuation>();
        private MeleeWeapon _weapon;
        private AttackTuner _owner;
        private Unit _unit;
        private Holdable _holdable;
        private Rigidbody _body;
        private Transform _forcePoint;
        /// <summary>
        /// The carry pose is stored in body-relative space: position in torso space, directions in
        /// the character-forward frame. This lets it follow the unit as it moves.
        /// </summary>
        private Vector3 _carryPosition, _carryForward, _carryUp;
        /// <summary>
        /// While _striking is set, the holding PID is suppressed entirely. _carry means a finish
        /// pose was captured.
        /// </summary>
        private bool _carry, _striking;
        private float _nextWarning;
        private readonly WaitForFixedUpdate _fixed = new WaitForFixedUpdate();
        internal bool Active, Busy;
        internal float Windup = 0.06f, SwingTime = 0.22f, Prediction = 0.08f, Force = 1f;
        internal bool Track = true, KeepFinish = true;
        internal bool DebugSwing;

        internal void Configure(MeleeWeapon weapon, AttackTuner owner, float windup, float swing, string aim, float prediction, float force, bool keepFinish, bool debug)
        {
            _weapon = weapon;
            _owner = owner;
            _unit = owner.GetComponent<Unit>();
            _holdable = weapon.GetComponent<Holdable>();
            _body = weapon.GetComponent<Rigidbody>();
            ForcePoint point = weapon.GetComponentInChildren<ForcePoint>(true);
            _forcePoint = point != null ? point.transform : weapon.transform;
            Windup = windup; SwingTime = swing; Prediction = prediction; Force = force;
            Track = aim == "Track target"; KeepFinish = keepFinish; DebugSwing = debug;
            // Without a rigidbody the component stays inactive and disabled, and every patch falls
            // through to the original game code.
            Active = _body != null; enabled = Active;
            if (Active) ByBody[_body] = this;
        }

        internal void DisableControl()
        {
            Active = false;
            if (Busy && _weapon != null) _weapon.StopSwing();
            Busy = _striking = _carry = false;
            // The object cast tests the plain reference, so an entry keyed by a body Unity already
            // destroyed is still looked up and removed.
            if ((object)_body != null && ByBody.ContainsKey(_body) && ByBody[_body] == this) ByBody.Remove(_body);
            enabled = false;
        }

        /// <summary>
        /// A swing may proceed only while the weapon belongs to the same living unit, and that unit
        /// has at least 0.7 ragdoll control. If the weapon is holdable, it must still be held.
        /// </summary>
        private bool Live()
        {
            DataHandler data = _weapon != null ? _weapon.connectedData : null;
            return Active && _owner != null && _owner.enabled && _body != null && _weapon != null &&
                   data != null && data.unit == _unit && !data.Dead && data.ragdollControl >= 0.7f &&
                   (_holdable == null || _holdable.held);
        }

        private void CaptureCarry()
        {
            DataHandler data = _weapon.connectedData;
            if (data == null || data.torso == null || data.characterForwardObject == null) { _carry = false; return; }
            _carryPosition = data.torso.InverseTransformPoint(_body.position);
            _carryForward = data.characterForwardObject.InverseTransformDirection(_body.rotation * Vector3.forward);
            _carryUp = data.characterForwardObject.InverseTransformDirection(_body.rotation * Vector3.up);
            _carry = true;
        }

        /// <summary>
        /// Returns true to skip the original DoPID. During the strike no holding force is applied,
        /// so only the stroke moves the weapon. With a carry pose, it pulls the weapon toward the
        /// stored pose, scaled by muscle control.
        /// </summary>
        internal static bool OverrideHolding(HoldingHandler handler, PidDataInstance pid, float multiplier)
        {
            MeleeContinuation active;
            if (pid == null || pid.rig == null || !ByBody.TryGetValue(pid.rig, out active) || active == null || !active.Live()) return false;
            if (active._striking) return true;
            if (!active._carry) return false;
            DataHandler data = active._weapon.connectedData;
            float force = multiplier * data.muscleControl;
            handler.AddForce(pid, data.torso.TransformPoint(active._carryPosition), force * pid.holdingForceMultiplier);
            handler.AddTorque(pid, data.characterForwardObject.TransformDirection(active._carryForward), force * pid.holdingTorqueMultiplier);
            handler.AddTorqueUp(pid, data.characterForwardObject.TransformDirection(active._carryUp), force * pid.holdingTorqueMultiplier);
            return true;
        }

        /// <summary>
        /// Tracking aims at the target's position plus the original hit offset, led by velocity ×
        /// Prediction and clamped to 5 units. For example, a velocity of 10 with Prediction 0.08
        /// leads by 0.8, while a velocity of 100 would give 8 and is cut to 5.
        /// </summary>
        private Vector3 TargetPoint(Vector3 initial, Rigidbody target, Vector3 offset)
        {
            Vector3 point = Track && target != null ? target.position + offset : initial;
            if (Track && target != null && Prediction > 0f && EffectObjectX.IsFinite(target.velocity))
                point += Vector3.ClampMagnitude(target.velocity * Prediction, 5f);
            return point;
        }

        internal IEnumerator Run(Vector3 initial, Rigidbody target)
        {
            if (!Live()) yield break;
            // Forces cannot move a kinematic or position-frozen body. The warning is throttled to
            // once every 2 unscaled seconds.
            if (_body.isKinematic || (_body.constraints & RigidbodyConstraints.FreezePosition) == RigidbodyConstraints.FreezePosition)
            {
                if (Time.unscaledTime >= _nextWarning) { NodeToolX.Warn("Continue swing blocked: weapon body is kinematic or position-frozen."); _nextWarning = Time.unscaledTime + 2f; }
                yield break;
            }
            Busy = true;
            _weapon.isSwinging = true; _weapon.sinceSwing = 0f; _weapon.canDealDamage = _weapon.canDealDamageOutSideOfSwing;
            CaptureCarry();
            // The offset keeps the aimed point at the same spot on the target as it moves.
            Vector3 offset = target != null ? initial - target.position : Vector3.zero;
            Vector3 locked = TargetPoint(initial, target, offset) - _forcePoint.position;
            // A zero-length direction cannot be normalized, so the weapon's forward is used
            // instead.
            if (locked.sqrMagnitude < 0.000001f) locked = _weapon.transform.forward;
            locked.Normalize();
            bool completed = false, announced = false;
            float windup = Windup, duration = SwingTime;
            Vector3 started = _body.position;
            if (DebugSwing) LogSwing("Continue swing started: weapon=" + _weapon.name + " position=" + started + " windup=" + windup + " duration=" + duration + " track=" + Track);
            try
            {
                if (_weapon.swingAction != null) _weapon.swingAction();
                // The windup stops early if Live fails. The check after the loop then exits
                // without striking.
                for (float e = 0f; e < windup && Live();) { yield return TickYield(); e += Time.deltaTime; _weapon.sinceSwing = e; }
                if (!Live()) yield break;
                _striking = true; _weapon.canDealDamage = true;
                DataHandler weaponData = _weapon.connectedData;
                Transform strokeReference = weaponData.torso;
                // The stroke origin is frozen in torso space at strike start. Aim is then measured
                // from a point that moves with the body, not with the swinging weapon.
                Vector3 strokeOrigin = strokeReference != null ? strokeReference.InverseTransformPoint(_forcePoint.position) : _forcePoint.position;
                if (_holdable != null) _holdable.ReduceHoldable(duration);
                for (float e = 0f; e < duration && Live();)
                {
                    Vector3 origin = strokeReference != null ? strokeReference.TransformPoint(strokeOrigin) : strokeOrigin;
                    Vector3 aim = Track ? TargetPoint(initial, target, offset) - origin : locked;
                    if (aim.sqrMagnitude < 0.000001f) aim = locked;
                    aim.Normalize();
                    _weapon.SetSpecificSwingDirection(aim);
                    // WasAttacked is reported once per swing, on the first strike step.
                    if (!announced)
                    {
                        announced = true;
                        Unit hit = target != null ? target.GetComponentInParent<Unit>() : null; DataHandler d = _weapon.connectedData;
                        if (hit != null && d.mainRig != null) hit.WasAttacked(_body, d.mainRig);
                    }
                    float delta = Mathf.Max(0.0001f, Time.deltaTime);
                    // Progress is taken at the middle of the step, and the sine makes force peak
                    // mid-swing. For example, duration 0.22, e 0.1 and delta 0.02 give progress
                    // 0.5 and bell 1.
                    float progress = Mathf.Clamp01((e + delta * 0.5f) / duration);
                    float bell = Mathf.Sin(Mathf.PI * progress);
                    // An attackSpeedM of 1 gives (2 + 1) × 0.33 = 0.99.
                    float attackPower = (2f + _weapon.attackSpeedM) * 0.33f;
                    Vector3 impulse = FixedTimeStepService.SmallForceCoefficient * _weapon.curveForce * Force * bell * attackPower * delta * aim;
                    if (EffectObjectX.IsFinite(impulse))
                    {
                        _body.AddForceAtPosition(impulse, _forcePoint.position, ForceMode.Acceleration);
                        // Extra rigs get the impulse scaled by their multiplier, with the
                        // small-force coefficient applied once more.
                        if (_weapon.additionalRigs != null) foreach (RigidbodyWithMultiplier extra in _weapon.additionalRigs) if (extra != null && extra.rig != null) extra.rig.AddForce(FixedTimeStepService.SmallForceCoefficient * extra.multiplier * impulse, ForceMode.Acceleration);
                    }
                    // sinceSwing keeps counting on from the windup, so it measures time since the
                    // swing began.
                    yield return TickYield(); e += Time.deltaTime; _weapon.sinceSwing = windup + e;
                }
                // A stroke counts as completed only if the weapon is still live when the duration
                // ends.
                completed = Live();
            }
            finally
            {
                // The finally block also runs on yield break or when the coroutine is stopped, so
                // swing flags are always reset.
                Finish(completed);
                if (DebugSwing && _body != null) LogSwing("Continue swing finished: weapon=" + _weapon.name + " completed=" + completed + " displacement=" + Vector3.Distance(started, _body.position).ToString("0.###"));
            }
        }

        private static void LogSwing(string text) { if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogInfo("(Attack tuning) " + text); }
        /// <summary>
        /// With a fixed step under 0.025 s it yields null, meaning the next frame; otherwise it
        /// waits for the next fixed update.
        /// </summary>
        private object TickYield() { return Time.fixedDeltaTime < 0.025f ? null : _fixed; }

        internal void Finish(bool completed)
        {
            Busy = _striking = false;
            if (_weapon != null)
            {
                _weapon.isSwinging = false; _weapon.canDealDamage = _weapon.canDealDamageOutSideOfSwing;
                // A finish pose is kept only after a completed swing with KeepFinish set. Any
                // other ending drops the carry hold.
                if (completed && KeepFinish && Active && _body != null) CaptureCarry(); else _carry = false;
            }
        }

        void Update()
        {
            if (!Active) return;
            DataHandler data = _weapon != null ? _weapon.connectedData : null;
            // Losing the owner, unit or grip disables control for good. A merely non-live state,
            // such as low ragdoll control, only stops the current swing and drops the carry.
            if (_owner == null || !_owner.enabled || _weapon == null || data == null || data.Dead || data.unit != _unit || (_holdable != null && !_holdable.held)) { DisableControl(); return; }
            if (!Live()) { if (Busy) _weapon.StopSwing(); _carry = false; }
        }
        void OnDisable() { DisableControl(); }
        void OnDestroy() { DisableControl(); }
    }

    [HarmonyPatch(typeof(MeleeWeapon), "Attack")]
    public static class ContinueSwingRestartPatch
    {
        /// <summary>
        /// Returning false skips the game's Attack while a controlled swing is running, so a new
        /// swing can't restart over it.
        /// </summary>
        static bool Prefix(MeleeWeapon __instance)
        {
            MeleeContinuation active = __instance.GetComponent<MeleeContinuation>();
            return active == null || !active.Active || (!active.Busy && !__instance.isSwinging);
        }
    }

    [HarmonyPatch(typeof(MeleeWeapon), "DoSwing")]
    public static class ContinueSwingRoutinePatch
    {
        /// <summary>
        /// For active controllers, the game's swing coroutine is replaced by Run with the same
        /// target point and rigidbody.
        /// </summary>
        static bool Prefix(MeleeWeapon __instance, Vector3 target, Rigidbody targetRig, ref IEnumerator __result)
        {
            MeleeContinuation active = __instance.GetComponent<MeleeContinuation>();
            if (active == null || !active.Active) return true;
            __result = active.Run(target, targetRig);
            return false;
        }
    }

    [HarmonyPatch(typeof(MeleeWeapon), "StopSwing")]
    public static class ContinueSwingStopPatch
    {
        static void Postfix(MeleeWeapon __instance)
        {
            MeleeContinuation active = __instance.GetComponent<MeleeContinuation>();
            if (active != null) active.Finish(false);
        }
    }

    [HarmonyPatch(typeof(HoldingHandler), "DoPID")]
    public static class ContinueSwingHoldingPatch
    {
        /// <summary>
        /// The original DoPID runs only when OverrideHolding did not handle this PID.
        /// </summary>
        static bool Prefix(HoldingHandler __instance, PidDataInstance pidData, float multiplier)
        {
            return !MeleeContinuation.OverrideHolding(__instance, pidData, multiplier);
        }
    }
}
