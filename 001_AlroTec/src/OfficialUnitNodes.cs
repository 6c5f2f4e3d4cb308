/*
 * Registers node blueprints for reading unit rig data, counting object variables, applying unit
 * effects, toggling equipped props and timed buffs, and defines most of the node classes they
 * point to. Register adds each key only when it is absent, then promotes three older keys to the
 * new ones. The value nodes read connected units again on each request and put one result per
 * usable unit into a fresh pool. The behavior nodes defined here act on each connected unit, wrap
 * each step in a try so one failure is logged while the rest continue, and always yield the tail
 * so the graph goes on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using IDK;
using IDK.Node_Related_Scripts;
using IDK.NodeScripts;
using Landfall.TABS;
using Stitcher;
using UnityEngine;

namespace AlroTec
{
    internal static class OfficialUnitNodes
    {
        internal static void Register()
        {
            Dictionary<string, NodeBlueprint> db = IDK.Main.nodeDatabase;
            if (db == null) return;
            // CorrectRegistration runs on every call, before the checks below, even when all keys
            // already exist.
            AcNodeFixes.CorrectRegistration();
            if (!db.ContainsKey("AACEXTRA_GETUNITRIGTYPE"))
                AlroTecPlugin.Add(db, "AACEXTRA_GETUNITRIGTYPE", "Get unit rig type", "Data",
                    Color.white,
                    new List<NodeBlueprint.ConnectionType> {
                        NodeBlueprint.ConnectionType.Unit,
                        NodeBlueprint.ConnectionType.Variable2 },
                    new List<NodeBlueprint.Field>(),
                    typeof(GetOfficialRigTypeNode));
            if (!db.ContainsKey("AACEXTRA_UNITISHUMANOID"))
                AlroTecPlugin.Add(db, "AACEXTRA_UNITISHUMANOID", "Is official humanoid rig",
                    "Data", Color.white,
                    new List<NodeBlueprint.ConnectionType> {
                        NodeBlueprint.ConnectionType.Unit,
                        NodeBlueprint.ConnectionType.Variable2 },
                    new List<NodeBlueprint.Field>(),
                    typeof(IsOfficialHumanoidNode));
            if (!db.ContainsKey("AACEXTRA_GETUNITRIGS"))
                AlroTecPlugin.Add(db, "AACEXTRA_GETUNITRIGS", "Get unit physics bodies", "Data",
                    Color.green,
                    new List<NodeBlueprint.ConnectionType> {
                        NodeBlueprint.ConnectionType.Unit,
                        NodeBlueprint.ConnectionType.GameObject },
                    new List<NodeBlueprint.Field>(),
                    typeof(GetOfficialUnitBodiesNode));
            if (!db.ContainsKey("AACEXTRA_OBJECTVARLENGTH"))
                AlroTecPlugin.Add(db, "AACEXTRA_OBJECTVARLENGTH", "Get object variable length",
                    "Object Variables", Color.blue,
                    new List<NodeBlueprint.ConnectionType> {
                        NodeBlueprint.ConnectionType.ObjectVariable,
                        NodeBlueprint.ConnectionType.Variable2 },
                    new List<NodeBlueprint.Field>(),
                    typeof(ObjectVariableLengthNode));
            // Field order fixes the indices that ApplyOfficialUnitEffectNode reads: effect name at
            // 0, policy at 1, multiplier at 2. The policy text must equal the literal "Stack a new
            // copy" to stack, and any other value refreshes.
            if (!db.ContainsKey("AACEXTRA_APPLYUNITEFFECT"))
                AlroTecPlugin.Add(db, "AACEXTRA_APPLYUNITEFFECT", "Apply or refresh unit effect",
                    "Unit Tools", Color.red,
                    new List<NodeBlueprint.ConnectionType> {
                        NodeBlueprint.ConnectionType.Unit, NodeBlueprint.ConnectionType.Event,
                        NodeBlueprint.ConnectionType.Object, NodeBlueprint.ConnectionType.GameObject },
                    new List<NodeBlueprint.Field> {
                        new NodeBlueprint.Field("Effect", TMPro.TMP_InputField.ContentType.Standard) {
                            fieldType = NodeBlueprint.Field.FieldType.DropDown },
                        AlroTecPlugin.Drop("Policy", "Refresh existing", "Stack a new copy"),
                        AlroTecPlugin.Num("Damage multiplier", 1f)
                    },
                    typeof(ApplyOfficialUnitEffectNode));
            // Visibility is read at index 0, where only "Hide" hides; the two numbers at 1 and 2
            // become an inclusive range of prop indices.
            if (!db.ContainsKey("AACEXTRA_SETPROPVISIBILITY"))
                AlroTecPlugin.Add(db, "AACEXTRA_SETPROPVISIBILITY", "Set equipped prop visibility",
                    "Unit Tools", Color.green,
                    new List<NodeBlueprint.ConnectionType> {
                        NodeBlueprint.ConnectionType.Unit, NodeBlueprint.ConnectionType.Event,
                        NodeBlueprint.ConnectionType.Object },
                    new List<NodeBlueprint.Field> {
                        AlroTecPlugin.Drop("Visibility", "Show", "Hide"),
                        AlroTecPlugin.Num("First index", 0f),
                        AlroTecPlugin.Num("Last index -1 for all", -1f)
                    },
                    typeof(SetOfficialPropVisibilityNode));
            if (!db.ContainsKey("AACEXTRA_TIMEDUNITBUFF"))
                AlroTecPlugin.Add(db, "AACEXTRA_TIMEDUNITBUFF", "Apply timed unit buff", "Data",
                    Color.white,
                    new List<NodeBlueprint.ConnectionType> {
                        NodeBlueprint.ConnectionType.Unit, NodeBlueprint.ConnectionType.Event,
                        NodeBlueprint.ConnectionType.Object },
                    new List<NodeBlueprint.Field> {
                        AlroTecPlugin.Num("Duration", 1f),
                        AlroTecPlugin.Num("Amount percent", 10f),
                        AlroTecPlugin.Drop("Mode", "All", "Heal only", "Increase damage",
                            "Speed up", "Speed up attacks")
                    },
                    typeof(TimedUnitBuffNode));
            // Runs after the additions above, so each target key is already in the database.
            NodeVersions.Promote("QUICKBUFF", "AACEXTRA_TIMEDUNITBUFF", null);
            NodeVersions.Promote("ADDEFFECT", "AACEXTRA_APPLYUNITEFFECT", null);
            NodeVersions.Promote("TOGGLEPROPS", "AACEXTRA_SETPROPVISIBILITY", null);
        }
    }

    public sealed class GetOfficialRigTypeNode : IValueNode
    {
        public override bool IsDynamic() { return true; }
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit,
            List<Node.Connection> connections, string[] fields)
        { return GetDynamicValue(savedNode, unit, connections, fields); }
        /// <summary>
        /// Stores the RigType enum as its integer value; null units are skipped, so the pool may
        /// hold fewer entries than there are connected units.
        /// </summary>
        public override ValuePool GetDynamicValue(SavedNode savedNode, Unit unit,
            List<Node.Connection> connections, string[] fields)
        {
            ValuePool pool = new ValuePool();
            foreach (Unit u in AcNodeFixes.Units(connections, unit))
                if (u != null) pool.AddValue(new Variable { value = (int)u.RigType });
            return pool;
        }
    }

    public sealed class IsOfficialHumanoidNode : IValueNode
    {
        public override bool IsDynamic() { return true; }
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit,
            List<Node.Connection> connections, string[] fields)
        { return GetDynamicValue(savedNode, unit, connections, fields); }
        /// <summary>
        /// Yields 1 for the Gorilla, Spider and GorillaWeapon rig types and 0 for any other rig,
        /// one entry per non-null unit.
        /// </summary>
        public override ValuePool GetDynamicValue(SavedNode savedNode, Unit unit,
            List<Node.Connection> connections, string[] fields)
        {
            ValuePool pool = new ValuePool();
            foreach (Unit u in AcNodeFixes.Units(connections, unit))
            {
                if (u == null) continue;
                TransformCatalog.RigType rig = u.RigType;
                pool.AddValue(new Variable { value = rig == TransformCatalog.RigType.Gorilla ||
                    rig == TransformCatalog.RigType.Spider ||
                    rig == TransformCatalog.RigType.GorillaWeapon ? 1f : 0f });
            }
            return pool;
        }
    }

    public sealed class GetOfficialUnitBodiesNode : IValueNode
    {
        public override bool IsDynamic() { return true; }
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit,
            List<Node.Connection> connections, string[] fields)
        { return GetDynamicValue(savedNode, unit, connections, fields); }
        /// <summary>
        /// Each distinct body adds two entries, its GameObject and then the Rigidbody, so the pool
        /// alternates between them. The seen set is rebuilt for every unit, so a repeat within one
        /// unit's AllRigs is dropped, but different units are not checked against each other. Units
        /// with no data, no rig holder or no array are skipped.
        /// </summary>
        public override ValuePool GetDynamicValue(SavedNode savedNode, Unit unit,
            List<Node.Connection> connections, string[] fields)
        {
            ValuePool pool = new ValuePool();
            foreach (Unit u in AcNodeFixes.Units(connections, unit))
            {
                if (u == null || u.data == null || u.data.allRigs == null) continue;
                Rigidbody[] rigs = u.data.allRigs.AllRigs;
                if (rigs == null) continue;
                HashSet<Rigidbody> seen = new HashSet<Rigidbody>();
                foreach (Rigidbody rb in rigs)
                    if (rb != null && seen.Add(rb))
                    {
                        pool.AddValue(rb.gameObject);
                        pool.AddValue(rb);
                    }
            }
            return pool;
        }
    }

    public sealed class ObjectVariableLengthNode : IValueNode
    {
        public override bool IsDynamic() { return true; }
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit,
            List<Node.Connection> connections, string[] fields)
        { return GetDynamicValue(savedNode, unit, connections, fields); }
        public override ValuePool GetDynamicValue(SavedNode savedNode, Unit unit,
            List<Node.Connection> connections, string[] fields)
        {
            ValuePool pool = new ValuePool();
            foreach (ObjectVariable variable in AcNodeFixes.Input<ObjectVariable>(connections,
                unit, NodeBlueprint.ConnectionType.ObjectVariable))
            {
                // A variable whose value is null reports length 0; otherwise the value is cast to
                // object[] and its Length is stored.
                if (variable != null)
                    pool.AddValue(new Variable { value = (object[])variable.value == null
                        ? 0 : ((object[])variable.value).Length });
            }
            return pool;
        }
    }

    public sealed class ApplyOfficialUnitEffectNode : IBehaviorNode
    {
        /// <summary>
        /// Returns the saved node's pool, which RunNode fills with the effect objects it touched.
        /// </summary>
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit,
            List<Node.Connection> connections, string[] fields)
        { return savedNode.GetValuePool(unit); }
        /// <summary>
        /// RunNode is an iterator, so its body lives in a nested type, which
        /// NativeObjectConstructionPatch reaches through this outermost IBehaviorNode subclass.
        /// </summary>
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit,
            List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            if (unit == null || savedNode == null) yield break;
            ValuePool pool = savedNode.GetValuePool(unit);
            // Cleared first so the pool reports only this run's effects and none from earlier
            // runs.
            pool.ClearValues();
            string effectName = X.Get(fields, 0, "");
            GameObject prefab;
            Dictionary<string, GameObject> effects = SharedEffectCatalog.Effects();
            // An unknown name, a null prefab or a prefab without UnitEffectBase skips every
            // target, but the tail below still runs.
            if (effects != null && effects.TryGetValue(effectName, out prefab) &&
                prefab != null)
            {
                UnitEffectBase effect = prefab.GetComponent<UnitEffectBase>();
                if (effect != null)
                {
                    bool stack = X.Get(fields, 1, "Refresh existing") == "Stack a new copy";
                    // The result is floored at 0, so a negative multiplier becomes 0.
                    float multiplier = Mathf.Max(0f, EffectObjectX.Finite(X.Num(fields, 2, 1f), 1f));
                    foreach (Unit target in AcNodeFixes.Units(connections, unit))
                    {
                        // Targets without data are skipped, and so are dead targets unless the
                        // effect sets ShouldSkipDeadTests.
                        if (target == null || target.data == null ||
                            (target.data.Dead && !effect.ShouldSkipDeadTests)) continue;
                        UnitEffectBase created = null;
                        try
                        {
                            // With "Stack a new copy" selected, AddEffectToTarget is never called
                            // and a fresh copy is always made. Otherwise a non-null result is
                            // pinged instead of copied, and a null result falls through to
                            // instantiation.
                            UnitEffectBase instance = stack ? null : UnitEffectBase.AddEffectToTarget(
                                target.gameObject, effect);
                            if (instance == null)
                            {
                                // The copy is parented to the target and placed at its position.
                                // Its team comes from the node's own unit and that unit's
                                // TeamHolder rather than from the target, and DoEffect runs only
                                // after the multiplier and team are set.
                                instance = GameObject.Instantiate(effect, target.transform);
                                created = instance;
                                instance.transform.position = target.transform.position;
                                instance.damageMultiplier = multiplier;
                                TeamHolder.AddTeamHolder(instance.gameObject, unit,
                                    unit.GetComponentInParent<TeamHolder>());
                                instance.DoEffect();
                            }
                            else instance.Ping();
                            if (instance != null) pool.AddValue(instance.gameObject);
                        }
                        catch (Exception ex)
                        {
                            // Only a copy made in this iteration is destroyed, so a failure after
                            // pinging an existing effect leaves that effect in place; the error is
                            // logged and the next target is tried.
                            if (created != null) UnityEngine.Object.Destroy(created.gameObject);
                            AcNodeFixes.Warn("Apply unit effect", ex);
                        }
                    }
                }
            }
            // Yielded on every path past the opening null check, including when the effect lookup
            // fails.
            yield return AcNodeFixes.Tail(savedNode, nodeRunner);
        }
    }

    public sealed class SetOfficialPropVisibilityNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit,
            List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            // Any value other than "Hide" shows the props.
            bool show = X.Get(fields, 0, "Show") != "Hide";
            foreach (Unit target in AcNodeFixes.Units(connections, unit))
            {
                if (target == null) continue;
                // Inactive props are included, and the range below is computed per target because
                // each unit has its own prop count.
                PropItem[] props = target.GetComponentsInChildren<PropItem>(true);
                // First is clamped to between 0 and props.Length and truncated. Last runs to the
                // end when negative and is otherwise capped at the final index. With 5 props,
                // values 1.7 and -1 give indices 1 to 4. A first of 7 clamps to 5 and the loop
                // does not run, and a last of 10 caps at 4. With no props last is -1, so nothing
                // runs.
                int first = (int)Mathf.Clamp(EffectObjectX.Finite(X.Num(fields, 1, 0f), 0f),
                    0f, props.Length);
                float rawLast = EffectObjectX.Finite(X.Num(fields, 2, -1f), -1f);
                int last = rawLast < 0f
                    ? props.Length - 1 : (int)Mathf.Min(rawLast, props.Length - 1);
                for (int i = first; i <= last; i++)
                {
                    // Props carrying a Weapon component are left untouched. Each SetVisibility
                    // call has its own try, so one failing prop does not stop the rest.
                    if (props[i] == null || props[i].GetComponent<Weapon>() != null) continue;
                    try { props[i].SetVisibility(show, false); }
                    catch (Exception ex) { AcNodeFixes.Warn("Prop visibility", ex); }
                }
            }
            // Yielded after all targets, so the graph continues whether or not any prop changed.
            yield return AcNodeFixes.Tail(savedNode, nodeRunner);
        }
    }
}
