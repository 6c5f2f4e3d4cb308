/*
 * Tracks the damage units take through a Harmony prefix on HealthHandler.TakeDamage and exposes it
 * as three visual-scripting nodes. Each unit gets its own Entry records in DamageBus, holding a
 * running total and a window bounded by seconds and/or hit count. The prefix adds each hit to
 * them, and coroutines started by the trigger nodes poll every frame, publish the window sum into
 * the node's value pool and reset the window. The limiter entry also clamps each hit to whatever
 * is left of its cap and sets pendingTrigger so its coroutine fires the output. Entries only
 * accumulate once RegisterAllHooks has patched TakeDamage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using TMPro;
using HarmonyLib;
using IDK;
using IDK.Node_Related_Scripts;
using IDK.NodeScripts;
using Landfall.TABS;

/// Total damage recorded inside a time or hit-count window, and a damage limiter.

public static class DamageBus
{
    /// <summary>
    /// One window of per-unit state, shared by record (gd) and limiter (dl) entries; cap and
    /// capMode matter only for limiters, and a limitSeconds or limitHits of 0 disables that bound.
    /// </summary>
    public class Entry
    {
        /// <summary>
        /// Time.time at which the current window began, compared against limitSeconds.
        /// </summary>
        public float windowStart;
        public float accumulated;
        public int hitCount;
        public float limitSeconds;
        public int limitHits;
        public bool isLimiter;
        public float cap;
        public int capMode; // 0 fixed,1 percent current,2 percent max
        /// <summary>
        /// Set by the prefix when a hit was clamped; the limiter loop consumes it on its next
        /// frame, and ResetWindow also clears it.
        /// </summary>
        public bool pendingTrigger;
        /// <summary>
        /// True while a WindowLoop owns this entry; for record entries it stops the prefix from
        /// resetting an expired window before the loop has published it.
        /// </summary>
        public bool coroutineActive;
    }
    /// <summary>
    /// Keyed by the damaged unit; a unit with no entry in a dictionary is ignored by that part of
    /// the prefix.
    /// </summary>
    public static Dictionary<Unit, Entry> gdEntries = new Dictionary<Unit, Entry>();
    public static Dictionary<Unit, Entry> dlEntries = new Dictionary<Unit, Entry>();

    /// <summary>
    /// The window ends when either enabled bound is reached, for example limitSeconds 2 with
    /// windowStart 10 expires from Time.time 12, and limitHits 3 expires after the third hit; with
    /// both at 0 it never expires, and a null entry counts as not expired.
    /// </summary>
    public static bool WindowExpired(Entry e)
    {
        if (e == null) return false;
        if (e.limitSeconds > 0f && Time.time - e.windowStart >= e.limitSeconds) return true;
        if (e.limitHits > 0 && e.hitCount >= e.limitHits) return true;
        return false;
    }
    /// <summary>
    /// Starts a new window at the current time; the limiter loop checks pendingTrigger before
    /// calling this, so a clamp is reported before the flag is cleared.
    /// </summary>
    public static void ResetWindow(Entry e)
    {
        if (e == null) return;
        e.accumulated = 0f;
        e.hitCount = 0;
        e.windowStart = Time.time;
        e.pendingTrigger = false;
    }
}

/// <summary>
/// Trigger node that, whenever its unit's window expires, writes the window's damage total into its
/// value pool and fires output 0.
/// </summary>
public class GetDamageNode : ITriggerNode
{
    /// <summary>
    /// Creates or refreshes the record entry, then starts the polling loop; nothing happens without
    /// a runner.
    /// </summary>
    public override void StartFrame(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
    {
        if (nodeRunner == null) return;
        Ensure(unit, fields);
        nodeRunner.StartCoroutine(WindowLoop(savedNode, unit, fields, nodeRunner));
    }
    public override void EveryFrame(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
    {
    }

    /// <summary>
    /// Gets or creates the record entry and re-reads field 0 (seconds) and field 1 (hits) on every
    /// call, so edits apply at the next check; missing or unparsable fields give 0, and a hit count
    /// like 2.7 truncates to 2.
    /// </summary>
    static DamageBus.Entry Ensure(Unit unit, string[] fields)
    {
        if (unit == null || unit.data == null) return null;
        DamageBus.Entry entry;
        if (!DamageBus.gdEntries.TryGetValue(unit, out entry))
        {
            entry = new DamageBus.Entry(); entry.isLimiter = false; entry.windowStart = Time.time;
            DamageBus.gdEntries[unit] = entry;
        }
        entry.limitSeconds = DamageNodes.FNum(fields, 0, 0f);
        entry.limitHits = (int)DamageNodes.FNum(fields, 1, 0f);
        return entry;
    }

    /// <summary>
    /// Polls once per frame and marks the entry active so the prefix keeps adding to an expired
    /// window instead of resetting it, leaving the total intact until this loop reads it.
    /// </summary>
    IEnumerator WindowLoop(SavedNode savedNode, Unit unit, string[] fields, NodeRunner nodeRunner)
    {
        DamageBus.Entry entry = Ensure(unit, fields);
        if (entry == null) yield break;
        entry.coroutineActive = true;
        try
        {
            while (unit != null && unit.data != null && savedNode != null && nodeRunner != null)
            {
                // Waits a frame before every check, so nothing is published in the frame the node
                // starts.
                yield return null;
            if (unit == null || savedNode == null || nodeRunner == null)
                yield break;
            // Re-reading the entry picks up field edits and ends the loop once the unit's data is
            // gone.
            entry = Ensure(unit, fields);
            if (entry == null) yield break;
            if (DamageBus.WindowExpired(entry))
            {
                // Read before ResetWindow, which zeroes accumulated.
                float sum = entry.accumulated;
                DamageBus.ResetWindow(entry);
                // The pool is emptied first so it holds only the latest window's total as a single
                // value.
                ValuePool pool = savedNode.GetValuePool(unit);
                if (pool != null)
                {
                    pool.ClearValues();
                    pool.AddValue(new Variable { value = sum });
                }
                // Fired after the pool is updated, so connected nodes read the new total.
                nodeRunner.StartCoroutine(Utility.TriggerConnection(savedNode, nodeRunner, 0));
            }
            }
        }
        finally { if (entry != null) entry.coroutineActive = false; }
    }
}

/// <summary>
/// Reads the unit's live record total without waiting for the window to end; a unit with no record
/// entry reads 0, and the pool always holds exactly one value.
/// </summary>
public class GetDamageValueNode : IValueNode
{
    /// <summary>
    /// GetValuePool forwards to GetDynamicValue, so both paths build a fresh pool on each call.
    /// </summary>
    public override bool IsDynamic() { return true; }

    public override ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields)
    {
        return GetDynamicValue(savedNode, unit, connections, fields);
    }

    public override ValuePool GetDynamicValue(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields)
    {
        ValuePool pool = new ValuePool();
        float sum = 0f;
        DamageBus.Entry e;
        if (unit != null && DamageBus.gdEntries.TryGetValue(unit, out e))
        {
            // An expired window reads as 0 instead of the stale total; the record node resets it.
            if (DamageBus.WindowExpired(e)) sum = 0f;
            else sum = e.accumulated;
        }
        pool.AddValue(new Variable { value = sum });
        return pool;
    }
}

public class DamageLimiterNode : ITriggerNode
{
    /// <summary>
    /// coroutineActive is set before StartCoroutine, so a later StartFrame on the same unit sees it
    /// and does not start a second loop.
    /// </summary>
    public override void StartFrame(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
    {
        if (nodeRunner == null) return;
        Ensure(unit, fields);
        DamageBus.Entry e;
        if (unit != null && DamageBus.dlEntries.TryGetValue(unit, out e) && !e.coroutineActive)
        {
            e.coroutineActive = true;
            nodeRunner.StartCoroutine(WindowLoop(savedNode, unit, fields, nodeRunner));
        }
    }
    public override void EveryFrame(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
    {
    }

    /// <summary>
    /// Field 0 is the cap, field 1 the mode label matched by prefix against the dropdown options,
    /// field 2 seconds and field 3 hits; a missing or unknown mode falls back to fixed, and "% of
    /// max health" gives capMode 2.
    /// </summary>
    static DamageBus.Entry Ensure(Unit unit, string[] fields)
    {
        if (unit == null || unit.data == null) return null;
        DamageBus.Entry entry;
        if (!DamageBus.dlEntries.TryGetValue(unit, out entry))
        {
            entry = new DamageBus.Entry(); entry.isLimiter = true; entry.windowStart = Time.time;
            DamageBus.dlEntries[unit] = entry;
        }
        entry.cap = DamageNodes.FNum(fields, 0, 0f);
        string mode = DamageNodes.FGet(fields, 1, "Fixed (absolute)");
        if (mode != null && mode.StartsWith("% of current")) entry.capMode = 1;
        else if (mode != null && mode.StartsWith("% of max")) entry.capMode = 2;
        else entry.capMode = 0;
        entry.limitSeconds = DamageNodes.FNum(fields, 2, 0f);
        entry.limitHits = (int)DamageNodes.FNum(fields, 3, 0f);
        return entry;
    }

    /// <summary>
    /// Unlike the record node, output 0 fires when a hit was clamped, not when the window ends;
    /// expiry only publishes the total and resets. coroutineActive is already set by StartFrame.
    /// </summary>
    IEnumerator WindowLoop(SavedNode savedNode, Unit unit, string[] fields, NodeRunner nodeRunner)
    {
        DamageBus.Entry entry = Ensure(unit, fields);
        if (entry == null) { yield break; }
        try
        {
            while (unit != null && unit.data != null && savedNode != null && nodeRunner != null)
            {
                yield return null;
            if (unit == null || savedNode == null || nodeRunner == null)
                yield break;
            entry = Ensure(unit, fields);
            if (entry == null) yield break;
            // Fire trigger if limiter capped a hit
            if (entry.pendingTrigger)
            {
                // Cleared before firing, so several clamped hits between two frames give one
                // trigger.
                entry.pendingTrigger = false;
                nodeRunner.StartCoroutine(Utility.TriggerConnection(savedNode, nodeRunner, 0));
            }
            if (DamageBus.WindowExpired(entry))
            {
                // Publishes the capped window total to the pool; no trigger fires here.
                float sum = entry.accumulated;
                DamageBus.ResetWindow(entry);
                ValuePool pool = savedNode.GetValuePool(unit);
                if (pool != null)
                {
                    pool.ClearValues();
                    pool.AddValue(new Variable { value = sum });
                }
            }
            }
        }
        finally { if (entry != null) entry.coroutineActive = false; }
    }
}

public static class DamageLimitPatch
{
    /// <summary>
    /// Patches the four-argument TakeDamage overload, then registers OnHitGuard even if that
    /// overload was not found; any exception is logged rather than thrown, which also skips
    /// OnHitGuard.
    /// </summary>
    public static void RegisterAllHooks()
    {
        try
        {
            var harmony = new Harmony("qwen.torlelin.extras.integrated-force.damage");
            var takeDamage = AccessTools.Method(typeof(HealthHandler), nameof(HealthHandler.TakeDamage),
                new Type[] { typeof(float), typeof(Vector3), typeof(Unit), typeof(DamageType) });
            if (takeDamage != null)
            {
                var prefix = typeof(DamageLimitPatch).GetMethod(nameof(Prefix), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                if (prefix != null) { harmony.Patch(takeDamage, prefix: new HarmonyMethod(prefix)); Debug.Log("[AlroTec] damage tracking hook registered"); }
            }
            else { Debug.Log("[AlroTec] TakeDamage method not found."); }
            OnHitGuard.Register();
                }
        catch (Exception e) { Debug.Log("[AlroTec-Damage] hook failed: " + e.Message); }
    }

    /// <summary>
    /// Always returns true so TakeDamage runs with the possibly reduced damage passed back by ref.
    /// The limiter runs first, so record totals see clamped damage: cap 100, accumulated 80, hit 50
    /// gives remain 20, damage 20, pendingTrigger set and accumulated 100; a next hit of 10 becomes
    /// 0.
    /// </summary>
    public static bool Prefix(HealthHandler __instance, ref float damage, Unit damager)
    {
        try
        {
            // Non-positive hits return early and add neither damage nor a hit count.
            if (__instance == null || damage <= 0f) return true;
            // The Unit is found on the health handler's object or a parent.
            Unit hitUnit = __instance.GetComponentInParent<Unit>();
            if (hitUnit == null) return true;

            DamageBus.Entry e;
            // Damage limiter
            if (DamageBus.dlEntries.TryGetValue(hitUnit, out e))
            {
                // The limiter opens its new window at the first hit after expiry, so the cap
                // applies to fresh totals at once.
                if (DamageBus.WindowExpired(e)) DamageBus.ResetWindow(e);
                float rawCap = ResolveCap(e, hitUnit);
                // A negative cap counts as 0 and blocks every hit.
                float cap = rawCap < 0f ? 0f : rawCap;
                float remain = cap - e.accumulated;
                if (remain < 0f) remain = 0f;
                if (damage > remain) { damage = remain; e.pendingTrigger = true; }
                e.accumulated += damage;
                e.hitCount += 1;
            }
            // Total damage
            if (DamageBus.gdEntries.TryGetValue(hitUnit, out e))
            {
                // A record entry resets here only when no loop is running to publish it.
                if (DamageBus.WindowExpired(e) && !e.coroutineActive) DamageBus.ResetWindow(e);
                e.accumulated += damage; e.hitCount += 1;
            }
        }
        catch (Exception x) { Debug.Log("[AlroTec-Damage] Prefix error: " + x.Message); }
        return true;
    }

    /// <summary>
    /// Mode 1 takes a percent of current health, read at each hit and floored at 0, so cap 10 at
    /// 300 health gives 30; mode 2 takes a percent of max health, 10 of 500 giving 50; mode 0
    /// returns cap as is.
    /// </summary>
    private static float ResolveCap(DamageBus.Entry e, Unit unit)
    {
        if (e.capMode == 1)
        {
            float cur = unit.data.health;
            if (cur < 0f) cur = 0f;
            return cur * e.cap / 100f;
        }
        if (e.capMode == 2)
        {
            return unit.data.maxHealth * e.cap / 100f;
        }
        return e.cap;
    }
}

public static class DamageNodes
{
    /// <summary>
    /// Parses with the invariant culture, so "1.5" works on any locale; NaN, infinity, empty,
    /// missing or unparsable fields give the fallback.
    /// </summary>
    public static float FNum(string[] fields, int index, float fallback)
    {
        if (fields == null || index < 0 || index >= fields.Length) return fallback;
        string s = fields[index];
        if (string.IsNullOrEmpty(s)) return fallback;
        float v;
        if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            return float.IsNaN(v) || float.IsInfinity(v) ? fallback : v;
        return fallback;
    }
    /// <summary>
    /// Missing or empty fields give the fallback.
    /// </summary>
    public static string FGet(string[] fields, int index, string fallback)
    {
        if (fields == null || index < 0 || index >= fields.Length) return fallback;
        string s = fields[index];
        return string.IsNullOrEmpty(s) ? fallback : s;
    }
    /// <summary>
    /// Adds only keys not already present, so repeated calls leave existing blueprints alone.
    /// </summary>
    public static void TryRegisterAll(System.Collections.Generic.Dictionary<string, IDK.NodeBlueprint> db)
    {
        if (db == null) return;
        if (!db.ContainsKey("GET_DAMAGE")) RegisterGetDamage(db);
        if (!db.ContainsKey("GET_DAMAGE_VALUE")) RegisterGetDamageValue(db);
        if (!db.ContainsKey("DAMAGE_LIMITER")) RegisterDamageLimiter(db);
    }
    private static void RegisterGetDamage(System.Collections.Generic.Dictionary<string, IDK.NodeBlueprint> db)
    {
        var fields = new List<IDK.NodeBlueprint.Field>();
        fields.Add(NumField("Period (s)"));
        fields.Add(NumField("Hits"));
        Add(db, "GET_DAMAGE", "Get damage (record)", "Triggers", Color.cyan,
            Conn(new IDK.NodeBlueprint.ConnectionType[] { IDK.NodeBlueprint.ConnectionType.OUTPUT_TRIGGER, IDK.NodeBlueprint.ConnectionType.OUTPUT }),
            fields, typeof(GetDamageNode));
    }
    private static void RegisterGetDamageValue(System.Collections.Generic.Dictionary<string, IDK.NodeBlueprint> db)
    {
        var fields = new List<IDK.NodeBlueprint.Field>();
        Add(db, "GET_DAMAGE_VALUE", "Get damage value", "Values", new Color(0.6f, 0.9f, 1f),
            Conn(new IDK.NodeBlueprint.ConnectionType[] { IDK.NodeBlueprint.ConnectionType.OUTPUT }),
            fields, typeof(GetDamageValueNode));
    }
    private static void RegisterDamageLimiter(System.Collections.Generic.Dictionary<string, IDK.NodeBlueprint> db)
    {
        var fields = new List<IDK.NodeBlueprint.Field>();
        fields.Add(NumField("Limit"));
        // These labels must keep the prefixes that DamageLimiterNode.Ensure matches, or the mode
        // falls back to fixed.
        fields.Add(DropField("Limit mode", new string[] { "Fixed (absolute)", "% of current health", "% of max health" }));
        fields.Add(NumField("Period (s)"));
        fields.Add(NumField("Hits"));
        Add(db, "DAMAGE_LIMITER", "Damage limiter", "Unit Tools", new Color(1f, 0.3f, 0.3f),
            Conn(new IDK.NodeBlueprint.ConnectionType[] { IDK.NodeBlueprint.ConnectionType.OUTPUT_TRIGGER, IDK.NodeBlueprint.ConnectionType.OUTPUT }),
            fields, typeof(DamageLimiterNode));
    }
    /// <summary>
    /// Builds a blueprint asset, stores it under its key and marks it DontDestroyOnLoad so it
    /// survives scene loads; nodeFunction names the node class that runs it.
    /// </summary>
    private static void Add(System.Collections.Generic.Dictionary<string, IDK.NodeBlueprint> db, string key,
        string displayName, string tab, Color color, System.Collections.Generic.List<IDK.NodeBlueprint.ConnectionType> connections,
        System.Collections.Generic.List<IDK.NodeBlueprint.Field> fields, Type nodeFunction)
    {
        var bp = ScriptableObject.CreateInstance<IDK.NodeBlueprint>();
        bp.key = key;
        bp.Name = displayName;
        bp.name = displayName;
        bp.tab = tab;
        bp.type = (IDK.NodeBlueprint.Type)1;
        bp.color = color;
        bp.connections = connections;
        bp.fields = fields;
        bp.LongField = false;
        bp.nodeFunction = nodeFunction;
        db[key] = bp;
        UnityEngine.Object.DontDestroyOnLoad(bp);
    }
    private static System.Collections.Generic.List<IDK.NodeBlueprint.ConnectionType> Conn(IDK.NodeBlueprint.ConnectionType[] types)
    {
        return new System.Collections.Generic.List<IDK.NodeBlueprint.ConnectionType>(types);
    }
    /// <summary>
    /// Numeric field with decimal input, read by FNum.
    /// </summary>
    private static IDK.NodeBlueprint.Field NumField(string name)
    {
        return new IDK.NodeBlueprint.Field() { name = name, isDropdown = false,
            fieldType = IDK.NodeBlueprint.Field.FieldType.Input, contentType = TMP_InputField.ContentType.DecimalNumber };
    }
    /// <summary>
    /// Dropdown field whose chosen label is read by FGet.
    /// </summary>
    private static IDK.NodeBlueprint.Field DropField(string name, string[] options)
    {
        return new IDK.NodeBlueprint.Field() { name = name, isDropdown = true,
            fieldType = IDK.NodeBlueprint.Field.FieldType.Input, contentType = TMP_InputField.ContentType.Standard, dropDowns = options };
    }
}
