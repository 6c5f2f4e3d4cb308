/*
 * Replaces the one parameterless generic `FindObjectOfType` call for `MainMenuTimeHandler` inside
 * `MainMenuUnitSpawner.Start` with a walk over the root objects of every loaded scene, plus the
 * persistent scene that `SafePlayerCameraSearch` exposes. The transpiler points the call at
 * `FindTimeHandler`. `FindTimeHandler` feeds `Collect`, which keeps active handlers that are not
 * flagged DontSave, drops duplicates, and picks the one with the lowest instance ID. The
 * transpiler throws unless it rewrites exactly one such call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlroTec
{
    /// <summary>
    /// 把 MainMenuUnitSpawner.Start 里对 MainMenuTimeHandler 的 FindObjectOfType 全局查询
    /// 替换为当前已加载场景的层级扫描。
    /// 不修改 MainMenuTimeHandler，因此暂停菜单、说明、设置、胜负 UI、
    /// 开场、胜利和战局内时间处理全部保持原有行为。
    /// </summary>
    internal static class SafeMainMenuTimeSearch
    {
        /// <summary>
        /// Any exception during the scene walk is swallowed, so the result is whatever was selected
        /// before the failure, or null. The log line is written on every call, whatever the
        /// outcome.
        /// </summary>
        internal static MainMenuTimeHandler FindTimeHandler()
        {
            MainMenuTimeHandler first = null;
            int count = 0;
            // `scenes` records visited scene handles, so the persistent scene is not scanned twice
            // when it is also in the loaded list. `instances` records handler instance IDs, so no
            // handler is counted twice.
            HashSet<int> scenes = new HashSet<int>();
            HashSet<int> instances = new HashSet<int>();
            try
            {
                for (int i = 0; i < SceneManager.sceneCount; i++) Collect(SceneManager.GetSceneAt(i), scenes, instances, ref first, ref count);
                Collect(SafePlayerCameraSearch.PersistentScene, scenes, instances, ref first, ref count);
            }
            catch { }
            if (CrashGuardPlugin.Log != null)
                CrashGuardPlugin.Log.LogInfo("(MainMenuUnitSpawnerFix) Hierarchy search found=" + count +
                    " selected=" + (first != null ? first.GetInstanceID().ToString() : "none") +
                    " scenes=" + scenes.Count + " activeScene=" + SceneManager.GetActiveScene().name);
            return first;
        }

        private static void Collect(Scene scene, HashSet<int> scenes, HashSet<int> instances, ref MainMenuTimeHandler first, ref int count)
        {
            // `scenes.Add` also serves as the visited check: a handle that is already present
            // returns false and the scene is skipped.
            if (!scene.IsValid() || !scene.isLoaded || !scenes.Add(scene.handle)) return;
            GameObject[] roots;
            // If reading the roots fails, only this scene is abandoned. Below, a failure on one
            // root skips only that root.
            try { roots = scene.GetRootGameObjects(); } catch { return; }
            for (int i = 0; i < roots.Length; i++)
            {
                GameObject root = roots[i];
                if (root == null || !root.activeInHierarchy) continue;
                MainMenuTimeHandler[] handlers;
                try { handlers = root.GetComponentsInChildren<MainMenuTimeHandler>(false); } catch { continue; }
                for (int j = 0; j < handlers.Length; j++)
                {
                    MainMenuTimeHandler value = handlers[j];
                    // A handler is rejected if it is inactive, if either the component or its
                    // GameObject carries DontSave, or if its instance ID was already counted.
                    if (value == null || !value.gameObject.activeInHierarchy ||
                        ((value.hideFlags | value.gameObject.hideFlags) & HideFlags.DontSave) != 0 ||
                        !instances.Add(value.GetInstanceID())) continue;
                    count++;
                    // Taking the lowest instance ID makes the choice independent of scene and root
                    // order. For example, with handlers whose IDs are 340 and -1200, -1200 is kept
                    // whichever is met first.
                    if (first == null || value.GetInstanceID() < first.GetInstanceID()) first = value;
                }
            }
        }
    }

    [HarmonyPatch(typeof(MainMenuUnitSpawner), "Start")]
    public static class MainMenuUnitSpawnerCrashFix
    {
        /// <summary>
        /// The call is matched by declaring type, name, generic argument and zero parameters. The
        /// replacement is also a static method with no parameters that returns a
        /// `MainMenuTimeHandler`, so the stack stays the same and only the operand changes.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo replacement = AccessTools.Method(typeof(SafeMainMenuTimeSearch), "FindTimeHandler");
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                MethodInfo method = instruction.operand as MethodInfo;
                if (method != null && method.DeclaringType == typeof(UnityEngine.Object) &&
                    method.Name == "FindObjectOfType" && method.IsGenericMethod && method.GetParameters().Length == 0 &&
                    method.GetGenericArguments()[0] == typeof(MainMenuTimeHandler))
                {
                    instruction.operand = replacement;
                    replaced++;
                }
                yield return instruction;
            }
            // This check runs only after every instruction has been yielded, that is, once Harmony
            // has consumed the whole sequence. Zero matches or several matches both throw.
            if (replaced != 1)
                throw new InvalidOperationException("MainMenuUnitSpawnerFix expected one MainMenuTimeHandler search, got " + replaced);
            if (CrashGuardPlugin.Log != null)
                CrashGuardPlugin.Log.LogInfo("(MainMenuUnitSpawnerFix) 已把 MainMenuUnitSpawner.Start 的全局搜索替换为场景层级搜索。");
        }
    }
}
