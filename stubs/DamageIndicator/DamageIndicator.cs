// Stand-in of the optional DamageIndicator plugin: shows a damage number when a unit's health
// handler takes damage, at most one number per unit every half second while LimitRate is on.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DamageIndicator
{
    [BepInPlugin("DamageIndicator", "Damage Indicator", "1.0.0")]
    public class Main : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        private static bool s_LimitRate = true;
        public static bool LimitRate { get { return s_LimitRate; } }

        private void Awake()
        {
            Log = Logger;
            s_LimitRate = Config.Bind("General", "LimitRate", true, "At most one damage number per unit every half second.").Value;
            new Harmony("DamageIndicator").Patch(AccessTools.Method(typeof(HealthHandler), "TakeDamage"), new HarmonyMethod(typeof(TakeDamagePatch), nameof(TakeDamagePatch.Prefix)));
        }
    }

    public static class TakeDamagePatch
    {
        private static readonly Dictionary<HealthHandler, float> s_Shown = new Dictionary<HealthHandler, float>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Prefix(HealthHandler __instance, float damage)
        {
            float shown;
            if (Main.LimitRate && s_Shown.TryGetValue(__instance, out shown) && Time.time - shown < 0.5f) return;
            s_Shown[__instance] = Time.time;
            Main.Log.LogInfo("Damage number " + damage + " on " + __instance.gameObject.name);
        }
    }
}
