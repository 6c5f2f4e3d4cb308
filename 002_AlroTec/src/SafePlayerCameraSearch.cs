/*
 * Replaces the single FindObjectsOfType<PlayerCamera>() call in PlayerCamerasManager.FindCameras
 * with FindActiveCameras. FindActiveCameras walks the root objects of each loaded scene plus
 * PersistentScene, and returns every active PlayerCamera without DontSave, with duplicates removed
 * and sorted by instance ID. The transpiler throws unless exactly one such call was rewritten.
 */
using System;
using System.Collections.Generic;
using TFBGames;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlroTec
{
    public static class SafePlayerCameraSearch
    {
        /// <summary>
        /// Running count of FindActiveCameras calls, used only to number log lines.
        /// </summary>
        private static int _searches;

        /// <summary>
        /// Set in CrashGuardPlugin.Awake to that plugin's scene, and also read by
        /// AstarHierarchySearch and SafeGameModeComponentSearch.
        /// </summary>
        public static Scene PersistentScene { get; internal set; }

        /// <summary>
        /// Returns a new array on each call, which is empty when no camera qualifies; the sort
        /// gives a fixed instance-ID order whatever the scene order.
        /// </summary>
        internal static PlayerCamera[] FindActiveCameras()
        {
            var cameras = new List<PlayerCamera>();
            var scenes = new HashSet<int>();
            var objects = new HashSet<int>();
            for (int index = 0; index < SceneManager.sceneCount; index++)
            {
                Collect(SceneManager.GetSceneAt(index), cameras, scenes, objects);
            }
            // Primary/UI cameras can reside in Unity's persistent scene while a level is also loaded.
            Collect(PersistentScene, cameras, scenes, objects);
            cameras.Sort(delegate(PlayerCamera a, PlayerCamera b)
            {
                return a.GetInstanceID().CompareTo(b.GetInstanceID());
            });
            if (CrashGuardPlugin.Log != null)
            {
                CrashGuardPlugin.Log.LogInfo("(CameraSearchFix) Hierarchy search #" +
                    (++_searches) + " found=" + cameras.Count + " scenes=" + scenes.Count +
                    " activeScene=" + SceneManager.GetActiveScene().name);
            }
            return cameras.ToArray();
        }

        private static void Collect(
            Scene scene,
            List<PlayerCamera> cameras,
            HashSet<int> scenes,
            HashSet<int> instances)
        {
            // The handle set keeps PersistentScene from being walked twice when it is also in the
            // scene list.
            if (!scene.IsValid() || !scene.isLoaded || !scenes.Add(scene.handle))
                return;
            GameObject[] roots = scene.GetRootGameObjects();
            for (int rootIndex = 0; rootIndex < roots.Length; rootIndex++)
            {
                GameObject root = roots[rootIndex];
                if (root == null || !root.activeInHierarchy) continue;
                PlayerCamera[] found = root.GetComponentsInChildren<PlayerCamera>(false);
                for (int index = 0; index < found.Length; index++)
                {
                    PlayerCamera camera = found[index];
                    // Rejects a camera when either it or its GameObject has DontSave; instances
                    // drops any camera already collected.
                    if (camera == null || !camera.gameObject.activeInHierarchy ||
                        (camera.hideFlags & HideFlags.DontSave) != 0 ||
                        (camera.gameObject.hideFlags & HideFlags.DontSave) != 0 ||
                        !instances.Add(camera.GetInstanceID()))
                    {
                        continue;
                    }
                    cameras.Add(camera);
                }
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(PlayerCamerasManager), "FindCameras")]
    public static class CameraSearchCrashFix
    {
        /// <summary>
        /// Runs as a lazy iterator, so the count check and its exception come only after every
        /// instruction has been read.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            var replacement = HarmonyLib.AccessTools.Method(
                typeof(SafePlayerCameraSearch), "FindActiveCameras");
            int replaced = 0;
            foreach (var instruction in instructions)
            {
                var method = instruction.operand as System.Reflection.MethodInfo;
                if (method != null && method.DeclaringType == typeof(UnityEngine.Object) &&
                    method.Name == "FindObjectsOfType" && method.IsGenericMethod &&
                    method.GetParameters().Length == 0 &&
                    method.GetGenericArguments()[0] == typeof(PlayerCamera))
                {
                    // FindActiveCameras takes no arguments and returns PlayerCamera[] like the
                    // call it replaces, so swapping the operand alone keeps the IL valid.
                    instruction.operand = replacement;
                    replaced++;
                }
                yield return instruction;
            }
            // Both zero matches and more than one match throw.
            if (replaced != 1)
            {
                throw new InvalidOperationException(
                    "CameraSearchFix expected one PlayerCamera search, got " + replaced);
            }
            if (CrashGuardPlugin.Log != null)
            {
                CrashGuardPlugin.Log.LogInfo(
                    "(CameraSearchFix) Replaced PlayerCamerasManager.FindCameras global search with scene hierarchy search.");
            }
        }
    }
}
