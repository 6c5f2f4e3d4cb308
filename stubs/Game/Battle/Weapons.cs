// Stand-in of the game's weapons: the weapon handler of a unit, held items and the holding handler,
// melee weapons (swing + CollisionWeapon contact damage), range weapons (projectiles through the
// ProjectilesSpawnManager) and the small weapon-side components the game reads. The engine stand-in
// has no contact solver, so a CollisionWeapon looks for overlapping body colliders itself each
// physics step and sends OnCollisionEnter to the weapon and to the body part it touched.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TFBGames;
using UnityEngine;
using UnityEngine.Events;

/// <summary>Any weapon a unit holds or has (fists included).</summary>
public abstract class Weapon : MonoBehaviour
{
    public enum WeaponTargetType { Enemy, Friend }
    public DataHandler connectedData;
    public WeaponTargetType m_weaponTargetType;
    public float internalCooldown = 1f;
    public float internalCounter = 1f;
    public float maxRange = 2f;
    public float maxAngle = 90f;
    public float levelMultiplier = 1f;

    public Rigidbody rigidbody { get { return GetComponent<Rigidbody>(); } }

    public float GetLowestAttackTimeOfWeapons() { return internalCooldown; }

    protected bool Ready(Vector3 targetPosition)
    {
        if (internalCounter < internalCooldown || connectedData == null || connectedData.Dead) return false;
        Vector3 to = targetPosition - connectedData.transform.position;
        to.y = 0f;
        return to.sqrMagnitude < 0.0001f || Vector3.Angle(connectedData.transform.forward, to) <= maxAngle;
    }

    public abstract void Attack(Vector3 targetPosition, Rigidbody targetRig, Vector3 forcedDirection, bool isFromCallback = false);

    protected virtual void Update()
    {
        Landfall.TABS.Unit unit = connectedData != null ? connectedData.unit : null;
        float speed = unit != null ? unit.attackSpeedMultiplier : 1f;
        if (connectedData != null && connectedData.weaponHandler != null) speed *= connectedData.weaponHandler.attackSpeedMultiplier;
        internalCounter += Time.deltaTime * speed;
    }
}

namespace Landfall.TABS
{
    public class WeaponHandler : MonoBehaviour
    {
        public enum ForceWeapon { Right, Left }
        public delegate void AttackStartedDelegate(Unit attacker, Vector3 position, Rigidbody targetRig, Vector3 forceDirection, ForceWeapon usedHand);
        public event AttackStartedDelegate AttackStarted;
        public event Action<Unit> ChangeWeapons;
        public global::Weapon rightWeapon;
        public global::Weapon leftWeapon;
        public GameObject fistRefernce;
        public float attackSpeedMultiplier = 1f;
        private List<global::Weapon> allWeapons = new List<global::Weapon>();

        private void AddWeapon(global::Weapon weapon) { if (weapon != null && !allWeapons.Contains(weapon)) allWeapons.Add(weapon); }

        public void SetWeapon(global::Weapon weapon, HoldingHandler.HandType hand)
        {
            if (hand == HoldingHandler.HandType.righthand) rightWeapon = weapon; else leftWeapon = weapon;
            weapon.connectedData = GetComponent<DataHandler>();
            AddWeapon(weapon);
            ChangeWeapons?.Invoke(GetComponent<Unit>());
        }

        /// <summary>Gives the unit its fists in every empty hand.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UseHands()
        {
            DataHandler data = GetComponent<DataHandler>();
            if (data == null) return;
            if (rightWeapon == null && data.rightHand != null) SetWeapon(Fist(data.rightHand), HoldingHandler.HandType.righthand);
            if (leftWeapon == null && data.leftHand != null) SetWeapon(Fist(data.leftHand), HoldingHandler.HandType.lefthand);
        }

        private global::Weapon Fist(Transform hand)
        {
            MeleeWeapon fist = hand.GetComponent<MeleeWeapon>() ?? hand.gameObject.AddComponent<MeleeWeapon>();
            fist.maxRange = 1.2f;
            CollisionWeapon hit = hand.GetComponent<CollisionWeapon>() ?? hand.gameObject.AddComponent<CollisionWeapon>();
            hit.damage = 10f;
            if (hand.GetComponent<CollisionSound>() == null) hand.gameObject.AddComponent<CollisionSound>();
            fistRefernce = hand.gameObject;
            return fist;
        }

