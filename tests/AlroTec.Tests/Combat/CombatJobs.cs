using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AlroTec.Tests.Combat
{
    /// <summary>
    /// Jobs J56–J82: force, damage, hit, parry, weapon and mark nodes given to the first Red unit
    /// (a Peasant) in the host's battle. Abilities are under Data/Combat, named by their id
    /// (the name the project's graph recovery looks for). Stock "If variable" nodes log
    /// "If a op b: pass" each time a flow reaches them, so the test reads how often and with
    /// which number a node fired.
    /// </summary>
    public class CombatJobs
    {
        internal sealed class UnitState
        {
            public string Name, Team;
            public float X, Y, Z, VelY, Health;
            public bool Alive;
        }

        /// <summary>One battle with the ability; node logs are switched on (Performance.VerboseNodeLogs).</summary>
        internal static HostRun Battle(int ability, int frames, params string[] extra)
        {
            HostRun run = HostRun.Prepare();
            run.WriteConfig("quavelor.torlelin.extras", "[Performance]\nVerboseNodeLogs = true\n");
            return run.Run(new[] { "--frames", frames.ToString(CultureInfo.InvariantCulture), "--ability", HostRun.Data("Combat/" + ability + ".ability"), "--units" }.Concat(extra).ToArray());
        }

        internal static UnitState Unit(HostRun run, string name, string team)
        {
            Match m = Regex.Match(run.Output, @"unit " + name + " team=" + team + @" pos=\(([-\d.]+),([-\d.]+),([-\d.]+)\) vel=\([-\d.]+,([-\d.]+),[-\d.]+\) health=([-\d.]+)/[-\d.]+ alive=(\w+)");
            Assert.True(m.Success, "no unit line for " + name + " " + team + ":\n" + run.Output);
            float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
            return new UnitState { Name = name, Team = team, X = F(1), Y = F(2), Z = F(3), VelY = F(4), Health = F(5), Alive = m.Groups[6].Value == "yes" };
        }

        [Fact]
        public void J56_Aimed_add_force_pushes_along_the_rotated_aim()
        {
            // Right 3000 with aim "Myself (body forward)" turned 90° (forward +x) pushes the Peasant (facing +z) back along -z, not up.
            HostRun run = Battle(7001, 40);
            UnitState me = Unit(run, "Peasant", "Red");
            Assert.True(me.Z < -6f && me.X < -2f, run.Output);
        }

        [Fact]
        public void J57_Aimed_global_force_pushes_along_the_aim_side_axis()
        {
            // Field 2 (world Z in the stock node) pushes along the aimed side axis: +x for a +z aim.
            HostRun run = Battle(7002, 40);
            UnitState me = Unit(run, "Peasant", "Red");
            Assert.True(me.X > -1.5f && me.Z < -4.5f, run.Output);
        }

        [Fact]
        public void J57_Global_force_fields_are_relabeled_when_an_aim_is_picked()
        {
            // Editor: an empty aimed global-force node; picking "Myself (body forward)" relabels the placeholders.
            HostRun run = HostRun.Start("--frames", "14", "--editor", HostRun.Data("Combat/7024.ability"),
                "--click", "Dropdown@8", "--click", "Myself (body forward)@10", "--screen");
            Assert.Contains("[field] InputField = (Forward force / aimed forward)", run.Output);
            Assert.Contains("[field] InputField = (Up force / world up)", run.Output);
            Assert.Contains("[field] InputField = (Side force / aimed side)", run.Output);
            Assert.Contains("[field] InputField = (Aim offset (deg))", run.Output);
        }

        [Fact]
        public void J58_Custom_force_on_unit_pushes_the_Target_units()
        {
            // CUSTOMFORCEUNIT (1,0,0) on SELF; its V2 copy with "Away from me" on the closest enemy.
            HostRun run = Battle(7003, 30);
            Assert.True(Unit(run, "Peasant", "Red").X > -1f, run.Output);
            Assert.True(Unit(run, "Peasant", "Blue").Z > 6f, run.Output);
        }

        [Fact]
        public void J59_Relative_custom_force_uses_the_unit_facing_and_the_V2_aim()
        {
            // (0,0,1) "Relative to unit facing" on SELF; V2 world space with aim "Myself" turned -90° on the closest enemy.
            HostRun run = Battle(7004, 30);
            Assert.True(Unit(run, "Peasant", "Red").Z > -3.5f, run.Output);
            Assert.True(Unit(run, "Peasant", "Blue").X < -4f, run.Output);
        }

        [Fact]
        public void J60_Get_damage_fires_with_the_total_of_each_two_hit_window()
        {
            HostRun run = Battle(7006, 250);
            Assert.True(run.Has("If 70 > 0: True"), run.Log);
            // 7042: a Get damage value read every frame, ahead of the record node's check, leaves the 1 s window's close to the record node.
            HostRun read = Battle(7042, 250);
            Assert.Matches(@"If [1-9]\d* > 0: True", read.Log);
        }

        [Fact]
        public void J61_Get_damage_value_reads_the_running_window_total()
        {
            HostRun run = Battle(7007, 250);
            int zero = run.Log.IndexOf("If 0 < 1000: True"), hit = run.Log.IndexOf("If 35 < 1000: True");
            Assert.True(zero >= 0 && hit > zero, run.Log);
        }

        [Fact]
        public void J62_Damage_limiter_caps_the_damage_taken_per_window()
        {
            // Limit 20 (fixed) over 100 s: the Peasant ends at 80 and the output fired for capped hits.
            HostRun run = Battle(7008, 250);
            UnitState me = Unit(run, "Peasant", "Red");
            Assert.True(me.Alive && me.Health >= 80f, run.Output);
            Assert.True(run.Count("If 0 < 1000: True") >= 1, run.Log);
            Assert.True(run.Has("[AlroTec] damage tracking hook registered") && run.Has("[AlroTec-OnHit] velocity guard hooked"), run.Log);
        }

        [Fact]
        public void J62_Damage_limiter_V2_is_enabled_for_its_duration_only()
        {
            // V2 "Enable" with limit 0 for 3 s: hits inside the window are capped (output fires), later ones kill.
            HostRun run = Battle(7009, 300);
            Assert.True(run.Count("If 0 < 1000: True") >= 1, run.Log);
            Assert.False(Unit(run, "Peasant", "Red").Alive, run.Output);
        }

        [Fact]
        public void J62_Damage_limiter_V2_Disable_lifts_the_cap()
        {
            // V2 "Enable" with limit 0 until disabled; every 3 s a V2 "Disable": capped hits first, then the Peasant falls.
            HostRun run = Battle(7040, 300);
            Assert.True(run.Count("If 0 < 1000: True") >= 1, run.Log);
            Assert.False(Unit(run, "Peasant", "Red").Alive, run.Output);
        }

        [Fact]
        public void J63_J64_Damage_triggers_fire_per_hit_dealt_and_per_round_taken()
        {
            // Dealt (weapon only) fires per pitchfork hit, dealt (skill only) never; taken fires once per 2 hits.
            HostRun run = Battle(7010, 200);
            Assert.True(run.Count("If 0 > -1: True") >= 1, run.Log);
            Assert.Equal(0, run.Count("If 0 > -2"));
            Assert.True(run.Count("If 0 < -1: False") >= 1, run.Log);
        }

        [Fact]
        public void J65_On_hit_fires_for_hits_on_units_and_the_hit_filter_drops_them()
        {
            // The caster shoots arrows each second. "Enemies only" on the caster fires; "Objects only" on its head never does.
            HostRun run = Battle(7011, 250);
            Assert.True(run.Count("If 0 > -1: True") >= 3, run.Log);
            Assert.Equal(0, run.Count("If 0 > -2"));
            // 7043: "Enemies only" on the Blue Squire's hip, struck by the caster's Red team mates, never fires.
            HostRun allies = Battle(7043, 250);
            Assert.True(Unit(allies, "Squire", "Blue").Health < 160f, allies.Output);
            Assert.Equal(0, allies.Count("If 0 > -1"));
        }

        [Fact]
        public void J65_On_hit_physics_path_fires_when_an_enemy_weapon_touches_the_watched_hand()
        {
            // 7041: START → ONHITTRIGGER V2 (physics collisions only, enemies only) on the caster's left hand → If.
            HostRun run = Battle(7041, 150);
            Assert.True(run.Count("If 0 > -1: True") >= 1, run.Log);
        }

        [Fact]
        public void J66_On_weapon_swing_fires_per_swing_of_the_chosen_hand()
        {
            HostRun run = Battle(7012, 250);
            Assert.True(run.Count("If 0 > -1: True") >= 2, run.Log);
            Assert.Equal(0, run.Count("If 0 > -2"));
        }

        [Fact]
        public void J67_Edited_projectile_forces_a_hit_on_the_unit_input()
        {
            // The Peasant has no bow; every 0.4 s an edited arrow is forced onto the most expensive enemy (Squire).
            HostRun run = Battle(7013, 60);
            Assert.True(Unit(run, "Squire", "Blue").Health <= 120f, run.Output);
            Assert.Equal(100f, Unit(run, "Peasant", "Blue").Health);
        }

        [Fact]
        public void J68_J69_Parry_window_blocks_hits_and_When_parried_reports_the_outcome()
        {
            HostRun run = Battle(7014, 250);
            Assert.Equal(100f, Unit(run, "Peasant", "Red").Health);
            Assert.True(run.Has("(Parry) Event=1 success=True perfect=False reason= defender=Peasant attacker=Peasant"), run.Log);
            // The reversed arrow hit the archer that shot it.
            Assert.True(Unit(run, "Archer", "Blue").Health < 80f, run.Output);
            // Any successful parry fires; perfect only never (the perfect interval is 0.06 s of an open window);
            // normal melee only fires for the melee parries but not for the arrow.
            int any = run.Count("If 0 > -1: True"), melee = run.Count("If 0 > -3: True");
            Assert.True(melee >= 1 && melee < any, run.Log);
            Assert.Equal(0, run.Count("If 0 > -2"));
        }

        [Fact]
        public void J70_Deflect_projectile_sends_a_held_arrow_back_to_its_archer()
        {
            // The parried arrow is held, then deflected back with double damage and no gravity.
            HostRun run = Battle(7015, 250);
            Assert.True(run.Has("Unit died: Archer (Blue) killed by Peasant"), run.Log);
        }

        [Fact]
        public void J71_Parry_properties_make_the_enemy_weapons_unparriable()
        {
            HostRun run = Battle(7016, 250);
            Assert.True(run.Has("success=False perfect=False reason=Attack parry rule defender=Peasant"), run.Log);
            Assert.True(run.Count("If 0 > -1: True") >= 1, run.Log);
            Assert.False(Unit(run, "Peasant", "Red").Alive, run.Output);
        }

        [Fact]
        public void J72_Weapon_hit_controls_switch_off_the_enemies_hit_damage()
        {
            HostRun run = Battle(7017, 250);
            Assert.Equal(100f, Unit(run, "Peasant", "Red").Health);
            Assert.False(Unit(run, "Peasant", "Blue").Alive, run.Output);
        }

        [Fact]
        public void J73_Drop_held_weapon_disarms_the_enemies()
        {
            // Without its bow the Blue archer walks in to fight with its fists, and the Blue army loses.
            HostRun run = Battle(7018, 250);
            UnitState archer = Unit(run, "Archer", "Blue");
            Assert.True(archer.Z < 4f && !archer.Alive, run.Output);
            Assert.True(Unit(run, "Peasant", "Red").Alive, run.Output);
        }

        [Fact]
        public void J74_Replace_held_weapon_gives_the_caster_a_sword()
        {
            // Two sword hits (60 each) instead of pitchfork hits (35).
            HostRun run = Battle(7019, 250);
            Assert.True(Unit(run, "Peasant", "Blue").Health <= -20f, run.Output);
            Assert.True(run.Has("Unit died: Peasant (Blue) killed by Peasant"), run.Log);
        }

        [Fact]
        public void J75_J77_J78_Marks_stack_to_the_limit_and_are_counted_and_tested()
        {
            HostRun run = Battle(7020, 150);
            Assert.Matches(@"\(Mark event\) id=3 stage=Accepted source=Try mark#\d+ caster=Peasant#\d+ scope=Ability:\d+ key=hit target=Peasant#\d+ stacks=3", run.Log);
            Assert.Contains("result=StackLimit stacks=3", run.Log);
            Assert.Equal(3, run.Count("If 0 > -1: True"));
            int one = run.Log.IndexOf("If 1 < 1000"), two = run.Log.IndexOf("If 2 < 1000"), three = run.Log.IndexOf("If 3 < 1000");
            Assert.True(one >= 0 && two > one && three > two, run.Log);
            // If marked (at least 3 stacks) passes only once the third mark is in.
            Assert.True(run.Log.IndexOf("If 0 > -5: True") > run.Log.IndexOf("stacks=3"), run.Log);
        }

        [Fact]
        public void J76_Clear_mark_clears_the_target_and_holds_a_re_mark_cooldown()
        {
            HostRun run = Battle(7023, 200);
            int two = run.Log.IndexOf("If 2 < 1000: True");
            Assert.True(two >= 0 && run.Log.IndexOf("If 0 < 1000: True", two) > two, run.Log);
            Assert.Contains("result=ReMarkCooldown stacks=0", run.Log);
        }

        [Fact]
        public void J79_J81_Watch_mark_marks_enemies_entering_and_When_marked_fires()
        {
            HostRun run = Battle(7021, 200);
            Assert.Contains("(Mark) Watching key=zone", run.Log);
            int marked = run.Lines("stage=Accepted").Count(l => l.Contains("key=zone ") && l.Contains("mode=OnEnter"));
            Assert.True(marked >= 1, run.Log);
            Assert.Equal(marked, run.Count("stage=Delivered listener=When marked"));
            Assert.Equal(marked, run.Count("If 0 > -1: True"));
        }

        [Fact]
        public void J80_Control_mark_watch_stops_one_watch()
        {
            // Watches "zone" and "zone2"; "zone" is stopped at once.
            HostRun run = Battle(7022, 200);
            Assert.Equal(0, run.Lines("stage=Accepted").Count(l => l.Contains("key=zone ")));
            int marked = run.Lines("stage=Accepted").Count(l => l.Contains("key=zone2 "));
            Assert.True(marked >= 1, run.Log);
            Assert.Equal(0, run.Count("If 0 > -1"));
            Assert.Equal(marked, run.Count("If 0 > -2: True"));
        }

        [Fact]
        public void J82_No_knockback_explosion_copies_damage_without_pushing()
        {
            // "Small Explosion (no knockback)" on the closest enemy, "Small Explosion" on the most expensive one.
            HostRun run = Battle(7005, 12);
            Assert.True(run.Has("(NoKnockback) 新增 2 个无击退爆炸"), run.Log);
            UnitState soft = Unit(run, "Peasant", "Blue"), hard = Unit(run, "Squire", "Blue");
            Assert.True(soft.Health < 100f && soft.Y == 0f && soft.VelY == 0f, run.Output);
            Assert.True(hard.Health < 160f && hard.Y > 0f, run.Output);
        }
    }
}
