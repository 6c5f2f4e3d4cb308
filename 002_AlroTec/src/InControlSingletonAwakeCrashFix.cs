/*
 * Harmony patches that send InControl's singleton Awake and EnforceSingleton getter through
 * InControlSearchRuntime, and that remove the UISetInputModuleInteractions object when it wakes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AlroTec
{
    /// <summary>
    /// Replaces the per-instance singleton search in InControl.SingletonMonoBehavior
    /// with one hierarchy pass shared by Awake and EnforceSingleton.
    /// </summary>
    [HarmonyPatch]
    public static class InControlSingletonAwakeCrashFix
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Enumeration throws if any base fails validation, so this patch fails as a whole.
            return InControlSearchRuntime.Targets("Awake");
        }

        static bool Prefix(MonoBehaviour __instance)
        {
            return InControlSearchRuntime.Awake(__instance);
        }
    }

    [HarmonyPatch]
    public static class InControlSingletonEnforceCrashFix
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            return InControlSearchRuntime.Targets("get_EnforceSingleton");
        }

        static bool Prefix(MonoBehaviour __instance, ref bool __result)
        {
            // The original getter never runs; if Enforce throws, the result is true, the same
            // answer a non-selected instance gets.
            try { __result = InControlSearchRuntime.Enforce(__instance); }
            catch (Exception error) { __result = true; InControlSearchRuntime.Report(error); }
            return false;
        }
    }

    [HarmonyPatch(typeof(Landfall.TABS_Input.UISetInputModuleInteractions), "Awake")]
    public static class InputModuleCrashFix
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            // Destroys the whole GameObject, not just this component, and the original Awake is
            // skipped.
            if (__instance != null && __instance.gameObject != null) UnityEngine.Object.Destroy(__instance.gameObject);
            return false;
        }
    }
}
