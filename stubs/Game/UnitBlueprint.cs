// Stand-in of the game's unit blueprint: the recipe of a unit (base body, weapons, props, children)
// and the item data that goes with it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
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
        public UnitBlueprint customRider;
        public bool hasCustomRider;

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
    }
}
