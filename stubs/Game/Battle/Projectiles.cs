// Stand-in of the game's projectiles and explosions: the spawn manager and its object pool,
// MoveTransform (flight with gravity), RaycastTrail (hit detection along the flight path),
// ProjectileHit (team filter, damage, force, spawned objects), sticking, homing, Explosion, and the
// fixed-time-step and runtime-cleanup services.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Events;

/// <summary>The root component of a projectile.</summary>
public class Projectile : MonoBehaviour { }

/// <summary>Detects what a projectile flies through between two physics steps and hits it.</summary>
public class RaycastTrail : MonoBehaviour
{
    public bool useSphereCastOnUnits;
    public float radius = 0.1f;
    public int ignoredFrames;
    [NonSerialized] private Vector3 m_Last;
    [NonSerialized] private bool m_HasLast;

    private void OnEnable() { Reset(); }

    public void Reset() { m_HasLast = false; }

    private void FixedUpdate()
    {
        Vector3 now = transform.position;
        if (!m_HasLast || ignoredFrames > 0) { if (ignoredFrames > 0) ignoredFrames--; m_Last = now; m_HasLast = true; return; }
        Vector3 step = now - m_Last;
        Vector3 from = m_Last;
        m_Last = now;
        if (step.sqrMagnitude < 1e-8f) return;
        ProjectileHit projectile = GetComponent<ProjectileHit>();
        if (projectile == null || projectile.done) return;
        RaycastHit[] hits = useSphereCastOnUnits
            ? Physics.SphereCastAll(from, radius, step.normalized, step.magnitude)
            : Physics.RaycastAll(from, step.normalized, step.magnitude);
        foreach (RaycastHit hit in hits)
        {
            if (hit.transform == null || hit.transform.IsChildOf(transform.root) || hit.collider.isTrigger) continue;
            projectile.Hit(hit, 1f);
            if (projectile == null || projectile.done || !projectile.isActiveAndEnabled) break;
        }
    }
}

namespace Landfall.TABS
{
    /// <summary>Where a hit landed.</summary>
    public class HitData
    {
        public Transform transform;
        public Collider collider;
        public Rigidbody rigidbody;
        public Vector3 point;
        public Vector3 normal;
        public HitData() { }
        public HitData(RaycastHit hit) { transform = hit.transform; collider = hit.collider; rigidbody = hit.rigidbody; point = hit.point; normal = hit.normal; }
    }

    [Serializable]
    public class ObjectToSpawn
    {
        public enum Rotation { Normal, Forward, Identity }
        public GameObject objectToSpawn;
        public int particleID;
        public Rotation spawnRotation;
        public bool childOfThis;
        public bool removeObjectsToSpawn;
        public float delay;
        public bool spawnOnce;
        public bool destroy = true;
    }

    [Serializable]
    public class HitEvents { public float delay; public UnityEvent hitEvent = new UnityEvent(); }

    /// <summary>Marks a projectile prefab that the spawn manager takes from its pool.</summary>
    public class PooledProjectile : MonoBehaviour { }

    /// <summary>Something a projectile does to what it hits.</summary>
    public class ProjectileHitEffect : MonoBehaviour
    {
        public virtual bool DoEffect(HitData hit) { return false; }
    }

    /// <summary>Flies the projectile: velocity, gravity, facing.</summary>
    public class MoveTransform : MonoBehaviour, GameObjectPooling.IPoolable
    {
        public float speed = 30f;
        public float gravity = 9.81f;
        public Vector3 velocity;
        [NonSerialized] private float velMultiplier = 1f;
        [NonSerialized] private bool didStart;
        [NonSerialized] private bool velocityInitialized;

