/*
 * Caches converted Texture2D copies of source textures, counting references. Acquire finds an
 * entry by the copy itself or by a key built from the source id, updateCount, size, wrap, filter
 * and aniso settings; otherwise it converts a new copy. When its last Lease is released, an entry
 * goes to the end of the idle list if its source is unchanged, and otherwise is destroyed at once.
 * Trim evicts idle entries from the front, and the static constructor trims every idle entry on
 * each scene unload. Retain adds a lease to an existing copy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlroTec
{
    internal static class NeutralTextureCache
    {
        internal sealed class Entry
        {
            internal Texture Source;
            internal Texture2D Copy;
            internal uint Version;
            internal long Bytes;
            internal int References;
            internal string Key;
            /// <summary>
            /// Not null only while References is zero and the entry sits in the idle list.
            /// </summary>
            internal LinkedListNode<Entry> Idle;
        }

        internal sealed class Lease : IDisposable
        {
            private Entry _entry;
            internal Texture2D Texture { get { return _entry == null ? null : _entry.Copy; } }

            internal Lease(Entry entry)
            {
                _entry = entry;
                // A new lease takes the entry off the idle list, so Trim cannot destroy a copy
                // that is in use.
                entry.References++;
                RemoveIdle(entry);
            }

            public void Dispose()
            {
                Entry entry = _entry;
                _entry = null;
                // Clearing _entry first makes a repeated Dispose of one lease a no-op. Only the
                // last release gets past this line.
                if (entry == null || --entry.References != 0) return;
                // Entries with no key (sources that are not Texture2D), destroyed sources, and
                // sources whose updateCount changed since conversion are dropped instead of kept
                // idle.
                if (entry.Key == null || entry.Source == null || entry.Source.updateCount != entry.Version)
                {
                    Remove(entry); return;
                }
                // Released entries go to the end, so Idle.First is always the oldest release.
                entry.Idle = Idle.AddLast(entry);
                IdleBytes += entry.Bytes;
                Trim(false);
            }
        }

        private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>();
        private static readonly Dictionary<Texture, Entry> Copies = new Dictionary<Texture, Entry>();
        private static readonly LinkedList<Entry> Idle = new LinkedList<Entry>();
        internal static long ResidentBytes, IdleBytes, Hits, Misses;
        /// <summary>
        /// 64 &lt;&lt; 20 is 67,108,864 bytes, or 64 MiB.
        /// </summary>
        internal static long IdleLimit = 64L << 20;

        static NeutralTextureCache()
        {
            SceneManager.sceneUnloaded += delegate(Scene scene) { Trim(true); };
        }

        internal static Lease Acquire(Texture source, Func<Texture, Texture2D> convert)
        {
            Entry entry;
            // Passing a copy made earlier resolves to that copy's own entry.
            if (Copies.TryGetValue(source, out entry) && entry.Copy != null) { Hits++; return new Lease(entry); }
            // Only a Texture2D gets a key. Because updateCount is part of the key, a changed
            // source misses and is converted again.
            string key = source is Texture2D ?
                source.GetInstanceID().ToString() + ":" + source.updateCount + ":" +
                source.width + ":" + source.height + ":" + (int)source.wrapMode + ":" +
                (int)source.filterMode + ":" + source.anisoLevel : null;
            if (key != null && Entries.TryGetValue(key, out entry) &&
                entry.Source == source && entry.Copy != null)
            {
                Hits++; return new Lease(entry);
            }
            Misses++;
            Texture2D copy = convert(source);
            // A failed conversion still counts as a miss, but nothing is cached.
            if (copy == null) return null;
            entry = new Entry { Source = source, Copy = copy, Version = source.updateCount,
                Key = key,
                Bytes = (long)copy.width * copy.height * 4 };
            // Replaces any older entry with this key. Remove later unmaps a key only if it still
            // points to the same entry.
            if (key != null) Entries[key] = entry;
            Copies[copy] = entry;
            ResidentBytes += entry.Bytes;
            return new Lease(entry);
        }

        internal static IDisposable Retain(Texture copy)
        {
            Entry entry;
            // Gives null for any texture this cache did not create.
            return copy != null && Copies.TryGetValue(copy, out entry) ? new Lease(entry) : null;
        }

        private static void RemoveIdle(Entry entry)
        {
            if (entry.Idle == null) return;
            Idle.Remove(entry.Idle); entry.Idle = null; IdleBytes -= entry.Bytes;
        }

        private static void Remove(Entry entry)
        {
            RemoveIdle(entry);
            Entry registered;
            if (entry.Key != null && Entries.TryGetValue(entry.Key, out registered) &&
                registered == entry) Entries.Remove(entry.Key);
            Copies.Remove(entry.Copy);
            ResidentBytes -= entry.Bytes;
            if (entry.Copy != null) UnityEngine.Object.Destroy(entry.Copy);
        }

        internal static void Trim(bool all)
        {
            // With all set, the idle list is emptied. Otherwise the oldest entries go until idle
            // bytes are at most IdleLimit and no more than 128 remain.
            while (Idle.First != null && (all || IdleBytes > IdleLimit || Idle.Count > 128))
                Remove(Idle.First.Value);
        }

        internal static string Status
        {
            get
            {
                return "中和纹理 " + (ResidentBytes / 1048576f).ToString("0.0") +
                    " MiB（空闲 " + (IdleBytes / 1048576f).ToString("0.0") + "） 命中/创建 " +
                    Hits + "/" + Misses;
            }
        }
    }
}
