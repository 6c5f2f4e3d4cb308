/*
 * Harmony prefix that makes a block check answer false for web projectiles by setting __result and
 * skipping the original method. IsWebProjectile decides first by component type name and then
 * falls back to the configured name list. When the feature switch is off, the projectile is null
 * or an error occurs, the original method runs.
 */
using System;
using UnityEngine;
using HarmonyLib;
using IDK;
using Landfall.TABS;

namespace WeightForceAddon
{
    /// <summary>
    /// 蛛网类投射物（带 WebStick 组件，或名字含配置里的关键字）不可被格挡：
    /// 让被补丁的方法直接返回 false 并跳过原版。
    /// </summary>
    public static class WebUnblockable
    {
        public static bool Prefix(GameObject projectile, ref bool __result)
        {
            try
            {
                if (WeightForcePlugin.EnableWebUnblockable != null && !WeightForcePlugin.EnableWebUnblockable.Value) return true;
                if (projectile == null) return true;

                if (IsWebProjectile(projectile))
                {
                    __result = false;        // 蛛网：不可格挡
                    return false;            // 跳过原版
                }
                return true;
            }
            catch (Exception ex) { Debug.Log("[TORLELIN WebUnblockable] prefix error: " + ex.Message); return true; }
        }

        static bool IsWebProjectile(GameObject projectile)
        {
            if (projectile.GetComponent("WebStick") != null) return true;

            // Includes inactive children and the projectile itself, and matches by type name, so
            // no reference to the WebStick type is needed.
            Component[] comps = projectile.GetComponentsInChildren<Component>(true);
            if (comps != null)
            {
                for (int i = 0; i < comps.Length; i++)
                {
                    Component c = comps[i];
                    if (c == null) continue;
                    if (c.GetType().Name == "WebStick") return true;
                }
            }

            string names = (WeightForcePlugin.WebProjectileNames != null) ? WeightForcePlugin.WebProjectileNames.Value : "";
            if (!string.IsNullOrEmpty(names))
            {
                string projName = projectile.name.ToLowerInvariant();
                // Each entry is trimmed and matched as a case-insensitive substring, so with "Web,
                // silk" a projectile named SpiderWeb_Proj matches on "web"; empty entries are
                // skipped.
                string[] parts = names.Split(',');
                for (int i = 0; i < parts.Length; i++)
                {
                    string p = parts[i].Trim().ToLowerInvariant();
                    if (p.Length == 0) continue;
                    if (projName.Contains(p)) return true;
                }
            }

            return false;
        }
    }
}
