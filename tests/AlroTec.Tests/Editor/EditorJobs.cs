/*
 * Drives the node-editor tools end to end. Each test starts a HostRun with command-line arguments
 * that load an ability and schedule mouse, key, drag, wheel, click and typing inputs at given
 * frames. It then asserts on the lines the run logs, on the screen dump --screen prints into
 * Output, and on the ability files the editor saves. Editor builds the usual argument list,
 * Library fills a game folder before Run starts, and Saved reads back what the editor wrote there;
 * EditorRules reuses all of these helpers.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlroTec.Tests.Editor
{
    /// <summary>Jobs J114–J131: the node-editor tools, driven in the editor the host opens.</summary>
    public class EditorJobs
    {
        /// <summary>
        /// Test abilities are named by job number, so "7114" maps to Editor/7114.ability in the
        /// test data.
        /// </summary>
        internal static string Data(string id) { return HostRun.Data("Editor/" + id + ".ability"); }

        /// <summary>Opens a saved ability in the editor at frame 5, runs the inputs and prints the screen.</summary>
        internal static HostRun Editor(string id, int frames, params string[] input)
        {
            // --screen goes before the caller's inputs. Each input value ends in @ and the frame
            // or frame range it applies at, which must fall within the frames count.
            return HostRun.Start(new[] { "--frames", frames.ToString(), "--editor", Data(id), "--screen" }.Concat(input).ToArray());
        }

        /// <summary>
        /// Library copies files into this folder and Saved reads from it, so both see exactly what
        /// the editor writes.
        /// </summary>
        internal static string Folder(HostRun run) { return Path.Combine(run.Root, "TotallyAccurateBattleSimulator_Data", "Abilty Creator", "Abilites"); }

        /// <summary>A game folder whose ability library already holds these abilities (as a player's would).</summary>
        internal static HostRun Library(params string[] ids)
        {
            // Prepare builds the folder without running the host, so the copies below are in place
            // before the caller's Run.
            HostRun run = HostRun.Prepare();
            Directory.CreateDirectory(Folder(run));
            // Each copy keeps the <id>.ability name; File.Copy throws if the same id is given
            // twice.
            foreach (string id in ids) File.Copy(Data(id), Path.Combine(Folder(run), id + ".ability"));
            return run;
        }

        /// <summary>
        /// file is relative to the library folder, e.g. "7119.ability"; a missing file throws
        /// instead of failing an assertion.
        /// </summary>
        internal static JObject Saved(HostRun run, string file) { return JObject.Parse(File.ReadAllText(Path.Combine(Folder(run), file))); }

        [Fact]
        public void J114_Viewport_restores_zoom_pans_drags_the_selection_with_snap_and_zooms_at_the_cursor()
        {
            // Frame 15 selects On start, 17 adds the force node with Ctrl+click, 20–22 drag On
            // start by (100,-37) px, 25 pans the board with the middle button, and 30 turns the
            // wheel two notches over This unit.
            HostRun run = Editor("7114", 34, "--mouse", "On start@15", "--press", "Mouse0@15", "--mouse", "[Old] Add global force@17", "--press", "Ctrl+Mouse0@17",
                "--drag", "On start@20-22:100,-37", "--drag", "Middle:Board@25:50,20", "--mouse", "This unit@30", "--wheel", "2@30");
            // The saved zoom 1.25 is restored before any input runs.
            Assert.True(run.Has("(AC viewport) restored zoom=1.25 nativeZoom=1.25; world positions preserved"));
            // The group moved by (100,-37) px / 1.25 and snapped to the 340x170 grid; the wheel zoomed 1.25 x 1.08^2 around the pointer.
            Assert.Contains("node 'On start' at (0,0) height=41 [selected]", run.Output);
            // Worked example: On start sits unsnapped at (-200,100) (see the no-snap rule), moves
            // by (80,-29.6) to (-120,70.4), and snaps to the nearest 340x170 point, (0,0).
            Assert.Contains("node '[Old] Add global force' at (300,0) height=72.7 [selected]", run.Output);
            // Not selected, so it stays where it was loaded.
            Assert.Contains("node 'Get body part' at (400,100)", run.Output);
            // 1.25 x 1.1664 rounds to 1.458; the offset combines the middle-button pan with the
            // zoom about the pointer.
            Assert.Contains("editor board: zoom=1.458 offset=(-33.2,40.8)", run.Output);
        }

        [Fact]
        public void J115_Layout_and_grid_hotkeys()
        {
            // One press per tool, in this order: compact layout, grid layout, snap toggle, grid
            // size, grid lines, then the status line.
            HostRun run = Editor("7114", 34, "--press", "Ctrl+F7@15", "--press", "Ctrl+Shift+F7@20", "--press", "Ctrl+F8@24", "--press", "Ctrl+F9@26", "--press", "Ctrl+G@28", "--press", "Ctrl+F10@30");
            Assert.True(run.Has("(Compact) 整理完成：4 个节点，4 层"));
            Assert.True(run.Has("(NodeGrid) 整理完成：4 个节点，1 层，格 340x170。"));
            Assert.True(run.Has("(NodeGrid) Snap to grid: Off"));
            Assert.True(run.Has("(NodeGrid) Grid: Large（440 x 220）"));
            Assert.True(run.Has("(Grid) 网格线显示 = 开"));
            // The status line reflects every earlier toggle: snap off, lines on, and the large
            // 440x220 grid.
            Assert.Contains("Nodes: 4 / Crowded at origin: 1 / Snap: Off / Grid lines: On / Grid: 440x220", run.Output);
            // -510 is three rows of the 170 grid used by the layout; the later switch to 440x220
            // does not move the node.
            Assert.Contains("node 'This unit' at (0,-510)", run.Output);
        }

        [Fact]
        public void J116_Neighbour_and_connected_part_outlines()
        {
            // Selects Get body part, adds its direct neighbours, clears all highlights, then
            // selects This unit and extends the selection to its whole connected block.
            HostRun run = Editor("7114", 50, "--mouse", "Get body part@15", "--press", "Mouse0@15", "--press", "Ctrl+R@17", "--press", "Ctrl+Shift+X@30",
                "--mouse", "This unit@33", "--press", "Mouse0@33", "--press", "Ctrl+Shift+R@45");
            Assert.True(run.Has("(Refs) 直接相连：新选中 2 个节点。"));
            Assert.True(run.Has("(Refs) 已清除所有高亮（4 个节点）。"));
            // This unit was already selected, so only 3 of the block's 4 nodes are new.
            Assert.True(run.Has("(Refs) 整个连通块：4 个节点（新选中 3 个）。"));
            // All four node lines in the screen dump must end as selected.
            Assert.Equal(4, run.Output.Split('\n').Count(l => l.Contains("  node '") && l.EndsWith("[selected]")));
        }

        [Fact]
        public void J117_Mold_hotkeys_list_and_clear_the_stored_molds()
        {
            // Runs a battle with the ability instead of the editor; Ctrl+M lists the stored molds
            // and Ctrl+Shift+M clears them.
            HostRun run = HostRun.Start("--frames", "30", "--ability", Data("7117"), "--press", "Ctrl+M@20", "--press", "Ctrl+Shift+M@25");
            Assert.True(run.Has("(Mold) 模具库里有 1 个（上限 48）："));
            Assert.True(run.Has("(Mold)    1. Blade"));
            Assert.True(run.Has("(Mold) 模具库已清空，销毁了 1 个隐藏副本。"));
        }

        [Fact]
        public void J118_Node_hider_removes_the_four_weapon_nodes_of_another_plugin()
        {
            // Clicking Weapons at frame 30 makes the screen dump show that part of the node list.
            HostRun run = HostRun.Start("--frames", "40", "--editor", Data("7130"), "--click", "Weapons@30", "--screen");
            Assert.True(run.Has("Weapon node pack: added 5 nodes"));
            // Of the 5 nodes the pack adds, these 4 are hidden, and Weapon trail stays listed.
            foreach (string key in new[] { "WEAPONMOTION", "FACEUNIT", "WEAPONSPIN", "WEAPONAIM" }) Assert.True(run.Has("(NodeHider) 已隐藏节点: " + key));
            Assert.True(run.Has("(NodeHider) 全部 4 个节点已从列表移除。"));
            Assert.Contains("[button] Weapon trail", run.Output);
            // Only the dump after "screen:" is checked, because the log lines above it name the
            // hidden keys. If "screen:" were absent, IndexOf gives -1 and Substring throws,
            // failing the test.
            Assert.DoesNotContain("WEAPONMOTION", run.Output.Substring(run.Output.IndexOf("screen:")));
        }

        [Fact]
        public void J119_Dragging_a_port_onto_its_partner_links_them_and_the_wire_is_drawn()
        {
            // Port paths read node/side/port. The drag runs over frames 20–22 from On start's
            // output to the force node's Do input.
            HostRun run = Editor("7119", 30, "--drag", "On start/Out/BeginNodeAssignable@20-22:[Old] Add global force/Recives/Do");
            Assert.Contains("[mesh] AlroTec Connector Wires: 96 quads", run.Output);
            Assert.Contains("wire BeginNodeAssignable -> '[Old] Add global force'.Do", run.Output);
        }

        [Fact]
        public void J120_Node_names_conditional_rows_fitted_backgrounds_captions_and_greyed_destinations()
        {
            // Clearing X shows its placeholder title, and opening the Aim at dropdown lists each
            // choice, with unit-only ones marked.
            HostRun run = Editor("7120", 30, "--type", "Add global force/X=@14", "--click", "Go to unit/Aim at/Dropdown@15");
            Assert.Contains("[field] InputField = (Forward force / aimed forward)", run.Output);
            Assert.Contains("shown: Aim at / Main target", run.Output);
            Assert.Contains("[field] InputField = 15", run.Output);
            Assert.Contains("shown: Aim at / Away from me · Needs a unit destination", run.Output);
            Assert.Contains("[ ] Camera direction · Needs a unit destination", run.Output);
            // The stock panel of a 5-field node would be 124.6 high (power law); the view is fitted to its rows and ports.
            Assert.Contains("node 'Get body part' at (340,160) height=41\n", run.Output);
            // The trailing \n above rules out any suffix such as hidden rows. The invariant
            // culture makes the dot parse under any locale, and a failed match leaves an empty
            // group, so double.Parse throws.
            double height = double.Parse(System.Text.RegularExpressions.Regex.Match(run.Output, @"node 'Add global force' at \(40,160\) height=([\d.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            // Passing Output as the message prints the whole dump when the height is too small.
            Assert.True(height > 124.6, run.Output);
        }

        [Fact]
        public void J121_Resource_list_opens_keeps_the_wheel_and_the_pick_is_saved()
        {
            // The wheel over the open list leaves the zoom (saved at 1); once the list is closed, the next turn over the board zooms.
            HostRun run = Editor("7121", 45, "--click", "[Old] Spawn projectile/Projectile/Button@14", "--wheel", "3@16", "--click", "Fireball@18", "--click", "Save ability@20", "--mouse", "On start@34", "--wheel", "3@35");
            Assert.Contains("[button] Fireball", run.Output);
            // The trailing space keeps zoom=1.25 from matching; only a board zoom of exactly 1
            // would fail this.
            Assert.DoesNotContain("editor board: zoom=1 ", run.Output);
            JObject saved = Saved(run, "7121.ability");
            // The save ran before the last wheel turn, so the file still holds 1.
            Assert.Equal(1f, (float)saved["zoom"]);
            // fields2 holds one ###-joined string per node; the second node's string carries the
            // Fireball pick.
            Assert.Equal("Fireball###0###Enemy team", (string)saved["fields2"][1]);
        }

        [Fact]
        public void J122_Selector_lists_abilities_with_folder_icons_and_opens_one()
        {
            HostRun run = Library("7119");
            // The library has 7119 at top level and 7130 in a Mine subfolder beside a png, which
            // the selector must not count as skipped.
            Directory.CreateDirectory(Path.Combine(Folder(run), "Mine"));
            File.Copy(Data("7130"), Path.Combine(Folder(run), "Mine", "7130.ability"));
            File.WriteAllText(Path.Combine(Folder(run), "Mine", "clang.png"), "png");
            // Run starts the prepared folder in the Ability Selector at frame 5; Clang is the
            // ability name stored in 7130.
            run.Run("--frames", "30", "--scene", "Ability Selector@5", "--click", "Clang@10", "--click", "Edit ability@12", "--screen");
            Assert.True(run.Has("AC selector built: items=3 skipped=0"));
            Assert.True(run.Has("(AC transition) accepted intent=open existing ability from=Ability Selector"));
            Assert.True(run.Has("(Graph integrity) Editor load checked: 'Clang' complete=True"));
            Assert.Contains("[field] AbilitySaveName = Clang", run.Output);
        }

        [Fact]
        public void J123_Save_writes_the_ability_with_its_dependency_manifest()
        {
            // Links the two nodes, types 20 into the force node's Y field, then saves at frame 28.
            HostRun run = Editor("7119", 40, "--drag", "On start/Out/BeginNodeAssignable@20-22:[Old] Add global force/Recives/Do",
                "--type", "[Old] Add global force/Y=20@25", "--click", "Save ability@28");
            Assert.Contains("[box] Saved: Unwired", run.Output);
            JObject saved = Saved(run, "7119.ability");
            // The second node's fields now hold 20 in the Y slot.
            Assert.Equal("0###20###0", (string)saved["fields2"][1]);
            Assert.Equal(0x1001, (int)saved["connections2"][0]["connectionsTypes"][0]);
            // A connection names its target by the id stored in Positions, so this link points at
            // the second node's id.
            Assert.Equal((int)saved["Positions"][1], (int)saved["connections2"][0]["otherIDs"][0]);
            Assert.Equal(7119, (int)saved["torlelinDependencies"]["AbilityId"]);
            // A text manifest beside the ability lists the node keys it depends on, and a .bak
            // copy is left next to it.
            Assert.Contains("Node: ADDFORCEGLOBAL", File.ReadAllText(Path.Combine(Folder(run), "7119.ability.dependencies.txt")));
            Assert.True(File.Exists(Path.Combine(Folder(run), "7119.ability.bak")));
        }

        [Fact]
        public void J124_Test_unit_preview_graph_is_dropped_when_the_editor_closes()
        {
            // Test at frame 15 opens a unit preview, and Back at 30 leaves for the selector.
            HostRun run = Editor("7130", 60, "--click", "Test@15", "--click", "Back@30");
            Assert.True(run.Has("Testing ability on a unit: Clang"));
            Assert.True(run.Has("(AC graph) Ready ability='Clang(Clone)' caster=Peasant"));
            // Without the cleanup the preview graph would be a third "Clang" row.
            Assert.True(run.Has("AC selector built: items=2 skipped=0"));
            Assert.Equal(1, run.Output.Split('\n').Count(l => l.Trim() == "[button] Clang"));
        }

        [Fact]
        public void J125_Abilities_are_reread_after_a_unit_save_and_when_a_runner_starts()
        {
            HostRun battle = HostRun.Start("--frames", "12", "--ability", Data("7125"));
            Assert.True(battle.Has("(FieldPadFix) 技能 'Lift short' 补齐了 1 个缺失字段（老存档 vs 新蓝图），这样它在编辑器里能正常打开。累计 1 个。"));
            // IndexOf gives -1 when the text is absent, so a missing second count also fails. The
            // full log is the failure message, and the second count must come after the ability is
            // given to a unit, so it was read again.
            Assert.True(battle.Log.IndexOf("累计 2 个") > battle.Log.IndexOf("Gave ability 'Lift short'"), battle.Log);
            // A separate run loads the library copy through the unit creator and saves it with
            // Ctrl+S.
            HostRun save = Library("7125");
            save.Run("--frames", "20", "--scene", "UnitCreator@5", "--click", "Load Peasant copy@8", "--press", "Ctrl+S@12");
            Assert.True(save.Has("TORLELIN Extras: ability refresh after save -> 2 asset(s) updated."));
        }

        [Fact]
        public void J126_Unknown_node_loads_as_a_placeholder_keeps_its_data_and_cannot_be_copied()
        {
            // Selects the placeholder node, tries to duplicate it with Ctrl+D, then saves.
            HostRun run = Editor("7126", 40, "--mouse", "Missing: GONE_NODE@15", "--press", "Mouse0@15", "--press", "Ctrl+D@18", "--click", "Save ability@22");
            Assert.True(run.Has("(Graph integrity) Editor load checked: 'Ghost' complete=False"));
            Assert.Contains("[box] Missing nodes cannot be copied; original parameters and connections are preserved.", run.Output);
            Assert.Contains("wire BeginNodeAssignable -> 'Missing: GONE_NODE'.Do", run.Output);
            // The count stays at 3, so Ctrl+D added no copy.
            Assert.Equal(3, run.Output.Split('\n').Count(l => l.StartsWith("    node '")));
            JObject saved = Saved(run, "7126.ability");
            // The unknown key and its raw fields are written back unchanged.
            Assert.Equal("GONE_NODE", (string)saved["blueprints2"][1]);
            Assert.Equal("a###b", (string)saved["fields2"][1]);
        }

        [Fact]
        public void J127_Saved_keys_resolve_to_versions_fields_pad_and_the_menu_hides_copies()
        {
            HostRun run = Editor("7127", 30, "--click", "Old@14");
            Assert.True(run.Has("Recognized earlier enhanced layout ADDFORCEGLOBAL (5) -> AACEX_ADDFORCEGLOBAL_V2"));
            Assert.True(run.Has("Preserved unversioned/blank extra fields for ADDFORCE (4)"));
            Assert.True(run.Has("(FieldPadFix) 技能 'Old forces' 补齐了 2 个缺失字段"));
            Assert.Contains("shown: Control / Freeze for duration", run.Output);
            // The legacy copy (AACEX_LEGACY_ADDFORCE_F4) is not listed beside its original.
            Assert.Equal(1, run.Output.Split('\n').Count(l => l.Trim() == "[button] [Old] Add force"));
            // No internal AACEX_ key may appear in the screen dump, only display names.
            Assert.DoesNotContain("AACEX_", run.Output.Substring(run.Output.IndexOf("screen:")));
        }

        [Fact]
        public void J128_Legacy_1_0_nodes_register_before_abilities_load_and_spawn_with_defaults()
        {
            // --units prints each unit's team and position after the battle run.
            HostRun battle = HostRun.Start("--frames", "12", "--ability", Data("7128"), "--units");
            Assert.False(battle.Has("Missing provider node 'ADD_ABSOLUTE_FORCE'"));
            // The y value must start with 1–9, so "1.5" or "12" passes while "0.5" or a negative
            // fails, meaning y is at least 1.
            Assert.Matches(@"unit Peasant team=Red pos=\([-0-9.]+,[1-9][0-9.]*,", battle.Output);
            // The editor run opens Unit Tools and clicks SPAWN_UNIT_SIMPLE to show that node's
            // default choices.
            HostRun editor = Editor("7128", 24, "--click", "Unit Tools@14", "--click", "SPAWN_UNIT_SIMPLE@16");
            Assert.Contains("shown: Facing / Face once", editor.Output);
            Assert.Contains("shown: Aim forward at target / Don't", editor.Output);
        }

        [Fact]
        public void J129_Editor_build_and_save_use_cached_lookups_and_stable_ids()
        {
            HostRun run = Editor("7114", 30, "--click", "Save ability@15");
            Assert.True(run.Has("(NodeZoomPerf) NodeManager.Update 里的全局搜索已换缓存：GameObject.Find ×1，FindObjectOfType<Canvas> ×1"));
            Assert.True(run.Has("(Perf Build) nodes=4"));
            Assert.True(run.Has("(Perf Serialize) nodes=4"));
            Assert.True(run.Has("(Perf Transition) method=DoInAnimation"));
            JObject saved = Saved(run, "7114.ability");
            List<int> ids = saved["Positions"].Select(t => (int)t).ToList();
            Assert.Equal(4, ids.Distinct().Count());
            // Positions holds one id per node, and all 4 must differ. Connections 0–2 must point,
            // in order, at the ids of nodes 1–3.
            Assert.Equal(new[] { ids[1], ids[2], ids[3] }, new[] { 0, 1, 2 }.Select(i => (int)saved["connections2"][i]["otherIDs"][0]));
        }

        [Fact]
        public void J130_Spatial_sounds_play_in_the_editor_preview()
        {
            HostRun run = Editor("7130", 30, "--click", "Test@15");
            Assert.True(run.Has("(Editor audio) Bypassed the Menu-mode spatial-sound rejection in AC"));
            Assert.True(run.Has("(Editor audio playback) clip=Sword Hit load=Loaded mode=MainMenu"));
        }

        [Fact]
        public void J131_Input_probes_log_port_clicks_connector_drags_and_preview_layers()
        {
            // Drags the Get body part output port by (40,0), then opens the test preview at frame
            // 30.
            HostRun run = Editor("7114", 110, "--drag", "Get body part/Out/GiveFIELD_BODY@20-22:40,0", "--click", "Test@30");
            // distancePx 0.0 means the press landed exactly on the port.
            Assert.True(run.Has("(AC input probe) clickNearPort=Canvas/Board/nodesScaler/Get body part/Out/GiveFIELD_BODY distancePx=0.0"));
            Assert.True(run.Has("(AC connector probe) OnDrag reached port=Canvas/Board/nodesScaler/Get body part/Out/GiveFIELD_BODY"));
            Assert.True(run.Has("(AC preview layers) sample=0.5s scene=AbilityCreator largeGraphics=1 | AbilityCreator:Canvas/Board graphic=Image area=100.0%"));
            Assert.True(run.Has("(AC preview layers) sample=1.5s"));
        }
    }
}
