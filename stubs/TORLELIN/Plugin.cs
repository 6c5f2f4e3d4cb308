// Stand-in of the node-graph ability editor mod's plugin: once started it fills the node database
// with its built-in nodes, points the ability folder at the game's data folder, reads every saved
// ability there, fills the resource catalogues from the game content, and keeps its own
// projectile team filter on the game's projectile hit.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;

namespace IDK
{
    [BepInPlugin("TORLELIN", "Ability Creator", "1.0.0")]
    public class AbilityCreatorPlugin : BaseUnityPlugin
    {
        public const string HarmonyId = "Alter.AbilityCreator";

        private void Awake()
        {
            Main.abilitespath = Path.Combine(Application.dataPath, "Abilty Creator", "Abilites");
            Directory.CreateDirectory(Main.abilitespath);
            var harmony = new Harmony(HarmonyId);
            harmony.Patch(AccessTools.Method(typeof(ProjectileHit), "Hit"), new HarmonyMethod(typeof(ProjectileHitHarmonyPatch), nameof(ProjectileHitHarmonyPatch.Prefix)));
            EditorScenes.Register();
        }

        private void Start()
        {
            Catalogues.Fill();
            BuiltInNodes.Register(Main.nodeDatabase);
            Logger.LogInfo("Node database ready: " + Main.nodeDatabase.Count + " nodes");
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += LoadLibrary;
        }

        /// <summary>The ability library is read when the first scene loads, once every plugin has started.</summary>
        private void LoadLibrary(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= LoadLibrary;
            int count = Main.LoadAbilities();
            Logger.LogInfo("Loaded " + count + " abilities from " + Main.abilitespath);
        }
    }

    /// <summary>Projectiles marked for a team do not hit that team's units.</summary>
    public class IgnoreProjectileForTeam : MonoBehaviour
    {
        public Team team;
    }

    public static class ProjectileHitHarmonyPatch
    {
        public static bool Prefix(ProjectileHit __instance, RaycastHit sentHit)
        {
            IgnoreProjectileForTeam ignore = __instance.GetComponent<IgnoreProjectileForTeam>();
            if (ignore == null) return true;
            Unit target = sentHit.transform != null ? sentHit.transform.GetComponentInParent<Unit>() : null;
            return target == null || target.Team != ignore.team;
        }
    }
}