        private void FixedUpdate()
        {
            Unit unit = GetComponent<Unit>();
            DataHandler data = unit != null ? unit.data : null;
            StopAttacks stop = GetComponent<StopAttacks>();
            if (data == null || data.Dead || data.ragdollControl < 0.5f || data.targetData == null || data.targetData.unit == null || (stop != null && stop.left > 0f)) return;
            Transform target = data.targetData.torso != null ? data.targetData.torso : data.targetData.unit.transform;
            float distance = Vector3.Distance(transform.position, data.targetData.unit.transform.position);
            foreach (global::Weapon w in new[] { rightWeapon, leftWeapon })
                if (w != null && distance <= w.maxRange && w.internalCounter >= w.internalCooldown) { Attack(target.position, data.targetMainRig); break; }
        }

        /// <summary>Attacks with every ready weapon in range of the target.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Attack(Vector3 targetPosition, Rigidbody targetRig)
        {
            Unit unit = GetComponent<Unit>();
            Vector3 direction = (targetPosition - transform.position).normalized;
            float distance = Vector3.Distance(transform.position, targetPosition);
            for (int i = 0; i < 2; i++)
            {
                global::Weapon w = i == 0 ? rightWeapon : leftWeapon;
                if (w == null || (i == 1 && w == rightWeapon) || distance > w.maxRange + 0.5f || w.internalCounter < w.internalCooldown) continue;
                AttackStarted?.Invoke(unit, targetPosition, targetRig, direction, i == 0 ? ForceWeapon.Right : ForceWeapon.Left);
                w.Attack(targetPosition, targetRig, direction, false);
            }
        }
    }

    /// <summary>Holding force settings for one held rigidbody.</summary>
    public class PidDataInstance
    {
        public Rigidbody rig;
        public Transform target;
        public Vector3 localOffset;
        public float holdingForceMultiplier = 1f;
        public float holdingTorqueMultiplier = 1f;
    }

    public class HoldingHandler : MonoBehaviour
    {
        public enum HandType { righthand, lefthand }
        public enum HandActivity { NotHolding, HoldingRightObject, HoldingLeftObject }
        public Holdable rightObject;
        public Holdable leftObject;
        public HandActivity rightHandActivity;
        public HandActivity leftHandActivity;
        private ConfigurableJoint rightHandJoint;
        private ConfigurableJoint leftHandJoint;

        public void StartHolding(Holdable item, HandType hand)
        {
            DataHandler data = GetComponent<DataHandler>();
            Transform handTransform = hand == HandType.righthand ? data.rightHand : data.leftHand;
            item.holdingHandler = this;
            item.holderData = data;
            item.held = true;
            item.transform.SetParent(handTransform, false);
            item.transform.localPosition = Vector3.zero;
            item.pid = new PidDataInstance { rig = item.rig, target = handTransform };
            ConfigurableJoint joint = item.gameObject.AddComponent<ConfigurableJoint>();
            joint.connectedBody = handTransform.GetComponent<Rigidbody>();
            if (hand == HandType.righthand) { rightObject = item; rightHandActivity = HandActivity.HoldingRightObject; rightHandJoint = joint; }
            else { leftObject = item; leftHandActivity = HandActivity.HoldingLeftObject; leftHandJoint = joint; }
        }

        public void LetGoOfWeapon(GameObject weapon)
        {
            Holdable item = weapon != null ? weapon.GetComponent<Holdable>() : null;
            if (item == null) return;
            if (rightObject == item) { rightObject = null; rightHandActivity = HandActivity.NotHolding; if (rightHandJoint != null) Destroy(rightHandJoint); rightHandJoint = null; }
            if (leftObject == item) { leftObject = null; leftHandActivity = HandActivity.NotHolding; if (leftHandJoint != null) Destroy(leftHandJoint); leftHandJoint = null; }
            item.held = false;
            item.holdingHandler = null;
            item.pid = null;
            item.transform.SetParent(null, true);
        }

        public void LetGoOfAll()
        {
            if (rightObject != null) LetGoOfWeapon(rightObject.gameObject);
            if (leftObject != null) LetGoOfWeapon(leftObject.gameObject);
        }

