/*
 * Registers a "Screen shake" node whose run passes clamped field values to one persistent runtime
 * object and then fires the node's first output connection. The runtime advances an age counter in
 * Update. In LateUpdate it offsets each qualifying game camera by Perlin-noise position and
 * rotation, scaled by an attack and release envelope, and records each camera's pose before and
 * after the offset. A companion component with a very early execution order calls RestoreAll in
 * FixedUpdate and Update, so each frame starts from unshaken poses before LateUpdate shakes again.
 * Restores also run on a new Play, on a scene change, on disable and on destroy.
 */
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlroTec
{
    internal static class AmbientShake
    {
        internal const string Key = "SCREEN_SHAKE";

        internal static void Register()
        {
            Dictionary<string, NodeBlueprint> db = Main.nodeDatabase;
            // Registration is skipped when the database is absent or already holds the key, so
            // repeated calls add the node once.
            if (db == null || db.ContainsKey(Key)) return;
            AlroTecPlugin.Add(db, Key, "Screen shake", "ambient", new Color(0.65f, 0.32f, 0.5f),
                new List<NodeBlueprint.ConnectionType> {
                    NodeBlueprint.ConnectionType.Start, NodeBlueprint.ConnectionType.End },
                new List<NodeBlueprint.Field> {
                    AlroTecPlugin.Num("Rotation strength (degrees)", 1.2f),
                    AlroTecPlugin.Num("Position strength (m)", 0.02f),
                    AlroTecPlugin.Num("Duration (s)", 0.25f),
                    AlroTecPlugin.Num("Frequency (Hz)", 18f),
                    AlroTecPlugin.Num("Fade out (s)", 0.2f),
                    AlroTecPlugin.Drop("Time base", new[] { "Unscaled time", "Game time" })
                }, typeof(AmbientScreenShakeNode));
        }

        /// <summary>
        /// Default field texts, in the same order as the six fields registered above.
        /// </summary>
        internal static readonly string[] Defaults = { "1.2", "0.02", "0.25", "18", "0.2", "Unscaled time" };
    }

    public class AmbientScreenShakeNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections,
            string[] fields, NodeRunner nodeRunner)
        {
            // Each field is parsed with its default and then passed to AmbientX.Clamp with that
            // default and a range, such as 0.01 to 30 seconds for duration.
            AmbientScreenShakeRuntime.Ensure().Play(
                AmbientX.Clamp(X.Num(fields, 0, 1.2f), 1.2f, 0f, 15f),
                AmbientX.Clamp(X.Num(fields, 1, 0.02f), 0.02f, 0f, 1f),
                AmbientX.Clamp(X.Num(fields, 2, 0.25f), 0.25f, 0.01f, 30f),
                AmbientX.Clamp(X.Num(fields, 3, 18f), 18f, 0.1f, 120f),
                AmbientX.Clamp(X.Num(fields, 4, 0.2f), 0.2f, 0f, 30f),
                X.Get(fields, 5, "Unscaled time"));
            // The shake runs on the runtime object, so the output connection fires at once rather
            // than after the shake ends.
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>
    /// Order 32000 runs this LateUpdate after scripts with lower order, so the offset is added
    /// after they have placed the cameras.
    /// </summary>
    [DefaultExecutionOrder(32000)]
    public sealed class AmbientScreenShakeRuntime : MonoBehaviour
    {
        private static AmbientScreenShakeRuntime _instance;
        /// <summary>
        /// Holds, per camera, the local pose before and after this frame's offset; RestoreAll
        /// empties it.
        /// </summary>
        private readonly Dictionary<Camera, Pose> _poses = new Dictionary<Camera, Pose>();
        /// <summary>
        /// Reused buffer for Camera.GetAllCameras, regrown to a power of two when there are more
        /// cameras than slots.
        /// </summary>
        private Camera[] _cameras = new Camera[4];
        private float _rotation, _translation, _duration, _frequency, _fade;
        private float _age;
        private string _timeMode;
        private bool _playing;
        private int _seed;
        private bool _trace;
        /// <summary>
        /// Trace logging is limited to four plays after startup or after each scene change.
        /// </summary>
        private int _traceBudget = 4;

        /// <summary>
        /// Creates one GameObject lazily and keeps it across scene loads; OnDestroy clears the
        /// field so a later call builds a new one.
        /// </summary>
        internal static AmbientScreenShakeRuntime Ensure()
        {
            if (_instance != null) return _instance;
            GameObject go = new GameObject("AlroTec screen shake");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<AmbientScreenShakeRuntime>();
            return _instance;
        }

        private void Awake()
        {
            // The restore component lives on the same GameObject, and its Update (order -32000)
            // undoes the previous frame's offset before most scripts run.
            gameObject.AddComponent<AmbientShakeRestore>().Runtime = this;
            SceneManager.activeSceneChanged += SceneChanged;
        }

        internal void Play(float rotation, float translation, float duration, float frequency, float fade,
            string timeMode)
        {
            // Undoes any offset still applied before the parameters are replaced.
            RestoreAll();
            _rotation = rotation;
            _translation = translation;
            _duration = duration;
            _frequency = frequency;
            // Fade is capped at the duration: duration 0.25 with fade 0.4 gives fade 0.25, so the
            // release starts on the first frame.
            _fade = Mathf.Min(fade, duration);
            _timeMode = timeMode;
            _age = 0f;
            // Each play moves to another Perlin row: 137, 274, 411 and so on, modulo 10007.
            _seed = (_seed + 137) % 10007;
            // With both strengths at zero nothing plays.
            _playing = rotation > 0f || translation > 0f;
            _trace = _traceBudget > 0;
            if (_trace) _traceBudget--;
            if (_trace && AlroTecPlugin.Log != null)
                AlroTecPlugin.Log.LogInfo("(Screen shake) play rotation=" + rotation + " position=" + translation
                    + " duration=" + duration + " frequency=" + frequency + " time=" + timeMode
                    + " scene=" + SceneManager.GetActiveScene().name);
        }

        private void Update()
        {
            if (!_playing) return;
            _age += EffectObjectX.Delta(_timeMode);
            // Once age reaches the duration, LateUpdate applies no offset on that frame.
            if (_age >= _duration) _playing = false;
        }

        private void LateUpdate()
        {
            if (!_playing) return;
            // Attack ramps over 15 ms, or over the duration if that is shorter; age 0.005 gives
            // 0.333.
            float attack = Mathf.Clamp01(_age / Mathf.Min(0.015f, _duration));
            // With duration 0.25, fade 0.2 and age 0.15, release is (0.25 - 0.15) / 0.2 = 0.5, so
            // the envelope is 0.5 once the attack is complete.
            float release = _fade <= 0f ? 1f : Mathf.Clamp01((_duration - _age) / _fade);
            float envelope = attack * release;
            float phase = _age * _frequency;
            // Three offsets along the noise row give three components, each roughly -1 to 1. The
            // same vector serves as metres for position and as degrees for rotation.
            Vector3 direction = new Vector3(Noise(phase, 0f), Noise(phase, 31f), Noise(phase, 67f));
            Vector3 translation = direction * (_translation * envelope);
            Quaternion rotation = Quaternion.Euler(direction * (_rotation * envelope));
            int count = Camera.allCamerasCount;
            if (_cameras.Length < count) _cameras = new Camera[Mathf.NextPowerOfTwo(count)];
            count = Camera.GetAllCameras(_cameras);
            int applied = 0, skipped = 0;
            for (int i = 0; i < count; i++)
            {
                Camera camera = _cameras[i];
                // Clearing the slot keeps the buffer from holding camera references between
                // frames.
                _cameras[i] = null;
                // Skips non-game cameras and cameras whose culling mask includes nothing other
                // than layer 5, Unity's built-in UI layer.
                if (camera == null || !camera.isActiveAndEnabled || camera.cameraType != CameraType.Game
                    || (camera.cullingMask & ~(1 << 5)) == 0) continue;
                if (!HasScreenOutput(camera)) { skipped++; continue; }
                Transform transform = camera.transform;
                Pose state = new Pose { Parent = transform.parent, Position = transform.localPosition, Rotation = transform.localRotation };
                // The position offset follows the camera's own axes; the rotation is multiplied
                // onto the local rotation afterwards.
                transform.position += transform.rotation * translation;
                transform.localRotation *= rotation;
                // The shaken local pose is stored so that RestoreAll can tell whether anything
                // else has moved the camera since.
                state.AppliedPosition = transform.localPosition;
                state.AppliedRotation = transform.localRotation;
                _poses[camera] = state;
                applied++;
                if (_trace && AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogInfo("(Screen shake) camera=" + camera.name + " position=" + _translation
                        + " rotation=" + _rotation + " near=" + camera.nearClipPlane + " output="
                        + (camera.targetTexture == null ? "screen" : "displayed render texture") + " timing=LateUpdate");
            }
            if (_trace && AlroTecPlugin.Log != null)
                AlroTecPlugin.Log.LogInfo("(Screen shake) selected=" + applied + " skippedOffscreen=" + skipped
                    + " activeCameras=" + count + " scene=" + SceneManager.GetActiveScene().name);
            // Trace output covers only the first shaken frame of a play.
            _trace = false;
        }

        /// <summary>
        /// A camera that draws to the screen qualifies. A render-texture camera qualifies only when
        /// its enabled UnitEditorRenderer's RawImage shows that texture on an enabled,
        /// non-world-space root canvas, and that canvas's camera, if it has one, is enabled and
        /// draws to the screen.
        /// </summary>
        internal static bool HasScreenOutput(Camera camera)
        {
            // Only a camera render texture that the user is actually viewing is drawn.
            if (camera.targetTexture == null) return true;
            UnitEditorRenderer renderer = camera.GetComponent<UnitEditorRenderer>();
            if (renderer == null || !renderer.isActiveAndEnabled || renderer.GetRenderCamera() != camera) return false;
            UnityEngine.UI.RawImage image = renderer.output;
            if (image == null || !image.isActiveAndEnabled || image.texture != camera.targetTexture) return false;
            Canvas local = image.canvas;
            if (local == null || !local.isActiveAndEnabled) return false;
            Canvas root = local.rootCanvas;
            if (root == null || !root.isActiveAndEnabled || root.renderMode == RenderMode.WorldSpace) return false;
            if (root.renderMode == RenderMode.ScreenSpaceOverlay) return true;
            Camera overlay = root.worldCamera;
            return overlay == null || (overlay.isActiveAndEnabled && overlay.targetTexture == null);
        }

        private float Noise(float phase, float channel)
        {
            // The seed plus channel picks the noise row, and the phase moves along it; the result
            // is mapped from 0 to 1 onto -1 to 1.
            return Mathf.PerlinNoise(_seed + channel, phase) * 2f - 1f;
        }

        internal void RestoreAll()
        {
            foreach (KeyValuePair<Camera, Pose> item in _poses)
            {
                if (item.Key == null) continue;
                Transform transform = item.Key.transform;
                Pose state = item.Value;
                // A reparented camera is left alone, because its stored local values refer to
                // another parent.
                if (transform.parent != state.Parent) continue;
                // Position and rotation are each restored only if they still equal the shaken
                // values; a value another script has changed is kept.
                if ((transform.localPosition - state.AppliedPosition).sqrMagnitude < 0.0000000001f)
                    transform.localPosition = state.Position;
                if (transform.localRotation.Equals(state.AppliedRotation)) transform.localRotation = state.Rotation;
            }
            // Cleared even for skipped cameras, so a stale pose is never restored later.
            _poses.Clear();
        }

        private void SceneChanged(Scene oldScene, Scene newScene)
        {
            // A scene change stops the shake, restores the cameras and allows four more traced
            // plays.
            _playing = false;
            RestoreAll();
            _trace = false;
            _traceBudget = 4;
        }

        private void OnDisable() { _playing = false; RestoreAll(); }
        private void OnDestroy()
        {
            RestoreAll();
            SceneManager.activeSceneChanged -= SceneChanged;
            // Clearing the reference lets Ensure create a fresh runtime.
            if (_instance == this) _instance = null;
        }

        private struct Pose
        {
            internal Transform Parent;
            internal Vector3 Position;
            internal Vector3 AppliedPosition;
            internal Quaternion Rotation;
            internal Quaternion AppliedRotation;
        }
    }

    /// <summary>
    /// Order -32000 runs these restores before scripts with higher order in the same phase.
    /// </summary>
    [DefaultExecutionOrder(-32000)]
    public sealed class AmbientShakeRestore : MonoBehaviour
    {
        internal AmbientScreenShakeRuntime Runtime;
        private void FixedUpdate() { if (Runtime != null) Runtime.RestoreAll(); }
        private void Update() { if (Runtime != null) Runtime.RestoreAll(); }
    }
}
