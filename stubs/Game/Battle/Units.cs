// Stand-in of the game's units: Unit, its DataHandler (body parts, health, fall state, target), the
// health handler, teams, the unit API and the movement/animation components. There is no physics
// solver: after each physics step the body parts are pulled back into one standing (or lying) pose
// that moves as a whole with the mass-weighted velocity of its parts.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS.AI.Components;
using UnityEngine;

namespace Landfall.TABS
{
    public enum Team { Red = 0, Blue = 1 }
    public enum DamageType { Default, Magic, Fire, Explosion }

    public static class TeamUtlity
    {
        public static Team GetOtherTeam(this Team team) { return team == Team.Red ? Team.Blue : Team.Red; }
    }

    /// <summary>The living units by team (also reachable through World.Active).</summary>
    public class TeamSystem
    {
        public List<Unit> GetTeamUnits(Team team)
        {
            var list = new List<Unit>();
            foreach (Unit u in Unit.All) if (u != null && u.Team == team && !u.dead) list.Add(u);
            return list;
        }
    }

    public class Unit : MonoBehaviour
    {
        internal static readonly List<Unit> All = new List<Unit>();
        public Team Team;
        public DataHandler data;
        public HoldingHandler holdingHandler;
        public UnitAPI api;
        public UnitBlueprint unitBlueprint;
        public GameObject[] spawnedObjects;
        public bool dead;
        public bool targetYourFriends;
        public float lowestAttackTimeOfWeapons = 1f;
        public float m_AttackDistance = 2f;
        public float m_PreferedDistance = 1.7f;
        public float attackSpeedMultiplier = 1f;
        public Stitcher.TransformCatalog.RigType RigType;
        [NonSerialized] private float m_Retarget;

        public WeaponHandler WeaponHandler { get { return data != null ? data.weaponHandler : GetComponentInChildren<WeaponHandler>(); } }

        private void Awake() { if (!All.Contains(this)) All.Add(this); BattleRuntime.Hook(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy() { All.Remove(this); }

        public void AddAttackSpeed(float amount) { attackSpeedMultiplier += amount; }

        public void WasAttacked(Rigidbody attackingRig, Rigidbody attackerMainRig) { if (data != null) data.sinceAttacked = 0f; }

        private void FixedUpdate()
        {
            if (data == null || dead || (m_Retarget -= Time.fixedDeltaTime) > 0f) return;
            m_Retarget = 0.25f;
            Unit best = null;
            float bestSqr = float.MaxValue;
            foreach (Unit u in All)
            {
                if (u == null || u == this || u.dead || u.data == null || (u.Team == Team) != targetYourFriends) continue;
                float sqr = (u.transform.position - transform.position).sqrMagnitude;
                if (sqr < bestSqr) { bestSqr = sqr; best = u; }
            }
            DataHandler target = best != null ? best.data : null;
            if (target == data.targetData) return;
            data.targetData = target;
            data.targetMainRig = target != null ? target.mainRig : null;
            if (api != null) api.SetTarget(target);
        }
    }

    /// <summary>Marks the body parts the game looks up by type.</summary>
    public class Head : MonoBehaviour { }
    public class Torso : MonoBehaviour { }
    public class Hip : MonoBehaviour { }
    public class HandRight : MonoBehaviour { }
    public class HandLeft : MonoBehaviour { }

    /// <summary>The unit's body rigidbodies and their mass multiplier.</summary>
    public class RigidbodyHolder : MonoBehaviour
    {
        public float massMultiplier = 1f;
        public Rigidbody[] AllRigs { get { DataHandler data = GetComponent<DataHandler>(); return data != null ? data.PartRigs() : GetComponentsInChildren<Rigidbody>(); } }
    }

    /// <summary>Keeps a unit from walking for a while.</summary>
    public class UnitDontWalkFor : MonoBehaviour
    {
        public float time = 1f;
        public float left;
        public void Go() { left = time; }
        private void Update() { if (left > 0f) left -= Time.deltaTime; }
    }

    /// <summary>Keeps a unit from attacking for a while.</summary>
    public class StopAttacks : MonoBehaviour
    {
        public float left;
        public void StopAttacksFor(float seconds) { left = Mathf.Max(left, seconds); }
        private void Update() { if (left > 0f) left -= Time.deltaTime; }
    }

    /// <summary>Destroys its object after some seconds.</summary>
    public class RemoveAfterSeconds : MonoBehaviour
    {
        public float seconds = 1f;
        private void Update() { if ((seconds -= Time.deltaTime) <= 0f) Destroy(gameObject); }
    }

    public class Damagable : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void TakeDamage(float damage, Vector3 direction, Unit damager = null, DamageType damageType = DamageType.Default) { }
    }

