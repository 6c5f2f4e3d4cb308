/*
 * Adds a behaviour node that switches hit features on or off per weapon, and wrappers that check
 * those switches before acting. Register adds the blueprint with ten dropdown fields, and
 * WeaponHitDefaults writes Defaults into each such node when it is spawned. Running the node
 * gathers weapon objects, finds their CollisionWeapon components and stores seven flags in a
 * WeaponHitState on each. Damage, Force and the callback wrappers look up that state by feature
 * index and act only when allowed; weapons without a state allow everything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Events;

namespace AlroTec
{
    internal static class WeaponHitX
    {
        /// <summary>
        /// Blueprint key used both to register the node and to recognise its spawned instances.
        /// </summary>
        internal const string Key = "WEAPONHITCONTROLS";
        /// <summary>
        /// "Keep current" leaves a flag unchanged; only "On" and "Off" write it.
        /// </summary>
        internal static readonly string[] Switches = new[] { "Keep current", "On", "Off" };
        /// <summary>
        /// One default per field, in the order Register declares the fields (indices 0 to 9).
        /// </summary>
        internal static readonly string[] Defaults = { "Self weapons", "Apply switches", "Keep current",
            "Keep current", "Keep current", "Keep current", "Keep current", "Keep current", "Keep current", "Yes" };
        internal static WeaponHitState State(Component source) { return source == null ? null : source.GetComponent<WeaponHitState>(); }
        /// <summary>
        /// Feature index i matches field i+2: 0 damage, 1 spawned objects, 2 effects, 3 knockback,
        /// 4 callbacks, 5 sound, 6 shake.
        /// </summary>
        internal static bool Allowed(Component source, int feature) { var state = State(source); return state == null || state.Allow[feature]; }
        internal static void Register()
        {
            var database = Main.nodeDatabase;
            // Does nothing when the database is absent or the key is already registered.
            if (database == null || database.ContainsKey(Key)) return;
            AlroTecPlugin.Add(database, Key, "Weapon hit controls", "Weapons",
                new Color(.80f,.40f,.25f), new List<NodeBlueprint.ConnectionType>{NodeBlueprint.ConnectionType.bottom, NodeBlueprint.ConnectionType.data,
                    NodeBlueprint.ConnectionType.value, NodeBlueprint.ConnectionType.Target},
                new List<NodeBlueprint.Field>{
                AlroTecPlugin.Drop("Weapons to configure", new[] { "Self weapons", "Unit input weapons", "GameObject input" }),
                AlroTecPlugin.Drop("Operation", new[] { "Apply switches", "Restore all" }),
                AlroTecPlugin.Drop("Hit damage", Switches),
                AlroTecPlugin.Drop("Spawned hit objects (may deal damage)", Switches),
                AlroTecPlugin.Drop("Attached hit effects (UnitEffect and other effects)", Switches),
                AlroTecPlugin.Drop("Scripted hit knockback", Switches),
                AlroTecPlugin.Drop("Hit callbacks and events", Switches),
                AlroTecPlugin.Drop("Hit sound", Switches),
                AlroTecPlugin.Drop("Hit screen shake", Switches),
                AlroTecPlugin.Drop("Include child weapon parts", new[] { "Yes", "No" })},
                typeof(WeaponHitControlsNode));
        }
        internal static void Damage(Damagable target, float amount, Vector3 direction, Unit attacker, DamageType damageType, Component weapon)
        { if (Allowed(weapon, 0)) DamageHooks.NativeHit(target, amount, direction, attacker, damageType, weapon); }
        /// <summary>
        /// Knockback uses flag 3; the event and callback wrappers below all share flag 4.
        /// </summary>
        internal static void Force(Rigidbody target, Vector3 force, ForceMode mode, float massCap, Component weapon)
        { if (Allowed(weapon, 3)) WilhelmPhysicsFunctions.AddForceWithMinWeight(target, force, mode, massCap); }
        internal static void Event(UnityEvent callback, Component weapon) { if (Allowed(weapon, 4)) callback.Invoke(); }
        internal static void DamageCallback(Action<Collision, float, Vector3> callback, Collision hit,
            float amount, Vector3 direction, Component weapon) { if (Allowed(weapon, 4)) callback(hit, amount, direction); }
        internal static void CollisionCallback(Action<Collision, float> callback, Collision hit, float impact,
            Component weapon) { if (Allowed(weapon, 4)) callback(hit, impact); }
    }
    public sealed class WeaponHitState : MonoBehaviour
    {
        /// <summary>
        /// Seven flags, one per switch field, all allowing by default.
        /// </summary>
        internal readonly bool[] Allow = new[] { true,true,true,true,true,true,true };
        internal void ResetRules() { for (var index=0;index<Allow.Length;index++) Allow[index]=true; }
    }
    public sealed class WeaponHitControlsNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections,
            string[] fields, NodeRunner nodeRunner)
        {
            // Any value other than "GameObject input" or "Unit input weapons" falls through to the
            // unit's own weapons.
            var targetKind = X.Get(fields,0,"Self weapons");
            var reset = X.Get(fields,1,"Apply switches") == "Restore all";
            bool children = X.Bool(fields,9,true);
            var weapons = new List<GameObject>();
            // choices[i] is applied to Allow[i].
            var choices = new[] { X.Get(fields,2,"Keep current"),X.Get(fields,3,"Keep current"),
                X.Get(fields,4,"Keep current"),X.Get(fields,5,"Keep current"),X.Get(fields,6,"Keep current"),
                X.Get(fields,7,"Keep current"),X.Get(fields,8,"Keep current") };
            // Reads GameObjects from the value connection; a missing connection, pool or value
            // list leaves the list empty.
            if (targetKind == "GameObject input") { var input = Utility.GetNode(connections, NodeBlueprint.ConnectionType.value);
                var pool = input != null ? Utility.GetValuePoolSmart(input,unit) : null;
                var values = pool != null ? pool.GetValues<GameObject>() : null; if (values != null) weapons.AddRange(values); }
            else foreach (var source in targetKind == "Unit input weapons" ? X.TargetUnits(connections,unit) : X.Self(unit))
                weapons.AddRange(ParryX.Weapons(source));
            // Skips weapons reached twice, e.g. a weapon listed alongside its parent while child
            // parts are included.
            var seen = new HashSet<CollisionWeapon>();
            foreach (var item in weapons)
            {
                if (item == null) continue;
                foreach (var weapon in children ? item.GetComponentsInChildren<CollisionWeapon>(true)
                        : item.GetComponents<CollisionWeapon>())
                {
                    if (!seen.Add(weapon)) continue;
                    var state = weapon.GetComponent<WeaponHitState>();
                    // "Restore all" resets existing states only and adds no component.
                    if (reset) { if (state != null) state.ResetRules(); continue; }
                    if (state == null) state = weapon.gameObject.AddComponent<WeaponHitState>();
                    for (var index=0;index<state.Allow.Length;index++)
                    { var choice=choices[index]; if (choice=="On" || choice=="Off") state.Allow[index]=choice=="On"; }
                }
            }
            // Yields the triggered connection 0 only after every weapon is configured.
            yield return Utility.TriggerConnection(savedNode,nodeRunner,0);
        }
    }
    [HarmonyPatch(typeof(NodeBlueprint),"Spawn")]
    public static class WeaponHitDefaults
    {
        private static void Postfix(NodeBlueprint __instance, Node __result)
        {
            // Other blueprints' nodes are left alone.
            if (__result == null || __instance.key != WeaponHitX.Key) return;
            for (var index=0;index<WeaponHitX.Defaults.Length;index++) NodeFieldDefaults.Set(__result, index, WeaponHitX.Defaults[index]);
        }
    }
}
