/*
 * Installs the bundled sample content from the plugin's sample folder into the places the game and
 * the plugin read from. It first creates the sound and config directories it needs, then copies
 * two sample sounds, then installs the sample ability unless an ability with the same id already
 * exists. Files that already exist are never overwritten. Failures are logged as warnings and
 * never thrown, and a lock serialises concurrent calls.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;

namespace AlroTec
{
    /// <summary>Installs the release sample content without overwriting user files.</summary>
    internal static class ExampleContentInstaller
    {
        private const string SampleFolder = "AlroTec-ReleaseSamples";
        private const string AbilityId = "909436709";
        /// <summary>
        /// Lock object for Ensure, so two calls cannot check for and copy the same files at the
        /// same time.
        /// </summary>
        private static readonly object Sync = new object();

        internal static void Ensure(ManualLogSource log)
        {
            lock (Sync)
            {
                string pluginPath = Paths.PluginPath;
                string sourceRoot = Path.Combine(pluginPath, SampleFolder);
                // The directories are created even when the sample folder itself is missing; a
                // failure to create one is only logged.
                EnsureDirectory(Path.Combine(pluginPath, "AlroTecSounds"), log);
                EnsureDirectory(Path.Combine(Paths.ConfigPath, "AlroTec", "EffectLab"), log);
                EnsureDirectory(Path.Combine(Paths.ConfigPath, "AlroTec", "PoseStudio", "Clips"), log);
                EnsureDirectory(Path.Combine(Paths.ConfigPath, "AlroTec", "PoseStudio", "Sequences"), log);

                string sourceAudio = Path.Combine(sourceRoot, "AlroTecSounds");
                // The sound copies run before the ability check, so they still happen when the
                // ability is already installed.
                CopyIfMissing(Path.Combine(sourceAudio, "1.29@ST_呼啸掠过.wav"),
                    Path.Combine(pluginPath, "AlroTecSounds", "1.29@ST_呼啸掠过.wav"), log);
                CopyIfMissing(Path.Combine(sourceAudio, "1@ST_清脆玻璃碎裂.wav"),
                    Path.Combine(pluginPath, "AlroTecSounds", "1@ST_清脆玻璃碎裂.wav"), log);

                string abilityRoot = Path.Combine(Paths.GameRootPath,
                    "TotallyAccurateBattleSimulator_Data", "Abilty Creator", "Abilites");
                EnsureDirectory(abilityRoot, log);
                // The ability is treated as present if its file is in the ability root or in any
                // direct subfolder of it, wherever the user moved it.
                if (HasAbility(abilityRoot, AbilityId))
                {
                    if (log != null) log.LogInfo("(Example content) Gungnir sample already exists; kept existing ability " + AbilityId + ".");
                    return;
                }
                string ability = Path.Combine(sourceRoot, "AbilityCreator", "Abilites", AbilityId + ".ability");
                // The sample goes into its own subfolder. HasAbility's one-level search finds it
                // there, so later runs stop at the check above.
                string abilityFolder = Path.Combine(abilityRoot, "AlroTec 示例");
                EnsureDirectory(abilityFolder, log);
                CopyIfMissing(ability, Path.Combine(abilityFolder, AbilityId + ".ability"), log);
            }
        }

        /// <summary>
        /// Returns false when root does not exist. It searches only root and its immediate
        /// subdirectories, not deeper ones.
        /// </summary>
        private static bool HasAbility(string root, string id)
        {
            if (!Directory.Exists(root)) return false;
            string file = id + ".ability";
            if (File.Exists(Path.Combine(root, file))) return true;
            string[] children = Directory.GetDirectories(root, "*", SearchOption.TopDirectoryOnly);
            for (int i = 0; i < children.Length; i++) if (File.Exists(Path.Combine(children[i], file))) return true;
            return false;
        }

        private static void EnsureDirectory(string path, ManualLogSource log)
        {
            // CreateDirectory does nothing when the directory already exists.
            try { Directory.CreateDirectory(path); }
            catch (Exception error) { if (log != null) log.LogWarning("(Example content) Could not create " + path + ": " + error.Message); }
        }

        private static void CopyIfMissing(string source, string destination, ManualLogSource log)
        {
            // A missing source is worth a warning. A destination that already exists is left
            // untouched without logging anything.
            if (!File.Exists(source)) { if (log != null) log.LogWarning("(Example content) Bundled sample file is missing: " + source); return; }
            if (File.Exists(destination)) return;
            try
            {
                string parent = Path.GetDirectoryName(destination);
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                // Because overwrite is false, a file that appears between the check and the copy
                // makes File.Copy throw instead of replacing it.
                File.Copy(source, destination, false);
                if (log != null) log.LogInfo("(Example content) Installed sample file: " + destination);
            }
            catch (IOException) { if (!File.Exists(destination) && log != null) log.LogWarning("(Example content) Could not install " + destination + "."); }
            catch (Exception error) { if (log != null) log.LogWarning("(Example content) Could not install " + destination + ": " + error.Message); }
        }
    }
}
