using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using IDK;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AlroTec
{
    /// <summary>
    /// The ability save and edit session. BeginEdit starts a session before the editor opens an
    /// ability (or a new one); Attach gives each editor a name field and the "AbilitySaveButton".
    /// A save checks the canvas, builds the graph, scans its dependencies over several frames,
    /// writes &lt;id&gt;.ability with the manifest embedded plus the readable .dependencies.txt, and
    /// registers the result in the ability library. Busy holds for the whole save.
    /// </summary>
    internal static class AbilitySaving
    {
        internal const string ButtonName = "AbilitySaveButton";
        internal const string NameFieldName = "AbilitySaveName";

        /// <summary>
        /// The library graph being edited (null for a new ability until its first save), its id
        /// (0 = none yet), the file it was saved to and the name shown in the field.
        /// </summary>
        static NodeScene _original;
        static int _id;
        static string _path;
        static string _name = "";
        /// <summary>
        /// Bumped by every session start. A save from an older session, or one whose editor is
        /// gone, is cancelled instead of written.
        /// </summary>
        static int _session;
        /// <summary>A structural fault of the opened graph blocks saving; missing nodes alone do not.</summary>
        static string _fault;
        static bool _missing;
        static AbilitySaveView _view;
        static MethodInfo _addAbility;

        internal static bool Busy { get; private set; }

        /// <summary>
        /// Shows a message on screen for a few seconds and logs it. Chinese or English text is
        /// translated for the current language.
        /// </summary>
        internal static void Notice(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogInfo("(Ability save) " + message);
            AbilityNoticeHost.Ensure().Show(UiText.Display(message, LabText.English));
        }

        /// <summary>
        /// Called before the editor opens a library ability, or with null for a new one. The
        /// viewport forgets the previous session here, before the new editor attaches.
        /// </summary>
        internal static void BeginEdit(NodeScene scene)
        {
            AcGraphViewport.BeginEdit();
            Open(scene);
        }

        static void Open(NodeScene scene)
        {
            _session++;
            _original = scene;
            _id = scene != null ? scene.id : 0;
            _path = null;
            if (scene != null)
            {
                try { _path = Main.GetPath(scene); }
                catch (Exception error) { Notice("技能保存路径无效" + "：" + error.Message); }
            }
            _name = scene != null ? scene.sceneName ?? "" : UnusedName("New ability");
            _fault = null;
            _missing = false;
            SkillDependencies.Opened(scene, _path);
            if (_view != null) _view.Show(_name, true);
        }

        /// <summary>
        /// The editor's load check reports here. A fault blocks the save button; missing-node
        /// placeholders only add a reminder after saving, since their original text is written back.
        /// </summary>
        internal static void RefreshProtection(GraphIntegrity g)
        {
            if (g == null || (_original != null && g.gameObject != _original.gameObject)) return;
            _fault = string.IsNullOrEmpty(g.Fault) ? null : g.Fault;
            _missing = g.Incomplete && _fault == null;
            if (_view != null) _view.Show(null, _fault == null);
        }

        /// <summary>
        /// Runs after NodeManager.Awake. An editor that opens a graph no session was begun for
        /// (no selector step) starts its own session from it, keeping the viewport as it is; an
        /// editor reopened within a session keeps that session.
        /// </summary>
        internal static void Attach(NodeManager manager)
        {
            if (manager == null) return;
            try
            {
                NodeScene current = StreamedSceneManager.currentscene;
                if (_session == 0 || (current != null && current != _original && current.id != _id)) Open(current);
                _view = AbilitySaveView.Build(manager);
                _view.Show(_name, _fault == null);
            }
            catch (Exception error) { Notice("保存窗口尚未初始化，请重新打开保存窗口" + "：" + error.Message); }
        }

        internal static void Request(AbilitySaveView view)
        {
            if (Busy) { Notice("正在保存，请稍候……"); return; }
            AbilityNoticeHost.Ensure().StartCoroutine(Save(view));
        }

        sealed class Target
        {
            internal int Id;
            internal string Name;
            internal string PreviousPath;
            internal NodeScene Replaces;
            internal float Zoom;
        }

        /// <summary>
        /// C# allows no yield inside a try with catch, so every step that can throw runs in a
        /// helper that returns an error text, and only the scan is stepped here.
        /// </summary>
        static IEnumerator Save(AbilitySaveView view)
        {
            Busy = true;
            NodeScene built = null;
            int session = _session;
            NodeManager manager = view != null ? view.Manager : null;
            try
            {
                Notice("正在保存……");
                Target target;
                string error = Prepare(view, manager, out target);
                SavedNodeScene saved = null;
                if (error == null) error = Build(manager, target, out built, out saved);
                if (error != null) { Notice(error); Notice("保存已取消"); yield break; }

                SkillDependencyManifest previous = SkillDependencies.Previous(target.Id);
                if (previous == null && !string.IsNullOrEmpty(target.PreviousPath))
                {
                    try { previous = SkillDependencyScanner.LoadPrevious(target.PreviousPath); }
                    catch (Exception e) { Notice("技能将正常保存；旧依赖清单读取失败：" + e.Message); }
                }
                SkillDependencyManifest manifest = null;
                IEnumerator scan = SkillDependencyScanner.Build(saved, previous, value => manifest = value);
                while (true)
                {
                    bool next;
                    try { next = scan.MoveNext(); }
                    catch (Exception e) { Notice("技能将正常保存；依赖清单未生成：" + e.Message); manifest = null; break; }
                    if (!next) break;
                    yield return scan.Current;
                    if (session != _session || manager == null) break;
                }
                (scan as IDisposable)?.Dispose();
                if (session != _session || manager == null) { Notice("编辑器已切换，已取消保存"); yield break; }

                string path;
                error = Write(saved, manifest, out path);
                if (error != null) { Notice("保存失败：" + error); yield break; }
                Finish(saved, manifest, built, target, path);
            }
            finally
            {
                Discard(built);
                Busy = false;
            }
        }

        /// <summary>
        /// Destroys the graph built for the save. Editor nodes that were pointed at its nodes are
        /// pointed back at the nodes of the scene being edited, as the preview cleanup does.
        /// </summary>
        static void Discard(NodeScene built)
        {
            if (built == null) return;
            var current = new Dictionary<Node, SavedNode>();
            NodeScene edited = StreamedSceneManager.currentscene;
            if (edited != null && edited.everyNode != null)
                foreach (SavedNode node in edited.everyNode)
                    if (node != null && node.corispondingNode != null) current[node.corispondingNode] = node;
            if (built.everyNode != null)
                foreach (SavedNode node in built.everyNode)
                {
                    if (node == null) continue;
                    Node view = node.corispondingNode;
                    if (view != null && view.corispondingNode == node)
                    {
                        SavedNode back;
                        current.TryGetValue(view, out back);
                        view.corispondingNode = back;
                    }
                    SavedNodeSceneStorer.SavedNodes.Remove(node);
                }
            UnityEngine.Object.Destroy(built.gameObject);
        }

        /// <summary>
        /// Everything that can refuse the save before anything is built: the window, the name, the
        /// graph's protection, every node view, the canvas zoom, the editor check and the target
        /// file (overwrite by id, or by name for a new ability).
        /// </summary>
        static string Prepare(AbilitySaveView view, NodeManager manager, out Target target)
        {
            target = null;
            if (manager == null) return "没有找到技能画布";
            if (view == null || view.NameField == null) return "保存窗口尚未初始化，请重新打开保存窗口";
            string name = (view.NameField.text ?? "").Trim();
            if (name.Length == 0 || name.Length > 64 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return "请先填写有效的技能名称";
            if (_fault != null) return "原图结构不完整，已取消保存以保护原文件：" + _fault;
            string views = CheckViews();
            if (views != null) return views;
            var result = new Target { Name = name, Id = _id, PreviousPath = _path, Replaces = _original };
            try
            {
                // Throws, cancelling the save, while the canvas has not finished restoring.
                result.Zoom = AcGraphViewport.CaptureZoom(manager);
                GraphIntegrity.RequireEditorSave(StreamedSceneManager.currentscene);
            }
            catch (Exception error) { return error.Message; }
            List<NodeScene> named = Named(name, _id);
            if (_id != 0)
            {
                if (named.Count > 0) return "技能库已有同名技能";
            }
            else if (named.Count > 1) return "该名称目录中有多份技能文件，无法确定覆盖目标";
            else if (named.Count == 1)
            {
                // A new ability saved under a library name replaces that ability, keeping its id.
                result.Replaces = named[0];
                result.Id = named[0].id;
                try { result.PreviousPath = Main.GetPath(named[0]); }
                catch { return "技能保存路径无效"; }
            }
            else result.Id = NewId();
            // The file being overwritten must carry the id it is overwritten under.
            if (!string.IsNullOrEmpty(result.PreviousPath) && File.Exists(result.PreviousPath) && FileId(result.PreviousPath) != result.Id)
                return "原技能文件无有效ID，已取消覆盖";
            target = result;
            return null;
        }

        /// <summary>
        /// Every node view must have its blueprint and, for each field, the row and control the
        /// builder reads: a dropdown with a real option, a resource button or an input.
        /// </summary>
        static string CheckViews()
        {
            foreach (Node node in UnityEngine.Object.FindObjectsOfType<Node>())
            {
                if (node == null) continue;
                if (node.blueprint == null) return "技能包含未初始化的节点，已取消保存";
                if (node.blueprint.fields == null || node.blueprint.fields.Count == 0) continue;
                Transform rows = node.transform.Find("Fields");
                foreach (NodeBlueprint.Field field in node.blueprint.fields)
                {
                    Transform row = null;
                    if (rows != null) foreach (Transform child in rows) if (child.gameObject.name == field.name) { row = child; break; }
                    if (row == null) return "节点字段不存在：" + field.name;
                    if (field.isDropdown)
                    {
                        TMP_Dropdown dropdown = row.GetComponentInChildren<TMP_Dropdown>(true);
                        if (dropdown == null) return "节点下拉控件不存在：" + field.name;
                        if (dropdown.options == null || dropdown.value < 0 || dropdown.value >= dropdown.options.Count) return "节点下拉选项无效：" + field.name;
                        if (dropdown.options[dropdown.value].text == "Option A") return "字段“" + field.name + "”仍是错误占位文字 Option A，请先恢复或重新填写";
                    }
                    else if (field.fieldType >= NodeBlueprint.Field.FieldType.Object && field.fieldType <= NodeBlueprint.Field.FieldType.Particle)
                    {
                        if (row.GetComponentInChildren<Button>(true) == null) return "节点资源选择控件不存在：" + field.name;
                    }
                    else if (row.GetComponentInChildren<Selectable>(true) == null) return "节点输入控件不存在：" + field.name;
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the graph from the editor, names it and serializes it. Links that leave the
        /// built graph, or nodes without a blueprint, refuse the save.
        /// </summary>
        static string Build(NodeManager manager, Target target, out NodeScene built, out SavedNodeScene saved)
        {
            built = null;
            saved = null;
            try
            {
                built = manager.BuildNodeScene();
                if (built == null || built.everyNode == null) return "没有找到技能画布";
                var members = new HashSet<SavedNode>(built.everyNode);
                foreach (SavedNode node in built.everyNode)
                {
                    if (node == null || node.blueprint == null || node.fields == null) return "技能包含未初始化的节点，已取消保存";
                    if (node.connections != null)
                        foreach (Node.Connection link in node.connections)
                            if (link != null && link.savedNode != null && !members.Contains(link.savedNode)) return "发现连到当前画布外的连接，已取消保存";
                }
                built.id = target.Id;
                built.sceneName = target.Name;
                built.zoom = target.Zoom;
                if (target.Replaces != null)
                {
                    built.sceneDescription = target.Replaces.sceneDescription;
                    built.sceneImage = target.Replaces.sceneImage;
                }
                saved = SavedNodeScene.Instance(built);
                return null;
            }
            catch (Exception error) { return error.Message; }
        }

        /// <summary>
        /// The JSON goes to a temp file that then replaces the ability file (old copy kept as .bak),
        /// so a failed write leaves the previous file whole.
        /// </summary>
        static string Write(SavedNodeScene saved, SkillDependencyManifest manifest, out string path)
        {
            path = null;
            try
            {
                path = Main.GetPath(saved);
                if (string.IsNullOrEmpty(path) || Path.GetFileName(Path.GetFullPath(path)).Length == 0) return "技能保存路径无效";
            }
            catch { return "技能保存路径无效"; }
            try
            {
                string json = JsonConvert.SerializeObject(saved);
                if (manifest != null) json = SkillDependencyData.Embed(json, manifest);
                string folder = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllText(temp, json, new UTF8Encoding(false));
                    if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
                    else File.Move(temp, path);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
                return null;
            }
            catch (Exception error) { return error.Message; }
        }

        /// <summary>
        /// After the file is written: the readable list, the old file of a moved ability, the
        /// parse cache, the library entry and the dependency window. A failure here is only
        /// reported, as the ability itself is saved.
        /// </summary>
        static void Finish(SavedNodeScene saved, SkillDependencyManifest manifest, NodeScene built, Target target, string path)
        {
            if (manifest != null)
            {
                try { SkillDependencyData.WriteText(path, manifest); }
                catch (Exception error) { Notice("技能和内嵌依赖已保存；可读依赖说明未写入：" + error.Message); }
            }
            string previous = target.PreviousPath;
            if (!string.IsNullOrEmpty(previous) && !SamePath(previous, path) && File.Exists(previous))
            {
                // The old file carries the same id, so it is renamed out of the *.ability search.
                try
                {
                    string archive = previous + ".archived";
                    if (File.Exists(archive)) archive = previous + "." + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".archived";
                    File.Move(previous, archive);
                }
                catch (Exception error) { Notice("新名称已保存，但旧文件未能归档：" + error.Message); }
            }
            AbilityRefresher.InvalidateSaved(previous, path);
            NodeScene final = Register(saved, target);
            bool opened = _id != target.Id;
            _original = final ?? target.Replaces;
            _id = target.Id;
            _path = path;
            _name = target.Name;
            try
            {
                // A first save gives the session its id, so the dependency window is moved to it.
                if (opened) SkillDependencies.Opened(built, path);
                SkillDependencies.Saved(manifest, path);
            }
            catch (Exception error) { Notice("技能已保存；依赖面板刷新失败：" + error.Message); }
            Notice("已保存：" + target.Name);
            if (_missing) Notice("缺失节点的原参数已保留；补齐依赖后请关闭并重新打开技能。");
        }

        /// <summary>
        /// Loads the saved form as a library graph and registers it in place of the graph it
        /// replaces, at that graph's position in the list. Returns null when registration failed.
        /// </summary>
        static NodeScene Register(SavedNodeScene saved, Target target)
        {
            NodeScene final;
            try
            {
                final = saved.SavedNodeSceneToNodeScene();
                if (final == null) throw new InvalidDataException("no graph");
                final.isFinal = true;
                UnityEngine.Object.DontDestroyOnLoad(final.gameObject);
            }
            catch (Exception error)
            {
                Notice("文件已保存；技能库刷新失败，请重启游戏后使用");
                if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(Ability save) library reload failed: " + error);
                return null;
            }
            try
            {
                List<NodeScene> scenes = Main.nodeScenes;
                int slot = scenes != null ? scenes.FindIndex(s => s != null && (s == target.Replaces || s.id == target.Id)) : -1;
                if (scenes != null) scenes.RemoveAll(s => s != null && (s == target.Replaces || s.id == target.Id));
                string oldName = target.Replaces != null ? target.Replaces.sceneName : null;
                GameObject old;
                if (!string.IsNullOrEmpty(oldName) && oldName != target.Name && Main.abilites != null &&
                    Main.abilites.TryGetValue(oldName, out old) && Owns(old, target.Id))
                    Main.abilites.Remove(oldName);
                if (!AddAbility(final)) throw new MissingMethodException("Main.AddAbility");
                if (scenes != null)
                {
                    // The selector opens graphs by list index, so the new graph takes the old slot.
                    scenes.Remove(final);
                    if (slot >= 0 && slot <= scenes.Count) scenes.Insert(slot, final);
                    else scenes.Add(final);
                }
                if (Main.abilites == null || !Main.abilites.ContainsKey(target.Name)) throw new InvalidOperationException("not in Main.abilites");
                return final;
            }
            catch (Exception error)
            {
                Notice("原版技能注册未成功");
                if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(Ability save) registration failed: " + error);
                return final;
            }
        }

        /// <summary>
        /// The editor's AddAbility is called by reflection with the graph first and defaults for
        /// any further parameters, as its exact signature varies.
        /// </summary>
        static bool AddAbility(NodeScene scene)
        {
            if (_addAbility == null)
                foreach (MethodInfo m in typeof(Main).GetMethods(BindingFlags.Public | BindingFlags.Static))
                {
                    ParameterInfo[] p = m.GetParameters();
                    if (m.Name == "AddAbility" && p.Length >= 1 && p[0].ParameterType.IsAssignableFrom(typeof(NodeScene))) { _addAbility = m; break; }
                }
            if (_addAbility == null) return false;
            ParameterInfo[] parameters = _addAbility.GetParameters();
            var args = new object[parameters.Length];
            args[0] = scene;
            for (int i = 1; i < args.Length; i++)
                args[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue
                    : parameters[i].ParameterType.IsValueType ? Activator.CreateInstance(parameters[i].ParameterType) : null;
            _addAbility.Invoke(null, args);
            return true;
        }

        static bool Owns(GameObject ability, int id)
        {
            NodeRunner runner = ability != null ? ability.GetComponent<NodeRunner>() : null;
            return runner != null && runner.nodeScene != null && runner.nodeScene.id == id;
        }

        /// <summary>Library graphs, other than ability id, that use this name.</summary>
        static List<NodeScene> Named(string name, int id)
        {
            var result = new List<NodeScene>();
            if (Main.nodeScenes != null)
                foreach (NodeScene scene in Main.nodeScenes)
                    if (scene != null && scene.sceneName == name && (id == 0 || scene.id != id) && !result.Exists(s => s.id == scene.id)) result.Add(scene);
            GameObject ability;
            if (result.Count == 0 && Main.abilites != null && Main.abilites.TryGetValue(name, out ability) && ability != null && !Owns(ability, id))
            {
                NodeRunner runner = ability.GetComponent<NodeRunner>();
                if (runner != null && runner.nodeScene != null) result.Add(runner.nodeScene);
            }
            return result;
        }

        static string UnusedName(string stem)
        {
            for (int i = 1; ; i++)
            {
                string name = stem + " " + i;
                if (Named(name, 0).Count == 0 && (Main.abilites == null || !Main.abilites.ContainsKey(name))) return name;
            }
        }

        /// <summary>A nine-digit id that no library graph and no ability file uses yet.</summary>
        static int NewId()
        {
            var random = new System.Random();
            while (true)
            {
                int id = random.Next(100000000, 1000000000);
                if (Main.nodeScenes != null && Main.nodeScenes.Exists(s => s != null && s.id == id)) continue;
                try { if (File.Exists(Main.GetPath(new SavedNodeScene { id = id }))) continue; }
                catch { }
                return id;
            }
        }

        /// <summary>The "id" of an ability file, or 0 when it cannot be read.</summary>
        static int FileId(string path)
        {
            try
            {
                JToken id = JObject.Parse(File.ReadAllText(path))["id"];
                return id != null && id.Type == JTokenType.Integer ? (int)id : 0;
            }
            catch { return 0; }
        }

        static bool SamePath(string a, string b)
        {
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }
    }

    /// <summary>
    /// The save controls of one editor: a name field and the "AbilitySaveButton" on their own
    /// canvas under the NodeManager, so they go away with the editor scene. An existing button of
    /// that name in the editor scene is taken over instead of adding a second one.
    /// </summary>
    internal sealed class AbilitySaveView : MonoBehaviour
    {
        internal NodeManager Manager;
        internal InputField NameField;
        Button _button;
        Text _caption;
        static Font _font;

        internal static AbilitySaveView Build(NodeManager manager)
        {
            AbilitySaveView view = manager.GetComponent<AbilitySaveView>();
            if (view == null) view = manager.gameObject.AddComponent<AbilitySaveView>();
            view.Manager = manager;
            if (view.NameField != null && view._button != null) return view;
            var canvasObject = new GameObject("AlroTec ability save", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            canvasObject.transform.SetParent(manager.transform, false);
            Canvas canvas = canvasObject.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            canvas.sortingOrder = 500;
            Stretch(canvasObject.GetComponent<RectTransform>());

            GameObject field = Box(canvasObject.transform, AbilitySaving.NameFieldName, new Vector2(-300f, -12f), new Vector2(220f, 30f), new Color(0.1f, 0.1f, 0.12f, 0.9f));
            view.NameField = field.AddComponent<InputField>();
            view.NameField.textComponent = Label(field.transform, "Text", TextAnchor.MiddleLeft);
            view.NameField.characterLimit = 64;

            GameObject button = null;
            foreach (GameObject root in manager.gameObject.scene.GetRootGameObjects())
                foreach (Button candidate in root.GetComponentsInChildren<Button>(true))
                    if (candidate.gameObject.name == AbilitySaving.ButtonName) { button = candidate.gameObject; break; }
            if (button == null)
            {
                button = Box(canvasObject.transform, AbilitySaving.ButtonName, new Vector2(-12f, -12f), new Vector2(150f, 30f), new Color(0.2f, 0.45f, 0.25f, 0.95f));
                button.AddComponent<Button>().targetGraphic = button.GetComponent<Image>();
                Label(button.transform, "Text", TextAnchor.MiddleCenter);
            }
            view._button = button.GetComponent<Button>();
            // A fresh event replaces the editor's own handlers, so one click saves exactly once.
            view._button.onClick = new Button.ButtonClickedEvent();
            view._button.onClick.AddListener(view.Click);
            view._caption = button.GetComponentInChildren<Text>(true);
            return view;
        }

        internal void Show(string name, bool allowed)
        {
            if (name != null && NameField != null) NameField.text = name;
            if (_button != null) _button.interactable = allowed;
            if (_caption != null) _caption.text = allowed ? "Save ability" : "Saving disabled";
        }

        void Click() { AbilitySaving.Request(this); }

        static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        /// <summary>A box anchored to the top right corner, with its right edge at x.</summary>
        static GameObject Box(Transform parent, string name, Vector2 position, Vector2 size, Color color)
        {
            var box = new GameObject(name, typeof(RectTransform), typeof(Image));
            box.transform.SetParent(parent, false);
            RectTransform rect = box.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            box.GetComponent<Image>().color = color;
            return box;
        }

        static Text Label(Transform parent, string name, TextAnchor anchor)
        {
            var label = new GameObject(name, typeof(RectTransform), typeof(Text));
            label.transform.SetParent(parent, false);
            Stretch(label.GetComponent<RectTransform>());
            Text text = label.GetComponent<Text>();
            if (_font == null) _font = Font.CreateDynamicFontFromOSFont(new[] { "Arial", "Microsoft YaHei", "SimHei", "Noto Sans CJK SC" }, 16);
            text.font = _font;
            text.fontSize = 16;
            text.alignment = anchor;
            text.color = Color.white;
            return text;
        }
    }

    /// <summary>
    /// Survives scene loads: draws the current notices at the top of the screen for five seconds
    /// of real time each and runs the save coroutine, so a save is not cut off with the editor.
    /// </summary>
    internal sealed class AbilityNoticeHost : MonoBehaviour
    {
        const float Seconds = 5f;
        const int MaxLines = 4;
        static AbilityNoticeHost _instance;
        readonly List<KeyValuePair<string, float>> _lines = new List<KeyValuePair<string, float>>();
        GUIStyle _style;

        internal static AbilityNoticeHost Ensure()
        {
            if (_instance != null) return _instance;
            var root = new GameObject("AlroTec ability notices");
            DontDestroyOnLoad(root);
            return _instance = root.AddComponent<AbilityNoticeHost>();
        }

        /// <summary>A repeated message moves to the bottom with a fresh time instead of doubling.</summary>
        internal void Show(string text)
        {
            _lines.RemoveAll(line => line.Key == text);
            _lines.Add(new KeyValuePair<string, float>(text, Time.realtimeSinceStartup + Seconds));
            if (_lines.Count > MaxLines) _lines.RemoveAt(0);
        }

        void OnGUI()
        {
            float now = Time.realtimeSinceStartup;
            _lines.RemoveAll(line => line.Value <= now);
            if (_lines.Count == 0) return;
            if (_style == null) _style = new GUIStyle(GUI.skin.box) { wordWrap = true, fontSize = 16, alignment = TextAnchor.MiddleCenter };
            GUI.depth = -1000;
            float width = Mathf.Min(760f, Screen.width - 40f), y = 48f;
            foreach (KeyValuePair<string, float> line in _lines)
            {
                float height = Mathf.Max(30f, _style.CalcHeight(new GUIContent(line.Key), width));
                GUI.Box(new Rect((Screen.width - width) * 0.5f, y, width, height), line.Key, _style);
                y += height + 4f;
            }
        }

        void OnDestroy() { if (_instance == this) _instance = null; }
    }
}
