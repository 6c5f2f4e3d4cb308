/*
 * Spawns units from the IDK.Main.units blueprint registry by key, registers them in UnitCache, and
 * can turn a unit toward its nearest living enemy or find the midpoint of its feet.
 * SpawnUnitExtraNode uses these helpers once per origin object from its links. For each origin it
 * picks the team, spawns the unit, faces it, moves it by a local offset, and can face it again.
 * Spawned units go into the node's value pool before the node continues through AcNodeFixes.Tail.
 */
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    internal static class ExtraUnitSpawn
    {
        /// <summary>
        /// Returns null when the registry is missing, the key is absent or the blueprint is null.
        /// Otherwise it returns the first Unit found among the spawned objects, and only that one
        /// is added to UnitCache.
        /// </summary>
        internal static Unit Spawn(
            string key,
            Vector3 position,
            Quaternion rotation,
            Team team)
        {
            if (IDK.Main.units == null
                || !IDK.Main.units.TryGetValue(key, out UnitBlueprint
                    blueprint)
                || blueprint == null) return null;
            GameObject[] objects = blueprint.Spawn(
                position,
                rotation,
                team,
                1f);
            if (objects == null) return null;
            foreach (GameObject spawned in objects)
            {
                if (spawned == null) continue;
                // GetComponentInParent also checks the object itself, so children are searched
                // only when neither it nor its parents hold a Unit.
                Unit unit =
                    spawned.GetComponentInParent<Unit>() ??
                    spawned.GetComponentInChildren<Unit>();
                if (unit == null) continue;
                UnitCache.Add(unit);
                return unit;
            }
            return null;
        }

        /// <summary>
        /// Picks the nearest cached unit by squared distance. The unit is left unrotated when no
        /// living enemy is found.
        /// </summary>
        internal static void FaceEnemy(Unit unit)
        {
            if (unit == null) return;
            Unit nearest = null;
            float nearestSqr = float.MaxValue;
            foreach (Unit candidate in UnitCache.All())
            {
                // Skips the unit itself, its team-mates, and units without data or already dead.
                if (candidate == null || candidate == unit ||
                    candidate.Team == unit.Team ||
                    candidate.data == null ||
                    candidate.data.Dead) continue;
                float sqr = (candidate.transform.position -
                    unit.transform.position).sqrMagnitude;
                if (sqr >= nearestSqr) continue;
                nearest = candidate;
                nearestSqr = sqr;
            }
            if (nearest == null) return;
            Vector3 direction = nearest.transform.position -
                unit.transform.position;
            // Flattening y limits the turn to yaw, so the unit stays upright.
            direction.y = 0f;
            // LookRotation needs a non-zero vector, so an enemy at the same spot is ignored.
            if (direction.sqrMagnitude < 0.000001f) return;
            unit.transform.rotation = Quaternion.LookRotation(direction);
            // The forward reference object is rotated too, so it matches the body.
            if (unit.data != null &&
                unit.data.characterForwardObject != null)
                unit.data.characterForwardObject.rotation =
                    unit.transform.rotation;
        }

        /// <summary>
        /// Midpoint of both feet, else the one foot present, else the transform position.
        /// </summary>
        internal static Vector3 Feet(Unit unit)
        {
            if (unit.data != null)
            {
                DataHandler data = unit.data;
                if (data.footRight != null && data.footLeft != null)
                    return (data.footRight.position +
                        data.footLeft.position) * .5f;
                if (data.footRight != null) return data.footRight.position;
                if (data.footLeft != null) return data.footLeft.position;
            }
            return unit.transform.position;
        }
    }
    public sealed class SpawnUnitExtraNode : IDK.NodeScripts.IBehaviorNode
    {
        public override IDK.NodeScripts.ValuePool GetValuePool(
            IDK.SavedNode node,
            Unit caster,
            System.Collections.Generic.List<IDK.Node.Connection> links,
            string[] fields) => node.GetValuePool(caster);

        public override System.Collections.IEnumerator RunNode(
            IDK.SavedNode node,
            Unit caster,
            System.Collections.Generic.List<IDK.Node.Connection> links,
            string[] fields,
            IDK.NodeRunner runner)
        {
            var pool = node.GetValuePool(caster);
            // Cleared each run, so the pool holds only units from this run.
            pool.ClearValues();
            if (caster != null)
            {
                foreach (GameObject origin in
                    AcNodeFixes.Objects(links, caster))
                {
                    if (origin == null) continue;
                    try
                    {
                        // Field 5 selects the team; any value other than "Other Team" uses the
                        // caster's team.
                        Team team = X.Get(fields, 5, "My Team") ==
                            "Other Team"
                                ? TeamUtlity.GetOtherTeam(caster.Team)
                                : caster.Team;
                        Unit unit = ExtraUnitSpawn.Spawn(
                            X.Get(fields, 0, ""),
                            origin.transform.position,
                            Quaternion.identity,
                            team);
                        if (unit == null) continue;
                        ExtraUnitSpawn.FaceEnemy(unit);
                        // Facing first, then translating in Space.Self, makes fields 1–3 local
                        // offsets; for example, field 3 = 2 moves the unit 2 units toward the
                        // enemy. Each value passes through EffectObjectX.Finite with a fallback of
                        // 0.
                        unit.transform.Translate(
                            new Vector3(
                                EffectObjectX.Finite(X.Num(fields, 1, 0f), 0f),
                                EffectObjectX.Finite(X.Num(fields, 2, 0f), 0f),
                                EffectObjectX.Finite(X.Num(fields, 3, 0f), 0f)),
                            Space.Self);
                        // "Face twice" re-aims from the offset position.
                        if (X.Get(fields, 4, "Face once") == "Face twice")
                            ExtraUnitSpawn.FaceEnemy(unit);
                        pool.AddValue(unit);
                    }
                    catch (System.Exception error)
                    {
                        // A failure is logged for that origin only, and the loop moves on to the
                        // next.
                        AcNodeFixes.Warn("Spawn unit", error);
                    }
                }
            }
            // Continues the graph once, after all origins are handled.
            yield return AcNodeFixes.Tail(node, runner);
        }
    }
}
