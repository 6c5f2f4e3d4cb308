/*
 * Harmony prefix for ProjectileHit that drops hits on units of the team stored in the projectile's
 * IgnoreProjectileForTeam marker. Returning false makes Harmony skip the original method, so a
 * missing marker, collider, root or Unit returns true and the hit goes ahead as normal.
 */
using System;
using UnityEngine;
using HarmonyLib;
using IDK;
using Landfall.TABS;

namespace WeightForceAddon
{
    /// <summary>
    /// 带 IgnoreProjectileForTeam 的投射物命中同队单位时跳过原版 Hit。
    /// 队伍判定：取被命中碰撞体的根物体上的 Unit，与标记的 team 比较；判定不了或出错时放行原版。
    /// </summary>
    public static class ProjectileHitHitFix
    {
        public static bool Prefix(ProjectileHit __instance, RaycastHit sentHit)
        {
            try
            {
                if (__instance == null) return true;

                IgnoreProjectileForTeam mk = __instance.GetComponent<IgnoreProjectileForTeam>();
                if (mk == null) return true;

                Collider col = sentHit.collider;
                if (col == null) return true;

                Transform root = (col.transform != null) ? col.transform.root : null;
                if (root == null) return true;

                // Only the root object of the hit collider is checked, so a Unit component that
                // sits only on a child object is not found.
                Landfall.TABS.Unit un = root.GetComponent<Landfall.TABS.Unit>();
                if (un == null) return true;

                // 同队 → 跳过原版 Hit
                return un.Team != mk.team;
            }
            catch (Exception e)
            {
                // 出错也继续跑原版，免得弄崩游戏。
                UnityEngine.Debug.Log("[TORLELIN HitFix] prefix error, running original Hit: " + e.Message);
                return true;
            }
        }
    }
}
