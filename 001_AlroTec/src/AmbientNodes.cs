/*
 * Registers a set of ambient-effect node blueprints in `Main.nodeDatabase` and, through a Harmony
 * postfix on `NodeBlueprint.Spawn`, fills each newly spawned node of a listed key with positional
 * default field strings. The trail node reads fifteen string fields and clamps each to a range. It
 * then applies a named preset and hands the settings to `SpaceWarpDriver` for every connected
 * non-null object, keeping the returned objects in the node's value pool; the stop node ends
 * trails by transform. `AmbientEnvelope` turns an age into an attack, hold and release weight
 * repeated `Count` times with gaps. `AmbientPulse` subclasses carry per-effect parameters timed by
 * that envelope, and `ImpactPulse` bakes a 32×32×32 color lookup texture for its chosen style.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using IDK;
using IDK.NodeScripts;

namespace AlroTec
{
    public class SpaceWarpTrailNode : IBehaviorNode
    {
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields) { return savedNode.GetValuePool(unit); }
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            // Field indices 0 to 14 follow the blueprint's field order, and each number passes
            // through `AmbientX.Clamp` with its default plus a min and max. `Samples` is rounded
            // only after clamping to 8..64. `Walls` is true only for the exact string "Respect
            // walls", so "Always visible" or any other text turns it off.
            var s = new SpaceWarpSettings { FollowSeconds = AmbientX.Clamp(X.Num(fields,0,2f),2f,0f,120f), TrailLife = AmbientX.Clamp(X.Num(fields,1,.24f),.24f,.02f,5f), Width = AmbientX.Clamp(X.Num(fields,2,.65f),.65f,.02f,30f), Refraction = AmbientX.Clamp(X.Num(fields,3,8f),8f,0f,64f), Split = AmbientX.Clamp(X.Num(fields,4,5f),5f,0f,64f), RippleSpeed = AmbientX.Clamp(X.Num(fields,5,18f),18f,-100f,100f), Spacing = AmbientX.Clamp(X.Num(fields,6,.06f),.06f,.005f,10f), Samples = Mathf.RoundToInt(AmbientX.Clamp(X.Num(fields,7,48f),48f,8f,64f)), RingAmount = AmbientX.Clamp(X.Num(fields,8,.12f),.12f,0f,1f), RingRadius = AmbientX.Clamp(X.Num(fields,9,1.2f),1.2f,.02f,30f), RingLife = AmbientX.Clamp(X.Num(fields,10,.16f),.16f,.02f,3f), RingInterval = AmbientX.Clamp(X.Num(fields,11,.18f),.18f,.03f,3f), Walls = X.Get(fields,12,"Respect walls")=="Respect walls", TimeMode = X.Get(fields,13,"Game time") };
            // The preset runs after the per-field clamps, so its multipliers act on already
            // clamped values.
            ApplyPreset(s,X.Get(fields,14,"Balanced rift"));
            // Clearing the pool first means it holds only the trail objects created by this run;
            // `count` tallies non-null inputs, not successful trails.
            var pool = savedNode.GetValuePool(unit); pool.ClearValues(); int count=0;
            foreach(GameObject obj in NodeToolX.Objects(connections,unit)){ if(obj==null) continue; count++; GameObject created=SpaceWarpDriver.StartTrail(obj.transform,s); if(created!=null) pool.AddValue(created); }
            // The warning appears only when no non-null object arrived; inputs whose `StartTrail`
            // returned null add nothing to the pool and produce no warning.
            if(count==0) AmbientX.Warn("Space distortion trail needs an actual projectile GameObject input.");
            // The graph continues through output connection 0 only after every connected object
            // has been given a trail.
            yield return Utility.TriggerConnection(savedNode,nodeRunner,0);
        }
        static void ApplyPreset(SpaceWarpSettings s,string preset){
            // With default fields, "Glass shear" gives width .65×.8=.52, refraction 8×1.8=14.4,
            // split 5×.35=1.75 and turns rings off. Any unlisted name, such as the default
            // "Balanced rift", leaves the values unchanged.
            if(preset=="Glass shear"){s.Width*=.80f;s.Refraction*=1.80f;s.Split*=.35f;s.RingAmount=0;}
            else if(preset=="Spatial tear"){s.Width*=1.15f;s.Refraction*=.45f;s.Split*=1.8f;s.RingAmount*=.65f;}
            else if(preset=="Shock cone"){s.Refraction*=.55f;s.Split*=.45f;s.RingAmount=Mathf.Clamp01(s.RingAmount*2f+.08f);s.RingRadius*=1.35f;s.RingInterval*=.75f;}
            else if(preset=="Heavy distortion"){s.Width*=1.30f;s.Refraction*=2.10f;s.Split*=2.10f;s.RingAmount=Mathf.Clamp01(s.RingAmount*1.5f);}
            // Re-clamps the values presets can push past their limits, e.g. "Heavy distortion" on
            // refraction 40 gives 84, which is cut back to 64. `RingAmount` is kept in 0..1 inside
            // the presets themselves, and fields no preset touches are not re-clamped here.
            s.Width=Mathf.Clamp(s.Width,.02f,30);s.Refraction=Mathf.Clamp(s.Refraction,0,64);s.Split=Mathf.Clamp(s.Split,0,64);s.RingRadius=Mathf.Clamp(s.RingRadius,.02f,30);s.RingInterval=Mathf.Clamp(s.RingInterval,.03f,3);
        }
    }
    public class SpaceWarpStopNode : IBehaviorNode
    {
        /// <summary>
        /// Needs no fields; every non-null connected object has its trail stopped by transform
        /// before output 0 fires.
        /// </summary>
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        { foreach(GameObject obj in NodeToolX.Objects(connections,unit)) if(obj!=null) SpaceWarpDriver.StopFor(obj.transform); yield return Utility.TriggerConnection(savedNode,nodeRunner,0); }
    }

    public static class AmbientReg
    {
        /// <summary>
        /// Each array is positional and must have exactly as many entries as the blueprint with
        /// that key has fields, otherwise `AmbientDefaultsPatch` warns and applies none of them.
        /// </summary>
        internal static readonly Dictionary<string, string[]> Defaults = new Dictionary<string, string[]> {
            { "SCREEN_SHAKE", AmbientShake.Defaults },
            { "SCREENFLASH", new[]{"1","1","1","0.85","0","0.035","0.09","1","0.06","Unscaled time"} },
            { "IMPACTFRAME", new[]{"Black and white","1","5","0.5","1","0.025","0.015","0","0.055","0.045","1","0.06","Unscaled time"} },
            { "BLOOMPULSE", new[]{"5","0.9","0.5","0.025","0.03","0.22","Unscaled time"} },
            { "BACKGROUNDDEFOCUS", new[]{"Connected object","10","1","1.2","85","Medium","0.12","0.6","0.25","Unscaled time"} },
            { "SPACEWARPTRAIL", new[]{"2","0.24","0.65","8","5","18","0.06","48","0.12","1.2","0.16","0.18","Respect walls","Game time","Balanced rift"} },
        };

        public static void TryRegister()
        {
            var db = Main.nodeDatabase;
            // Returns without effect if the database is not ready yet. Each add below is guarded
            // by `ContainsKey`, so calling this again later does not duplicate those blueprints.
            if (db == null) return;
            // All blueprints added here share this color and the "ambient" tab.
            Color amber = new Color(.65f, .32f, .5f);
            if (!db.ContainsKey("SCREENFLASH"))
                AlroTecPlugin.Add(db, "SCREENFLASH", "Screen flash", "ambient", amber, new() { NodeBlueprint.ConnectionType.Void, NodeBlueprint.ConnectionType.Unit }, new List<NodeBlueprint.Field> {
                    AlroTecPlugin.Num("Color R",1), AlroTecPlugin.Num("Color G",1), AlroTecPlugin.Num("Color B",1), AlroTecPlugin.Num("Opacity (0 to 1)",.85f),
                    AlroTecPlugin.Num("Attack (s)",0), AlroTecPlugin.Num("Hold (s)",.035f), AlroTecPlugin.Num("Fade out (s)",.09f), AlroTecPlugin.Num("Flash count",1), AlroTecPlugin.Num("Gap between flashes (s)",.06f),
                    AlroTecPlugin.Drop("Time mode", new[]{"Unscaled time","Game time"}) }, typeof(ScreenFlashNode));
            if (!db.ContainsKey("IMPACTFRAME"))
                AlroTecPlugin.Add(db, "IMPACTFRAME", "Impact frame (BW, red, invert)", "ambient", amber, new() { NodeBlueprint.ConnectionType.Void, NodeBlueprint.ConnectionType.Unit }, new List<NodeBlueprint.Field> {
                    AlroTecPlugin.Drop("Style", AmbientX.ImpactStyles), AlroTecPlugin.Num("Strength (0 to 1)",1), AlroTecPlugin.Num("Contrast (BW and red only)",5), AlroTecPlugin.Num("Black threshold (BW and red only)",.5f),
                    AlroTecPlugin.Num("Highlight R (Black and red only)",1), AlroTecPlugin.Num("Highlight G (Black and red only)",.025f), AlroTecPlugin.Num("Highlight B (Black and red only)",.015f),
                    AlroTecPlugin.Num("Attack (s)",0), AlroTecPlugin.Num("Hold (s)",.055f), AlroTecPlugin.Num("Fade out (s)",.045f), AlroTecPlugin.Num("Frame pulse count",1), AlroTecPlugin.Num("Gap between pulses (s)",.06f),
                    AlroTecPlugin.Drop("Time mode", new[]{"Unscaled time","Game time"}) }, typeof(ImpactFrameNode));
            if (!db.ContainsKey("BLOOMPULSE"))
                AlroTecPlugin.Add(db, "BLOOMPULSE", "Bloom pulse", "ambient", amber, new() { NodeBlueprint.ConnectionType.Void, NodeBlueprint.ConnectionType.Unit }, new List<NodeBlueprint.Field> {
                    AlroTecPlugin.Num("Peak intensity",5), AlroTecPlugin.Num("Threshold",.9f), AlroTecPlugin.Num("Soft knee",.5f), AlroTecPlugin.Num("Attack (s)",.025f),
                    AlroTecPlugin.Num("Hold (s)",.03f), AlroTecPlugin.Num("Fade out (s)",.22f), AlroTecPlugin.Drop("Time mode", new[]{"Unscaled time","Game time"}) }, typeof(BloomPulseNode));
            if (!db.ContainsKey("BACKGROUNDDEFOCUS"))
                AlroTecPlugin.Add(db, "BACKGROUNDDEFOCUS", "Background defocus", "ambient", amber, new() { NodeBlueprint.ConnectionType.Void, NodeBlueprint.ConnectionType.Unit, NodeBlueprint.ConnectionType.TargetObjectInput }, new List<NodeBlueprint.Field> {
                    AlroTecPlugin.Drop("Focus on", new[]{"Connected object","Caster","Manual distance"}), AlroTecPlugin.Num("Manual or fallback focus distance (m)",10), AlroTecPlugin.Num("Strength (0 to 1)",1),
                    AlroTecPlugin.Num("Aperture (smaller = more blur)",1.2f), AlroTecPlugin.Num("Focal length (mm, larger = more blur)",85), AlroTecPlugin.Drop("Blur size", new[]{"Medium","Small","Large","Very large"}), AlroTecPlugin.Num("Attack (s)",.12f), AlroTecPlugin.Num("Hold (s)",.6f), AlroTecPlugin.Num("Fade out (s)",.25f),
                    AlroTecPlugin.Drop("Time mode", new[]{"Unscaled time","Game time"}) }, typeof(BackgroundDefocusNode));
            if (!db.ContainsKey("SPACEWARPTRAIL"))
                AlroTecPlugin.Add(db, "SPACEWARPTRAIL", "Space distortion trail", "ambient", amber, new(){NodeBlueprint.ConnectionType.Void,NodeBlueprint.ConnectionType.Unit,NodeBlueprint.ConnectionType.TargetObjectInput,NodeBlueprint.ConnectionType.ParentObject}, new List<NodeBlueprint.Field>{
                    AlroTecPlugin.Num("Follow duration (s, 0 = until stopped)",2), AlroTecPlugin.Num("Trail life (s)",.24f), AlroTecPlugin.Num("Width (m)",.65f), AlroTecPlugin.Num("Refraction (pixels)",8), AlroTecPlugin.Num("Space split (pixels)",5), AlroTecPlugin.Num("Ripple speed",18), AlroTecPlugin.Num("Sample spacing (m)",.06f), AlroTecPlugin.Num("Max samples (8 to 64)",48), AlroTecPlugin.Num("Shock ring amount (0 = off)",.12f), AlroTecPlugin.Num("Shock ring radius (m)",1.2f), AlroTecPlugin.Num("Shock ring life (s)",.16f), AlroTecPlugin.Num("Shock ring interval (s)",.18f), AlroTecPlugin.Drop("Visibility", new[]{"Respect walls","Always visible"}), AlroTecPlugin.Drop("Time mode",new[]{"Game time","Unscaled time"}), AlroTecPlugin.Drop("Warp preset", AmbientX.WarpPresets) }, typeof(SpaceWarpTrailNode));
            // The stop blueprint is registered with an empty field list and has no entry in
            // `Defaults`.
            var stopFields=new List<NodeBlueprint.Field>();
            if (!db.ContainsKey("SPACEWARPSTOP")) AlroTecPlugin.Add(db,"SPACEWARPSTOP","Stop space distortion trail","ambient",amber,new(){NodeBlueprint.ConnectionType.Void,NodeBlueprint.ConnectionType.Unit,NodeBlueprint.ConnectionType.TargetObjectInput},stopFields,typeof(SpaceWarpStopNode));
            AmbientSoundReg.TryRegister();
            AmbientShake.Register();
            // Moves existing blueprints with these keys into the ambient tab; keys that are absent
            // or map to null are skipped.
            foreach (string key in new[] { "TIMECONTROL", "TIMEEXEMPT", "SCREENDIM", "BLOOMCONTROL" })
                if (db.TryGetValue(key, out NodeBlueprint bp) && bp != null) bp.tab = "ambient";
            AmbientX.Info("Registered ambient: space refraction + path split + subtle rings, flash, impact frame, bloom pulse, defocus; time and dim moved.");
        }
    }

    [HarmonyPatch(typeof(NodeBlueprint), "Spawn")]
    public static class AmbientDefaultsPatch
    {
        /// <summary>
        /// Runs after `Spawn` returns and acts only on keys listed in `AmbientReg.Defaults`.
        /// </summary>
        static void Postfix(NodeBlueprint __instance, Node __result)
        {
            if (__result == null || __instance.key == null || !AmbientReg.Defaults.TryGetValue(__instance.key, out string[] vals)) return;
            // A count mismatch leaves every field at whatever `Spawn` produced rather than filling
            // some of them.
            if (__instance.fields.Count != vals.Length) { AmbientX.Warn("Defaults field count mismatch: " + __instance.key); return; }
            for (int i = 0; i < vals.Length; i++) NodeFieldDefaults.Set(__result, i, vals[i]);
        }
    }

    internal struct AmbientEnvelope
    {
        internal float Attack, Hold, Release, Gap;
        internal int Count;
        internal string TimeMode;
        /// <summary>
        /// `Span` is floored at .001 so the modulo and cycle math in `Weight` never work with a
        /// zero-length cycle.
        /// </summary>
        internal float Span => Mathf.Max(.001f, Attack + Hold + Release);
        /// <summary>
        /// Screen flash defaults (attack 0, hold .035, release .09) give span .125; one pulse lasts
        /// .125, and two pulses with gap .06 last .125×2+.06=.31. With `Count` 0 the duration is
        /// negative, so `Weight` returns 0 for every age.
        /// </summary>
        internal float Duration => Span * Count + Gap * (Count - 1);
        internal float Weight(float age)
        {
            if (age < 0 || age >= Duration) return 0;
            // `ph` is the time into the current pulse cycle; the part past `Span` is the silent
            // gap.
            float ph = age % (Span + Gap);
            if (ph >= Span) return 0;
            // Attack ramps 0 to 1 with a smoothstep curve; zero attack skips straight to hold.
            if (Attack > 0 && ph < Attack) return Mathf.SmoothStep(0, 1, ph / Attack);
            ph -= Attack;
            // A non-positive release holds full weight to the end of the span. Otherwise, with the
            // flash defaults at ph=.1, (.1−.035)/.09≈.72 gives smoothstep≈.81, so the weight is
            // about .19.
            if (ph < Hold || Release <= 0) return 1;
            return 1 - Mathf.SmoothStep(0, 1, (ph - Hold) / Release);
        }
    }

    internal abstract class AmbientPulse
    {
        internal AmbientEnvelope Envelope;
        internal float Birth;
        internal int BirthFrame;
        /// <summary>
        /// On the frame the pulse was created, its age is forced to 0 whatever the clock reads, so
        /// the first frame starts at the beginning of the envelope. After that, age is measured on
        /// the clock chosen by `TimeMode` and never goes negative.
        /// </summary>
        internal float Age => Time.frameCount == BirthFrame ? 0 : Mathf.Max(0, EffectObjectX.Now(Envelope.TimeMode) - Birth);
        internal float Weight => Envelope.Weight(Age);
        internal bool Expired => Age >= Envelope.Duration;
        /// <summary>
        /// A no-op by default; only pulses that own resources override it.
        /// </summary>
        internal virtual void Dispose() { }
    }

    internal sealed class FlashPulse : AmbientPulse { internal Color Color; }

    internal sealed class BloomPulse : AmbientPulse { internal float Intensity, Threshold, Knee; }

    internal sealed class FocusPulse : AmbientPulse
    {
        internal Transform Target;
        internal float Distance, Strength, Aperture, FocalLength;
        internal KernelSize Kernel;
    }

    internal sealed class ImpactPulse : AmbientPulse
    {
        internal float Strength;
        internal Texture2D Lut;

        internal override void Dispose()
        {
            // The texture is destroyed and the reference cleared, so a second call does nothing.
            if (Lut != null) UnityEngine.Object.Destroy(Lut);
            Lut = null;
        }

        internal void BuildLut(string style, float contrast, float threshold, Color tint)
        {
            // One entry for each of 32 levels of red, green and blue, 32768 colors in all.
            var c = new Color[32 * 32 * 32];
            for (int b = 0; b < 32; b++)
                for (int g = 0; g < 32; g++)
                    for (int r = 0; r < 32; r++)
                    {
                        Color src = new Color(r / 31f, g / 31f, b / 31f, 1);
                        // Rec. 709 luminance weights.
                        float lum = .2126f * src.r + .7152f * src.g + .0722f * src.b;
                        // With threshold .5 and contrast 5, luminance .6 maps to 1, .5 to .5 and
                        // .4 to 0, so contrast sets how sharp the black/white cut is.
                        float ink = Mathf.SmoothStep(0, 1, Mathf.Clamp01((lum - threshold) * contrast + .5f));
                        Color o;
                        // Style names not listed here, including "Black and white", fall through
                        // to plain grayscale ink.
                        if (style == "Inverted colors") o = new Color(1 - src.r, 1 - src.g, 1 - src.b, 1);
                        else if (style == "Black and red") o = new Color(Mathf.Lerp(.015f, 1f, ink) * Mathf.Max(.25f, tint.r), ink * tint.g, ink * tint.b, 1);
                        else if (style == "Inverted black and white") o = new Color(1 - ink, 1 - ink, 1 - ink, 1);
                        else o = new Color(ink, ink, ink, 1);
                        // Green picks the row, blue picks a 32-pixel slice along the row, and red
                        // the pixel within it, matching the 1024×32 strip layout below.
                        c[g * 32 * 32 + b * 32 + r] = o;
                    }
            // The final constructor argument makes the texture linear rather than sRGB, and
            // mipmaps are off; clamped bilinear sampling keeps lookups from wrapping between
            // slices.
            Lut = new Texture2D(32 * 32, 32, TextureFormat.RGBA32, false, true) { name = "TORLELIN Ambient impact LUT", hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            // `Apply(false, true)` uploads without mipmaps and frees the CPU copy, so the pixels
            // cannot be read back or edited afterward.
            Lut.SetPixels(c); Lut.Apply(false, true);
        }
    }
}
