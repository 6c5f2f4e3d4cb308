/*
 * Renders a glowing, animated tube mesh that follows an attached transform, aims along a chosen
 * direction and lives for a set duration or until stopped. Begin stores the settings, creates the
 * mesh, material and texture, and registers the beam in Active. Each Update moves and aims the
 * tube, rebuilds vertex positions, normals and hue colors, and scrolls the texture. LateUpdate
 * then pushes color, brightness and fade alpha into the material. Parameters can be read and
 * written by display name, tweened over time, exported into a new editor node or copied as text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using IDK;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    /// <summary>
    /// Unity runs lower execution orders first, so this Update comes after default-order scripts
    /// have moved the attach point and target that frame.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public class BeamDriver : MonoBehaviour
    {
        /// <summary>
        /// Registry of running beams: Begin adds to it, and both Stop and OnDestroy remove from it,
        /// so an entry never outlives its GameObject.
        /// </summary>
        public static readonly List<BeamDriver> Active = new List<BeamDriver>();
        private Mesh _mesh; private Material _mat; private Texture2D _texture; private MeshRenderer _mr;
        private Transform _attach, _aimTarget; private Unit _self;
        private string _dirMode, _pattern, _blend, _tint, _aimMode = "Track direction", _shape = "Flare near origin";
        private float _tintStrength, _tintHue, _hueAlong = .15f, _hueAround, _hueSpeed = .12f, _saturation = .85f, _radialHue;
        private int _sides, _rings; private float _length, _radius, _startRadius = .08f, _flareLength = 1.2f, _waveAmt, _waves, _waveSpeed, _phase, _texRepeat, _scroll;
        private float _brightness, _opacity = 1, _endRadius = 1, _roll; private Vector3 _offset;
        private readonly List<Vector3> _verts = new List<Vector3>(), _normals = new List<Vector3>(); private readonly List<Color> _colors = new List<Color>(); private readonly List<Vector2> _uv = new List<Vector2>();
        private Vector3 _lockedDirection; private Color _color = Color.white;
        /// <summary>
        /// _envelope is the fade multiplier for alpha, recomputed every Update; _fadeStart keeps
        /// the envelope level at the moment FadeAndStop was called.
        /// </summary>
        private float _age, _duration, _fadeIn, _fadeOut, _fadeAge, _fadeSeconds, _fadeStart = 1, _pulseBright = 1, _pulseAlpha = 1, _envelope = 1;
        private bool _running, _fading, _owned, _deathCleanup = true; private string _timeMode = "Game time";
        private readonly Dictionary<string, Coroutine> _tweens = new Dictionary<string, Coroutine>();
        public bool EndCaps { get; set; }
        public Unit Owner => _self; public void SetAttachmentMode(string mode) { _attachMode = mode; }
        private string _attachMode = "Connected object";
        /// <summary>
        /// While ExternalFlow is alive, Update skips its own texture scrolling.
        /// </summary>
        internal ScrollDriver ExternalFlow; internal PulseDriver ExternalPulse;
        public string LayerName { get; private set; } public bool Alive { get { return _running; } }
        public bool ShowGuides { get; set; }
        public Material RenderMaterial => _mat;
        public float Radius { get { return _radius; } set { _radius = Limit(value, .001f, 10000, 1.5f); } }
        public float Length { get { return _length; } set { _length = Limit(value, .01f, 10000, 12); } }
        public int Sides { get { return _sides; } set { _sides = Mathf.Clamp(value, 3, 64); } }
        public int Rings { get { return _rings; } set { _rings = Mathf.Clamp(value, 1, 128); } }
        public float WaveAmount { get { return _waveAmt; } set { _waveAmt = Limit(value, 0, 1, .35f); } }
        public float Waves { get { return _waves; } set { _waves = Limit(value, -100, 100, 3); } }
        public float WaveSpeed { get { return _waveSpeed; } set { _waveSpeed = Limit(value, -1000, 1000, 4); } }
        /// <summary>
        /// Wraps into [0,1), so 1.25 and -0.75 both store 0.25.
        /// </summary>
        public float Phase { get { return _phase; } set { _phase = Mathf.Repeat(EffectObjectX.Finite(value, 0), 1f); } }
        public float Scroll { get { return _scroll; } set { _scroll = Limit(value, -1000, 1000, 1.5f); } }
        public float TextureRepeat { get { return _texRepeat; } set { _texRepeat = Limit(value, .001f, 1000, 3); } }
        public float Brightness { get { return _brightness; } set { _brightness = Limit(value, 0, 100, 1.5f); } }
        public float Opacity { get { return _opacity; } set { _opacity = Limit(value, 0, 1, 1); } }
        public float EndRadius { get { return _endRadius; } set { _endRadius = Limit(value, 0, 100, 1f); } }
        public float Roll { get { return _roll; } set { _roll = EffectObjectX.Finite(value, 0); } }
        public float FadeIn { get { return _fadeIn; } set { _fadeIn = Limit(value, 0, 3600, 0); } }
        public float FadeOut { get { return _fadeOut; } set { _fadeOut = Limit(value, 0, 3600, 0); } }
        public Vector3 Offset { get { return _offset; } set { _offset = new Vector3(EffectObjectX.Finite(value.x, 0), EffectObjectX.Finite(value.y, 0), EffectObjectX.Finite(value.z, 0)); } }
        public Color TintColor { get { return _color; } set { _color = new Color(Limit(value.r, 0, 1, 1), Limit(value.g, 0, 1, 1), Limit(value.b, 0, 1, 1)); } }
        /// <summary>
        /// Switching into lock mode captures the current forward as the fixed aim; setting the same
        /// mode again keeps the earlier capture.
        /// </summary>
        public string AimMode { get { return _aimMode; } set { if (_aimMode != value && value == "Lock direction at spawn") _lockedDirection = transform.forward; _aimMode = value; } }
        public string TimeMode { get { return _timeMode; } set { _timeMode = value; } }
        public string Shape { get { return _shape; } set { _shape = value; } }
        public float StartRadius { get { return _startRadius; } set { _startRadius = Limit(value, 0, 100, .08f); } }
        public float FlareLength { get { return _flareLength; } set { _flareLength = Limit(value, .001f, 10000, 1.2f); } }
        public float HueAlong { get { return _hueAlong; } set { _hueAlong = Limit(value, -10, 10, .15f); } }
        public float HueAround { get { return _hueAround; } set { _hueAround = Limit(value, -10, 10, 0); } }
        public float HueSpeed { get { return _hueSpeed; } set { _hueSpeed = Limit(value, -100, 100, .12f); } }
        public float Saturation { get { return _saturation; } set { _saturation = Limit(value, 0, 1, .85f); } }
        public float RadialHue { get { return _radialHue; } set { _radialHue = EffectObjectX.Finite(value, 0); } }
        /// <summary>
        /// In the two hue-flow patterns, color comes from per-vertex HSV values and the material
        /// color is plain white.
        /// </summary>
        private bool HueFlow { get { return _pattern == "Continuous hue flow" || _pattern == "Continuous hue streaks"; } }
        /// <summary>
        /// Passes the value through EffectObjectX.Finite with the fallback, then clamps to
        /// [min,max]; every numeric setter below shares these ranges with Begin.
        /// </summary>
        private static float Limit(float v, float min, float max, float fallback) { return Mathf.Clamp(EffectObjectX.Finite(v, fallback), min, max); }
        /// <summary>
        /// These setters rebuild the texture or material only when the value actually changes,
        /// because each rebuild creates new objects.
        /// </summary>
        public string Pattern { get { return _pattern; } set { if (_pattern != value) { _pattern = value; RefreshTexture(); } } }
        public string Blend { get { return _blend; } set { if (_blend != value) { _blend = value; RefreshMaterial(); } } }
        public string CrossTint { get { return _tint; } set { if (_tint != value) { _tint = value; RefreshTexture(); } } }
        /// <summary>
        /// The change test compares the incoming unclamped value with the stored clamped one, so
        /// repeatedly setting 1.5 refreshes the texture every time.
        /// </summary>
        public float TintStrength { get { return _tintStrength; } set { if (Mathf.Abs(_tintStrength - value) > .0001f) { _tintStrength = Mathf.Clamp01(value); RefreshTexture(); } } }
        public float TintHue { get { return _tintHue; } set { if (Mathf.Abs(_tintHue - value) > .0001f) { _tintHue = Mathf.Repeat(value, 1); RefreshTexture(); } } }

        /// <summary>
        /// Callers that pass a null self get an unowned beam that is never stopped on a unit's
        /// death.
        /// </summary>
        public void Begin(Transform attach, Unit self, Transform aimTarget, string dirMode, string pattern, string blend,
            float length, float radius, int sides, int rings, float texRepeat, float scroll, Color color, float brightness,
            float waveAmt, float waves, float waveSpeed, float phase, float duration, string tint, float tintStrength,
            float tintHue, string layerName, Vector3 offset, string aimMode, float endRadius, float fadeIn, float fadeOut,
            bool deathCleanup, string timeMode, bool showGuides, float roll, string shape, float startRadius,
            float flareLength, float hueAlong, float hueAround, float hueSpeed, float saturation, float radialHue,
            float opacity, bool endCaps)
        {
            _owned = self != null;
            // Pattern, blend and tint are written to the fields directly rather than through their
            // setters, because those setters refresh the texture or material and _mr does not
            // exist yet.
            _attach = attach; _self = self; _aimTarget = aimTarget; _dirMode = dirMode; _pattern = pattern;
            _blend = blend; _tint = tint; _tintStrength = Mathf.Clamp01(tintStrength); _tintHue = Mathf.Repeat(tintHue, 1);
            Length = length; Radius = radius; Sides = sides; Rings = rings; TextureRepeat = texRepeat; Scroll = scroll;
            WaveAmount = waveAmt; Waves = waves; WaveSpeed = waveSpeed; Phase = phase; TintColor = color;
            Brightness = brightness; EndRadius = endRadius; FadeIn = fadeIn; FadeOut = fadeOut; Roll = roll;
            Offset = offset; _aimMode = aimMode; _timeMode = timeMode; _deathCleanup = deathCleanup; ShowGuides = showGuides;
            Shape = shape; StartRadius = startRadius; FlareLength = flareLength; HueAlong = hueAlong; HueAround = hueAround;
            HueSpeed = hueSpeed; Saturation = saturation; RadialHue = radialHue; Opacity = opacity; EndCaps = endCaps;
            // The trimmed name is used both for the GameObject name and for exports.
            LayerName = X.IsBlank(layerName) ? "Beam" : layerName.Trim();
            gameObject.name = "TORLELINBeam:" + LayerName + "#" + GetInstanceID();
            MeshFilter mf = gameObject.AddComponent<MeshFilter>(); _mr = gameObject.AddComponent<MeshRenderer>();
            _mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; _mr.receiveShadows = false;
            _mesh = new Mesh { name = gameObject.name }; _mesh.MarkDynamic(); mf.sharedMesh = _mesh;
            // RefreshMaterial assigns _mr.sharedMaterial, so it must run after the renderer is
            // added. RefreshTexture then binds to the new material.
            RefreshMaterial(); RefreshTexture(); RestartLifetime(duration); _running = true; Active.Add(this);
            // Position and aim are set once here so the first rendered frame is already in place,
            // before Update runs.
            transform.position = _attach.TransformPoint(_offset);
            _lockedDirection = ResolveDir(); SetRotation(_lockedDirection); ApplyGeometry(); ApplyMaterial();
        }
        private void RefreshMaterial()
        {
            // The see-through blend uses a premultiplied alpha shader; every other blend uses soft
            // additive.
            Shader sh = Shader.Find(_blend == "Metallic (see-through)"
                ? "Legacy Shaders/Particles/Alpha Blended Premultiply"
                : "Legacy Shaders/Particles/Additive (Soft)");
            // Falls back through the additive shader and then Unlit/Color, and throws only if none
            // is found.
            if (sh == null) sh = Shader.Find("Legacy Shaders/Particles/Additive (Soft)");
            if (sh == null) sh = Shader.Find("Unlit/Color");
            if (sh == null) throw new InvalidOperationException("No beam shader is available.");
            // Any previous material instance is destroyed before a new one is made, and the
            // current texture is rebound to it.
            if (_mat != null) Destroy(_mat); _mat = new Material(sh) { name = "TORLELINBeamMat" }; _mr.sharedMaterial = _mat; BindTexture();
        }
        private void RefreshTexture()
        {
            // The old texture is released only after the new one is fetched. This order matters if
            // BeamTex hands back the same shared texture for the same key.
            Texture2D old = _texture;
            // Hue-flow patterns ask for a uniform texture with zero tint, because hue then comes
            // from vertex colors.
            _texture = HueFlow
                ? BeamTex.Get(_pattern == "Continuous hue streaks" ? "Energy streaks (editable color)" : "Soft energy (editable color)", "Uniform (same all around)", 0, 0)
                : BeamTex.Get(_pattern, _tint, _tintStrength, _tintHue);
            BeamTex.Release(old); BindTexture();
        }
        private void BindTexture()
        {
            // Binding is skipped until both material and texture exist; Begin's call order makes
            // the second call succeed.
            if (_mat == null || _texture == null) return;
            // Both the legacy _MainTex and the _BaseMap name are set, so whichever one the chosen
            // shader has gets the texture.
            if (_mat.HasProperty("_MainTex")) _mat.SetTexture("_MainTex", _texture);
            if (_mat.HasProperty("_BaseMap")) _mat.SetTexture("_BaseMap", _texture);
        }
        /// <summary>
        /// Starting at -1 forces the first BuildIndices call to build.
        /// </summary>
        private int _builtSides = -1, _builtRings = -1;
        private bool _builtCaps;
        /// <summary>
        /// Rebuilds the vertex lists and triangle index buffer only when sides, rings or caps
        /// change. Length, radius and shape changes are handled by ApplyGeometry overwriting
        /// positions each frame.
        /// </summary>
        private void BuildIndices()
        {
            if (_builtSides == _sides && _builtRings == _rings && _builtCaps == EndCaps) return;
            _verts.Clear(); _normals.Clear(); _colors.Clear(); _uv.Clear();
            // Each ring has sides+1 vertices, because the seam vertex is duplicated so UV x can
            // run from 0 to 1. With 8 sides and 4 rings that is 5*9 = 45 vertices and 4*8*6 = 192
            // indices.
            int stride = _sides + 1;
            List<int> tri = new List<int>(_rings * _sides * 6);
            for (int r = 0; r <= _rings; r++)
                for (int s = 0; s <= _sides; s++)
                {
                    float a = (float)s / _sides * Mathf.PI * 2f;
                    _verts.Add(new Vector3(Mathf.Sin(a) * _radius, Mathf.Cos(a) * _radius, (float)r / _rings * _length));
                    _normals.Add(new Vector3(Mathf.Sin(a), Mathf.Cos(a), 0)); _uv.Add(new Vector2((float)s / _sides, RingU(r))); _colors.Add(Color.white);
                }
            // Each grid cell is split into two triangles, built from a vertex, its neighbor
            // around, and the same two on the next ring.
            for (int r = 0; r < _rings; r++) for (int s = 0; s < _sides; s++)
            {
                int a = r * stride + s, b = a + 1, c = a + stride, d = c + 1;
                tri.Add(a); tri.Add(c); tri.Add(b);
                tri.Add(b); tri.Add(c); tri.Add(d);
            }
            // Cap centers go after all ring vertices; ApplyGeometry depends on this, because it
            // finds them as the last two entries.
            if (EndCaps)
            {
                int first = _verts.Count, second = first + 1, lastStart = _rings * stride;
                _verts.Add(Vector3.zero); _verts.Add(Vector3.forward * _length);
                _normals.Add(Vector3.back); _normals.Add(Vector3.forward);
                _uv.Add(new Vector2(.5f, 0)); _uv.Add(new Vector2(.5f, 1));
                _colors.Add(Color.white); _colors.Add(Color.white);
                for (int s = 0; s < _sides; s++)
                {
                    // Fans from each center to the first and last rings. The far fan uses reversed
                    // winding so it faces the other way.
                    tri.Add(first); tri.Add(s); tri.Add(s + 1);
                    tri.Add(second); tri.Add(lastStart + s + 1); tri.Add(lastStart + s);
                }
            }
            _builtCaps = EndCaps;
            // Clear runs before the new vertex count is set, and triangles are set after vertices,
            // so indices never point past the vertex list.
            _mesh.Clear(); _mesh.SetVertices(_verts); _mesh.SetUVs(0, _uv); _mesh.SetTriangles(tri, 0);
            _builtSides = _sides; _builtRings = _rings;
        }

        /// <summary>
        /// Maps a ring index to its fraction along the length. In flare shape, the first third of
        /// the rings is packed into the flare section. With 12 rings, length 12 and flare 1.2: knot
        /// = 4 and u = 0.1, so ring 2 maps to 0.05, ring 4 to 0.1, ring 8 to 0.55 and ring 12 to 1.
        /// </summary>
        private float RingU(int index)
        {
            // If there are under 3 rings or the flare covers the whole length, spacing is uniform.
            if (_shape != "Flare near origin" || _rings < 3 || _flareLength >= _length)
                return (float)index / _rings;
            int knot = Mathf.Clamp(_rings / 3, 1, _rings - 1);
            float u = _flareLength / _length;
            if (index > knot) return Mathf.Lerp(u, 1, (float)(index - knot) / (_rings - knot));
            return u * index / knot;
        }

        /// <summary>
        /// Radius at fraction u. A traveling sine wave, damped toward both ends by the shape term,
        /// is multiplied by the flare ramp, then by a linear taper from 1 to EndRadius.
        /// </summary>
        private float RingRadius(float u)
        {
            float wave = u * Mathf.PI * 2f * _waves - _waveSpeed * _age + _phase * Mathf.PI * 2f;
            // The shape term is 0.35 at both ends and 1 at the middle. At u = 0.5 with WaveAmount
            // 0.35 and a wave crest, the factor is 1 + 0.35*0.55 = 1.1925.
            float shape = 0.35f + 0.65f * Mathf.Sin(u * Mathf.PI);
            // Grows the radius with a smoothstep from StartRadius to full over the first
            // FlareLength world units.
            float flare = _shape == "Flare near origin"
                ? Mathf.Lerp(_startRadius, 1, Mathf.SmoothStep(0, 1, Mathf.Clamp01(u * _length / _flareLength)))
                : 1f;
            // The floor keeps the radius positive even when EndRadius is 0.
            return Mathf.Max(0.00001f, _radius * flare * Mathf.Lerp(1, _endRadius, u) * (1 + _waveAmt * .55f * Mathf.Sin(wave) * shape));
        }
        private void ApplyGeometry()
        {
            // Called every Update, so wave motion and hue speed animate through _age; the base hue
            // comes from the tint color.
            BuildIndices(); float h0, s0, v0; Color.RGBToHSV(_color, out h0, out s0, out v0);
            for (int r = 0; r <= _rings; r++)
            {
                float u = RingU(r), z = u * _length, rr = RingRadius(u);
                // Slope is a central difference of radius over ±0.001 in u, divided by the world
                // distance, and is clamped at the ends.
                float ua = Mathf.Max(0, u - .001f), ub = Mathf.Min(1, u + .001f);
                float slope = (RingRadius(ub) - RingRadius(ua)) / ((ub - ua) * _length);
                for (int s = 0; s <= _sides; s++)
                {
                    float angle = (float)s / _sides * Mathf.PI * 2f;
                    int i = r * (_sides + 1) + s;
                    _verts[i] = new Vector3(Mathf.Sin(angle) * rr, Mathf.Cos(angle) * rr, z);
                    // Tilting the normal by -slope makes it face outward on a widening or
                    // narrowing surface instead of staying purely radial.
                    _normals[i] = new Vector3(Mathf.Sin(angle), Mathf.Cos(angle), -slope).normalized;
                    _uv[i] = new Vector2((float)s / _sides, u);
                    // The duplicate seam column takes the first column's hue offset, so both
                    // vertices at the seam position match.
                    float around = s == _sides ? 0 : (float)s / _sides;
                    // Hue is base hue plus tint and radial offsets, a gradient along and around,
                    // and a drift over time. Repeat wraps the sum into [0,1).
                    float hue = h0 + _tintHue + _radialHue + _hueAlong * u + _hueAround * around + _hueSpeed * _age;
                    _colors[i] = HueFlow ? Color.HSVToRGB(Mathf.Repeat(hue, 1), _saturation, v0) : Color.white;
                }
            }
            if (EndCaps)
            {
                int start = _verts.Count - 2, end = start + 1;
                _verts[start] = Vector3.zero; _verts[end] = Vector3.forward * _length;
                // Cap centers take the hue of their end: the start gets no along term, the end
                // gets the full HueAlong.
                _colors[start] = HueFlow ? Color.HSVToRGB(Mathf.Repeat(h0 + _tintHue + _radialHue + _hueSpeed * _age, 1), _saturation, v0) : Color.white;
                _colors[end] = HueFlow ? Color.HSVToRGB(Mathf.Repeat(h0 + _tintHue + _radialHue + _hueAlong + _hueSpeed * _age, 1), _saturation, v0) : Color.white;
            }
            _mesh.SetVertices(_verts); _mesh.SetNormals(_normals); _mesh.SetUVs(0, _uv); _mesh.SetColors(_colors);
            // 1.55 covers the largest wave factor, 1 + 1*0.55*1. Taking max with 1 for the end and
            // start radii covers both taper and flare, so the bounds hold every vertex and the
            // tube is not culled.
            float mx = _radius * Mathf.Max(1, _endRadius) * Mathf.Max(1, _startRadius) * 1.55f;
            // The extra 0.01 on depth keeps the box from being flat when the length is tiny.
            _mesh.bounds = new Bounds(new Vector3(0, 0, _length * .5f), new Vector3(mx * 2, mx * 2, _length + .01f));
        }
        private void SetRotation(Vector3 dir)
        {
            // Near-zero directions keep the previous rotation, for example when the target sits on
            // the beam origin.
            if (dir.sqrMagnitude < 1e-8f) return;
            // When the direction is almost vertical, world up would be parallel to it and
            // LookRotation would be degenerate, so forward is used as the up hint.
            Vector3 up = Mathf.Abs(Vector3.Dot(dir.normalized, Vector3.up)) > .99f ? Vector3.forward : Vector3.up;
            // Roll turns the tube about its own axis after aiming, which matters for textures that
            // are not uniform around.
            transform.rotation = Quaternion.LookRotation(dir.normalized, up) * Quaternion.Euler(0, 0, _roll);
        }
        /// <summary>
        /// Picks a direction by mode. If the mode's source is missing, it falls through to the
        /// unit's forward object, then the attach forward, then this transform's forward.
        /// </summary>
        private Vector3 ResolveDir()
        {
            if (_dirMode == "Connected object's forward" && _attach != null) return _attach.forward;
            if (_dirMode == "Toward connected unit" && _aimTarget != null) return _aimTarget.position - transform.position;
            if (_dirMode == "Toward my target" && _self != null && _self.data != null && _self.data.targetData != null)
            {
                // Aims at the target's torso when there is one, otherwise at the target unit's
                // root position.
                DataHandler t = _self.data.targetData;
                if (t.torso != null) return t.torso.position - transform.position;
                if (t.unit != null) return t.unit.transform.position - transform.position;
            }
            if (_self != null && _self.data != null && _self.data.characterForwardObject != null)
                return _self.data.characterForwardObject.forward;
            return _attach != null ? _attach.forward : transform.forward;
        }
        /// <summary>
        /// Negative values are raised to 0; values above 1 are kept, so brightness can be
        /// overdriven. Alpha is clamped later in ApplyMaterial.
        /// </summary>
        public void SetPulse(float brightness, float alpha) { _pulseBright = Mathf.Max(0, brightness); _pulseAlpha = Mathf.Max(0, alpha); }
        private void ApplyMaterial()
        {
            // Brightness scales RGB only; alpha combines opacity, pulse and the fade envelope.
            if (_mat == null) return; Color col = HueFlow ? Color.white : _color; float b = _brightness * _pulseBright;
            col.r *= b; col.g *= b; col.b *= b; col.a = Mathf.Clamp01(_opacity * _pulseAlpha * _envelope);
            // Each color property name is set only if the shader has it, so the additive,
            // premultiplied and fallback shaders all pick up the color.
            if (_mat.HasProperty("_Color")) _mat.SetColor("_Color", col); if (_mat.HasProperty("_TintColor")) _mat.SetColor("_TintColor", col); if (_mat.HasProperty("_BaseColor")) _mat.SetColor("_BaseColor", col);
            // The Y scale repeats the pattern along the beam, because UV y is the length fraction.
            if (_mat.HasProperty("_MainTex")) _mat.SetTextureScale("_MainTex", new Vector2(1, _texRepeat));
            if (_mat.HasProperty("_BaseMap")) _mat.SetTextureScale("_BaseMap", new Vector2(1, _texRepeat));
        }
        public void RestartLifetime(float duration)
        {
            // A duration of 0 means no timeout, since Update only times out when _duration > 0.
            // Restarting also cancels a fade in progress.
            _age = 0; _duration = Mathf.Max(0, EffectObjectX.Finite(duration, 0)); _fading = false;
            // The envelope starts at 0 when there is a fade-in, so the first frame does not flash
            // at full alpha.
            _envelope = _fadeIn > 0 ? 0 : 1;
        }
        public void FadeAndStop(float seconds)
        {
            // Repeated calls during a fade are ignored, so the first fade time wins.
            if (!_running || _fading) return;
            seconds = Mathf.Max(0, EffectObjectX.Finite(seconds, 0));
            if (seconds <= 0) { Stop(); return; }
            // Fades from the current level: starting at 0.6 over 2 seconds, the envelope is 0.3
            // after 1 second.
            _fading = true; _fadeStart = _envelope; _fadeAge = 0; _fadeSeconds = seconds;
        }
        public void Stop()
        {
            // The _running guard makes Stop idempotent; OnDestroy later frees the mesh, material
            // and texture.
            if (!_running) return; _running = false; Active.Remove(this);
            if (_mr != null) _mr.enabled = false;
            Destroy(gameObject);
        }
        private void Update()
        {
            if (!_running) return;
            // A beam with a self unit stops when that unit is gone or dead, if death cleanup is
            // on. Any beam stops when its attach point is destroyed.
            if (_attach == null || (_deathCleanup && _owned && (_self == null || _self.dead))) { Stop(); return; }
            // EffectObjectX.Delta gives the frame step for the chosen time mode; the same step
            // drives tweens.
            float dt = EffectObjectX.Delta(_timeMode); _age += dt;
            _envelope = _fadeIn > 0 ? Mathf.Clamp01(_age / _fadeIn) : 1;
            if (_duration > 0 && !_fading)
            {
                if (_age >= _duration) { Stop(); return; }
                // Fade-out is taken against the remaining time: with duration 5, fade-out 1 and
                // age 4.5, the envelope is min(fade-in, 0.5).
                if (_fadeOut > 0) _envelope = Mathf.Min(_envelope, Mathf.Clamp01((_duration - _age) / _fadeOut));
            }
            if (_fading)
            {
                _fadeAge += dt;
                // A manual fade replaces the envelope entirely, scaling the captured start level
                // down to 0.
                _envelope = _fadeStart * Mathf.Clamp01(1 - _fadeAge / _fadeSeconds);
                if (_fadeAge >= _fadeSeconds) { Stop(); return; }
            }
            // In external control mode this component leaves position and rotation alone for
            // another script to set.
            if (_aimMode != "External transform control")
            {
                transform.position = _attach.TransformPoint(_offset);
                if (_aimMode == "Track direction") SetRotation(ResolveDir());
                else if (_aimMode == "Lock direction at spawn") SetRotation(_lockedDirection);
            }
            ApplyGeometry();
            if (ExternalFlow == null || !ExternalFlow.Alive)
            {
                if (_mat != null && _mat.HasProperty("_MainTex"))
                {
                    // The offset is wrapped into [0,1) so it does not grow without limit over long
                    // lifetimes.
                    Vector2 o = _mat.GetTextureOffset("_MainTex"); o.y += _scroll * dt; o.y = Mathf.Repeat(o.y, 1); _mat.SetTextureOffset("_MainTex", o);
                }
            }
        }
        /// <summary>
        /// Material values are pushed in LateUpdate, after this frame's envelope has been computed
        /// in Update.
        /// </summary>
        private void LateUpdate() { if (_running) ApplyMaterial(); }
        /// <summary>
        /// Guides use the actual start and end radii, including wave and flare, at the current age.
        /// </summary>
        private void OnRenderObject() { if (_running && ShowGuides) EffectObjectX.DrawBeamGuides(transform, _length, RingRadius(0), RingRadius(1)); }
        private void OnDestroy()
        {
            // Also covers destruction from outside without Stop, such as a scene unload.
            _running = false; Active.Remove(this);
            if (_mesh != null) Destroy(_mesh); if (_mat != null) Destroy(_mat); BeamTex.Release(_texture);
        }

        /// <summary>
        /// Maps the editor's display names to properties; an unknown name returns 0.
        /// </summary>
        public float GetParameter(string parameter)
        {
            switch (parameter)
            {
                case "Length": return Length; case "Radius": return Radius; case "End radius multiplier": return EndRadius;
                case "Brightness": return Brightness; case "Opacity": return Opacity; case "Scroll speed": return Scroll;
                case "Texture repeat": return TextureRepeat; case "Wave amount": return WaveAmount; case "Waves": return Waves;
                case "Wave speed": return WaveSpeed; case "Phase": return Phase; case "Offset X": return Offset.x;
                case "Offset Y": return Offset.y; case "Offset Z": return Offset.z; case "Roll": return Roll;
                case "Sides": return Sides; case "Rings": return Rings;
                case "Start radius multiplier": return StartRadius; case "Flare length": return FlareLength;
                case "Hue along": return HueAlong; case "Hue around": return HueAround; case "Hue speed": return HueSpeed;
                case "Saturation": return Saturation; case "Radial hue offset": return RadialHue;
                case "Color R": return _color.r; case "Color G": return _color.g; case "Color B": return _color.b;
                default: return 0;
            }
        }
        public void SetParameter(string parameter, float value)
        {
            // A non-finite value falls back to the current value, so a bad input leaves the
            // parameter unchanged.
            value = EffectObjectX.Finite(value, GetParameter(parameter));
            switch (parameter)
            {
                case "Length": Length = value; break; case "Radius": Radius = value; break; case "End radius multiplier": EndRadius = value; break;
                case "Brightness": Brightness = value; break; case "Opacity": Opacity = value; break; case "Scroll speed": Scroll = value; break;
                case "Texture repeat": TextureRepeat = value; break; case "Wave amount": WaveAmount = value; break; case "Waves": Waves = value; break;
                // Offset components are written straight to the field, skipping the Offset setter;
                // the value is already finite from the first line.
                case "Wave speed": WaveSpeed = value; break; case "Phase": Phase = value; break; case "Offset X": _offset.x = value; break;
                case "Offset Y": _offset.y = value; break; case "Offset Z": _offset.z = value; break; case "Roll": Roll = value; break;
                // Sides and rings are rounded to whole numbers. A change here triggers a mesh
                // rebuild on the next BuildIndices check.
                case "Sides": Sides = Mathf.RoundToInt(value); break; case "Rings": Rings = Mathf.RoundToInt(value); break;
                case "Start radius multiplier": StartRadius = value; break;
                case "Flare length": FlareLength = value; break;
                case "Hue along": HueAlong = value; break; case "Hue around": HueAround = value; break;
                case "Hue speed": HueSpeed = value; break; case "Saturation": Saturation = value; break;
                case "Radial hue offset": RadialHue = value; break;
                // Color channels are clamped to [0,1] and, unlike TintColor, keep the current
                // alpha.
                case "Color R": _color.r = Mathf.Clamp01(value); break;
                case "Color G": _color.g = Mathf.Clamp01(value); break;
                case "Color B": _color.b = Mathf.Clamp01(value); break;
            }
        }
        /// <summary>
        /// Only one tween runs per parameter: a new call cancels the running one. A time of 0 or
        /// less applies the value at once.
        /// </summary>
        public void Tune(string parameter, float value, float seconds, bool smooth)
        {
            Coroutine old;
            if (_tweens.TryGetValue(parameter, out old) && old != null) StopCoroutine(old);
            _tweens.Remove(parameter);
            if (seconds <= 0) { SetParameter(parameter, value); return; }
            _tweens[parameter] = StartCoroutine(Tween(parameter, value, seconds, smooth));
        }
        private IEnumerator Tween(string parameter, float value, float seconds, bool smooth)
        {
            // Interpolation starts from the value at tween start, so chained tunes continue from
            // wherever the previous one was cut off.
            float from = GetParameter(parameter), elapsed = 0;
            while (_running && elapsed < seconds)
            {
                // Yields before the first step, so the first change lands a frame later; stops
                // early if the beam stops.
                yield return null; elapsed += EffectObjectX.Delta(_timeMode);
                float t = Mathf.Clamp01(elapsed / seconds);
                // Smoothstep easing: t = 0.25 becomes 0.15625, and t = 0.5 stays 0.5.
                if (smooth) t = t * t * (3 - 2 * t);
                SetParameter(parameter, Mathf.Lerp(from, value, t));
            }
            // Removes its own entry once it ends normally, so a later Tune does not try to stop a
            // finished coroutine.
            _tweens.Remove(parameter);
        }

        public void ExportNode()
        {
            List<NodeManager> managers = LoadedSceneComponents.Find<NodeManager>();
            // Export needs an open node editor; it fails before anything is created.
            if (managers.Count == 0) throw new InvalidOperationException("先打开 AC 技能编辑器，再导出新节点。");
            // Invariant culture keeps a period as the decimal mark whatever the system locale.
            CultureInfo c = CultureInfo.InvariantCulture;
            // Field order is positional: entry i is written to node field i. The 44 entries must
            // stay in the BEAM node's field order, and booleans are written as "Yes" or "No".
            string[] fields = {
                _attachMode,
                _dirMode,
                Length.ToString(c),
                Radius.ToString(c),
                Sides.ToString(),
                Rings.ToString(),
                Pattern,
                TextureRepeat.ToString(c),
                Scroll.ToString(c),
                _color.r.ToString(c),
                _color.g.ToString(c),
                _color.b.ToString(c),
                Brightness.ToString(c),
                Blend,
                WaveAmount.ToString(c),
                Waves.ToString(c),
                WaveSpeed.ToString(c),
                Phase.ToString(c),
                _duration.ToString(c),
                CrossTint,
                TintStrength.ToString(c),
                TintHue.ToString(c),
                LayerName,
                _offset.x.ToString(c),
                _offset.y.ToString(c),
                _offset.z.ToString(c),
                AimMode,
                EndRadius.ToString(c),
                FadeIn.ToString(c),
                FadeOut.ToString(c),
                _deathCleanup ? "Yes" : "No",
                TimeMode,
                ShowGuides ? "Yes" : "No",
                Roll.ToString(c),
                Shape,
                StartRadius.ToString(c),
                FlareLength.ToString(c),
                HueAlong.ToString(c),
                HueAround.ToString(c),
                HueSpeed.ToString(c),
                Saturation.ToString(c),
                RadialHue.ToString(c),
                Opacity.ToString(c),
                EndCaps ? "Yes" : "No"
            };
            Node node = null;
            try
            {
                node = Main.nodeDatabase["BEAM"].Spawn();
                Node[] selected = managers[0].SelectedNodes;
                // The new node is placed 430 units to the right of the first selected node, or at
                // a fixed spot when nothing is selected.
                node.transform.localPosition = selected.Length > 0
                    ? selected[0].transform.localPosition + Vector3.right * 430f
                    : new Vector3(100, -100, 0);
                for (int i = 0; i < fields.Length; i++) NodeFieldDefaults.Set(node, i, fields[i]);
            }
            catch
            {
                // A partly filled node is destroyed before the exception is rethrown, so a failed
                // export leaves no stray node.
                if (node != null) UnityEngine.Object.Destroy(node.gameObject);
                throw;
            }
        }

        /// <summary>
        /// Builds a readable block of "Name=value" lines headed by the layer name, with
        /// invariant-culture numbers and comma-joined RGB and XYZ triples.
        /// </summary>
        public string CopySettings()
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "BEAM " + LayerName + "\nLength=" + Length.ToString(c) + "\nRadius=" + Radius.ToString(c) + "\nSides=" + Sides + "\nRings=" + Rings +
                "\nPattern=" + Pattern + "\nPattern repeat along=" + TextureRepeat.ToString(c) + "\nScroll speed=" + Scroll.ToString(c) +
                "\nColor RGB=" + _color.r.ToString(c) + "," + _color.g.ToString(c) + "," + _color.b.ToString(c) + "\nBrightness=" + Brightness.ToString(c) +
                "\nBlend=" + Blend + "\nWave amount=" + WaveAmount.ToString(c) + "\nWaves=" + Waves.ToString(c) + "\nWave speed=" + WaveSpeed.ToString(c) +
                "\nPhase=" + Phase.ToString(c) + "\nCross-section tint=" + CrossTint + "\nTint strength=" + TintStrength.ToString(c) +
                "\nTint hue shift=" + TintHue.ToString(c) + "\nOffset XYZ=" + _offset.x.ToString(c) + "," + _offset.y.ToString(c) + "," + _offset.z.ToString(c) +
                "\nAim update=" + AimMode + "\nEnd radius multiplier=" + EndRadius.ToString(c) + "\nFade in=" + FadeIn.ToString(c) + "\nFade out=" + FadeOut.ToString(c) +
                "\nRoll=" + Roll.ToString(c) + "\nOpacity=" + Opacity.ToString(c) + "\nTime mode=" + TimeMode +
                "\nShape=" + Shape + "\nStart radius multiplier=" + StartRadius.ToString(c) + "\nFlare length=" + FlareLength.ToString(c) +
                "\nHue along=" + HueAlong.ToString(c) + "\nHue around=" + HueAround.ToString(c) + "\nHue speed=" + HueSpeed.ToString(c) +
                "\nSaturation=" + Saturation.ToString(c) + "\nRadial hue offset=" + RadialHue.ToString(c);
        }
    }
}
