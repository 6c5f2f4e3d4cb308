/*
 * Applies each Harmony patch class in an assembly on its own, so a class that fails is undone and
 * counted without stopping the others. `ApplyAll` creates the Harmony instance once, selects types
 * marked with `HarmonyPatch`, filters them through the optional predicate, and passes each to
 * `TryApply`. A failure caused by a type or assembly that could not load removes that class's
 * patches and queues the class for up to three delayed retries, which run through `Retry`. Other
 * failures are final. `Ok`, `Fail` and `Skipped` tally the outcomes, and `Summary` logs them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AlroTec
{
    public sealed class PatchHost
    {
        private Harmony _harmony;
        private readonly Assembly _assembly;
        private readonly string _owner;
        private readonly ManualLogSource _log;
        private readonly Predicate<Type> _enabled;
        /// <summary>
        /// Holds patch classes waiting to be retried. `Next` is the unscaled time from which a
        /// retry may run, and `Retries` is the number already scheduled.
        /// </summary>
        private readonly List<PendingPatch> PendingItems = new List<PendingPatch>();
        private sealed class PendingPatch { internal Type Type; internal int Retries; internal float Next; }
        public Harmony Harmony { get { return _harmony; } }
        public int Ok, Fail, Skipped;
        private float _nextRetry;

        public PatchHost(Assembly assembly, string owner, ManualLogSource log, Predicate<Type> enabled = null)
        {
            _assembly = assembly; _owner = owner; _log = log; _enabled = enabled;
        }

        public int Pending { get { return PendingItems.Count; } }

        public void ApplyAll()
        {
            // A non-null Harmony instance marks that patching has already run, so a second call
            // does nothing.
            if (_harmony != null) return;
            _harmony = new Harmony(_owner);
            Type[] types;
            try { types = _assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types; if (_log != null) _log.LogError("(Patch) Some patch types could not load: " + ex); }
            foreach (Type type in types)
            {
                if (type == null) continue;
                bool hasPatch;
                try { hasPatch = Attribute.IsDefined(type, typeof(HarmonyPatch)); }
                catch (Exception ex) { Fail++; if (_log != null) _log.LogError("(Patch) Cannot inspect " + type.FullName + ": " + ex); continue; }
                if (!hasPatch) continue;
                // Classes the predicate rejects are counted as skipped and are never queued for
                // retry.
                if (_enabled != null && !_enabled(type))
                {
                    Skipped++;
                    if (_log != null) _log.LogInfo("(Patch) Disabled by configuration: " + type.Name);
                    continue;
                }
                TryApply(new PendingPatch { Type = type });
            }
            Summary();
        }

        private void TryApply(PendingPatch pending)
        {
            try
            {
                if (_log != null) _log.LogInfo("(Patch) Applying " + pending.Type.Name);
                var methods = _harmony.CreateClassProcessor(pending.Type).Patch();
                // A null or empty list of patched targets counts as skipped, not applied.
                if (methods == null || methods.Count == 0) Skipped++; else Ok++;
                if (_log != null) _log.LogInfo("(Patch) " + pending.Type.Name + (methods == null || methods.Count == 0 ? ": skipped by preparation / no patches applied" : ": applied targets=" + methods.Count));
            }
            catch (Exception ex)
            {
                // Rollback runs before the retry decision, so a queued class is retried with none
                // of its own patches still in place. If rollback itself fails, the class is never
                // retried.
                bool safeRollback = Rollback(pending.Type);
                if (safeRollback && DependencyNotLoaded(ex) && pending.Retries < 3)
                {
                    // The delay is `2 << Retries` seconds, which gives 2, 4 and 8 seconds for
                    // retries 0, 1 and 2. Once `Retries` reaches 3, the next failure counts as
                    // `Fail`.
                    pending.Next = Time.unscaledTime + (2 << pending.Retries);
                    pending.Retries++;
                    PendingItems.Add(pending);
                    if (_log != null) _log.LogWarning("(Patch) Waiting for dependency: " + pending.Type.Name + " retry=" + pending.Retries + "/3; " + ex.GetBaseException().Message);
                }
                else
                {
                    Fail++;
                    if (_log != null) _log.LogError("(Patch) Disabled incompatible patch class " + pending.Type.Name + "; rollback=" + safeRollback + "; no automatic retry. " + ex);
                }
            }
        }

        private bool DependencyNotLoaded(Exception error)
        {
            // The whole inner-exception chain is searched, so a load failure wrapped by Harmony is
            // still recognised.
            for (Exception e = error; e != null; e = e.InnerException)
                if (e is TypeLoadException || e is ReflectionTypeLoadException || e is FileNotFoundException || e is FileLoadException) return true;
            return false;
        }

        private bool Rollback(Type type)
        {
            try
            {
                // `GetAllPatchedMethods` covers patches from every Harmony owner, so `Collect`
                // filters to this host's patches. The list is copied before iterating because
                // `Unpatch` changes the set being read.
                foreach (MethodBase original in new List<MethodBase>(Harmony.GetAllPatchedMethods()))
                {
                    Patches info = Harmony.GetPatchInfo(original); if (info == null) continue;
                    HashSet<MethodInfo> remove = new HashSet<MethodInfo>();
                    foreach (Patch p in info.Prefixes) Collect(p, type, remove);
                    foreach (Patch p in info.Postfixes) Collect(p, type, remove);
                    foreach (Patch p in info.Transpilers) Collect(p, type, remove);
                    foreach (Patch p in info.Finalizers) Collect(p, type, remove);
                    foreach (MethodInfo patch in remove) _harmony.Unpatch(original, patch);
                }
                return true;
            }
            catch (Exception ex)
            {
                if (_log != null) _log.LogError("(Patch) Partial rollback failed for " + type.Name + ": " + ex);
                return false;
            }
        }
        private void Collect(Patch p, Type type, HashSet<MethodInfo> remove)
        {
            // A patch is removed only if it carries this host's Harmony ID and is declared
            // directly on the failing class. Patches from other classes or other owners on the
            // same method stay in place.
            if (p.owner == _harmony.Id && p.PatchMethod.DeclaringType == type) remove.Add(p.PatchMethod);
        }

        /// <summary>
        /// Throttled to at most one pass per second of unscaled time, so it costs little to call
        /// often.
        /// </summary>
        public void Retry()
        {
            if (PendingItems.Count == 0 || Time.unscaledTime < _nextRetry) return;
            _nextRetry = Time.unscaledTime + 1f;
            // Walking backwards keeps `RemoveAt` from shifting entries not yet visited. A class
            // that `TryApply` re-queues is appended after index `i`, so it is not retried again in
            // the same pass.
            for (int i = PendingItems.Count - 1; i >= 0; i--)
            {
                PendingPatch pending = PendingItems[i]; if (Time.unscaledTime < pending.Next) continue;
                PendingItems.RemoveAt(i); TryApply(pending);
            }
            // The summary is logged once the queue empties, whether the last entries succeeded or
            // failed.
            if (PendingItems.Count == 0) Summary();
        }

        private void Summary()
        {
            if (_log != null) _log.LogInfo("(Patch) owner=" + _owner + " classes: applied=" + Ok + " skipped=" + Skipped + " incompatible=" + Fail + " waiting=" + PendingItems.Count);
        }
    }
}
