/*
 * Drives the host through HostRun and checks the crash-guard plugin only through what a run leaves
 * behind: exact log lines and the plugin's rewritten config file. Prepare is used where config
 * files must be written before Run is called, while Start sets up and runs in one step. Run
 * options pick the frame count, a scene switch at a given frame, clicks at given frames, or an
 * object carrying a missing script. The assertions match literal text, so rewording a plugin log
 * message breaks these tests.
 */
using System.IO;
using Xunit;

namespace AlroTec.Tests.CrashGuard
{
    /// <summary>Jobs J9–J18: the crash-guard plugin started by the host.</summary>
    public class CrashGuardJobs
    {
        /// <summary>
        /// Owner id that ReadConfig and WriteConfig use to address the plugin's own settings file,
        /// as opposed to the legacy "quavelor.torlelin.extras" file.
        /// </summary>
        private const string Guid = "quavelor.tabs.crashguard";

        [Fact]
        public void J9_Settings_take_legacy_defaults_and_gate_the_crash_fixes()
        {
            HostRun run = HostRun.Prepare();
            // Only [AlroTec] keys carry over: EnableCrashFix stays False, lowercase "true" is
            // written back as True, and the [Other] EnablePatches=false is ignored, so patching
            // stays on.
            run.WriteConfig("quavelor.torlelin.extras", "[AlroTec]\nEnableCrashFix = False\nEnableAntiModio = true\n[Other]\nEnablePatches = false\n");
            run.Run("--frames", "3");
            string cfg = run.ReadConfig(Guid);
            Assert.Contains("[Protection]", cfg);
            Assert.Contains("EnablePatches = True", cfg);
            Assert.Contains("EnableCrashFix = False", cfg);
            Assert.Contains("EnableAntiModio = True", cfg);
            Assert.Contains("EnableMissingScriptGuard = True", cfg);
            // With EnableCrashFix off, SceneSettingsSearchCrashFix is skipped while
            // UnitEditorBaseStartFix still applies, and the broad AllSearchFix pass never reports
            // targets.
            Assert.True(run.Has("(Patch) Disabled by configuration: SceneSettingsSearchCrashFix"));
            Assert.True(run.Has("(Patch) UnitEditorBaseStartFix: applied"));
            Assert.False(run.Has("(AllSearchFix) targets"));
        }

        [Fact]
        public void J9_Own_key_wins_and_EnablePatches_off_applies_nothing()
        {
            HostRun run = HostRun.Prepare();
            run.WriteConfig("quavelor.torlelin.extras", "[AlroTec]\nEnablePatches = true\n");
            // Legacy and own file disagree; the log and the rewritten file show the plugin's own
            // false wins and no patch is applied.
            run.WriteConfig(Guid, "[Protection]\nEnablePatches = false\n");
            run.Run("--frames", "3");
            Assert.True(run.Has("EnablePatches=False EnableCrashFix=True"));
            Assert.False(run.Has("TABS Crash Guard] (Patch) Applying"));
            Assert.Contains("EnablePatches = False", run.ReadConfig(Guid));
        }

        [Fact]
        public void J10_Every_crash_guard_class_applies()
        {
            HostRun run = HostRun.Start("--frames", "3");
            // Exact totals: all 18 patch classes applied with none skipped, so adding or removing
            // a class means updating this literal.
            Assert.True(run.Has("(Patch) owner=quavelor.tabs.crashguard classes: applied=18 skipped=0 incompatible=0 waiting=0"), run.Log);
            Assert.True(run.Has("(PatchSafety) Metadata reviewed: Assembly-CSharp.dll invalidMethods=0"));
        }

