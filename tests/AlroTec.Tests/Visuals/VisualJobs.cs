/*
 * Runs each visual or sound node inside a saved ability given to a unit in a battle, then reads
 * two things: the log lines the nodes wrote, and the "[values]" lines that --screen prints to
 * Output for renderers, volumes, cameras, the listener and audio players. Battle builds the host
 * arguments. Values filters the screen lines by prefix, Value insists on exactly one match, and
 * Number pulls the first regex group out as a float. VisualRules uses the same helpers through a
 * static import. The last tests drive the editor with timed clicks and read node fields off the
 * printed board.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AlroTec.Tests.Visuals
{
    /// <summary>Jobs J94–J113: the visual and sound nodes, each in an ability given to the first Red unit of a battle.</summary>
    public class VisualJobs
    {
        /// <summary>Runs the host with one ability of Data/Visuals and prints the screen (values lines included).</summary>
        internal static HostRun Battle(int id, int frames = 40, params string[] extra)
        {
            // Frames default to 40. Extra arguments go after --screen.
            var args = new[] { "--frames", frames.ToString(), "--ability", HostRun.Data("Visuals/" + id + ".ability"), "--screen" };
            return HostRun.Start(args.Concat(extra).ToArray());
        }

        /// <summary>The screen's value lines that start with the text after "[values] ".</summary>
        internal static string[] Values(HostRun run, string start)
        {
            // Trim removes the indentation and any '\r' before the prefix test.
            return run.Output.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("[values] " + start)).ToArray();
        }

        internal static string Value(HostRun run, string start)
        {
            string[] lines = Values(run, start);
            // Zero matches or several matches both fail, and the full output is shown.
            Assert.True(lines.Length == 1, "expected one line '" + start + "' in:\n" + run.Output);
            return lines[0];
        }

        internal static float Number(string line, string pattern)
        {
            Match m = Regex.Match(line, pattern);
            Assert.True(m.Success, pattern + " not in " + line);
            // InvariantCulture keeps '.' as the decimal mark on any machine locale. The pattern
            // must have a capture group 1.
            return float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void J94_Beam_builds_a_tube_on_the_connected_torso()
        {
            HostRun run = Battle(9401);
            Assert.True(run.Has("(Beam) Created TORLELINBeam:Laser#"));
            Assert.True(run.Has("length=6 radius=0.5 sides=8 rings=4 vertices=47 GameObject output=1"));
            string beam = Value(run, "renderer TORLELINBeam:Laser#");
            // On the caster's torso (y 1.35), 47 vertices, bounds 2 x 0.5 x 1.55 wide and 6 long, colour (1, 0.2, 0.1) x brightness 2.
            Assert.Contains("pos=(-2.5,1.35,", beam);
            Assert.Contains("mesh=47 size=(1.55,1.55,6.01)", beam);
            Assert.Contains("_Color=(2,0.4,0.2,1)", beam);
            Assert.Contains("shader=Legacy Shaders/Particles/Additive (Soft)", beam);
        }

        [Fact]
        public void J95_Beam_control_retunes_the_connected_beam()
        {
            HostRun run = Battle(9402);
            // Radius 0.5 -> 1.5: the bounds grow from 1.55 to 4.65 across.
            Assert.Contains("mesh=47 size=(4.65,4.65,6.01)", Value(run, "renderer TORLELINBeam:Laser#"));
            // The control found its beam, unlike the unmatched case in VisualRules.
            Assert.False(run.Has("Beam control: no matching beam"));
        }

        [Fact]
        public void J96_Beam_objects_hand_my_beam_to_another_effect_node()
        {
            HostRun run = Battle(9403);
            Assert.True(run.Has("(ScrollTex) 已绑定 1 个 Renderer，速度 (0.5, 0)，永久。"));
            // The scroll node drives the beam's own material: U moves, and the beam's own V scroll (1.5/s) is held off.
            string beam = Value(run, "renderer TORLELINBeam:Core#");
            // U is a fraction between 0 and 1 and V is exactly 0.
            Assert.Matches(@"_MainTex_ST\.offset=\(0\.\d+,0\)", beam);
        }

        [Fact]
        public void J97_Pulse_brightens_the_torso_material()
        {
            HostRun run = Battle(9404);
            Assert.True(run.Has("(Pulse) Torso ← Brightness only，幅度 50%"));
            // Phase 0.25 at the slowest swell keeps the sine at its top: 1 + 0.5 x 1 on a renderer copy of the shared material.
            Assert.Contains("material=Unit body (Instance) shader=Standard _Color=(1.5,1.5,1.5,1)", Values(run, "renderer Peasant/Torso")[0]);
            Assert.Contains("material=Unit body shader=Standard _Color=(1,1,1,1)", Values(run, "renderer Peasant/Torso")[1]);
        }

        [Fact]
        public void J98_Bloom_control_overrides_bloom_on_the_battle_camera()
        {
            HostRun run = Battle(9405);
            Assert.True(run.Has("(Bloom) Enable intensity=2.5 threshold=0.8 | Bloom 已开启 · Camera=1 · HDR=On"));
            // The whole line is compared, so any extra Bloom field or a different priority fails
            // the test.
            Assert.Equal("[values] volume AlroTec_BloomControl weight=1 priority=10000 Bloom(intensity=2.5 threshold=0.8 softKnee=0.4 enabled=True)",
                Value(run, "volume AlroTec_BloomControl"));
        }

        [Fact]
        public void J99_Screen_dim_darkens_and_keeps_the_connected_torso_bright()
        {
            HostRun run = Battle(9406);
            Assert.True(run.Has("(ScreenDim) Requested brightness=0.25 mode=Connected objects exemptRoots=1 exemptRenderers=1"));
            Assert.True(run.Has("(ScreenDim) Curtain submitted: camera=Main Camera shader=Hidden/Internal-Colored queue=4999"));
            // Brightness 0.25 gives a black curtain of alpha 1 - 0.25 = 0.75, drawn at queue 4999.
            Assert.Contains("_Color=(0,0,0,0.75) queue=4999", Value(run, "renderer AlroTec Screen Dim/TORLELINDimCurtain (off)"));
        }

        [Fact]
        public void J100_Screen_flash_draws_a_coloured_overlay()
        {
            HostRun run = Battle(9407);
            Assert.True(run.Has("(Ambient) Camera rendering: Main Camera output=screen"));
            // Red at 0.8 alpha, and exactly one quad this frame.
            Assert.Equal("[values] frame quad color=(1,0,0,0.8)", Value(run, "frame quad"));
        }

        [Fact]
        public void J101_Impact_frame_grades_the_frame_through_its_lookup_table()
        {
            HostRun run = Battle(9408);
            Assert.True(run.Has("(Ambient) Impact frame queued: style=Black and red strength=0.8 lut=True"));
            string commands = Value(run, "frame commands TORLELIN Ambient impact frame:");
            Assert.Contains("Hidden/PostProcessing/Uber", commands);
            Assert.Contains("_Lut2D=TORLELIN Ambient impact LUT(1024x32)", commands);
            // Strength 0.8 appears as the lerp factor _Interp.
            Assert.Contains("Hidden/PostProcessing/Texture2DLerp _Interp=0.8", commands);
        }

        [Fact]
        public void J102_Bloom_pulse_raises_bloom_and_washes_the_screen_white()
        {
            HostRun run = Battle(9409);
            Assert.True(run.Has("(Ambient) Bloom pulse queued: intensity=10 threshold=0.7 duration=30.2"));
            Assert.True(run.Has("effectiveBloom=True intensity=10"));
            // Priority 11000 sits above the 10000 of the bloom control volume.
            Assert.Contains("weight=1 priority=11000 Bloom(intensity=10 threshold=0.7 softKnee=0.5 enabled=True)", Value(run, "volume TORLELIN Ambient Bloom Pulse"));
            // Wash alpha = intensity x 0.03.
            Assert.Equal("[values] frame quad color=(1,1,1,0.3)", Value(run, "frame quad"));
        }

        [Fact]
        public void J103_Background_defocus_focuses_on_the_connected_torso()
        {
            HostRun run = Battle(9410);
            string volume = Value(run, "volume TORLELIN Ambient Background Defocus");
            // Strength 0.5 is the volume weight; the focus is the torso's depth along the camera, not the fallback 10.
            Assert.Contains("weight=0.5 priority=11001 DepthOfField(", volume);
            Assert.Contains("aperture=1.2 focalLength=85 kernelSize=Large enabled=True", volume);
            float focus = Number(volume, @"focusDistance=([\d.]+)");
            // 20 to 30 fits the torso's distance from the camera and rules out the fallback of 10.
            Assert.InRange(focus, 20f, 30f);
        }

        [Fact]
        public void J104_Space_trail_draws_a_refraction_ribbon_behind_the_torso()
        {
            HostRun run = Battle(9411);
            Assert.True(run.Has("(Ambient) Screen refraction shader: Hidden/PostProcessing/CopyStd"));
            string mesh = Value(run, "frame mesh TORLELIN screen space refraction ribbon");
            // The capture takes the number before "/" and requires a non-empty ribbon.
            Assert.True(Number(mesh, @"triangles=(\d+)/") > 0, mesh);
        }

        [Fact]
        public void J105_Space_trail_stop_ends_the_trail()
        {
            HostRun run = Battle(9412);
            Assert.True(run.Has("(Ambient) Screen refraction shader: Hidden/PostProcessing/CopyStd"));
            // Stopped after 0.3 s, its 0.2 s samples fade and the trail is gone by the end.
            Assert.Empty(Values(run, "frame mesh TORLELIN screen space refraction ribbon"));
        }

        [Fact]
        public void J106_Screen_shake_moves_the_battle_camera()
        {
            HostRun run = Battle(9413);
            Assert.True(run.Has("(Screen shake) play rotation=3 position=0.5 duration=30 frequency=2 time=Game time scene=Battle"));
            Assert.True(run.Has("(Screen shake) selected=1 skippedOffscreen=0 activeCameras=1 scene=Battle"));
            // The camera is no longer at its rest pose; VisualRules checks that the same pose
            // returns after a short shake ends.
            Assert.DoesNotContain("pos=(0,12,-25) rot=(25,0,0)", Value(run, "camera Main Camera"));
        }

        [Fact]
        public void J107_Everything_silenter_ducks_and_muffles_all_but_the_selected_sound()
        {
            HostRun run = Battle(9414);
            Assert.True(run.Has("(Ambient) Everything silenter gain=0.05 muffle=True cutoffHz=800 exceptions=Selected sounds sourceRoots=0 selected=Combat/Sword Hit"));
            // Listener volume equals the gain of 0.05.
            Assert.Equal("[values] listener volume=0.05", Value(run, "listener"));
            // The selected Sword Hit bypasses the listener and is not filtered. Arrow Hit stays
            // under the listener and is low-passed at 800 Hz.
            Assert.All(Values(run, "audio AudioPlayer").Where(l => l.Contains("clip=Sword Hit ")), l => Assert.EndsWith("ignoreListener=True lowpass=off", l));
            Assert.All(Values(run, "audio AudioPlayer").Where(l => l.Contains("clip=Arrow Hit ")), l => Assert.EndsWith("ignoreListener=False lowpass=800", l));
            // Assert.All passes on an empty set, so this proves that at least one Arrow Hit was
            // checked.
            Assert.Contains(Values(run, "audio AudioPlayer"), l => l.Contains("clip=Arrow Hit "));
        }

        [Fact]
        public void J107_Silenter_restores_when_the_Caster_port_unit_dies()
        {
            // GAPS 3.2: the Caster port is the unit watched for the restore, not an exception root.
            HostRun run = Battle(9415);
            Assert.True(run.Has("exceptions=Connected sources sourceRoots=0"));
            // The listener is back at full volume once the unit on the Caster port has died.
            Assert.Equal("[values] listener volume=1", Value(run, "listener"));
        }

        [Fact]
        public void J108_Scroll_texture_moves_the_torso_texture_offset()
        {
            HostRun run = Battle(9416);
            Assert.True(run.Has("(ScrollTex) 已绑定 1 个 Renderer，速度 (0.5, 0.25)，永久。"));
            string torso = Values(run, "renderer Peasant/Torso")[0];
            float u = Number(torso, @"_MainTex_ST\.offset=\(([\d.]+),"), v = Number(torso, @"_MainTex_ST\.offset=\([\d.]+,([\d.]+)\)");
            Assert.InRange(u, 0.1f, 0.99f);
            // The speeds 0.5 and 0.25 make v half of u, compared to two decimals.
            Assert.Equal(u / 2f, v, 2);
        }

        [Fact]
        public void J109_Color_extension_tints_with_opacity_and_HDR_brightness()
        {
            HostRun run = Battle(9417);
            Assert.True(run.Has("(Node versions) Preserved COLOR (7 fields); enhanced ID=AACEX_COLOR_V2"));
            // (1, 0.5, 0) x brightness 2 at opacity 0.5: Standard in fade mode, emission premultiplied by alpha.
            Assert.Contains("material=Unit body [TORLELIN tint] shader=Standard _Color=(2,1,0,0.5) _EmissionColor=(1,0.5,0,1) queue=3000", Values(run, "renderer Peasant/Torso")[0]);
        }

        [Fact]
        public void J110_Color_HSV_extension_changes_the_current_colour()
        {
            HostRun run = Battle(9418);
            // Change mode: white (h 0, s 0, v 1) plus (0.5, 1, 0) gives cyan.
            Assert.Contains("material=Unit body [TORLELIN tint] shader=Standard _Color=(0,1,1,1)", Values(run, "renderer Peasant/Torso")[0]);
        }

        [Fact]
        public void J111_Slice_extension_draws_a_fan_slash_in_its_colour()
        {
            HostRun run = Battle(9419);
            string slice = Value(run, "renderer TORLELINSlice Fan slash/Arc (native mesh and texture)");
            // The native band redrawn as a fan of radius 1.5, colour (0, 0.5, 1) x brightness 2 at opacity 0.9.
            Assert.Contains("mesh=48", slice);
            Assert.Contains("_BaseColor=(0,1,2,0.9)", slice);
            Assert.Contains("queue=3000", slice);
        }

        [Fact]
        public void J85_J94_J100_J107_J109_J111_Nodes_added_from_the_node_menu_start_with_their_defaults()
        {
            // Each click names a label and the frame it fires on. Nodes are added in this order,
            // so each node's block on the board ends at the next node's title.
            HostRun run = HostRun.Start("--frames", "26", "--screen", "--scene", "Ability Selector@3", "--click", "New Ability@6",
                "--click", "Tab Gameobjects@10", "--click", "MOLDPOUR@11", "--click", "Tab Effects@12", "--click", "BEAM@13",
                "--click", "Tab ambient@14", "--click", "SCREENFLASH@15", "--click", "EVERYTHINGSILENTER@16",
                "--click", "Tab Action@17", "--click", "AACEX_COLOR_V2@18", "--click", "AACEX_PLAYSLICE_V2@19",
                "--click", "Control sound volume/Except sound (pick from list)/Button@21", "--click", "Combat&Arrow Hit  [0.25 s]@23");
            // Only the board after "screen:" is searched, so earlier output cannot match.
            string screen = run.Output.Substring(run.Output.IndexOf("screen:"));
            string Node(string title, string next)
            {
                // The title line is "\n", 14 spaces, the title and "\n", which is title.Length +
                // 16 characters. The search for the next title starts just past that line.
                int from = screen.IndexOf("\n              " + title + "\n"), to = from < 0 ? -1 : screen.IndexOf(next, from + title.Length + 16);
                Assert.True(from >= 0 && to > from, title + " not on the board:\n" + screen);
                return screen.Substring(from, to - from);
            }
            // Pour: Scale 1; beam: its preset; flash: white at 0.85 for 0.035 + 0.09 s; silenter: 800 Hz and the picked sound;
            // colour: white, full opacity, no transition; slash: radius 1.8 over 0.5 s.
            Assert.Contains("[field] InputField = 1\n                [dropdown] Dropdown = Skip quietly", Node("Spawn from mold", "Create beam"));
            string beam = Node("Create beam", "Screen flash");
            Assert.Contains("Dropdown = Soft energy (editable color)", beam);
            Assert.Contains("[field] InputField = 12\n                [field] InputField = 1.5\n                [field] InputField = 16", beam);
            Assert.Contains("InputField = 0.85\n                [field] InputField = 0\n                [field] InputField = 0.035\n                [field] InputField = 0.09", Node("Screen flash", "Control sound volume"));
            string silenter = Node("Control sound volume", "Color object RGB");
            Assert.Contains("[field] InputField = 800", silenter);
            Assert.Contains("[button] Combat&Arrow Hit\n", silenter);
            string color = Node("Color object RGB", "Play slash effect");
            // -1 is the colour node's default in that field.
            Assert.Contains("[field] InputField = -1\n", color);
            Assert.Contains("Dropdown = Replace source hue", color);
            // Slash defaults: 1.8, then 0.75, then 130. The last title, "[button] Action", closes
            // the slash block.
            Assert.Contains("[field] InputField = 1.8\n                [field] InputField = 0.75\n                [field] InputField = 130", Node("Play slash effect", "[button] Action"));
        }

        [Fact]
        public void J112_Sound_edit_plays_a_trimmed_faster_global_copy()
        {
            HostRun run = Battle(9420);
            Assert.True(run.Has("(Sound edit) Upgraded PLAYSOUND: trim, speed, source/playback duration."));
            // 0.05 to 0.15 s of a 44.1 kHz clip: frames 2205 to 6615; speed 2 is the pitch; global = 2D.
            Assert.All(Values(run, "audio AudioPlayer"), l => Assert.Contains("clip=Sword Hit [trim 2205-6615] samples=4410 peak=0.5 volume=1 pitch=2 spatial=0", l));
            // Assert.All alone would pass with no audio at all.
            Assert.NotEmpty(Values(run, "audio AudioPlayer"));
        }

        [Fact]
        public void J112_Sound_picker_lists_durations()
        {
            // The click at frame 10 opens the sound picker, so its list with durations is on the
            // printed screen.
            HostRun run = HostRun.Start("--frames", "13", "--editor", HostRun.Data("Visuals/9420.ability"), "--click", "Combat&Sword Hit@10", "--screen");
            Assert.Contains("[button] Combat&Arrow Hit  [0.25 s]", run.Output);
            Assert.Contains("[button] # Custom&ST_清脆玻璃碎裂  [0.1 s]", run.Output);
            // The node's read-only fields: source length, and the 0.1 s trim at speed 2.
            Assert.Contains("[field] InputField = 0.25 s", run.Output);
            // The 0.1 s trim played at speed 2 lasts 0.1 / 2 = 0.05 s.
            Assert.Contains("[field] InputField = 0.05 s (normal game speed)", run.Output);
        }

        [Fact]
        public void J113_Loud_volumes_play_a_gain_baked_copy()
        {
            HostRun run = Battle(9421);
            // Volume 2.3 rounds to a x2.25 copy whose samples (0.5) clip at 1; the source stays at 1.
            Assert.All(Values(run, "audio AudioPlayer"), l => Assert.Contains("clip=Sword Hit_x2.25 samples=11025 peak=1 volume=1 pitch=1.5", l));
            Assert.NotEmpty(Values(run, "audio AudioPlayer"));
        }
    }
}
