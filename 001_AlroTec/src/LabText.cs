/*
 * Serves a bilingual effect-lab interface and spawns particle-only previews of effect prefabs.
 * LabText keeps a stored language choice, turns Chinese interface strings into English from a
 * local table (falling back to the shared UiText tables), turns English loading-stage names into
 * Chinese, and picks category labels. LabParticlePreview clones a prefab under an inactive holder
 * and strips every component except transforms, particle systems and their renderers. It rebinds
 * mesh-based emitter shapes to the selected unit or to fixed meshes, then detaches, activates and
 * plays the clone. The component added to the clone keeps it on the target, destroys it once the
 * target is gone, and frees the meshes it baked.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AlroTec
{
  internal static class LabText
  {
    /// <summary>
    /// Holds the language choice under the key given here; English reads it and Switch flips it, so
    /// every lookup below depends on this one object.
    /// </summary>
    private static readonly EditorLanguagePreference Preference =
      new EditorLanguagePreference("EffectLab");
    /// <summary>
    /// The lambda reads English each time it runs, so text shown through Gui follows a language
    /// switch without rebuilding Gui.
    /// </summary>
    internal static readonly UiGUI Gui = new UiGUI(text => UiText.Display(text, English));
    /// <summary>
    /// Chinese category labels, read by Category with the same index as LabX.Tabs, so both must
    /// list the categories in the same order and count.
    /// </summary>
    private static readonly string[] Categories =
      { "特效", "粒子", "投射物", "爆炸", "武器" };
    /// <summary>
    /// Ordinal lookup is exact, so keys with leading spaces, trailing spaces or embedded newlines
    /// match only callers that pass the identical string. The initializer calls Add for each pair,
    /// so a repeated key would throw while the class initializes and break every member of LabText.
    /// </summary>
    private static readonly Dictionary<string, string> Words =
      new Dictionary<string, string>(StringComparer.Ordinal) {
      { "音频", "Audio" }, { "音频库", "Sound library" }, { "音频处理", "Sound editing" },
      { "随机变体", "Random variant" }, { "上一变体", "Previous" }, { "下一变体", "Next" },
      { "试听 / 重播", "Preview / Replay" }, { "停止试听", "Stop preview" },
      { "已停止试听。", "Preview stopped." }, { "源时长：", "Source duration: " },
      { "播放时长：", "Playback duration: " }, { "正在试听：", "Playing: " },
      { "音量 / 增益", "Volume / Gain" }, { "音高（0按1处理）", "Pitch (0 = 1)" },
      { "裁剪开始（秒）", "Trim start (s)" }, { "裁剪结束（0=末尾）", "Trim end (0 = full)" },
      { "播放倍速（联动音高）", "Speed (changes pitch)" }, { "复制节点参数", "Copy parameters" },
      { "生成 Play sound 节点", "Create Play sound node" },
      { "请先在音频库选择音效。", "Select a sound from the library first." },
      { "音频库尚未就绪，请稍后刷新。", "Sound library is not ready. Refresh later." },
      { "请输入有效的音频参数。", "Enter valid audio parameters." },
      { "音量/音高为0–3，倍速为0.1–3，裁剪时间不能为负。",
        "Volume/pitch: 0-3; speed: 0.1-3; trim times must be nonnegative." },
      { "裁剪结束必须晚于开始，0表示播到末尾。", "Trim end must follow start; 0 plays to the end." },
      { "请选择有音频片段的条目。", "Select a sound containing audio clips." },
      { "所选变体已失效，请刷新音频库。", "Selected variant is missing. Refresh the library." },
      { "裁剪为空或此音频不支持读取采样；可设0–0试听完整音频。",
        "Trim is empty or samples are unavailable. Set trim to 0-0 to preview the full sound." },
      { "该音频无法放大，已按音量1试听。", "Gain is unavailable; preview uses volume 1." },
      { "此音频不能显示波形，仍可试听。 ", "Waveform unavailable; audio preview remains available. " },
      { "正在读取波形概览……", "Reading waveform overview..." },
      { " 个音频 · 点击名称试听，处理页可调参数。", " sounds. Click to preview; edit parameters on the editing tab." },
      { "试听为2D，不受慢放影响；改参数后点击重播。节点仍在连接的物体位置播放，随机变体由游戏选择。",
        "2D preview ignores slow motion; replay after edits. Nodes play at connected objects and let the game choose variants." },
      { "节点参数已复制。", "Node parameters copied." }, { "请先打开 AC 技能画布。", "Open an AC skill graph first." },
      { "增强 Play sound 节点尚未就绪。", "Enhanced Play sound node is not ready." },
      { "已生成 Play sound 节点；请连接 GameObject 输入和执行箭头，再保存技能。",
        "Play sound node created. Connect GameObject and execution ports, then save the skill." },
      { "光波", "Beams" }, { "特效库", "Library" }, { "组件", "Inspect" }, { "画面", "Screen" },
      { "性能", "Perf" }, { "调色", "Color" }, { "紧凑", "Compact" }, { "宽面板", "Wide" },
      { "关闭 F9", "Close F9" }, { "泛光 · 默认", "Bloom: default" }, { "泛光 · 开启", "Bloom: on" },
      { "泛光 · 关闭", "Bloom: off" }, { "恢复默认", "Reset" }, { "独立预览房间", "Preview room" },
      { "播放", "Play" }, { "暂停", "Pause" }, { "已暂停", "Paused" },
      { "速度 ", "Speed " }, { "播放速度 ", "Speed " },
      { "单步", "Step" }, { "重播特效", "Replay" }, { "清空预览", "Clear" },
      { "  ·  右键拖动面板滚动  ·  拖动标题移动窗口",
        "  |  Right-drag to scroll  |  Drag title to move" },
      { "正在分批准备素材，可继续操作：", "Loading in batches; controls remain available: " },
      { "搜索全部5类", "Search all" }, { "件", " parts" }, { "只看主特效", "Roots only" },
      { "展开部件", "Show parts" }, { "全展开", "Expand all" }, { "全收起", "Collapse" },
      { "刷新列表", "Refresh" }, { "素材目录", "Catalog" }, { "收藏夹", "Favorites" },
      { "收藏", "Save" }, { "已收藏", "Saved" }, { "搜索收藏", "Search saved" },
      { "备注", "Note" }, { "移除", "Remove" },
      { "AAC斩击", "TORLELIN Slash" }, { "备注（未保存）", "Note (unsaved)" },
      { "保存备注", "Save note" }, { "重新读取", "Reload file" },
      { "放弃备注并重读", "Discard note / reload" }, { "复制文件路径", "Copy file path" },
      { "刷新素材", "Refresh assets" }, { "收藏文件已读取。", "Favorites file loaded." },
      { "收藏文件读取失败，原文件未改动：", "Cannot read favorites; original file unchanged: " },
      { "收藏保存失败，原文件未改动：", "Cannot save favorites; original file unchanged: " },
      { "收藏文件不可写，请修复后重新读取。", "Favorites are read-only; fix the file and reload it." },
      { "备注已保存。", "Note saved." }, { "已移出收藏夹。", "Removed from favorites." },
      { "已在收藏夹中，可在下方编辑备注。", "Already saved. Edit the note below." },
      { "已收藏，可在下方编辑备注。", "Favorite saved. Edit the note below." },
      { "该资源身份重复，仅可临时预览，不能可靠地收藏和分享。",
        "This resource has an ambiguous identity; it supports temporary preview only." },
      { "资源尚未就绪或缺失；条目会保留，请刷新素材或检查所需模组。",
        "Resource is loading or missing. Favorite kept; refresh assets or check required mods." },
      { "暂无匹配收藏。可在素材目录中点击“收藏”，搜索也支持备注。",
        "No matching favorites. Save entries from the Catalog; search also matches notes." },
      { "点击名称直接预览；收藏夹不分大类。", "Click a name to preview. All types share one list." },
      { "切换条目或关闭 F9 时也会保存备注。", "Notes also save when switching entries or closing F9." },
      { "分享 favorites.json；对方需安装相同资源模组。替换文件后点击“重新读取”。",
        "Share favorites.json; recipients need the same resource mods. Replace the file, then click Reload file." },
      { "预览失败：", "Preview failed: " }, { "自动预览", "Auto preview" }, { "应用到兵种", "Apply to unit" },
      { "只播粒子", "Particles only" }, { "目标：", "Target: " }, { "未选择兵种", "No unit selected" },
      { "红方", "Red" }, { "蓝方", "Blue" }, { "刷新兵种", "Refresh units" },
      { "兵种预览需要进入 AC 编辑器测试场。", "Unit previews require the AC editor test scene." },
      { "先在 AC 测试场召唤兵种，再刷新并选择目标。目标失效后不会自动换人。",
        "Spawn units in the AC test scene, then refresh and select a target. Lost targets are never replaced automatically." },
      { "状态会真实应用到测试兵种；其他资源在空地生成。重置兵种请停止 AC 测试。",
        "Status effects really apply to test units; other resources spawn in the world. Stop the AC test to reset units." },
      { "会真实施加状态和伤害；清空或关闭 F9 不提前中断状态，重置请停止 AC 测试。",
        "Applies real status effects and damage. Clear/close keeps their normal recovery running. Stop the AC test to reset." },
      { "仅播放粒子，模型发射器绑定所选测试兵种；不施加石化或伤害。",
        "Plays particles only, using the selected unit for mesh emitters. Does not apply petrification or damage." },
      { "已生成粒子预览：", "Particle preview: " }, { "已生成预览：", "Preview: " },
      { "目标已失效或未选择；请在 AC 测试场重新选择兵种。",
        "The target is missing or no longer available. Select an AC test unit again." },
      { "该资源不是兵种状态，请使用自动预览或只播粒子。",
        "This resource is not a unit status effect. Use Auto preview or Particles only." },
      { "已复用现有状态：", "Existing status reused: " }, { "已应用状态：", "Status applied: " },
      { "状态按原逻辑结束；重置请停止 AC 测试。调色请用只播粒子。",
        "The status follows its normal lifecycle. Stop the AC test to reset; use Particles only for color editing." },
      { "该资源没有粒子系统，请使用自动预览。", "This resource has no particle system. Use Auto preview." },
      { "粒子需要兵种模型；请先选择 AC 测试兵种。",
        "This particle needs a unit mesh. Select an AC test unit first." },
      { "状态初始化失败；请停止 AC 测试并重新召唤兵种，详情见日志。",
        "Status initialization failed. Stop the AC test and respawn the unit; details are in the log." },
      { "无法隔离该资源的粒子组件，预览已取消。",
        "The particle components could not be isolated. Preview cancelled." },
      { " 个主特效 · ", " roots | " }, { " 个 · ", " items | " }, { " 行 · 点名字生成", " rows | Click to preview" },
      { "点击名称预览；播放、单步和重播在窗口底部。搜索支持空格分词。",
        "Click a name to preview. Playback controls are below. Separate search terms with spaces." },
      { "✦ 后处理（泛光等）", "Post processing" }, { "还没找到 PostProcessVolume（进战斗后就找得到）", "No post-process volume found in this scene." },
      { "泛光: 开", "Bloom: on" }, { "泛光: 关", "Bloom: off" },
      { "清空生成的特效", "Clear spawned effects" }, { "恢复场景默认泛光（Ctrl+Shift+B 快速开关）", "Restore scene Bloom (Ctrl+Shift+B toggles)" },
      { "泛光强度", "Bloom intensity" }, { "泛光阈值", "Threshold" }, { "边缘柔化", "Soft knee" },
      { "暗角", "Vignette" }, { "动态模糊", "Motion blur" }, { "景深", "Depth of field" },
      { "环境光遮蔽", "Ambient occlusion" },
      { "色彩校正", "Color grading" }, { "自动曝光", "Auto exposure" }, { "幅度", "Amount" },
      { "慢频", "Frequency" }, { "抖动", "Jitter" }, { "随机", "Randomness" }, { "相位", "Phase" },
      { "不对称", "Asymmetry" }, { "横向", "Horizontal" }, { "纵向", "Vertical" }, { "宽度", "Width" },
      { "寿命", "Lifetime" }, { "亮度", "Brightness" }, { "强度", "Intensity" }, { "  红", "  Red" }, { "  绿", "  Green" }, { "  蓝", "  Blue" },
      { "场上还没有 BEAM / PULSE / SCROLLTEX 组件。\n", "No BEAM / PULSE / SCROLLTEX components yet.\n" },
      { "放一个技能（或先在上面生成特效）就会出现在这里。", "Run an ability or spawn an effect to inspect it here." },
      { "🔍 检视（游戏特效也能调）", "Inspect spawned effects" }, { "展开生成物件的粒子和材质检视", "Show particle and material inspector" },
      { "🧍 小假人（Self unit 占位）", "Dummy unit (Self target)" }, { "单位", "Unit" }, { "生成", "Spawn" }, { "清除", "Clear" },
      { "真 Unit（可被绿色 unit 节点选中）· 已定身：不走不打 · 建议 Peasant / Squire / Clubber", "Real, immobilized Unit. Try Peasant / Squire / Clubber." },
      { "假人大小", "Dummy scale" }, { "先在上面生成一个特效（点列表里的名字）", "Select a name in the Library to spawn an effect first." },
      { "目标: ", "Target: " }, { "选最新", "Latest" }, { "缩放", "Scale" }, { "粒子 #", "Particle #" },
      { "模拟速度", "Simulation" }, { "速度", "Speed" }, { "大小", "Size" }, { "发射率", "Emission" },
      { "在共用调色盘中编辑颜色", "Edit in the shared color palette" },
      { "节点性能", "Node performance" }, { "\n共享状态让出次数 ", "\nShared-state relinquishes: " },
      { "运行时优化", "Runtime optimization" }, { "详细节点日志", "Verbose node logs" },
      { "采样统计（1 秒窗口）", "Profile (1 s window)" }, { "把统计写入日志", "Log statistics" },
      { "采样未开启。减少日志、重复扫描和协程分配。\n带逻辑的对象完整生成；纯视觉预算见统计与配置。",
        "Profiling is off. Fewer logs, scans and coroutine allocations.\nLogic-bearing objects stay intact; visual budgets are configurable." },
      { "背景压暗（独立于 Bloom）", "Background dimming (independent of Bloom)" },
      { "剩余亮度", "Brightness" }, { "压暗预览（特效保亮）", "Dim background" },
      { "恢复背景", "Restore background" }, { "背景：正常", "Background: normal" },
      { "\n预览保亮：实验室生成物件及当前光波。关闭 F9 恢复本次预览。",
        "\nLab effects and beams stay bright. Closing F9 restores the preview." },
      { "光波调试（可改色、扩张、逐层调节）", "Beam preview: color, size and layers" },
      { "生成单层光波", "Create single beam" }, { "生成三层参考样例", "Create 3-layer example" },
      { "层名筛选", "Filter" }, { "没有匹配的光波。可从 AC 触发技能或生成上方样例。",
        "No matching beams. Run an AC ability or create an example above." },
      { "物件 ", "Object " }, { " · 顶点 ", " | Vertices " }, { "显示轴线和截面（绿起点、红终点）", "Show guides (green start, red end)" },
      { "淡出并停止", "Fade and stop" }, { "复制本层参数", "Copy layer settings" }, { "本层参数已复制到剪贴板。", "Layer settings copied." },
      { "导出为新 BEAM 节点", "Export new BEAM node" }, { "已新增 BEAM 节点。连接触发线及挂载物件后保存技能。", "BEAM node added. Connect execution and target, then save your ability." },
      { "轮廓与挂载", "Shape and attachment" }, { "形状", "Shape" }, { "朝向更新", "Aim update" }, { "长度", "Length" },
      { "主体半径", "Radius" }, { "出射口比例", "Start radius" }, { "扩张距离", "Flare length" },
      { "末端半径倍数", "End radius" }, { "材质与颜色", "Material and color" }, { "材质", "Material" },
      { "混合", "Blend" }, { "透明度", "Opacity" },
      { "颜色 R", "Color R" }, { "颜色 G", "Color G" }, { "颜色 B", "Color B" }, { "轴向色相变化", "Hue along" },
      { "绕轴色相变化", "Hue around" }, { "色相变化速度", "Hue speed" },
      { "色相饱和度", "Saturation" }, { "本层色相偏移", "Layer hue offset" },
      { "流动与波形", "Flow and waves" }, { "贴图重复", "Texture repeat" }, { "波动幅度", "Wave amount" },
      { "波数", "Wave count" }, { "波速", "Wave speed" }, { "位置、时间与网格", "Position, time and mesh" },
      { "时间基准", "Time base" }, { "偏移 X", "Offset X" }, { "偏移 Y", "Offset Y" }, { "偏移 Z", "Offset Z" },
      { "绕轴旋转", "Roll" }, { "边数", "Sides" }, { "环数", "Rings" }, { "设", "Set" },
      { "数值框支持精确输入，按右侧按钮应用。导出只新增节点。\nHue 参数用于 Continuous hue 材质；径向色差由不同半径的层组成。",
        "Type a value and press Set. Export creates a new node.\nHue controls use Continuous hue; radial colors use separate layers." },
      { "选物体 / Renderer / 材质槽，复制下方路径。\n选 Renderer 时：路径节点的 Component 输出接 Color 的 Component 输入。", "Select an object, Renderer or material slot; copy its path below.\nFor a Renderer, connect the path node's Component output to Color." },
      { "刷新层级（当前路径：", "Refresh hierarchy (path: " }, { "实时调色板 · 与 Color object 共用调色逻辑", "Color palette (shared with Color object)" },
      { "先在特效库点名字生成，再回这里调色。\n数值可原样用于 RGB 和 HSV 两个调色节点。",
        "Spawn an effect in the Library, then edit its color here.\nCopy values directly to the RGB or HSV color node." },
      { "打开特效库选择", "Choose from Library" }, { "重播当前预览", "Replay preview" },
      { "自动重播（等待渐变结束）", "Auto replay after transition" }, { "包括子物件", "Include children" },
      { "左侧点选颜色\n下方控制不透明度\n0 = 消失\n1 = 完全显示",
        "Pick a color at left.\nOpacity below:\n0 = invisible\n1 = opaque" },
      { "渐变时间（秒）", "Transition (s)" }, { "0–60，0 = 立即", "0–60; 0 = instant" },
      { "时间基准：Game time（跟随暂停和慢动作）", "Game time (follows pause and slow motion)" },
      { "时间基准：Unscaled time（真实时间）", "Unscaled time (real time)" },
      { "游戏已暂停：颜色渐变也暂停，继续播放后推进。", "Game paused: color transition resumes with playback." },
      { "重播：从原色渐变到目标色。短寿命特效可能先结束。\n复制参数包含 Transition duration；无效输入沿用上次有效值。",
        "Replay fades from original to target color; short effects may end first.\nCopied settings include transition time. Invalid input keeps the last value." },
      { "源色：替换原色相", "Source: replace hue" }, { "源色：与原色相乘", "Source: multiply color" },
      { "作用材质：全部（节点填 -1）", "Material: all (node slot -1)" }, { "作用材质：第 ", "Material: #" },
      { " 个（节点填 ", " (node slot " }, { "不透明度设为 0（按上方时间淡出）", "Set opacity to 0 (fade using transition time)" },
      { "复制 RGB 节点参数", "Copy RGB node settings" }, { "复制 HSV 节点参数", "Copy HSV node settings" },
      { "色相 H", "Hue H" }, { "饱和 S", "Saturation S" }, { "明度 V", "Value V" }, { "不透明度", "Opacity" },
      { "发光亮度", "Brightness" }, { "尚未选择特效", "No effect selected" },
      { "根物体 / 全部材质", "Root / all materials" }, { " / 全部材质", " / all materials" },
      { "仅预览：资源身份重复，不能可靠地保存为节点引用", "Preview only: ambiguous resource identity; cannot export a reliable node reference." }
    };

    /// <summary>
    /// Read from the preference on every access rather than cached, so T, Stage and Category switch
    /// language as soon as the preference changes.
    /// </summary>
    internal static bool English { get { return Preference.English; } }

    internal static void Switch()
    {
      // SetEnglish returns a warning string or null; only a non-null warning is passed on to
      // EffectObjectX.Warn.
      string warning = Preference.SetEnglish(!English);
      if (warning != null) EffectObjectX.Warn(warning);
    }

    /// <summary>
    /// In English mode a non-null string missing from UiText.ToEnglish is looked up in Words first;
    /// every other case goes to UiText.T with the current flag, so shared translations always win
    /// over this table. For example, in English mode, if the shared table lacks "刷新兵种", this
    /// returns "Refresh units".
    /// </summary>
    internal static string T(string text)
    { string word; return English && text != null && !UiText.ToEnglish.ContainsKey(text) && Words.TryGetValue(text, out word) ? word : UiText.T(text, English); }

    /// <summary>
    /// Works in the opposite direction from T: stage names arrive in English and are replaced only
    /// in Chinese mode. Matching is exact, and unknown stages come back unchanged.
    /// </summary>
    internal static string Stage(string text)
    {
      if (English) return text;
      switch (text)
      {
        case "Collecting assets": return "读取已有目录";
        case "Collecting explosions": return "收集爆炸";
        case "Collecting effects": return "收集特效";
        case "Collecting particles": return "收集粒子";
        case "Reading resource identities": return "整理资源标识";
        case "Ready": return "整理列表";
        default: return text;
      }
    }

    /// <summary>
    /// The same index serves both arrays; in Chinese mode an index outside 0–4 throws from
    /// Categories.
    /// </summary>
    internal static string Category(int index)
    { return English ? LabX.Tabs[index] : Categories[index]; }
  }

  /// <summary>
  /// Attached to each spawned particle preview to keep it on its target unit and to own the meshes
  /// baked for it.
  /// </summary>
  public sealed class LabParticlePreview : MonoBehaviour
  {
    /// <summary>
    /// A separate flag is needed because a destroyed target compares equal to null. _hasFollow
    /// separates a preview that never had a target, which stays in place, from one whose target has
    /// since gone, which must be removed.
    /// </summary>
    private Transform _follow;
    private bool _hasFollow;

    /// <summary>
    /// Throws before any object is created when the prefab, inactive children included, has no
    /// particle system. On success it returns the active, playing clone at scene root; on failure
    /// the clone and any baked meshes are destroyed and the exception is rethrown.
    /// </summary>
    internal static GameObject Create(GameObject prefab, Landfall.TABS.Unit target, Vector3 position)
    {
      if (prefab.GetComponentsInChildren<ParticleSystem>(true).Length == 0)
        throw new InvalidOperationException(LabText.T("该资源没有粒子系统，请使用自动预览。"));
      // The holder is inactive, so the clone instantiated under it is inactive in the hierarchy
      // and its scripts get no Awake or OnEnable while they are being stripped.
      GameObject holder = new GameObject("TORLELINLab particle staging");
      holder.SetActive(false);
      GameObject clone = null;
      // Collects meshes baked by BindParticleShape so the catch block can free them if setup fails
      // before their ownership passes to the preview component.
      List<Mesh> meshes = new List<Mesh>();
      try
      {
        clone = Instantiate(prefab, holder.transform, false);
        // Deactivating the clone itself keeps it inactive after it leaves the holder, until the
        // final SetActive call.
        clone.SetActive(false);
        clone.transform.SetPositionAndRotation(target != null ? target.transform.position : position,
          target != null ? target.transform.rotation : Quaternion.identity);
        ParticleSystem[] systems = clone.GetComponentsInChildren<ParticleSystem>(true);
        foreach (ParticleSystem particle in systems)
        {
          // Each system is stopped and cleared, will not start by itself, does nothing when it
          // finishes, and has collision and trigger callbacks turned off so its particles cannot
          // touch the world.
          particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
          ParticleSystem.MainModule main = particle.main;
          main.playOnAwake = false;
          main.stopAction = ParticleSystemStopAction.None;
          ParticleSystem.CollisionModule collision = particle.collision;
          collision.enabled = false;
          ParticleSystem.TriggerModule trigger = particle.trigger;
          trigger.enabled = false;
          // May throw when a mesh emitter has neither a target renderer nor a usable template
          // mesh; the catch block cleans up.
          BindParticleShape(particle, target, meshes);
        }
        // A particle preview must never execute gameplay logic. Remove every
        // behaviour first, then all other non-particle components, then
        // validate that only particle parts are left.
        Component[] components =
          clone.GetComponentsInChildren<Component>(true);
        // The array is captured once, so entries destroyed here become Unity-null, which is why
        // the next loop checks for null.
        foreach (Component script in components)
          if (script is MonoBehaviour) DestroyImmediate(script);
        // Walks the array backwards and skips Rigidbody; Rigidbodies are removed in their own pass
        // afterwards, once the other components in this pass are gone.
        for (int i = components.Length - 1; i >= 0; i--)
        {
          Component component = components[i];
          if (component != null && !(component is Transform) &&
              !(component is ParticleSystem) &&
              !(component is ParticleSystemRenderer) &&
              !(component is Rigidbody))
            DestroyImmediate(component);
        }
        foreach (Rigidbody rigidbody in
          clone.GetComponentsInChildren<Rigidbody>(true))
          DestroyImmediate(rigidbody);
        // Queries again after destruction; any component that survived, such as one Unity refused
        // to destroy, cancels the preview through the catch block.
        foreach (Component component in
          clone.GetComponentsInChildren<Component>(true))
        {
          if (component != null && !(component is Transform) &&
              !(component is ParticleSystem) &&
              !(component is ParticleSystemRenderer))
            throw new InvalidOperationException(
              LabText.T("无法隔离该资源的粒子组件，预览已取消。"));
        }
        // Activates every descendant except the clone root, so parts that are hidden in the prefab
        // become visible, while the inactive root still keeps everything dormant.
        foreach (Transform child in clone.GetComponentsInChildren<Transform>(true))
          if (child != clone.transform) child.gameObject.SetActive(true);
        // Renderers disabled in the prefab would otherwise leave particles that play but are never
        // drawn.
        foreach (ParticleSystemRenderer renderer in clone.GetComponentsInChildren<ParticleSystemRenderer>(true))
          renderer.enabled = true;
        // The component is added while the clone is inactive, so its LateUpdate first runs after
        // activation, when the follow fields are already set.
        LabParticlePreview follower = clone.AddComponent<LabParticlePreview>();
        follower._follow = target != null ? target.transform : null;
        follower._hasFollow = target != null;
        follower._bakedMeshes.AddRange(meshes);
        // Ownership of the baked meshes now rests with the preview's OnDestroy, so the list is
        // emptied and the catch block will not destroy them a second time.
        meshes.Clear();
        // Detaching keeps the world pose and takes the clone out of the holder, so destroying the
        // holder in finally does not destroy the preview.
        clone.transform.SetParent(null, true);
        clone.SetActive(true);
        // Playing each collected system with withChildren false starts every system exactly once;
        // since playOnAwake was turned off, none would start on activation.
        foreach (ParticleSystem particle in systems) particle.Play(false);
        return clone;
      }
      catch
      {
        // Destroy is deferred to the end of the frame, and the bare throw keeps the original
        // exception and its stack trace for the caller.
        if (clone != null) Destroy(clone);
        foreach (Mesh mesh in meshes) if (mesh != null) Destroy(mesh);
        throw;
      }
      finally { Destroy(holder); }
    }

    /// <summary>
    /// Searches only the target's active children, skips particle renderers, and returns the first
    /// renderer tagged "UnitMesh". If none is tagged it returns the first other match, and it
    /// returns null for a missing target or no match.
    /// </summary>
    private static T ParticleTargetRenderer<T>(Landfall.TABS.Unit target) where T : Renderer
    {
      if (target == null) return null;
      T fallback = null;
      foreach (T renderer in target.GetComponentsInChildren<T>())
      {
        if (renderer is ParticleSystemRenderer) continue;
        if (renderer.CompareTag("UnitMesh")) return renderer;
        if (fallback == null) fallback = renderer;
      }
      return fallback;
    }

    /// <summary>
    /// Emitters with the shape module off are left alone. Skinned and mesh-renderer shapes are
    /// bound to the target's live renderer when there is one; otherwise they are turned into a
    /// plain Mesh shape from the prefab's own renderer. A Mesh shape without a mesh throws, and a
    /// sprite-renderer shape becomes a Sprite shape; other shapes are untouched.
    /// </summary>
    private static void BindParticleShape(
      ParticleSystem system,
      Landfall.TABS.Unit target,
      List<Mesh> meshes)
    {
      ParticleSystem.ShapeModule shape = system.shape;
      if (!shape.enabled)
        return;
      if (shape.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer)
      {
        SkinnedMeshRenderer live =
          ParticleTargetRenderer<SkinnedMeshRenderer>(target);
        if (live != null)
        {
          shape.skinnedMeshRenderer = live;
          // Puts the emitter on the live renderer's pose so particles start on the unit's body
          // rather than at the clone's spawn point.
          system.transform.SetPositionAndRotation(
            live.transform.position, live.transform.rotation);
          return;
        }
        SkinnedMeshRenderer template = shape.skinnedMeshRenderer;
        if (template == null || template.sharedMesh == null)
          throw MissingParticleMesh();
        // The mesh goes into the list before BakeMesh runs, so it is still freed if baking throws.
        // Baking copies the template's current pose into a static mesh that needs no skinned
        // renderer at runtime.
        Mesh baked = new Mesh();
        meshes.Add(baked);
        template.BakeMesh(baked);
        shape.shapeType = ParticleSystemShapeType.Mesh;
        shape.mesh = baked;
      }
      else if (shape.shapeType ==
               ParticleSystemShapeType.MeshRenderer)
      {
        MeshRenderer live = ParticleTargetRenderer<MeshRenderer>(target);
        if (live != null)
        {
          shape.meshRenderer = live;
          system.transform.SetPositionAndRotation(
            live.transform.position, live.transform.rotation);
          return;
        }
        MeshRenderer template = shape.meshRenderer;
        MeshFilter filter = template != null ?
          template.GetComponent<MeshFilter>() : null;
        if (filter == null || filter.sharedMesh == null)
          throw MissingParticleMesh();
        shape.shapeType = ParticleSystemShapeType.Mesh;
        // The filter's shared mesh belongs to the asset, so it is not added to the owned list and
        // is never destroyed by this preview.
        shape.mesh = filter.sharedMesh;
      }
      else if (shape.shapeType == ParticleSystemShapeType.Mesh &&
               shape.mesh == null) throw MissingParticleMesh();
      else if (shape.shapeType == ParticleSystemShapeType.SpriteRenderer)
      {
        SpriteRenderer renderer = shape.spriteRenderer;
        // With no sprite renderer referenced, the shape type is left unchanged.
        if (renderer != null)
        {
          shape.shapeType = ParticleSystemShapeType.Sprite;
          shape.sprite = renderer.sprite;
        }
      }
    }

    /// <summary>
    /// Returns rather than throws, so call sites read "throw MissingParticleMesh()" and the
    /// compiler sees that those paths end.
    /// </summary>
    private static Exception MissingParticleMesh()
    {
      return new InvalidOperationException(
        LabText.T("粒子需要兵种模型；请先选择 AC 测试兵种。"));
    }

    /// <summary>
    /// Holds only meshes created by BakeMesh for this preview; OnDestroy frees them.
    /// </summary>
    private readonly List<Mesh> _bakedMeshes = new List<Mesh>();

    /// <summary>
    /// Runs after Update each frame and copies the target's position and rotation onto the preview
    /// root. Once the target is destroyed or inactive in the hierarchy, the preview destroys itself
    /// instead of staying where the target was last seen.
    /// </summary>
    private void LateUpdate()
    {
      if (!_hasFollow) return;
      if (_follow == null || !_follow.gameObject.activeInHierarchy)
      {
        Destroy(gameObject);
        return;
      }
      transform.SetPositionAndRotation(_follow.position, _follow.rotation);
    }

    /// <summary>
    /// Frees the baked meshes when the preview is destroyed, whether it is destroyed here in
    /// LateUpdate or by other code.
    /// </summary>
    private void OnDestroy()
    {
      foreach (Mesh mesh in _bakedMeshes)
        if (mesh != null) Destroy(mesh);
      _bakedMeshes.Clear();
    }
  }
}
