/*
 * Builds line-segment wireframes for detection shapes, and patches the game through Harmony so
 * that spatial sounds play in the AbilityCreator scene during menu mode. It also logs playback
 * diagnostics for those sounds, stores a per-editor UI language on disk, and sends loads of four
 * named scenes through a guarded asynchronous path. EditorAudioScopePatch saves the running
 * NodeManager into EditorAudio.Manager, and EditorAudio.Active depends on that value. Two
 * transpilers redirect the spatialBlend field read and the AudioSource.Play call inside
 * SoundPlayer into EditorAudio. AcAsyncSceneLoadPatch sends the TABS LoadScene callback to
 * EditorScenePerformance.Load, and AcSelectorBuildPatch replaces the selector enumerator with a
 * guarded build.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.PostProcessing;
using IDK;

namespace AlroTec
{
    // Pure math wireframe builders: sphere (three circles), capsule,
    // cylinder and box, as line-segment pairs.
    internal static class DetectionWireGeometry
    {
        /// <summary>
        /// Each full circle adds 32 segments, which is 64 points, so a sphere made of three circles
        /// yields 192 points.
        /// </summary>
        private const int Segments = 32;
        private const float Tau = Mathf.PI * 2f;

        /// <summary>
        /// The branches read the shape codes as 0 sphere, 1 capsule, 2 cylinder and 3 box. Any
        /// other code returns false with an empty list. For a box, radius is the half-width along
        /// right and halfHeight is the half-height along up. The output is a flat list in which
        /// each consecutive pair of points is one segment.
        /// </summary>
        internal static bool Build(int shape,
            Vector3 origin, Vector3 right, Vector3 up, Vector3 forward,
            float radius, float length, float halfHeight,
            List<Vector3> lines)
        {
            // Cleared first so that a reused caller list holds only this shape, and is left empty
            // when the shape code is unknown.
            lines.Clear();
            if (shape == 0 || (shape == 1 && length == 0f))
            {
                // The sphere uses world axes and ignores right, up and forward. A capsule with
                // zero length also lands here and is drawn as a sphere.
                Circle(origin, Vector3.right, Vector3.up, radius, lines);
                Circle(origin, Vector3.right, Vector3.forward, radius, lines);
                Circle(origin, Vector3.up, Vector3.forward, radius, lines);
            }
            else
            {
                // The shape starts at origin, not at its centre, and extends length units along
                // forward.
                Vector3 end = origin + forward * length;
                if (shape == 3)
                {
                    Vector3 halfRight = right * radius;
                    Vector3 halfUp = up * halfHeight;
                    Rectangle(origin, halfRight, halfUp, lines);
                    Rectangle(end, halfRight, halfUp, lines);
                    // These four lines join matching corners of the two end rectangles. A box
                    // therefore has 12 edges, or 24 points.
                    Line(origin + halfRight + halfUp, end + halfRight + halfUp, lines);
                    Line(origin + halfRight - halfUp, end + halfRight - halfUp, lines);
                    Line(origin - halfRight + halfUp, end - halfRight + halfUp, lines);
                    Line(origin - halfRight - halfUp, end - halfRight - halfUp, lines);
                }
                else if (shape == 1 || shape == 2)
                {
                    // A cylinder is two 32-segment circles plus four side lines, 136 points in
                    // all. A capsule adds four 16-segment half-circles (128 points), for 264
                    // points in total.
                    Circle(origin, right, up, radius, lines);
                    Circle(end, right, up, radius, lines);
                    Line(origin + right * radius, end + right * radius, lines);
                    Line(origin - right * radius, end - right * radius, lines);
                    Line(origin + up * radius, end + up * radius, lines);
                    Line(origin - up * radius, end - up * radius, lines);
                    if (shape == 1)
                    {
                        // Each cap bulges away from the body (backward at origin, forward at end)
                        // and is drawn in two perpendicular planes.
                        Cap(origin, right, -forward, radius, lines);
                        Cap(origin, up, -forward, radius, lines);
                        Cap(end, right, forward, radius, lines);
                        Cap(end, up, forward, radius, lines);
                    }
                }
                else
                {
                    return false;
                }
            }
            // A NaN or infinite coordinate, for example from a NaN radius or an infinite length,
            // rejects the whole shape and empties the list, so no partial outline remains.
            foreach (var point in lines)
                if (!Finite(point.x) || !Finite(point.y) || !Finite(point.z))
                {
                    lines.Clear();
                    return false;
                }
            return lines.Count > 0;
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
        private static void Line(Vector3 a, Vector3 b, List<Vector3> lines)
        {
            lines.Add(a); lines.Add(b);
        }
        private static void Rectangle(Vector3 center, Vector3 right, Vector3 up,
            List<Vector3> lines)
        {
            Line(center + right + up, center - right + up, lines);
            Line(center - right + up, center - right - up, lines);
            Line(center - right - up, center + right - up, lines);
            Line(center + right - up, center + right + up, lines);
        }
        /// <summary>
        /// Draws a circle in the plane spanned by x and y; it is only round when x and y are
        /// perpendicular unit vectors. The loop runs i = 1..32 and ends at angle Tau, which returns
        /// to the start point and closes the ring.
        /// </summary>
        private static void Circle(Vector3 center, Vector3 x, Vector3 y, float radius,
            List<Vector3> lines)
        {
            Vector3 previous = center + x * radius;
            for (int i = 1; i <= Segments; i++)
            {
                float angle = i * Tau / Segments;
                Vector3 next = center + (x * Mathf.Cos(angle) +
                                         y * Mathf.Sin(angle)) * radius;
                Line(previous, next, lines);
                previous = next;
            }
        }
        /// <summary>
        /// Draws a half-circle from +side through outward to -side as the angle goes from 0 to π
        /// over 16 steps. For example, at i = 8 the angle is π/2, giving center + outward * radius,
        /// the tip of the cap.
        /// </summary>
        private static void Cap(Vector3 center, Vector3 side, Vector3 outward,
            float radius, List<Vector3> lines)
        {
            const int capSegments = 16;
            Vector3 previous = center + side * radius;
            for (int i = 1; i <= capSegments; i++)
            {
                float angle = i * (Tau / 2f) / capSegments;
                Vector3 next = center + (side * Mathf.Cos(angle) +
                                         outward * Mathf.Sin(angle)) * radius;
                Line(previous, next, lines);
                previous = next;
            }
        }
    }

    // Lets spatial sounds play in the AC editor while the game is in menu mode,
    // and logs diagnostics for the first few spatial clips per editor.
    internal static class EditorAudio
    {
        /// <summary>
        /// Set by EditorAudioScopePatch before every NodeManager Awake and Update, so it holds the
        /// latest manager to run either method.
        /// </summary>
        internal static NodeManager Manager;
        /// <summary>
        /// Instance IDs of the editor last logged by each method. Each message is therefore written
        /// once per editor instance, and a new instance resets that.
        /// </summary>
        private static int _reportedEditor, _diagnosticEditor;
        private static readonly HashSet<string> ReportedClips =
            new HashSet<string>();
        /// <summary>
        /// A destroyed manager compares equal to null under Unity's equality, so Active turns false
        /// once the editor object is gone or the AbilityCreator scene is not loaded.
        /// </summary>
        internal static bool Active
        {
            get
            {
                Scene scene = UnityEngine.SceneManagement.SceneManager
                    .GetSceneByPath("Assets/Scenes/AbilityCreator.unity");
                return Manager != null && Manager.isActiveAndEnabled &&
                       scene.IsValid() && scene.isLoaded;
            }
        }

        /// <summary>
        /// Called in place of the spatialBlend field read inside SoundPlayer.PlaySoundEffect and
        /// PlaySoundEffectNonAlloc. While Active, that code sees 0 for every effect; the effect's
        /// own field is left unchanged. Outside the editor the real value passes through.
        /// </summary>
        internal static float MenuGateSpatialBlend(SoundEffectInstance effect)
        {
            if (Active)
            {
                int editor = Manager.GetInstanceID();
                // The bypass is logged only when it actually changes the outcome: the blend is
                // above 0.1 and the game is in MainMenu mode.
                if (_reportedEditor != editor && effect.spatialBlend > 0.1f &&
                    CampaignPlayerDataHolder.CurrentGameModeState ==
                        GameModeState.MainMenu)
                {
                    _reportedEditor = editor;
                    if (AlroTecPlugin.Log != null)
                        AlroTecPlugin.Log.LogInfo(
                            "(Editor audio) Bypassed the Menu-mode spatial-sound rejection in AC; native audio settings retained.");
                }
                return 0;
            }
            return effect.spatialBlend;
        }

        /// <summary>
        /// Runs with the AudioSource that SoundPlayer.Play is about to start. Only spatial sources
        /// (blend above 0.1) are examined, and only while the editor is Active.
        /// </summary>
        internal static void ObservePlayback(AudioSource source)
        {
            if (!Active || source == null || source.clip == null ||
                source.spatialBlend <= 0.1f) return;
            int editor = Manager.GetInstanceID();
            // A different editor instance clears the clip set, so each editor gets a fresh set of
            // diagnostics.
            if (_diagnosticEditor != editor)
            {
                _diagnosticEditor = editor;
                ReportedClips.Clear();
            }
            // At most 8 distinct clip names are logged per editor. The Count check runs first so a
            // ninth clip is not added, and a repeated name fails Add and is skipped.
            if (ReportedClips.Count >= 8 || !ReportedClips.Add(source.clip.name))
                return;
            // Any exception in this diagnostic code is logged as a warning and swallowed, so the
            // Play call that follows still runs.
            try
            {
                // Searches loaded scenes, including inactive children, for enabled AudioListeners
                // and records each one's distance to the source.
                var listeners = new List<string>();
                for (int index = 0;
                     index < UnityEngine.SceneManagement.SceneManager.sceneCount;
                     index++)
                {
                    Scene scene = UnityEngine.SceneManagement.SceneManager
                        .GetSceneAt(index);
                    if (!scene.isLoaded) continue;
                    foreach (var root in scene.GetRootGameObjects())
                    {
                        var found = root.GetComponentsInChildren<AudioListener>(true);
                        foreach (var listener in found)
                            if (listener.isActiveAndEnabled)
                                listeners.Add(scene.name + "/" +
                                    listener.name + "@" +
                                    listener.transform.position.ToString("F2") +
                                    ":distance=" +
                                    Vector3.Distance(source.transform.position,
                                        listener.transform.position).ToString("F2"));
                    }
                }
                string mixer = "none";
                if (source.outputAudioMixerGroup != null)
                {
                    mixer = source.outputAudioMixerGroup.name;
                    float exposedVolume;
                    // GetFloat succeeds only when the mixer exposes a parameter with that name; a
                    // missing parameter is simply left out of the text.
                    if (source.outputAudioMixerGroup.audioMixer.GetFloat(
                        "VolumeEffects", out exposedVolume))
                        mixer += ":effectsDb=" + exposedVolume;
                    float master;
                    if (source.outputAudioMixerGroup.audioMixer.GetFloat(
                        "VolumeMaster", out master))
                        mixer += ":masterDb=" + master;
                }
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogInfo(
                        "(Editor audio playback) clip=" + source.clip.name +
                        " load=" + source.clip.loadState +
                        " mode=" + CampaignPlayerDataHolder.CurrentGameModeState +
                        " position=" + source.transform.position.ToString("F2") +
                        " volume=" + source.volume + " mute=" + source.mute +
                        " pitchBeforeTimeScale=" + source.pitch +
                        " timeScale=" + Time.timeScale +
                        " range=" + source.minDistance + ".." +
                        source.maxDistance + " rolloff=" + source.rolloffMode +
                        " listenerVolume=" + AudioListener.volume +
                        " listenerPause=" + AudioListener.pause +
                        " mixer=" + mixer +
                        " loadedSceneListeners=" + string.Join(";", listeners.ToArray()));
            }
            catch (Exception error)
            {
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogWarning(
                        "(Editor audio playback) " + error.Message);
            }
        }
    }

    [HarmonyPatch]
    public static class EditorAudioScopePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(NodeManager), "Awake");
            yield return AccessTools.Method(typeof(NodeManager), "Update");
        }
        /// <summary>
        /// Runs before both Awake and Update, so Manager follows whichever NodeManager ran most
        /// recently.
        /// </summary>
        private static void Prefix(NodeManager __instance)
        {
            EditorAudio.Manager = __instance;
        }
    }

    [HarmonyPatch]
    public static class EditorSpatialAudioPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(SoundPlayer), "PlaySoundEffect");
            yield return AccessTools.Method(typeof(SoundPlayer), "PlaySoundEffectNonAlloc");
        }

        /// <summary>
        /// Turns ldfld spatialBlend into a call to MenuGateSpatialBlend. No other instructions are
        /// needed: the field load consumes the SoundEffectInstance reference and pushes a float,
        /// which matches the static method's signature.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var spatialBlend = AccessTools.Field(
                typeof(SoundEffectInstance), "spatialBlend");
            var scoped = AccessTools.Method(typeof(EditorAudio),
                "MenuGateSpatialBlend");
            int count = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldfld &&
                    Equals(instruction.operand, spatialBlend))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = scoped;
                    count++;
                }
                yield return instruction;
            }
            // Each target method must contain exactly one such read. Otherwise this throws after
            // enumeration and the patch fails.
            if (count != 1)
                throw new InvalidOperationException(
                    "Editor audio expected one menu spatial-sound gate, got " + count);
        }
    }

    [HarmonyPatch(typeof(SoundPlayer), "Play")]
    public static class EditorAudioPlaybackPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var play = AccessTools.Method(typeof(AudioSource), "Play",
                Type.EmptyTypes);
            var observe = AccessTools.Method(typeof(EditorAudio), "ObservePlayback");
            int count = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(play))
                {
                    // Before the call to AudioSource.Play, the source reference is on the stack.
                    // Dup copies it, and the ObservePlayback call consumes the copy, leaving the
                    // original for Play.
                    var duplicate = new CodeInstruction(OpCodes.Dup);
                    // Moving labels and exception blocks onto Dup makes any branch that targeted
                    // the Play call also run the observer.
                    duplicate.MoveLabelsFrom(instruction);
                    duplicate.MoveBlocksFrom(instruction);
                    yield return duplicate;
                    yield return new CodeInstruction(OpCodes.Call, observe);
                    count++;
                }
                yield return instruction;
            }
            if (count != 1)
                throw new InvalidOperationException(
                    "Editor audio expected one SoundPlayer.Play playback site, got " +
                    count);
        }
    }

    // Per-editor UI language stored as ui-language.txt in the BepInEx config
    // folder; anything other than zh-CN resolves to English.
    internal sealed class EditorLanguagePreference
    {
        /// <summary>
        /// Editor name, used as the folder between config/AlroTec and the file name.
        /// </summary>
        private readonly string _editor;
        private bool _loaded;
        /// <summary>
        /// Stays true when the file is missing or cannot be read.
        /// </summary>
        private bool _english = true;

        internal EditorLanguagePreference(string editor)
        {
            _editor = editor;
        }

        private string PathOnDisk
        {
            get
            {
                return System.IO.Path.Combine(
                    BepInEx.Paths.ConfigPath, "AlroTec", _editor,
                    "ui-language.txt");
            }
        }

        /// <summary>
        /// The file is read once, on first access. _loaded is set before reading, so a failure is
        /// not retried. Only trimmed text equal to zh-CN, ignoring case, selects Chinese: "
        /// ZH-cn\n" gives false, while "en" or "fr" gives true.
        /// </summary>
        internal bool English
        {
            get
            {
                if (_loaded) return _english;
                _loaded = true;
                try
                {
                    string path = PathOnDisk;
                    if (System.IO.File.Exists(path))
                        _english = !string.Equals(
                            System.IO.File.ReadAllText(path).Trim(), "zh-CN",
                            StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception error)
                {
                    AcNodeFixes.Warn(_editor + " language preference", error);
                }
                return _english;
            }
        }

        /// <summary>
        /// The in-memory value changes first, so the choice applies for this session even if saving
        /// fails. Returns null on success, or a message the caller can show. The file is written as
        /// "en" or "zh-CN" in UTF-8 without a byte order mark.
        /// </summary>
        internal string SetEnglish(bool english)
        {
            _loaded = true;
            _english = english;
            try
            {
                string path = PathOnDisk;
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(path, english ? "en" : "zh-CN",
                    new System.Text.UTF8Encoding(false));
                return null;
            }
            catch (Exception error)
            {
                return "Language preference could not be saved: " + error.Message;
            }
        }
    }

    // Loads AC scenes asynchronously and refuses new AC transitions while a
    // load is still pending (until it is considered stale).
    internal static class EditorScenePerformance
    {
        /// <summary>
        /// The one async load that is tracked. It stays assigned after finishing, and isDone then
        /// reports true.
        /// </summary>
        private static AsyncOperation _loading;
        private static float _loadingStarted;
        private const float LoadingStaleAfterSeconds = 20f;

        internal static bool Pending
        {
            get
            {
                return _loading != null && !_loading.isDone &&
                    (Time.realtimeSinceStartup - _loadingStarted) <
                        LoadingStaleAfterSeconds;
            }
        }

        /// <summary>
        /// Only decides whether a transition may begin; it starts nothing itself. For an unfinished
        /// load that is 5 s old it returns false. At 25 s the load counts as stale, so it logs a
        /// recovery warning and returns true.
        /// </summary>
        internal static bool BeginTransition(string intent)
        {
            if (_loading != null && !_loading.isDone)
            {
                float age = Time.realtimeSinceStartup - _loadingStarted;
                if (age < LoadingStaleAfterSeconds)
                {
                    if (AlroTecPlugin.Log != null)
                        AlroTecPlugin.Log.LogWarning(
                            "(AC transition) blocked intent=" + intent +
                            " because an asynchronous scene load is still pending age=" +
                            age.ToString("0.0") + "s activeScene=" +
                            UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
                    return false;
                }
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogWarning(
                        "(AC transition) recovering a scene load still pending after 20 seconds; intent=" +
                        intent + " activeScene=" +
                        UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            }
            if (AlroTecPlugin.Log != null)
                AlroTecPlugin.Log.LogInfo(
                    "(AC transition) accepted intent=" + intent +
                    " from=" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            return true;
        }

        private static bool AcScene(string path)
        {
            return path == "Assets/Scenes/Ability Selector.unity" ||
                path == "Assets/Scenes/AbilityCreator.unity" ||
                path == "Assets/Scenes/Guides.unity" ||
                path == "Assets/Scenes/Bundled units.unity";
        }

        /// <summary>
        /// Stands in for SceneManager.LoadScene(string) inside the TABS LoadScene callback. Other
        /// scenes, or any scene when RuntimePerf is off, load synchronously as before. One of the
        /// four named scenes is loaded asynchronously in Single mode, and a call made while a load
        /// is Pending is dropped.
        /// </summary>
        internal static void Load(string path)
        {
            if (!RuntimePerf.Enabled || !AcScene(path))
            {
                UnityEngine.SceneManagement.SceneManager.LoadScene(path); return;
            }
            if (Pending) return;
            long start = Stopwatch.GetTimestamp();
            _loadingStarted = Time.realtimeSinceStartup;
            _loading = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(path,
                UnityEngine.SceneManagement.LoadSceneMode.Single);
            if (_loading == null)
                throw new InvalidOperationException(
                    "AC scene load did not start: " + path);
            // The lambda keeps the start timestamp so the log reports how long the load took,
            // measured from the call to completion.
            _loading.completed += operation =>
            {
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogInfo(
                        "(Perf AC Scene) scene=" + path +
                        " asyncMs=" + RuntimePerf.Elapsed(start).ToString("0.0"));
            };
        }

        /// <summary>
        /// Reads Gate.Version once and passes that same value to both Build and Guard.
        /// </summary>
        internal static System.Collections.IEnumerator BuildSelector(
            StreamedSceneManager manager)
        {
            int handoff = AcSelectorRuntime.Gate.Version;
            return AcSelectorRuntime.Guard(AcSelectorRuntime.Build(manager, handoff),
                handoff);
        }
    }

[HarmonyPatch]
public static class AcAsyncSceneLoadPatch
{
    /// <summary>
    /// Searches every nested type of TABSSceneManager for a method named &lt;LoadScene&gt;b__0. It
    /// throws if none is found, so patching fails instead of silently doing nothing.
    /// </summary>
    private static MethodBase TargetMethod()
    {
        foreach (var nested in typeof(TABSSceneManager)
            .GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
        {
            foreach (var method in nested.GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                BindingFlags.Static | BindingFlags.DeclaredOnly))
                if (method.Name == "<LoadScene>b__0") return method;
        }
        throw new MissingMethodException("TABS LoadScene callback was not found");
    }

    /// <summary>
    /// Only the call operand changes. Load has the same string-to-void signature as
    /// SceneManager.LoadScene(string), so the call opcode and stack stay valid. Exactly one call
    /// site is required.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        var source = new List<CodeInstruction>(instructions);
        var sceneLoad = AccessTools.Method(typeof(UnityEngine.SceneManagement.SceneManager),
            "LoadScene", new[] { typeof(string) });
        var helper = AccessTools.Method(typeof(EditorScenePerformance), "Load");
        int replaced = 0;
        foreach (var instruction in source)
        {
            if (instruction.Calls(sceneLoad))
            {
                instruction.operand = helper;
                replaced++;
            }
        }
        if (replaced != 1)
            throw new InvalidOperationException(
                "Expected one native scene load, found " + replaced);
        return source;
    }
}

[HarmonyPatch(typeof(StreamedSceneManager), "EnterNodeChangerEnumerator")]
public static class AcSelectorBuildPatch
{
    /// <summary>
    /// Returning false skips the original method, so the caller receives the guarded selector build
    /// as its enumerator.
    /// </summary>
    private static bool Prefix(StreamedSceneManager __instance, ref IEnumerator __result)
    {
        __result = EditorScenePerformance.BuildSelector(__instance);
        return false;
    }
}
}
