/*
 * Holds the helpers and bookkeeping behind scoped Mark nodes. NodeToolX turns node settings into a
 * scope string, a key and a list of target objects. MarkAddress joins scope, key and an integer
 * target into one dictionary key. MarkLedger keeps a MarkRecord per address with stacks, lifetime,
 * add interval and a clear cooldown. Expiry is applied lazily whenever a record is read, so no
 * timer has to run.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using IDK;
using IDK.NodeScripts;
using IDK.Node_Related_Scripts;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using UnityEngine; using UnityEngine.UI; using TMPro;
using Landfall.TABS.AI.Compass; using Landfall.TABS.GameState; using Landfall.TABS.GameState.Save;
using TABS.LobbyThings.LevelPreview; using TABS.NodeScripts; using TABS.UI; using TABS.Weather;
using HarmonyLib;

namespace AlroTec
{
    // Shared helpers for the scoped Mark nodes.
    internal static class NodeToolX
    {
        internal const string Ability = "Ability";
        internal const string Caster = "Caster";
        internal const string Shared = "Shared";
        /// <summary>
        /// Option lists for the node settings; Scope and Pick compare against these exact strings.
        /// </summary>
        internal static readonly string[] Scopes = { Ability, Caster, Shared };
        internal static readonly string[] Targets = { "Self", "Unit input", "GameObject input" };
        internal static readonly string[] NoYes = { "No", "Yes" };

        /// <summary>
        /// Leading and trailing spaces are trimmed, and a blank or whitespace-only value becomes
        /// "mark".
        /// </summary>
        internal static string Key(string value)
        {
            return X.IsBlank(value) || value.Trim().Length == 0 ? "mark" : value.Trim();
        }

        internal static float Finite(float value, float fallback)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? fallback : value;
        }

        internal static NodeRunner Runner(SavedNode node, Unit unit)
        {
            NodeRunner runner;
            return node != null && unit != null && node.nodeRunners.TryGetValue(unit, out runner) ? runner : null;
        }

        /// <summary>
        /// Shared gives the fixed scope "Shared" with no anchor. Caster anchors to the unit and any
        /// other mode anchors to the runner, for example "Caster:1234" from an instance id. A
        /// missing anchor returns null.
        /// </summary>
        internal static string Scope(string mode, NodeRunner runner, Unit caster, out UnityEngine.Object anchor)
        {
            anchor = mode == Shared ? null : mode == Caster ? (UnityEngine.Object)caster : runner;
            return mode == Shared ? Shared : anchor == null ? null : mode + ":" + anchor.GetInstanceID().ToString();
        }

        /// <summary>
        /// Prefers the main rig's position because the root transform may not follow the ragdoll
        /// body.
        /// </summary>
        internal static Vector3 Position(Unit unit)
        {
            return unit.data != null && unit.data.mainRig != null ? unit.data.mainRig.position : unit.transform.position;
        }

        /// <summary>
        /// Always returns an array, empty when there is no object input or it holds no values.
        /// </summary>
        internal static GameObject[] Objects(List<IDK.Node.Connection> connections, Unit caster)
        {
            SavedNode node = Utility.GetNode(connections, NodeBlueprint.ConnectionType.TargetObjectInput);
            ValuePool pool = node == null ? null : Utility.GetValuePoolSmart(node, caster);
            return pool == null ? new GameObject[0] : pool.GetValues<GameObject>() ?? new GameObject[0];
        }

        /// <summary>
        /// "GameObject input" takes objects from the object input; "Self" uses X.Self and any other
        /// mode uses X.TargetUnits, each unit reduced to its root GameObject. Nulls and duplicates
        /// are dropped in every case.
        /// </summary>
        internal static List<GameObject> Pick(string mode, List<IDK.Node.Connection> connections, Unit caster)
        {
            List<GameObject> targets = new List<GameObject>();
            if (mode == "GameObject input")
            {
                foreach (GameObject value in Objects(connections, caster))
                    if (value != null && !targets.Contains(value)) targets.Add(value);
                return targets;
            }
            foreach (Unit unit in mode == "Self" ? X.Self(caster) : X.TargetUnits(connections, caster))
                if (unit != null && !targets.Contains(unit.gameObject)) targets.Add(unit.gameObject);
            return targets;
        }

        /// <summary>
        /// The search starts at the object itself, so a unit's own GameObject also returns that
        /// unit.
        /// </summary>
        internal static Unit UnitOf(GameObject obj)
        {
            return obj == null ? null : obj.GetComponentInParent<Unit>();
        }

        internal static void Warn(string text)
        {
            if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(Mark Motion) " + text);
        }
    }

    /// <summary>
    /// Value key for one mark: two addresses are equal only when scope, key and target all match
    /// with ordinal string comparison.
    /// </summary>
    internal struct MarkAddress : IEquatable<MarkAddress>
    {
        internal string Scope;
        internal string Key;
        internal int Target;

        internal MarkAddress(string scope, string key, int target)
        {
            Scope = scope;
            Key = key;
            Target = target;
        }

        public bool Equals(MarkAddress other)
        {
            return Scope == other.Scope && Key == other.Key && Target == other.Target;
        }

        public override bool Equals(object other) { return other is MarkAddress && Equals((MarkAddress)other); }
        /// <summary>
        /// Mixes the three parts with the multiplier 397 so addresses that differ in one part
        /// rarely collide.
        /// </summary>
        public override int GetHashCode()
        {
            return ((Scope.GetHashCode() * 397) ^ Key.GetHashCode()) * 397 ^ Target;
        }
    }

    internal sealed class MarkRecord
    {
        internal int Stacks;
        /// <summary>
        /// Infinity means the stacks never expire.
        /// </summary>
        internal float ExpiresAt = float.PositiveInfinity;
        internal float BlockedUntil;
        internal float NextAddAt;

        /// <summary>
        /// Expiry is lazy: stacks reset to zero on the first read at or after ExpiresAt.
        /// </summary>
        internal void Expire(float now)
        {
            if (Stacks > 0 && now >= ExpiresAt) Stacks = 0;
        }
    }

    internal sealed class MarkLedger
    {
        internal readonly Dictionary<MarkAddress,MarkRecord> Records =
            new Dictionary<MarkAddress,MarkRecord>();

        /// <summary>
        /// count always reports the stack total after expiry, even when nothing is added. For
        /// example, with limit 3, interval 0.5 and lifetime 5, an add at t=0 gives 1; a try at 0.2
        /// fails with 1; a try at 0.6 gives 2 and moves expiry to 5.6.
        /// </summary>
        internal bool TryAdd(MarkAddress address, float now, int limit, float interval, float lifetime,
            bool refreshAtLimit, out int count)
        {
            MarkRecord record;
            if (!Records.TryGetValue(address, out record))
            {
                record = new MarkRecord();
                Records.Add(address, record);
            }
            record.Expire(now);
            count = record.Stacks;
            // The cooldown set by Clear is checked before the stack limit.
            if (now < record.BlockedUntil) return false;
            // A limit of zero or less means no cap, and int.MaxValue stops the counter from
            // overflowing. At the cap, refreshAtLimit only extends the lifetime.
            if ((limit > 0 && record.Stacks >= limit) || record.Stacks == int.MaxValue)
            {
                if (refreshAtLimit)
                    record.ExpiresAt = lifetime > 0f ? now + lifetime : float.PositiveInfinity;
                return false;
            }
            // Adds closer together than the interval are refused without changing the record.
            if (now < record.NextAddAt) return false;
            count = ++record.Stacks;
            record.NextAddAt = now + Math.Max(0f, interval);
            record.ExpiresAt = lifetime > 0f ? now + lifetime : float.PositiveInfinity;
            return true;
        }

        internal int Count(MarkAddress address, float now)
        {
            MarkRecord record;
            if (!Records.TryGetValue(address, out record)) return 0;
            record.Expire(now);
            return record.Stacks;
        }

        /// <summary>
        /// The record is created when missing, so a cooldown still applies to an address that was
        /// never marked.
        /// </summary>
        internal void Clear(MarkAddress address, float now, float cooldown)
        {
            MarkRecord record;
            if (!Records.TryGetValue(address, out record))
            {
                record = new MarkRecord();
                Records.Add(address, record);
            }
            record.Stacks = 0;
            record.ExpiresAt = float.PositiveInfinity;
            record.NextAddAt = now;
            // Taking the maximum means a shorter cooldown never cuts an existing longer one.
            record.BlockedUntil = Math.Max(record.BlockedUntil, now + Math.Max(0f, cooldown));
        }

        /// <summary>
        /// A missing record can always be discarded; an existing one can be discarded only once it
        /// holds no stacks and its cooldown and add interval have both passed.
        /// </summary>
        internal bool CanDiscard(MarkAddress address, float now)
        {
            MarkRecord record;
            if (!Records.TryGetValue(address, out record)) return true;
            record.Expire(now);
            return record.Stacks == 0 && now >= record.BlockedUntil && now >= record.NextAddAt;
        }
    }

}
