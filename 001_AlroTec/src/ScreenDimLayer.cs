/*
 * Darkens the screen with a black, alpha-blended quad drawn just past the near plane of each
 * eligible game camera, and keeps chosen renderers bright by briefly swapping their materials for
 * copies moved to DimX.ExemptQueue. ScreenDimNode, registered by DimReg, sets up the single
 * persistent ScreenDimLayer: it picks exempt objects from a connected input or from marks, then
 * starts a fade. LateUpdate drives the fade phases and rescans the exempt set every 0.1 s.
 * Camera.onPreCull places the curtain and applies the swaps, and onPostRender and LateUpdate undo
 * them, so swapped materials only last for one camera's render. ScrollX only holds option labels
 * and texture property names.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlroTec
{
    /// <summary>
    /// A high execution order makes this LateUpdate run after scripts with lower orders, so fades
    /// and rescans see the state those scripts set that frame.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public class ScreenDimLayer : MonoBehaviour
    {
        private static ScreenDimLayer _inst;
        /// <summary>
        /// Creates the one instance lazily on a GameObject kept across scene loads; later calls
        /// return it. OnDestroy clears _inst, so a call after destruction builds a new one.
        /// </summary>
        public static ScreenDimLayer Ensure()
        {
            if (_inst != null) return _inst;
            var go = new GameObject("AlroTec Screen Dim");
            DontDestroyOnLoad(go);
            _inst = go.AddComponent<ScreenDimLayer>();
            return _inst;
        }

        /// <summary>
        /// Unlike Ensure, this never creates anything and may return null.
        /// </summary>
        public static ScreenDimLayer Existing => _inst;
        /// <summary>
        /// Goes up on every ConfigureExemptions and RestoreInstant call, so a caller holding an
        /// older value can tell that its setup was replaced or cleared.
        /// </summary>
        public int Revision { get; private set; }
        public float CurrentAlpha => _alpha;
        public bool Active => _active;
        public int ExemptRendererCount => _selected.Count;
        /// <summary>
        /// An error wins over everything else, then the inactive state; otherwise it reports
        /// remaining brightness as (1 - alpha) × 100, so alpha 0.75 shows 25. The camera name only
        /// appears if the curtain was rendered within the last two frames.
        /// </summary>
        public string Status
        {
            get
            {
                if (_error.Length > 0) return "压暗失败：" + _error;
                if (!_active) return "背景：正常";
                return "背景剩余亮度 " + ((1f - _alpha) * 100f).ToString("0") + "% · 例外 Renderer=" + _selected.Count +
                       (Time.frameCount - _lastRenderFrame <= 2 ? " · Camera=" + _cameraName : " · 等待场景 Camera 渲染");
            }
        }

        private MeshRenderer _curtain;
        private Mesh _mesh;
        private Material _material;
        private Transform _quad;
        private Camera _renderCamera;
        /// <summary>
        /// _stay keeps phase 2 open with no end; _stopOnDeath fires only once, because LateUpdate
        /// clears it; _renderLogged limits the submission log to once per material reset.
        /// </summary>
        private bool _active, _stay, _stopOnDeath, _renderLogged, _includeChildren = true;
        /// <summary>
        /// _alpha is the curtain opacity, where 0 is clear and 1 is black; _holdUntil stays -1 when
        /// the dim is meant to stay.
        /// </summary>
        private float _alpha, _fromAlpha, _targetAlpha, _holdUntil = -1f, _transitionStart, _transitionSeconds, _blendOut;
        private float _nextScan;
        /// <summary>
        /// _phase: 0 idle, 1 blend in, 2 hold, 3 blend out. _lastRenderFrame starts far in the
        /// past, so Status first reports that it is waiting for a camera.
        /// </summary>
        private int _phase, _lastRenderFrame = -100, _lastLoggedRenderers = -1;
        private string _timeMode = "Unscaled time", _cameraName = "", _error = "";
        private string _mode = "Connected objects";
        private IDK.SavedNode _input;
        private Unit _caster;
        private string _markScope, _markKey;
        private UnityEngine.Object _markAnchor;
        private bool _sharedScope;
        /// <summary>
        /// Roots added by Preview. They are added again on each rescan, next to the connected
        /// input.
        /// </summary>
        private readonly List<GameObject> _previewRoots = new List<GameObject>();
        private readonly List<GameObject> _roots = new List<GameObject>();
        private readonly HashSet<Renderer> _selected = new HashSet<Renderer>();
        /// <summary>
        /// Scratch list that holds renderers to drop, because _materials cannot be changed while it
        /// is being enumerated.
        /// </summary>
        private readonly List<Renderer> _discard = new List<Renderer>();
        /// <summary>
        /// Kept across frames so that material copies are reused rather than made again for every
        /// camera.
        /// </summary>
        private readonly Dictionary<Renderer, MaterialState> _materials = new Dictionary<Renderer, MaterialState>();

        /// <summary>
        /// Originals is the renderer's material array as seen at the last Apply, and Copies runs
        /// parallel to it. Applied is true only between Apply and Undo.
        /// </summary>
        private sealed class MaterialState
        {
            public Renderer Renderer;
            public Material[] Originals;
            public Material[] Copies;
            public bool Applied;
        }

        /// <summary>
        /// These static events are unsubscribed in OnDisable; without that pairing a disabled or
        /// destroyed layer would still receive camera callbacks.
        /// </summary>
        private void OnEnable()
        {
            Camera.onPreCull += BeforeCamera;
            Camera.onPostRender += AfterCamera;
            SceneManager.activeSceneChanged += SceneChanged;
        }

        // If this script instance is ever disabled, revoke the submission bridge
        // immediately. Never leave an empty exemption list behind a full-screen
        // background curtain.
        private void OnDisable()
        {
            Camera.onPreCull -= BeforeCamera;
            Camera.onPostRender -= AfterCamera;
            SceneManager.activeSceneChanged -= SceneChanged;
            RestoreInstant();
        }

        /// <summary>
        /// Roots and renderers from the old scene no longer apply, so a scene change drops the
        /// whole dim and its exemptions.
        /// </summary>
        private void SceneChanged(Scene before, Scene after) => RestoreInstant();

        /// <summary>
        /// Returns at once when the curtain and material already exist, so every caller can call it
        /// freely. On failure it records the error and leaves no material behind.
        /// </summary>
        private bool Build()
        {
            if (_curtain != null && _material != null) return true;
            var shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null || !shader.isSupported) { Fail("Hidden/Internal-Colored shader is unavailable."); return false; }
            _material = new Material(shader) { name = "TORLELINDimCurtain", hideFlags = HideFlags.HideAndDontSave };
            // The blend and depth settings below depend on these properties; without them the quad
            // would not blend and could be hidden by depth.
            if (!_material.HasProperty("_SrcBlend") || !_material.HasProperty("_DstBlend") || !_material.HasProperty("_ZWrite") || !_material.HasProperty("_ZTest"))
            {
                Destroy(_material); _material = null; Fail("Curtain shader lacks required blend/depth controls."); return false;
            }
            _material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // With no depth write and ZTest Always, the curtain covers all geometry whatever its
            // depth and leaves no depth behind for later queues.
            _material.SetInt("_ZWrite", 0);
            _material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
            _material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            // Build runs only once, so ConfigureExemptions sets this queue again when the mode
            // changes.
            _material.renderQueue = _mode == "All transparent effects (legacy)" ? DimX.LegacyQueue : DimX.DimQueue;
            var go = new GameObject("TORLELINDimCurtain");
            _quad = go.transform; _quad.SetParent(transform, false);
            _mesh = new Mesh { name = "TORLELINDimCurtain", hideFlags = HideFlags.HideAndDontSave };
            // A quad spanning -1..1 in x and y, which is why BeforeCamera scales it by half the
            // viewport width and height.
            _mesh.vertices = new[] { new Vector3(-1, -1, 0), new Vector3(1, -1, 0), new Vector3(1, 1, 0), new Vector3(-1, 1, 0) };
            _mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            // Winding does not matter here, because _Cull is set to Off.
            _mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            _mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            _curtain = go.AddComponent<MeshRenderer>();
            _curtain.sharedMaterial = _material;
            _curtain.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _curtain.receiveShadows = false;
            _curtain.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            _curtain.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            // Stays off except during the render of the camera that BeforeCamera chose.
            _curtain.enabled = false;
            // Pushes the current alpha into the new material, in case a fade was already under
            // way.
            SetAlpha(_alpha);
            _error = "";
            return true;
        }

        /// <summary>
        /// Clamps the value to 0..1 and writes it as the alpha of black into _Color. The vertex
        /// colours are white, so this colour alone decides the tint.
        /// </summary>
        private void SetAlpha(float value)
        {
            _alpha = Mathf.Clamp01(value);
            if (_material != null) _material.SetColor("_Color", new Color(0f, 0f, 0f, _alpha));
        }

        /// <summary>
        /// Every phase timestamp is taken from this one source, chosen by the time mode stored in
        /// Darken.
        /// </summary>
        private float Now => EffectObjectX.Now(_timeMode);

        /// <summary>
        /// Ends any active swap and destroys all material copies before storing the new selection
        /// inputs. It then rescans at once, and _nextScan = 0 makes LateUpdate rescan too. Alpha
        /// and phase are left alone, so a running dim carries on with the new exemptions. It warns
        /// only outside legacy mode and only when nothing was found.
        /// </summary>
        public void ConfigureExemptions(IDK.SavedNode input, Unit caster, string mode, bool children, string scope, string key, UnityEngine.Object anchor, bool shared, bool stopOnDeath, bool warnEmpty = true)
        {
            Revision++;
            EndCamera();
            ReleaseMaterials();
            _error = "";
            _input = input;
            _caster = caster;
            _mode = mode;
            _includeChildren = children;
            _markScope = scope;
            _markKey = key;
            _markAnchor = anchor;
            _sharedScope = shared;
            _stopOnDeath = stopOnDeath;
            _previewRoots.Clear();
            _nextScan = 0f;
            // Setting -1 forces RefreshSelection to log the new count even if it matches the old
            // one.
            _lastLoggedRenderers = -1;
            RefreshSelection();
            if (_material != null)
                _material.renderQueue = mode == "All transparent effects (legacy)" ? DimX.LegacyQueue : DimX.DimQueue;
            if (warnEmpty && mode != "All transparent effects (legacy)" && _selected.Count == 0)
                DimX.Warn("No exempt renderers yet. Connect a generated effect GameObject, or match Mark key + scope. Background and unselected effects will dim.");
        }

        /// <summary>
        /// Passing no input clears earlier preview roots through ConfigureExemptions before these
        /// are added. The brightness value goes to Darken's darkness parameter, which treats it as
        /// remaining brightness: 0.25 gives a target alpha of 0.75. It fades in over 0.2 s and
        /// stays.
        /// </summary>
        public void Preview(IEnumerable<GameObject> roots, float remainingBrightness)
        {
            ConfigureExemptions(null, null, "Connected objects", true, null, null, null, true, false, warnEmpty: false);
            if (roots != null) foreach (var root in roots) if (root != null) _previewRoots.Add(root);
            RefreshSelection();
            Darken(remainingBrightness, .2f, 0f, .3f, true, "Unscaled time");
        }

        /// <summary>
        /// Starts from the current alpha, so calling it during a fade continues without a jump.
        /// Inputs go through EffectObjectX.Finite with the defaults shown. Example: now = 10, blend
        /// in 0.4, hold 1.2 gives _holdUntil = 11.6.
        /// </summary>
        public void Darken(float darkness, float blendIn, float hold, float blendOut, bool stay, string timeMode = "Unscaled time")
        {
            _timeMode = timeMode; _stay = stay;
            _active = true;
            _targetAlpha = 1f - Mathf.Clamp01(EffectObjectX.Finite(darkness, .25f));
            _blendOut = Mathf.Max(0f, EffectObjectX.Finite(blendOut, .8f));
            _transitionStart = Now; _fromAlpha = _alpha;
            _transitionSeconds = Mathf.Max(0f, EffectObjectX.Finite(blendIn, .4f));
            _holdUntil = stay ? -1f : _transitionStart + _transitionSeconds + Mathf.Max(0f, EffectObjectX.Finite(hold, 1.2f));
            _phase = 1;
            // If Build fails, the whole request is dropped, exemptions included, instead of
            // leaving a dim with no curtain.
            if (!Build()) { RestoreInstant(); return; }
            // A zero blend-in jumps straight to the hold phase.
            if (_transitionSeconds <= 0f) { SetAlpha(_targetAlpha); _phase = 2; }
            DimX.Info("Requested brightness=" + (1f - _targetAlpha).ToString("0.###") + " mode=" + _mode +
                      " exemptRoots=" + _roots.Count + " exemptRenderers=" + _selected.Count + " time=" + _timeMode +
                      " fadeIn=" + _transitionSeconds + " hold=" + hold + " fadeOut=" + _blendOut + " stay=" + stay);
        }

        /// <summary>
        /// Fades from the current alpha to clear and cancels "stay". A duration of zero or less, or
        /// a curtain that is already clear, restores at once.
        /// </summary>
        public void Restore(float seconds)
        {
            if (!_active) return;
            _stay = false;
            _phase = 3;
            _fromAlpha = _alpha; _targetAlpha = 0f; _transitionStart = Now;
            _transitionSeconds = Mathf.Max(0f, EffectObjectX.Finite(seconds, 0f));
            if (_transitionSeconds <= 0f || _alpha <= 0f) RestoreInstant();
        }

        /// <summary>
        /// Undoes swaps, hides the curtain, clears the alpha, destroys copies and forgets all
        /// selection sources. Repeat calls only bump Revision again.
        /// </summary>
        public void RestoreInstant()
        {
            Revision++;
            EndCamera();
            _active = false; _phase = 0;
            SetAlpha(0f);
            ReleaseMaterials();
            _roots.Clear(); _selected.Clear(); _previewRoots.Clear();
            _input = null; _caster = null; _markAnchor = null; _markScope = null;
        }

        private void LateUpdate()
        {
            // Close the bridge at the first opportunity after a camera submits
            // so an unrelated following view cannot remain exempt.
            EndCamera();
            if (!_active) return;
            // A missing or dead caster starts the blend out once. Restore may deactivate at once,
            // which is why _active is checked again below.
            if (_stopOnDeath && (_caster == null || _caster.dead || (_caster.data != null && _caster.data.Dead)))
            { _stopOnDeath = false; Restore(_blendOut); }
            if (!_active) return;

            float now = Now;
            if (_phase == 1)
            {
                // Example: fading from 0 to 0.75 over 0.4 s, at 0.2 s t = 0.5 and the alpha is
                // 0.375.
                float t = _transitionSeconds <= 0f ? 1f : Mathf.Clamp01((now - _transitionStart) / _transitionSeconds);
                SetAlpha(Mathf.Lerp(_fromAlpha, _targetAlpha, t));
                if (t >= 1f) _phase = 2;
            }
            // The blend out is timed from _holdUntil rather than from now, so a late frame
            // continues the fade as if it had started on time.
            if (_phase == 2 && !_stay && now >= _holdUntil)
            { _phase = 3; _fromAlpha = _alpha; _targetAlpha = 0f; _transitionStart = _holdUntil; _transitionSeconds = _blendOut; }
            if (_phase == 3)
            {
                float t = _transitionSeconds <= 0f ? 1f : Mathf.Clamp01((now - _transitionStart) / _transitionSeconds);
                SetAlpha(Mathf.Lerp(_fromAlpha, 0f, t));
                // Returns so that no rescan runs on a selection that was just cleared.
                if (t >= 1f) { RestoreInstant(); DimX.Info("Restored brightness; exemption material copies released."); return; }
            }
            // The rescan uses unscaled time whatever the time mode, so exemptions still update
            // while game time is paused.
            if (Time.unscaledTime >= _nextScan) { _nextScan = Time.unscaledTime + .1f; RefreshSelection(); }
        }

        /// <summary>
        /// Rebuilds roots from preview roots, the connected input's value pool and marked objects,
        /// depending on the mode. It then collects their renderers, inactive children included,
        /// leaving out the curtain. Swap state is released for renderers that are destroyed or no
        /// longer selected.
        /// </summary>
        private void RefreshSelection()
        {
            _roots.Clear(); _selected.Clear();
            if (_mode == "Connected objects" || _mode == "Connected + marked objects")
            {
                foreach (var root in _previewRoots) AddRoot(root);
                if (_input != null)
                {
                    try
                    {
                        IDK.NodeScripts.ValuePool vp = IDK.Utility.GetValuePoolSmart(_input, _caster);
                        var values = vp == null ? null : vp.GetValues<GameObject>();
                        if (values != null) foreach (var root in values) AddRoot(root);
                    }
                    catch (Exception e) { Fail("Exempt input: " + e.Message); }
                }
            }
            if (_mode == "Marked objects" || _mode == "Connected + marked objects")
            {
                // Marks are only read when the scope is shared or an anchor was resolved.
                if (_sharedScope || _markAnchor != null)
                {
                    var mark = MarkRuntime.Existing;
                    if (mark != null) mark.AppendMarkedObjects(_markScope, _markKey, _roots);
                }
            }
            foreach (var root in _roots)
            {
                if (root == null) continue;
                var renderers = _includeChildren ? root.GetComponentsInChildren<Renderer>(true) : root.GetComponents<Renderer>();
                foreach (var r in renderers) if (r != null && r != _curtain) _selected.Add(r);
            }
            _discard.Clear();
            // pair.Key == null uses Unity's destroyed-object check, so renderers destroyed since
            // the last scan are released as well.
            foreach (var pair in _materials) if (pair.Key == null || !_selected.Contains(pair.Key)) _discard.Add(pair.Key);
            foreach (var r in _discard) { Release(_materials[r]); _materials.Remove(r); }
            if (_lastLoggedRenderers != _selected.Count)
            {
                _lastLoggedRenderers = _selected.Count;
                DimX.Info("Exempt selection: roots=" + _roots.Count + " renderers=" + _selected.Count + " includeChildren=" + _includeChildren);
            }
        }

        /// <summary>
        /// Skips nulls and duplicates with a linear search.
        /// </summary>
        private void AddRoot(GameObject root) { if (root != null && !_roots.Contains(root)) _roots.Add(root); }

        /// <summary>
        /// Layer 5 is Unity's built-in UI layer, so a camera that sees only UI does not count.
        /// </summary>
        private static bool Eligible(Camera camera)
        {
            // Only active game cameras that draw more than the UI layer and
            // output to the screen receive the dim.
            return camera != null && camera.isActiveAndEnabled
                   && camera.cameraType == CameraType.Game
                   && (camera.cullingMask & ~(1 << 5)) != 0
                   && AmbientScreenShakeRuntime.HasScreenOutput(camera);
        }

        /// <summary>
        /// Undoes the previous camera's swap first. The curtain takes the lowest layer this camera
        /// culls, falling back to 31. It sits at 1.1 × the near plane (near 0.3 gives 0.33) and is
        /// 3 % larger on each side so that its edges cover the viewport. Only selected renderers
        /// this camera can draw get swapped.
        /// </summary>
        private void BeforeCamera(Camera camera)
        {
            EndCamera();
            if (!_active || _alpha <= 0f || !Eligible(camera)) return;
            try
            {
                if (!Build()) return;
                _renderCamera = camera;
                int curtainLayer = 0;
                while (curtainLayer < 31 && (camera.cullingMask & (1 << curtainLayer)) == 0) curtainLayer++;
                _quad.gameObject.layer = curtainLayer;
                float nearDistance = Mathf.Max(.0001f, camera.nearClipPlane * 1.1f);
                Vector3 bl = camera.ViewportToWorldPoint(new Vector3(-.03f, -.03f, nearDistance));
                Vector3 br = camera.ViewportToWorldPoint(new Vector3(1.03f, -.03f, nearDistance));
                Vector3 tl = camera.ViewportToWorldPoint(new Vector3(-.03f, 1.03f, nearDistance));
                _quad.position = camera.ViewportToWorldPoint(new Vector3(.5f, .5f, nearDistance));
                _quad.rotation = camera.transform.rotation;
                _quad.localScale = new Vector3(Vector3.Distance(bl, br) * .5f, Vector3.Distance(bl, tl) * .5f, 1f);

                // Legacy mode swaps nothing and relies only on DimX.LegacyQueue for the curtain.
                if (_mode != "All transparent effects (legacy)")
                {
                    foreach (var r in _selected)
                    {
                        // Renderers that are disabled, inactive or on a layer this camera culls
                        // keep their original materials.
                        if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                        int l = r.gameObject.layer;
                        if ((camera.cullingMask & (1 << l)) == 0) continue;
                        MaterialState state;
                        if (!_materials.TryGetValue(r, out state)) { state = new MaterialState { Renderer = r }; _materials.Add(r, state); }
                        Apply(state);
                    }
                }
                _curtain.enabled = true;
            }
            catch (Exception e) { EndCamera(); Fail("Camera setup: " + e); }
        }

        /// <summary>
        /// Only reacts to the camera BeforeCamera chose. It stamps the frame for Status and logs
        /// once until ReleaseMaterials resets the flag.
        /// </summary>
        private void AfterCamera(Camera camera)
        {
            if (camera != _renderCamera) return;
            _lastRenderFrame = Time.frameCount;
            _cameraName = camera.name;
            if (!_renderLogged)
            {
                _renderLogged = true;
                DimX.Info("Curtain submitted: camera=" + camera.name + " shader=" + _material.shader.name +
                          " queue=" + _material.renderQueue + " output=" + (camera.targetTexture == null ? "screen" : "displayed render texture") +
                          " scene=" + camera.gameObject.scene.name + " ZWrite=Off ZTest=Always exemptRenderers=" + _selected.Count +
                          ". Render submission is not a visual measurement.");
            }
            // Return the exempt renderers to their original materials right
            // after this camera has rendered.
            EndCamera();
        }

        /// <summary>
        /// Reads the renderer's current materials each time, so changes made by other code since
        /// the last frame are copied. A copy is reused when its shader still matches, with its
        /// properties refreshed; otherwise it is replaced. Null slots stay null.
        /// </summary>
        private static void Apply(MaterialState state)
        {
            Material[] current = state.Renderer.sharedMaterials;
            // A change in material count throws away every old copy and sizes the array again.
            if (state.Copies == null || state.Copies.Length != current.Length) { Release(state); state.Copies = new Material[current.Length]; }
            state.Originals = current;
            for (int i = 0; i < current.Length; i++)
            {
                Material original = current[i];
                Material copy = state.Copies[i];
                if (original == null) { if (copy != null) Destroy(copy); state.Copies[i] = null; continue; }
                if (copy == null || copy.shader != original.shader)
                {
                    if (copy != null) Destroy(copy);
                    copy = new Material(original) { name = original.name + " [Dim exempt]", hideFlags = HideFlags.HideAndDontSave };
                    state.Copies[i] = copy;
                }
                else copy.CopyPropertiesFromMaterial(original);
                copy.renderQueue = DimX.ExemptQueue;
            }
            state.Applied = true;
            state.Renderer.sharedMaterials = state.Copies;
        }

        /// <summary>
        /// Puts back only the slots that still hold this state's copy, so materials assigned by
        /// other code in the meantime are kept. Applied is cleared first, so repeat calls do
        /// nothing.
        /// </summary>
        private static void Undo(MaterialState state)
        {
            if (!state.Applied) return;
            state.Applied = false;
            if (state.Renderer == null || state.Originals == null) return;
            Material[] current = state.Renderer.sharedMaterials;
            for (int i = 0; i < current.Length && i < state.Originals.Length && i < state.Copies.Length; i++)
                if (current[i] == state.Copies[i]) current[i] = state.Originals[i];
            state.Renderer.sharedMaterials = current;
        }

        /// <summary>
        /// Runs at each pre-cull, after each chosen render, in LateUpdate and before reconfiguring,
        /// so no swap outlives a single camera.
        /// </summary>
        private void EndCamera()
        {
            if (_curtain != null) _curtain.enabled = false;
            foreach (var pair in _materials) Undo(pair.Value);
            _renderCamera = null;
        }

        /// <summary>
        /// Undoes the swap before destroying the copies, so the renderer never points at a
        /// destroyed material.
        /// </summary>
        private static void Release(MaterialState state)
        {
            Undo(state);
            if (state.Copies != null) foreach (var m in state.Copies) if (m != null) Destroy(m);
            state.Copies = null; state.Originals = null;
        }

        /// <summary>
        /// Resetting _renderLogged lets the next curtain submission log again.
        /// </summary>
        private void ReleaseMaterials()
        {
            foreach (var pair in _materials) Release(pair.Value);
            _materials.Clear();
            _renderLogged = false;
        }

        /// <summary>
        /// Warns only when the message changes, so an error repeated every frame is logged once.
        /// Status shows it until Build or ConfigureExemptions clears it.
        /// </summary>
        private void Fail(string text) { if (_error != text) DimX.Warn(text); _error = text; }

        private void OnDestroy()
        {
            RestoreInstant();
            if (_material != null) Destroy(_material);
            if (_mesh != null) Destroy(_mesh);
            if (_quad != null) Destroy(_quad.gameObject);
            // Only clears the static instance when it still points to this object.
            if (_inst == this) _inst = null;
        }
    }

    public static class DimReg
    {
        public static bool Registered;

        /// <summary>
        /// Returns without setting Registered while the database is missing or empty, so the call
        /// can be retried later. An existing entry counts as registered.
        /// </summary>
        public static void TryRegister()
        {
            if (Registered) return;
            try
            {
                var db = IDK.Main.nodeDatabase;
                if (db == null || db.Count == 0) return;
                if (db.ContainsKey("SCREENDIM")) { Registered = true; return; }
                // ScreenDimNode reads these by position: 0 action, 1 brightness, 2–4 timings, 5
                // keep mode, 6 children, 7 key, 8 scope, 9 time mode, 10 restore on death.
                var fields = new List<IDK.NodeBlueprint.Field>
                {
                    AlroTecPlugin.Drop("Action", DimX.Actions),
                    AlroTecPlugin.Num("Remaining brightness (0 = black, 1 = unchanged)", .25f),
                    AlroTecPlugin.Num("Blend in (s)", .4f), AlroTecPlugin.Num("Hold (s)", 1.2f), AlroTecPlugin.Num("Blend out (s)", .8f),
                    AlroTecPlugin.Drop("Keep bright", DimX.ExemptModes),
                    AlroTecPlugin.Drop("Include children", new[] { "Yes", "No" }),
                    AlroTecPlugin.Text("Exempt mark key (blank = dim_exempt)"),
                    AlroTecPlugin.Drop("Mark scope (must match Try mark)", NodeToolX.Scopes),
                    AlroTecPlugin.Drop("Time mode", new[] { "Unscaled time", "Game time" }),
                    AlroTecPlugin.Drop("Restore when caster dies", new[] { "Yes", "No" })
                };
                // The inputSingular connection provides the exempt objects, and connection 0 is
                // triggered once the node has run.
                AlroTecPlugin.Add(db, "SCREENDIM", "Dim the background (keep selected FX bright)", "Effects",
                    new Color(.45f, .45f, .6f),
                    new List<IDK.NodeBlueprint.ConnectionType> { IDK.NodeBlueprint.ConnectionType.trigger, IDK.NodeBlueprint.ConnectionType.multiple, IDK.NodeBlueprint.ConnectionType.inputSingular },
                    fields, typeof(ScreenDimNode));
                Registered = true;
                DimX.Info("Registered SCREENDIM: GameObject/mark exemptions and camera submission diagnostics.");
            }
            catch (Exception e) { DimX.Warn("Registration failed: " + e); }
        }
    }

    public class ScreenDimNode : IDK.NodeScripts.IBehaviorNode
    {
        public override System.Collections.IEnumerator RunNode(IDK.SavedNode savedNode, Unit unit, List<IDK.Node.Connection> connections, string[] fields, IDK.NodeRunner nodeRunner)
        {
            try
            {
                // "Restore now" only fades out over the blend-out time. Any other action
                // configures exemptions and darkens, and "Darken and stay" holds with no end.
                string action = X.Get(fields, 0, "Darken, then come back");
                float brightness = X.Num(fields, 1, .25f), fadeIn = X.Num(fields, 2, .4f), hold = X.Num(fields, 3, 1.2f), fadeOut = X.Num(fields, 4, .8f);
                var layer = ScreenDimLayer.Ensure();
                if (action == "Restore now") { layer.Restore(fadeOut); }
                else
                {
                    string keep = X.Get(fields, 5, "Connected objects");
                    string markMode = X.Get(fields, 8, "Ability");
                    UnityEngine.Object anchor;
                    // Resolves the mark scope and the anchor it depends on; the mark mode "Shared"
                    // turns on the shared-scope read.
                    string scope = NodeToolX.Scope(markMode, nodeRunner, unit, out anchor);
                    var input = IDK.Utility.GetNode(connections, IDK.NodeBlueprint.ConnectionType.inputSingular);
                    layer.ConfigureExemptions(input, unit, keep, X.Get(fields, 6, "Yes") == "Yes", scope, NodeToolX.Key(X.Get(fields, 7, "dim_exempt")), anchor, markMode == "Shared", X.Get(fields, 10, "Yes") == "Yes");
                    layer.Darken(brightness, fadeIn, hold, fadeOut, action == "Darken and stay", X.Get(fields, 9, "Unscaled time"));
                }
            }
            catch (System.Exception ex) { DimX.Warn("Node failed: " + ex); }
            yield return IDK.Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>
    /// Target choices, candidate texture property names with an automatic option last, and a No/Yes
    /// list, kept as shared option strings.
    /// </summary>
    public static class ScrollX
    {
        public const string KeyScroll = "SCROLLTEX";
        public const string TargetConnected = "Connected object";
        public const string TargetMe = "Me (all my renderers)";
        public const string TargetMainTarget = "My main target";
        public const string PropMainTex = "_MainTex";
        public const string PropBaseMap = "_BaseMap";
        public const string PropMainTexture = "_MainTexture";
        public const string PropTex = "_Tex";
        public const string PropAuto = "Auto (first one the shader has)";
        public static readonly string[] Targets = new[] { TargetConnected, TargetMe, TargetMainTarget };
        public static readonly string[] Props = new[] { PropMainTex, PropBaseMap, PropMainTexture, PropTex, PropAuto };
        public static readonly string[] OnOff = new[] { "No", "Yes" };
    }
}
