/*
 * Adds a "BEAM" node to the node database and runs it. When the node runs, it turns its "Attach
 * to" choice into a list of transforms, builds one GameObject with a BeamDriver for each, and puts
 * each finished object into the node's per-unit value pool. It then fires execution output 0. The
 * index numbers RunNode passes when reading its fields must match the order in which BeamReg adds
 * field blueprints (0 to 43), so adding or reordering a field means editing both places. A static
 * flag guards registration, and the first successful pass also starts the BeamControl and Bloom
 * registrations.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using IDK;
using IDK.NodeScripts;
using BepInEx.Logging;
using Newtonsoft.Json;

namespace AlroTec
{
    // BEAM: one beam layer per attachment object.
    // The first output is the created GameObject.
    public class BeamNode : IDK.NodeScripts.IBehaviorNode
    {
        /// <summary>
        /// RunNode builds every beam synchronously and yields only once at the end, so the beams
        /// exist before anything downstream runs.
        /// </summary>
        public override IEnumerator RunNode(IDK.SavedNode savedNode, Landfall.TABS.Unit unit, List<IDK.Node.Connection> connections, string[] fields, IDK.NodeRunner nodeRunner)
        {
            IDK.NodeScripts.ValuePool pool = savedNode.GetValuePool(unit);
            // Clearing first keeps only this run's beams in the pool; without it, each repeated
            // run would add its objects to the ones already output.
            pool.ClearValues();

            // Each entry gets its own beam, and duplicate transforms from connected objects are
            // skipped so one object never gets two beams from a single run.
            List<Transform> hosts = new List<Transform>();
            string attach = X.Get(fields, 0, "Connected object");
            // "Me" and "My main target" add a host only when the unit, and for targets the whole
            // data, targetData and unit chain, is non-null. Any other string, or a null in that
            // chain, leaves hosts empty.
            if (attach == "Me" && unit != null)
                hosts.Add(unit.transform);
            else if (attach == "My main target" && unit != null && unit.data != null && unit.data.targetData != null && unit.data.targetData.unit != null)
                hosts.Add(unit.data.targetData.unit.transform);
            else if (attach == "Connected object")
            {
                // Each incoming object gets its own beam.
                foreach (GameObject h in ScrollTextureNode.GetObjects(connections, unit))
                    if (h != null && !hosts.Contains(h.transform)) hosts.Add(h.transform);
                // If nothing is wired in, the caster is used instead, so an unconnected node still
                // draws a beam on its own unit.
                if (hosts.Count == 0 && unit != null) hosts.Add(unit.transform);
            }
            // This only warns; the loop then runs zero times and the execution output still fires.
            if (hosts.Count == 0) EffectObjectX.Warn("Beam: no attachment object.");

            // The face target is resolved once and shared by every beam created in this run.
            Transform faceTarget = EffectObjectX.ConnectedUnit(connections, unit);
            foreach (Transform anchor in hosts)
            {
                // go is declared outside the try so the catch can destroy a half-built object. A
                // failure on one host does not stop the beams for the remaining hosts.
                GameObject go = null;
                try
                {
                    go = new GameObject("TORLELINBeam");

                    BeamDriver drv = go.AddComponent<BeamDriver>();
                    // The arguments follow the blueprint field order, and each default here
                    // matches its registration default (length 12, radius 1.5, 16 sides, 24 rings,
                    // and so on). Sides and rings are rounded to whole numbers, so 16.6 becomes
                    // 17.
                    drv.Begin(anchor, unit, faceTarget,
                        X.Get(fields, 1, "My facing"),
                        X.Get(fields, 6, "Soft energy (editable color)"),
                        X.Get(fields, 13, "Glow (additive)"),
                        X.Num(fields, 2, 12f), X.Num(fields, 3, 1.5f),
                        Mathf.RoundToInt(X.Num(fields, 4, 16f)),
                        Mathf.RoundToInt(X.Num(fields, 5, 24f)),
                        X.Num(fields, 7, 3f), X.Num(fields, 8, 1.5f),
                        new Color(X.Num(fields, 9, 1f), X.Num(fields, 10, 1f), X.Num(fields, 11, 1f)),
                        X.Num(fields, 12, 1.5f),
                        X.Num(fields, 14, 0.35f),           // wave amount
                        X.Num(fields, 15, 3f),              // wave count
                        X.Num(fields, 16, 4f),              // wave speed
                        X.Num(fields, 17, 0f),              // phase
                        X.Num(fields, 18, 0f),              // duration (0 = forever)
                        X.Get(fields, 19, "Uniform (same all around)"),
                        X.Num(fields, 20, 0.6f),            // tint strength
                        X.Num(fields, 21, 0f),              // tint offset
                        X.Get(fields, 22, ""),              // layer name
                        new Vector3(X.Num(fields, 23, 0f), X.Num(fields, 24, 0f), X.Num(fields, 25, 0f)),
                        X.Get(fields, 26, "Track direction"),  // aim update mode
                        X.Num(fields, 27, 1f),              // end radius multiplier
                        X.Num(fields, 28, 0f),              // fade in
                        X.Num(fields, 29, 0f),              // fade out
                        X.Bool(fields, 30, true),           // stop with caster
                        X.Get(fields, 31, "Game time"),     // time mode
                        X.Bool(fields, 32, false),          // show guides
                        X.Num(fields, 33, 0f),              // roll (degrees)
                        X.Get(fields, 34, "Flare near origin"), // shape
                        X.Num(fields, 35, 0.08f),           // start radius multiplier
                        X.Num(fields, 36, 1.2f),            // flare length
                        X.Num(fields, 37, 0.15f),           // hue along (turns)
                        X.Num(fields, 38, 0f),              // hue around (turns)
                        X.Num(fields, 39, 0.12f),           // hue speed (turns/s)
                        X.Num(fields, 40, 0.85f),           // hue saturation
                        X.Num(fields, 41, 0f),              // radial hue offset (turns)
                        X.Num(fields, 42, 1f),              // opacity
                        X.Bool(fields, 43, true));          // fill caps
                    // The raw attach string is passed after Begin, so the driver sees the same
                    // mode that chose its host.
                    drv.SetAttachmentMode(attach);
                    // The object joins the pool only after setup succeeds, so a failed beam never
                    // reaches downstream nodes.
                    pool.AddValue<GameObject>(go);

                    // The logged vertex count is (rings+1)*(sides+1), plus 2 when EndCaps is set.
                    // With the defaults, 25*17 = 425, and 427 with caps.
                    if (AlroTecPlugin.Log != null)
                        AlroTecPlugin.Log.LogInfo("(Beam) Created " + go.name + " length=" + drv.Length + " radius=" + drv.Radius + " sides=" + drv.Sides + " rings=" + drv.Rings + " vertices=" + ((drv.Rings + 1) * (drv.Sides + 1) + (drv.EndCaps ? 2 : 0)) + " GameObject output=1");
                }
                catch (Exception e)
                {
                    // A failed beam is destroyed so no bare GameObject stays in the scene.
                    if (go != null) UnityEngine.Object.Destroy(go);
                    EffectObjectX.Warn("Beam: " + e);
                }
            }

            // Connection 0 is fired once after all hosts are processed, whether or not any beam
            // was created.
            yield return IDK.Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }

        /// <summary>
        /// GetValuePool returns the same per-unit pool that RunNode clears and fills, so connected
        /// nodes read this run's beam objects.
        /// </summary>
        public override IDK.NodeScripts.ValuePool GetValuePool(IDK.SavedNode savedNode, Landfall.TABS.Unit unit, List<IDK.Node.Connection> connections, string[] fields)
        {
            return savedNode.GetValuePool(unit);
        }
    }

    /// <summary>
    /// BeamReg adds the BEAM blueprint once and chains the related registrations.
    /// </summary>
    public static class BeamReg
    {
        /// <summary>
        /// Registered is set only after a pass that found a populated database.
        /// </summary>
        public static bool Registered;

        public static void TryRegister()
        {
            if (Registered) return;
            var db = IDK.Main.nodeDatabase;
            // The method returns without setting Registered when the database is null or empty, so
            // a later call can try again once it is filled.
            if (db == null || db.Count == 0) return;
            // If BEAM already exists, adding it is skipped, but the chained registrations still
            // run and the flag is still set.
            if (!db.ContainsKey("BEAM"))
            {
                // The trailing number on each line is the index RunNode reads; keep them in step.
                var fields = new List<NodeBlueprint.Field>();
                fields.Add(AlroTecPlugin.Drop("Attach to", BeamX.Attach));         // 0
                fields.Add(AlroTecPlugin.Drop("Direction", BeamX.Dirs));           // 1
                fields.Add(AlroTecPlugin.Num("Length (m)", 12f));                  // 2
                fields.Add(AlroTecPlugin.Num("Radius (m)", 1.5f));                 // 3
                fields.Add(AlroTecPlugin.Num("Sides (around)", 16f));              // 4
                fields.Add(AlroTecPlugin.Num("Rings (along = wave detail)", 24f)); // 5
                fields.Add(AlroTecPlugin.Drop("Pattern", BeamX.Patterns));         // 6
                fields.Add(AlroTecPlugin.Num("Pattern repeat along", 3f));         // 7
                fields.Add(AlroTecPlugin.Num("Scroll speed", 1.5f));               // 8
                fields.Add(AlroTecPlugin.Num("Color R (0-1)", 1f));                // 9
                fields.Add(AlroTecPlugin.Num("Color G (0-1)", 1f));                // 10
                fields.Add(AlroTecPlugin.Num("Color B (0-1)", 1f));                // 11
                fields.Add(AlroTecPlugin.Num("Brightness", 1.5f));                 // 12
                fields.Add(AlroTecPlugin.Drop("Blend", BeamX.Blends));             // 13
                fields.Add(AlroTecPlugin.Num("Wave amount (0-1)", 0.35f));         // 14
                fields.Add(AlroTecPlugin.Num("Waves along the beam", 3f));         // 15
                fields.Add(AlroTecPlugin.Num("Wave speed", 4f));                   // 16
                fields.Add(AlroTecPlugin.Num("Phase (0-1, desync layers)", 0f));   // 17
                fields.Add(AlroTecPlugin.Num("Duration (s, 0 = forever)", 0f));    // 18
                fields.Add(AlroTecPlugin.Drop("Cross-section tint", BeamX.Tints)); // 19
                fields.Add(AlroTecPlugin.Num("Tint strength (0-1)", 0.6f));        // 20
                fields.Add(AlroTecPlugin.Num("Tint hue shift (0-1)", 0f));         // 21
                fields.Add(AlroTecPlugin.Text("Layer name (optional)"));           // 22
                fields.Add(AlroTecPlugin.Num("Offset X (local m)", 0f));           // 23
                fields.Add(AlroTecPlugin.Num("Offset Y (local m)", 0f));           // 24
                fields.Add(AlroTecPlugin.Num("Offset Z (local m)", 0f));           // 25
                fields.Add(AlroTecPlugin.Drop("Aim update", BeamX.AimModes));      // 26
                fields.Add(AlroTecPlugin.Num("End radius multiplier", 1f));        // 27
                fields.Add(AlroTecPlugin.Num("Fade in (s)", 0f));                  // 28
                fields.Add(AlroTecPlugin.Num("Fade out (s)", 0f));                 // 29
                // The Yes/No order differs between dropdowns; field 32 lists "No" first.
                fields.Add(AlroTecPlugin.Drop("Stop on caster death", new string[] { "Yes", "No" })); // 30
                fields.Add(AlroTecPlugin.Drop("Time mode", EffectObjectX.TimeModes)); // 31
                fields.Add(AlroTecPlugin.Drop("Show beam guides", new string[] { "No", "Yes" })); // 32
                fields.Add(AlroTecPlugin.Num("Roll (degrees)", 0f));               // 33
                fields.Add(AlroTecPlugin.Drop("Shape", BeamX.Shapes));             // 34
                fields.Add(AlroTecPlugin.Num("Start radius multiplier", 0.08f));   // 35
                fields.Add(AlroTecPlugin.Num("Flare length (m)", 1.2f));           // 36
                fields.Add(AlroTecPlugin.Num("Hue along (turns)", 0.15f));         // 37
                fields.Add(AlroTecPlugin.Num("Hue around (turns)", 0f));           // 38
                fields.Add(AlroTecPlugin.Num("Hue speed (turns per s)", 0.12f));   // 39
                fields.Add(AlroTecPlugin.Num("Hue saturation (0-1)", 0.85f));      // 40
                fields.Add(AlroTecPlugin.Num("Radial hue offset (turns)", 0f));    // 41
                fields.Add(AlroTecPlugin.Num("Opacity (0-1)", 1f));                // 42
                fields.Add(AlroTecPlugin.Drop("Fill end caps", new string[] { "Yes", "No" })); // 43
                // The node is filed under "Effects" with a pink header color, and the connection
                // list includes the Execution output that RunNode triggers.
                AlroTecPlugin.Add(db, "BEAM", "Beam layer (shape + color)", "Effects",
                    new Color(1f, 0.55f, 0.9f),
                    new List<NodeBlueprint.ConnectionType> {
                        NodeBlueprint.ConnectionType.ControlIn, NodeBlueprint.ConnectionType.Value,
                        NodeBlueprint.ConnectionType.multipleObject, NodeBlueprint.ConnectionType.Unit, NodeBlueprint.ConnectionType.Number,
                        NodeBlueprint.ConnectionType.Execution, NodeBlueprint.ConnectionType.multipleObject ^ NodeBlueprint.ConnectionType.Special
                    }, fields, typeof(BeamNode));
            }
            // These run only on the first call that gets past the database check.
            BeamControlReg.TryRegister();
            BloomReg.TryRegister();
            Registered = true;
        }
    }
}
