/*
 * Sends the global FindObjectOfType<T>() calls in four BaseGameMode methods, and in its placement
 * iterator's MoveNext, to FindActive instead. FindActive walks the root objects of loaded scenes
 * plus the persistent scene. TargetMethods supplies the five methods and throws if any is missing.
 * The transpiler checks each rewritten call against a per-method list of expected types in IL
 * order, and throws on any extra, missing or out-of-order search, so a changed method is never
 * patched partly. FindActive returns the active, non-DontSave match with the lowest instance ID.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlroTec
{
    internal static class SafeGameModeComponentSearch
    {
        /// <summary>
        /// Shared by every T, so at most 24 FindActive calls in total are logged.
        /// </summary>
        private static int _logged;

        /// <summary>
        /// Keeps only a running count and the current best match rather than building an array.
        /// With matches of ID 12 and -30 it returns the -30 one, and it returns null when nothing
        /// matches.
        /// </summary>
        internal static T FindActive<T>() where T : Component
        {
            T first = null;
            int count = 0;
            var scenes = new HashSet<int>();
            for (int index = 0; index < SceneManager.sceneCount; index++)
            {
                Collect(SceneManager.GetSceneAt(index), scenes, ref first, ref count);
            }
            // Skipped here when the persistent scene was already walked through the scene list,
            // since its handle is then in scenes.
            Collect(SafePlayerCameraSearch.PersistentScene, scenes, ref first, ref count);
            if (_logged < 24 && CrashGuardPlugin.Log != null)
            {
                _logged++;
                CrashGuardPlugin.Log.LogInfo("(GameModeSearchFix) type=" + typeof(T).FullName +
                    " found=" + count + " selected=" + (first != null ? first.GetInstanceID().ToString() : "none") +
                    " scenes=" + scenes.Count + " activeScene=" + SceneManager.GetActiveScene().name);
            }
            return first;
        }

        private static void Collect<T>(
            Scene scene,
            HashSet<int> scenes,
            ref T first,
            ref int count)
            where T : Component
        {
            // Only loaded scenes are walked, and each scene handle only once.
            if (!scene.IsValid() || !scene.isLoaded || !scenes.Add(scene.handle)) return;
            GameObject[] roots = scene.GetRootGameObjects();
            for (int rootIndex = 0; rootIndex < roots.Length; rootIndex++)
            {
                GameObject root = roots[rootIndex];
                if (root == null || !root.activeInHierarchy) continue;
                T[] found = root.GetComponentsInChildren<T>(false);
                for (int index = 0; index < found.Length; index++)
                {
                    T value = found[index];
                    if (value == null || !value.gameObject.activeInHierarchy ||
                        (value.hideFlags & HideFlags.DontSave) != 0 ||
                        (value.gameObject.hideFlags & HideFlags.DontSave) != 0)
                    {
                        continue;
                    }
                    count++;
                    // count includes every accepted match and is used only in the log line, while
                    // first keeps the minimum instance ID.
                    if (first == null || value.GetInstanceID() < first.GetInstanceID()) first = value;
                }
            }
        }
    }

    [HarmonyPatch]
    public static class GameModeSearchCrashFix
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "Start", "OnEnterNewScene", "FindPlacementCamera", "StartGame" })
            {
                MethodInfo method = AccessTools.DeclaredMethod(
                    typeof(Landfall.TABS.GameMode.BaseGameMode), name);
                if (method == null) throw new MissingMethodException(typeof(Landfall.TABS.GameMode.BaseGameMode).FullName, name);
                yield return method;
            }
            MethodInfo moveNext = null;
            foreach (Type nested in typeof(Landfall.TABS.GameMode.BaseGameMode).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Exactly one nested type starting with this name must exist; a second one throws
                // rather than guessing which MoveNext to patch.
                if (!nested.Name.StartsWith("<RunEnterPlacementStateSequence>", StringComparison.Ordinal)) continue;
                if (moveNext != null) throw new InvalidOperationException("GameModeSearchFix found multiple placement iterators");
                moveNext = AccessTools.DeclaredMethod(nested, "MoveNext");
                if (moveNext == null) throw new MissingMethodException(nested.FullName, "MoveNext");
            }
            if (moveNext == null) throw new MissingMethodException("BaseGameMode placement iterator was not found");
            yield return moveNext;
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions,
            MethodBase __originalMethod)
        {
            // Holds the types of the FindObjectOfType calls each target must contain, in the order
            // they appear in its IL.
            Type[] expected;
            if (__originalMethod.DeclaringType == typeof(Landfall.TABS.GameMode.BaseGameMode))
            {
                switch (__originalMethod.Name)
                {
                    case "Start":
                    case "OnEnterNewScene":
                        expected = new[] {
                            typeof(Landfall.TABS.PlacementUI), typeof(UIMapSelector),
                            typeof(Landfall.TABS.SandboxPlacementCamera), typeof(CameraMovementZoomIn),
                            typeof(UIStateManager.InterfaceStateManager) };
                        break;
                    case "FindPlacementCamera":
                        expected = new[] { typeof(Landfall.TABS.SandboxPlacementCamera) };
                        break;
                    case "StartGame":
                        expected = new[] { typeof(Landfall.TABS.WinConditions.ToggleGroupCallback) };
                        break;
                    default:
                        throw new InvalidOperationException("Unexpected BaseGameMode method: " + __originalMethod);
                }
            }
            else
            {
                // Any target not declared on BaseGameMode is the placement iterator's MoveNext,
                // which must hold exactly one SandboxPlacementCamera search.
                expected = new[] { typeof(Landfall.TABS.SandboxPlacementCamera) };
            }
            var output = new List<CodeInstruction>(instructions);
            // This is the open generic FindActive; it is closed over each found type, so the
            // replacement returns the same T as the call it swaps.
            MethodInfo safeFind = AccessTools.Method(typeof(SafeGameModeComponentSearch), "FindActive");
            int replaced = 0;
            foreach (var instruction in output)
            {
                var method = instruction.operand as MethodInfo;
                if (method == null || method.DeclaringType != typeof(UnityEngine.Object) ||
                    method.Name != "FindObjectOfType" || !method.IsGenericMethod ||
                    method.GetParameters().Length != 0)
                {
                    continue;
                }
                Type type = method.GetGenericArguments()[0];
                // Example: if the first search in Start is for UIMapSelector, replaced is 0 and
                // expected[0] is PlacementUI, so this throws.
                if (replaced >= expected.Length || expected[replaced] != type)
                {
                    throw new InvalidOperationException("GameModeSearchFix unexpected search in " +
                        __originalMethod + ": " + type);
                }
                // Only the operand changes, because both methods are static and take no arguments,
                // so the stack stays the same.
                instruction.operand = safeFind.MakeGenericMethod(type);
                replaced++;
            }
            // This also catches too few searches, for example FindPlacementCamera with no search
            // at all.
            if (replaced != expected.Length)
            {
                throw new InvalidOperationException("GameModeSearchFix expected " + expected.Length +
                    " searches in " + __originalMethod + ", got " + replaced);
            }
            if (CrashGuardPlugin.Log != null)
            {
                CrashGuardPlugin.Log.LogInfo("(GameModeSearchFix) Replaced " + replaced +
                    " global searches in " + __originalMethod.DeclaringType.FullName + "." +
                    __originalMethod.Name + " with scene hierarchy searches.");
            }
            return output;
        }
    }
}