        private void FixedUpdate()
        {
            DataHandler data = GetComponent<DataHandler>();
            if (data == null || data.Dead) return;
            float multiplier = data.muscleControl * Mathf.Max(0.2f, data.ragdollControl);
            foreach (Holdable item in new[] { rightObject, leftObject })
                if (item != null && item.pid != null && item.pid.rig != null) DoPID(item.pid, multiplier);
        }

        /// <summary>Pulls the held rigidbody to its hand (or towards the point a swing aims at).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoPID(PidDataInstance pidData, float multiplier)
        {
            if (pidData.target == null) return;
            Holdable item = pidData.rig.GetComponent<Holdable>();
            Vector3 point = pidData.target.TransformPoint(pidData.localOffset);
            if (item != null && item.swingAmount > 0f) point = Vector3.Lerp(point, item.swingPoint, item.swingAmount);
            AddForce(pidData, point, multiplier * pidData.holdingForceMultiplier * (item != null ? item.holdStrength : 1f));
            AddTorque(pidData, pidData.target.forward, multiplier * pidData.holdingTorqueMultiplier);
            AddTorqueUp(pidData, pidData.target.up, multiplier * pidData.holdingTorqueMultiplier);
        }

        public void AddForce(PidDataInstance pid, Vector3 point, float force)
        {
            Vector3 wanted = (point - pid.rig.position) * 25f;
            pid.rig.velocity = Vector3.Lerp(pid.rig.velocity, wanted, Mathf.Clamp01(force));
        }

        public void AddTorque(PidDataInstance pid, Vector3 forward, float force)
        {
            if (forward.sqrMagnitude > 0.0001f) pid.rig.rotation = Quaternion.Slerp(pid.rig.rotation, Quaternion.LookRotation(forward, pid.rig.transform.up), Mathf.Clamp01(force));
        }

        public void AddTorqueUp(PidDataInstance pid, Vector3 up, float force)
        {
            if (up.sqrMagnitude > 0.0001f) pid.rig.rotation = Quaternion.Slerp(pid.rig.rotation, Quaternion.LookRotation(pid.rig.transform.forward, up), Mathf.Clamp01(force));
        }
    }

    /// <summary>An item a hand can hold (weapons, shields).</summary>
    public class Holdable : MonoBehaviour
    {
        public DataHandler holderData;
        public HoldingHandler holdingHandler;
        public bool held;
        public bool ignoreDissarm;
        public float holdStrength = 1f;
        [NonSerialized] public PidDataInstance pid;
        [NonSerialized] public Vector3 swingPoint;
        [NonSerialized] public float swingAmount;
        [NonSerialized] private float m_Reduced;

        public Rigidbody rig { get { return GetComponent<Rigidbody>(); } }

        /// <summary>Holds the item loosely for the given seconds.</summary>
        public void ReduceHoldable(float duration) { m_Reduced = duration; holdStrength = 0.2f; }

        private void Update() { if (m_Reduced > 0f && (m_Reduced -= Time.deltaTime) <= 0f) holdStrength = 1f; }
    }

    [Serializable]
    public class RigidbodyWithMultiplier { public Rigidbody rig; public float multiplier = 1f; }

    /// <summary>Where a swing pushes the weapon.</summary>
    public class ForcePoint : MonoBehaviour { }

