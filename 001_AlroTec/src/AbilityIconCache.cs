/*
 * Resolves the sprite for a live or saved node scene by looking in the folder of the node's file,
 * and falls back to the game's named sprite table. Two Harmony prefixes on IDK.Main.GetSprite send
 * both overloads into one Read method. Read takes over the call only while RuntimePerf.Enabled is
 * set. The cache is a static dictionary keyed case-insensitively by folder path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
namespace AlroTec
{
    /// <summary>
    /// Loads a replacement ability icon only from the ability file's own content folder.
    /// When the folder holds no loadable image, the game's sprite lookup is used instead.
    /// Decoded sprites are cached and checked against the file's size and write time.
    /// </summary>
    static class AbilityIconCache
    {
        /// <summary>
        /// Per-folder record holding four things: the chosen image path, the folder write time it
        /// was chosen at, and the file write time and length that the cached sprite was decoded
        /// from.
        /// </summary>
        sealed class Entry
        {
            internal string File;
            internal long DirectoryStamp, Modified, Length;
            internal Sprite Sprite;
        }
        static readonly Dictionary<string, Entry> Images =
            new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        internal static Sprite Get(string directory, string image)
        {
            if (Directory.Exists(directory))
            {
                // A folder's write time changes when entries are added, removed or renamed in it,
                // so an unchanged stamp lets the file scan be skipped.
                long stamp = Directory.GetLastWriteTimeUtc(directory).Ticks;
                Entry entry;
                if (!Images.TryGetValue(directory, out entry) || entry.DirectoryStamp != stamp)
                {
                    string newest = null;
                    // Keeps the last .png or .bmp in the order GetFiles returns them. The
                    // extension test is case-sensitive, so only lowercase extensions match, and no
                    // match leaves newest null.
                    foreach (string f in Directory.GetFiles(directory))
                    {
                        string ext = Path.GetExtension(f);
                        if (ext == ".png" || ext == ".bmp") newest = f;
                    }
                    // A rescan that picks the same file keeps the old entry and its sprite, which
                    // is then checked again below. A different file starts a fresh entry with no
                    // sprite.
                    if (entry == null || entry.File != newest) entry = new Entry { File = newest };
                    entry.DirectoryStamp = stamp;
                    Images[directory] = entry;
                }
                if (entry.File != null)
                {
                    FileInfo info = new FileInfo(entry.File);
                    // The cached sprite is reused only while the file still exists with the same
                    // write time and byte length.
                    if (entry.Sprite != null && info.Exists
                        && entry.Modified == info.LastWriteTimeUtc.Ticks
                        && entry.Length == info.Length) return entry.Sprite;

                    if (info.Exists)
                    {
                        // LoadImage resizes the texture to the decoded image, so the 2x2 size does
                        // not limit the result.
                        Texture2D texture = new Texture2D(2, 2);
                        if (ImageConversion.LoadImage(texture, File.ReadAllBytes(entry.File)))
                        {
                            // The rect covers the whole texture, and a pivot of Vector2.zero puts
                            // the pivot at the bottom-left corner.
                            entry.Sprite = Sprite.Create(texture,
                                new Rect(0f, 0f, texture.width, texture.height), Vector2.zero);
                            entry.Modified = info.LastWriteTimeUtc.Ticks;
                            entry.Length = info.Length;
                            return entry.Sprite;
                        }
                        // A failed decode frees the texture and drops through to the fallback,
                        // leaving the entry's old sprite and stamps as they were.
                        UnityEngine.Object.Destroy(texture);
                    }
                }
            }
            Sprite fallback;
            // A null image name is looked up as the empty key, and a missing key yields null.
            return IDK.Main.pepsis.TryGetValue(image ?? "", out fallback) ? fallback : null;
        }
    }

    [HarmonyPatch(typeof(IDK.Main), "GetSprite", new Type[] { typeof(IDK.NodeScene) })]
    public static class AbilityIconCachePatch
    {
        // Returning false from a Harmony prefix skips the original GetSprite, and the caller then
        // gets __result.
        static bool Prefix(IDK.NodeScene nodeScene, ref Sprite __result)
        { return Read(nodeScene, null, ref __result); }
        internal static bool Read(IDK.NodeScene live, IDK.SavedNodeScene saved, ref Sprite result)
        {
            // With RuntimePerf disabled, the prefix returns true and the game's own GetSprite
            // runs.
            if (!RuntimePerf.Enabled) return true;
            try
            {
                // The live scene wins when both are given, and with neither the result is null.
                string path = live != null ? IDK.Main.GetPath(live)
                    : (saved != null ? IDK.Main.GetPath(saved) : null);
                result = path != null
                    ? AbilityIconCache.Get(Path.GetDirectoryName(path),
                        live != null ? live.sceneImage : saved.sceneImage)
                    : null;
                return false;
            }
            catch (Exception e)
            {
                // Any exception still skips the original method and reports no sprite, logging
                // only the message.
                result = null;
                if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(AC icon) " + e.Message);
                return false;
            }
        }
    }

    [HarmonyPatch(typeof(IDK.Main), "GetSprite", new Type[] { typeof(IDK.SavedNodeScene) })]
    public static class SavedAbilityIconCachePatch
    {
        static bool Prefix(IDK.SavedNodeScene nodeScene, ref Sprite __result)
        { return AbilityIconCachePatch.Read(null, nodeScene, ref __result); }
    }
}
