/*
 * Adds a unit possessor node and an extended freeze node that place timed or held blocks on a
 * unit's walking, weapon attacks, abilities and rigidbody motion. A node run resolves its target
 * units and calls UnitControlRuntime's static setters. These attach one runtime component per
 * unit, record it in a static map and write one block per channel. Harmony prefixes on movement,
 * animation, weapon attack, move, conditional event and trigger methods ask Blocked whether the
 * owning unit is gated, and skip the original method when it is. Blocks lapse lazily when checked
 * or on Update, and the component disables and unregisters itself once no block remains.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    /// <summary>Unit-control action nodes and their runtime gates.</summary>
    internal static class UnitControlX
    {
        /// <summary>
        /// Blueprint keys matched exactly against the node database and against saved nodes'
        /// blueprint keys.
        /// </summary>
        internal const string FreezeKey = "FREAZE";
        internal const string PossessorKey = "UNITPOSSESSOR";
        /// <summary>
        /// Dropdown option strings double as the stored field values. Set, SetFreeze and RunNode
        /// compare the chosen text against these constants, so renaming one changes which saved
        /// choices are recognised.
        /// </summary>
        internal const string TimedFreeze = "Freeze for duration";
        internal const string HoldFreeze = "Freeze until changed";
        internal const string Unfreeze = "Unfreeze";
        internal const string Keep = "Keep current";
        internal const string Disable = "Disable";
        internal const string Enable = "Enable";
        internal const string Hold = "Until changed";
        internal const string Timed = "For duration";
        internal static readonly string[] FreezeModes = { TimedFreeze, HoldFreeze, Unfreeze };
        internal static readonly string[] Switches = { Keep, Disable, Enable };
        internal static readonly string[] Durations = { Hold, Timed };
        /// <summary>
        /// Spawn defaults by field position. FreezeDefaults covers the duration field plus the two
        /// fields Register appends; PossessorDefaults covers the six possessor fields in Register's
        /// order.
        /// </summary>
        internal static readonly string[] FreezeDefaults = { "1", TimedFreeze, "Game time" };
        internal static readonly string[] PossessorDefaults = { Keep, Keep, Keep, Hold, "1", "Game time" };

        internal static void Register()
        {
            // The count check appends the two fields only while the node still has just its
            // duration field, so a second Register call finds three fields and skips.
            var freeze = NodeVersions.Enhanced(FreezeKey);
            if (freeze != null && freeze.fields.Count == 1)
            {
                freeze.Name = "Freeze unit";
                freeze.fields.Add(AlroTecPlugin.Drop("Control", FreezeModes));
                freeze.fields.Add(AlroTecPlugin.Drop("Time base", EffectObjectX.TimeModes));
            }
            var nodes = Main.nodeDatabase;
            // Returns early if the database is missing or the possessor key already exists, so
            // repeated registration adds no duplicate node.
            if (nodes == null || nodes.ContainsKey(PossessorKey))
            {
                return;
            }
            // Field order here is the index order RunNode reads: 0 walking, 1 weapons, 2 other
            // abilities, 3 duration mode, 4 seconds, 5 time base. Output connection 0 is the one
            // RunNode triggers.
            AlroTecPlugin.Add(nodes, PossessorKey, "Unit possessor", "Unit Tools", new Color(0.65f, 0.45f, 0.95f),
                new List<NodeBlueprint.ConnectionType> { NodeBlueprint.ConnectionType.Event, NodeBlueprint.ConnectionType.Timer, NodeBlueprint.ConnectionType.Unit },
                new List<NodeBlueprint.Field>
                {
                    AlroTecPlugin.Drop("Walking", Switches), AlroTecPlugin.Drop("Weapon attacks", Switches),
                    AlroTecPlugin.Drop("Other abilities (keep this skill)", Switches),
                    AlroTecPlugin.Drop("Disable duration", Durations), AlroTecPlugin.Num("Duration (s)", 1f),
                    AlroTecPlugin.Drop("Time base", EffectObjectX.TimeModes)
                }, typeof(UnitPossessorNode));
        }

        /// <summary>
        /// With no Unit connection, the targets come from X.Self for the caster. With a Unit
        /// connection, the connected node's value pool is read, and a missing pool or null values
        /// give an empty array, so callers can loop without null checks.
        /// </summary>
        internal static Unit[] Targets(List<Node.Connection> connections, Unit caster)
        {
            SavedNode linked = Utility.GetNode(connections, NodeBlueprint.ConnectionType.Unit);
            ValuePool pool = linked != null ? Utility.GetValuePoolSmart(linked, caster) : null;
            return linked == null ? X.Self(caster) : (pool != null ? pool.GetValues<Unit>() : null) ?? new Unit[0];
        }

        /// <summary>
        /// Clamps to non-negative and turns NaN or infinity into 1 second. For example, -2 gives 0,
        /// NaN gives 1, and 3.5 stays 3.5.
        /// </summary>
        internal static float Duration(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? 1f : Mathf.Max(0f, value);
        }

        /// <summary>
        /// True for Event-type blueprints and for blueprints whose node function implements
        /// ITriggerNode. The two TriggerConnection prefixes use this so ability gating applies only
        /// to these entry nodes.
        /// </summary>
        internal static bool EventEntry(SavedNode source)
        {
            return source != null && source.blueprint != null
                && (source.blueprint.type == NodeBlueprint.Type.Event
                    || source.blueprint.nodeFunction != null
                        && typeof(ITriggerNode).IsAssignableFrom(source.blueprint.nodeFunction));
        }

        /// <summary>
        /// A finished enumerator returned in place of a suppressed trigger, so a caller that yields
        /// it moves on at once.
        /// </summary>
        internal static IEnumerator Empty()
        {
            yield break;
        }
    }

    public sealed class UnitPossessorNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            string moving = X.Get(fields, 0, UnitControlX.Keep), attack = X.Get(fields, 1, UnitControlX.Keep),
                other = X.Get(fields, 2, UnitControlX.Keep), timed = X.Get(fields, 3, UnitControlX.Hold),
                base_ = X.Get(fields, 5, "Game time");
            // Only the exact Timed option makes the blocks timed, and only the exact "Unscaled
            // time" string selects Time.unscaledTime; any other text means a held block on game
            // time.
            bool span = timed == UnitControlX.Timed, unscaled = base_ == "Unscaled time";
            // Duration clamps the seconds, so a negative entry yields a timed block of zero
            // length, which NewBlock creates switched off.
            float seconds = UnitControlX.Duration(X.Num(fields, 4, 1f));
            foreach (var target in UnitControlX.Targets(connections, unit))
            {
                UnitControlRuntime.Set(target, UnitControlChannel.Walking, moving, span, seconds, unscaled);
                UnitControlRuntime.Set(target, UnitControlChannel.Weapons, attack, span, seconds, unscaled);
                // Abilities go through SetAbilities so the runner executing this node can be
                // exempted from the block it has just placed on its own unit.
                UnitControlRuntime.SetAbilities(target, other, span, seconds, unscaled, nodeRunner);
            }
            // Output 0 fires once, after every target has been updated.
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    [HarmonyPatch(typeof(FreezeNode), "RunNode")]
    public static class FreezeUnitControlPatch
    {
        /// <summary>
        /// Takes over only when the node is the enhanced freeze or its blueprint key is the freeze
        /// key; otherwise the original method runs. Returning false with __result set makes Harmony
        /// skip the original and use this enumerator instead.
        /// </summary>
        private static bool Prefix(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner, ref IEnumerator __result)
        {
            bool enhanced = NodeVersions.IsEnhanced(savedNode, UnitControlX.FreezeKey);
            if (!enhanced && (savedNode == null || savedNode.blueprint == null || savedNode.blueprint.key != UnitControlX.FreezeKey))
            {
                return true;
            }
            __result = Run(savedNode, unit, connections, fields, nodeRunner, enhanced);
            return false;
        }

        private static IEnumerator Run(SavedNode savedNode, Unit unit, List<Node.Connection> connections,
            string[] fields, NodeRunner nodeRunner, bool enhanced)
        {
            // Legacy nodes parse field 0 with Utility.QuickParse and always freeze on a timer
            // using game time, while enhanced nodes read all three fields. The enhanced flag is
            // also passed as freezeRotation, so only the enhanced node locks rotation as well as
            // position.
            float duration = UnitControlX.Duration(enhanced ? X.Num(fields, 0, 1f) : Utility.QuickParse(X.Get(fields, 0, "0")));
            string mode = enhanced ? X.Get(fields, 1, UnitControlX.TimedFreeze) : UnitControlX.TimedFreeze;
            bool unscaled = enhanced && X.Get(fields, 2, "Game time") == "Unscaled time";
            foreach (var target in UnitControlX.Targets(connections, unit))
            {
                UnitControlRuntime.SetFreeze(target, mode, duration, unscaled, enhanced);
            }
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    [HarmonyPatch(typeof(NodeBlueprint), "Spawn")]
    public static class UnitControlDefaultsPatch
    {
        /// <summary>
        /// Runs after a blueprint spawns its node and writes the defaults into the NodeField
        /// components, inactive ones included, in the order GetComponentsInChildren returns them.
        /// Any fields beyond the defaults, or defaults beyond the fields, are left alone.
        /// </summary>
        private static void Postfix(NodeBlueprint __instance, Node __result)
        {
            if (__result == null)
            {
                return;
            }
            string[] defaults = NodeVersions.IsEnhanced(__instance, UnitControlX.FreezeKey) ? UnitControlX.FreezeDefaults
                : __instance.key == UnitControlX.PossessorKey ? UnitControlX.PossessorDefaults : null;
            if (defaults == null)
            {
                return;
            }
            var fields = __result.GetComponentsInChildren<NodeField>(true);
            for (int i = 0; i < fields.Length && i < defaults.Length; i++)
            {
                fields[i].Value = defaults[i];
            }
        }
    }

    /// <summary>
    /// The negative execution order makes this component's Update run before scripts with a higher
    /// execution order.
    /// </summary>
    [DefaultExecutionOrder(-3000)]
    public sealed class UnitControlRuntime : MonoBehaviour
    {
        /// <summary>
        /// One runtime per unit, shared across all units. While the map is empty, Blocked returns
        /// false at once. ResetAll removes a unit's entry when its blocks are cleared or the
        /// component is disabled or destroyed.
        /// </summary>
        private static readonly Dictionary<Unit, UnitControlRuntime> Active = new Dictionary<Unit, UnitControlRuntime>();
        /// <summary>
        /// One block per channel, indexed by the UnitControlChannel value cast to int; Expire
        /// handles index 0 differently from the others.
        /// </summary>
        private readonly Block[] _blocks = new Block[4];
        /// <summary>
        /// Rigidbodies this runtime has constrained, each with the constraints it had before its
        /// first freeze.
        /// </summary>
        private readonly List<FrozenBody> _bodies = new List<FrozenBody>();
        private Unit _unit;

        private struct Block
        {
            internal bool On, Timed, Unscaled;
            internal float Ends;
            internal NodeRunner ExemptRunner;

            /// <summary>
            /// A held block never expires. A timed block expires once the chosen clock reaches
            /// Ends: started at time 10 with 2.5 s, it expires from 12.5 on.
            /// </summary>
            internal bool Expired => On && Timed && (Unscaled ? Time.unscaledTime : Time.time) >= Ends;
        }

        private sealed class FrozenBody
        {
            internal Rigidbody Body;
            internal RigidbodyConstraints Before, Applied;
        }

        /// <summary>
        /// Reuses the mapped runtime. If the entry is absent or destroyed, it finds or adds the
        /// component on the unit and maps it again. Re-enabling restarts Update, which may have
        /// switched the component off when its blocks ran out.
        /// </summary>
        private static UnitControlRuntime Ensure(Unit unit)
        {
            UnitControlRuntime runtime;
            if (!Active.TryGetValue(unit, out runtime) || runtime == null)
            {
                runtime = unit.GetComponent<UnitControlRuntime>();
                if (runtime == null)
                {
                    runtime = unit.gameObject.AddComponent<UnitControlRuntime>();
                }
                runtime._unit = unit;
                Active[unit] = runtime;
            }
            runtime.enabled = true;
            return runtime;
        }

        /// <summary>
        /// Keep and any unrecognised text do nothing. Enable clears the channel's block without
        /// creating a runtime. Disable creates a runtime only for a unit that ParryX.Alive accepts
        /// and whose object is active, lets lapsed blocks expire first, and then overwrites the
        /// channel's block.
        /// </summary>
        internal static void Set(Unit unit, UnitControlChannel channel, string value, bool timed, float seconds, bool unscaled)
        {
            if (unit == null || value == UnitControlX.Keep)
            {
                return;
            }
            if (value != UnitControlX.Disable && value != UnitControlX.Enable)
            {
                return;
            }
            UnitControlRuntime runtime;
            if (value == UnitControlX.Enable)
            {
                // Enabling cancels only this unit's matching block, whatever its remaining span.
                if (Active.TryGetValue(unit, out runtime) && runtime != null)
                {
                    runtime._blocks[(int)channel] = default(Block);
                }
                return;
            }
            if (!ParryX.Alive(unit) || !unit.gameObject.activeInHierarchy)
            {
                return;
            }
            runtime = Ensure(unit);
            runtime.Expire();
            runtime._blocks[(int)channel] = NewBlock(timed, seconds, unscaled);
        }

        /// <summary>
        /// A held block is always on; a timed block is on only for a positive duration. For
        /// example, timed with 0 s gives On false and leaves the channel unblocked, while held with
        /// 0 s still blocks until changed.
        /// </summary>
        private static Block NewBlock(bool timed, float seconds, bool unscaled)
        {
            seconds = UnitControlX.Duration(seconds);
            return new Block { On = !timed || seconds > 0f, Timed = timed, Unscaled = unscaled,
                Ends = (unscaled ? Time.unscaledTime : Time.time) + seconds };
        }

        /// <summary>
        /// The exemption is written after Set because Set replaces the whole block, which would
        /// reset ExemptRunner. It is written only for a Disable whose unit has a runtime.
        /// </summary>
        internal static void SetAbilities(Unit unit, string value, bool timed, float seconds, bool unscaled, NodeRunner source)
        {
            Set(unit, UnitControlChannel.Abilities, value, timed, seconds, unscaled);
            UnitControlRuntime runtime;
            if (unit != null && value == UnitControlX.Disable
                && Active.TryGetValue(unit, out runtime) && runtime != null)
            {
                // The running possessor exempts its own remaining actions; other runners are blocked.
                runtime._blocks[(int)UnitControlChannel.Abilities].ExemptRunner =
                    source != null && Owner(source) == unit ? source : null;
            }
        }

        /// <summary>
        /// Unfreeze releases the bodies and clears the freeze block on an existing runtime. Both
        /// freeze modes require a live, active unit. A timed freeze of zero seconds makes a
        /// switched-off block, so it releases any earlier freeze instead of acquiring bodies.
        /// </summary>
        internal static void SetFreeze(Unit unit, string mode, float seconds, bool unscaled, bool freezeRotation)
        {
            if (unit == null)
            {
                return;
            }
            UnitControlRuntime runtime;
            if (mode == UnitControlX.Unfreeze)
            {
                if (Active.TryGetValue(unit, out runtime) && runtime != null)
                {
                    runtime.ReleaseFreeze();
                }
                return;
            }
            if (mode != UnitControlX.TimedFreeze && mode != UnitControlX.HoldFreeze
                || !ParryX.Alive(unit) || !unit.gameObject.activeInHierarchy)
            {
                return;
            }
            runtime = Ensure(unit);
            runtime.Expire();
            runtime._blocks[(int)UnitControlChannel.Freeze] = NewBlock(mode != UnitControlX.HoldFreeze, seconds, unscaled);
            if (!runtime._blocks[(int)UnitControlChannel.Freeze].On)
            {
                runtime.ReleaseFreeze();
                return;
            }
            runtime.AcquireBodies(freezeRotation);
        }

        /// <summary>
        /// Resolves a component to its unit: the Unit itself, a Unit among its parents, or else the
        /// holder of a held Holdable parent. If none is found it returns null, which leaves the
        /// component unblocked.
        /// </summary>
        private static Unit Owner(Component component)
        {
            if (component == null)
            {
                return null;
            }
            var unit = component as Unit ?? component.GetComponentInParent<Unit>();
            if (unit != null)
            {
                return unit;
            }
            var held = component.GetComponentInParent<Holdable>();
            return held != null && held.held && held.holderData != null ? held.holderData.unit : null;
        }

        /// <summary>
        /// Called from every gate prefix. Expire runs first, so a timed block that has lapsed does
        /// not block this call. The freeze block also gates every channel except Abilities, so a
        /// frozen unit cannot walk or attack even when those channels are set to Keep.
        /// </summary>
        internal static bool Blocked(Component component, UnitControlChannel channel)
        {
            if (Active.Count == 0)
            {
                return false;
            }
            var unit = Owner(component);
            UnitControlRuntime runtime;
            if (unit == null || !Active.TryGetValue(unit, out runtime) || runtime == null)
            {
                return false;
            }
            runtime.Expire();
            if (channel == UnitControlChannel.Abilities && runtime._blocks[(int)channel].On)
            {
                var exempt = runtime._blocks[(int)channel].ExemptRunner;
                // The exemption covers the exempt runner itself and any component whose nearest
                // parent NodeRunner is that runner.
                if (exempt != null && (component == exempt || component.GetComponentInParent<NodeRunner>() == exempt))
                {
                    return false;
                }
            }
            return runtime._blocks[(int)channel].On
                || channel != UnitControlChannel.Abilities && runtime._blocks[(int)UnitControlChannel.Freeze].On;
        }

        private void AcquireBodies(bool rotation)
        {
            // A set, so a body found both under the unit and under a held weapon is constrained
            // once.
            var bodies = new HashSet<Rigidbody>(_unit.GetComponentsInChildren<Rigidbody>(true));
            // Weapon pickups can keep their active rigidbodies outside the unit hierarchy.
            if (_unit.data != null && _unit.data.weaponHandler != null)
            {
                var handler = _unit.data.weaponHandler;
                foreach (var weapon in new[] { handler.leftWeapon, handler.rightWeapon })
                {
                    if (weapon != null)
                    {
                        foreach (var body in weapon.GetComponentsInChildren<Rigidbody>(true))
                        {
                            bodies.Add(body);
                        }
                    }
                }
            }
            foreach (var body in bodies)
            {
                if (body == null)
                {
                    continue;
                }
                // Before is captured only the first time a body is seen, so freezing again does
                // not record the freeze's own constraints as the originals. For example, Before
                // FreezeRotationY with a position-only freeze gives Applied FreezeRotationY plus
                // FreezePosition.
                var entry = _bodies.Find(frozen => frozen.Body == body);
                if (entry == null)
                {
                    entry = new FrozenBody { Body = body, Before = body.constraints };
                    _bodies.Add(entry);
                }
                entry.Applied = entry.Before | (rotation
                    ? RigidbodyConstraints.FreezeAll : RigidbodyConstraints.FreezePosition);
                body.constraints = entry.Applied;
            }
        }

        /// <summary>
        /// Clears the freeze block, restores the recorded bodies, and then forgets all of them.
        /// </summary>
        private void ReleaseFreeze()
        {
            _blocks[(int)UnitControlChannel.Freeze] = default(Block);
            foreach (var entry in _bodies)
            {
                // Preserve constraints Unity or another addon changed while the node held the unit.
                if (entry.Body != null && entry.Body.constraints == entry.Applied)
                {
                    entry.Body.constraints = entry.Before;
                }
            }
            _bodies.Clear();
        }

        // Keep this hot-path check O(1): gates run on movement, weapon and cast callbacks.
        private void Expire()
        {
            // A destroyed, dead or inactive unit loses every block, its frozen bodies are
            // restored, and it is removed from the map.
            if (_unit == null || !ParryX.Alive(_unit) || !_unit.gameObject.activeInHierarchy)
            {
                ResetAll();
                return;
            }
            // Index 0 goes through ReleaseFreeze so held bodies get their constraints back; the
            // other channels are simply reset.
            if (_blocks[0].Expired)
            {
                ReleaseFreeze();
            }
            for (int i = 1; i < _blocks.Length; i++)
            {
                if (_blocks[i].Expired)
                {
                    _blocks[i] = default(Block);
                }
            }
        }

        /// <summary>
        /// Checks for expiry every frame and switches the component off once no block is on. That
        /// triggers OnDisable, which also unregisters the unit; Ensure switches the component back
        /// on.
        /// </summary>
        private void Update()
        {
            Expire();
            bool on = false;
            foreach (var block in _blocks)
            {
                on |= block.On;
            }
            if (!on)
            {
                enabled = false;
            }
        }

        private void ResetAll()
        {
            ReleaseFreeze();
            Array.Clear(_blocks, 0, _blocks.Length);
            // ReferenceEquals is used instead of == because Unity makes a destroyed unit compare
            // equal to null, and that unit must still be removed from the map.
            if (!ReferenceEquals(_unit, null))
            {
                Active.Remove(_unit);
            }
        }

        /// <summary>
        /// Disabling, whether by Update or from elsewhere, drops all blocks and restores frozen
        /// bodies.
        /// </summary>
        private void OnDisable()
        {
            ResetAll();
        }

        private void OnDestroy()
        {
            ResetAll();
        }
    }

    [HarmonyPatch(typeof(MovementHandler), "BatchedFixedUpdate")]
    public static class UnitControlWalkingPatch
    {
        /// <summary>
        /// Skipping the batched fixed update stops the movement handler's work while the unit's
        /// walking is blocked.
        /// </summary>
        private static bool Prefix(MovementHandler __instance)
        {
            return !UnitControlRuntime.Blocked(__instance, UnitControlChannel.Walking);
        }
    }

    [HarmonyPatch(typeof(SetAnimationByInput), "BatchedUpdate")]
    public static class UnitControlWalkAnimationPatch
    {
        /// <summary>
        /// While walking is blocked, the batched update is skipped and the AnimationHandler state
        /// on the same object is set to 0.
        /// </summary>
        private static bool Prefix(SetAnimationByInput __instance)
        {
            if (!UnitControlRuntime.Blocked(__instance, UnitControlChannel.Walking))
            {
                return true;
            }
            var animation = __instance.GetComponent<AnimationHandler>();
            if (animation != null)
            {
                animation.currentState = 0;
            }
            return false;
        }
    }

    [HarmonyPatch]
    public static class UnitControlWeaponPatch
    {
        // Prefix every weapon's own Attack implementation.
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // WeaponHandler.Attack is patched, along with each concrete Weapon subclass's own
            // declared void Attack that has a method body. Abstract or bodiless methods cannot be
            // patched.
            yield return AccessTools.Method(typeof(WeaponHandler), "Attack");
            foreach (var type in typeof(Weapon).Assembly.GetTypes())
            {
                if (type.IsAbstract || !typeof(Weapon).IsAssignableFrom(type))
                {
                    continue;
                }
                foreach (var method in type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    if (method.Name == "Attack" && method.ReturnType == typeof(void) && !method.IsAbstract && method.GetMethodBody() != null)
                    {
                        yield return method;
                    }
                }
            }
        }

        /// <summary>
        /// One prefix serves all of these targets; Owner finds the unit either above the component
        /// or through the holder of the weapon.
        /// </summary>
        private static bool Prefix(Component __instance)
        {
            return !UnitControlRuntime.Blocked(__instance, UnitControlChannel.Weapons);
        }
    }

    [HarmonyPatch(typeof(ConditionalEvent), "CheckConditions")]
    public static class UnitControlConditionalAbilityPatch
    {
        /// <summary>
        /// Calls made with justCheck run normally; other calls for a blocked unit return false
        /// without running the original.
        /// </summary>
        private static bool Prefix(ConditionalEvent __instance, bool justCheck, ref bool __result)
        {
            if (justCheck || !UnitControlRuntime.Blocked(__instance, UnitControlChannel.Abilities))
            {
                return true;
            }
            // Preserve watcher connector progress: only the ability action and its fire are blocked.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch]
    public static class UnitControlMovesPatch
    {
        // Every non-abstract declared DoMove implementation is patched.
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (var type in typeof(Move).Assembly.GetTypes())
            {
                if (type.IsAbstract || !typeof(Move).IsAssignableFrom(type))
                {
                    continue;
                }
                foreach (var method in type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    if (method.Name == "DoMove" && method.ReturnType == typeof(void) && !method.IsAbstract && method.GetMethodBody() != null)
                    {
                        yield return method;
                    }
                }
            }
        }

        /// <summary>
        /// Skips the move when the owning unit's Abilities channel is blocked, unless the move sits
        /// under the exempt runner.
        /// </summary>
        private static bool Prefix(Component __instance)
        {
            return !UnitControlRuntime.Blocked(__instance, UnitControlChannel.Abilities);
        }
    }

    // Skill events and compatible custom action nodes flow through ITriggerNode.
    [HarmonyPatch(typeof(Utility), "TriggerConnection")]
    public static class UnitControlACEventPatch
    {
        /// <summary>
        /// Only event entry nodes are gated. For a blocked runner, the trigger is replaced by an
        /// empty enumerator, so nothing downstream runs; an exempt runner still proceeds.
        /// </summary>
        private static bool Prefix(SavedNode savedNode, NodeRunner nodeRunner, ref IEnumerator __result)
        {
            if (!UnitControlX.EventEntry(savedNode) || !UnitControlRuntime.Blocked(nodeRunner, UnitControlChannel.Abilities))
            {
                return true;
            }
            __result = UnitControlX.Empty();
            return false;
        }
    }

    // Timers and watchers fire through NodeRunner directly, not Utility.TriggerConnection.
    [HarmonyPatch(typeof(NodeRunner), "TriggerConnection")]
    public static class UnitControlACWatcherPatch
    {
        /// <summary>
        /// Applies the same entry-node and Abilities check to triggers fired by the runner itself.
        /// </summary>
        private static bool Prefix(NodeRunner __instance, SavedNode savedNode, ref IEnumerator __result)
        {
            if (!UnitControlX.EventEntry(savedNode) || !UnitControlRuntime.Blocked(__instance, UnitControlChannel.Abilities))
            {
                return true;
            }
            __result = UnitControlX.Empty();
            return false;
        }
    }
}
