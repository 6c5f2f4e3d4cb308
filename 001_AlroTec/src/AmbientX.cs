/*
 * Defines screen-effect behaviour nodes and their shared helpers. Each node reads its fields by
 * index through X.Num and X.Get with a default, clamps numbers with AmbientX.Clamp, and builds a
 * timing envelope with AmbientX.Envelope. Everything is passed to the AmbientRuntime instance
 * returned by Ensure. The node does not yield on the effect; after that call returns, it triggers
 * output connection 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace AlroTec
{
    internal static class AmbientX
    {
        /// <summary>
        /// Node keys and the tab name for these nodes. The style and preset strings below are the
        /// option texts offered for those fields.
        /// </summary>
        internal const string Tab = "ambient", Flash = "SCREENFLASH", Impact = "IMPACTFRAME", Bloom = "BLOOMPULSE";
        internal const string Focus = "BACKGROUNDDEFOCUS", Warp = "SPACEWARPTRAIL", StopWarp = "SPACEWARPSTOP";
        internal const string BW = "Black and white", InverseBW = "Inverted black and white", Red = "Black and red", Inverse = "Inverted colors";
        internal const string WarpBalanced = "Balanced rift", WarpGlass = "Glass shear", WarpTear = "Spatial tear", WarpShock = "Shock cone", WarpHeavy = "Heavy distortion";
        internal static readonly string[] WarpPresets = { WarpBalanced, WarpGlass, WarpTear, WarpShock, WarpHeavy };
        internal static readonly string[] ImpactStyles = { BW, InverseBW, Red, Inverse };
        internal static float Clamp(float value, float fallback, float min, float max)
        {
            // The value first goes through EffectObjectX.Finite with the fallback, then is held to
            // the range from min to max.
            return Mathf.Clamp(EffectObjectX.Finite(value, fallback), min, max);
        }
        internal static void Warn(string value)
        {
            if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(Ambient) " + value);
        }
        internal static void Info(string value)
        {
            if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogInfo("(Ambient) " + value);
        }
        internal static AmbientEnvelope Envelope(float attack, float hold, float release, string time, float count = 1, float gap = 0)
        {
            // Count is clamped to 1–12 and then rounded, so 3.6 becomes 4 and 0 becomes 1. Attack,
            // hold, release and gap are clamped to 0–30, with hold falling back to 0.05 and
            // release to 0.1.
            return new AmbientEnvelope { Attack = Clamp(attack, 0, 0, 30), Hold = Clamp(hold, .05f, 0, 30), Release = Clamp(release, .1f, 0, 30),
                TimeMode = time, Count = Mathf.RoundToInt(Clamp(count, 1, 1, 12)), Gap = Clamp(gap, 0, 0, 30) };
        }
    }

    public class ScreenFlashNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            // Fields 0–3 are red, green, blue and alpha in 0–1, defaulting to white at 0.85 alpha.
            // Fields 4–9 are attack, hold, release, count, gap and time mode.
            Color color = new Color(AmbientX.Clamp(X.Num(fields,0,1),1,0,1), AmbientX.Clamp(X.Num(fields,1,1),1,0,1), AmbientX.Clamp(X.Num(fields,2,1),1,0,1), AmbientX.Clamp(X.Num(fields,3,.85f),.85f,0,1));
            AmbientRuntime.Ensure().Flash(color, AmbientX.Envelope(X.Num(fields,4,0),X.Num(fields,5,.035f),X.Num(fields,6,.09f),X.Get(fields,9,"Unscaled time"),X.Num(fields,7,1),X.Num(fields,8,.06f)));
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    public class ImpactFrameNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            // Field 0 picks one of ImpactStyles, and two clamped numbers follow (1–24 with default
            // 5; 0.05–0.95 with default 0.5). Fields 4–6 give a colour defaulting to (1, 0.025,
            // 0.015), and fields 7–12 form the envelope in ScreenFlash's order.
            AmbientRuntime.Ensure().Impact(X.Get(fields,0,AmbientX.BW), AmbientX.Clamp(X.Num(fields,1,1),1,0,1), AmbientX.Clamp(X.Num(fields,2,5),5,1,24),
                AmbientX.Clamp(X.Num(fields,3,.5f),.5f,.05f,.95f), new Color(AmbientX.Clamp(X.Num(fields,4,1),1,0,1),AmbientX.Clamp(X.Num(fields,5,.025f),.025f,0,1),AmbientX.Clamp(X.Num(fields,6,.015f),.015f,0,1)),
                AmbientX.Envelope(X.Num(fields,7,0),X.Num(fields,8,.055f),X.Num(fields,9,.045f),X.Get(fields,12,"Unscaled time"),X.Num(fields,10,1),X.Num(fields,11,.06f)));
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    public class BloomPulseNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            // No count or gap field is read, so the envelope uses its defaults of one pulse and no
            // gap.
            AmbientRuntime.Ensure().PulseBloom(AmbientX.Clamp(X.Num(fields,0,5),5,0,100), AmbientX.Clamp(X.Num(fields,1,.9f),.9f,0,10),
                AmbientX.Clamp(X.Num(fields,2,.5f),.5f,0,1), AmbientX.Envelope(X.Num(fields,3,.025f),X.Num(fields,4,.03f),X.Num(fields,5,.22f),X.Get(fields,6,"Unscaled time")));
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    public class BackgroundDefocusNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            string source = X.Get(fields,0,"Connected object");
            Transform target = null;
            // "Connected object" takes the first non-null object from the connections. If none is
            // found, or for any source other than "Manual distance", the unit's torso or else its
            // transform is used.
            if (source == "Connected object")
                foreach (GameObject value in NodeToolX.Objects(connections, unit)) if (value != null) { target = value.transform; break; }
            if (target == null && source != "Manual distance" && unit != null)
                target = unit.data != null && unit.data.torso != null ? unit.data.torso : unit.transform;
            // Any size text other than Small, Large or Very large maps to the Medium kernel.
            string size = X.Get(fields,5,"Medium");
            // With "Manual distance", or without a unit, target is passed as null.
            AmbientRuntime.Ensure().Defocus(target, AmbientX.Clamp(X.Num(fields,1,10),10,.1f,10000), AmbientX.Clamp(X.Num(fields,2,1),1,0,1), AmbientX.Clamp(X.Num(fields,3,1.2f),1.2f,.05f,32),
                AmbientX.Clamp(X.Num(fields,4,85),85,1,300), size == "Small" ? KernelSize.Small : size == "Large" ? KernelSize.Large : size == "Very large" ? KernelSize.VeryLarge : KernelSize.Medium,
                AmbientX.Envelope(X.Num(fields,6,.12f),X.Num(fields,7,.6f),X.Num(fields,8,.25f),X.Get(fields,9,"Unscaled time")));
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }
}