    public class UnitAPI : MonoBehaviour
    {
        public delegate void AttackTargetSetDelegate(Unit unit, Vector3 point, Rigidbody rig, DataHandler data, TargetData target, bool visible);
        public event AttackTargetSetDelegate AttackTargetSet;
        public int ecsUpdates;

        internal void SetTarget(DataHandler target)
        {
            Rigidbody rig = target != null ? target.mainRig : null;
            AttackTargetSet?.Invoke(GetComponent<Unit>(), rig != null ? rig.position : transform.position, rig, target, new TargetData { Target = target }, target != null);
        }

        public void UpdateECSValues() { ecsUpdates++; }
    }

    public class MovementHandler : MonoBehaviour
    {
        public float multiplier = 1f;
        public float speed = 3.5f;

        private void FixedUpdate() { BatchedFixedUpdate(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BatchedFixedUpdate()
        {
            Unit unit = GetComponent<Unit>();
            DataHandler data = unit != null ? unit.data : null;
            if (data == null || data.Dead || data.ragdollControl < 0.5f) return;
            UnitDontWalkFor stop = GetComponent<UnitDontWalkFor>();
            Vector3 wanted = Vector3.zero;
            if (stop != null && stop.left > 0f) { data.Drive(wanted, 20f * Time.fixedDeltaTime); return; }
            if (data.targetData != null && data.targetData.unit != null)
            {
                Vector3 to = data.targetData.unit.transform.position - transform.position;
                to.y = 0f;
                float distance = to.magnitude;
                if (distance > 0.01f) transform.rotation = Quaternion.LookRotation(to);
                if (distance > unit.m_PreferedDistance) wanted = to / distance * speed * multiplier;
            }
            // Ground friction holds the walk below the wanted speed; a stronger push lets the top speed scale with the multiplier.
            data.Drive(wanted, 20f * Mathf.Max(0f, multiplier) * Time.fixedDeltaTime);
        }
    }

    public class AnimationHandler : MonoBehaviour { public int currentState; }

    public class SetAnimationByInput : MonoBehaviour
    {
        private void Update() { BatchedUpdate(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BatchedUpdate()
        {
            AnimationHandler animation = GetComponent<AnimationHandler>();
            DataHandler data = GetComponent<DataHandler>();
            if (animation == null || data == null) return;
            Vector3 v = data.currentVelocity;
            animation.currentState = data.Dead ? 0 : new Vector2(v.x, v.z).magnitude > 0.5f ? 1 : 0;
        }
    }

    /// <summary>A unit ability with a condition (range to target, cooldown) that runs its moves and events.</summary>
    public class ConditionalEvent : MonoBehaviour
    {
        [Serializable]
        public class ConditionalEventInstance
        {
            public float range = 5f;
            public float cooldown = 3f;
            public UnityEngine.Events.UnityEvent continuousEvent = new UnityEngine.Events.UnityEvent();
            public Move[] moves = new Move[0];
            [NonSerialized] public float sinceFired = float.MaxValue;
            [NonSerialized] public bool on;
        }

        public ConditionalEventInstance[] events = new ConditionalEventInstance[0];

        private void FixedUpdate()
        {
            foreach (ConditionalEventInstance e in events) if (e != null) e.sinceFired += Time.fixedDeltaTime;
            CheckConditions(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CheckConditions(bool justCheck)
        {
            Unit unit = GetComponentInParent<Unit>();
            if (unit == null || unit.data == null || unit.data.Dead || unit.data.targetData == null) return false;
            float distance = Vector3.Distance(unit.transform.position, unit.data.targetData.unit.transform.position);
            bool any = false;
            for (int i = 0; i < events.Length; i++)
            {
                ConditionalEventInstance e = events[i];
                if (e == null || distance > e.range || e.sinceFired < e.cooldown) continue;
                any = true;
                if (!justCheck) DoMovesAndContinuousEvent(i);
            }
            return any;
        }

        public void DoMovesAndContinuousEvent(int index)
        {
            ConditionalEventInstance e = events[index];
            e.sinceFired = 0f;
            Debug.Log("ConditionalEvent: " + transform.root.name + " fires " + name + " event " + index + " at t=" + Time.time.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            foreach (Move move in e.moves) if (move != null) move.DoMove();
            e.continuousEvent.Invoke();
        }

        public void TurnOnEvent(int index) { events[index].on = true; events[index].sinceFired = float.MaxValue; }
    }

    /// <summary>A scripted unit move (combat move).</summary>
    public class Move : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void DoMove() { }
    }

    /// <summary>An ability prefab given to a unit (its root component).</summary>
    public class SpecialAbility : MonoBehaviour { public DatabaseEntity Entity; }

    /// <summary>A status effect living on a unit (burn, slow, ...).</summary>
    public class UnitEffectBase : MonoBehaviour
    {
        public string effectID = "";
        public float damageMultiplier = 1f;
        public bool ShouldSkipDeadTests;
        public int pings;
        public bool active;

        public static UnitEffectBase AddEffectToTarget(GameObject target, UnitEffectBase effect)
        {
            foreach (UnitEffectBase e in target.GetComponentsInChildren<UnitEffectBase>())
                if (e != effect && e.effectID == effect.effectID && e.GetType() == effect.GetType()) return e;
            return null;
        }

        public virtual void DoEffect() { active = true; }
        public virtual void Ping() { pings++; }
    }

    /// <summary>A burn: each start or refresh hurts the unit it sits on.</summary>
    public class BurnEffect : UnitEffectBase
    {
        public float damage = 10f;
        public override void DoEffect() { base.DoEffect(); Hurt(); }
        public override void Ping() { base.Ping(); Hurt(); }
        private void Hurt()
        {
            Unit u = GetComponentInParent<Unit>();
            if (u != null && u.data != null && u.data.healthHandler != null) u.data.healthHandler.TakeDamage(damage * damageMultiplier, Vector3.zero, null, DamageType.Fire);
        }
    }
}

namespace Landfall.TABS.AI.Components
{
    public class TargetData { public DataHandler Target; }
}

namespace Stitcher
{
    public class TransformCatalog { public enum RigType { Human, Gorilla, Spider, GorillaWeapon, Horse } }
}

/// <summary>Everything the game knows about one unit: its body parts, health, fall state and target.</summary>
public class DataHandler : MonoBehaviour
{
    public Landfall.TABS.Unit unit;
    public HealthHandler healthHandler;
    public Landfall.TABS.WeaponHandler weaponHandler;
    public Landfall.TABS.RigidbodyHolder allRigs;
    public float health = 100f;
    public float maxHealth = 100f;
    public bool Dead;
    public Transform head, torso, rightArm, leftArm, rightHand, leftHand, legRight, legLeft, footRight, footLeft;
    public Rigidbody hip;
    public Rigidbody mainRig;
    public Transform characterForwardObject;
    public DataHandler targetData;
    public Rigidbody targetMainRig;
    public float fallTime;
    public float cantFallForSeconds;
    public float ragdollControl = 1f;
    public float muscleControl = 1f;
    public bool isGrounded = true;
    public float sinceGrounded;
    public float sinceAttacked = 100f;
    public bool playingStaticAnim;
    public Vector3 currentVelocity;
    [NonSerialized] private Transform[] m_Parts;
    [NonSerialized] private Vector3[] m_Pose;
    [NonSerialized] private Vector3 m_LastVelocity;

    internal Rigidbody[] PartRigs()
    {
        var list = new List<Rigidbody>();
        if (Init()) foreach (Transform t in m_Parts) { Rigidbody r = t != null ? t.GetComponent<Rigidbody>() : null; if (r != null) list.Add(r); }
        return list.ToArray();
    }

    private bool Init()
    {
        if (m_Parts != null) return true;
        if (hip == null) return false;
        var parts = new List<Transform> { hip.transform };
        foreach (Transform t in new[] { torso, head, rightArm, leftArm, rightHand, leftHand, legRight, legLeft, footRight, footLeft })
            if (t != null && !parts.Contains(t)) parts.Add(t);
        m_Parts = parts.ToArray();
        m_Pose = new Vector3[m_Parts.Length];
        for (int i = 0; i < m_Parts.Length; i++) m_Pose[i] = m_Parts[i].localPosition;
        return true;
    }

    private Vector3 Pose(int i, bool lying)
    {
        if (!lying) return m_Pose[i];
        Vector3 rel = m_Pose[i] - m_Pose[0];
        return new Vector3(rel.x, 0.2f + Mathf.Max(0f, rel.z), -rel.y);
    }

    /// <summary>Steers the horizontal velocity of every body part towards wanted.</summary>
    public void Drive(Vector3 wanted, float maxChange)
    {
        foreach (Rigidbody r in PartRigs())
        {
            Vector3 v = r.velocity;
            Vector3 h = Vector3.MoveTowards(new Vector3(v.x, 0f, v.z), new Vector3(wanted.x, 0f, wanted.z), maxChange);
            r.velocity = new Vector3(h.x, v.y, h.z);
        }
    }

    /// <summary>After a physics step: one velocity and one pose for the whole body, ground, fall state.</summary>
    internal void Solve(float dt)
    {
        if (!Init() || !gameObject.activeInHierarchy) return;
        Transform root = transform;
        bool lying = Dead || fallTime > 0f;
        float mass = 0f;
        Vector3 shift = Vector3.zero, velocity = Vector3.zero;
        for (int i = 0; i < m_Parts.Length; i++)
        {
            Transform t = m_Parts[i];
            Rigidbody r = t != null ? t.GetComponent<Rigidbody>() : null;
            if (r == null || t.parent != root) continue;
            mass += r.mass;
            shift += (t.position - root.TransformPoint(Pose(i, lying))) * r.mass;
            velocity += r.velocity * r.mass;
        }
        if (mass <= 0f) return;
        shift /= mass; velocity /= mass;
        Vector3 kick = velocity - m_LastVelocity - Physics.gravity * dt;
        if (!Dead && fallTime <= 0f && cantFallForSeconds <= 0f && new Vector2(kick.x, kick.z).magnitude > 7f) fallTime = 1.5f;
        Vector3 position = root.position + shift;
        if (position.y <= 0f) { position.y = 0f; if (velocity.y < 0f) velocity.y = 0f; }
        isGrounded = position.y <= 0.05f;
        sinceGrounded = isGrounded ? 0f : sinceGrounded + dt;
        if (isGrounded)
        {
            float keep = Mathf.Max(0f, 1f - (lying ? 4f : 6f) * dt);
            velocity.x *= keep; velocity.z *= keep;
        }
        root.position = position;
        if (fallTime > 0f && !Dead) { fallTime = Mathf.Max(0f, fallTime - dt); ragdollControl = 0f; }
        else if (!Dead) ragdollControl = Mathf.MoveTowards(ragdollControl, 1f, dt * 2f);
        if (cantFallForSeconds > 0f) cantFallForSeconds -= dt;
        sinceAttacked += dt;
        lying = Dead || fallTime > 0f;
        for (int i = 0; i < m_Parts.Length; i++)
        {
            Transform t = m_Parts[i];
            Rigidbody r = t != null ? t.GetComponent<Rigidbody>() : null;
            if (t == null || t.parent != root) continue;
            t.localPosition = Pose(i, lying);
            t.localRotation = lying ? Quaternion.Euler(-90f, 0f, 0f) : Quaternion.identity;
            if (r != null) { r.velocity = velocity; r.angularVelocity = Vector3.zero; }
        }
        currentVelocity = m_LastVelocity = velocity;
    }
}

/// <summary>Keeps the unit's health; at 0 the unit dies and its body falls.</summary>
public class HealthHandler : Landfall.TABS.Damagable
{
    private DataHandler data;
    private readonly List<Action> m_DieActions = new List<Action>();

    private DataHandler Data { get { return data != null ? data : (data = GetComponent<DataHandler>()); } }

    public void AddDieAction(Action action) { m_DieActions.Add(action); }
    public void RemoveDieAction(Action action) { m_DieActions.Remove(action); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void TakeDamage(float damage, Vector3 direction, Landfall.TABS.Unit damager = null, Landfall.TABS.DamageType damageType = Landfall.TABS.DamageType.Default)
    {
        data = Data;
        if (data == null || data.Dead) return;
        data.health = data.health - damage;
        if (data.health > data.maxHealth) data.health = data.maxHealth;
        if (data.health <= 0f) Die(damager);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die(Landfall.TABS.Unit damager = null)
    {
        DataHandler d = Data;
        if (d == null || d.Dead) return;
        d.Dead = true;
        d.ragdollControl = 0f;
        d.muscleControl = 0f;
        if (d.unit != null) d.unit.dead = true;
        if (d.unit != null && d.unit.holdingHandler != null) d.unit.holdingHandler.LetGoOfAll();
        Debug.Log("Unit died: " + gameObject.name + " (" + (d.unit != null ? d.unit.Team.ToString() : "?") + ")" + (damager != null ? " killed by " + damager.gameObject.name : ""));
        foreach (Action a in m_DieActions.ToArray()) a?.Invoke();
    }
}

/// <summary>Switches the unit's joints between loose (ragdoll) and held.</summary>
public class SetGlobalJointSettings : MonoBehaviour
{
    public bool loose;
    public void SetJointConstraints(bool release) { loose = release; }
}

/// <summary>A scripted combat move set: each move pushes the unit relative to its target.</summary>
public class DodgeMove : Landfall.TABS.Move
{
    [Serializable]
    public class CombatMove { public Vector3 force = new Vector3(0f, 0f, -3f); }
    public CombatMove[] moves = new CombatMove[0];
    public float forceMultiplier = 1f;
    public float animationSpeed = 1f;
    public bool cancelSelf;
    public int movesDone;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoMove()
    {
        Landfall.TABS.Unit unit = GetComponentInParent<Landfall.TABS.Unit>();
        if (unit == null || unit.data == null || unit.data.targetData == null || moves == null) return;
        Vector3 to = unit.data.targetData.unit.transform.position - unit.transform.position;
        to.y = 0f;
        Quaternion frame = to.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(to) : unit.transform.rotation;
        foreach (CombatMove m in moves)
            if (m != null) foreach (Rigidbody r in unit.data.PartRigs()) r.AddForce(frame * m.force * forceMultiplier, ForceMode.VelocityChange);
        movesDone++;
    }
}

/// <summary>Runs the body solve of every unit after each physics step.</summary>
internal static class BattleRuntime
{
    private static bool s_Hooked;

    internal static void Hook()
    {
        if (s_Hooked) return;
        s_Hooked = true;
        Engine.PhysicsStep += () =>
        {
            foreach (Landfall.TABS.Unit u in Landfall.TABS.Unit.All.ToArray())
                if (u != null && u.data != null) u.data.Solve(Time.fixedDeltaTime);
        };
    }
}

/// <summary>Destroys another object after some seconds.</summary>
public class RemoveAfterSecondsObject : MonoBehaviour
{
    public GameObject other;
    public float time = 1f;
    private void Update() { if ((time -= Time.deltaTime) <= 0f && other != null) Destroy(other); }
}
