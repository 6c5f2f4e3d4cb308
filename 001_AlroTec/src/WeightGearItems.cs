/*
 * Adds two damage gear items, Thor Axe and Harp Bow, to an optional gear pool reached through
 * OptionalGearApi. RegisterAll tries at most once per 5 s of unscaled time and stops once both
 * keys are recorded. Register builds a GameObject with a PropItem and the given behaviour, adds a
 * category tag and hands it to the pool. A key is recorded only after the pool returns an object,
 * so a failed item is retried on a later call.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.Workshop;
using TMPro;
using UnityEngine;

public static class WeightGearItems
{
    /// <summary>
    /// Keys the pool has accepted, compared ordinally.
    /// </summary>
    private static readonly HashSet<string> registered = new HashSet<string>(StringComparer.Ordinal);
    private static float nextAttempt;

    public static void RegisterAll()
    {
        // The count of 2 matches the two Register calls below. nextAttempt is set before the pool
        // lookup, so a failed lookup also waits 5 s.
        if (registered.Count == 2 || Time.unscaledTime < nextAttempt) return;
        nextAttempt = Time.unscaledTime + 5f;

        object pool;
        try { pool = OptionalGearApi.Pool(); }
        catch (Exception error) { AlroTec.AcNodeFixes.Warn("Optional gear pool", error); return; }
        if (pool == null) return;

        Register(pool, "GearThorAxeDamage", "Thor Axe Damage Gear", typeof(SmartThorAxeDamageSetBehaviour));
        Register(pool, "GearHarpBowDamage", "Harp Bow Damage Gear", typeof(SmartHarpBowDamageSetBehaviour));
    }

    private static void Register(object pool, string key, string title, Type behavior)
    {
        if (registered.Contains(key)) return;
        GameObject item = null;
        try
        {
            item = CreateGearItem(key, title, behavior);
            SetCategoryTag(item, "HiddenUnits Gears");
            GameObject placed = OptionalGearApi.Add(pool, key, item);
            if (placed == null) throw new InvalidOperationException("Optional item pool returned no object.");
            registered.Add(key);
            // If the pool kept this very object it now owns it, so item is cleared to keep finally
            // from destroying it; in every other outcome the temporary object is destroyed.
            if (placed == item) item = null;
        }
        catch (Exception error) { AlroTec.AcNodeFixes.Warn("Optional gear " + key, error); }
        finally { if (item != null) UnityEngine.Object.Destroy(item); }
    }

    private static GameObject CreateGearItem(string itemName, string displayName, Type compType)
    {
        GameObject go = new GameObject(itemName);
        DatabaseEntity entity = new DatabaseEntity(WorkshopContentType.Gear);
        entity.Name = displayName;
        PropItem propItem = go.AddComponent<PropItem>();
        SetField(propItem, "m_entity", entity);
        propItem.tags = new List<CharacterItem.Tag>();
        PropItemData propItemData = new PropItemData();
        propItemData.m_positionOffset = Vector3.zero;
        propItemData.m_scale = Vector3.one;
        SetField(propItem, "m_propData", propItemData);
        go.AddComponent(compType);
        return go;
    }

    private static void SetField(object target, string name, object value)
    {
        Type type = target.GetType();
        System.Reflection.FieldInfo field = type.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        // Tries an instance field first, then a property, by exact name; if neither exists nothing
        // is set and no error is raised.
        if (field != null) { field.SetValue(target, value); return; }
        System.Reflection.PropertyInfo prop = type.GetProperty(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        if (prop != null) prop.SetValue(target, value, null);
    }

    private static void SetCategoryTag(GameObject item, string category)
    {
        if (item == null) return;
        CharacterItem characterItem = item.GetComponentInChildren<CharacterItem>();
        if (characterItem == null) return;
        if (characterItem.tags == null) characterItem.tags = new List<CharacterItem.Tag>();

        string categoryValue = "";
        // Picks the first unused numbered suffix: with "HiddenUnits Gears_1" already present the
        // new tag is "HiddenUnits Gears_2". The loop stops at 999999 regardless.
        int marker = 0;
        do
        {
            marker++;
            categoryValue = category + "_" + marker.ToString();
        }
        while (characterItem.tags.Exists(tag => tag.value == categoryValue) && marker < 999999);

        CharacterItem.Tag newTag = default(CharacterItem.Tag);
        newTag.tagType = CharacterItem.TagType.Category;
        newTag.value = categoryValue;
        characterItem.tags.Add(newTag);
    }
}
