/*
 * Finds objects by walking scene hierarchies, in place of Unity's global `FindObjectOfType` and
 * `FindObjectsOfType`, and keeps short-lived per-type caches. A single lookup returns the eligible
 * object with the lowest instance ID and is cached for 0.25 s, or 5 s in the Slow variant.
 * `FindObjectsOfType` rescans on every call, while `FindObjectsOfTypeSlow` caches for 5 s and
 * returns copies. Every scene load, unload or active-scene change clears both caches, and each
 * lookup calls `Initialize`, which subscribes to those events the first time. `Eligible` decides
 * which objects count.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlroTec
{
    public static class SafeSearch
    {
        /// <summary>
        /// `MissingTtl` applies to cached empty results, so an object that appears shortly
        /// afterwards is found within a quarter second, even when the Slow variants are used.
        /// </summary>
        private const float SingleTtl = 0.25f, MissingTtl = 0.25f, SlowTtl = 5.0f;
        private static readonly Dictionary<Type, SingleEntry> Singles = new Dictionary<Type, SingleEntry>();
        private static readonly Dictionary<Type, ArrayEntry> Arrays = new Dictionary<Type, ArrayEntry>();
        private sealed class SingleEntry { internal UnityEngine.Object Value; internal float Stamp; }
        private sealed class ArrayEntry { internal UnityEngine.Object[] Values; internal float Stamp; }
        private static bool _listening;

        internal static void Initialize()
        {
            // The flag prevents duplicate event subscriptions when `Initialize` runs on every
            // lookup.
            if (_listening) return;
            SceneManager.sceneLoaded += Loaded; SceneManager.sceneUnloaded += Unloaded; SceneManager.activeSceneChanged += Changed;
            _listening = true; Reset();
        }

        internal static void Shutdown()
        {
            if (_listening)
            {
                SceneManager.sceneLoaded -= Loaded; SceneManager.sceneUnloaded -= Unloaded; SceneManager.activeSceneChanged -= Changed;
                _listening = false;
            }
            Reset();
        }

        private static void Loaded(Scene scene, LoadSceneMode mode) { Reset(); }
        private static void Unloaded(Scene scene) { Reset(); }
        private static void Changed(Scene previous, Scene current) { Reset(); }
        public static void Reset() { Singles.Clear(); Arrays.Clear(); }

        public static T FindObjectOfType<T>() where T : UnityEngine.Object { return FindSingle<T>(SingleTtl); }
        public static T FindObjectOfTypeSlow<T>() where T : UnityEngine.Object { return FindSingle<T>(SlowTtl); }

        private static T FindSingle<T>(float ttl) where T : UnityEngine.Object
        {
            Initialize(); float now = Time.unscaledTime; SingleEntry cached;
            if (Singles.TryGetValue(typeof(T), out cached))
            {
                // The cast to `object` checks for a real null reference, which marks a cached
                // "nothing found". A destroyed Unity object is not such a miss: it fails
                // `Eligible` instead, which forces a rescan.
                bool miss = (object)cached.Value == null; float age = now - cached.Stamp;
                // For example, an entry stamped at 10.0 is returned at 10.2 (age 0.2 < 0.25) if
                // the object is still eligible, and rescanned at 10.3. A negative age, where the
                // clock is behind the stamp, also forces a rescan.
                if (age >= 0.0f && age < (miss ? MissingTtl : ttl) && (miss || Eligible(cached.Value, false))) return (T)cached.Value;
            }
            T best = default(T); int bestId = int.MaxValue;
            ForEachInScenes<T>(false, delegate(T value) { int id = value.GetInstanceID(); if (id < bestId) { bestId = id; best = value; } });
            // Null results are cached as well; these are the miss entries checked above.
            Singles[typeof(T)] = new SingleEntry { Value = best, Stamp = now };
            return best;
        }

        /// <summary>
        /// Not cached; inactive objects are excluded.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : UnityEngine.Object { return FindObjectsOfTypeAll<T>(false); }
        public static T[] FindObjectsOfTypeSlow<T>() where T : UnityEngine.Object
        {
            Initialize(); float now = Time.unscaledTime; ArrayEntry cached;
            bool valid = Arrays.TryGetValue(typeof(T), out cached);
            if (valid)
            {
                // An empty result expires after 0.25 s and a non-empty one after 5 s.
                float age = now - cached.Stamp; valid = age >= 0.0f && age < (cached.Values.Length == 0 ? MissingTtl : SlowTtl);
                // A single element that is no longer eligible invalidates the whole cached array.
                if (valid) foreach (UnityEngine.Object value in cached.Values) { if (!Eligible(value, false)) { valid = false; break; } }
            }
            if (!valid)
            {
                // The stored array is created as `T[]`, so the clone below can be cast back to
                // `T[]` even though the field is typed `Object[]`.
                cached = new ArrayEntry { Values = FindObjectsOfType<T>(), Stamp = now };
                Arrays[typeof(T)] = cached;
            }
            // 返回副本，防止调用方修改缓存；空数组也不分配。
            return cached.Values.Length == 0 ? Array.Empty<T>() : (T[])cached.Values.Clone();
        }

        public static T[] FindObjectsOfTypeAll<T>(bool includeInactive) where T : UnityEngine.Object
        {
            Initialize(); List<T> found = new List<T>();
            ForEachInScenes<T>(includeInactive, delegate(T value) { found.Add(value); });
            found.Sort(delegate(T a, T b) { return a.GetInstanceID().CompareTo(b.GetInstanceID()); });
            return found.ToArray();
        }

        private static bool Eligible(UnityEngine.Object value, bool includeInactive)
        {
            if (value == null) return false;
            // A Component is judged by its GameObject and a GameObject by itself. Any other kind
            // of Object has no GameObject and is rejected.
            Component component = value as Component; GameObject go = component != null ? component.gameObject : value as GameObject;
            // The DontSave check applies only when inactive objects are excluded.
            if (go == null || (!includeInactive && ((value.hideFlags | go.hideFlags) & HideFlags.DontSave) != 0)) return false;
            // The object must belong to a valid, loaded scene. Activity is required only when
            // inactive objects are excluded.
            Scene scene = go.scene; return scene.IsValid() && scene.isLoaded && (includeInactive || go.activeInHierarchy);
        }

        private static void ForEachInScenes<T>(bool includeInactive, System.Action<T> visit) where T : UnityEngine.Object
        {
            HashSet<int> seen = new HashSet<int>();
            for (int i = 0; i < SceneManager.sceneCount; i++) Collect<T>(SceneManager.GetSceneAt(i), includeInactive, seen, visit);
            Collect<T>(SafePlayerCameraSearch.PersistentScene, includeInactive, seen, visit);
        }

        private static void Collect<T>(Scene scene, bool includeInactive, HashSet<int> seen, System.Action<T> visit) where T : UnityEngine.Object
        {
            // `seen` holds scene handles, so the persistent scene is skipped if it was already
            // visited among the loaded scenes.
            if (!scene.IsValid() || !scene.isLoaded || !seen.Add(scene.handle)) return;
            GameObject[] roots = scene.GetRootGameObjects();
            for (int r = 0; r < roots.Length; r++)
            {
                // When inactive objects are included, inactive roots are walked as well.
                GameObject root = roots[r]; if (root == null || (!includeInactive && !root.activeInHierarchy)) continue;
                // GameObjects are reached through their Transforms, since every GameObject has
                // one. A `T` that is neither a GameObject nor a Component type matches nothing.
                if (typeof(T) == typeof(GameObject)) { Transform[] ts = root.GetComponentsInChildren<Transform>(includeInactive); for (int i = 0; i < ts.Length; i++) if (ts[i] != null && Eligible(ts[i].gameObject, includeInactive)) visit((T)(object)ts[i].gameObject); }
                else if (typeof(Component).IsAssignableFrom(typeof(T))) { T[] values = root.GetComponentsInChildren<T>(includeInactive); for (int i = 0; i < values.Length; i++) if (Eligible(values[i], includeInactive)) visit(values[i]); }
            }
        }
    }
}
