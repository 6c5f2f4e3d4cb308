using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AlroTec.Tests.GameFixes
{
    /// <summary>
    /// Jobs J19–J34: the extras plugin's game fixes and game-side patches, each started by the host
    /// on an ability (Data/GameFixes/&lt;id&gt;.ability), a key, a click or a config value.
    /// </summary>
    public class GameFixJobs
    {
        private const string Extras = "quavelor.torlelin.extras";

        private static string Ability(int id) { return HostRun.Data("GameFixes/" + id + ".ability"); }

        private static HostRun Run(string config, params string[] args)
        {
            HostRun run = HostRun.Prepare();
            if (config != null) run.WriteConfig(Extras, config);
            return run.Run(args);
        }

        /// <summary>The --units line of a unit ("Peasant", "Red"); the first one when there are several.</summary>
        private static string Unit(HostRun run, string name, string team)
        {
            string line = run.Output.Split('\n').FirstOrDefault(l => l.Contains("unit " + name + " team=" + team + " "));
            Assert.True(line != null, "no unit " + name + " of " + team + " in\n" + run.Output);
            return line;
        }

        private static float Value(string line, string pattern)
        {
            Match m = Regex.Match(line, pattern);
            Assert.True(m.Success, pattern + " not in " + line);
            return float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        private static float Health(HostRun run, string name, string team) { return Value(Unit(run, name, team), @"health=(-?[\d.]+)/"); }
        private static float Z(HostRun run, string name, string team) { return Value(Unit(run, name, team), @"pos=\([-\d.]+,[-\d.]+,(-?[\d.]+)\)"); }

        // ---------------- J19 unit-control gates ----------------

        [Fact]
        public void J19_Possessed_unit_neither_attacks_nor_starts_its_other_abilities()
        {
            // 5101: START → UNITPOSSESSOR (weapons and other abilities Disable); 5102: every 0.2 s set own health to 555.
            HostRun run = Run(null, "--frames", "150", "--ability", Ability(5101), "--ability", Ability(5102), "--units");
            Assert.True(run.Has("(AC graph) Ready ability='Overheal(Clone)' caster=Peasant"));
            Assert.True(Z(run, "Peasant", "Red") > -4f, "walking was not blocked: " + Unit(run, "Peasant", "Red"));
            // Hit by the enemy and never set to 555 by the blocked ability; the enemy is never hit back.
            Assert.True(Health(run, "Peasant", "Red") < 100f);
            Assert.Equal(100f, Health(run, "Peasant", "Blue"));
        }

        [Fact]
        public void J19_Timed_walking_block_lifts_after_its_duration()
        {
            // 5118: START → UNITPOSSESSOR (walking Disable for 1 s).
            HostRun run = Run(null, "--frames", "100", "--ability", Ability(5118), "--units");
            float held = Z(run, "Peasant", "Red"), free = Z(run, "Squire", "Red");
            Assert.True(held > -4.5f && held < free - 1f, "held " + held + ", free " + free);
        }

        [Fact]
        public void J19_Blocked_unit_neither_dodges_nor_fires_its_granted_ability_until_the_block_ends()
        {
            // 5120: START → UNITPOSSESSOR (other abilities Disable for 1 s); RUN_ABILITY grants "Battle Cry" (a conditional
            // event, in range from the start, 2 s cooldown) and performs "Dodge Back" after 0.3 s.
            HostRun run = Run(null, "--frames", "60", "--ability", Ability(5120), "--units");
            Assert.True(run.Has("(RunAbility) 让单位出招 'Dodge Back'（1 段，新建了 DodgeMove）"));
            // The move was cut: the Peasant walked level with the Squire instead of jumping back.
            Assert.Equal(Z(run, "Squire", "Red"), Z(run, "Peasant", "Red"), 1);
            // The granted ability first fires once the block has lapsed (set at about 0.1 s).
            Match fired = Regex.Match(run.Log, @"ConditionalEvent: Peasant fires TORLELIN_granted_Battle Cry event 0 at t=([\d.]+)");
            Assert.True(fired.Success, run.Log);
            Assert.True(float.Parse(fired.Groups[1].Value, CultureInfo.InvariantCulture) >= 1f, fired.Value);
        }

        [Fact]
        public void J19_Walking_block_keeps_a_pushed_unit_out_of_its_walk_animation()
        {
            // 5121: START → UNITPOSSESSOR (walking Disable); every 0.1 s a sideways push on the caster.
            HostRun run = Run(null, "--frames", "40", "--ability", Ability(5121), "--units");
            string held = Unit(run, "Peasant", "Red");
            Assert.True(Value(held, @"vel=\((-?[\d.]+),") > 0.5f, held);
            Assert.Contains(" anim=0", held);
            Assert.Contains(" anim=1", Unit(run, "Squire", "Red"));
        }

        // ---------------- J20 weapon-hit gates ----------------

        [Fact]
        public void J20_Weapon_hit_damage_switched_off_spares_the_enemy()
        {
            // 5110: START → WEAPONHITCONTROLS (self weapons, hit damage Off).
            HostRun run = Run(null, "--frames", "150", "--ability", Ability(5110), "--units");
            Assert.Equal(100f, Health(run, "Peasant", "Blue"));
            Assert.True(Health(run, "Peasant", "Red") < 100f);
        }

        [Fact]
        public void J20_Restore_all_gives_the_damage_back()
        {
            // 5111: damage Off at start, "Restore all" every 0.5 s.
            HostRun run = Run(null, "--frames", "150", "--ability", Ability(5111), "--units");
            Assert.True(Health(run, "Peasant", "Blue") < 100f);
        }

        // ---------------- J21 manual battle results ----------------

        [Fact]
        public void J21_Confirm_with_Tab_holds_a_won_battle_until_Tab()
        {
            // 5103: START → Deal damage 999 to all enemies (won at once); after 2.5 s the caster dies (a time mark).
            HostRun run = Run(null, "--frames", "170", "--click", "Settings@2", "--click", "Automatic (original delay)@3",
                "--scene", "Battle@6", "--ability", Ability(5103), "--press", "Tab@150");
            int mark = run.Log.IndexOf("Unit died: Peasant (Red)"), over = run.Log.IndexOf("GameMode: match over");
            Assert.True(mark > 0 && over > mark, "results shown before Tab");
            Assert.False(run.Has("GameMode: battle state left"));
        }

        [Fact]
        public void J21_Settings_row_shows_the_choice_and_Automatic_keeps_the_delay()
        {
            HostRun menu = Run(null, "--frames", "5", "--click", "Settings@2", "--click", "Automatic (original delay)@3", "--screen");
            string screen = menu.Output.Substring(menu.Output.IndexOf("screen:"));
            Assert.Matches(@"Result delay \(s\)\s+\[button\] 2\s+Battle results\s+\[button\] Confirm with Tab", screen);
            HostRun auto = Run(null, "--frames", "170", "--scene", "Battle@6", "--ability", Ability(5103), "--press", "Tab@150");
            Assert.True(auto.Log.IndexOf("GameMode: match over") < auto.Log.IndexOf("Unit died: Peasant (Red)"));
            Assert.True(auto.Has("GameMode: battle state left"));
        }

        // ---------------- J22 damage attribution ----------------

        [Fact]
        public void J22_Damage_dealt_is_told_apart_by_weapon_and_skill()
        {
            // 5104: every 0.5 s Deal damage 7 to the closest enemy; "When deals damage" Skill only → If (> -1),
            // Weapon only → If (> -2).
            HostRun run = Run("[Performance]\nVerboseNodeLogs = true\n", "--frames", "200", "--ability", Ability(5104));
            int skill = run.Count("If 0 > -1: True"), weapon = run.Count("If 0 > -2: True");
            Assert.True(skill >= 5 && weapon >= 1 && weapon < skill, "skill " + skill + ", weapon " + weapon);
        }

        // ---------------- J23 skill damage numbers ----------------

        [Fact]
        public void J23_Deal_damage_numbers_are_not_rate_limited_by_the_indicator()
        {
            // 5107: START → Deal damage 4 twice to the closest enemy → two explosions on the allies.
            HostRun run = Run(null, "--frames", "12", "--ability", Ability(5107), "--units");
            Assert.True(run.Has("(Patch) DealDamageIndicatorRatePatch: applied targets=1"));
            Assert.Equal(2, run.Count("Damage number 4 on Peasant"));
            // Two explosions hit the Squire in one frame, outside Deal damage: one number only.
            Assert.Equal(1, run.Count("on Squire"));
            Assert.True(Health(run, "Squire", "Red") < 157f);
        }

        // ---------------- J24 mod-compat combat fixes ----------------

        [Fact]
        public void J24_Web_projectiles_pass_a_shield_block_that_stops_arrows()
        {
            // 5106: START → spawn an enemy Shieldbearer at the closest enemy; every 0.4 s fire an Arrow and a Web.
            HostRun run = Run(null, "--frames", "120", "--ability", Ability(5106));
            Assert.True(run.Has("AlroTec integrated force nodes: web projectiles can no longer be blocked."));
            Assert.True(run.Has("AlroTec integrated force nodes: installed corrected ProjectileHit.Hit prefix (replacing AC's)."));
            Assert.True(run.Has("BlockMove: Shieldbearer blocked Arrow(Clone)"));
            Assert.False(run.Has("blocked Web(Clone)"));
        }

        [Fact]
        public void J24_Switched_off_webs_are_blocked_again()
        {
            HostRun run = Run("[ModCompat]\nEnableWebUnblockable = false\n", "--frames", "120", "--ability", Ability(5106));
            Assert.True(run.Has("BlockMove: Shieldbearer blocked Web(Clone)"));
        }

        [Fact]
        public void J24_Projectiles_that_ignore_a_team_fly_through_its_units()
        {
            // 5122: two aimed arrows at the closest enemy: 30 damage "Same team only" (ignores Blue), 7 "Other team only".
            HostRun run = Run(null, "--frames", "30", "--ability", Ability(5122), "--units");
            Assert.Equal(93f, Health(run, "Peasant", "Blue"));
            Assert.Equal(100f, Health(run, "Peasant", "Red"));
        }

        [Fact]
        public void J24_Grab_throw_slam_damage_is_capped()
        {
            // Another plugin's grab-throw skill slams its target for half the two units' max health (100 + 100).
            HostRun run = HostRun.Prepare();
            run.WriteConfig("test.grabthrow", "[Battle]\nFirstRedUnitLearns = true\n");
            run.WriteConfig(Extras, "[ModCompat]\nThrowDamageCap = 50\n");
            run.Run("--frames", "40", "--scene", "Battle@3", "--units");
            Assert.True(run.Has("AlroTec integrated force nodes: capped grab-throw slam damage to 50 in WeaponNodePack.GrabThrow::Slam."));
            Assert.True(run.Has("Grab throw: Peasant slams Peasant (Blue) for 50"));
            Assert.Equal(50f, Health(run, "Peasant", "Blue"));
        }

        // ---------------- J25 optional damage gear ----------------

        [Fact]
        public void J25_Gear_items_are_added_to_the_optional_item_pool()
        {
            HostRun run = Run(null, "--frames", "3");
            Assert.True(run.Has("UPool: added GearThorAxeDamage (Transform, PropItem, SmartThorAxeDamageSetBehaviour)"));
            Assert.True(run.Has("UPool: added GearHarpBowDamage (Transform, PropItem, SmartHarpBowDamageSetBehaviour)"));
            Assert.False(run.Has("(AC node fixes) Optional gear"));
        }

        [Fact]
        public void J25_Worn_Thor_Axe_gear_rescales_another_plugins_hammer()
        {
            // The first Red unit carries HiddenUnits' hammer rig (damage 40, cooldown 2, impact 500) and wears the gear
            // scaled 1.5 x 1 x 2, 3 forward: damage x 1.5, cooldown x 2, impact + 3.
            HostRun run = HostRun.Prepare();
            run.WriteConfig("test.hiddenunits", "[Battle]\nFirstRedUnitWearsHammer = true\n");
            run.Run("--frames", "80", "--scene", "Battle@3");
            Assert.True(run.Has("Thor hammer: damage=60 cooldown=4 impactForce=503"), run.Log);
        }



        [Fact]
        public void J26_Shield_wobble_without_its_shield_is_switched_off_once()
        {
            // 5106 spawns a Shieldbearer whose shield has no renderer.
            HostRun run = Run(null, "--frames", "20", "--ability", Ability(5106));
            Assert.Equal(1, run.Count("(PerfFix) ShieldWobble 挂在一个没有 Renderer 的对象上（'Shield'）"));
            Assert.False(run.Has("NullReferenceException:"));
            // The Animal Kingdom revive guard needs that plugin's exact build: absent, it stays off without a word.
            Assert.False(run.Has("(Animal Kingdom)"));
        }

        // ---------------- J27 unit-editor quick save ----------------

        [Fact]
        public void J27_Ctrl_S_resaves_a_saved_unit_without_the_overwrite_popup()
        {
            HostRun run = Run(null, "--frames", "14", "--scene", "UnitCreator@2", "--click", "Load Peasant copy@5", "--press", "Ctrl+S@10", "--screen");
            Assert.True(run.Has("CustomUnitHandler: saved unit Peasant copy"));
            Assert.False(run.Has("UnitEditorPopup: overwrite"));
            Assert.Contains("[box] Unit save completed", run.Output);
        }

        [Fact]
        public void J27_A_never_saved_unit_goes_to_the_save_tab()
        {
            HostRun run = Run(null, "--frames", "14", "--scene", "UnitCreator@2", "--click", "Load Imported giant@5", "--press", "Ctrl+S@10", "--screen");
            Assert.False(run.Has("CustomUnitHandler: saved unit"));
            Assert.Contains("[x] Save", run.Output);
            Assert.Contains("[box] Enter a name, price and icon in the save panel.", run.Output);
        }

        // ---------------- J28 unit stat nodes ----------------

        [Fact]
        public void J28_Stat_nodes_read_live_health_kill_at_zero_and_pick_the_costliest()
        {
            // 5112: START → cooldown 0 (self) → health Add (%) -25 (self) → damage 5 to the most expensive enemy
            // → health Set 0 (closest enemy) → If health % = 75 → If max health = 100.
            HostRun run = Run("[Performance]\nVerboseNodeLogs = true\n", "--frames", "50", "--ability", Ability(5112), "--units");
            Assert.True(run.Has("(AC node fixes) SETUNITCOOLDOWN now uses SetAttackSpeed, instead of SetUnitDamage."));
            Assert.Equal(75f, Health(run, "Peasant", "Red"));
            Assert.Equal(155f, Health(run, "Squire", "Blue"));
            Assert.True(run.Has("Unit died: Peasant (Blue)"));
            Assert.True(run.Has("If 75 = 75: True") && run.Has("If 100 = 100: True"));
        }

        [Fact]
        public void J28_Without_the_fixes_health_zero_does_not_kill()
        {
            HostRun run = Run("[Performance]\nVerboseNodeLogs = true\n[NodeFixes]\nHealth = false\nStatsAndTargeting = false\n",
                "--frames", "50", "--ability", Ability(5112), "--units");
            Assert.False(run.Has("SETUNITCOOLDOWN now uses SetAttackSpeed"));
            Assert.False(run.Has("Unit died: Peasant (Blue)"));
            Assert.Contains("alive=yes", Unit(run, "Peasant", "Blue"));
        }

        // ---------------- J29 body-part nodes ----------------

        [Fact]
        public void J29_Go_to_unit_moves_the_root_body_to_the_enemy_head()
        {
            // 5113: START → GOTOUNIT (Both, Head) with Object = Get body part Root of self, Unit = closest enemy.
            HostRun run = Run(null, "--frames", "8", "--ability", Ability(5113), "--units");
            string me = Unit(run, "Peasant", "Red");
            Assert.True(Z(run, "Peasant", "Red") > 4.5f && Value(me, @"pos=\([-\d.]+,([-\d.]+),") > 1f, me);
        }

        // ---------------- J30 event, equipment, spawn and parry nodes ----------------

        [Fact]
        public void J30_Right_hand_drop_disarms_and_legacy_parry_on_a_body_is_harmless()
        {
            // 5114: START → drop right hand (self) → legacy parry on self → health Add -1 (self).
            HostRun run = Run(null, "--frames", "160", "--ability", Ability(5114), "--units");
            Assert.Equal(100f, Health(run, "Peasant", "Blue"));
            // The caster survives its own parry and the flow goes on to Add -1: 99 less the enemy's 35-point hits.
            float health = Health(run, "Peasant", "Red");
            Assert.True(health < 99f && (99 - (int)health) % 35 == 0, "health " + health);
        }

        [Fact]
        public void J30_Death_event_spawns_one_unit()
        {
            // 5115: When unit dies → spawn an Archer at self; START → set own health 0.
            HostRun run = Run(null, "--frames", "30", "--ability", Ability(5115), "--units");
            Assert.Equal(1, run.Count("Unit died: Peasant (Red)"));
            Assert.Equal(2, run.Output.Split('\n').Count(l => l.Contains("unit Archer team=Red pos=(")));
            Assert.Contains("unit Archer team=Red pos=(-2.50,0.00,-5.00)", run.Output);
        }

        // ---------------- J31 runner graph guards ----------------

        [Fact]
        public void J31_Value_cycle_and_bad_particle_count_are_stopped_and_the_graph_goes_on()
        {
            // 5116: START → If (health of a two-node health cycle < 1) → particle count 0 and health Add -2.
            HostRun run = Run(null, "--frames", "10", "--ability", Ability(5116), "--units");
            Assert.True(run.Has("Cyclic/deep value input stopped at Get unit health"));
            Assert.True(run.Has("(Particle Count guard) Spawn particle (advanced): invalid Count '0'."));
            Assert.True(run.Has("(AC graph) Ready ability='Guards(Clone)' caster=Peasant nodes=7"));
            Assert.Equal(98f, Health(run, "Peasant", "Red"));
        }

        // ---------------- J32 runtime speed-ups ----------------

        [Fact]
        public void J32_Runtime_optimizations_quiet_routine_node_logs_and_the_switch_restores_them()
        {
            // 5117: START → If (0 > -1) → health Add -3 (self).
            HostRun on = Run(null, "--frames", "10", "--ability", Ability(5117), "--units");
            Assert.False(on.Has("If 0 > -1"));
            Assert.Equal(97f, Health(on, "Peasant", "Red"));
            HostRun off = Run("[Performance]\nEnableRuntimeOptimizations = false\n", "--frames", "10", "--ability", Ability(5117), "--units");
            Assert.True(off.Has("If 0 > -1: True"));
            Assert.Equal(97f, Health(off, "Peasant", "Red"));
        }

        // ---------------- J33 visual budget ----------------

        [Fact]
        public void J33_Visual_budget_hides_slash_groups_over_the_limit()
        {
            // 5109: every 0.2 s a Fan slash (pure visual) on self; at most one visible group.
            HostRun run = Run("[VisualBudget]\nMaxVisibleGroups = 1\n", "--frames", "60", "--ability", Ability(5109),
                "--press", "F9@55", "--click", "Perf@57", "--screen");
            Assert.False(run.Has("The native Slice mesh/material is unavailable"), "the node editor stand-in's slice has no mesh yet (added on branch j9)");
            Match m = Regex.Match(run.Output, @"纯视觉组 (\d+)/1 Renderer \d+/512 隐藏组 (\d+)");
            Assert.True(m.Success, run.Output);
            Assert.Equal("1", m.Groups[1].Value);
            Assert.True(int.Parse(m.Groups[2].Value) >= 2, m.Value);
        }

        // ---------------- J34 shared effect catalogue ----------------

        [Fact]
        public void J34_Catalogue_lists_an_in_memory_explosion_asset()
        {
            HostRun run = Run(null, "--frames", "14", "--scene", "Battle@3", "--press", "F9@6", "--click", "Library@8", "--click", "Explosions@10", "--screen");
            Assert.Matches(@"\[button\] Assets\+Thunderclap \[torlelin:[0-9A-F]{24}\]", run.Output);
            Assert.Contains("[button] Small Explosion", run.Output);
            Assert.True(run.Has("(Shared catalog) generation=1 ambiguous preview-only=0"));
        }
    }
}
