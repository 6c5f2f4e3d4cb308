using System.Linq;
using Xunit;
using static AlroTec.Tests.Flow.FlowNodeJobs;

namespace AlroTec.Tests.Flow
{
    /// <summary>Rules, branches and error paths of the repeat block, molds, object paths, motion, range query and aim nodes.</summary>
    public class FlowNodeRules
    {
        [Fact]
        public void Repeat_blocks_nest_pair_with_the_nearest_break_and_fall_back_without_one()
        {
            // A(2) → B(3) → If>1 → Break → Break → If>2;  REPEAT(0) → If>3 → Break → If>4;  START → Break → If>5;  REPEAT(2) → If>6 (no break)
            HostRun run = Battle("8302", 30, verbose: true);
            Assert.Equal(6, run.Count("If 10 > 1: True"));
            Assert.Equal(1, run.Count("If 10 > 2: True"));
            Assert.Equal(2, run.Count("(Repeat block) begin count=3"));
            Assert.Equal(0, run.Count("If 10 > 3: True"));  // zero passes go straight past the break
            Assert.Equal(1, run.Count("If 10 > 4: True"));
            Assert.Equal(1, run.Count("If 10 > 5: True"));  // a break outside a pass passes through
            Assert.Equal(2, run.Count("If 10 > 6: True"));  // no paired break: the stock repeat
            Assert.Equal(1, run.Count("(Repeat block) begin count=2")); // only A: the unpaired REPEAT(2) is no block
        }

        [Fact]
        public void Cast_with_object_input_is_no_block_opener_and_keep_both_names_stay_findable()
        {
            // REPEAT(2) → MOLDCAST(40-char name, Keep both; object: SELF's head) → Break; every 0.1 s: Pour "<37 chars> #2" → Pour "missing"
            string n40 = new string('L', 40), n37 = new string('L', 37);
            HostRun run = Battle("8402", 14);
            Assert.True(run.Has("(Repeat block) begin count=2 interval=0 boundary=End block#"), run.Log);
            Assert.True(run.Has("(Mold) Cast object mold：'Head' 看起来是个**单位**"));
            Assert.True(run.Has("(Mold) 已翻模：'" + n40 + "'（库里现在 1 个）"));
            Assert.True(run.Has("(Mold) 已翻模：'" + n37 + " #2'（库里现在 2 个）"));
            Assert.False(run.Has("找不到模具 '" + n37));
            Assert.True(run.Has("找不到模具 'missing'。 库里现有：" + n40 + ", " + n37 + " #2"));
        }

        [Fact]
        public void Cast_reports_a_missing_break_an_empty_block_and_an_empty_object_input()
        {
            // MOLDCAST a (no object, no chain);  MOLDCAST b → Set health -10 → Break → Set health -5;  MOLDCAST c (object input: a number)
            HostRun run = Battle("8403", 12);
            Assert.True(run.Has("(Mold) Cast：接物体输入可直接存模具；不接物体输入时，执行线需要 Cast → 生成/编辑物体 → Break"), run.Log);
            Assert.True(run.Has("(Mold) Cast 构建失败：Cast block did not create a GameObject."));
            Assert.True(run.Has("(Mold) Cast：物体输入为空，未存入模具。"));
            Assert.False(run.Has("已翻模"));
            Assert.Contains("health=85.0/100.0", Unit(run, "Peasant", "Red")); // the block ran and the flow went on after the break
        }

        [Fact]
        public void Object_paths_check_names_indices_and_component_suffixes()
        {
            // Face-enemy rotations report the objects GETOBJECTPATH resolved on SELF: "Hip@0", "Head@0" (wrong name), "Hip@0::UnityEngine.Rigidbody@0", "" (root), "Hip@99"
            HostRun run = Battle("8602", 8);
            string[] reports = run.Lines("(Face enemy) frame=").ToArray();
            Assert.Equal(3, reports.Length);
            Assert.Contains("object=Hip#", reports[0]);
            Assert.Contains("object=Hip#", reports[1]);
            Assert.Contains("object=Peasant#", reports[2]);
        }

        [Fact]
        public void Motion_stops_by_key_refuses_a_zero_direction_and_moves_linked_units()
        {
            // run: Self toward the linked unit until stopped (Stop "run" every 0.3 s); flat: World (0, 1, 0) keeping vertical velocity; push: the linked enemy along +z
            HostRun run = Battle("8802", 30);
            Assert.True(run.Has("(Motion) Linear key=run targets=1 speed=5 duration=0 space=Unit input at start"), run.Log);
            Assert.InRange(Numbers(run.Lines("(Motion) Finished run target=Peasant").Single(), "time")[0], 0.25f, 0.35f);
            Assert.True(run.Has("(Mark Motion) Motion: missing aim target or zero direction for flat"));
            Assert.True(run.Has("(Motion) Linear key=flat targets=0"));
            Assert.True(run.Has("(Motion) Finished push target=Peasant"));
            Assert.True(Numbers(Unit(run, "Peasant", "Blue"), "pos")[2] > 6f);
        }

        [Fact]
        public void Units_in_range_caps_reads_the_unit_input_and_skips_bad_volumes()
        {
            HostRun run = Battle("9002", 8, verbose: true);
            Assert.True(run.Has("范围=30m 形状=[Sphere] 条件=[My team] 找到 1 个兵种。"), run.Log); // cap 1
            Assert.True(run.Has("中心=[Peasant] 位置=(-2.5, 1, 5) 范围=30m 形状=[Sphere] 条件=[Everyone] 找到 5 个兵种。")); // fromUnit: closest enemy
            Assert.True(run.Has("(UnitsInRange) 没有拿到中心位置"));
            Assert.Equal(2, run.Count("(UnitsInRange) 中心=")); // shape "Cone" and range 0 build no volume
        }

        [Fact]
        public void Aim_modes_without_a_unit_leave_objects_and_continue()
        {
            // GOTOUNIT V2 aim "Away from me" (no unit) → TRANSFORMROT V2 set angles (0, 30, 0) → Face enemy (closest enemy) → Face enemy (allies only)
            HostRun run = Battle("9102", 8);
            Assert.InRange(Numbers(Unit(run, "Peasant", "Red"), "pos")[2], -5.1f, -4f);
            Assert.Contains("before=(0.00, 30.00, 0.00)", run.Lines("(Face enemy) frame=").Single());
            Assert.True(run.Has("(Face enemy) skipped: connected Unit input has no usable enemy"));
        }

        [Fact]
        public void Rotation_fields_in_the_editor_keep_their_values_when_moved_by_duration()
        {
            // The enhanced TRANSFORMROT view puts the vector space after the mode and the forward vector before the duration.
            HostRun run = HostRun.Start("--frames", "10", "--editor", HostRun.Data("Flow/9301.ability"), "--screen");
            string rows = string.Join("|", run.Output.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("[field]") || l.StartsWith("[dropdown]")));
            Assert.Contains("Dropdown = Turn left|[dropdown] Dropdown = Local|[field] InputField = 90|[field] InputField = 0|[field] InputField = 0|[field] InputField = 1|[field] InputField = 0|", rows);
        }
    }
}
