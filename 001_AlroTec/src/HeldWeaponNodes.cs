/*
 * Adds two behaviour-graph nodes that take weapons out of a unit's hands or swap them for a picked
 * weapon prefab, and runs the drop node. Register puts both blueprints into Main.nodeDatabase.
 * RunNode picks the target units and calls Drop once per unit. Replace builds the new weapons
 * through a throwaway copy of the unit blueprint, rolls the unit's hand state back, then releases
 * the old items and attaches the new ones. Both paths hold the unit's WeaponHandler in a shared
 * Busy set while they run and end in Finish, which rebuilds the weapon list, range, attack time
 * and targeting from whatever is now held.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using IDK;
using Landfall.TABS;
using TMPro;
using UnityEngine;

namespace AlroTec
{
    internal static class HeldWeaponControl
    {
        /// <summary>
        /// Keys for the blueprints in Main.nodeDatabase. Register skips a key that is already
        /// present, so a second call adds nothing twice.
        /// </summary>
        internal const string DropKey = "AACEXTRA_DROPHELDWEAPON";
        internal const string ReplaceKey = "AACEXTRA_REPLACEHELDWEAPON";
        /// <summary>
        /// These dropdown texts are also the values compared at run time. Drop and Replace return
        /// without changes when a field value matches none of the texts they accept, so editing a
        /// text changes which stored values are understood.
        /// </summary>
        internal const string Self = "Self", Input = "Unit input", Both = "Both hands", Right = "Right hand", Left = "Left hand", TwoHands = "Two hands - one weapon", Dual = "Dual wield - two copies";
        /// <summary>
        /// One default per registered field, in field order: Units then Hand for the drop node, and
        /// Units, Grip and Weapon for the replace node.
        /// </summary>
        internal static readonly string[] DropDefaults = { Self, Both };
        internal static readonly string[] ReplaceDefaults = { Self, Right, "(pick a weapon)" };
        /// <summary>
        /// Handlers with a drop or replace in progress. Add fails for a handler already present, so
        /// a nested call on the same handler returns at once. Entries are removed in finally
        /// blocks, so a thrown exception does not leave a handler locked.
        /// </summary>
        private static readonly HashSet<WeaponHandler> Busy = new HashSet<WeaponHandler>();
        /// <summary>
        /// Reflection handles for private game members, resolved once. AccessTools gives null for a
        /// member it cannot find, and Handler throws before anything is touched if any of these
        /// except Changed is null.
        /// </summary>
        private static readonly FieldInfo RightJoint = AccessTools.Field(typeof(HoldingHandler), "rightHandJoint");
        private static readonly FieldInfo LeftJoint = AccessTools.Field(typeof(HoldingHandler), "leftHandJoint");
        private static readonly FieldInfo AllWeapons = AccessTools.Field(typeof(WeaponHandler), "allWeapons");
        /// <summary>
        /// Finish invokes this delegate only when the field was found and holds a value, so without
        /// it the notification is just skipped.
        /// </summary>
        private static readonly FieldInfo Changed = AccessTools.Field(typeof(WeaponHandler), "ChangeWeapons");
        private static readonly MethodInfo AddWeapon = AccessTools.Method(typeof(WeaponHandler), "AddWeapon", new Type[] { typeof(Weapon) });
        /// <summary>
        /// Snapshot of both hands, both hand joints, both weapon slots, the fist reference and the
        /// unit's attack time, taken before preparation. The blueprint's SetWeapon is given the live unit and
        /// leaves the new weapon attached to its holding handler, and Restore puts the old state
        /// back so the old items can still be released normally.
        /// </summary>
        private sealed class Slots
        {
            internal readonly HoldingHandler Holding; internal readonly WeaponHandler Handler;
            internal readonly Holdable RightObject, LeftObject; internal readonly Weapon RightWeapon, LeftWeapon;
            internal readonly HoldingHandler.HandActivity RightActivity, LeftActivity; private readonly GameObject fist; private readonly float lowest; private readonly Unit unit;
            /// <summary>
            /// The joints are kept as object because they are read and written through FieldInfo,
            /// which keeps the exact references, null included.
            /// </summary>
            private readonly object rightJoint, leftJoint;
            /// <summary>
            /// Replace builds this after every old item has passed CanDrop and before the blueprint
            /// copy is made, so the values reflect the unit before any preparation.
            /// </summary>
            internal Slots(Unit target, WeaponHandler handler)
            {
                unit = target; Holding = target.holdingHandler; Handler = handler;
                RightObject = Holding.rightObject; LeftObject = Holding.leftObject;
                RightWeapon = handler.rightWeapon; LeftWeapon = handler.leftWeapon;
                RightActivity = Holding.rightHandActivity; LeftActivity = Holding.leftHandActivity;
                fist = handler.fistRefernce; lowest = target.lowestAttackTimeOfWeapons;
                rightJoint = RightJoint.GetValue(Holding); leftJoint = LeftJoint.GetValue(Holding);
            }

            /// <summary>
            /// Each group is written back only when its owner is still non-null. Replace calls this
            /// from a finally block, so it also runs after a failed preparation. The joints
            /// SetWeapon created are not destroyed here; Replace has already read them and
            /// reinstalls them after the old items are released.
            /// </summary>
            internal void Restore()
            {
                if (Holding != null)
                {
                    Holding.rightObject = RightObject; Holding.leftObject = LeftObject;
                    Holding.rightHandActivity = RightActivity; Holding.leftHandActivity = LeftActivity;
                    RightJoint.SetValue(Holding, rightJoint); LeftJoint.SetValue(Holding, leftJoint);
                }
                if (Handler != null) { Handler.rightWeapon = RightWeapon; Handler.leftWeapon = LeftWeapon; Handler.fistRefernce = fist; }
                if (unit != null) unit.lowestAttackTimeOfWeapons = lowest;
            }
        }

        /// <summary>
        /// Does nothing while the database is null. The replace node has the same category, colour
        /// and connections as the drop node, plus a model picker as its third field.
        /// </summary>
        internal static void Register()
        {
            Dictionary<string, NodeBlueprint> database = Main.nodeDatabase;
            if (database == null) return;
            if (!database.ContainsKey(DropKey))
                AlroTecPlugin.Add(database, DropKey, "Drop held weapon", "Weapons", new Color(.8f,.4f,.25f), new List<NodeBlueprint.ConnectionType>{ NodeBlueprint.ConnectionType.Simple, NodeBlueprint.ConnectionType.Target, NodeBlueprint.ConnectionType.Target_Second, NodeBlueprint.ConnectionType.List },
                    new List<NodeBlueprint.Field>{ AlroTecPlugin.Drop("Units", new[]{Self, Input}), AlroTecPlugin.Drop("Hand", new[]{Both,Right,Left}) }, typeof(DropHeldWeaponNode));
            if (!database.ContainsKey(ReplaceKey))
            {
                List<NodeBlueprint.Field> fields = new List<NodeBlueprint.Field>{ AlroTecPlugin.Drop("Units", new[]{Self, Input}), AlroTecPlugin.Drop("Grip", new[]{Right,Left,TwoHands,Dual}) };
                fields.Add(new NodeBlueprint.Field("Weapon", TMP_InputField.ContentType.Standard){ fieldType = NodeBlueprint.Field.FieldType.ModelPicker });
                AlroTecPlugin.Add(database, ReplaceKey, "Replace held weapon", "Weapons", new Color(.8f,.4f,.25f), new List<NodeBlueprint.ConnectionType>{ NodeBlueprint.ConnectionType.Simple, NodeBlueprint.ConnectionType.Target, NodeBlueprint.ConnectionType.Target_Second, NodeBlueprint.ConnectionType.List }, fields, typeof(ReplaceHeldWeaponNode));
            }
        }

        /// <summary>
        /// "Self" yields just the caster, or an empty array for a null caster. Every other
        /// selection, including Unit input, goes to X.TargetUnits with the connections and caster;
        /// the node still filters nulls and repeats.
        /// </summary>
        internal static Unit[] Targets(List<Node.Connection> connections, Unit caster, string selection) => selection == Self ? (caster != null ? new Unit[]{caster} : new Unit[0]) : X.TargetUnits(connections, caster);

        /// <summary>
        /// True only between Busy.Add and Busy.Remove in Drop or Replace for this handler.
        /// </summary>
        internal static bool SuppressFists(WeaponHandler handler) => handler != null && Busy.Contains(handler);

        /// <summary>
        /// Returns null, leaving the unit untouched, in several cases: a missing, dead or inactive
        /// unit; a handler or holding handler that sits under another unit; or a body without a
        /// torso or either hand. It prefers unit.data.weaponHandler and searches children only when
        /// that is null.
        /// </summary>
        private static WeaponHandler Handler(Unit unit)
        {
            if (unit == null || unit.data == null || unit.holdingHandler == null || unit.data.Dead || !unit.gameObject.activeInHierarchy) return null;
            WeaponHandler handler = unit.data.weaponHandler ?? unit.GetComponentInChildren<WeaponHandler>();
            if (handler == null || handler.GetComponentInParent<Unit>() != unit || unit.holdingHandler.GetComponentInParent<Unit>() != unit) return null;
            if (unit.GetComponentInChildren<Torso>() == null || unit.GetComponentInChildren<HandRight>() == null || unit.GetComponentInChildren<HandLeft>() == null) return null;
            // This check comes after the unit checks, so the exception is thrown only for a unit
            // that would otherwise be changed.
            if (RightJoint == null || LeftJoint == null || AllWeapons == null || AddWeapon == null) throw new MissingMemberException("TABS weapon control layout differs; equipment left untouched.");
            return handler;
        }

        /// <summary>
        /// When the left hand grips the right object (a two-handed hold), asking for the left hand
        /// yields that right object.
        /// </summary>
        private static Holdable InHand(HoldingHandler holding, bool right) => right ? holding.rightObject :
            (holding.leftHandActivity == HoldingHandler.HandActivity.HoldingRightObject ? holding.rightObject : holding.leftObject);

        /// <summary>
        /// Example: a two-handed spear has rightObject = spear and leftHandActivity =
        /// HoldingRightObject. Right-only gives [spear], left-only also gives [spear], and both
        /// hands give [spear] plus leftObject when that is set and different. Repeats are dropped,
        /// so Release runs once per item.
        /// </summary>
        private static List<Holdable> Select(HoldingHandler holding, bool right, bool left)
        {
            List<Holdable> selected = new List<Holdable>();
            Holdable item = right ? InHand(holding, true) : null;
            if (item != null) selected.Add(item);
            item = left ? InHand(holding, false) : null;
            if (item != null && !selected.Contains(item)) selected.Add(item);
            // The left slot can still hold an object while the left hand grips the right one. With
            // both hands chosen, that object is taken too so it is not left behind.
            if (right && left && holding.leftObject != null && !selected.Contains(holding.leftObject)) selected.Add(holding.leftObject);
            return selected;
        }

        /// <summary>
        /// Refuses null items, items flagged ignoreDissarm, items without a rig, items held by
        /// another unit's holding handler and items not parented under the owner.
        /// </summary>
        private static bool CanDrop(Holdable item, Unit owner) => item != null && !item.ignoreDissarm && item.rig != null &&
            (item.holdingHandler == null || item.holdingHandler == owner.holdingHandler) && item.GetComponentInParent<Unit>() == owner;

        /// <summary>
        /// Which hands hold the item is read before LetGoOfWeapon, because afterwards the item must
        /// be gone from both slots or the method throws without touching joints or weapon slots.
        /// Clearing follows the hand: the right joint for a right-hand item, and the left joint for
        /// a left-hand or two-handed item. A two-handed item also leaves the left hand marked
        /// NotHolding.
        /// </summary>
        private static void Release(Unit unit, WeaponHandler handler, Holdable item, IDK.NodeScripts.ValuePool output)
        {
            HoldingHandler holding = unit.holdingHandler;
            bool right = holding.rightObject == item, left = holding.leftObject == item;
            bool twoHanded = right && holding.leftHandActivity == HoldingHandler.HandActivity.HoldingRightObject;
            holding.LetGoOfWeapon(item.gameObject);
            if (holding.rightObject == item || holding.leftObject == item) throw new InvalidOperationException("Weapon refused the native drop operation.");
            if (right) ClearJoint(RightJoint, holding);
            if (left || twoHanded) ClearJoint(LeftJoint, holding);
            if (twoHanded) holding.leftHandActivity = HoldingHandler.HandActivity.NotHolding;
            if (handler.rightWeapon != null && handler.rightWeapon.gameObject == item.gameObject) handler.rightWeapon = null;
            if (handler.leftWeapon != null && handler.leftWeapon.gameObject == item.gameObject) handler.leftWeapon = null;
            if (output != null) output.AddValue(item.gameObject);
        }

        /// <summary>
        /// The field is nulled before the joint is destroyed. A field that holds something other
        /// than a ConfigurableJoint is still set to null.
        /// </summary>
        private static void ClearJoint(FieldInfo field, HoldingHandler holding)
        {
            ConfigurableJoint joint = field.GetValue(holding) as ConfigurableJoint;
            field.SetValue(holding, null);
            if (joint != null) UnityEngine.Object.Destroy(joint);
        }

        /// <summary>
        /// Both means right and left (hand != Left, hand != Right), Right only the right, Left only
        /// the left. Items failing CanDrop are skipped silently. Finish runs whenever at least one
        /// item was released, even if a later Release threw, so the handler matches what is
        /// actually held.
        /// </summary>
        internal static void Drop(Unit unit, string hand, IDK.NodeScripts.ValuePool output)
        {
            if (hand != Both && hand != Right && hand != Left) return;
            WeaponHandler handler = Handler(unit);
            if (handler == null || !Busy.Add(handler)) return;
            bool changed = false;
            try
            {
                foreach (Holdable item in Select(unit.holdingHandler, hand != Left, hand != Right))
                    if (CanDrop(item, unit)) { Release(unit, handler, item, output); changed = true; }
            }
            finally { Busy.Remove(handler); if (changed && unit != null && handler != null) Finish(unit, handler); }
        }

        internal static void Replace(Unit unit, GameObject prefab, string grip, IDK.NodeScripts.ValuePool output)
        {
            // Right replaces the right item only, Left the left only, and Two hands and Dual
            // replace both.
            bool right = grip != Left, left = grip == Left || grip == TwoHands || grip == Dual;
            if (grip != Right && grip != Left && grip != TwoHands && grip != Dual) return;
            WeaponHandler handler = Handler(unit);
            if (handler == null || unit.unitBlueprint == null || prefab == null || !Busy.Add(handler)) return;
            List<GameObject> preparedObjects = new List<GameObject>(); bool success = false, changed = false;
            try
            {
                // The prefab must carry Weapon, WeaponItem, Holdable and Rigidbody. This throws
                // before any state changes, and the outer finally still frees the handler.
                if (prefab.GetComponent<Weapon>() == null || prefab.GetComponent<WeaponItem>() == null || prefab.GetComponent<Holdable>() == null || prefab.GetComponent<Rigidbody>() == null)
                    throw new InvalidOperationException("Selected item is not a supported held weapon.");
                if (unit.GetComponentInChildren<Torso>() == null || unit.GetComponentInChildren<HandRight>() == null || unit.GetComponentInChildren<HandLeft>() == null) return;
                List<Holdable> old = Select(unit.holdingHandler, right, left);
                // A single undroppable old item cancels the whole replace before anything is
                // prepared.
                foreach (Holdable item in old) if (!CanDrop(item, unit)) return;
                Slots original = new Slots(unit, handler);
                Weapon preparedRight = null, preparedLeft = null;
                object preparedRightJoint = null, preparedLeftJoint = null;
                // Grip-specific edits go to this copy, so the unit's own blueprint is never
                // modified. The inner finally destroys it.
                UnitBlueprint clone = UnityEngine.Object.Instantiate(unit.unitBlueprint);
                try
                {
                    clone.holdinigWithTwoHands = false;
                    clone.LeftWeapon = grip == Dual ? prefab : (grip == Right && original.LeftObject != null ? original.LeftObject.gameObject : null);
                    WeaponItem item = prefab.GetComponent<WeaponItem>();
                    // The joint SetWeapon leaves in the field is read at once, since Restore will
                    // overwrite the field with the old joint. Every object SetWeapon creates is
                    // gathered in preparedObjects.
                    if (right) { preparedRight = clone.SetWeapon(unit, unit.Team, prefab, item.PropData, HoldingHandler.HandType.righthand, unit.transform.rotation, preparedObjects, false); preparedRightJoint = RightJoint.GetValue(unit.holdingHandler); }
                    if (grip == Left || grip == Dual) { preparedLeft = clone.SetWeapon(unit, unit.Team, prefab, item.PropData, HoldingHandler.HandType.lefthand, unit.transform.rotation, preparedObjects, false); preparedLeftJoint = LeftJoint.GetValue(unit.holdingHandler); }
                    // && binds tighter than ||, so this reads (right and right weapon invalid) or
                    // (left-hand grip and left weapon invalid). With Two hands only the right
                    // weapon is prepared and checked.
                    if (right && !ValidPrepared(preparedRight, unit) || (grip == Left || grip == Dual) && !ValidPrepared(preparedLeft, unit)) throw new InvalidOperationException("Native weapon initialization did not complete.");
                    // Each prepared weapon gets the unit's multipliers once; with Dual both copies
                    // get them.
                    if (preparedRight != null) ApplyBlueprintStats(preparedRight, unit);
                    if (preparedLeft != null) ApplyBlueprintStats(preparedLeft, unit);
                }
                finally { original.Restore(); UnityEngine.Object.Destroy(clone); }
                // The unit may have died or lost its holding handler meanwhile. Returning leaves
                // success false, so the prepared objects are destroyed and the old items stay
                // held.
                if (unit == null || unit.data == null || unit.data.Dead || unit.holdingHandler == null) return;
                // Old items are released without output, so only new objects reach the value pool.
                foreach (Holdable item in old) { Release(unit, handler, item, null); changed = true; }
                // A hand that gains a weapon loses its built-in fist weapon. RemoveFist acts only
                // on a weapon sitting on the hand object itself.
                if (right) RemoveFist(original.RightWeapon, unit.data.rightHand);
                if (left) RemoveFist(original.LeftWeapon, unit.data.leftHand);
                // The joint captured during preparation goes back only after Release has destroyed
                // the old one.
                if (right) { Attach(unit, handler, preparedRight, HoldingHandler.HandType.righthand); RightJoint.SetValue(unit.holdingHandler, preparedRightJoint); }
                if (grip == Left || grip == Dual) { Attach(unit, handler, preparedLeft, HoldingHandler.HandType.lefthand); LeftJoint.SetValue(unit.holdingHandler, preparedLeftJoint); }
                changed = true;
                // With Two hands the left hand then grips the new right weapon, and the left slot
                // and handler slot stay empty.
                if (grip == TwoHands) { unit.holdingHandler.leftObject = null; unit.holdingHandler.leftHandActivity = HoldingHandler.HandActivity.HoldingRightObject; handler.leftWeapon = null; }
                // success is set before ownership moves to the unit, so objects already registered
                // for cleanup are never destroyed by the discard path.
                success = true; RegisterCleanup(unit, preparedObjects);
                if (output != null) foreach (GameObject value in preparedObjects) if (value != null) output.AddValue(value);
            }
            finally
            {
                Busy.Remove(handler);
                // On any failure or early return, each prepared object still alive is detached
                // from hands and handler and destroyed.
                if (!success) foreach (GameObject value in preparedObjects) if (value != null) DiscardPrepared(unit, handler, value);
                // Finish runs only once old items were actually released, so an exit before that
                // leaves the weapon list alone.
                if (changed && unit != null && handler != null) Finish(unit, handler);
            }
        }

        /// <summary>
        /// Example: rangeMultiplier 1.5 on maxRange 2 gives 3, and attackSpeedMultiplier 2 on
        /// internalCooldown 1 gives 0.5. Attack speed must be positive because it divides, and any
        /// NaN or infinite multiplier throws before the weapon changes. Damage goes into both
        /// weapon.levelMultiplier and a Level component, which is added when missing. Mass is
        /// scaled by the first RigidbodyHolder under the unit.
        /// </summary>
        private static void ApplyBlueprintStats(Weapon weapon, Unit unit)
        {
            UnitBlueprint b = unit.unitBlueprint;
            if (float.IsNaN(b.attackSpeedMultiplier) || float.IsInfinity(b.attackSpeedMultiplier) || b.attackSpeedMultiplier <= 0 ||
                float.IsNaN(b.rangeMultiplier) || float.IsInfinity(b.rangeMultiplier) ||
                float.IsNaN(b.damageMultiplier) || float.IsInfinity(b.damageMultiplier)) throw new InvalidOperationException("Unit weapon multipliers are invalid.");
            weapon.maxRange *= b.rangeMultiplier;
            weapon.internalCooldown /= b.attackSpeedMultiplier;
            weapon.levelMultiplier *= b.damageMultiplier;
            Level level = weapon.GetComponent<Level>();
            if (level == null) level = weapon.gameObject.AddComponent<Level>();
            level.levelMultiplier *= b.damageMultiplier;
            RigidbodyHolder holder = unit.GetComponentInChildren<RigidbodyHolder>();
            if (holder != null && weapon.rigidbody != null) weapon.rigidbody.mass *= holder.massMultiplier;
        }

        /// <summary>
        /// Rebuilds spawnedObjects without nulls and appends each created object not yet listed. A
        /// unit with no list starts with its own object. Created objects also go to the runtime
        /// garbage collector when that service is found.
        /// </summary>
        private static void RegisterCleanup(Unit unit, List<GameObject> created)
        {
            List<GameObject> owned = new List<GameObject>();
            if (unit.spawnedObjects != null) { foreach (GameObject value in unit.spawnedObjects) if (value != null) owned.Add(value); }
            else owned.Add(unit.gameObject);
            foreach (GameObject value in created) if (value != null && !owned.Contains(value)) owned.Add(value);
            unit.spawnedObjects = owned.ToArray();
            Landfall.TABS.RuntimeCleanup.RuntimeGarbageCollector gc = global::ServiceLocator.GetService<Landfall.TABS.RuntimeCleanup.RuntimeGarbageCollector>();
            if (gc != null) gc.AddGameObjects(created.ToArray());
        }

        /// <summary>
        /// Unlike Release, this clears the hand slots directly instead of calling LetGoOfWeapon. A
        /// right-hand item gripped with both hands also frees the left hand and its joint. Unity's
        /// Destroy takes effect at the end of the frame, so the object is deactivated first to stop
        /// it acting meanwhile.
        /// </summary>
        private static void DiscardPrepared(Unit unit, WeaponHandler handler, GameObject obj)
        {
            Holdable item = obj.GetComponent<Holdable>();
            HoldingHandler holding = unit != null ? unit.holdingHandler : null;
            if (item != null && holding != null)
            {
                if (holding.rightObject == item)
                {
                    if (holding.leftHandActivity == HoldingHandler.HandActivity.HoldingRightObject)
                    {
                        holding.leftHandActivity = HoldingHandler.HandActivity.NotHolding;
                        ClearJoint(LeftJoint, holding);
                    }
                    holding.rightObject = null; holding.rightHandActivity = HoldingHandler.HandActivity.NotHolding; ClearJoint(RightJoint, holding);
                }
                if (holding.leftObject == item) { holding.leftObject = null; holding.leftHandActivity = HoldingHandler.HandActivity.NotHolding; ClearJoint(LeftJoint, holding); }
            }
            if (handler != null)
            {
                if (handler.rightWeapon != null && handler.rightWeapon.gameObject == obj) handler.rightWeapon = null;
                if (handler.leftWeapon != null && handler.leftWeapon.gameObject == obj) handler.leftWeapon = null;
            }
            obj.SetActive(false); UnityEngine.Object.Destroy(obj);
        }

        /// <summary>
        /// A weapon counts as prepared only with a WeaponItem, a Holdable that has a rig and
        /// belongs to this unit's holding handler, and an active object.
        /// </summary>
        private static bool ValidPrepared(Weapon weapon, Unit unit)
        {
            if (weapon == null || weapon.GetComponent<WeaponItem>() == null) return false;
            Holdable held = weapon.GetComponent<Holdable>();
            return held != null && held.rig != null && held.holdingHandler == unit.holdingHandler && weapon.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// The Holdable is bound to the holding handler and placed in the hand slot before
        /// handler.SetWeapon records it. The caller sets the joint afterwards.
        /// </summary>
        private static void Attach(Unit unit, WeaponHandler handler, Weapon weapon, HoldingHandler.HandType hand)
        {
            HoldingHandler holding = unit.holdingHandler;
            Holdable item = weapon.GetComponent<Holdable>(); item.holdingHandler = holding;
            if (hand == HoldingHandler.HandType.righthand) { holding.rightObject = item; holding.rightHandActivity = HoldingHandler.HandActivity.HoldingRightObject; }
            else { holding.leftObject = item; holding.leftHandActivity = HoldingHandler.HandActivity.HoldingLeftObject; }
            handler.SetWeapon(weapon, hand);
        }

        /// <summary>
        /// Acts only on a weapon that sits on the hand object itself and has no Holdable; a null or
        /// held weapon returns. Each CollisionWeapon and CollisionSound on the hand is disabled
        /// before Destroy, so it stops acting this frame.
        /// </summary>
        private static void RemoveFist(Weapon weapon, Transform hand)
        {
            if (weapon == null || hand == null || weapon.gameObject != hand.gameObject || weapon.GetComponent<Holdable>() != null) return;
            weapon.enabled = false;
            foreach (CollisionWeapon value in hand.GetComponents<CollisionWeapon>()) { value.enabled = false; UnityEngine.Object.Destroy(value); }
            foreach (CollisionSound value in hand.GetComponents<CollisionSound>()) { value.enabled = false; UnityEngine.Object.Destroy(value); }
            UnityEngine.Object.Destroy(weapon);
        }

        /// <summary>
        /// Dead units are skipped. With no weapon left, UseHands is called, and what follows reads
        /// the handler as UseHands leaves it. The weapon list is refilled right then left, adding a
        /// weapon held in both slots once. Example: right maxRange 2 and left 3.5 give attack
        /// distance 3.5 and preferred 3.2; a range of 0.2 gives preferred 0. An empty side counts
        /// as float.MaxValue for attack time, and the unit targets friends if either weapon does.
        /// </summary>
        private static void Finish(Unit unit, WeaponHandler handler)
        {
            if (unit.data == null || unit.data.Dead) return;
            if (handler.rightWeapon == null && handler.leftWeapon == null) handler.UseHands();
            List<Weapon> list = AllWeapons.GetValue(handler) as List<Weapon>;
            if (list != null)
            {
                list.Clear();
                if (handler.rightWeapon != null) AddWeapon.Invoke(handler, new object[]{ handler.rightWeapon });
                if (handler.leftWeapon != null && handler.leftWeapon != handler.rightWeapon) AddWeapon.Invoke(handler, new object[]{ handler.leftWeapon });
            }
            Weapon right = handler.rightWeapon, left = handler.leftWeapon;
            if (right == null && left == null) return;
            float range = right != null ? right.maxRange : left.maxRange;
            if (left != null) range = Mathf.Max(range, left.maxRange);
            unit.m_AttackDistance = range;
            unit.m_PreferedDistance = Mathf.Max(0, range - .3f);
            unit.lowestAttackTimeOfWeapons = Mathf.Min(right != null ? right.GetLowestAttackTimeOfWeapons() : float.MaxValue, left != null ? left.GetLowestAttackTimeOfWeapons() : float.MaxValue);
            unit.targetYourFriends = (right != null && right.m_weaponTargetType == Weapon.WeaponTargetType.Friend) || (left != null && left.m_weaponTargetType == Weapon.WeaponTargetType.Friend);
            // ECS values are pushed only when the unit has an api, a GameObjectEntity component
            // and an active world.
            if (unit.api != null && unit.GetComponent<Unity.Entities.GameObjectEntity>() != null && Unity.Entities.World.Active != null) unit.api.UpdateECSValues();
            Action<Unit> changed = Changed != null ? Changed.GetValue(handler) as Action<Unit> : null;
            if (changed != null) changed(unit);
        }
    }

    public sealed class DropHeldWeaponNode : IDK.NodeScripts.IBehaviorNode
    {
        /// <summary>
        /// Returns the same per-unit pool that RunNode fills.
        /// </summary>
        public override IDK.NodeScripts.ValuePool GetValuePool(SavedNode node, Unit unit, List<Node.Connection> connections, string[] fields) { return node.GetValuePool(unit); }
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            if (savedNode == null || unit == null) yield break;
            IDK.NodeScripts.ValuePool output = savedNode.GetValuePool(unit);
            // Cleared on each run, so the output lists only objects dropped this time.
            output.ClearValues();
            string who = X.Get(fields,0,HeldWeaponControl.Self), grip = X.Get(fields,1,HeldWeaponControl.Both);
            // A unit reached more than once is handled once. A failure on one target is logged and
            // the loop goes on.
            HashSet<Unit> seen = new HashSet<Unit>();
            foreach (Unit target in HeldWeaponControl.Targets(connections, unit, who))
            {
                if (target != null && seen.Add(target))
                    try { HeldWeaponControl.Drop(target, grip, output); } catch (Exception ex) { AcNodeFixes.Warn("Drop held weapon", ex); }
            }
            // Reached only after every target has been tried, including ones that threw.
            yield return AcNodeFixes.Tail(savedNode, nodeRunner);
        }
    }
}