    public class MeleeWeapon : global::Weapon
    {
        public bool isSwinging;
        public float sinceSwing;
        public bool canDealDamage;
        public bool canDealDamageOutSideOfSwing;
        public float attackSpeedM = 1f;
        public float curveForce = 1500f;
        public float swingTime = 0.35f;
        public float requiredPowerToParry;
        public RigidbodyWithMultiplier[] additionalRigs = new RigidbodyWithMultiplier[0];
        [NonSerialized] public Action swingAction;
        [NonSerialized] public Vector3 swingDirection;
        [NonSerialized] private Coroutine m_Swing;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Attack(Vector3 targetPosition, Rigidbody targetRig, Vector3 forcedDirection, bool isFromCallback = false)
        {
            if (!Ready(targetPosition) || isSwinging) return;
            internalCounter = 0f;
            Swing(targetPosition, targetRig, forcedDirection);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Swing(Vector3 targetPosition, Rigidbody targetRig, Vector3 forcedDirection)
        {
            swingDirection = forcedDirection;
            CollisionWeapon hits = GetComponent<CollisionWeapon>();
            if (hits != null) hits.NewSwing();
            m_Swing = StartCoroutine(DoSwing(targetPosition, targetRig));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator DoSwing(Vector3 target, Rigidbody targetRig)
        {
            isSwinging = true;
            canDealDamage = true;
            sinceSwing = 0f;
            swingAction?.Invoke();
            Holdable item = GetComponent<Holdable>();
            while (sinceSwing < swingTime)
            {
                if (item != null)
                {
                    item.swingPoint = targetRig != null ? targetRig.position : target;
                    item.swingAmount = Mathf.Sin(Mathf.PI * sinceSwing / swingTime);
                }
                yield return new WaitForFixedUpdate();
                sinceSwing += Time.fixedDeltaTime;
            }
            StopSwing();
        }

        public void SetSpecificSwingDirection(Vector3 direction) { swingDirection = direction; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopSwing()
        {
            if (m_Swing != null) StopCoroutine(m_Swing);
            m_Swing = null;
            isSwinging = false;
            canDealDamage = canDealDamageOutSideOfSwing;
            Holdable item = GetComponent<Holdable>();
            if (item != null) item.swingAmount = 0f;
        }
    }

    public class RangeWeapon : global::Weapon
    {
        public GameObject ObjectToSpawn;
        public Transform shootPosition;
        public float shootDelay = 0.2f;
        public float spread;
        public byte weaponIndex;
        public int shots;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Attack(Vector3 targetPosition, Rigidbody targetRig, Vector3 forcedDirection, bool isFromCallback = false)
        {
            if (!Ready(targetPosition) || ObjectToSpawn == null) return;
            internalCounter = 0f;
            StartCoroutine(DelayShoot(targetPosition, targetRig, forcedDirection));
        }

        private IEnumerator DelayShoot(Vector3 targetPosition, Rigidbody targetRig, Vector3 forcedDirection)
        {
            yield return new WaitForSeconds(shootDelay);
            if (connectedData == null || connectedData.Dead) yield break;
            Vector3 from = shootPosition != null ? shootPosition.position : transform.position + Vector3.up * 0.2f;
            Vector3 aim = targetRig != null ? targetRig.position : targetPosition;
            Vector3 to = aim - from;
            MoveTransform move = ObjectToSpawn.GetComponent<MoveTransform>();
            float speed = move != null && move.speed > 0f ? move.speed : 30f;
            float time = to.magnitude / speed;
            Vector3 direction = (to + Vector3.up * 0.5f * (move != null ? move.gravity : 0f) * time * time).normalized;
            direction = Quaternion.Euler(UnityEngine.Random.Range(-spread, spread), UnityEngine.Random.Range(-spread, spread), 0f) * direction;
            Projectile projectile;
            ProjectilesSpawnManager.Instance.SpawnProjectile(ObjectToSpawn, from, Quaternion.LookRotation(direction), connectedData.unit, weaponIndex, direction, to, targetRig, transform.forward, out projectile, false, null);
            shots++;
        }
    }

    /// <summary>Deals the weapon's damage and knockback when it touches a body.</summary>
    public class CollisionWeapon : MonoBehaviour
    {
        public float damage = 50f;
        public float onImpactForce = 80f;
        public float selfImpactForce = 10f;
        public float massCap = 5f;
        public float cooldown = 0.2f;
        public float minImpact = 1f;
        public bool ignoreTeamMates = true;
        public bool onlyOncePerData = true;
        public DamageType damageType;
        public UnityEvent dealDamageEvent = new UnityEvent();
        [NonSerialized] public Action<Collision, float, Vector3> DealDamageAction;
        [NonSerialized] public Action<Collision, float> CollisionAction;
        [NonSerialized] public Damagable lastHitHealth;
        [NonSerialized] public int hits, screenShakes;
        private float sinceLastDamage = 10f;
        private List<DataHandler> hitDatas = new List<DataHandler>();
        private readonly HashSet<Collider> m_Touching = new HashSet<Collider>();

        internal void NewSwing() { hitDatas.Clear(); lastHitHealth = null; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Release() { NewSwing(); m_Touching.Clear(); sinceLastDamage = 10f; }

        private bool Armed()
        {
            MeleeWeapon melee = GetComponent<MeleeWeapon>();
            return melee == null || melee.canDealDamage;
        }

        private void FixedUpdate()
        {
            sinceLastDamage += Time.fixedDeltaTime;
            Collider own = GetComponent<Collider>();
            Unit owner = GetComponentInParent<Unit>();
            var now = new HashSet<Collider>();
            if (own != null && own.enabled && Armed())
            {
                Bounds b = own.bounds;
                MeleeWeapon melee = GetComponent<MeleeWeapon>();
                if (melee != null && melee.isSwinging && GetComponent<Holdable>() == null) b.Expand(melee.maxRange);
                foreach (Collider c in Physics.OverlapBox(b.center, b.extents))
                {
                    Rigidbody body = c.attachedRigidbody;
                    if (c == own || body == null || c.isTrigger || Physics.GetIgnoreCollision(own, c) || (owner != null && c.transform.IsChildOf(owner.transform)) || c.GetComponentInParent<Unit>() == null) continue;
                    now.Add(c);
                    if (m_Touching.Contains(c)) continue;
                    Rigidbody mine = GetComponentInParent<Rigidbody>();
                    Vector3 relative = (mine != null ? mine.velocity : Vector3.zero) - body.velocity;
                    if (melee != null && melee.isSwinging && GetComponent<Holdable>() == null) relative += (c.bounds.center - b.center).normalized * 6f;
                    Vector3 point = c.ClosestPoint(b.center);
                    var contact = new ContactPoint { point = point, normal = (b.center - point).sqrMagnitude > 1e-6f ? (b.center - point).normalized : -relative.normalized, thisCollider = own, otherCollider = c };
                    // As the engine does, every script on both objects hears of the contact (a weapon on the far side reports its own contacts).
                    gameObject.SendMessage("OnCollisionEnter", new Collision { collider = c, rigidbody = body, relativeVelocity = relative, contacts = new[] { contact } }, SendMessageOptions.DontRequireReceiver);
                    var back = new ContactPoint { point = point, normal = -contact.normal, thisCollider = c, otherCollider = own };
                    if (c.GetComponent<CollisionWeapon>() == null) c.gameObject.SendMessage("OnCollisionEnter", new Collision { collider = own, rigidbody = mine, relativeVelocity = -relative, contacts = new[] { back } }, SendMessageOptions.DontRequireReceiver);
                }
            }
            m_Touching.Clear();
            foreach (Collider c in now) m_Touching.Add(c);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Collision collision)
        {
            float impact = collision.relativeVelocity.magnitude;
            if (!enabled || impact < minImpact || sinceLastDamage < cooldown || collision.rigidbody == null) return;
            sinceLastDamage = 0f;
            Damagable target = collision.rigidbody.GetComponentInParent<Damagable>();
            DataHandler targetData = collision.rigidbody.GetComponentInParent<DataHandler>();
            global::Weapon weapon = GetComponent<global::Weapon>();
            Unit attacker = weapon != null && weapon.connectedData != null ? weapon.connectedData.unit : GetComponentInParent<Unit>();
            if (target == null || target == lastHitHealth) return;
            if (ignoreTeamMates && attacker != null && targetData != null && targetData.unit != null && targetData.unit.Team == attacker.Team) return;
            if (onlyOncePerData && targetData != null && hitDatas.Contains(targetData)) return;
            if (targetData != null) hitDatas.Add(targetData);
            lastHitHealth = target;
            hits++;
            Vector3 direction = (collision.rigidbody.position - transform.position).normalized;
            // A swing forced along a direction pushes along it.
            MeleeWeapon melee = weapon as MeleeWeapon;
            if (melee != null && melee.swingDirection.sqrMagnitude > 1e-6f) direction = melee.swingDirection.normalized;
            float dealt = damage * (weapon != null ? weapon.levelMultiplier : 1f);
            HealthHandler health = target as HealthHandler;
            if (health != null) health.TakeDamage(dealt, direction, attacker, damageType);
            else target.TakeDamage(dealt, direction, attacker, damageType);
            WilhelmPhysicsFunctions.AddForceWithMinWeight(collision.rigidbody, direction * onImpactForce, ForceMode.Impulse, massCap);
            Rigidbody own = GetComponentInParent<Rigidbody>();
            if (own != null) WilhelmPhysicsFunctions.AddForceWithMinWeight(own, -direction * selfImpactForce, ForceMode.Impulse, massCap);
            dealDamageEvent.Invoke();
            if (DealDamageAction != null) DealDamageAction(collision, dealt, direction);
            if (CollisionAction != null) CollisionAction(collision, impact);
            foreach (CollisionWeaponEffect effect in GetComponents<CollisionWeaponEffect>()) effect.DoEffect(transform, collision);
            CollisionSound sound = GetComponent<CollisionSound>();
            if (sound != null) sound.DoEffect(transform, collision, impact);
            DoScreenShake(impact);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoScreenShake(float amount) { screenShakes++; }
    }

    /// <summary>Something a weapon does to what it hits.</summary>
    public abstract class CollisionWeaponEffect : MonoBehaviour
    {
        public abstract void DoEffect(Transform hitTransform, Collision collision);
    }

    /// <summary>Spawns an object (an explosion, an effect) where the weapon hits.</summary>
    public class MeleeWeaponSpawn : CollisionWeaponEffect
    {
        public GameObject objectToSpawn;
        public UnityEvent spawnEvent = new UnityEvent();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoEffect(Transform hitTransform, Collision collision)
        {
            if (objectToSpawn == null) return;
            Vector3 point = collision.contactCount > 0 ? collision.GetContact(0).point : hitTransform.position;
            GameObject spawned = UnityEngine.Object.Instantiate(objectToSpawn, point, hitTransform.rotation);
            Unit owner = GetComponentInParent<Unit>();
            if (owner != null) TeamHolder.AddTeamHolder(spawned, owner, owner.GetComponent<TeamHolder>());
            spawnEvent.Invoke();
        }
    }

    /// <summary>Raises an event a moment after the weapon hits.</summary>
    public class MeleeWeaponEvent : CollisionWeaponEffect
    {
        public float delay;
        public UnityEvent hitEvent = new UnityEvent();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void DoEffect(Transform hitTransform, Collision collision) { StartCoroutine(DoEvent()); }

        private IEnumerator DoEvent()
        {
            if (delay > 0f) yield return new WaitForSeconds(delay);
            hitEvent.Invoke();
        }
    }

    /// <summary>The sound a weapon makes when it hits.</summary>
    public class CollisionSound : MonoBehaviour
    {
        public string soundRef = "Weapon Hit";
        public int played;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoEffect(Transform hitTransform, Collision collision, float impact) { played++; }
    }

    public static class WilhelmPhysicsFunctions
    {
        /// <summary>Adds a force, scaled down for bodies lighter than minWeight.</summary>
        public static void AddForceWithMinWeight(Rigidbody rig, Vector3 force, ForceMode mode, float minWeight)
        {
            if (rig == null) return;
            float scale = minWeight > rig.mass && minWeight > 0f ? rig.mass / minWeight : 1f;
            rig.AddForce(force * scale, mode);
        }
    }

    /// <summary>A weapon's level: damage multiplier and team filter.</summary>
    public class Level : MonoBehaviour { public float levelMultiplier = 1f; public bool ignoreTeam; }
    /// <summary>Counts up while a weapon part is active.</summary>
    public class Counter : MonoBehaviour { public float counter; private void Update() { counter += Time.deltaTime; } }
    public class Armor : MonoBehaviour { public float projectileHitForceMultiplier = 1f; }
    public class DamageMultiplier : MonoBehaviour { public float multiplier = 1f; }

    public class WeaponItem : CharacterItem { public PropItemData PropData = new PropItemData(); }

    public class PropItem : CharacterItem
    {
        [SerializeField] private DatabaseEntity m_entity;
        [SerializeField] private PropItemData m_propData = new PropItemData();
        public bool visible = true;
        public void SetVisibility(bool show, bool includeWeapons)
        {
            visible = show;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.enabled = show;
        }
    }
}

/// <summary>Makes a shield's mesh wobble after a hit.</summary>
public class ShieldWobble : MonoBehaviour
{
    [SerializeField] private Renderer shield;
    public float wobble;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        wobble = Mathf.Max(0f, wobble - Time.deltaTime);
        shield.transform.localRotation = Quaternion.Euler(0f, wobble * 10f, 0f);
    }
}
