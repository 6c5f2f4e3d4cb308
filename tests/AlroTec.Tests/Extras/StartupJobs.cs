/*
 * Runs the host process once per test in a fresh game folder through HostRun, then checks what the
 * extras and custom sounds plugins wrote to the log. The checks cover plugin load order, node
 * registration after the node database fills, the rewritten config file, sample files that are
 * installed but never overwritten, per-class patch tallies, node version copies with old titles,
 * and custom sound loading. Tests that need a setting call Prepare, write the config, and only
 * then call Run, because the host reads the config when it starts.
 */
using System.IO;
using Xunit;

namespace AlroTec.Tests.Extras
{
    /// <summary>Jobs J1–J8: the extras plugin and the custom sounds plugin started by the host.</summary>
    public class StartupJobs
    {
        /// <summary>
        /// Used as the config file name for WriteConfig and ReadConfig, and it matches the owner
        /// named in the patch summary line.
        /// </summary>
        private const string Guid = "quavelor.torlelin.extras";

        [Fact]
        public void J1_J5_J7_Extras_start_registers_nodes_once_the_database_fills()
        {
            HostRun run = HostRun.Start("--frames", "6");
            // IndexOf gives -1 for a missing loader line. The guard >= 0 test, followed by the
            // strict chain below, therefore proves that all four lines are present and in load
            // order.
            int guard = run.Log.IndexOf("Loading [TABS Crash Guard"), editor = run.Log.IndexOf("Loading [Ability Creator"),
                extras = run.Log.IndexOf("Loading [AlroTec"), sounds = run.Log.IndexOf("Loading [TABS Custom Sounds");
            // The whole log is the failure message, so a wrong order shows the actual sequence.
            Assert.True(guard >= 0 && guard < editor && editor < extras && extras < sounds, run.Log);
            Assert.True(run.Has("TORLELIN Extras: registered RUN_ABILITY, TRIPUNIT, WHENUNITTRIPPED"));
            Assert.False(run.Has("node registration failed"));
            // Registration has to come after the database reports ready. The exact registered line
            // is already required above, so this index is never -1.
            Assert.True(run.Log.IndexOf("Node database ready") < run.Log.IndexOf("TORLELIN Extras: registered"));
            Assert.True(run.Has("AlroTec integrated force nodes v4.2.0: initialising."));
            Assert.True(run.Has("Preserved CUSTOMFORCEUNIT (6 fields); enhanced ID=AACEX_CUSTOMFORCEUNIT_V2"));
            Assert.True(run.Has("AlroTec integrated force nodes: installed corrected ProjectileHit.Hit prefix"));
        }

        [Fact]
        public void J2_EnablePatches_off_skips_patches_and_nodes_still_register()
        {
            HostRun run = HostRun.Prepare();
            // This is written before Run, so the host starts with patches off.
            run.WriteConfig(Guid, "[AlroTec]\nEnablePatches = false\n");
            run.Run("--frames", "6");
            Assert.True(run.Has("TORLELIN Extras: EnablePatches=false"));
            // No owner summary line at all means patch classes were never applied, not merely
            // skipped one by one.
            Assert.False(run.Has("owner=quavelor.torlelin.extras classes"));
            Assert.True(run.Has("TORLELIN Extras: registered RUN_ABILITY"));
            // The file is read after the run. The host has rewritten it with every section, and
            // the value now reads "False", not the handwritten "false".
            string cfg = run.ReadConfig(Guid);
            foreach (string section in new[] { "[AlroTec]", "[Performance]", "[VisualBudget]", "[NodeFixes]", "[EditorUI]", "[EditorDebug]", "[ModCompat]" })
                Assert.Contains(section, cfg);
            Assert.Contains("EnablePatches = False", cfg);
        }

        [Fact]
        public void J3_Sample_content_is_installed_and_never_overwritten()
        {
            HostRun run = HostRun.Prepare();
            string sound = Path.Combine(run.Root, "BepInEx", "plugins", "AlroTecSounds", "1@ST_清脆玻璃碎裂.wav");
            Directory.CreateDirectory(Path.GetDirectoryName(sound));
            // A file the user already has, with known content, which the sample installer must
            // leave alone.
            File.WriteAllText(sound, "mine");
            run.Run("--frames", "3");
            Assert.Equal("mine", File.ReadAllText(sound));
            // Another sample that was not present does get installed beside it.
            Assert.True(run.Has("Installed sample file: " + Path.Combine(run.Root, "BepInEx", "plugins", "AlroTecSounds", "1.29@ST_呼啸掠过.wav")));
            Assert.True(run.Has("AlroTec 示例/909436709.ability"));
            Assert.True(run.Has("Gungnir sample already exists"));
            Assert.True(run.Has("Loaded ability 'Gungnir' (909436709)"));
            Assert.True(Directory.Exists(Path.Combine(run.Root, "BepInEx", "config", "AlroTec", "EffectLab")));
        }

        [Fact]
        public void J4_Every_patch_class_is_applied_on_its_own()
        {
            HostRun run = HostRun.Start("--frames", "3");
            // The pattern allows 200 to 299 applied classes and exactly one skipped, the one named
            // on the next line.
            Assert.Matches(@"\(Patch\) owner=quavelor.torlelin.extras classes: applied=2\d\d skipped=1 incompatible=0 waiting=0", run.Log);
            Assert.True(run.Has("(Patch) AcSelectorUcmStaleUiPatch: skipped by preparation"));
            Assert.True(run.Has("(Patch) DealDamageIndicatorRatePatch: applied targets=1"));
        }

        [Fact]
        public void J6_Stock_nodes_get_enhanced_copies_and_old_titles()
        {
            // --editor opens the ability file in the editor, and --screen prints the board to
            // Output. That is why the title check reads Output and not the log.
            HostRun run = HostRun.Start("--frames", "12", "--editor", HostRun.Data("Extras/lift.ability"), "--screen");
            Assert.True(run.Has("(Node versions) Preserved ADDFORCEGLOBAL (3 fields); enhanced ID=AACEX_ADDFORCEGLOBAL_V2"));
            Assert.Contains("[Old] Add global force", run.Output);
        }

        [Fact]
        public void J8_Custom_sounds_load_into_the_custom_category()
        {
            HostRun run = HostRun.Start("--frames", "6");
            Assert.True(run.Has("TABS Custom Sounds: ST_呼啸掠过 手动增益 x1.29"));
            Assert.True(run.Has("已注册 2 个音效到分类 \"# Custom\""));
        }
    }
}
