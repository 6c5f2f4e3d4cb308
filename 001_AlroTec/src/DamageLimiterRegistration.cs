/*
 * Puts the DAMAGE_LIMITER node back into the shared node database by calling a registration method
 * that another loaded BepInEx plugin provides. EnsureRegistered can be called repeatedly. It
 * returns at once when the database is empty or already holds the key; otherwise it probes the
 * provider on a timer measured in unscaled seconds. Resolve finds the method by reflection, and
 * the result is cached in static fields together with the assembly it came from.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using IDK;
using UnityEngine;

namespace AlroTec
{
    internal static class DamageLimiterRegistration
    {
        const string Key = "DAMAGE_LIMITER";
        const string Provider = "quavelor.torlelin.weightforce";
        /// <summary>
        /// Assembly the cached method was resolved from; a different provider assembly clears
        /// _register so the method is looked up again.
        /// </summary>
        static Assembly _assembly;
        static MethodInfo _register;
        /// <summary>
        /// Earliest unscaled time for the next probe; it starts at zero, so the first call probes
        /// right away.
        /// </summary>
        static float _nextProbe;
        static float _nextWarning;

        internal static void EnsureRegistered()
        {
            var database = Main.nodeDatabase;
            if (database == null || database.Count == 0)
            {
                return;
            }

            NodeBlueprint existing;
            if (database.TryGetValue(Key, out existing) && existing != null)
            {
                return;
            }

            if (Time.unscaledTime < _nextProbe)
            {
                return;
            }

            try
            {
                PluginInfo provider;
                if (Chainloader.PluginInfos == null ||
                    !Chainloader.PluginInfos.TryGetValue(Provider, out provider) ||
                    provider == null || provider.Instance == null ||
                    !provider.Instance.isActiveAndEnabled)
                {
                    // The provider is not loaded or not enabled yet: try again in half a second,
                    // without logging.
                    _nextProbe = Time.unscaledTime + .5f;
                    return;
                }

                var assembly = provider.Instance.GetType().Assembly;
                if (_assembly != assembly)
                {
                    _assembly = assembly;
                    _register = null;
                }

                if (_register == null)
                {
                    _register = Resolve(assembly);
                }

                if (_register == null)
                {
                    throw new MissingMethodException("Loaded WeightForceNode has no compatible DamageNodes.RegisterDamageLimiter method.");
                }

                // The provider method fills the dictionary itself and returns void, so success is
                // checked by reading the key back afterwards.
                _register.Invoke(null, new object[] { database });
                NodeBlueprint registered;
                if (!database.TryGetValue(Key, out registered) || registered == null)
                {
                    throw new InvalidOperationException("WeightForceNode returned without registering DAMAGE_LIMITER.");
                }

                if (AlroTecPlugin.Log != null)
                {
                    AlroTecPlugin.Log.LogInfo("(Damage limiter) Restored provider node DAMAGE_LIMITER in " +
                        registered.tab + "; original fields, ports and damage implementation retained.");
                }
            }
            catch (Exception exception)
            {
                // Any failure delays the next probe by 2 s and the next warning by 5 s; failures
                // at t=10, 12, 14 and 16 log only at 10 and 16.
                _nextProbe = Time.unscaledTime + 2f;
                if (Time.unscaledTime < _nextWarning)
                {
                    return;
                }

                _nextWarning = Time.unscaledTime + 5f;
                var target = exception as TargetInvocationException;
                // Invoke wraps exceptions thrown inside the provider, so the inner message is
                // reported when there is one.
                var cause = target != null && target.InnerException != null ? target.InnerException : exception;
                if (AlroTecPlugin.Log != null)
                {
                    AlroTecPlugin.Log.LogWarning("(Damage limiter) Registration deferred: " + cause.Message);
                }
            }
        }

        /// <summary>
        /// Accepts only a static, non-generic, void DamageNodes.RegisterDamageLimiter, public or
        /// not, taking exactly one Dictionary&lt;string, NodeBlueprint&gt;; a missing type or any
        /// other signature yields null.
        /// </summary>
        internal static MethodInfo Resolve(Assembly assembly)
        {
            var node = assembly == null ? null : assembly.GetType("DamageNodes", false);
            var method = node == null ? null : node.GetMethod(
                "RegisterDamageLimiter",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null,
                new Type[] { typeof(Dictionary<string, NodeBlueprint>) },
                null);
            if (method != null && method.ReturnType == typeof(void) && !method.ContainsGenericParameters)
            {
                return method;
            }

            return null;
        }
    }
}
