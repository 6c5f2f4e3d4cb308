/*
 * Holds the shared constants for beams: option strings that serve as both choice values and
 * visible labels, the arrays that list each option set, two Unity shader names, and the size of
 * generated textures. BeamTex compares pattern and tint names against these exact strings and
 * builds its cache keys from them. Editing a label therefore changes both the matching and the
 * keys.
 */
using System;
using UnityEngine;

namespace AlroTec
{
    public static class BeamX
    {
        public const string KeyBeam     = "BEAM";

        // Enum value names, also used as visible text.
        public const string AtConnected      = "Connected object";
        public const string AtMe             = "Me";
        public const string AtMainTarget     = "My main target";
        public const string DirFacing        = "My facing";
        public const string DirTarget        = "Toward my target";
        public const string DirConnectedFwd  = "Connected object's forward";
        public const string DirUnit          = "Toward connected unit";
        public const string Follow           = "Track direction";
        public const string Lock             = "Lock direction at spawn";
        public const string External         = "External transform control";
        public const string PatRainbow       = "Rainbow bands";
        public const string PatStripes       = "Vertical stripes";
        public const string PatPlasma        = "Plasma (noise)";
        public const string PatVeins         = "Veins";
        public const string PatPlain         = "Plain white";
        public const string PatEnergy        = "Soft energy (editable color)";
        public const string PatFlow          = "Continuous hue flow";
        public const string PatStreak        = "Energy streaks (editable color)";
        public const string PatFlowStreak    = "Continuous hue streaks";
        public const string ShapeFlare       = "Flare near origin";
        public const string ShapeCylinder    = "Cylinder (legacy)";
        public const string BlendGlow        = "Glow (additive)";
        public const string BlendMetal       = "Metallic (see-through)";
        public const string TintUniform      = "Uniform (same all around)";
        public const string TintTwo          = "Two-tone (opposite sides)";
        public const string TintFour         = "Four-tone (up/right/down/left)";
        public const string TintRainbow      = "Rainbow around";
        /// <summary>
        /// Unity's built-in legacy particle shaders. The additive one only adds light, while
        /// premultiplied alpha blending can also darken what lies behind it.
        /// </summary>
        public const string ShaderGlow       = "Legacy Shaders/Particles/Additive (Soft)";
        public const string ShaderMetal      = "Legacy Shaders/Particles/Alpha Blended Premultiply";

        // Option lists.
        public static readonly string[] Attach    = { AtConnected, AtMe, AtMainTarget };
        public static readonly string[] Dirs      = { DirFacing, DirTarget, DirConnectedFwd, DirUnit };
        public static readonly string[] AimModes  = { Follow, Lock, External };
        /// <summary>
        /// BeamTex gives the plain pattern its opaque-white default. Energy and flow share one soft
        /// grey texture, as do the two streak patterns.
        /// </summary>
        public static readonly string[] Patterns  = { PatRainbow, PatStripes, PatPlasma, PatVeins, PatPlain, PatEnergy, PatFlow, PatStreak, PatFlowStreak };
        public static readonly string[] Shapes    = { ShapeFlare, ShapeCylinder };
        public static readonly string[] Blends    = { BlendGlow, BlendMetal };
        /// <summary>
        /// Uniform adds no angular hue offset in BeamTex. The other three add the offsets from
        /// AngularHueShift.
        /// </summary>
        public static readonly string[] Tints     = { TintUniform, TintTwo, TintFour, TintRainbow };

        // Generated beam textures: width x height(length).
        public const int TexW = 64;
        /// <summary>
        /// Width runs around the beam and height runs along it. At 4 bytes per pixel, each texture
        /// is 64 × 256 × 4 = 65,536 bytes, so 32 cached textures take about 2 MiB.
        /// </summary>
        public const int TexH = 256;
    }
}
