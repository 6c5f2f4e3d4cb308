/*
 * Attributes each health loss to a kind of source and a responsible unit, and publishes it through
 * DamageTriggerRelay. Spawned objects are labelled in a weak table, and the native hit sites in
 * ProjectileHit, Explosion and the Deal_Damage node are rewritten to call NativeHit or SkillHit,
 * which park a Ticket naming target and source around the TakeDamage call. The
 * HealthHandler.TakeDamage prefix turns a matching ticket into Current and records the damager.
 * Its transpiler routes the subtracting health store through WriteHealth, and its finalizer
 * restores the outer values, so nested damage calls keep their own attribution. All of this state
 * is thread-static.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS;
using TFBGames;
using UnityEngine;

namespace AlroTec
{
    internal static class DamageHooks
    {
        /// <summary>
        /// Source kind, responsible unit, and the mark-flow cause captured when the value is built.
        /// </summary>
        internal struct Attribution
        {
            internal DamageOrigin Kind;
            internal Unit Caster;
            internal MarkFlowContext Cause;

            internal Attribution(DamageOrigin kind, Unit caster)
            {
                Kind = kind; Caster = caster;
                // Cause comes from the flow running at construction time, so an attribution built
                // inside a node run carries that run.
                Cause = DamageTriggerRelay.DamageCause(MarkEventFlow.Current);
            }
        }
        /// <summary>
        /// Hand-off from Invoke to the TakeDamage prefix; only the call whose instance is Target
        /// consumes it.
        /// </summary>
        internal struct Ticket
        {
            internal Damagable Target;
            internal Attribution Source;
        }
        /// <summary>
        /// Thread-static, so hand-offs on different threads do not mix.
        /// </summary>
        [ThreadStatic]
        internal static Ticket Pending;
        /// <summary>
        /// Attribution of the HealthHandler.TakeDamage call now running; WriteHealth reads it.
        /// </summary>
        [ThreadStatic]
        internal static Attribution Current;
        /// <summary>
        /// Damager argument of the HealthHandler.TakeDamage call now running.
        /// </summary>
        [ThreadStatic]
        internal static Unit NativeAttacker;

        /// <summary>
        /// Labels a spawned object so that hits it emits are credited to kind and actor, and
        /// returns the object so calls can be chained.
        /// </summary>
        internal static GameObject Tag(GameObject spawned, DamageOrigin kind, Unit actor)
        {
            return Tag(spawned, new Attribution(kind, actor));
        }

        private static GameObject Tag(GameObject spawned, Attribution source)
        {
            if (spawned != null)
            {
                // ConditionalWeakTable.Add throws on an existing key, so removing first lets a
                // retag replace the label. A kind of Unknown only clears it.
                Origins.Remove(spawned);
                if (source.Kind != DamageOrigin.Unknown)
                    Origins.Add(spawned, new Label { Source = source });
            }
            return spawned;
        }

        /// <summary>
        /// Drops the label from the component's object, so later hits from it fall back to the
        /// weapon lookup.
        /// </summary>
        internal static void Untag(Component source)
        {
            if (source != null) Origins.Remove(source.gameObject);
        }

        /// <summary>
        /// Walks from the emitter up through its parents. The nearest labelled object wins;
        /// otherwise the nearest Weapon gives a Weapon attribution whose unit is the native
        /// attacker if one is given, else the weapon's connected unit. A CollisionWeapon emitter
        /// with no such ancestor still counts as Weapon when an attacker is known, and anything
        /// else yields the default attribution.
        /// </summary>
        private static Attribution Origin(Component emitter, Unit nativeAttacker)
        {
            if (emitter == null) return default(Attribution);
            for (var tracked = emitter.transform; tracked != null; tracked = tracked.parent)
            {
                Label label;
                if (Origins.TryGetValue(tracked.gameObject, out label)) return label.Source;
                Weapon weapon = tracked.GetComponent<Weapon>();
                if (weapon != null) return new Attribution(DamageOrigin.Weapon,
                    nativeAttacker != null ? nativeAttacker
                    : weapon.connectedData != null ? weapon.connectedData.unit : null);
            }
            return emitter is CollisionWeapon && nativeAttacker != null
                ? new Attribution(DamageOrigin.Weapon, nativeAttacker)
                : default(Attribution);
        }

        private static void Invoke(Damagable target, float damage, Vector3 direction, Unit attacker,
                                   DamageType damageType, Attribution source)
        {
            // The outer ticket is restored even if TakeDamage throws, so a damage call made during
            // another keeps the outer hand-off intact, and a ticket that no prefix consumed does
            // not leak into the next hit.
            Ticket outer = Pending;
            Pending = new Ticket { Target = target, Source = source };
            try { target.TakeDamage(damage, direction, attacker, damageType); }
            finally { Pending = outer; }
        }

        private static Attribution NativeOrigin(Component emitter, Unit attacker)
        {
            // Skipped while nobody listens, so the parent walk costs nothing then; lookup errors
            // are logged and yield the default attribution.
            if (!DamageTriggerRelay.Listening) return default(Attribution);
            try { return Origin(emitter, attacker); }
            catch (Exception ex)
            {
                AcNodeFixes.Warn("Damage source observation", ex);
                return default(Attribution);
            }
        }

        /// <summary>
        /// Stands in for a Damagable or HealthHandler TakeDamage call at native hit sites; emitter
        /// is the patched method's instance, pushed as the extra last argument.
        /// </summary>
        internal static void NativeHit(Damagable target, float damage, Vector3 direction,
                                        Unit attacker, DamageType damageType, Component emitter)
        {
            Invoke(target, damage, direction, attacker, damageType, NativeOrigin(emitter, attacker));
        }

        /// <summary>
        /// Stands in for the TakeDamage calls in the Deal_Damage node; caster is the node's unit
        /// field, so the hit counts as Skill damage from that unit.
        /// </summary>
        internal static void SkillHit(HealthHandler target, float damage, Vector3 direction,
                                       Unit attacker, DamageType damageType, Unit caster)
        {
            Invoke(target, damage, direction, attacker, damageType,
                new Attribution(DamageOrigin.Skill, caster));
        }

        /// <summary>
        /// Replaces the store of the subtracted health inside HealthHandler.TakeDamage; its (data,
        /// value) parameters match the stack of that stfld, and the write always happens before any
        /// observation. Only a loss that DamageWindow.HealthLoss reports as positive is published,
        /// and a NaN loss fails the check as well.
        /// </summary>
        internal static void WriteHealth(DataHandler data, float updated)
        {
            float before = data.health;
            data.health = updated;
            if (!DamageTriggerRelay.Listening) return;
            try
            {
                float loss = DamageWindow.HealthLoss(before, updated, data.maxHealth);
                if (!(loss > 0)) return;
                // A Skill hit is credited to its caster; otherwise the damager passed to
                // TakeDamage is preferred, with the attribution's caster as the fallback.
                Unit attacker = Current.Kind == DamageOrigin.Skill ? Current.Caster
                    : NativeAttacker != null ? NativeAttacker : Current.Caster;
                DamageTriggerRelay.Publish(data.unit, attacker, Current.Kind, loss, Current.Cause);
            }
            catch (Exception ex) { AcNodeFixes.Warn("Damage trigger observation", ex); }
        }

        /// <summary>
        /// Keys are held weakly, so a label does not keep its GameObject wrapper alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GameObject, Label>
            Origins = new System.Runtime.CompilerServices.ConditionalWeakTable<GameObject, Label>();

        /// <summary>
        /// Reference wrapper, because the table's values must be a class.
        /// </summary>
        private sealed class Label { internal Attribution Source; }

        /// <summary>
        /// Wraps SpawnProjectile and labels the result with kind and the spawning unit.
        /// </summary>
        internal static GameObject SpawnWithOrigin(ProjectilesSpawnManager manager, GameObject prefab,
            Vector3 position, Quaternion rotation, Unit unit, byte weaponIndex, Vector3 spawnDirection,
            Vector3 directionToTarget, Rigidbody target, Vector3 forward, out Projectile projectile,
            bool fromPrefabId, byte? seed, DamageOrigin kind)
        {
            return Tag(manager.SpawnProjectile(prefab, position, rotation, unit, weaponIndex,
                spawnDirection, directionToTarget, target, forward, out projectile, fromPrefabId, seed),
                kind, unit);
        }

        /// <summary>
        /// Instantiates the prefab and labels it as Skill damage from caster.
        /// </summary>
        internal static GameObject SpawnSkillExplosion(GameObject prefab, Unit caster)
        {
            return Tag(UnityEngine.Object.Instantiate(prefab), DamageOrigin.Skill, caster);
        }

        /// <summary>
        /// The payload inherits the attribution Origin finds for the emitter; if that lookup
        /// throws, the payload is returned unlabelled so spawning still succeeds.
        /// </summary>
        internal static GameObject SpawnImpactPayload(GameObject prefab, Vector3 position,
                                                      Quaternion rotation, Component emitter)
        {
            GameObject payload = UnityEngine.Object.Instantiate(prefab, position, rotation);
            try { return Tag(payload, Origin(emitter, null)); }
            catch (Exception ex)
            {
                AcNodeFixes.Warn("Damage payload observation", ex);
                return payload;
            }
        }

    }

    /// <summary>
    /// Tracks attribution across each HealthHandler.TakeDamage call with this four-argument
    /// signature.
    /// </summary>
    [HarmonyPatch(typeof(HealthHandler), "TakeDamage", new[] {
        typeof(float), typeof(Vector3), typeof(Unit), typeof(DamageType) })]
    internal static class DamageHealthWritePatch
    {
        // Saved outer state; Entered tells the finalizer that the prefix actually ran.
        internal struct Context
        {
            internal DamageHooks.Attribution Source;
            internal Unit NativeAttacker;
            internal bool Entered;
        }

        // Runs before other prefixes. Current starts empty and is filled only from a ticket
        // targeting this instance, which is then cleared so that a nested call cannot reuse it.
        [HarmonyPriority(Priority.First)]
        private static void Prefix(HealthHandler __instance, Unit damager, out Context __state)
        {
            __state = new Context
            {
                Source = DamageHooks.Current,
                NativeAttacker = DamageHooks.NativeAttacker, Entered = true,
            };
            DamageHooks.Current = default(DamageHooks.Attribution);
            DamageHooks.NativeAttacker = damager;
            if (ReferenceEquals(DamageHooks.Pending.Target, __instance))
            {
                DamageHooks.Current = DamageHooks.Pending.Source;
                DamageHooks.Pending = default(DamageHooks.Ticket);
            }
        }

        // Restores the outer Current and NativeAttacker after the call, whether it returned or
        // threw.
        private static void Finalizer(Context __state)
        {
            if (__state.Entered)
            {
                DamageHooks.Current = __state.Source;
                DamageHooks.NativeAttacker = __state.NativeAttacker;
            }
        }

        // Requires exactly two stores to DataHandler.health and replaces the one preceded by Sub
        // (the last such store, if there are several) with a WriteHealth call; any other layout
        // throws.
        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var source = new System.Collections.Generic.List<CodeInstruction>(instructions);
            var health = AccessTools.Field(typeof(DataHandler), "health");
            int replace = -1, count = 0;
            for (int i = 1; i < source.Count; i++)
            {
                if (source[i].opcode != OpCodes.Stfld || !Equals(source[i].operand, health)) continue;
                count++;
                if (source[i - 1].opcode == OpCodes.Sub) replace = i;
            }
            if (replace < 0 || count != 2) throw new InvalidOperationException("Native damage subtraction/clamp layout changed.");
            source[replace].opcode = OpCodes.Call;
            source[replace].operand = AccessTools.Method(typeof(DamageHooks), "WriteHealth");
            return source;
        }
    }

    internal static class DamagePatchIL
    {
        /// <summary>
        /// Parameter types of the TakeDamage overload that these patches look for.
        /// </summary>
        internal static readonly System.Type[] HitSignature = new[] {
            typeof(float), typeof(Vector3), typeof(Unit), typeof(DamageType) };

        /// <summary>
        /// Finds the nested IEnumerator type whose name starts with &lt;factory&gt; and returns its
        /// MoveNext, where the iterator method's body runs; throws if no such type exists.
        /// </summary>
        internal static System.Reflection.MethodInfo Iterator(System.Type owner, string factory)
        {
            foreach (System.Type nested in owner.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            if (nested.Name.StartsWith("<" + factory + ">", StringComparison.Ordinal) &&
                typeof(IEnumerator).IsAssignableFrom(nested))
                return AccessTools.Method(nested, "MoveNext");
            throw new MissingMethodException(owner.FullName, factory);
        }

        /// <summary>
        /// Turns each matching call into a call to replacement, inserting append's instructions
        /// just before it; the match count must equal expected or the transpile throws.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<CodeInstruction> Replace(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions,
            Func<CodeInstruction, bool> matches, System.Reflection.MethodInfo replacement,
            int expected, params CodeInstruction[] append)
        {
            var result = new System.Collections.Generic.List<CodeInstruction>();
            int count = 0;
            foreach (CodeInstruction code in instructions)
            {
                if (matches(code))
                {
                    count++;
                    for (int j = 0; j < append.Length; j++)
                    {
                        var added = new CodeInstruction(append[j].opcode, append[j].operand);
                        // Labels and exception blocks move to the first inserted instruction, so
                        // jumps that targeted the call also run the added loads and the stack
                        // stays balanced.
                        if (j == 0)
                        {
                            added.labels.AddRange(code.labels); code.labels.Clear();
                            added.blocks.AddRange(code.blocks); code.blocks.Clear();
                        }
                        result.Add(added);
                    }
                    code.opcode = OpCodes.Call;
                    code.operand = replacement;
                }
                result.Add(code);
            }
            if (count != expected)
                throw new InvalidOperationException(replacement.Name + " expected " +
                    expected + " known calls, found " + count);
            return result;
        }

        /// <summary>
        /// Instructions that load the iterator's unit field from this, for use as an extra call
        /// argument; throws if the field is missing or is not a Unit.
        /// </summary>
        internal static CodeInstruction[] Actor(System.Reflection.MethodBase iterator)
        {
            System.Reflection.FieldInfo unit = AccessTools.Field(iterator.DeclaringType, "unit");
            if (unit == null || unit.FieldType != typeof(Unit))
                throw new MissingFieldException(iterator.DeclaringType.FullName, "unit");
            return new[] { new CodeInstruction(OpCodes.Ldarg_0),
                           new CodeInstruction(OpCodes.Ldfld, unit) };
        }

        /// <summary>
        /// True for a call or callvirt to a method declared exactly on owner with that name;
        /// overloads are not told apart.
        /// </summary>
        internal static bool Call(CodeInstruction code, System.Type owner, string name)
        {
            System.Reflection.MethodInfo method = code.operand as System.Reflection.MethodInfo;
            return (code.opcode == OpCodes.Call || code.opcode == OpCodes.Callvirt) &&
                   method != null && method.DeclaringType == owner && method.Name == name;
        }

        /// <summary>
        /// Narrows Call to Object.Instantiate overloads that return GameObject and take args
        /// parameters; method is non-null whenever Call succeeded.
        /// </summary>
        internal static bool Instantiate(CodeInstruction code, int args)
        {
            var method = code.operand as System.Reflection.MethodInfo;
            return Call(code, typeof(UnityEngine.Object), "Instantiate") &&
                   method.ReturnType == typeof(UnityEngine.GameObject) &&
                   method.GetParameters().Length == args;
        }
    }

    [HarmonyPatch]
    internal static class DamageNativeHitSites
    {
        /// <summary>
        /// Patches ProjectileHit.DoGameplayEffects and Explosion.Explode.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(typeof(ProjectileHit), "DoGameplayEffects",
                new[] { typeof(HitData), typeof(float), typeof(Unit) });
            yield return AccessTools.DeclaredMethod(typeof(Explosion), "Explode", Type.EmptyTypes);
        }

        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions,
            System.Reflection.MethodBase __originalMethod)
        {
            // Both the base and the HealthHandler TakeDamage calls count. ProjectileHit must
            // contain exactly one and Explosion exactly two, and ldarg_0 passes the instance as
            // emitter.
            var original = AccessTools.DeclaredMethod(typeof(Damagable), "TakeDamage", DamagePatchIL.HitSignature);
            var health = AccessTools.DeclaredMethod(typeof(HealthHandler), "TakeDamage", DamagePatchIL.HitSignature);
            return DamagePatchIL.Replace(instructions, code => code.Calls(original) || code.Calls(health),
                AccessTools.Method(typeof(DamageHooks), "NativeHit"),
                __originalMethod.DeclaringType == typeof(ProjectileHit) ? 1 : 2,
                new CodeInstruction(OpCodes.Ldarg_0));
        }
    }

    [HarmonyPatch]
    internal static class DamageDirectSkillSite
    {
        /// <summary>
        /// Targets the MoveNext of the iterator behind Deal_Damage.RunNode, where its damage calls
        /// live.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            return DamagePatchIL.Iterator(typeof(IDK.NodeScripts.Deal_Damage), "RunNode");
        }

        private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions,
            System.Reflection.MethodBase __originalMethod)
        {
            // Exactly two TakeDamage calls are expected, and the appended loads pass the
            // iterator's unit as caster.
            var original = AccessTools.DeclaredMethod(typeof(HealthHandler), "TakeDamage", DamagePatchIL.HitSignature);
            var rootCall = AccessTools.DeclaredMethod(typeof(Damagable), "TakeDamage", DamagePatchIL.HitSignature);
            return DamagePatchIL.Replace(instructions, code => code.Calls(original) || code.Calls(rootCall),
                AccessTools.Method(typeof(DamageHooks), "SkillHit"), 2, DamagePatchIL.Actor(__originalMethod));
        }
    }
}
