/*
 * Replaces a material's 2D colour textures with grayscale copies and can put the originals back.
 * It also turns colours and particle gradients gray by keeping each colour's brightest channel. On
 * the first Prepare that finds a texture, the originals are recorded and each copy is leased from
 * NeutralTextureCache, with CopyNeutral as the builder. Later Prepare calls only reapply those
 * leased copies. Original and DetachCopiedTextures swap the recorded originals back, and Dispose
 * releases every lease and empties both maps, so the next Prepare rebuilds from scratch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlroTec
{
    internal sealed class EffectColorSource
    {
        /// <summary>
        /// Original texture per shader property, recorded even when no copy could be made for it.
        /// </summary>
        readonly Dictionary<string, Texture> _original =
            new Dictionary<string, Texture>();
        /// <summary>
        /// Leased grayscale copy per property; its keys are always a subset of the keys in
        /// _original.
        /// </summary>
        readonly Dictionary<string, NeutralTextureCache.Lease> _copies =
            new Dictionary<string, NeutralTextureCache.Lease>();

        internal void Prepare(Material material)
        {
            // Once any original is recorded, the material is not rescanned. Only the properties
            // that got a copy are reassigned, and any material passed in receives those same
            // copies.
            if (_original.Count > 0)
            {
                foreach (KeyValuePair<string, NeutralTextureCache.Lease> pair in _copies)
                    if (material.HasProperty(pair.Key))
                        material.SetTexture(pair.Key, pair.Value.Texture);
                return;
            }
            string[] properties = { "_MainTex", "_BaseMap", "_EmissionMap" };
            foreach (string name in properties)
            {
                if (!material.HasProperty(name)) continue;
                Texture texture = material.GetTexture(name);
                // Null textures and non-2D textures such as cubemaps, arrays or 3D textures are
                // left untouched.
                if (texture == null
                    || texture.dimension != UnityEngine.Rendering.TextureDimension.Tex2D)
                    continue;
                _original[name] = texture;
                NeutralTextureCache.Lease copy =
                    NeutralTextureCache.Acquire(texture, CopyNeutral);
                // A null lease leaves the slot on its original texture, while the original stays
                // recorded.
                if (copy != null)
                {
                    material.SetTexture(name, copy.Texture);
                    _copies[name] = copy;
                }
            }
        }

        internal void Original(Material material)
        {
            foreach (KeyValuePair<string, Texture> pair in _original)
                if (material.HasProperty(pair.Key)) material.SetTexture(pair.Key, pair.Value);
        }

        internal bool DetachCopiedTextures(Material material)
        {
            bool changed = false;
            foreach (KeyValuePair<string, NeutralTextureCache.Lease> pair in _copies)
            {
                // A slot is skipped when something else has since replaced the copy, so that newer
                // assignment is kept. The method returns true if any slot was restored.
                if (!material.HasProperty(pair.Key)
                    || material.GetTexture(pair.Key) != pair.Value.Texture) continue;
                material.SetTexture(pair.Key, _original[pair.Key]);
                changed = true;
            }
            return changed;
        }

        internal void Dispose()
        {
            // Leases are released before the maps are cleared, so calling Original after Dispose
            // does nothing.
            foreach (NeutralTextureCache.Lease copy in _copies.Values) copy.Dispose();
            _copies.Clear();
            _original.Clear();
        }

        static Texture2D CopyNeutral(Texture source)
        {
            RenderTexture oldTarget = RenderTexture.active;
            RenderTexture target = null;
            Texture2D copy = null;
            try
            {
                // Each side is capped at 2048, and Blit scales a larger source into the smaller
                // target: 4096x1024 becomes 2048x1024.
                int width = Mathf.Min(2048, source.width);
                int height = Mathf.Min(2048, source.height);
                target = RenderTexture.GetTemporary(width, height, 0,
                    RenderTextureFormat.ARGB32);
                Graphics.Blit(source, target);
                // ReadPixels reads from the active render target, so the temporary target must be
                // made active first. The finally block restores the previous target.
                RenderTexture.active = target;
                copy = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    name = source.name + " [TORLELIN neutral hue]",
                    hideFlags = HideFlags.HideAndDontSave | HideFlags.NotEditable,
                    wrapMode = source.wrapMode,
                    filterMode = source.filterMode,
                    anisoLevel = source.anisoLevel
                };
                copy.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                Color32[] pixels = copy.GetPixels32();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color32 pixel = pixels[i];
                    // Each pixel becomes gray at its brightest channel and keeps its alpha, so
                    // (200, 50, 100, 255) becomes (200, 200, 200, 255).
                    byte value = Math.Max(pixel.r, Math.Max(pixel.g, pixel.b));
                    pixels[i] = new Color32(value, value, value, pixel.a);
                }
                copy.SetPixels32(pixels);
                // No mipmaps are generated, and the CPU-side pixel copy is released, so the
                // texture can't be read back afterwards.
                copy.Apply(false, true);
                return copy;
            }
            catch (Exception e)
            {
                // On failure the partial copy is destroyed and null is returned, which Prepare
                // treats as no copy.
                if (copy != null) UnityEngine.Object.Destroy(copy);
                EffectObjectX.Warn("Texture recoloring unavailable for " + source.name
                    + ": " + e.Message);
                return null;
            }
            finally
            {
                RenderTexture.active = oldTarget;
                if (target != null) RenderTexture.ReleaseTemporary(target);
            }
        }

        internal static Color Neutral(Color color)
        {
            // Uses the same rule as the pixel loop: (0.2, 0.6, 0.4, 0.5) becomes (0.6, 0.6, 0.6,
            // 0.5).
            float value = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
            return new Color(value, value, value, color.a);
        }

        internal static ParticleSystem.MinMaxGradient Neutral(
            ParticleSystem.MinMaxGradient input)
        {
            // The struct is copied, so fields unused by the current mode pass through unchanged.
            // RandomColor draws from the gradient field, so it is handled like Gradient.
            ParticleSystem.MinMaxGradient output = input;
            switch (input.mode)
            {
                case ParticleSystemGradientMode.Color:
                    output.color = Neutral(input.color); break;
                case ParticleSystemGradientMode.TwoColors:
                    output.colorMin = Neutral(input.colorMin);
                    output.colorMax = Neutral(input.colorMax); break;
                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.RandomColor:
                    output.gradient = Neutral(input.gradient); break;
                case ParticleSystemGradientMode.TwoGradients:
                    output.gradientMin = Neutral(input.gradientMin);
                    output.gradientMax = Neutral(input.gradientMax); break;
            }
            return output;
        }

        static Gradient Neutral(Gradient input)
        {
            if (input == null) return null;
            // The key copies are edited and written into a new Gradient with the same mode and
            // alpha keys, so the input gradient is not changed. A null gradient stays null.
            GradientColorKey[] keys = input.colorKeys;
            for (int i = 0; i < keys.Length; i++) keys[i].color = Neutral(keys[i].color);
            Gradient output = new Gradient { mode = input.mode };
            output.SetKeys(keys, input.alphaKeys);
            return output;
        }
    }
}
