/*
 * Checks the fallbacks, warnings and expiry paths of the visual and sound nodes, using the same
 * battle harness and screen helpers as VisualJobs. These include missing targets, unmatched
 * controls, timed effects that must undo themselves, empty settings that must make nothing,
 * exception roots for the silenter, bad trims, and the gain cap on loud playback. Several tests
 * assert that a values line is absent, since an effect that has ended leaves nothing on the
 * screen.
 */
using System.Linq;
using Xunit;
using static AlroTec.Tests.Visuals.VisualJobs;

namespace AlroTec.Tests.Visuals
{
    /// <summary>The rules, branches and error paths the visual and sound nodes rest on.</summary>
    public class VisualRules
    {
        [Fact]
        public void Beam_without_objects_sits_on_the_caster_and_control_warns_then_fades_it()
        {
            HostRun run = Battle(9430);
            Assert.True(run.Has("(Effect) Beam control: no matching beam."));
            // Without objects the beam sits at the unit's root, which is y 0 instead of the
            // torso's 1.35.
            string beam = Value(run, "renderer TORLELINBeam:Laser#");
            // The unit's root (y 0), the unmatched radius 3 never applied, and a 5 s fade under way.
            Assert.Contains("pos=(-2.5,0,", beam);
            // The unchanged 1.55 width shows that the control's radius of 3 never reached the
            // beam.
            Assert.Contains("size=(1.55,1.55,6.01)", beam);
            // An alpha between 0.5 and 0.99 means the fade has started and has not finished.
            Assert.InRange(Number(beam, @"_Color=\(2,0\.4,0\.2,([\d.]+)\)"), 0.5f, 0.99f);
        }

        [Fact]
        public void Pulse_without_target_warns_and_a_timed_pulse_restores_the_colour()
        {
            HostRun run = Battle(9431);
            Assert.True(run.Has("(Pulse) No target object. Connect a GameObject output to this node."));
            Assert.True(run.Has("(Pulse) Torso ← Brightness only，幅度 50%，慢频 0/s，抖动 0%，随机 0%，相位 0.25，时长 0.2s。"));
            // After the 0.2 s pulse the renderer still holds its own copy, but the copy is back at
            // plain white.
            Assert.Contains("material=Unit body (Instance) shader=Standard _Color=(1,1,1,1)", Values(run, "renderer Peasant/Torso")[0]);
        }

        [Fact]
        public void Bloom_control_clamps_intensity_and_a_timed_override_falls_back_to_the_scene()
        {
            HostRun run = Battle(9432);
            Assert.True(run.Has("(Bloom) Enable intensity=100 threshold=0.8"));
            // No earlier override: at expiry "Restore previous override" restores the scene default (volume off).
            Assert.Empty(Values(run, "volume AlroTec_BloomControl"));
        }

        [Fact]
        public void Screen_dim_without_exemptions_warns_and_comes_back()
        {
            HostRun run = Battle(9433);
            Assert.True(run.Has("(ScreenDim) No exempt renderers yet."));
            Assert.True(run.Has("(ScreenDim) Requested brightness=0.3 mode=Connected objects exemptRoots=0 exemptRenderers=0"));
            Assert.True(run.Has("(ScreenDim) Restored brightness; exemption material copies released."));
            // Curtain alpha 0 after the restore, so nothing is darkened.
            Assert.Contains("_Color=(0,0,0,0)", Value(run, "renderer AlroTec Screen Dim/TORLELINDimCurtain (off)"));
        }

        [Fact]
        public void Ambient_effects_skip_empty_settings_and_end_with_their_envelope()
        {
            HostRun run = Battle(9434);
            // A clear flash, a zero-strength impact frame and a trail without an object make nothing.
            Assert.Empty(Values(run, "frame quad"));
            Assert.False(run.Has("Impact frame queued"));
            Assert.True(run.Has("(Ambient) Space distortion trail needs an actual projectile GameObject input."));
            // The 0.1 s bloom pulse and 0.1 s shake ran, ended, and left the camera and volumes as they were.
            Assert.True(run.Has("(Ambient) Bloom pulse queued: intensity=10 threshold=0.7 duration=0.1"));
            // The shake ran on one camera, yet the camera check below finds it back at rest.
            Assert.True(run.Has("(Screen shake) selected=1"));
            // The pulse volume is gone after its 0.1 s.
            Assert.Empty(Values(run, "volume TORLELIN Ambient Bloom Pulse"));
            Assert.Contains("pos=(0,12,-25) rot=(25,0,0)", Value(run, "camera Main Camera"));
        }

