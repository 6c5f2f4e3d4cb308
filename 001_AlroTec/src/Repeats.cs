/*
 * Small motion helpers. MotionGroup bundles a target with its unit, reference body and transform,
 * and MotionMath supplies a time envelope and a smoothing factor that does not depend on frame
 * rate.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Unity.Entities;
using Unity.Profiling;
using Landfall;


namespace AlroTec
{
    internal sealed class MotionGroup
    {
        internal GameObject Target; internal Unit Unit; internal Rigidbody Reference; internal Rigidbody[] Bodies; internal Transform Transform;
        internal Vector3 Position { get { return Reference != null ? Reference.position : Transform.position; } }
        internal bool Valid { get { return Target != null && Transform != null && (Unit == null || Unit.data == null || !Unit.data.Dead); } }
    }

    internal static class MotionMath
    {
        /// <summary>
        /// Progress p is clamped to 0..1. Ease in returns p², Ease out returns (1 - p)², Ease in
        /// and out returns sin(πp), peaking at 1 when p = 0.5. Any other curve, or a non-positive
        /// duration, gives 1.
        /// </summary>
        internal static float Envelope(string curve, float elapsed, float duration)
        {
            if (duration <= 0f) return 1f; float p = Math.Max(0f, Math.Min(1f, elapsed / duration));
            if (curve == "Ease in") return p * p; if (curve == "Ease out") return (1f - p) * (1f - p);
            if (curve == "Ease in and out") return (float)Math.Sin(Math.PI * p); return 1f;
        }
        /// <summary>
        /// Returns the fraction to close this frame, 1 - e^(-dt/seconds). Example: seconds 0.1 and
        /// dt 0.1 gives about 0.63. Zero or negative seconds snaps fully with 1.
        /// </summary>
        internal static float Response(float seconds, float deltaTime)
        { return seconds <= 0f ? 1f : 1f - (float)Math.Exp(-Math.Max(0f, deltaTime) / seconds); }
    }
}
