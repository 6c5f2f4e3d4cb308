/*
 * Drives the host through scripted key presses, clicks and typed fields, each tagged with the
 * frame it happens on after @, and then checks the printed screen, the log and the files left
 * under the run's root. One part covers the editor's detection wireframes and their Alt+F8 switch.
 * Another covers the F8 mark panel's live edits of a running watch. The last covers the
 * Ctrl+Shift+F11 dependency window, the dependency text file written next to a saved ability, and
 * the list embedded in the ability file itself.
 */
using System.IO;
using Xunit;

namespace AlroTec.Tests.Windows
{
    /// <summary>Jobs J140–J142: the detection preview, the F8 mark panel and the Ctrl+Shift+F11 dependency window.</summary>
    public class DebugWindowJobs
    {
        /// <summary>
        /// Key of the config file that ReadConfig and WriteConfig address; its [EditorDebug]
        /// section holds ShowDetectionRanges and QueryPreviewSeconds.
        /// </summary>
        private const string Guid = "quavelor.torlelin.extras";

        /// <summary>
        /// Builds the path of a file saved by the ability editor under the run's game data folder;
        /// the folder names must match the saved layout exactly as written.
        /// </summary>
        private static string Saved(HostRun run, string file) { return Path.Combine(run.Root, "TotallyAccurateBattleSimulator_Data", "Abilty Creator", "Abilites", file); }

        [Fact]
        public void J140_Editor_test_draws_range_query_and_watch_wireframes_and_Alt_F8_toggles_them()
        {
            // 1101: START → Units in range (sphere 5 m) and → Watch mark (sphere 6 m, debug); 48 segments each.
            HostRun run = HostRun.Start("--frames", "30", "--screen", "--editor", HostRun.Data("Windows/1101.ability"), "--click", "Test@10",
                "--press", "Alt+F8@20", "--press", "Alt+F8@22");
            // The watch started by Test must be running before the wireframe count below means
            // anything.
            Assert.True(run.Has("(Mark) Watching key=zap"));
            // Alt+F8 at frame 20 switches the ranges off and the press at 22 switches them back
            // on, so the saved switch ends as True.
            Assert.True(run.Has("(Detection preview) white ranges OFF | Alt+F8"));
            Assert.True(run.Has("(Detection preview) white ranges ON | Alt+F8"));
            // 192 lines come from the query outline and the watch drawn together; the next test
            // shows 96 once the query outline has expired and only the watch is left.
            Assert.Contains("gl lines: 192", run.Output);
            Assert.Contains("ShowDetectionRanges = True", run.ReadConfig(Guid));
        }

        [Fact]
        public void Query_outlines_expire_after_the_clamped_hold_while_watches_stay_and_the_switch_is_saved()
        {
            HostRun run = HostRun.Prepare();
            // The config is written before Run so the clamped hold is read at start-up rather than
            // changed mid-run.
            run.WriteConfig(Guid, "[EditorDebug]\nQueryPreviewSeconds = 0\n");
            run.Run("--frames", "30", "--screen", "--editor", HostRun.Data("Windows/1101.ability"), "--click", "Test@10");
            // 0 s is clamped to 0.1 s: the one-shot query outline is gone, the continuous watch remains.
            Assert.Contains("gl lines: 96", run.Output);

            // A separately prepared run, so its config holds only the written ShowDetectionRanges
            // = false.
            HostRun off = HostRun.Prepare();
            off.WriteConfig(Guid, "[EditorDebug]\nShowDetectionRanges = false\n");
            off.Run("--frames", "20", "--screen", "--scene", "Battle@3", "--press", "Alt+F8@6");
            // Outside the AC test scene Alt+F8 does nothing and nothing is drawn.
            Assert.False(off.Has("(Detection preview) white ranges"));
            Assert.DoesNotContain("gl lines", off.Output);
            // The ignored Alt+F8 leaves the switch untouched, and the file keeps the value in the
            // capitalised form the host writes.
            Assert.Contains("ShowDetectionRanges = False", off.ReadConfig(Guid));
        }

        [Fact]
        public void J141_F8_panel_lists_the_watch_and_edits_pauses_it_live()
        {
            // 1102: START → Watch mark "zap" (sphere 12 m around the caster, enemies, debug preview).
            HostRun run = HostRun.Start("--frames", "45", "--screen", "--ability", HostRun.Data("Windows/1102.ability"), "--press", "F8@20",
                "--click", "zap | Peasant | Running | candidates 3 | marked 3@22", "--type", "Radius (m)=3@24", "--click", "Apply range@26", "--click", "Pause@28");
            // F8 at frame 20 opens the panel, and the row click at 22 only works because the watch
            // already lists 3 candidates and 3 marks.
            Assert.Contains("[window] AlroTec | Marks | F8", run.Output);
            Assert.Contains("Mark events: 3 | active branches: 0 | pending: 0", run.Output);
            // After the radius shrinks to 3 m and the watch is paused, candidates drop to 0 while
            // the 3 marks already made are kept.
            Assert.Contains("[button] zap | Peasant | Paused | candidates 0 | marked 3", run.Output);
            // The new radius is applied to this one listener only, not written back into the
            // ability.
            Assert.Contains("Range applied for this listener.", run.Output);
            Assert.Contains("[button] Resume", run.Output);
        }

