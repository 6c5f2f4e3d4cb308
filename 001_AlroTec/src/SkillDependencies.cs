/*
 * Defines the dependency manifest kept with a saved ability, and a singleton window in the
 * AbilityCreator scene that shows it, opened and closed with Ctrl+Shift+F11. Opening the window
 * for a saved ability with no manifest queues a scan. The scan reads and parses the file on a
 * worker task, then steps the scanner in a coroutine and turns the manifest into searchable rows.
 * A generation counter stops stale scans whenever an ability is reopened, saved or re-checked.
 * While the window is shown, NodeManager movement is turned off and later put back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using IDK.Screen_Real_Estate.Editor_State;
using IDK.Screen_Real_Estate.Node_Specialized_Scripts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using IDKStart = IDK.NodeScripts.Start;
using IDKVariableGetter =
    IDK.Screen_Real_Estate.Editor_State.VariableGetter;
using IDKVariableSetter =
    IDK.Screen_Real_Estate.Editor_State.VariableSetter;
using Object = UnityEngine.Object;

namespace AlroTec;

internal sealed class SkillDependencyManifest
{
    public int Schema = 1;
    public int AbilityId;
    public string AbilityName = "";
    public string GraphStamp = "";
    public string CreatedUtc = "";
    public List<SkillDependencyUse> Uses = new List<SkillDependencyUse>();
    public List<string> Notes = new List<string>();
}

internal sealed class SkillDependencyUse
{
    public int Node;

    /// <summary>
    /// Identity joins four fields with newlines, so uses that match on all four count as the same
    /// dependency; JsonIgnore keeps it out of the JSON.
    /// </summary>
    [JsonIgnore]
    public string Identity => NodeKey + "\n" + Field + "\n" + Kind + "\n" + Resource;
    public int OwnerAbilityId;
    public string OwnerAbilityName = "";
    public int FieldIndex = -1;
    public string NodeKey = "";
    public string NodeName = "";
    public string Field = "";
    public string Kind = "";
    public string Resource = "";
    /// <summary>
    /// Apply treats "unknown" and "candidate" as provisional and "builtin" as the base game;
    /// providers of a candidate use are listed but not required.
    /// </summary>
    public string Evidence = "unknown";
    public string RequiredFile = "";
    public string FileRoot = "Plugins";
    public List<SkillDependencyMod> Providers = new List<SkillDependencyMod>();
}

internal sealed class SkillDependencyMod
{
    public string Guid = "";
    public string Name = "";
    public string Version = "";
    public string File = "";
}

internal sealed class SkillDependencies : MonoBehaviour
{
    /// <summary>
    /// Carries the parsed graph and any stored manifest from the worker task back to the coroutine.
    /// </summary>
    private sealed class InputData
    {
        internal SavedNodeScene Graph;
        internal SkillDependencyManifest Manifest;
    }

    sealed class Row
    {
        internal string Title;
        internal string Body;
        internal bool Issue;
    }

    static SkillDependencies _instance;
    SkillDependencyManifest _manifest;
    SkillDependencyManifest _imported;
    string _path;
    string _status = "";
    string _summary = "";
    string _search = "";
    Rect _window = new Rect(90f, 85f, 760f, 580f);
    Vector2 _scroll;
    Vector2 _summaryScroll;
    float _summaryHeight = 78f;
    bool _visible;
    bool _onlyIssues;
    bool _busy;
    bool _restoreMove;
    /// <summary>
    /// Set when the window opens without a manifest; Update starts the scan only when no scan is
    /// busy.
    /// </summary>
    bool _pendingScan;
    /// <summary>
    /// Bumped by Cancel and by each scan start; a running ReadAndScan quits as soon as its captured
    /// number no longer matches.
    /// </summary>
    int _generation;
    int _abilityId;
    /// <summary>
    /// _blocked is the NodeManager whose CanMove was turned off while the window is shown, and
    /// _restoreMove is its earlier value.
    /// </summary>
    NodeManager _blocked;
    Coroutine _routine;
    readonly List<Row> _rows = new List<Row>();
    readonly List<Row> _filtered = new List<Row>();
    GUIStyle _rowStyle;

    internal static SkillDependencies Ensure()
    {
        if (_instance != null)
            return _instance;
        var root = new GameObject("AlroTec Skill Dependencies");
        // The host object survives scene loads, so one instance serves every editor session.
        Object.DontDestroyOnLoad(root);
        return _instance = root.AddComponent<SkillDependencies>();
    }

    internal static void Opened(NodeScene scene, string path)
    {
        try
        {
            var self = Ensure();
            // Close and Cancel run first, so the previous ability's movement block and scan cannot
            // carry over; the scan itself waits until the window is opened.
            self.Close();
            self.Cancel();
            self._path = path;
            self._abilityId = scene != null ? scene.id : 0;
            self._manifest = self._imported = null;
            self._rows.Clear();
            self._filtered.Clear();
            self._summary = "";
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                self._status = "首次保存后自动生成依赖清单。";
            else
            {
                self._pendingScan = false;
                self._status = "按 Ctrl+Shift+F11 检查已保存技能的依赖。";
            }
        }
        catch (Exception error)
        {
            // Any failure is shown as a notice and never reaches the caller.
            AbilitySaving.Notice("依赖检查暂不可用：" + error.Message);
        }
    }

    internal static SkillDependencyManifest Previous(int id)
    {
        // A manifest is returned only for the ability currently open, and the scanned one is
        // preferred over the one read from the file.
        return _instance != null && _instance._abilityId == id ?
            (_instance._manifest ?? _instance._imported) : null;
    }

    internal static void Saved(SkillDependencyManifest manifest, string path)
    {
        if (_instance == null || manifest == null || _instance._abilityId !=
            manifest.AbilityId)
            return;
        // A running scan is cancelled so it cannot later overwrite the manifest that was just
        // saved.
        _instance.Cancel();
        _instance._path = path;
        _instance._imported = manifest;
        _instance.Apply(manifest);
        _instance._status = "依赖已随技能保存；旁边的 .dependencies.txt 可直接阅读。";
    }

    void Cancel()
    {
        _generation++;
        if (_routine != null)
            StopCoroutine(_routine);
        _routine = null;
        _busy = false;
        _pendingScan = false;
    }

    System.Collections.IEnumerator ReadAndScan(string path, int generation)
    {
        _busy = true;
        _status = "正在检查已保存技能……";
        // Only file reading and JSON parsing run on the worker task; the coroutine polls it once
        // per frame.
        Task<InputData> read = Task.Run(() =>
        {
            string text = File.ReadAllText(path);
            SavedNodeScene graph = JsonConvert.DeserializeObject<SavedNodeScene>(text);
            return new InputData
            {
                Graph = graph,
                Manifest = SkillDependencyScanner.Read(text, graph)
            };
        });
        while (!read.IsCompleted)
            yield return null;
        if (generation != _generation)
            yield break;
        // Faulted and cancelled are tested before Result, because reading Result on a failed task
        // would throw.
        if (read.IsFaulted || read.IsCanceled || read.Result == null ||
            read.Result.Graph == null)
        {
            _busy = false;
            _status = "无法读取技能依赖；技能文件保持原样。";
            yield break;
        }
        _imported = read.Result.Manifest;
        SkillDependencyManifest built = null;
        // Build is stepped one MoveNext at a time, so a long scan spreads over frames; its final
        // manifest arrives through the callback.
        var scan = SkillDependencyScanner.Build(
            read.Result.Graph, _imported, value => built = value);
        while (true)
        {
            bool next;
            Exception error = null;
            // MoveNext is wrapped so a scanner exception ends the loop with a status message
            // instead of stopping the coroutine.
            try { next = scan.MoveNext(); }
            catch (Exception caught)
            {
                next = false;
                error = caught;
            }
            if (error != null)
            {
                _status = "依赖分析未完成：" + error.Message;
                break;
            }
            if (!next)
                break;
            yield return scan.Current;
            if (generation != _generation)
                break;
        }
        (scan as IDisposable)?.Dispose();
        // A cancelled scan leaves _busy and _routine alone, since Cancel or a newer scan has
        // already set them.
        if (generation != _generation)
            yield break;
        _busy = false;
        _routine = null;
        if (built != null)
        {
            Apply(built);
            _status = _imported != null ?
                "已检查保存的依赖。保存技能会自动更新清单。" :
                "旧技能依赖已补扫；保存技能后才写入文件。";
        }
    }

    void Apply(SkillDependencyManifest manifest)
    {
        _manifest = manifest;
        _rows.Clear();
        var owners = SkillResourceOrigins.Loaded();
        // Keyed by provider guid with ordinal order, so each mod appears once in a stable order; a
        // later use overwrites the line for the same guid.
        var loaded = new SortedDictionary<string, string>(
            StringComparer.Ordinal);
        int issueCount = 0;
        int provisionalCount = 0;
        foreach (var use in manifest.Uses)
        {
            string status;
            // If the status lookup fails, the row gets a placeholder status instead of aborting
            // the whole list.
            try { status = SkillDependencyScanner.Availability(use); }
            catch { status = "资源状态暂不可用"; }
            bool issue = status.Contains("缺失") || status.Contains("缺少") ||
                status.Contains("未注册");
            // Provisional rows are also flagged as issues, so the "only issues" filter keeps them.
            bool provisional = use.Evidence == "unknown" || use.Evidence == "candidate";
            var body = new StringBuilder(use.Kind + ": " + use.Resource + "\n" + status);
            if (!string.IsNullOrEmpty(use.RequiredFile))
                body.Append("\n文件：").Append(use.RequiredFile);
            if (use.Evidence == "builtin")
                body.Append("\n来源：游戏原版");
            else if (use.Providers.Count == 0)
                body.Append("\n来源待确认");
            foreach (var provider in use.Providers)
            {
                string live = SkillDependencyData.ModStatus(provider, owners);
                bool required = use.Evidence != "candidate";
                // Only required providers whose live status starts with the missing wording mark
                // the row; candidates never do.
                if (required && live.StartsWith("缺少", StringComparison.Ordinal))
                    issue = true;
                body.Append("\n").Append(required ? "需要：" : "候选：")
                    .Append(provider.Name).Append(" [").Append(provider.Guid)
                    .Append("] 制作版本 ").Append(provider.Version)
                    .Append(" / ").Append(provider.File).Append(" / ")
                    .Append(live);
                if (required)
                    loaded[provider.Guid] = provider.Name + " (" + provider.File +
                        ") " + provider.Version + " · " + live;
            }
            if (issue)
                issueCount++;
            if (provisional)
                provisionalCount++;
            _rows.Add(new Row
            {
                Title = "#" + use.Node + "  " + use.NodeName + " / " + use.Field,
                Body = body.ToString(),
                Issue = issue || provisional
            });
        }
        var headline = new StringBuilder();
        headline.Append(loaded.Count).Append(" 个已识别模组 · ").Append(issueCount)
            .Append(" 项缺失／未就绪 · ").Append(provisionalCount)
            .AppendLine(" 项来源待确认");
        foreach (var item in loaded)
            headline.AppendLine(item.Value);
        // Notes come after the uses and are always flagged, so the issue filter shows them.
        foreach (string note in manifest.Notes)
            _rows.Add(new Row { Title = "检查说明", Body = note, Issue = true });
        _summary = headline.ToString();
        // Allows 19 pixels per line with at least 78, the height of the summary box; six lines
        // give 114, so the summary scrolls.
        _summaryHeight = Mathf.Max(
            78,
            _summary.Split('\n').Length * 19);
        Filter();
    }

    void Filter()
    {
        // Scroll resets because the row positions change. A blank search matches every row;
        // otherwise the raw text or the displayed body must contain it, ignoring case.
        _filtered.Clear();
        _scroll = Vector2.zero;
        foreach (var row in _rows)
        {
            if (_onlyIssues && !row.Issue)
                continue;
            if (!string.IsNullOrWhiteSpace(_search) &&
                (row.Title + "\n" + row.Body).IndexOf(
                    _search, StringComparison.OrdinalIgnoreCase) < 0 &&
                UiText.Display(row.Body).IndexOf(
                    _search, StringComparison.OrdinalIgnoreCase) < 0)
                continue;
            _filtered.Add(row);
        }
    }

    void OnDisable() { Close(); Cancel(); }

    static bool Active()
    {
        var scene = SceneManager.GetActiveScene();
        // The window works only in a loaded AbilityCreator scene with no editor performance work
        // pending.
        return scene.IsValid() && scene.isLoaded &&
            scene.name == "AbilityCreator" && !EditorScenePerformance.Pending;
    }

    void Update()
    {
        // Leaving the editor closes the window and stops any scan.
        if (!Active())
        {
            if (_visible)
                Close();
            if (_busy)
                Cancel();
            return;
        }
        if (Input.GetKeyDown(KeyCode.F11) &&
            (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) &&
            (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)))
        {
            if (_visible)
                Close();
            else
            {
                _visible = true;
                // A scan is queued only if nothing is loaded yet and the saved file still exists.
                if (_manifest == null && !_busy && !string.IsNullOrEmpty(_path) &&
                    File.Exists(_path))
                    _pendingScan = true;
            }
        }
        if (_visible && Input.GetKeyDown(KeyCode.Escape))
            Close();
        if (_pendingScan && !_busy)
        {
            _pendingScan = false;
            _routine = StartCoroutine(ReadAndScan(_path, ++_generation));
        }
        // Movement is turned off once per opening, and Close puts the saved value back.
        if (_visible && _blocked == null)
        {
            var manager = NodeManagerRef.Get();
            if (manager != null)
            {
                _blocked = manager;
                _restoreMove = manager.CanMove;
                manager.CanMove = false;
            }
        }
    }

    void Close()
    {
        _visible = false;
        if (_blocked != null)
            _blocked.CanMove = _restoreMove;
        _blocked = null;
    }

    void OnDestroy()
    {
        Close();
        Cancel();
        if (_instance == this)
            _instance = null;
    }

    void OnGUI()
    {
        if (!_visible || !Active())
            return;
        try { LabStyle.Build(); }
        catch { return; }
        if (!LabStyle.Ready)
            return;
        // Keeps the window between 300 and 800 wide and between 250 and 660 tall, inside screen
        // margins, then clamps its position on screen; on a 1280-wide screen the width is 800.
        _window.width = Mathf.Min(
            800, Mathf.Max(300, Screen.width - 32));
        _window.height = Mathf.Min(
            660, Mathf.Max(250, Screen.height - 48));
        _window.x = Mathf.Clamp(
            _window.x, 0f, Mathf.Max(0f, Screen.width - _window.width));
        _window.y = Mathf.Clamp(
            _window.y, 0f, Mathf.Max(0f, Screen.height - _window.height));
        _window = UiGUI.English.Window(31326, _window, Draw,
            "", LabStyle.Win);
    }

    void Draw(int id)
    {
        float w = _window.width - 28f;
        UiGUI.English.Label(new Rect(14f, 8f, w - 45f, 28f),
            "TORLELIN · 技能依赖 / " +
            (_manifest != null ? _manifest.AbilityName : ""), LabStyle.Title);
        if (UiGUI.English.Button(new Rect(_window.width - 42f, 8f, 28f, 26f), "×", LabStyle.Btn))
            Close();
        UiGUI.English.Label(new Rect(14f, 41f, w, 36f), _status, LabStyle.Small);
        // The caller's GUI.enabled is saved and restored, so turning off buttons here does not
        // affect later controls.
        bool allowed = GUI.enabled;
        GUI.enabled = !_busy && !AbilitySaving.Busy;
        // Re-checking is blocked while a scan or an ability save is in progress, and it needs the
        // saved file to exist.
        if (UiGUI.English.Button(new Rect(14f, 81f, 175f, 28f), "重新检查已保存技能", LabStyle.Btn) &&
            !string.IsNullOrEmpty(_path) && File.Exists(_path))
        {
            Cancel();
            _routine = StartCoroutine(ReadAndScan(_path, ++_generation));
        }
        GUI.enabled = _manifest != null;
        if (UiGUI.English.Button(new Rect(199f, 81f, 110f, 28f), "复制清单", LabStyle.Btn))
            GUIUtility.systemCopyBuffer = SkillDependencyData.Text(_manifest);
        GUI.enabled = allowed;
        string search = GUI.TextField(new Rect(319f, 81f, Mathf.Max(40f, w - 305f), 28f), _search, LabStyle.Field);
        bool onlyIssues = UiGUI.English.Toggle(new Rect(14f, 116f, 200f, 22f),
            _onlyIssues, "只看缺失／待确认", LabStyle.Toggle);
        // Rows are filtered again only when the search or toggle changes, because Filter also
        // resets the scroll.
        if (search != _search || onlyIssues != _onlyIssues)
        {
            _search = search;
            _onlyIssues = onlyIssues;
            Filter();
        }
        _summaryScroll = GUI.BeginScrollView(new Rect(14f, 141f, w,
            78f), _summaryScroll, new Rect(0f, 0f, w - 22f, _summaryHeight));
        UiGUI.English.Label(new Rect(0f, 0f, w - 22f, _summaryHeight),
            _summary, LabStyle.Small);
        GUI.EndScrollView();
        UiGUI.English.Label(new Rect(14f, 218f, w, 20f),
            "记录制作时版本；不自动下载或修改资源。保存后清单随 .ability 一起携带。",
            LabStyle.Small);
        // Rows have a fixed 164-pixel height, and only the visible ones are drawn. With scroll 500
        // and a 400-pixel view, start is 3 and end is 3+3+1=7, capped at the row count.
        const float rowHeight = 164f;
        var rect = new Rect(14f, 246f, w, Mathf.Max(30f,
            _window.height - 260f));
        _scroll = GUI.BeginScrollView(rect, _scroll,
            new Rect(0f, 0f, w - 20f, Mathf.Max(rect.height,
            _filtered.Count * rowHeight)));
        if (_rowStyle == null)
            _rowStyle = new GUIStyle(LabStyle.Small)
            { wordWrap = true };
        int start = Mathf.Max(0, (int)(_scroll.y / rowHeight));
        int end = Mathf.Min(_filtered.Count, start +
            Mathf.CeilToInt(rect.height / rowHeight) + 1);
        for (int i = start; i < end; i++)
        {
            var row = _filtered[i];
            float y = i * rowHeight;
            UiGUI.English.Box(new Rect(0f, y, w - 22f, 158f), "",
                LabStyle.Box);
            GUI.Label(new Rect(9f, y + 6f, w - 42f, 25f), row.Title,
                LabStyle.Header);
            UiGUI.English.Label(new Rect(9f, y + 34f, w - 42f, 120f),
                row.Body, _rowStyle);
        }
        GUI.EndScrollView();
        // Only the title strip is draggable, and it stops short of the close button.
        GUI.DragWindow(new Rect(0f, 0f, _window.width - 50f, 36f));
    }
}
