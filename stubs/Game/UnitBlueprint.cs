// Stand-in of the game's unit blueprint: the recipe of a unit (base body, weapons, props, children)
// and the item data that goes with it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace Landfall.TABS
{
    [Serializable]
    public struct DatabaseID : IEquatable<DatabaseID>
    {
        public int m_modID;
        public int m_ID;
        public DatabaseID(int modID, int id) { m_modID = modID; m_ID = id; }
        public bool IsValid() { return m_ID != 0; }
        public bool Equals(DatabaseID o) { return m_modID == o.m_modID && m_ID == o.m_ID; }
        public override bool Equals(object o) { return o is DatabaseID d && Equals(d); }
        public override int GetHashCode() { return m_modID * 397 ^ m_ID; }
        public static bool operator ==(DatabaseID a, DatabaseID b) { return a.Equals(b); }
        public static bool operator !=(DatabaseID a, DatabaseID b) { return !a.Equals(b); }
        public override string ToString() { return m_modID + ":" + m_ID; }
    }

    [Serializable]
    public class PropItemData
    {
        public Vector3 m_positionOffset;
        public Quaternion m_rotationOffset = Quaternion.identity;
        public Vector3 m_scale = Vector3.one;
        public int m_equippedColor;
    }

    /// <summary>Identity of a database entry (unit, ability, prop): its GUID and display name.</summary>
    public class Entity
    {
        public DatabaseID GUID;
        public string Name = "";
    }

    public class DatabaseEntity : Entity
    {
        public WorkshopContentType ContentType;
        public DatabaseEntity() { }
        public DatabaseEntity(WorkshopContentType contentType) { ContentType = contentType; }
    }

    public class CharacterItem : MonoBehaviour
    {
        public enum UnitBaseRestrictions { None = 0, Humanoid = 1, Animal = 2, All = 3 }
        public enum TagType { Category, Custom }
        [Serializable]
        public struct Tag { public TagType tagType; public string value; }
        public List<Tag> tags = new List<Tag>();
        public string Name = "";
    }

    /// <summary>A unit recipe: the base body, the weapons in each hand, the props and the objects spawned as its children.</summary>
    public class UnitBlueprint : ScriptableObject
    {
        public string Name = "Unit";
        public GameObject UnitBase;
        public GameObject RightWeapon;
        public GameObject LeftWeapon;
        public GameObject[] m_props_primary;
        public DatabaseID[] m_propDatabaseIds;
        public PropItemData[] m_propData = new PropItemData[0];
        public GameObject[] objectsToSpawnAsChildren = new GameObject[0];
        public bool useCustomCost;
        public int customCost;
        public int baseCost = 100;
        public float health = 100f;
        public float sizeMultiplier = 1f;
        public float massMultiplier = 1f;
        public float movementSpeedMuiltiplier = 1f;
        public float damageMultiplier = 1f;
        public float attackSpeedMultiplier = 1f;
        public float rangeMultiplier = 1f;
        public bool holdinigWithTwoHands;
        public UnitBlueprint customRider;
        public bool hasCustomRider;
        public DatabaseEntity Entity = new DatabaseEntity();

        public GameObject[] m_props
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (m_props_primary != null) return m_props_primary;
                var list = new List<GameObject>();
                foreach (DatabaseID id in m_propDatabaseIds) { GameObject p = ContentDatabase.Instance().GetProp(id); if (p != null) list.Add(p); }
                return list.ToArray();
            }
            set { m_props_primary = value; }
        }

        public void SetNoCustomRider() { customRider = null; hasCustomRider = false; }

        public uint GetUnitCost(bool includeRider = true)
        {
            if (useCustomCost) return (uint)Math.Max(0, customCost);
            uint cost = (uint)Math.Max(0, baseCost);
            if (includeRider && hasCustomRider && customRider != null && customRider != this) cost += customRider.GetUnitCost(false);
            return cost;
        }

        public GameObject[] Spawn(Vector3 position, Quaternion rotation, Team team, float healthMultiplier = 1f, Transform parent = null)
        {
            Unit unit;
            GameObject root = SpawnUnit(position, rotation, team, healthMultiplier, parent, out unit);
            return root != null ? new[] { root } : new GameObject[0];
        }

        public void Spawn(Vector3 position, Quaternion rotation, Team team, out Unit unit)
        {
            SpawnUnit(position, rotation, team, 1f, null, out unit);
        }

        /// <summary>Builds the unit from its base, puts it in the active scene, arms it and applies the multipliers.</summary>
        private GameObject SpawnUnit(Vector3 position, Quaternion rotation, Team team, float healthMultiplier, Transform parent, out Unit unit)
        {
            unit = null;
            if (UnitBase == null) return null;
            GameObject root = UnityEngine.Object.Instantiate(UnitBase, position, rotation, parent);
            root.name = Name;
            root.transform.localScale = Vector3.one * sizeMultiplier;
            unit = root.GetComponent<Unit>();
            if (unit == null) return root;
            unit.Team = team;
            unit.unitBlueprint = this;
            DataHandler data = unit.data;
            data.maxHealth = data.health = health * healthMultiplier;
            foreach (Rigidbody r in root.GetComponentsInChildren<Rigidbody>(true)) r.mass *= massMultiplier;
            RigidbodyHolder holder = root.GetComponent<RigidbodyHolder>();
            if (holder != null) holder.massMultiplier = massMultiplier;
            MovementHandler movement = root.GetComponent<MovementHandler>();
            if (movement != null) movement.multiplier = movementSpeedMuiltiplier;
            foreach (TeamHolder t in root.GetComponentsInChildren<TeamHolder>(true)) { t.team = team; t.spawner = root; }
            var spawned = new List<GameObject> { root };
            global::Weapon right = RightWeapon != null ? SetWeapon(unit, team, RightWeapon, PropOf(RightWeapon), HoldingHandler.HandType.righthand, rotation, spawned, true) : null;
            global::Weapon left = LeftWeapon != null && !holdinigWithTwoHands ? SetWeapon(unit, team, LeftWeapon, PropOf(LeftWeapon), HoldingHandler.HandType.lefthand, rotation, spawned, true) : null;
            if (holdinigWithTwoHands && right != null) unit.holdingHandler.leftHandActivity = HoldingHandler.HandActivity.HoldingRightObject;
            WeaponHandler weapons = data.weaponHandler;
            if (weapons != null && weapons.rightWeapon == null && weapons.leftWeapon == null) weapons.UseHands();
            float range = 0f, lowest = float.MaxValue;
            foreach (global::Weapon w in new[] { weapons != null ? weapons.rightWeapon : null, weapons != null ? weapons.leftWeapon : null })
            {
                if (w == null) continue;
                w.maxRange *= rangeMultiplier;
                w.internalCooldown /= Mathf.Max(0.01f, attackSpeedMultiplier);
                w.levelMultiplier *= damageMultiplier;
                range = Mathf.Max(range, w.maxRange);
                lowest = Mathf.Min(lowest, w.GetLowestAttackTimeOfWeapons());
            }
            unit.m_AttackDistance = range;
            unit.m_PreferedDistance = Mathf.Max(0f, range - 0.3f);
            unit.lowestAttackTimeOfWeapons = lowest == float.MaxValue ? 1f : lowest;
            GameObject[] props = m_props;
            for (int i = 0; props != null && i < props.Length; i++)
            {
                if (props[i] == null) continue;
                PropItemData pd = m_propData != null && i < m_propData.Length ? m_propData[i] : null;
                Transform at = data.torso != null ? data.torso : root.transform;
                GameObject prop = UnityEngine.Object.Instantiate(props[i], at, false);
                if (pd != null) { prop.transform.localPosition = pd.m_positionOffset; prop.transform.localRotation = pd.m_rotationOffset; prop.transform.localScale = pd.m_scale; }
                spawned.Add(prop);
            }
            foreach (GameObject child in objectsToSpawnAsChildren)
                if (child != null) spawned.Add(UnityEngine.Object.Instantiate(child, root.transform.position, root.transform.rotation, root.transform));
            unit.spawnedObjects = spawned.ToArray();
            return root;
        }

        private static PropItemData PropOf(GameObject item)
        {
            WeaponItem w = item.GetComponent<WeaponItem>();
            return w != null ? w.PropData : null;
        }

        /// <summary>Makes the weapon from the prefab, puts it in the unit's hand and registers it with the unit's weapon handler.</summary>
        public global::Weapon SetWeapon(Unit unit, Team team, GameObject weaponPrefab, PropItemData propData, HoldingHandler.HandType hand, Quaternion rotation, List<GameObject> spawnedObjects, bool setWeaponHandler)
        {
            DataHandler data = unit.data;
            GameObject go = UnityEngine.Object.Instantiate(weaponPrefab, unit.transform.position, rotation);
            go.name = weaponPrefab.name;
            global::Weapon weapon = go.GetComponent<global::Weapon>();
            Holdable holdable = go.GetComponent<Holdable>();
            if (weapon != null) weapon.connectedData = data;
            if (holdable != null) unit.holdingHandler.StartHolding(holdable, hand);
            else go.transform.SetParent(hand == HoldingHandler.HandType.righthand ? data.rightHand : data.leftHand, false);
            if (propData != null) { go.transform.localPosition = propData.m_positionOffset; go.transform.localRotation = propData.m_rotationOffset; }
            TeamHolder teamHolder = go.GetComponent<TeamHolder>();
            if (teamHolder != null) { teamHolder.team = team; teamHolder.spawner = unit.gameObject; }
            if (setWeaponHandler && weapon != null && data.weaponHandler != null) data.weaponHandler.SetWeapon(weapon, hand);
            if (spawnedObjects != null) spawnedObjects.Add(go);
            return weapon;
        }
    }
}
