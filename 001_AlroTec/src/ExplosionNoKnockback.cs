/*
 * Registers a knockback-free variant of every explosion in IDK.Main.explosions. The variant is
 * stored under the original key plus Suffix. Start launches a coroutine that polls that dictionary
 * once per frame for up to 1200 frames and builds the variants the first time the dictionary is
 * non-empty, then stops polling. Each variant is an inactive, persistent clone whose Explosion
 * components have force set to zero. The clones are cached in a static dictionary, so a later
 * build reuses them instead of making new copies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace AlroTec
{
    public class ExplosionNoKnockback : MonoBehaviour
    {
        /// <summary>
        /// Keys that already end with Suffix are skipped in Build, so variants are never cloned
        /// again.
        /// </summary>
        public const string Suffix = " (no knockback)";
        /// <summary>
        /// Static cache shared by every instance, keyed by the original explosion key.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Clones = new Dictionary<string, GameObject>();

        private void Start()
        {
            try { StartCoroutine(Watch()); }
            catch (Exception e) { if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(NoKnockback) 协程启动失败: " + e.Message); }
        }

        private IEnumerator Watch()
        {
            // At 60 frames per second, 1200 frames is the 20 seconds the warning mentions; at
            // other frame rates the wait differs.
            const int BootFrames = 1200;
            bool builtOnce = false;
            for (int f = 0; f < BootFrames; f++)
            {
                Dictionary<string, GameObject> db = null;
                // Reading the dictionary may throw before the other assembly is ready; that is
                // treated the same as not loaded yet.
                try { db = IDK.Main.explosions; } catch { db = null; }
                if (db != null && db.Count > 0) { Build(db); builtOnce = true; break; }
                yield return null;
            }
            if (!builtOnce && AlroTecPlugin.Log != null)
                AlroTecPlugin.Log.LogWarning("(NoKnockback) 等了约 20 秒仍没看到 Main.explosions，可能 AC 没加载。");
        }

        private static void Build(Dictionary<string, GameObject> db)
        {
            int added = 0;
            try
            {
                // The keys are copied first because the loop adds entries to db, and changing a
                // Dictionary while enumerating its Keys throws.
                List<string> keys = new List<string>(db.Keys);
                for (int i = 0; i < keys.Count; i++)
                {
                    string key = keys[i];
                    if (string.IsNullOrEmpty(key) || key.EndsWith(Suffix, StringComparison.Ordinal)) continue;
                    string target = key + Suffix;
                    // An existing variant entry is kept as it is and is not counted.
                    if (db.ContainsKey(target)) continue;
                    GameObject orig;
                    if (!db.TryGetValue(key, out orig) || orig == null) continue;
                    GameObject clone;
                    // The null check also catches a cached clone that Unity has destroyed, and a
                    // new one is made.
                    if (!Clones.TryGetValue(key, out clone) || clone == null)
                    {
                        try { clone = UnityEngine.Object.Instantiate(orig); }
                        catch (Exception e)
                        {
                            if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(NoKnockback) 克隆失败 " + key + ": " + e.Message);
                            continue;
                        }
                        if (clone == null) continue;
                        clone.name = orig.name + "_NoKnockback";
                        // The clone is deactivated so the copy does nothing in the scene.
                        // DontDestroyOnLoad keeps it alive across scene loads, so the db entry
                        // stays valid.
                        clone.SetActive(false);
                        try { UnityEngine.Object.DontDestroyOnLoad(clone); } catch { }
                        // Passing true includes inactive children, so every Explosion under the
                        // clone gets force 0.
                        Explosion[] parts = clone.GetComponentsInChildren<Explosion>(true);
                        for (int j = 0; j < parts.Length; j++) if (parts[j] != null) parts[j].force = 0f;
                        Clones[key] = clone;
                    }
                    // added counts reused clones as well as new ones.
                    db[target] = clone;
                    added++;
                }
            }
            catch (Exception e) { if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(NoKnockback) Build 失败: " + e.Message); }
            if (added > 0 && AlroTecPlugin.Log != null)
                AlroTecPlugin.Log.LogInfo("(NoKnockback) 新增 " + added + " 个无击退爆炸。在 Summon Explosion 的 Explosion name 下拉里找带 \""
                    + Suffix.Trim() + "\" 的条目。");
        }
    }
}
