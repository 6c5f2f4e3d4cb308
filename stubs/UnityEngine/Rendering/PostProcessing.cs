// Stand-in of the post-processing package: volumes, profiles, effect settings and their parameter
// overrides, kept as plain values.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    /// <summary>
    /// Imitates the post-processing package with plain values: parameter overrides, effect
    /// settings, profiles and volumes, with settings chosen by volume priority and no rendering or
    /// blending, so nothing here shows how the real package behaves.
    /// </summary>
    public abstract class ParameterOverride
    {
        public bool overrideState;
        internal abstract void SetValueObject(object v);
        internal abstract object GetValueObject();
    }

    [Serializable]
    public class ParameterOverride<T> : ParameterOverride
    {
        public T value;
        public ParameterOverride() { }
        public ParameterOverride(T value) { this.value = value; }
        public ParameterOverride(T value, bool overrideState) { this.value = value; this.overrideState = overrideState; }
        public void Override(T x) { overrideState = true; value = x; }
        public virtual void Interp(T from, T to, float t) { value = t > 0 ? to : from; }
        internal override void SetValueObject(object v) { value = (T)v; }
        internal override object GetValueObject() { return value; }
        public static implicit operator T(ParameterOverride<T> prop) { return prop.value; }
    }

    /// <summary>
    /// FloatParameter does not override Interp in this stub, so it jumps to from or to like the
    /// generic base; the package's float, int, colour and vector parameters interpolate between the
    /// two values instead.
    /// </summary>
    [Serializable] public sealed class FloatParameter : ParameterOverride<float> { }
    [Serializable] public sealed class IntParameter : ParameterOverride<int> { }
    [Serializable] public sealed class BoolParameter : ParameterOverride<bool> { }
    [Serializable] public sealed class ColorParameter : ParameterOverride<Color> { }
    [Serializable] public sealed class Vector2Parameter : ParameterOverride<Vector2> { }
    [Serializable] public sealed class Vector3Parameter : ParameterOverride<Vector3> { }
    [Serializable] public sealed class Vector4Parameter : ParameterOverride<Vector4> { }
    [Serializable] public sealed class TextureParameter : ParameterOverride<Texture> { }
    [Serializable] public sealed class SplineParameter : ParameterOverride<Spline> { }
    [Serializable] public sealed class KernelSizeParameter : ParameterOverride<KernelSize> { }
    [Serializable] public sealed class GradingModeParameter : ParameterOverride<GradingMode> { }
    [Serializable] public sealed class TonemapperParameter : ParameterOverride<Tonemapper> { }
    [Serializable] public sealed class AmbientOcclusionModeParameter : ParameterOverride<AmbientOcclusionMode> { }
    [Serializable] public sealed class VignetteModeParameter : ParameterOverride<VignetteMode> { }

    [Serializable]
    public sealed class Spline
    {
        public AnimationCurve curve;
        /// <summary>
        /// Only the curve is kept here; zeroValue, loop and bounds are ignored, while the package's
        /// Spline stores them and caches sampled values.
        /// </summary>
        public Spline(AnimationCurve curve, float zeroValue, bool loop, Vector2 bounds) { this.curve = curve; }
    }

    public enum KernelSize { Small, Medium, Large, VeryLarge }
    public enum GradingMode { LowDefinitionRange, HighDefinitionRange, External }
    public enum Tonemapper { None, Neutral, ACES, Custom }
    public enum AmbientOcclusionMode { ScalableAmbientObscurance, MultiScaleVolumetricObscurance }
    public enum VignetteMode { Classic, Masked }

    [Serializable]
    public class PostProcessEffectSettings : ScriptableObject
    {
        public bool active = true;
        public BoolParameter enabled = new BoolParameter { value = false };
        public virtual bool IsEnabledAndSupported(PostProcessRenderContext context) { return enabled.value; }
        public void SetAllOverridesTo(bool state, bool excludeEnabled = true)
        {
            foreach (var f in GetType().GetFields())
                if (f.GetValue(this) is ParameterOverride p && (!excludeEnabled || f.Name != "enabled")) p.overrideState = state;
        }
    }

    public class PostProcessRenderContext { public Camera camera; }

    [Serializable]
    public sealed class Bloom : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter { value = 0f };
        public FloatParameter threshold = new FloatParameter { value = 1f };
        public FloatParameter softKnee = new FloatParameter { value = 0.5f };
        public FloatParameter clamp = new FloatParameter { value = 65472f };
        public FloatParameter diffusion = new FloatParameter { value = 7f };
        public FloatParameter anamorphicRatio = new FloatParameter { value = 0f };
        public ColorParameter color = new ColorParameter { value = Color.white };
        public BoolParameter fastMode = new BoolParameter { value = false };
        public TextureParameter dirtTexture = new TextureParameter();
        public FloatParameter dirtIntensity = new FloatParameter { value = 0f };
    }

    [Serializable]
    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public GradingModeParameter gradingMode = new GradingModeParameter { value = GradingMode.HighDefinitionRange };
        public TonemapperParameter tonemapper = new TonemapperParameter { value = Tonemapper.None };
        public FloatParameter postExposure = new FloatParameter { value = 0f };
        public FloatParameter temperature = new FloatParameter { value = 0f };
        public FloatParameter tint = new FloatParameter { value = 0f };
        public ColorParameter colorFilter = new ColorParameter { value = Color.white };
        public FloatParameter hueShift = new FloatParameter { value = 0f };
        public FloatParameter saturation = new FloatParameter { value = 0f };
        public FloatParameter brightness = new FloatParameter { value = 0f };
        public FloatParameter contrast = new FloatParameter { value = 0f };
        public Vector4Parameter lift = new Vector4Parameter { value = new Vector4(1f, 1f, 1f, 0f) };
        public Vector4Parameter gamma = new Vector4Parameter { value = new Vector4(1f, 1f, 1f, 0f) };
        public Vector4Parameter gain = new Vector4Parameter { value = new Vector4(1f, 1f, 1f, 0f) };
        public FloatParameter mixerRedOutRedIn = new FloatParameter { value = 100f };
        public FloatParameter mixerGreenOutGreenIn = new FloatParameter { value = 100f };
        public FloatParameter mixerBlueOutBlueIn = new FloatParameter { value = 100f };
    }

    [Serializable]
    public sealed class Vignette : PostProcessEffectSettings
    {
        public VignetteModeParameter mode = new VignetteModeParameter { value = VignetteMode.Classic };
        public ColorParameter color = new ColorParameter { value = Color.black };
        public Vector2Parameter center = new Vector2Parameter { value = new Vector2(0.5f, 0.5f) };
        public FloatParameter intensity = new FloatParameter { value = 0f };
        public FloatParameter smoothness = new FloatParameter { value = 0.2f };
        public FloatParameter roundness = new FloatParameter { value = 1f };
        public BoolParameter rounded = new BoolParameter { value = false };
        public FloatParameter opacity = new FloatParameter { value = 1f };
    }

    [Serializable]
    public sealed class DepthOfField : PostProcessEffectSettings
    {
        public FloatParameter focusDistance = new FloatParameter { value = 10f };
        public FloatParameter aperture = new FloatParameter { value = 5.6f };
        public FloatParameter focalLength = new FloatParameter { value = 50f };
        public KernelSizeParameter kernelSize = new KernelSizeParameter { value = KernelSize.Medium };
    }

    [Serializable]
    public sealed class MotionBlur : PostProcessEffectSettings
    {
        public FloatParameter shutterAngle = new FloatParameter { value = 270f };
        public IntParameter sampleCount = new IntParameter { value = 10 };
    }

    [Serializable]
    public sealed class AmbientOcclusion : PostProcessEffectSettings
    {
        public AmbientOcclusionModeParameter mode = new AmbientOcclusionModeParameter { value = AmbientOcclusionMode.MultiScaleVolumetricObscurance };
        public FloatParameter intensity = new FloatParameter { value = 0f };
        public ColorParameter color = new ColorParameter { value = Color.black };
        public FloatParameter radius = new FloatParameter { value = 0.25f };
    }

    [Serializable]
    public sealed class AutoExposure : PostProcessEffectSettings
    {
        public FloatParameter minLuminance = new FloatParameter { value = 0f };
        public FloatParameter maxLuminance = new FloatParameter { value = 0f };
        public FloatParameter keyValue = new FloatParameter { value = 1f };
    }

    [Serializable]
    public sealed class ChromaticAberration : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter { value = 0f };
        public BoolParameter fastMode = new BoolParameter { value = false };
    }

    [Serializable]
    public sealed class LensDistortion : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter { value = 0f };
        public FloatParameter scale = new FloatParameter { value = 1f };
    }

    [Serializable]
    public sealed class Grain : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter { value = 0f };
        public FloatParameter size = new FloatParameter { value = 1f };
        public BoolParameter colored = new BoolParameter { value = true };
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();
        public bool isDirty;
        public T AddSettings<T>() where T : PostProcessEffectSettings { return (T)AddSettings(typeof(T)); }
        public PostProcessEffectSettings AddSettings(Type type)
        {
            if (HasSettings(type)) throw new InvalidOperationException("An effect of this type already exists in the profile");
            var e = (PostProcessEffectSettings)CreateInstance(type);
            e.name = type.Name; e.active = true;
            settings.Add(e); isDirty = true;
            return e;
        }
        public PostProcessEffectSettings AddSettings(PostProcessEffectSettings effect)
        {
            if (HasSettings(effect.GetType())) throw new InvalidOperationException("An effect of this type already exists in the profile");
            settings.Add(effect); isDirty = true; return effect;
        }
        public void RemoveSettings<T>() where T : PostProcessEffectSettings { RemoveSettings(typeof(T)); }
        public void RemoveSettings(Type type) { settings.RemoveAll(s => s != null && s.GetType() == type); isDirty = true; }
        public bool HasSettings<T>() where T : PostProcessEffectSettings { return HasSettings(typeof(T)); }
        public bool HasSettings(Type type) { foreach (var s in settings) if (s != null && s.GetType() == type) return true; return false; }
        public T GetSetting<T>() where T : PostProcessEffectSettings { foreach (var s in settings) if (s is T t) return t; return null; }
        public bool TryGetSettings<T>(out T outSetting) where T : PostProcessEffectSettings { outSetting = GetSetting<T>(); return outSetting != null; }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile sharedProfile;
        [NonSerialized] private PostProcessProfile m_Profile;
        public bool isGlobal;
        public float blendDistance;
        public float weight = 1f;
        public float priority;
        public PostProcessProfile profile
        {
            get
            {
                if (m_Profile == null)
                {
                    m_Profile = ScriptableObject.CreateInstance<PostProcessProfile>();
                    if (sharedProfile != null) foreach (var s in sharedProfile.settings) m_Profile.settings.Add(s != null ? Instantiate(s) : null);
                }
                return m_Profile;
            }
            set { m_Profile = value; }
        }
        public bool HasInstantiatedProfile() { return m_Profile != null; }
    }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public enum Antialiasing { None, FastApproximateAntialiasing, SubpixelMorphologicalAntialiasing, TemporalAntialiasing }
        public Transform volumeTrigger;
        public LayerMask volumeLayer = -1;
        public bool stopNaNPropagation = true;
        public bool finalBlitToCameraTarget;
        public Antialiasing antialiasingMode;
        [SerializeField] private PostProcessResources m_Resources;
        /// <summary>
        /// This stub always reports bundles as ready, and InitBundles and ResetHistory do nothing;
        /// in the package the layer builds a bundle for each effect and clears temporal history.
        /// </summary>
        public bool haveBundlesBeenInited { get { return true; } }
        public void Init(PostProcessResources resources) { m_Resources = resources; }
        public void InitBundles() { }
        public void ResetHistory() { }
        /// <summary>The effect of the highest-priority live volume on this layer's volume layers (no blending).</summary>
        public T GetSettings<T>() where T : PostProcessEffectSettings
        {
            T best = null; float priority = float.MinValue;
            foreach (Object o in Engine.AllLive(typeof(PostProcessVolume)))
            {
                var v = (PostProcessVolume)o;
                // This reads only sharedProfile, so settings added through a volume's instantiated
                // profile (as QuickVolume below does) are never returned; the package returns the
                // layer's own blended bundle settings.
                T s = v.isActiveAndEnabled && v.weight > 0f && (volumeLayer.value & (1 << v.gameObject.layer)) != 0 && v.sharedProfile != null ? v.sharedProfile.GetSetting<T>() : null;
                if (s != null && v.priority > priority) { best = s; priority = v.priority; }
            }
            return best;
        }
    }

    public sealed class PostProcessResources : ScriptableObject
    {
        [Serializable]
        public sealed class Shaders
        {
            public Shader bloom, copy, copyStd, copyStdFromTexArray, copyStdFromDoubleWide, discardAlpha, depthOfField, finalPass, grainBaker, motionBlur, temporalAntialiasing, subpixelMorphologicalAntialiasing, texture2dLerp, uber, lut2DBaker, lightMeter, gammaHistogram, waveform, vectorscope, debugOverlays, deferredFog, scalableAO, multiScaleAO, screenSpaceReflections;
        }
        [Serializable]
        public sealed class ComputeShaders { }
        public Shaders shaders = new Shaders();
        public ComputeShaders computeShaders = new ComputeShaders();
    }

    public sealed class PostProcessManager
    {
        private static PostProcessManager s_Instance;
        public static PostProcessManager instance { get { return s_Instance ?? (s_Instance = new PostProcessManager()); } }
        public PostProcessVolume GetHighestPriorityVolume(LayerMask mask)
        {
            PostProcessVolume best = null;
            // The mask argument is ignored here and every found volume counts whatever its layer,
            // whereas the package only considers volumes on layers in the mask.
            foreach (PostProcessVolume v in Object.FindObjectsOfType<PostProcessVolume>()) if (best == null || v.priority > best.priority) best = v;
            return best;
        }
        public PostProcessVolume QuickVolume(int layer, float priority, params PostProcessEffectSettings[] settings)
        {
            var go = new GameObject("Quick Volume") { layer = layer, hideFlags = HideFlags.HideAndDontSave };
            var v = go.AddComponent<PostProcessVolume>();
            v.priority = priority; v.isGlobal = true;
            foreach (var s in settings) v.profile.AddSettings(s);
            return v;
        }
    }

    public sealed class PropertySheet
    {
        public Material material { get; }
        public MaterialPropertyBlock properties { get; } = new MaterialPropertyBlock();
        internal PropertySheet(Material material) { this.material = material; }
        public void EnableKeyword(string keyword) { material.EnableKeyword(keyword); }
        public void ClearKeywords() { material.shaderKeywords = new string[0]; }
    }

    public sealed class PropertySheetFactory
    {
        private readonly Dictionary<Shader, PropertySheet> m_Sheets = new Dictionary<Shader, PropertySheet>();
        public PropertySheet Get(Shader shader)
        {
            if (!m_Sheets.TryGetValue(shader, out PropertySheet sheet))
                m_Sheets[shader] = sheet = new PropertySheet(new Material(shader) { hideFlags = HideFlags.DontSave });
            return sheet;
        }
        public void Release()
        {
            foreach (PropertySheet sheet in m_Sheets.Values) Object.DestroyImmediate(sheet.material);
            m_Sheets.Clear();
        }
    }

    public static class RuntimeUtilities
    {
        public static Texture2D whiteTexture { get { return Texture2D.whiteTexture; } }
        public static void BlitFullscreenTriangle(CommandBuffer cmd, RenderTargetIdentifier source, RenderTargetIdentifier destination, PropertySheet propertySheet, int pass)
        {
            // This stub copies the block's values into the material and calls Blit, whereas the
            // package draws a fullscreen triangle with the property block.
            foreach (var p in propertySheet.properties.Props) propertySheet.material.m_Props[p.Key] = p.Value;
            cmd.Blit(source, destination, propertySheet.material, pass);
        }
    }
}
