/*
 * Lets a unit with an active guard parry projectile and melee hits, and adds a behavior node that
 * opens or closes that guard. A Harmony prefix on ProjectileHit.Hit passes each hit to
 * ParryCombat.Projectile. A transpiled call to ParryCombat.Melee runs inside
 * CollisionWeapon.OnCollisionEnter. Both ask ParryGuard.Try about the hit, then let the native
 * code run, skip it, or let it run with reduced damage and force. Lowered melee values sit in the
 * thread-static MeleeCall until the patch finalizer restores them. Swing and pool patches reset
 * per-weapon and per-projectile state so reused objects start fresh.
 */
using Landfall.TABS;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace AlroTec
{
    internal static class ParryCombat
    {
        /// <summary>
        /// Holds the original damage and force of the weapon that MeleeCore lowered during the
        /// current OnCollisionEnter. The melee patch prefix saves any outer value, and its
        /// finalizer restores the weapon and then the outer value, so nested collisions on one
        /// thread don't overwrite each other.
        /// </summary>
        [ThreadStatic]
        internal static ParryMeleeCall MeleeCall;
        /// <summary>
        /// Unscaled time before which further errors are dropped without logging.
        /// </summary>
        static float _warnAt;
        /// <summary>
        /// Private fields read by reflection; each may be null when the field is not found, and
        /// every use checks for that and falls back.
        /// </summary>
        static readonly FieldInfo HitTeam = AccessTools.Field(typeof(ProjectileHit), "teamHolder");
        static readonly FieldInfo HitCounter = AccessTools.Field(typeof(ProjectileHit), "counter");
        static readonly FieldInfo UnitsHit = AccessTools.Field(typeof(ProjectileHit), "unitsHit");
        static readonly FieldInfo HitDatas = AccessTools.Field(typeof(CollisionWeapon), "hitDatas");

        /// <summary>
        /// Logs at most one warning per two seconds of unscaled time and discards errors in
        /// between, so a failure repeating every frame can't flood the log.
        /// </summary>
        internal static void Error(Exception error)
        {
            if (Time.unscaledTime < _warnAt) return;
            _warnAt = Time.unscaledTime + 2f;
            ParryX.Warn("Combat hook: " + error);
        }

        /// <summary>
        /// Returns true to let the native Hit run and false to skip it. intercepted is set once the
        /// hit counts as parried, so a caller catching a later exception knows the native hit must
        /// not run either.
        /// </summary>
        internal static bool Projectile(ProjectileHit hit, RaycastHit contact, float multiplier, ref bool intercepted)
        {
            if (hit == null || hit.done || contact.collider == null) return true;
            if (!hit.gameObject.activeInHierarchy) return false;
            // Falls back to the rigidbody's transform when the collider resolves to no unit.
            Unit defender = ParryX.UnitOf(contact.collider.transform);
            if (defender == null && contact.rigidbody != null) defender = ParryX.UnitOf(contact.rigidbody.transform);
            var state = ParryProjectileState.For(hit.gameObject, false);
            // While the projectile's state protects this defender, the hit is swallowed.
            if (state != null && state.Protects(defender)) return false;
            var guard = defender != null ? defender.GetComponent<ParryGuard>() : null;
            // Without an active guard the native hit runs, and an existing state is told about it.
            if (guard == null || !guard.Active) { if (state != null) state.ObserveNativeHit(); return true; }
            var ignore = hit.GetComponent<IDK.IgnoreProjectileForTeam>();
            if (ignore != null && defender != null && ignore.team == defender.Team) return true;
            Rigidbody target = contact.rigidbody; Armor armor = target != null ? target.GetComponent<Armor>() : null;
            // A hit on a held object without Armor passes through, unless the guard uses Contact
            // mode and that collider is one of its guard contacts.
            if (target != null && armor == null && target.GetComponent<Holdable>() != null && (guard.Settings.Contact != ParryX.Contact || !guard.IsGuardContact(contact.collider.transform))) return true;
            var hitTeam = HitTeam != null ? HitTeam.GetValue(hit) as TeamHolder : hit.GetComponent<TeamHolder>();
            Unit owner = ParryX.Owner(hit.gameObject);
            var move = hit.GetComponent<MoveTransform>() ?? hit.GetComponentInParent<MoveTransform>();
            if (owner == defender && !hit.canHitOrgUnit) return true;
            // With EnemiesOnly, a same-team hit is never parried. Otherwise a moving projectile
            // goes native when it ignores teammates or when counter × 0.01 × speed is below 0.1,
            // unless alwaysHitTeamMates is set. For example, counter 1 at speed 5 gives 0.05, so
            // the hit goes native.
            if (hitTeam != null && defender != null && hitTeam.team == defender.Team)
            {
                if (guard.Settings.EnemiesOnly) return true;
                var count = HitCounter != null ? (float)HitCounter.GetValue(hit) : 1f;
                if (move != null && (hit.ignoreTeamMates || count * 0.01f * move.velocity.magnitude < 0.1f) && !hit.alwaysHitTeamMates) return true;
            }
            var units = UnitsHit != null ? UnitsHit.GetValue(hit) as List<Unit> : null;
            // Outside deltaTime mode, a unit already in unitsHit is left to the native code rather
            // than parried.
            if (!hit.deltaTime && units != null && units.Contains(defender)) return true;
            // The state is only created here, after the cheaper rejections, and a state that isn't
            // Ready defers to the native hit.
            if (state == null) state = ParryProjectileState.For(hit.gameObject, true);
            if (state == null || !state.Ready) return true;
            // Incoming velocity comes from MoveTransform, else the state's Rigidbody, else zero.
            var velocity = move != null ? move.velocity : state.GetComponent<Rigidbody>() != null ? state.GetComponent<Rigidbody>().velocity : Vector3.zero;
            ParryEvent evt;
            bool repeated;
            // Try receives the flight version, the contact geometry, blockPoweredNeeded and any
            // ParryAttackRules. It reports the outcome, the event and whether this attempt counts
            // as repeated.
            bool parried = guard.Try(owner, state.gameObject, state.FlightVersion, true, velocity, contact.collider.transform, contact.point, contact.normal, hit.blockPoweredNeeded, state.GetComponent<ParryAttackRules>(), out evt, out repeated);
            if (evt == null) return true;
            // A repeated attempt only decides whether the native hit runs: a parry skips it and a
            // failure lets it through, with no snapshot or event.
            if (repeated) return !parried;
            // The event is snapshotted for both outcomes; a failed parry then raises it and lets
            // the native hit run.
            state.Snapshot(evt);
            if (!parried) { state.ObserveNativeHit(); ParryRuntime.Raise(evt); return true; }
            intercepted = true;
            // Scale for the part of the hit that leaks through: multiplier, times Time.deltaTime ×
            // 100 in deltaTime mode. For example, multiplier 1 at a 0.02 s frame gives 2.
            var seconds = multiplier * (hit.deltaTime ? Time.deltaTime * 100f : 1f);
            // Only the unblocked share of force is applied; ForceBlock 0.75 passes 25%. hit.force
            // is scaled by the armor multiplier for this call and restored in finally, even if
            // AddForceToTarget throws.
            if (target != null && guard.Settings.ForceBlock < 1f)
            {
                var force = hit.force;
                try { if (armor != null) hit.force *= armor.projectileHitForceMultiplier; hit.AddForceToTarget(contact.point, target, seconds * (1f - guard.Settings.ForceBlock)); }
                finally { hit.force = force; }
            }
            var damagable = contact.transform.GetComponentInParent<Damagable>();
            // The unblocked share of damage goes through DamageHooks.NativeHit, scaled by the
            // target's DamageMultiplier when it has one.
            if (damagable != null && target != null && guard.Settings.DamageBlock < 1f)
            {
                var holderMultiplier = target.GetComponent<DamageMultiplier>();
                DamageHooks.NativeHit(damagable, hit.damage * (holderMultiplier != null ? holderMultiplier.multiplier : 1f) * seconds * (1f - guard.Settings.DamageBlock), hit.transform.forward, owner, default(DamageType), hit);
            }
            // Hold keeps the projectile for a later deflect within HoldTimeout, and Discard
            // removes it. Any other action reverses the projectile, and a failed deflection
            // discards it instead.
            if (guard.Settings.ProjectileAction == ParryX.Hold) state.Hold(evt, guard.Settings.HoldTimeout, guard.Settings.Protection);
            else if (guard.Settings.ProjectileAction == ParryX.Discard) state.Discard();
            else if (!state.Deflect(defender, owner, new ParryDeflectSettings { Direction = "Reverse incoming", Protection = guard.Settings.Protection }, evt)) state.Discard();
            ParryRuntime.Raise(evt);
            return false;
        }

        /// <summary>
        /// Called from inside OnCollisionEnter by the transpiled code. True makes the original
        /// method return at once, and false continues its ordinary damage path. If MeleeCore throws
        /// after parrying, intercepted still makes the original return.
        /// </summary>
        internal static bool Melee(CollisionWeapon weapon, Collision collision, float impact)
        {
            bool intercepted = false;
            try { return MeleeCore(weapon, collision, impact, ref intercepted); }
            catch (Exception error) { Error(error); return intercepted; }
        }

        static bool MeleeCore(CollisionWeapon weapon, Collision collision, float impact, ref bool intercepted)
        {
            // Impacts below 1 and collisions without a collider fall through to ordinary handling.
            if (weapon == null || collision == null || collision.collider == null || impact < 1f) return false;
            Unit defender = ParryX.UnitOf(collision.collider.transform);
            if (defender == null && collision.rigidbody != null) defender = ParryX.UnitOf(collision.rigidbody.transform);
            if (!ParryX.Alive(defender)) return false;
            var swingState = weapon.GetComponent<ParryMeleeState>();
            // A defender still protected by this weapon's earlier parry takes no hit from it.
            if (swingState != null && swingState.Protects(defender)) return true;
            var guard = defender.GetComponent<ParryGuard>();
            if (guard == null || !guard.Active) return false;
            var attacker = ParryX.Owner(weapon.gameObject);
            // Self hits are never parried, and with EnemiesOnly neither are same-team hits.
            if (attacker == defender || (guard.Settings.EnemiesOnly && attacker != null && attacker.Team == defender.Team)) return false;
            var teamHolder = weapon.GetComponent<TeamHolder>();
            var level = weapon.GetComponent<Level>();
            var counter = weapon.GetComponent<Counter>();
            // A same-team TeamHolder blocks parrying when EnemiesOnly is set, when the Level
            // ignores team, or when the Counter is at most 0.2. The next line applies the ignore
            // rules to the attacker's team.
            if (teamHolder != null && teamHolder.team == defender.Team && (guard.Settings.EnemiesOnly || (level != null && level.ignoreTeam) || (counter != null && counter.counter <= 0.2f))) return false;
            if (attacker != null && attacker.Team == defender.Team && (weapon.ignoreTeamMates || (level != null && level.ignoreTeam))) return false;
            var target = collision.rigidbody != null ? collision.rigidbody.GetComponentInParent<Damagable>() : null;
            var targetData = collision.rigidbody != null ? collision.rigidbody.GetComponentInParent<DataHandler>() : null;
            var melee = weapon.GetComponent<MeleeWeapon>();
            // Without a Damagable target, only a hit on a guard contact object in Contact mode can
            // be parried.
            if (target == null && (guard.Settings.Contact != ParryX.Contact || !guard.IsGuardContact(collision.collider.transform))) return false;
            // A target matching lastHitHealth, or with onlyOncePerData a DataHandler already in
            // hitDatas, is left to ordinary handling.
            if (target != null && melee != null && weapon.lastHitHealth == target) return false;
            var hitDatas = HitDatas != null ? HitDatas.GetValue(weapon) as List<DataHandler> : null;
            if (target != null && weapon.onlyOncePerData && targetData != null && hitDatas != null && hitDatas.Contains(targetData)) return false;
            // The swing state is added only for weapons that get this far.
            if (swingState == null) swingState = weapon.gameObject.AddComponent<ParryMeleeState>();
            // With no contact points, the collider position and the reversed relative velocity are
            // used for point and direction.
            var point = collision.contactCount > 0 ? collision.GetContact(0).point : collision.collider.transform.position;
            var direction = collision.contactCount > 0 ? collision.GetContact(0).normal : -collision.relativeVelocity.normalized;
            ParryEvent evt;
            bool repeated;
            // Try receives the swing state's version, melee.requiredPowerToParry (0 without a
            // MeleeWeapon) and the weapon's ParryAttackRules.
            bool parried = guard.Try(attacker, weapon.gameObject, swingState.Version(melee != null), false, collision.relativeVelocity, collision.collider.transform, point, direction, melee != null ? melee.requiredPowerToParry : 0f, weapon.GetComponent<ParryAttackRules>(), out evt, out repeated);
            if (evt == null) return false;
            // When Try sets repeated, its result alone decides the hit. No event is raised and no
            // protection is given.
            if (repeated) return parried;
            // A failed parry raises the event and lets the ordinary hit run at full strength.
            if (!parried) { ParryRuntime.Raise(evt); return false; }
            intercepted = true;
            // After a parry the defender is protected from this weapon for the guard's Protection
            // value, and with StopSwing the swing is stopped.
            swingState.Protect(defender, guard.Settings.Protection);
            if (guard.Settings.StopSwing && melee != null) melee.StopSwing();
            ParryRuntime.Raise(evt);
            // Fully blocked hits end the method here. Otherwise damage and force are lowered for
            // the rest of this call, so damage 100 with DamageBlock 0.75 becomes 25, and the
            // finalizer restores the saved values.
            if (guard.Settings.DamageBlock >= 1f && guard.Settings.ForceBlock >= 1f) return true;
            MeleeCall = new ParryMeleeCall { Weapon = weapon, Damage = weapon.damage, Force = weapon.onImpactForce };
            weapon.damage *= 1f - guard.Settings.DamageBlock;
            weapon.onImpactForce *= 1f - guard.Settings.ForceBlock;
            return false;
        }
    }

    [HarmonyPatch(typeof(ProjectileHit), "Hit")]
    public static class ParryProjectileHitPatch
    {
        /// <summary>
        /// Priority.First places this prefix ahead of others on Hit.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(ProjectileHit __instance, RaycastHit sentHit, float multiplier)
        {
            bool intercepted = false;
            // If the hook throws after intercepting, the projectile's state is discarded and the
            // native hit is skipped. If it throws before that, the native hit runs.
            try { return ParryCombat.Projectile(__instance, sentHit, multiplier, ref intercepted); }
            catch (Exception error) { ParryCombat.Error(error); if (intercepted) { try { var state = ParryProjectileState.For(__instance.gameObject, false); if (state != null) state.Discard(); } catch (Exception discardError) { ParryCombat.Error(discardError); } } return !intercepted; }
        }
    }

    [HarmonyPatch(typeof(CollisionWeapon), "OnCollisionEnter")]
    public static class ParryMeleeHitPatch
    {
        /// <summary>
        /// Saves any outer MeleeCall and clears it, so the finalizer restores only a value set
        /// during this call.
        /// </summary>
        static void Prefix(out ParryMeleeCall __state) { __state = ParryCombat.MeleeCall; ParryCombat.MeleeCall = null; }

        static Exception Finalizer(Exception __exception, ParryMeleeCall __state)
        {
            // Finalizers run even when the original throws, so lowered damage and force are put
            // back before the outer value returns.
            if (ParryCombat.MeleeCall != null) ParryCombat.MeleeCall.Restore();
            ParryCombat.MeleeCall = __state;
            return __exception;
        }

        /// <summary>
        /// Inserts the equivalent of "if (ParryCombat.Melee(this, collision, local 0)) return;"
        /// right after the store to sinceLastDamage. Local slot 0 is passed as the impact argument.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            var code = new List<CodeInstruction>(instructions);
            FieldInfo sinceLastDamage = AccessTools.Field(typeof(CollisionWeapon), "sinceLastDamage");
            int site = -1, sites = 0;
            for (int i = 0; i < code.Count; i++) if (code[i].opcode == OpCodes.Stfld && Equals(code[i].operand, sinceLastDamage)) { site = i + 1; sites++; }
            // Any count other than one throws, so Harmony fails this patch instead of inserting
            // the call at an uncertain place.
            if (sites != 1 || site >= code.Count) throw new InvalidOperationException("Parry melee damage gate changed; expected exactly one sinceLastDamage store.");
            Label ordinary = generator.DefineLabel();
            var start = new CodeInstruction(OpCodes.Ldarg_0);
            // Labels and exception block markers move from the old instruction to the inserted
            // one, so jumps that targeted this point now run the check first. The old instruction
            // gets the label for the false branch.
            start.labels.AddRange(code[site].labels);
            code[site].labels.Clear();
            start.blocks.AddRange(code[site].blocks);
            code[site].blocks.Clear();
            code[site].labels.Add(ordinary);
            code.InsertRange(site, new[] { start, new CodeInstruction(OpCodes.Ldarg_1), new CodeInstruction(OpCodes.Ldloc_0), new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ParryCombat), nameof(ParryCombat.Melee))), new CodeInstruction(OpCodes.Brfalse, ordinary), new CodeInstruction(OpCodes.Ret) });
            return code;
        }
    }

    [HarmonyPatch(typeof(MeleeWeapon), "Swing")]
    public static class ParryMeleeSwingPatch
    {
        static void Prefix(MeleeWeapon __instance)
        {
            // Every parry state under the weapon, including inactive children, starts a new swing.
            foreach (var state in __instance.GetComponentsInChildren<ParryMeleeState>(true)) state.NewSwing();
        }
    }

    [HarmonyPatch]
    public static class ParryProjectilePoolPatch
    {
        /// <summary>
        /// The same reset prefix is applied to both Release and Reset.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ProjectileHit), "Release");
            yield return AccessTools.Method(typeof(ProjectileHit), "Reset");
        }

        static void Prefix(ProjectileHit __instance)
        {
            var state = ParryProjectileState.For(__instance.gameObject, false);
            // Clears parry state when the projectile is released or reset.
            if (state != null) state.ResetForPool();
        }
    }

    [HarmonyPatch(typeof(GameObjectPooling.PooledInstance), "Release")]
    public static class ParryPoolReleaseOrderPatch
    {
        static void Prefix(GameObjectPooling.PooledInstance __instance)
        {
            GameObject pooled = __instance.m_gameObject;
            // A single lookup returns early for pooled objects without parry state, before the
            // full search allocates an array.
            if (pooled == null || pooled.GetComponentInChildren<ParryProjectileState>(true) == null) return;
            foreach (var state in pooled.GetComponentsInChildren<ParryProjectileState>(true)) state.ResetForPool();
        }
    }

    [HarmonyPatch(typeof(CollisionWeapon), "Release")]
    public static class ParryMeleePoolPatch
    {
        /// <summary>
        /// Melee state and attack rules on a released weapon are reset for reuse.
        /// </summary>
        static void Prefix(CollisionWeapon __instance)
        {
            var state = __instance.GetComponent<ParryMeleeState>();
            if (state != null) state.ResetForPool();
            var rules = __instance.GetComponent<ParryAttackRules>();
            if (rules != null) rules.ResetForPool();
        }
    }

    internal static class ParryX
    {
        /// <summary>
        /// Option strings compared against node field values; a field selects an option only when
        /// its text matches exactly.
        /// </summary>
        internal const string Window = "PARRYWINDOW"; internal const string Event = "WHENPARRIED"; internal const string Deflect = "DEFLECTPROJECTILE"; internal const string Properties = "PARRYPROPERTIES";
        internal const string Timed = "Open timed window"; internal const string Stay = "Open until closed"; internal const string Close = "Close window";
        internal const string Both = "Melee and projectiles"; internal const string Melee = "Melee only"; internal const string Projectile = "Projectiles only";
        internal const string Body = "Any hit on defender"; internal const string Contact = "Connected guard objects"; internal const string Reverse = "Reverse automatically"; internal const string Hold = "Hold for Deflect projectile"; internal const string Discard = "Discard projectile";
        internal const string Allowed = "Can be parried"; internal const string Perfect = "Perfect parry only"; internal const string Never = "Cannot be parried"; internal const string Reset = "Remove custom rule";

        /// <summary>
        /// Passes the value and fallback through EffectObjectX.Finite, then clamps the result to
        /// [min, max].
        /// </summary>
        internal static float Number(float value, float fallback, float min, float max) { return Mathf.Clamp(EffectObjectX.Finite(value, fallback), min, max); }
        internal static void Info(string text) { if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogInfo("(Parry) " + text); }
        internal static void Warn(string text) { if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(Parry) " + text); }
        /// <summary>
        /// Resolves a transform to the Unit in its parents, or else to the holder's unit when it
        /// sits under a held Holdable.
        /// </summary>
        internal static Unit UnitOf(Transform t) { if (t == null) return null; var unit = t.GetComponentInParent<Unit>(); if (unit != null) return unit; var holdable = t.GetComponentInParent<Holdable>(); return holdable != null && holdable.holderData != null ? holdable.holderData.unit : null; }
        /// <summary>
        /// Attribution order: the reflected owner of a parried projectile, then a MeleeWeapon's
        /// connected unit, then the unit of the TeamHolder's spawner, then the unit above the
        /// attack itself.
        /// </summary>
        internal static Unit Owner(GameObject attack)
        {
            if (attack == null) return null;
            var projectile = attack.GetComponent<ParryProjectileState>() ?? attack.GetComponentInParent<ParryProjectileState>();
            if (projectile != null && projectile.ReflectedOwner != null) return projectile.ReflectedOwner;
            var melee = attack.GetComponent<MeleeWeapon>() ?? attack.GetComponentInParent<MeleeWeapon>();
            if (melee != null && melee.connectedData != null) return melee.connectedData.unit;
            var team = attack.GetComponent<TeamHolder>() ?? attack.GetComponentInParent<TeamHolder>();
            return team != null && team.spawner != null ? UnitOf(team.spawner.transform) : UnitOf(attack.transform);
        }
        /// <summary>
        /// A unit counts as dead if either its own flag or its data's Dead flag is set; without
        /// data only the unit flag counts.
        /// </summary>
        internal static bool Alive(Unit unit) { return unit != null && !unit.dead && (unit.data == null || !unit.data.Dead); }
        /// <summary>
        /// Uses the main rig, then the unit transform, and the origin when the unit is null.
        /// </summary>
        internal static Vector3 Position(Unit unit) { return unit != null && unit.data != null && unit.data.mainRig != null ? unit.data.mainRig.position : unit != null ? unit.transform.position : Vector3.zero; }
        /// <summary>
        /// Uses the forward object, then the unit transform, and world forward when the unit is
        /// null.
        /// </summary>
        internal static Vector3 Forward(Unit unit) { return unit != null && unit.data != null && unit.data.characterForwardObject != null ? unit.data.characterForwardObject.forward : unit != null ? unit.transform.forward : Vector3.forward; }
        /// <summary>
        /// Lists the held right and left weapons first, the left only when it differs. Then it adds
        /// every CollisionWeapon under the unit, inactive ones included, without duplicates.
        /// </summary>
        internal static List<GameObject> Weapons(Unit unit)
        {
            var result = new List<GameObject>();
            if (unit == null) return result;
            if (unit.data != null && unit.data.weaponHandler != null) { var right = unit.data.weaponHandler.rightWeapon; var left = unit.data.weaponHandler.leftWeapon; if (right != null) result.Add(right.gameObject); if (left != null && left != right) result.Add(left.gameObject); }
            foreach (var weapon in unit.GetComponentsInChildren<CollisionWeapon>(true)) if (!result.Contains(weapon.gameObject)) result.Add(weapon.gameObject);
            return result;
        }
    }

    /// <summary>
    /// Window configuration built by ParryWindowNode; the value ranges are the ones its Number
    /// clamps enforce.
    /// </summary>
    internal sealed class ParryWindowSettings
    {
        internal float Duration, Perfect, Arc, DamageBlock, ForceBlock, Power, Protection, HoldTimeout;
        internal int Max;
        internal bool Stay, StopSwing, Children, Horizontal, EnemiesOnly;
        internal string Types, Contact, ProjectileAction, TimeMode;
    }

    public class ParryWindowNode : IDK.NodeScripts.IBehaviorNode
    {
        /// <summary>
        /// Reads fields by index with defaults and builds one settings instance that is passed to
        /// every target. It then closes or opens each target's guard before firing output 0.
        /// </summary>
        public override System.Collections.IEnumerator RunNode(IDK.SavedNode savedNode, Unit unit, System.Collections.Generic.List<IDK.Node.Connection> connections, string[] fields, IDK.NodeRunner nodeRunner)
        {
            string op = X.Get(fields, 0, ParryX.Timed);
            // Targets come from the unit input only when field 1 is exactly "Unit input"; any
            // other value means the running unit.
            Unit[] units = X.Get(fields, 1, "Self") == "Unit input"
                ? X.TargetUnits(connections, unit)
                : X.Self(unit);
            // Each number is clamped, so Arc 500 becomes 360 and Protection 0 becomes 0.01. Max is
            // rounded to an integer, and Horizontal is true only for the exact text "Horizontal".
            var settings = new ParryWindowSettings
            {
                Stay = op == ParryX.Stay,
                Duration = ParryX.Number(X.Num(fields, 2, 0.25f), 0.25f, 0f, 3600f),
                Perfect = ParryX.Number(X.Num(fields, 3, 0.06f), 0.06f, 0f, 3600f),
                Arc = ParryX.Number(X.Num(fields, 4, 120f), 120f, 0f, 360f),
                Types = X.Get(fields, 5, ParryX.Both),
                Contact = X.Get(fields, 6, ParryX.Body),
                DamageBlock = ParryX.Number(X.Num(fields, 7, 1f), 1f, 0f, 1f),
                ForceBlock = ParryX.Number(X.Num(fields, 8, 1f), 1f, 0f, 1f),
                Max = Mathf.RoundToInt(ParryX.Number(X.Num(fields, 9, 1f), 1f, 0f, 10000f)),
                Power = ParryX.Number(X.Num(fields, 10, 0f), 0f, 0f, 1000000f),
                ProjectileAction = X.Get(fields, 11, ParryX.Reverse),
                Protection = ParryX.Number(X.Num(fields, 12, 0.12f), 0.12f, 0.01f, 2f),
                TimeMode = X.Get(fields, 13, "Game time"),
                StopSwing = X.Bool(fields, 14, true),
                Children = X.Bool(fields, 15, true),
                Horizontal = X.Get(fields, 16, "Horizontal") == "Horizontal",
                EnemiesOnly = X.Bool(fields, 17, true),
                HoldTimeout = ParryX.Number(X.Num(fields, 18, 1f), 1f, 0.05f, 30f)
            };
            var objects = NodeToolX.Objects(connections, unit);
            foreach (var target in units)
            {
                if (target == null) continue;
                var guard = target.GetComponent<ParryGuard>();
                // Close acts even on dead units and never adds a guard.
                if (op == ParryX.Close)
                {
                    if (guard != null) guard.Close();
                    continue;
                }
                // Opening needs a living target. A guard is added on first use and receives the
                // running unit, node runner, settings and connected objects.
                if (!ParryX.Alive(target)) continue;
                if (guard == null) guard = target.gameObject.AddComponent<ParryGuard>();
                guard.Open(target, unit, nodeRunner, settings, objects);
            }
            // Output 0 fires once, after all targets are handled.
            yield return IDK.Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }
}
