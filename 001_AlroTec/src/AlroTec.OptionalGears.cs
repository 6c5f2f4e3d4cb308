/*
 * Scales numeric fields of components from gear packages that may only be loaded at runtime, found
 * by type name through reflection. An OptionalWeightGear under a unit rescans its root every 2 s
 * of unscaled time, records each matching component's float or int field values as a baseline, and
 * each frame writes values derived from that baseline and the gear's own localScale and
 * localPosition. When the root changes, old targets get their baseline values back before
 * rebinding. Subclasses supply the type names, field names, an optional filter and the formula.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Runtime compatibility for gear packages that were not present while this
/// script was compiled.
/// </summary>
internal static class OptionalGearApi
{
    /// <summary>
    /// Returns the first match across loaded assemblies, or null.
    /// </summary>
    internal static Type FindType(string name)
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var type = assembly.GetType(name, false);
            if (type != null) return type;
        }
        return null;
    }

    /// <summary>
    /// Reads the static MyPool property, returning null when the type or property is absent.
    /// </summary>
    internal static object Pool()
    {
        var poolType = FindType("SLMA.UPool");
        var prop = poolType == null ? null : poolType.GetProperty("MyPool", BindingFlags.Static | BindingFlags.Public);
        return prop == null ? null : prop.GetValue(null, null);
    }

    /// <summary>
    /// Requires the seven-parameter AddObject returning GameObject and throws otherwise; the
    /// arguments after key and value are fixed.
    /// </summary>
    internal static GameObject Add(object pool, string key, GameObject value)
    {
        var add = pool.GetType().GetMethod("AddObject", new Type[] {
            typeof(string), typeof(GameObject), typeof(bool), typeof(HideFlags), typeof(Sprite), typeof(int), typeof(bool) });
        if (add == null || add.ReturnType != typeof(GameObject))
            throw new MissingMethodException("SLMA.UPool.AddObject compatible signature is unavailable");
        return add.Invoke(pool, new object[] { key, value, true, HideFlags.HideAndDontSave, null, 0, true }) as GameObject;
    }
}

public abstract class OptionalWeightGear : MonoBehaviour
{
    /// <summary>
    /// Fields and Values are parallel arrays; Values hold the figures captured at scan time, so
    /// Apply always works from the baseline instead of compounding.
    /// </summary>
    protected sealed class Binding
    {
        public Component Target;
        public FieldInfo[] Fields;
        public float[] Values;
        public string Kind;
    }

    readonly List<Binding> bindings = new List<Binding>();
    float nextScan;
    Transform lastRoot;

    protected abstract string[] Types { get; }

    protected abstract string[] FieldsFor(string kind);

    protected abstract void Apply(Binding target, Vector3 scale, Vector3 position);

    protected virtual bool Accept(Component target)
    {
        return true;
    }

    /// <summary>
    /// Order per frame: restore and drop bindings if the root changed, rescan when due, then apply
    /// to each binding.
    /// </summary>
    void Update()
    {
        Transform root = transform.root;
        if (root == null) return;
        if (root != lastRoot)
        {
            foreach (Binding b in bindings)
                if (b.Target != null) for (int i = 0; i < b.Fields.Length; i++) Set(b, i, b.Values[i]);
            bindings.Clear();
            lastRoot = root;
            // Forces a scan this frame.
            nextScan = 0f;
        }
        if (Time.unscaledTime >= nextScan)
        {
            nextScan = Time.unscaledTime + 2f;
            Scan(root);
        }
        // Runs backwards so RemoveAt does not skip entries; a binding whose target was destroyed
        // or whose Apply throws is dropped.
        for (int i = bindings.Count - 1; i >= 0; i--)
        {
            Binding target = bindings[i];
            if (target.Target == null) { bindings.RemoveAt(i); continue; }
            try { Apply(target, transform.localScale, transform.localPosition); }
            catch (Exception ex)
            {
                AlroTec.AcNodeFixes.Warn("Optional force gear", ex);
                bindings.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Types not loaded or not Components are skipped; components already bound keep their first
    /// baseline, and a component is bound only if every named field exists as float or int.
    /// </summary>
    void Scan(Transform root)
    {
        string[] names = Types;
        for (int n = 0; n < names.Length; n++)
        {
            Type type = OptionalGearApi.FindType(names[n]);
            if (type == null || !typeof(Component).IsAssignableFrom(type)) continue;
            Component[] components = root.GetComponentsInChildren(type, true);
            for (int c = 0; c < components.Length; c++)
            {
                Component component = components[c];
                if (component == null || !Accept(component) || bindings.Exists(delegate(Binding b) { return b.Target == component; })) continue;
                string[] names2 = FieldsFor(names[n]);
                FieldInfo[] fields = new FieldInfo[names2.Length];
                float[] values = new float[names2.Length];
                bool ok = true;
                for (int i = 0; i < names2.Length; i++)
                {
                    fields[i] = AccessTools.Field(type, names2[i]);
                    if (fields[i] == null || (fields[i].FieldType != typeof(float) && fields[i].FieldType != typeof(int))) { ok = false; break; }
                    values[i] = Convert.ToSingle(fields[i].GetValue(component));
                }
                if (ok) bindings.Add(new Binding { Target = component, Fields = fields, Values = values, Kind = names[n] });
            }
        }
    }

    /// <summary>
    /// NaN or infinite values are ignored, leaving the field as it was; int fields get the value
    /// truncated, so 2.7 becomes 2.
    /// </summary>
    protected static void Set(Binding b, int index, float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value)) return;
        b.Fields[index].SetValue(b.Target, b.Fields[index].FieldType == typeof(int) ? (object)(int)value : value);
    }
}

public sealed class SmartThorAxeDamageSetBehaviour : OptionalWeightGear
{
    protected override string[] Types
    {
        get { return new string[] { "HiddenUnits.HammerBounceRig", "HiddenUnits.ChainUnits" }; }
    }

    protected override string[] FieldsFor(string kind)
    {
        // The kind is told apart by its type-name suffix, and the field order here fixes the
        // indices Apply uses.
        return kind.EndsWith("HammerBounceRig") ? new string[] { "damage", "cooldown", "impactForce" }
            : new string[] { "damage", "chainCount", "chainRadius" };
    }

    /// <summary>
    /// For HammerBounceRig, damage scales by s.x, cooldown by s.z floored at 0.01, and impactForce
    /// adds p.z; for ChainUnits, damage scales by s.y, chainRadius adds p.y, and chainCount adds
    /// p.x rounded and kept non-negative, so 3 with p.x 1.6 becomes 5.
    /// </summary>
    protected override void Apply(Binding b, Vector3 s, Vector3 p)
    {
        if (b.Kind.EndsWith("HammerBounceRig"))
        {
            Set(b, 0, b.Values[0] * s.x);
            Set(b, 1, b.Values[1] * Mathf.Max(s.z, 0.01f));
            Set(b, 2, b.Values[2] + p.z);
        }
        else
        {
            Set(b, 0, b.Values[0] * s.y);
            Set(b, 1, Math.Max(0, (int)Math.Round(b.Values[1] + p.x)));
            Set(b, 2, b.Values[2] + p.y);
        }
    }
}

public sealed class SmartHarpBowDamageSetBehaviour : OptionalWeightGear
{
    protected override string[] Types { get { return new string[] { "HiddenUnits.TriggerCollisionWeapon" }; } }
    protected override string[] FieldsFor(string kind) { return new string[] { "damage", "knockback", "cooldown", "minMassCap" }; }
    /// <summary>
    /// Walks up to 8 ancestors; the nearest with a Weapon decides by whether its name contains
    /// "harp" in any case, and if none is found the component's own name decides.
    /// </summary>
    protected override bool Accept(Component target)
    {
        Transform parent = target.transform;
        for (int i = 0; i < 8 && parent != null; i++, parent = parent.parent)
            if (parent.GetComponent<Weapon>() != null) return parent.name.IndexOf("harp", StringComparison.OrdinalIgnoreCase) >= 0;
        return target.name.IndexOf("harp", StringComparison.OrdinalIgnoreCase) >= 0;
    }
    /// <summary>
    /// Damage scales by s.x, knockback by s.y, cooldown by s.z floored at 0.01, and minMassCap adds
    /// p.x.
    /// </summary>
    protected override void Apply(Binding b, Vector3 s, Vector3 p)
    {
        Set(b, 0, b.Values[0] * s.x);
        Set(b, 1, b.Values[1] * s.y);
        Set(b, 2, b.Values[2] * Mathf.Max(s.z, 0.01f));
        Set(b, 3, b.Values[3] + p.x);
    }
}
