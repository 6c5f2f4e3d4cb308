/*
 * Turns the enhanced Transform rotation node into a multi-mode rotator. Register renames its five
 * fields and appends seven more plus a variable input. RotationEditDefaults fills the twelve
 * defaults when such a node is spawned, and the RunNode prefix sends enhanced nodes to Run. Run
 * computes a target rotation for each object from the chosen mode and gives the start and end
 * rotations to a RotationTransition on that object. The transition eases between them over the
 * duration, or snaps at once when the duration is zero.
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
    internal static class RotationEdit
    {
        /// <summary>
        /// Run picks branches by position in this array, so reordering entries changes which name
        /// runs which branch.
        /// </summary>
        internal static readonly string[] Modes = { "Angles (degrees)", "Turn left", "Turn right",
            "Turn around", "Face caster", "Face caster target", "Face camera", "Reset rotation", "Face enemy" };
        /// <summary>
        /// One default per field: the five original fields, then the seven Register appends.
        /// </summary>
        internal static readonly string[] Defaults = { "0", "0", "0", "Global", "Add", Modes[0], "90", "0", "0", "0", "1", "Local" };
        private static NodeBlueprint _blueprint;

        internal static void Register()
        {
            NodeBlueprint blueprint = NodeVersions.Enhanced("TRANSFORMROT");
            if (blueprint == null || blueprint == _blueprint) return;
            // Only a blueprint with exactly five fields is extended, so one already grown to
            // twelve is left alone.
            if (blueprint.fields == null || blueprint.fields.Count != 5) return;
            if (blueprint.connections == null) blueprint.connections =
                new List<NodeBlueprint.ConnectionType>();
            if (!blueprint.connections.Contains(NodeBlueprint.ConnectionType.VariableNode))
                blueprint.connections.Add(NodeBlueprint.ConnectionType.VariableNode);
            string[] names = { "Tilt X (degrees)", "Turn Y (degrees)", "Roll Z (degrees)",
                "Rotation space", "Add or set" };
            for (int i = 0; i < 5; i++) { NodeBlueprint.Field f = blueprint.fields[i];
                // The field is written back into the list so the rename holds even if Field is a
                // value type.
                f.name = names[i]; blueprint.fields[i] = f; }
            blueprint.fields.Add(AlroTecPlugin.Drop("Rotation mode", Modes));
            blueprint.fields.Add(AlroTecPlugin.Num("Turn angle (degrees)", 90));
            blueprint.fields.Add(AlroTecPlugin.Num("Transition duration (s)", 0));
            blueprint.fields.Add(AlroTecPlugin.Num("Forward vector X", 0));
            blueprint.fields.Add(AlroTecPlugin.Num("Forward vector Y", 0));
            blueprint.fields.Add(AlroTecPlugin.Num("Forward vector Z", 1));
            blueprint.fields.Add(AlroTecPlugin.Drop("Forward vector space", RotationFaceEnemy.Spaces));
            _blueprint = blueprint;
        }

        internal static IEnumerator Run(SavedNode node, Unit caster, List<Node.Connection> connections,
                                        string[] fields, NodeRunner runner)
        {
            string mode = X.Get(fields, 5, Modes[0]);
            // Face enemy is handed whole to RotationFaceEnemy and skips the per-object transition
            // below.
            if (mode == Modes[8]) { RotationFaceEnemy.Apply(caster, connections, fields);
                yield return Utility.TriggerConnection(node, runner, 0); yield break; }
            bool local = X.Get(fields, 3, "Global") == "Local";
            bool add = X.Get(fields, 4, "Add") == "Add";
            // Uses the absolute value clamped to 0..36000, and a non-finite value gives 90.
            // Direction therefore comes only from choosing Turn left or Turn right.
            float turn = Mathf.Clamp(Mathf.Abs(EffectObjectX.Finite(X.Num(fields, 6, 90), 90)), 0, 36000);
            float duration = Mathf.Clamp(EffectObjectX.Finite(X.Num(fields, 7, 0), 0), 0, 60);
            Vector3 angles = new Vector3(EffectObjectX.Finite(X.Num(fields, 0, 0), 0),
                EffectObjectX.Finite(X.Num(fields, 1, 0), 0), EffectObjectX.Finite(X.Num(fields, 2, 0), 0));
            foreach (GameObject gameObject in NodeToolX.Objects(connections, caster))
            {
                if (gameObject == null) continue;
                Transform tr = gameObject.transform;
                Quaternion from = local ? tr.localRotation : tr.rotation, to = from;
                if (mode == Modes[0])
                {
                    Quaternion delta = Quaternion.Euler(angles);
                    // Adding in local space applies the angles about the object's own axes; in
                    // global space it applies them about world axes. Setting uses the angles as
                    // the rotation itself.
                    to = add ? (local ? from * delta : delta * from) : delta;
                }
                else if (mode == Modes[1] || mode == Modes[2] || mode == Modes[3])
                {
                    // Turn around is always 180 degrees and ignores the angle field. Turn left
                    // with 90 gives -90 about the up axis.
                    float signed = mode == Modes[3] ? 180 : mode == Modes[1] ? -turn : turn;
                    Quaternion step = Quaternion.AngleAxis(signed, Vector3.up);
                    to = local ? from * step : step * from;
                }
                else if (mode == Modes[7]) to = Quaternion.identity;
                else
                {
                    Vector3 direction = Vector3.zero;
                    if (mode == Modes[4] && caster != null) direction = NodeToolX.Position(caster) - tr.position;
                    if (mode == Modes[5] && caster != null && caster.data != null && caster.data.targetMainRig != null)
                        direction = caster.data.targetMainRig.position - tr.position;
                    if (mode == Modes[6] && Camera.main != null) direction = Camera.main.transform.position - tr.position;
                    // A zero direction, which includes a missing caster, target or camera, skips
                    // the object so it gets no transition.
                    if (direction.sqrMagnitude < 1E-6f) continue;
                    // Close to straight up or down, forward replaces world up so the up vector is
                    // not parallel to the direction.
                    Vector3 up = Mathf.Abs(Vector3.Dot(direction.normalized, Vector3.up)) > 0.999f
                        ? Vector3.forward : Vector3.up;
                    to = Quaternion.LookRotation(direction, up);
                    // Converts the world look rotation into the parent's space for a local
                    // assignment.
                    if (local && tr.parent != null) to = Quaternion.Inverse(tr.parent.rotation) * to;
                }
                RotationTransition transition = gameObject.GetComponent<RotationTransition>();
                // The component is reused, so each call restarts the transition from the rotation
                // captured above.
                if (transition == null) transition = gameObject.AddComponent<RotationTransition>();
                transition.Set(from, to, local, duration);
            }
            yield return Utility.TriggerConnection(node, runner, 0);
        }
    }

    public sealed class RotationTransition : MonoBehaviour
    {
        private Quaternion _from, _to; private bool _local;
        private float _age, _duration;
        internal void Set(Quaternion from, Quaternion to, bool local, float duration)
        { _from = from; _to = to; _local = local; _age = 0; _duration = duration;
          // A zero duration applies the end rotation at once and keeps Update off. Otherwise the
          // start rotation is applied and Update eases toward the end.
          enabled = duration > 0; Apply(duration <= 0 ? 1 : 0); }
        private void Update()
        { _age += Time.deltaTime; float p = Mathf.Clamp01(_age / _duration);
          // Smoothstep easing: at a quarter of the duration p = 0.25 gives 0.15625, and at half it
          // gives 0.5. The component disables itself once p reaches 1.
          Apply(p * p * (3 - 2 * p)); if (p >= 1) enabled = false; }
        private void Apply(float p)
        { Quaternion q = Quaternion.Slerp(_from, _to, p);
          if (_local) transform.localRotation = q; else transform.rotation = q; }
    }

    [HarmonyPatch(typeof(TransformRotationNode), "RunNode")]
    public static class RotationEditPatch
    {
        private static bool Prefix(SavedNode savedNode, Unit unit, List<Node.Connection> connections,
            string[] fields, NodeRunner nodeRunner, ref IEnumerator __result)
        { if (!NodeVersions.IsEnhanced(savedNode, "TRANSFORMROT")) return true;
            __result = RotationEdit.Run(savedNode, unit, connections, fields, nodeRunner); return false; }
    }

    [HarmonyPatch(typeof(NodeBlueprint), "Spawn")]
    public static class RotationEditDefaults
    {
        /// <summary>
        /// Writes defaults only for enhanced nodes whose blueprint already has the twelve fields
        /// Register creates.
        /// </summary>
        private static void Postfix(NodeBlueprint __instance, Node __result)
        { if (__result == null || !NodeVersions.IsEnhanced(__instance, "TRANSFORMROT") ||
                __instance.fields.Count != RotationEdit.Defaults.Length) return;
            for (int i = 0; i < RotationEdit.Defaults.Length; i++)
                NodeFieldDefaults.Set(__result, i, RotationEdit.Defaults[i]);
        }
    }
}
