using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AlroTec.Tests.Flow
{
    /// <summary>Jobs J83–J93: flow, object, motion and range nodes given to the first Red unit (a Peasant) in battle.</summary>
    public class FlowNodeJobs
    {
        private const string Extras = "quavelor.torlelin.extras";

        /// <summary>Runs the host on one ability of Data/Flow; verbose node logs let stock nodes (If variable) and range queries log.</summary>
        internal static HostRun Battle(string id, int frames, bool verbose = false)
        {
            HostRun run = HostRun.Prepare();
            if (verbose) run.WriteConfig(Extras, "[Performance]\nVerboseNodeLogs = true\n");
            return run.Run("--frames", frames.ToString(CultureInfo.InvariantCulture), "--ability", HostRun.Data("Flow/" + id + ".ability"), "--units");
        }

        /// <summary>The --units line of a unit, e.g. Unit(run, "Peasant", "Blue").</summary>
        internal static string Unit(HostRun run, string name, string team)
        {
            return run.Output.Split('\n').First(l => l.Contains("unit " + name + " team=" + team + " "));
        }

        internal static float[] Numbers(string line, string key)
        {
            Match m = Regex.Match(line, Regex.Escape(key) + @"=\(?([-\d.]+)(?:,([-\d.]+),([-\d.]+))?");
            return Enumerable.Range(1, 3).Where(i => m.Groups[i].Success).Select(i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
        }

        [Fact]
        public void J83_Repeat_runs_the_block_up_to_its_break_then_continues_once()
        {
            // START → REPEAT(3, 0.1 s) → If(1 > 0) → Break → If(2 < 5)
            HostRun run = Battle("8301", 30, verbose: true);
            Assert.True(run.Has("(Repeat block) begin count=3 interval=0.1 boundary=End block#"), run.Log);
            Assert.Equal(3, run.Count("If 1 > 0: True"));
            Assert.True(run.Has("(Repeat block) iteration=3 pending=0 alive=True failed=False"));
            Assert.Equal(1, run.Count("If 2 < 5: True"));
            Assert.True(run.Log.LastIndexOf("If 1 > 0") < run.Log.IndexOf("If 2 < 5"));
        }

        [Fact]
        public void J84_Cast_without_object_input_stores_the_object_built_up_to_the_break()
        {
            // START → MOLDCAST "boom" → Spawn explosion (500 damage) at me → Break; every 1 s: Pour "boom" at my main target.
            HostRun run = Battle("8401", 60);
            Assert.Equal(1, run.Count("(Mold) 已翻模：'boom'（库里现在 1 个）"));
            // The explosion built inside the block never went off at the caster; its poured copy killed the caster's target.
            Assert.Contains("alive=yes", Unit(run, "Peasant", "Red"));
            Assert.Contains("health=100.0/100.0", Unit(run, "Peasant", "Red"));
            Assert.Contains("alive=no", Unit(run, "Peasant", "Blue"));
        }

        [Fact]
        public void J85_Pour_places_the_mold_with_offsets_and_stop_ends_the_chain()
        {
            // Pour "boom" at world origin with forward 5, side 2.5 (spin 90, scale 2) → Pour "nothing" (Stop the chain) → Pour "boom" at me.
            HostRun run = Battle("8501", 14);
            Assert.Contains("alive=no", Unit(run, "Archer", "Blue"));          // at (2.5, 0, 5)
            Assert.Contains("alive=yes", Unit(run, "Archer", "Red"));
            Assert.Contains("health=100.0/100.0", Unit(run, "Peasant", "Red")); // the pour at me never ran
            Assert.True(run.Has("(Mold) Pour object mold：找不到模具 'nothing'，链条已停止。 库里现有：boom"));
        }

        [Fact]
        public void J86_Object_path_resolves_a_child_of_the_input_object()
        {
            // START → Add global force (0, 3, 0) on GETOBJECTPATH "Hip@0" of SELF
            HostRun run = Battle("8601", 12);
            string red = Unit(run, "Peasant", "Red");
            Assert.True(Numbers(red, "pos")[1] > 0.5f, red);
            Assert.Equal(0f, Numbers(Unit(run, "Peasant", "Blue"), "pos")[1]);
        }

        [Fact]
        public void J87_Object_variable_length_counts_the_objects()
        {
            // START → Repeat (variable) = length of OBJECTVARIABLE(all enemies) → Set health Add -10 on SELF
            HostRun run = Battle("8701", 8);
            Assert.Contains("health=70.0/100.0", Unit(run, "Peasant", "Red"));
        }

        [Fact]
        public void J88_Linear_motion_drives_the_unit_for_its_duration()
        {
            // LINEARMOTION Start, Self, Whole unit, World (1, 0, 0), 6 m/s, 0.5 s, key "dash", debug on
            HostRun run = Battle("8801", 40);
            Assert.True(run.Has("(Motion) Linear key=dash targets=1 speed=6 duration=0.5 space=World"), run.Log);
            string finished = run.Lines("(Motion) Finished dash target=Peasant").Single();
            Assert.InRange(Numbers(finished, "distance")[0], 2.5f, 3.5f);
            Assert.InRange(Numbers(Unit(run, "Peasant", "Red"), "pos")[0], 0f, 1f); // from x = -2.5
        }

        [Fact]
        public void J89_Angular_motion_spins_with_its_curve_then_continues()
        {
            // ANGULARMOTION on the unit's CharacterForward (GameObject input), 360 deg/s, 0.5 s, ease in and out, wait → ANGULARMOTION on Self
            HostRun run = Battle("8901", 50);
            string turn = run.Lines("(Motion) Finished turn target=CharacterForward").Single();
            Assert.InRange(Numbers(turn, "rotation")[0], 110f, 118f); // 360 * 0.5 * 2/pi
            Assert.True(run.Log.IndexOf("Finished turn") < run.Log.IndexOf("(Motion) Angular key=spin targets=1 speed=720"));
        }

        [Fact]
        public void J90_Units_in_range_finds_units_in_each_shape_and_hands_each_on()
        {
            // From the caster at (-2.5, 1, -5), facing +z, enemies at z = 5 and x = -2.5, 0, 2.5
            HostRun run = Battle("9001", 8, verbose: true);
            Assert.True(run.Has("范围=10.5m 形状=[Sphere] 条件=[Enemies (other team)] 找到 2 个兵种。"), run.Log);
            Assert.True(run.Has("范围=1m 形状=[Forward capsule] 条件=[Enemies (other team)] 找到 1 个兵种。"));
            Assert.True(run.Has("范围=6m 形状=[Forward cylinder] 条件=[Enemies (other team)] 找到 3 个兵种。"));
            Assert.True(run.Has("范围=3m 形状=[Forward box] 条件=[Enemies (other team)] 找到 2 个兵种。"));
            // Set unit health 7 after the sphere search reads each unit it hands on.
            Assert.Contains("health=7.0/100.0", Unit(run, "Peasant", "Blue"));
            Assert.Contains("health=7.0/160.0", Unit(run, "Squire", "Blue"));
            Assert.Contains("health=80.0/80.0", Unit(run, "Archer", "Blue"));
        }

        [Fact]
        public void J91_Go_to_unit_orbits_the_aimed_unit_by_the_offset()
        {
            // AACEX_GOTOUNIT_V2 Rotation only, Head, aim Unit from connection (closest enemy), offset 90, moving SELF
            HostRun run = Battle("9101", 8);
            float[] pos = Numbers(Unit(run, "Peasant", "Red"), "pos");
            Assert.InRange(pos[0], -13f, -12f); // (-2.5, 0, -5) turned 90 deg about the enemy head at (-2.5, 1.75, 5)
            Assert.InRange(pos[2], 4.5f, 5.5f);
        }

        [Fact]
        public void J92_Rotate_to_unit_turns_objects_toward_the_aimed_part_plus_offset()
        {
            // AACEX_ROTATETOUNIT_V2 Head, Unit from connection, offset 90 on SELF; a Face-enemy rotation then reports the rotation it found
            HostRun run = Battle("9201", 8);
            Assert.Contains("before=(350.07, 90.00, 0.00)", run.Lines("(Face enemy) frame=").Single());
        }

        [Fact]
        public void J93_Rotation_modes_turn_and_face_the_enemy()
        {
            // AACEX_TRANSFORMROT_V2 Turn left 90 → AACEX_TRANSFORMROT_V2 Face enemy (connected unit: closest enemy)
            HostRun run = Battle("9301", 8);
            string report = run.Lines("(Face enemy) frame=").Single();
            Assert.Contains("aim=connected Unit input", report);
            Assert.Contains("before=(0.00, 270.00, 0.00)", report);
            Assert.Contains("direction=(0.00, 1.35, 10.00)", report);
        }
    }
}
