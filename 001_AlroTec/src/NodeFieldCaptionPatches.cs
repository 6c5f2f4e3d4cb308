/*
 * Harmony postfixes connect FieldCaptions to the game UI. After NodeBlueprint.Spawn, Bind runs on
 * the new node. After each TMP_Dropdown.RefreshShownValue, Refresh rewrites the caption that was
 * just set. After Show, the open option list gets its invalid destinations disabled.
 */
using HarmonyLib;
using IDK;
using TMPro;

namespace AlroTec
{
    [HarmonyPatch(typeof(NodeBlueprint), "Spawn")]
    public static class NodeFieldCaptionSpawnPatch
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix(NodeBlueprint __instance, Node __result)
        {
            FieldCaptions.Bind(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(TMP_Dropdown), "RefreshShownValue")]
    public static class NodeFieldCaptionRefreshPatch
    {
        /// <summary>
        /// Refresh does nothing for a dropdown that Bind never recorded, so patching every dropdown
        /// is harmless.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Postfix(TMP_Dropdown __instance)
        {
            FieldCaptions.Refresh(__instance);
        }
    }

    [HarmonyPatch(typeof(TMP_Dropdown), "Show")]
    internal static class NodeDestinationOptionsPatch
    {
        static void Postfix(TMP_Dropdown __instance) { FieldCaptions.DisableInvalidDestinations(__instance); }
    }
}
