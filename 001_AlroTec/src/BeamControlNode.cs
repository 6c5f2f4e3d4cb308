/*
 * Finds live beams and lets graph nodes retune, fade, stop or restart them, or pass them on as
 * GameObjects. BeamControlX.Pick gathers BeamDriver components in one of two ways: from
 * BeamDriver.Active filtered by owner, or from the children of connected objects. It then filters
 * them by liveness and layer name and drops duplicates. BeamControlNode applies one action to each
 * picked beam and keeps the ones still alive in its saved value pool for nodes further down.
 * BeamObjectsNode rebuilds the running unit's beam list on every read, and BeamControlReg adds
 * both node types to the game's node database.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    internal static class BeamControlX
    {
        public static readonly string[] Targets = { Connected, Mine };
        public static readonly string[] Actions = { "Tune parameter", "Fade out and stop", "Stop now", "Restart lifetime" };
        // Anything that makes sense on a live beam.
        public static readonly string[] Parameters =
        {
            "Radius", "Length", "End radius multiplier", "Brightness", "Opacity", "Scroll speed", "Texture repeat",
            "Wave amount", "Waves", "Wave speed", "Phase", "Offset X", "Offset Y", "Offset Z", "Roll",
            "Sides", "Rings", "Color R", "Color G", "Color B",
            "Start radius multiplier", "Flare length", "Hue along", "Hue around", "Hue speed", "Saturation", "Radial hue offset"
        };
        public const string Connected = "Connected beams";
        public const string Mine = "My beams";

        public static List<BeamDriver> Pick(string mode, string name, List<Node.Connection> connections, Unit owner)
        {
            List<BeamDriver> result = new List<BeamDriver>();
            // Any mode other than "My beams" is treated as connected beams.
            if (mode == Mine)
            {
                // Without an owner unit no beam matches in this mode.
                foreach (BeamDriver b in BeamDriver.Active)
                    if (owner != null && b != null && b.Owner == owner) Add(result, b, name);
            }
            else
            {
                foreach (GameObject o in ScrollTextureNode.GetObjects(connections, owner))
                {
                    if (o == null) continue;
                    // Inactive children are searched as well; Add then drops any beam that is no
                    // longer alive.
                    foreach (BeamDriver b in o.GetComponentsInChildren<BeamDriver>(true)) Add(result, b, name);
                }
            }
            return result;
        }

        static void Add(List<BeamDriver> list, BeamDriver b, string name)
        {
            if (b == null || !b.Alive) return;
            // The filter ignores case and surrounding spaces, so " Core " matches a layer named
            // "core"; a blank filter accepts every layer.
            if (!X.IsBlank(name) && !string.Equals(b.LayerName, name.Trim(), StringComparison.OrdinalIgnoreCase)) return;
            if (!list.Contains(b)) list.Add(b);
        }
    }

    /// <summary>Beam control — retune, fade out or stop the beam this ability created.</summary>
    public class BeamControlNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            string target = X.Get(fields, 0, BeamControlX.Connected), name = X.Get(fields, 1, "");
            string action = X.Get(fields, 2, "Tune parameter"), parameter = X.Get(fields, 3, "Radius");
            float value = EffectObjectX.Finite(X.Num(fields, 4, 1f), 1f), fade = Mathf.Max(0f, EffectObjectX.Finite(X.Num(fields, 5, 0f), 0f));
            bool smooth = X.Get(fields, 6, "Smooth") == "Smooth";

            ValuePool pool = savedNode.GetValuePool(unit);
            // The pool is cleared on each run, so its output lists only the beams handled this
            // time.
            pool.ClearValues();
            List<BeamDriver> beams = BeamControlX.Pick(target, name, connections, unit);
            // Finding no match only produces a warning; execution output 0 still fires.
            if (beams.Count == 0) EffectObjectX.Warn("Beam control: no matching beam. Connect BEAM's GameObject output or select My beams.");
            foreach (BeamDriver b in beams)
            {
                // Action names not listed here, including the default, fall through to Tune with
                // the chosen parameter.
                if (action == "Stop now") b.Stop();
                else if (action == "Fade out and stop") b.FadeAndStop(fade);
                else if (action == "Restart lifetime") b.RestartLifetime(value);
                else b.Tune(parameter, value, fade, smooth);
                // Only beams still alive after their action are passed on to the output.
                if (b.Alive) pool.AddValue<GameObject>(b.gameObject);
            }
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
        /// <summary>
        /// Returns what the last RunNode stored for this unit rather than searching again.
        /// </summary>
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields)
        {
            return savedNode.GetValuePool(unit);
        }
    }

    /// <summary>Beam objects — lets other effect nodes attach to this unit's beam.</summary>
    public class BeamObjectsNode : IValueNode
    {
        /// <summary>
        /// Being dynamic, its pool is rebuilt from the live beams each time it is read, so it
        /// reflects beams created or stopped since the last read.
        /// </summary>
        public override bool IsDynamic() { return true; }
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields)
        {
            return GetDynamicValue(savedNode, unit, connections, fields);
        }
        public override ValuePool GetDynamicValue(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields)
        {
            ValuePool pool = new ValuePool();
            foreach (BeamDriver b in BeamControlX.Pick(BeamControlX.Mine, X.Get(fields, 0, ""), connections, unit))
                pool.AddValue<GameObject>(b.gameObject);
            return pool;
        }
    }

    public static class BeamControlReg
    {
        public static void TryRegister()
        {
            Dictionary<string, NodeBlueprint> db = Main.nodeDatabase;
            // Each key is added only when it is missing, so repeated calls leave existing entries
            // alone. The field order here must match the indices RunNode reads: target, filter,
            // action, parameter, value, fade time, easing.
            if (!db.ContainsKey("BEAMCONTROL"))
                AlroTecPlugin.Add(db, "BEAMCONTROL", "Beam control (tune or stop)", "Effects", new Color(1f, 0.55f, 0.9f),
                    new List<NodeBlueprint.ConnectionType>
                    {
                        NodeBlueprint.ConnectionType.Value, NodeBlueprint.ConnectionType.Execution,
                        NodeBlueprint.ConnectionType.multipleObject, NodeBlueprint.ConnectionType.GameObjectList, NodeBlueprint.ConnectionType.ControlIn
                    },
                    new List<NodeBlueprint.Field>
                    {
                        AlroTecPlugin.Drop("Target", BeamControlX.Targets), AlroTecPlugin.Text("Layer name filter (empty = all)"),
                        AlroTecPlugin.Drop("Action", BeamControlX.Actions), AlroTecPlugin.Drop("Parameter", BeamControlX.Parameters),
                        AlroTecPlugin.Num("Value (lifetime for Restart)", 1f), AlroTecPlugin.Num("Transition or fade time (s)", 0f),
                        AlroTecPlugin.Drop("Easing", new string[] { "Smooth", "Linear" })
                    },
                    typeof(BeamControlNode));
            if (!db.ContainsKey("BEAMOBJECTS"))
                AlroTecPlugin.Add(db, "BEAMOBJECTS", "Beam objects (my active layers)", "Effects", new Color(1f, 0.55f, 0.9f),
                    new List<NodeBlueprint.ConnectionType> { NodeBlueprint.ConnectionType.GameObjectList, NodeBlueprint.ConnectionType.multipleObject ^ NodeBlueprint.ConnectionType.Special },
                    new List<NodeBlueprint.Field> { AlroTecPlugin.Text("Layer name filter (empty = all)") }, typeof(BeamObjectsNode));
        }
    }
}