        [Fact]
        public void Mark_panel_refuses_an_invalid_range_and_stops_a_watch()
        {
            HostRun run = HostRun.Start("--frames", "40", "--screen", "--ability", HostRun.Data("Windows/1102.ability"), "--press", "F8@20",
                "--click", "zap | Peasant | Running | candidates 3 | marked 3@22", "--type", "Check interval (s)=0.01@24", "--click", "Apply range@26",
                "--click", "Stop watch@28");
            // 0.01 s is below the 0.02 s floor, so the range is refused; the stop that follows
            // still runs.
            Assert.Contains("Invalid range. Radius > 0; scan/repeat >= 0.02 s.", run.Output);
            // After Stop watch both the watch's row and its range editor are gone.
            Assert.DoesNotContain("zap | Peasant |", run.Output);
            Assert.DoesNotContain("[button] Apply range", run.Output);
        }

        [Fact]
        public void J142_Dependency_window_lists_what_the_saved_ability_needs()
        {
            // 1104: START, Play sound with a custom sound, Run ability "AC: Gungnir" (the sample ability).
            HostRun run = HostRun.Start("--frames", "40", "--screen", "--editor", HostRun.Data("Windows/1104.ability"),
                "--click", "Save ability@12", "--press", "Ctrl+Shift+F11@22");
            // Saving at frame 12 has to succeed before the window opened at frame 22 can report a
            // saved list.
            Assert.True(run.Has("(Ability save) 已保存：Dependency probe"));
            Assert.Contains("TORLELIN · Skill dependencies / Dependency probe", run.Output);
            Assert.Contains("Dependencies saved with the ability; the adjacent .dependencies.txt is readable.", run.Output);
            Assert.Contains("TABS Custom Sounds (AlroTec.dll) 1.0.0 · Loaded", run.Output);
            // The dependency list is also written as text next to the saved ability, named after
            // it plus .dependencies.txt.
            string text = File.ReadAllText(Saved(run, "1104.ability.dependencies.txt"));
            // Carriage returns are stripped so the multi-line expectation holds whichever line
            // ending the file was written with.
            Assert.Contains("Sound: # Custom&ST_呼啸掠过\nExtra file: AlroTecSounds/1.29@ST_呼啸掠过.wav\nTABS Custom Sounds [quavelor.tabs.customsounds]", text.Replace("\r", ""));
            // GAPS 3.2: the Run ability picker is a child ability (scanned through), not a missing resource "AC: Gungnir".
            Assert.Contains("Ability: Gungnir\nExtra file: Abilty Creator/Abilites/AlroTec 示例/909436709.ability", text.Replace("\r", ""));
            Assert.Contains("Gungnir → [Old] Spawn projectile / Projectile", text);
            Assert.DoesNotContain("AC: Gungnir", text);
            // The same list is embedded in the ability file under the torlelinDependencies key,
            // which the reopen test relies on.
            Assert.Contains("\"torlelinDependencies\"", File.ReadAllText(Saved(run, "1104.ability")));
        }

        [Fact]
        public void Reopened_ability_is_checked_from_its_embedded_list_and_the_window_stays_in_the_editor()
        {
            // This run only saves; the next run opens the file it left under its own root, so the
            // check must come from the embedded list.
            HostRun first = HostRun.Start("--frames", "20", "--editor", HostRun.Data("Windows/1104.ability"), "--click", "Save ability@12");
            // The check waits for the shared effect catalogue, which is built a few milliseconds a frame.
            HostRun run = HostRun.Start("--frames", "300", "--screen", "--editor", Saved(first, "1104.ability"), "--press", "Ctrl+Shift+F11@14",
                "--click", "Only missing / unconfirmed@20");
            Assert.Contains("Saved dependencies checked. Saving the ability updates the list.", run.Output);
            // With the filter on, confirmed rows such as the On start entries are hidden while the
            // Play sound row is still shown.
            Assert.Contains("[x] Only missing / unconfirmed", run.Output);
            Assert.Contains("[Old] Play sound / Volume", run.Output);
            Assert.DoesNotContain("On start / ", run.Output);

            // In a battle scene the hotkey opens nothing, because the window belongs to the
            // editor.
            HostRun battle = HostRun.Start("--frames", "12", "--screen", "--scene", "Battle@3", "--press", "Ctrl+Shift+F11@6");
            Assert.DoesNotContain("Skill dependencies", battle.Output);
        }
    }
}
