/*
 * Defines node-graph nodes that push units' ragdoll bodies with forces, force weapon swings, and
 * fire triggers on swings and on hits. Force nodes read their fields, collect target units from
 * the value pool wired to the left empty slot, and hand each unit to ForceCore. ForceCore
 * normalises the direction, splits the force over the chosen rigidbodies, and applies it once as
 * an impulse or hands it to a SustainedForceComponent for a timed push. Swing triggers hook
 * WeaponHandler.AttackStarted and record each hook in SwingBus's static list, whose Cleanup
 * unhooks dead entries. Hit triggers attach an OnHitWatcher that fills the node's value pool and
 * starts its connection whenever the watched object lands a projectile or collision.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using IDK;
using IDK.Node;
using IDK.NodeScripts;
using Landfall.TABS;
using Landfall.TABS.AI.Components;

namespace WeightForceAddon
{
    // Missing body/target = silent no-op.
    internal static class ForceCore
    {
        // size is either a multiple of each body's weight or an absolute force divided over the selected bodies by mass.
        public static void Apply(Unit target, Vector3 direction, string part, float size, float duration, string mode)
        {
            if (target == null) return;
            var bodies = CollectBodies(target, part);
            if (bodies.Count == 0) return;

            // Only non-null bodies count toward the total, and a zero total stops here, which also
            // keeps the absolute-mode division below from dividing by zero.
            float totalMass = 0f;
            for (int i = 0; i < bodies.Count; i++) if (bodies[i] != null) totalMass += bodies[i].mass;
            if (totalMass <= 0f) return;

            // Modes are matched by exact string, so any unrecognised mode ends up as an absolute
            // impulse (constant and byWeight both false).
            bool constant = mode == "Constant (x body weight)" || mode == "Constant (absolute N)";
            bool byWeight = mode == "Impulse (x body weight)" || mode == "Constant (x body weight)";
            // Non-positive inputs fall back to the same defaults the nodes use for empty fields:
            // size 2 and duration 1 second.
            if (size <= 0f) size = 2f;
            if (duration <= 0f) duration = 1f;
            // With Unity's default gravity this is 9.81, so a 5 kg body at size 2 in a weight mode
            // gets 5 × 9.81 × 2 = 98.1.
            float gAccel = Physics.gravity.magnitude;

            var perBody = new float[bodies.Count];
            for (int i = 0; i < bodies.Count; i++)
            {
                var b = bodies[i];
                if (b == null) continue;
                // In absolute mode the total is split by mass share: size 100 over bodies of 6 kg
                // and 4 kg gives 60 and 40.
                perBody[i] = byWeight
                    ? (b.mass * gAccel * size)
                    : (size * (b.mass / totalMass));
            }

            // An impulse changes velocity by force ÷ mass, so weight mode gives every body the
            // same kick of g × size (19.62 m/s at size 2), and absolute mode gives every body size
            // ÷ totalMass, so the selected bodies move together.
            if (!constant)
            {
                for (int i = 0; i < bodies.Count; i++)
                    if (bodies[i] != null && perBody[i] > 0f) bodies[i].AddForce(direction * perBody[i], ForceMode.Impulse);
                return;
            }

            // Each constant call adds another component, so repeated triggers stack their forces
            // until each one expires; the perBody array is handed over by reference.
            var hold = target.gameObject.AddComponent<SustainedForceComponent>();
            hold.worldDirection = direction;
            hold.bodies = bodies.ToArray();
            hold.perBodyForce = perBody;
            hold.endTime = Time.time + duration;
        }

        // All bodies = every Rigidbody in the unit ragdoll. A named part maps to its DataHandler transform
        // and uses the nearest Rigidbody on or above that transform.
        internal static List<Rigidbody> CollectBodies(Unit target, string part)
        {
            var bodies = new List<Rigidbody>();
            var data = target.data;
            // An empty part name, any name starting with "All", or a unit without data selects the
            // whole ragdoll, including rigidbodies on inactive children.
            if (string.IsNullOrEmpty(part) || part.StartsWith("All") || data == null)
            {
                var all = target.GetComponentsInChildren<Rigidbody>(true);
                if (all != null) for (int i = 0; i < all.Length; i++) if (all[i] != null) bodies.Add(all[i]);
                return bodies;
            }

            Transform t = null; Rigidbody hipBody = null;
            // A part name matching no case leaves both t and hipBody null, so the list stays empty
            // and Apply does nothing.
            switch (part)
            {
                case "Torso":      t = data.torso; break;
                case "Head":       t = data.head; break;
                // The hip entry is already a Rigidbody, while every other part is a transform that
                // still has to be resolved to a body.
                case "Hip":        hipBody = data.hip; break;
                case "Right Arm":  t = data.rightArm; break;
                case "Left Arm":   t = data.leftArm; break;
                case "Right Hand": t = data.rightHand; break;
                case "Left Hand":  t = data.leftHand; break;
                case "Right Knee": t = data.legRight; break;
                case "Left Knee":  t = data.legLeft; break;
                case "Right Foot": t = data.footRight; break;
                case "Left Foot":  t = data.footLeft; break;
            }
            if (hipBody != null) bodies.Add(hipBody);
            if (t != null)
            {
                var rb = t.GetComponent<Rigidbody>();
                // When the part's own transform has no Rigidbody, the nearest one up the hierarchy
                // takes the push instead.
                if (rb == null) rb = t.GetComponentInParent<Rigidbody>();
                if (rb != null && !bodies.Contains(rb)) bodies.Add(rb);
            }
            return bodies;
        }

        internal static Vector3 ResolveDirection(Unit target, Vector3 localDir, string space)
        {
            // Only the direction of the input matters; its length is discarded, and a near-zero
            // vector becomes straight up.
            if (localDir.sqrMagnitude < 1e-6f) localDir = Vector3.up; else localDir.Normalize();
            // World space, or no unit to take a basis from, uses the normalised input as it is.
            if (space == "World space" || target == null) return localDir;
            Transform basis = null;
            // Facing mode uses the unit's forward object; any other space string, or a missing
            // forward object, falls back to the unit's root transform.
            if (space == "Relative to unit facing" && target.data != null) basis = target.data.characterForwardObject;
            if (basis == null) basis = target.transform;
            if (basis == null) return localDir;
            Vector3 w = basis.TransformDirection(localDir);
            // For example, local (1,0,0) under a basis turned 90° about Y becomes world (0,0,-1);
            // a degenerate result falls back to the untransformed direction.
            return w.sqrMagnitude < 1e-6f ? localDir : w.normalized;
        }
    }

    // Direction is in WORLD SPACE (TABS world); targets are the units in the connected value pool.
    public class WorldForceNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            // Fields by index: 0–2 direction X/Y/Z, 3 size, 4 duration, 5 mode, each with the
            // fallback used when the field gives nothing.
            float dx = WeightForcePlugin.Num(fields, 0, 0f), dy = WeightForcePlugin.Num(fields, 1, 0f),
                  dz = WeightForcePlugin.Num(fields, 2, 0f), size = WeightForcePlugin.Num(fields, 3, 2f),
                  dur = WeightForcePlugin.Num(fields, 4, 1f);
            string mode = WeightForcePlugin.Get(fields, 5, "Impulse (x body weight)");
            // A null unit makes this a pure normalisation, so a zero direction pushes straight up.
            var dir = ForceCore.ResolveDirection(null, new Vector3(dx, dy, dz), "World space");

            // This node always pushes the whole body; only RelativeForceNode lets you choose a
            // part.
            foreach (var u in TargetUnits(connections, unit))
                ForceCore.Apply(u, dir, "All (whole body)", size, dur, mode);

            // The next connection runs after every target has been pushed, including when there
            // were no targets.
            yield return Utility.TriggerConnection(savedNode, nodeRunner);
        }

        internal static Unit[] TargetUnits(List<Connection> connections, Unit unit)
        {
            // Targets are the Unit values of whatever node is wired to the left empty slot; a
            // missing node or pool gives an empty array rather than null.
            var aimNode = Utility.GetNode(connections, NodeBlueprint.ConnectionType.EmptySlotLeft);
            if (aimNode == null) return new Unit[0];
            ValuePool pool = Utility.GetValuePoolSmart(aimNode, unit);
            if (pool == null) return new Unit[0];
            return pool.GetValues<Unit>() ?? new Unit[0];
        }
    }

    // Direction XYZ depends on the direction mode:
    // Relative to unit facing / X = right, Y = up, Z = forward of the unit's forward object
    // World space / raw TABS world X/Y/Z
    public class RelativeForceNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            // Unlike WorldForceNode, Y defaults to 1, so an unset direction pushes up; fields 6
            // and 7 choose the body part and direction space.
            float dx = WeightForcePlugin.Num(fields, 0, 0f), dy = WeightForcePlugin.Num(fields, 1, 1f),
                  dz = WeightForcePlugin.Num(fields, 2, 0f), size = WeightForcePlugin.Num(fields, 3, 2f),
                  dur = WeightForcePlugin.Num(fields, 4, 1f);
            string mode = WeightForcePlugin.Get(fields, 5, "Impulse (x body weight)");
            string part = WeightForcePlugin.Get(fields, 6, "All (whole body)");
            string space = WeightForcePlugin.Get(fields, 7, "Relative to unit facing");
            var localDir = new Vector3(dx, dy, dz);

            foreach (var u in WorldForceNode.TargetUnits(connections, unit))
            {
                // Skipping null here matters because ResolveDirection would treat a null unit as
                // world space.
                if (u == null) continue;
                var dir = ForceCore.ResolveDirection(u, localDir, space);
                ForceCore.Apply(u, dir, part, size, dur, mode);
            }
            yield return Utility.TriggerConnection(savedNode, nodeRunner);
        }
    }

    // Optional "hold force" component (only if you choose Constant modes)
    public class SustainedForceComponent : MonoBehaviour
    {
        /// <summary>
        /// Apply sets these fields right after AddComponent; the arrays are matched index by index.
        /// </summary>
        public Vector3 worldDirection;
        public Rigidbody[] bodies;
        public float[] perBodyForce;
        public float endTime;

        void FixedUpdate()
        {
            // Expiry is checked before pushing, and Destroy(this) removes only this component, not
            // the unit.
            if (Time.time >= endTime) { Destroy(this); return; }
            if (bodies == null) return;
            for (int i = 0; i < bodies.Length; i++)
            {
                // Each physics step applies the force continuously; in weight mode at size 2
                // pushing up, a body feels 2g up against 1g of gravity, so it rises at a net 1g.
                if (bodies[i] != null && perBodyForce != null && i < perBodyForce.Length && perBodyForce[i] > 0f)
                    bodies[i].AddForce(worldDirection * perBodyForce[i], ForceMode.Force);
            }
        }
    }

    // Makes target units swing their weapons now, optionally regardless of the angle to the target.
    public class MakeUnitAttackNode : IBehaviorNode
    {
        /// <summary>
        /// Cached once for all instances after the first reflection lookup.
        /// </summary>
        static FieldInfo attackStartedField;

        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            string weaponMode = WeightForcePlugin.Get(fields, 0, "Both hands");
            // Only the exact "Cooldown + angle (always swing)" option lifts the angle gate; any
            // other value keeps it.
            bool ignoreAngle = WeightForcePlugin.Get(fields, 1, "Cooldown only (keep angle check)") == "Cooldown + angle (always swing)";
            foreach (var u in WorldForceNode.TargetUnits(connections, unit))
                DoAttack(u, weaponMode, ignoreAngle);
            yield return Utility.TriggerConnection(savedNode, nodeRunner);
        }

        static void DoAttack(Unit u, string hand, bool ignoreAngle)
        {
            if (u == null || u.data == null) return;
            var wh = u.data.weaponHandler;
            // Prefers the handler on the unit's data and falls back to the unit's WeaponHandler
            // property; with neither, the unit cannot swing.
            if (wh == null) wh = u.WeaponHandler;
            if (wh == null) return;

            Rigidbody targetRig = null;
            // With a current target, the unit aims at the target's torso, or at its root if there
            // is no torso, and passes the target's main rig.
            Vector3 pos; var dataTarget = u.data.targetData;
            if (dataTarget != null && dataTarget.unit != null)
            {
                var tPos = dataTarget.torso;
                pos = tPos != null ? tPos.position : dataTarget.unit.transform.position;
                targetRig = u.data.targetMainRig;
            }
            else
            {
                // With no target, the unit aims at a point 2 units in front of its forward object,
                // or of its root.
                var fwd = u.data.characterForwardObject != null ? u.data.characterForwardObject : u.transform;
                pos = fwd.position + fwd.forward * 2f;
            }
            Vector3 dir = pos - u.transform.position;
            // The direction runs from the unit's root to the aim point; when they coincide, world
            // forward is used.
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward; else dir.Normalize();

            // Any hand option other than the two one-hand strings swings the left weapon first,
            // then the right.
            if (hand == "Left hand only") Swing(wh, wh.leftWeapon, WeaponHandler.ForceWeapon.left, pos, targetRig, dir, ignoreAngle);
            else if (hand == "Right hand only") Swing(wh, wh.rightWeapon, WeaponHandler.ForceWeapon.right, pos, targetRig, dir, ignoreAngle);
            else
            {
                Swing(wh, wh.leftWeapon, WeaponHandler.ForceWeapon.left, pos, targetRig, dir, ignoreAngle);
                Swing(wh, wh.rightWeapon, WeaponHandler.ForceWeapon.right, pos, targetRig, dir, ignoreAngle);
            }
        }

        static void Swing(WeaponHandler wh, Weapon w, WeaponHandler.ForceWeapon forceWeapon, Vector3 pos, Rigidbody targetRig, Vector3 dir, bool ignoreAngle)
        {
            if (w == null) return;
            w.internalCounter = w.internalCooldown; // unlock the cooldown gate before Attack()
            if (ignoreAngle)
            {
                float keep = w.maxAngle;
                w.maxAngle = 360f;                  // unlock the angle gate
                try { w.Attack(pos, targetRig, dir); }
                finally { w.maxAngle = keep; }      // restore in finally so maxAngle is never left changed
            }
            else w.Attack(pos, targetRig, dir);

            // AttackStarted is invoked here by hand after Attack, so handlers hooked on this
            // WeaponHandler, such as OnSwingTriggerNode subscriptions, see the forced swing.
            RaiseAttackStarted(wh, pos, targetRig, dir, forceWeapon);
        }

        static void RaiseAttackStarted(WeaponHandler wh, Vector3 pos, Rigidbody targetRig, Vector3 dir, WeaponHandler.ForceWeapon forceWeapon)
        {
            try
            {
                // The event is raised with the Unit above the handler as the attacker; without
                // one, nothing is raised.
                var attacker = wh.GetComponentInParent<Unit>();
                if (attacker == null) return;
                if (attackStartedField == null)
                    attackStartedField = typeof(WeaponHandler).GetField("AttackStarted", BindingFlags.Instance | BindingFlags.NonPublic);
                if (attackStartedField == null) return;
                var del = attackStartedField.GetValue(wh) as WeaponHandler.AttackStartedDelegate;
                // Handlers run synchronously; any exception from the lookup or the handlers is
                // caught and logged, so the node still goes on to its next connection.
                if (del != null) del(attacker, pos, targetRig, dir, forceWeapon);
            }
            catch (Exception e)
            {
                Debug.Log("[TORLELIN MakeUnitAttack] AttackStarted re-raise failed: " + e.Message);
            }
        }
    }

    // Trigger node that FIRES EVERY TIME the unit swings its left or right weapon.
    public class OnSwingTriggerNode : ITriggerNode
    {
        public override void StartFrame(SavedNode savedNode, Unit unit, List<Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            // Subscribing from both StartFrame and EveryFrame retries until the weapon handler
            // exists; once subscribed, later calls only refresh the hand option.
            TrySubscribe(savedNode, unit, fields, nodeRunner);
        }

        public override void EveryFrame(SavedNode savedNode, Unit unit, List<Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            TrySubscribe(savedNode, unit, fields, nodeRunner);
        }

        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Connection> connections, string[] fields)
        {
            return savedNode.GetValuePool(unit);
        }

        static void TrySubscribe(SavedNode savedNode, Unit unit, string[] fields, NodeRunner nodeRunner)
        {
            // Any missing piece simply returns, and the next frame's call tries again.
            if (unit == null || unit.data == null || savedNode == null || nodeRunner == null) return;
            var wh = unit.data.weaponHandler;
            if (wh == null) return;
            string hand = WeightForcePlugin.Get(fields, 0, "Both hands");

            // At most one hook exists per (unit, node) pair; a repeat call only copies the current
            // Hand field into it.
            if (SwingBus.AlreadySubscribed(unit, savedNode))
            {
                SwingBus.UpdateHand(unit, savedNode, hand);
                return;
            }

            var sub = new SwingSubscription
            {
                unit = unit,
                savedNode = savedNode,
                nodeRunner = nodeRunner,
                hand = hand,
            };
            // The callback is stored on the subscription so the same instance can be unhooked later
            sub.callback = new WeaponHandler.AttackStartedDelegate(
                (Unit attackedUnit, Vector3 position, Rigidbody targetRig, Vector3 forceDirection, WeaponHandler.ForceWeapon usedHand) =>
                {
                    // The lambda captures sub, so the hand filter read at fire time reflects the
                    // latest UpdateHand.
                    SwingBus.OnAttackStarted(sub, targetRig, usedHand);
                });
            sub.handler = wh;
            // The handler is kept on the subscription so Cleanup can unhook this same delegate
            // from it.
            wh.AttackStarted += sub.callback;

            SwingBus.Register(sub);
        }
    }

    /// <summary>
    /// One AttackStarted hook: who listens, which node to fire and with which runner, the hand
    /// filter, and what to unhook.
    /// </summary>
    public class SwingSubscription
    {
        public Unit unit;
        public SavedNode savedNode;
        public NodeRunner nodeRunner;
        public string hand;
        public WeaponHandler.AttackStartedDelegate callback;
        public WeaponHandler handler;
    }

    public static class SwingBus
    {
        /// <summary>
        /// A static list shared by every node and unit; entries leave it only through Cleanup.
        /// </summary>
        static readonly List<SwingSubscription> Subs = new List<SwingSubscription>();

        // Removes dead subscriptions and unhooks their callbacks.
        internal static void Cleanup()
        {
            // Walks backwards so RemoveAt does not skip the entry that slides into the freed
            // index; destroyed Unity objects compare equal to null here.
            for (int i = Subs.Count - 1; i >= 0; i--)
            {
                var s = Subs[i];
                if (s == null || s.unit == null || s.savedNode == null || s.nodeRunner == null)
                {
                    if (s != null && s.handler != null && s.callback != null)
                        s.handler.AttackStarted -= s.callback;
                    Subs.RemoveAt(i);
                }
            }
            // Also drop destroyed source units from the DamageBus entries.
            foreach (var u in new List<Unit>(DamageBus.gdEntries.Keys)) if (u == null) DamageBus.gdEntries.Remove(u);
            foreach (var u in new List<Unit>(DamageBus.dlEntries.Keys)) if (u == null) DamageBus.dlEntries.Remove(u);
        }

        public static bool AlreadySubscribed(Unit unit, SavedNode savedNode)
        {
            for (int i = 0; i < Subs.Count; i++)
            {
                var s = Subs[i];
                if (s != null && s.unit == unit && s.savedNode == savedNode) return true;
            }
            return false;
        }

        // lets the node's Hand field update live
        public static void UpdateHand(Unit unit, SavedNode savedNode, string hand)
        {
            for (int i = 0; i < Subs.Count; i++)
            {
                var s = Subs[i];
                if (s != null && s.unit == unit && s.savedNode == savedNode)
                {
                    s.hand = hand;
                    // Only the first match is updated, which is enough because AlreadySubscribed
                    // keeps one entry per pair.
                    break;
                }
            }
        }

        public static void Register(SwingSubscription sub)
        {
            Subs.Add(sub);
        }

        static bool HandMatches(string want, WeaponHandler.ForceWeapon used)
        {
            if (want == "Left hand only") return used == WeaponHandler.ForceWeapon.left;
            if (want == "Right hand only") return used == WeaponHandler.ForceWeapon.right;
            // Any other option, including "Both hands", accepts either hand.
            return true;
        }

        public static void OnAttackStarted(SwingSubscription sub, Rigidbody targetRig, WeaponHandler.ForceWeapon usedHand)
        {
            if (sub == null || sub.unit == null || sub.savedNode == null || sub.nodeRunner == null) return;
            if (!HandMatches(sub.hand, usedHand)) return; // each hand = its own AttackStarted = its own trigger
            // The pool belongs to the subscribed unit's copy of this node, and that is what
            // downstream nodes read.
            ValuePool pool = sub.savedNode.GetValuePool(sub.unit);
            if (pool == null) return;

            // The pool is cleared on every swing, so it holds only this swing's target rig, its
            // root object, and the root's Unit if there is one; with no target rig it stays empty
            // but the trigger still fires.
            pool.ClearValues();
            if (targetRig != null)
            {
                pool.AddValue<Rigidbody>(targetRig);
                var root = targetRig.transform.root;
                if (root != null)
                {
                    pool.AddValue<GameObject>(root.gameObject);
                    var rootUnit = root.GetComponent<Unit>();
                    if (rootUnit != null) pool.AddValue<Unit>(rootUnit);
                }
            }
            // The connection runs as a coroutine on the node's own runner.
            sub.nodeRunner.StartCoroutine(sub.nodeRunner.TriggerConnection(sub.savedNode));
        }
    }

    // Attaches an OnHitWatcher to each connected object; the watcher fires the node whenever
    // that object hits something (projectile impact and/or physics collision).
    public class OnHitTriggerNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            string listenMode = WeightForcePlugin.Get(fields, 0, "Both (projectile + physics)");
            bool firstOnly = WeightForcePlugin.Get(fields, 1, "Every hit") == "First hit only";
            string outputMode = WeightForcePlugin.Get(fields, 2, "Hit position marker");

            GameObject[] targets = null;
            // Objects to watch come from the right empty slot, unlike the force nodes' left slot.
            var objNode = Utility.GetNode(connections, NodeBlueprint.ConnectionType.EmptySlotRight);
            if (objNode != null)
            {
                ValuePool pool = Utility.GetValuePoolSmart(objNode, unit);
                if (pool != null) targets = pool.GetValues<GameObject>();
            }
            if (targets != null)
            {
                foreach (var go in targets)
                {
                    if (go == null) continue;
                    Attach(go, savedNode, unit, nodeRunner, listenMode, firstOnly, outputMode);
                }
            }
            // This node never triggers its connection itself; downstream nodes run only when a
            // watcher publishes a hit.
            yield return null;
        }

        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Connection> connections, string[] fields)
        {
            return savedNode.GetValuePool(unit);
        }

        static void Attach(GameObject go, SavedNode savedNode, Unit unit, NodeRunner nodeRunner,
                           string listenMode, bool firstOnly, string outputMode)
        {
            // An object keeps a single watcher; running the node again overwrites its settings and
            // re-arms it, which also resets a first-hit-only watcher.
            var w = go.GetComponent<OnHitWatcher>();
            if (w == null) w = go.AddComponent<OnHitWatcher>();
            if (w == null) return; // defensive: never NRE even if AddComponent somehow returns null
            w.savedNode = savedNode;
            w.unit = unit;
            w.nodeRunner = nodeRunner;
            w.firstHitOnly = firstOnly;
            w.outputMode = outputMode;
            // "Physics collisions only" turns off projectile listening, "Projectile hits only"
            // turns off physics, and any other value listens to both.
            w.listenProjectile = listenMode != "Physics collisions only";
            w.listenPhysics = listenMode != "Projectile hits only";
            w.Rearm();
        }
    }

    public class OnHitWatcher : MonoBehaviour
    {
        public IDK.SavedNode savedNode;
        public Unit unit;
        public NodeRunner nodeRunner;
        public bool listenProjectile = true;
        public bool listenPhysics = true;
        public bool firstHitOnly;
        public string outputMode; // "Hit position marker" / "The object that was hit" / "Self (the watched object)"
        private ProjectileHit projectileHit;
        private bool prevDone, fired;
        private bool armed;
        /// <summary>
        /// Starts far in the past so the first hit always passes the dedup window.
        /// </summary>
        private float lastFireTime = -999f;
        private const float DedupWindow = 0.05f;
        private static FieldInfo hitDataField;

        public void Rearm()
        {
            // The ProjectileHit is looked up once, including on inactive children, and cached.
            if (projectileHit == null) projectileHit = GetComponentInChildren<ProjectileHit>(true);
            // Records the current done state so a projectile that has already finished does not
            // count as a fresh impact.
            prevDone = projectileHit != null && projectileHit.done;
            fired = false;
            lastFireTime = -999f;
            armed = true;
        }

        /// <summary>
        /// AddComponent runs OnEnable at once on an active object, arming with defaults; Attach
        /// then calls Rearm again with the real settings.
        /// </summary>
        void OnEnable() { if (!armed) Rearm(); }

        void Update()
        {
            if (!armed || !listenProjectile || projectileHit == null) return;
            // An impact fires only on the change of done from false to true, once per change.
            bool now = projectileHit.done;
            if (now && !prevDone) { prevDone = now; HandleProjectileImpact(); }
            else prevDone = now;
        }

        void OnCollisionEnter(Collision c)
        {
            if (!armed || !listenPhysics || c == null) return;
            // Uses the first contact point, or the watcher's own position when there are no
            // contacts.
            var point = transform.position;
            var contacts = c.contacts;
            if (contacts != null && contacts.Length > 0) point = contacts[0].point;

            Transform root = null;
            // Hits are reported at the root of the struck hierarchy.
            if (c.collider != null) root = c.collider.transform.root;
            else if (c.transform != null) root = c.transform.root;

            GameObject hitObj = null;
            Unit hitUnit = null;
            if (root != null) { hitObj = root.gameObject; hitUnit = root.GetComponent<Unit>(); }

            if (IsSelfOrOwner(hitObj, hitUnit)) return;
            Publish(point, hitObj, hitUnit);
        }

        void HandleProjectileImpact()
        {
            var point = transform.position;
            GameObject hitObj = null;
            Unit hitUnit = null;
            // Without readable hit data, the impact is reported at the watcher's position with no
            // hit object.
            var hitData = ReadHitData(projectileHit);
            if (hitData != null)
            {
                point = hitData.point;
                Transform root = null;
                if (hitData.collider != null) root = hitData.collider.transform.root;
                else if (hitData.transform != null) root = hitData.transform.root;
                if (root != null) { hitObj = root.gameObject; hitUnit = root.GetComponent<Unit>(); }
            }

            if (IsSelfOrOwner(hitObj, hitUnit)) return;
            Publish(point, hitObj, hitUnit);
        }

        // Filter: anything that belongs to the unit owning this watcher
        bool IsSelfOrOwner(GameObject hitObj, Unit hitUnit)
        {
            // An unknown hit object is never filtered, so impacts without hit data still publish.
            if (hitObj == null) return false;
            if (hitObj == gameObject) return true;
            var hitTf = hitObj.transform;
            var ownRoot = transform.root;
            // Anything in the same hierarchy as the watched object, in either direction, counts as
            // self.
            if (hitTf != null && ownRoot != null && (hitTf.IsChildOf(ownRoot) || ownRoot.IsChildOf(hitTf))) return true;
            if (unit != null && hitUnit == unit) return true;
            return false;
        }

        void Publish(Vector3 point, GameObject hitObj, Unit hitUnit)
        {
            if (savedNode == null || nodeRunner == null) return;
            if (firstHitOnly && fired) return;
            // A projectile impact and a collision within 0.05 s publish once; at 0.03 s apart, the
            // second is dropped.
            if (Time.time - lastFireTime < DedupWindow) return;
            lastFireTime = Time.time;
            fired = true;

            ValuePool pool = savedNode.GetValuePool(unit);
            if (pool == null) return;
            pool.ClearValues();

            // A marker is created on every publish, even when the output mode does not use it.
            var marker = CreateHitMarker(point);

            if (outputMode == "The object that was hit")
                pool.AddValue<GameObject>(hitObj != null ? hitObj : marker);
            else if (outputMode == "Self (the watched object)")
                pool.AddValue<GameObject>(gameObject);
            else
                pool.AddValue<GameObject>(marker);

            // Any hit unit is added after the object, whatever the output mode.
            if (hitUnit != null) pool.AddValue<Unit>(hitUnit);

            nodeRunner.StartCoroutine(nodeRunner.TriggerConnection(savedNode));
        }

        static GameObject CreateHitMarker(Vector3 position)
        {
            var marker = new GameObject("TORLELIN_HitPointMarker");
            marker.transform.position = position;
            // The cleanup component is given the marker itself and a time of 20.
            var rem = marker.AddComponent<RemoveAfterSecondsObject>();
            if (rem != null) { rem.other = marker; rem.time = 20f; }
            return marker;
        }

        static HitData ReadHitData(ProjectileHit ph)
        {
            if (ph == null) return null;
            try
            {
                if (hitDataField == null)
                    hitDataField = typeof(ProjectileHit).GetField("hit",
                        private_instance_field_flags);
                if (hitDataField == null) return null;
                return hitDataField.GetValue(ph) as HitData;
            }
            catch (Exception) { return null; }
        }

        private const BindingFlags private_instance_field_flags =
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    }
}
