using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;
using IDK;
using IDK.NodeScripts;

namespace AlroTec
{
    /// <summary>
    /// Finds units in a radius — or in a forward Capsule / Cylinder / Box
    /// volume — and outputs each match as a Unit variable.
    /// </summary>
    public class UnitsInRangeNode : IDK.NodeScripts.IBehaviorNode
    {
        /// <summary>A candidate unit plus the number its order is sorted by.</summary>
        private struct Candidate
        {
            /// <summary>
            /// The instance id only breaks ties between equal keys.
            /// </summary>
            internal Unit Unit;
            internal double Key;
            internal int Id;
        }

        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            // These field indexes follow the field order in UnitsInRangeReg; reordering either
            // side shifts every setting.
            string who         = X.Get(fields, 0, "Self");
            float range        = X.Num(fields, 1, RangeX.DefaultRange);
            string which       = X.Get(fields, 2, "Enemies (other team)");
            bool includeSelf   = X.Get(fields, 3, "No") == "Yes";
            string order       = X.Get(fields, 4, "Nearest first");
            // A non-finite input becomes 0, then it is clamped to 0–1,000,000 and rounded: 2.6
            // gives 3, and -4 gives 0, which means no cap.
            int maximum        = Mathf.RoundToInt(Mathf.Clamp(NodeToolX.Finite(X.Num(fields, 5, 0f), 0f), 0f, 1000000f));
            string shape       = X.Get(fields, 6, "Sphere");
            float forward      = X.Num(fields, 7, RangeX.DefaultLength);
            float height       = X.Num(fields, 8, RangeX.DefaultBoxHeight);

            // Design-time clear: the saved node can still carry the previous
            // preview pool even when the runner exits before producing units.
            ValuePool pool = savedNode.GetValuePool(unit);
            if (pool != null) pool.ClearValues();

            // --- Resolve the volume CENTRE ------------------------------------
            Unit    center       = null;          // the reference unit: team comparison + "self" sorting
            Vector3 origin       = Vector3.zero;
            Quaternion rotation  = Quaternion.identity;
            bool    located      = false;

            // Only this exact string reads the wired inputs; any other value centres on the node's
            // own unit.
            if (who == "From Unit / GameObject")
            {
                Unit[] src = AcNodeFixes.Input<Unit>(connections, unit, NodeBlueprint.ConnectionType.fromUnit);
                if (src.Length > 0 && src[0] != null)
                {
                    center   = src[0];
                    origin   = Position(center);
                    rotation = Rotation(center);
                    located  = true;
                }

                // No Unit passed — fall back to a GameObject, if one is passed.
                if (!located && TryGameObjectCenter(connections, unit, out Transform anchor))
                {
                    origin   = anchor.position;
                    rotation = anchor.rotation;
                    center   = anchor.GetComponentInParent<Unit>();   // null unless it's a rig — fine
                    located  = true;
                }
            }
            else if (unit != null)
            {
                center   = unit;
                origin   = Position(unit);
                rotation = Rotation(unit);
                located  = true;
            }

            if (!located)
            {
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogWarning("(UnitsInRange) 没有拿到中心位置（Unit 和 GameObject 都没接，或都为空），跳过。");
                // Leaving here skips the after connection, so nothing downstream runs.
                yield break;
            }

            // --- Build the volume once ---
            if (!UnitQueryVolume.TryCreate(shape, origin, rotation, range, forward, height, out UnitQueryVolume volume))
                yield break;

            // This is recorded before the search, so the volume is recorded even when it holds no
            // units.
            DetectionPreview.RecordQuery(savedNode, unit, nodeRunner, volume);

            // --- Find, sort, cap ------------------------------------------------
            // The center can be located from a GameObject, which has no Unit at
            // all — in that case fall back to the node's own unit so the
            // team comparison still works.
            Unit referenceUnit = center != null ? center : unit;

            List<Unit> found = Find(referenceUnit, volume, which, includeSelf, order, maximum);

            if (RuntimePerf.VerboseLogs && AlroTecPlugin.Log != null)
            {
                string cname = center != null ? center.name : "(gameObject)";
                AlroTecPlugin.Log.LogInfo("(UnitsInRange) 中心=[" + cname + "] 位置=" + origin.ToString("0.##")
                    + " 范围=" + range.ToString("0.##") + "m 形状=[" + shape + "] 条件=[" + which
                    + "] 找到 " + found.Count + " 个兵种。");
            }

            // With no matches the after chain never fires, not even once.
            if (found.Count == 0) yield break;

