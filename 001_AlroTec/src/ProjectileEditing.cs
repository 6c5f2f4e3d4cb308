/*
 * Lets an editor node reshape one spawned projectile at runtime. Configure reads string fields and
 * overrides team, gravity, speed, aim, reflect behaviour and collision effects on the projectile's
 * child components, and records an undo action for each change so Restore can put the prefab back.
 * Harmony patches route native MoveTransform initialization, Start, Hit and effect methods through
 * the ProjectileSpawnOptions found up the projectile's parent chain, and most of them act only
 * while that component is Active. For a forced shot, ForceHit starts the native components itself,
 * sends one Hit at a computed body contact and pins the projectile to the struck body. LateUpdate
 * and FixedUpdate then apply homing, deferred rigidbody speed and extra gravity.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using IDK.NodeScripts;
using Landfall.TABS;
using TFBGames;
using UnityEngine;
using UnityEngine.Events;

namespace AlroTec
{
    /// Native projectile edits. Damage remains the normal native projectile/unit path;
    /// this wrapper supplies only editor-selected physics/team settings and a native
    /// ray for forced contact. It does nothing unless the optional node mutates it.
    [DefaultExecutionOrder(800)]
    public sealed class ProjectileSpawnOptions : MonoBehaviour
    {
        /// <summary>
        /// Set by Configure and cleared by Restore; while false, the update loops return at once
        /// and the patches fall through to native behaviour.
        /// </summary>
        internal bool Active = false;
        /// <summary>
        /// True when field 11 is "Forced target hit" or "Instant hit"; it limits each patched Start
        /// to one run and lets ForceHit place the hit.
        /// </summary>
        internal bool Forced = false;
        internal bool CollisionEffects = true;
        private Unit _caster;
        private Unit _target;
        private Vector3 _origin;
        private Vector3 _direction;
        private float _multiplier;
        private float _speed;
        private float _range;
        private float _gravityMultiplier;
        private bool _homing;
        private bool _rigSpeedPending;
        private bool _attached;
        private bool _gameplayHit;
        private bool _poolInitChecked;
        /// <summary>
        /// Frame of the last Configure; LateUpdate's deferred steps wait until a later frame, so
        /// native spawn code on the same frame runs first.
        /// </summary>
        private int _configuredFrame;
        /// <summary>
        /// Components whose Start has already been let through for a forced shot; AllowStart fills
        /// it and StartNative skips its members.
        /// </summary>
        private readonly HashSet<Component> _started = new HashSet<Component>();
        private MoveTransform[] _moves;
        private Rigidbody[] _rigs;
        /// <summary>
        /// MoveTransforms that already have the edited velocity, so each initialization is edited
        /// once; BeforeInitialize removes an entry to allow the next one.
        /// </summary>
        private readonly HashSet<MoveTransform> _velocityApplied = new HashSet<MoveTransform>();
        private string _gravityMode;
        private string _teamMode;
        private Transform _anchor;
        private Vector3 _localPosition;
        private Quaternion _localRotation;
        /// <summary>
        /// Undo actions, each capturing an original value; Restore runs them newest first.
        /// </summary>
        private readonly List<Action> _restore = new List<Action>();
        /// <summary>
        /// Shared by all instances, so warnings are throttled globally rather than per projectile.
        /// </summary>
        private static float _nextWarning;
        /// <summary>
        /// Private MoveTransform flags read by reflection; if either field is not found, Ready
        /// always reports false.
        /// </summary>
        private static readonly FieldInfo DidStart = AccessTools.Field(typeof(MoveTransform), "didStart");
        private static readonly FieldInfo VelocityReady = AccessTools.Field(typeof(MoveTransform), "velocityInitialized");

        internal static void Warn(string message)
        {
            // Allows at most one warning per second of unscaled time; messages inside that window
            // are dropped.
            if (Time.unscaledTime < _nextWarning) return;
            _nextWarning = Time.unscaledTime + 1f;
            if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(Projectile editing) " + message);
        }

        internal static ProjectileSpawnOptions For(Component component)
        {
            // Searches the component's own object and then its ancestors, so child components of
            // an edited projectile find the root options; a null component gives null.
            return component == null ? null : component.GetComponentInParent<ProjectileSpawnOptions>();
        }

        internal static GameObject SpawnUnpooled(GameObject prefab, Transform source, Unit caster, float spread)
        {
            // The clone is created under an inactive temporary parent, so its components are not
            // activated in the scene while the PooledProjectile components are removed. The clone
            // is then handed to the spawn node, and destroying the template in finally also
            // destroys the clone, leaving only whatever the spawn call returned.
            GameObject template = new GameObject("TORLELIN forced projectile template");
            template.SetActive(false);
            try
            {
                GameObject clone = UnityEngine.Object.Instantiate(prefab, template.transform, false);
                foreach (PooledProjectile pooled in clone.GetComponentsInChildren<PooledProjectile>(true))
                    UnityEngine.Object.DestroyImmediate(pooled);
                clone.SetActive(true);
                return SpawnProjectileNode.SpawnProjectile(clone, source.position, caster, source, source, spread);
            }
            finally { UnityEngine.Object.DestroyImmediate(template); }
        }

        internal static GameObject SpawnUnpooled(GameObject prefab, Vector3 position, Quaternion rotation,
            Unit caster, Vector3 direction, Vector3 forward)
        {
            // Same inactive-template pattern as the overload above, but spawned through the
            // service-located ProjectilesSpawnManager with DamageOrigin.Skill; it returns null
            // when no manager is registered, and the out projectile is discarded.
            GameObject template = new GameObject("AlroTec legacy projectile template");
            template.SetActive(false);
            try
            {
                GameObject clone = UnityEngine.Object.Instantiate(prefab, template.transform, false);
                foreach (PooledProjectile pooled in clone.GetComponentsInChildren<PooledProjectile>(true))
                    UnityEngine.Object.DestroyImmediate(pooled);
                clone.SetActive(true);
                ProjectilesSpawnManager manager = ServiceLocator.GetService<ProjectilesSpawnManager>();
                return manager == null ? null : DamageHooks.SpawnWithOrigin(
                    manager, clone, position, rotation, caster, 0, direction, forward, null, forward,
                    out Projectile projectile, false, null, DamageOrigin.Skill);
            }
            finally { UnityEngine.Object.DestroyImmediate(template); }
        }

        internal void Configure(string[] fields, Unit caster, Unit target, Transform source)
        {
            // Undoes any earlier configuration first, so the undo list holds only prefab originals
            // and a reused projectile never stacks edits.
            Restore();
            Active = true;
            enabled = true;
            _caster = caster;
            _target = target;
            // Fields are read by fixed index, each with a fallback used when the entry is missing.
            string mode = X.Get(fields, 11, "Normal projectile");
            Forced = mode == "Forced target hit" || mode == "Instant hit";
            CollisionEffects = X.Bool(fields, 13, true);
            _teamMode = X.Get(fields, 2, "Any team");
            _configuredFrame = Time.frameCount;
            _poolInitChecked = false;
            // The multiplier defaults to 1 and is clamped to 0..100; a speed of 0 means keep the
            // native speed (see ApplyVelocity); the range is clamped to 0.01..100000.
            _multiplier = Number(fields, 3, 1f, 0f, 100f);
            _speed = Number(fields, 6, 0f, 0f, 100000f);
            _gravityMode = X.Get(fields, 9, "Prefab default");
            _gravityMultiplier = Number(fields, 10, 1f, 0f, 100f);
            _range = Number(fields, 12, 1000f, 0.01f, 100000f);
            _homing = X.Get(fields, 4, "Off") == "On";
            // The aim origin is the caster's position when there is a caster, otherwise the source
            // transform.
            _origin = caster != null ? NodeToolX.Position(caster) : source.position;
            _direction = transform.forward;
            // "Connected object" keeps this projectile's own forward, set just above.
            string directionMode = X.Get(fields, 7, "Connected object");
            if (directionMode == "Caster facing" && caster != null && caster.data != null && caster.data.characterForwardObject != null)
                _direction = caster.data.characterForwardObject.forward;
            if (directionMode == "Caster to target" && target != null)
                _direction = NodeToolX.Position(target) - source.position;
            // A forced hit needs a real ballistic aim. Using the spread cone as a
            // direction can deliberately graze the side of the target.
            if (Forced && target != null) _direction = BodyPosition(target) - _origin;
            else _direction = Quaternion.AngleAxis(Number(fields, 8, 0f, -36000f, 36000f), Vector3.up) * _direction;
            // Falls back to the source's forward when the aim is near zero, e.g. caster-to-target
            // with the target standing at the source position. Before that, field 8 turns the aim
            // about world up: 90 degrees turns (0,0,1) into (1,0,0).
            if (_direction.sqrMagnitude < 0.000001f) _direction = source.forward;
            _direction.Normalize();
            // Faces the root along the final aim so anything that reads the transform before
            // velocity is applied sees the same direction.
            transform.rotation = Quaternion.LookRotation(_direction);
            _moves = GetComponentsInChildren<MoveTransform>(true);
            _rigs = GetComponentsInChildren<Rigidbody>(true);

            // Set before the prefab/pool Start. Native Unit.Team can otherwise fall
            // back to a root inspector assignment instead of the spawning unit.
            if (GetComponent<TeamHolder>() == null) gameObject.AddComponent<TeamHolder>();
            // For every TeamHolder, the original team, spawner, weapon, target and root-team flag
            // are captured into an undo action before they are overwritten.
            foreach (TeamHolder holder in GetComponentsInChildren<TeamHolder>(true))
            {
                Team savedTeam = holder.team;
                GameObject savedSpawner = holder.spawner;
                GameObject savedWeapon = holder.spawnerWeapon;
                Rigidbody savedTarget = holder.target;
                bool savedRootTeam = holder.getRootTeamOnAwake;
                _restore.Add(() =>
                {
                    if (holder == null) return;
                    holder.team = savedTeam;
                    holder.spawner = savedSpawner;
                    holder.spawnerWeapon = savedWeapon;
                    holder.target = savedTarget;
                    holder.getRootTeamOnAwake = savedRootTeam;
                });
                if (caster != null)
                {
                    holder.team = caster.Team;
                    holder.spawner = caster.gameObject;
                }
                // The weapon is the nearest Holdable above the source, or the source object itself
                // when there is none.
                Holdable weapon = source.GetComponentInParent<Holdable>();
                holder.spawnerWeapon = weapon != null ? weapon.gameObject : source.gameObject;
                // The target rigidbody is the target's main rig, or null when there is no target
                // or it has no data.
                holder.target = target != null && target.data != null ? target.data.mainRig : null;
                holder.getRootTeamOnAwake = false;
            }

            // MoveTransform is responsible for spawning with velocity from its source node.
            // Setting it again before Initialize lets the native initializer apply our
            // speed while retaining its speed-node scaling. Direction, however, remains the
            // chosen spread/homing aim rather than the source transform's raw forward.
            foreach (MoveTransform move in _moves)
            {
                float oldGravity = move.gravity;
                _restore.Add(() => { if (move != null) move.gravity = oldGravity; });
                // "Off" gives 0, "On" with a prefab gravity near 0 gives 9.81, and any other case
                // keeps the prefab gravity; the result is then scaled, e.g. prefab gravity 20 with
                // multiplier 0.5 gives 10.
                move.gravity = (_gravityMode == "Off" ? 0f
                    : _gravityMode == "On" && Mathf.Abs(oldGravity) < 0.001f ? 9.81f : oldGravity) * _gravityMultiplier;
                // A MoveTransform that has already initialized, such as a reused pooled one, is
                // edited now; otherwise the InitializeVelocity postfix edits it later.
                if (Ready(move)) ApplyVelocity(move);
            }
            foreach (Rigidbody rig in _rigs)
            {
                bool oldGravity = rig.useGravity;
                _restore.Add(() => { if (rig != null) rig.useGravity = oldGravity; });
                // "Prefab default" leaves useGravity alone; every other mode except "On" turns it
                // off, and FixedUpdate adds the multiplier's extra force.
                if (_gravityMode != "Prefab default") rig.useGravity = _gravityMode == "On";
            }
            foreach (MoveTransformMissile missile in GetComponentsInChildren<MoveTransformMissile>(true))
            {
                // Missile steering is switched off for every mode, not only forced shots, and its
                // original enabled state is recorded for undo.
                bool before = missile.enabled;
                _restore.Add(() => { if (missile != null) missile.enabled = before; });
                // It uses rigidbody.AddForce in FixedUpdate; choose Contact movement explicitly for
                // forced impacts rather than leaving the prefab's missile movement fighting gravity.
                missile.enabled = false;
            }
            foreach (ProjectileHit hit in GetComponentsInChildren<ProjectileHit>(true))
            {
                bool reflect = hit.destroyOnRefect;
                bool friends = hit.alwaysHitTeamMates;
                _restore.Add(() => { if (hit != null) { hit.destroyOnRefect = reflect; hit.alwaysHitTeamMates = friends; } });
                // Field 5 is read for each hit component: "Disappear" sets destroyOnRefect to
                // true, any other non-default value sets it to false.
                string after = X.Get(fields, 5, "Prefab default");
                if (after != "Prefab default") hit.destroyOnRefect = after == "Disappear";
                // Same-team-only shots must be able to hit teammates at all; the Hit prefix then
                // rejects other teams through Allows.
                if (_teamMode == "Same team only") hit.alwaysHitTeamMates = true;
                // With collision effects off, the spawn lists and events are saved and emptied
                // here, and the DoHitEffects, DoVisualEffects and Explode patches also skip their
                // work.
                if (!CollisionEffects)
                {
                    ObjectToSpawn[] objects = hit.objectsToSpawn;
                    HitEvents[] events = hit.hitEvents;
                    HitEvents[] units = hit.onUnitsEvent;
                    UnityEvent disable = hit.disableProjectileEvent;
                    _restore.Add(() =>
                    {
                        if (hit == null) return;
                        hit.objectsToSpawn = objects; hit.hitEvents = events;
                        hit.onUnitsEvent = units; hit.disableProjectileEvent = disable;
                    });
                    // Keep non-null empty lists so the native hit code iterates nothing.
                    hit.objectsToSpawn = new ObjectToSpawn[0];
                    hit.hitEvents = new HitEvents[0];
                    hit.onUnitsEvent = new HitEvents[0];
                    hit.disableProjectileEvent = new UnityEvent();
                }
            }
            // Without any MoveTransform, the edited speed goes onto the rigidbodies in LateUpdate
            // on a later frame.
            _rigSpeedPending = _moves.Length == 0;
        }

        private static float Number(string[] fields, int i, float fallback, float min, float max)
        {
            // The parsed value passes through EffectObjectX.Finite with the same fallback and is
            // then clamped, e.g. a multiplier field of 500 becomes 100.
            return Mathf.Clamp(EffectObjectX.Finite(X.Num(fields, i, fallback), fallback), min, max);
        }

        private static bool Ready(MoveTransform move)
        {
            // Wait for MoveTransform.Initialize's native speed-node scaling. Setting
            // velocity earlier lets a stale pooled velocity/didStart state consume it.
            return DidStart != null && VelocityReady != null
                && (bool)DidStart.GetValue(move) && (bool)VelocityReady.GetValue(move);
        }

        internal void BeforeInitialize(MoveTransform move)
        {
            // Called before native InitializeOnSpawn, so the following InitializeVelocity applies
            // the edit again instead of being skipped as already applied.
            _velocityApplied.Remove(move);
        }

        internal void PoolInitialized()
        {
            // Marks the one-time pool check in LateUpdate as done, so it does not re-run
            // initialization.
            _poolInitChecked = true;
            // Without MoveTransform movement, queue the rigidbody speed for the next frame.
            if (_moves != null && _moves.Length == 0) _rigSpeedPending = true;
        }

        internal void GameplayHit(Unit unit)
        {
            // Records that native gameplay effects reached the forced target; ForceHit pins the
            // projectile only when this is set.
            if (Forced && unit == _target) _gameplayHit = true;
        }

        internal void Deflected(Unit defender, Unit target, ParryDeflectSettings settings)
        {
            if (!Active) return;
            // With Transfer, the defender becomes the caster, so Allows judges later hits by the
            // defender's team.
            if (settings.Transfer) _caster = defender;
            // "Retarget to reflected target" homes on the new target when there is one, "Keep
            // existing targeting" leaves homing as it was, and any other setting stops homing.
            if (settings.Homing == "Retarget to reflected target")
            {
                _target = target;
                _homing = target != null;
            }
            else if (settings.Homing != "Keep existing targeting") _homing = false;
            // Cancels any pending rigidbody speed so LateUpdate cannot overwrite the deflection
            // velocity.
            _rigSpeedPending = false;
            // A deliberately deflected forced shot becomes a normal projectile after
            // it gains its deflection velocity. Let its native hit detector dispatch
            // damage exactly as an ordinary shot instead of perpetually re-aiming it.
            if (Forced)
                foreach (RaycastTrail trail in GetComponentsInChildren<RaycastTrail>(true))
                    trail.enabled = true;
        }

        internal void ApplyVelocity(MoveTransform move)
        {
            // Does nothing while inactive, after pinning, or when this MoveTransform already got
            // its edit since its last initialization.
            if (!Active || _attached || !_velocityApplied.Add(move)) return;
            // A configured speed of 0 keeps the native magnitude: a native speed of 30 with
            // multiplier 2 becomes 60 along the chosen aim.
            float speed = _speed > 0f ? _speed : move.velocity.magnitude;
            move.velocity = _direction * speed * _multiplier;
            if (move.velocity.sqrMagnitude > 0.000001f) move.transform.rotation = Quaternion.LookRotation(move.velocity);
        }

        internal bool AllowStart(Component component)
        {
            // Inactive or unforced shots always run Start; for a forced shot each component's
            // Start is allowed the first time and blocked afterwards.
            return !Active || !Forced || _started.Add(component);
        }

        private void StartNative(Component component)
        {
            if (component == null || _started.Contains(component)) return;
            // Calls the parameterless Start by reflection; components already recorded in _started
            // are skipped above.
            MethodInfo start = AccessTools.Method(component.GetType(), "Start", Type.EmptyTypes);
            if (start != null) start.Invoke(component, null);
        }

        private static Vector3 BodyPosition(Unit target)
        {
            // Aims at the torso when the unit has one, otherwise at the unit's general position.
            return target.data != null && target.data.torso != null
                ? target.data.torso.position : NodeToolX.Position(target);
        }

        private bool BodyCollider(Collider collider)
        {
            // Counts only enabled, solid, active colliders on a rigidbody that are not under a
            // held item and whose root Unit is the target, so weapons, ground and other units are
            // ignored.
            return collider != null && collider.enabled && !collider.isTrigger && collider.gameObject.activeInHierarchy
                && collider.attachedRigidbody != null
                && collider.GetComponentInParent<Holdable>() == null
                && collider.transform.root.GetComponent<Unit>() == _target;
        }

        private bool Contact(out RaycastHit hit)
        {
            hit = default(RaycastHit);
            float best = float.MaxValue;
            // The ray reaches 5 units past the target body and starts 0.1 behind the origin, so
            // colliders touching the origin are still crossed.
            float range = Vector3.Distance(_origin, BodyPosition(_target)) + 5f;
            Ray ray = new Ray(_origin - _direction * 0.1f, _direction);
            // Ray the target's real colliders first so impact penetrates them instead of
            // stopping on nearby ground/wall colliders below the arena floor.
            foreach (Collider collider in _target.GetComponentsInChildren<Collider>())
            {
                RaycastHit candidate;
                if (BodyCollider(collider) && collider.Raycast(ray, out candidate, range) && candidate.distance < best)
                { hit = candidate; best = candidate.distance; }
            }
            if (hit.collider != null) return true;
            // When no direct ray meets a body collider, sphere casts of radius 0.08, 0.25 and 0.6
            // are tried in order over all layers, ignoring triggers; the first radius that finds a
            // body collider wins, and within it the nearest one is used.
            foreach (float radius in new[] { 0.08f, 0.25f, 0.6f })
            {
                foreach (RaycastHit candidate in Physics.SphereCastAll(ray, radius, range, ~0, QueryTriggerInteraction.Ignore))
                    if (BodyCollider(candidate.collider) && candidate.distance < best)
                    { hit = candidate; best = candidate.distance; }
                if (hit.collider != null) return true;
            }
            return false;
        }

        internal void ForceHit()
        {
            // The target must exist, must not be the caster, and its body must lie within the
            // configured range of the origin; each failed check warns and destroys the projectile.
            if (_target == null || _target == _caster || Vector3.Distance(_origin, BodyPosition(_target)) > _range)
            {
                Warn("Forced target hit needs a valid target inside Target distance limit.");
                Destroy(gameObject);
                return;
            }
            if (!Contact(out RaycastHit hit))
            {
                Warn("Forced target hit: target has no reachable body collider.");
                Destroy(gameObject);
                return;
            }
            ProjectileHit projectile = GetComponent<ProjectileHit>();
            if (projectile == null)
            {
                Warn("Forced target hit requires a native ProjectileHit component.");
                Destroy(gameObject);
                return;
            }

            // Replace only the graphical detector, then let the template's own movement
            // and projectile-effect start methods run.
            foreach (RaycastTrail trail in GetComponentsInChildren<RaycastTrail>(true))
                trail.enabled = false;
            // Each MoveTransform is started, its native velocity is initialized if it has not been
            // yet, and then it gets the edited velocity, which is a no-op if it already did.
            foreach (MoveTransform move in GetComponentsInChildren<MoveTransform>(true))
            {
                StartNative(move);
                if (!Ready(move)) move.InitializeVelocity();
                ApplyVelocity(move);
            }
            foreach (ProjectileStick childStick in GetComponentsInChildren<ProjectileStick>(true)) StartNative(childStick);
            if (CollisionEffects)
                foreach (ProjectileHitEffect effect in GetComponentsInChildren<ProjectileHitEffect>(true)) StartNative(effect);
            StartNative(projectile);

            // Present a non-destructive Hit at the contact point; Hit still re-runs its
            // team and gameplay filters.
            bool destroyOnHit = projectile.destroyOnHit;
            // destroyOnHit is cleared so Hit cannot destroy the projectile before it is pinned,
            // and it is put back in the finally block.
            projectile.destroyOnHit = false;
            ObjectToSpawn[] objects = projectile.objectsToSpawn;
            // The spawn list is swapped for copies with destroy off, and null entries stay null;
            // with collision effects off, Configure already emptied the list.
            if (CollisionEffects && objects != null)
            {
                ObjectToSpawn[] collisionOnly = new ObjectToSpawn[objects.Length];
                for (int i = 0; i < collisionOnly.Length; i++)
                {
                    ObjectToSpawn configured = objects[i];
                    if (configured == null) continue;
                    // Copy each entry with destroy turned off.
                    collisionOnly[i] = new ObjectToSpawn
                    {
                        objectToSpawn = configured.objectToSpawn, particleID = configured.particleID,
                        spawnRotation = configured.spawnRotation, childOfThis = configured.childOfThis,
                        removeObjectsToSpawn = configured.removeObjectsToSpawn, delay = configured.delay,
                        spawnOnce = configured.spawnOnce, destroy = false
                    };
                }
                projectile.objectsToSpawn = collisionOnly;
            }
            // Projects the contact onto the aim line and starts 0.01 short of it: origin (0,0,0),
            // aim (0,0,1) and contact (0.3,1,10) give along 10 and a start of (0,0,9.99); a
            // contact behind the origin clamps to the origin.
            float along = Mathf.Max(0f, Vector3.Dot(hit.point - _origin, _direction));
            Vector3 start = _origin + _direction * Mathf.Max(0f, along - 0.01f);
            transform.SetPositionAndRotation(start, Quaternion.LookRotation(_direction));

            // accepted is set by the HitUnit event for the target, and _gameplayHit by the
            // DoGameplayEffects postfix; both are needed before the projectile is pinned.
            bool accepted = false;
            ProjectileHit.HitUnitEventHandler acceptTarget = (component, unit) =>
                { if (unit == _target) accepted = true; };
            projectile.HitUnit += acceptTarget;
            _gameplayHit = false;
            // Hit goes through the patched prefix, so team filtering via Allows still applies to
            // this forced contact.
            try { projectile.Hit(hit, 1f); }
            finally
            {
                // Checked because Hit may have destroyed the projectile, and the handler and flag
                // are restored only on a live object.
                if (projectile != null)
                {
                    projectile.HitUnit -= acceptTarget;
                    projectile.destroyOnHit = destroyOnHit;
                }
            }
            if (!accepted || !_gameplayHit || this == null || projectile == null)
            {
                // Late contact can land after this forced editing state has been restored.
                // Give non-contact subsystems back control, otherwise the editor shot can
                // remain visually disabled until its native lifetime destroys it.
                if (this != null && gameObject.activeInHierarchy)
                {
                    // Trails are re-enabled unless a parry state reports the projectile as held.
                    ParryProjectileState held = ParryProjectileState.For(gameObject, false);
                    if (held == null || !held.Held)
                        foreach (RaycastTrail trail in GetComponentsInChildren<RaycastTrail>(true))
                            trail.enabled = true;
                }
                return;
            }
            // Anchors to the struck rigidbody's transform when there is one, otherwise to the hit
            // collider's transform.
            _anchor = hit.rigidbody != null ? hit.rigidbody.transform : hit.transform;
            transform.SetPositionAndRotation(start, Quaternion.LookRotation(_direction));
            ProjectileStick stick = GetComponent<ProjectileStick>();
            if (stick != null) { stick.hardStick = true; stick.Stick(_anchor, _direction, start, hit.rigidbody); }
            // Continue VFX, but physically hold the projectile at the contact point.
            foreach (MoveTransform move in GetComponentsInChildren<MoveTransform>(true))
            { move.velocity = Vector3.zero; move.enabled = false; }
            foreach (MoveTransformMissile missile in GetComponentsInChildren<MoveTransformMissile>(true))
                missile.enabled = false;
            // Rigidbodies are stopped, made kinematic and stop colliding, so physics cannot move
            // the pinned projectile or hit again.
            foreach (Rigidbody rig in GetComponentsInChildren<Rigidbody>(true))
            {
                if (!rig.isKinematic) { rig.velocity = Vector3.zero; rig.angularVelocity = Vector3.zero; }
                rig.isKinematic = true; rig.detectCollisions = false;
            }
            projectile.done = true;
            projectile.enabled = false;   // prevent the old forced update from overwriting its anchor.
            _attached = true;
            // Stores the pose relative to the anchor; LateUpdate reapplies it every frame so the
            // projectile follows the body.
            _localPosition = _anchor.InverseTransformPoint(transform.position);
            _localRotation = Quaternion.Inverse(_anchor.rotation) * transform.rotation;
        }

        internal bool Allows(Unit target)
        {
            // No caster or no unit allows the hit; "Other team only" rejects the caster's team,
            // "Same team only" rejects other teams, and any other mode allows all.
            return _caster == null || target == null
                || (_teamMode != "Other team only" || target.Team != _caster.Team)
                && (_teamMode != "Same team only" || target.Team == _caster.Team);
        }

        private void LateUpdate()
        {
            // Each frame, in order: skip while parry-held, follow the anchor once pinned, run the
            // one-time pool check, apply pending rigidbody speed, then home.
            if (!Active) return;
            // ParryHold owns its suspended-projectile animation. Overwrite their physics only
            // after native FixedUpdate while real physics is still running, and leave native
            // parry disactivation/activation timing untouched for this frame.
            ParryProjectileState held = GetComponent<ParryProjectileState>();
            if (held != null && held.Held) return;
            if (_attached)
            {
                // A pinned projectile whose anchor is gone is destroyed rather than left floating.
                if (_anchor == null) { Destroy(gameObject); return; }
                transform.SetPositionAndRotation(_anchor.TransformPoint(_localPosition),
                    _anchor.rotation * _localRotation);
                return;
            }
            // MoveTransform initializes a pooled prefab on OnEnable before editing can
            // wrap Initialize. If didStart is still false on the next Shoot-frame check,
            // run a defaults-only initialization before we set any number or direction.
            // A normally started/fired shot already has didStart=true and is untouched.
            if (!Forced && !_poolInitChecked && Time.frameCount > _configuredFrame)
            {
                _poolInitChecked = true;
                bool needs = false;
                foreach (MoveTransform move in _moves)
                    if (move != null && move.IsManagedByPool && DidStart != null && !(bool)DidStart.GetValue(move)) needs = true;
                if (needs)
                    foreach (GameObjectPooling.IPoolable poolable in GetComponentsInChildren<GameObjectPooling.IPoolable>())
                        poolable.Initialize();
            }
            // Rigidbody speed uses the same rule as ApplyVelocity: with speed 0, a rig at 12 and
            // multiplier 1.5 ends at 18 along the aim.
            if (_rigSpeedPending && Time.frameCount > _configuredFrame)
            {
                _rigSpeedPending = false;
                foreach (Rigidbody rig in _rigs)
                    if (rig != null && !rig.isKinematic)
                        rig.velocity = _direction * (_speed > 0f ? _speed : rig.velocity.magnitude) * _multiplier;
            }
            // Homing turns each moving, initialized velocity toward the target body while keeping
            // its speed; at 60 frames per second the blend is 1 - e^-0.1, about 9.5 percent of the
            // way each frame.
            if (!_homing || _target == null) return;
            Vector3 wanted = BodyPosition(_target) - transform.position;
            if (wanted.sqrMagnitude < 0.000001f) return;
            foreach (MoveTransform move in _moves)
                if (move != null && move.enabled && Ready(move) && move.velocity.sqrMagnitude > 0.000001f)
                    move.velocity = Vector3.Slerp(move.velocity.normalized, wanted.normalized,
                        1f - Mathf.Exp(-6f * Time.deltaTime)) * move.velocity.magnitude;
            // Rigidbodies home only when there are no MoveTransforms, so the two movement paths
            // never both steer.
            if (_moves.Length == 0)
                foreach (Rigidbody rig in _rigs)
                    if (rig != null && !rig.isKinematic && rig.velocity.sqrMagnitude > 0.000001f)
                        rig.velocity = Vector3.Slerp(rig.velocity.normalized, wanted.normalized,
                            1f - Mathf.Exp(-6f * Time.deltaTime)) * rig.velocity.magnitude;
        }

        private void FixedUpdate()
        {
            // Skipped when the multiplier is about 1, after pinning, or while the projectile is
            // parry-held; a multiplier of 0 cancels gravity and 2 doubles it.
            if (!Active || _attached || Mathf.Approximately(_gravityMultiplier, 1f)) return;
            ParryProjectileState held = GetComponent<ParryProjectileState>();
            if (held != null && held.Held) return;
            // For non-MoveTransform projectile physics the extra multiplier is inherent
            // force (g * (m - 1)). MoveTransform's own gravity already receives the
            // multiplier in Configure, so this only makes the two paths interchangeable.
            foreach (Rigidbody rig in _rigs)
                if (rig != null && !rig.isKinematic && rig.useGravity)
                    rig.AddForce(Physics.gravity * (_gravityMultiplier - 1f), ForceMode.Acceleration);
        }

        internal void Restore()
        {
            // Undo actions run newest first, so when a value was saved twice, the earliest
            // original is written last and wins.
            for (int i = _restore.Count - 1; i >= 0; i--) _restore[i]();
            _restore.Clear();
            _velocityApplied.Clear();
            Active = false;
            Forced = false;
            _attached = false;
            _anchor = null;
            _caster = _target = null;
            // Disabling the behaviour stops LateUpdate and FixedUpdate until the next Configure.
            enabled = false;
        }
    }

    [HarmonyPatch(typeof(MoveTransform), "InitializeOnSpawn")]
    public static class ProjectileVelocityResetPatch
    {
        /// <summary>
        /// Runs before native spawn initialization so the following velocity initialization is
        /// edited again.
        /// </summary>
        private static void Prefix(MoveTransform __instance)
            { ProjectileSpawnOptions options = ProjectileSpawnOptions.For(__instance); if (options != null && options.Active) options.BeforeInitialize(__instance); }
    }

    [HarmonyPatch(typeof(MoveTransform), "InitializeVelocity")]
    public static class ProjectileVelocityEditingPatch
    {
        /// <summary>
        /// Runs after native velocity setup, keeping its speed-node scaling; ApplyVelocity itself
        /// checks Active and the once-per-initialization rule.
        /// </summary>
        private static void Postfix(MoveTransform __instance)
        { ProjectileSpawnOptions options = ProjectileSpawnOptions.For(__instance); if (options != null) options.ApplyVelocity(__instance); }
    }

    [HarmonyPatch]
    public static class ForcedProjectileStartPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Patches Start on the three core types plus every ProjectileHitEffect subclass that
            // declares its own parameterless void Start.
            foreach (Type type in new[] { typeof(MoveTransform), typeof(ProjectileHit), typeof(ProjectileStick) })
                yield return AccessTools.Method(type, "Start");
            foreach (Type type in typeof(ProjectileHitEffect).Assembly.GetTypes())
                if (type.IsSubclassOf(typeof(ProjectileHitEffect)))
                {
                    MethodInfo start = type.GetMethod("Start", System.Reflection.BindingFlags.DeclaredOnly
                        | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Instance, null, Type.EmptyTypes, null);
                    if (start != null && start.ReturnType == typeof(void)) yield return start;
                }
        }

        private static bool Prefix(Component __instance)
        {
            ProjectileSpawnOptions options = ProjectileSpawnOptions.For(__instance);
            // Returning false skips the native Start; objects without options always run it.
            return options == null || options.AllowStart(__instance);
        }
    }

    [HarmonyPatch(typeof(ProjectileHit), "Hit")]
    public static class ProjectileTeamEditingPatch
    {
        /// <summary>
        /// Priority 900 is above Harmony's normal 400, so this team filter runs before
        /// ordinary-priority prefixes on Hit.
        /// </summary>
        [HarmonyPriority(900)]
        private static bool Prefix(ProjectileHit __instance, RaycastHit sentHit)
        {
            ProjectileSpawnOptions options = ProjectileSpawnOptions.For(__instance);
            // Hits on anything without a root Unit pass through, because Allows accepts a null
            // unit.
            return options == null || !options.Active || sentHit.transform == null
                || options.Allows(sentHit.transform.root.GetComponent<Unit>());
        }
    }

    [HarmonyPatch(typeof(ProjectileHit), "DoHitEffects")]
    public static class ProjectileCollisionEffectsPatch
    {
        private static bool Prefix(ProjectileHit __instance, ref bool __result)
        {
            ProjectileSpawnOptions options = ProjectileSpawnOptions.For(__instance);
            if (options == null || !options.Active || options.CollisionEffects) return true;
            // Skipping reports that no hit effects were done.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(ProjectileHit), "DoVisualEffects")]
    public static class ProjectileCollisionShakePatch
    {
        private static bool Prefix(ProjectileHit __instance)
        {
            ProjectileSpawnOptions options = ProjectileSpawnOptions.For(__instance);
            // Blocks the native visual effects of a hit when collision effects are off.
            return options == null || !options.Active || options.CollisionEffects;
        }
    }

    [HarmonyPatch(typeof(Explosion), "Explode")]
    public static class ProjectileCollisionExplosionPatch
    {
        private static bool Prefix(Explosion __instance)
        {
            ProjectileSpawnOptions options = ProjectileSpawnOptions.For(__instance);
            // Only explosions under an active options object with collision effects off are
            // skipped.
            return options == null || !options.Active || options.CollisionEffects;
        }
    }

    [HarmonyPatch(typeof(ProjectileHit), "DoGameplayEffects")]
    public static class ForcedProjectileGameplayPatch
    {
        private static void Postfix(ProjectileHit __instance, Unit unit)
            { ProjectileSpawnOptions options = ProjectileSpawnOptions.For(__instance); if (options != null && options.Active) options.GameplayHit(unit); }
    }
}
