/*
 * Hooks projectile hits into on-hit watchers. A transpiler makes ProjectileHit.Hit call Accepted
 * before it first reads allowedHits. Accepted builds an OnHitContact, stores it on a skill
 * projectile's hit history and hands it to every active listener that matches it. Skill-spawned
 * projectiles get their caster and spawn point from a postfix on SpawnProjectile. The static
 * Listeners set is shared with OnHitProjectileListener, which adds and removes itself, and the
 * Reset, Release and pool-release prefixes clear per-projectile state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using AlroTec.IntegratedForce;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    internal static class OnHitProjectiles
    {
        private static float _warningAt;
        /// <summary>
        /// Holds active listeners whose watcher listens for projectiles; entries may be destroyed
        /// Unity objects until Accepted prunes them.
        /// </summary>
        internal static readonly HashSet<OnHitProjectileListener> Listeners = new HashSet<OnHitProjectileListener>();
        internal static readonly MethodInfo Publish = AccessTools.Method(typeof(OnHitWatcher), "Publish");
        internal static readonly FieldInfo Armed = AccessTools.Field(typeof(OnHitWatcher), "armed");
        /// <summary>
        /// Private ProjectileHit fields read on each hit: the hit data, the team holder and the
        /// list of units already hit.
        /// </summary>
        private static readonly FieldInfo Hit = AccessTools.Field(typeof(ProjectileHit), "hit");
        private static readonly FieldInfo Team = AccessTools.Field(typeof(ProjectileHit), "teamHolder");
        private static readonly FieldInfo UnitsHit = AccessTools.Field(typeof(ProjectileHit), "unitsHit");

        internal static void Warn(Exception error)
        {
            // Logs at most one warning every two unscaled seconds so a failure that repeats each
            // frame does not flood the log; warnings in between are dropped.
            if (Time.unscaledTime < _warningAt) return;
            _warningAt = Time.unscaledTime + 2f;
            if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(On hit projectiles) " + error);
        }

        /// <summary>
        /// Binds a listener on go to the watcher, creating the listener if it is absent. If this
        /// frame's hit is already recorded on the projectile and concerns the listener, it is
        /// replayed, so a watcher attached after Accepted ran still sees it.
        /// </summary>
        internal static void Attach(GameObject go, MonoBehaviour watcher)
        {
            OnHitWatcher typed = watcher as OnHitWatcher;
            if (go == null || typed == null || Publish == null || Armed == null) return;
            OnHitProjectileListener listener = go.GetComponent<OnHitProjectileListener>();
            if (listener == null) listener = go.AddComponent<OnHitProjectileListener>();
            listener.Bind(typed);
            SkillProjectileHitHistory history = go.GetComponentInParent<SkillProjectileHitHistory>();
            if (history == null) history = go.GetComponentInChildren<SkillProjectileHitHistory>(true);
            if (history != null && history.Contact != null && history.Contact.Frame == Time.frameCount && listener.Matches(history.Contact))
                try { listener.Notify(history.Contact); } catch (Exception error) { Warn(error); }
        }

        /// <summary>
        /// Runs inside ProjectileHit.Hit through the injected call; any failure is logged through
        /// Warn and swallowed so the game's hit handling goes on.
        /// </summary>
        internal static void Accepted(ProjectileHit projectile)
        {
            try
            {
                if (projectile == null) return;
                SkillProjectileHitHistory owner = projectile.GetComponentInParent<SkillProjectileHitHistory>();
                // Nothing to do when no listener is registered and this is not a skill projectile
                // with a caster.
                if (Listeners.Count == 0 && (owner == null || owner.Caster == null)) return;
                HitData hit = Hit.GetValue(projectile) as HitData;
                if (hit == null) return;
                Unit hitUnit = hit.transform != null ? hit.transform.root.GetComponent<Unit>() : null;
                List<Unit> seen = UnitsHit.GetValue(projectile) as List<Unit>;
                // A unit already in unitsHit is skipped unless the projectile's deltaTime flag is
                // set, so each unit is reported once per projectile.
                if (hitUnit != null && !projectile.deltaTime && seen != null && seen.Contains(hitUnit)) return;
                // The target comes from the collider first, then from the hit transform, and last
                // from the rigidbody's parents.
                Transform collider = hit.collider != null ? hit.collider.transform : hit.transform;
                Unit target = collider != null ? collider.GetComponentInParent<Unit>() : null;
                if (target == null && hit.rigidbody != null) target = hit.rigidbody.GetComponentInParent<Unit>();
                TeamHolder holder = Team.GetValue(projectile) as TeamHolder;
                if (holder == null) holder = projectile.GetComponentInParent<TeamHolder>();
                // The shooter comes from the team holder's spawner; a skill projectile without one
                // falls back to its recorded caster.
                Unit shooter = holder != null && holder.spawner != null ? holder.spawner.GetComponentInParent<Unit>() : null;
                if (shooter == null && owner != null) shooter = owner.Caster;
                // Source is carried only when the caster is the resolved shooter; Object falls
                // back to the collider's root when no unit was hit.
                OnHitContact contact = new OnHitContact
                {
                    Projectile = projectile,
                    Point = hit.point,
                    Unit = target,
                    Object = target != null ? target.gameObject : collider != null ? collider.root.gameObject : null,
                    Shooter = shooter,
                    Frame = Time.frameCount,
                    Source = owner != null && owner.Caster == shooter ? owner.Source : null,
                    Weapon = holder != null && holder.spawnerWeapon != null ? holder.spawnerWeapon.transform : null
                };
                if (owner != null && owner.Caster != null) owner.Remember(contact);
                if (Listeners.Count == 0) return;
                // Iterates over a copy, because listeners remove themselves when disabled or
                // released and changing a HashSet during foreach throws.
                OnHitProjectileListener[] active = new OnHitProjectileListener[Listeners.Count];
                Listeners.CopyTo(active);
                foreach (OnHitProjectileListener listener in active)
                {
                    // Unity's == reports destroyed components as null; removing that stale
                    // reference prunes it from the set.
                    if (listener == null) { Listeners.Remove(listener); continue; }
                    if (!listener.isActiveAndEnabled || !listener.Matches(contact)) continue;
                    try { listener.Notify(contact); }
                    catch (Exception error) { Warn(error); }
                }
            }
            catch (Exception error) { Warn(error); }
        }

        /// <summary>
        /// Reset passes release false, which clears only recorded contacts; Release passes true,
        /// which also drops caster and source and releases listeners.
        /// </summary>
        internal static void Clear(ProjectileHit part, bool release)
        {
            if (part == null) return;
            SkillProjectileHitHistory owner = part.GetComponentInParent<SkillProjectileHitHistory>();
            if (owner != null) owner.Clear(release);
            ClearChildren(part.gameObject, release);
            // Parent listeners are released only when they sit on a native projectile, so a unit's
            // own listeners stay bound.
            if (release) foreach (OnHitProjectileListener listener in part.GetComponentsInParent<OnHitProjectileListener>(true)) if (listener != null && listener.NativeProjectile) listener.Release();
        }

        internal static void ClearPool(GameObject root)
        {
            ClearChildren(root, true);
        }

        private static void ClearChildren(GameObject root, bool release)
        {
            if (root == null) return;
            foreach (SkillProjectileHitHistory history in root.GetComponentsInChildren<SkillProjectileHitHistory>(true)) if (history != null) history.Clear(release);
            if (release) foreach (OnHitProjectileListener listener in root.GetComponentsInChildren<OnHitProjectileListener>(true)) if (listener != null) listener.Release();
        }
    }

    /// <summary>
    /// Tags each spawned object with caster u and spawn transform; Begin also drops any contact
    /// left on the object.
    /// </summary>
    [HarmonyPatch(typeof(IDK.NodeScripts.SpawnProjectileNode), "SpawnProjectile")]
    public static class OnHitSkillProjectileSpawnPatch
    {
        private static void Postfix(GameObject __result, Unit u, Transform spawn)
        {
            if (__result == null) return;
            SkillProjectileHitHistory history = __result.GetComponent<SkillProjectileHitHistory>();
            if (history == null) history = __result.AddComponent<SkillProjectileHitHistory>();
            history.Begin(u, spawn);
        }
    }

    [HarmonyPatch(typeof(ProjectileHit), "Hit")]
    public static class OnHitAcceptedProjectilePatch
    {
        /// <summary>
        /// Before the first ldfld of allowedHits, the ProjectileHit on the stack is duplicated and
        /// the copy is passed to Accepted, leaving the original for the load. Labels and exception
        /// blocks move to the Dup so branches that targeted the load also run the hook.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo allowedHits = AccessTools.Field(typeof(ProjectileHit), "allowedHits");
            MethodInfo visuals = AccessTools.Method(typeof(ProjectileHit), "DoVisualEffects");
            MethodInfo notify = AccessTools.Method(typeof(OnHitProjectiles), "Accepted");
            int reads = 0;
            int visualCalls = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.Calls(visuals)) visualCalls++;
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, allowedHits))
                {
                    reads++;
                    if (reads == 1)
                    {
                        CodeInstruction duplicate = new CodeInstruction(OpCodes.Dup);
                        duplicate.MoveLabelsFrom(instruction);
                        duplicate.MoveBlocksFrom(instruction);
                        yield return duplicate;
                        yield return new CodeInstruction(OpCodes.Call, notify);
                    }
                }
                yield return instruction;
            }
            // Any layout other than three allowedHits reads and one DoVisualEffects call throws,
            // so patching fails instead of injecting at an unintended point.
            if (reads != 3 || visualCalls != 1) throw new InvalidOperationException("On hit projectile layout changed: allowedHits reads=" + reads + ", visual calls=" + visualCalls);
        }
    }

    [HarmonyPatch(typeof(OnHitWatcher), "Update")]
    public static class OnHitProjectilePollPatch
    {
        /// <summary>
        /// A listener takes over from the watcher's own polling, so Update is skipped whenever one
        /// exists.
        /// </summary>
        private static bool Prefix(OnHitWatcher __instance) { return __instance.GetComponent<OnHitProjectileListener>() == null; }
    }

    [HarmonyPatch(typeof(OnHitWatcher), "OnCollisionEnter")]
    public static class OnHitProjectileCollisionPatch
    {
        private static bool Prefix(OnHitWatcher __instance)
        {
            OnHitProjectileListener listener = __instance.GetComponent<OnHitProjectileListener>();
            // Collision handling is skipped for an unbound listener and for a native projectile
            // listener whose watcher listens for projectiles, since those hits come through
            // Accepted.
            return listener == null || (listener.Watcher != null && (!__instance.listenProjectile || !listener.NativeProjectile));
        }
    }

    [HarmonyPatch(typeof(ProjectileHit), "Reset")]
    public static class OnHitProjectileResetPatch
    {
        private static void Prefix(ProjectileHit __instance) { OnHitProjectiles.Clear(__instance, false); }
    }

    [HarmonyPatch(typeof(ProjectileHit), "Release")]
    public static class OnHitProjectileReleasePatch
    {
        private static void Prefix(ProjectileHit __instance) { OnHitProjectiles.Clear(__instance, true); }
    }

    [HarmonyPatch(typeof(GameObjectPooling.PooledInstance), "Release")]
    public static class OnHitPooledInstanceReleasePatch
    {
        private static void Prefix(GameObjectPooling.PooledInstance __instance)
        {
            if (__instance != null) OnHitProjectiles.ClearPool(__instance.m_gameObject);
        }
    }
}
