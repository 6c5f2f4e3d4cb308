/*
 * Drives rigidbodies or transforms at a steered linear or angular velocity from two behaviour
 * nodes. The nodes read their fields and pass them to MotionNodeRun.Execute. Execute resolves
 * target groups through MotionPick, builds one MotionJob per group and hands each to the
 * MotionRuntime singleton. The runtime ends any overlapping job, calls Begin, and then advances
 * every job in FixedUpdate until its duration ends, its target or runner is gone, or a Stop node
 * with the same key finishes it. Jobs that pause muscles share a static per-unit lease, so muscle
 * control comes back only when the last such job on that unit ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    /// <summary>
    /// Holds the dropdown option lists for both nodes and turns a node's Target and Body part
    /// choice into MotionGroups.
    /// </summary>
    internal static class MotionPick
    {
        /// <summary>
        /// The first entry equals the fallback that LinearMotionNode reads for field 2. Other code
        /// matches these strings literally, so renaming one silently changes which branch of Groups
        /// runs.
        /// </summary>
        internal static readonly string[] LinearParts = {
            "Whole unit", "Main body", "Torso", "Head", "Hip", "Right Arm",
            "Left Arm", "Right Hand", "Left Hand", "Right Knee", "Left Knee",
            "Right Foot", "Left Foot", "Right weapon", "Left weapon" };
        /// <summary>
        /// The order differs from LinearParts so that "Main body", the fallback AngularMotionNode
        /// reads for field 2, comes first.
        /// </summary>
        internal static readonly string[] AngularParts = {
            "Main body", "Whole unit", "Torso", "Head", "Hip", "Right Arm", "Left Arm",
            "Right Hand", "Left Hand", "Right Knee", "Left Knee", "Right Foot", "Left Foot",
            "Right weapon", "Left weapon" };
        /// <summary>
        /// The spaces are matched by prefix ("Character", "Main target", "Unit input") and by the
        /// suffix "live". Any new name must keep those fragments to get the intended frame and
        /// per-step recomputation.
        /// </summary>
        internal static readonly string[] Spaces = {
            "Character at start", "Character live", "World", "Object live",
            "Main target at start", "Main target live", "Unit input at start", "Unit input live" };
        /// <summary>
        /// Passed unchanged as the Curve string to MotionMath.Envelope.
        /// </summary>
        internal static readonly string[] Curves = { "Constant", "Ease in", "Ease out", "Ease in and out" };
        /// <summary>
        /// Finish compares the End value against the last two strings exactly. Any other value,
        /// including the first, is handled as a stop.
        /// </summary>
        internal static readonly string[] Ends = {
            "Stop controlled motion", "Keep velocity", "Restore starting velocity" };
        /// <summary>
        /// Execute checks only for "Wait until finished". Every other value lets the node continue
        /// at once.
        /// </summary>
        internal static readonly string[] Flows = { "Continue immediately", "Wait until finished" };
        /// <summary>
        /// The node turns on muscle pausing only for the exact second string.
        /// </summary>
        internal static readonly string[] Posing = { "Keep auto posing", "Pause muscles while running" };

        /// <summary>
        /// Builds one group per picked target. In "GameObject input" mode, the object's own
        /// Rigidbody, if any, is both reference and only body, with no kinematic check. Without a
        /// Rigidbody the body list is empty, and Step then moves the Transform directly. Other
        /// targets must resolve to a Unit, whose part picks a dynamic reference body.
        /// </summary>
        internal static List<MotionGroup> Groups(string mode, string part,
            List<global::IDK.Node.Connection> connections, Unit caster)
        {
            var groups = new List<MotionGroup>();
            foreach (var target in NodeToolX.Pick(mode, connections, caster)) {
                if (mode == "GameObject input") {
                    var rb = target.GetComponent<Rigidbody>();
                    groups.Add(new MotionGroup { Target = target, Unit = null,
                        Transform = target.transform, Reference = rb,
                        Bodies = rb != null ? new[] { rb } : new Rigidbody[0] });
                    continue;
                }
                var unit = NodeToolX.UnitOf(target);
                // Targets that are not units, or have no data, are skipped without a warning.
                if (unit == null || unit.data == null) continue;
                var data = unit.data;
                var bodies = new List<Rigidbody>();
                Rigidbody reference = null;
                if (part == "Whole unit") {
                    // The search includes inactive children, but the filter keeps only active,
                    // non-kinematic bodies.
                    foreach (var rb in unit.GetComponentsInChildren<Rigidbody>(true))
                        if (rb != null && !rb.isKinematic && rb.gameObject.activeInHierarchy) bodies.Add(rb);
                    reference = data.mainRig;
                } else if (part == "Main body") {
                    reference = data.mainRig;
                } else if (part == "Hip") {
                    reference = data.hip;
                } else if (part == "Right weapon" || part == "Left weapon") {
                    // The weapon handler from the unit's data is preferred, and the Unit's own
                    // handler is the fallback.
                    var weapons = data.weaponHandler != null ? data.weaponHandler : unit.WeaponHandler;
                    var weapon = weapons == null ? null : part == "Right weapon"
                        ? weapons.rightWeapon : weapons.leftWeapon;
                    // A weapon's own rigidbody field wins. Otherwise the Rigidbody on the weapon
                    // object is used.
                    if (weapon != null) reference = weapon.rigidbody != null
                            ? weapon.rigidbody : weapon.GetComponent<Rigidbody>();
                } else {
                    Transform point = null;
                    switch (part) {
                    case "Torso": point = data.torso; break;
                    case "Head": point = data.head; break;
                    case "Right Arm": point = data.rightArm; break;
                    case "Left Arm": point = data.leftArm; break;
                    case "Right Hand": point = data.rightHand; break;
                    case "Left Hand": point = data.leftHand; break;
                    case "Right Knee": point = data.legRight; break;
                    case "Left Knee": point = data.legLeft; break;
                    case "Right Foot": point = data.footRight; break;
                    case "Left Foot": point = data.footLeft; break;
                    }
                    if (point != null) reference = point.GetComponent<Rigidbody>();
                }
                // Groups for units always start with a dynamic reference. A missing or kinematic
                // part is warned about and skipped instead of being moved as a transform.
                if (reference == null || reference.isKinematic) {
                    NodeToolX.Warn("Motion: no dynamic Rigidbody for " + unit.name + " / " + part);
                    continue;
                }
                // A part is one exact body. Whole unit is the collected bundle plus the main
                // body reference.
                if (part != "Whole unit") bodies.Add(reference);
                // For "Whole unit" the main rig may have been left out of the collected list, for
                // example when it is inactive in the hierarchy, so it is added to keep the
                // reference among the bodies that Step and Finish change.
                if (!bodies.Contains(reference)) bodies.Add(reference);
                groups.Add(new MotionGroup { Target = target, Unit = unit,
                    Transform = reference.transform,
                    Reference = reference, Bodies = bodies.ToArray() });
            }
            return groups;
        }
    }

    /// <summary>
    /// Count is the number of running jobs that paused one unit's muscles. Original is the
    /// muscleControl value seen when the first of them began, and it is written back when Count
    /// drops to zero.
    /// </summary>
    internal sealed class MuscleLease { internal int Count; internal float Original; }

    /// <summary>
    /// One running motion on one group. The node fills its public fields, Begin takes the starting
    /// snapshot, Step runs once per fixed update, and Finish ends it once.
    /// </summary>
    internal sealed class MotionJob
    {
        internal MotionGroup Group;
        internal global::IDK.NodeRunner Runner;
        internal Unit Caster;
        internal string Key, Space, Curve, End;
        internal Vector3 Vector;
        /// <summary>
        /// FrozenDirection is the world direction fixed at Begin for the "at start" spaces.
        /// LastDirection is the one used most recently, and Finish relies on it for angular axis
        /// preservation.
        /// </summary>
        internal Vector3 FrozenDirection, LastDirection;
        internal Transform AimTarget;
        internal float Speed, Duration, ResponseTime;
        /// <summary>
        /// Elapsed counts the seconds stepped. Distance and RotationTravel add up the observed path
        /// length and degrees turned, and they are reported only in the debug log.
        /// </summary>
        internal float Elapsed, Distance, RotationTravel;
        internal bool Angular, PreserveOtherAxes, PauseMuscles, Debug, Finished;
        /// <summary>
        /// Smoothed velocities used only when the reference is kinematic or missing. The angular
        /// one is in degrees per second because it feeds Quaternion.AngleAxis.
        /// </summary>
        Vector3 _previousPosition, _transformVelocity, _transformAngularVelocity;
        Quaternion _previousRotation;
        /// <summary>
        /// Both arrays are index-aligned with Group.Bodies and are filled in Begin before Finish
        /// reads them.
        /// </summary>
        Vector3[] _startingVelocities;
        float[] _angularLimits;
        bool _leased;
        /// <summary>
        /// Static and keyed by unit data, so leases are shared by jobs from every runner and node.
        /// </summary>
        static readonly Dictionary<DataHandler, MuscleLease> Muscles =
            new Dictionary<DataHandler, MuscleLease>();

        internal bool Valid { get { return Group.Valid && MarkRuntime.Alive(Runner, Caster); } }

        /// <summary>
        /// Returns false without changing any body when the job is invalid or the direction is
        /// zero-length. It must succeed before Step or Finish can use the snapshot arrays.
        /// </summary>
        internal bool Begin()
        {
            if (!Valid || !Direction(out FrozenDirection)) return false;
            LastDirection = FrozenDirection;
            _previousPosition = Group.Position;
            _previousRotation = Group.Transform.rotation;
            _startingVelocities = new Vector3[Group.Bodies.Length];
            _angularLimits = new float[Group.Bodies.Length];
            for (int i = 0; i < Group.Bodies.Length; i++) {
                var body = Group.Bodies[i];
                // Exact restore: retain the body's initial world velocity. Never approximate it
                // from the current task vector.
                _startingVelocities[i] = Angular ? body.angularVelocity : body.velocity;
                _angularLimits[i] = body.maxAngularVelocity;
            }
            // Example: two jobs pause a unit whose muscleControl is 1. The first job records
            // Original 1, the second raises Count to 2, and muscleControl stays 0 until both have
            // finished.
            if (PauseMuscles && Group.Unit != null && Group.Unit.data != null) {
                var data = Group.Unit.data;
                MuscleLease lease;
                if (!Muscles.TryGetValue(data, out lease)) {
                    lease = new MuscleLease { Original = data.muscleControl };
                    Muscles.Add(data, lease);
                }
                lease.Count++;
                data.muscleControl = 0.0f;
                _leased = true;
            }
            return true;
        }

        /// <summary>
        /// Turns Vector into a normalized world direction and returns false when it has no usable
        /// length. "World" uses Vector as given. Otherwise the frame starts as the group
        /// transform's rotation, which serves "Object live" and any fallback. The character spaces
        /// switch to the forward object of the group's unit or the caster. The target and input
        /// spaces look from the group toward the aim point.
        /// </summary>
        internal bool Direction(out Vector3 direction)
        {
            direction = Vector;
            if (Space != "World") {
                var frame = Group.Transform.rotation;
                if (Space.StartsWith("Character")) {
                    var owner = Group.Unit != null ? Group.Unit : Caster;
                    if (owner != null && owner.data != null && owner.data.characterForwardObject != null)
                        frame = owner.data.characterForwardObject.rotation;
                } else if (Space.StartsWith("Main target") || Space.StartsWith("Unit input")) {
                    var target = AimTarget;
                    // Only "Main target live" looks up the caster's main target again on each
                    // call. "Unit input live" keeps using the AimTarget captured when the node
                    // ran.
                    if (Space == "Main target live") {
                        var targeted = AimX.MainTargetUnit(Caster);
                        target = targeted != null && targeted.data != null && targeted.data.mainRig != null
                            ? targeted.data.mainRig.transform : targeted != null ? targeted.transform : null;
                    }
                    if (target == null) return false;
                    var toward = target.position - Group.Position;
                    if (toward.sqrMagnitude < 0.000001f) return false;
                    // LookRotation cannot build a frame when the forward direction is nearly
                    // parallel to its up hint, so a nearly vertical line to the target uses world
                    // forward as the hint instead.
                    var reference = Mathf.Abs(Vector3.Dot(toward.normalized, Vector3.up)) > 0.99f
                        ? Vector3.forward : Vector3.up;
                    frame = Quaternion.LookRotation(toward, reference);
                }
                direction = frame * Vector;
            }
            // Linear preservation drops the world vertical part. Example: Vector (0,1,1) in World
            // becomes (0,0,1), and an all-vertical vector returns false.
            if (!Angular && PreserveOtherAxes) direction.y = 0.0f;
            if (direction.sqrMagnitude < 0.000001f) return false;
            direction.Normalize();
            return true;
        }

        /// <summary>
        /// Advances one fixed step. It moves the group toward Speed times the curve envelope along
        /// the current direction, and then adds the observed travel to the totals.
        /// </summary>
        internal void Step(float dt)
        {
            if (Finished) return;
            // Stop safety: missing targets end cleanly and restore a lease exactly once.
            if (!Valid) { Finish(true); return; }
            // A Duration of 0 skips this check, so the job runs until it is stopped or becomes
            // invalid.
            if (Duration > 0.0f && Elapsed >= Duration) { Finish(true); return; }
            var direction = FrozenDirection;
            // The "at start" spaces keep FrozenDirection. The live spaces recompute the direction
            // and end the job if the target is lost or the direction collapses.
            if (Space.EndsWith("live") && !Direction(out direction)) { Finish(true); return; }
            LastDirection = direction;
            float magnitude = Speed * MotionMath.Envelope(Curve, Elapsed, Duration);
            float blend = MotionMath.Response(ResponseTime, dt);
            // With a dynamic reference, one velocity change is measured on the reference and added
            // to every body, so a whole unit keeps its internal relative motion while its main
            // body is steered.
            if (Group.Reference != null && !Group.Reference.isKinematic) {
                var current = Angular ? Group.Reference.angularVelocity : Group.Reference.velocity;
                // Angular controls are degrees per second; Unity velocities are radians per second.
                var desired = direction * magnitude * (Angular ? Mathf.Deg2Rad : 1.0f);
                if (PreserveOtherAxes) {
                    // Angular preservation keeps the part of the current spin that is
                    // perpendicular to the control axis. Linear preservation keeps the current
                    // vertical velocity.
                    if (Angular) desired += current - Vector3.Project(current, direction);
                    else desired.y = current.y;
                }
                // Example: desired (0,0,10), current (0,0,4) and blend 0.5 give a delta of (0,0,3)
                // on every body.
                var delta = (desired - current) * blend;
                foreach (var body in Group.Bodies) {
                    if (body == null || body.isKinematic) continue;
                    if (Angular) {
                        var next = body.angularVelocity + delta;
                        // Raises the body's cap so the engine does not clamp the requested spin.
                        // Finish puts back the limit saved in Begin.
                        body.maxAngularVelocity = Mathf.Max(body.maxAngularVelocity, next.magnitude + 0.1f);
                        body.angularVelocity = next;
                    } else body.velocity += delta;
                }
            } else if (Group.Reference != null) {
                // A kinematic reference is moved with MovePosition and MoveRotation, using the
                // job's own smoothed velocity instead of physics velocity.
                if (Angular) {
                    _transformAngularVelocity = Vector3.Lerp(_transformAngularVelocity, direction * magnitude, blend);
                    Group.Reference.MoveRotation(Quaternion.AngleAxis(_transformAngularVelocity.magnitude * dt,
                        _transformAngularVelocity.normalized) * Group.Reference.rotation);
                } else {
                    _transformVelocity = Vector3.Lerp(_transformVelocity, direction * magnitude, blend);
                    Group.Reference.MovePosition(Group.Reference.position + _transformVelocity * dt);
                }
            } else if (Angular) {
                _transformAngularVelocity = Vector3.Lerp(_transformAngularVelocity, direction * magnitude, blend);
                Group.Transform.rotation = Quaternion.AngleAxis(_transformAngularVelocity.magnitude * dt,
                    _transformAngularVelocity.normalized) * Group.Transform.rotation;
            } else {
                _transformVelocity = Vector3.Lerp(_transformVelocity, direction * magnitude, blend);
                Group.Transform.position += _transformVelocity * dt;
            }
            // Measured after moving, so the totals reflect actual displacement, including any
            // clamping or collision.
            var position = Group.Position;
            Distance += Vector3.Distance(position, _previousPosition);
            RotationTravel += Quaternion.Angle(_previousRotation, Group.Transform.rotation);
            _previousPosition = position;
            _previousRotation = Group.Transform.rotation;
            Elapsed += dt;
        }

        /// <summary>
        /// Ends the job once, later calls do nothing. applyEnd false skips only the On finish
        /// velocity change. Angular limits and muscle leases are always restored.
        /// </summary>
        internal void Finish(bool applyEnd)
        {
            if (Finished) return;
            // Record the final observed displacement before target links are released.
            if (Group.Target != null && Group.Transform != null) {
                Distance += Vector3.Distance(Group.Position, _previousPosition);
                RotationTravel += Quaternion.Angle(_previousRotation, Group.Transform.rotation);
            }
            Finished = true;
            // "Stop controlled motion" subtracts the reference's current velocity from every body.
            // Example: a linear reference at (0,2,10) with preservation gives an adjustment of
            // (0,0,-10), which keeps the vertical 2.
            if (applyEnd && End != "Keep velocity" && Group.Reference != null) {
                Vector3 centerAdjustment = Vector3.zero;
                if (Group.Reference != null) {
                    var current = Angular ? Group.Reference.angularVelocity : Group.Reference.velocity;
                    centerAdjustment = -current;
                    if (PreserveOtherAxes) {
                        // Angular preservation removes only the spin along the last control axis.
                        if (Angular) centerAdjustment = -Vector3.Project(current, LastDirection);
                        else centerAdjustment.y = 0.0f;
                    }
                }
                for (int i = 0; i < Group.Bodies.Length; i++) {
                    var body = Group.Bodies[i];
                    if (body == null || body.isKinematic) continue;
                    // Restores each body's own velocity from Begin, not the reference's.
                    if (End == "Restore starting velocity") {
                        if (Angular) body.angularVelocity = _startingVelocities[i];
                        else body.velocity = _startingVelocities[i];
                    } else if (Angular) body.angularVelocity += centerAdjustment;
                    else body.velocity += centerAdjustment;
                }
            }
            // Runs even when the end behaviour is skipped, so a replaced or stopped angular job
            // never leaves raised limits behind.
            for (int i = 0; i < Group.Bodies.Length; i++)
                if (Angular && Group.Bodies[i] != null) Group.Bodies[i].maxAngularVelocity = _angularLimits[i];
            if (_leased && Group.Unit != null && Group.Unit.data != null) {
                var data = Group.Unit.data;
                MuscleLease lease;
                // The original muscle control comes back only when this was the last lease on the
                // unit.
                if (Muscles.TryGetValue(data, out lease) && --lease.Count <= 0) {
                    data.muscleControl = lease.Original;
                    Muscles.Remove(data);
                }
                _leased = false;
            }
            if (Debug && AlroTecPlugin.Log != null)
                AlroTecPlugin.Log.LogInfo("(Motion) Finished " + Key + " target=" +
                    (Group.Target != null ? Group.Target.name : "destroyed") + " time=" + Elapsed +
                    " distance=" + Distance + " rotation=" + RotationTravel);
        }
    }

    /// <summary>
    /// A singleton component on the MarkRuntime object that owns all running jobs and steps them in
    /// FixedUpdate.
    /// </summary>
    public sealed class MotionRuntime : MonoBehaviour
    {
        static MotionRuntime _instance;
        internal readonly List<MotionJob> Jobs = new List<MotionJob>();

        internal static MotionRuntime Ensure()
        {
            if (_instance != null) return _instance;
            _instance = MarkRuntime.Ensure().gameObject.AddComponent<MotionRuntime>();
            return _instance;
        }

        /// <summary>
        /// Validates first, so a failing job stops nothing. Then it finishes and removes every
        /// earlier job of the same kind that shares a body with the new one, or that has the same
        /// target when neither has bodies. A linear and an angular job can therefore drive one body
        /// together.
        /// </summary>
        internal bool StartJob(MotionJob job)
        {
            Vector3 validation;
            if (!job.Valid || !job.Direction(out validation)) {
                NodeToolX.Warn("Motion: missing aim target or zero direction for " + job.Key);
                return false;
            }
            for (int i = Jobs.Count - 1; i >= 0; i--) {
                var previous = Jobs[i];
                if (previous.Angular != job.Angular) continue;
                bool overlaps = previous.Group.Target == job.Group.Target &&
                    previous.Group.Bodies.Length == 0 && job.Group.Bodies.Length == 0;
                foreach (var body in job.Group.Bodies)
                    if (Array.IndexOf(previous.Group.Bodies, body) >= 0) overlaps = true;
                // Finished without its end behaviour so the new job takes over from the current
                // velocity instead of one that was just reset.
                if (overlaps) { previous.Finish(false); Retire(i); }
            }
            if (!job.Begin()) {
                NodeToolX.Warn("Motion: missing aim target or zero direction for " + job.Key);
                return false;
            }
            Jobs.Add(job);
            return true;
        }

        /// <summary>
        /// Finishes the jobs with this runner, key and kind, applying their end behaviour. If
        /// groups is empty, every matching job stops whatever its target.
        /// </summary>
        internal void StopJobs(global::IDK.NodeRunner runner, string key, bool angular, List<MotionGroup> groups)
        {
            for (int i = Jobs.Count - 1; i >= 0; i--) {
                var job = Jobs[i];
                if (job.Runner != runner || job.Key != key || job.Angular != angular) continue;
                if (groups.Count > 0 && !groups.Exists(g => g.Target == job.Group.Target)) continue;
                job.Finish(true);
                Retire(i);
            }
        }

        void Retire(int index)
        {
            Jobs.RemoveAt(index);
        }

        /// <summary>
        /// Iterates backwards so removing a finished job does not skip the next one. A job whose
        /// Step throws is warned about and finished with its end behaviour.
        /// </summary>
        void FixedUpdate()
        {
            for (int i = Jobs.Count - 1; i >= 0; i--) {
                var job = Jobs[i];
                try { job.Step(Time.fixedDeltaTime); }
                catch (Exception exception) { NodeToolX.Warn("Motion stopped: " + exception); job.Finish(true); }
                if (job.Finished) Retire(i);
            }
        }

        /// <summary>
        /// Finishes every remaining job with its end behaviour, which also gives back muscle
        /// control, and clears the singleton so Ensure builds a new one.
        /// </summary>
        void OnDestroy()
        {
            foreach (var job in Jobs) job.Finish(true);
            if (_instance == this) _instance = null;
        }
    }

    /// <summary>
    /// Field indices 0 to 16 follow the LINEARMOTION field order in MotionReg, so the two lists
    /// must change together.
    /// </summary>
    public class LinearMotionNode : global::IDK.NodeScripts.IBehaviorNode
    {
        public override IEnumerator RunNode(global::IDK.SavedNode savedNode, Unit unit,
            List<global::IDK.Node.Connection> connections, string[] fields, global::IDK.NodeRunner nodeRunner)
        {
            var action = X.Get(fields, 0, "Start"); var target = X.Get(fields, 1, "Self");
            var part = X.Get(fields, 2, "Whole unit"); var space = X.Get(fields, 3, "Character at start");
            var vector = new Vector3(NodeToolX.Finite(X.Num(fields, 4, 0), 0),
                NodeToolX.Finite(X.Num(fields, 5, 0), 0), NodeToolX.Finite(X.Num(fields, 6, 1), 1));
            float speed = NodeToolX.Finite(X.Num(fields, 7, 10), 10);
            float duration = Mathf.Max(0.0f, NodeToolX.Finite(X.Num(fields, 8, 0.5f), 0.5f));
            var curve = X.Get(fields, 9, "Constant");
            float response = Mathf.Max(0.0f, NodeToolX.Finite(X.Num(fields, 10, 0), 0));
            // Only the exact default option keeps vertical velocity, and "Control all axes" turns
            // preservation off.
            bool preserve = X.Get(fields, 11, "Keep world vertical velocity") == "Keep world vertical velocity";
            var end = X.Get(fields, 12, "Stop controlled motion");
            var flow = X.Get(fields, 13, "Continue immediately"); var key = X.Get(fields, 14, "motion");
            bool debug = X.Get(fields, 15, "No") == "Yes";
            bool pause = X.Get(fields, 16, "Keep auto posing") == "Pause muscles while running";
            yield return MotionNodeRun.Execute(savedNode, unit, connections, nodeRunner, action, target,
                part, space, vector, speed, duration, curve, response, preserve, end, flow, key, debug, pause, false);
        }
    }

    /// <summary>
    /// Same field layout as the linear node, but with defaults for spinning the main body about the
    /// Y axis at 360 degrees per second.
    /// </summary>
    public class AngularMotionNode : global::IDK.NodeScripts.IBehaviorNode
    {
        public override IEnumerator RunNode(global::IDK.SavedNode savedNode, Unit unit,
            List<global::IDK.Node.Connection> connections, string[] fields, global::IDK.NodeRunner nodeRunner)
        {
            var action = X.Get(fields, 0, "Start"); var target = X.Get(fields, 1, "Self");
            var part = X.Get(fields, 2, "Main body"); var space = X.Get(fields, 3, "Character at start");
            var vector = new Vector3(NodeToolX.Finite(X.Num(fields, 4, 0), 0),
                NodeToolX.Finite(X.Num(fields, 5, 1), 1), NodeToolX.Finite(X.Num(fields, 6, 0), 0));
            float speed = NodeToolX.Finite(X.Num(fields, 7, 360), 360);
            float duration = Mathf.Max(0.0f, NodeToolX.Finite(X.Num(fields, 8, 0.5f), 0.5f));
            var curve = X.Get(fields, 9, "Constant");
            float response = Mathf.Max(0.0f, NodeToolX.Finite(X.Num(fields, 10, 0), 0));
            bool preserve = X.Get(fields, 11, "Keep other angular axes") == "Keep other angular axes";
            var end = X.Get(fields, 12, "Stop controlled motion");
            var flow = X.Get(fields, 13, "Continue immediately"); var key = X.Get(fields, 14, "rotation");
            bool debug = X.Get(fields, 15, "No") == "Yes";
            bool pause = X.Get(fields, 16, "Keep auto posing") == "Pause muscles while running";
            yield return MotionNodeRun.Execute(savedNode, unit, connections, nodeRunner, action, target,
                part, space, vector, speed, duration, curve, response, preserve, end, flow, key, debug, pause, true);
        }
    }

    internal static class MotionNodeRun
    {
        /// <summary>
        /// Shared by both nodes, and angular selects the kind. Groups are resolved even for Stop,
        /// so a Stop can be limited to the same targets.
        /// </summary>
        internal static IEnumerator Execute(global::IDK.SavedNode savedNode, Unit caster,
            List<global::IDK.Node.Connection> connections, global::IDK.NodeRunner runner, string action,
            string target, string part, string space, Vector3 vector, float speed, float duration,
            string curve, float response, bool preserve, string end, string flow, string key,
            bool debug, bool pause, bool angular)
        {
            var groups = MotionPick.Groups(target, part, connections, caster);
            var runtime = MotionRuntime.Ensure();
            var started = new List<MotionJob>();
            // A Stop whose target resolves to nothing stops all matching jobs, because StopJobs
            // treats an empty group list as every target.
            if (action == "Stop") runtime.StopJobs(runner, key, angular, groups);
            else {
                if (groups.Count == 0) NodeToolX.Warn("Motion: no target bodies. Check Target and Body part.");
                Transform aimTarget = null;
                // Each prefix allows only one lookup, so just one of these can be set. The
                // resulting aim transform is captured once and shared by every group.
                var linked = space.StartsWith("Unit input") ? AimX.LinkedUnit(connections, caster) : null;
                var mainTarget = space.StartsWith("Main target") ? AimX.MainTargetUnit(caster) : null;
                var targetUnit = linked != null ? linked : mainTarget;
                if (targetUnit != null) aimTarget = targetUnit.data != null && targetUnit.data.mainRig != null
                    ? targetUnit.data.mainRig.transform : targetUnit.transform;
                foreach (var group in groups) {
                    var job = new MotionJob { Group = group, Runner = runner, Caster = caster,
                        Key = key, Space = space, Vector = vector, AimTarget = aimTarget, Speed = speed,
                        Duration = duration, Curve = curve, ResponseTime = response,
                        PreserveOtherAxes = preserve, End = end, Debug = debug,
                        PauseMuscles = pause, Angular = angular };
                    if (runtime.StartJob(job)) started.Add(job);
                }
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogInfo("(Motion) " + (angular ? "Angular" : "Linear") + " key=" + key +
                        " targets=" + started.Count + " speed=" + speed + " duration=" + duration +
                        " space=" + space);
                // Waits in fixed steps until every started job has finished or the runner or
                // caster is no longer alive. With Duration 0 this lasts until a Stop arrives.
                if (flow == "Wait until finished")
                    while (started.Exists(j => !j.Finished) && MarkRuntime.Alive(runner, caster))
                        yield return new WaitForFixedUpdate();
            }
            // Output flow 0 fires after Stop, after an immediate start, and after the wait,
            // including when no job started.
            yield return global::IDK.Utility.TriggerConnection(savedNode, runner, 0);
        }
    }

    /// <summary>
    /// Adds the two motion nodes to the node database under the "Action" category.
    /// </summary>
    internal static class MotionReg
    {
        internal static bool Registered;
        internal static void TryRegister()
        {
            // Does nothing until the database holds entries, so callers can retry. Once
            // registration succeeds, later calls return at once.
            if (Registered || global::IDK.Main.nodeDatabase == null || global::IDK.Main.nodeDatabase.Count == 0) return;
            var reg = global::IDK.Main.nodeDatabase;
            // An existing key is left untouched and not overwritten.
            if (!reg.ContainsKey("LINEARMOTION")) AlroTecPlugin.Add(reg, "LINEARMOTION", "Linear motion (velocity)", "Action",
                new Color(0.4f, 0.8f, 0.95f), Ports(), new List<global::IDK.NodeBlueprint.Field> {
                    // This field order defines the fields indices that LinearMotionNode reads.
                    AlroTecPlugin.Drop("Action", new[] { "Start", "Stop" }),
                    AlroTecPlugin.Drop("Target", NodeToolX.Targets),
                    AlroTecPlugin.Drop("Body part (Unit targets)", MotionPick.LinearParts),
                    AlroTecPlugin.Drop("Direction space", MotionPick.Spaces),
                    AlroTecPlugin.Num("Direction X", 0f),
                    AlroTecPlugin.Num("Direction Y", 0f),
                    AlroTecPlugin.Num("Direction Z", 1f),
                    AlroTecPlugin.Num("Speed (m per s)", 10f),
                    AlroTecPlugin.Num("Duration (s, 0 = until stopped)", 0.5f),
                    AlroTecPlugin.Drop("Speed curve", MotionPick.Curves),
                    AlroTecPlugin.Num("Response time (s, 0 = exact)", 0f),
                    AlroTecPlugin.Drop("Velocity axes", new[] { "Keep world vertical velocity", "Control all axes" }),
                    AlroTecPlugin.Drop("On finish", MotionPick.Ends),
                    AlroTecPlugin.Drop("Execution flow", MotionPick.Flows),
                    AlroTecPlugin.Text("Motion key (blank = motion)"),
                    AlroTecPlugin.Drop("Debug preview", NodeToolX.NoYes),
                    AlroTecPlugin.Drop("Auto posing", MotionPick.Posing) }, typeof(LinearMotionNode));
            if (!reg.ContainsKey("ANGULARMOTION")) AlroTecPlugin.Add(reg, "ANGULARMOTION", "Angular motion (rotation speed)", "Action",
                new Color(0.85f, 0.65f, 0.95f), Ports(), new List<global::IDK.NodeBlueprint.Field> {
                    AlroTecPlugin.Drop("Action", new[] { "Start", "Stop" }),
                    AlroTecPlugin.Drop("Target", NodeToolX.Targets),
                    AlroTecPlugin.Drop("Body part (Unit targets)", MotionPick.AngularParts),
                    AlroTecPlugin.Drop("Axis space", MotionPick.Spaces),
                    AlroTecPlugin.Num("Axis X", 0f),
                    AlroTecPlugin.Num("Axis Y", 1f),
                    AlroTecPlugin.Num("Axis Z", 0f),
                    AlroTecPlugin.Num("Speed (deg per s)", 360f),
                    AlroTecPlugin.Num("Duration (s, 0 = until stopped)", 0.5f),
                    AlroTecPlugin.Drop("Speed curve", MotionPick.Curves),
                    AlroTecPlugin.Num("Response time (s, 0 = exact)", 0f),
                    AlroTecPlugin.Drop("Angular axes", new[] { "Keep other angular axes", "Control all axes" }),
                    AlroTecPlugin.Drop("On finish", MotionPick.Ends),
                    AlroTecPlugin.Drop("Execution flow", MotionPick.Flows),
                    AlroTecPlugin.Text("Motion key (blank = rotation)"),
                    AlroTecPlugin.Drop("Debug preview", NodeToolX.NoYes),
                    AlroTecPlugin.Drop("Auto posing", MotionPick.Posing) }, typeof(AngularMotionNode));
            // Set even when both keys already existed, so registration is attempted only once.
            Registered = true;
            if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogInfo("(Motion) Registered LINEARMOTION and ANGULARMOTION in Action.");
        }

        /// <summary>
        /// Both nodes get the same port list. Execute fires output flow index 0.
        /// </summary>
        static List<global::IDK.NodeBlueprint.ConnectionType> Ports()
        {
            return new List<global::IDK.NodeBlueprint.ConnectionType> {
                global::IDK.NodeBlueprint.ConnectionType.InputFlow,
                global::IDK.NodeBlueprint.ConnectionType.OutputFlow,
                global::IDK.NodeBlueprint.ConnectionType.TargetObjectInput,
                global::IDK.NodeBlueprint.ConnectionType.Target };
        }
    }
}
