/*
 * Records unit-detection query volumes and watch scans for each caster, keeps at most 48 of them,
 * and draws the live ones as GL line lists. RecordQuery and RecordWatch reach the component
 * through the static _instance. GetEntry finds or recycles an Entry, and the volume's BuildOutline
 * fills that entry's points. Update removes entries that are no longer alive and handles the
 * Alt+F8 toggle. OnRenderObject checks again whether each entry is alive and draws it. Entries are
 * cleared on scene changes and unloads, and Visible writes its value back to the config entry
 * bound in Configure.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlroTec
{
    // Visual-only debug overlay for the AC test scene. When enabled (Alt+F8,
    // or the "ShowDetectionRanges" config), it draws each recorded unit-detection
    // scan area as a white wireframe. It neither scans nor changes anything.
    public sealed class DetectionPreview : MonoBehaviour
    {
        // Bounded even for continuous tests.
        private const int MaxEntries = 48;

        /// <summary>
        /// One retained outline, keyed by caster, node and watch together. Node is null for watch
        /// entries and Watch is null for one-shot queries, so the two kinds never match each other.
        /// </summary>
        private sealed class Entry
        {
            internal IDK.SavedNode Node;
            internal Unit Caster;
            internal IDK.NodeRunner Runner;
            internal MarkRangeWatch Watch;
            internal float Until;
            internal readonly List<Vector3> Lines = new List<Vector3>(264);
        }

        private readonly List<Entry> _entries = new List<Entry>(MaxEntries);
        /// <summary>
        /// Lets the static Record methods reach the component. While it is null, nothing is
        /// recorded.
        /// </summary>
        private static DetectionPreview _instance;
        private static float _holdSeconds = 2f;

        // False hides the drawing; queries are still recorded.
        private static bool _enabled = true;
        private static ConfigEntry<bool> _show;
        /// <summary>
        /// Both settings are read here. A NaN or infinite hold time falls back to 2 s; any other
        /// value is clamped, so 0 becomes 0.1 and 45 becomes 30.
        /// </summary>
        internal static void Configure(ConfigFile config)
        {
            _show = config.Bind("EditorDebug", "ShowDetectionRanges", true,
                "Draw actual Units in range and Watch mark query volumes as white wireframes in the AC test scene. Alt+F8 toggles this display.");
            _enabled = _show.Value;
            var hold = config.Bind("EditorDebug", "QueryPreviewSeconds", 2f,
                "Seconds to retain a one-shot query outline (0.1-30 game seconds). Pausing the test also pauses its expiry. Continuous watches show their latest scan until stopped.").Value;
            _holdSeconds = float.IsNaN(hold) || float.IsInfinity(hold)
                ? 2f : Mathf.Clamp(hold, 0.1f, 30f);
        }
        /// <summary>
        /// The setter writes to the config only when the value differs, keeping the saved setting
        /// in step with Alt+F8.
        /// </summary>
        internal static bool Visible
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                if (_show != null && _show.Value != value) _show.Value = value;
            }
        }

        internal static bool IsTestScene()
        {
            Scene scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            return scene.IsValid() && scene.isLoaded && (
                scene.name == "AbilityCreator" ||
                scene.path.EndsWith("/AbilityCreator.unity", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Also requires the caster to belong to the active scene, so units in other loaded scenes
        /// are ignored.
        /// </summary>
        private static bool CanRecord(Unit caster)
        {
            return _instance != null && IsTestScene() && caster != null &&
                   caster.gameObject.activeInHierarchy &&
                   caster.gameObject.scene.handle == UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
        }

        /// <summary>
        /// The latest instance to wake replaces _instance. Its scene handlers are removed again in
        /// OnDestroy.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged += OnActiveSceneChanged;
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        private void OnActiveSceneChanged(Scene previous, Scene current)
        {
            _entries.Clear();
        }

        private void OnSceneUnloaded(Scene scene)
        {
            _entries.Clear();
        }

        // Records a one-shot query volume; it is kept for the configured hold time.
        internal static void RecordQuery(IDK.SavedNode node,
            Unit caster, IDK.NodeRunner runner, UnitQueryVolume volume)
        {
            if (!CanRecord(caster)) return;
            try
            {
                // The same caster and node reuse one entry and restart its hold timer. If
                // BuildOutline fails, the entry is removed so an old outline is not left showing.
                var entry = _instance.GetEntry(node, caster, runner, null);
                if (!volume.BuildOutline(entry.Lines))
                    _instance._entries.Remove(entry);
                else entry.Until = Time.time + _holdSeconds;
            }
            catch (Exception e) { _instance.Warn(e.Message); }
        }

        // Continuous watches expire with the watch itself instead of a timer;
        // each scan replaces the retained outline.
        internal static void RecordWatch(MarkRangeWatch watch,
            Vector3 start, Vector3 end, bool swept)
        {
            // A swept scan becomes a capsule from start, pointed along delta, with length |delta|.
            // Otherwise it becomes a sphere at end. No timer is set, because Alive ties watch
            // entries to the watch itself.
            if (watch == null || !CanRecord(watch.Caster)) return;
            try
            {
                Vector3 delta = end - start;
                UnitQueryVolume volume;
                if (!UnitQueryVolume.TryCreate(swept ? "Forward capsule" : "Sphere",
                    swept ? start : end,
                    swept ? Quaternion.LookRotation(delta) : Quaternion.identity,
                    watch.Radius, swept ? delta.magnitude : 0f, 0f, out volume))
                    return;
                var entry = _instance.GetEntry(null, watch.Caster,
                    watch.Runner, watch);
                if (!volume.BuildOutline(entry.Lines))
                    _instance._entries.Remove(entry);
            }
            catch (Exception e) { _instance.Warn(e.Message); }
        }

        /// <summary>
        /// Matching entries keep their list position; only the runner is updated and the caller
        /// refills Lines. New entries are appended, so at 48 entries index 0 is the earliest one
        /// inserted, and that Entry object and its list are reused.
        /// </summary>
        private Entry GetEntry(IDK.SavedNode node, Unit caster,
            IDK.NodeRunner runner, MarkRangeWatch watch)
        {
            foreach (var candidate in _entries)
                if (candidate.Caster == caster && candidate.Node == node &&
                    candidate.Watch == watch)
                {
                    candidate.Runner = runner;
                    return candidate;
                }

            Entry entry;
            if (_entries.Count >= MaxEntries)
            {
                entry = _entries[0];
                _entries.RemoveAt(0);
            }
            else entry = new Entry();
            entry.Node = node;
            entry.Caster = caster;
            entry.Runner = runner;
            entry.Watch = watch;
            _entries.Add(entry);
            return entry;
        }

        /// <summary>
        /// Both kinds die with their caster or runner. A one-shot entry lasts until Until in scaled
        /// game time. A watch entry lasts while the watch is Valid and still listed in
        /// MarkRuntime.Existing.Watches.
        /// </summary>
        private static bool Alive(Entry entry)
        {
            if (entry.Caster == null || !entry.Caster.gameObject.activeInHierarchy ||
                (entry.Caster.data != null && entry.Caster.data.Dead) ||
                entry.Runner == null || !entry.Runner.isActiveAndEnabled)
                return false;
            if (entry.Watch == null) return Time.time <= entry.Until;
            var runtime = MarkRuntime.Existing;
            return entry.Watch.Valid && runtime != null &&
                   runtime.Watches.Contains(entry.Watch);
        }

        private void Update()
        {
            if (!IsTestScene())
            {
                if (_entries.Count > 0) _entries.Clear();
                return;
            }
            // Iterates backwards so RemoveAt does not skip the element after each removal.
            for (int i = _entries.Count - 1; i >= 0; i--)
                if (!Alive(_entries[i])) _entries.RemoveAt(i);

            // Plain Alt+F8 toggles; holding Ctrl or Shift leaves it alone.
            if (Input.GetKeyDown(KeyCode.F8) &&
                (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) &&
                !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl) &&
                !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift))
            {
                Visible = !Visible;
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogInfo(
                        "(Detection preview) white ranges " +
                        (Visible ? "ON" : "OFF") + " | Alt+F8");
            }
        }

        // Drawn with immediate-mode GL lines in game cameras that render more
        // than the UI layer.

        private Material _material;
        private float _nextWarning;

        /// <summary>
        /// Called for each rendering camera. Only game cameras whose culling mask includes some
        /// layer other than 5 draw; for example, a mask of just 1 &lt;&lt; 5 gives 0 and is
        /// skipped.
        /// </summary>
        private void OnRenderObject()
        {
            if (!Visible || _entries.Count == 0 || !IsTestScene() ||
                NodeManagerRef.Get() == null) return;
            Camera camera = Camera.current;
            if (camera == null || camera.cameraType != CameraType.Game ||
                (camera.cullingMask & ~(1 << 5)) == 0)
                return;
            // Created once. It uses alpha blending with no culling and no depth write, and ZTest
            // Always draws the lines over scene geometry.
            if (_material == null)
            {
                var shader = Shader.Find("Hidden/Internal-Colored");
                if (shader == null)
                {
                    Warn("Hidden/Internal-Colored shader is unavailable.");
                    return;
                }
                _material = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                _material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                _material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                _material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                _material.SetInt("_ZWrite", 0);
                _material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            }
            if (!_material.SetPass(0)) return;
            GL.PushMatrix();
            try
            {
                // Recorded points are in world space, so no model transform is applied.
                GL.MultMatrix(Matrix4x4.identity);
                GL.Begin(GL.LINES);
                try
                {
                    GL.Color(Color.white);
                    foreach (var entry in _entries)
                        if (Alive(entry))
                            foreach (var line in entry.Lines) GL.Vertex(line);
                }
                finally { GL.End(); }
            }
            finally { GL.PopMatrix(); }
        }

        private void Warn(string message)
        {
            // Warnings are throttled to one per 10 s of unscaled time, so repeated errors in the
            // Record methods cannot flood the log.
            if (Time.unscaledTime < _nextWarning) return;
            _nextWarning = Time.unscaledTime + 10f;
            if (AlroTecPlugin.Log != null)
                AlroTecPlugin.Log.LogWarning("(Detection preview) " + message);
        }

        /// <summary>
        /// Clears _instance only if it still points to this component, so a newer instance keeps
        /// working.
        /// </summary>
        private void OnDestroy()
        {
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded -= OnSceneUnloaded;
            _entries.Clear();
            if (_material != null) UnityEngine.Object.Destroy(_material);
            if (_instance == this) _instance = null;
        }
    }
}
