/*
 * Harmony postfix on NodeBlueprint.Spawn that fills in starting field values when a node of one of
 * six effect types is created. It picks a string array by blueprint key and writes each entry into
 * the spawned node by index through NodeFieldDefaults.Set; nodes with other keys are left
 * untouched.
 */
using HarmonyLib;

namespace AlroTec
{
    /// <summary>Gives effect nodes sensible starting values when first added to a graph.</summary>
    [HarmonyPatch(typeof(IDK.NodeBlueprint), "Spawn")]
    public static class BeamDefaultsPatch
    {
        static void Postfix(IDK.NodeBlueprint __instance, IDK.Node __result)
        {
            // A spawn that produced no node is left as it is.
            if (__result == null) return;
            string[] values = null;
            // Each array is positional and must follow its blueprint's field order; the
            // BEAMCONTROL entry, for instance, matches the defaults BeamControlNode falls back to.
            if (__instance.key == "BEAM")
                values = new string[] { "Connected object", "My facing", "12", "1.5", "16", "24", "Soft energy (editable color)",
                    "3", "1.5", "1", "1", "1", "1.5", "Glow (additive)", "0.35", "3", "4", "0", "0", "Uniform (same all around)", "0.6", "0", "", "0", "0", "0", "Track direction",
                    "1", "0", "0", "Yes", "Game time", "No", "0", "Flare near origin", "0.08", "1.2", "0.15", "0", "0.12", "0.85", "0", "1", "Yes" };
            else if (__instance.key == "PULSE")
                values = new string[] { "Connected object", "Scale + brightness", "0.15", "1.2", "0.25", "0.3", "0", "0.5", "0", "All axes", "Start or update", "Game time" };
            else if (__instance.key == "SCROLLTEX")
                values = new string[] { "Connected object", "", "Auto (first one the shader has)", "0.2", "0", "0", "No", "No", "Start or update", "Game time" };
            else if (__instance.key == "BEAMCONTROL")
                values = new string[] { "Connected beams", "", "Tune parameter", "Radius", "1", "0", "Smooth" };
            else if (__instance.key == "BLOOMCONTROL")
                values = new string[] { "Enable", "1.2", "0.9", "0.5", "0", "Keep current override" };
            else if (__instance.key == "SCREENDIM")
                values = new string[] { "Darken, then come back", "0.25", "0.4", "1.2", "0.8", "Connected objects", "Yes", "dim_exempt", "Ability", "Unscaled time", "Yes" };
            if (values == null) return;
            try
            {
                // Copying stops at the shorter of the default list and the blueprint's field list,
                // so a blueprint with fewer fields only receives the leading values. A failure is
                // reported as a warning instead of breaking the spawn.
                for (int i = 0; i < values.Length && i < __instance.fields.Count; i++) NodeFieldDefaults.Set(__result, i, values[i]);
            }
            catch (System.Exception e) { EffectObjectX.Warn("Effect node defaults: " + e.Message); }
        }
    }
}
