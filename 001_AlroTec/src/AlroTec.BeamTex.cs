/*
 * Builds and shares procedural RGBA beam textures, one for each combination of pattern, tint mode,
 * tint strength and tint hue. Get snaps the numeric inputs to steps and looks the combination up
 * in a string-keyed cache. On a miss, Build paints a new texture: it runs one pattern function per
 * pixel, then shifts or blends the hue by the tint settings. Each Get adds one use to a count for
 * that texture and Release takes one away. Trim runs after both and destroys only cached textures
 * that have no uses left.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AlroTec
{
    // Procedural beam textures: a pattern with transparency, and an
    // optional tint applied along it. Generated once per style.
    internal static class BeamTex
    {
        // Shared and reference-counted per style combination.
        private static readonly Dictionary<string, Texture2D> _cache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Counts outstanding Get calls for each texture. An entry is removed instead of reaching
        /// zero, and that absence is what lets Trim evict the texture.
        /// </summary>
        private static readonly Dictionary<Texture2D, int> _users = new Dictionary<Texture2D, int>();

        public static Texture2D Get(string pattern, string tint, float tintStrength, float tintHue)
        {
            // Snapping strength to sixteenths and hue to twenty-fourths lets nearby requests share
            // a texture. Strength 0.7 becomes 11/16 = 0.6875, and hue 1.3 wraps to 0.3 and becomes
            // 7/24.
            tintStrength = Mathf.Round(Mathf.Clamp01(tintStrength) * 16f) / 16f;
            tintHue = Mathf.Round(Mathf.Repeat(tintHue, 1f) * 24f) / 24f;
            // The key holds the step numbers, 11 and 7 in that example. Null names are keyed as
            // the plain pattern and the uniform tint. Hue 0.99 rounds to 1, which wraps to step 0
            // and so shares the key of hue 0.
            string key = (pattern ?? BeamX.PatPlain) + "|" + (tint ?? BeamX.TintUniform) + "|" +
                         Mathf.RoundToInt(Mathf.Clamp01(tintStrength) * 16f) + "|" +
                         Mathf.RoundToInt(Mathf.Repeat(tintHue, 1f) * 24f);
            Texture2D cached;
            // The null test also catches entries whose texture Unity has already destroyed. Those
            // are rebuilt and overwrite the old entry.
            if (_cache.TryGetValue(key, out cached) && cached != null)
            {
                Retain(cached);
                return cached;
            }
            // Build gets the snapped values, so the pixels match the key rather than the caller's
            // raw numbers.
            cached = Build(pattern, tint, tintStrength, tintHue);
            _cache[key] = cached;
            Retain(cached);
            // The texture is retained before trimming, so this call never evicts the texture it
            // returns.
            Trim();
            return cached;
        }

        private static void Retain(Texture2D tex)
        {
            int n;
            _users.TryGetValue(tex, out n);
            _users[tex] = n + 1;
        }

        // Call when a user of the texture goes away (beam removed).
        public static void Release(Texture2D tex)
        {
            if (tex == null) return;
            int n;
            // Textures that are not counted are ignored, so extra releases cannot push a count
            // below zero. Releasing never destroys a texture; it stays cached until Trim needs the
            // room.
            if (_users.TryGetValue(tex, out n))
            {
                if (n <= 1) _users.Remove(tex);
                else _users[tex] = n - 1;
            }
            Trim();
        }

        // Bounded cache: evicts unreferenced entries only, never a texture a
        // live beam is using.
        private static void Trim()
        {
            const int Max = 32;
            // If every entry is still in use, the cache stays above 32.
            if (_cache.Count <= Max) return;
            List<string> unreferenced = new List<string>();
            foreach (KeyValuePair<string, Texture2D> kv in _cache)
                if (kv.Value == null || !_users.ContainsKey(kv.Value))
                    unreferenced.Add(kv.Key);
            foreach (string key in unreferenced)
            {
                // Eviction stops once the count is back to 32, in whatever order the dictionary
                // enumerates.
                if (_cache.Count <= Max) break;
                Texture2D tex = _cache[key];
                _cache.Remove(key);
                if (tex != null) UnityEngine.Object.Destroy(tex);
            }
        }

        // Hue offset at angle u (0..1 around the beam), per mode.
        private static float AngularHueShift(float u, string mode)
        {
            if (mode == BeamX.TintTwo)
                return 0.25f * (1f - Mathf.Cos(u * Mathf.PI * 2f)); // 0 at one side, .5 on the opposite side
            // Splits the circumference into quarters with offsets 0, 0.25, 0.5 and 0.75. For
            // example, u = 0.6 gives floor(2.4) = 2, which is an offset of 0.5.
            if (mode == BeamX.TintFour)
                return Mathf.Min(3, Mathf.FloorToInt(Mathf.Repeat(u, 1f) * 4f)) * 0.25f;
            // Gives one full hue cycle around the beam. Uniform and any unknown name get no
            // offset.
            if (mode == BeamX.TintRainbow)
                return u;
            return 0f;
        }

        private static Texture2D Build(string pattern, string tint, float tintStrength, float tintHue)
        {
            int w = BeamX.TexW, h = BeamX.TexH;
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            // Repeat wrapping makes the pattern tile when texture coordinates run past 0..1.
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Bilinear;
            Color[] px = new Color[w * h];

            for (int y = 0; y < h; y++)
            {
                float v = (float)y / (h - 1); // 0 at the origin end -> 1 at the far end
                for (int x = 0; x < w; x++)
                {
                    float u = (float)x / (w - 1); // 0..1 around the beam
                    Color c;
                    switch (pattern)
                    {
                        case BeamX.PatRainbow:      c = RainbowBand(v); break;
                        case BeamX.PatStripes:      c = Stripe(u, v); break;
                        case BeamX.PatPlasma:       c = Plasma(u, v); break;
                        case BeamX.PatEnergy:
                        case BeamX.PatFlow:
                            // Opaque grey with brightness between 0.82 and 1. All of the color
                            // comes from the tint step below.
                            float soft = 0.82f + 0.18f * Mathf.PerlinNoise(u * 4f, v * 8f);
                            c = new Color(soft, soft, soft, 1f);
                            break;
                        case BeamX.PatStreak:
                        case BeamX.PatFlowStreak:
                            float streaks = Mathf.PerlinNoise(u * 24f + 0.4f * Mathf.Sin(v * 6f), v * 2.5f);
                            // Noise between 0.28 and 0.72 is stretched to 0..1, and squaring it
                            // keeps gaps nearly clear. Noise 0.5 gives 0.5, so alpha is 0.08 +
                            // 0.92 × 0.25 = 0.31.
                            streaks = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((streaks - 0.28f) / 0.44f));
                            c = new Color(1f, 1f, 1f, 0.08f + 0.92f * streaks * streaks);
                            break;
                        case BeamX.PatVeins:        c = Veins(u, v); break;
                        default:                    c = Color.white; break;
                    }

                    // Alpha is saved because HSVToRGB returns opaque colors.
                    float a = c.a;

                    // Tint the pattern's own colors, then apply the tint alone to
                    // structural edges where the pattern itself has no color. The
                    // mode adds a repeating hue shift around the beam.
                    Color.RGBToHSV(c, out float pattH, out float pattS, out float pattV);
                    float ha = AngularHueShift(u, tint);
                    // Grey pixels have no hue to rotate, so they are blended toward a saturated
                    // tint at the pattern's brightness. With strength 0.5 on white, two-tone mode
                    // at u = 0.5 and hue 0, the target is cyan and the result is (0.5, 1, 1).
                    if (tint != BeamX.TintUniform && pattS < 0.01f)
                    {
                        c = Color.Lerp(c, Color.HSVToRGB(Mathf.Repeat(tintHue + ha, 1f), 1f, pattV), tintStrength);
                    }
                    else
                    {
                        // Only the hue is rotated, so a grey pixel in uniform mode stays grey.
                        c = Color.HSVToRGB(Mathf.Repeat(pattH + tintHue + ha * tintStrength, 1f), pattS, pattV);
                    }
                    c.a = a;

                    px[y * w + x] = c;
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        // --- pattern functions (color and transparency, 0..1) --------------

        private static Color RainbowBand(float v)
        {
            const int bands = 8;
            float x = v * bands;
            int i = Mathf.FloorToInt(x);
            float f = x - i;
            // At v = 1, x is 8, which would be a ninth band, so it is folded into the last band.
            if (i >= bands) i = bands - 1;
            Color c = Hue((i % bands) / (float)bands);
            c.a = 1f;
            // Thin dark separators at band edges.
            float edge = Mathf.Min(f, 1f - f);
            // Brightness is 0.35 at a band edge and reaches 1 at 0.14 of a band width away. For f
            // = 0.07, t is 0.5 and sep is 0.675.
            float sep = Mathf.SmoothStep(0.35f, 1f, Mathf.Clamp01(edge / 0.14f));
            c.r *= sep; c.g *= sep; c.b *= sep;
            return c;
        }

        private static Color Stripe(float u, float v)
        {
            // Gives twelve ridges around the beam, and sin is zero at both u = 0 and u = 1, so the
            // seam matches. A fade from 0.5 to 1 cycles three times along the length.
            float s = Mathf.Abs(Mathf.Sin(u * Mathf.PI * 12f));
            float fade = 0.75f + 0.25f * Mathf.Sin(v * Mathf.PI * 6f);
            float val = (0.35f + 0.65f * s) * fade;
            return new Color(val, val, val, 1f);
        }

        private static Color Plasma(float u, float v)
        {
            float n1 = Mathf.PerlinNoise(u * 7f, v * 14f);
            float n2 = Mathf.PerlinNoise(u * 23f + 5f, v * 41f + 9f);
            float val = Mathf.Clamp01(n1 * 0.7f + n2 * 0.45f);
            // Force some clearly dark areas.
            val = Mathf.SmoothStep(0.25f, 0.95f, val);
            return new Color(val, val, val, 1f);
        }

        private static Color Veins(float u, float v)
        {
            // Sharp-ridged ("billow inverted") noise gives branching vein lines.
            float n1 = Mathf.PerlinNoise(u * 5f, v * 9f);
            float n2 = Mathf.PerlinNoise(u * 11f + 3f, v * 17f + 7f);
            float ridge = Mathf.Abs(n1 - n2);
            // Bright only where both noises nearly agree. A difference of about 0.24 already gives
            // zero.
            float val = Mathf.Clamp01(1f - ridge * 4.2f);
            val = Mathf.Pow(val, 1.6f);
            return new Color(val, val, val, 1f);
        }

        // Hue (0..1) -> saturated RGB.
        private static Color Hue(float h)
        {
            h = Mathf.Repeat(h, 1f);
            // Hue 0 gives red, 1/3 gives green and 2/3 gives blue, so the rainbow bands step by
            // 1/8 of the wheel.
            float r = Mathf.Clamp01(Mathf.Abs(h * 6f - 3f) - 1f);
            float g = Mathf.Clamp01(2f - Mathf.Abs(h * 6f - 2f));
            float b = Mathf.Clamp01(2f - Mathf.Abs(h * 6f - 4f));
            return new Color(r, g, b, 1f);
        }
    }
}
