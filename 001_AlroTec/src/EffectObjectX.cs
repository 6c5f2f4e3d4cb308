/*
 * Shared helpers for the effect nodes: choosing between the scaled and unscaled game clock,
 * checking floats and vectors for NaN or infinity, logging warnings, resolving target objects from
 * a mode string, and drawing beam outlines with immediate-mode GL. Targets handles the fixed "Me"
 * and "My main target" modes itself and hands every other mode to ScrollTextureNode.GetObjects.
 * ConnectedUnit reads the unit wired into an effect's Unit input. DrawBeamGuides builds one shared
 * material on its first successful call and reuses it afterwards.
 */
using System.Collections.Generic;
using IDK;
using NodeScripts = IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    /// <summary>Shared target and timing helpers for the optional Effect nodes.</summary>
    internal static class EffectObjectX
    {
        public const string GameTime = "Game time";
        public const string UnscaledTime = "Unscaled time";
        public static readonly string[] TimeModes = { GameTime, UnscaledTime };
        private static Material _guide;
        /// <summary>
        /// True only when none of the three components is NaN or positive or negative infinity.
        /// </summary>
        internal static bool IsFinite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
                && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
                && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }
        /// <summary>
        /// Replaces NaN or infinity with the fallback; for example, Finite(float.PositiveInfinity,
        /// 1f) returns 1 and Finite(3f, 1f) returns 3.
        /// </summary>
        public static float Finite(float v, float fallback) => float.IsNaN(v) || float.IsInfinity(v) ? fallback : v;
        /// <summary>
        /// Any mode other than the exact UnscaledTime string, including null, selects the scaled
        /// clock, so pausing or slowing the game slows the effect.
        /// </summary>
        public static float Delta(string mode) => mode == UnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
        public static float Now(string mode) => mode == UnscaledTime ? Time.unscaledTime : Time.time;
        /// <summary>
        /// Nothing is logged when the plugin log has not been set yet.
        /// </summary>
        public static void Warn(string text) { if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(Effect) " + text); }
        public static GameObject[] Targets(string mode, List<Node.Connection> connections, Unit unit)
        {
            // Both "Me" modes return the unit's root GameObject. A null unit gives an empty array,
            // never null.
            if (mode == "Me (whole unit)" || mode == "Me (all my renderers)")
                return unit != null ? new[] { unit.gameObject } : new GameObject[0];
            // Each link in the chain is checked, so a unit with no current target gives an empty
            // array instead of throwing.
            if (mode == "My main target")
                return unit != null && unit.data != null && unit.data.targetData != null && unit.data.targetData.unit != null
                    ? new[] { unit.data.targetData.unit.gameObject } : new GameObject[0];
            // Every other mode string, such as connected objects, falls through to the generic
            // object lookup.
            return ScrollTextureNode.GetObjects(connections, unit);
        }

        /// <summary>Resolve the effect's Unit object as a spatial origin.</summary>
        public static Transform ConnectedUnit(List<Node.Connection> connections, Unit unit)
        {
            // Only the first unit that is not null counts. Its torso is preferred, with the root
            // transform used when there is no torso, and null is returned when nothing is
            // connected.
            SavedNode node = Utility.GetNode(connections, NodeBlueprint.ConnectionType.Unit);
            NodeScripts.ValuePool pool = node != null ? Utility.GetValuePoolSmart(node, unit) : null;
            Unit[] units = pool == null ? null : pool.GetValues<Unit>();
            if (units == null) return null;
            foreach (Unit target in units) if (target != null) return target.data != null && target.data.torso != null ? target.data.torso : target.transform;
            return null;
        }

        /// <summary>
        /// Draws in frame's local space: a cyan line from the origin along +Z for length, a green
        /// ring of radius at z = 0 and a red ring of endRadius at z = length.
        /// </summary>
        public static void DrawBeamGuides(Transform frame, float length, float radius, float endRadius)
        {
            // The material is hidden and kept across scene loads. If the shader cannot be found,
            // nothing is drawn and creation is tried again on the next call.
            if (_guide == null)
            {
                Shader shader = Shader.Find("Hidden/Internal-Colored");
                if (shader == null) return;
                _guide = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                // Alpha blending, no face culling and no depth writes let the guide lines show as
                // a translucent overlay.
                _guide.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                _guide.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                _guide.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                _guide.SetInt("_ZWrite", 0);
            }
            // GL drawing needs the material pass to be active; if SetPass fails, the call draws
            // nothing.
            if (!_guide.SetPass(0)) return;
            // MultMatrix lets the vertices below be given in frame's local coordinates, and
            // PopMatrix restores the previous matrix.
            GL.PushMatrix(); GL.MultMatrix(frame.localToWorldMatrix); GL.Begin(GL.LINES);
            GL.Color(Color.cyan); GL.Vertex(Vector3.zero); GL.Vertex(Vector3.forward * length);
            for (int i = 0; i < 2; i++)
            {
                GL.Color(i == 0 ? Color.green : Color.red);
                float z = i == 0 ? 0f : length, r = i == 0 ? radius : endRadius;
                // Each ring has 32 segments of PI/16 radians (11.25°) each.
                for (int j = 0; j < 32; j++)
                {
                    // With j = 0, a is 0 and the first vertex is (0, r, z). With j = 31, b is 2π,
                    // so the last segment closes the ring.
                    float a = j * Mathf.PI / 16f, b = (j + 1) * Mathf.PI / 16f;
                    GL.Vertex(new Vector3(Mathf.Sin(a) * r, Mathf.Cos(a) * r, z));
                    GL.Vertex(new Vector3(Mathf.Sin(b) * r, Mathf.Cos(b) * r, z));
                }
            }
            GL.End(); GL.PopMatrix();
        }
    }
}
