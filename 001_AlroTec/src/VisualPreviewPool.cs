/*
 * Reuses preview GameObjects by string key. Acquire takes the newest idle entry with the same key,
 * rewinds it and marks it active; on a miss it calls the factory and tracks the result only if its
 * root carries a pure reusable-visual provider. Release checks that a tracked object is still
 * pure, unchanged in component count and within limits before deactivating it into the idle list,
 * and destroys it otherwise. Trim evicts the oldest idle entries by count, total bytes or 30
 * seconds of idleness; Tick sweeps once a second, and a scene change clears everything.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlroTec
{
    // Pools returned visual preview objects only.
    internal static class VisualPreviewPool
    {
        private sealed class Entry
        {
            internal string Key;
            internal GameObject Object;
            internal IRuntimeReusableVisual Provider;
            /// <summary>
            /// Provider-reported size, refreshed on Release; the pool-wide Bytes sums idle entries
            /// only.
            /// </summary>
            internal long Bytes;
            internal float IdleAt;
            /// <summary>
            /// Component count at creation, compared on Release to catch added or removed
            /// components.
            /// </summary>
            internal int ComponentCount;
        }
        private static readonly List<Entry> Idle = new List<Entry>();
        private static readonly Dictionary<GameObject, Entry> Active = new Dictionary<GameObject, Entry>();
        /// <summary>
        /// Scratch list, because keys cannot be removed from Active while enumerating it.
        /// </summary>
        private static readonly List<GameObject> Dead = new List<GameObject>();
        private static float _nextSweep;
        internal static long Bytes, Hits, Misses;
        internal static int Limit = 8;
        internal static long ByteLimit = 32L * 1024 * 1024;
        /// <summary>
        /// Subscribed once, when the class is first used.
        /// </summary>
        static VisualPreviewPool() { SceneManager.activeSceneChanged += (oldScene, newScene) => Clear(); }

        internal static GameObject Acquire(string key, Func<GameObject> create)
        {
            // Stale entries whose object was destroyed are dropped and the search continues.
            for (var index = Idle.Count - 1; index >= 0; index--)
            {
                var entry = Idle[index];
                if (entry.Key != key) continue;
                Idle.RemoveAt(index); Bytes -= entry.Bytes;
                if (entry.Object == null) continue;
                // The object comes back as Release left it, deactivated.
                entry.Provider.RewindVisual(); Active[entry.Object] = entry; Hits++; return entry.Object;
            }
            Misses++;
            var go = create();
            // Only components on the root object count; objects without a qualifying provider are
            // returned untracked, so Release later returns false for them.
            foreach (var behaviour in go.GetComponents<MonoBehaviour>())
                if (behaviour is IRuntimeReusableVisual provider && provider.PureVisual)
                {
                    Active[go] = new Entry { Key = key, Object = go, Provider = provider,
                        Bytes = provider.RetainedBytes, ComponentCount = Components(go) };
                    break;
                }
            return go;
        }

        /// <summary>
        /// True means the pool took ownership, idling or destroying the object; false leaves it
        /// with the caller.
        /// </summary>
        internal static bool Release(GameObject go)
        {
            if (go == null) return false;
            if (!Active.TryGetValue(go, out var entry)) return false;
            Active.Remove(go);
            var renderers = new List<Renderer>(); var providers = new List<MonoBehaviour>();
            var particles = new List<ParticleSystem>();
            entry.Bytes = entry.Provider.RetainedBytes;
            // Any failed check destroys the object instead of pooling it, e.g. a 40 MiB entry
            // against the 32 MiB ByteLimit.
            if (!entry.Provider.PureVisual || Components(go) != entry.ComponentCount
                || !VisualBudget.Pure(go, renderers, providers, particles) || Limit <= 0 || entry.Bytes > ByteLimit)
            { RuntimeObjectTemplate.DestroyOwned(go); return true; }
            // Tint drivers are disposed before idling; Components ignores them, so counts stay
            // comparable.
            foreach (var driver in go.GetComponentsInChildren<ObjectTintDriver>(true)) driver.Dispose();
            go.SetActive(false); entry.IdleAt = Time.unscaledTime; Idle.Add(entry); Bytes += entry.Bytes;
            // Example: with Limit 8, idling a ninth entry evicts the oldest one.
            Trim(false);
            return true;
        }

        /// <summary>
        /// Tracked objects are only deactivated and stay in Active; untracked ones are destroyed.
        /// </summary>
        internal static void Finish(GameObject go)
        {
            if (go != null && Active.ContainsKey(go)) go.SetActive(false);
            else if (go != null) RuntimeObjectTemplate.DestroyOwned(go);
        }
        private static int Components(GameObject go)
        { int count = 0; foreach (var c in go.GetComponentsInChildren<Component>(true)) if (!(c is ObjectTintDriver)) count++; return count; }
        private static void Trim(bool all)
        {
            // Entries are appended, so Idle[0] is the oldest.
            while (Idle.Count > 0 && (all || Idle.Count > Limit || Bytes > ByteLimit || Time.unscaledTime - Idle[0].IdleAt > 30f))
            {
                var entry = Idle[0]; Idle.RemoveAt(0); Bytes -= entry.Bytes;
                if (entry.Object != null) RuntimeObjectTemplate.DestroyOwned(entry.Object);
            }
        }
        internal static void Tick()
        {
            if (Time.unscaledTime < _nextSweep) return; _nextSweep = Time.unscaledTime + 1f; Trim(false);
            Dead.Clear();
            // Destroyed objects compare equal to null under Unity's equality, so their entries are
            // removed.
            foreach (var item in Active.Keys) if (item == null) Dead.Add(item);
            foreach (var item in Dead) Active.Remove(item);
        }
        internal static void Clear()
        {
            Trim(true); foreach (var entry in Active.Values) if (entry.Object != null) RuntimeObjectTemplate.DestroyOwned(entry.Object);
            Active.Clear();
        }
        internal static string Status { get { return "预览池空闲 " + Idle.Count + " / " + (Bytes / 1048576F).ToString("0.0")
            + " MiB 命中/创建 " + Hits + "/" + Misses; } }
    }
}
