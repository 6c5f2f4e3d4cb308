/*
 * Registers two gear items into the optional gear pool, retrying at most once every five seconds
 * of unscaled time until both keys are stored. Each item is a new GameObject carrying a PropItem
 * whose entity and prop data are set by reflection, a custom category tag, and the given behaviour
 * component. The pool's Add returns the stored object, and the local object is destroyed whenever
 * registration throws or the pool kept a different object.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Landfall.TABS;

/// <summary>
/// Registers two equippable gear items through TABS' own item pipeline
/// (OptionalGearApi.Pool + Add). Each carries a behaviour component of its own.
/// </summary>
public static class ForceGearItems
{
    /// <summary>
    /// Keys already stored; once both are in, RegisterAll returns at once.
    /// </summary>
    static readonly HashSet<string> registered = new HashSet<string>(StringComparer.Ordinal);
    static float nextAttempt;

    public static void RegisterAll()
    {
        if (registered.Count == 2 || Time.unscaledTime < nextAttempt)
            return;
        // The next attempt time is set before trying, so a failing or null pool also waits five
        // seconds; a failure at time 10 retries no sooner than 15.
        nextAttempt = Time.unscaledTime + 5.0f;

        object pool;
        try { pool = OptionalGearApi.Pool(); }
        catch (Exception ex) { AlroTec.AcNodeFixes.Warn("Optional gear pool", ex); return; }
        if (pool == null)
            return;

        Register(pool, "GearThorAxeDamage", "Thor Axe Damage Gear", typeof(SmartThorAxeDamageSetBehaviour));
        Register(pool, "GearHarpBowDamage", "Harp Bow Damage Gear", typeof(SmartHarpBowDamageSetBehaviour));
    }

    static void Register(object pool, string key, string title, Type behavior)
    {
        if (registered.Contains(key))
            return;
        GameObject item = null;
        try
        {
            item = CreateGearItem(key, title, behavior);
            SetCategoryTag(item, "HiddenUnits Gears");
            GameObject stored = OptionalGearApi.Add(pool, key, item);
            if (stored == null)
                throw new InvalidOperationException("Optional item pool returned no object.");
            registered.Add(key);
            // The pool kept this very object, so the reference is cleared to keep the finally
            // block from destroying it.
            if (ReferenceEquals(stored, item))
                item = null;
        }
        catch (Exception ex) { AlroTec.AcNodeFixes.Warn("Optional gear " + key, ex); }
        finally
        {
            // Reached when creation or Add threw, or the pool stored a copy instead.
            if (item != null)
                UnityEngine.Object.Destroy(item);
        }
    }

    static GameObject CreateGearItem(string itemName, string displayName, Type compType)
    {
        GameObject item = new GameObject(itemName);
        var entity = new DatabaseEntity(Landfall.TABS.Workshop.WorkshopContentType.Misc);
        entity.Name = displayName;
        PropItem prop = item.AddComponent<PropItem>();
        SetField(prop, "m_entity", entity);
        prop.tags = new List<CharacterItem.Tag>();
        var propData = new PropItemData();
        propData.m_positionOffset = Vector3.zero;
        propData.m_scale = Vector3.one;
        SetField(prop, "m_propData", propData);
        item.AddComponent(compType);
        return item;
    }

    /// <summary>
    /// Sets an instance member by name, public or not, trying a field first and then a property; if
    /// neither exists nothing happens.
    /// </summary>
    static void SetField(object target, string name, object value)
    {
        Type t = target.GetType();
        FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (f != null) { f.SetValue(target, value); return; }
        PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (p != null) p.SetValue(target, value, null);
    }

    // Adds a custom category tag to the item's tag list. The value is the
    // category plus a numeric suffix that no existing tag on the item uses yet.
    static void SetCategoryTag(GameObject item, string category)
    {
        if (item == null)
            return;
        CharacterItem ci = item.GetComponentInChildren<CharacterItem>();
        if (ci == null)
            return;
        if (ci.tags == null)
            ci.tags = new List<CharacterItem.Tag>();
        // The suffix starts at 1 and rises past taken values, so an item with no tags gets
        // "HiddenUnits Gears_1" and one already holding _1 gets _2.
        int uniqueSuffix = 0;
        string categoryValue = "";
        do
        {
            uniqueSuffix++;
            categoryValue = category + "_" + uniqueSuffix;
        } while (ci.tags.Exists(tag => tag.value == categoryValue) && uniqueSuffix < 999999);
        CharacterItem.Tag entry = default(CharacterItem.Tag);
        entry.tagType = CharacterItem.TagType.Custom;
        entry.value = categoryValue;
        ci.tags.Add(entry);
    }
}
