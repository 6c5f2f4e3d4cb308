/*
 * Replaces the single global PostProcessVolume lookup in MainMenuButtons.Start with a walk over
 * the loaded scenes plus SafePlayerCameraSearch.PersistentScene. Among the eligible active volumes
 * it picks the one with the lowest instance ID. The transpiler swaps only the call operand, and
 * FindActiveVolume logs how many candidates it saw and which one it picked.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace AlroTec
{
    static class SafeMainMenuVolumeSearch
    {
        internal static PostProcessVolume FindActiveVolume()
        {
            PostProcessVolume best = null;
            var count = 0;
            // Handles of scenes already visited, so the persistent scene is not walked twice when
            // it also appears among the loaded scenes.
            var scenes = new HashSet<int>();
            for (var index = 0; index < UnityEngine.SceneManagement.SceneManager.sceneCount; index++)
                Collect(UnityEngine.SceneManagement.SceneManager.GetSceneAt(index), scenes, ref best, ref count);
            Collect(SafePlayerCameraSearch.PersistentScene, scenes, ref best, ref count);
            if (CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogInfo("(MainMenuSearchFix) Hierarchy search found=" + count + " selected=" + (best != null ? best.GetInstanceID().ToString() : "none") + " scenes=" + scenes.Count + " activeScene=" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            return best;
        }

        static void Collect(UnityEngine.SceneManagement.Scene scene, HashSet<int> scenes, ref PostProcessVolume first, ref int count)
        {
            if (!scene.IsValid() || !scene.isLoaded || !scenes.Add(scene.handle)) return;
            foreach (var root in scene.GetRootGameObjects())
            {
                if (root == null || !root.activeInHierarchy) continue;
                // Passing false leaves out inactive children; inactive roots were already skipped
                // above.
                var volumes = root.GetComponentsInChildren<PostProcessVolume>(false);
                foreach (var volume in volumes)
                {
                    // Volumes marked DontSave on the component or its GameObject, and volumes that
                    // carry a RuntimePostFxVolumeMarker, are not candidates.
                    if (volume == null || !volume.gameObject.activeInHierarchy || (volume.hideFlags & HideFlags.DontSave) != 0 || (volume.gameObject.hideFlags & HideFlags.DontSave) != 0 || volume.GetComponent<RuntimePostFxVolumeMarker>() != null) continue;
                    ++count;
                    // The lowest instance ID wins across all scenes: IDs 412 and -86 select -86.
                    // With no candidates, the result stays null.
                    if (first == null || volume.GetInstanceID() < first.GetInstanceID()) first = volume;
                }
            }
        }
    }

    [HarmonyPatch(typeof(MainMenuButtons), "Start")]
    public static class MainMenuSearchCrashFix
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = new List<CodeInstruction>(instructions);
            var replacement = AccessTools.Method(typeof(SafeMainMenuVolumeSearch), "FindActiveVolume", null, null);
            var matches = 0;
            foreach (var instruction in list)
            {
                var method = instruction.operand as MethodInfo;
                // Matches only the parameterless generic FindObjectOfType<PostProcessVolume>() on
                // UnityEngine.Object. The replacement is also static, parameterless and returns
                // PostProcessVolume, so the stack stays the same.
                if (method != null && method.DeclaringType == typeof(UnityEngine.Object) && method.Name == "FindObjectOfType" && method.IsGenericMethod && method.GetParameters().Length == 0 && method.GetGenericArguments()[0] == typeof(PostProcessVolume))
                {
                    instruction.operand = replacement;
                    ++matches;
                }
            }
            // Zero matches or more than one throw, so Harmony rejects the patch instead of
            // applying part of it.
            if (matches != 1) throw new InvalidOperationException("MainMenuSearchFix expected one PostProcessVolume search, got " + matches);
            if (CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogInfo("(MainMenuSearchFix) Replaced MainMenuButtons.Start PostProcessVolume global search with scene hierarchy search.");
            return list;
        }
    }
}
