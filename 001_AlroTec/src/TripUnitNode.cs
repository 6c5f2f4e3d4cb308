/*
 * Knocks target units down and schedules their recovery. RunNode reads ten fields and passes them
 * to Trip for each connected target. Trip sets the fall time, calls SetJointConstraints(true) when
 * the joint mode starts with "Release", and pushes the unit's collected rigidbodies with an
 * impulse along the horizontal direction from ResolveDirection. ScheduleRecovery then hands the
 * fall time to a single TripRecovery per unit. The outgoing connection fires once, right after all
 * targets are pushed, without waiting for anyone to land.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    /// <summary>
    /// Knocks the target units down: sets the unit's fall time, optionally releases its joints,
    /// and pushes its bodies with an impulse in the resolved direction. TripRecovery restores the
    /// joints once the fall time has passed.
    /// </summary>
    public class TripUnitNode : IDK.NodeScripts.IBehaviorNode
    {
        public override IEnumerator RunNode(IDK.SavedNode savedNode, Unit unit, List<IDK.Node.Connection> connections, string[] fields, IDK.NodeRunner nodeRunner)
        {
            float duration     = X.Num(fields, 0, 1.0f);
            float power        = X.Num(fields, 1, 1.0f);
            string fallType    = X.Get(fields, 2, "Fall over (normal)");
            string direction   = X.Get(fields, 3, "Forward");
            string bodyPart    = X.Get(fields, 4, "All (whole body)");
            float extraForce   = X.Num(fields, 5, 0f);
            float extraSpin    = X.Num(fields, 6, 0f);
            string jointMode   = X.Get(fields, 7, "Release joints (full collapse)");
            string aimMode     = X.Get(fields, 8, "Manual (use the values)");
            float aimOffset    = X.Num(fields, 9, 0f);

            // Targets always come from the connections; this node reads no Self mode.
            Unit[] targets = X.TargetUnits(connections, unit);
            for (int i = 0; i < targets.Length; i++)
            {
                Trip(targets[i], unit, duration, power, fallType, direction, bodyPart, extraForce, extraSpin, jointMode, aimMode, aimOffset, connections);
            }

            yield return IDK.Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }

        private static void Trip(Unit target, Unit self, float duration, float power, string fallType, string dirName, string part,
                                 float extraForce, float extraSpin, string jointMode, string aimMode, float aimOffset, List<IDK.Node.Connection> connections)
        {
            if (target == null) return;
            DataHandler data = target.data;
            if (data == null) return;

            // The 0.05 floor keeps the fall time positive: duration 0 gives 0.05, or 0.025 for a
            // stumble, while duration 1 with a hard fall gives 2.
            float fallTime = Mathf.Max(0.05f, duration);
            if (fallType == "Stumble (weak knees)") fallTime *= 0.5f;
            else if (fallType == "Hard fall (long, dramatic)") fallTime *= 2f;

            data.fallTime = fallTime;

            bool released = jointMode.StartsWith("Release");
            if (released)
            {
                SetGlobalJointSettings joints = target.GetComponent<SetGlobalJointSettings>();
                if (joints != null) joints.SetJointConstraints(true);
            }

            List<Rigidbody> bodies = X.CollectBodies(target, part);
            // With no bodies there is nothing to push, but recovery is still scheduled when joints
            // were changed, so the later restore still runs.
            if (bodies.Count == 0) { if (released) ScheduleRecovery(target, fallTime, released); return; }

            float totalMass = 0f;
            for (int i = 0; i < bodies.Count; i++) if (bodies[i] != null) totalMass += bodies[i].mass;
            if (totalMass <= 0f) { if (released) ScheduleRecovery(target, fallTime, released); return; }

            Vector3 dir = ResolveDirection(target, self, dirName, aimMode, aimOffset, connections);

            // Impulse of mass * g * power (plus the extra force), split evenly across the hit bodies.
            float force  = totalMass * Physics.gravity.magnitude * Mathf.Max(0f, power);
            float extra  = totalMass * Physics.gravity.magnitude * Mathf.Max(0f, extraForce);
            // Example: totalMass 80, gravity 9.81, power 1 and extra 0 over 10 bodies give 784.8
            // in total, or 78.48 per body; a negative power or extra counts as 0.
            float each   = (force + extra) / bodies.Count;

            for (int i = 0; i < bodies.Count; i++)
            {
                Rigidbody rb = bodies[i];
                if (rb == null) continue;
                rb.AddForce(dir * each, ForceMode.Impulse);
                if (extraSpin != 0f)
                {
                    // The spin axis is horizontal and perpendicular to the push, so the unit tips
                    // along its fall direction; the sign of extraSpin picks the way it turns.
                    Vector3 axis = Vector3.Cross(Vector3.up, dir);
                    if (axis.sqrMagnitude < 1e-6f) axis = Vector3.right;
                    rb.AddTorque(axis.normalized * (extraSpin * totalMass / bodies.Count), ForceMode.Impulse);
                }
            }

            // Begin restarts the timer, so tripping an already fallen unit pushes its recovery
            // back.
            ScheduleRecovery(target, fallTime, released);
        }

        private static void ScheduleRecovery(Unit target, float fallTime, bool released)
        {
            TripRecovery rec = target.gameObject.GetComponent<TripRecovery>();
            if (rec == null) rec = target.gameObject.AddComponent<TripRecovery>();
            rec.Begin(fallTime, released);
        }

        /// <summary>
        /// Where the fall points: the chosen direction in the caster's frame, flattened, then
        /// adjusted by the aim mode.
        /// </summary>
        private static Vector3 ResolveDirection(Unit target, Unit self, string dirName, string aimMode, float aimOffset, List<IDK.Node.Connection> connections)
        {
            Transform frame = null;
            // The caster's forward object sets the frame, with the target's transform as a
            // fallback; with neither, the direction is used in world space.
            if (self != null && self.data != null) frame = self.data.characterForwardObject;
            if (frame == null && target != null) frame = target.transform;

            Vector3 flat;
            switch (dirName)
            {
                case "Backward": flat = Vector3.back; break;
                case "Left":     flat = Vector3.left; break;
                case "Right":    flat = Vector3.right; break;
                // The world offset is turned into frame-local space so that the TransformDirection
                // below turns it back into world space.
                case "Away from me": flat = frame != null && self != null ? frame.InverseTransformDirection(target.transform.position - self.transform.position) : Vector3.forward; break;
                // A z between 0.4 and 1 keeps random falls mostly forward.
                case "Random":   flat = new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(0.4f, 1f)); break;
                default:         flat = Vector3.forward; break;
            }

            Vector3 dir = frame != null ? frame.TransformDirection(flat) : flat;
            // Dropping y keeps the push horizontal; a near-zero result falls back to world
            // forward.
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-6f) dir = Vector3.forward;
            dir = dir.normalized;

            Vector3 from = self != null ? self.transform.position : Vector3.zero;
            // The aim result is flattened and normalised again, so the caller always gets a
            // horizontal unit vector.
            dir = AimX.Apply(aimMode, aimOffset, self, connections, from, dir);
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-6f) dir = Vector3.forward;
            return dir.normalized;
        }
    }
}
