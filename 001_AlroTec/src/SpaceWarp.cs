/*
 * Distortion trail that follows a Transform and draws screen-space refraction geometry. StartTrail
 * creates a host object with a SpaceWarpDriver, replacing any driver already following the same
 * source through the static BySource map, and registers it with AmbientRuntime. Each LateUpdate
 * the driver expires old samples and rings, adds interpolated path samples as the source moves and
 * spawns shock rings at an interval; after Stop it keeps running until everything has aged out,
 * then unregisters and destroys itself. Draw, given a camera and the target's pixel size, fills
 * meshes whose vertices are viewport coordinates and whose UVs are those coordinates shifted
 * sideways, and issues them with Graphics.DrawMeshNow.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AlroTec
{
    // Warp / SpaceWarp shared settings
    internal sealed class SpaceWarpSettings
    {
        /// <summary>
        /// Seconds the trail keeps following its source; 0 or less follows until the source is
        /// destroyed or inactive.
        /// </summary>
        internal float FollowSeconds;
        /// <summary>
        /// Seconds each sample lives; also the divisor of the age fade in Draw, so it must not be
        /// 0.
        /// </summary>
        internal float TrailLife;
        /// <summary>
        /// World-space trail width; also scales the teleport threshold, the ripple wavelength and
        /// the occlusion raycast margin.
        /// </summary>
        internal float Width;
        /// <summary>
        /// Pixel amplitude of the ripple offset on the trail and of the bend on rings.
        /// </summary>
        internal float Refraction;
        /// <summary>
        /// Constant pixel offset applied in opposite directions on the two sides of the trail
        /// centre.
        /// </summary>
        internal float Split;
        internal float RippleSpeed;
        /// <summary>
        /// Minimum world distance the source must move before new samples are added.
        /// </summary>
        internal float Spacing;
        /// <summary>
        /// Above 0 enables rings and scales their bend.
        /// </summary>
        internal float RingAmount;
        internal float RingRadius;
        internal float RingLife;
        /// <summary>
        /// Seconds between ring spawns while the source keeps moving.
        /// </summary>
        internal float RingInterval;
        /// <summary>
        /// Maximum live sample count, which sizes every trail array; below 2 there is no trail
        /// geometry, and 0 or less makes Build throw.
        /// </summary>
        internal int Samples;
        /// <summary>
        /// Turns on the raycast occlusion test in Visible.
        /// </summary>
        internal bool Walls;
        /// <summary>
        /// Passed to EffectObjectX.Now to pick the clock for every time stamp.
        /// </summary>
        internal string TimeMode;
    }

    // Screen-space refraction. Overlay trail plus shock ring; not a scene light.
    [DefaultExecutionOrder(1100)]
    public class SpaceWarpDriver : MonoBehaviour
    {
        /// <summary>
        /// Path samples, oldest first; expiry removes from the front.
        /// </summary>
        private readonly List<Sample> _samples = new List<Sample>(64);
        private readonly List<Ring> _rings = new List<Ring>(8);
        /// <summary>
        /// Maps each source Transform to its current driver so a new StartTrail replaces the old
        /// one.
        /// </summary>
        private static readonly Dictionary<Transform, SpaceWarpDriver> BySource = new Dictionary<Transform, SpaceWarpDriver>();
        /// <summary>
        /// Ten offsets across the ribbon from one edge (-1) to the other (1), packed near the
        /// centre where the offset peaks.
        /// </summary>
        private static readonly float[] Cross = { -1f, -0.75f, -0.45f, -0.15f, -0.015f, 0.015f, 0.15f, 0.45f, 0.75f, 1f };

        /// <summary>
        /// Right and Up span the plane perpendicular to the motion at spawn time.
        /// </summary>
        private struct Ring { internal Vector3 Center, Right, Up; internal float Birth; }

        private struct Sample
        {
            internal Vector3 Position;
            internal float Birth;
            /// <summary>
            /// Path length travelled up to this sample; drives the ripple phase so waves stay fixed
            /// along the path.
            /// </summary>
            internal float Distance;
        }

        private Transform _source;
        private SpaceWarpSettings _settings;
        private AmbientRuntime _runtime;
        private Mesh _trailMesh;
        private Mesh _ringMesh;
        private Vector3[] _vertices;
        private Vector3[] _ringVertices;
        private Vector2[] _uv, _ringUV, _projected;
        private bool[] _visible, _ringVisible;
        private int[] _indices, _ringIndices;
        /// <summary>
        /// _birth starts the FollowSeconds count; _lastSampleTime and _lastPosition are the last
        /// sampled time and point; _nextRing is the earliest next ring time; _travelLength adds up
        /// the path length.
        /// </summary>
        private float _birth;
        private float _lastSampleTime;
        private float _nextRing;
        private float _travelLength;
        private Vector3 _lastPosition;
        /// <summary>
        /// Set by Stop; the driver then stops following but keeps drawing until its samples and
        /// rings expire.
        /// </summary>
        private bool _stopped;
        /// <summary>
        /// 48 segments give 49 columns, the last repeating angle 0 to close the ring; 5 bands run
        /// from the inner to the outer edge.
        /// </summary>
        private const int RingSegments = 48;
        private const int RingBands = 5;

        /// <summary>
        /// Returns the new host object, or null when the source is null, registration is refused or
        /// setup throws; the driver enters BySource only after successful registration.
        /// </summary>
        internal static GameObject StartTrail(Transform source, SpaceWarpSettings settings)
        {
            if (source == null)
            {
                return null;
            }
            SpaceWarpDriver existing;
            if (BySource.TryGetValue(source, out existing) && existing != null)
            {
                // A previous driver for this source is stopped, unregistered and destroyed at once
                // rather than left to fade.
                existing.Stop();
                if (existing._runtime != null)
                {
                    existing._runtime.UnregisterWarp(existing);
                }
                Destroy(existing.gameObject);
            }
            GameObject host = new GameObject("TORLELIN Space distortion trail");
            host.transform.position = source.position;
            SpaceWarpDriver driver = host.AddComponent<SpaceWarpDriver>();
            try
            {
                driver._source = source;
                driver._settings = settings;
                driver._runtime = AmbientRuntime.Ensure();
                // Every time stamp uses the same EffectObjectX.Now clock as LateUpdate and Draw.
                driver._birth = driver._lastSampleTime = EffectObjectX.Now(settings.TimeMode);
                driver._lastPosition = source.position;
                driver._nextRing = driver._birth;
                // Seed sample so the trail starts at the source's current position.
                driver._samples.Add(new Sample { Position = source.position, Birth = driver._birth });
                driver.Build();
                // A refused registration discards the host before it is recorded in BySource.
                if (!driver._runtime.RegisterWarp(driver))
                {
                    Destroy(host);
                    return null;
                }
                BySource[source] = driver;
                return host;
            }
            catch (Exception e)
            {
                // Exceptions, such as Build throwing on a Samples value of 0 or less, destroy the
                // host and are reported as a warning.
                Destroy(host);
                AmbientX.Warn("Space trail: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Stops the driver on target itself, or, when target isn't a driver host, every registered
        /// driver whose source is target or one of its descendants.
        /// </summary>
        internal static void StopFor(Transform target)
        {
            SpaceWarpDriver owned = target.GetComponent<SpaceWarpDriver>();
            if (owned != null)
            {
                owned.Stop();
                return;
            }
            AmbientRuntime runtime = AmbientRuntime.Existing;
            if (runtime == null)
            {
                return;
            }
            foreach (SpaceWarpDriver driver in runtime.Warps)
            {
                if (driver != null && driver._source != null &&
                    (driver._source == target || driver._source.IsChildOf(target)))
                {
                    driver.Stop();
                }
            }
        }

        /// <summary>
        /// Only flags the driver and drops its BySource entry; the object lives on until LateUpdate
        /// finds it empty.
        /// </summary>
        private void Stop()
        {
            _stopped = true;
            SpaceWarpDriver current;
            // ReferenceEquals compares the actual references, so the entry is removed even after
            // the source Transform was destroyed and Unity's == would report it as null.
            if (!ReferenceEquals(_source, null) && BySource.TryGetValue(_source, out current) && ReferenceEquals(current, this))
            {
                BySource.Remove(_source);
            }
        }

        /// <summary>
        /// Allocates fixed-size buffers once, and Draw only rewrites their contents. Example:
        /// Samples 32 gives 320 vertices and 31 × 9 × 12 = 3348 indices, with 12 per quad because
        /// Quad emits four triangles.
        /// </summary>
        private void Build()
        {
            int vertexCount = _settings.Samples * Cross.Length;
            _vertices = new Vector3[vertexCount];
            _uv = new Vector2[vertexCount];
            _projected = new Vector2[_settings.Samples];
            _visible = new bool[_settings.Samples];
            _indices = new int[(_settings.Samples - 1) * (Cross.Length - 1) * 12];

            _trailMesh = new Mesh
            {
                name = "TORLELIN screen space refraction ribbon",
                hideFlags = HideFlags.HideAndDontSave
            };
            // Marked dynamic because vertices and indices are rewritten on every draw.
            _trailMesh.MarkDynamic();
            _trailMesh.vertices = _vertices;
            _trailMesh.uv = _uv;
            _trailMesh.triangles = _indices;

            // Ring grid: 49 × 5 = 245 vertices and 48 × 4 × 12 = 2304 indices.
            _ringVertices = new Vector3[(RingSegments + 1) * RingBands];
            _ringUV = new Vector2[_ringVertices.Length];
            _ringVisible = new bool[RingSegments + 1];
            _ringIndices = new int[RingSegments * (RingBands - 1) * 12];
            // HideAndDontSave objects are left for the owner to destroy, which OnDestroy does for
            // both meshes.
            _ringMesh = new Mesh
            {
                name = "TORLELIN refractive shock ring",
                hideFlags = HideFlags.HideAndDontSave
            };
            _ringMesh.MarkDynamic();
            _ringMesh.vertices = _ringVertices;
            _ringMesh.uv = _ringUV;
            _ringMesh.triangles = _ringIndices;
        }

        private void LateUpdate()
        {
            if (_settings == null)
            {
                return;
            }
            float time = EffectObjectX.Now(_settings.TimeMode);
            // Following ends when the source is destroyed, inactive in the hierarchy, or
            // FollowSeconds has passed since _birth.
            if (!_stopped && (_source == null || !_source.gameObject.activeInHierarchy ||
                (_settings.FollowSeconds > 0f && time - _birth >= _settings.FollowSeconds)))
            {
                Stop();
            }

            // Samples are born in time order, so expiring from the front until the first young one
            // suffices.
            while (_samples.Count > 0 && time - _samples[0].Birth >= _settings.TrailLife)
            {
                _samples.RemoveAt(0);
            }
            for (int r = _rings.Count - 1; r >= 0; r--)
            {
                if (time - _rings[r].Birth >= _settings.RingLife)
                {
                    _rings.RemoveAt(r);
                }
            }

            if (!_stopped)
            {
                Vector3 position = _source.position;
                transform.position = position;
                Vector3 delta = position - _lastPosition;
                float distance = delta.magnitude;
                // A jump longer than max(50, Width × 30) world units counts as a teleport, and the
                // trail restarts at the new position instead of stretching across the gap. Width 2
                // gives 60, and Width 0.5 gives 50.
                if (distance > Mathf.Max(50f, _settings.Width * 30f))
                {
                    _samples.Clear();
                    _rings.Clear();
                    _lastPosition = position;
                    _lastSampleTime = time;
                    _travelLength = 0f;
                    _samples.Add(new Sample { Position = position, Birth = time });
                }
                else if (distance >= _settings.Spacing)
                {
                    // Long moves are split into up to four evenly spaced samples: Spacing 0.5 and
                    // distance 1.3 give ceil(2.6) = 3 samples at 1/3, 2/3 and the full step. A
                    // distance of 3 would give 6, clamped to 4.
                    int pieces = Mathf.Clamp(Mathf.CeilToInt(distance / _settings.Spacing), 1, 4);
                    for (int i = 1; i <= pieces; i++)
                    {
                        // Keeps the list within Samples so it fits the arrays sized in Build.
                        if (_samples.Count >= _settings.Samples)
                        {
                            _samples.RemoveAt(0);
                        }
                        // Birth and Distance are interpolated along with position, so age and
                        // ripple phase change smoothly across the pieces.
                        float amount = (float)i / pieces;
                        _samples.Add(new Sample
                        {
                            Position = Vector3.Lerp(_lastPosition, position, amount),
                            Birth = Mathf.Lerp(_lastSampleTime, time, amount),
                            Distance = _travelLength + distance * amount
                        });
                    }
                    // Rings need RingAmount above 0 and the interval to have passed; at most 8 are
                    // kept, with the oldest dropped.
                    if (_settings.RingAmount > 0f && time >= _nextRing)
                    {
                        if (_rings.Count >= 8)
                        {
                            _rings.RemoveAt(0);
                        }
                        // delta is at least Spacing long here, and its direction orients the ring
                        // across the direction of travel.
                        Quaternion basis = Quaternion.LookRotation(delta.normalized);
                        _rings.Add(new Ring
                        {
                            Center = position,
                            Right = basis * Vector3.right,
                            Up = basis * Vector3.up,
                            Birth = time
                        });
                        _nextRing = time + _settings.RingInterval;
                    }
                    // Moves shorter than Spacing leave _lastPosition unchanged, so they add up
                    // over frames until a sample is taken.
                    _lastPosition = position;
                    _lastSampleTime = time;
                    _travelLength += distance;
                }
                else if (_samples.Count == 0)
                {
                    // If every sample expired while the source stood still, a fresh one is seeded
                    // at its position.
                    _samples.Add(new Sample { Position = position, Birth = time, Distance = _travelLength });
                    _lastPosition = position;
                    _lastSampleTime = time;
                }
            }

            // Self-cleanup once stopped and fully faded.
            if (_stopped && _samples.Count == 0 && _rings.Count == 0)
            {
                if (_runtime != null)
                {
                    _runtime.UnregisterWarp(this);
                }
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// True unless Walls is on and a raycast from the camera hits something other than the
        /// source before reaching the point.
        /// </summary>
        private bool Visible(Camera camera, Vector3 point)
        {
            if (!_settings.Walls)
            {
                return true;
            }
            Vector3 origin = camera.transform.position;
            Vector3 offset = point - origin;
            float distance = offset.magnitude;
            if (distance < 0.1f)
            {
                return true;
            }
            RaycastHit hit;
            // The ray stops half a width short of the point so geometry right at it doesn't count.
            // Mask ~4 skips layer 2, Unity's built-in Ignore Raycast layer, and triggers are
            // ignored.
            if (!Physics.Raycast(origin, offset / distance, out hit,
                    Mathf.Max(0f, distance - _settings.Width * 0.5f), ~4,
                    QueryTriggerInteraction.Ignore))
            {
                return true;
            }
            // A hit on the source or any of its children still counts as visible.
            return _source != null && hit.transform != null &&
                   (hit.transform == _source || hit.transform.IsChildOf(_source));
        }

        /// <summary>
        /// Writes 12 indices per quad: triangles a-b-c and c-b-d plus the same two reversed, so the
        /// quad shows from either side. An invalid quad becomes twelve zeros, degenerate triangles
        /// that draw nothing while the index layout stays fixed.
        /// </summary>
        private static void Quad(int[] triangles, int offset, int a, int b, int c, int d, bool valid)
        {
            if (!valid)
            {
                for (int i = 0; i < 12; i++)
                {
                    triangles[offset + i] = 0;
                }
                return;
            }
            triangles[offset] = a;
            triangles[offset + 1] = b;
            triangles[offset + 2] = c;
            triangles[offset + 3] = c;
            triangles[offset + 4] = b;
            triangles[offset + 5] = d;
            triangles[offset + 6] = c;
            triangles[offset + 7] = b;
            triangles[offset + 8] = a;
            triangles[offset + 9] = d;
            triangles[offset + 10] = b;
            triangles[offset + 11] = c;
        }

        internal void Draw(Camera camera, int width, int height)
        {
            if (_settings == null || camera == null || _trailMesh == null)
            {
                return;
            }
            // Rings are drawn first, and even when the trail has fewer than two samples.
            float time = EffectObjectX.Now(_settings.TimeMode);
            foreach (Ring ring in _rings)
            {
                DrawRing(camera, ring, time, width, height);
            }
            int count = _samples.Count;
            if (count < 2)
            {
                return;
            }
            for (int i = 0; i < count; i++)
            {
                // Viewport coordinates run 0–1 across the screen, with z as the distance in front
                // of the camera.
                Vector3 viewport = camera.WorldToViewportPoint(_samples[i].Position);
                _projected[i] = new Vector2(viewport.x, viewport.y);
                // A sample is usable when it is past the near plane, within half a screen beyond
                // any edge, and not occluded.
                _visible[i] = viewport.z > camera.nearClipPlane && viewport.x > -0.5f &&
                              viewport.x < 1.5f && viewport.y > -0.5f && viewport.y < 1.5f &&
                              Visible(camera, _samples[i].Position);
            }
            for (int i = 0; i < count; i++)
            {
                // Tangent from the neighbouring samples, one-sided at the ends, is converted to
                // pixels so the perpendicular side vector is correct on non-square screens.
                Vector2 before = _projected[Mathf.Max(0, i - 1)];
                Vector2 after = _projected[Mathf.Min(count - 1, i + 1)];
                Vector2 pixel = new Vector2((after.x - before.x) * width, (after.y - before.y) * height);
                // Coincident neighbours fall back to straight up.
                if (pixel.sqrMagnitude < 0.001f)
                {
                    pixel = Vector2.up;
                }
                pixel.Normalize();
                Vector2 side = new Vector2(-pixel.y, pixel.x);
                // Half-width in pixels: project a point offset by Width/2 along the camera's right
                // and take the horizontal difference. It is clamped from 1 px to 35% of the
                // smaller screen dimension, e.g. 378 px at 1920×1080.
                float radiusPixels = Mathf.Clamp(
                    Mathf.Abs(camera.WorldToViewportPoint(_samples[i].Position + camera.transform.right *
                        (_settings.Width * 0.5f)).x - _projected[i].x) * width,
                    1f, Mathf.Min(width, height) * 0.35f);
                // 1 for a new sample and 0 at TrailLife; squared below so the offset fades faster
                // than linearly.
                float age = 1f - (time - _samples[i].Birth) / _settings.TrailLife;
                age = Mathf.Clamp01(age);
                // End samples are pinched to 25% width with no offset. With exactly two samples
                // both get 0.5, giving 0.625 of the width and half the offset.
                float endMul = i == 0 || i == count - 1 ? 0f : 1f;
                if (count == 2)
                {
                    endMul = 0.5f;
                }
                // The ripple moves with time and repeats every 2π·Width/8 world units along the
                // path.
                float phase = time * _settings.RippleSpeed - _samples[i].Distance * 8f / _settings.Width;
                for (int c = 0; c < Cross.Length; c++)
                {
                    float crossValue = Cross[c];
                    int index = i * Cross.Length + c;
                    Vector2 point = _projected[i] + new Vector2(side.x * radiusPixels / width,
                                                                 side.y * radiusPixels / height) *
                                                    crossValue * (0.25f + endMul * 0.75f);
                    // (1-|c|)² is 0 at the ribbon edges, so the outline stays put, and about 0.97
                    // at the centre columns ±0.015.
                    float centerFade = 1f - Mathf.Abs(crossValue);
                    centerFade *= centerFade;
                    float directional = Mathf.Sin(phase + crossValue * 4f) * _settings.Refraction;
                    // The sign gives opposite shifts on the two sides of the centre.
                    float chroma = Mathf.Sign(crossValue) * _settings.Split;
                    float offsetPixels = (directional + chroma) * centerFade * age * age * endMul;
                    // The vertex sits at its own viewport position. Its UV is that position
                    // shifted sideways by offsetPixels, converted to viewport units and clamped to
                    // 0–1, so a zero offset maps each vertex to its own place.
                    _vertices[index] = new Vector3(point.x, point.y, 0.1f);
                    _uv[index] = new Vector2(
                        Mathf.Clamp01(point.x + side.x * offsetPixels / width),
                        Mathf.Clamp01(point.y + side.y * offsetPixels / height));
                }
            }
            // Loops over all Samples − 1 segments, not just the live ones, so segments past the
            // current count are written empty and no triangles from an earlier frame remain.
            for (int i = 0; i < _settings.Samples - 1; i++)
            {
                for (int c = 0; c < Cross.Length - 1; c++)
                {
                    int first = i * Cross.Length + c;
                    int second = first + Cross.Length;
                    // A quad needs both of its samples to be live and visible.
                    Quad(_indices, (i * (Cross.Length - 1) + c) * 12, first, first + 1, second, second + 1,
                        i + 1 < count && _visible[i] && _visible[i + 1]);
                }
            }
            _trailMesh.vertices = _vertices;
            _trailMesh.uv = _uv;
            // Bounds are not recalculated; the mesh is drawn at once with an identity matrix.
            _trailMesh.SetIndices(_indices, MeshTopology.Triangles, 0, false);
            Graphics.DrawMeshNow(_trailMesh, Matrix4x4.identity);
        }

        private void DrawRing(Camera camera, Ring ring, float now, int width, int height)
        {
            // The whole ring is skipped when its centre is occluded or not in front of the near
            // plane.
            if (!Visible(camera, ring.Center))
            {
                return;
            }
            float progress = Mathf.Clamp01((now - ring.Birth) / _settings.RingLife);
            // The ring grows from 25% to the full RingRadius over its life, and its band
            // half-width is 18% of the radius, at least 0.025. RingRadius 2 at progress 0.5 gives
            // radius 1.25 and band 0.225.
            float radius = _settings.RingRadius * Mathf.Lerp(0.25f, 1f, progress);
            float bandRadius = Mathf.Max(0.025f, radius * 0.18f);
            Vector3 centerViewport = camera.WorldToViewportPoint(ring.Center);
            if (centerViewport.z <= camera.nearClipPlane)
            {
                return;
            }

            for (int segment = 0; segment <= RingSegments; segment++)
            {
                // Segment 48 repeats angle 2π, which equals segment 0, so the last column closes
                // the seam.
                float angle = segment * Mathf.PI * 2f / RingSegments;
                Vector3 direction = ring.Right * Mathf.Cos(angle) + ring.Up * Mathf.Sin(angle);
                Vector3 centerPoint = ring.Center + direction * radius;
                Vector3 outsidePoint = camera.WorldToViewportPoint(centerPoint);
                _ringVisible[segment] = outsidePoint.z > camera.nearClipPlane;
                // Outward direction in pixels from the ring centre to this segment on screen.
                Vector2 outward = new Vector2(
                    (outsidePoint.x - centerViewport.x) * width,
                    (outsidePoint.y - centerViewport.y) * height).normalized;

                for (int band = 0; band < RingBands; band++)
                {
                    // The bands map to -1, -0.5, 0, 0.5 and 1 from the inner to the outer edge.
                    float normalized = band / (float)(RingBands - 1) * 2f - 1f;
                    Vector3 offsetPoint = camera.WorldToViewportPoint(
                        ring.Center + direction * (radius + bandRadius * normalized));
                    // Any band point behind the near plane or far off screen disables the whole
                    // segment column.
                    if (offsetPoint.z <= camera.nearClipPlane || offsetPoint.x < -0.5f ||
                        offsetPoint.x > 1.5f || offsetPoint.y < -0.5f || offsetPoint.y > 1.5f)
                    {
                        _ringVisible[segment] = false;
                    }
                    int index = segment * RingBands + band;
                    _ringVertices[index] = new Vector3(offsetPoint.x, offsetPoint.y, 0.1f);
                    // sin(n·π) is 0 at both edges and the middle band, -1 at the inner-middle band
                    // (pulled inward) and +1 at the outer-middle band (pushed outward). It is
                    // scaled by Refraction × RingAmount and fades to 0 as the ring ends.
                    float bend = Mathf.Sin(normalized * Mathf.PI) * _settings.Refraction *
                                 _settings.RingAmount * (1f - progress);
                    _ringUV[index] = new Vector2(
                        Mathf.Clamp01(offsetPoint.x + outward.x * bend / width),
                        Mathf.Clamp01(offsetPoint.y + outward.y * bend / height));
                }
            }
            for (int segment = 0; segment < RingSegments; segment++)
            {
                for (int band = 0; band < RingBands - 1; band++)
                {
                    int first = segment * RingBands + band;
                    int second = first + RingBands;
                    // A quad needs both adjacent segment columns to be visible.
                    Quad(_ringIndices, (segment * (RingBands - 1) + band) * 12,
                        first, first + 1, second, second + 1,
                        _ringVisible[segment] && _ringVisible[segment + 1]);
                }
            }
            _ringMesh.vertices = _ringVertices;
            _ringMesh.uv = _ringUV;
            _ringMesh.SetIndices(_ringIndices, MeshTopology.Triangles, 0, false);
            Graphics.DrawMeshNow(_ringMesh, Matrix4x4.identity);
        }

        private void OnDestroy()
        {
            // Stop drops the BySource entry; both meshes are destroyed here because their hide
            // flags leave cleanup to this code.
            Stop();
            if (_runtime != null)
            {
                _runtime.UnregisterWarp(this);
            }
            if (_trailMesh != null)
            {
                Destroy(_trailMesh);
            }
            if (_ringMesh != null)
            {
                Destroy(_ringMesh);
            }
        }
    }
}
