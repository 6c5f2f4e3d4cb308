/*
 * Looks for GameObjects with missing scripts in every loaded scene and in the DontDestroyOnLoad
 * scene, and logs each one with its hierarchy path. It scans one frame after the guard wakes and
 * one frame after each scene load. Scene handles already scanned are kept in a static set and
 * skipped; unloading a scene removes its handle. Objects under a Unit and other objects are
 * counted separately, and both kinds are only logged. Exceptions are caught and logged, so
 * scanning cannot propagate errors into scene loading.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlroTec
{
    /// <summary>
    /// Logs objects in loaded scenes that carry missing MonoBehaviours. A broken unit is expected to fail:
    /// record it and leave that unit's invalid components alone.
    /// </summary>
    public class MissingScriptGuard : MonoBehaviour
    {
        /// <summary>
        /// Static, so the set outlives any one guard instance and is shared by all of them.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> _scanned =
            new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Running totals across scans; _totalDisabled appears in the summary log line.
        /// </summary>
        private static int _totalDisabled;
        private static int _totalSkippedUnits;

        void Awake()
        {
            try
            {
                // The handlers are removed in OnDestroy; the coroutines run on this component, so
                // they stop if it is destroyed or its object is deactivated.
                SceneManager.sceneLoaded += OnSceneLoaded;
                SceneManager.sceneUnloaded += OnSceneUnloaded;
                StartCoroutine(ScanAllNextFrame());
            }
            catch (Exception e)
            {
                if (CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogWarning("(MissingScriptGuard) 初始化失败: " + e.Message);
            }
        }

        void OnDestroy()
        {
            try { SceneManager.sceneLoaded -= OnSceneLoaded; SceneManager.sceneUnloaded -= OnSceneUnloaded; } catch { }
        }

        void OnSceneUnloaded(Scene scene)
        {
            try { _scanned.Remove(scene.handle); } catch { }
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Each load rescans all loaded scenes, but scenes already in _scanned are skipped, so
            // only new ones are walked.
            StartCoroutine(ScanNextFrame());
        }

        IEnumerator ScanAllNextFrame()
        {
            yield return null; // 热加载时等一帧
            ScanLoadedScenes();
        }

        IEnumerator ScanNextFrame()
        {
            yield return null; // 让场景里的对象全部 Awake 完再扫
            ScanLoadedScenes();
        }

        static void ScanLoadedScenes()
        {
            try
            {
                var scenes = new System.Collections.Generic.List<Scene>();
                for (int i = 0; i < SceneManager.sceneCount; i++) scenes.Add(SceneManager.GetSceneAt(i));
                Scene dontDestroy;
                // A temporary object moved into DontDestroyOnLoad exposes that scene, which
                // GetSceneAt does not list; Destroy is deferred, so the probe is still a root
                // there during this scan.
                var probe = new GameObject("__MSG_probe");
                try { UnityEngine.Object.DontDestroyOnLoad(probe); dontDestroy = probe.scene; }
                finally { UnityEngine.Object.Destroy(probe); }
                scenes.Add(dontDestroy);
                int disabled = 0, skippedUnits = 0;
                // A fresh set for each scan call, so an object reached twice in one pass is
                // examined only once.
                var seenInstances = new System.Collections.Generic.HashSet<int>();
                for (int i = 0; i < scenes.Count; i++)
                {
                    Scene s = scenes[i];
                    // Once a handle is recorded, that scene is skipped until sceneUnloaded removes
                    // it, and this holds for the DontDestroyOnLoad scene as well.
                    if (!s.IsValid() || !s.isLoaded || _scanned.Contains(s.handle)) continue;
                    GameObject[] roots;
                    try { roots = s.GetRootGameObjects(); }
                    catch { continue; } // 某些场景无法枚举 → 略过
                    for (int j = 0; j < roots.Length; j++)
                    {
                        var root = roots[j];
                        if (root == null) continue;
                        ScanRecursive(root, seenInstances, ref disabled, ref skippedUnits);
                    }
                    _scanned.Add(s.handle); // 只登记真正枚举过的场景
                }
                _totalDisabled += disabled; _totalSkippedUnits += skippedUnits;
                // The summary is logged only when this pass found at least one affected object.
                if (disabled > 0 || skippedUnits > 0)
                {
                    if (CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogInfo("(MissingScriptGuard) 本次禁用 " + disabled + " 个带 Missing Script 的对象"
                        + (skippedUnits > 0 ? "；另有 " + skippedUnits + " 个挂在单位上，只记录未禁用" : "") + "。"
                        + "（累计禁用 " + _totalDisabled + "）");
                }
            }
            catch (Exception e)
            {
                if (CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogWarning("(MissingScriptGuard) 扫描失败: " + e.Message);
            }
        }

        static void ScanRecursive(GameObject go, System.Collections.Generic.HashSet<int> seen,
            ref int disabled, ref int skippedUnits)
        {
            if (go == null) return;
            // A repeated instance ID stops the walk there, which also skips that object's subtree.
            if (!seen.Add(go.GetInstanceID())) return;
            if (HasMissingScript(go))
            {
                // The lookup includes the object itself, so a Unit object with a missing script
                // counts as a unit case.
                var unit = go.GetComponentInParent<Landfall.TABS.Unit>();
                if (unit != null)
                {
                    // 单位自身的坏组件会导致它在使用时失败。没有原始脚本或健康替换就无法恢复；
                    // 禁用只会让木桩/法术/Attach 在角色已损坏时崩得更早，因此只保留日志痕迹。
                    skippedUnits++;
                    if (CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogWarning(
                        "(MissingScriptGuard) 单位 '" + (unit.name ?? "?") + "' 上挂着损坏组件；路径: " + GetPath(go)
                        + "  （未禁用，仅记录。要根治请删掉该组件后重新保存单位）");
                }
                else
                {
                    // Counted under disabled, although the object is only logged and stays
                    // enabled.
                    disabled++;
                    if (CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogWarning(
                        "(MissingScriptGuard) 对象带 Missing Script（**未禁用**，仅记录）；路径: " + GetPath(go));
                }
            }
            // Children are walked depth first whether or not their parent had a missing script.
            Transform tr = go.transform;
            for (int i = 0; i < tr.childCount; i++)
            {
                var child = tr.GetChild(i);
                if (child != null) ScanRecursive(child.gameObject, seen, ref disabled, ref skippedUnits);
            }
        }

        /// <summary>往上爬 parent 链拼成 "A/B/C" 形式的路径，方便定位是哪个资源包/哪个对象出了问题。</summary>
        static string GetPath(GameObject go)
        {
            if (go == null) return "(null)";
            try
            {
                var sb = new System.Text.StringBuilder(go.name);
                Transform t = go.transform.parent;
                int guard = 0;
                // At most twelve ancestors are prepended, so an object with twenty ancestors shows
                // only its nearest twelve, thirteen names in all.
                while (t != null && guard < 12)
                {
                    sb.Insert(0, t.name + "/");
                    t = t.parent;
                    guard++;
                }
                return sb.ToString();
            }
            catch { return go.name; }
        }

        static bool HasMissingScript(GameObject go)
        {
            try
            {
                // GetComponents returns a null slot for each component whose script is missing,
                // and one null is enough.
                var comps = go.GetComponents<Component>();
                if (comps == null) return false;
                for (int i = 0; i < comps.Length; i++)
                {
                    if (comps[i] == null) return true; // 兼容真 null 和 Unity fake-null
                }
            }
            catch
            {
                // 这一步只是诊断，绝不能反过来崩进场景加载钩子。
            }
            return false;
        }

    }
}
