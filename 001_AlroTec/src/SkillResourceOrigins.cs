/*
 * Tracks which loaded plugins supplied each Unity asset. Harmony postfixes on AssetBundle's static
 * LoadFrom methods credit the bundle to plugins found on the call stack. Postfixes on the asset
 * load methods copy the bundle's providers onto every returned asset, and the async variants wait
 * until the request completes. NativeLoaded marks an asset as built-in. Resolve later looks up an
 * asset, or its nearest ancestor GameObject, and writes its providers and an evidence label into a
 * SkillDependencyUse. Every read and write of the shared tables happens under the Gate lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace AlroTec
{
    // Records the exact plugin frame that requested a native Unity asset.
    internal static class SkillResourceOrigins
    {
        /// <summary>
        /// Per-asset record: plugins credited with the asset, deduplicated by GUID, plus a built-in
        /// flag that is only ever set, never cleared.
        /// </summary>
        private sealed class Origin
        {
            internal bool Builtin;
            internal readonly List<SkillDependencyMod> Providers = new List<SkillDependencyMod>();
        }
        /// <summary>
        /// Weak keys let tracked Unity objects be collected without this table keeping them alive;
        /// lookups go by reference identity.
        /// </summary>
        private static readonly ConditionalWeakTable<UnityEngine.Object,Origin> Origins = new ConditionalWeakTable<UnityEngine.Object,Origin>();
        private static readonly object Gate = new object();
        /// <summary>
        /// Only non-empty results are cached, so an assembly that matches no plugin is searched
        /// again on every call.
        /// </summary>
        private static readonly Dictionary<Assembly,SkillDependencyMod[]> AssemblyMods = new Dictionary<Assembly,SkillDependencyMod[]>();
        /// <summary>
        /// A plugin matches when its instance's type comes from the assembly, or when its file path
        /// equals the assembly's location, ignoring case. Dynamic assemblies have no location, so
        /// only the instance test applies to them.
        /// </summary>
        internal static SkillDependencyMod[] ForAssembly(Assembly assembly)
        {
            if (assembly == null) return new SkillDependencyMod[0];
            lock (Gate)
            {
                SkillDependencyMod[] known;
                if (AssemblyMods.TryGetValue(assembly,out known)) return known;
                List<SkillDependencyMod> mods = new List<SkillDependencyMod>();
                string location = assembly.IsDynamic ? "" : assembly.Location;
                if (Chainloader.PluginInfos != null)
                {
                    foreach(PluginInfo plugin in Chainloader.PluginInfos.Values)
                    {
                        if (plugin == null || plugin.Metadata == null) continue;
                        if ((plugin.Instance != null && plugin.Instance.GetType().Assembly == assembly) ||
                            (!string.IsNullOrEmpty(location) && string.Equals(plugin.Location,location,StringComparison.OrdinalIgnoreCase)))
                        {
                            mods.Add(new SkillDependencyMod{Guid=plugin.Metadata.GUID,Name=plugin.Metadata.Name,Version=plugin.Metadata.Version.ToString(),File=Path.GetFileName(plugin.Location)});
                        }
                    }
                }
                if (mods.Count>0) AssemblyMods[assembly] = mods.ToArray();
                return mods.ToArray();
            }
        }
        /// <summary>
        /// Snapshot of every instantiated plugin, keyed by its chainloader key; plugins without an
        /// instance are skipped here, although ForAssembly accepts them by path.
        /// </summary>
        internal static Dictionary<string,SkillDependencyMod> Loaded()
        {
            Dictionary<string,SkillDependencyMod> result = new Dictionary<string,SkillDependencyMod>(StringComparer.Ordinal);
            if (Chainloader.PluginInfos == null) return result;
            foreach(KeyValuePair<string,PluginInfo> entry in Chainloader.PluginInfos)
            {
                PluginInfo plugin = entry.Value;
                if (plugin == null || plugin.Metadata == null || plugin.Instance == null) continue;
                result[entry.Key] = new SkillDependencyMod{Guid=plugin.Metadata.GUID,Name=plugin.Metadata.Name,Version=plugin.Metadata.Version.ToString(),File=Path.GetFileName(plugin.Location)};
            }
            return result;
        }
        /// <summary>
        /// Walks the stack from the innermost frame outward, skipping frames from this assembly and
        /// frames whose assembly maps to no plugin. Each attributed frame replaces the list, so the
        /// outermost one wins: plugin A calling a helper in plugin B that loads a bundle yields A.
        /// </summary>
        private static SkillDependencyMod[] Caller()
        {
            List<SkillDependencyMod> mods = new List<SkillDependencyMod>();
            StackFrame[] frames = new System.Diagnostics.StackTrace(false).GetFrames();
            if (frames == null) return mods.ToArray();
            foreach(StackFrame item in frames)
            {
                MethodBase method = item.GetMethod();
                Assembly plugin = method == null || method.DeclaringType == null ? null : method.DeclaringType.Assembly;
                if (plugin == null || plugin == typeof(SkillResourceOrigins).Assembly) continue;
                SkillDependencyMod[] attributed = ForAssembly(plugin);
                if (attributed.Length == 0) continue;
                mods.Clear();
                mods.AddRange(attributed);
            }
            return mods.ToArray();
        }
        /// <summary>
        /// Creates the asset's record on first use and merges in the providers, skipping any GUID
        /// already present. A null or destroyed asset records nothing, as does an empty provider
        /// list unless this is a builtin mark.
        /// </summary>
        private static void Add(UnityEngine.Object asset,SkillDependencyMod[] providers,bool builtin=false)
        {
            if (asset == null || providers.Length==0 && !builtin) return;
            lock (Gate)
            {
                Origin origin = Origins.GetValue(asset,key => new Origin());
                origin.Builtin |= builtin;
                foreach(SkillDependencyMod provider in providers)
                {
                    bool same = false;
                    foreach(SkillDependencyMod known in origin.Providers)
                    {
                        if (known.Guid == provider.Guid) { same = true; break; }
                    }
                    if (!same) origin.Providers.Add(provider);
                }
            }
        }
        internal static void BundleLoaded(AssetBundle bundle)
        {
            if (bundle == null) return;
            Add(bundle,Caller());
        }
        /// <summary>
        /// Takes a snapshot of the bundle's providers under the lock, then Add locks again for each
        /// asset. A bundle with no record leaves its assets untracked.
        /// </summary>
        internal static void AssetsLoaded(AssetBundle bundle,UnityEngine.Object[] assets)
        {
            if (bundle == null || assets == null) return;
            SkillDependencyMod[] bundleProviders;
            lock (Gate)
            {
                Origin origin;
                bundleProviders = Origins.TryGetValue(bundle,out origin) ? origin.Providers.ToArray() : new SkillDependencyMod[0];
            }
            if (bundleProviders.Length == 0) return;
            foreach(UnityEngine.Object asset in assets)
                Add(asset,bundleProviders);
        }
        /// <summary>
        /// Marks the asset built-in without crediting a plugin; Resolve reports it as builtin
        /// unless plugins were also recorded.
        /// </summary>
        internal static void NativeLoaded(UnityEngine.Object asset)
        {
            Add(asset,new SkillDependencyMod[0],true);
        }
        /// <summary>
        /// Checks the asset first, then climbs the transform hierarchy of a Component or GameObject
        /// until an ancestor has a record. Evidence is direct for exactly one provider and no
        /// builtin mark, candidate for any other non-empty set (two providers, or one plus the
        /// mark), and builtin for the mark alone. Providers are appended, and use is untouched when
        /// nothing is found.
        /// </summary>
        internal static void Resolve(UnityEngine.Object asset,SkillDependencyUse use)
        {
            if (asset == null) return;
            Origin origin = null;
            lock (Gate)
            {
                Origins.TryGetValue(asset,out origin);
                Component component = asset as Component;
                GameObject gameObject = asset as GameObject;
                Transform transform = component != null ? component.transform : gameObject != null ? gameObject.transform : null;
                while (origin == null && transform != null)
                {
                    Origins.TryGetValue(transform.gameObject,out origin);
                    transform = transform.parent;
                }
                if (origin == null) return;
                use.Providers.AddRange(origin.Providers);
                use.Evidence = origin.Providers.Count == 1 && !origin.Builtin ? "direct" :
                    origin.Providers.Count > 0 ? "candidate" : "builtin";
            }
        }
        /// <summary>
        /// The stack is read now, while the requesting plugin is still on it; the completion
        /// callback runs later from a different stack.
        /// </summary>
        internal static void AwaitBundle(AssetBundleCreateRequest request)
        {
            if (request == null) return;
            SkillDependencyMod[] providers = Caller();
            Action<AsyncOperation> completed = null;
            // The handler unsubscribes itself so it runs once, and errors while reading the bundle
            // are ignored.
            completed = delegate
            {
                request.completed -= completed;
                try { if (request.assetBundle != null) Add(request.assetBundle,providers); } catch { }
            };
            // A cached request can be complete by the time the patch returns;
            // attach only still-pending operations.
            if (request.isDone) completed(request);
            else request.completed += completed;
        }
        /// <summary>
        /// Assets are credited when the request completes, using the bundle's providers as they
        /// stand at that moment.
        /// </summary>
        internal static void AwaitAssets(AssetBundle bundle,AssetBundleRequest request)
        {
            if (bundle == null || request == null) return;
            Action<AsyncOperation> completed = null;
            completed = delegate
            {
                request.completed -= completed;
                try { if (bundle != null) AssetsLoaded(bundle,request.allAssets); } catch { }
            };
            if (request.isDone) completed(request);
            else request.completed += completed;
        }
    }

    /// <summary>
    /// Patches the public static, non-generic LoadFromFile, LoadFromMemory and LoadFromStream
    /// overloads that return an AssetBundle and have an IL body.
    /// </summary>
    [HarmonyPatch]
    internal static class SkillBundleOriginPatch
    {
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo m in typeof(AssetBundle).GetMethods(BindingFlags.Public | BindingFlags.Static))
                if (!m.ContainsGenericParameters && m.ReturnType == typeof(AssetBundle) &&
                    (m.Name=="LoadFromStream" || m.Name=="LoadFromMemory" || m.Name=="LoadFromFile") &&
                    m.GetMethodBody() != null)
                    yield return m;
        }
        /// <summary>
        /// Swallows exceptions so a tracking failure does not reach the caller's load.
        /// </summary>
        static void Postfix(AssetBundle __result) { try { SkillResourceOrigins.BundleLoaded(__result); } catch { } }
    }

    [HarmonyPatch]
    internal static class SkillAsyncBundleOriginPatch
    {
        /// <summary>
        /// Selects every public static LoadFrom overload that returns an AssetBundleCreateRequest
        /// and has an IL body.
        /// </summary>
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            foreach (MethodInfo m in typeof(AssetBundle).GetMethods(BindingFlags.Public | BindingFlags.Static))
                if (!m.ContainsGenericParameters && m.ReturnType == typeof(AssetBundleCreateRequest) &&
                    m.Name.StartsWith("LoadFrom",StringComparison.Ordinal) && m.GetMethodBody() != null)
                    yield return m;
        }
        static void Postfix(AssetBundleCreateRequest __result) { try { SkillResourceOrigins.AwaitBundle(__result); } catch { } }
    }

    [HarmonyPatch(typeof(AssetBundle),"LoadAsset",new Type[]{typeof(string),typeof(Type)})]
    internal static class SkillAssetOriginPatch
    {
        static void Postfix(AssetBundle __instance,UnityEngine.Object __result)
        {
            try { if (__result != null) SkillResourceOrigins.AssetsLoaded(__instance,new UnityEngine.Object[]{__result}); } catch { }
        }
    }

    [HarmonyPatch]
    internal static class SkillAssetArrayOriginPatch
    {
        /// <summary>
        /// Both targets return arrays, which AssetsLoaded handles whole; a null array records
        /// nothing.
        /// </summary>
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(AssetBundle),"LoadAllAssets",new Type[]{typeof(Type)});
            yield return AccessTools.Method(typeof(AssetBundle),"LoadAssetWithSubAssets",new Type[]{typeof(string),typeof(Type)});
        }
        static void Postfix(AssetBundle __instance,UnityEngine.Object[] __result)
        {
            try { SkillResourceOrigins.AssetsLoaded(__instance,__result); } catch { }
        }
    }

    [HarmonyPatch]
    internal static class SkillAsyncAssetOriginPatch
    {
        /// <summary>
        /// The async single, all and sub-asset loads share one postfix because each returns an
        /// AssetBundleRequest.
        /// </summary>
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(AssetBundle),"LoadAssetAsync",new Type[]{typeof(string),typeof(Type)});
            yield return AccessTools.Method(typeof(AssetBundle),"LoadAllAssetsAsync",new Type[]{typeof(Type)});
            yield return AccessTools.Method(typeof(AssetBundle),"LoadAssetWithSubAssetsAsync",new Type[]{typeof(string),typeof(Type)});
        }
        static void Postfix(AssetBundle __instance,AssetBundleRequest __result)
        {
            try { SkillResourceOrigins.AwaitAssets(__instance,__result); } catch { }
        }
    }
}
