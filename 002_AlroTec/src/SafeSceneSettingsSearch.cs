/*
 * Replaces global object searches for map settings and inspector panels with scene-based lookups.
 * `FindMapSettings` delegates to `SafeGameModeComponentSearch.FindActive`. `FindInspectors` walks
 * the root objects of each loaded scene and the persistent scene, keeps `InspectorPanel`
 * components that are active and not flagged DontSave, and returns them sorted by instance ID.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.UI.WinConditions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlroTec
{
    internal static class SafeSceneSettingsSearch
    {
        /// <summary>
        /// Limits the `FindInspectors` log to its first twelve calls.
        /// </summary>
        private static int _logged;

        internal static MapSettingsComponent FindMapSettings()
        {
            return SafeGameModeComponentSearch.FindActive<MapSettingsComponent>();
        }

        internal static InspectorPanel[] FindInspectors()
        {
            List<InspectorPanel> found = new List<InspectorPanel>();
            HashSet<int> scenes = new HashSet<int>();
            // Scene handles are recorded so that the persistent scene is not collected twice when
            // it is also among the loaded scenes.
            for (int i = 0; i < SceneManager.sceneCount; i++) Collect(SceneManager.GetSceneAt(i), scenes, found);
            Collect(SafePlayerCameraSearch.PersistentScene, scenes, found);
            // Sorting by instance ID gives the same order whatever the scene or root order is.
            found.Sort(delegate(InspectorPanel a, InspectorPanel b) { return a.GetInstanceID().CompareTo(b.GetInstanceID()); });
            if (_logged < 12 && CrashGuardPlugin.Log != null)
            {
                _logged++;
                CrashGuardPlugin.Log.LogInfo("(SceneSettingsSearchFix) InspectorPanel found=" + found.Count +
                    " scenes=" + scenes.Count + " activeScene=" + SceneManager.GetActiveScene().name);
            }
            return found.ToArray();
        }

        private static void Collect(Scene scene, HashSet<int> scenes, List<InspectorPanel> found)
        {
            if (!scene.IsValid() || !scene.isLoaded || !scenes.Add(scene.handle)) return;
            // This walk has no exception handling, so any error here reaches the caller of
            // `FindInspectors`.
            GameObject[] roots = scene.GetRootGameObjects();
            for (int r = 0; r < roots.Length; r++)
            {
                GameObject root = roots[r];
                if (root == null || !root.activeInHierarchy) continue;
                InspectorPanel[] values = root.GetComponentsInChildren<InspectorPanel>(false);
                for (int i = 0; i < values.Length; i++)
                {
                    InspectorPanel value = values[i];
                    // No per-instance deduplication is done: scenes are visited once each, and a
                    // component sits under exactly one root.
                    if (value != null && value.gameObject.activeInHierarchy &&
                        ((value.hideFlags | value.gameObject.hideFlags) & HideFlags.DontSave) == 0)
                        found.Add(value);
                }
            }
        }
    }
}