        [Fact]
        public void Silenter_keeps_sounds_played_on_its_source_objects_at_full_loudness()
        {
            HostRun run = Battle(9435);
            // One source root is registered this time, unlike the earlier run with 0.
            Assert.True(run.Has("exceptions=Connected sources sourceRoots=1"));
            Assert.Equal("[values] listener volume=0.05", Value(run, "listener"));
            string[] audio = Values(run, "audio AudioPlayer");
            // A Sword Hit played on the source object ignores the listener's ducking, while Arrow
            // Hit does not.
            Assert.Contains(audio, l => l.Contains("clip=Sword Hit ") && l.Contains("ignoreListener=True"));
            Assert.Contains(audio, l => l.Contains("clip=Arrow Hit ") && l.Contains("ignoreListener=False"));
        }

        [Fact]
        public void Scroll_texture_resets_after_its_duration_and_warns_on_a_filter_that_matches_nothing()
        {
            HostRun run = Battle(9436);
            // The first node binds with a 0.2 s duration and a reset at the end; the second
            // matches nothing under its name filter and only warns.
            Assert.True(run.Has("(ScrollTex) 已绑定 1 个 Renderer，速度 (0.5, 0.25)，时长 0.2s，结束时复位。"));
            Assert.True(run.Has("(ScrollTex) 找不到任何可滚动的 Renderer（目标 = Connected object，名字过滤 = Nope）。"));
            // Once the duration has reset the offset, the torso line carries no offset entry.
            Assert.DoesNotContain("_MainTex_ST.offset", Values(run, "renderer Peasant/Torso")[0]);
        }

        [Fact]
        public void Color_nodes_skip_a_missing_slot_ease_a_transition_and_leave_legacy_nodes_alone()
        {
            HostRun run = Battle(9437);
            // Slot 3 does not exist on the object, so no material is coloured and the node only
            // reports it.
            Assert.True(run.Has("(Effect) Color object applied no materials: objects=1, slot=3, children=True."));
            Assert.True(run.Has("(Color object) Legacy node COLOR keeps original coloring."));
            // A 2 s smoothstep from white to red, part way; the enemy's torso got the old node's blue.
            string mine = Values(run, "renderer Peasant/Torso")[0];
            Assert.Contains("_Color=(1,", mine);
            // Going from white to red, green falls from 1 to 0. A value between 0.3 and 0.95 shows
            // the 2 s ease is part way.
            Assert.InRange(Number(mine, @"_Color=\(1,([\d.]+),"), 0.3f, 0.95f);
            Assert.Contains(Values(run, "renderer"), l => l.Contains("material=Unit body (Instance) shader=Standard _Color=(0,0,1,1)"));
        }

        [Fact]
        public void Slice_shards_split_the_band_and_the_old_node_spawns_the_native_slice()
        {
            HostRun run = Battle(9438);
            // Seven pieces of the 48-vertex band.
            Assert.Contains("mesh=336", Value(run, "renderer TORLELINSlice Shard slash/Arc (native mesh and texture)"));
            // The old node spawns the native slice object with its own additive material.
            Assert.Contains("material=Slice shader=Legacy Shaders/Particles/Additive", Value(run, "renderer Slice(Clone)"));
        }

        [Fact]
        public void Sound_edit_plays_nothing_when_the_trim_ends_before_it_starts()
        {
            HostRun run = Battle(9439);
            Assert.True(run.Has("(Sound edit) Trim end must be after trim start. No sound played: Combat&Sword Hit"));
            // No sound is played at all; the node does not fall back to the untrimmed clip.
            Assert.Empty(Values(run, "audio AudioPlayer"));
        }

        [Fact]
        public void Loud_playback_writes_low_volumes_and_caps_the_gain_at_3()
        {
            HostRun run = Battle(9440);
            string[] audio = Values(run, "audio AudioPlayer");
            // Volume 0.5 is written straight onto the player with the original clip, and no gain
            // copy is made.
            Assert.Contains(audio, l => l.Contains("clip=Sword Hit samples=11025 peak=0.5 volume=0.5"));
            // Gain stops at 3: 0.5 x 3 = 1.5 clips to a peak of 1, played at volume 1.
            Assert.Contains(audio, l => l.Contains("clip=Arrow Hit_x3 samples=11025 peak=1 volume=1"));
            // No copy above the cap exists, so a louder request still ends at x3.
            Assert.DoesNotContain(audio, l => l.Contains("_x3.75"));
        }
    }
}
