/*
 * Hooks the ability editor so scene changes wait for saving. A postfix on NodeManager.Awake
 * attaches AbilitySaving. Prefixes on the three StreamedSceneManager entry points all go through
 * BeginTransition, and a false result cancels the original method. Opening an existing or new
 * scene also tells AbilitySaving which scene is being edited before the switch goes ahead.
 */
using HarmonyLib;
using IDK;
using System;
using UnityEngine.UI;

namespace AlroTec
{
    [HarmonyPatch(typeof(NodeManager), "Awake")]
    public static class AbilitySaveEditorPatch
    {
        static void Postfix(NodeManager __instance) { AbilitySaving.Attach(__instance); }
    }

    [HarmonyPatch(typeof(StreamedSceneManager), "EnterNodeScene")]
    public static class AbilityEditorIdentityPatch
    {
        internal static bool BeginTransition(string intent)
        {
            // While a save is in progress, the transition is refused with a notice and
            // EditorScenePerformance is never asked.
            if (AbilitySaving.Busy) { AbilitySaving.Notice("正在保存，请稍候……"); return false; }
            return EditorScenePerformance.BeginTransition(intent);
        }
        static bool Prefix(int nodesceneIndex)
        {
            // An index outside nodeScenes still lets the scene open, but no BeginEdit is recorded
            // for it.
            if (!BeginTransition("open existing ability")) return false; if (nodesceneIndex >= 0 && nodesceneIndex < Main.nodeScenes.Count) AbilitySaving.BeginEdit(Main.nodeScenes[nodesceneIndex]);
            return true;
        }
    }

    [HarmonyPatch(typeof(StreamedSceneManager), "EnterNewNodeScene")]
    public static class AbilityNewEditorIdentityPatch
    {
        static bool Prefix()
        {
            // currentscene is cleared first, so the new ability starts with no scene behind it and
            // is tracked as null.
            if (!AbilityEditorIdentityPatch.BeginTransition("create new ability")) return false; StreamedSceneManager.currentscene = null; AbilitySaving.BeginEdit(null);
            return true;
        }
    }

    [HarmonyPatch(typeof(StreamedSceneManager), "EnterNodeChanger")]
    public static class AbilitySelectorIdentityPatch
    {
        static bool Prefix() { return AbilityEditorIdentityPatch.BeginTransition("return to ability selector"); }
    }
}
