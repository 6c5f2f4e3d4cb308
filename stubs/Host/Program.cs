// The example host: does the game's and the loader's part so the plugins start as they would in
// the game. It lays out a game folder, loads the plugins through the loader stand-in, loads the
// game's scenes and runs the frame loop, then prints what the options ask for.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameStandIn;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Host
{
    public sealed class Options
    {
        public string Root;
        public int Frames = 60;
        public readonly List<string> Abilities = new List<string>();
        public string Editor;
        public readonly List<KeyValuePair<int, string>> Presses = new List<KeyValuePair<int, string>>();
        public readonly List<KeyValuePair<int, string>> Clicks = new List<KeyValuePair<int, string>>();
        public readonly List<KeyValuePair<int, string>> Types = new List<KeyValuePair<int, string>>();
        public readonly List<KeyValuePair<int, string>> Slides = new List<KeyValuePair<int, string>>();
        public readonly List<KeyValuePair<int, string>> Scenes = new List<KeyValuePair<int, string>>();
        /// <summary>Mouse: "mouse:TARGET" and "wheel:N" at a frame; "--drag" values as given.</summary>
        public readonly List<KeyValuePair<int, string>> Mouse = new List<KeyValuePair<int, string>>();
        public readonly List<string> Drags = new List<string>();
        public readonly List<string> Broken = new List<string>();
        public bool Screen, Units;

        public static Options Parse(string[] args)
        {
            var o = new Options();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string Next() { if (i + 1 >= args.Length) throw new ArgumentException(a + " needs a value"); return args[++i]; }
                switch (a)
                {
                    case "--root": o.Root = Next(); break;
                    case "--frames": o.Frames = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--ability": o.Abilities.Add(Next()); break;
                    case "--editor": o.Editor = Next(); break;
                    case "--press": o.Presses.Add(AtFrames(Next())); break;
                    case "--click": o.Clicks.Add(AtFrame(Next())); break;
                    case "--type": o.Types.Add(AtFrame(Next())); break;
                    case "--slide": o.Slides.Add(AtFrame(Next())); break;
                    case "--scene": o.Scenes.Add(AtFrame(Next())); break;
                    case "--mouse": o.Mouse.Add(AtFrame("mouse:" + Next())); break;
                    case "--wheel": o.Mouse.Add(AtFrame("wheel:" + Next())); break;
                    case "--drag": o.Drags.Add(Next()); break;
                    case "--missing-script": o.Broken.Add(Next()); break;
                    case "--screen": o.Screen = true; break;
                    case "--units": o.Units = true; break;
                    default: throw new ArgumentException("unknown option " + a);
                }
            }
            return o;
        }

        /// <summary>"KEYS@FRAME", or "KEYS@FROM-TO" to hold keys over several frames.</summary>
        private static KeyValuePair<int, string> AtFrames(string value)
        {
            int at = value.LastIndexOf('@'), dash = at < 0 ? -1 : value.IndexOf('-', at);
            if (dash < 0) return AtFrame(value);
            int from = int.Parse(value.Substring(at + 1, dash - at - 1), CultureInfo.InvariantCulture), to = int.Parse(value.Substring(dash + 1), CultureInfo.InvariantCulture);
            return new KeyValuePair<int, string>(-(from * 100000 + to), value.Substring(0, at));
        }

        /// <summary>"TEXT@FRAME" → (frame, text).</summary>
        private static KeyValuePair<int, string> AtFrame(string value)
        {
            int at = value.LastIndexOf('@');
            if (at < 0) throw new ArgumentException("expected TEXT@FRAME: " + value);
            return new KeyValuePair<int, string>(int.Parse(value.Substring(at + 1), CultureInfo.InvariantCulture), value.Substring(0, at));
        }
    }

    public static class Program
    {
        /// <summary>The game's data folder, where the node editor keeps its abilities.</summary>
        public const string DataFolder = "TotallyAccurateBattleSimulator_Data";

        /// <summary>"LABEL=VALUE" → (LABEL, VALUE), split at the last '=' so a label may hold one.</summary>
        private static KeyValuePair<string, string> Labelled(string value)
        {
            int eq = value.LastIndexOf('=');
            return new KeyValuePair<string, string>(value.Substring(0, eq), value.Substring(eq + 1));
        }

        public static int Main(string[] args)
        {
            Options o;
            try { o = Options.Parse(args); }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine("usage: Host [--root DIR] [--frames N] [--ability FILE] [--editor FILE] [--scene NAME@FRAME] [--press KEYS@FRAME] [--click TEXT@FRAME] [--mouse PATH|X,Y@FRAME] [--wheel N@FRAME] [--drag [Middle:]PATH@FRAME[-TO]:DX,DY|PATH] [--type LABEL|PATH=TEXT@FRAME] [--slide LABEL=VALUE@FRAME] [--missing-script NAME] [--screen] [--units]");
                return 2;
            }
            Run(o);
            return 0;
        }

        public static void Run(Options o)
        {
            string root = o.Root ?? Path.Combine(Path.GetTempPath(), "alrotec-host-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            root = Path.GetFullPath(root);
            Layout(root);
            BepInEx.Logging.Logger.Open(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            var log = new BepInEx.Logging.ManualLogSource("Host");
            log.LogInfo("Game folder: " + root);

            Shaders();
            ScreenText.Providers.Add(RenderValues.Lines);
            GameScenes.Register();
            GameContent.Create();
            GameScenes.BrokenObjects.AddRange(o.Broken);
            foreach (string file in o.Abilities) InstallAbility(file, log);
            if (o.Editor != null) InstallAbility(o.Editor, log);

            Chainloader.Start();
            SceneManager.LoadScene(GameScenes.MainMenu);
            var given = new List<string>();
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                if (scene.name != GameScenes.Battle) return;
                foreach (string file in o.Abilities) if (!given.Contains(file)) { given.Add(file); GiveAbility(file, log); }
            };

            var scenes = new List<KeyValuePair<int, string>>(o.Scenes);
            if (o.Abilities.Count > 0 && !scenes.Any(s => s.Value == GameScenes.Battle)) scenes.Add(new KeyValuePair<int, string>(5, GameScenes.Battle));
            if (o.Editor != null) scenes.Add(new KeyValuePair<int, string>(5, "editor:" + o.Editor));
            var keys = new Keys();
            var pointer = new Pointer(o);
            for (int frame = 1; frame <= o.Frames; frame++)
            {
                foreach (var s in scenes.Where(s => s.Key == frame))
                {
                    if (s.Value.StartsWith("editor:")) OpenEditor(s.Value.Substring(7), log);
                    else SceneManager.LoadScene(s.Value);
                }
                keys.Update(frame, o.Presses);
                pointer.Update(frame);
                foreach (var c in o.Clicks.Where(c => c.Key == frame))
                    if (!c.Value.Contains('/') || !Pointer.Click(c.Value)) ScreenText.QueueClick(c.Value);
                foreach (var t in o.Types.Where(t => t.Key == frame)) { var typed = Labelled(t.Value); if (!Pointer.Type(typed.Key, typed.Value)) ScreenText.QueueType(typed.Key, typed.Value); }
                foreach (var t in o.Slides.Where(t => t.Key == frame)) { var slide = Labelled(t.Value); ScreenText.QueueSlide(slide.Key, float.Parse(slide.Value, CultureInfo.InvariantCulture)); }
                Engine.Frame();
            }
            if (o.Units) foreach (string line in DescribeUnits()) Console.WriteLine(line);
            if (o.Screen)
            {
                Console.WriteLine("screen:");
                foreach (string line in ScreenText.Capture()) Console.WriteLine("  " + line);
            }
            log.LogInfo("Host finished after " + o.Frames + " frames.");
            Engine.Quit();
            BepInEx.Logging.Logger.Close();
        }

        /// <summary>BepInEx/plugins (the built plugins and their sample content), BepInEx/config and the data folder.</summary>
        private static void Layout(string root)
        {
            Paths.SetRoot(root);
            string source = Path.Combine(AppContext.BaseDirectory, "plugins");
            if (Directory.Exists(source))
            {
                foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                {
                    string target = Path.Combine(Paths.PluginPath, Path.GetRelativePath(source, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    if (!File.Exists(target)) File.Copy(file, target);
                }
            }
            // In Unity, Application.dataPath and Application.persistentDataPath are read-only and
            // fixed by the player. Here both are assigned, so the game's data folder and
            // persistent folder are placed under the chosen root.
            Application.dataPath = Path.Combine(root, DataFolder);
            Application.persistentDataPath = Path.Combine(root, "persistent");
            Directory.CreateDirectory(Application.dataPath);
            Directory.CreateDirectory(Application.persistentDataPath);
        }

        /// <summary>Each unit's state, one line a unit.</summary>
        private static IEnumerable<string> DescribeUnits()
        {
            yield return "units:";
            foreach (Landfall.TABS.Unit u in GameContent.AllUnits())
                if (u != null) yield return "  " + GameContent.Describe(u);
        }

        /// <summary>The node editor's ability folder under the game's data folder.</summary>
        public static string AbilityFolder { get { return Path.Combine(Application.dataPath, "Abilty Creator", "Abilites"); } }

        /// <summary>Copies a saved ability into the node editor's ability folder, as a player would.</summary>
        private static void InstallAbility(string file, BepInEx.Logging.ManualLogSource log)
        {
            Directory.CreateDirectory(AbilityFolder);
            string target = Path.Combine(AbilityFolder, Path.GetFileName(file));
            File.Copy(file, target, true);
            log.LogInfo("Installed ability " + target);
        }

        /// <summary>Gives the installed ability to the first unit of team 0, as the game gives a unit its abilities.</summary>
        private static void GiveAbility(string file, BepInEx.Logging.ManualLogSource log)
        {
            string name = (string)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file))["sceneName"];
            Type main = Type.GetType("IDK.Main, TORLELIN");
            var abilities = main?.GetField("abilites").GetValue(null) as System.Collections.Generic.Dictionary<string, GameObject>;
            GameObject prefab;
            if (abilities == null || name == null || !abilities.TryGetValue(name, out prefab)) { log.LogWarning("Ability '" + name + "' was not loaded by the node editor"); return; }
            GameObject copy = GameContent.GiveAbility(prefab);
            log.LogInfo("Gave ability '" + name + "' to " + (copy != null ? copy.transform.root.name : "nobody"));
        }

        /// <summary>Opens a saved ability in the node editor, as picking it in the ability selector does.</summary>
        private static void OpenEditor(string file, BepInEx.Logging.ManualLogSource log)
        {
            int id = (int)Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file))["id"];
            Type main = Type.GetType("IDK.Main, TORLELIN"), manager = Type.GetType("IDK.StreamedSceneManager, TORLELIN");
            var scenes = (System.Collections.IList)main.GetField("nodeScenes").GetValue(null);
            int index = -1;
            for (int i = 0; i < scenes.Count; i++)
                if (scenes[i] != null && (int)scenes[i].GetType().GetField("id").GetValue(scenes[i]) == id) index = i;
            if (index < 0) { log.LogWarning("Ability " + id + " is not in the node editor's library"); return; }
            Component opener = new GameObject("Ability selector").AddComponent(manager);
            manager.GetMethod("EnterNodeScene").Invoke(opener, new object[] { index });
            log.LogInfo("Opening ability " + id + " in the node editor");
        }

        /// <summary>The shaders the game ships and the plugins look up by name.</summary>
        private static void Shaders()
        {
            // Unity's Shader class has no Available set and no Properties map; in Unity,
            // Shader.Find only finds shaders built into the player. Here the names the plugins
            // look up are listed by hand.
            foreach (string name in new[] {
                "Standard", "Hidden/Internal-Colored", "Unlit/Color", "Unlit/Texture", "Unlit/Transparent", "Sprites/Default", "UI/Default",
                "Legacy Shaders/Particles/Additive", "Legacy Shaders/Particles/Additive (Soft)", "Legacy Shaders/Particles/Alpha Blended",
                "Legacy Shaders/Particles/Alpha Blended Premultiply", "Particles/Standard Unlit", "Hidden/PostProcessing/CopyStd",
                "Hidden/PostProcessing/Uber", "Hidden/PostProcessing/Bloom", "Hidden/PostProcessing/Texture2DLerp" })
                Shader.Available.Add(name);
            Shader.Properties["Standard"] = new HashSet<string> { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor", "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" };
            // The post-processing package's resources asset, which the game ships with its cameras.
            var resources = ScriptableObject.CreateInstance<UnityEngine.Rendering.PostProcessing.PostProcessResources>();
            resources.shaders.uber = Shader.Find("Hidden/PostProcessing/Uber");
            resources.shaders.bloom = Shader.Find("Hidden/PostProcessing/Bloom");
            resources.shaders.copyStd = Shader.Find("Hidden/PostProcessing/CopyStd");
            resources.shaders.texture2dLerp = Shader.Find("Hidden/PostProcessing/Texture2DLerp");
        }

        /// <summary>
        /// The mouse, as the event system would drive it: "--mouse PATH@F" puts the pointer on an object
        /// (PATH = object names from an ancestor down, "A/B"; or screen "X,Y"), "--wheel N@F" turns the wheel,
        /// "--drag [Middle:]PATH@F[-G]:DX,DY|PATH" presses on an object, drags it over frames F..G (default F+1)
        /// by DX,DY pixels or onto another object, and releases. "--type PATH=TEXT@F" types into an input field.
        /// </summary>
        private sealed class Pointer
        {
            private sealed class Drag { public int From, To; public PointerEventData.InputButton Button; public string Source, Target; public GameObject Handler, Drop; public PointerEventData Data; public Vector2 Step; }
            private readonly Options m_Options;
            private readonly List<Drag> m_Drags = new List<Drag>();
            public Pointer(Options o)
            {
                m_Options = o;
                foreach (string d in o.Drags)
                {
                    int at = d.LastIndexOf('@'), colon = d.IndexOf(':', at);
                    string[] frames = d.Substring(at + 1, colon - at - 1).Split('-');
                    var drag = new Drag { Source = d.Substring(0, at), Target = d.Substring(colon + 1), From = int.Parse(frames[0], CultureInfo.InvariantCulture) };
                    drag.To = frames.Length > 1 ? int.Parse(frames[1], CultureInfo.InvariantCulture) : drag.From + 1;
                    if (drag.Source.StartsWith("Middle:")) { drag.Button = PointerEventData.InputButton.Middle; drag.Source = drag.Source.Substring(7); }
                    m_Drags.Add(drag);
                }
            }

            public void Update(int frame)
            {
                foreach (var m in m_Options.Mouse.Where(m => m.Key == frame))
                {
                    string value = m.Value.Substring(m.Value.IndexOf(':') + 1);
                    // In Unity, Input.mouseScrollDelta is read-only and comes from the hardware
                    // each frame. Here the wheel value is written straight into it.
                    if (m.Value.StartsWith("wheel:")) Input.mouseScrollDelta = new Vector2(0f, float.Parse(value, CultureInfo.InvariantCulture));
                    else MoveTo(value);
                }
                foreach (Drag d in m_Drags) Step(d, frame);
            }

            private static GameObject MoveTo(string target)
            {
                string[] xy = target.Split(',');
                float x = 0f, y = 0f;
                bool point = xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y);
                GameObject go = point ? null : Find(target);
                // In Unity, Input.mousePosition is read-only. Here the pointer is moved by
                // assigning it, either to the given screen point or to the target object's world
                // position.
                if (point) Input.mousePosition = new Vector3(x, y, 0f);
                else if (go != null) Input.mousePosition = go.transform.position;
                else Debug.LogWarning("--mouse: nothing at " + target);
                // Unity's EventSystem has no static Hovered member; in Unity, hover state comes
                // from raycasts made by input modules. Here the hovered object is set directly,
                // and it is set to null when the target was a screen point.
                EventSystem.Hovered = go;
                return go;
            }

            private static void Step(Drag d, int frame)
            {
                KeyCode key = d.Button == PointerEventData.InputButton.Middle ? KeyCode.Mouse2 : KeyCode.Mouse0;
                if (frame == d.From)
                {
                    GameObject source = MoveTo(d.Source);
                    d.Handler = source != null ? ExecuteEvents.GetEventHandler<IDragHandler>(source) : null;
                    if (d.Handler == null) { Debug.LogWarning("--drag: nothing to drag at " + d.Source); return; }
                    Vector2 start = Input.mousePosition, end = start;
                    string[] dxy = d.Target.Split(',');
                    if (dxy.Length == 2) end = start + new Vector2(float.Parse(dxy[0], CultureInfo.InvariantCulture), float.Parse(dxy[1], CultureInfo.InvariantCulture));
                    else if ((d.Drop = Find(d.Target)) != null) end = d.Drop.transform.position;
                    d.Step = (end - start) / Math.Max(1, d.To - d.From);
                    d.Data = new PointerEventData(EventSystem.current) { button = d.Button, position = start, pressPosition = start, pointerDrag = d.Handler, dragging = true };
                    d.Data.pointerPressRaycast = new RaycastResult { gameObject = source };
                    // Unity's Input class has no Press or Release method, because key and button
                    // state come only from the device. Here the drag button is held down by
                    // calling Press, and it stays held until Release at the drag's last frame.
                    Input.Press(key);
                    ExecuteEvents.Execute(d.Handler, d.Data, ExecuteEvents.beginDragHandler);
                }
                if (d.Handler == null || frame <= d.From || frame > d.To) return;
                d.Data.delta = d.Step;
                d.Data.position += d.Step;
                // Unity has no way to feed a drag position back into Input.mousePosition. Here it
                // is overwritten on each drag step so that code reading the mouse sees the same
                // position as the drag events.
                Input.mousePosition = d.Data.position;
                ExecuteEvents.Execute(d.Handler, d.Data, ExecuteEvents.dragHandler);
                if (frame < d.To) return;
                EventSystem.Hovered = d.Drop;
                d.Data.pointerCurrentRaycast = new RaycastResult { gameObject = d.Drop };
                d.Data.dragging = false;
                ExecuteEvents.Execute(d.Handler, d.Data, ExecuteEvents.endDragHandler);
                Input.Release(key);
            }

            /// <summary>"--click A/B@F": a click on the control at that path (for controls whose caption is not unique); false when there is none.</summary>
            public static bool Click(string path)
            {
                GameObject go = Find(path);
                Selectable s = go != null ? go.GetComponentInChildren<Selectable>() : null;
                if (s == null) return false;
                var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, pointerPress = s.gameObject, clickCount = 1 };
                ExecuteEvents.Execute(s.gameObject, data, ExecuteEvents.pointerDownHandler);
                ExecuteEvents.Execute(s.gameObject, data, ExecuteEvents.pointerUpHandler);
                ExecuteEvents.Execute(s.gameObject, data, ExecuteEvents.pointerClickHandler);
                return true;
            }

            /// <summary>"--type PATH=TEXT@F" into a uGUI or TMP input field at that path; false when there is none (then an IMGUI label is meant).</summary>
            public static bool Type(string path, string text)
            {
                GameObject go = Find(path);
                InputField field = go != null ? go.GetComponentInChildren<InputField>() : null;
                TMPro.TMP_InputField tmp = go != null ? go.GetComponentInChildren<TMPro.TMP_InputField>() : null;
                if (field != null) { field.text = text; field.onEndEdit.Invoke(text); }
                else if (tmp != null) { tmp.text = text; tmp.onEndEdit.Invoke(text); }
                return field != null || tmp != null;
            }

            /// <summary>The first active object whose name is PATH's last part, with the other parts among its ancestors in order.</summary>
            private static GameObject Find(string path)
            {
                string[] parts = path.Split('/');
                foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(typeof(Transform)))
                {
                    var t = (Transform)o;
                    if (t.name != parts[parts.Length - 1]) continue;
                    int i = parts.Length - 2;
                    for (Transform p = t.parent; p != null && i >= 0; p = p.parent) if (p.name == parts[i]) i--;
                    if (i < 0) return t.gameObject;
                }
                return null;
            }
        }

        /// <summary>Holds the keys of "--press Ctrl+Shift+F11@5" for one frame.</summary>
        private sealed class Keys
        {
            private readonly List<KeyCode> m_Held = new List<KeyCode>();
            public void Update(int frame, List<KeyValuePair<int, string>> presses)
            {
                // Unity's Input has no Release method. Here every key pressed on the previous
                // frame is let go first, so a single press lasts exactly one frame unless a range
                // keeps pressing it again.
                foreach (KeyCode k in m_Held) Input.Release(k);
                m_Held.Clear();
                foreach (var p in presses.Where(p => p.Key == frame || p.Key < 0 && Held(p.Key, frame)))
                    foreach (string part in p.Value.Split('+'))
                    {
                        KeyCode k = Parse(part.Trim());
                        Input.Press(k);
                        m_Held.Add(k);
                    }
            }
            /// <summary>A range "F-G" is stored as -(F * 100000 + G).</summary>
            private static bool Held(int key, int frame) { int from = -key / 100000, to = -key % 100000; return frame >= from && frame <= to; }

            private static KeyCode Parse(string name)
            {
                switch (name.ToLowerInvariant())
                {
                    case "ctrl": case "control": return KeyCode.LeftControl;
                    case "shift": return KeyCode.LeftShift;
                    case "alt": return KeyCode.LeftAlt;
                    case "mouse0": case "click": return KeyCode.Mouse0;
                }
                if (name.Length == 1 && char.IsDigit(name[0])) return KeyCode.Alpha0 + (name[0] - '0');
                return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
            }
        }
    }
}
