/*
 * Defines an "Everything silenter" node and registers it with fourteen fields, and uses Harmony
 * patches to set its defaults and to watch game sound playback. Running the node either asks an
 * existing AmbientSoundRuntime to restore, or creates one and passes it the unit, the Source and
 * Caster connections and all clamped field values. A postfix on NodeBlueprint.Spawn fills the
 * field defaults and rewires the sound field's button to a list picker built from Main.sounds. A
 * transpiler inserts a call to AmbientSoundRuntime.ObservePlay before the AudioSource.Play call
 * inside SoundPlayer.Play, so the runtime sees each sound as it starts.
 */
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace AlroTec
{
    internal static class SilenterX
    {
        internal const string Key = "EVERYTHINGSILENTER";
        internal const string Pulse = "Quiet then restore";
        internal const string Stay = "Quiet and stay";
        internal const string Restore = "Restore now";
        internal const string NoExceptions = "None";
        internal const string Sources = "Connected sources";
        internal const string Sounds = "Selected sounds";
        internal const string Both = "Connected or selected";
        internal const string SoundField = "Except sound (pick from list)";
        internal const string NoSound = "(none - click to pick sound)";

        /// <summary>
        /// Null becomes empty, the text is trimmed and '&amp;' becomes '/'; for example "  a&amp;b
        /// " gives "a/b".
        /// </summary>
        internal static string Normalize(string value) { return (value ?? "").Trim().Replace('&', '/'); }
    }

    public class EverythingSilenterNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections,
            string[] fields, NodeRunner nodeRunner)
        {
            string action = X.Get(fields, 0, SilenterX.Pulse);
            // Read before branching because both the restore path and the configure path use it.
            float restore = AmbientX.Clamp(X.Num(fields, 6, .35f), .35f, 0f, 120f);
            // Restore never creates a runtime; with none running it does nothing.
            if (action == SilenterX.Restore)
            { if (AmbientSoundRuntime.Existing != null) AmbientSoundRuntime.Existing.Restore(restore); }
            else
            {
                // The node on the Source connection is passed as the exception source, and the
                // node on the Caster connection is passed as the caster.
                SavedNode except = Utility.GetNode(connections, NodeBlueprint.ConnectionType.Source);
                SavedNode caster = Utility.GetNode(connections, NodeBlueprint.ConnectionType.Caster);
                // Field indices follow the registration order; field 10 holds the name chosen in
                // the picker, and field 12 becomes true only for "Contains text".
                AmbientSoundRuntime.Ensure().Configure(unit, except, caster,
                    AmbientX.Clamp(X.Num(fields, 1, .05f), .05f, 0f, 1f), X.Bool(fields, 2, false),
                    AmbientX.Clamp(X.Num(fields, 3, 800f), 800f, 10f, 22000f),
                    AmbientX.Clamp(X.Num(fields, 4, .05f), .05f, 0f, 120f),
                    AmbientX.Clamp(X.Num(fields, 5, 1f), 1f, 0f, 3600f), restore, X.Get(fields, 7, "Unscaled time"),
                    action == SilenterX.Stay, X.Get(fields, 8, SilenterX.Both), X.Bool(fields, 9, true),
                    X.Get(fields, 10, ""), X.Get(fields, 11, ""),
                    X.Get(fields, 12, "Exact name") == "Contains text", X.Bool(fields, 13, true));
            }
            // The output fires at once, while the runtime carries on with the fades.
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    public static class AmbientSoundReg
    {
        public static void TryRegister()
        {
            Dictionary<string, NodeBlueprint> db = Main.nodeDatabase;
            if (db == null || db.ContainsKey(SilenterX.Key)) return;
            AlroTecPlugin.Add(db, SilenterX.Key, "Everything silenter", "ambient", new Color(0.65f, .32f, .5f),
                new List<NodeBlueprint.ConnectionType> { NodeBlueprint.ConnectionType.Start, NodeBlueprint.ConnectionType.End,
                    NodeBlueprint.ConnectionType.Source, NodeBlueprint.ConnectionType.Caster },
                new List<NodeBlueprint.Field> {
                    AlroTecPlugin.Drop("Action", new[]{SilenterX.Pulse, SilenterX.Stay, SilenterX.Restore}),
                    AlroTecPlugin.Num("Remaining volume (0 = mute, 1 = unchanged)", .05f),
                    AlroTecPlugin.Drop("Muffle non-exempt sounds", new[]{"No","Yes"}),
                    AlroTecPlugin.Num("Low-pass cutoff (Hz, lower = more muffled)", 800f),
                    AlroTecPlugin.Num("Fade in (s)", .05f),
                    AlroTecPlugin.Num("Hold (s, quiet then restore only)", 1f),
                    AlroTecPlugin.Num("Fade out or restore (s)", .35f),
                    AlroTecPlugin.Drop("Time mode", new[]{"Unscaled time","Game time"}),
                    AlroTecPlugin.Drop("Exceptions", new[]{SilenterX.Both,SilenterX.NoExceptions,SilenterX.Sources,SilenterX.Sounds}),
                    AlroTecPlugin.Drop("Include children of source exceptions", new[]{"Yes","No"}),
                    AlroTecPlugin.AbilityField(SilenterX.SoundField, NodeBlueprint.Field.FieldType.Source),
                    AlroTecPlugin.Text("Extra except sound names (separate with semicolons)"),
                    AlroTecPlugin.Drop("Extra names match", new[]{"Exact name","Contains text"}),
                    AlroTecPlugin.Drop("Restore when caster dies or disappears", new[]{"Yes","No"})
    }, typeof(EverythingSilenterNode));
AmbientX.Info("Registered ambient: Everything silenter (volume, low-pass, source and sound exceptions).");
        }

        /// <summary>
        /// Field 10 starts as the picker prompt, and the remaining entries match the fourteen
        /// registered fields in order.
        /// </summary>
        internal static readonly string[] Defaults = { SilenterX.Pulse, "0.05", "No", "800", "0.05", "1", "0.35",
            "Unscaled time", SilenterX.Both, "Yes", SilenterX.NoSound, "", "Exact name", "Yes" };
    }

    [HarmonyPatch(typeof(NodeBlueprint), "Spawn")]
    public static class AmbientSoundDefaultsPatch
    {
        /// <summary>
        /// Runs after every Spawn but acts only on silenter nodes that actually spawned.
        /// </summary>
        private static void Postfix(NodeBlueprint __instance, Node __result)
        {
            if (__result == null || __instance.key != SilenterX.Key) return;
            // A length mismatch would shift every default onto the wrong field, so none are
            // written.
            if (__instance.fields.Count != AmbientSoundReg.Defaults.Length)
            { AmbientX.Warn("Everything silenter defaults field count mismatch."); return; }
            for (int i = 0; i < AmbientSoundReg.Defaults.Length; i++) NodeFieldDefaults.Set(__result, i, AmbientSoundReg.Defaults[i]);
            BindSoundPicker(__result);
        }

        private static void BindSoundPicker(Node node)
        {
            Transform field = node.transform.Find("Fields").Find(SilenterX.SoundField);
            UnityEngine.UI.Button button = field != null ? field.GetComponentInChildren<UnityEngine.UI.Button>(true) : null;
            if (button == null) return;
            // Removing the existing listeners replaces the button's own behaviour with the list
            // picker below.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(delegate
            {
                NodeManager manager = SafeSearch.FindObjectOfType<NodeManager>();
                if (manager == null) return;
                var labels = new List<string> { SilenterX.NoSound };
                // Maps each display label back to the raw sound name; a label looks like "name
                // [duration]", and a repeated label keeps the last source.
                var refs = new Dictionary<string, string>(StringComparer.Ordinal) { { SilenterX.NoSound, SilenterX.NoSound } };
                if (Main.sounds != null) foreach (string source in Main.sounds)
                {
                    SoundEditInfo meta = SoundEditMetadata.Get(source);
                    string label = source + "  [" + (meta != null ? meta.Duration : "Duration unavailable") + "]";
                    labels.Add(label); refs[label] = source;
                }
                manager.ShowListItems(labels.ToArray(), delegate(string label)
                {
                    string source;
                    // The node is checked again because it may be gone by the time a choice is
                    // made.
                    if (node != null && refs.TryGetValue(label, out source)) NodeFieldDefaults.Set(node, 10, source);
                }, true);
            });
        }
    }

    [HarmonyPatch(typeof(SoundPlayer), "Play")]
    public static class AmbientSoundPlayPatch
    {
        /// <summary>
        /// Before each AudioSource.Play() call, Dup copies the AudioSource receiver on the stack.
        /// The patch then loads this, argument 1 and argument 6, and calls ObservePlay with those
        /// four values, leaving the original receiver for Play.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo play = AccessTools.Method(typeof(AudioSource), "Play", Type.EmptyTypes);
            MethodInfo observe = AccessTools.Method(typeof(AmbientSoundRuntime), "ObservePlay");
            int count = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(play))
                {
                    CodeInstruction copy = new CodeInstruction(OpCodes.Dup);
                    // Labels and exception blocks move to the Dup, so jumps that targeted the Play
                    // call now run the observation first.
                    copy.MoveLabelsFrom(instruction); copy.MoveBlocksFrom(instruction); yield return copy;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    yield return new CodeInstruction(OpCodes.Ldarg_S, (byte)6);
                    yield return new CodeInstruction(OpCodes.Call, observe);
                    count++;
                }
                yield return instruction;
            }
            // Anything other than exactly one matched call throws, so the patch is not applied
            // with a missing or doubled observation.
            if (count != 1) throw new InvalidOperationException("Everything silenter expected one SoundPlayer.Play playback site, found " + count);
        }
    }
}
