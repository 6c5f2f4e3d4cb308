/*
 * Keeps one hidden, scene-surviving global bloom volume that can force bloom on, force it off, or
 * hand control back to the scene. It also fits each qualifying game camera with the
 * post-processing layer settings it needs to see that volume. Configure, Restore and the ambient
 * acquire/release calls change the override state and then rescan cameras; Update rescans every
 * half second and handles timed expiry. Every per-camera change is taken through a StateChannel
 * lease recorded in a CameraState, so releasing a camera gives those values back and destroys only
 * layers this class added. BloomReg registers the node whose six fields BloomControlNode passes,
 * in order, to Configure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace AlroTec
{
    public class BloomRuntime : MonoBehaviour
    {
        /// <summary>
        /// The instance that Ensure returns; OnDestroy clears it only while it still points at this
        /// object.
        /// </summary>
        static BloomRuntime _instance;
        PostProcessVolume _volume;
        PostProcessProfile _profile;
        PostProcessResources _resources;
        /// <summary>
        /// Null means the scene's own bloom is in effect; true or false means the volume forces
        /// bloom on or off.
        /// </summary>
        bool? _override;
        /// <summary>
        /// Override state that Configure saves before changing _override, so that a timed override
        /// can fall back to it on expiry.
        /// </summary>
        bool? _previous;
        /// <summary>
        /// _until is the unscaled time at which a timed override expires, or -1 when there is none;
        /// _nextScan is when Update next rescans cameras.
        /// </summary>
        float _until = -1f, _nextScan;
        /// <summary>
        /// Update compares this against "Restore previous override"; any other value leaves the
        /// current override in place when the timer ends.
        /// </summary>
        string _endAction;
        /// <summary>
        /// Bloom values that Configure captures before overwriting them; Update reapplies them on a
        /// timed fall-back.
        /// </summary>
        float _previousIntensity, _previousThreshold, _previousKnee;
        /// <summary>
        /// Cache for VolumeLayer; -1 means no layer has been chosen yet.
        /// </summary>
        static int _volumeLayer = -1;
        /// <summary>
        /// Reflection handle on the layer's private resources field, used to read the resources of
        /// existing layers and to set or clear them through leases; every use checks it for null.
        /// </summary>
        static readonly FieldInfo ResourceField = AccessTools.Field(typeof(PostProcessLayer), "m_Resources");
        /// <summary>
        /// Number of ambient users; while it is above zero, cameras stay tracked even without a
        /// bloom override, and final blit is forced off.
        /// </summary>
        int _ambientClients;
        /// <summary>
        /// Only takes effect while _ambientClients is above zero; ScanCameras folds it into
        /// needsPost.
        /// </summary>
        bool _ambientNeedsPost;
        /// <summary>
        /// Limits camera log lines to 32 over the lifetime of the object.
        /// </summary>
        int _cameraTraceBudget = 32;
        readonly Dictionary<Camera, CameraState> _cameras = new Dictionary<Camera, CameraState>();
        /// <summary>
        /// Scratch list so that entries can be removed after iterating _cameras, because a
        /// Dictionary cannot be changed during foreach.
        /// </summary>
        readonly List<Camera> _discardCameras = new List<Camera>();

        /// <summary>
        /// Picks the volume's layer, searching from 31 down to 8. It first looks for an unnamed
        /// layer, and otherwise for one that no foreign volume uses; volumes carrying
        /// RuntimePostFxVolume, such as this class's own, are ignored. For example, if layers 8 to
        /// 31 are all named and only layer 31 holds another volume, the result is 30. It throws
        /// when both searches fail.
        /// </summary>
        internal static int VolumeLayer
        {
            get
            {
                if (_volumeLayer >= 0) return _volumeLayer;
                for (int layer = 31; layer >= 8; layer--)
                    if (string.IsNullOrEmpty(LayerMask.LayerToName(layer))) return _volumeLayer = layer;
                int occupied = 0;
                // FindObjectsOfTypeAll also returns inactive objects and assets, so any loaded
                // volume marks its layer as occupied.
                foreach (PostProcessVolume volume in Resources.FindObjectsOfTypeAll<PostProcessVolume>())
                    if (volume != null && volume.GetComponent<RuntimePostFxVolume>() == null)
                        occupied |= 1 << volume.gameObject.layer;
                for (int layer = 31; layer >= 8; layer--)
                    if ((occupied & (1 << layer)) == 0) return _volumeLayer = layer;
                throw new InvalidOperationException("No isolated post-processing layer is available.");
            }
        }

        internal static BloomRuntime Existing => _instance;
        /// <summary>
        /// Counter incremented by Configure, Restore and RestorePreview each time they change the
        /// override state.
        /// </summary>
        internal int Revision { get; private set; }

        /// <summary>
        /// Snapshots the override state and the current bloom values so that RestorePreview can put
        /// them back later.
        /// </summary>
        internal PreviewState CapturePreview()
        {
            return new PreviewState
            {
                Override = _override, Previous = _previous, Until = _until,
                EndAction = _endAction, Intensity = Settings.intensity.value,
                Threshold = Settings.threshold.value, Knee = Settings.softKnee.value,
                PreviousIntensity = _previousIntensity, PreviousThreshold = _previousThreshold,
                PreviousKnee = _previousKnee
            };
        }

        /// <summary>
        /// Reapplies a snapshot. The volume is enabled only when an override is set, and bloom is
        /// enabled only for a true override. Cameras are then released if nothing needs them, and
        /// rescanned otherwise so that their layer setup matches.
        /// </summary>
        internal void RestorePreview(PreviewState state)
        {
            Revision++;
            _override = state.Override;
            _previous = state.Previous;
            _until = state.Until;
            _endAction = state.EndAction;
            _previousIntensity = state.PreviousIntensity;
            _previousThreshold = state.PreviousThreshold;
            _previousKnee = state.PreviousKnee;
            Settings.intensity.Override(state.Intensity);
            Settings.threshold.Override(state.Threshold);
            Settings.softKnee.Override(state.Knee);
            Settings.enabled.Override(_override == true);
            _volume.enabled = _override.HasValue;
            if (!_override.HasValue && _ambientClients == 0) ReleaseCameras();
            else ScanCameras();
        }

        internal PostProcessResources ResourcesAsset => _resources;

        /// <summary>
        /// Each call adds one client and overwrites the post flag, so the last caller wins. Pushing
        /// _nextScan 0.5 s ahead stops Update from scanning again right after the immediate scan.
        /// </summary>
        internal void AcquireAmbient(bool needsPost)
        {
            _ambientNeedsPost = needsPost;
            _ambientClients++;
            ScanCameras();
            _nextScan = Time.unscaledTime + 0.5f;
        }

        /// <summary>
        /// Rescans only when the flag actually changes value.
        /// </summary>
        internal void SetAmbientPost(bool needsPost)
        {
            if (_ambientNeedsPost == needsPost) return;
            _ambientNeedsPost = needsPost;
            ScanCameras();
        }

        internal void ReleaseAmbient()
        {
            // Clamped at zero so that an unmatched release cannot make the count negative.
            _ambientClients = Mathf.Max(0, _ambientClients - 1);
            if (_ambientClients > 0) return;
            _ambientNeedsPost = false;
            // When the last client leaves, cameras stay set up only while a bloom override still
            // needs them.
            if (_override.HasValue) ScanCameras();
            else ReleaseCameras();
        }

        public Bloom Settings { get; private set; }
        public bool HasOverride => _override.HasValue;
        public bool IsOn => _override == true;
        public string Status { get; private set; }

        /// <summary>
        /// Creates the hidden host lazily. If Build throws, the half-built object is deactivated
        /// and destroyed and the exception is rethrown; _instance stays null, so the next call
        /// tries again.
        /// </summary>
        public static BloomRuntime Ensure()
        {
            if (_instance != null) return _instance;
            GameObject root = new GameObject("AlroTec_BloomControl");
            DontDestroyOnLoad(root);
            root.hideFlags = HideFlags.HideAndDontSave;
            BloomRuntime runtime = root.AddComponent<BloomRuntime>();
            try { runtime.Build(); _instance = runtime; return runtime; }
            catch { root.SetActive(false); Destroy(root); throw; }
        }

        /// <summary>
        /// Builds a runtime profile with bloom defaults 1.2, 0.9 and 0.5, the same fallbacks
        /// Configure uses. The global volume gets priority 10000 so that it takes precedence over
        /// lower-priority scene volumes, and it starts disabled until an override is set.
        /// </summary>
        void Build()
        {
            _profile = ScriptableObject.CreateInstance<PostProcessProfile>();
            Settings = _profile.AddSettings<Bloom>();
            // With overrideState set, the volume's enabled value decides whether bloom runs.
            Settings.enabled.overrideState = true;
            Settings.intensity.Override(1.2f);
            Settings.threshold.Override(0.9f);
            Settings.softKnee.Override(0.5f);
            _volume = gameObject.AddComponent<PostProcessVolume>();
            gameObject.AddComponent<RuntimePostFxVolume>();
            _volume.isGlobal = true;
            _volume.priority = 10000f;
            _volume.weight = 1f;
            _volume.sharedProfile = _profile;
            _volume.enabled = false;
            gameObject.layer = VolumeLayer;
            Status = "场景默认（未接管 Bloom）";
        }

        /// <summary>
        /// Any action other than "Restore scene default" saves the current override and values as
        /// the previous ones, then sets the override: "Disable" gives false and every other action
        /// gives true. Inputs are passed through Finite with their defaults and then clamped,
        /// intensity to 0-100, threshold to 0-10 and knee to 0-1; for example, an intensity of 250
        /// becomes 100. A duration of zero or less sets no expiry.
        /// </summary>
        public void Configure(string action, float intensity, float threshold, float knee, float duration, string endAction)
        {
            Revision++;
            // Cleared first so that an earlier timer cannot fire against the new settings.
            _until = -1f;
            if (action == "Restore scene default") { Restore(); return; }
            _previous = _override;
            _previousIntensity = Settings.intensity.value;
            _previousThreshold = Settings.threshold.value;
            _previousKnee = Settings.softKnee.value;
            _override = action != "Disable";
            Settings.intensity.Override(Mathf.Clamp(EffectObjectX.Finite(intensity, 1.2f), 0f, 100f));
            Settings.threshold.Override(Mathf.Clamp(EffectObjectX.Finite(threshold, 0.9f), 0f, 10f));
            Settings.softKnee.Override(Mathf.Clamp01(EffectObjectX.Finite(knee, 0.5f)));
            Settings.enabled.Override(_override.Value);
            // The volume is enabled even for "Disable", so a false value actively turns bloom off
            // instead of deferring to the scene.
            _volume.enabled = true;
            _endAction = endAction;
            if (duration > 0f) _until = Time.unscaledTime + duration;
            ScanCameras();
            _nextScan = Time.unscaledTime + 0.5f;
            if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogInfo(
                "(Bloom) " + action + " intensity=" + Settings.intensity.value + " threshold=" + Settings.threshold.value + " | " + Status);
        }

        /// <summary>
        /// Drops the override and any timer and disables the volume; cameras stay tracked only
        /// while ambient clients remain. _previous is left as it is.
        /// </summary>
        public void Restore()
        {
            Revision++;
            _override = null; _until = -1f; if (_volume != null) _volume.enabled = false;
            if (_ambientClients == 0) ReleaseCameras(); else ScanCameras();
            Status = "场景默认（未接管 Bloom）";
        }

        /// <summary>
        /// Hands back every tracked camera, then forgets them all.
        /// </summary>
        void ReleaseCameras()
        {
            foreach (CameraState state in _cameras.Values) RestoreCamera(state);
            _cameras.Clear();
        }

        void OnEnable()
        {
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged += SceneChanged;
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded += SceneUnloaded;
        }

        /// <summary>
        /// Disabling acts as a full reset: clearing the ambient count lets Restore release every
        /// camera.
        /// </summary>
        void OnDisable()
        {
            UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= SceneChanged;
            UnityEngine.SceneManagement.SceneManager.sceneUnloaded -= SceneUnloaded;
            _ambientClients = 0; _ambientNeedsPost = false;
            Restore();
        }

        /// <summary>
        /// Forgets ambient clients and the saved previous override before restoring the scene
        /// default, so no override carries over into the new scene.
        /// </summary>
        void SceneChanged(UnityEngine.SceneManagement.Scene previous, UnityEngine.SceneManagement.Scene current)
        {
            _ambientClients = 0; _ambientNeedsPost = false;
            _previous = null; Restore();
        }

        /// <summary>
        /// Hands back only cameras that are destroyed or belong to the unloaded scene; all others
        /// stay tracked.
        /// </summary>
        void SceneUnloaded(UnityEngine.SceneManagement.Scene scene)
        {
            _discardCameras.Clear();
            foreach (KeyValuePair<Camera, CameraState> pair in _cameras)
                if (pair.Key == null || pair.Key.gameObject.scene == scene) _discardCameras.Add(pair.Key);
            foreach (Camera camera in _discardCameras) { RestoreCamera(_cameras[camera]); _cameras.Remove(camera); }
        }

        /// <summary>
        /// Owned is read before Release, because Release disposes and clears the leases and may
        /// mark the state relinquished, which changes Owned. A layer is destroyed only if this
        /// class added it and still held every lease.
        /// </summary>
        static void RestoreCamera(CameraState s)
        {
            bool owned = s.Owned;
            s.Release();
            if (s.Added && s.Layer != null && owned) { s.Layer.enabled = false; Destroy(s.Layer); }
        }

        /// <summary>
        /// Does nothing while there is neither an override nor an ambient client. For example,
        /// Configure at unscaled time 10 with duration 3 sets _until to 13, and the first Update at
        /// or after 13 handles expiry.
        /// </summary>
        void Update()
        {
            if (_override == null && _ambientClients == 0) return;
            if (_until > 0f && Time.unscaledTime >= _until)
            {
                _until = -1f;
                // With no saved previous override, expiry does a full Restore; otherwise the
                // previous on/off state and values are reapplied. Any other end action only clears
                // the timer.
                if (_endAction == "Restore previous override")
                {
                    if (!_previous.HasValue) { Restore(); return; }
                    else { _override = _previous; Settings.enabled.Override(_override.Value);
                        Settings.intensity.Override(_previousIntensity); Settings.threshold.Override(_previousThreshold);
                        Settings.softKnee.Override(_previousKnee); }
                }
            }
            if (Time.unscaledTime >= _nextScan) { _nextScan = Time.unscaledTime + 0.5f; ScanCameras(); }
        }

        /// <summary>
        /// First drops tracked cameras that are gone, have lost their layer or no longer output to
        /// the screen. Then it finds shared resources once, and finally brings each qualifying
        /// camera's leases in line with needsPost. Any exception is caught and reported through
        /// Status.
        /// </summary>
        void ScanCameras()
        {
            try
            {
                Camera[] cameras = Camera.allCameras;
                _discardCameras.Clear();
                foreach (KeyValuePair<Camera, CameraState> pair in _cameras)
                    if (pair.Key == null || pair.Value.Layer == null ||
                        !AmbientScreenShakeRuntime.HasScreenOutput(pair.Key)) _discardCameras.Add(pair.Key);
                foreach (Camera camera in _discardCameras) { RestoreCamera(_cameras[camera]); _cameras.Remove(camera); }
                // Prefers any loaded resources asset that has both the uber and bloom shaders, and
                // otherwise takes the private resources of any existing layer. The result stays
                // cached once found.
                if (_resources == null)
                {
                    foreach (PostProcessResources resources in Resources.FindObjectsOfTypeAll<PostProcessResources>())
                    {
                        if (resources == null || resources.shaders == null) continue;
                        if (resources.shaders.uber != null && resources.shaders.bloom != null) { _resources = resources; break; }
                    }
                    if (_resources == null && ResourceField != null)
                        foreach (PostProcessLayer layer in Resources.FindObjectsOfTypeAll<PostProcessLayer>())
                        {
                            if (layer == null) continue;
                            _resources = ResourceField.GetValue(layer) as PostProcessResources;
                            if (_resources != null) break;
                        }
                }
                // Without resources no camera is set up; later scans try again.
                if (_resources == null) { Status = "缺少 PostProcessResources，Bloom 尚未生效"; return; }

                int total = 0;
                // Post-processing is needed for any override, or for ambient clients that asked
                // for it.
                bool needsPost = _override.HasValue || (_ambientClients > 0 && _ambientNeedsPost);
                foreach (Camera camera in cameras)
                {
                    // A camera is skipped when its culling mask has no bit set besides layer 5: a
                    // mask of 32 is skipped, while 33 is kept. Non-game, inactive and non-screen
                    // cameras are skipped as well.
                    if (camera == null || !camera.isActiveAndEnabled || camera.cameraType != CameraType.Game ||
                        (camera.cullingMask & ~(1 << 5)) == 0 || !AmbientScreenShakeRuntime.HasScreenOutput(camera)) continue;
                    CameraState state;
                    if (!_cameras.TryGetValue(camera, out state))
                    {
                        PostProcessLayer layer = camera.GetComponent<PostProcessLayer>();
                        // A camera without a layer is taken only when post is needed; a camera
                        // with a layer is tracked anyway, so its final blit can be leased.
                        if (layer == null && !needsPost) continue;
                        state = new CameraState { Camera = camera, Layer = layer, Added = layer == null,
                            Hdr = camera.allowHDR, Depth = camera.depthTextureMode };
                        if (layer != null)
                        {
                            state.Enabled = layer.enabled; state.Mask = layer.volumeLayer;
                            state.Trigger = layer.volumeTrigger; state.Resources = ResourceField == null ? null : ResourceField.GetValue(layer) as PostProcessResources;
                            state.FinalBlit = layer.finalBlitToCameraTarget;
                        }
                        if (layer == null)
                        {
                            state.Layer = camera.gameObject.AddComponent<PostProcessLayer>();
                            state.FinalBlit = state.Layer.finalBlitToCameraTarget;
                        }
                        _cameras.Add(camera, state);
                    }
                    if (state.Layer == null || state.Relinquished) continue;
                    // Leases are rebuilt only when needsPost flips. Release also disposes
                    // FinalBlitLease, so the block below acquires it again if ambient clients
                    // remain.
                    if (state.Post != needsPost)
                    {
                        state.Release();
                        state.Post = needsPost;
                        if (needsPost)
                        {
                            CameraState owned = state;
                            Func<bool> owns = () => owned.Camera != null;
                            Func<bool> composition = () => owned.Layer != null;
                            // Resources are leased only for added layers or for layers that had
                            // none. Writing a non-null value calls Init, and writing null clears
                            // the field through reflection.
                            if (state.Added || state.Resources == null)
                                state.ResourceLease = new StateChannel<PostProcessResources>(
                                    () => ResourceField == null ? null : ResourceField.GetValue(owned.Layer) as PostProcessResources,
                                    value => { if (value != null) owned.Layer.Init(value);
                                        else if (ResourceField != null) ResourceField.SetValue(owned.Layer, null); },
                                    composition).Acquire(_resources);
                            // An existing enabled layer keeps its mask with the volume layer bit
                            // added; added or disabled layers get only that bit. For example, mask
                            // 1 with VolumeLayer 30 becomes 1 | 1<<30 = 1073741825.
                            state.MaskLease = new StateChannel<LayerMask>(() => owned.Layer.volumeLayer,
                                value => owned.Layer.volumeLayer = value, composition).Acquire(
                                    (state.Added || !state.Enabled ? 0 : state.Mask.value) |
                                    (1 << VolumeLayer));
                            // The trigger is set only when the layer has none, and the camera's
                            // transform is used for it.
                            if (state.Layer.volumeTrigger == null)
                                state.TriggerLease = new StateChannel<Transform>(() => owned.Layer.volumeTrigger,
                                    value => owned.Layer.volumeTrigger = value, composition).Acquire(camera.transform);
                            state.EnabledLease = new StateChannel<bool>(() => owned.Layer.enabled,
                                value => owned.Layer.enabled = value, composition).Acquire(true);
                            // Forces HDR on. This lease's condition checks that the camera exists,
                            // while the layer leases check that the layer exists.
                            state.HdrLease = new StateChannel<bool>(() => owned.Camera.allowHDR,
                                value => owned.Camera.allowHDR = value, owns).Acquire(true);
                        }
                    }
                    // Final blit to the camera target is held off while ambient clients exist and
                    // handed back once they leave. Logging spends _cameraTraceBudget.
                    if (_ambientClients > 0 && state.FinalBlitLease == null)
                    {
                        CameraState owned = state;
                        state.FinalBlitLease = new StateChannel<bool>(() => owned.Layer.finalBlitToCameraTarget,
                            value => owned.Layer.finalBlitToCameraTarget = value,
                            () => owned.Layer != null).Acquire(false);
                        if (_cameraTraceBudget > 0 && AlroTecPlugin.Log != null)
                        {
                            _cameraTraceBudget--;
                            AlroTecPlugin.Log.LogInfo("(Bloom camera) camera=" + camera.name + " scene="
                                + camera.gameObject.scene.name + " output=" + (camera.targetTexture == null
                                    ? "screen" : "displayed render texture") + " post=" + state.Layer.enabled
                                + " hdr=" + camera.allowHDR + " volumeMask=" + state.Layer.volumeLayer.value
                                + " finalBlit=" + state.FinalBlit + "->" + state.Layer.finalBlitToCameraTarget
                                + " needsPost=" + needsPost);
                        }
                    }
                    else if (_ambientClients == 0 && state.FinalBlitLease != null)
                    {
                        state.FinalBlitLease.Dispose();
                        state.FinalBlitLease = null;
                    }
                    // A camera counts only while every lease it took still holds.
                    if (state.Owned) total++;
                }
                Status = total <= 0
                    ? "等待 AC 或战斗场景的 Camera"
                    : (_override == true ? "Bloom 已开启" : "Bloom 已关闭") + " · Camera=" + total + " · HDR=On";
            }
            catch (Exception ex) { Status = "Bloom 初始化失败：" + ex.Message; EffectObjectX.Warn(Status); }
        }

        /// <summary>
        /// Clearing the ambient count lets Restore release all cameras; the runtime profile is then
        /// destroyed.
        /// </summary>
        void OnDestroy()
        {
            _ambientClients = 0;
            Restore();
            if (_profile != null) Destroy(_profile);
            if (_instance == this) _instance = null;
        }

        internal sealed class PreviewState
        {
            internal bool? Override, Previous;
            internal float Intensity, Threshold, Knee, Until,
                PreviousIntensity, PreviousThreshold, PreviousKnee;
            internal string EndAction;
        }

        /// <summary>
        /// Records a camera's original settings and the leases taken on it. Added marks a layer
        /// created by ScanCameras, and Relinquished marks an added layer whose leases no longer all
        /// held when it was released.
        /// </summary>
        class CameraState
        {
            public Camera Camera;
            public PostProcessLayer Layer;
            public bool Added, Hdr, Enabled;
            public LayerMask Mask;
            public Transform Trigger;
            public PostProcessResources Resources;
            public bool FinalBlit;
            public bool Post, Relinquished;
            public StateChannel<bool>.Lease HdrLease, EnabledLease, FinalBlitLease;
            public StateChannel<LayerMask>.Lease MaskLease;
            public StateChannel<Transform>.Lease TriggerLease;
            public StateChannel<PostProcessResources>.Lease ResourceLease;
            public DepthTextureMode Depth;
            /// <summary>
            /// True only when the state is not relinquished and every lease that exists reports
            /// Holds.
            /// </summary>
            public bool Owned => !Relinquished && (HdrLease == null || HdrLease.Holds) &&
                (EnabledLease == null || EnabledLease.Holds) && (MaskLease == null || MaskLease.Holds) &&
                (TriggerLease == null || TriggerLease.Holds) && (ResourceLease == null || ResourceLease.Holds) &&
                (FinalBlitLease == null || FinalBlitLease.Holds);
            /// <summary>
            /// For an added layer that is no longer fully held, each lease is abandoned before
            /// being disposed and the state is marked relinquished, so that ScanCameras skips it
            /// and RestoreCamera leaves the layer in place. After that, all leases are disposed and
            /// cleared.
            /// </summary>
            public void Release()
            {
                if (Added && !Owned)
                {
                    Relinquished = true;
                    if (HdrLease != null) HdrLease.Abandon();
                    if (EnabledLease != null) EnabledLease.Abandon();
                    if (MaskLease != null) MaskLease.Abandon();
                    if (TriggerLease != null) TriggerLease.Abandon();
                    if (ResourceLease != null) ResourceLease.Abandon();
                    if (FinalBlitLease != null) FinalBlitLease.Abandon();
                }
                if (HdrLease != null) HdrLease.Dispose();
                if (EnabledLease != null) EnabledLease.Dispose();
                if (MaskLease != null) MaskLease.Dispose();
                if (TriggerLease != null) TriggerLease.Dispose();
                if (ResourceLease != null) ResourceLease.Dispose();
                if (FinalBlitLease != null) FinalBlitLease.Dispose();
                HdrLease = EnabledLease = null; FinalBlitLease = null;
                MaskLease = null;
                TriggerLease = null; ResourceLease = null;
            }
        }
    }

    public class BloomControlNode : IBehaviorNode
    {
        /// <summary>
        /// Passes the six node fields, whose defaults match Build and the blueprint, to Configure
        /// on the shared runtime, then fires output connection 0.
        /// </summary>
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            BloomRuntime.Ensure().Configure(X.Get(fields, 0, "Enable"), X.Num(fields, 1, 1.2f),
                X.Num(fields, 2, 0.9f), X.Num(fields, 3, 0.5f), X.Num(fields, 4, 0f), X.Get(fields, 5, "Keep current override"));
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    public static class BloomReg
    {
        /// <summary>
        /// Registers the node once under "BLOOMCONTROL". The field order must match the indices
        /// BloomControlNode reads, and the dropdown strings must match the literals that Configure
        /// and Update compare against.
        /// </summary>
        public static void TryRegister()
        {
            Dictionary<string, NodeBlueprint> db = Main.nodeDatabase;
            if (db.ContainsKey("BLOOMCONTROL")) return;
            var fields = new List<NodeBlueprint.Field>
            {
                AlroTecPlugin.Drop("Action", new[] { "Enable", "Disable", "Restore scene default" }),
                AlroTecPlugin.Num("Intensity", 1.2f), AlroTecPlugin.Num("Threshold", 0.9f),
                AlroTecPlugin.Num("Soft knee", 0.5f),
                AlroTecPlugin.Num("Duration (real s, 0 = until changed)", 0f),
                AlroTecPlugin.Drop("When duration ends", new[] { "Keep current override", "Restore previous override" })
            };
            AlroTecPlugin.Add(db, "BLOOMCONTROL", "Bloom control (AC and battle)", "Effects",
                new Color(1f, 0.8f, 0.3f), new List<NodeBlueprint.ConnectionType>
                {
                    NodeBlueprint.ConnectionType.inputImmediate, NodeBlueprint.ConnectionType.outputImmediate
                }, fields, typeof(BloomControlNode));
        }
    }
}
