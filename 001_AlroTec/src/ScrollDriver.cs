/*
 * Scrolls the texture offsets of a set of materials every frame so the image flows across the
 * surface, and can put the starting offsets back when the run ends. Begin stops any earlier run,
 * then Collect fills four lists that share one index: material, property name, BeamDriver or null,
 * and starting offset. Update and ResetOffsets walk those lists by that same index. For a renderer
 * that carries a BeamDriver, this driver claims the beam through ExternalFlow and only moves it
 * while the claim still points at itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlroTec
{
    /// <summary>
    /// ★Feature Scroll texture (UV flow) —— 挂在目标物体上的驱动器：
    /// 每帧把材质的贴图偏移 (textureOffset) 往(u,v)方向累加。
    /// 它只改贴图偏移；不碰 localScale、不碰颜色。
    /// </summary>
    public class ScrollDriver : MonoBehaviour
    {
        /// <summary>
        /// Holds the drivers that are running. Begin adds this instance once, and Stop removes it
        /// on every call, even when the driver was never started.
        /// </summary>
        public static readonly List<ScrollDriver> Active = new List<ScrollDriver>();

        /// <summary>
        /// Changing SpeedU or SpeedV during a run takes effect on the next Update, because Update
        /// reads the same fields each frame.
        /// </summary>
        public float SpeedU { get { return _u; } set { _u = value; } }
        public float SpeedV { get { return _v; } set { _v = value; } }
        public bool Alive { get { return _running; } }

        /// <summary>
        /// These four lists always grow together in Collect, so index i in each one refers to the
        /// same material slot.
        /// </summary>
        private readonly List<Material> _mats = new List<Material>();
        private readonly List<string> _props = new List<string>();
        private readonly List<Vector2> _originalOffsets = new List<Vector2>();
        private readonly List<BeamDriver> _beams = new List<BeamDriver>();

        private float _u, _v;
        private bool _resetOnEnd;
        private bool _running;
        private string _timeMode = "Game time";
        private float _endAt = -1f; // <=0.01s 的时长按"永久"处理

        public void Begin(Renderer[] renderers, string prop, float u, float v, float duration, bool resetOnEnd, string timeMode)
        {
            // Stopping first ends the earlier run with its old settings. That run restores its
            // offsets if it had resetOnEnd, and it releases its beam claims before the new ones
            // are collected.
            Stop();

            _timeMode = timeMode;
            _u = u;
            _v = v;
            _resetOnEnd = resetOnEnd;
            // Example: a duration of 3 at time 10 gives _endAt 13. A duration of 0.01 or less
            // gives -1, and Update treats that as no end because it only checks when _endAt is
            // above zero.
            _endAt = duration > 0.01f ? EffectObjectX.Now(_timeMode) + duration : -1f;

            Collect(renderers, prop);

            _running = true;
            if (!Active.Contains(this)) Active.Add(this);
        }

        // 收集要滚动的材质。带 BeamDriver 的渲染器改用它的 RenderMaterial，并由本驱动器接管。
        // Auto = 按 _MainTex→_BaseMap→_MainTexture→_Tex 顺序选第一个 shader 真有的属性
        private void Collect(Renderer[] renderers, string prop)
        {
            _mats.Clear();
            _props.Clear();
            _originalOffsets.Clear();
            _beams.Clear();

            if (renderers == null) return;
            for (int i = 0; i < renderers.Length; i++)
            {
                var r = renderers[i];
                if (r == null) continue;

                Material[] mats;

                var bd = r.GetComponent<BeamDriver>();
                // Reading RenderMaterial or Renderer.materials can throw. When it does, only that
                // renderer is skipped and the rest are still collected.
                try { mats = bd != null ? new[] { bd.RenderMaterial } : r.materials; }
                catch { continue; }

                if (mats == null) continue;

                for (int j = 0; j < mats.Length; j++)
                {
                    var m = mats[j];
                    if (m == null) continue;

                    var p = ResolveProp(m, prop);
                    if (p == null) continue;

                    _mats.Add(m);
                    // The beam is claimed only after a usable property is found, so a beam whose
                    // material lacks the property is left alone.
                    if (bd != null) bd.ExternalFlow = this;
                    _props.Add(p);
                    _beams.Add(bd); // null = 这份材质不走接管
                    // The offset is captured here, so ResetOffsets returns to the offset seen when
                    // Begin ran, not to zero.
                    _originalOffsets.Add(m.GetTextureOffset(p));
                }
            }
        }

        /// <summary>
        /// Returns the property to scroll, or null to skip the material. A named property counts
        /// only if the shader has it. A blank name or the Auto label falls through to the fixed
        /// fallback order, and any exception also yields null.
        /// </summary>
        private static string ResolveProp(Material m, string want)
        {
            try
            {
                if (!X.IsBlank(want) && want != "Auto (first one the shader has)")
                    return m.HasProperty(want) ? want : null;

                if (m.HasProperty("_MainTex")) return "_MainTex";
                if (m.HasProperty("_BaseMap")) return "_BaseMap";
                if (m.HasProperty("_MainTexture")) return "_MainTexture";
                if (m.HasProperty("_Tex")) return "_Tex";
            }
            catch { }

            return null;
        }

        public void Stop()
        {
            Active.Remove(this);
            // Removal from Active happens before this check, so calling Stop on an idle driver
            // still deregisters it and does nothing more.
            if (!_running) return;

            _running = false;

            // Offsets are restored before the claims are released, because ResetOffsets skips any
            // beam whose ExternalFlow no longer points at this driver.
            if (_resetOnEnd) ResetOffsets();
            for (int i = 0; i < _beams.Count; i++) // 松手：只清自己的接管
            {
                var b = _beams[i];
                if (b != null && b.ExternalFlow == this) b.ExternalFlow = null;
            }
        }

        private void ResetOffsets()
        {
            for (int i = 0; i < _mats.Count; i++)
            {
                try
                {
                    var bd = _beams[i];
                    // For beams the material is fetched again from the BeamDriver rather than
                    // taken from the cache. Beams now claimed by another driver are skipped so
                    // their flow is not overwritten.
                    var m = bd != null ? bd.RenderMaterial : _mats[i];
                    if (m == null) continue;
                    if (bd != null && bd.ExternalFlow != this) continue;
                    m.SetTextureOffset(_props[i], _originalOffsets[i]);
                }
                catch { }
            }
        }

        /// <summary>
        /// Disabling or destroying the component ends the run like an explicit Stop. Because
        /// _running turns false, enabling it again does not resume scrolling until Begin is called.
        /// </summary>
        private void OnDisable() { Stop(); }
        private void OnDestroy() { Stop(); }

        private void Update()
        {
            if (!_running) return;

            // The end time is checked before any movement, so the frame that reaches _endAt
            // applies no further offset.
            if (_endAt > 0f && EffectObjectX.Now(_timeMode) >= _endAt) { Stop(); return; }

            float dt = EffectObjectX.Delta(_timeMode);

            for (int i = 0; i < _mats.Count; i++)
            {
                var bd = _beams[i];
                if (bd != null && bd.ExternalFlow != this) continue;

                Material m = bd != null ? bd.RenderMaterial : _mats[i];
                if (m == null) continue;
                try
                {
                    var off = m.GetTextureOffset(_props[i]);
                    // Example: an x offset of 0.95 with _u 0.2 and dt 0.5 gives 1.05, and Repeat
                    // below wraps it to 0.05.
                    off.x += _u * dt;
                    off.y += _v * dt;

                    // 绕 0-1，避免数值越走越大
                    off.x = Mathf.Repeat(off.x, 1f);
                    off.y = Mathf.Repeat(off.y, 1f);

                    m.SetTextureOffset(_props[i], off);
                }
                catch { }
            }
        }
    }
}
