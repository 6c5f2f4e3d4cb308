/*
 * Routes weapon-hit side effects through WeaponHitX and lets it veto them. A transpiler redirects
 * the damage, force, UnityEvent and delegate calls inside CollisionWeapon.OnCollisionEnter,
 * MeleeWeaponSpawn.DoEffect and the DoEvent coroutine of MeleeWeaponEvent to WeaponHitX wrappers,
 * which get the owning component as an extra last argument. Prefix patches skip effect DoEffect
 * bodies, screen shake and collision sound whenever WeaponHitX.Allowed returns false for the given
 * numeric category. When a CollisionWeapon is released, its WeaponHitState rules are reset so the
 * next use starts clean.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Events;

namespace AlroTec
{
    [HarmonyPatch]
    public static class WeaponHitCorePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(CollisionWeapon), "OnCollisionEnter");
            yield return AccessTools.Method(typeof(MeleeWeaponSpawn), nameof(MeleeWeaponSpawn.DoEffect));

            // MeleeWeaponEvent.DoEvent is a coroutine whose body runs in a nested state-machine
            // type named with a "<DoEvent>" prefix, so its MoveNext is patched; only the first
            // matching type is yielded.
            foreach (Type type in typeof(MeleeWeaponEvent).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (type.Name.StartsWith("<DoEvent>", StringComparison.Ordinal))
                {
                    yield return AccessTools.Method(type, "MoveNext");
                    yield break;
                }
            }
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            Dictionary<MethodInfo, MethodInfo> wrappers = new Dictionary<MethodInfo, MethodInfo>
            {
                {
                    AccessTools.Method(typeof(Damagable), nameof(Damagable.TakeDamage),
                        new Type[] { typeof(float), typeof(Vector3), typeof(Unit), typeof(DamageType) }),
                    AccessTools.Method(typeof(WeaponHitX), nameof(WeaponHitX.Damage))
                },
                {
                    AccessTools.Method(typeof(WilhelmPhysicsFunctions), nameof(WilhelmPhysicsFunctions.AddForceWithMinWeight),
                        new Type[] { typeof(Rigidbody), typeof(Vector3), typeof(ForceMode), typeof(float) }),
                    AccessTools.Method(typeof(WeaponHitX), nameof(WeaponHitX.Force))
                },
                {
                    AccessTools.Method(typeof(UnityEvent), nameof(UnityEvent.Invoke)),
                    AccessTools.Method(typeof(WeaponHitX), nameof(WeaponHitX.Event))
                },
                {
                    AccessTools.Method(typeof(Action<Collision, float, Vector3>), "Invoke"),
                    AccessTools.Method(typeof(WeaponHitX), nameof(WeaponHitX.DamageCallback))
                },
                {
                    AccessTools.Method(typeof(Action<Collision, float>), "Invoke"),
                    AccessTools.Method(typeof(WeaponHitX), nameof(WeaponHitX.CollisionCallback))
                }
            };
            // Non-null only for the coroutine's MoveNext, where ldarg.0 is the state machine and
            // this field holds the MeleeWeaponEvent; in the other targets ldarg.0 is already the
            // owning instance.
            FieldInfo iteratorOwner = AccessTools.Field(__originalMethod.DeclaringType, "<>4__this");
            bool core = __originalMethod.DeclaringType == typeof(CollisionWeapon);
            int damage = 0;
            int force = 0;
            int callbacks = 0;

            foreach (CodeInstruction instruction in instructions)
            {
                MethodInfo wrapper;
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                    && instruction.operand is MethodInfo original
                    && wrappers.TryGetValue(original, out wrapper))
                {
                    // The call's arguments are already on the stack, so pushing the owner here
                    // makes it the wrapper's last parameter.
                    CodeInstruction owner = new CodeInstruction(OpCodes.Ldarg_0);
                    // Moving labels and exception blocks to the inserted load makes branches into
                    // this call also push the owner; leaving them on the call would jump past it
                    // with a short stack.
                    owner.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    owner.blocks.AddRange(instruction.blocks);
                    instruction.blocks.Clear();

                    yield return owner;
                    if (iteratorOwner != null)
                    {
                        yield return new CodeInstruction(OpCodes.Ldfld, iteratorOwner);
                    }

                    // The wrappers are static, so a callvirt becomes call and the original
                    // receiver stays on the stack as the wrapper's first parameter.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = wrapper;
                    if (wrapper.Name == nameof(WeaponHitX.Damage)) damage++;
                    else if (wrapper.Name == nameof(WeaponHitX.Force)) force++;
                    else callbacks++;
                }

                yield return instruction;
            }

            // Expected rewrites are 2 damage, 2 force and 3 callbacks in CollisionWeapon and
            // exactly 1 callback elsewhere; e.g. finding only 1 damage call throws, so patching
            // fails instead of leaving some hits unwrapped.
            if (damage != (core ? 2 : 0) || force != (core ? 2 : 0) || callbacks != (core ? 3 : 1))
            {
                throw new InvalidOperationException("Weapon hit layout changed: damage=" + damage + ", force=" + force + ", callbacks=" + callbacks);
            }
        }
    }

    [HarmonyPatch]
    public static class WeaponHitEffectsPatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (Type type in typeof(CollisionWeaponEffect).Assembly.GetTypes())
            {
                // Abstract types are skipped, and DeclaredMethod returns only a DoEffect declared
                // on the type itself, so each body is patched once rather than again for
                // inheriting subclasses.
                if (type.IsAbstract || !typeof(CollisionWeaponEffect).IsAssignableFrom(type)) continue;

                MethodInfo method = AccessTools.DeclaredMethod(type, nameof(CollisionWeaponEffect.DoEffect));
                if (method != null) yield return method;
            }
        }

        private static bool Prefix(CollisionWeaponEffect __instance)
        {
            // Maps MeleeWeaponSpawn to category 1, MeleeWeaponEvent to 4 and every other effect to
            // 2; returning false skips the original DoEffect.
            int category = __instance is MeleeWeaponSpawn ? 1 : __instance is MeleeWeaponEvent ? 4 : 2;
            return WeaponHitX.Allowed(__instance, category);
        }
    }

    [HarmonyPatch(typeof(CollisionWeapon), "DoScreenShake")]
    public static class WeaponHitShakePatch
    {
        private static bool Prefix(CollisionWeapon __instance)
        {
            return WeaponHitX.Allowed(__instance, 6);
        }
    }

    [HarmonyPatch(typeof(CollisionSound), nameof(CollisionSound.DoEffect))]
    public static class WeaponHitSoundPatch
    {
        private static bool Prefix(CollisionSound __instance)
        {
            return WeaponHitX.Allowed(__instance, 5);
        }
    }

    [HarmonyPatch(typeof(CollisionWeapon), "Release")]
    public static class WeaponHitPoolPatch
    {
        private static void Prefix(CollisionWeapon __instance)
        {
            WeaponHitState state = WeaponHitX.State(__instance);
            // No state may exist for this weapon, in which case nothing is reset.
            if (state != null) state.ResetRules();
        }
    }
}
