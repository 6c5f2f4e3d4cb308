/*
 * Draws connector wires as curved UI lines, each a cubic Bezier between two points in local space.
 * SetLines compares the incoming lines and scale with a cached copy and marks the mesh dirty only
 * when something moved by more than 0.05 units, changed colour, or the count or scale differs.
 * OnPopulateMesh then samples each curve at 32 points and emits one quad per sample step. Width
 * and curve handles are sized in screen pixels by dividing by the pixels-per-local-unit scale.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlroTec
{
    /// <summary>
    /// One wire: endpoints in the graphic's local space plus its vertex colour.
    /// </summary>
    internal struct AcConnectorWireLine
    {
        internal Vector2 Start;
        internal Vector2 End;
        internal Color Color;

        internal AcConnectorWireLine(Vector2 start, Vector2 end, Color color)
        {
            Start = start;
            End = end;
            Color = color;
        }
    }

    internal sealed class AcConnectorWireGraphic : MaskableGraphic
    {
        /// <summary>
        /// Cached copy of the last accepted lines, compared against in SetLines and read by
        /// OnPopulateMesh.
        /// </summary>
        readonly List<AcConnectorWireLine> _lines =
            new List<AcConnectorWireLine>(64);
        /// <summary>
        /// Local-to-pixel scale that keeps wire width and handle length constant on screen.
        /// </summary>
        float _pixelsPerLocalUnit = 1f;

        internal void SetLines(
            List<AcConnectorWireLine> lines,
            float pixelsPerLocalUnit)
        {
            bool changed = Mathf.Abs(
                    _pixelsPerLocalUnit - pixelsPerLocalUnit) > 0.01f ||
                _lines.Count != lines.Count;
            if (!changed)
            {
                for (int i = 0; i < lines.Count; i++)
                {
                    // A squared threshold of 0.0025 means an endpoint must move more than 0.05
                    // units to count as a change.
                    if ((_lines[i].Start - lines[i].Start).sqrMagnitude >
                            0.0025f ||
                        (_lines[i].End - lines[i].End).sqrMagnitude > 0.0025f ||
                        _lines[i].Color != lines[i].Color)
                    {
                        changed = true;
                        break;
                    }
                }
            }
            if (!changed) return;

            // Clamped to at least 0.01 so the divisions in OnPopulateMesh never divide by zero or
            // a negative scale.
            _pixelsPerLocalUnit = Mathf.Max(0.01f, pixelsPerLocalUnit);
            _lines.Clear();
            _lines.AddRange(lines);
            // Schedules a mesh rebuild, which ends in OnPopulateMesh.
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            float ppu = Mathf.Max(0.01f, _pixelsPerLocalUnit);
            // A half width of 1.5 pixels gives wires 3 pixels wide whatever the scale.
            float halfWidth = 1.5f / ppu;
            for (int i = 0; i < _lines.Count; i++)
            {
                AcConnectorWireLine line = _lines[i];
                Vector2 delta = line.End - line.Start;
                // Lines shorter than 0.01 units are skipped.
                if (delta.sqrMagnitude < 0.0001f) continue;
                // Handle length is 18% of the on-screen length, clamped to 18–60 pixels; at ppu 1
                // a 200-unit line gets 36, a 50-unit line is raised to 18.
                float overshoot = Mathf.Clamp(
                    delta.magnitude * ppu * .18f,
                    18f,
                    60f) / ppu;
                // Handles point horizontally toward each other, so a right-to-left wire bends the
                // mirrored way.
                float direction =
                    line.Start.x <= line.End.x ? 1f : -1f;
                Vector2 first = line.Start + Vector2.right * overshoot *
                    direction;
                Vector2 second = line.End - Vector2.right * overshoot *
                    direction;
                Vector2 previous = Bezier(
                    0f,
                    line.Start,
                    first,
                    second,
                    line.End);
                // 32 samples produce 32 straight segments per wire.
                for (int sample = 1; sample <= 32; sample++)
                {
                    Vector2 point = Bezier(
                        sample / 32f,
                        line.Start,
                        first,
                        second,
                        line.End);
                    AddSegment(vh, previous, point, halfWidth, line.Color);
                    previous = point;
                }
            }
        }

        /// <summary>
        /// Cubic Bezier in Bernstein form: time 0 returns a, time 1 returns d.
        /// </summary>
        static Vector2 Bezier(
            float time,
            Vector2 a,
            Vector2 b,
            Vector2 c,
            Vector2 d)
        {
            float inverse = 1f - time;
            float squared = time * time;
            float inverseSquared = inverse * inverse;
            return inverseSquared * inverse * a +
                3f * inverseSquared * time * b +
                3f * inverse * squared * c +
                squared * time * d;
        }

        static void AddSegment(
            VertexHelper vh,
            Vector2 start,
            Vector2 end,
            float halfWidth,
            Color color)
        {
            Vector2 direction = end - start;
            if (direction.sqrMagnitude < .000001f) return;
            // Perpendicular to the segment, scaled to half the width, gives the quad's side
            // offset.
            Vector2 offset = new Vector2(
                -direction.y,
                direction.x).normalized * halfWidth;
            int v = vh.currentVertCount;
            AddVertex(vh, start + offset, color);
            AddVertex(vh, start - offset, color);
            AddVertex(vh, end - offset, color);
            AddVertex(vh, end + offset, color);
            // Two triangles form the quad; neighbouring segments only abut, with no joint
            // geometry.
            vh.AddTriangle(v, v + 1, v + 2);
            vh.AddTriangle(v + 2, v + 3, v);
        }

        static void AddVertex(
            VertexHelper vh,
            Vector2 position,
            Color color)
        {
            UIVertex vertex = UIVertex.simpleVert;
            vertex.position = new Vector3(position.x, position.y, 0f);
            vertex.color = color;
            vh.AddVert(vertex);
        }
    }
}
