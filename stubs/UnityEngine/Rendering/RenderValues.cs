// Stand-in of the engine's per-camera render callbacks (nothing is drawn) and the host's view of
// what rendering and audio objects hold: cameras, post-processing volumes, renderers with their
// materials, playing audio sources, and what the cameras submitted in the last frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering.PostProcessing;

namespace UnityEngine
{
    /// <summary>
    /// Once a frame, RenderCameras clears the frame log and takes each enabled camera in ascending
    /// depth. For each one it fires the cull and render hooks. It then chains every OnRenderImage
    /// on the camera's behaviours through two shared screen-sized textures: each effect reads the
    /// previous output, and the last one writes to null. Note keeps at most 64 lines a frame from
    /// Graphics and GL calls. Lines lists the cameras, live volumes, one line per renderer material
    /// and the playing sounds, then those notes, each prefixed "[values]".
    /// </summary>
    public static class RenderValues
    {
        private static readonly List<string> s_Frame = new List<string>();
        private static RenderTexture s_Source, s_Between;

        internal static void Note(string line) { if (s_Frame.Count < 64) s_Frame.Add(line); }

        /// <summary>Once a frame after LateUpdate: each enabled camera gets its pre-cull, image-effect and post-render callbacks.</summary>
        internal static void RenderCameras()
        {
            s_Frame.Clear();
            if (s_Source == null) { s_Source = new RenderTexture(Screen.width, Screen.height, 24) { name = "Camera frame" }; s_Between = new RenderTexture(Screen.width, Screen.height, 0) { name = "Image effect" }; }
            foreach (Camera c in Camera.allCameras.OrderBy(c => c.depth))
            {
                if (!c.isActiveAndEnabled) continue;
                Camera.onPreCull?.Invoke(c);
                Send(c, "OnPreCull");
                // Only the delegate runs here, and behaviours on the camera get no OnPreRender
                // message. Unity also sends OnPreRender to scripts attached to the camera.
                Camera.onPreRender?.Invoke(c);
                var effects = new List<KeyValuePair<MonoBehaviour, MethodInfo>>();
                foreach (MonoBehaviour b in c.GetComponents<MonoBehaviour>())
                {
                    MethodInfo m = b != null && b.isActiveAndEnabled ? b.GetType().GetMethod("OnRenderImage", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(RenderTexture), typeof(RenderTexture) }, null) : null;
                    if (m != null) effects.Add(new KeyValuePair<MonoBehaviour, MethodInfo>(b, m));
                }
                RenderTexture source = s_Source;
                for (int i = 0; i < effects.Count; i++)
                {
                    RenderTexture dest = i == effects.Count - 1 ? null : source == s_Between ? s_Source : s_Between;
                    try { effects[i].Value.Invoke(effects[i].Key, new object[] { source, dest }); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    source = dest;
                }
                Send(c, "OnPostRender");
                Camera.onPostRender?.Invoke(c);
            }
        }

        private static void Send(Camera c, string message)
        {
            foreach (MonoBehaviour b in c.GetComponents<MonoBehaviour>()) if (b != null && b.isActiveAndEnabled) Engine.InvokeMessage(b, message);
        }

        private static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        internal static string F(Vector3 v) { return "(" + F(v.x) + "," + F(v.y) + "," + F(v.z) + ")"; }
        internal static string F(Color c) { return "(" + F(c.r) + "," + F(c.g) + "," + F(c.b) + "," + F(c.a) + ")"; }

        /// <summary>A material as its colours, offsets and queue; with all=true also its numbers and textures.</summary>
        internal static string Describe(Material m, bool all)
        {
            if (m == null) return "none";
            var s = new List<string> { m.name + " shader=" + (m.shader != null ? m.shader.name : "none") };
            foreach (var p in m.m_Props.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                if (p.Value is Color c) s.Add(p.Key + "=" + F(c));
                else if (p.Value is Vector2 v && p.Key.EndsWith(".offset") && v != Vector2.zero) s.Add(p.Key + "=(" + F(v.x) + "," + F(v.y) + ")");
                else if (all && p.Value is float f) s.Add(p.Key + "=" + F(f));
                else if (all && p.Value is Texture t && t != null) s.Add(p.Key + "=" + t.name + "(" + t.width + "x" + t.height + ")");
            }
            if (m.renderQueue >= 0) s.Add("queue=" + m.renderQueue);
            return string.Join(" ", s);
        }

        /// <summary>The screen provider: one line per camera, live volume, renderer material and playing sound, then the last frame's submissions.</summary>
        public static IEnumerable<string> Lines()
        {
            var lines = new List<string>();
            foreach (Camera c in Camera.allCameras)
                if (c.isActiveAndEnabled) lines.Add("camera " + c.name + " pos=" + F(c.transform.position) + " rot=" + F(c.transform.eulerAngles) + " hdr=" + c.allowHDR);
            foreach (Object o in Engine.AllLive(typeof(PostProcessVolume)))
            {
                var v = (PostProcessVolume)o;
                if (!v.isActiveAndEnabled) continue;
                string line = "volume " + v.name + " weight=" + F(v.weight) + " priority=" + F(v.priority);
                PostProcessProfile profile = v.sharedProfile ?? (v.HasInstantiatedProfile() ? v.profile : null);
                if (profile != null)
                    foreach (PostProcessEffectSettings e in profile.settings)
                        if (e != null) line += " " + e.GetType().Name + "(" + string.Join(" ", e.GetType().GetFields().Where(f => f.GetValue(e) is ParameterOverride p && p.overrideState)
                            .Select(f => f.Name + "=" + Value(((ParameterOverride)f.GetValue(e)).GetValueObject()))) + ")";
                lines.Add(line);
            }
            foreach (Object o in Engine.Search(typeof(Renderer), false))
            {
                var r = (Renderer)o;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                string mesh = mf != null && mf.sharedMesh != null ? " mesh=" + mf.sharedMesh.vertexCount + " size=" + F(mf.sharedMesh.bounds.size) : "";
                foreach (Material m in r.sharedMaterials)
                    lines.Add("renderer " + (r.transform.root != r.transform ? r.transform.root.name + "/" : "") + r.name + (r.enabled ? "" : " (off)") + " pos=" + F(r.transform.position)
                        + " scale=" + F(r.transform.localScale) + mesh + " material=" + Describe(m, false));
            }
            foreach (Object o in Engine.Search(typeof(AudioSource), false))
            {
                var a = (AudioSource)o;
                if (!a.isPlaying) continue;
                AudioLowPassFilter low = a.GetComponent<AudioLowPassFilter>();
                lines.Add("audio " + a.name + " clip=" + a.clip.name + " samples=" + a.clip.samples + " peak=" + F(Peak(a.clip)) + " volume=" + F(a.volume) + " pitch=" + F(a.pitch)
                    + " spatial=" + F(a.spatialBlend) + " ignoreListener=" + a.ignoreListenerVolume + " lowpass=" + (low != null && low.enabled ? F(low.cutoffFrequency) : "off"));
            }
            lines.Add("listener volume=" + F(AudioListener.volume));
            foreach (string l in s_Frame) lines.Add("frame " + l);
            return lines.Select(l => "[values] " + l);
        }

        private static string Value(object v)
        {
            if (v is float f) return F(f);
            if (v is Color c) return F(c);
            if (v is Texture t) return t != null ? t.name : "none";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static float Peak(AudioClip clip)
        {
            var data = new float[clip.samples * clip.channels];
            if (!clip.GetData(data, 0)) return 0f;
            float peak = 0f;
            foreach (float s in data) peak = Math.Max(peak, Math.Abs(s));
            return peak;
        }
    }
}
