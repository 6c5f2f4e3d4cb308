/*
 * Switches off DamageIndicator's rate limit for damage dealt while a Deal_Damage node's coroutine
 * is stepping. A postfix wraps every Deal_Damage.RunNode enumerator in Scope, which raises a
 * thread-static depth counter during each MoveNext. When DamageIndicator's TakeDamagePatch.Prefix
 * is loaded with the expected signature, a transpiler feeds the result of its single LimitRate
 * getter call through DealDamageDisplay.LimitRate. That method yields false whenever the depth is
 * above zero.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;

namespace AlroTec {
    internal static class DealDamageDisplay {
        [ThreadStatic] private static int _depth;  // delivery depth on a runner's owner thread
        /// <summary>
        /// Returns enabled unchanged outside any Scope step and false inside one: true at depth 1
        /// gives false.
        /// </summary>
        internal static bool LimitRate(bool enabled) { return enabled && _depth == 0; }

        internal sealed class Scope : IEnumerator, IDisposable {
            private IEnumerator _inner;
            internal Scope(IEnumerator inner) { _inner = inner; }
            public object Current { get { return _inner == null ? null : _inner.Current; } }
            public bool MoveNext() {
                if (_inner == null) { return false; }
                _depth++;
                // The depth goes up around each step and back down in finally, so it stays
                // balanced even when the wrapped step throws. Nested scopes on one thread add up,
                // and only synchronous work inside MoveNext sees the raised depth.
                try { return _inner.MoveNext(); } finally { _depth--; }
            }
            public void Reset() { throw new NotSupportedException(); }
            /// <summary>
            /// Disposes the wrapped enumerator once; afterwards Current is null and MoveNext
            /// returns false.
            /// </summary>
            public void Dispose() {
                IEnumerator inner = _inner; _inner = null;
                var d = inner as IDisposable;
                if (d != null) { d.Dispose(); }
            }
        }
    }

    [HarmonyPatch(typeof(Deal_Damage), nameof(Deal_Damage.RunNode))]
    public static class DealDamageDisplayScopePatch {
        private static void Postfix(ref IEnumerator __result) {
            // A null result is left as is.
            if (__result != null) { __result = new DealDamageDisplay.Scope(__result); }
        }
    }

    // Only when DamageIndicator's hook is already present.
    [HarmonyPatch]
    public static class DealDamageIndicatorRatePatch {
        private static MethodInfo _limitRate;
        static IEnumerable<MethodBase> TargetMethods() {
            // Takes the first loaded assembly that defines both types. A Prefix or getter with an
            // unexpected shape gets a warning and yields no patch target.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
                Type patch = asm.GetType("DamageIndicator.TakeDamagePatch", false);
                Type main = asm.GetType("DamageIndicator.Main", false);
                if (patch == null || main == null) { continue; }
                MethodInfo target = patch.GetMethod("Prefix",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null, new[] { typeof(HealthHandler), typeof(float) }, null);
                MethodInfo rate = main.GetMethod("get_LimitRate",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null, Type.EmptyTypes, null);
                if (target == null || target.ReturnType != typeof(void)
                    || rate == null || rate.ReturnType != typeof(bool)) {
                    if (AlroTecPlugin.Log != null) {
                        AlroTecPlugin.Log.LogWarning(
                            "(Deal damage display) Unsupported DamageIndicator signature; left untouched.");
                    }
                    yield break;
                }
                // Stored for the transpiler, which runs only on the target returned here.
                _limitRate = rate;
                yield return target;
                yield break;
            }
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
            var code = new List<CodeInstruction>(instructions);
            int count = 0;
            foreach (CodeInstruction instruction in code) {
                if (_limitRate != null && instruction.Calls(_limitRate)) { count++; }
            }
            // Anything other than exactly one getter call leaves the method unchanged, with a
            // warning.
            if (count != 1) {
                if (AlroTecPlugin.Log != null) {
                    AlroTecPlugin.Log.LogWarning(
                        "(Deal damage display) Unsupported DamageIndicator rate check; left untouched.");
                }
                return code;
            }
            MethodInfo suppress = typeof(DealDamageDisplay).GetMethod(nameof(DealDamageDisplay.LimitRate),
                BindingFlags.NonPublic | BindingFlags.Static);
            var result = new List<CodeInstruction>(code.Count + 1);
            foreach (CodeInstruction instruction in code) {
                result.Add(instruction);
                if (instruction.Calls(_limitRate)) {
                    // The inserted call consumes the bool the getter left on the stack and pushes
                    // LimitRate's result in its place, leaving the surrounding code intact.
                    result.Add(new CodeInstruction(OpCodes.Call, suppress));
                }
            }
            return result;
        }
    }
}
