/*
 * Tags damage sources when they spawn, then turns damage between units into "When deals damage"
 * and "When damaged" trigger events for node graphs. Harmony transpilers send projectile,
 * skill-explosion and impact-payload spawns through DamageHooks, so each one carries a Weapon or
 * Skill origin or the acting object. DamageTriggerNodes registers the two node blueprints. Each
 * node's StartFrame attaches a DamageTriggerRelay to its runner and subscribes to it. Publish
 * finds relays by unit instance id, and each relay folds hits into a DamageWindow per subscription
 * and queues finished windows; LateUpdate starts the emission coroutines, and a generation counter
 * voids chains started before a clear.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using Landfall.TABS.GameState;
using TFBGames;
using UnityEngine;

namespace AlroTec {
    /// <summary>
    /// Patches the projectile spawn in SpawnProjectileNode.SpawnProjectile and in the iterator
    /// method found for RangeWeapon.DelayShoot, so projectiles from both carry an origin.
    /// </summary>
    [HarmonyPatch]
    internal static class DamageShotSpawnSites {
        private static IEnumerable<MethodBase> TargetMethods() {
            yield return AccessTools.DeclaredMethod(
                typeof(IDK.NodeScripts.SpawnProjectileNode), "SpawnProjectile");
            yield return DamagePatchIL.Iterator(typeof(RangeWeapon), "DelayShoot");
        }

        /// <summary>
        /// Picks Skill when the patched method is declared on SpawnProjectileNode and Weapon
        /// otherwise. It then asks Replace to swap calls to the 12-parameter
        /// ProjectilesSpawnManager.SpawnProjectile overload for DamageHooks.SpawnWithOrigin, with
        /// an Ldc_I4 pushing the origin as an int; the parameter count keeps other overloads
        /// untouched.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) {
            DamageOrigin origin = __originalMethod.DeclaringType == typeof(
                    IDK.NodeScripts.SpawnProjectileNode)
                ? DamageOrigin.Skill : DamageOrigin.Weapon;
            return DamagePatchIL.Replace(instructions,
                code => DamagePatchIL.Call(code, typeof(ProjectilesSpawnManager),
                    nameof(ProjectilesSpawnManager.SpawnProjectile))
                    && ((MethodInfo)code.operand).GetParameters().Length == 12,
                AccessTools.Method(typeof(DamageHooks), nameof(DamageHooks.SpawnWithOrigin)), 1,
                new CodeInstruction(OpCodes.Ldc_I4, (int)origin));
        }
    }

    [HarmonyPatch]
    internal static class DamageSkillExplosionSite {
        private static MethodBase TargetMethod() {
            return DamagePatchIL.Iterator(typeof(SpawnExplosionNode), "RunNode");
        }

        /// <summary>
        /// Swaps the instantiate call matched by Instantiate(code, 1) inside the
        /// SpawnExplosionNode.RunNode iterator for DamageHooks.SpawnSkillExplosion, with
        /// DamagePatchIL.Actor's instructions for that method as the extra value.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) {
            return DamagePatchIL.Replace(instructions,
                code => DamagePatchIL.Instantiate(code, 1),
                AccessTools.Method(typeof(DamageHooks), nameof(DamageHooks.SpawnSkillExplosion)), 1,
                DamagePatchIL.Actor(__originalMethod));
        }
    }

    [HarmonyPatch]
    internal static class DamageImpactPayloadSite {
        /// <summary>
        /// Selects these overloads by exact parameter types, so other overloads of Spawn and
        /// DoEffect are not patched.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods() {
            yield return AccessTools.DeclaredMethod(typeof(ProjectileHit),
                nameof(ProjectileHit.Spawn), new[] { typeof(ObjectToSpawn), typeof(HitData) });
            yield return AccessTools.DeclaredMethod(typeof(MeleeWeaponSpawn),
                nameof(MeleeWeaponSpawn.DoEffect), new[] { typeof(Transform), typeof(Collision) });
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions) {
            // Swaps the matched instantiate call for DamageHooks.SpawnImpactPayload, with Ldarg_0
            // loading argument 0 of the patched method as the extra value.
            return DamagePatchIL.Replace(
                instructions, code => DamagePatchIL.Instantiate(code, 3),
                AccessTools.Method(typeof(DamageHooks),
                    nameof(DamageHooks.SpawnImpactPayload)), 1,
                new CodeInstruction(OpCodes.Ldarg_0));
        }
    }
    [HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.Reset))]
    internal static class DamageShotResetPatch {
        /// <summary>
        /// Runs after every ProjectileHit.Reset, so whatever DamageHooks recorded for that instance
        /// does not outlive the reset.
        /// </summary>
        private static void Postfix(ProjectileHit __instance) { DamageHooks.Untag(__instance); }
    }

    /// <summary>
    /// Counts hits and sums damage for one subscription until HitLimit hits arrive or Seconds pass
    /// after the first hit. When both are zero, every hit completes on its own. Counters only clear
    /// through Reset.
    /// </summary>
    internal sealed class DamageWindow {
        internal readonly int HitLimit;
        internal readonly float Seconds;
        /// <summary>
        /// Set only on the first hit of a window, so later hits never extend it.
        /// </summary>
        private double _deadline;

        internal int Hits { get; private set; }
        internal float Amount { get; private set; }

        internal DamageWindow(int hits, float seconds) {
            HitLimit = hits;
            Seconds = seconds;
        }

        /// <summary>
        /// Only a timed window with at least one hit can expire. With Seconds 2 and a first hit at
        /// time 10, Due is true from time 12 on; with Seconds 0 it never is.
        /// </summary>
        internal bool Due(double now) { return Hits != 0 && Seconds > 0f && now >= _deadline; }

        internal bool Add(double now, float amount) {
            if (Hits == 0) { _deadline = now + Seconds; }
            // Hits stops at int.MaxValue instead of wrapping.
            if (Hits < int.MaxValue) { Hits++; }
            // The sum is taken in double and capped at float.MaxValue, so a run of huge or
            // infinite hits stays finite.
            Amount = (float)Math.Min(float.MaxValue, (double)Amount + amount);
            // With HitLimit 3 this returns true on the third hit. HitLimit 0 with Seconds 0
            // returns true on every hit. HitLimit 0 with Seconds 5 never returns true, which
            // leaves completion to Due; with both set, whichever limit comes first ends the
            // window.
            return HitLimit == 0 && Seconds == 0f || HitLimit > 0 && Hits >= HitLimit;
        }
        internal void Reset() { Hits = 0; Amount = 0f; _deadline = 0d; }

        /// <summary>
        /// Any accepts every origin and Both accepts Weapon and Skill. Weapon and Skill each accept
        /// only their own origin, so any other origin passes only Any.
        /// </summary>
        internal static bool Accepts(DamageFilter filter, DamageOrigin origin) {
            return filter == DamageFilter.Any
                || origin == DamageOrigin.Weapon
                    && (filter == DamageFilter.Weapon || filter == DamageFilter.Both)
                || origin == DamageOrigin.Skill
                    && (filter == DamageFilter.Skill || filter == DamageFilter.Both);
        }
        /// <summary>
        /// Returns the health actually lost, or 0 when before is not positive, is NaN or infinite,
        /// or when after is not below before. After is capped at maxHealth and floored at 0: before
        /// 50, after 30 gives 20; before 50, after -20 gives 50.
        /// </summary>
        internal static float HealthLoss(float before, float after, float maxHealth) {
            if (!(before > 0f) || float.IsInfinity(before) || !(after < before)) { return 0f; }
            float cappedAfter = after > maxHealth ? maxHealth : after;
            return before - Math.Max(0f, cappedAfter);
        }
    }

    internal static class DamageTriggerNodes {
        // Versioned keys supersede the first migration copy of these otherwise unchanged nodes.
        internal const string Dealt = "AACEX_DAMAGE_DEALT_V2";
        internal const string Taken = "AACEX_DAMAGE_TAKEN_V2";
        private const string Both = "Weapon and skill";
        private const string Any = "Any source";

        /// <summary>
        /// Does nothing until the node database exists and has entries, and RegisterNode skips keys
        /// already present, so a repeated call adds no duplicates. Only "When damaged" gets the
        /// "Any source" choice and the hit and time fields, which Subscribe reads at positions 0, 1
        /// and 2.
        /// </summary>
        internal static void Register() {
            Dictionary<string, NodeBlueprint> db = Main.nodeDatabase;
            if (db == null || db.Count == 0) { return; }
            RegisterNode(db, Dealt, "When deals damage", typeof(WhenDealsDamageNode),
                AlroTecPlugin.Drop("Damage source", Both, "Weapon only", "Skill only"));
            RegisterNode(db, Taken, "When damaged", typeof(WhenDamagedNode),
                AlroTecPlugin.Drop("Damage source", Both, "Weapon only", "Skill only", Any),
                AlroTecPlugin.Num("Hits per round (0 = off)", 0f),
                AlroTecPlugin.Num("Round time (s, 0 = off)", 0f));
            NodeVersions.Promote("WHEN_DEALS_DAMAGE", Dealt, "Triggers");
            NodeVersions.Promote("WHENUNITDAMAGED", Taken, "Triggers");
        }

        private static void RegisterNode(Dictionary<string, NodeBlueprint> db, string key,
            string title, Type impl, params NodeBlueprint.Field[] fields) {
            // db[key] below assumes AlroTecPlugin.Add stored the blueprint under key.
            if (db.ContainsKey(key)) { return; }
            AlroTecPlugin.Add(db, key, title, "Triggers", Color.grey,
                new List<NodeBlueprint.ConnectionType> {
                    NodeBlueprint.ConnectionType.BeginNodeAssignable,
                    NodeBlueprint.ConnectionType.Pass,
                    NodeBlueprint.ConnectionType.EveryFrameFinish
                },
                new List<NodeBlueprint.Field>(fields), impl);
            db[key].type = NodeBlueprint.Type.ActionNode;
        }

        // Subscriptions live on a relay attached to the runner; a node that is already
        // subscribed there is not added again.
        internal static void Subscribe(SavedNode node, Unit actor, string[] fields,
            NodeRunner runner, bool incoming) {
            // Null actors, runners or nodes are ignored, as are nodes without a
            // BeginNodeAssignable connection.
            if (actor == null || runner == null || node == null
                || Utility.GetNode(node.connections,
                    NodeBlueprint.ConnectionType.BeginNodeAssignable) == null) { return; }
            string source = X.Get(fields, 0, Both);
            // Unknown or missing text falls back to Both. "Any source" counts only for incoming
            // nodes, so an outgoing node set to it also gets Both.
            var filter = source == "Weapon only" ? DamageFilter.Weapon
                : source == "Skill only" ? DamageFilter.Skill
                : incoming && source == Any ? DamageFilter.Any : DamageFilter.Both;
            // Outgoing nodes always get 0 hits and 0 seconds, so every dealt hit completes at
            // once. Incoming values pass through Finite with fallback 0 and are clamped; hits are
            // also floored, so 2.7 gives 2 and 5e6 gives 1000000, and seconds cap at 86400.
            int hits = incoming ? Mathf.FloorToInt(Mathf.Clamp(
                NodeToolX.Finite(X.Num(fields, 1, 0f), 0f), 0f, 1e6f)) : 0;
            float seconds = incoming ? Mathf.Clamp(
                NodeToolX.Finite(X.Num(fields, 2, 0f), 0f), 0f, 86400f) : 0f;
            // One relay per runner GameObject; a relay that disabled itself in LateUpdate is
            // switched back on here.
            var relay = runner.GetComponent<DamageTriggerRelay>();
            if (relay == null) { relay = runner.gameObject.AddComponent<DamageTriggerRelay>(); }
            if (!relay.enabled) { relay.enabled = true; }
            relay.Subscribe(node, actor, runner, incoming, filter, hits, seconds);
        }
    }

    public sealed class WhenDealsDamageNode : ITriggerNode {
        /// <summary>
        /// Subscribes as outgoing; EveryFrame does nothing because the relay starts the emission.
        /// </summary>
        public override void StartFrame(SavedNode node, Unit unit, List<Node.Connection> links,
            string[] fields, NodeRunner runner) {
            DamageTriggerNodes.Subscribe(node, unit, fields, runner, false);
        }
        public override void EveryFrame(SavedNode node, Unit unit, List<Node.Connection> links,
            string[] fields, NodeRunner runner) { }
        public override ValuePool GetValuePool(SavedNode node, Unit unit,
            List<Node.Connection> links, string[] fields) { return node.GetValuePool(unit); }
    }

    public sealed class WhenDamagedNode : ITriggerNode {
        /// <summary>
        /// Same wiring as WhenDealsDamageNode but incoming, so damage received by the unit fires
        /// it.
        /// </summary>
        public override void StartFrame(SavedNode node, Unit unit, List<Node.Connection> links,
            string[] fields, NodeRunner runner) {
            DamageTriggerNodes.Subscribe(node, unit, fields, runner, true);
        }
        public override void EveryFrame(SavedNode node, Unit unit, List<Node.Connection> links,
            string[] fields, NodeRunner runner) { }
        public override ValuePool GetValuePool(SavedNode node, Unit unit,
            List<Node.Connection> links, string[] fields) { return node.GetValuePool(unit); }
    }

    public sealed class DamageTriggerRelay : MonoBehaviour {
        /// <summary>
        /// Last and Cause hold the other unit and the flow context of the most recent counted hit;
        /// a delivery reports them together with the window's summed amount.
        /// </summary>
        private sealed class Subscription {
            internal SavedNode Node;
            internal bool Incoming;
            internal DamageFilter Filter;
            internal DamageWindow Window;
            internal Unit Last;
            internal MarkFlowContext Cause;
        }
        private struct Delivery { internal Subscription Subscription; internal Unit Other; internal float Amount; internal MarkFlowContext Cause; }

        /// <summary>
        /// Maps a unit's instance id to every relay watching it, since several runners may watch
        /// one unit. The scene-change handler stays attached while this map is non-empty.
        /// </summary>
        private static readonly Dictionary<int, List<DamageTriggerRelay>> Active =
            new Dictionary<int, List<DamageTriggerRelay>>();
        private readonly List<Subscription> _subscriptions = new List<Subscription>();
        private readonly Queue<Delivery> _pending = new Queue<Delivery>();
        private NodeRunner _runner;
        private NodeScene _scene;
        private Unit _unit;
        private GameStateManager _gameState;
        private int _id;
        private int _generation;  // advances on every clear and cancels old chains
        /// <summary>
        /// Set while out of battle or blocked on the Abilities channel, and cleared by LateUpdate
        /// once that ends.
        /// </summary>
        private bool _suspended;

        internal static bool Listening { get { return Active.Count != 0; } }

        internal void Subscribe(SavedNode node, Unit unit, NodeRunner runner,
            bool incoming, DamageFilter filter, int hits, float seconds) {
            // A change of runner, node scene or unit discards registration, pending deliveries and
            // subscriptions before rebinding, so nodes from a previous binding never mix in.
            if (_runner != runner || _scene != runner.nodeScene || _unit != unit) {
                Unregister(); Clear(); _subscriptions.Clear();
                _runner = runner; _scene = runner.nodeScene; _unit = unit; _id = unit.GetInstanceID();
                if (isActiveAndEnabled) { Register(); }
            }
            // Subscriptions match by node reference, so a repeated StartFrame keeps the existing
            // window and its count.
            foreach (var sub in _subscriptions) {
                if (sub.Node == node) { return; }
            }
            _subscriptions.Add(new Subscription {
                Node = node, Incoming = incoming, Filter = filter,
                Window = new DamageWindow(hits, seconds)
            });
        }

        bool Usable() {
            // Unity's overloaded truth test treats destroyed objects as missing; the check also
            // fails once the runner has moved to another node scene.
            return this && isActiveAndEnabled && _runner && _runner.isActiveAndEnabled
                && _runner.nodeScene == _scene && _unit;
        }
        bool InBattle() {
            // When no service is found, the relay acts as if in battle and retries the lookup on
            // the next call.
            if (_gameState == null) { _gameState = ServiceLocator.GetService<GameStateManager>(); }
            return _gameState == null || _gameState.GameState == GameState.Battle;
        }

        private void Register() {
            if (_unit == null) { return; }
            // The static scene-change handler is attached only when the first relay registers.
            if (Active.Count == 0) {
                UnityEngine.SceneManagement.SceneManager.activeSceneChanged += OnSceneChanged;
            }
            List<DamageTriggerRelay> list;
            if (!Active.TryGetValue(_id, out list)) { Active[_id] = list = new List<DamageTriggerRelay>(); }
            if (!list.Contains(this)) { list.Add(this); }
        }
        private void Unregister() {
            List<DamageTriggerRelay> list;
            // Returns unless this relay was listed and its list is now empty. Only then is the id
            // dropped, and the handler is detached once no list remains.
            if (!Active.TryGetValue(_id, out list) || !list.Remove(this) || list.Count != 0) { return; }
            Active.Remove(_id);
            if (Active.Count == 0) {
                UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= OnSceneChanged;
            }
        }
        private static void OnSceneChanged(UnityEngine.SceneManagement.Scene a,
            UnityEngine.SceneManagement.Scene b) {
            // Clears each live relay and drops its cached GameStateManager, so the next InBattle
            // call looks it up again.
            foreach (var list in Active.Values) {
                foreach (var relay in list) {
                    if (relay) { relay.Clear(); relay._gameState = null; }
                }
            }
        }
        private void OnEnable() { Register(); }
        /// <summary>
        /// Disabling discards windows and queued work but keeps subscriptions, while destroying
        /// drops everything.
        /// </summary>
        private void OnDisable() { Unregister(); Clear(); }
        private void OnDestroy() { Unregister(); _subscriptions.Clear(); _pending.Clear(); }

        private void Clear() {
            // Bumping the generation makes the guard of every emission already started fail, and
            // every window restarts from zero.
            _generation++; _pending.Clear();
            foreach (var sub in _subscriptions) { Reset(sub); }
        }
        static void Reset(Subscription sub) { sub.Window.Reset(); sub.Last = null; sub.Cause = null; }
        private void Finish(Subscription sub) {
            // The queue holds at most 4096 deliveries. Past that, a delivery is dropped with a
            // warning, yet the window is still reset.
            if (_pending.Count < 4096) {
                _pending.Enqueue(new Delivery {
                    Subscription = sub,
                    Other = sub.Last,
                    Amount = sub.Window.Amount,
                    Cause = sub.Cause
                });
            } else { AcNodeFixes.Warn("Damage trigger",
                new InvalidOperationException("Event queue limit exceeded.")); }
            Reset(sub);
        }
        private void Observe(bool incoming, Unit other, DamageOrigin origin, float amount,
            float now, MarkFlowContext launchedFrom) {
            // Hits are ignored while the relay is unusable, or while it is suspended and still out
            // of battle or blocked.
            if (!Usable() || _suspended && (!InBattle()
                || UnitControlRuntime.Blocked(_runner, UnitControlChannel.Abilities))) { return; }
            // The nearest damage context in the running event flow wins over the one the shot was
            // launched from.
            MarkFlowContext cause = DamageCause(MarkEventFlow.Current) ?? launchedFrom;
            foreach (var sub in _subscriptions) {
                if (sub.Incoming != incoming || sub.Node == null
                    || !DamageWindow.Accepts(sub.Filter, origin)) { continue; }
                // An expired window is flushed before this hit counts, so the hit opens a new
                // window instead of joining an old one.
                if (sub.Window.Due(now)) { Finish(sub); }
                // A hit caused by this same node on this same unit, anywhere up the damage-cause
                // chain, is skipped and not counted, so a trigger cannot feed on its own damage.
                if (Feedback(cause, sub.Node, _unit)) { continue; }
                sub.Last = other;
                sub.Cause = cause;
                if (sub.Window.Add(now, amount)) { Finish(sub); }
            }
        }
        internal static MarkFlowContext DamageCause(MarkFlowContext context) {
            for (; context != null; context = context.Parent) {
                if (context.IsDamage) { return context; }
            }
            return null;
        }
        private static bool Feedback(MarkFlowContext cause, SavedNode node, Unit unit) {
            int depth = 0;
            // Walks at most 16 links, and a chain that long is also treated as feedback, so deep
            // or cyclic chains stop.
            for (; cause != null; cause = cause.DamageCause) {
                if (cause.Source == node && cause.Caster == unit || ++depth >= 16) { return true; }
            }
            return false;
        }
        internal static void Publish(Unit victim, Unit attacker, DamageOrigin origin,
            float amount, MarkFlowContext launchedFrom) {
            // The victim's relays see the hit as incoming with the attacker as the other unit, and
            // the attacker's relays see it as outgoing with the victim. With no attacker, only the
            // incoming side runs. All observers share one Time.time reading.
            if (victim == null) { return; }
            List<DamageTriggerRelay> relays;
            float now = Time.time;
            if (Active.TryGetValue(victim.GetInstanceID(), out relays)) {
                foreach (var relay in relays) {
                    if (relay != null) { relay.Observe(true, attacker, origin, amount, now, launchedFrom); }
                }
            }
            if (attacker != null && Active.TryGetValue(attacker.GetInstanceID(), out relays)) {
                foreach (var relay in relays) {
                    if (relay != null) { relay.Observe(false, victim, origin, amount, now, launchedFrom); }
                }
            }
        }
        private void LateUpdate() {
            // An unusable relay tears itself down and disables, so LateUpdate stops until a new
            // Subscribe enables it.
            if (!Usable()) { Unregister(); Clear(); _subscriptions.Clear(); enabled = false; return; }
            if (!InBattle() || UnitControlRuntime.Blocked(_runner, UnitControlChannel.Abilities)) {
                // Clear runs once on entering suspension, discarding partial windows and queued
                // deliveries.
                if (!_suspended) { Clear(); _suspended = true; }
                return;
            }
            _suspended = false;
            foreach (var sub in _subscriptions) {
                // Timed windows that expired without a further hit are flushed here, since Observe
                // checks only on new hits.
                if (sub.Window.Due(Time.time)) { Finish(sub); }
            }
            // At most 64 deliveries start per frame and the rest wait: 100 queued gives 64 now and
            // 36 next frame.
            int drain = Math.Min(_pending.Count, 64);
            // The captured generation makes the guard return false once Clear has run. It also
            // returns false on loss of usability, leaving battle, or an Abilities block.
            int generation = _generation;
            while (drain-- > 0 && _pending.Count > 0) {
                var d = _pending.Dequeue();
                // Deliveries whose node is null are discarded.
                if (d.Subscription.Node != null) {
                    _runner.StartCoroutine(MarkEventFlow.EmitDamage(d.Subscription.Node, _unit, _runner,
                        d.Other, d.Amount, d.Cause, () => generation == _generation && Usable()
                            && InBattle()
                            && !UnitControlRuntime.Blocked(_runner, UnitControlChannel.Abilities)));
                }
            }
        }
    }
}
