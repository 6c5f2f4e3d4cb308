/*
 * BepInEx plugin that reads its protection switches during Awake, with three of them defaulting to
 * values from a legacy [AlroTec] config section. It then applies this assembly's Harmony patch
 * classes through PatchHost, runs AllGameSearchGlobalFix discovery, and can also install AntiModio
 * and a MissingScriptGuard component. It shares its logger and the scene it lives in with the
 * search helpers. Start runs a second discovery pass, Update calls PatchHost.Retry every frame,
 * and OnDestroy shuts SafeSearch down after Awake initialized it.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace AlroTec
{
    [BepInPlugin(Guid, "TABS Crash Guard", Version)]
    [BepInDependency("Alter.AbilityCreator", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class CrashGuardPlugin : BaseUnityPlugin
    {
        public const string Guid = "quavelor.tabs.crashguard";
        public const string Version = "1.0.1";
        /// <summary>
        /// Set at the start of Awake; the search and patch classes check it for null before
        /// logging.
        /// </summary>
        internal static ManualLogSource Log;

        private PatchHost _host;
        private bool _patches;
        private bool _crashFix;
        /// <summary>
        /// Patch class names, matched by exact Type.Name, that apply only when EnableCrashFix is
        /// true; any other patch class in the assembly applies whenever EnablePatches is true.
        /// </summary>
        private static readonly HashSet<string> CrashSwitchPatches = new HashSet<string> {
            "InputModuleCrashFix", "CameraSearchCrashFix", "MainMenuSearchCrashFix",
            "GameModeSearchCrashFix", "SceneSettingsSearchCrashFix",
            "MainMenuUnitSpawnerCrashFix", "NavPathSearchCrashFix",
            "SceneSettingsInstanceCrashFix", "SingletonGetterCrashFixes",
            "AllGameSearchGlobalFix", "InControlSingletonAwakeCrashFix",
            "InControlSingletonEnforceCrashFix", "UnitEditorContentBindingFix",
            "AstarSearchCrashFix", "DodgeMoveInitializationFix"
        };

        private void Awake()
        {
            Log = Logger;
            // The search helpers walk this scene in addition to the SceneManager scene list.
            SafePlayerCameraSearch.PersistentScene = gameObject.scene;
            SafeSearch.Initialize();

            // Preserve the old AlroTec values as defaults so a transition never disables protection.
            var legacy = ReadLegacySwitches();
            // Config.Bind uses the default only when the key is not yet in this plugin's config
            // file, so EnablePatches=false in the legacy file creates the new key as false.
            _patches = Config.Bind("Protection", "EnablePatches", Legacy(legacy, "EnablePatches"), "Apply crash guard Harmony patches. Independent of AlroTec content patches.").Value;
            _crashFix = Config.Bind("Protection", "EnableCrashFix", Legacy(legacy, "EnableCrashFix"), "Protect native object searches and input/editor crash paths.").Value;
            var antiModio = Config.Bind("Protection", "EnableAntiModio", Legacy(legacy, "EnableAntiModio"), "Block the mod.io browser entry points protected by the previous combined plugin.").Value;
            var missingScript = Config.Bind("Protection", "EnableMissingScriptGuard", true, "Retain the existing scene-load Missing Script diagnostics.").Value;

            if (_patches)
            {
                // Example of the filter: with EnableCrashFix false, AstarSearchCrashFix is
                // skipped, while a class not in the set is still applied.
                _host = new PatchHost(typeof(CrashGuardPlugin).Assembly, Guid, Logger, type => _crashFix || !CrashSwitchPatches.Contains(type.Name));
                // A failure here is logged and Awake goes on, so the optional features below still
                // install.
                try { _host.ApplyAll(); } catch (Exception ex) { Logger.LogError("Crash guard patch initialization failed: " + ex); }
                if (_crashFix)
                {
                    try { AllGameSearchGlobalFix.Apply(_host.Harmony); }
                    catch (Exception ex) { Logger.LogError("(AllSearchFix) Initial discovery unavailable; no periodic rescan. " + ex); }
                }
            }
            if (antiModio) { try { AntiModio.Install(); } catch (Exception ex) { Logger.LogWarning("AntiModio initialization failed: " + ex); } }
            if (missingScript) { try { gameObject.AddComponent<MissingScriptGuard>(); } catch (Exception ex) { Logger.LogWarning("Missing Script guard initialization failed: " + ex); } }
            Logger.LogInfo("Crash guard initialized; standalone protection and shared search cache ready. EnablePatches=" + _patches + " EnableCrashFix=" + _crashFix + "; AlroTec is optional and is never loaded by this plugin.");
        }

        private void Start()
        {
            // Runs only under the same switches as the first discovery, and only after Awake has
            // created the host and its Harmony instance.
            if (!_patches || !_crashFix || _host == null || _host.Harmony == null) return;
            // A second assembly scan is only a late-discovery fallback, never a periodic insertion path.
            try { AllGameSearchGlobalFix.ApplyLate(_host.Harmony); }
            catch (Exception ex) { Logger.LogError("(AllSearchFix) Post-loader discovery unavailable; no periodic rescan. " + ex); }
        }

        private void Update()
        {
            // Calls Retry once per frame for as long as a host exists; no host is created when
            // EnablePatches is false.
            if (_host != null) _host.Retry();
        }

        private void OnDestroy()
        {
            SafeSearch.Shutdown();
        }

        /// <summary>
        /// Adds to the caller's set each loaded, non-dynamic assembly that is not already present
        /// and defines a type named IDK.StreamedSceneManager. An assembly whose lookup throws is
        /// logged and skipped, and the scan continues.
        /// </summary>
        internal static void AddOptionalAbilityCreator(HashSet<Assembly> assemblies)
        {
            foreach (var candidate in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (candidate.IsDynamic || assemblies.Contains(candidate)) continue;
                try
                {
                    if (candidate.GetType("IDK.StreamedSceneManager") != null) assemblies.Add(candidate);
                }
                catch (Exception ex)
                {
                    if (Log != null) Log.LogWarning("Optional AC discovery skipped " + candidate.GetName().Name + ": " + ex.Message);
                }
            }
        }

        private static bool Legacy(Dictionary<string, bool> values, string key)
        {
            bool value;
            // A missing key yields true and a present key yields its value: an empty dictionary
            // gives true, and EnablePatches=false gives false.
            return !values.TryGetValue(key, out value) || value;
        }

        /// <summary>
        /// Minimal INI reader for the [AlroTec] section only, with case-insensitive keys. On an
        /// IO error it returns whatever was parsed so far.
        /// </summary>
        private static Dictionary<string, bool> ReadLegacySwitches()
        {
            var result = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            string path = Path.Combine(Paths.ConfigPath, "quavelor.torlelin.extras.cfg");
            try
            {
                if (!File.Exists(path)) return result;
                // Lines before the first [AlroTec] header are ignored, and the flag turns back on
                // if that header appears again later.
                bool section = false;
                foreach (string raw in File.ReadLines(path))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[", StringComparison.Ordinal))
                    {
                        // Any other section header ends the AlroTec section.
                        section = string.Equals(line, "[AlroTec]", StringComparison.OrdinalIgnoreCase);
                    }
                    else if (section && !line.StartsWith("#", StringComparison.Ordinal) && !line.StartsWith(";", StringComparison.Ordinal))
                    {
                        int equals = line.IndexOf('=');
                        bool value;
                        // equals > 0 rejects a line with no key. For 'EnablePatches = False' the
                        // key is 'EnablePatches' and the value is false, and a later line with the
                        // same key overwrites it.
                        if (equals > 0 && bool.TryParse(line.Substring(equals + 1).Trim(), out value))
                        {
                            result[line.Substring(0, equals).Trim()] = value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning("Legacy configuration defaults unavailable: " + ex.Message);
            }
            return result;
        }
    }
}
