/*
 * Keeps ability graphs in step with their saved .ability files by re-reading the file, rebuilding
 * a NodeScene and pointing the NodeRunner at it. Game methods are found once by reflection in
 * Resolve, and every public entry point returns early if any of the three is missing. Parsed files
 * are cached by path, timestamp and size when RuntimePerf is enabled. RefreshAll runs after a unit
 * save and RequestOne runs before each NodeRunner.Begin. Both go through RefreshOne, and both
 * record the runner's instance ID in Done so each runner is swapped at most once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AlroTec
{
    // Re-reads an ability's .ability file from disk and swaps a freshly built NodeScene into the runner.
    internal static class AbilityRefresher
    {
        private static Type _mainType;
        // Main.GetPath(NodeScene) -> the saved .ability path.
        private static MethodInfo _getPathNodeScene;
        // Main.DeserializeAbility(string) -> SavedNodeScene.
        private static MethodInfo _deserialize;
        // SavedNodeScene.SavedNodeSceneToNodeScene() -> NodeScene.
        private static MethodInfo _toNodeScene;
        /// <summary>
        /// Set before the lookup runs, so a failed lookup is not retried and leaves the MethodInfo
        /// fields null.
        /// </summary>
        private static bool _resolved;
        /// <summary>
        /// Instance IDs of runners already given a rebuilt scene. Entries are only ever added,
        /// never removed.
        /// </summary>
        private static readonly HashSet<int> Done = new HashSet<int>();

        // Parsed graphs per .ability path, so each file is parsed once and reused. Key is the exact
        // path the game requests. A timestamp and size check means a saved edit is read immediately.
        private static readonly Dictionary<string, ParsedAbility> Parsed = new Dictionary<string, ParsedAbility>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Cache entry: the file's last-write ticks and byte length when read, plus the
        /// deserialized SavedNodeScene.
        /// </summary>
        private sealed class ParsedAbility
        {
            internal long Modified;
            internal long Bytes;
            internal object Data;
        }

        private static void Resolve()
        {
            if (_resolved) return;
            _resolved = true;
            try
            {
                _mainType = typeof(IDK.Main);
                if (_mainType == null) return;

                foreach (var m in _mainType.GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    // Only the GetPath overload with a single NodeScene parameter is kept. Any
                    // other GetPath overloads are ignored.
                    if (m.Name == "GetPath" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(IDK.NodeScene))
                        _getPathNodeScene = m;
                    else if (m.Name == "DeserializeAbility")
                        _deserialize = m;
                }

                var savedType = typeof(IDK.SavedNodeScene);
                if (savedType != null)
                {
                    foreach (var m in savedType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                        if (m.Name == "SavedNodeSceneToNodeScene" && m.GetParameters().Length == 0) { _toNodeScene = m; break; }
                }
            }
            catch (Exception ex) { Debug.Log("(TORLELIN Extras) reflection setup failed: " + ex.Message); }
        }

        // Removing the previous key keeps renamed files from pinning their old parsed graph in memory,
        // and removing the new key forces a fresh read.
        internal static void InvalidateSaved(string previousPath, string path)
        {
            if (!string.IsNullOrEmpty(previousPath)) Parsed.Remove(previousPath);
            if (!string.IsNullOrEmpty(path)) Parsed.Remove(path);
        }

        private static object ReadParsed(string path)
        {
            // With RuntimePerf off, the file is read and deserialized on every call and nothing is
            // cached.
            if (!RuntimePerf.Enabled)
            {
                string baselineText = File.ReadAllText(path);
                // An empty file yields null, which RefreshOne treats as nothing to refresh.
                return string.IsNullOrEmpty(baselineText) ? null : _deserialize.Invoke(null, new object[] { baselineText });
            }

            var info = new FileInfo(path);
            long modified = info.LastWriteTimeUtc.Ticks;
            long bytes = info.Length;
            ParsedAbility cached;
            // Both the timestamp and the length must match. A save that keeps the same size but
            // changes the write time still misses and is re-read.
            if (Parsed.TryGetValue(path, out cached) && cached.Modified == modified && cached.Bytes == bytes)
                return cached.Data;

            string text = File.ReadAllText(path);
            object data = string.IsNullOrEmpty(text) ? null : _deserialize.Invoke(null, new object[] { text });
            // Null results are not cached, so an empty or unparseable file is read again on the
            // next request.
            if (data != null)
            {
                // Size cap: with 128 entries present, the whole cache is dropped before storing,
                // leaving just this one entry. This happens even when the path is already cached.
                if (Parsed.Count >= 128) Parsed.Clear();
                Parsed[path] = new ParsedAbility { Modified = modified, Bytes = bytes, Data = data };
            }
            return data;
        }

        public static int RefreshAll()
        {
            Resolve();
            if (_getPathNodeScene == null || _deserialize == null || _toNodeScene == null) return 0;
            var abilities = IDK.Main.abilites;
            if (abilities == null || abilities.Count == 0) return 0;

            int replaced = 0;
            // Loops over a snapshot of the ability keys rather than enumerating the dictionary.
            var keys = new List<string>(abilities.Keys);
            for (int k = 0; k < keys.Count; k++)
            {
                var go = abilities[keys[k]];
                if (go == null) continue;
                // Passing true includes runners on inactive child objects.
                var runners = go.GetComponentsInChildren<IDK.NodeRunner>(true);
                if (runners == null) continue;
                for (int i = 0; i < runners.Length; i++)
                {
                    var runner = runners[i];
                    if (runner == null || runner.nodeScene == null) continue;
                    int id = runner.GetInstanceID();
                    if (Done.Contains(id)) continue;
                    // Only a successful swap is recorded, so a runner that failed can be tried
                    // again later.
                    if (RefreshOne(runner)) { Done.Add(id); replaced++; }
                }
            }
            return replaced;
        }

        public static bool RequestOne(IDK.NodeRunner runner)
        {
            Resolve();
            if (_getPathNodeScene == null || _deserialize == null || _toNodeScene == null)
                return false;

            // Preview graphs are never refreshed, and NodeGraphRuntime.Recover must return true
            // before a swap is attempted.
            if (runner == null || AcPreviewGraph.IsPreview(runner.nodeScene) || !NodeGraphRuntime.Recover(runner)) return false;
            int id = runner.GetInstanceID();
            if (Done.Contains(id)) return false;
            if (RefreshOne(runner)) { Done.Add(id); return true; }
            return false;
        }

        private static bool RefreshOne(IDK.NodeRunner runner)
        {
            try
            {
                var lease = runner.GetComponent<NodeGraphLease>();
                // A runner whose lease reports Started keeps its current scene.
                if (lease != null && lease.Started)
                    return false;

                var ns = runner.nodeScene;
                string path = (string)_getPathNodeScene.Invoke(null, new object[] { ns });
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                var savedObj = ReadParsed(path);
                if (savedObj == null) return false;
                var rebuilt = _toNodeScene.Invoke(savedObj, null) as IDK.NodeScene;
                // A rebuilt scene with no nodes is rejected, leaving the old scene in place.
                if (rebuilt == null || rebuilt.everyNode == null || rebuilt.everyNode.Length == 0) return false;

                // For a runner not under a Unit, a final scene's rebuilt copy is marked final and
                // replaces the old one at the same index in Main.nodeScenes. If the old one is not
                // in the list, the copy is appended instead.
                if (runner.transform.root.GetComponent<Landfall.TABS.Unit>() == null && ns.isFinal)
                {
                    rebuilt.isFinal = true;
                    var list = IDK.Main.nodeScenes;
                    int idx = list.IndexOf(ns);
                    if (idx >= 0) list[idx] = rebuilt;
                    else list.Add(rebuilt);
                }
                // The lease is added once per runner and given the rebuilt scene before the runner
                // switches to it.
                if (lease == null) lease = runner.gameObject.AddComponent<NodeGraphLease>();
                lease.Own(rebuilt);
                runner.nodeScene = rebuilt;
                return true;
            }
            catch (Exception ex)
            {
                // Reflection or file errors are logged and reported as false, so the caller does
                // not mark the runner as done.
                Debug.Log("(TORLELIN Extras) refresh '" + (runner.nodeScene != null ? runner.nodeScene.sceneName : "?") + "' failed: " + ex.Message);
                return false;
            }
        }
    }

    // After a unit save, refresh the NodeScenes of all loaded abilities from disk.
    [HarmonyPatch(typeof(Landfall.TABS.Workshop.CustomUnitHandler), "SaveUnit")]
    public static class AbilityRefreshOnSavePatch
    {
        private static void Postfix()
        {
            try
            {
                // Only runners not already in Done are counted, so n covers just the scenes
                // swapped by this save.
                int n = AbilityRefresher.RefreshAll();
                if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogInfo("TORLELIN Extras: ability refresh after save -> " + n + " asset(s) updated.");
            }
            catch (Exception ex) { if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogError("TORLELIN Extras: refresh-on-save failed: " + ex); }
        }
    }

    // Per-spawn fallback: refresh the runner before Begin runs. One-shot via Done prevents a loop.
    [HarmonyPatch(typeof(IDK.NodeRunner), "Begin")]
    public static class AbilityRefreshOnSpawnPatch
    {
        private static void Prefix(IDK.NodeRunner __instance)
        {
            // Exceptions are swallowed and the return value ignored, so Begin always runs, with
            // the old or the rebuilt scene.
            try { AbilityRefresher.RequestOne(__instance); } catch { }
        }
    }
}
