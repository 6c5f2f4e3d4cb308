/*
 * Checks how PatchHost applies Harmony patch classes from the test assembly. A class whose
 * transpiler throws is counted as failed, and the patches it had already made are removed. A class
 * whose target lookup throws TypeLoadException stays pending and is retried on a timer until it
 * succeeds or is given up. Each test narrows the assembly to the classes it needs, calls ApplyAll,
 * asserts the Ok, Fail and Pending counts and the patched return values, then unpatches its own
 * Harmony id.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AlroTec.Tests.CrashGuard
{
    public static class PatchTargets
    {
        /// <summary>
        /// NoInlining keeps the JIT from copying these tiny bodies into callers, where a call would
        /// skip the Harmony patch. Each method returns its own number so a test can tell which
        /// patches ran.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static int First() { return 1; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static int Second() { return 2; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static int Late() { return 3; }
        [MethodImpl(MethodImplOptions.NoInlining)] public static int Never() { return 4; }
    }

    /// <summary>Patches First, then fails on Second: its First patch must be rolled back.</summary>
    [HarmonyPatch]
    public static class HalfFailingPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Both originals belong to one patch class, so a failure on Second must also undo the
            // patch already made on First.
            yield return AccessTools.Method(typeof(PatchTargets), "First");
            yield return AccessTools.Method(typeof(PatchTargets), "Second");
        }
        static void Postfix(ref int __result, MethodBase __originalMethod)
        {
            // Adds 100, so First returning 101 or 111 would show this class's patch survived the
            // rollback.
            __result += 100;
        }
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code, MethodBase __originalMethod)
        {
            // Throws only for Second; First's instructions pass through unchanged.
            if (__originalMethod.Name == "Second") throw new InvalidOperationException("layout changed");
            return code;
        }
    }

    /// <summary>A healthy class on the same original.</summary>
    [HarmonyPatch(typeof(PatchTargets), "First")]
    public static class HealthyPatch
    {
        /// <summary>
        /// Adds 10 on the same original, so First() == 11 shows this patch stayed while
        /// HalfFailingPatch's +100 was removed.
        /// </summary>
        static void Postfix(ref int __result) { __result += 10; }
    }

    /// <summary>Its target's type loads only on the third try.</summary>
    [HarmonyPatch]
    public static class LatePatch
    {
        /// <summary>
        /// Static, so the count carries over between runs and must be reset at the start of the
        /// retry test.
        /// </summary>
        internal static int Tries;
        internal static int LoadsOnTry = 3;
        static MethodBase TargetMethod()
        {
            // With LoadsOnTry 3, tries 1 and 2 throw (1 < 3, 2 < 3) and try 3 resolves Late.
            if (++Tries < LoadsOnTry) throw new TypeLoadException("dependency not loaded yet");
            return AccessTools.Method(typeof(PatchTargets), "Late");
        }
        /// <summary>
        /// Sets 30 instead of 3, so Late() shows whether the patch is in.
        /// </summary>
        static void Postfix(ref int __result) { __result = 30; }
    }

    [HarmonyPatch]
    public static class NeverPatch
    {
        internal static int Tries;
        /// <summary>
        /// Always throws, so Tries shows how many attempts the host makes before giving up.
        /// </summary>
        static MethodBase TargetMethod() { Tries++; throw new TypeLoadException("never there"); }
    }

    /// <summary>
    /// Tests in one xUnit collection run one after another, so two tests never use these shared
    /// static targets and the engine clock at the same time.
    /// </summary>
    [Collection("Engine")]
    public class PatchHostRules
    {
        private static void Advance(float seconds)
        {
            // Steps frames until unscaled time has moved by at least the given seconds, so the
            // host's retry timer sees that time pass.
            float stop = Time.unscaledTime + seconds;
            while (Time.unscaledTime < stop) Engine.Frame();
        }

        [Fact]
        public void Failed_class_is_rolled_back_and_others_stay()
        {
            // The predicate limits the host to the two classes under test.
            var host = new PatchHost(typeof(PatchHostRules).Assembly, "test.rollback", null,
                t => t == typeof(HalfFailingPatch) || t == typeof(HealthyPatch));
            host.ApplyAll();
            try
            {
                Assert.Equal(1, host.Ok);
                Assert.Equal(1, host.Fail);
                Assert.Equal(11, PatchTargets.First());
                Assert.Equal(2, PatchTargets.Second());
                // The transpiler's InvalidOperationException counts as a failure, not as a pending
                // retry.
                Assert.Equal(0, host.Pending);
            }
            finally { host.Harmony.UnpatchAll("test.rollback"); }
        }

        [Fact]
        public void Missing_dependency_is_retried_on_a_timer_then_given_up()
        {
            // Reset because both counters are static and keep values from earlier runs.
            LatePatch.Tries = 0; NeverPatch.Tries = 0;
            var host = new PatchHost(typeof(PatchHostRules).Assembly, "test.retry", null,
                t => t == typeof(LatePatch) || t == typeof(NeverPatch));
            host.ApplyAll();
            try
            {
                // Both TypeLoadException classes are pending after their first try, and Late is
                // still unpatched.
                Assert.Equal(2, host.Pending);
                Assert.Equal(3, PatchTargets.Late());
                // Right after ApplyAll no retry is due yet, so Tries stays 1.
                host.Retry();
                Assert.Equal(1, LatePatch.Tries);
                // 2.1 s later the second try runs and fails. A further 1.1 s is not enough for the
                // third try, which comes only after another 3.1 s, so the wait grows between
                // tries.
                Advance(2.1f); host.Retry();
                Assert.Equal(2, LatePatch.Tries);
                Assert.Equal(3, PatchTargets.Late());
                Advance(1.1f); host.Retry();
                Assert.Equal(2, LatePatch.Tries);
                Advance(3.1f); host.Retry();
                Assert.Equal(3, LatePatch.Tries);
                // The third try resolves the target, the postfix applies and Ok rises to 1.
                Assert.Equal(30, PatchTargets.Late());
                Assert.Equal(1, host.Ok);
                Advance(9f); host.Retry();
                // NeverPatch was tried at the same points. Its fourth failure, 9 s later, ends the
                // retries and moves it from Pending to Fail.
                Assert.Equal(4, NeverPatch.Tries);
                Assert.Equal(0, host.Pending);
                Assert.Equal(1, host.Fail);
            }
            finally { host.Harmony.UnpatchAll("test.retry"); }
        }
    }
}
