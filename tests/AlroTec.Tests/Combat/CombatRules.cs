using Xunit;
using static AlroTec.Tests.Combat.CombatJobs;

namespace AlroTec.Tests.Combat
{
    /// <summary>Rules, fallbacks and error paths of the J56–J82 node families (one family a test).</summary>
    public class CombatRules
    {
        [Fact]
        public void Force_nodes_keep_manual_aim_and_fall_back_on_empty_values()
        {
            // Aimed add force with "Manual": the stock Up push (an aim would have turned it sideways).
            // Custom force with direction (0,0,0) and size -1: straight up with the default size 2.
            // V2 with size "NaN" and offset "Infinity": default size, no offset, away from the caster.
            HostRun run = Battle(7030, 25);
            UnitState me = Unit(run, "Peasant", "Red"), enemy = Unit(run, "Peasant", "Blue");
            Assert.True(me.Y > 0.5f && me.X < -2f, run.Output);
            Assert.True(enemy.Y > 5f, run.Output);
            Assert.True(Unit(run, "Squire", "Blue").Z > 6f, run.Output);
        }

        [Fact]
        public void Damage_windows_without_limits_never_close_and_percent_caps_use_max_health()
        {
            // GET_DAMAGE with period 0 and hits 0 never fires; DAMAGE_LIMITER caps at 30 % of max health.
            HostRun run = Battle(7032, 250);
            Assert.Equal(0, run.Count("If "));
            Assert.Equal(70f, Unit(run, "Peasant", "Red").Health);
        }

        [Fact]
        public void On_hit_first_hit_only_fires_once()
        {
            HostRun run = Battle(7038, 250);
            Assert.Equal(1, run.Count("If 0 > -1: True"));
        }

        [Fact]
        public void Forced_projectile_hit_needs_a_target_inside_the_distance_limit()
        {
            HostRun run = Battle(7033, 60);
            Assert.True(run.Has("(Projectile editing) Forced target hit needs a valid target inside Target distance limit."), run.Log);
            Assert.Equal(160f, Unit(run, "Squire", "Blue").Health);
        }

        [Fact]
        public void Parry_nodes_warn_without_projectile_or_weapon_inputs()
        {
            HostRun run = Battle(7034, 20);
            Assert.True(run.Has("(Parry) Deflect projectile needs an actual ProjectileHit GameObject input."), run.Log);
            Assert.True(run.Has("(Parry) Parry properties found no ProjectileHit or CollisionWeapon on the selected objects."), run.Log);
        }

        [Fact]
        public void Weapon_hit_controls_restore_all_gives_the_damage_back()
        {
            // Off at the start, "Restore all" after 2 s: the enemies' later hits hurt again.
            HostRun run = Battle(7035, 250);
            Assert.True(Unit(run, "Peasant", "Red").Health < 100f, run.Output);
        }

        [Fact]
        public void Held_weapon_nodes_refuse_unknown_weapons_and_need_their_unit_input()
        {
            HostRun run = Battle(7036, 250);
            Assert.True(run.Has("Replace held weapon selection: System.InvalidOperationException: Choose an available weapon with the Weapon button."), run.Log);
            // "Unit input" without a linked unit drops nothing: the Blue archer keeps its bow and its place.
            UnitState archer = Unit(run, "Archer", "Blue");
            Assert.True(archer.Z == 5f && archer.Alive, run.Output);
        }

        [Fact]
        public void Mark_nodes_report_missing_targets_and_centers()
        {
            HostRun run = Battle(7037, 20);
            Assert.Contains("result=NoTargetInput stacks=0", run.Log);
            Assert.True(run.Has("(Mark Motion) Watch mark: no valid scope or center input."), run.Log);
        }
    }
}
