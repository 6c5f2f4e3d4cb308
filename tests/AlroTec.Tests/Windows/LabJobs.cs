/*
 * Drives the F9 Effect Lab through scripted presses, clicks, slider moves and typed fields, each
 * tagged with the frame it happens on after @, in the battle scene, the ability editor or a loaded
 * ability. Each test then checks the printed UI, the log and the files the lab keeps under
 * BepInEx/config/AlroTec/EffectLab. Two helpers carry state between these steps. Lab builds paths
 * into that folder for the language, favourites and backup files. RedPeasantZ reads the red
 * peasant's z position from the unit dump, and the tests compare it with its start to see how far
 * time ran while paused or slowed. Tests that need specific files or settings first call Prepare,
 * write them, and only then call Run.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AlroTec.Tests.Windows
{
    /// <summary>Jobs J132–J139: the F9 Effect Lab, opened and driven through the host's keys, clicks and typed fields.</summary>
    public class LabJobs
    {
        /// <summary>
        /// Appends the given parts to the lab's config folder; with no parts it returns the folder
        /// itself, which the tests create before writing files into it.
        /// </summary>
        private static string Lab(HostRun run, params string[] parts) { return Path.Combine(new[] { run.Root, "BepInEx", "config", "AlroTec", "EffectLab" }.Concat(parts).ToArray()); }

        /// <summary>
        /// Returns the z coordinate from the first dumped line for the red peasant.
        /// </summary>
        private static float RedPeasantZ(HostRun run)
        {
            Match m = Regex.Match(run.Output, @"unit Peasant team=Red pos=\([-\d.]+,[-\d.]+,([-\d.]+)\)");
            // Passing the whole output as the message shows the unit dump when the pattern is
            // missing.
            Assert.True(m.Success, run.Output);
            // Parsed with the invariant culture so the dot in the printed position is read as a
            // decimal point on any machine locale.
            return float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        [Fact]
        public void J132_F9_window_shields_pointer_pauses_time_builds_room_and_switches_language()
        {
            // Pause at frame 5 and one Step at frame 9 fix how far the red peasant can move, and
            // the language switch comes last so the earlier clicks match English labels.
            HostRun run = HostRun.Start("--frames", "40", "--units", "--screen", "--scene", "Battle@3", "--press", "F9@4", "--click", "Pause@5",
                "--click", "Preview room@7", "--click", "Step@9", "--click", "中文@30");
            Assert.True(run.Has("(Lab) F9 已打开"));
            Assert.True(run.Has("(Lab) 实验室房间已搭好（30×16×30），生成点在前方 10 米。"));
            Assert.True(run.Has("(Lab) 已生成真单位假人：'Peasant'"));
            // The pointer shield has to be present so clicks on the window are not passed through
            // to the battle.
            Assert.Contains("canvas F9 pointer shield:", run.Output);
            Assert.Contains("TORLELIN 特效调试场", run.Output);
            Assert.Contains("[x] 独立预览房间", run.Output);
            Assert.Contains("已暂停  ·  右键拖动面板滚动", run.Output);
            // Switching to Chinese rewrites the language file with exactly zh-CN and no trailing
            // newline.
            Assert.Equal("zh-CN", File.ReadAllText(Lab(run, "ui-language.txt")));
            // Paused from frame 5: the red peasant (z = -5 at the start) has moved only by the stepped frame.
            Assert.InRange(RedPeasantZ(run), -5f, -4.9f);
            // The lab's dummy is a real unit on the red team, so it appears in the unit dump.
            Assert.Contains("unit TORLELINLabDummy team=Red", run.Output);
            Assert.True(run.Has("(Lab) 已关闭，生成的特效已清除，时间已恢复正常。"));
        }

        [Fact]
        public void Time_bar_speed_cycles_and_play_resumes_the_chosen_speed()
        {
            // Each click on the speed button moves it to the next value, 1× then 0.35× then 0.15×,
            // and Pause at 7 followed by Play at 9 must bring back 0.15× rather than normal speed.
            HostRun run = HostRun.Start("--frames", "40", "--units", "--screen", "--scene", "Battle@3", "--press", "F9@4",
                "--click", "Speed 1×@5", "--click", "Speed 0.35×@6", "--click", "Pause@7", "--click", "Play@9");
            Assert.Contains("[button] Speed 0.15×", run.Output);
            Assert.Contains("Playback speed 0.15×  |", run.Output);
            // 0.15 of normal time: the peasant walks far less than the 1.4 m of 35 unscaled frames.
            Assert.InRange(RedPeasantZ(run), -5f, -4.6f);
        }

        [Fact]
        public void Language_file_is_read_trimmed_and_lab_texts_missing_from_UiText_come_from_LabText()
        {
            // Prepare without running, so the language file can exist before the lab first reads
            // it.
            HostRun run = HostRun.Prepare();
            Directory.CreateDirectory(Lab(run));
            // Mixed case with padding and a newline; the lab still has to read it as Chinese,
            // which the click on the Chinese tab label at frame 6 depends on.
            File.WriteAllText(Lab(run, "ui-language.txt"), " ZH-cn \n");
            run.Run("--frames", "16", "--screen", "--press", "F9@4", "--click", "组件@6", "--click", "English@10");
            // English is written back as exactly en, replacing the padded text.
            Assert.Equal("en", File.ReadAllText(Lab(run, "ui-language.txt")));
            // GAPS 3.2: these labels have no UiText entry and stayed Chinese in English mode.
            Assert.Contains("Dummy unit (Self target)", run.Output);
            Assert.Contains("Real, immobilized Unit. Try Peasant / Squire / Clubber.", run.Output);
            Assert.Contains("No BEAM / PULSE / SCROLLTEX components yet.", run.Output);
            Assert.DoesNotContain("小假人", run.Output);
        }

        [Fact]
        public void J133_Beam_page_spawns_layers_edits_them_and_exports_a_BEAM_node()
        {
            // Opened in the editor so the export has a board to add the BEAM node to.
            HostRun run = HostRun.Start("--frames", "40", "--screen", "--editor", HostRun.Data("Extras/lift.ability"), "--press", "F9@7",
                "--click", "Create 3-layer example@9", "--click", "<@10", "--click", ">@11", "--click", ">@12", "--click", "Show guides (green start, red end)@13",
                "--type", "Length=20@15", "--click", "Set@16", "--click", "Export new BEAM node@18");
            Assert.Contains("1/3  Core", run.Output);
            Assert.Contains("Vertices 1091", run.Output);
            Assert.Contains("[x] Show guides (green start, red end)", run.Output);
            // The first digit must be 1 to 9, so a zero line count fails and the guides must
            // actually be drawn.
            Assert.Matches(@"gl lines: [1-9]\d*", run.Output);
            Assert.Contains("BEAM node added. Connect execution and target, then save your ability.", run.Output);
            // The exported node on the board carries the edited length and the layer name.
            string board = run.Output.Substring(run.Output.IndexOf("Create beam"));
            Assert.Contains("[field] InputField = 20", board);
            Assert.Contains("[field] InputField = Core", board);
        }

        [Fact]
        public void Beam_filter_and_unparsable_values_keep_the_stored_setting()
        {
            HostRun run = HostRun.Start("--frames", "30", "--screen", "--press", "F9@4", "--click", "Create 3-layer example@6",
                "--type", "Filter=aura@8", "--type", "Length=ten@10", "--click", "Set@11");
            Assert.Contains("1/1  Aura", run.Output);
            // Both the slider and the field still read 10, so the unparsable length left the
            // stored value as it was.
            Assert.Matches(@"Length\s+\[slider\] 10\s+\[field\] 10\s", run.Output);
        }

        [Fact]
        public void J134_Library_applies_a_status_to_the_test_unit_plays_particles_and_keeps_a_favourite()
        {
            // Test at frame 10 supplies the red peasant that the unit preview needs. The first
            // Burn click applies the status, and after Particles only the second Burn click plays
            // just the particles. Save then adds the favourite that the search for bur finds.
            HostRun run = HostRun.Start("--frames", "60", "--screen", "--editor", HostRun.Data("Extras/lift.ability"), "--click", "Test@10",
                "--press", "F9@12", "--click", "Library@14", "--click", "Burn@18", "--click", "Particles only@22", "--click", "Burn@24",
                "--click", "Save@28", "--type", "Search all=bur@30");
            Assert.Matches(@"\(Lab\) preview=UnitEffect resource=\[Effects\] Burn target=\[Red\] Peasant #\d+", run.Log);
            Assert.Matches(@"\(Lab\) preview=Particles resource=\[Effects\] Burn target=\[Red\] Peasant #\d+", run.Log);
            Assert.Contains("Particle preview: [Effects] Burn", run.Output);
            // One saved favourite gives a count of 1, and the favourites file gets its type and
            // key.
            Assert.Contains("[button] Favorites (1)", run.Output);
            Assert.Contains("[button] [Effects] Burn", run.Output);
            string favorites = File.ReadAllText(Lab(run, "favorites.json"));
            Assert.Contains("\"type\": \"Effects\"", favorites);
            Assert.Contains("\"key\": \"Burn\"", favorites);
        }

        [Fact]
        public void J134_Slash_style_preview_redraws_the_native_Slice_mesh()
        {
            // The Test click is there so the preview has a red peasant target, as the log line
            // below shows.
            HostRun run = HostRun.Start("--frames", "34", "--screen", "--editor", HostRun.Data("Extras/lift.ability"), "--click", "Test@10",
                "--press", "F9@12", "--click", "Library@14", "--click", "Particles@16", "--click", "TORLELIN slash: Fan slash@18");
            Assert.Matches(@"\(Lab\) preview=Automatic resource=AACSLICE:Fan slash target=\[Red\] Peasant #\d+", run.Log);
            Assert.DoesNotContain("native Slice mesh/material is unavailable", run.Output);
            Assert.Contains("Preview: AACSLICE:Fan slash", run.Output);
            // The fan is a deformed copy of the editor's Slice prefab mesh, drawn with its material.
            string arc = run.Output.Split('\n').Single(l => l.Contains("[values] renderer [lab] AACSLICE:Fan slash/Arc (native mesh and texture)"));
            Assert.Contains("mesh=48", arc);
            Assert.Contains("material=TORLELIN native Slice material", arc);
        }

        [Fact]
        public void Favourites_file_is_read_noted_searched_and_rewritten_with_a_backup()
        {
            HostRun run = HostRun.Prepare();
            Directory.CreateDirectory(Lab(run));
            // Three entries with different outcomes: an Effects entry with a note, a Weapons entry
            // whose resource may be absent, and a slash entry with no note.
            File.WriteAllText(Lab(run, "favorites.json"), "{\"version\":1,\"favorites\":[{\"type\":\"Effects\",\"key\":\"Burn\",\"note\":\"hot\"}," +
                "{\"type\":\"Weapons\",\"key\":\"Laser\",\"note\":\"from a mod\"},{\"type\":\"TORLELINSlash\",\"key\":\"Fan slash\"}]}");
            // Selecting Laser and saving its note changes the stored note, Remove drops one entry,
            // and the search for mod runs over the saved favourites.
            run.Run("--frames", "30", "--screen", "--press", "F9@4", "--click", "Library@6", "--click", "Favorites (3)@8", "--click", "[Weapons] Laser@10",
                "--type", "Note=needs the laser mod@12", "--click", "Save note@14", "--click", "Remove@16", "--type", "Search saved=mod@18");
            // An entry whose resource cannot be found is kept in the list rather than deleted.
            Assert.Contains("Resource is loading or missing. Favorite kept; refresh assets or check required mods.", run.Output);
            Assert.Contains("Removed from favorites.", run.Output);
            // Three entries minus the removed one give a count of 2.
            Assert.Contains("[button] Favorites (2)", run.Output);
            // The Fan slash entry has no note containing mod, so the search hides it.
            Assert.DoesNotContain("[button] [TORLELIN Slash] Fan slash", run.Output);
            // After the rewrite, Burn is gone from the file and Laser carries its new note.
            string favorites = File.ReadAllText(Lab(run, "favorites.json"));
            Assert.DoesNotContain("Burn", favorites);
            Assert.Contains("\"note\": \"needs the laser mod\"", favorites);
            // Rewriting the file leaves a .bak copy of it beside the original.
            Assert.True(File.Exists(Lab(run, "favorites.json.bak")));
        }

        [Fact]
        public void Unreadable_favourites_file_is_left_alone_and_refuses_new_favourites()
        {
            HostRun run = HostRun.Prepare();
            Directory.CreateDirectory(Lab(run));
            // Valid JSON, but version 2 is not supported, so the whole file must be rejected.
            File.WriteAllText(Lab(run, "favorites.json"), "{\"version\":2,\"favorites\":[]}");
            // Save at frame 9 tries to add a favourite while the list is read-only.
            run.Run("--frames", "16", "--screen", "--press", "F9@4", "--click", "Library@6", "--click", "Save@9");
            Assert.Contains("Favorites are read-only; fix the file and reload it.", run.Output);
            Assert.True(run.Has("Effect Lab favorites: unsupported favorites version 2"));
            // The rejected file is left exactly as written, with no rewrite.
            Assert.Equal("{\"version\":2,\"favorites\":[]}", File.ReadAllText(Lab(run, "favorites.json")));
        }

        [Fact]
        public void Library_search_spans_all_tabs_and_a_unit_preview_needs_a_test_unit()
        {
            // In the battle scene there is no editor test unit, so Apply to unit followed by a
            // Burn click must fail instead of previewing.
            HostRun run = HostRun.Start("--frames", "30", "--screen", "--scene", "Battle@3", "--press", "F9@5", "--click", "Library@7",
                "--type", "Search all=bur@9", "--click", "Apply to unit@11", "--click", "[Effects] Burn@13");
            Assert.Contains("Unit previews require the AC editor test scene.", run.Output);
            // The search for bur runs across every tab and ends with one root and one row.
            Assert.Matches(@"\d+ items \| 1 roots \| 1 rows", run.Output);
            Assert.True(run.Has("(Lab) Preview failed: The target is missing or no longer available."));
        }

        [Fact]
        public void J135_Inspector_edits_spawned_particles_and_the_dummy_takes_a_typed_unit()
        {
            // The Burn particles spawned at frame 11 become the inspector's target, and Squire
            // typed into the Units field replaces the default Peasant for the dummy spawned at 19.
            HostRun run = HostRun.Start("--frames", "40", "--screen", "--scene", "Battle@3", "--press", "F9@5", "--click", "Library@7",
                "--click", "Particles only@9", "--click", "Burn@11", "--click", "Inspect@13", "--click", "Show particle and material inspector@15",
                "--type", "Units=Squire@17", "--click", "Spawn@19");
            Assert.Contains("[button] Target: [lab] [Effects] Burn", run.Output);
            Assert.Contains("Particle #1   Flames", run.Output);
            Assert.Contains("Emission", run.Output);
            Assert.True(run.Has("(Lab) 已生成真单位假人：'Squire'"));
        }

        [Fact]
        public void J135_Live_pulse_and_scroll_sliders_show_the_running_nodes()
        {
            // 1135: on start, PULSE (brightness 0.5, phase 0.25) and SCROLLTEX (0.5, 0.25 per s) on the caster's torso; the Amount slider then moves to 1.5.
            HostRun run = HostRun.Start("--frames", "30", "--screen", "--ability", HostRun.Data("Windows/1135.ability"), "--press", "F9@10", "--click", "Inspect@12", "--slide", "Amount=1.5@20");
            // The log must show that both nodes started on the torso before their sliders are
            // checked.
            Assert.True(run.Has("(Pulse) Torso ← Brightness only，幅度 50%"));
            Assert.True(run.Has("(ScrollTex) 已绑定 1 个 Renderer，速度 (0.5, 0.25)，永久。"));
            // The PULSE slider reads back the 1.5 set at frame 20 along with its two-decimal
            // label.
            Assert.Matches(@"PULSE #1   Torso\s+Amount\s+\[slider\] 1\.5\s+1\.50\s+Frequency\s+\[slider\] 0\.001\s", run.Output);
            // The torso's instanced material has to show the _Color that the pattern requires, so
            // the live edit has reached the renderer.
            Assert.Matches(@"renderer Peasant/Torso [^\n]*\(Instance\) shader=Standard _Color=\(2\.5,2\.5,2\.5,1\)", run.Output);
            Assert.Matches(@"Phase\s+\[slider\] 0\.25\s", run.Output);
            Assert.Matches(@"SCROLLTEX #1   Torso\s+Across\s+\[slider\] 0\.5\s+0\.50\s+Vertical\s+\[slider\] 0\.25", run.Output);
            // With running nodes present, the empty-list notice must not appear.
            Assert.DoesNotContain("No BEAM / PULSE / SCROLLTEX components yet.", run.Output);
        }

        [Fact]
        public void J136_Post_FX_page_toggles_bloom_and_effects_and_closing_restores_them()
        {
            // Ctrl+Shift+B turns bloom on before the lab opens. The lab then finds the
            // post-processing profile, toggles Vignette and the darkened background, and raises
            // bloom to 3 on the control volume.
            HostRun run = HostRun.Start("--frames", "40", "--screen", "--scene", "Battle@3", "--press", "Ctrl+Shift+B@4", "--press", "F9@6",
                "--click", "Screen@8", "--click", "Vignette@10", "--click", "Darken preview (keep effects bright)@12", "--slide", "Bloom intensity=3@14");
            Assert.True(run.Has("(Bloom) Enable intensity=1.2 threshold=0.9"));
            Assert.Contains("volume AlroTec_BloomControl weight=1 priority=10000 Bloom(intensity=3 ", run.Output);
            Assert.True(run.Has("(Lab) 找到后处理 profile：Bloom=True Vignette=True"));
            Assert.Contains("[button] Bloom: on", run.Output);
            Assert.Contains("[button] Vignette ✓", run.Output);
            // The darkened preview asks for a screen brightness of 0.1 while effects are kept
            // bright.
            Assert.True(run.Has("(ScreenDim) Requested brightness=0.1"));

            // Same toggles, then F9 at 20 closes the lab and F9 at 22 reopens it so the restored
            // state can be read.
            HostRun closed = HostRun.Start("--frames", "40", "--screen", "--scene", "Battle@3", "--press", "F9@6", "--click", "Screen@8",
                "--click", "Vignette@10", "--click", "Darken preview (keep effects bright)@12", "--press", "F9@20", "--press", "F9@22");
            // Vignette is followed by a bare newline with no tick, so closing put it back off;
            // carriage returns are stripped so the match does not depend on line endings.
            Assert.Contains("[button] Vignette\n", closed.Output.Replace("\r", ""));
            Assert.Contains("Background: normal", closed.Output);
        }

        [Fact]
        public void J137_Perf_page_samples_a_second_and_names_the_hot_nodes()
        {
            // Profiling starts at frame 12 and statistics are logged at 80, leaving the one-second
            // window time to fill before the hot node is named.
            HostRun run = HostRun.Start("--frames", "90", "--screen", "--ability", HostRun.Data("Windows/1105.ability"), "--press", "F9@8",
                "--click", "Perf@10", "--click", "Profile (1 s window)@12", "--click", "Log statistics@80");
            Assert.Contains("[x] Profile (1 s window)", run.Output);
            Assert.Matches(@"\(Perf Snapshot\) FPS=\d+", run.Log);
            Assert.Matches(@"热点：\[Old\] Play sound \d", run.Log);
            Assert.Contains("预览池空闲", run.Output);
        }

        [Fact]
        public void J138_Palette_picks_a_material_slot_and_writes_the_color_node_settings()
        {
            // The Burn particles are spawned first so the palette has a renderer and material slot
            // to list. The opacity button sets 0, and the typed 90 s transition is clamped, as
            // checked below.
            HostRun run = HostRun.Start("--frames", "40", "--screen", "--press", "F9@5", "--click", "Library@7", "--click", "Particles only@9",
                "--click", "Burn@11", "--click", "Color@13", "--click", "Set opacity to 0 (fade using transition time)@15",
                "--type", "Transition time (s)=90@17", "--click", "Flames@0 | ParticleSystemRenderer #0 | slot 0 | Flames | Legacy Shaders/Particles/Additive@19");
            Assert.Contains("Resource=Effects / Burn", run.Output);
            Assert.Contains("Opacity=0  Brightness=1", run.Output);
            Assert.Contains("Target input=Component (Renderer)", run.Output);
            // Choosing slot 0 of the Flames renderer sets both the node's target input and its
            // material slot.
            Assert.Contains("Material slot=0  Color children=Don't", run.Output);
            // 90 s is clamped to the 0–60 range and the field rewritten.
            Assert.Contains("Transition duration=60", run.Output);
            Assert.Contains("[button] Material: #1 (node slot 0）", run.Output);
        }

        [Fact]
        public void J139_Audio_page_plays_a_sound_and_exports_a_Play_sound_node()
        {
            // Opened in the editor, because exporting the Play sound node needs an ability graph.
            HostRun run = HostRun.Start("--frames", "40", "--screen", "--editor", HostRun.Data("Extras/lift.ability"), "--press", "F9@8",
                "--click", "Audio@10", "--click", "# Custom&ST_呼啸掠过@12", "--click", "Sound editing@16", "--type", "Volume / Gain=1.6@18",
                "--type", "Pitch (0 = 1)=1.5@18", "--click", "Create Play sound node@20");
            Assert.Contains("Source duration: 0.1 s", run.Output);
            Assert.Contains("ST_呼啸掠过  ·  22050 Hz  ·  1 ch", run.Output);
            Assert.Contains("Play sound node created.", run.Output);
            // Ordinal search for the node title followed by a newline, so the field checks read
            // only the exported node's fields.
            string node = run.Output.Substring(run.Output.IndexOf("Play sound\n", System.StringComparison.Ordinal));
            Assert.Contains("[button] # Custom&ST_呼啸掠过", node);
            // The node's first two input fields must hold the volume and then the pitch, in that
            // order.
            Assert.Contains("[field] InputField = 1.6\n                [field] InputField = 1.5\n", node.Replace("\r", ""));
        }

        [Fact]
        public void Audio_values_out_of_range_are_refused_and_export_needs_the_editor()
        {
            // Speed 5 is above the 0.1 to 3 range, and no editor is open for the export at frame
            // 14.
            HostRun run = HostRun.Start("--frames", "30", "--screen", "--press", "F9@4", "--click", "Audio@6", "--click", "Combat&Sword Hit@8",
                "--click", "Sound editing@10", "--type", "Speed (changes pitch)=5@12", "--click", "Create Play sound node@14");
            // The refusal names every allowed range at once, whichever value failed.
            Assert.Contains("Volume/pitch: 0-3; speed: 0.1-3; trim times must be nonnegative.", run.Output);
            Assert.True(run.Has("(Sound edit) Lab audio node export: Open an AC skill graph first."));
        }
    }
}
