/*
 * Behavior nodes read their settings from the string field array by index, falling back to
 * defaults. Most then collect units from the target connection's value pool, act on each one, and
 * trigger output connection 0. The force nodes resolve a direction and pass it to ForceCore, and
 * SustainedForceComponent pushes rigidbodies on every physics step until an end time.
 * MakeUnitAttackNode forces weapon swings and re-raises AttackStarted through reflection;
 * OnSwingTriggerNode hooks that event through SwingBus's static subscription list, and
 * OnHitWatcher detects projectile or collision impacts, each filling the node's own pool and
 * starting its trigger coroutine. Three Harmony patch classes follow, reading their toggles from
 * IntegratedForceRuntime on every call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using IDK;
using IDK.ModNodeLoading;
using IDK.NodeScripts;
using Landfall.Modding;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec.IntegratedForce
{
    // ============================================================
    // World Force
    // ------------------------------------------------------------
    // Applies a force along a fixed world direction to every target unit.
    // ============================================================
    public class WorldForceNode : IBehaviorNode
    {
        /// <summary>
        /// Fields 0 to 2 give the direction, 3 the amount, 4 the duration and 5 the magnitude mode,
        /// with the defaults shown when a field is absent. The direction is resolved once with a
        /// null unit and "World space", so all targets share one vector, and the force mode is
        /// always the whole body.
        /// </summary>
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            float dx = IntegratedForceRuntime.Num(fields, 0, 0f);
            float dy = IntegratedForceRuntime.Num(fields, 1, 0f);
            float dz = IntegratedForceRuntime.Num(fields, 2, 0f);
            float forceAmount = IntegratedForceRuntime.Num(fields, 3, 2f);
            float duration = IntegratedForceRuntime.Num(fields, 4, 1f);
            string magnitudeMode = IntegratedForceRuntime.Get(fields, 5, "Impulse (x body weight)");

            Vector3 worldDir = ForceCore.ResolveDirection(null, new Vector3(dx, dy, dz), "World space");
            foreach (Unit target in TargetUnits(connections, unit))
            {
                ForceCore.Apply(target, worldDir, "All (whole body)", forceAmount, duration, magnitudeMode);
            }
            // Output connection 0 is triggered only after every target has received its force.
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }

        // Targets = the Unit(s) in the target connection's value pool.
        internal static Unit[] TargetUnits(List<Node.Connection> connections, Unit unit)
        {
            // A missing target connection, a missing pool or a null result from GetValues all give
            // an empty array rather than null, so callers can loop without checks.
            SavedNode targetNode = Utility.GetNode(connections, NodeBlueprint.ConnectionType.Target);
            if (targetNode == null) return new Unit[0];
            ValuePool pool = Utility.GetValuePoolSmart(targetNode, unit);
            if (pool == null) return new Unit[0];

            return pool.GetValues<Unit>() ?? new Unit[0];
        }
    }

    // ============================================================
    // Relative Force
    // ------------------------------------------------------------
    // Applies a force along a vector resolved in the chosen direction space of each target.
    // ============================================================
    public class RelativeForceNode : IBehaviorNode
    {
        /// <summary>
        /// The default direction here is (0,1,0), and fields 6 and 7 choose the force mode and the
        /// direction space. ResolveDirection is called once per target and receives that target, so
        /// the resulting world vector can differ between targets.
        /// </summary>
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            float dx = IntegratedForceRuntime.Num(fields, 0, 0f);
            float dy = IntegratedForceRuntime.Num(fields, 1, 1f);
            float dz = IntegratedForceRuntime.Num(fields, 2, 0f);
            float forceAmount = IntegratedForceRuntime.Num(fields, 3, 2f);
            float duration = IntegratedForceRuntime.Num(fields, 4, 1f);
            string magnitudeMode = IntegratedForceRuntime.Get(fields, 5, "Impulse (x body weight)");
            string forceMode = IntegratedForceRuntime.Get(fields, 6, "All (whole body)");
            string dirSpace = IntegratedForceRuntime.Get(fields, 7, "Relative to unit facing");

            Vector3 localDir = new Vector3(dx, dy, dz);
            foreach (Unit target in WorldForceNode.TargetUnits(connections, unit))
            {
                // Null pool entries are skipped before the target is handed to ResolveDirection.
                if (target == null) continue;
                Vector3 worldDir = ForceCore.ResolveDirection(target, localDir, dirSpace);
                ForceCore.Apply(target, worldDir, forceMode, forceAmount, duration, magnitudeMode);
            }
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    // ============================================================
    // Sustained Force
    // ------------------------------------------------------------
    // Stores direction, rigidbody list, per-body magnitude, and end-time.
    // FixedUpdate adds force to each rigidbody until endTime passes, then self-destructs.
    // ============================================================
    public class SustainedForceComponent : MonoBehaviour
    {
        /// <summary>
        /// Multiplied by each body's force, so its length scales the push as well as its direction.
        /// </summary>
        public Vector3 worldDirection;
        public Rigidbody[] bodies;
        /// <summary>
        /// Matched to bodies by index; a missing, zero or negative entry leaves that body
        /// untouched.
        /// </summary>
        public float[] perBodyForce;
        /// <summary>
        /// Compared with Time.time, so it is an absolute game time, not a duration.
        /// </summary>
        public float endTime;

        private void FixedUpdate()
        {
            // The end check runs before any force, so a step at or after endTime adds nothing;
            // Destroy removes only this component, not the GameObject.
            if (Time.time >= endTime)
            {
                Destroy(this);
                return;
            }
            if (bodies == null) return;
            for (int i = 0; i < bodies.Length; i++)
            {
                if (bodies[i] == null) continue;
                if (perBodyForce == null || i >= perBodyForce.Length) continue;
                if (perBodyForce[i] <= 0f) continue;
                // ForceMode.Force is a continuous, mass-dependent force over the fixed step; for
                // example, direction (0,1,0) with a force of 50 adds an upward 50 N on that body
                // each physics step.
                bodies[i].AddForce(worldDirection * perBodyForce[i], ForceMode.Force);
            }
        }
    }

    // ============================================================
    // Make Unit Attack
    // ------------------------------------------------------------
    // Triggers a swing:
    //   set weapon.internalCounter = internalCooldown
    //   optionally widen maxAngle to 360 around the call
    //   call weapon.Attack(pos, targetRig, dir, false)
    //   re-raise WeaponHandler.AttackStarted so swing listeners see the swing.
    // ============================================================
    public class MakeUnitAttackNode : IBehaviorNode
    {
        /// <summary>
        /// Reflection handle for WeaponHandler's non-public AttackStarted instance field, cached
        /// statically and shared by all node instances.
        /// </summary>
        private static FieldInfo attackStartedField;

        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            // Field 0 picks the hand; ignoreAngle is true only when field 1 exactly equals the
            // always-swing option.
            string hand = IntegratedForceRuntime.Get(fields, 0, "Both hands");
            bool ignoreAngle = IntegratedForceRuntime.Get(fields, 1,
                "Cooldown only (keep angle check)") == "Cooldown + angle (always swing)";

            foreach (Unit target in WorldForceNode.TargetUnits(connections, unit))
            {
                DoAttack(target, hand, ignoreAngle);
            }
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }

        private static void DoAttack(Unit u, string hand, bool ignoreAngle)
        {
            // Uses the handler on the unit's data first and the unit's WeaponHandler property as a
            // fallback; with neither, no swing happens.
            if (u == null || u.data == null) return;
            WeaponHandler wh = u.data.weaponHandler;
            if (wh == null) wh = u.WeaponHandler;
            if (wh == null) return;

            Rigidbody targetRig = null;
            DataHandler targetData = u.data.targetData;
            Vector3 pos;
            // With a live target the aim point is its torso, or its unit transform when no torso
            // is set, and the target's main rigidbody is passed; otherwise targetRig stays null.
            if (targetData != null && targetData.unit != null)
            {
                Transform target = targetData.torso ? targetData.torso : targetData.unit.transform;
                pos = target.position;
                targetRig = u.data.targetMainRig;
            }
            else
            {
                Transform t = u.data.characterForwardObject ? u.data.characterForwardObject : u.transform;
                pos = t.position + t.forward * 2f; // swing into empty space ahead of the unit
            }

            // Points from the attacker to the aim point; when the two are closer than 0.01 (a
            // squared distance under 0.0001) it falls back to world forward instead of normalizing
            // a near-zero vector.
            Vector3 dir = pos - u.transform.position;
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
            else dir.Normalize();

            // Any hand string other than the two single-hand options, including the default,
            // swings left and then right.
            if (hand == "Left hand only")
            {
                Swing(wh, wh.leftWeapon, WeaponHandler.ForceWeapon.Left, pos, targetRig, dir, ignoreAngle);
            }
            else if (hand == "Right hand only")
            {
                Swing(wh, wh.rightWeapon, WeaponHandler.ForceWeapon.Right, pos, targetRig, dir, ignoreAngle);
            }
            else
            {
                Swing(wh, wh.leftWeapon, WeaponHandler.ForceWeapon.Left, pos, targetRig, dir, ignoreAngle);
                Swing(wh, wh.rightWeapon, WeaponHandler.ForceWeapon.Right, pos, targetRig, dir, ignoreAngle);
            }
        }

        private static void Swing(WeaponHandler wh, Weapon w, WeaponHandler.ForceWeapon forceWeapon,
            Vector3 pos, Rigidbody targetRig, Vector3 dir, bool ignoreAngle)
        {
            // A hand with no weapon is skipped, and for that hand no AttackStarted is raised.
            if (w == null) return;

            w.internalCounter = w.internalCooldown;

            if (ignoreAngle)
            {
                // maxAngle is widened only around the Attack call; finally restores the previous
                // value even if Attack throws, so the weapon is not left at 360.
                float prevAngle = w.maxAngle;
                w.maxAngle = 360f;
                try
                {
                    w.Attack(pos, targetRig, dir, false);
                }
                finally
                {
                    w.maxAngle = prevAngle;
                }
            }
            else
            {
                w.Attack(pos, targetRig, dir, false);
            }

            // Raised after every swing of an existing weapon, whichever branch ran, so OnSwing
            // listeners also see forced swings.
            RaiseAttackStarted(wh, pos, targetRig, dir, forceWeapon);
        }

        // Invokes the handler's AttackStarted delegate directly so listeners are notified of the swing.
        private static void RaiseAttackStarted(WeaponHandler wh, Vector3 pos, Rigidbody targetRig,
            Vector3 dir, WeaponHandler.ForceWeapon forceWeapon)
        {
            // A field-like event can only be invoked from inside its declaring class, so its
            // backing delegate is read through reflection instead. The owner unit is found in the
            // handler's parents and passed as the attacker. A missing field, no subscribers or a
            // throwing listener only costs the notification and at most a log line.
            try
            {
                Unit owner = wh.GetComponentInParent<Unit>();
                if (owner == null) return;
                if (attackStartedField == null)
                {
                    // A failed lookup leaves the cache null, so the lookup is tried again on later
                    // calls.
                    attackStartedField = typeof(WeaponHandler).GetField("AttackStarted",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                }
                if (attackStartedField == null) return;
                WeaponHandler.AttackStartedDelegate del =
                    attackStartedField.GetValue(wh) as WeaponHandler.AttackStartedDelegate;
                if (del != null)
                {
                    del(owner, pos, targetRig, dir, forceWeapon);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("[TORLELIN MakeUnitAttack] AttackStarted re-raise failed: " + e.Message);
            }
        }
    }

    // ============================================================
    // On Swing (trigger)
    // ------------------------------------------------------------
    // Listens to WeaponHandler.AttackStarted and pushes (target rigidbody, its root GameObject,
    // its root Unit) onto the node's own value pool when the hand filter passes.
    // ============================================================
    public class OnSwingTriggerNode : ITriggerNode
    {
        /// <summary>
        /// Subscription is tried on the first frame and again every frame, so a unit whose weapon
        /// handler appears later still gets hooked, and a changed hand field is applied each frame.
        /// </summary>
        public override void StartFrame(SavedNode savedNode, Unit unit, List<Node.Connection> connections,
            string[] fields, NodeRunner nodeRunner)
        {
            TrySubscribe(savedNode, unit, fields, nodeRunner);
        }

        public override void EveryFrame(SavedNode savedNode, Unit unit, List<Node.Connection> connections,
            string[] fields, NodeRunner nodeRunner)
        {
            // Once subscribed, this only scans the bus list and rewrites the hand filter.
            TrySubscribe(savedNode, unit, fields, nodeRunner);
        }

        // The pool lives on savedNode directly; the connection-based probe is never used.
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields)
        {
            // The same per-unit pool that SwingBus.OnAttackStarted fills, so downstream nodes read
            // the swing's outputs here.
            return savedNode.GetValuePool(unit);
        }

        // Installs the AttackStarted hook for this unit + node, or refreshes its hand filter.
        private static void TrySubscribe(SavedNode savedNode, Unit unit, string[] fields, NodeRunner nodeRunner)
        {
            // Any missing piece makes this return quietly, and the next frame tries again.
            if (unit == null || unit.data == null || savedNode == null || nodeRunner == null) return;
            WeaponHandler wh = unit.data.weaponHandler;
            if (wh == null) return;
            string hand = IntegratedForceRuntime.Get(fields, 0, "Both hands");

            // Already subscribed: refresh the hand filter and keep the existing hook.
            if (SwingBus.AlreadySubscribed(unit, savedNode))
            {
                SwingBus.UpdateHand(unit, savedNode, hand);
                return;
            }

            // One subscription per unit and node pair. The lambda captures sub itself, so later
            // hand changes made through UpdateHand are seen by the callback.
            SwingSubscription sub = new SwingSubscription();
            sub.unit = unit;
            sub.savedNode = savedNode;
            sub.nodeRunner = nodeRunner;
            sub.hand = hand;
            // The attacking unit, position and direction passed by the event are ignored; only the
            // target rigidbody and the hand used reach the bus.
            sub.callback = (attackedUnit, position, targetRig, forceDirection, usedHand) =>
            {
                SwingBus.OnAttackStarted(sub, targetRig, usedHand);
            };
            sub.handler = wh;
            wh.AttackStarted += sub.callback;
            SwingBus.Register(sub);
        }
    }

    // The bus's view of one OnSwing hook.
    public class SwingSubscription
    {
        public Unit unit;
        public SavedNode savedNode;
        public NodeRunner nodeRunner;
        public string hand;
        /// <summary>
        /// Stored together with handler so that Cleanup can remove this exact delegate instance
        /// from AttackStarted.
        /// </summary>
        public WeaponHandler.AttackStartedDelegate callback;
        public WeaponHandler handler;
    }

    /// <summary>
    /// Static, process-wide list of OnSwing hooks; entries stay until Cleanup finds their unit,
    /// node or runner has become null.
    /// </summary>
    public static class SwingBus
    {
        private static readonly List<SwingSubscription> Subs = new List<SwingSubscription>();

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries that have not been visited yet. A
        /// dead hook is unsubscribed from its handler before removal when both are still present.
        /// It also drops destroyed (null-comparing) unit keys from DamageBus's two dictionaries,
        /// looping over copies of the key sets because a dictionary cannot change while it is
        /// enumerated.
        /// </summary>
        internal static void Cleanup()
        {
            for (int i = Subs.Count - 1; i >= 0; i--)
            {
                SwingSubscription sub = Subs[i];
                if (sub == null || sub.unit == null || sub.savedNode == null || sub.nodeRunner == null)
                {
                    if (sub != null && sub.handler != null && sub.callback != null) sub.handler.AttackStarted -= sub.callback;
                    Subs.RemoveAt(i);
                }
            }
            foreach (Unit u in new List<Unit>(DamageBus.gdEntries.Keys))
            {
                if (u == null) DamageBus.gdEntries.Remove(u);
            }
            foreach (Unit u in new List<Unit>(DamageBus.dlEntries.Keys))
            {
                if (u == null) DamageBus.dlEntries.Remove(u);
            }
        }

        /// <summary>
        /// Identity is the (unit, savedNode) pair, found by a linear scan.
        /// </summary>
        public static bool AlreadySubscribed(Unit unit, SavedNode savedNode)
        {
            for (int i = 0; i < Subs.Count; i++)
            {
                SwingSubscription sub = Subs[i];
                if (sub != null && sub.unit == unit && sub.savedNode == savedNode) return true;
            }
            return false;
        }

        /// <summary>
        /// Updates the first match only; nothing happens when no entry matches.
        /// </summary>
        public static void UpdateHand(Unit unit, SavedNode savedNode, string hand)
        {
            for (int i = 0; i < Subs.Count; i++)
            {
                SwingSubscription sub = Subs[i];
                if (sub != null && sub.unit == unit && sub.savedNode == savedNode) { sub.hand = hand; return; }
            }
        }

        /// <summary>
        /// Adds duplicates without checking; TrySubscribe calls AlreadySubscribed before reaching
        /// this.
        /// </summary>
        public static void Register(SwingSubscription sub)
        {
            Subs.Add(sub);
        }

        /// <summary>
        /// The pool is cleared on each matching swing, then filled with the target rigidbody, its
        /// root GameObject and that root's Unit if there is one. For example, hitting an enemy
        /// gives [rigidbody, enemy root, enemy Unit]. A swing with no target rigidbody still fires
        /// the trigger, with an empty pool.
        /// </summary>
        public static void OnAttackStarted(SwingSubscription sub, Rigidbody targetRig, WeaponHandler.ForceWeapon usedHand)
        {
            if (sub == null || sub.unit == null || sub.savedNode == null || sub.nodeRunner == null) return;
            if (!HandMatches(sub.hand, usedHand)) return;
            ValuePool pool = sub.savedNode.GetValuePool(sub.unit);
            if (pool == null) return;
            pool.ClearValues();
            if (targetRig != null)
            {
                pool.AddValue(targetRig);
                Transform rigRoot = targetRig.transform.root;
                if (rigRoot != null)
                {
                    pool.AddValue(rigRoot.gameObject);
                    Unit rigUnit = rigRoot.GetComponent<Unit>();
                    if (rigUnit != null) pool.AddValue(rigUnit);
                }
            }
            // The trigger runs as a coroutine on the subscriber's node runner, not inside the
            // event call.
            sub.nodeRunner.StartCoroutine(sub.nodeRunner.TriggerConnection(sub.savedNode));
        }

        /// <summary>
        /// Any string other than the two single-hand options accepts both hands.
        /// </summary>
        private static bool HandMatches(string want, WeaponHandler.ForceWeapon used)
        {
            if (want == "Left hand only")
                return used == WeaponHandler.ForceWeapon.Left;
            if (want == "Right hand only")
                return used == WeaponHandler.ForceWeapon.Right;
            return true;  // both hands
        }
    }

    // ============================================================
    // On Hit (trigger)
    // ------------------------------------------------------------
    // Attaches an OnHitWatcher to each target GameObject. The watcher fires on a
    // ProjectileHit.done rising edge and/or on physics collisions.
    // ============================================================
    public class OnHitTriggerNode : IBehaviorNode
    {
        /// <summary>
        /// Targets come from the Object connection's pool, not the target connection that the force
        /// nodes use. This node triggers no output itself: it only arms watchers, which trigger the
        /// node later when a hit arrives. "First hit only" limits each watcher to one publish per
        /// arming.
        /// </summary>
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            string listenMode = IntegratedForceRuntime.Get(fields, 0, "Both (projectile + physics)");
            bool firstOnly = IntegratedForceRuntime.Get(fields, 1, "Every hit") == "First hit only";
            string outputMode = IntegratedForceRuntime.Get(fields, 2, "Hit position marker");

            GameObject[] targets = null;
            SavedNode targetNode = Utility.GetNode(connections, NodeBlueprint.ConnectionType.Object);
            if (targetNode != null)
            {
                ValuePool pool = Utility.GetValuePoolSmart(targetNode, unit);
                if (pool != null) targets = pool.GetValues<GameObject>();
            }

            if (targets != null)
            {
                foreach (GameObject go in targets)
                {
                    if (go == null) continue;
                    Attach(go, savedNode, unit, nodeRunner, listenMode, firstOnly, outputMode);
                }
            }
            yield return null;
        }

        /// <summary>
        /// Watchers write into this per-unit pool, so downstream nodes read their results here
        /// after a hit.
        /// </summary>
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields)
        {
            return savedNode.GetValuePool(unit);
        }

        // Ensure an OnHitWatcher exists on the target and hook it up.
        private static void Attach(GameObject go, SavedNode savedNode, Unit unit, NodeRunner nodeRunner,
            string listenMode, bool firstOnly, string outputMode)
        {
            // An existing watcher is reused, so running the node again on the same object rewires
            // and rearms it instead of stacking watchers; the latest node and unit replace earlier
            // ones.
            OnHitWatcher w = go.GetComponent<OnHitWatcher>();
            if (w == null) w = go.AddComponent<OnHitWatcher>();
            if (w == null) return;

            w.savedNode = savedNode;
            w.unit = unit;
            w.nodeRunner = nodeRunner;
            w.firstHitOnly = firstOnly;
            w.outputMode = outputMode;
            // "Physics collisions only" turns projectile listening off, "Projectile hits only"
            // turns physics off, and any other value leaves both on.
            w.listenProjectile = listenMode != "Physics collisions only";
            w.listenPhysics = listenMode != "Projectile hits only";
            w.Rearm();
        }
    }

    // Runtime on-hit detector.
    public class OnHitWatcher : MonoBehaviour
    {
        public SavedNode savedNode;
        public Unit unit;
        public NodeRunner nodeRunner;
        public bool firstHitOnly;
        public string outputMode;

        // Fires on a rising edge of ProjectileHit.done on the watched object.
        public bool listenProjectile = true;
        // Fires on OnCollisionEnter of the watched object.
        public bool listenPhysics = true;

        /// <summary>
        /// Searched once among children, including inactive ones; it stays null on objects without
        /// a ProjectileHit, leaving only the physics path.
        /// </summary>
        private ProjectileHit projectileHit;
        private float lastFireTime = -999f;
        /// <summary>
        /// The last done value seen; a false-to-true change counts as one projectile impact.
        /// </summary>
        private bool prevDone;
        /// <summary>
        /// Set by the first publish and checked only when firstHitOnly is on.
        /// </summary>
        private bool fired;
        /// <summary>
        /// Until Rearm runs, Update and OnCollisionEnter ignore everything.
        /// </summary>
        private bool armed;
        /// <summary>
        /// Reflection cache for ProjectileHit's "hit" field, shared by all watchers.
        /// </summary>
        private static FieldInfo hitDataField;

        // Arms the watcher; the current done state is taken as the baseline for the rising edge.
        public void Rearm()
        {
            if (projectileHit == null) projectileHit = GetComponentInChildren<ProjectileHit>(true);
            // Using the current done state as the baseline means a projectile that is already done
            // when armed counts as a hit only after done goes false and then true again.
            prevDone = projectileHit != null && projectileHit.done;
            fired = false;
            lastFireTime = -999f; // first real impact after (re-)arming always fires
            armed = true;
        }

        private void OnEnable()
        {
            // On an active object AddComponent runs OnEnable at once, so a new watcher arms here
            // with default settings, and Attach then overwrites them and rearms.
            if (!armed) Rearm();
        }

        private void Update()
        {
            if (!armed) return;

            if (listenProjectile && projectileHit != null)
            {
                bool done = projectileHit.done;
                // On a rising edge prevDone is updated before handling and the method returns, so
                // each impact fires once; otherwise prevDone follows done, so a reset to false is
                // tracked.
                if (done && !prevDone)
                {
                    prevDone = done;
                    HandleProjectileImpact();
                    return;
                }
                prevDone = done;
            }
        }

        // Physics path: contact point plus the root object and Unit of what was touched.
        private void OnCollisionEnter(Collision c)
        {
            if (!armed || !listenPhysics || c == null) return;

            // Falls back to the watcher's own position when the collision reports no contacts.
            Vector3 point = transform.position;
            var contacts = c.contacts;
            if (contacts != null && contacts.Length > 0) point = contacts[0].point;

            // The root of the touched collider's hierarchy is used, so hitting a limb resolves to
            // the whole root object and its Unit.
            Transform rootTx = null;
            if (c.collider != null) rootTx = c.collider.transform.root;
            else if (c.transform != null) rootTx = c.transform.root;

            GameObject hitObj = null;
            Unit hitUnit = null;
            if (rootTx != null)
            {
                hitObj = rootTx.gameObject;
                hitUnit = rootTx.GetComponent<Unit>();
            }

            if (IsSelfOrOwner(hitObj, hitUnit)) return; // self/owner contacts are not hits
            Publish(point, hitObj, hitUnit);
        }

        // Projectile path: reads the HitData off the component: point, the object that was hit,
        // and its root unit.
        private void HandleProjectileImpact()
        {
            Vector3 point = transform.position;
            GameObject hitObj = null;
            Unit hitUnit = null;

            // If the hit data cannot be read, the impact still publishes at the watcher's
            // position, with no hit object or unit.
            HitData h = ReadHitData(projectileHit);
            if (h != null)
            {
                point = h.point;
                Transform rootTx = null;
                if (h.collider != null) rootTx = h.collider.transform.root;
                else if (h.transform != null) rootTx = h.transform.root;
                if (rootTx != null)
                {
                    hitObj = rootTx.gameObject;
                    hitUnit = rootTx.GetComponent<Unit>();
                }
            }

            if (IsSelfOrOwner(hitObj, hitUnit)) return;
            Publish(point, hitObj, hitUnit);
        }

        // True when the hit object is this object, shares a hierarchy with this object's root,
        // or is the node's own unit.
        private bool IsSelfOrOwner(GameObject hitObj, Unit hitUnit)
        {
            // An unresolved hit object is never treated as self, so such hits still publish.
            if (hitObj == null) return false;
            if (hitObj == gameObject) return true;
            Transform hitTx = hitObj.transform;
            Transform ownerTx = transform.root;
            // Both directions are tested: the hit object lies inside this root, or this root lies
            // inside the hit object.
            if (hitTx != null && ownerTx != null && (hitTx.IsChildOf(ownerTx) || ownerTx.IsChildOf(hitTx))) return true;
            if (unit != null && hitUnit == unit) return true;
            return false;
        }

        // Hits closer together than the dedup window are dropped.
        private const float DedupWindow = 0.05f;
        /// <summary>
        /// Example with firstHitOnly off: hits at 1.00 s and 1.03 s publish once (0.03 &lt; 0.05),
        /// and a third at 1.06 s publishes (0.06 since the last publish). A marker is created on
        /// every publish, even when the output mode leaves it out of the pool, and the hit unit, if
        /// any, is appended after the chosen object.
        /// </summary>
        private void Publish(Vector3 point, GameObject hitObj, Unit hitUnit)
        {
            if (savedNode == null || nodeRunner == null) return;
            if ((firstHitOnly && fired) || Time.time - lastFireTime < DedupWindow) return;
            lastFireTime = Time.time;
            fired = true;

            var pool = savedNode.GetValuePool(unit);
            if (pool != null)
            {
                pool.ClearValues();
                var markerGo = CreateHitMarker(point);
                // "The object that was hit" falls back to the marker when no hit object is known;
                // any output value other than the two named ones uses the marker.
                if (outputMode == "The object that was hit")
                    pool.AddValue(hitObj != null ? hitObj : markerGo);
                else if (outputMode == "Self (the watched object)")
                    pool.AddValue(gameObject);
                else
                    pool.AddValue(markerGo);
                if (hitUnit != null) pool.AddValue(hitUnit);
                nodeRunner.StartCoroutine(nodeRunner.TriggerConnection(savedNode));
            }
        }

        // A GameObject at the hit point, removed again by RemoveAfterSecondsObject.
        private static GameObject CreateHitMarker(Vector3 position)
        {
            // Apart from its transform, the marker carries only the removal component.
            var go = new GameObject("TORLELIN_HitPointMarker");
            go.transform.position = position;
            RemoveAfterSecondsObject ras = go.AddComponent<RemoveAfterSecondsObject>();
            if (ras != null)
            {
                ras.other = go;
                ras.time = 20f;
            }
            return go;
        }

        private static HitData ReadHitData(ProjectileHit ph)
        {
            // Null means "no hit details": no component, no such field, a value that is not
            // HitData, or a reflection error.
            if (ph == null) return null;
            try
            {
                if (hitDataField == null)
                {
                    hitDataField = typeof(ProjectileHit).GetField("hit", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }
                if (hitDataField == null) return null;
                return hitDataField.GetValue(ph) as HitData;
            }
            catch (Exception)
            {
                return null;
            }
        }

    }

    // ============================================================
    // Friendly fire off
    // ------------------------------------------------------------
    // Prefix on ProjectileHit.Hit: skips the original when the hit unit belongs to the
    // team the projectile ignores.
    // ============================================================
    public static class ProjectileHitHitFix
    {
        /// <summary>
        /// Harmony prefix: returning true runs the original Hit and false skips it. A missing
        /// IgnoreProjectileForTeam, collider, root or Unit lets the original run, so only a
        /// confirmed hit on a unit of the ignored team is suppressed.
        /// </summary>
        public static bool Prefix(ProjectileHit __instance, RaycastHit sentHit)
        {
            try
            {
                if (__instance == null) return true;
                IgnoreProjectileForTeam ignore = __instance.GetComponent<IgnoreProjectileForTeam>();
                if (ignore == null) return true;
                Collider col = sentHit.collider;
                if (col == null) return true;
                // The Unit is looked up on the collider's root, so hitting any body part counts as
                // hitting that unit.
                Transform tx = (col.transform != null) ? col.transform.root : null;
                if (tx == null) return true;
                Unit unitHit = tx.GetComponent<Unit>();
                if (unitHit == null) return true;
                return unitHit.Team != ignore.team; // same team = skip the hit
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("[TORLELIN HitFix] prefix error, running original Hit: " + e.Message);
                return true; // never break a fight over our patch
            }
        }
    }

    // ============================================================
    // Throw damage cap
    // ------------------------------------------------------------
    // Transpiler that routes every DataHandler.maxHealth read in the patched method
    // through ClampValue, which caps the value at the configured limit.
    // ============================================================
    public static class ThrowDamageClamp
    {
        /// <summary>
        /// Every ldfld of a field named maxHealth on a type named DataHandler is kept and followed
        /// by a call to ClampValue, which takes the loaded float and pushes the clamped one, so the
        /// stack shape stays the same. Matching is by names, not by a FieldInfo reference. If
        /// ClampValue cannot be resolved, the instructions pass through unchanged.
        /// </summary>
        public static IEnumerable<HarmonyLib.CodeInstruction> Transpiler(IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            MethodInfo getter = AccessTools.Method(typeof(ThrowDamageClamp), nameof(ThrowDamageClamp.ClampValue));
            if (getter == null) return instructions;
            List<HarmonyLib.CodeInstruction> output = new List<HarmonyLib.CodeInstruction>();
            int hits = 0;
            foreach (HarmonyLib.CodeInstruction instr in instructions)
            {
                output.Add(instr);
                if (instr.opcode == System.Reflection.Emit.OpCodes.Ldfld && instr.operand is FieldInfo f
                    && f.Name == "maxHealth" && f.DeclaringType != null && f.DeclaringType.Name == "DataHandler")
                {
                    output.Add(new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, getter));
                    hits++;
                }
            }
            // A count of zero means the patched method has no matching field read, so its behavior
            // is unchanged.
            if (hits == 0) UnityEngine.Debug.LogWarning("[TORLELIN ThrowClamp] found no DataHandler.maxHealth reads; clamp not applied.");
            else UnityEngine.Debug.Log("[TORLELIN ThrowClamp] clamped " + hits + " maxHealth read(s).");
            return output;
        }

        /// <summary>
        /// The toggle and cap are read on every call. A toggle that exists and is off, or a cap of
        /// zero or below, passes the value unchanged. Example: a cap of 500 turns 800 into 500,
        /// leaves 300 as 300 and turns -5 into 0. Any exception returns the input.
        /// </summary>
        public static float ClampValue(float value)
        {
            try
            {
                if (IntegratedForceRuntime.EnableThrowDamageCap != null && !IntegratedForceRuntime.EnableThrowDamageCap.Value) return value;
                float cap = (IntegratedForceRuntime.ThrowDamageCap != null) ? IntegratedForceRuntime.ThrowDamageCap.Value : 0f;
                if (cap <= 0f) return value;
                if (value > cap) return cap;
                if (value < 0f) return 0f;
                return value;
            }
            catch { return value; }
        }
    }

    // ============================================================
    // Webs unblockable
    // ------------------------------------------------------------
    // Prefix that returns false (and skips the original) when the projectile is a web:
    // it carries a WebStick component, or its name contains one of the configured names.
    // ============================================================
    public static class WebUnblockable
    {
        /// <summary>
        /// Harmony prefix with ref __result: for a web projectile it sets the result to false and
        /// skips the original; otherwise, or on error, the original decides.
        /// </summary>
        public static bool Prefix(GameObject projectile, ref bool __result)
        {
            try
            {
                // re-read each call so the toggle needs no restart
                if (IntegratedForceRuntime.EnableWebUnblockable != null && !IntegratedForceRuntime.EnableWebUnblockable.Value) return true;
                if (projectile == null) return true;
                if (IsWebProjectile(projectile))
                {
                    __result = false;
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.Log("[TORLELIN WebUnblockable] prefix error: " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Counts as a web if it or any child, including inactive ones, has a component whose type
        /// name is WebStick, matched by string so no type reference is needed. It also counts if
        /// its name contains any comma-separated configured name, compared case-insensitively after
        /// trimming. Example: names "web, Net" match an object named "SpiderWeb(Clone)" through
        /// "web"; empty entries are skipped.
        /// </summary>
        private static bool IsWebProjectile(GameObject projectile)
        {
            if (projectile.GetComponent("WebStick") != null) return true;
            Component[] comps = projectile.GetComponentsInChildren<Component>(true);
            if (comps != null)
            {
                foreach (Component c in comps)
                {
                    if (c != null && c.GetType().Name == "WebStick") return true;
                }
            }
            string names = (IntegratedForceRuntime.WebProjectileNames != null) ? IntegratedForceRuntime.WebProjectileNames.Value : "";
            if (!string.IsNullOrEmpty(names))
            {
                string goName = projectile.name.ToLowerInvariant();
                foreach (string entry in names.Split(','))
                {
                    string n = entry.Trim().ToLowerInvariant();
                    if (n.Length > 0 && goName.Contains(n)) return true;
                }
            }
            return false;
        }
    }
}