        [Fact]
        public void J12_J13_Battle_and_menu_searches_go_through_the_scene_hierarchy()
        {
            // Battle loads at frame 4 of 12, leaving frames after the menu searches for the
            // battle-scene searches and the pathfinding start.
            HostRun run = HostRun.Start("--frames", "12", "--scene", "Battle@4");
            Assert.True(run.Has("(MainMenuSearchFix) Hierarchy search found=1"));
            Assert.True(run.Has("(MainMenuUnitSpawnerFix) Hierarchy search found=1"));
            Assert.True(run.Has("(GameModeSearchFix) type=Landfall.TABS.MapSettingsComponent found=1"));
            Assert.True(run.Has("SceneSettings: map Simulation"));
            Assert.True(run.Has("(SceneSettingsSearchFix) InspectorPanel found=1"));
            Assert.True(run.Has("(CameraSearchFix) Hierarchy search #1 found=1"));
            Assert.True(run.Has("GameMode: placement True, map selector True, camera True, zoom True, states True"));
            Assert.True(run.Has("(AstarSearchFix) AstarPath.Awake replaced=1"));
            Assert.Matches("Nav path system running: pathfinder #[0-9]+, seeker #[0-9]+", run.Log);
        }

        [Fact]
        public void J14_One_input_singleton_stays_and_the_input_module_object_is_removed()
        {
            HostRun run = HostRun.Start("--frames", "4");
            // Two InControlManager instances reach Awake, and the missing configuration line shows
            // the input module object never got to configure interactions.
            Assert.True(run.Has("(Input singleton) Awake InControl.InControlManager instances=2"));
            Assert.False(run.Has("UI input module interactions configured"));
        }

        [Fact]
        public void J15_Broad_search_rewrite_covers_the_game()
        {
            HostRun run = HostRun.Start("--frames", "2");
            // The pattern requires at least one applied target with no leading zero, and zero
            // incompatible.
            Assert.Matches(@"\(AllSearchFix\) targets: applied=[1-9][0-9]* incompatible=0 passApplied", run.Log);
            Assert.True(run.Has("(AllSearchFix) PlayerActionsHandler.Update replaced=2"));
        }

        [Fact]
        public void J16_Unit_editor_keeps_bases_and_refuses_unresolved_saves()
        {
            // The editor opens at frame 3 and the clicks follow at 6–9 in order: imported giant,
            // broken save, peasant copy, then Abilities.
            HostRun run = HostRun.Start("--frames", "12", "--scene", "UnitCreator@3",
                "--click", "Load Imported giant@6", "--click", "Load Broken save@7", "--click", "Load Peasant copy@8", "--click", "Abilities@9");
            Assert.True(run.Has("(Editor bases) captured serialized defaults=2 first=Peasant"));
            Assert.True(run.Has("(Editor bases) registered missing saved model=Giant Base slot=2"));
            Assert.True(run.Has("UnitEditor: loaded 0 props"));
            Assert.True(run.Has("(Editor bases) Cannot load unresolved saved model; current edit retained."));
            Assert.True(run.Has("ModalPanel: CUSTOM_CONTENT_VALIDATION_FAILED_UNIT_ADDITIONAL_INFO"));
            Assert.True(run.Has("(Editor binding) Abilities previous=missing bound to UI owner"));
        }

        [Fact]
        public void J17_Mod_browser_entry_points_are_skipped()
        {
            HostRun run = HostRun.Start("--frames", "5", "--click", "Mods@3", "--click", "Browse mods@4");
            Assert.True(run.Has("[AntiModio] 已布防，封死 4 个 mod.io 界面入口"));
            Assert.True(run.Has("[AntiModio] 拦下 mod.io 界面"));
            // Absence of the explorer line confirms the Browse mods click at frame 4 was
            // intercepted.
            Assert.False(run.Has("mod browser: explorer"));
        }

        [Fact]
        public void J18_Missing_script_is_reported_after_a_scene_load()
        {
            // The expected line ends with the object's path, which here is just "Broken Banner";
            // the full log is shown on failure.
            HostRun run = HostRun.Start("--frames", "4", "--missing-script", "Broken Banner");
            Assert.True(run.Has("(MissingScriptGuard) 对象带 Missing Script（**未禁用**，仅记录）；路径: Broken Banner"), run.Log);
        }
    }
}
