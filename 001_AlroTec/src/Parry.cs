/*
 * Implements parrying for units: a guard opens a timed window on a defender, and each incoming
 * melee or projectile attack is tried against it, yielding an event with success, perfect flag and
 * rejection reason. Subscriptions filter those events by attack type, result and watched unit. A
 * per-projectile state component can freeze a parried projectile at the contact point, then
 * deflect it with a new direction, speed, owner, team and homing target. Reflections are counted
 * and a flight version is bumped, so events from an earlier flight are rejected. Pooled
 * projectiles are restored from a baseline snapshot before reuse, and optional attack rules limit
 * parries and reflections.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace AlroTec
{
    /// <summary>
    /// Record of one parry attempt; Try fills the outcome fields, with Reason empty on success, and
    /// Snapshot adds the projectile's state, flight version and motion at parry time.
    /// </summary>
    internal sealed class ParryEvent
    {
        internal long Id;
        internal Unit Defender;
        internal Unit Attacker;
        internal NodeRunner GuardRunner;
        internal GameObject Attack;
        internal bool Projectile;
        internal bool Success;
        internal bool Perfect;
        internal string Reason;
        internal Vector3 Point;
        internal Vector3 Normal;
        internal Vector3 Velocity;
        internal int FlightVersion;
        internal ParryProjectileState Flight;
        internal ParryProjectileSnapshot Incoming;
        internal GameObject PointObject;
    }

    /// <summary>
    /// Per-defender parry window: while open, each distinct attack flight is judged once and its
    /// result cached until the window is reopened.
    /// </summary>
    public sealed class ParryGuard : MonoBehaviour
    {
        internal Unit Defender;
        internal NodeRunner Runner;
        internal ParryWindowSettings Settings;
        private Unit _caster;
        private readonly List<Transform> _guards = new List<Transform>();
        /// <summary>
        /// Open time on the Settings.TimeMode clock, used for both duration expiry and the
        /// perfect-timing check.
        /// </summary>
        private float _opened;
        private bool _open;
        private int _successes;
        private readonly Dictionary<long, ParryEvent> _attempts = new Dictionary<long, ParryEvent>();
        /// <summary>
        /// The getter closes the window as a side effect when the defender or caster dies, the
        /// runner is disabled, or the duration has elapsed without Stay; only Open sets it back.
        /// </summary>
        internal bool Active
        {
            get
            {
                if (!_open || Settings == null) return false;
                if (!ParryX.Alive(Defender) || !ParryX.Alive(_caster) || Runner == null || !Runner.isActiveAndEnabled || (!Settings.Stay && EffectObjectX.Now(Settings.TimeMode) - _opened >= Settings.Duration)) Close();
                return _open;
            }
        }
        /// <summary>
        /// Reopening clears the success count and the attempt cache, so attacks seen in an earlier
        /// window are judged afresh; null and duplicate guard roots are skipped.
        /// </summary>
        internal void Open(Unit defender, Unit caster, NodeRunner runner, ParryWindowSettings settings, GameObject[] roots)
        {
            Defender = defender; _caster = caster; Runner = runner; Settings = settings; _opened = EffectObjectX.Now(settings.TimeMode); _open = true; _successes = 0;
            _attempts.Clear(); _guards.Clear();
            if (roots != null) foreach (var r in roots) if (r != null && !_guards.Contains(r.transform)) _guards.Add(r.transform);
            // Only a warning: the window still opens, but every contact-mode attempt will then
            // fail with "Guard contact required".
            if (settings.Contact == "Connected guard objects" && _guards.Count == 0) ParryX.Warn("Parry window requires connected guard GameObjects for contact mode.");
            ParryRuntime.Ensure();
        }
        internal void Close() { _open = false; }
        /// <summary>
        /// Reading Active runs its expiry checks every frame, so the window closes even when no
        /// attack arrives.
        /// </summary>
        private void Update() { if (_open && !Active) Close(); }
        private void OnDisable() { Close(); _attempts.Clear(); _guards.Clear(); Runner = null; _caster = null; }
        /// <summary>
        /// A contact matches a guard transform itself or, with Settings.Children, any descendant of
        /// one; a null contact never matches.
        /// </summary>
        internal bool IsGuardContact(Transform contact)
        {
            foreach (var g in _guards)
                if (g != null && contact != null && (contact == g || (Settings.Children && contact.IsChildOf(g)))) return true;
            return false;
        }
        /// <summary>
        /// Returns whether the parry succeeded; repeated is true when the result came from the
        /// cache. Self attacks, rejected allies and an inactive window return false with result
        /// null and nothing recorded.
        /// </summary>
        internal bool Try(Unit attacker, GameObject attack, int version, bool projectile, Vector3 velocity, Transform contact, Vector3 point, Vector3 normal, float requiredPower, ParryAttackRules rules, out ParryEvent result, out bool repeated)
        {
            result = null; repeated = false;
            if (!Active || attack == null) return false;
            // Instance id fills the upper 32 bits and the version, cast to uint so a negative
            // value cannot sign-extend, the lower ones; e.g. id 5, version 2 gives
            // 0x0000000500000002.
            long key = ((long)attack.GetInstanceID() << 32) ^ (uint)version;
            // The cache is only consulted while the window is active, so after the window closes
            // even a cached success returns false.
            if (_attempts.TryGetValue(key, out result)) { repeated = true; return result.Success; }
            // Timing is measured before the filters; with Perfect 0.2 an attack 0.15 s after
            // opening counts as perfect, but only if it also succeeds.
            bool perfect = Settings.Perfect > 0f && EffectObjectX.Now(Settings.TimeMode) - _opened < Settings.Perfect;
            // Later checks overwrite earlier ones, so the last failing check names the reason; a
            // failed attempt is still cached and counted toward the 8192 cap.
            string reason = "";
            if (attacker == Defender || (Settings.EnemiesOnly && attacker != null && attacker.Team == Defender.Team)) return false;
            if ((Settings.Types == "Melee only" && projectile) || (Settings.Types == "Projectiles only" && !projectile)) reason = "Attack type";
            if (Settings.Contact == "Connected guard objects" && !IsGuardContact(contact)) reason = "Guard contact required";
            // Direction from the defender toward the attack: reversed projectile velocity when it
            // is nonzero, else the attacker's position, else the contact point.
            Vector3 toAttack = projectile && velocity.sqrMagnitude > .000001f ? -velocity : attacker != null ? ParryX.Position(attacker) - ParryX.Position(Defender) : point - ParryX.Position(Defender);
            Vector3 facing = ParryX.Forward(Defender);
            if (Settings.Horizontal) { toAttack.y = 0f; facing.y = 0f; }
            // Arc is the full width, so half is compared; with Arc 120 an attack 70 degrees off
            // facing fails. Zero-length vectors skip the check.
            if (Settings.Arc < 360f && toAttack.sqrMagnitude > .000001f && facing.sqrMagnitude > .000001f && Vector3.Angle(facing, toAttack) > Settings.Arc * .5f) reason = "Outside front arc";
            // A Power of zero or less disables the power requirement.
            if (Settings.Power > 0f && requiredPower > Settings.Power) reason = "Insufficient parry power";
            if (rules != null && !rules.Allows(perfect)) reason = "Attack parry rule";
            result = new ParryEvent { Id = ParryRuntime.NextId(), Defender = Defender, Attacker = attacker, GuardRunner = Runner, Attack = attack, Projectile = projectile, Success = reason.Length == 0, Perfect = reason.Length == 0 && perfect, Point = point, Normal = normal, Velocity = velocity, Reason = reason };
            _attempts.Add(key, result);
            // Bounds the cache: the window closes at the 8193rd distinct attempt, though that
            // attempt's result is still returned.
            if (_attempts.Count > 8192) { Close(); ParryX.Warn("Parry window closed after 8192 distinct attack attempts; reopen it for another batch."); }
            if (result.Success)
            {
                _successes++;
                // Max zero means unlimited; with Max 2 the window closes on the second success.
                if (Settings.Max > 0 && _successes >= Settings.Max) Close();
            }
            return result.Success;
        }
    }

    /// <summary>
    /// Listener filter deciding whether a caster's node graph should react to a parry event.
    /// </summary>
    internal sealed class ParrySubscription
    {
        internal SavedNode Node, Input;
        internal Unit Caster;
        internal NodeRunner Runner;
        internal string Watch;
        internal string Result;
        internal string Types;
        internal string UnitOutput;
        internal string ObjectOutput;
        internal float PointLife;
        internal bool Debug;
        internal bool Alive
        {
            get { return Runner != null && Runner.isActiveAndEnabled && ParryX.Alive(Caster); }
        }
        /// <summary>
        /// Checks in order: listener alive, attack type, result, then watched unit. "Failed parry"
        /// matches only failures; any other Result requires success, narrowed by the perfect and
        /// normal filters.
        /// </summary>
        internal bool Matches(ParryEvent evt)
        {
            if (!Alive) return false;
            if ((Types == "Melee only" && evt.Projectile) || (Types == "Projectiles only" && !evt.Projectile)) return false;
            if (Result == "Failed parry") { if (evt.Success) return false; }
            else if (!evt.Success || (Result == "Perfect parry only" && !evt.Perfect) || (Result == "Normal parry only" && evt.Perfect)) return false;
            // Watch names ending in "attacker" watch the attacker, all others the defender;
            // "Self..." compares with the caster, otherwise the unit must appear in the input's
            // value pool, and a missing input or pool never matches.
            Unit target = Watch.EndsWith("attacker", StringComparison.Ordinal) ? evt.Attacker : evt.Defender;
            if (Watch.StartsWith("Self", StringComparison.Ordinal)) return target == Caster;
            ValuePool pool = Input != null ? Utility.GetValuePoolSmart(Input, Caster) : null;
            if (pool == null) return false;
            foreach (Unit unit in pool.GetValues<Unit>() ?? new Unit[0])
                if (unit != null && unit == target) return true;
            return false;
        }
    }

    /// <summary>
    /// Marker object destroyed once unscaled time reaches Expires, so time scaling does not extend
    /// its life.
    /// </summary>
    public sealed class ParryContactPoint : MonoBehaviour
    {
        internal float Expires;
        private void Update() { if (Time.unscaledTime >= Expires) Destroy(gameObject); }
    }

    public sealed class ParryProjectileState : MonoBehaviour
    {
        /// <summary>
        /// Private fields read by reflection; a missing hitEffects or velocityInitialized field
        /// makes Ready always false, a missing didStart does so only when a MoveTransform exists,
        /// and a missing unitsHit skips hit-list clearing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo HitInitialized = AccessTools.Field(typeof(ProjectileHit), "hitEffects");
        private static readonly System.Reflection.FieldInfo VelocityInitialized = AccessTools.Field(typeof(MoveTransform), "velocityInitialized");
        private static readonly System.Reflection.FieldInfo MoveStarted = AccessTools.Field(typeof(MoveTransform), "didStart");
        private static readonly System.Reflection.FieldInfo UnitsHit = AccessTools.Field(typeof(ProjectileHit), "unitsHit");
        /// <summary>
        /// Incremented by each counted reflection, by a native hit after a reflection and by pool
        /// reset; events store the value so Deflect can reject stale ones.
        /// </summary>
        internal int FlightVersion;
        internal int ReflectionCount;
        internal Unit ProtectedUnit, ReflectedOwner;
        internal float ProtectedUntil;
        /// <summary>
        /// Frame in which Protects ignores all hits, set on hold and deflect so the projectile
        /// cannot hit in the same frame it is redirected.
        /// </summary>
        internal int IgnoreHitsFrame = -1;
        private float _heldUntil;
        private ParryEvent _heldEvent;
        private ParryProjectileSnapshot _baseline, _heldMotion;
        /// <summary>
        /// Id of the event behind the last deflection; the same event may deflect again without
        /// counting another reflection.
        /// </summary>
        private long _lastReflectionEvent;
        internal bool Held { get; private set; }
        /// <summary>
        /// True only for a projectile fully in flight: active, each ProjectileHit not done with hit
        /// effects set, and any MoveTransform started with a finite, nonzero velocity.
        /// </summary>
        internal bool Ready
        {
            get
            {
                if (!gameObject.activeInHierarchy || HitInitialized == null || VelocityInitialized == null) return false;
                var hits = GetComponentsInChildren<ProjectileHit>();
                if (hits.Length == 0) return false;
                foreach (var h in hits) if (h.done || HitInitialized.GetValue(h) == null) return false;
                var move = GetComponent<MoveTransform>();
                return move == null || (MoveStarted != null && (bool)MoveStarted.GetValue(move) && (bool)VelocityInitialized.GetValue(move) && EffectObjectX.IsFinite(move.velocity) && move.velocity.sqrMagnitude > .000001f);
            }
        }
        /// <summary>
        /// Finds the ProjectileHit on the object, its parents or its children including inactive
        /// ones, then attaches to the MoveTransform's object unless that belongs to a unit; with
        /// create false it returns the existing state or null.
        /// </summary>
        internal static ParryProjectileState For(GameObject obj, bool create)
        {
            if (obj == null) return null;
            var hit = obj.GetComponent<ProjectileHit>();
            if (hit == null) hit = obj.GetComponentInParent<ProjectileHit>();
            if (hit == null) hit = obj.GetComponentInChildren<ProjectileHit>(true);
            if (hit == null) return null;
            var move = hit.GetComponent<MoveTransform>();
            if (move == null) move = hit.GetComponentInParent<MoveTransform>();
            var root = move != null && ParryX.UnitOf(move.transform) == null ? move.gameObject : hit.gameObject;
            var state = root.GetComponent<ParryProjectileState>();
            return state != null || !create ? state : root.AddComponent<ParryProjectileState>();
        }
        /// <summary>
        /// Captures the motion at parry time so a later deflect uses the incoming velocity rather
        /// than whatever the projectile has by then.
        /// </summary>
        internal ParryEvent Snapshot(ParryEvent evt)
        {
            evt.Flight = this; evt.FlightVersion = FlightVersion; evt.Incoming = ParryProjectileSnapshot.Capture(gameObject); evt.Velocity = evt.Incoming.Velocity; return evt;
        }
        /// <summary>
        /// A held projectile protects everyone, as does the frame in IgnoreHitsFrame; otherwise
        /// only ProtectedUnit is protected until ProtectedUntil.
        /// </summary>
        internal bool Protects(Unit unit) { return Held || IgnoreHitsFrame == Time.frameCount || (unit != null && unit == ProtectedUnit && Time.unscaledTime < ProtectedUntil); }
        /// <summary>
        /// Re-deflecting by the same event is always allowed; otherwise a limit of zero means
        /// unlimited, and the attack rules' own limit also applies. With limit 2 and two
        /// reflections it returns false.
        /// </summary>
        internal bool CanReflect(int limit, long eventId)
        {
            if (eventId != 0L && _lastReflectionEvent == eventId) return true;
            var rules = GetComponent<ParryAttackRules>();
            return (limit == 0 || ReflectionCount < limit) && (rules == null || !rules.Configured || rules.ReflectionLimit == 0 || ReflectionCount < rules.ReflectionLimit);
        }
        /// <summary>
        /// After a deflected projectile hits natively, the next deflect counts again and events
        /// from before the hit become stale.
        /// </summary>
        internal void ObserveNativeHit()
        {
            if (_lastReflectionEvent != 0L) { _lastReflectionEvent = 0L; FlightVersion++; }
        }
        /// <summary>
        /// Captured once until pool reset; it is the pre-parry state that ResetForPool restores.
        /// </summary>
        private void EnsureBaseline()
        {
            if (_baseline == null) _baseline = ParryProjectileSnapshot.Capture(gameObject);
        }
        /// <summary>
        /// Freezes the projectile at the event point. Motion is captured only on the first hold so
        /// a re-hold never records the frozen state as its motion; the timeout and protection
        /// restart from now.
        /// </summary>
        internal void Hold(ParryEvent evt, float timeout, float protection)
        {
            EnsureBaseline();
            if (!Held) _heldMotion = ParryProjectileSnapshot.Capture(gameObject);
            _heldEvent = evt; _heldUntil = Time.unscaledTime + timeout; Held = true;
            ProtectedUnit = evt.Defender; ProtectedUntil = Time.unscaledTime + protection; IgnoreHitsFrame = Time.frameCount;
            if (_heldMotion.Move != null) _heldMotion.Move.enabled = false;
            foreach (var missile in _heldMotion.Missiles) if (missile.Missile != null) missile.Missile.enabled = false;
            foreach (var rig in _heldMotion.Rigs) if (rig.Rig != null) { rig.Rig.isKinematic = true; rig.Rig.detectCollisions = false; }
            transform.position = evt.Point;
        }
        /// <summary>
        /// Restores the motion captured by the first Hold and releases the hold.
        /// </summary>
        private void Resume()
        {
            if (!Held) return;
            if (_heldMotion != null) _heldMotion.RestoreMotion();
            Held = false; _heldMotion = null; _heldEvent = null;
        }
        /// <summary>
        /// Redirects the projectile; each failed precondition logs a warning and returns false
        /// before anything is changed.
        /// </summary>
        internal bool Deflect(Unit defender, Unit selectedTarget, ParryDeflectSettings settings, ParryEvent context)
        {
            if (!Ready || !ParryX.Alive(defender)) return false;
            bool validContext = context != null && context.Flight == this && context.Incoming != null;
            if (settings.Direction == "Connected target" && !ParryX.Alive(selectedTarget)) { ParryX.Warn("Connected target deflection needs a living Unit input."); return false; }
            if (settings.Direction == "Reflect from contact normal" && !validContext) { ParryX.Warn("Contact normal deflection needs the matching When parried event."); return false; }
            // An event from an earlier flight is rejected unless it is the event that made the
            // last reflection.
            if (validContext && context.FlightVersion != FlightVersion && _lastReflectionEvent != context.Id) { ParryX.Warn("Deflect rejected a stale event: this projectile has started another flight."); return false; }
            var rules = GetComponent<ParryAttackRules>();
            if (rules != null && !rules.Allows(validContext && context.Success && context.Perfect)) { ParryX.Warn("Deflect blocked by the projectile's parry rule."); return false; }
            long eventId = validContext ? context.Id : 0L;
            if (!CanReflect(settings.Limit, eventId)) { ParryX.Warn("Deflect reached the reflection limit."); return false; }
            // Motion source priority: the event's snapshot, then the held motion, then a fresh
            // capture.
            var incoming = validContext ? context.Incoming : Held && _heldMotion != null ? _heldMotion : ParryProjectileSnapshot.Capture(gameObject);
            float speed = incoming.Velocity.magnitude;
            if (speed < .0001f || float.IsNaN(speed) || float.IsInfinity(speed)) { ParryX.Warn("Deflect requires a finite incoming velocity."); return false; }
            // Reversal is the default; the chosen mode may override it, and a zero result falls
            // back to reversal.
            Vector3 direction = -incoming.Velocity;
            Unit target = settings.Direction == "Connected target" ? selectedTarget : incoming.Attacker;
            // Mirrors velocity off the contact normal, e.g. velocity (0,0,-10) with normal (0,0,1)
            // gives (0,0,10).
            if (settings.Direction == "Reflect from contact normal" && validContext && context.Normal.sqrMagnitude > .000001f) direction = Vector3.Reflect(incoming.Velocity, context.Normal.normalized);
            else if (settings.Direction == "Defender facing") direction = ParryX.Forward(defender);
            else if (settings.Direction == "Back to attacker" || settings.Direction == "Connected target") { if (ParryX.Alive(target)) direction = ParryX.Position(target) - transform.position; }
            if (direction.sqrMagnitude < .000001f) direction = -incoming.Velocity;
            direction.Normalize();
            // A repeat by the same event skips the reflection count, the hit-list clearing and the
            // move to the contact point.
            bool repeatedInFlight = eventId != 0L && _lastReflectionEvent == eventId;
            bool fromMelee = validContext && !repeatedInFlight;
            // The baseline must exist before any property changes, and Resume restores motion
            // before the new values are applied.
            EnsureBaseline(); Resume();
            foreach (var state in incoming.Hits)
            {
                if (state.Hit == null) continue;
                // Damage comes from the snapshot value; with snapshot damage 40 and multiplier 1.5
                // each such deflect sets 60.
                state.Hit.damage = state.Damage * settings.Damage;
                state.Hit.canHitOrgUnit = true;
                if (ParryProjectileSnapshot.HitOwner != null) ParryProjectileSnapshot.HitOwner.SetValue(state.Hit, settings.Transfer ? defender : incoming.Attacker);
                // Emptying the hit list lets the reflected projectile hit units it already hit on
                // its earlier flight.
                if (!repeatedInFlight && UnitsHit != null && UnitsHit.GetValue(state.Hit) is List<Unit> hitUnits) hitUnits.Clear();
            }
            // Team and ignore settings are reset from the snapshot first, so a transfer below
            // starts from the incoming state.
            foreach (var state in incoming.Teams) state.Restore();
            foreach (var state in incoming.Ignores) if (state.Ignore != null) state.Ignore.team = state.Team;
            ReflectedOwner = settings.Transfer ? defender : incoming.Attacker;
            if (settings.Transfer)
            {
                // Collects TeamHolders from children and from each hit; newly found ones are
                // remembered in the baseline so pool reset can restore them.
                var teams = new List<TeamHolder>(GetComponentsInChildren<TeamHolder>(true));
                foreach (var state in incoming.Hits)
                {
                    if (state.Hit == null) continue;
                    var team = state.Hit.GetComponent<TeamHolder>();
                    if (team == null) team = state.Hit.GetComponentInParent<TeamHolder>();
                    if (team != null && !teams.Contains(team)) { teams.Add(team); _baseline.RememberTeam(team); }
                    if (ParryProjectileSnapshot.HitTeam != null) ParryProjectileSnapshot.HitTeam.SetValue(state.Hit, team);
                }
                foreach (var team in teams)
                {
                    team.team = defender.Team; team.spawner = defender.gameObject; team.spawnerWeapon = null; team.target = target != null && target.data != null ? target.data.mainRig : null; team.getRootTeamOnAwake = false;
                }
                foreach (var suppression in GetComponentsInChildren<global::IDK.IgnoreProjectileForTeam>(true)) suppression.team = defender.Team;
            }
            if (incoming.Move != null)
            {
                incoming.Move.gravity = settings.GravityOff ? 0f : incoming.Gravity;
                // New speed is incoming speed times the multiplier, e.g. 20 times 1.5 gives 30.
                incoming.Move.velocity = direction * speed * settings.Speed;
                incoming.Move.enabled = incoming.MoveEnabled;
            }
            foreach (var state in incoming.Rigs)
            {
                if (state.Rig == null) continue;
                state.Rig.useGravity = !settings.GravityOff && state.Gravity;
                // Kinematic bodies are left without a velocity change.
                if (!state.Rig.isKinematic) state.Rig.velocity = direction * speed * settings.Speed;
            }
            transform.rotation = Quaternion.LookRotation(direction);
            // A first deflect from a valid event restarts from just off the contact point, 0.03
            // units along the new direction.
            if (fromMelee) transform.position = context.Point + direction * .03f;
            foreach (var state in incoming.Missiles)
                if (state.Missile != null) state.Missile.enabled = settings.Homing != "Disable homing" && state.Enabled;
            if (settings.Homing == "Retarget to reflected target")
            {
                Rigidbody rig = ParryX.Alive(target) && target.data != null ? target.data.mainRig : null;
                foreach (var state in incoming.Targets) if (state.Target != null) { state.Target.rig = rig; state.Target.setTargetOnStart = false; }
                // With no living target to home on, missile steering is turned off.
                if (rig == null) foreach (var state in incoming.Missiles) if (state.Missile != null) state.Missile.enabled = false;
            }
            else if (settings.Homing == "Keep existing targeting") foreach (var state in incoming.Targets) if (state.Target != null) { state.Target.rig = state.Rig; state.Target.setTargetOnStart = state.OnStart; }
            // Trails are reset so no streak is drawn from the old path, skipping at least two
            // frames.
            foreach (var trail in GetComponentsInChildren<global::RaycastTrail>()) { trail.Reset(); trail.ignoredFrames = Mathf.Max(2, trail.ignoredFrames); }
            ProtectedUnit = defender; ProtectedUntil = Time.unscaledTime + settings.Protection; IgnoreHitsFrame = Time.frameCount;
            if (!repeatedInFlight) { ReflectionCount++; FlightVersion++; }
            // A deflect without an event gets a fresh id, so no later event can count as a repeat
            // of it.
            _lastReflectionEvent = eventId != 0L ? eventId : ParryRuntime.NextId();
            var spawnOptions = GetComponent<ProjectileSpawnOptions>();
            if (spawnOptions != null) spawnOptions.Deflected(defender, target, settings);
            return true;
        }
        /// <summary>
        /// Freezes a ready projectile briefly, then releases it to its pool or destroys it.
        /// </summary>
        internal void Discard()
        {
            var hit = GetComponentInChildren<ProjectileHit>();
            if (!Held && Ready)
            {
                ParryEvent stop = new ParryEvent { Point = transform.position };
                Hold(stop, .05f, .01f);
            }
            if (hit != null && hit.IsManagedByPool)
            {
                if (hit.ReleaseSelf != null) hit.ReleaseSelf();
                else { ResetForPool(); gameObject.SetActive(false); ParryX.Warn("Pooled projectile has no ReleaseSelf; deactivated it."); }
            }
            else Destroy(gameObject);
        }
        /// <summary>
        /// Resume runs before the baseline restore so restored properties are not overwritten by
        /// held motion; bumping FlightVersion invalidates events from the previous use.
        /// </summary>
        internal void ResetForPool()
        {
            Resume();
            if (_baseline != null) _baseline.RestoreProperties();
            _baseline = null; ReflectionCount = 0; FlightVersion++; _lastReflectionEvent = 0L;
            ProtectedUnit = null; ReflectedOwner = null; ProtectedUntil = 0f; IgnoreHitsFrame = -1;
            var rules = GetComponent<ParryAttackRules>(); if (rules != null) rules.ResetForPool();
        }
        private void OnDisable() { Resume(); }
        private void Update()
        {
            // A hold ends in discard when it times out or its guarding defender or runner is gone.
            if (Held && (Time.unscaledTime >= _heldUntil || _heldEvent == null || !ParryX.Alive(_heldEvent.Defender) || _heldEvent.GuardRunner == null || !_heldEvent.GuardRunner.isActiveAndEnabled)) Discard();
        }
    }
    /// <summary>
    /// Per-attack restriction: unconfigured rules allow every parry; "Cannot be parried" blocks all
    /// and "Perfect parry only" needs a perfect parry. ReflectionLimit zero means no limit.
    /// </summary>
    public sealed class ParryAttackRules : MonoBehaviour
    {
        internal bool Configured;
        internal string Mode = "Can be parried";
        internal int ReflectionLimit;
        internal bool Allows(bool perfect)
        {
            return !Configured || (Mode != "Cannot be parried" && (Mode != "Perfect parry only" || perfect));
        }
        internal void ResetForPool() { Configured = false; Mode = "Can be parried"; ReflectionLimit = 0; }
    }
}
