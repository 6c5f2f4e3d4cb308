/*
 * A Harmony postfix on CustomSoundsPlugin.Register hands each registered file list to the
 * dependency scanner and swallows any exception, so sound registration still completes.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using IDK;
using Landfall.TABS;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using CustomSoundsAddon;

namespace AlroTec
{
    [HarmonyPatch(typeof(CustomSoundsPlugin), "Register")]
    internal static class SkillCustomSoundFilePatch
    {
        static void Postfix(string[] files)
        {
            try { SkillDependencyScanner.ObserveCustomFiles(files); }
            catch {}
        }
    }
}
