/*
 * Adds a set of style fields to the enhanced PLAYSLICE node, fills their defaults when the node is
 * spawned, and replaces its run with a coroutine that builds one styled slice visual per connected
 * object. Each visual carries a SliceStyleDriver. The driver deforms a private copy of the native
 * Slice mesh through SliceGeometry every LateUpdate, fades the effect out, and hands the object to
 * VisualPreviewPool when its time is up. The field indices fixed in TryRegister are the ones that
 * Begin and SliceX read. SliceObjectCopy stores a driver's recipe, material and scale so the same
 * visual can be spawned again later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    // Extends the Slice node with style fields.
    public static class SliceStylesReg
    {
        static NodeBlueprint _extended;
        internal static void TryRegister()
        {
            var b = NodeVersions.Enhanced("PLAYSLICE");
            // Stops if the enhanced blueprint does not exist or this exact instance has already
            // been extended.
            if (b == null || b == _extended) return;
            if (null == b.fields) b.fields = new List<NodeBlueprint.Field>();
            // Fields are appended only to an empty list. The style fields then start at index 0,
            // which is what Begin and the Run coroutine read: 0 style, 4 duration, 5 to 7 color, 8
            // brightness, 9 opacity, 10 direction, 11 blend, 15 time base, 16 reveal fraction, 18
            // native-only and 20 draw speed.
            if (b.fields.Count != 0) return;
            b.fields.AddRange(new[]{
                AlroTecPlugin.Drop("Style", SliceX.Styles),
                AlroTecPlugin.Num("Radius (m, curved styles)",1.8f),
                AlroTecPlugin.Num("Band width (m)",0.75f),
                AlroTecPlugin.Num("Arc (degrees, Original and Fan and Shard)",130),
                AlroTecPlugin.Num("Duration (s, minimum for Straight)",0.5f),
                AlroTecPlugin.Num("Color R (0 to 1)",1),AlroTecPlugin.Num("Color G (0 to 1)",1),AlroTecPlugin.Num("Color B (0 to 1)",1),
                AlroTecPlugin.Num("Brightness",1),
                AlroTecPlugin.Num("Opacity (0 invisible, 1 solid)",1),
                AlroTecPlugin.Drop("Direction",SliceX.Directions),
                AlroTecPlugin.Drop("Blend",SliceX.Blends),
                AlroTecPlugin.Num("Shard count (Shard only)",7),
                AlroTecPlugin.Num("Shard spread (m, Shard only)",0.65f),
                AlroTecPlugin.Num("Twist turns (Spiral only)",1.25f),
                AlroTecPlugin.Drop("Time base",EffectObjectX.TimeModes),
                AlroTecPlugin.Num("Reveal fraction (curved styles)",0.25f),
                AlroTecPlugin.Num("Edge nick count (Fan only, 0 = smooth)",0),
                AlroTecPlugin.Drop("Native arc only (Original Slice)",new[]{"No","Yes"}),
                AlroTecPlugin.Num("Line length (m, Straight only)",4),
                AlroTecPlugin.Num("Draw speed (m per s, Straight only)",12)
            });
            // Remembering the blueprint lets later calls return early instead of appending the
            // fields a second time.
            _extended = b;
        }
    }

    [HarmonyPatch(typeof(NodeBlueprint),"Spawn")]
    public static class SliceStylesDefaultsPatch
    {
        static void Postfix(NodeBlueprint __instance, Node __result)
        {
            // Defaults are written by index, so this runs only when the field count matches
            // SliceX.Defaults.Length; a blueprint of any other shape keeps its spawned values.
            if (__result == null || !NodeVersions.IsEnhanced(__instance,"PLAYSLICE") || __instance.fields.Count != SliceX.Defaults.Length) return;
            for (int i=0;i<SliceX.Defaults.Length;i++) NodeFieldDefaults.Set(__result,i,SliceX.Defaults[i]);
        }
    }

    [HarmonyPatch(typeof(PlaySlice),"RunNode")]
    public static class SliceStylesPatch
    {
        /// <summary>
        /// Returning true lets the game's own PlaySlice run. For enhanced nodes the coroutine is
        /// replaced and false skips the original.
        /// </summary>
        static bool Prefix(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner, ref IEnumerator __result)
        { if (!NodeVersions.IsEnhanced(savedNode,"PLAYSLICE")) return true; __result=Run(savedNode,unit,connections,fields,nodeRunner); return false; }
        static IEnumerator Run(SavedNode node, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner runner)
        {
            // Clearing the pool makes the node's output hold only the visuals made by this run.
            ValuePool pool=node.GetValuePool(unit); pool.ClearValues();
            foreach(var o in NodeToolX.Objects(connections,unit)){ if(o==null)continue;
                GameObject visual=null;
                try {
                    // The object stays inactive while it is positioned and the driver is
                    // configured, so it is switched on only after Begin has finished.
                    visual=ObjectConstruction.New("TORLELINSlice "+X.Get(fields,0,"Original Slice")); ObjectConstruction.SetActive(visual,false);
                    visual.transform.SetPositionAndRotation(o.transform.position,SliceX.Rotation(unit,o.transform,X.Get(fields,10,"Original automatic orientation")));
                    visual.AddComponent<SliceStyleDriver>().Begin(fields);
                    ObjectConstruction.SetActive(visual,true);
                    pool.AddValue(visual);
                }
                catch(Exception error) { if(visual!=null) RuntimeObjectTemplate.DestroyOwned(visual); EffectObjectX.Warn("Play slice effect: "+error); }
            }
            // The output connection fires after every object has been tried, including when some
            // of them failed.
            yield return Utility.TriggerConnection(node,runner,0);
        }
    }

    // Draws the styles with a deformed copy of the native Slice mesh. This keeps the game's blend material
    // (including texture/glow/distortion).
    [DefaultExecutionOrder(210)]
    public sealed class SliceStyleDriver : MonoBehaviour, IRuntimeObjectCopySource, IRuntimeObjectResourceOwner, IDisposable, IRuntimeVisualOpacity, IRuntimeReusableVisual, IRuntimeVisualParticipant
    {
        SliceGeometry _geometry; Mesh _mesh; Material _material; Transform _visual; MeshRenderer _renderer;
        global::CodeAnimation _nativeAnimation; Vector2 _nativeUV; Color _color; float _duration,_age,_drawTime,_nativeSpan,_brightness,_opacity; string _timeMode;
        int _style; string[] _recipe; bool _suppressRendering; MaterialTextureLease _textureLease;
        /// <summary>
        /// Opacity multiplier from 1 to 0, recomputed by Draw. CaptureMaterial divides by it to
        /// undo the fade.
        /// </summary>
        internal float FadeFactor { get; private set; } = 1f;
        /// <summary>
        /// True only when Begin added no native payload child, that is when the style is not 0 or
        /// field 18 is set. Only such visuals may be rewound and reused.
        /// </summary>
        public bool PureVisual { get { return _recipe!=null && (_style!=0 || X.Bool(_recipe,18,false)); } }
        public bool SuppressRendering { set { _suppressRendering=value; } }
        /// <summary>
        /// Adds up the geometry's, mesh's and material's runtime sizes plus a fixed 4096 bytes for
        /// the object itself.
        /// </summary>
        public long RetainedBytes { get { return (_geometry==null?0:_geometry.RetainedBytes)+(_mesh==null?0:UnityEngine.Profiling.Profiler.GetRuntimeMemorySizeLong(_mesh))+(_material==null?0:UnityEngine.Profiling.Profiler.GetRuntimeMemorySizeLong(_material))+4096; } }
        /// <summary>
        /// Resets age, fade, transforms and renderer state to their first-frame values and redraws
        /// at age 0, so a pooled visual plays again from the start.
        /// </summary>
        public void RewindVisual()
        {
            if(!PureVisual) throw new InvalidOperationException("Visual with a gameplay payload cannot be reused.");
            _age=0; FadeFactor=1; _suppressRendering=false; enabled=true;
            transform.localScale=Vector3.one; _visual.localPosition=Vector3.zero; _visual.localRotation=Quaternion.identity; _visual.localScale=Vector3.one;
            _renderer.sharedMaterial=_material; _renderer.enabled=true; _renderer.forceRenderingOff=false; _geometry.Rewind(); Draw(0);
        }
        public float RuntimeOpacity { get { return FadeFactor; } }
        public bool OpacityChanging { get { return isActiveAndEnabled && !_suppressRendering; } }
        internal void Begin(string[] fields,Material capturedMaterial=null)
        {
            // The field array is cloned so that later edits to the caller's array do not change
            // this visual or the copies it produces.
            _recipe=(string[])fields.Clone();
            var source=IDK.Main.sliceEffect; if(source==null) throw new InvalidOperationException("The native Slice prefab is not loaded.");
            var sourceFilter=source.GetComponent<MeshFilter>(); var sourceRenderer=source.GetComponent<MeshRenderer>();
            if(sourceFilter==null||sourceFilter.sharedMesh==null||!sourceFilter.sharedMesh.isReadable|| sourceRenderer==null||sourceRenderer.sharedMaterial==null) throw new InvalidOperationException("The native Slice mesh/material is unavailable.");
            var shape=SliceX.Shape(fields);_style=shape.Style;
            _duration=SliceX.Number(fields,4,.5f,.03f,60);_timeMode=X.Get(fields,15,"Game time");
            // The draw phase is either length divided by draw speed, for example 4 m at 12 m/s
            // gives about 0.333 s, or duration times the reveal fraction, for example 0.5 × 0.25
            // gives 0.125 s.
            _drawTime=_style==4?shape.Length/SliceX.Number(fields,20,12,.01f,10000):_duration*SliceX.Number(fields,16,.25f,.01f,.95f);
            // Guarantees at least 0.05 s after drawing for the fade; with a 0.333 s draw phase the
            // duration becomes at least 0.383 s.
            _duration=Mathf.Max(_duration,_drawTime+.05f);
            _color=new Color(SliceX.Number(fields,5,1,0,1),SliceX.Number(fields,6,1,0,1),SliceX.Number(fields,7,1,0,1),1);
            _brightness=SliceX.Number(fields,8,1,0,20);_opacity=SliceX.Number(fields,9,1,0,1);
            if(capturedMaterial!=null)
            {
                // A captured material already holds the final color, so its alpha becomes the
                // opacity and brightness is reset to 1. Without this reset, brightness would be
                // applied a second time.
                var property=ColorEditing.Property(capturedMaterial);_color=property==null?Color.white:capturedMaterial.GetColor(property);_opacity=_color.a;_color.a=1;_brightness=1;
            }
            // The mesh uses 32-bit indices so large deformed copies still fit, and it is marked
            // dynamic because Draw rewrites it every frame.
            _geometry=new SliceGeometry(shape,sourceFilter.sharedMesh);_mesh=new Mesh{name="TORLELIN native Slice deformation",indexFormat=UnityEngine.Rendering.IndexFormat.UInt32};_mesh.MarkDynamic();
            _visual=new GameObject("Arc (native mesh and texture)").transform;_visual.SetParent(transform,false);
            var filter=_visual.gameObject.AddComponent<MeshFilter>();filter.sharedMesh=_mesh;
            _renderer=_visual.gameObject.AddComponent<MeshRenderer>();_renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;_renderer.receiveShadows=false;
            // The material is a per-visual copy, so the color and offset changes made in Draw
            // never touch the shared native material.
            _material=new Material(capturedMaterial!=null?capturedMaterial:sourceRenderer.sharedMaterial){name="TORLELIN native Slice material"};
            _textureLease=new MaterialTextureLease(_material);
            ColorEditing.OpacityShader(_material);
            // Soft glow switches the destination blend to One, which gives additive blending when
            // the shader exposes _DstBlend.
            if(X.Get(fields,11,"Soft glow")=="Soft glow" && _material.HasProperty("_DstBlend")) _material.SetInt("_DstBlend",(int)UnityEngine.Rendering.BlendMode.One);
            _renderer.sharedMaterial=_material;
            _nativeAnimation=source.GetComponent<global::CodeAnimation>();
            var nativeUV=source.GetComponent<global::CodeAnimationUV>();
            _nativeUV=nativeUV!=null?nativeUV.offset:Vector2.zero;
            if(_nativeAnimation!=null && _nativeAnimation.animations!=null)
            {
                // The native span is the latest end time among the animating curves, so progress
                // from 0 to 1 covers the whole native animation.
                foreach(var animation in _nativeAnimation.animations) if(animation!=null&&animation.animationUse==global::CodeAnimationInstance.AnimationUse.Animating&&animation.curve!=null&&animation.curve.length>0)
                    _nativeSpan=Mathf.Max(_nativeSpan,animation.curve[animation.curve.length-1].time);
            }
            // Only style 0 without native-only gets the native prefab copy with its secondary
            // effects. This is why PureVisual is false in that case.
            if(_style==0 && !X.Bool(fields,18,false)) AddNativePayload(source,shape);
            Draw(0);
        }
        internal string[] CopyRecipe() { return _recipe==null?null:(string[])_recipe.Clone(); }
        public IRuntimeObjectCopy CaptureCopy() { return new SliceObjectCopy(CopyRecipe(),CaptureMaterial(),transform.localScale); }
        internal Material CaptureMaterial()
        {
            var source=_renderer!=null?_renderer.sharedMaterial:_material; if(source==null)return null;
            var material=new Material(source){name="TORLELIN Slice mold material"};
            var property=ColorEditing.Property(material);
            // Dividing alpha by the current fade stores the opacity as it was before fading; for
            // example alpha 0.3 at fade 0.5 is stored as 0.6. Near-zero fades are skipped to avoid
            // dividing by zero.
            if(property!=null){var color=material.GetColor(property);if(FadeFactor>.00001f)color.a=Mathf.Clamp01(color.a/FadeFactor);material.SetColor(property,color);}
            return material;
        }
        void AddNativePayload(GameObject prefab,SliceShape shape)
        {
            // Native copy for the secondary effects; its own mesh is hidden and only its scale is adjusted.
            var copy=UnityEngine.Object.Instantiate(prefab,transform,false);copy.name="Original Slice secondary effects";copy.transform.localPosition=Vector3.zero;copy.transform.localRotation=Quaternion.identity;
            // Scales the prefab so its arc matches the chosen radius. For example, a radius of 1.8
            // with a native radius of 0.9 and a y scale of 1 doubles the scale; the 0.01 floor
            // prevents a division by zero.
            copy.transform.localScale=prefab.transform.localScale*(shape.Radius/Mathf.Max(.01f,_geometry.NativeRadius*Mathf.Abs(prefab.transform.localScale.y)));
            var own=copy.GetComponent<MeshRenderer>();if(own!=null)own.enabled=false;
            // Native animation speed is multiplied by 0.5 divided by the duration. At the default
            // 0.5 s it is unchanged, and at 1 s it is halved. It follows scaled time unless the
            // time base is unscaled.
            var animation=copy.GetComponent<global::CodeAnimation>();if(animation!=null){animation.playInOnAwake=true;animation.animationSpeed*=.5f/_duration;animation.useTimeScale=_timeMode!="Unscaled time";}
            ColorEditing.Apply(copy,new ColorEditSettings{Values=new Vector3(_color.r,_color.g,_color.b),Opacity=_opacity,Brightness=_brightness,Children=true});
        }
        void LateUpdate()
        {
            // Once the age reaches the duration the object is handed to VisualPreviewPool and
            // nothing more is drawn.
            _age+=EffectObjectX.Delta(_timeMode);if(_age>=_duration){VisualPreviewPool.Finish(gameObject);return;}
            if(!_suppressRendering)Draw(_age);
        }
        void Draw(float age)
        {
            // Progress runs over the whole duration and drives the native curves. Draw runs over
            // the draw phase only and reveals the geometry.
            float progress=Mathf.Clamp01(age/_duration),draw=Mathf.Clamp01(age/_drawTime);
            _geometry.Draw(_mesh,draw,progress);
            // The fade begins a quarter of the way into the time after drawing and reaches 0 at
            // the duration. With duration 0.5 and draw 0.125, the fade time is 0.375, so the fade
            // starts at about 0.219 and ends at 0.5.
            float fadeTime=Mathf.Max(.01f,_duration-_drawTime),fade=1-SliceGeometry.Smooth((age-_drawTime-fadeTime*.25f)/(fadeTime*.75f));
            FadeFactor=fade;
            // This is the texture offset used when no native UV curve replaces it.
            Vector2 offset=new Vector2(0,.5f);
            if(_style==0&&_nativeAnimation!=null&&_nativeAnimation.animations!=null)
            {
                foreach(var animation in _nativeAnimation.animations) if(animation!=null&&animation.animationUse==global::CodeAnimationInstance.AnimationUse.Animating&&animation.curve!=null)
                {
                    // Curves are sampled at progress times the native span. UV and scale use the
                    // value times the multiplier, while rotation uses the raw value times the
                    // direction.
                    float value=animation.curve.Evaluate(progress*_nativeSpan), scaled=value*animation.multiplier;
                    if(animation.animationType==global::CodeAnimationInstance.AnimationType.UV) offset=_nativeUV*scaled;
                    if(animation.animationType==global::CodeAnimationInstance.AnimationType.Scaling) _visual.localScale=Vector3.one*scaled;
                    if(animation.animationType==global::CodeAnimationInstance.AnimationType.Rotating) _visual.localRotation=Quaternion.Euler(animation.direction*value);
                }
            }
            if(_material.HasProperty("_MainTex")) _material.SetTextureOffset("_MainTex",offset);
            if(_material.HasProperty("_EmissionMap")) _material.SetTextureOffset("_EmissionMap",offset);
            var ownMaterial=_renderer!=null?_renderer.sharedMaterial:null;
            // The renderer may hold a material other than _material, so the same texture offset is
            // applied to it too.
            if(ownMaterial!=null && ownMaterial!=_material)
            {
                if(ownMaterial.HasProperty("_MainTex")) ownMaterial.SetTextureOffset("_MainTex",offset);
                if(ownMaterial.HasProperty("_EmissionMap")) ownMaterial.SetTextureOffset("_EmissionMap",offset);
            }
            // The color is multiplied by brightness, and its alpha is opacity times fade.
            var emissive=_color*_brightness;emissive.a=_opacity*fade;
            string property=ColorEditing.Property(_material);
            if(property!=null)_material.SetColor(property,emissive);
            // Emission is premultiplied by alpha with alpha forced to 1, so the glow fades
            // together with the color.
            if(_material.HasProperty("_EmissionColor")){_material.EnableKeyword("_EMISSION");_material.SetColor("_EmissionColor",new Color(emissive.r*emissive.a,emissive.g*emissive.a,emissive.b*emissive.a,1));}
        }
        /// <summary>
        /// Frees the texture lease, the mesh and the material. The null checks let a repeated call
        /// do nothing.
        /// </summary>
        public void Dispose()
        {
            if(_textureLease!=null){_textureLease.Dispose();_textureLease=null;}
            if(_mesh!=null)UnityEngine.Object.Destroy(_mesh);
            if(_material!=null)UnityEngine.Object.Destroy(_material);
            _mesh=null;
            _material=null;
        }
        void OnDestroy() { Dispose(); }
    }

    /// <summary>
    /// Holds everything needed to spawn an identical slice visual later. It owns the captured
    /// material and destroys it in Dispose.
    /// </summary>
    internal sealed class SliceObjectCopy : IRuntimeObjectCopy, IDisposable
    {
        readonly string[] _fields;
        Material _capturedMaterial;
        MaterialTextureLease _textureLease;
        readonly Vector3 _scale;
        internal SliceObjectCopy(string[] fields,Material material,Vector3 scale)
        {
            _fields=fields;_capturedMaterial=material;_textureLease=new MaterialTextureLease(material);_scale=scale;
        }
        /// <summary>
        /// The new object stays inactive during setup. If Begin throws, the object is destroyed and
        /// the exception is rethrown to the caller.
        /// </summary>
        public GameObject Spawn(Vector3 position,Quaternion rotation)
        {
            var result=ObjectConstruction.New("TORLELINSlice copy"); ObjectConstruction.SetActive(result,false);
            try
            {
                result.transform.SetPositionAndRotation(position,rotation); result.transform.localScale=_scale;
                result.AddComponent<SliceStyleDriver>().Begin(_fields,_capturedMaterial); ObjectConstruction.SetActive(result,true); return result;
            }
            catch{ RuntimeObjectTemplate.DestroyOwned(result); throw; }
        }
        public void Dispose() { if(_textureLease!=null){_textureLease.Dispose();_textureLease=null;} if(_capturedMaterial!=null) UnityEngine.Object.Destroy(_capturedMaterial); _capturedMaterial=null; }
    }
}
