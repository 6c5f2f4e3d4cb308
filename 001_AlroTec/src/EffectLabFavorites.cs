using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlroTec
{
    /// <summary>
    /// One Effect Lab favourite: a catalog type (a LabX.Tabs name or "TORLELINSlash"), the resource
    /// key in that catalog and a free note. Entries are immutable; a changed note is a new entry.
    /// </summary>
    internal sealed class EffectLabFavorite
    {
        internal EffectLabFavorite(string type, string key, string note)
        {
            Type = type ?? "";
            Key = key ?? "";
            Note = note ?? "";
        }

        internal string Type { get; }
        internal string Key { get; }
        internal string Note { get; }

        /// <summary>
        /// Type and key joined by a newline, so the same key in two catalogs stays two entries. A
        /// file holds each identity once.
        /// </summary>
        internal string Identity => Type + "\n" + Key;
    }

    /// <summary>
    /// The favourites as last read or written, in file order. Revision identifies the file
    /// content they came from; "" means the file did not exist.
    /// </summary>
    internal sealed class EffectLabFavoritesSnapshot
    {
        internal EffectLabFavoritesSnapshot(string revision, List<EffectLabFavorite> favorites)
        {
            Revision = revision ?? "";
            Favorites = new ReadOnlyCollection<EffectLabFavorite>(favorites);
        }

        internal string Revision { get; }
        internal IEnumerable<EffectLabFavorite> Favorites { get; }
    }

    /// <summary>
    /// favorites.json: {"version":1,"favorites":[{"type":…,"key":…,"note":…}]}, UTF-8 without BOM.
    /// The file is meant to be shared and replaced by hand, so every write first checks that the
    /// file is still the one last read.
    /// </summary>
    internal static class EffectLabFavoritesFile
    {
        internal const int Version = 1;

        /// <summary>
        /// A missing file gives an empty snapshot with revision "". Unreadable or malformed content
        /// throws and leaves the file as it is. Repeated identities are merged into the first
        /// one, which takes a later note only when its own note is empty.
        /// </summary>
        internal static EffectLabFavoritesSnapshot Read(string path)
        {
            if (!File.Exists(path)) return new EffectLabFavoritesSnapshot("", new List<EffectLabFavorite>());
            byte[] bytes = File.ReadAllBytes(path);
            string text;
            // The reader drops a BOM, which a hand-edited file may carry.
            using (var reader = new StreamReader(new MemoryStream(bytes), Encoding.UTF8, true)) text = reader.ReadToEnd();
            JObject root = JObject.Parse(text);
            JToken version = root["version"];
            if (version != null && (version.Type != JTokenType.Integer || (int)version != Version))
                throw new InvalidDataException("unsupported favorites version " + version);
            var entries = new List<EffectLabFavorite>();
            var positions = new Dictionary<string, int>(StringComparer.Ordinal);
            JToken list = root["favorites"];
            if (list != null && list.Type != JTokenType.Null)
            {
                if (list.Type != JTokenType.Array) throw new InvalidDataException("\"favorites\" is not a list");
                foreach (JToken item in list)
                {
                    var entry = item as JObject;
                    string type = entry != null ? Text(entry, "type") : null, key = entry != null ? Text(entry, "key") : null;
                    if (string.IsNullOrEmpty(type) || string.IsNullOrEmpty(key))
                        throw new InvalidDataException("favorite #" + (entries.Count + 1) + " needs a type and a key");
                    var favorite = new EffectLabFavorite(type, key, Text(entry, "note"));
                    int at;
                    if (!positions.TryGetValue(favorite.Identity, out at))
                    {
                        positions.Add(favorite.Identity, entries.Count);
                        entries.Add(favorite);
                    }
                    else if (entries[at].Note.Length == 0 && favorite.Note.Length > 0) entries[at] = favorite;
                }
            }
            return new EffectLabFavoritesSnapshot(Revision(bytes), entries);
        }

        /// <summary>
        /// Writes the entries in order and returns them with the new revision. Throws without
        /// touching the file when it no longer has expectedRevision ("" = must not exist), when an
        /// identity repeats, or when writing fails. The new text goes to a temp file first and then
        /// replaces the old file, which is kept as favorites.json.bak.
        /// </summary>
        internal static EffectLabFavoritesSnapshot Write(string path, IEnumerable<EffectLabFavorite> entries, string expectedRevision)
        {
            var list = new List<EffectLabFavorite>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var items = new JArray();
            foreach (EffectLabFavorite entry in entries)
            {
                if (entry == null || entry.Type.Length == 0 || entry.Key.Length == 0) throw new ArgumentException("a favorite needs a type and a key");
                if (!seen.Add(entry.Identity)) throw new ArgumentException("duplicate favorite: " + entry.Type + " / " + entry.Key);
                list.Add(entry);
                items.Add(new JObject { { "type", entry.Type }, { "key", entry.Key }, { "note", entry.Note } });
            }
            byte[] bytes = new UTF8Encoding(false).GetBytes(new JObject { { "version", Version }, { "favorites", items } }.ToString(Formatting.Indented));
            string current = File.Exists(path) ? Revision(File.ReadAllBytes(path)) : "";
            if (current != (expectedRevision ?? ""))
                throw new IOException("favorites.json was changed outside the lab; reload it first");
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, bytes);
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            return new EffectLabFavoritesSnapshot(Revision(bytes), list);
        }

        static string Text(JObject entry, string name)
        {
            JToken value = entry[name];
            if (value == null || value.Type == JTokenType.Null) return "";
            if (value.Type != JTokenType.String) throw new InvalidDataException("favorite field \"" + name + "\" is not text");
            return (string)value;
        }

        /// <summary>SHA-256 of the file bytes as lowercase hex, so any edit changes it.</summary>
        static string Revision(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                var sb = new StringBuilder(64);
                foreach (byte b in sha.ComputeHash(bytes)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