        public bool IsManagedByPool { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() { if (!didStart) Initialize(); }

        public void Initialize() { didStart = true; InitializeOnSpawn(); }

        public void Release() { didStart = false; velocityInitialized = false; velocity = Vector3.zero; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeOnSpawn() { velocityInitialized = false; InitializeVelocity(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitializeVelocity()
        {
            velocity = transform.forward * speed * velMultiplier;
            velocityInitialized = true;
        }

        public void UpdateVelMultiplier(float multiplier)
        {
            if (velocityInitialized && velMultiplier != 0f) velocity *= multiplier / velMultiplier;
            velMultiplier = multiplier;
        }

        private void FixedUpdate()
        {
            if (!didStart) return;
            float dt = Time.fixedDeltaTime;
            velocity += Vector3.down * gravity * dt;
            transform.position += velocity * dt;
            if (velocity.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(velocity);
        }
    }

    /// <summary>Steers a projectile to its SpellTarget.</summary>
    public class MoveTransformMissile : MonoBehaviour
    {
        public float turnSpeed = 4f;
        private void FixedUpdate()
        {
            SpellTarget target = GetComponent<SpellTarget>();
            MoveTransform move = GetComponent<MoveTransform>();
            if (target == null || target.rig == null || move == null) return;
            Vector3 to = target.rig.position - transform.position;
            move.velocity = Vector3.Slerp(move.velocity, to.normalized * move.velocity.magnitude, turnSpeed * Time.fixedDeltaTime);
        }
    }

    /// <summary>The rigidbody a spell projectile flies to.</summary>
    public class SpellTarget : MonoBehaviour
    {
        public Rigidbody rig;
        public bool setTargetOnStart = true;
        private void Start() { TeamHolder team = GetComponentInParent<TeamHolder>(); if (setTargetOnStart && team != null) rig = team.target; }
    }

    /// <summary>Sticks a projectile into what it hit.</summary>
    public class ProjectileStick : MonoBehaviour
    {
        public bool hardStick;
        public bool stuck;
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() { }

        public void Stick(Transform target, Vector3 direction, Vector3 point, Rigidbody rig)
        {
            stuck = true;
            MoveTransform move = GetComponent<MoveTransform>();
            if (move != null) { move.velocity = Vector3.zero; move.enabled = false; }
            transform.SetPositionAndRotation(point, direction.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(direction) : transform.rotation);
            if (target != null) transform.SetParent(target, true);
        }
    }

    /// <summary>What a projectile does when it hits: team filter, damage, force, spawned objects, events.</summary>
    public class ProjectileHit : MonoBehaviour, GameObjectPooling.IPoolable
    {
        public delegate void HitUnitEventHandler(ProjectileHit projectile, Unit unit);
        public event HitUnitEventHandler HitUnit;
        public float damage = 40f;
        public float force = 30f;
        public DamageType damageType;
        public int allowedHits = 1;
        public bool done;
        public bool destroyOnHit = true;
        public bool destroyOnRefect = true;
        public bool canHitOrgUnit;
        public bool ignoreTeamMates = true;
        public bool alwaysHitTeamMates;
        public bool deltaTime;
        public bool stickOnHit = true;
        public float blockPoweredNeeded = 1f;
        public float lifeTime = 8f;
        public ObjectToSpawn[] objectsToSpawn = new ObjectToSpawn[0];
        public HitEvents[] hitEvents = new HitEvents[0];
        public HitEvents[] onUnitsEvent = new HitEvents[0];
        public UnityEvent disableProjectileEvent = new UnityEvent();
        [NonSerialized] public Action ReleaseSelf;
        [NonSerialized] private int m_StartHits = -1;
        private float counter;
        private HitData hit;
        private TeamHolder teamHolder;
        private Unit ownUnit;
        private ProjectileHitEffect[] hitEffects;
        private List<Unit> unitsHit = new List<Unit>();

        public bool IsManagedByPool { get; set; }

        internal void Setup(Unit owner, TeamHolder team) { ownUnit = owner; teamHolder = team; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            hitEffects = GetComponentsInChildren<ProjectileHitEffect>();
            if (teamHolder == null) teamHolder = GetComponentInParent<TeamHolder>();
            if (ownUnit == null && teamHolder != null && teamHolder.spawner != null) ownUnit = teamHolder.spawner.GetComponentInParent<Unit>();
        }

        private void Update()
        {
            counter += Time.deltaTime;
            if (!done && counter > lifeTime) Finish();
        }

        public void Initialize() { Reset(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reset()
        {
            if (m_StartHits < 0) m_StartHits = allowedHits;
            allowedHits = m_StartHits;
            done = false;
            counter = 0f;
            hit = null;
            unitsHit.Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Release() { Reset(); ownUnit = null; }

        private void Finish()
        {
            done = true;
            disableProjectileEvent.Invoke();
            if (IsManagedByPool && ReleaseSelf != null) ReleaseSelf();
            else Destroy(gameObject);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Hit(RaycastHit sentHit, float multiplier)
        {
            if (done || sentHit.transform == null) return;
            Unit unit = sentHit.transform.GetComponentInParent<Unit>();
            if (unit != null)
            {
                if (unit == ownUnit && !canHitOrgUnit) return;
                if (teamHolder != null && unit.Team == teamHolder.team && ignoreTeamMates && !alwaysHitTeamMates) return;
                if (!deltaTime && unitsHit.Contains(unit)) return;
            }
            hit = new HitData(sentHit);
            if (allowedHits <= 0) return;
            if (unit != null) { unitsHit.Add(unit); HitUnit?.Invoke(this, unit); }
            DoHitEffects(hit);
            DoVisualEffects(hit);
            DoGameplayEffects(hit, multiplier * (deltaTime ? Time.deltaTime * 100f : 1f), unit);
            allowedHits--;
            if (allowedHits > 0) return;
            done = true;
            ProjectileStick stick = GetComponent<ProjectileStick>();
            if (stick != null && stickOnHit && !destroyOnHit) stick.Stick(sentHit.transform, transform.forward, sentHit.point, sentHit.rigidbody);
            if (destroyOnHit) Finish();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DoHitEffects(HitData hitData)
        {
            bool any = false;
            if (hitEffects != null) foreach (ProjectileHitEffect effect in hitEffects) if (effect != null && effect.DoEffect(hitData)) any = true;
            foreach (ObjectToSpawn obj in objectsToSpawn) if (obj != null && obj.objectToSpawn != null) { Spawn(obj, hitData); any = true; }
            foreach (HitEvents e in hitEvents) if (e != null) { e.hitEvent.Invoke(); any = true; }
            return any;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoVisualEffects(HitData hitData) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoGameplayEffects(HitData hitData, float multiplier, Unit unit)
        {
            Damagable target = hitData.rigidbody != null ? hitData.rigidbody.GetComponentInParent<Damagable>() : hitData.transform.GetComponentInParent<Damagable>();
            if (target != null && damage != 0f) target.TakeDamage(damage * multiplier, transform.forward, ownUnit, damageType);
            if (hitData.rigidbody != null) AddForceToTarget(hitData.point, hitData.rigidbody, multiplier);
            if (unit != null) foreach (HitEvents e in onUnitsEvent) if (e != null) e.hitEvent.Invoke();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddForceToTarget(Vector3 point, Rigidbody rig, float m)
        {
            rig.AddForce(transform.forward * force * m, ForceMode.Impulse);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn(ObjectToSpawn obj, HitData hitData)
        {
            Quaternion rotation = obj.spawnRotation == ObjectToSpawn.Rotation.Forward ? transform.rotation
                : obj.spawnRotation == ObjectToSpawn.Rotation.Identity ? Quaternion.identity
                : hitData.normal.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(hitData.normal) : Quaternion.identity;
            GameObject spawned = UnityEngine.Object.Instantiate(obj.objectToSpawn, hitData.point, rotation);
            if (obj.childOfThis) spawned.transform.SetParent(transform, true);
            TeamHolder.AddTeamHolder(spawned, ownUnit, teamHolder);
        }
    }

    /// <summary>Who a spawned object belongs to (team, spawner, weapon, target).</summary>
    public class TeamHolder : MonoBehaviour
    {
        public Team team;
        public GameObject spawner;
        public GameObject spawnerWeapon;
        public Rigidbody target;
        public bool getRootTeamOnAwake = true;

        private void Awake()
        {
            Unit unit = getRootTeamOnAwake ? transform.root.GetComponent<Unit>() : null;
            if (unit != null) { team = unit.Team; spawner = unit.gameObject; }
        }

        public static TeamHolder AddTeamHolder(GameObject go, Unit unit, TeamHolder source)
        {
            TeamHolder holder = go.GetComponent<TeamHolder>() ?? go.AddComponent<TeamHolder>();
            holder.getRootTeamOnAwake = false;
            if (source != null) { holder.team = source.team; holder.spawner = source.spawner; holder.spawnerWeapon = source.spawnerWeapon; holder.target = source.target; }
            if (unit != null) { holder.team = unit.Team; holder.spawner = unit.gameObject; }
            foreach (Explosion e in go.GetComponentsInChildren<Explosion>(true)) e.SetOwner(unit, holder.team);
            return holder;
        }
    }

    /// <summary>The fixed physics rate the game runs at.</summary>
    public class FixedTimeStepService
    {
        public enum FixedTimeStep { _50TPS, _60TPS, _100TPS }
        public FixedTimeStep CurrentFixedTimeStep = FixedTimeStep._50TPS;
        /// <summary>Scales per-step forces to the fixed rate (1 at 50 steps a second).</summary>
        public static float SmallForceCoefficient { get { return 0.02f / Mathf.Max(0.001f, Time.fixedDeltaTime); } }
    }
}

namespace Landfall.TABS.RuntimeCleanup
{
    /// <summary>Objects spawned during a battle, destroyed when the battle is cleaned up.</summary>
    public class RuntimeGarbageCollector
    {
        public readonly List<GameObject> objects = new List<GameObject>();
        public void AddGameObjects(GameObject[] gameObjects) { objects.AddRange(gameObjects); }
        public void Clean() { foreach (GameObject go in objects) if (go != null) UnityEngine.Object.Destroy(go); objects.Clear(); }
    }
}

namespace TFBGames
{
    /// <summary>Spawns projectiles for weapons and abilities (pooled when the prefab is marked so).</summary>
    public class ProjectilesSpawnManager : MonoBehaviour
    {
        private readonly GameObjectPooling m_Pool = new GameObjectPooling();

        public static ProjectilesSpawnManager Instance
        {
            get
            {
                ProjectilesSpawnManager m = ServiceLocator.GetService<ProjectilesSpawnManager>();
                if (m == null) ServiceLocator.RegisterService(m = new GameObject("Projectiles Spawn Manager").AddComponent<ProjectilesSpawnManager>());
                return m;
            }
        }

        public int spawned;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject SpawnProjectile(GameObject prefab, Vector3 position, Quaternion rotation, Unit unit, byte weaponIndex, Vector3 spawnDirection,
            Vector3 directionToTarget, Rigidbody target, Vector3 forward, out Projectile projectile, bool fromPrefabId, byte? seed)
        {
            GameObjectPooling.PooledInstance pooled = prefab.GetComponent<PooledProjectile>() != null ? m_Pool.Get(prefab, position, rotation) : null;
            GameObject go = pooled != null ? pooled.m_gameObject : UnityEngine.Object.Instantiate(prefab, position, rotation);
            projectile = go.GetComponent<Projectile>();
            TeamHolder team = go.GetComponent<TeamHolder>() ?? go.AddComponent<TeamHolder>();
            team.getRootTeamOnAwake = false;
            team.target = target;
            if (unit != null)
            {
                team.team = unit.Team;
                team.spawner = unit.gameObject;
                WeaponHandler weapons = unit.WeaponHandler;
                global::Weapon weapon = weapons == null ? null : weaponIndex == 0 ? weapons.rightWeapon : weapons.leftWeapon;
                team.spawnerWeapon = weapon != null ? weapon.gameObject : null;
            }
            foreach (ProjectileHit hit in go.GetComponentsInChildren<ProjectileHit>(true)) hit.Setup(unit, team);
            if (pooled != null) pooled.Initialize();
            spawned++;
            return go;
        }
    }
}

/// <summary>A plain object pool: spawned instances are deactivated on Release and reused.</summary>
public class GameObjectPooling
{
    public interface IPoolable
    {
        bool IsManagedByPool { get; set; }
        void Initialize();
        void Release();
    }

    public class PooledInstance
    {
        public GameObject m_gameObject;
        public GameObject m_prefab;
        internal GameObjectPooling m_pool;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            foreach (IPoolable p in m_gameObject.GetComponentsInChildren<IPoolable>(true)) { p.IsManagedByPool = true; p.Initialize(); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Release()
        {
            if (m_gameObject == null) return;
            foreach (IPoolable p in m_gameObject.GetComponentsInChildren<IPoolable>(true)) p.Release();
            m_gameObject.SetActive(false);
            m_pool.Return(this);
        }
    }

    private readonly Dictionary<GameObject, Stack<PooledInstance>> m_Free = new Dictionary<GameObject, Stack<PooledInstance>>();

    public PooledInstance Get(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        PooledInstance instance = null;
        if (m_Free.TryGetValue(prefab, out Stack<PooledInstance> free))
            while (free.Count > 0 && (instance == null || instance.m_gameObject == null)) instance = free.Pop();
        if (instance == null || instance.m_gameObject == null)
        {
            instance = new PooledInstance { m_gameObject = UnityEngine.Object.Instantiate(prefab, position, rotation), m_prefab = prefab, m_pool = this };
            foreach (ProjectileHit hit in instance.m_gameObject.GetComponentsInChildren<ProjectileHit>(true)) { PooledInstance owner = instance; hit.ReleaseSelf = owner.Release; }
            return instance;
        }
        instance.m_gameObject.transform.SetPositionAndRotation(position, rotation);
        instance.m_gameObject.SetActive(true);
        return instance;
    }

    private void Return(PooledInstance instance)
    {
        if (!m_Free.TryGetValue(instance.m_prefab, out Stack<PooledInstance> free)) m_Free[instance.m_prefab] = free = new Stack<PooledInstance>();
        if (!free.Contains(instance)) free.Push(instance);
    }
}

/// <summary>Damages and pushes everything in a radius (units once each).</summary>
public class Explosion : MonoBehaviour
{
    public float damage = 80f;
    public float force = 8f;
    public float radius = 3f;
    public bool ignoreTeam;
    public bool explodeOnStart = true;
    public DamageType damageType = DamageType.Explosion;
    public int explosions;
    [SerializeField] private Team team;
    [SerializeField] private Unit ownUnit;

    internal void SetOwner(Unit unit, Team owner) { ownUnit = unit; team = owner; }

    private void Start()
    {
        TeamHolder holder = GetComponentInParent<TeamHolder>();
        if (holder != null && ownUnit == null) { team = holder.team; ownUnit = holder.spawner != null ? holder.spawner.GetComponentInParent<Unit>() : null; }
        if (explodeOnStart) Explode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode()
    {
        explosions++;
        var damaged = new HashSet<Damagable>();
        var pushed = new HashSet<Rigidbody>();
        Vector3 center = transform.position;
        foreach (Collider c in Physics.OverlapSphere(center, radius))
        {
            Unit unit = c.GetComponentInParent<Unit>();
            if (ignoreTeam && unit != null && unit.Team == team) continue;
            Vector3 to = c.bounds.center - center;
            float falloff = Mathf.Clamp01(1f - to.magnitude / Mathf.Max(0.01f, radius));
            Vector3 direction = to.sqrMagnitude > 1e-6f ? to.normalized : Vector3.up;
            Damagable target = c.GetComponentInParent<Damagable>();
            if (target != null && damaged.Add(target) && damage != 0f)
            {
                HealthHandler health = target as HealthHandler;
                if (health != null) health.TakeDamage(damage * falloff, direction, ownUnit, damageType);
                else target.TakeDamage(damage * falloff, direction, ownUnit, damageType);
            }
            Rigidbody rig = c.attachedRigidbody;
            if (rig != null && pushed.Add(rig) && force != 0f) rig.AddForce((direction + Vector3.up * 0.5f).normalized * force * falloff, ForceMode.VelocityChange);
        }
    }
}
