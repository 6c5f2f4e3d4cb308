using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AlroTec.Tests.UnitNodes
{
    /// <summary>One unit line of the host's --units output.</summary>
    internal sealed class UnitState
    {
        public float X, Y, Z, VX, VY, VZ, Health, FallTime;
        public string Props;

        /// <summary>The line of the unit NAME of TEAM, e.g. ("Squire", "Blue").</summary>
        public static UnitState Of(HostRun run, string name, string team)
        {
            string line = run.Output.Split('\n').First(l => l.Contains("unit " + name + " team=" + team + " "));
            Match m = Regex.Match(line, @"pos=\(([-\d.]+),([-\d.]+),([-\d.]+)\) vel=\(([-\d.]+),([-\d.]+),([-\d.]+)\) health=([-\d.]+)/[-\d.]+ alive=\w+ fallTime=([-\d.]+)");
            float F(int i) { return float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture); }
            Match props = Regex.Match(line, @"props=(\d+/\d+)");
            return new UnitState { X = F(1), Y = F(2), Z = F(3), VX = F(4), VY = F(5), VZ = F(6), Health = F(7), FallTime = F(8), Props = props.Success ? props.Groups[1].Value : null };
        }
    }

    /// <summary>Jobs J35–J55: the extras plugin's unit and action nodes, in abilities given to the first Red unit (a Peasant).</summary>
    public class UnitNodeJobs
    {
        private static string Ability(int id) { return HostRun.Data("UnitNodes/" + id + ".ability"); }

        private static HostRun Battle(int frames, params int[] abilities)
        {
            var args = new System.Collections.Generic.List<string> { "--frames", frames.ToString(CultureInfo.InvariantCulture), "--units" };
            foreach (int id in abilities) { args.Add("--ability"); args.Add(Ability(id)); }
            return HostRun.Start(args.ToArray());
        }

        [Fact]
        public void J35_RunAbility_runs_a_saved_ability_on_the_connected_unit()
        {
            // 6102: START -> RUN_ABILITY "AC: Hurt" (0.3 s delay, on the closest enemy, fresh copy); 6103 "Hurt": START -> DEALDAMAGE 30 on SELF.
            HostRun run = Battle(40, 6102, 6103);
            Assert.Equal(70f, UnitState.Of(run, "Peasant", "Red").Health);
            Assert.Equal(70f, UnitState.Of(run, "Peasant", "Blue").Health);
            Assert.Equal(160f, UnitState.Of(run, "Squire", "Blue").Health);
            Assert.True(run.Has("(AC graph) Ready ability='Hurt' caster=Peasant"), run.Log);
        }

        [Fact]
        public void J35_RunAbility_grants_a_game_ability_and_performs_a_game_move()
        {
            // 6101: START -> RUN_ABILITY "Game: Battle Cry"; START -> RUN_ABILITY "Game: Dodge Back" after 0.3 s.
            HostRun run = Battle(40, 6101);
            Assert.True(run.Has("(RunAbility) 给单位装上了游戏技能 'Battle Cry'"));
            Assert.True(run.Has("(RunAbility) 让单位出招 'Dodge Back'（1 段，新建了 DodgeMove）"));
            Assert.False(run.Has("could not be applied"));
            Assert.True(UnitState.Of(run, "Peasant", "Red").Z < UnitState.Of(run, "Squire", "Red").Z - 0.3f);
        }

        [Fact]
        public void J36_TripUnit_knocks_targets_down_away_from_the_caster()
        {
            // 6104: START -> TRIPUNIT (2 s, "Away from me", release joints) on ALLENEMIES; the caster stands at x=-2.5, z=-5.
            HostRun run = Battle(20, 6104);
            UnitState archer = UnitState.Of(run, "Archer", "Blue"), peasant = UnitState.Of(run, "Peasant", "Blue");
            Assert.True(archer.FallTime > 1f && peasant.FallTime > 1f);
            Assert.True(archer.VX > 2f && archer.VZ > 2f, "the far-right archer is pushed right and back, away from the caster");
            Assert.True(System.Math.Abs(peasant.VX) < 0.5f && peasant.VZ > 2f, "the peasant straight ahead is pushed straight away");
            Assert.Equal(0f, UnitState.Of(run, "Archer", "Red").FallTime);
        }

        [Fact]
        public void J37_WhenUnitTripped_fires_once_after_the_unit_is_down_for_the_delay()
        {
            // 6105: START -> WHENUNITTRIPPED (self, after 0.3 s down, once per fall) -> SETHEALTH 42 on SELF; START -> TRIPUNIT on SELF.
            HostRun run = Battle(60, 6105);
            Assert.Equal(42f, UnitState.Of(run, "Peasant", "Red").Health);
            Assert.Equal(100f, UnitState.Of(run, "Peasant", "Blue").Health);
        }

        [Fact]
        public void J38_IfUnitFallen_continues_for_any_down_target_and_stops_when_not_all_are()
        {
            // 6106: the closest enemy is tripped; IFUNITFALLEN "Any" on ALLENEMIES -> SETHEALTH 42 SELF;
            // "All" on ALLENEMIES -> SETHEALTH 43 on the closest enemy; no target + "Continue anyway" -> SETHEALTH 77 on the most expensive ally.
            HostRun run = Battle(20, 6106);
            Assert.Equal(42f, UnitState.Of(run, "Peasant", "Red").Health);
            Assert.True(UnitState.Of(run, "Peasant", "Blue").FallTime > 0f);
            Assert.Equal(100f, UnitState.Of(run, "Peasant", "Blue").Health);
            Assert.Equal(77f, UnitState.Of(run, "Squire", "Red").Health);
        }

        [Fact]
        public void J39_WhenUnitLaunched_fires_once_while_the_unit_rises_fast_enough()
        {
            // 6107: START -> WHENUNITLAUNCHED (self, >= 3 m/s, rising, first launch only) -> DEALDAMAGE 7 SELF; START -> ADDFORCEGLOBAL up on the root.
            HostRun run = Battle(60, 6107);
            UnitState peasant = UnitState.Of(run, "Peasant", "Red");
            Assert.True(peasant.Y > 1f);
            Assert.Equal(93f, peasant.Health);
        }

        [Fact]
        public void J40_UntripUnit_stands_units_up_and_keeps_them_from_falling()
        {
            // 6108: START -> TRIPUNIT (3 s) ALLENEMIES -> UNTRIPUNIT (enemy team, snap, 2 s immunity) -> ADDFORCEGLOBAL x=8 on the closest enemy's root.
            HostRun run = Battle(20, 6108);
            Assert.True(run.Has("(Untrip) 已处理 3 个单位（Snap upright）。"));
            foreach (string name in new[] { "Peasant", "Squire", "Archer" }) Assert.Equal(0f, UnitState.Of(run, name, "Blue").FallTime);
            Assert.True(UnitState.Of(run, "Peasant", "Blue").X > -1f, "the hard sideways push did not trip the immune unit");
        }

        [Fact]
        public void J41_AttackTune_continue_swing_drives_the_melee_swing()
        {
            // 6109: START -> ATTACKTUNE (self, speed 2, cooldown x0.2, "Continue from current pose", debug swing on).
            HostRun run = Battle(250, 6109);
            Assert.True(run.Has("(AttackTune) 1 个单位：速度×2 冷却×0.2 时长0s motion=Continue from current pose windup=0.06 swing=0.22 aim=Track target"));
            Assert.True(run.Has("(Attack tuning) Continue swing started: weapon=Pitchfork"));
            Assert.True(run.Count("(Attack tuning) Continue swing finished: weapon=Pitchfork completed=True") >= 2);
        }

        [Fact]
        public void J42_RestoreAttack_undoes_the_tuning()
        {
            // 6120: START -> ATTACKTUNE (as J41) -> RESTOREATTACK (self).
            HostRun run = Battle(250, 6120);
            Assert.True(run.Has("(AttackTune) 1 个单位"));
            Assert.True(run.Has("(RestoreAttack) 已还原 1 个单位的攻击参数。"));
            Assert.False(run.Has("Continue swing started"));
        }

        [Fact]
        public void J43_TimeControl_eases_time_down_holds_it_and_eases_it_back()
        {
            // 6110: DOEVERY 0.5 s -> TIMECONTROL (to 0 over 0.2 s, linear, hold 0.3 s, back over 0.4 s).
            HostRun run = Battle(80, 6110);
            string[] lines = run.Lines("(Time control)").ToArray();
            Assert.Contains("begin factor=0 requests=1 scale=0.9 ", lines[0]);
            Assert.Contains("end request; remaining=0 scale=0 ", lines[1]);
            // The next request starts from 1 again: time came back to full speed.
            Assert.Contains("begin factor=0 requests=1 scale=0.9 ", lines[2]);
        }

        [Fact]
        public void J44_TimeExempt_unit_keeps_moving_while_time_is_stopped()
        {
            // 6111: DOEVERY 0.2 s -> TIMEEXEMPT (self) -> TIMECONTROL (instant stop, resume after 0.5 s).
            HostRun run = Battle(45, 6111);
            Assert.True(run.Has("(Time control) begin factor=0 requests=1 scale=0 "));
            Assert.True(run.Has("(Time control) end request; remaining=0 scale=0 "));
            Assert.True(UnitState.Of(run, "Peasant", "Red").Z > UnitState.Of(run, "Squire", "Red").Z + 0.15f);
            Assert.Equal(UnitState.Of(run, "Squire", "Red").Z, -UnitState.Of(run, "Squire", "Blue").Z);
        }

        [Fact]
        public void J45_UnitPossessor_stops_walking_for_a_time()
        {
            // 6112: START -> UNITPOSSESSOR (walking and weapons off for 0.3 s) on the most expensive enemy (Blue Squire).
            HostRun run = Battle(40, 6112);
            UnitState squire = UnitState.Of(run, "Squire", "Blue"), peasant = UnitState.Of(run, "Peasant", "Blue");
            Assert.True(squire.Z > peasant.Z + 0.5f, "held back while possessed");
            Assert.True(squire.VZ < -1f, "walking again after the duration");
        }

        [Fact]
        public void J46_Freeze_until_changed_then_unfreeze()
        {
            // 6113: START -> AACEX_FREAZE_V2 "Freeze until changed" on the Blue Squire; DOEVERY 0.4 s -> "Unfreeze".
            HostRun run = Battle(50, 6113);
            UnitState squire = UnitState.Of(run, "Squire", "Blue"), peasant = UnitState.Of(run, "Peasant", "Blue");
            Assert.True(squire.Z > peasant.Z + 1f);
            Assert.True(squire.VZ < -1f);
        }

        [Fact]
        public void J47_TimedUnitBuff_heals_by_a_percent_of_max_health_and_speeds_up_walking()
        {
            // 6117: START -> SETHEALTH 40 SELF; START -> AACEXTRA_TIMEDUNITBUFF (2 s, 25 %, All) on SELF.
            HostRun run = Battle(50, 6117);
            UnitState me = UnitState.Of(run, "Peasant", "Red");
            Assert.Equal(65f, me.Health);
            // Walking tops out near 2.9 m/s unbuffed (the Blue Peasant); 25 % faster here.
            Assert.InRange(me.VZ / -UnitState.Of(run, "Peasant", "Blue").VZ, 1.2f, 1.3f);
        }

        [Fact]
        public void J48_ApplyUnitEffect_refresh_keeps_the_multiplier_and_stack_adds_a_copy()
        {
            // 6118: Burn (10 a start or refresh) on the Blue Squire: apply x2 (20), refresh with x5 (pings the x2 copy: 20), stack x3 (30).
            HostRun run = Battle(20, 6118);
            Assert.Equal(90f, UnitState.Of(run, "Squire", "Blue").Health);
            Assert.Equal(160f, UnitState.Of(run, "Squire", "Red").Health);
        }

        [Fact]
        public void J49_SetPropVisibility_hides_the_props_of_the_targets()
        {
            // 6119: START -> AACEXTRA_SETPROPVISIBILITY Hide, 0..-1 on ALLENEMIES (the Squires wear a helmet).
            HostRun run = Battle(20, 6119);
            Assert.Equal("0/1", UnitState.Of(run, "Squire", "Blue").Props);
            Assert.Equal("1/1", UnitState.Of(run, "Squire", "Red").Props);
        }

        [Fact]
        public void J50_J51_Rig_type_and_official_humanoid_values()
        {
            // 6114: IFVARIABLE on GETUNITRIGTYPE and UNITISHUMANOID of the Blue Squire (Gorilla rig) and of the caster (Human rig).
            HostRun run = HostRun.Prepare();
            run.WriteConfig("quavelor.torlelin.extras", "[Performance]\nVerboseNodeLogs = true\n");
            run.Run("--frames", "10", "--ability", Ability(6114));
            Assert.True(run.Has("If 1 = 1: True"), run.Log);
            Assert.True(run.Has("If 1 > 0.5: True"));
            Assert.True(run.Has("If 0 < 0.5: True"));
        }

        [Fact]
        public void J52_J53_Unit_bodies_and_weight_feed_stock_nodes()
        {
            // 6123: ADDFORCEGLOBAL (0,3,0) on GETUNITRIGS of SELF; IFVARIABLE "> 0" on GETUNITWEIGHT of SELF.
            HostRun run = HostRun.Prepare();
            run.WriteConfig("quavelor.torlelin.extras", "[Performance]\nVerboseNodeLogs = true\n");
            run.Run("--frames", "12", "--units", "--ability", Ability(6123));
            Assert.True(run.Has("If 66 > 0: True"), run.Log);
            Assert.True(UnitState.Of(run, "Peasant", "Red").Y > 1f);
        }

        [Fact]
        public void J54_ToggleUnitCollision_disable_all_keeps_weapons_off_the_unit()
        {
            // 6115: START -> TOGGLEUNITCOLLISION (with weapons, "Disable all collisions") on the Blue Squire.
            HostRun run = Battle(250, 6115);
            Assert.Equal(160f, UnitState.Of(run, "Squire", "Blue").Health);
            Assert.True(UnitState.Of(run, "Squire", "Red").Health < 160f);
        }

        [Fact]
        public void J55_MakeUnitAttack_V2_makes_the_archer_shoot_before_its_own_time()
        {
            // 6116: DOEVERY 0.3 s -> AACEX_MAKEUNITATTACK_V2 (both hands, bypass angle, offset 15, spread 5, aim main target) on ALLALLIES.
            HostRun run = Battle(55, 6116);
            float hurt = 0f;
            foreach (string name in new[] { "Peasant", "Squire", "Archer" }) hurt += UnitState.Of(run, name, "Blue").Health;
            Assert.True(hurt < 340f, "an arrow hit a Blue unit within 1.1 s; the archer's own first shot comes after 1 s");
            Assert.True(run.Has("(AttackDir) Make unit attack 已加「Direction offset / Random spread」"));
        }
        [Fact]
        public void MakeUnitAttack_V2_direction_offset_turns_the_forced_swing()
        {
            // 6125 / 6124: as 6116 with no spread and an offset of 0 / 90 degrees; the Red Squire's forced sword hit pushes the Blue Squire.
            UnitState straight = UnitState.Of(Battle(55, 6125), "Squire", "Blue"), turned = UnitState.Of(Battle(55, 6124), "Squire", "Blue");
            Assert.True(straight.Health < 160f && turned.Health < 160f, "both forced sword swings hit");
            Assert.True(System.Math.Abs(straight.X) < 0.02f, "the straight swing does not push sideways");
            Assert.True(turned.X > 0.02f, "the 90 degree swing pushes sideways");
            Assert.True(turned.Z < straight.Z, "the straight swing pushes back");
        }

        [Fact]
        public void RunAbility_without_a_usable_pick_warns_and_still_continues()
        {
            // 6121: RUN_ABILITY with "_", with "Game: Nope" and with "AC: Nope" (on the closest enemy) -> SETHEALTH 55 SELF.
            HostRun run = Battle(30, 6121);
            Assert.True(run.Has("(RunAbilityNode) no ability selected."));
            Assert.True(run.Has("(RunAbility) 找不到游戏技能/招式 'Nope'。"));
            Assert.True(run.Has("(RunAbilityNode) game ability \"Nope\" could not be applied."));
            Assert.True(run.Has("(RunAbilityNode) ability \"Nope\" was not found and could not be created."));
            Assert.Equal(55f, UnitState.Of(run, "Peasant", "Red").Health);
        }

        [Fact]
        public void Unit_nodes_fall_back_on_blank_or_unknown_fields()
        {
            // 6122: TRIPUNIT with blank duration/power and an unknown direction (stumble: 0.5 s, forward);
            // ATTACKTUNE on an unknown "Who"; TIMEDUNITBUFF with blank fields (heal 10 %); APPLYUNITEFFECT with an
            // unknown effect and with a blank multiplier (1); UNITPOSSESSOR with an unknown weapon switch and a NaN
            // duration (1 s); TIMECONTROL "Restore previous time" with nothing stopped -> SETHEALTH 55 SELF.
            HostRun run = Battle(40, 6122);
            UnitState squire = UnitState.Of(run, "Squire", "Blue");
            Assert.True(squire.Z > 8f && squire.FallTime == 0f, "pushed forward by the default power; a stumble of the default second is over");
            Assert.False(run.Has("(AttackTune)"));
            Assert.Equal(116f, UnitState.Of(run, "Squire", "Red").Health);
            Assert.Equal(55f, UnitState.Of(run, "Peasant", "Red").Health);
            UnitState peasant = UnitState.Of(run, "Peasant", "Blue");
            Assert.Equal(90f, peasant.Health);
            Assert.Equal(5f, peasant.Z);
            Assert.False(run.Has("(Time control) begin"));
        }
    }
}
