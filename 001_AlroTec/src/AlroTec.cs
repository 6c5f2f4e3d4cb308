/*
 * Harmony patches change how a node-graph ability editor and its node runtime behave. Drag events
 * on the scene and on node windows go to AcGraphViewport and AcNodeDrag, and each scene that
 * NodeManager builds gets its zoom from AcGraphViewport. Prefix patches that read the AcNodeFixes
 * switches replace the health reads and writes, body-part lookup, the teleport and rotate nodes,
 * and the highest-cost unit search. These share its Input, Units, Objects and Tail helpers to read
 * connected value pools and then continue the flow. A transpiler sends the behavior dispatch
 * inside several iterators through a particle Count guard, and NodeField.Value is bridged to label
 * text for eligible fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;
using Unity.Entities;
using IDK;
using IDK.NodeScripts;
using IDK.Node_Related_Scripts;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Connection = IDK.Node.Connection;
using ConnectionType = IDK.NodeBlueprint.ConnectionType;

namespace AlroTec
{
    // =========================================================================
    // Node viewport — movement, dragging and construction
    // =========================================================================

    // Movement is panning.
    [HarmonyPatch(typeof(NodeSceneMovement), "OnDrag")]
    internal static class AcViewportPanPatch
    {
        /// <summary>
        /// Priority 1000 is above Harmony's Priority.First (800), so this prefix is ordered ahead
        /// of prefixes that use the standard priorities.
        /// </summary>
        [HarmonyPriority(1000)]
        private static bool Prefix(NodeSceneMovement __instance, PointerEventData eventData)
        {
            // A missing movement component passes a null manager rather than throwing, so Pan must
            // cope with null.
            AcGraphViewport.Pan(eventData, __instance != null ? __instance.nodeman : null);
            // Returning false skips NodeSceneMovement.OnDrag, so panning comes only from
            // AcGraphViewport.
            return false;
        }
    }

    [HarmonyPatch(typeof(NodeWindow), "OnDrag")]
    internal static class AcViewportNodeDragPatch
    {
        /// <summary>
        /// The original window drag never runs. When Ensure returns null the drag event is simply
        /// dropped.
        /// </summary>
        private static bool Prefix(NodeWindow __instance, PointerEventData eventData)
        {
            // Ensure is called on every drag event, so whatever it returns for the window is used
            // for each movement step.
            AcNodeDrag drag = AcNodeDrag.Ensure(__instance);
            if (drag != null) drag.Drag(eventData);
            return false;
        }
    }

    /// <summary>
    /// A postfix sees the finished scene as __result and can adjust it before the caller receives
    /// it.
    /// </summary>
    [HarmonyPatch(typeof(NodeManager), "BuildNodeScene")]
    internal static class AcViewportBuildPatch
    {
        private static void Postfix(NodeManager __instance, NodeScene __result)
        {
            // A failed or empty build is left as it is.
            if (__result == null) return;
            // If CaptureZoom throws, the scene keeps whatever zoom it already had and only a
            // warning is logged.
            try { __result.zoom = AcGraphViewport.CaptureZoom(__instance); }
            catch (Exception error)
            {
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogWarning("(AC viewport) layout capture unavailable: " + error.Message);
            }
        }
    }

    // =========================================================================
    // Self-contained fixes for the original node runtime
    // =========================================================================

    internal static class AcNodeFixes
    {
        /// <summary>
        /// Every switch defaults to true, so the fixes are active even if Configure never runs.
        /// Configure overwrites them from the NodeFixes config section.
        /// </summary>
        internal static bool Health = true, Body = true, Equipment = true, Events = true;
        internal static bool Spawn = true, Targeting = true, Parry = true;
        /// <summary>
        /// Holds operation names that have already logged, so each operation reports only its first
        /// failure.
        /// </summary>
        private static readonly HashSet<string> Warnings = new HashSet<string>();

        /// <summary>
        /// Each Value is read once here. A later change to an entry only takes effect after
        /// Configure is called again.
        /// </summary>
        internal static void Configure(ConfigFile config)
        {
            Health = config.Bind("NodeFixes", "Health", true,
                "Live health reads, bounded value pools, correct percentages and lethal health assignment.").Value;
            Body = config.Bind("NodeFixes", "BodyParts", true,
                "Skip missing body parts; correct Both Hands and Torso mappings.").Value;
            Equipment = config.Bind("NodeFixes", "DropEquipment", true,
                "Use official drop APIs and respect items that cannot be disarmed.").Value;
            Events = config.Bind("NodeFixes", "DeathEvents", true,
                "Use public death subscriptions with duplicate and lifetime protection.").Value;
            Spawn = config.Bind("NodeFixes", "SpawnUnit", true,
                "Let UnitBlueprint.Spawn initialize abilities once, without reloading them a second time.").Value;
            Targeting = config.Bind("NodeFixes", "StatsAndTargeting", true,
                "Correct cooldown registration and choose the highest-cost unit without a 999 cost ceiling.").Value;
            Parry = config.Bind("NodeFixes", "LegacyParry", true,
                "Normalize reflection normals and guard missing projectile components. Original force-parry semantics remain.").Value;
        }

        /// <summary>
        /// HashSet.Add returns false for a name already present, so a second Warn("Set health",
        /// ...) logs nothing. The name is recorded even when Log is null, so that first report is
        /// then lost.
        /// </summary>
        internal static void Warn(string operation, Exception error)
        {
            if (Warnings.Add(operation) && AlroTecPlugin.Log != null)
                AlroTecPlugin.Log.LogWarning("(AC node fixes) " + operation + ": " + error);
        }

        /// <summary>
        /// Every failure path returns an empty array rather than null: missing connections or
        /// caster, no node on the port, no pool, or a pool with no values. Callers can therefore
        /// loop without null checks.
        /// </summary>
        internal static T[] Input<T>(List<Connection> connections, Unit caster, ConnectionType port)
        {
            if (connections == null || caster == null) return new T[0];
            // Finds the node wired to the given input port.
            SavedNode source = Utility.GetNode(connections, port);
            if (source == null) return new T[0];
            // The pool is resolved for this caster, so different casters can read different values
            // from the same source node.
            ValuePool pool = Utility.GetValuePoolSmart(source, caster);
            return pool != null ? pool.GetValues<T>() ?? new T[0] : new T[0];
        }

        /// <summary>
        /// Typed shorthand for the Unit input port.
        /// </summary>
        internal static Unit[] Units(List<Connection> c, Unit u)
        { return Input<Unit>(c, u, ConnectionType.Unit); }

        /// <summary>
        /// Typed shorthand for the Object input port.
        /// </summary>
        internal static GameObject[] Objects(List<Connection> c, Unit u)
        { return Input<GameObject>(c, u, ConnectionType.Object); }

        /// <summary>
        /// Continues the graph through output 0 once a replacement node has finished. If the runner
        /// is missing or inactive the iterator ends and the flow stops here.
        /// </summary>
        internal static IEnumerator Tail(SavedNode node, NodeRunner runner)
        {
            if (node != null && runner != null && runner.isActiveAndEnabled)
                yield return Utility.TriggerConnection(node, runner, 0);
        }

        /// <summary>
        /// Maps a field's part name to a body transform. "Right Knee" and "Left Knee" return the
        /// leg transforms, and Hip goes through hip.transform. Any other name, including "Root" and
        /// "All", gives null.
        /// </summary>
        internal static Transform Part(DataHandler data, string part)
        {
            if (data == null) return null;
            switch (part)
            {
                case "Head": return data.head;
                case "Torso": return data.torso;
                case "Hip": return data.hip == null ? null : data.hip.transform;
                case "Right Arm": return data.rightArm;
                case "Left Arm": return data.leftArm;
                case "Right Hand": return data.rightHand;
                case "Left Hand": return data.leftHand;
                case "Right Knee": return data.legRight;
                case "Left Knee": return data.legLeft;
                case "Right Foot": return data.footRight;
                case "Left Foot": return data.footLeft;
            }
            return null;
        }

        /// <summary>
        /// Adds one or two entries per part: the GameObject always, then its Rigidbody when one
        /// exists. A null part adds nothing.
        /// </summary>
        private static void AddPart(ValuePool pool, Transform part)
        {
            if (part == null) return;
            pool.AddValue<GameObject>(part.gameObject);
            Rigidbody body = part.GetComponent<Rigidbody>();
            if (body != null) pool.AddValue<Rigidbody>(body);
        }

        /// <summary>
        /// Builds one pool holding the chosen part for every connected unit. An exception on one
        /// unit is warned about and skipped, so the other units still contribute.
        /// </summary>
        internal static ValuePool BodyParts(List<Connection> connections, Unit caster, string part)
        {
            ValuePool pool = new ValuePool();
            foreach (Unit unit in Units(connections, caster))
            {
                if (unit == null || unit.data == null) continue;
                try
                {
                    DataHandler data = unit.data;
                    // "Root" pairs the unit's own GameObject with the torso's Rigidbody, not a
                    // Rigidbody on the root object.
                    if (part == "Root")
                    {
                        pool.AddValue<GameObject>(unit.gameObject);
                        if (data.torso != null)
                        {
                            Rigidbody body = data.torso.GetComponent<Rigidbody>();
                            if (body != null) pool.AddValue<Rigidbody>(body);
                        }
                    }
                    else if (part == "Both Hands") { AddPart(pool, data.rightHand); AddPart(pool, data.leftHand); }
                    else if (part == "Both Foots") { AddPart(pool, data.footLeft); AddPart(pool, data.footRight); }
                    else if (part == "All")
                    {
                        // Parts are added in this fixed order, with Hip last. Parts that are
                        // absent are skipped inside AddPart.
                        foreach (Transform item in new[] { data.torso, data.head, data.rightArm, data.leftArm,
                            data.rightHand, data.leftHand, data.legRight, data.legLeft, data.footRight, data.footLeft, Part(data, "Hip") })
                            AddPart(pool, item);
                    }
                    else if (part == "Mesh")
                    {
                        // The blueprint's UnitBase supplies the reference mesh. If it has no
                        // skinned mesh, this unit adds nothing and the loop moves to the next
                        // unit.
                        GameObject baseObject = unit.unitBlueprint == null ? null : unit.unitBlueprint.UnitBase;
                        SkinnedMeshRenderer baseMesh = baseObject == null ? null : baseObject.GetComponentInChildren<SkinnedMeshRenderer>();
                        if (baseMesh == null || baseMesh.sharedMesh == null) continue;
                        // Only the first renderer that shares the base mesh counts, and the pool
                        // gets that renderer's parent object, not the renderer itself.
                        foreach (SkinnedMeshRenderer renderer in unit.GetComponentsInChildren<SkinnedMeshRenderer>())
                            if (renderer != null && renderer.sharedMesh == baseMesh.sharedMesh && renderer.transform.parent != null)
                            { pool.AddValue<GameObject>(renderer.transform.parent.gameObject); break; }
                    }
                    else AddPart(pool, Part(data, part));
                }
                catch (Exception error) { Warn("Get body part", error); }
            }
            return pool;
        }

        /// <summary>
        /// Changes the shared SETUNITCOOLDOWN blueprint in the node database only while patches and
        /// the Targeting switch are on. Running it again does nothing, because the function then no
        /// longer equals SetUnitDamage.
        /// </summary>
        internal static void CorrectRegistration()
        {
            NodeBlueprint cooldownBlueprint;
            if (AlroTecPlugin.PatchesEnabled && Targeting && Main.nodeDatabase != null &&
                Main.nodeDatabase.TryGetValue("SETUNITCOOLDOWN", out cooldownBlueprint) && cooldownBlueprint != null &&
                cooldownBlueprint.nodeFunction == typeof(SetUnitDamage))
            {
                // Every later SavedNode that reads this blueprint now sees SetAttackSpeed.
                cooldownBlueprint.nodeFunction = typeof(SetAttackSpeed);
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogInfo("(AC node fixes) SETUNITCOOLDOWN now uses SetAttackSpeed, instead of SetUnitDamage.");
            }
        }

    }

    // Enforce the cooldown implementation at the resolver that the editor uses.
    [HarmonyPatch(typeof(SavedNode), "get_InstanceFunction")]
    public static class AcCooldownImplementationPatch
    {
        /// <summary>
        /// Runs on each read of InstanceFunction, so the swap also covers blueprints that
        /// CorrectRegistration did not reach. Unlike CorrectRegistration, it only checks the
        /// Targeting switch.
        /// </summary>
        private static void Prefix(SavedNode __instance)
        {
            if (!AcNodeFixes.Targeting || __instance.blueprint == null || __instance.blueprint.key != "SETUNITCOOLDOWN") return;
            // Blueprints are shared objects, so this change reaches every node that uses the key.
            if (__instance.blueprint.nodeFunction == typeof(SetUnitDamage)) __instance.blueprint.nodeFunction = typeof(SetAttackSpeed);
            // An m_instance that is still a SetUnitDamage is dropped, so the getter does not hand
            // back that cached object for the swapped function.
            if (__instance.blueprint.nodeFunction == typeof(SetAttackSpeed) && __instance.m_instance is SetUnitDamage) __instance.m_instance = null;
        }
    }

    [HarmonyPatch]
    public static class AcHealthDynamicPatch
    {
        /// <summary>
        /// Patches IsDynamic on both health nodes with the same postfix.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        { yield return AccessTools.Method(typeof(GetMaxUnitHealth), "IsDynamic"); yield return AccessTools.Method(typeof(GetUnitHealth), "IsDynamic"); }
        /// <summary>
        /// Forcing true makes both health nodes report as dynamic while the Health switch is on.
        /// </summary>
        private static void Postfix(ref bool __result) { if (AcNodeFixes.Health) __result = true; }
    }

    [HarmonyPatch]
    public static class AcHealthValuePatch
    {
        /// <summary>
        /// Produces four targets: GetValuePool and GetDynamicValue on each of the two health node
        /// types.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (Type type in new[] { typeof(GetMaxUnitHealth), typeof(GetUnitHealth) })
                foreach (string name in new[] { "GetValuePool", "GetDynamicValue" })
                    yield return AccessTools.Method(type, name);
        }

        /// <summary>
        /// One prefix serves all four targets. It tells max from current health by the instance
        /// type and adds one Variable per connected unit that has data.
        /// </summary>
        private static bool Prefix(IValueNode __instance, Unit unit, List<Connection> connections,
            string[] fields, ref ValuePool __result)
        {
            if (!AcNodeFixes.Health) return true;
            ValuePool pool = new ValuePool();
            bool max = __instance is GetMaxUnitHealth;
            foreach (Unit target in AcNodeFixes.Units(connections, unit))
            {
                if (target == null || target.data == null) continue;
                float value = max ? target.data.maxHealth : target.data.health;
                // Any field-0 value other than "Normal" switches current health to a percentage.
                // For example, health 30 with maxHealth 120 gives 25, and a maxHealth of 0 or less
                // gives 0.
                if (!max && X.Get(fields, 0, "Normal") != "Normal")
                    value = target.data.maxHealth > 0f ? value / target.data.maxHealth * 100f : 0f;
                // The value passes through EffectObjectX.Finite with 0 as the second argument
                // before it enters the pool.
                pool.AddValue<Variable>(new Variable { value = EffectObjectX.Finite(value, 0f) });
            }
            // The pool is returned even when empty, and the original method is skipped.
            __result = pool;
            return false;
        }
    }

    [HarmonyPatch(typeof(SetUnitHealth), "RunNode")]
    public static class AcSetHealthPatch
    {
        /// <summary>
        /// Replaces the node's coroutine with Run, so the original SetUnitHealth body never
        /// executes while Health is on.
        /// </summary>
        private static bool Prefix(SavedNode savedNode, Unit unit, List<Connection> connections,
            string[] fields, NodeRunner nodeRunner, ref IEnumerator __result)
        {
            if (!AcNodeFixes.Health) return true;
            __result = Run(savedNode, unit, connections, fields, nodeRunner);
            return false;
        }

        private static IEnumerator Run(SavedNode node, Unit caster, List<Connection> connections,
            string[] fields, NodeRunner runner)
        {
            // Field 0 is the amount and field 1 the mode, which defaults to "Set".
            float stat = EffectObjectX.Finite(X.Num(fields, 0, 0f), 0f);
            string mode = X.Get(fields, 1, "Set");
            foreach (Unit target in AcNodeFixes.Units(connections, caster))
            {
                if (target == null || target.data == null) continue;
                try
                {
                    DataHandler data = target.data;
                    float value = data.health;
                    // For example, with health 50 and maxHealth 200, "Add (%)" with stat 10 gives
                    // 50 + 20 = 70, and "Set (%)" with 10 gives 20. An unknown mode leaves that
                    // unit unchanged.
                    switch (mode)
                    {
                        case "Set": value = stat; break;
                        case "Add": value += stat; break;
                        case "Multiply": value *= stat; break;
                        case "Set (%)": value = data.maxHealth * stat / 100f; break;
                        case "Add (%)": value += data.maxHealth * stat / 100f; break;
                        default: continue;
                    }
                    // A NaN or infinite result, such as from "Multiply" by a huge stat, leaves
                    // health as it was.
                    if (float.IsNaN(value) || float.IsInfinity(value)) continue;
                    data.health = value;
                    // A result at or below zero calls Die on a living unit with a health handler,
                    // instead of only storing the value.
                    if (value <= 0f && !data.Dead && data.healthHandler != null) data.healthHandler.Die(null);
                }
                catch (Exception error) { AcNodeFixes.Warn("Set health", error); }
            }
            // The flow continues once, after all targets have been processed, even if none
            // changed.
            yield return AcNodeFixes.Tail(node, runner);
        }
    }

    [HarmonyPatch(typeof(GetGameobject), "GetDynamicValue")]
    public static class AcBodyValuePatch
    {
        /// <summary>
        /// Field 0 picks the part and defaults to "Root". Selection is shared with BodyParts.
        /// </summary>
        private static bool Prefix(Unit unit, List<Connection> connections, string[] fields,
            ref ValuePool __result)
        {
            if (!AcNodeFixes.Body) return true;
            __result = AcNodeFixes.BodyParts(connections, unit, X.Get(fields, 0, "Root"));
            return false;
        }
    }

    [HarmonyPatch(typeof(GoToUnitNode), "RunNode")]
    public static class AcBodyTeleportPatch
    {
        /// <summary>
        /// Priority.Last orders this prefix after prefixes with higher priority on the same method.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(SavedNode savedNode, Unit unit, List<Connection> connections,
            string[] fields, NodeRunner nodeRunner, ref IEnumerator __result)
        {
            if (!AcNodeFixes.Body) return true;
            // The enhanced node keeps its own behaviour unless Aim is manual.
            // Only repair the older standard node here.
            if (NodeVersions.IsEnhanced(savedNode, "GOTOUNIT") && !AimX.IsManual(X.Get(fields, 2, "")))
                return true;
            // Reached for the standard node, or for the enhanced node when its field 2 reads as
            // manual aim.
            __result = Run(savedNode, unit, connections, fields, nodeRunner);
            return false;
        }

        private static IEnumerator Run(SavedNode node, Unit caster, List<Connection> connections,
            string[] fields, NodeRunner runner)
        {
            // Field 0 is the aim mode. "Rotation only" skips position and "Position only" skips
            // rotation; any other value, including the "Both" default, copies both.
            string aim = X.Get(fields, 0, "Both");
            string partName = X.Get(fields, 1, "Head");
            GameObject[] objects = AcNodeFixes.Objects(connections, caster);
            foreach (Unit unit in AcNodeFixes.Units(connections, caster))
            {
                if (unit == null) continue;
                Transform part = AcNodeFixes.Part(unit.data, partName);
                if (part == null) continue;
                // Every connected object is snapped to each unit's part in turn, so with several
                // units the last unit that has that part decides the final pose.
                foreach (GameObject item in objects)
                {
                    if (item == null) continue;
                    if (aim != "Rotation only") item.transform.position = part.position;
                    if (aim != "Position only") item.transform.rotation = part.rotation;
                }
            }
            yield return AcNodeFixes.Tail(node, runner);
        }
    }

    [HarmonyPatch(typeof(RotateTowardsNode), "RunNode")]
    public static class AcBodyRotatePatch
    {
        /// <summary>
        /// Ordered after prefixes with higher priority, as in the teleport patch.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(SavedNode savedNode, Unit unit, List<Connection> connections,
            string[] fields, NodeRunner nodeRunner, ref IEnumerator __result)
        {
            if (!AcNodeFixes.Body) return true;
            // The enhanced rotate node keeps its own behaviour unless Aim is
            // manual. Only repair the older standard node here.
            if (NodeVersions.IsEnhanced(savedNode, "ROTATETOUNIT") && !AimX.IsManual(X.Get(fields, 1, "")))
                return true;
            // Here the enhanced node's aim is read from field 1, while the part name is field 0.
            __result = Run(savedNode, unit, connections, fields, nodeRunner);
            return false;
        }

        private static IEnumerator Run(SavedNode node, Unit caster, List<Connection> connections,
            string[] fields, NodeRunner runner)
        {
            GameObject[] objects = AcNodeFixes.Objects(connections, caster);
            foreach (Unit unit in AcNodeFixes.Units(connections, caster))
            {
                if (unit == null) continue;
                // Units without the named part, including ones with null data, are skipped.
                Transform part = AcNodeFixes.Part(unit.data, X.Get(fields, 0, "Head"));
                if (part == null) continue;
                foreach (GameObject item in objects)
                {
                    if (item == null) continue;
                    Vector3 delta = part.position - item.transform.position;
                    // A squared distance of 1e-6 or less (about 0.001 units) is treated as no
                    // direction, because LookRotation needs a non-zero vector; the object keeps
                    // its rotation.
                    if (delta.sqrMagnitude > 0.000001f)
                        item.transform.rotation = Quaternion.LookRotation(delta);
                }
            }
            yield return AcNodeFixes.Tail(node, runner);
        }
    }

    [HarmonyPatch]
    public static class AcHighestCostPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(MostExspensiveEnemy), "GetMostExpensiveUnit");
            yield return AccessTools.Method(typeof(MostExspensiveTeamMateUnit), "GetMostExpensiveUnit");
        }

        /// <summary>
        /// Starts with meUnit as the result, so a null world or a team with no other eligible unit
        /// returns the caster itself.
        /// </summary>
        private static bool Prefix(object __instance, Unit meUnit, Team team, ref Unit __result)
        {
            if (!AcNodeFixes.Targeting) return true;
            __result = meUnit;
            if (meUnit == null || World.Active == null) return false;
            // Enemy searches look at the other team; teammate searches use the given team.
            Team searched = __instance is MostExspensiveEnemy ? TeamUtlity.GetOtherTeam(team) : team;
            bool found = false;
            // The cost is compared as uint with no upper cap, so any cost can win.
            uint best = 0;
            foreach (Unit candidate in World.Active.GetOrCreateManager<TeamSystem>().GetTeamUnits(searched))
            {
                if (candidate == null || candidate == meUnit || candidate.unitBlueprint == null) continue;
                uint cost = candidate.unitBlueprint.GetUnitCost(true);
                // The first candidate is always taken, and after that only a strictly higher cost
                // replaces it. With costs 500, 1200 and 1200 the first 1200 unit is chosen.
                if (!found || cost > best)
                {
                    found = true;
                    best = cost;
                    __result = candidate;
                }
            }
            return false;
        }
    }

    internal static class AcParticleCountPolicy
    {
        /// <summary>
        /// Accepts finite counts from 1 up to, but not including, int.MaxValue. For example "3" and
        /// "1.5" pass, while "0.5", "0" and negative values fail.
        /// </summary>
        internal static bool CanRun(float parsed)
        {
            // NaN compares false with every number below.
            return !float.IsNaN(parsed) && !float.IsInfinity(parsed) &&
                   parsed >= 1f && parsed < int.MaxValue;
        }
    }

    // Guards the advanced particle node, matched by type name, so that no
    // particular runtime version is assumed.
    internal static class AcParticleDispatch
    {
        /// <summary>
        /// Replaceable notice sink. Setting it to null skips the message but still skips the spawn.
        /// </summary>
        internal static Action<string> Warning = AcParticleGuardNotice.Report;

        public static IEnumerator Run(IBehaviorNode behavior, SavedNode node, Unit unit,
            List<Connection> connections, string[] fields, NodeRunner runner)
        {
            if (behavior != null &&
                (behavior.GetType().FullName == "IDK.NodeScripts.SpawnParticleAdvancedNode" ||
                 behavior is AdvancedParticleNode))
            {
                // Count is field 1. A missing field gives null, which is passed to QuickParse like
                // any other text.
                string countText = fields != null && fields.Length > 1 ? fields[1] : null;
                if (!AcParticleCountPolicy.CanRun(Utility.QuickParse(countText)))
                {
                    ValuePool activeSlots;
                    // The unit's pool on this node is emptied, so nothing remains in it from an
                    // earlier run of the node.
                    if (node != null && unit != null && node.valuePools != null &&
                        node.valuePools.TryGetValue(unit, out activeSlots) && activeSlots != null)
                        activeSlots.ClearValues();
                    Action<string> warning = Warning;
                    if (warning != null)
                    {
                        string safe = countText ?? "<missing>";
                        // Text longer than 64 characters is cut to 64 to keep the notice short.
                        if (safe.Length > 64) safe = safe.Substring(0, 64);
                        warning("Spawn particle (advanced): invalid Count '" + safe +
                            "'. Use a finite number >= 1. This spawn was skipped.");
                    }
                    // A skipped spawn still continues the graph through output 0. Without a
                    // runner, an empty iterator is returned instead of null.
                    if (node != null && runner != null) return Utility.TriggerConnection(node, runner, 0);
                    return Empty();
                }
            }
            // Preserve the original interface call in every normal case.
            return behavior.RunNode(node, unit, connections, fields, runner);
        }

        /// <summary>
        /// Yields nothing, so the caller can iterate it like any other node result.
        /// </summary>
        private static IEnumerator Empty() { yield break; }
    }

    [HarmonyPatch]
    internal static class AcParticleDispatchPatch
    {
        /// <summary>
        /// The patch covers the NodeRunner.RunNode iterator, the optional RunNodeNoDelay type, and
        /// the MarkEventFlow and RepeatFlow iterators. Each must contain exactly one dispatch.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return Iterator(typeof(NodeRunner), "RunNode");
            // Passing false means a missing type returns null instead of throwing, so that target
            // is just left out.
            Type noDelay = typeof(Main).Assembly.GetType("IDK.RunNodeNoDelay", false);
            if (noDelay != null) yield return AccessTools.Method(noDelay, "MoveNext");
            // AC's extracted logic can execute through its emitted event/repeat
            // iterators instead of the common NodeRunner.RunNode method.
            yield return Iterator(typeof(MarkEventFlow), "SerialNode");
            yield return Iterator(typeof(RepeatFlow), "Serial");
        }

        /// <summary>
        /// Returns MoveNext of the first nested IEnumerator type whose name begins with the factory
        /// name in angle brackets. Throwing when none matches makes the patch fail instead of
        /// quietly leaving a target unguarded.
        /// </summary>
        private static MethodInfo Iterator(Type owner, string factory)
        {
            foreach (Type nested in owner.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                if (nested.Name.StartsWith("<" + factory + ">", StringComparison.Ordinal) &&
                    typeof(IEnumerator).IsAssignableFrom(nested))
                    return AccessTools.Method(nested, "MoveNext");
            throw new MissingMethodException(owner.FullName, factory + " iterator MoveNext");
        }

        /// <summary>
        /// Swaps the interface call for a static call with the same stack layout: the behavior and
        /// the five arguments are already pushed when the call executes.
        /// </summary>
        private static IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
            IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            MethodInfo run = AccessTools.Method(typeof(IBehaviorNode), "RunNode");
            MethodInfo guard = AccessTools.Method(typeof(AcParticleDispatch), "Run");
            if (run == null || guard == null) throw new MissingMethodException("Particle dispatch signatures are unavailable");
            List<HarmonyLib.CodeInstruction> code = new List<HarmonyLib.CodeInstruction>(instructions);
            int changed = 0;
            foreach (HarmonyLib.CodeInstruction instruction in code)
            {
                // Only calls to the interface's RunNode match, not calls to other methods.
                if (instruction.Calls(run))
                {
                    // Call replaces Callvirt because the guard is a static method.
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = guard;
                    changed++;
                }
            }
            // Zero or several matches abort the patch for that method rather than rewriting an
            // unexpected body.
            if (changed != 1) throw new InvalidOperationException("Expected one particle behavior dispatch, found " + changed);
            return code;
        }
    }

    internal static class AcParticleGuardNotice
    {
        /// <summary>
        /// Real time before which further notices are dropped. It starts at 0, so the first report
        /// always goes through.
        /// </summary>
        private static float _nextWarning;

        /// <summary>
        /// Throttles to one notice per 4 seconds of real time. A report at 10.0 s blocks those
        /// until 14.0 s, and blocked messages are discarded rather than queued.
        /// </summary>
        internal static void Report(string message)
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (now < _nextWarning) return;
            _nextWarning = now + 4f;
            if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(Particle Count guard) " + message);
            // A failing in-game notice is logged and does not stop the calling node.
            try { AbilitySaving.Notice(message); }
            catch (Exception error)
            { if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("Particle notice unavailable: " + error.Message); }
        }
    }

    /// <summary>
    /// Finds the label to bridge. The field must sit under an object named "Fields" whose parent
    /// has a Node, and a blueprint field must share the field's object name. Dropdown and Text
    /// fields, or a field with no matching name, return null and keep their normal behavior.
    /// Otherwise the result is the text component inside the field's first Button, inactive
    /// children included.
    /// </summary>
    internal static class AcResourceField
    {
        // Resource and other non-build fields use a label button and a separate
        // text component. Limit the bridge to that visual contract.
        internal static TMPro.TextMeshProUGUI Label(NodeField field)
        {
            if (field == null) return null;
            Transform node = field.transform;
            Transform fields = node.parent;
            Node owner = fields != null && fields.name == "Fields" && fields.parent != null
                ? fields.parent.GetComponent<Node>() : null;
            if (owner == null || owner.blueprint == null || owner.blueprint.fields == null) return null;
            foreach (NodeBlueprint.Field authored in owner.blueprint.fields)
            {
                // Names are matched exactly and case-sensitively, and the first match decides.
                if (!string.Equals(authored.name, node.name, StringComparison.Ordinal)) continue;
                if (authored.isDropdown || authored.fieldType == NodeBlueprint.Field.FieldType.Text) return null;
                Button button = field.GetComponentInChildren<Button>(true);
                return button != null ? button.GetComponentInChildren<TMPro.TextMeshProUGUI>(true) : null;
            }
            return null;
        }
    }

    /// <summary>
    /// Reads come from the label text whenever Label finds one; otherwise the original getter runs.
    /// </summary>
    [HarmonyPatch(typeof(NodeField), "Value", MethodType.Getter)]
    internal static class AcResourceFieldReadPatch
    {
        private static bool Prefix(NodeField __instance, ref string __result)
        {
            TMPro.TextMeshProUGUI label = AcResourceField.Label(__instance);
            if (label == null) return true;
            __result = label.text;
            return false;
        }
    }

    /// <summary>
    /// Writes go to the same label, so a value that is set and then read returns what was written.
    /// </summary>
    [HarmonyPatch(typeof(NodeField), "Value", MethodType.Setter)]
    internal static class AcResourceFieldRestorePatch
    {
        private static bool Prefix(NodeField __instance, string value)
        {
            TMPro.TextMeshProUGUI label = AcResourceField.Label(__instance);
            if (label == null) return true;
            label.text = value;
            return false;
        }
    }

    /// <summary>Marks a non-final node graph as a preview.</summary>
    public sealed class AcPreviewGraph : MonoBehaviour
    {
        /// <summary>
        /// Only non-final scenes are marked, and a scene that already has the marker gets no second
        /// component.
        /// </summary>
        internal static void Mark(NodeScene graph)
        { if (graph != null && !graph.isFinal && !IsPreview(graph)) graph.gameObject.AddComponent<AcPreviewGraph>(); }
        /// <summary>
        /// A null graph is never a preview.
        /// </summary>
        internal static bool IsPreview(NodeScene graph)
        { return graph != null && graph.GetComponent<AcPreviewGraph>() != null; }
    }

}
