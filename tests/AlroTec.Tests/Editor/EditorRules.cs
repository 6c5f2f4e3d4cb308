/*
 * Covers the edge and error cases behind the node-editor jobs: zoom clamping and broken saved
 * zooms, unsnapped drags, hidden rows, refused connections, naming and overwriting on save,
 * blocked scene changes while saving, versioned keys, and graphs with an unknown or empty node. It
 * reuses the EditorJobs helpers through using static. Variant makes a one-off copy of a test
 * ability with a single JSON fragment swapped, so a case needs no data file of its own.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static AlroTec.Tests.Editor.EditorJobs;

namespace AlroTec.Tests.Editor
{
    /// <summary>The rules, branches and error paths the node-editor tools (J114–J131) rest on.</summary>
    public class EditorRules
    {
        /// <summary>A copy of a test ability with one piece of its JSON replaced, as &lt;id&gt;.ability in a folder of its own.</summary>
        private static string Variant(string id, string from, string to)
        {
            string text = File.ReadAllText(Data(id));
            // Fails at once if the fragment is not in the data, instead of running the test on an
            // unchanged copy.
            Assert.Contains(from, text);
            // A new folder per call, named from 8 hex digits of a fresh Guid, so calls do not
            // share a file.
            string folder = Path.Combine(Path.GetTempPath(), "alrotec-editor-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, id + ".ability");
            // Replace swaps every occurrence of from, not just the first.
            File.WriteAllText(file, text.Replace(from, to));
            return file;
        }

        private static int Lines(HostRun run, string line) { return run.Output.Split('\n').Count(l => l.Trim() == line); }

        [Fact]
        public void Saved_zoom_is_clamped_to_4_and_the_wheel_cannot_pass_it()
        {
            // Saved zoom 9, then two wheel notches over This unit at frame 15.
            HostRun run = HostRun.Start("--frames", "24", "--editor", Variant("7114", "\"zoom\":1.25", "\"zoom\":9"), "--mouse", "This unit@15", "--wheel", "2@15", "--screen");
            // The restored zoom is clamped to 4, while the value read from the file is still
            // reported as nativeZoom.
            Assert.True(run.Has("(AC viewport) restored zoom=4 nativeZoom=9"));
            // Handled at the clamp: the editor's own zoom (which would set 3) is held off too.
            Assert.Contains("editor board: zoom=4 offset=(0,0)", run.Output);
        }

        [Fact]
        public void Broken_saved_zoom_restores_to_1()
        {
            HostRun run = HostRun.Start("--frames", "14", "--editor", Variant("7114", "\"zoom\":1.25", "\"zoom\":-2"), "--screen");
            // A negative saved zoom falls back to 1.
            Assert.True(run.Has("(AC viewport) restored zoom=1 nativeZoom=-2"));
            Assert.Contains("node 'On start' at (-250,125)", run.Output);
        }

        [Fact]
        public void Without_snap_an_unselected_node_moves_alone_to_where_it_is_dropped()
        {
            // Selects On start, turns snapping off with Ctrl+F8, then drags Get body part, which
            // is not selected.
            HostRun run = EditorJobs.Editor("7114", 30, "--mouse", "On start@12", "--press", "Mouse0@12", "--press", "Ctrl+F8@14", "--drag", "Get body part@20-22:100,-37");
            // Worked example: (100,-37) px / 1.25 zoom = (80,-29.6), added to (400,100), gives
            // (480,70.4) with no snapping. The dragged node becomes the selection.
            Assert.Contains("node 'Get body part' at (480,70.4) height=41 [selected]", run.Output);
            // On start keeps its place and loses its selection. Removing \r lets the \n match on
            // CRLF output, and the \n rules out a [selected] suffix.
            Assert.Contains("node 'On start' at (-200,100) height=41\n", run.Output.Replace("\r", ""));
        }

        [Fact]
        public void Manual_aim_hides_the_aim_offset_row_and_keeps_the_plain_field_titles()
        {
            // Sets Aim at to Manual on the J120 data, then clears X as J120 does.
            HostRun run = HostRun.Start("--frames", "24", "--editor", Variant("7120", "0###5###0###Main target###15", "0###5###0###Manual (use the values)###15"),
                "--type", "Add global force/X=@14", "--screen");
            // X shows its plain title here, not the aimed-forward caption J120 sees.
            Assert.Contains("[field] InputField = (X)", run.Output);
            Assert.Contains("shown: Aim at / Manual (use the values)", run.Output);
            // The node line must list Aim offset (deg) as a hidden row.
            Assert.Matches(@"node 'Add global force' at \(40,160\) height=[\d.]+ hidden rows: Aim offset \(deg\)\n", run.Output);
        }

        [Fact]
        public void Live_wire_follows_a_dragged_port_and_ports_that_do_not_pair_are_refused()
        {
            // The first drag joins two output ports and must be refused. The second drags This
            // unit's port into open space over frames 20–24, so a live wire follows it.
            HostRun run = EditorJobs.Editor("7114", 22, "--drag", "Get body part/Out/GiveFIELD_BODY@12-13:On start/Out/BeginNodeAssignable",
                "--drag", "This unit/Out/GiveUnit@20-24:40,40");
            Assert.True(run.Has("Connection refused: GiveFIELD_BODY -> BeginNodeAssignable"));
            Assert.Contains("[mesh] AlroTec Connector Wires: 128 quads", run.Output);
            // 7114's three saved connections remain, so the refused link added none.
            Assert.Equal(3, run.Output.Split('\n').Count(l => l.Contains("    wire ")));
        }

        [Fact]
        public void New_ability_gets_a_free_name_and_id_and_joins_the_library()
        {
            HostRun run = Library("7119");
            // Creates an ability, adds a START trigger and the versioned force action, links them,
            // saves, then goes back to the selector.
            run.Run("--frames", "50", "--scene", "Ability Selector@5", "--click", "New ability@8", "--click", "Triggers@14", "--click", "START@16", "--click", "Action@18",
                "--click", "AACEX_ADDFORCEGLOBAL_V2@20", "--drag", "On start/Out/BeginNodeAssignable@22-24:Add global force/Recives/Do", "--click", "Save ability@27",
                "--click", "Back@40", "--screen");
            Assert.True(run.Has("(Ability save) 已保存：New ability 1"));
            Assert.True(run.Has("AC selector built: items=3 skipped=0"));
            string file = Directory.GetFiles(Folder(run), "*.ability").Single(f => !f.EndsWith("7119.ability"));
            // The id used as the file name is nine digits.
            Assert.Matches(@"^\d{9}\.ability$", Path.GetFileName(file));
            JObject saved = JObject.Parse(File.ReadAllText(file));
            Assert.Equal("New ability 1", (string)saved["sceneName"]);
            // Ordering by key length gives a fixed order to compare: START (5) before
            // AACEX_ADDFORCEGLOBAL_V2 (23).
            Assert.Equal(new[] { "START", "AACEX_ADDFORCEGLOBAL_V2" }, saved["blueprints2"].Select(t => (string)t).OrderBy(k => k.Length));
        }

        [Fact]
        public void Empty_name_is_refused_and_a_library_name_overwrites_that_ability()
        {
            HostRun run = Library("7119");
            // Saves first with an empty name, then with Unwired, the name 7119 already holds.
            run.Run("--frames", "50", "--scene", "Ability Selector@5", "--click", "New ability@8", "--click", "Triggers@14", "--click", "START@16",
                "--type", "AbilitySaveName=@18", "--click", "Save ability@19", "--type", "AbilitySaveName=Unwired@22", "--click", "Save ability@23", "--click", "Back@40", "--screen");
            Assert.True(run.Has("(Ability save) 请先填写有效的技能名称"));
            Assert.True(run.Has("(Ability save) 已保存：Unwired"));
            Assert.True(run.Has("AC selector built: items=2 skipped=0"));
            // No new file appears: the save overwrote 7119.ability, whose only node is now START.
            Assert.Equal(new[] { "7119.ability" }, Directory.GetFiles(Folder(run), "*.ability").Select(Path.GetFileName));
            Assert.Equal(new[] { "START" }, Saved(run, "7119.ability")["blueprints2"].Select(t => (string)t));
        }

        [Fact]
        public void No_editor_scene_change_while_a_save_runs()
        {
            // Back comes one frame after Save, while the save is still running.
            HostRun run = EditorJobs.Editor("7114", 30, "--click", "Save ability@15", "--click", "Back@16");
            Assert.True(run.Has("(Ability save) 正在保存，请稍候……"));
            // The return to the selector must not have been accepted.
            Assert.False(run.Has("intent=return to ability selector"));
            Assert.Contains("[box] Saved: Viewport", run.Output);
        }

        [Fact]
        public void Versioned_nodes_save_under_their_resolved_keys()
        {
            HostRun run = EditorJobs.Editor("7127", 30, "--click", "Save ability@15");
            JObject saved = Saved(run, "7127.ability");
            // Keys are written in node order, each as its resolved versioned key.
            Assert.Equal(new[] { "START", "AACEX_ADDFORCEGLOBAL_V2", "AACEX_LEGACY_ADDFORCE_F4", "AACEX_FREAZE_V2", "SELF" }, saved["blueprints2"].Select(t => (string)t));
        }

        [Fact]
        public void Empty_node_id_is_a_fault_that_shows_the_whole_graph_but_disables_saving()
        {
            // Replacing the node key with null gives an empty node id.
            string file = Variant("7126", "\"GONE_NODE\"", "null");
            HostRun run = HostRun.Start("--frames", "30", "--editor", file, "--click", "Save ability@20", "--screen");
            Assert.True(run.Has("(Graph integrity) Editor load checked: 'Ghost' complete=False"));
            Assert.Contains("[button] Saving disabled", run.Output);
            Assert.Contains("wire Unit -> 'This unit'.GiveUnit", run.Output);
            Assert.False(run.Has("正在保存"));
            // Saving was blocked, so the library copy still matches the input file exactly.
            Assert.Equal(File.ReadAllText(file), File.ReadAllText(Path.Combine(Folder(run), "7126.ability")));
        }

        [Fact]
        public void Graph_with_a_missing_node_does_not_run_in_battle()
        {
            HostRun run = HostRun.Start("--frames", "12", "--ability", Data("7126"));
            // The battle run reports the one missing node and never readies the graph.
            Assert.True(run.Has("(Graph integrity) 'Ghost': 缺少 1 个节点"));
            Assert.False(run.Has("(AC graph) Ready ability='Ghost"));
        }
    }
}
