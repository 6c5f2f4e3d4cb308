/*
 * Finds active components of a Component type by walking the root objects of each loaded scene,
 * the plugin's persistent scene and the hierarchy holding AstarPath.active, instead of a global
 * object search. FindByType drives this walk and shares two HashSets across all passes, so each
 * scene and each component is taken only once. It then sorts the result by instance ID, and the
 * generic wrappers only cast it or pick its first element.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlroTec
{
    public static class AstarHierarchySearch
    {
        /// <summary>
        /// Returns the component with the lowest instance ID, or null when none match; for IDs 40,
        /// -120 and -8 it returns the one with -120.
        /// </summary>
        public static T FindObjectOfType<T>() where T : Component
        {
            T[] values = FindObjectsOfType<T>();
            return values.Length > 0 ? values[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Component
        {
            // The double cast works because FindByType builds its array with the requested element
            // type, so the array's runtime type is already T[].
            return (T[])(object)FindByType(typeof(T));
        }

        public static UnityEngine.Object[] FindByType(System.Type type)
        {
            if (type == null) throw new System.ArgumentNullException("type");
            if (!typeof(Component).IsAssignableFrom(type))
            {
                throw new System.ArgumentException("A* scene search requires a Component type.", "type");
            }
            List<Component> values = new List<Component>();
            HashSet<int> scenes = new HashSet<int>();
            // The scene pass and the AstarPath root pass share these handles and instance IDs, so
            // a component already taken from a scene is not added again.
            HashSet<int> objects = new HashSet<int>();
            AstarPath active = AstarPath.active;
            // When AstarPath.active is null this stays default(Scene), and the null check below
            // skips the root pass.
            Scene initializing = active != null ? active.gameObject.scene : default(Scene);
            for (int index = 0; index < SceneManager.sceneCount; index++)
            {
                CollectScene(SceneManager.GetSceneAt(index), initializing, type, scenes, objects, values);
            }
            CollectScene(SafePlayerCameraSearch.PersistentScene, initializing, type, scenes, objects, values);

            // The active AstarPath's own root hierarchy is searched as well, without a global object search.
            if (active != null && initializing.IsValid())
            {
                CollectRoot(active.transform.root.gameObject, type, objects, values);
            }
            // Sorting by instance ID gives a fixed order that does not depend on scene or
            // hierarchy order.
            values.Sort(delegate(Component a, Component b) { return a.GetInstanceID().CompareTo(b.GetInstanceID()); });
            var result = (UnityEngine.Object[])Array.CreateInstance(type, values.Count);
            for (int index = 0; index < values.Count; index++) result[index] = values[index];
            return result;
        }

        private static void CollectScene(
            Scene scene,
            Scene initializing,
            System.Type type,
            HashSet<int> scenes,
            HashSet<int> objects,
            List<Component> values)
        {
            if (!scene.IsValid())
                return;
            // The active AstarPath's scene is accepted even before it reports as loaded.
            if ((!scene.isLoaded && !(initializing.IsValid() && scene.handle == initializing.handle)) ||
                !scenes.Add(scene.handle))
                return;
            GameObject[] roots = scene.GetRootGameObjects();
            for (int index = 0; index < roots.Length; index++)
            {
                CollectRoot(roots[index], type, objects, values);
            }
        }

        private static void CollectRoot(
            GameObject root,
            System.Type type,
            HashSet<int> objects,
            List<Component> values)
        {
            if (root == null || !root.activeInHierarchy)
                return;

            Component[] found = root.GetComponentsInChildren(type, false);
            for (int index = 0; index < found.Length; index++)
            {
                Component value = found[index];
                // The two hideFlags are OR-ed before the test, so a component is rejected when
                // either it or its GameObject has DontSave.
                if (value != null && value.gameObject.activeInHierarchy &&
                    ((value.hideFlags | value.gameObject.hideFlags) & HideFlags.DontSave) == 0 &&
                    objects.Add(value.GetInstanceID()))
                {
                    values.Add(value);
                }
            }
        }
    }
}
