/*
 * Replaces a unit with a freshly spawned unit of another key, taken from field 0. The new unit
 * matches the old one's position, facing and foot height, and can inherit health or face an enemy.
 * When the replaced unit is the caster, TransformContinuation moves the caster's node graph to the
 * new unit before the old one is destroyed. The graph's tail then runs on the new runner, and this
 * coroutine stops. Otherwise the tail runs on the original runner. TransformContinuation checks
 * every precondition before changing anything and rolls back its own keys and objects when
 * registration fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    public sealed class TransformUnitExtraNode : IBehaviorNode
    {
        public override ValuePool GetValuePool(
            SavedNode node,
            Unit caster,
            List<Node.Connection> links,
            string[] fields) => node.GetValuePool(caster);

        public override IEnumerator RunNode(
            SavedNode node,
            Unit caster,
            List<Node.Connection> links,
            string[] fields,
            NodeRunner runner)
        {
            var pool = node.GetValuePool(caster);
            pool.ClearValues();
            Unit[] input = AcNodeFixes.Units(links, caster);
            // The first linked unit, or the caster when there are no links.
            Unit old = input.Length > 0 ? input[0] : caster;
            if (old != null && old.data != null)
            {
                Unit unit = null;
                try
                {
                    // The forward reference object holds the visible facing, so it is preferred
                    // over the root.
                    Quaternion rotation = old.data.characterForwardObject != null
                        ? old.data.characterForwardObject.rotation
                        : old.transform.rotation;
                    unit = ExtraUnitSpawn.Spawn(
                        X.Get(fields, 0, ""),
                        old.transform.position,
                        rotation,
                        old.Team);
                    if (unit != null && unit.data != null)
                    {
                        // Aligns feet, then adds field 1 as height: old feet at y 0.1 and new at
                        // 0.4 shift the unit by -0.3.
                        unit.transform.position +=
                            ExtraUnitSpawn.Feet(old) -
                            ExtraUnitSpawn.Feet(unit) +
                            Vector3.up *
                                EffectObjectX.Finite(X.Num(fields, 1, 0f), 0f);
                        // Field 2 "Inherit health" copies current health, and field 3 "Face enemy"
                        // turns the unit.
                        if (X.Get(fields, 2, "") == "Inherit health")
                            unit.data.health = old.data.health;
                        if (X.Get(fields, 3, "") == "Face enemy")
                            ExtraUnitSpawn.FaceEnemy(unit);
                        bool owned = false;
                        // The graph moves only when the caster itself is replaced; other targets
                        // leave it on the caster.
                        if (old == caster && runner != null)
                        {
                            try
                            {
                                runner = TransformContinuation.Transfer(
                                    runner,
                                    caster,
                                    unit);
                                owned = true;
                            }
                            catch
                            {
                                // Destroys the half-made replacement, then rethrows so the outer
                                // handler logs the failure.
                                UnityEngine.Object.Destroy(unit.gameObject);
                                throw;
                            }
                        }
                        pool.AddValue(unit);
                        pool.AddValue(unit.gameObject);
                        if (unit.data.mainRig != null)
                            pool.AddValue(unit.data.mainRig);
                        // The tail starts on the continuation runner under the new unit, and yield
                        // break stops this coroutine so the tail does not run twice.
                        if (owned)
                            runner.StartCoroutine(AcNodeFixes.Tail(
                                node,
                                runner));
                        UnityEngine.Object.Destroy(old.gameObject);
                        // Cleared so the catch below no longer destroys a finished replacement.
                        unit = null;
                        if (owned) yield break;
                    }
                }
                catch (Exception error)
                {
                    if (unit != null)
                        UnityEngine.Object.Destroy(unit.gameObject);
                    AcNodeFixes.Warn("Transform unit", error);
                }
            }
            // Reached when no graph moved or on failure; runner is still the original here.
            yield return AcNodeFixes.Tail(node, runner);
        }
    }

    // Preserve the SDK node's single ownership model by moving the original
    // NodeScene and exact SavedNode pool/runner keys to the replacement unit.
    // No previously valid node can be stopped before its replacement exists.
    internal static class TransformContinuation
    {
        /// <summary>
        /// Returns a new runner on a child of next, and throws before changing anything when the
        /// source lacks a matching valid lease or when any node is already keyed by next.
        /// </summary>
        internal static NodeRunner Transfer(
            NodeRunner source,
            Unit previous,
            Unit next)
        {
            NodeGraphLease lease = source.GetComponent<NodeGraphLease>();
            if (lease == null || lease.Scene != source.nodeScene ||
                !NodeGraphRuntime.Valid(source.nodeScene))
                throw new InvalidOperationException(
                    "Transform requires an owned runtime graph.");
            foreach (SavedNode validate in source.nodeScene.everyNode)
            {
                if (validate.valuePools == null ||
                    validate.nodeRunners == null ||
                    validate.valuePools.ContainsKey(next) ||
                    validate.nodeRunners.ContainsKey(next))
                    throw new InvalidOperationException(
                        "Transform destination already owns this graph.");
            }
            var owner = new GameObject("AC transform continuation");
            // Passing false keeps the local transform, so the child sits at the new unit's origin.
            owner.transform.SetParent(next.transform, false);
            NodeRunner runner = null;
            NodeGraphLease next_lease = null;
            // Records the nodes touched, so rollback removes only keys this call added.
            var added = new List<SavedNode>();
            try
            {
                runner = owner.AddComponent<NodeRunner>();
                next_lease = owner.AddComponent<NodeGraphLease>();
                runner.nodeScene = source.nodeScene;
                foreach (SavedNode node in source.nodeScene.everyNode)
                {
                    added.Add(node);
                    // A value pool is moved only when the previous unit had one; the runner key is
                    // always added.
                    if (node.valuePools.TryGetValue(previous, out
                        ValuePool pool)) node.valuePools.Add(next, pool);
                    node.nodeRunners.Add(next, runner);
                }
                // The new lease takes the scene before the old one releases it.
                next_lease.Own(source.nodeScene);
                next_lease.Started = true;
                lease.Scene = null;
                foreach (SavedNode node in added)
                {
                    node.valuePools.Remove(previous);
                    node.nodeRunners.Remove(previous);
                }
            }
            catch
            {
                foreach (SavedNode node in added)
                {
                    node.valuePools.Remove(next);
                    node.nodeRunners.Remove(next);
                }
                // Rollback releases the new lease and destroys the child object with its runner.
                if (next_lease != null) next_lease.Scene = null;
                UnityEngine.Object.Destroy(owner);
                throw;
            }
            return runner;
        }
    }
}
