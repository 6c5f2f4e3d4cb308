/*
 * Builds and checks a per-ability dependency manifest. Build walks an ability's node graph and the
 * graphs of abilities it runs, recording each node's implementation and each resource, file or
 * custom field value, along with the mods that appear to provide it. Manifests embedded earlier
 * are read from the JSON property and accepted only while the graph stamp still matches; they fill
 * in sources the current scan cannot resolve. Embed writes the manifest back into the .ability
 * JSON, and Text and WriteText render it as a readable report beside that file. Availability and
 * ModStatus check entries against the running game, and custom sound paths must reach
 * ObserveCustomFiles before a scan can credit them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using HarmonyLib;
using IDK;
using Landfall.TABS;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace AlroTec
{
    internal static class SkillDependencyData
    {
        /// <summary>
        /// Names the JSON property that holds the manifest inside the .ability file; Read looks for
        /// it as a quoted name before parsing anything.
        /// </summary>
        internal const string Property = "torlelinDependencies";

        /// <summary>
        /// Hashes the parts with the 64-bit FNV-1a constants, XORing in each UTF-16 char, and
        /// returns 16 lowercase hex digits. Each part is preceded by its length and a colon, so
        /// ["ab","c"] hashes "2:ab1:c" and ["a","bc"] hashes "1:a2:bc", which keeps different
        /// splits distinct. A null part hashes like an empty one.
        /// </summary>
        internal static string Stamp(IEnumerable<string> parts)
        {
            ulong hash = 14695981039346656037UL;
            foreach (string part0 in parts)
            {
                string part = part0 ?? "";
                string frame = part.Length.ToString(CultureInfo.InvariantCulture) + ":";
                for (int i = 0; i < frame.Length; i++) { hash ^= frame[i]; hash *= 1099511628211UL; }
                for (int i = 0; i < part.Length; i++) { hash ^= part[i]; hash *= 1099511628211UL; }
            }
            return hash.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>Reads only our extra property from an .ability file.</summary>
        internal static SkillDependencyManifest Read(string json)
        {
            // A cheap substring test skips the full parse for files that never embedded a
            // manifest.
            if (String.IsNullOrEmpty(json) ||
                json.IndexOf("\"" + Property + "\"", StringComparison.Ordinal) < 0) return null;
            JToken token = JObject.Parse(json)[Property];
            if (token == null || token.Type != JTokenType.Object || token.ToString().Length > 2000000)
                return null;
            SkillDependencyManifest m = token.ToObject<SkillDependencyManifest>();
            if (m == null || m.Schema != 1 || m.Uses == null || m.Uses.Count > 10000) return null;
            m.Uses.RemoveAll(delegate(SkillDependencyUse x) { return x == null; });
            foreach (SkillDependencyUse u in m.Uses)
            {
                if (u.Providers == null) u.Providers = new List<SkillDependencyMod>();
                u.Providers.RemoveAll(delegate(SkillDependencyMod x)
                    { return x == null || String.IsNullOrEmpty(x.Guid); });
            }
            if (m.Notes == null) m.Notes = new List<string>();
            return m;
        }

        /// <summary>
        /// Adds or replaces the property on the parsed root and re-serializes the whole document
        /// indented. A null manifest returns the input text unchanged.
        /// </summary>
        internal static string Embed(string json, SkillDependencyManifest manifest)
        {
            if (manifest == null) return json;
            JObject root = JObject.Parse(json);
            root[Property] = JToken.FromObject(manifest);
            return root.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Fills a use that the current scan left as "unknown" from the first earlier use with the
        /// same Identity whose evidence was known. Evidence is copied, and the required file and
        /// its root are copied only when the new use has none. Providers are appended as fresh
        /// copies, so the two manifests share no provider objects. Uses that are already resolved,
        /// or that have no previous manifest, are left untouched.
        /// </summary>
        internal static void Preserve(SkillDependencyUse use, SkillDependencyManifest previous)
        {
            if (previous == null || previous.Uses == null || use.Evidence != "unknown") return;
            foreach (SkillDependencyUse old in previous.Uses)
            {
                if (old == null || old.Identity != use.Identity ||
                    old.Evidence == "unknown" || old.Providers == null) continue;
                use.Evidence = old.Evidence;
                if (String.IsNullOrEmpty(use.RequiredFile))
                {
                    use.RequiredFile = old.RequiredFile;
                    use.FileRoot = old.FileRoot;
                }
                foreach (SkillDependencyMod p in old.Providers)
                    if (p != null)
                        use.Providers.Add(new SkillDependencyMod
                            { Guid = p.Guid, Name = p.Name, Version = p.Version, File = p.File });
                return;
            }
        }
        /// <summary>
        /// Matches a recorded provider against the loaded mods by Guid. An entry without a Guid
        /// reports "source pending", and an absent Guid reports "missing or not loaded". Any
        /// difference between the version strings, compared as plain text, is reported with both
        /// versions; otherwise the mod counts as loaded.
        /// </summary>
        internal static string ModStatus(SkillDependencyMod expected, IDictionary<string, SkillDependencyMod> loaded)
        {
            if (expected == null || String.IsNullOrEmpty(expected.Guid)) return "来源待确认";
            SkillDependencyMod current;
            if (loaded == null || !loaded.TryGetValue(expected.Guid, out current)) return "缺少／未加载模组";
            if (current.Version != expected.Version)
                return "版本不同：当前 " + current.Version + "；制作时 " + expected.Version;
            return "已加载";
        }

        /// <summary>
        /// Accepts only relative paths whose segments are non-empty and not "." or "..", with no
        /// drive colon, no leading slash and no NUL, and normalizes backslashes to slashes. For
        /// example, sub\a.wav gives "sub/a.wav", while "/a.wav", "C:/a.wav", "a//b.wav", "../a.wav"
        /// and "dir/" are rejected and normalized stays null.
        /// </summary>
        internal static bool PortableFile(string relative, out string normalized)
        {
            normalized = null;
            if (String.IsNullOrWhiteSpace(relative) || relative.IndexOf('\0') >= 0) return false;
            string value = relative.Replace('\\', '/');
            if (value.StartsWith("/", StringComparison.Ordinal) || value.IndexOf(':') >= 0) return false;
            string[] parts = value.Split('/');
            foreach (string p in parts)
                if (p == ".." || p == "." || p.Length == 0) return false;
            normalized = value;
            return true;
        }

        /// <summary>
        /// Renders the manifest as the report shared next to the .ability file: a header with name
        /// and id, then for each use its node, field, kind, resource, any extra file and a source
        /// line. Built-in evidence prints the original-game line, and an empty provider list prints
        /// "source pending". Candidate evidence adds a warning before listing providers as name
        /// [guid] version / file. Expects non-null Uses, Notes and per-use Providers lists.
        /// </summary>
        internal static string Text(SkillDependencyManifest manifest)
        {
            StringBuilder sb = new StringBuilder(UiText.Display("TORLELIN 技能依赖清单\r\n"));
            sb.AppendLine(manifest.AbilityName + " / " + manifest.AbilityId);
            sb.AppendLine(UiText.Display("版本为制作时记录，不代表最低兼容版本。请连同 .ability 一起分享此说明。"));
            foreach (SkillDependencyUse use in manifest.Uses)
            {
                sb.AppendLine();
                sb.Append(UiText.Display("节点 #")).Append(use.Node).Append(' ').Append(use.NodeName)
                    .Append(" / ").AppendLine(use.Field);
                sb.Append(use.Kind).Append(": ").AppendLine(use.Resource);
                if (!String.IsNullOrEmpty(use.RequiredFile)) sb.Append(UiText.Display("额外文件: ")).AppendLine(use.RequiredFile);
                if (use.Evidence == "builtin") sb.AppendLine(UiText.Display("来源: 游戏原版"));
                else if (use.Providers.Count == 0) sb.AppendLine(UiText.Display("来源: 待确认"));
                else
                {
                    if (use.Evidence == "candidate")
                        sb.AppendLine(UiText.Display("以下为候选来源，尚不能确定必需哪个模组："));
                    foreach (SkillDependencyMod p in use.Providers)
                        sb.Append(p.Name).Append(" [").Append(p.Guid).Append("] ")
                            .Append(p.Version).Append(" / ").AppendLine(p.File);
                }
            }
            foreach (string note in manifest.Notes) sb.AppendLine(UiText.Display("说明: ") + UiText.Display(note));
            return sb.ToString();
        }

        /// <summary>
        /// Writes the report to the ability path plus ".dependencies.txt" through a uniquely named
        /// temp file. An existing report is swapped in by File.Replace, which keeps the old one as
        /// .bak; otherwise the temp file is moved into place. The finally block deletes the temp
        /// only if it is still there, as when writing or replacing threw, and the exception still
        /// propagates. The text is UTF-8 without a byte order mark.
        /// </summary>
        internal static void WriteText(string abilityPath, SkillDependencyManifest manifest)
        {
            if (manifest == null) return;
            string textPath = abilityPath + ".dependencies.txt";
            string temp = textPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, Text(manifest), new UTF8Encoding(false));
                if (File.Exists(textPath)) File.Replace(temp, textPath, textPath + ".bak");
                else File.Move(temp, textPath);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    internal static class SkillDependencyScanner
    {
        /// <summary>
        /// Stamps the ability id, then each node id/key pair and each field id/value pair, pairing
        /// the lists only up to the shorter length. Adding, removing or editing any node or field
        /// value changes the stamp, and that is how Read tells that an embedded manifest no longer
        /// describes the graph.
        /// </summary>
        internal static string GraphStamp(SavedNodeScene data)
        {
            List<string> parts = new List<string>();
            parts.Add(data.id.ToString(CultureInfo.InvariantCulture));
            if (data.blueprints != null && data.blueprints2 != null)
                for (int i = 0; i < Math.Min(data.blueprints.Count, data.blueprints2.Count); i++)
                {
                    parts.Add(data.blueprints[i].ToString(CultureInfo.InvariantCulture));
                    parts.Add(data.blueprints2[i]);
                }
            if (data.fields != null && data.fields2 != null)
                for (int i = 0; i < Math.Min(data.fields.Count, data.fields2.Count); i++)
                {
                    parts.Add(data.fields[i].ToString(CultureInfo.InvariantCulture));
                    parts.Add(data.fields2[i]);
                }
            return SkillDependencyData.Stamp(parts);
        }

        /// <summary>
        /// Accepts an embedded manifest only if it names this scene's id and its stamp equals the
        /// stamp of the graph as loaded. A missing scene, a mismatch or any parse exception yields
        /// null, so stale data is dropped silently.
        /// </summary>
        internal static SkillDependencyManifest Read(string json, SavedNodeScene data)
        {
            try
            {
                SkillDependencyManifest m = SkillDependencyData.Read(json);
                return m != null && data != null && m.AbilityId == data.id &&
                    m.GraphStamp == GraphStamp(data) ? m : null;
            }
            catch { return null; }
        }

        internal static string SoundFileName(string file)
        {
            string name = Path.GetFileNameWithoutExtension(file);
            if (name.StartsWith("auto@", StringComparison.OrdinalIgnoreCase) && name.Length > 5)
                return name.Substring(5);
            int at = name.IndexOf('@');
            float delay;
            // The float parse uses the invariant culture, so "0.5" parses but "0,5" does not. A
            // name such as "1x@a" fails the parse and is returned whole.
            if (name.Length > 1 && name[0] >= '0' && name[0] <= '9' && at > 0 &&
                Single.TryParse(name.Substring(0, at), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out delay))
                return name.Substring(at + 1);
            return name;
        }

        /// <summary>
        /// Reads the manifest saved in an existing .ability file, parsing the same text once as a
        /// scene for the stamp check and once for the property. Returns null when the path is empty
        /// or the file does not exist.
        /// </summary>
        internal static SkillDependencyManifest LoadPrevious(string path)
        {
            if (String.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            string text = File.ReadAllText(path);
            return Read(text, JsonConvert.DeserializeObject<SavedNodeScene>(text));
        }

        /// <summary>
        /// Maps sound keys made of "# Custom&amp;" plus the derived sound name to the file's
        /// plugin-relative path; these keys match the category&amp;soundRef keys that Sound
        /// compares. The map is static for the session, and a later file with the same derived name
        /// overwrites the earlier path.
        /// </summary>
        private static readonly Dictionary<string, string> CustomFiles =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Runs after each custom sound registration. Files outside the BepInEx plugin folder, or
        /// with non-portable relative paths, are not recorded, so their sounds fall back to the
        /// sound bank lookup in ResourceSource.
        /// </summary>
        internal static void ObserveCustomFiles(string[] files)
        {
            if (files == null) return;
            foreach (string file in files)
            {
                string relative;
                if (Relative(BepInEx.Paths.PluginPath, file, out relative))
                    CustomFiles["# Custom&" + SoundFileName(file)] = relative;
            }
        }

        /// <summary>
        /// Makes path relative to root after resolving both to full paths. The root gets exactly
        /// one trailing separator before the case-insensitive prefix test, so neither a sibling
        /// folder such as root + "Old" nor the root itself matches. The remainder must pass
        /// PortableFile, which also turns backslashes into slashes.
        /// </summary>
        private static bool Relative(string root, string path, out string relative)
        {
            relative = null;
            if (String.IsNullOrEmpty(root) || String.IsNullOrEmpty(path)) return false;
            string fullRoot = Path.GetFullPath(root).TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string prefix = fullRoot + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            return SkillDependencyData.PortableFile(fullPath.Substring(prefix.Length), out relative);
        }

        /// <summary>
        /// Sets providers and evidence for a node's implementation from the assembly that declares
        /// its node function. A missing blueprint or function leaves the use untouched.
        /// </summary>
        private static void AssemblySource(NodeBlueprint blueprint, SkillDependencyUse use)
        {
            if (blueprint == null || blueprint.nodeFunction == null) return;
            // Nodes implemented in this plugin, or keyed with the AACEX_ prefix, credit the
            // TORLELIN extras entry built from this assembly's version. That entry is swapped for
            // the loaded mod's record when that Guid is loaded. Nodes from this assembly stop here
            // with direct evidence, while AACEX_ nodes from another assembly also collect that
            // assembly's origins below.
            if (blueprint.nodeFunction.Assembly == typeof(SkillDependencyScanner).Assembly ||
                use.NodeKey.StartsWith("AACEX_", StringComparison.Ordinal))
            {
                use.Providers.Add(new SkillDependencyMod
                {
                    Guid = "quavelor.torlelin.extras",
                    Name = "TORLELIN Extras (Run Ability / Trip)",
                    Version = typeof(AlroTecPlugin).Assembly.GetName().Version.ToString(),
                    File = "AlroTec.dll"
                });
                SkillDependencyMod loaded;
                if (SkillResourceOrigins.Loaded().TryGetValue(
                        "quavelor.torlelin.extras", out loaded))
                    use.Providers[0] = loaded;
                use.Evidence = "direct";
                if (blueprint.nodeFunction.Assembly == typeof(SkillDependencyScanner).Assembly)
                    return;
            }
            SkillDependencyMod[] origins = SkillResourceOrigins.ForAssembly(
                blueprint.nodeFunction.Assembly);
            use.Providers.AddRange(origins);
            // More than one assembly origin makes the source a candidate. Otherwise any provider,
            // including the TORLELIN entry above, counts as direct.
            use.Evidence = origins.Length > 1 ? "candidate" :
                use.Providers.Count > 0 ? "direct" : "unknown";
        }

        /// <summary>
        /// Creates a use with null strings replaced by empty ones and the node name falling back to
        /// the key. FieldIndex stays -1 for entries not tied to a field value, such as node
        /// implementations, and the restore loops in ScanNode only match indexes of 0 or more.
        /// </summary>
        private static SkillDependencyUse NewUse(int id, string key, string name,
            string field, string kind, string resource, int index = -1)
        {
            return new SkillDependencyUse
            {
                Node = id,
                NodeKey = key ?? "",
                NodeName = name ?? key ?? "",
                Field = field ?? "",
                Kind = kind,
                Resource = resource ?? "",
                FieldIndex = index
            };
        }

        /// <summary>
        /// Maps each node id to its raw field string. A repeated id keeps the last value, and
        /// unpaired trailing entries are ignored.
        /// </summary>
        private static Dictionary<int, string> Fields(SavedNodeScene data)
        {
            Dictionary<int, string> result = new Dictionary<int, string>();
            if (data.fields != null && data.fields2 != null)
                for (int i = 0; i < Math.Min(data.fields.Count, data.fields2.Count); i++)
                    result[data.fields[i]] = data.fields2[i];
            return result;
        }

        /// <summary>
        /// A coroutine that scans the graph and every ability it runs breadth-first, yielding so
        /// large graphs do not stall a frame, then passes the finished manifest to done once. If
        /// the coroutine is stopped early, done is never invoked.
        /// </summary>
        internal static IEnumerator Build(SavedNodeScene data, SkillDependencyManifest previous,
            Action<SkillDependencyManifest> done)
        {
            SkillDependencyManifest result = new SkillDependencyManifest
            {
                AbilityId = data.id,
                AbilityName = data.sceneName,
                GraphStamp = GraphStamp(data),
                CreatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
            };
            result.Notes.Add("来源未记录、同名或多个提供者的资源会标成待确认；版本只记录制作环境，不推断最低版本。");
            // The effect catalog must be complete before ScanNode looks up Effect, Particle,
            // Projectile, Explosion and Weapon resources through it, so the refresh is ticked once
            // per frame until it ends.
            SharedEffectCatalog.RequestRefresh(false);
            while (SharedEffectCatalog.Building)
            {
                SharedEffectCatalog.TickRefresh();
                yield return null;
            }
            // Child graphs found by RUN_ABILITY nodes are appended to pending. visited holds scene
            // ids, so an ability that runs itself, or a cycle such as A runs B runs A, is scanned
            // only once.
            Queue<SavedNodeScene> pending = new Queue<SavedNodeScene>();
            HashSet<int> visited = new HashSet<int>();
            int processed = 0;
            // Holds manifests embedded in child ability files, keyed by child scene id. A child
            // without one is scanned against the root's previous manifest instead.
            Dictionary<int, SkillDependencyManifest> childManifests =
                new Dictionary<int, SkillDependencyManifest>();
            pending.Enqueue(data);
            while (pending.Count > 0)
            {
                SavedNodeScene graph = pending.Dequeue();
                if (graph == null || !visited.Add(graph.id)) continue;
                SkillDependencyManifest graphPrevious;
                if (!childManifests.TryGetValue(graph.id, out graphPrevious))
                    graphPrevious = previous;
                // visited already includes the current graph, so the 65th distinct graph stops the
                // walk: at most 64 graphs are scanned, and the rest of the queue is dropped with a
                // note.
                if (visited.Count > 64)
                {
                    result.Notes.Add("子技能超过64个，剩余依赖待确认。");
                    break;
                }
                Dictionary<int, string> fields = Fields(graph);
                // A graph missing either node list only gets a note, and the loop moves on to the
                // next queued graph.
                if (graph.blueprints == null || graph.blueprints2 == null)
                {
                    result.Notes.Add("节点表不完整，无法完成依赖识别。");
                    continue;
                }
                for (int i = 0; i < Math.Min(graph.blueprints.Count, graph.blueprints2.Count); i++)
                {
                    int id = graph.blueprints[i];
                    string key = graph.blueprints2[i];
                    string raw;
                    fields.TryGetValue(id, out raw);
                    // Field values are joined with "###", so a node with no stored fields yields
                    // one empty value, which ScanNode skips as blank.
                    string[] values = (raw ?? "").Split(new string[] { "###" }, StringSplitOptions.None);
                    int firstUse = result.Uses.Count;
                    // An exception from one node becomes a note and the scan continues with the
                    // next node; uses added before the throw are kept.
                    try { ScanNode(graph, id, key, values, graphPrevious, result, pending,
                        childManifests); }
                    catch (Exception e)
                    {
                        result.Notes.Add("节点 #" + id + " " + key + " 的来源待确认：" + e.Message);
                    }
                    // Uses added for this node take the current graph as owner. Copies of a
                    // missing child's recorded uses keep their recorded owner unless it was 0.
                    for (int use = firstUse; use < result.Uses.Count; use++)
                        if (result.Uses[use].OwnerAbilityId == 0)
                        {
                            result.Uses[use].OwnerAbilityId = graph.id;
                            result.Uses[use].OwnerAbilityName = graph.sceneName;
                        }
                    // The counter runs across all graphs, so the coroutine yields after every 12
                    // nodes in total.
                    if (++processed % 12 == 0) yield return null;
                }
                graphPrevious = null;
            }
            done(result);
        }

        /// <summary>
        /// Adds the uses found in one node. First comes its implementation, then one use per
        /// resource, file or custom field value, then earlier uses that still match the current
        /// values. For RUN_ABILITY it also adds the child ability, queueing the child's graph when
        /// its file can be read.
        /// </summary>
        private static void ScanNode(SavedNodeScene graph, int id, string key, string[] values,
            SkillDependencyManifest previous, SkillDependencyManifest result,
            Queue<SavedNodeScene> children, Dictionary<int, SkillDependencyManifest> childManifests)
        {
            NodeBlueprint blueprint = null;
            if (Main.nodeDatabase != null) Main.nodeDatabase.TryGetValue(key ?? "", out blueprint);
            // A placeholder blueprint for an unknown key is treated like no blueprint, so the node
            // is judged by its key and previous records.
            if (blueprint is MissingNodeBlueprint) blueprint = null;
            // Nodes of child graphs are prefixed with the child's scene name, so identical nodes
            // in different abilities stay apart, both in the report and in the duplicate check
            // below.
            string name = (graph.id == result.AbilityId ? "" :
                graph.sceneName + " → ") + ((blueprint != null) ? blueprint.Name : key);
            SkillDependencyUse implementation = NewUse(id, key, name,
                "节点实现", "Node", key);
            AssemblySource(blueprint, implementation);
            SkillDependencyData.Preserve(implementation, previous);
            result.Uses.Add(implementation);
            // Without field definitions the values cannot be classified, so only previously
            // recorded field uses for the same key are rebuilt, and only where the value at the
            // recorded index is unchanged. For example, an old use with FieldIndex 2 and Resource
            // "Fire" is restored when values[2] is still "Fire" and dropped otherwise.
            if (blueprint == null || blueprint.fields == null)
            {
                if (previous != null)
                    foreach (SkillDependencyUse old in previous.Uses)
                        if (old.NodeKey == key && old.FieldIndex >= 0 &&
                            old.FieldIndex < values.Length && old.Resource == values[old.FieldIndex])
                        {
                            SkillDependencyUse preserved = NewUse(id, key, name,
                                old.Field, old.Kind, old.Resource, old.FieldIndex);
                            SkillDependencyData.Preserve(preserved, previous);
                            result.Uses.Add(preserved);
                        }
                return;
            }
            // Values beyond the blueprint's field list, and fields beyond the stored values, are
            // not scanned.
            for (int i = 0; i < Math.Min(blueprint.fields.Count, values.Length); i++)
            {
                NodeBlueprint.Field field = blueprint.fields[i];
                string value = values[i];
                // A blank value or the "_" placeholder means the field is unset.
                if (String.IsNullOrWhiteSpace(value) || value == "_") continue;
                string kind = field.fieldType.ToString();
                // RUN_ABILITY's picker names an ability, scanned below as a child, not a resource.
                if (blueprint.nodeFunction == typeof(RunAbilityNode) && field.fieldType == NodeBlueprint.Field.FieldType.Ability) continue;
                // Relies on the enum order: every field type from Object through Particle names a
                // live resource that ResourceSource can trace.
                if (field.fieldType >= NodeBlueprint.Field.FieldType.Object &&
                    field.fieldType <= NodeBlueprint.Field.FieldType.Particle)
                {
                    SkillDependencyUse use = NewUse(id, key, name, field.name, kind, value, i);
                    ResourceSource(use);
                    SkillDependencyData.Preserve(use, previous);
                    result.Uses.Add(use);
                }
                else if (field.fieldType == NodeBlueprint.Field.FieldType.String)
                {
                    // String fields become File uses only when FileReference recognises an image
                    // or wave path; other strings produce nothing.
                    SkillDependencyUse use = FileReference(id, key, name, field.name, value, i);
                    if (use != null)
                    {
                        SkillDependencyData.Preserve(use, previous);
                        result.Uses.Add(use);
                    }
                }
                else if (blueprint.nodeFunction != typeof(RunAbilityNode) ||
                    field.fieldType != NodeBlueprint.Field.FieldType.Selector)
                {
                    // Any other field type is kept as a CustomField whose source cannot be traced.
                    // RUN_ABILITY's selector is left out because it is read together with the
                    // target below.
                    result.Uses.Add(NewUse(id, key, name, field.name, "CustomField", value, i));
                }
            }
            // Restores earlier uses that this scan did not reproduce, such as a resource whose mod
            // is not loaded now. This happens only while the value at the recorded index is
            // unchanged and no use with the same node, name and Identity exists yet.
            if (previous != null)
                foreach (SkillDependencyUse old in previous.Uses)
                    if (old.NodeKey == key && old.FieldIndex >= 0 &&
                        old.FieldIndex < values.Length && old.Resource == values[old.FieldIndex] &&
                        !result.Uses.Exists(delegate(SkillDependencyUse x) { return x.Node == id &&
                            x.NodeName == name && x.Identity == old.Identity; }))
                    {
                        SkillDependencyUse preserved = NewUse(id, key, name,
                            old.Field, old.Kind, old.Resource, old.FieldIndex);
                        SkillDependencyData.Preserve(preserved, previous);
                        result.Uses.Add(preserved);
                    }
            // The child use is tied to field index 0 and gets kind GameAbility or Ability
            // depending on whether the selection points at a built-in game ability.
            if (blueprint.nodeFunction == typeof(RunAbilityNode))
            {
                string target; bool global;
                RunAbilitySelection.Read(values, out target, out global);
                if (String.IsNullOrEmpty(target)) return;
                SkillDependencyUse child = NewUse(id, key, name,
                    "Ability", global ? "GameAbility" : "Ability", target, 0);
                result.Uses.Add(child);
                bool childLoaded = false;
                if (global) SkillResourceOrigins.Resolve(GameAbilityCache.Find(target), child);
                GameObject loadedAbility = null;
                // A local ability is followed only when it is loaded in Main.abilites with a
                // NodeRunner scene. Its file path is recorded relative to the game data folder
                // when it lies there, so Availability can look for it.
                if (!global && Main.abilites != null && Main.abilites.TryGetValue(target, out loadedAbility) && loadedAbility != null)
                {
                    NodeRunner runner = loadedAbility.GetComponent<NodeRunner>();
                    if (runner != null && runner.nodeScene != null)
                    {
                        string path = Main.GetPath(runner.nodeScene);
                        string childRelative;
                        if (Relative(UnityEngine.Application.dataPath, path, out childRelative))
                        {
                            child.RequiredFile = childRelative; child.FileRoot = "GameData";
                        }
                        if (File.Exists(path))
                        {
                            try
                            {
                                // The child's embedded manifest is stored without the stamp check
                                // that Read(json, data) applies, and the child is queued whether
                                // or not one is found.
                                string text = File.ReadAllText(path);
                                SavedNodeScene childGraph =
                                    JsonConvert.DeserializeObject<SavedNodeScene>(text);
                                if (childGraph != null)
                                {
                                    children.Enqueue(childGraph);
                                    childLoaded = true;
                                    SkillDependencyManifest childPrevious =
                                        SkillDependencyData.Read(text);
                                    if (childPrevious != null)
                                        childManifests[childGraph.id] = childPrevious;
                                }
                            }
                            catch (Exception e)
                            {
                                result.Notes.Add("子技能“" + target + "”依赖未完成读取：" + e.Message);
                            }
                        }
                    }
                }
                SkillDependencyData.Preserve(child, previous);
                // When a local child could not be followed, every previous use owned by an ability
                // of that name is copied through a JSON round trip, so the new manifest shares no
                // objects with the old one. A note then asks for the child file to be shared too.
                if (!global && !childLoaded && previous != null)
                {
                    foreach (SkillDependencyUse old in previous.Uses)
                        if (old.OwnerAbilityName == target)
                            result.Uses.Add(JsonConvert.DeserializeObject<SkillDependencyUse>(
                                JsonConvert.SerializeObject(old)));
                    result.Notes.Add("子技能“" + target + "”未加载，保留作者已记录的依赖；请同时分享该技能文件。");
                }
            }
        }

        /// <summary>
        /// Treats a String field value as a file only if it ends in .png, .wav or .bmp, in any
        /// case, and the field name contains file, path, texture or preset. A rooted path is made
        /// relative to the plugin folder, otherwise to the game data folder with FileRoot GameData,
        /// otherwise kept without RequiredFile; a relative path is kept if portable. For example,
        /// field "IconTexture" with icons\a.png gives RequiredFile "icons/a.png".
        /// </summary>
        private static SkillDependencyUse FileReference(int id, string key, string name,
            string field, string value, int index)
        {
            string ext = Path.GetExtension(value).ToLowerInvariant();
            if (ext != ".png" && ext != ".wav" && ext != ".bmp") return null;
            string lower = (field ?? "").ToLowerInvariant();
            if (!lower.Contains("file") && !lower.Contains("path") && !lower.Contains("texture") &&
                !lower.Contains("preset")) return null;
            SkillDependencyUse use = NewUse(id, key, name, field, "File", value, index);
            string relative;
            if (Path.IsPathRooted(value))
            {
                if (Relative(BepInEx.Paths.PluginPath, value, out relative))
                    use.RequiredFile = relative;
                else if (Relative(UnityEngine.Application.dataPath, value, out relative))
                {
                    use.RequiredFile = relative; use.FileRoot = "GameData";
                }
            }
            else if (SkillDependencyData.PortableFile(value, out relative))
                use.RequiredFile = relative;
            return use;
        }

        /// <summary>
        /// Maps the five kind names that the shared effect catalog previews to indexes 0 to 4; any
        /// other kind has no catalog and returns null.
        /// </summary>
        private static Dictionary<string, GameObject> Catalog(string kind)
        {
            int id = kind == "Effect" ? 0 : kind == "Particle" ? 1 : kind == "Projectile" ? 2 :
                kind == "Explosion" ? 3 : kind == "Weapon" ? 4 : -1;
            return id < 0 ? null : SharedEffectCatalog.Preview(id);
        }

        /// <summary>
        /// Finds the live object behind a kind and key. Node, Unit and Ability use Main's tables,
        /// GameAbility uses the game ability cache, and the remaining kinds use the effect catalog.
        /// Returns null when the kind is unknown, its table is not built or the key is absent.
        /// </summary>
        internal static UnityEngine.Object Resource(string kind, string key)
        {
            if (kind == "Node")
            {
                NodeBlueprint b; return Main.nodeDatabase != null &&
                    Main.nodeDatabase.TryGetValue(key, out b) ? b as UnityEngine.Object : null;
            }
            if (kind == "Unit")
            {
                UnitBlueprint b; return Main.units != null && Main.units.TryGetValue(key, out b) ? b : null;
            }
            if (kind == "Ability")
            {
                GameObject g; return Main.abilites != null && Main.abilites.TryGetValue(key, out g) ? g : null;
            }
            if (kind == "GameAbility")
                return GameAbilityCache.Find(key);
            Dictionary<string, GameObject> c = Catalog(kind);
            GameObject found; return c != null && c.TryGetValue(key, out found) ? found : null;
        }

        /// <summary>
        /// Fills providers and evidence for a resource use: components by their type's assembly,
        /// sounds by custom file or sound bank, and everything else by resolving the live object.
        /// </summary>
        private static void ResourceSource(SkillDependencyUse use)
        {
            if (use.Kind == "Component")
            {
                Type type;
                if (Main.components != null && Main.components.TryGetValue(use.Resource, out type) && type != null)
                {
                    use.Providers.AddRange(SkillResourceOrigins.ForAssembly(type.Assembly));
                    // One origin is direct and several are candidates. With none, types from the
                    // game's own assembly, or from an assembly named UnityEngine*, count as
                    // built-in, and the rest stay unknown. An unregistered component type leaves
                    // the use as NewUse made it.
                    use.Evidence = use.Providers.Count == 1 ? "direct" :
                        use.Providers.Count > 1 ? "candidate" :
                        type.Assembly == typeof(Unit).Assembly ||
                        type.Assembly.GetName().Name.StartsWith("UnityEngine", StringComparison.Ordinal) ?
                        "builtin" : "unknown";
                }
                return;
            }
            if (use.Kind == "Sound")
            {
                string file;
                // A sound registered from a custom file records its plugin-relative file as
                // required and is credited to the custom sounds mod when that mod is loaded.
                // Evidence is direct even when the mod record is not found.
                if (CustomFiles.TryGetValue(use.Resource, out file))
                {
                    use.RequiredFile = file;
                    use.Evidence = "direct";
                    SkillDependencyMod owner;
                    if (SkillResourceOrigins.Loaded().TryGetValue(
                            "quavelor.tabs.customsounds", out owner))
                        use.Providers.Add(owner);
                    return;
                }
                // Otherwise the bank and every clip of the matched sound are resolved, and clip
                // providers are merged without repeating a Guid. An unknown key leaves the use
                // unchanged.
                SoundEffectInstance sound; SoundBank bank;
                if (!Sound(use.Resource, out sound, out bank)) return;
                SkillResourceOrigins.Resolve(bank, use);
                if (sound.clipTypes != null)
                    foreach (SoundEffectVariations variants in sound.clipTypes)
                    {
                        if (variants == null || variants.clips == null) continue;
                        foreach (AudioClip clip in variants.clips)
                        {
                            SkillDependencyUse one = new SkillDependencyUse();
                            SkillResourceOrigins.Resolve(clip, one);
                            foreach (SkillDependencyMod provider in one.Providers)
                                if (!use.Providers.Exists(delegate(SkillDependencyMod x)
                                        { return x.Guid == provider.Guid; }))
                                    use.Providers.Add(provider);
                        }
                    }
                // Evidence is set only when providers were found; with none, the evidence left by
                // resolving the bank is kept.
                if (use.Providers.Count > 0)
                    use.Evidence = use.Providers.Count == 1 ? "direct" : "candidate";
                return;
            }
            UnityEngine.Object resource = Resource(use.Kind, use.Resource);
            SkillResourceOrigins.Resolve(resource, use);
        }

        /// <summary>
        /// Looks up a key of the form categoryName&amp;soundRef in the sound bank of the registered
        /// SoundPlayer and returns the first match. bank is set whenever a player with a bank
        /// exists, even when no sound matches.
        /// </summary>
        internal static bool Sound(string key, out SoundEffectInstance found, out SoundBank bank)
        {
            found = null; bank = null;
            SoundPlayer player = ServiceLocator.GetService<SoundPlayer>();
            bank = player != null ? player.soundBank : null;
            if (bank == null || bank.Categories == null) return false;
            foreach (SoundBankCategory category in bank.Categories)
            {
                if (category == null || category.soundEffects == null) continue;
                foreach (SoundEffectInstance effect in category.soundEffects)
                    if (effect != null && category.categoryName + "&" + effect.soundRef == key)
                    { found = effect; return true; }
            }
            return false;
        }

        /// <summary>
        /// Reports whether a use can be satisfied in the running game. Any File use, or any use
        /// with a required file, first needs a portable path under the GameData or Plugins root and
        /// an existing file; File uses end there, and others then get the kind check. Sounds need a
        /// registered entry with at least one non-null clip, and components need a registered type.
        /// CustomField is always pending, and the rest need Resource to find the object.
        /// </summary>
        internal static string Availability(SkillDependencyUse use)
        {
            if (use.Kind == "File" || !String.IsNullOrEmpty(use.RequiredFile))
            {
                string path;
                if (!SkillDependencyData.PortableFile(use.RequiredFile, out path))
                    return "文件路径待确认";
                string root = use.FileRoot == "GameData" ?
                    UnityEngine.Application.dataPath :
                    use.FileRoot == "Plugins" ? BepInEx.Paths.PluginPath : null;
                // A FileRoot other than GameData or Plugins, including an unset one, leaves the
                // location unknown.
                if (root == null) return "文件路径待确认";
                if (!File.Exists(Path.Combine(root, path))) return "缺少额外文件：" + path;
                if (use.Kind == "File") return "文件存在";
            }
            if (use.Kind == "Sound")
            {
                SoundEffectInstance sound; SoundBank bank;
                if (!Sound(use.Resource, out sound, out bank)) return "声音未注册／尚未加载";
                if (sound.clipTypes != null)
                    foreach (SoundEffectVariations variants in sound.clipTypes)
                        if (variants != null && variants.clips != null)
                            foreach (AudioClip clip in variants.clips)
                                if (clip != null) return "声音已注册";
                return "声音已注册，但音频片段缺失";
            }
            if (use.Kind == "Component")
            {
                Type type;
                return Main.components != null && Main.components.TryGetValue(use.Resource, out type) && type != null ?
                    "组件类型可用" : "组件类型缺失／尚未加载";
            }
            if (use.Kind == "CustomField") return "自定义字段资源类型待确认";
            return Resource(use.Kind, use.Resource) != null ? "资源可用" : "资源缺失／尚未加载";
        }
    }
}
