/*
 * Implements range triggers and two legacy behaviour nodes. A trigger node's StartFrame binds one
 * ExtraRangeWatch per node on the runner's GameObject. Each frame the watch measures the distance
 * between the owner's main rig and its main target's main rig. Legacy binds feed RangeState, which
 * fires while a condition holds, optionally every interval. Other binds feed RangeCrossingState,
 * which fires on entering or leaving range with a cooldown. A fire starts the node's tail
 * coroutine on the runner. LegacyAbsoluteForceNode applies velocity changes to linked rigidbodies,
 * and LegacyStopMovementNode stops linked units from walking for a time.
 */
using System.Collections;
using System.Collections.Generic;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    public sealed class RangeState
    {
        public bool Active;
        public int Target;
        public float Next;

        /// <summary>
        /// Fires once when the condition first holds for a target, but only if immediate is set. If
        /// periodic is set it then fires every interval while the condition stays true.
        /// </summary>
        public bool Tick(
            int target,
            bool valid,
            bool condition,
            float now,
            float interval,
            bool immediate,
            bool periodic)
        {
            // Losing the target disarms the state and forgets the target.
            if (!valid) { Active = false; Target = 0; return false; }
            // A new target disarms the state, so it is treated as a fresh entry.
            if (Target != target) { Active = false; Target = target; }
            if (!condition) { Active = false; return false; }
            // First frame the condition holds: arms the timer and returns only the immediate flag.
            if (!Active)
            {
                Active = true;
                Next = now + interval;
                return immediate;
            }
            // The next time is set from now, not the previous Next. With interval 2 and entry at
            // 10, it fires at 12 or the first frame after, then schedules 2 seconds from that
            // frame.
            if (!periodic || interval <= 0f || now < Next) return false;
            Next = now + interval;
            return true;
        }
    }

    public sealed class ExtraRangeWatch : MonoBehaviour
    {
        /// <summary>
        /// Set by Bind; losing any of Node, Runner or Owner makes Update destroy the watch.
        /// </summary>
        internal SavedNode Node;
        internal NodeRunner Runner;
        internal Unit Owner;
        internal string[] Fields;
        internal bool Legacy;
        readonly RangeState _state = new RangeState();
        readonly RangeCrossingState _crossing = new RangeCrossingState();

        void Update()
        {
            if (Node == null || Runner == null || Owner == null)
            {
                UnityEngine.Object.Destroy(this);
                return;
            }
            Unit target = AimX.MainTargetUnit(Owner);
            bool valid = target != null && target.data != null &&
                target.data.mainRig != null && Owner.data != null &&
                Owner.data.mainRig != null;
            // Field 0 is the range, default 5, clamped at zero.
            float distance = Mathf.Max(
                0f,
                EffectObjectX.Finite(X.Num(Fields, 0, 5f), 5f));
            // Squared comparison: a range of 5 counts the target inside at squared distance 25 or
            // less.
            bool inside = valid && (target.data.mainRig.position -
                Owner.data.mainRig.position).sqrMagnitude <=
                distance * distance;
            bool fire = false;
            if (Legacy)
            {
                // Legacy fields: 3 picks "In range" or "Out of range", and 1 is the repeat
                // interval. It fires at once on entry when field 2 is "Force on enter" or the raw
                // interval is 0 or less, so a zero interval still fires once per entry.
                fire = _state.Tick(
                    valid ? target.GetInstanceID() : 0,
                    valid,
                    X.Get(Fields, 3, "In range") == "Out of range"
                        ? !inside
                        : inside,
                    Time.time,
                    Mathf.Max(
                        0f,
                        EffectObjectX.Finite(X.Num(Fields, 1, 0f), 0f)),
                    X.Get(Fields, 2, "") == "Force on enter" ||
                        X.Num(Fields, 1, 0f) <= 0f,
                    true);
            }
            else
            {
                // Crossing fields: 1 is the mode (default "Enter") and 2 is the cooldown in
                // seconds.
                fire = _crossing.Tick(
                    valid ? target.GetInstanceID() : 0,
                    valid,
                    inside,
                    Time.time,
                    Mathf.Max(
                        0f,
                        EffectObjectX.Finite(X.Num(Fields, 2, 0f), 0f)),
                    X.Get(Fields, 1, "Enter"));
            }
            // StartCoroutine needs an active and enabled runner, so fires are dropped while it is
            // disabled.
            if (fire && Runner.isActiveAndEnabled)
                Runner.StartCoroutine(AcNodeFixes.Tail(Node, Runner));
        }

        /// <summary>
        /// Keeps one watch per node per runner. A rebind updates owner, fields and mode but keeps
        /// the existing state objects, so timers and last samples carry over.
        /// </summary>
        internal static void Bind(
            SavedNode node,
            Unit owner,
            string[] fields,
            NodeRunner runner,
            bool legacy)
        {
            if (node == null || owner == null || runner == null) return;
            foreach (ExtraRangeWatch existing in
                runner.GetComponents<ExtraRangeWatch>())
            {
                if (existing.Node != node) continue;
                existing.Owner = owner;
                existing.Fields = fields;
                existing.Legacy = legacy;
                return;
            }
            ExtraRangeWatch watch = runner.gameObject.AddComponent<
                ExtraRangeWatch>();
            watch.Node = node;
            watch.Runner = runner;
            watch.Owner = owner;
            watch.Fields = fields;
            watch.Legacy = legacy;
        }
    }

    public sealed class RangeCrossingState
    {
        /// <summary>
        /// Until a sample is known, a first inside sample counts as entering.
        /// </summary>
        bool _known;
        bool _inside;
        int _target;
        float _next;

        public bool Tick(
            int target,
            bool valid,
            bool inside,
            float now,
            float cooldown,
            string mode)
        {
            // Without a valid target everything resets, including the cooldown.
            if (!valid)
            {
                _known = false;
                _inside = false;
                _target = 0;
                _next = 0f;
                return false;
            }
            // A new target forgets the last sample and the cooldown.
            if (_target != target)
            {
                _known = false;
                _inside = false;
                _next = 0f;
            }
            bool enter = inside && (!_known || !_inside);
            // An exit needs a known previous inside sample.
            bool exit = _known && _inside && !inside;
            // "Enter or exit" fires on both; "Exit" fires on exit; any other mode fires on enter
            // only.
            bool wanted = mode == "Enter or exit" ? enter || exit
                : mode == "Exit" ? exit : enter;
            // Edges during the cooldown are dropped, not queued, because _inside is stored anyway.
            // With a cooldown of 1 and an entry at 3, an exit at 3.5 and re-entry at 3.8 do not
            // fire.
            bool fire = wanted && now >= _next;
            _known = true;
            _target = target;
            _inside = inside;
            if (fire) _next = now + cooldown;
            return fire;
        }
    }

    public sealed class LegacyRangeNode : ITriggerNode
    {
        /// <summary>
        /// Empty: all per-frame work is in the ExtraRangeWatch bound at start.
        /// </summary>
        public override void EveryFrame(
            SavedNode n,
            Unit u,
            List<Node.Connection> c,
            string[] f,
            NodeRunner r) {}

        public override void StartFrame(
            SavedNode n,
            Unit u,
            List<Node.Connection> c,
            string[] f,
            NodeRunner r) => ExtraRangeWatch.Bind(n, u, f, r, true);
    }

    public sealed class RangeEventNode : ITriggerNode
    {
        public override void EveryFrame(
            SavedNode n,
            Unit u,
            List<Node.Connection> c,
            string[] f,
            NodeRunner r) {}

        public override void StartFrame(
            SavedNode n,
            Unit u,
            List<Node.Connection> c,
            string[] f,
            NodeRunner r) => ExtraRangeWatch.Bind(n, u, f, r, false);
    }

    public sealed class LegacyAbsoluteForceNode : IBehaviorNode
    {
        public override IEnumerator RunNode(
            SavedNode n,
            Unit u,
            List<Node.Connection> c,
            string[] f,
            NodeRunner r)
        {
            // World axes are used when the caster has no main rig.
            Vector3 forward = Vector3.forward;
            Vector3 up = Vector3.up;
            Vector3 right = Vector3.right;
            if (u != null && u.data != null && u.data.mainRig != null)
            {
                Transform t = u.data.mainRig.transform;
                forward = t.forward;
                up = t.up;
                right = t.right;
            }
            foreach (Rigidbody rb in AcNodeFixes.Input<Rigidbody>(c, u,
                NodeBlueprint.ConnectionType.Rigidbody))
            {
                if (rb == null) continue;
                // Defaults to the caster's forward; field 3 set to anything but "Don't" aims at
                // the main target of the unit owning this rigidbody.
                Vector3 direction = forward;
                Unit target = AimX.MainTargetUnit(
                    rb.GetComponentInParent<Unit>());
                if (X.Get(f, 3, "Don't") != "Don't" && target != null &&
                    target.data != null && target.data.mainRig != null)
                    direction = (target.data.mainRig.position -
                        rb.position).normalized;
                // Fields 0–2 give forward, up and right amounts scaled by 10. VelocityChange
                // ignores mass, so field 0 = 2 adds 20 units/s.
                rb.AddForce(
                    (direction * X.Num(f, 0, 0f) + up * X.Num(f, 1, 0f) +
                        right * X.Num(f, 2, 0f)) * 10f,
                    ForceMode.VelocityChange);
            }
            yield return AcNodeFixes.Tail(n, r);
        }
    }

    public sealed class LegacyStopMovementNode : IBehaviorNode
    {
        public override IEnumerator RunNode(
            SavedNode n,
            Unit u,
            List<Node.Connection> c,
            string[] f,
            NodeRunner r)
        {
            foreach (Unit target in AcNodeFixes.Units(c, u))
            {
                if (target == null) continue;
                // Each run adds a new UnitDontWalkFor component, with field 0 seconds clamped at
                // zero.
                var stop = target.gameObject.AddComponent<
                    UnitDontWalkFor>();
                stop.time = Mathf.Max(0f, X.Num(f, 0, 0f));
                stop.Go();
            }
            yield return AcNodeFixes.Tail(n, r);
        }
    }
}