            // --- Output, one at a time ---
            // Each match goes down the output path on its own, in order, so the
            // chain after gets the first one, then the next one, and so on.
            for (int i = 0; i < found.Count; i++)
            {
                Unit u = found[i];
                if (!Accept(u, referenceUnit, includeSelf)) continue;
                if (!TeamOk(u, referenceUnit, which)) continue;

                if (pool != null)
                {
                    // The pool holds exactly one unit, the one being passed on now.
                    pool.ClearValues();
                    pool.AddValue(u);
                }

                yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
            }
        }

        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields)
        {
            return savedNode.GetValuePool(unit);
        }

        // ---------------------------------------------------------------------
        // Gathering
        // ---------------------------------------------------------------------

        /// <summary>Orders by key, then by instance id so ties stay stable.</summary>
        private static int Compare(Candidate a, Candidate b)
        {
            // Keys sort ascending. Equal keys fall back to the instance id, so equal candidates
            // always come out in the same order.
            int byKey = a.Key.CompareTo(b.Key);
            return byKey != 0 ? byKey : a.Id.CompareTo(b.Id);
        }

        /// <summary>
        /// Gathers every unit in the volume, sorts it by the chosen order, and
        /// keeps at most the cap.
        ///
        /// With a cap, the kept units form a heap whose root is the worst one
        /// kept: once the list holds N units, a new one only gets in by
        /// displacing that root, so the list never grows past the cap.
        /// </summary>
        private static List<Unit> Find(Unit center, UnitQueryVolume volume, string which, bool includeSelf, string order, int maximum)
        {
            var kept = new List<Candidate>();

            foreach (Unit u in UnitCache.All())
            {
                if (!Accept(u, center, includeSelf)) continue;
                if (!TeamOk(u, center, which)) continue;
                if (!volume.Contains(Position(u), out double distance)) continue;

                double key;
                // Any order string not matched here sorts nearest first. "Farthest first" negates
                // the distance, so an ascending sort still works.
                if (order == "Lowest health first") key = Health(u);
                else if (order == "Farthest first") key = -distance;
                else key = distance;

                var candidate = new Candidate { Unit = u, Id = u.GetInstanceID(), Key = key };

                // A cap of 0 keeps every match, with no heap.
                if (maximum == 0)
                {
                    kept.Add(candidate);
                }
                else if (kept.Count < maximum)
                {
                    // Sift up, keeping the worst candidate at the root.
                    int slot = kept.Count;
                    kept.Add(candidate);
                    while (slot > 0)
                    {
                        int parent = (slot - 1) / 2;
                        if (Compare(kept[parent], candidate) >= 0) break;
                        kept[slot] = kept[parent];
                        slot = parent;
                    }
                    kept[slot] = candidate;
                }
                else if (Compare(candidate, kept[0]) < 0)
                {
                    // Better than the worst one kept: take the root's place and sift down.
                    int slot = 0;
                    while (slot * 2 + 1 < kept.Count)
                    {
                        int child = slot * 2 + 1;
                        // The sift follows the worse of the two children, so the root stays the
                        // worst.
                        if (child + 1 < kept.Count && Compare(kept[child + 1], kept[child]) > 0) child++;
                        if (Compare(candidate, kept[child]) >= 0) break;
                        kept[slot] = kept[child];
                        slot = child;
                    }
                    kept[slot] = candidate;
                }
            }

            // Heap order is not sorted order, so this final sort puts the best first.
            kept.Sort(Compare);

            var result = new List<Unit>(kept.Count);
            foreach (Candidate c in kept) result.Add(c.Unit);
            return result;
        }

        /// <summary>
        /// Reads the centre from a GameObject reference. Returns its transform
        /// (whose world position is used as the centre). False when nothing is
        /// wired or the value is null/destroyed.
        /// </summary>
        private static bool TryGameObjectCenter(List<Node.Connection> connections, Unit unit, out Transform anchor)
        {
            anchor = null;
            try
            {
                SavedNode srcNode = Utility.GetNode(connections, NodeBlueprint.ConnectionType.fromGameobject);
                if (srcNode == null) return false;

                ValuePool p = Utility.GetValuePoolSmart(srcNode, unit);
                if (p == null) return false;

                GameObject[] gos = p.GetValues<GameObject>();
                if (gos == null || gos.Length == 0) return false;

                // Only the first GameObject in the pool is used.
                GameObject go = gos[0];
                // Unity's overloaded equality makes a destroyed object compare as null.
                if (go == null) return false;          // destroyed
                anchor = go.transform;
                return true;
            }
            catch (Exception e)
            {
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogWarning("(UnitsInRange) 读 GameObject 中心失败: " + e.Message);
                return false;
            }
        }

        private static bool Accept(Unit u, Unit center, bool includeSelf)
        {
            if (u == null) return false;
            if (!u.gameObject.activeInHierarchy) return false;

            // A unit with no data is not live yet.
            if (u.data == null) return false;
            // If reading Dead throws, the unit is kept.
            try { if (u.data.Dead) return false; } catch { }

            // When no reference unit exists, this never excludes anything.
            if (!includeSelf && u == center) return false;

            return true;
        }

        private static bool SameTeam(Unit a, Unit b)
        {
            if (a == null || b == null) return false;
            try { return a.Team == b.Team; } catch { return false; }
        }

        private static bool TeamOk(Unit u, Unit center, string which)
        {
            if (which == "Everyone") return true;
            // Without a reference unit only "Everyone" can match.
            if (center == null) return false;

            bool same = SameTeam(u, center);
            if (which == "My team") return same;
            // Any other value counts as enemies. A failed team read also counts as an enemy,
            // because SameTeam returns false.
            return !same;   // "Enemies (other team)"
        }

        private static Vector3 Position(Unit u)
        {
            if (u == null) return Vector3.zero;

            // Prefer the main rig; fall back to the root transform.
            try { if (u.data != null && u.data.mainRig != null) return u.data.mainRig.position; } catch { }

            try { return u.transform.position; } catch { return Vector3.zero; }
        }

        /// <summary>
        /// The unit's facing, read from its forward object; the root transform
        /// when that is missing.
        /// </summary>
        private static Quaternion Rotation(Unit unit)
        {
            if (unit.data != null && unit.data.characterForwardObject != null)
                return unit.data.characterForwardObject.rotation;

            return unit.transform.rotation;
        }

        private static float Health(Unit u)
        {
            // A missing health value counts as MaxValue, so that unit sorts last under "Lowest
            // health first".
            if (u == null || u.data == null) return float.MaxValue;
            try { return u.data.health; } catch { return float.MaxValue; }
        }
    }
}
