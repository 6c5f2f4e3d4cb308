/*
 * Scans the physics world around a moving center and passes each object that qualifies to
 * MarkRuntime.TryMark. The center is either a GameObject plus an offset or a unit's position plus
 * a rotated offset. Scan gathers the sphere overlap at the current position. In swept mode it also
 * gathers a capsule from the previous position, so fast movement doesn't skip objects. The trigger
 * mode then picks which candidates get marked. Afterwards the two inside-sets are swapped and
 * Previous is advanced, so the next scan compares against this one. Pause and Resume push EndAt
 * forward by the paused time.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using IDK;
using UnityEngine;

namespace AlroTec
{
    internal sealed class MarkRangeWatch
    {
        internal string Scope, Key, TargetType, Detection, Team, TriggerMode, NameFilter;
        internal NodeRunner Runner;
        internal SavedNode Source;
        internal Unit Caster;
        internal UnityEngine.Object Anchor;
        internal GameObject Center;
        internal Unit CenterUnit;
        internal Vector3 Offset, Previous, LastStart, LastEnd;
        internal float Radius, CheckInterval, RepeatInterval, Lifetime, EndAt, NextScan;
        internal int MaxStacks, LastCandidates, Accepted, RawColliders, DeadFiltered, TeamFiltered;
        internal bool IncludeCenter, Refresh, StaticObjects, Debug, Paused, IncludeDead;
        /// <summary>
        /// _reportedScan makes only the first scan log its summary, unless Debug is set.
        /// </summary>
        private bool _reportedScan, _saturationWarned;
        private float _pausedAt;
        /// <summary>
        /// Query grows this buffer by doubling, up to 16384 entries.
        /// </summary>
        private Collider[] _buffer = new Collider[128];
        /// <summary>
        /// Scan swaps these two dictionaries rather than allocating new ones, so _previousInside
        /// always holds the previous scan's endpoint set.
        /// </summary>
        private Dictionary<int, GameObject> _previousInside = new Dictionary<int, GameObject>(), _inside = new Dictionary<int, GameObject>();
        private readonly Dictionary<int, GameObject> _candidates = new Dictionary<int, GameObject>();
        /// <summary>
        /// These are the IDs already marked in OnEnter mode. An ID is dropped once it stops being a
        /// candidate, so an object that leaves and comes back is marked again.
        /// </summary>
        private readonly HashSet<int> _entered = new HashSet<int>();
        internal bool Valid { get { return Center != null && MarkRuntime.Alive(Runner, Caster); } }
        /// <summary>
        /// With a CenterUnit, the offset is only rotated by the center's transform, not scaled.
        /// Without one, TransformPoint also applies the center's scale.
        /// </summary>
        internal Vector3 Position { get { return CenterUnit == null ? Center.transform.TransformPoint(Offset) : NodeToolX.Position(CenterUnit) + Center.transform.TransformDirection(Offset); } }
        internal void Pause() { if (!Paused) { Paused = true; _pausedAt = UnityEngine.Time.time; } }
        /// <summary>
        /// For example, paused at 10 s with EndAt 20 and resumed at 13 s gives EndAt 23. Previous
        /// is reset so the next sweep doesn't cover movement made while paused, and NextScan is set
        /// to now so scanning restarts at once.
        /// </summary>
        internal void Resume() { if (Paused && Valid) { if (EndAt > 0f) EndAt += UnityEngine.Time.time - _pausedAt; Paused = false; Previous = Position; NextScan = UnityEngine.Time.time; } }
        internal void Scan(MarkRuntime runtime)
        {
            RawColliders = DeadFiltered = TeamFiltered = 0;
            Vector3 now = Position; LastStart = Previous; LastEnd = now;
            // _inside always holds only the endpoint sphere result, whatever the detection mode.
            // The OnExit and diagnostic checks rely on this.
            _inside.Clear(); Query(now, now, false, _inside); _candidates.Clear();
            // Sweeping only happens when the center moved more than 0.001 units. Otherwise the
            // capsule would collapse to a sphere anyway.
            bool sweep = Detection == "Swept sphere (Capsule)" && (now - Previous).sqrMagnitude > 1e-6f;
            if (sweep) Query(Previous, now, true, _candidates); else foreach (KeyValuePair<int, GameObject> p in _inside) _candidates[p.Key] = p.Value;
            DetectionPreview.RecordWatch(this, Previous, now, sweep);
            LastCandidates = _candidates.Count;
            // In OnExit, objects inside last scan are merged into the candidates, and any
            // candidate not inside now is marked. This includes objects that were swept through
            // but ended outside. In OnEnter, each candidate is marked only once until it drops
            // out. Any other mode marks every candidate on every scan.
            if (TriggerMode == "OnExit")
            {
                foreach (KeyValuePair<int, GameObject> p in _previousInside) _candidates[p.Key] = p.Value;
                foreach (KeyValuePair<int, GameObject> p in _candidates) if (!_inside.ContainsKey(p.Key)) Add(runtime, p.Value);
            }
            else foreach (KeyValuePair<int, GameObject> p in _candidates) if (TriggerMode != "OnEnter" || !_entered.Contains(p.Key)) { Add(runtime, p.Value); if (TriggerMode == "OnEnter") _entered.Add(p.Key); }
            // This runs for all modes, but only OnEnter ever adds to _entered.
            _entered.RemoveWhere(id => !_candidates.ContainsKey(id));
            Dictionary<int, GameObject> old = _previousInside; _previousInside = _inside; _inside = old; Previous = now;
            if (!_reportedScan || Debug) { _reportedScan = true; MarkDiagnostics.Stage(Source, Caster, "WatchScan", "center=" + MarkDiagnostics.Identity(Center) + " position=" + now + " radius=" + Radius + " colliders=" + RawColliders + " candidates=" + LastCandidates + " deadFiltered=" + DeadFiltered + " teamFiltered=" + TeamFiltered + " includeDefeated=" + IncludeDead + " acceptedTotal=" + Accepted); }
        }
        internal void ReportStop(string reason) { MarkDiagnostics.Stage(Source, Caster, "WatchStopped", "reason=" + reason + " key=" + Key + " acceptedTotal=" + Accepted + " deadFiltered=" + DeadFiltered); }
        /// <summary>
        /// Accepted counts successful TryMark calls only. The detailed trace is emitted only while
        /// the runtime's EventTraceBudget is positive.
        /// </summary>
        private bool Add(MarkRuntime runtime, GameObject obj)
        {
            int stack; bool ok = runtime.TryMark(Scope, Key, Anchor, obj, MaxStacks, RepeatInterval, Lifetime, Refresh, out stack);
            MarkDiagnostics.Report(Source, Caster, runtime, Scope, Key, obj, runtime.LastDecision, stack);
            if (ok) { Accepted++; if (runtime.EventTraceBudget > 0) MarkDiagnostics.Accepted(runtime, Source, Caster, Scope, Key, obj, stack, "watch center=" + MarkDiagnostics.Identity(Center) + " mode=" + TriggerMode + " detection=" + Detection + " previouslyInside=" + _previousInside.ContainsKey(obj.GetInstanceID()) + " endpointInside=" + _inside.ContainsKey(obj.GetInstanceID()) + " from=" + LastStart + " to=" + LastEnd + " radius=" + Radius + " repeat=" + RepeatInterval + " lifetime=" + Lifetime); }
            return ok;
        }
        /// <summary>
        /// Swept queries use a capsule from start to end, and plain queries use a sphere at end.
        /// Both cover all layers and include trigger colliders.
        /// </summary>
        private void Query(Vector3 start, Vector3 end, bool swept, Dictionary<int, GameObject> output)
        {
            int count;
            // A full buffer may mean colliders were cut off, so the query is repeated with double
            // the size: 128, 256 and so on. It stops once the result fits or the buffer reaches
            // 16384.
            for (;;) { count = swept ? UnityEngine.Physics.OverlapCapsuleNonAlloc(start, end, Radius, _buffer, -1, QueryTriggerInteraction.Collide) : UnityEngine.Physics.OverlapSphereNonAlloc(end, Radius, _buffer, -1, QueryTriggerInteraction.Collide); if (count < _buffer.Length || _buffer.Length >= 16384) break; Array.Resize(ref _buffer, _buffer.Length * 2); }
            // count can only equal the length at the 16384 cap. The warning is given once per
            // watch.
            if (count == _buffer.Length && !_saturationWarned) { NodeToolX.Warn("Mark query reached " + _buffer.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) + " Colliders; reduce Radius or split the region."); _saturationWarned = true; }
            for (int i = 0; i < count; i++)
            {
                // Each slot is cleared after reading, so the buffer keeps no references to
                // colliders between scans.
                Collider col = _buffer[i]; _buffer[i] = null; if (col == null) continue; RawColliders++;
                Unit unit = col.GetComponentInParent<Unit>();
                if (unit != null)
                {
                    // The unit filters apply only when the collider has a Unit parent. Team
                    // filters are skipped when there is no Caster.
                    if (!IncludeDead && (unit.dead || (unit.data != null && unit.data.Dead))) { DeadFiltered++; continue; }
                    if (!IncludeCenter && unit == NodeToolX.UnitOf(Center)) continue;
                    if (Team == "Enemies" && Caster != null && unit.Team == Caster.Team) { TeamFiltered++; continue; }
                    if (Team == "My team" && Caster != null && unit.Team != Caster.Team) { TeamFiltered++; continue; }
                }
                GameObject obj;
                // In Units mode, every limb collider maps to the unit's root object, so one unit
                // gives one entry. Colliders without a unit are ignored.
                if (TargetType == "Units") { if (unit == null) continue; obj = unit.gameObject; }
                else
                {
                    // Non-unit objects need a non-kinematic rigidbody unless StaticObjects is set.
                    Rigidbody body = col.attachedRigidbody; if (!StaticObjects && (body == null || body.isKinematic) ) continue;
                    obj = body != null ? body.gameObject : col.gameObject;
                    // The center and its children are excluded. A non-blank NameFilter must occur
                    // in the object name, ignoring case.
                    if ((!IncludeCenter && (obj == Center || obj.transform.IsChildOf(Center.transform))) || (!X.IsBlank(NameFilter) && obj.name.IndexOf(NameFilter, StringComparison.OrdinalIgnoreCase) < 0)) continue;
                }
                // Keying by instance ID removes duplicates when several colliders resolve to the
                // same object.
                output[obj.GetInstanceID()] = obj;
            }
        }
    }
}
