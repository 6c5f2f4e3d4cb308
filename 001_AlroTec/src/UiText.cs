/*
 * Translates user-interface text between English and Chinese using two fixed lookup tables, one
 * for each direction. T does a plain whole-string lookup in the table for the requested direction
 * and returns the input unchanged when there is no entry. Display first tries that same
 * whole-string lookup. If that misses, it rewrites the text by replacing every known phrase it
 * finds inside it, using a character prefix tree built lazily from the same table. It remembers
 * the result in a bounded per-direction cache. The tries and caches are shared static state, so
 * every Display call runs under one lock.
 */
using System.Collections.Generic;
using System.Text;

namespace AlroTec
{
    /// <summary>
    /// Static holder for the two translation tables and the translation logic. The `english` flag
    /// on each method picks the direction. When it is true, Chinese source text is turned into
    /// English through ToEnglish. When it is false, English source text is turned into Chinese
    /// through ToChinese.
    /// </summary>
    internal static class UiText
    {
        /// <summary>
        /// English-to-Chinese table, consulted when `english` is false. Lookups are ordinal, so
        /// they are case-sensitive and count every space and punctuation mark. "Blue" and "  Blue"
        /// are separate keys with different results, and a string with a trailing space will not
        /// hit the key without it. The collection initializer calls Add for each entry, so adding a
        /// key that already exists would throw during type initialization and make every member of
        /// UiText unusable. Keys of three or more characters also become phrases that Display can
        /// replace inside longer text.
        /// </summary>
        internal static readonly Dictionary<string, string> ToChinese = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            { "\nLab effects and beams stay bright. Closing F9 restores the preview.", "\n预览保亮：实验室生成物件及当前光波。关闭 F9 恢复本次预览。" },
            { "\nShared-state relinquishes: ", "\n共享状态让出次数 " },
            { "  Blue", "  蓝" },
            { "  Green", "  绿" },
            { "  Red", "  红" },
            { "  |  Right-drag to scroll  |  Drag title to move", "  ·  右键拖动面板滚动  ·  拖动标题移动窗口" },
            { " (node slot ", " 个（节点填 " },
            { " / all materials", " / 全部材质" },
            { " identified mods · ", " 个已识别模组 · " },
            { " items | ", " 个 · " },
            { " missing / not ready · ", " 项缺失／未就绪 · " },
            { " parts", "件" },
            { " roots | ", " 个主特效 · " },
            { " rows | Click to preview", " 行 · 点名字生成" },
            { " sounds. Click to preview; edit parameters on the editing tab.", " 个音频 · 点击名称试听，处理页可调参数。" },
            { " sources unconfirmed", " 项来源待确认" },
            { " | Vertices ", " · 顶点 " },
            { "(not used - use the AC ability above)", "（不使用：使用上方 AC 技能）" },
            { "0–60; 0 = instant", "0–60，0 = 立即" },
            { "2D preview ignores slow motion; replay after edits. Nodes play at connected objects and let the game choose variants.", "试听为2D，不受慢放影响；改参数后点击重播。节点仍在连接的物体位置播放，随机变体由游戏选择。" },
            { "; author ", "；制作时 " },
            { "TORLELIN Effect Lab", "TORLELIN 特效调试场" },
            { "TORLELIN Slash", "AAC斩击" },
            { "TORLELIN ability dependencies", "TORLELIN 技能依赖清单" },
            { "TORLELIN · Skill dependencies / ", "TORLELIN · 技能依赖 / " },
            { "Ability", "技能" },
            { "Ability Selector", "技能选择器" },
            { "Across", "横向" },
            { "Aim update", "瞄准更新方式" },
            { "Already saved. Edit the note below.", "已在收藏夹中，可在下方编辑备注。" },
            { "Ambient occlusion", "环境光遮蔽" },
            { "Amount", "幅度" },
            { "Applies real status effects and damage. Clear/close keeps their normal recovery running. Stop the AC test to reset.", "会真实施加状态和伤害；清空或关闭 F9 不提前中断状态，重置请停止 AC 测试。" },
            { "Apply to unit", "应用到兵种" },
            { "Asymmetry", "不对称" },
            { "Audio", "音频" },
            { "Auto exposure", "自动曝光" },
            { "Auto preview", "自动预览" },
            { "Auto replay after transition", "自动重播（等待渐变结束）" },
            { "BEAM node added. Connect execution and target, then save your ability.", "已新增光束节点。连接执行线和挂载物体后保存技能。" },
            { "Background dimming (independent of Bloom)", "背景压暗（独立于泛光）" },
            { "Background: normal", "背景：正常" },
            { "Beam preview: color, size and layers", "光波调试（可改色、扩张、逐层调节）" },
            { "Beams", "光波" },
            { "Blend", "混合" },
            { "Bloom intensity", "泛光强度" },
            { "Bloom threshold", "泛光阈值" },
            { "Bloom: Off", "泛光 · 关闭" },
            { "Bloom: On", "泛光 · 开启" },
            { "Bloom: default", "泛光 · 默认" },
            { "Bloom: off", "泛光: 关" },
            { "Bloom: on", "泛光: 开" },
            { "Blue", "蓝方" },
            { "Brightness", "亮度" },
            { "Candidate: ", "候选：" },
            { "Cannot read dependencies; the ability file was kept unchanged.", "无法读取技能依赖；技能文件保持原样。" },
            { "Cannot read favorites; original file unchanged: ", "收藏文件读取失败，原文件未改动：" },
            { "Cannot save favorites; original file unchanged: ", "收藏保存失败，原文件未改动：" },
            { "Catalog", "素材目录" },
            { "Check", "检查" },
            { "Check interval (s)", "检查间隔（秒）" },
            { "Check notes", "检查说明" },
            { "Checking saved ability...", "正在检查已保存技能……" },
            { "Choose from Library", "打开特效库选择" },
            { "Clear", "清除" },
            { "Clear preview", "清空预览" },
            { "Clear spawned effects", "清空生成的特效" },
            { "Click a name to preview. All types share one list.", "点击名称直接预览；收藏夹不分大类。" },
            { "Click a name to preview. Playback controls are below. Separate search terms with spaces.", "点击名称预览；播放、单步和重播在窗口底部。搜索支持空格分词。" },
            { "Close", "关闭" },
            { "Close F9", "关闭 F9" },
            { "Collapse", "全收起" },
            { "Color", "调色" },
            { "Color B", "颜色 B" },
            { "Color G", "颜色 G" },
            { "Color R", "颜色 R" },
            { "Color grading", "色彩校正" },
            { "Color palette (shared with Color object)", "实时调色板（与物体调色共用设置）" },
            { "Compact", "紧凑" },
            { "Complete saving in the original window.", "请在原版窗口完成保存" },
            { "Complete the first save in the original save panel.", "请先在原版保存页完成首次保存" },
            { "Connected object", "连接的物体" },
            { "Connected objects", "连接的物体" },
            { "Copy HSV node settings", "复制 HSV 节点参数" },
            { "Copy RGB node settings", "复制 RGB 节点参数" },
            { "Copy file path", "复制文件路径" },
            { "Copy layer settings", "复制本层参数" },
            { "Copy list", "复制清单" },
            { "Copy parameters", "复制节点参数" },
            { "Create 3-layer example", "生成三层参考样例" },
            { "Create Play sound node", "生成播放声音节点" },
            { "Create single beam", "生成单层光波" },
            { "Darken preview (keep effects bright)", "压暗预览（特效保亮）" },
            { "Debug preview", "调试预览" },
            { "Dependencies saved with the ability; the adjacent .dependencies.txt is readable.", "依赖已随技能保存；旁边的 .dependencies.txt 可直接阅读。" },
            { "Dependency analysis did not finish: ", "依赖分析未完成：" },
            { "Dependency check unavailable: ", "依赖检查暂不可用：" },
            { "Depth of field", "景深" },
            { "Dim background", "压暗背景" },
            { "Direction modes require a target Unit here; camera direction and away-from-me have no body-part destination.", "此处需要目标兵种；摄像机方向和远离自身没有可用的身体部位目的地。" },
            { "Disable", "禁用" },
            { "Discard note / reload", "放弃备注并重读" },
            { "Don't", "否" },
            { "Dummy scale", "假人大小" },
            { "Dummy unit (Self target)", "测试假人（自身目标）" },
            { "Duration", "持续时间" },
            { "Edit in the shared color palette", "在共用调色盘中编辑颜色" },
            { "Editor is not ready. Try again later.", "编辑器尚未准备好，请稍后再试" },
            { "Effect", "特效" },
            { "Effects", "特效" },
            { "Emission", "发射率" },
            { "Emission brightness", "发光亮度" },
            { "Enable", "启用" },
            { "End radius", "末端半径倍数" },
            { "End radius multiplier", "终点半径倍率" },
            { "Enhanced Play sound node is not ready.", "增强版播放声音节点尚未就绪。" },
            { "Enter", "进入" },
            { "Enter a name, price and icon in the save panel.", "请在保存页补齐名称、价格和图标" },
            { "Enter valid audio parameters.", "请输入有效的音频参数。" },
            { "Existing status reused: ", "已复用现有状态：" },
            { "Expand all", "全展开" },
            { "Explosions", "爆炸" },
            { "Export new BEAM node", "导出为新光束节点" },
            { "Extra file: ", "额外文件: " },
            { "Facing update", "朝向更新" },
            { "Fade and stop", "淡出并停止" },
            { "Fade out and stop", "淡出并停止" },
            { "Favorite saved. Edit the note below.", "已收藏，可在下方编辑备注。" },
            { "Favorites", "收藏夹" },
            { "Favorites are read-only; fix the file and reload it.", "收藏文件不可写，请修复后重新读取。" },
            { "Favorites file loaded.", "收藏文件已读取。" },
            { "File saved; library refresh failed. Restart the game before using this ability.", "文件已保存；技能库刷新失败，请重启游戏后使用" },
            { "File: ", "文件：" },
            { "Filter", "层名筛选" },
            { "Flare length", "扩张距离" },
            { "Flow and waves", "流动与波形" },
            { "Forward force / aimed forward", "前向力／瞄准前向力" },
            { "Frequency", "慢频" },
            { "Gain is unavailable; preview uses volume 1.", "该音频无法放大，已按音量1试听。" },
            { "Game paused: color transition resumes with playback.", "游戏已暂停：颜色渐变也暂停，继续播放后推进。" },
            { "Game time", "游戏时间" },
            { "Game time (follows pause and slow motion)", "游戏时间（跟随暂停和慢动作）" },
            { "Gameobject Tools", "物体工具" },
            { "Gameobjects", "物体" },
            { "Get object at path", "按路径获取物体" },
            { "Global", "全局" },
            { "Global (ignore distance)", "全局（忽略距离）" },
            { "Global playback (ignore distance)", "全局播放（忽略距离）" },
            { "Horizontal", "水平" },
            { "Hue H", "色相 H" },
            { "Hue along", "沿长度色相" },
            { "Hue along axis", "轴向色相变化" },
            { "Hue around", "环绕色相" },
            { "Hue around axis", "绕轴色相变化" },
            { "Hue saturation", "色相饱和度" },
            { "Hue speed", "色相变化速度" },
            { "Include", "包含" },
            { "Include children", "包括子物件" },
            { "Inspect", "组件" },
            { "Inspect spawned effects", "🔍 检视（游戏特效也能调）" },
            { "Intensity", "强度" },
            { "Jitter", "抖动" },
            { "Keep current", "保持当前值" },
            { "Keep current override", "保持当前覆盖" },
            { "Language preference could not be saved: ", "语言偏好保存失败：" },
            { "Large", "大" },
            { "Latest", "选最新" },
            { "Layer hue offset", "本层色相偏移" },
            { "Layer settings copied.", "本层参数已复制到剪贴板。" },
            { "Legacy ability scanned; dependencies are written only when you save.", "旧技能依赖已补扫；保存技能后才写入文件。" },
            { "Length", "长度" },
            { "Library", "特效库" },
            { "Lifetime", "寿命" },
            { "Loaded", "已加载" },
            { "Loading in batches; controls remain available: ", "正在分批准备素材，可继续操作：" },
            { "Log statistics", "把统计写入日志" },
            { "Logic", "逻辑" },
            { "Mark diagnostics (at most once per node/unit every 2 seconds)", "标记诊断（每个节点和兵种最多每 2 秒记录一次）" },
            { "Material", "材质" },
            { "Material and color", "材质与颜色" },
            { "Material: #", "作用材质：第 " },
            { "Material: all (node slot -1)", "作用材质：全部（节点填 -1）" },
            { "Medium", "中" },
            { "Misc", "其它" },
            { "Missing / invalid resource", "资源未加载／失效" },
            { "Missing / unloaded mod", "缺少／未加载模组" },
            { "Missing extra file", "缺少额外文件" },
            { "Missing node provider", "节点提供者未加载" },
            { "Missing nodes cannot be copied; original parameters and connections are preserved.", "缺失节点暂不能复制；原参数和接线仍会保留。" },
            { "Motion blur", "动态模糊" },
            { "Multiply source color", "与源颜色相乘" },
            { "Next", "下一变体" },
            { "No BEAM / PULSE / SCROLLTEX components yet.\n", "场上还没有光束、脉冲或流动纹理组件。\n" },
            { "No effect selected", "尚未选择特效" },
            { "No matching beams. Run an AC ability or create an example above.", "没有匹配的光波。可从 AC 触发技能或生成上方样例。" },
            { "No matching favorites. Save entries from the Catalog; search also matches notes.", "暂无匹配收藏。可在素材目录中点击“收藏”，搜索也支持备注。" },
            { "No post-process volume found in this scene.", "当前场景没有可用的后期处理区域。" },
            { "No unit selected", "未选择兵种" },
            { "Node #", "节点 #" },
            { "Node parameters copied.", "节点参数已复制。" },
            { "Node performance", "节点性能" },
            { "Note", "备注" },
            { "Note (unsaved)", "备注（未保存）" },
            { "Note saved.", "备注已保存。" },
            { "Note: ", "说明: " },
            { "Notes also save when switching entries or closing F9.", "切换条目或关闭 F9 时也会保存备注。" },
            { "Object ", "物件 " },
            { "Offset X", "偏移 X" },
            { "Offset Y", "偏移 Y" },
            { "Offset Z", "偏移 Z" },
            { "Only missing / unconfirmed", "只看缺失／待确认" },
            { "Opacity", "不透明度" },
            { "Open an AC skill graph first.", "请先打开 AC 技能画布。" },
            { "Particle #", "粒子 #" },
            { "Particle preview: ", "已生成粒子预览：" },
            { "Particles", "粒子" },
            { "Particles only", "只播粒子" },
            { "Pause", "暂停" },
            { "Paused", "已暂停" },
            { "Perf", "性能" },
            { "Phase", "相位" },
            { "Pick a color at left.\nOpacity below:\n0 = invisible\n1 = opaque", "左侧点选颜色\n下方控制不透明度\n0 = 消失\n1 = 完全显示" },
            { "Pitch (0 = 1)", "音高（0按1处理）" },
            { "Play", "播放" },
            { "Play sound node created. Connect GameObject and execution ports, then save the skill.", "已生成播放声音节点；连接物体输入和执行箭头后保存技能。" },
            { "Playback duration (read only)", "播放时长（只读）" },
            { "Playback duration: ", "播放时长：" },
            { "Playback space", "播放坐标系" },
            { "Playback speed ", "播放速度 " },
            { "Playback speed (x, changes pitch)", "播放速度（倍率，影响音高）" },
            { "Playing: ", "正在试听：" },
            { "Plays particles only, using the selected unit for mesh emitters. Does not apply petrification or damage.", "仅播放粒子，模型发射器绑定所选测试兵种；不施加石化或伤害。" },
            { "Position, time and mesh", "位置、时间与网格" },
            { "Possible sources below; the required mod is unconfirmed:", "以下为候选来源，尚不能确定必需哪个模组：" },
            { "Post processing", "✦ 后处理（泛光等）" },
            { "Press Ctrl+Shift+F11 to check the saved ability's dependencies.", "按 Ctrl+Shift+F11 检查已保存技能的依赖。" },
            { "Preview / Replay", "试听 / 重播" },
            { "Preview failed: ", "预览失败：" },
            { "Preview is 2D; replay after changing parameters. Nodes support spatial or global playback. The game selects random variants.", "试听为2D；改参数后点击重播。节点可选择物体位置或全局播放，随机变体由游戏选择。" },
            { "Preview only: ambiguous resource identity; cannot export a reliable node reference.", "仅预览：资源身份重复，不能可靠地保存为节点引用" },
            { "Preview room", "独立预览房间" },
            { "Preview stopped.", "已停止试听。" },
            { "Preview: ", "已生成预览：" },
            { "Previous", "上一变体" },
            { "Profile (1 s window)", "采样统计（1 秒窗口）" },
            { "Profiling is off. Fewer logs, scans and coroutine allocations.\nLogic-bearing objects stay intact; visual budgets are configurable.", "采样未开启。减少日志、重复扫描和协程分配。\n带逻辑的对象完整生成；纯视觉预算见统计与配置。" },
            { "Projectile", "投射物" },
            { "Projectiles", "投射物" },
            { "Quick save failed. Check the log before retrying.", "快捷保存遇到错误，请查看日志；不要连续重试" },
            { "Radial hue offset", "径向色相偏移" },
            { "Radius", "主体半径" },
            { "Radius (m)", "半径（米）" },
            { "Random", "随机" },
            { "Random variant", "随机变体" },
            { "Randomness", "随机" },
            { "Range", "范围" },
            { "Reading waveform overview...", "正在读取波形概览……" },
            { "Real, immobilized Unit. Try Peasant / Squire / Clubber.", "可由兵种节点选中的真实测试兵种；已定身，不移动、不攻击。可尝试农民、侍从或木棒手。" },
            { "Recheck saved ability", "重新检查已保存技能" },
            { "Records the author's version. Resources are unchanged. The list travels with the saved .ability.", "记录制作时版本；不自动下载或修改资源。保存后清单随 .ability 一起携带。" },
            { "Red", "红方" },
            { "Refresh", "刷新列表" },
            { "Refresh assets", "刷新素材" },
            { "Refresh hierarchy (path: ", "刷新层级（当前路径：" },
            { "Refresh unit", "刷新兵种" },
            { "Refresh units", "刷新兵种 列表" },
            { "Reload file", "重新读取" },
            { "Remaining brightness", "剩余亮度" },
            { "Remove", "移除" },
            { "Removed from favorites.", "已移出收藏夹。" },
            { "Repeat", "重复" },
            { "Repeat interval (s)", "重复间隔（秒）" },
            { "Replace source hue", "替换源色相" },
            { "Replay", "重播特效" },
            { "Replay fades from original to target color; short effects may end first.\nCopied settings include transition time. Invalid input keeps the last value.", "重播时从原色渐变到目标色；短寿命特效可能提前结束。\n复制参数包含过渡时长；无效输入保留上次有效值。" },
            { "Replay preview", "重播当前预览" },
            { "Required: ", "需要：" },
            { "Reset", "恢复默认" },
            { "Resource is loading or missing. Favorite kept; refresh assets or check required mods.", "资源尚未就绪或缺失；条目会保留，请刷新素材或检查所需模组。" },
            { "Resource loaded", "资源已加载" },
            { "Resource status unavailable", "资源状态暂不可用" },
            { "Restore background", "恢复背景" },
            { "Restore scene Bloom (Ctrl+Shift+B toggles)", "恢复场景默认泛光（Ctrl+Shift+B 快速开关）" },
            { "Restore scene default", "恢复场景默认" },
            { "Resume", "继续" },
            { "Right", "右" },
            { "Ring count", "环数" },
            { "Rings", "圆环" },
            { "Roll", "滚转" },
            { "Root / all materials", "根物体 / 全部材质" },
            { "Roots only", "只看主特效" },
            { "Rotation around axis", "绕轴旋转" },
            { "Run ability", "运行技能" },
            { "Run an ability or spawn an effect to inspect it here.", "放一个技能（或先在上面生成特效）就会出现在这里。" },
            { "Runtime optimization", "运行时优化" },
            { "Saturation", "饱和度" },
            { "Saturation S", "饱和 S" },
            { "Save", "收藏" },
            { "Save failed: ", "保存失败：" },
            { "Save note", "保存备注" },
            { "Save once first", "请先保存一次" },
            { "Saved", "已收藏" },
            { "Saved dependencies checked. Saving the ability updates the list.", "已检查保存的依赖。保存技能会自动更新清单。" },
            { "Saved: ", "已保存：" },
            { "Saving unit...", "正在保存兵种……" },
            { "Saving...", "正在保存……" },
            { "Saving; please wait...", "正在保存，请稍候……" },
            { "Scale", "缩放" },
            { "Screen", "画面" },
            { "Scroll speed", "滚动速度" },
            { "Search all", "搜索全部5类" },
            { "Search saved", "搜索收藏" },
            { "Select a name in the Library to spawn an effect first.", "先在上面生成一个特效（点列表里的名字）" },
            { "Select a sound", "选择音效" },
            { "Select a sound containing audio clips.", "请选择有音频片段的条目。" },
            { "Select a sound from the library first.", "请先在音频库选择音效。" },
            { "Select an object, Renderer or material slot; copy its path below.\nFor a Renderer, connect the path node's Component output to Color.", "选择物体、渲染器或材质槽后，复制下方路径。\n选择渲染器时，将路径节点的组件输出连接到调色节点的组件输入。" },
            { "Selected variant is missing. Refresh the library.", "所选变体已失效，请刷新音频库。" },
            { "Set", "设" },
            { "Set opacity to 0 (fade using transition time)", "不透明度设为 0（按上方时间淡出）" },
            { "Shape", "形状" },
            { "Shape and attachment", "轮廓与挂载" },
            { "Share favorites.json; recipients need the same resource mods. Replace the file, then click Reload file.", "分享 favorites.json；对方需安装相同资源模组。替换文件后点击“重新读取”。" },
            { "Shared", "共享" },
            { "Show guides (green start, red end)", "显示轴线和截面（绿起点、红终点）" },
            { "Show particle and material inspector", "展开生成物件的粒子和材质检视" },
            { "Show parts", "展开部件" },
            { "Side count", "边数" },
            { "Side force / aimed side", "侧向力／瞄准侧向力" },
            { "Sides", "侧面数" },
            { "Simulation", "模拟速度" },
            { "Size", "大小" },
            { "Skill dependencies", "技能依赖" },
            { "Small", "小" },
            { "Soft edges", "边缘柔化" },
            { "Soft knee", "柔和阈值" },
            { "Sound editing", "音频处理" },
            { "Sound library", "音频库" },
            { "Sound library is not ready. Refresh later.", "音频库尚未就绪，请稍后刷新。" },
            { "Source color", "源颜色" },
            { "Source duration (read only)", "源时长（只读）" },
            { "Source duration: ", "源时长：" },
            { "Source unconfirmed", "来源待确认" },
            { "Source: base game", "来源: 游戏原版" },
            { "Source: multiply color", "源色：与原色相乘" },
            { "Source: replace hue", "源色：替换原色相" },
            { "Source: unconfirmed", "来源: 待确认" },
            { "Spatial (object position)", "空间音效（物体位置）" },
            { "Spawn", "生成" },
            { "Spawn an effect in the Library, then edit its color here.\nCopy values directly to the RGB or HSV color node.", "先在特效库点名字生成，再回这里调色。\n数值可原样用于 RGB 和 HSV 两个调色节点。" },
            { "Spawn units in the AC test scene, then refresh and select a target. Lost targets are never replaced automatically.", "先在 AC 测试场召唤兵种，再刷新并选择目标。目标失效后不会自动换人。" },
            { "Speed", "速度" },
            { "Speed ", "速度 " },
            { "Speed (changes pitch)", "播放倍速（联动音高）" },
            { "Start", "开始" },
            { "Start radius", "出射口比例" },
            { "Start radius multiplier", "起点半径倍率" },
            { "Status applied: ", "已应用状态：" },
            { "Status effects really apply to test units; other resources spawn in the world. Stop the AC test to reset units.", "状态会真实应用到测试兵种；其他资源在空地生成。重置兵种请停止 AC 测试。" },
            { "Status initialization failed. Stop the AC test and respawn the unit; details are in the log.", "状态初始化失败；请停止 AC 测试并重新召唤兵种，详情见日志。" },
            { "Step", "单步" },
            { "Stop preview", "停止试听" },
            { "Target", "目标" },
            { "Target body part", "目标身体部位" },
            { "Target: ", "目标: " },
            { "Texture repeat", "贴图重复" },
            { "Texture scroll", "贴图滚动" },
            { "The first save creates the dependency list.", "首次保存后自动生成依赖清单。" },
            { "The particle components could not be isolated. Preview cancelled.", "无法隔离该资源的粒子组件，预览已取消。" },
            { "The status follows its normal lifecycle. Stop the AC test to reset; use Particles only for color editing.", "状态按原逻辑结束；重置请停止 AC 测试。调色请用只播粒子。" },
            { "The target is missing or no longer available. Select an AC test unit again.", "目标已失效或未选择；请在 AC 测试场重新选择兵种。" },
            { "This particle needs a unit mesh. Select an AC test unit first.", "粒子需要兵种模型；请先选择 AC 测试兵种。" },
            { "This resource has an ambiguous identity; it supports temporary preview only.", "该资源身份重复，仅可临时预览，不能可靠地收藏和分享。" },
            { "This resource has no particle system. Use Auto preview.", "该资源没有粒子系统，请使用自动预览。" },
            { "This resource is not a unit status effect. Use Auto preview or Particles only.", "该资源不是兵种状态，请使用自动预览或只播粒子。" },
            { "Threshold", "阈值" },
            { "Time base", "时间基准" },
            { "Transition (s)", "过渡时间（s）" },
            { "Transition time (s)", "渐变时间（秒）" },
            { "Triggers", "触发器" },
            { "Trim end (0 = full)", "裁剪结束（0=末尾）" },
            { "Trim end (s, 0 = full)", "裁剪结束（秒，0 为完整）" },
            { "Trim end must follow start; 0 plays to the end.", "裁剪结束必须晚于开始，0表示播到末尾。" },
            { "Trim is empty or samples are unavailable. Set trim to 0-0 to preview the full sound.", "裁剪为空或此音频不支持读取采样；可设0–0试听完整音频。" },
            { "Trim start (s)", "裁剪开始（秒）" },
            { "Type a value and press Set. Export creates a new node.\nHue controls use Continuous hue; radial colors use separate layers.", "输入数值后点击“应用”；导出会新增节点。\n色相设置用于连续色相材质；径向色差使用不同半径的层。" },
            { "Unit", "单位" },
            { "Unit Tools", "兵种工具" },
            { "Unit previews require the AC editor test scene.", "兵种预览需要进入 AC 编辑器测试场。" },
            { "Unit save completed", "兵种保存流程已完成" },
            { "Unit stats", "兵种属性" },
            { "Units", "单位" },
            { "Unscaled time", "真实时间（不受慢动作影响）" },
            { "Unscaled time (real time)", "真实时间" },
            { "Up force / world up", "上向力／世界上方向" },
            { "Value V", "明度 V" },
            { "Variables", "变量" },
            { "Verbose node logs", "详细节点日志" },
            { "Version differs: current ", "版本不同：当前 " },
            { "Version records the author's environment; it is not a minimum supported version. Share this file with the .ability.", "版本为制作时记录，不代表最低兼容版本。请连同 .ability 一起分享此说明。" },
            { "Vertical", "纵向" },
            { "Vignette", "暗角" },
            { "Volume / Gain", "音量 / 增益" },
            { "Volume/pitch: 0-3; speed: 0.1-3; trim times must be nonnegative.", "音量/音高为0–3，倍速为0.1–3，裁剪时间不能为负。" },
            { "Wave amount", "波动幅度" },
            { "Wave count", "波数" },
            { "Wave speed", "波速" },
            { "Waveform unavailable; audio preview remains available. ", "此音频不能显示波形，仍可试听。 " },
            { "Waves", "波纹" },
            { "Weapon", "武器" },
            { "Weapons", "武器" },
            { "White detection range (AC test arena only, Alt+F8)", "白色检测范围（仅 AC 测试场，Alt+F8）" },
            { "Wide", "宽面板" },
            { "Width", "宽度" },
            { "Write mark diagnostics to log", "把标记诊断写入日志" },
            { "Yes", "是" },
            { "[Particles] ", "[粒子] " },
            { "] Author version ", "] 制作版本 " },
            { "alpha", "透明度" },
            { "explosions", "爆炸" },
            { "particles", "粒子" },
            { "weapons", "武器" }
        };

        /// <summary>
        /// Chinese-to-English table, consulted when `english` is true, which is also the default of
        /// Display(string). It is a separate hand-kept table, not built by inverting ToChinese, so
        /// a round trip can change the text. For example, "Unit" becomes "单位" through ToChinese,
        /// and "单位" becomes "Units" here. Several leading entries, such as the save and dependency
        /// messages, have English text that is not a key of ToChinese. The same ordinal and
        /// duplicate-key rules as ToChinese apply.
        /// </summary>
        internal static readonly Dictionary<string, string> ToEnglish = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            { "请先填写有效的技能名称", "Enter a valid ability name first." },
            { "技能保存路径无效", "Invalid ability save path." },
            { "原图结构不完整，已取消保存以保护原文件：", "The original graph is incomplete. Save canceled to protect the file: " },
            { "保存窗口尚未初始化，请重新打开保存窗口", "The save window has not initialized. Reopen it and try again." },
            { "没有找到技能画布", "The ability canvas was not found." },
            { "技能包含未初始化的节点，已取消保存", "Save canceled because the ability contains uninitialized nodes." },
            { "节点字段不存在：", "Node field not found: " },
            { "发现连到当前画布外的连接，已取消保存", "Save canceled because a connection points outside the current graph." },
            { "该名称目录中有多份技能文件，无法确定覆盖目标", "More than one ability file has this name. Could not choose a file to overwrite." },
            { "原技能文件无有效ID，已取消覆盖", "The original ability file has no valid ID. Overwrite canceled." },
            { "节点下拉控件不存在：", "Node dropdown not found: " },
            { "节点下拉选项无效：", "Invalid node dropdown option: " },
            { "节点资源选择控件不存在：", "Node resource picker not found: " },
            { "节点输入控件不存在：", "Node input control not found: " },
            { "字段“", "The field “" },
            { "”仍是错误占位文字 Option A，请先恢复或重新填写", "” still contains the invalid placeholder Option A. Restore or reenter its value." },
            { "编辑器已切换，已取消保存", "Save canceled because the editor changed." },
            { "技能将正常保存；旧依赖清单读取失败：", "The ability will be saved. Could not read the old dependency list: " },
            { "技能将正常保存；依赖清单未生成：", "The ability will be saved. Could not generate the dependency list: " },
            { "保存已取消", "Save canceled." },
            { "技能已保存；依赖面板刷新失败：", "Ability saved. Could not refresh the dependency panel: " },
            { "技能和内嵌依赖已保存；可读依赖说明未写入：", "Ability and embedded dependencies saved. Could not write the readable dependency report: " },
            { "新名称已保存，但旧文件未能归档：", "Saved under the new name. Could not archive the old file: " },
            { "技能库已有同名技能", "The ability library already contains an ability with this name." },
            { "原版技能注册未成功", "Ability Creator could not register the ability." },
            { "缺失节点的原参数已保留；补齐依赖后请关闭并重新打开技能。", "The missing nodes' original settings were preserved. After installing the dependencies, close and reopen the ability." },
            { "技能结构不完整，已保护原文件并禁止保存/执行：", "The ability graph is incomplete. Saving and execution are disabled to protect the original file: " },
            { "缺少 ", "Missing " },
            { " 个节点：红色占位保留原参数和接线，技能暂停执行；补齐依赖后重新加载。", " nodes. Red placeholders preserve settings and connections. Install the missing dependencies and reload to run the ability." },
            { "技能画布尚未完成完整性检查，请等待加载完成或重新打开技能。", "The canvas integrity check is still pending. Wait for it to finish or reopen the ability." },
            { "编辑器未能显示全部节点", "The editor could not display all nodes" },
            { "编辑器未能还原全部接线", "The editor could not restore all connections" },
            { "编辑器完整性检查失败：", "Editor integrity check failed: " },
            { "文件路径待确认", "File path unconfirmed" },
            { "缺少额外文件：", "Missing extra file: " },
            { "文件存在", "File found" },
            { "声音未注册／尚未加载", "Sound is unregistered or not loaded" },
            { "声音已注册", "Sound registered" },
            { "声音已注册，但音频片段缺失", "Sound registered, but audio clips are missing" },
            { "组件类型可用", "Component type available" },
            { "组件类型缺失／尚未加载", "Component type is missing or not loaded" },
            { "自定义字段资源类型待确认", "Custom field resource type unconfirmed" },
            { "资源可用", "Resource available" },
            { "资源缺失／尚未加载", "Resource is missing or not loaded" },
            { "来源：游戏原版", "Source: base game" },
            { "来源未记录、同名或多个提供者的资源会标成待确认；版本只记录制作环境，不推断最低版本。", "Unrecorded sources, duplicate names, and resources with multiple providers are marked unconfirmed. Versions describe the author's setup." },
            { "子技能超过64个，剩余依赖待确认。", "More than 64 sub-abilities found. Remaining dependencies are unconfirmed." },
            { "节点表不完整，无法完成依赖识别。", "The node list is incomplete. Some dependencies could not be identified." },
            { " 的来源待确认：", " source is unconfirmed: " },
            { "子技能“", "Sub-ability “" },
            { "”依赖未完成读取：", "” dependencies could not be read: " },
            { "”未加载，保留作者已记录的依赖；请同时分享该技能文件。", "” is not loaded. The author's dependencies were kept. Include this ability file when sharing." },
            { "\n共享状态让出次数 ", "\nShared-state relinquishes: " },
            { "\n预览保亮：实验室生成物件及当前光波。关闭 F9 恢复本次预览。", "\nLab effects and beams stay bright. Closing F9 restores the preview." },
            { "  ·  右键拖动面板滚动  ·  拖动标题移动窗口", "  |  Right-drag to scroll  |  Drag title to move" },
            { "  红", "  Red" },
            { "  绿", "  Green" },
            { "  蓝", "  Blue" },
            { " / 全部材质", " / all materials" },
            { " · 顶点 ", " | Vertices " },
            { " 个 · ", " items | " },
            { " 个主特效 · ", " roots | " },
            { " 个已识别模组 · ", " identified mods · " },
            { " 个音频 · 点击名称试听，处理页可调参数。", " sounds. Click to preview; edit parameters on the editing tab." },
            { " 个（节点填 ", " (node slot " },
            { " 行 · 点名字生成", " rows | Click to preview" },
            { " 项来源待确认", " sources unconfirmed" },
            { " 项缺失／未就绪 · ", " missing / not ready · " },
            { "0–60，0 = 立即", "0–60; 0 = instant" },
            { "TORLELIN · 技能依赖 / ", "TORLELIN · Skill dependencies / " },
            { "TORLELIN 技能依赖清单", "TORLELIN ability dependencies" },
            { "TORLELIN 特效调试场", "TORLELIN Effect Lab" },
            { "AAC斩击", "TORLELIN Slash" },
            { "[粒子] ", "[Particles] " },
            { "] 制作版本 ", "] Author version " },
            { "✦ 后处理（泛光等）", "Post processing" },
            { "上一变体", "Previous" },
            { "上向力／世界上方向", "Up force / world up" },
            { "下一变体", "Next" },
            { "不对称", "Asymmetry" },
            { "不透明度", "Opacity" },
            { "不透明度设为 0（按上方时间淡出）", "Set opacity to 0 (fade using transition time)" },
            { "与源颜色相乘", "Multiply source color" },
            { "中", "Medium" },
            { "主体半径", "Radius" },
            { "亮度", "Brightness" },
            { "仅播放粒子，模型发射器绑定所选测试兵种；不施加石化或伤害。", "Plays particles only, using the selected unit for mesh emitters. Does not apply petrification or damage." },
            { "仅预览：资源身份重复，不能可靠地保存为节点引用", "Preview only: ambiguous resource identity; cannot export a reliable node reference." },
            { "以下为候选来源，尚不能确定必需哪个模组：", "Possible sources below; the required mod is unconfirmed:" },
            { "件", " parts" },
            { "会真实施加状态和伤害；清空或关闭 F9 不提前中断状态，重置请停止 AC 测试。", "Applies real status effects and damage. Clear/close keeps their normal recovery running. Stop the AC test to reset." },
            { "位置、时间与网格", "Position, time and mesh" },
            { "作用材质：全部（节点填 -1）", "Material: all (node slot -1)" },
            { "作用材质：第 ", "Material: #" },
            { "依赖分析未完成：", "Dependency analysis did not finish: " },
            { "依赖已随技能保存；旁边的 .dependencies.txt 可直接阅读。", "Dependencies saved with the ability; the adjacent .dependencies.txt is readable." },
            { "依赖检查暂不可用：", "Dependency check unavailable: " },
            { "侧向力／瞄准侧向力", "Side force / aimed side" },
            { "侧面数", "Sides" },
            { "保存备注", "Save note" },
            { "保存失败：", "Save failed: " },
            { "保持当前值", "Keep current" },
            { "保持当前覆盖", "Keep current override" },
            { "候选：", "Candidate: " },
            { "假人大小", "Dummy scale" },
            { "偏移 X", "Offset X" },
            { "偏移 Y", "Offset Y" },
            { "偏移 Z", "Offset Z" },
            { "停止试听", "Stop preview" },
            { "先在 AC 测试场召唤兵种，再刷新并选择目标。目标失效后不会自动换人。", "Spawn units in the AC test scene, then refresh and select a target. Lost targets are never replaced automatically." },
            { "先在上面生成一个特效（点列表里的名字）", "Select a name in the Library to spawn an effect first." },
            { "先在特效库点名字生成，再回这里调色。\n数值可原样用于 RGB 和 HSV 两个调色节点。", "Spawn an effect in the Library, then edit its color here.\nCopy values directly to the RGB or HSV color node." },
            { "光波", "Beams" },
            { "光波调试（可改色、扩张、逐层调节）", "Beam preview: color, size and layers" },
            { "全局", "Global" },
            { "全局播放（忽略距离）", "Global playback (ignore distance)" },
            { "全局（忽略距离）", "Global (ignore distance)" },
            { "全展开", "Expand all" },
            { "全收起", "Collapse" },
            { "共享", "Shared" },
            { "关闭 F9", "Close F9" },
            { "兵种保存流程已完成", "Unit save completed" },
            { "兵种属性", "Unit stats" },
            { "兵种工具", "Unit Tools" },
            { "兵种预览需要进入 AC 编辑器测试场。", "Unit previews require the AC editor test scene." },
            { "其它", "Misc" },
            { "出射口比例", "Start radius" },
            { "分享 favorites.json；对方需安装相同资源模组。替换文件后点击“重新读取”。", "Share favorites.json; recipients need the same resource mods. Replace the file, then click Reload file." },
            { "切换条目或关闭 F9 时也会保存备注。", "Notes also save when switching entries or closing F9." },
            { "刷新兵种", "Refresh unit" },
            { "刷新兵种 列表", "Refresh units" },
            { "刷新列表", "Refresh" },
            { "刷新层级（当前路径：", "Refresh hierarchy (path: " },
            { "刷新素材", "Refresh assets" },
            { "前向力／瞄准前向力", "Forward force / aimed forward" },
            { "剩余亮度", "Remaining brightness" },
            { "动态模糊", "Motion blur" },
            { "包含", "Include" },
            { "包括子物件", "Include children" },
            { "半径（米）", "Radius (m)" },
            { "单位", "Units" },
            { "单步", "Step" },
            { "压暗背景", "Dim background" },
            { "压暗预览（特效保亮）", "Darken preview (keep effects bright)" },
            { "发光亮度", "Emission brightness" },
            { "发射率", "Emission" },
            { "变量", "Variables" },
            { "只播粒子", "Particles only" },
            { "只看主特效", "Roots only" },
            { "只看缺失／待确认", "Only missing / unconfirmed" },
            { "可由兵种节点选中的真实测试兵种；已定身，不移动、不攻击。可尝试农民、侍从或木棒手。", "Real, immobilized Unit. Try Peasant / Squire / Clubber." },
            { "右", "Right" },
            { "启用", "Enable" },
            { "圆环", "Rings" },
            { "在共用调色盘中编辑颜色", "Edit in the shared color palette" },
            { "场上还没有光束、脉冲或流动纹理组件。\n", "No BEAM / PULSE / SCROLLTEX components yet.\n" },
            { "增强版播放声音节点尚未就绪。", "Enhanced Play sound node is not ready." },
            { "备注", "Note" },
            { "备注已保存。", "Note saved." },
            { "备注（未保存）", "Note (unsaved)" },
            { "复制 HSV 节点参数", "Copy HSV node settings" },
            { "复制 RGB 节点参数", "Copy RGB node settings" },
            { "复制文件路径", "Copy file path" },
            { "复制本层参数", "Copy layer settings" },
            { "复制清单", "Copy list" },
            { "复制节点参数", "Copy parameters" },
            { "大", "Large" },
            { "大小", "Size" },
            { "实时调色板（与物体调色共用设置）", "Color palette (shared with Color object)" },
            { "宽度", "Width" },
            { "宽面板", "Wide" },
            { "导出为新光束节点", "Export new BEAM node" },
            { "寿命", "Lifetime" },
            { "小", "Small" },
            { "尚未选择特效", "No effect selected" },
            { "层名筛选", "Filter" },
            { "展开生成物件的粒子和材质检视", "Show particle and material inspector" },
            { "展开部件", "Show parts" },
            { "左侧点选颜色\n下方控制不透明度\n0 = 消失\n1 = 完全显示", "Pick a color at left.\nOpacity below:\n0 = invisible\n1 = opaque" },
            { "已保存：", "Saved: " },
            { "已停止试听。", "Preview stopped." },
            { "已加载", "Loaded" },
            { "已在收藏夹中，可在下方编辑备注。", "Already saved. Edit the note below." },
            { "已复用现有状态：", "Existing status reused: " },
            { "已应用状态：", "Status applied: " },
            { "已收藏", "Saved" },
            { "已收藏，可在下方编辑备注。", "Favorite saved. Edit the note below." },
            { "已新增光束节点。连接执行线和挂载物体后保存技能。", "BEAM node added. Connect execution and target, then save your ability." },
            { "已暂停", "Paused" },
            { "已检查保存的依赖。保存技能会自动更新清单。", "Saved dependencies checked. Saving the ability updates the list." },
            { "已生成播放声音节点；连接物体输入和执行箭头后保存技能。", "Play sound node created. Connect GameObject and execution ports, then save the skill." },
            { "已生成粒子预览：", "Particle preview: " },
            { "已生成预览：", "Preview: " },
            { "已移出收藏夹。", "Removed from favorites." },
            { "幅度", "Amount" },
            { "应用到兵种", "Apply to unit" },
            { "开始", "Start" },
            { "强度", "Intensity" },
            { "当前场景没有可用的后期处理区域。", "No post-process volume found in this scene." },
            { "形状", "Shape" },
            { "径向色相偏移", "Radial hue offset" },
            { "快捷保存遇到错误，请查看日志；不要连续重试", "Quick save failed. Check the log before retrying." },
            { "性能", "Perf" },
            { "恢复场景默认", "Restore scene default" },
            { "恢复场景默认泛光（Ctrl+Shift+B 快速开关）", "Restore scene Bloom (Ctrl+Shift+B toggles)" },
            { "恢复背景", "Restore background" },
            { "恢复默认", "Reset" },
            { "慢频", "Frequency" },
            { "所选变体已失效，请刷新音频库。", "Selected variant is missing. Refresh the library." },
            { "打开特效库选择", "Choose from Library" },
            { "扩张距离", "Flare length" },
            { "技能", "Ability" },
            { "技能依赖", "Skill dependencies" },
            { "技能选择器", "Ability Selector" },
            { "把标记诊断写入日志", "Write mark diagnostics to log" },
            { "把统计写入日志", "Log statistics" },
            { "投射物", "Projectiles" },
            { "抖动", "Jitter" },
            { "持续时间", "Duration" },
            { "按 Ctrl+Shift+F11 检查已保存技能的依赖。", "Press Ctrl+Shift+F11 to check the saved ability's dependencies." },
            { "按路径获取物体", "Get object at path" },
            { "搜索全部5类", "Search all" },
            { "搜索收藏", "Search saved" },
            { "播放", "Play" },
            { "播放倍速（联动音高）", "Speed (changes pitch)" },
            { "播放坐标系", "Playback space" },
            { "播放时长（只读）", "Playback duration (read only)" },
            { "播放时长：", "Playback duration: " },
            { "播放速度 ", "Playback speed " },
            { "播放速度（倍率，影响音高）", "Playback speed (x, changes pitch)" },
            { "收藏", "Save" },
            { "收藏保存失败，原文件未改动：", "Cannot save favorites; original file unchanged: " },
            { "收藏夹", "Favorites" },
            { "收藏文件不可写，请修复后重新读取。", "Favorites are read-only; fix the file and reload it." },
            { "收藏文件已读取。", "Favorites file loaded." },
            { "收藏文件读取失败，原文件未改动：", "Cannot read favorites; original file unchanged: " },
            { "放一个技能（或先在上面生成特效）就会出现在这里。", "Run an ability or spawn an effect to inspect it here." },
            { "放弃备注并重读", "Discard note / reload" },
            { "文件已保存；技能库刷新失败，请重启游戏后使用", "File saved; library refresh failed. Restart the game before using this ability." },
            { "文件：", "File: " },
            { "无法读取技能依赖；技能文件保持原样。", "Cannot read dependencies; the ability file was kept unchanged." },
            { "无法隔离该资源的粒子组件，预览已取消。", "The particle components could not be isolated. Preview cancelled." },
            { "旧技能依赖已补扫；保存技能后才写入文件。", "Legacy ability scanned; dependencies are written only when you save." },
            { "时间基准", "Time base" },
            { "明度 V", "Value V" },
            { "是", "Yes" },
            { "显示轴线和截面（绿起点、红终点）", "Show guides (green start, red end)" },
            { "景深", "Depth of field" },
            { "暂停", "Pause" },
            { "暂无匹配收藏。可在素材目录中点击“收藏”，搜索也支持备注。", "No matching favorites. Save entries from the Catalog; search also matches notes." },
            { "暗角", "Vignette" },
            { "替换源色相", "Replace source hue" },
            { "朝向更新", "Facing update" },
            { "未选择兵种", "No unit selected" },
            { "末端半径倍数", "End radius" },
            { "本层参数已复制到剪贴板。", "Layer settings copied." },
            { "本层色相偏移", "Layer hue offset" },
            { "材质", "Material" },
            { "材质与颜色", "Material and color" },
            { "来源: 待确认", "Source: unconfirmed" },
            { "来源: 游戏原版", "Source: base game" },
            { "来源待确认", "Source unconfirmed" },
            { "柔和阈值", "Soft knee" },
            { "标记诊断（每个节点和兵种最多每 2 秒记录一次）", "Mark diagnostics (at most once per node/unit every 2 seconds)" },
            { "根物体 / 全部材质", "Root / all materials" },
            { "检查", "Check" },
            { "检查说明", "Check notes" },
            { "检查间隔（秒）", "Check interval (s)" },
            { "模拟速度", "Simulation" },
            { "横向", "Across" },
            { "正在保存……", "Saving..." },
            { "正在保存兵种……", "Saving unit..." },
            { "正在保存，请稍候……", "Saving; please wait..." },
            { "正在分批准备素材，可继续操作：", "Loading in batches; controls remain available: " },
            { "正在检查已保存技能……", "Checking saved ability..." },
            { "正在试听：", "Playing: " },
            { "正在读取波形概览……", "Reading waveform overview..." },
            { "此处需要目标兵种；摄像机方向和远离自身没有可用的身体部位目的地。", "Direction modes require a target Unit here; camera direction and away-from-me have no body-part destination." },
            { "此音频不能显示波形，仍可试听。 ", "Waveform unavailable; audio preview remains available. " },
            { "武器", "weapons" },
            { "水平", "Horizontal" },
            { "没有匹配的光波。可从 AC 触发技能或生成上方样例。", "No matching beams. Run an AC ability or create an example above." },
            { "沿长度色相", "Hue along" },
            { "泛光 · 关闭", "Bloom: Off" },
            { "泛光 · 开启", "Bloom: On" },
            { "泛光 · 默认", "Bloom: default" },
            { "泛光: 关", "Bloom: off" },
            { "泛光: 开", "Bloom: on" },
            { "泛光强度", "Bloom intensity" },
            { "泛光阈值", "Bloom threshold" },
            { "波动幅度", "Wave amount" },
            { "波数", "Wave count" },
            { "波纹", "Waves" },
            { "波速", "Wave speed" },
            { "流动与波形", "Flow and waves" },
            { "测试假人（自身目标）", "Dummy unit (Self target)" },
            { "淡出并停止", "Fade out and stop" },
            { "混合", "Blend" },
            { "清空生成的特效", "Clear spawned effects" },
            { "清空预览", "Clear preview" },
            { "清除", "Clear" },
            { "渐变时间（秒）", "Transition time (s)" },
            { "游戏已暂停：颜色渐变也暂停，继续播放后推进。", "Game paused: color transition resumes with playback." },
            { "游戏时间", "Game time" },
            { "游戏时间（跟随暂停和慢动作）", "Game time (follows pause and slow motion)" },
            { "源时长（只读）", "Source duration (read only)" },
            { "源时长：", "Source duration: " },
            { "源色：与原色相乘", "Source: multiply color" },
            { "源色：替换原色相", "Source: replace hue" },
            { "源颜色", "Source color" },
            { "滚动速度", "Scroll speed" },
            { "滚转", "Roll" },
            { "点击名称直接预览；收藏夹不分大类。", "Click a name to preview. All types share one list." },
            { "点击名称预览；播放、单步和重播在窗口底部。搜索支持空格分词。", "Click a name to preview. Playback controls are below. Separate search terms with spaces." },
            { "爆炸", "explosions" },
            { "版本不同：当前 ", "Version differs: current " },
            { "版本为制作时记录，不代表最低兼容版本。请连同 .ability 一起分享此说明。", "Version records the author's environment; it is not a minimum supported version. Share this file with the .ability." },
            { "物件 ", "Object " },
            { "物体", "Gameobjects" },
            { "物体工具", "Gameobject Tools" },
            { "特效", "Effects" },
            { "特效库", "Library" },
            { "状态会真实应用到测试兵种；其他资源在空地生成。重置兵种请停止 AC 测试。", "Status effects really apply to test units; other resources spawn in the world. Stop the AC test to reset units." },
            { "状态初始化失败；请停止 AC 测试并重新召唤兵种，详情见日志。", "Status initialization failed. Stop the AC test and respawn the unit; details are in the log." },
            { "状态按原逻辑结束；重置请停止 AC 测试。调色请用只播粒子。", "The status follows its normal lifecycle. Stop the AC test to reset; use Particles only for color editing." },
            { "独立预览房间", "Preview room" },
            { "环境光遮蔽", "Ambient occlusion" },
            { "环数", "Ring count" },
            { "环绕色相", "Hue around" },
            { "生成", "Spawn" },
            { "生成三层参考样例", "Create 3-layer example" },
            { "生成单层光波", "Create single beam" },
            { "生成播放声音节点", "Create Play sound node" },
            { "画面", "Screen" },
            { "白色检测范围（仅 AC 测试场，Alt+F8）", "White detection range (AC test arena only, Alt+F8)" },
            { "目标", "Target" },
            { "目标: ", "Target: " },
            { "目标已失效或未选择；请在 AC 测试场重新选择兵种。", "The target is missing or no longer available. Select an AC test unit again." },
            { "目标身体部位", "Target body part" },
            { "相位", "Phase" },
            { "真实时间", "Unscaled time (real time)" },
            { "真实时间（不受慢动作影响）", "Unscaled time" },
            { "瞄准更新方式", "Aim update" },
            { "禁用", "Disable" },
            { "移除", "Remove" },
            { "空间音效（物体位置）", "Spatial (object position)" },
            { "粒子", "particles" },
            { "粒子 #", "Particle #" },
            { "粒子需要兵种模型；请先选择 AC 测试兵种。", "This particle needs a unit mesh. Select an AC test unit first." },
            { "素材目录", "Catalog" },
            { "紧凑", "Compact" },
            { "红方", "Red" },
            { "纵向", "Vertical" },
            { "组件", "Inspect" },
            { "终点半径倍率", "End radius multiplier" },
            { "绕轴旋转", "Rotation around axis" },
            { "绕轴色相变化", "Hue around axis" },
            { "继续", "Resume" },
            { "编辑器尚未准备好，请稍后再试", "Editor is not ready. Try again later." },
            { "缩放", "Scale" },
            { "缺失节点暂不能复制；原参数和接线仍会保留。", "Missing nodes cannot be copied; original parameters and connections are preserved." },
            { "缺少额外文件", "Missing extra file" },
            { "缺少／未加载模组", "Missing / unloaded mod" },
            { "背景压暗（独立于泛光）", "Background dimming (independent of Bloom)" },
            { "背景：正常", "Background: normal" },
            { "自动曝光", "Auto exposure" },
            { "自动重播（等待渐变结束）", "Auto replay after transition" },
            { "自动预览", "Auto preview" },
            { "色彩校正", "Color grading" },
            { "色相 H", "Hue H" },
            { "色相变化速度", "Hue speed" },
            { "色相饱和度", "Hue saturation" },
            { "节点 #", "Node #" },
            { "节点参数已复制。", "Node parameters copied." },
            { "节点性能", "Node performance" },
            { "节点提供者未加载", "Missing node provider" },
            { "范围", "Range" },
            { "蓝方", "Blue" },
            { "裁剪为空或此音频不支持读取采样；可设0–0试听完整音频。", "Trim is empty or samples are unavailable. Set trim to 0-0 to preview the full sound." },
            { "裁剪开始（秒）", "Trim start (s)" },
            { "裁剪结束必须晚于开始，0表示播到末尾。", "Trim end must follow start; 0 plays to the end." },
            { "裁剪结束（0=末尾）", "Trim end (0 = full)" },
            { "裁剪结束（秒，0 为完整）", "Trim end (s, 0 = full)" },
            { "触发器", "Triggers" },
            { "记录制作时版本；不自动下载或修改资源。保存后清单随 .ability 一起携带。", "Records the author's version. Resources are unchanged. The list travels with the saved .ability." },
            { "设", "Set" },
            { "试听 / 重播", "Preview / Replay" },
            { "试听为2D，不受慢放影响；改参数后点击重播。节点仍在连接的物体位置播放，随机变体由游戏选择。", "2D preview ignores slow motion; replay after edits. Nodes play at connected objects and let the game choose variants." },
            { "试听为2D；改参数后点击重播。节点可选择物体位置或全局播放，随机变体由游戏选择。", "Preview is 2D; replay after changing parameters. Nodes support spatial or global playback. The game selects random variants." },
            { "该资源不是兵种状态，请使用自动预览或只播粒子。", "This resource is not a unit status effect. Use Auto preview or Particles only." },
            { "该资源没有粒子系统，请使用自动预览。", "This resource has no particle system. Use Auto preview." },
            { "该资源身份重复，仅可临时预览，不能可靠地收藏和分享。", "This resource has an ambiguous identity; it supports temporary preview only." },
            { "该音频无法放大，已按音量1试听。", "Gain is unavailable; preview uses volume 1." },
            { "详细节点日志", "Verbose node logs" },
            { "语言偏好保存失败：", "Language preference could not be saved: " },
            { "说明: ", "Note: " },
            { "请先保存一次", "Save once first" },
            { "请先在原版保存页完成首次保存", "Complete the first save in the original save panel." },
            { "请先在音频库选择音效。", "Select a sound from the library first." },
            { "请先打开 AC 技能画布。", "Open an AC skill graph first." },
            { "请在保存页补齐名称、价格和图标", "Enter a name, price and icon in the save panel." },
            { "请在原版窗口完成保存", "Complete saving in the original window." },
            { "请输入有效的音频参数。", "Enter valid audio parameters." },
            { "请选择有音频片段的条目。", "Select a sound containing audio clips." },
            { "调色", "Color" },
            { "调试预览", "Debug preview" },
            { "贴图滚动", "Texture scroll" },
            { "贴图重复", "Texture repeat" },
            { "资源尚未就绪或缺失；条目会保留，请刷新素材或检查所需模组。", "Resource is loading or missing. Favorite kept; refresh assets or check required mods." },
            { "资源已加载", "Resource loaded" },
            { "资源未加载／失效", "Missing / invalid resource" },
            { "资源状态暂不可用", "Resource status unavailable" },
            { "起点半径倍率", "Start radius multiplier" },
            { "轮廓与挂载", "Shape and attachment" },
            { "轴向色相变化", "Hue along axis" },
            { "输入数值后点击“应用”；导出会新增节点。\n色相设置用于连续色相材质；径向色差使用不同半径的层。", "Type a value and press Set. Export creates a new node.\nHue controls use Continuous hue; radial colors use separate layers." },
            { "边数", "Side count" },
            { "边缘柔化", "Soft edges" },
            { "过渡时间（s）", "Transition (s)" },
            { "运行技能", "Run ability" },
            { "运行时优化", "Runtime optimization" },
            { "进入", "Enter" },
            { "连接的物体", "Connected objects" },
            { "选择物体、渲染器或材质槽后，复制下方路径。\n选择渲染器时，将路径节点的组件输出连接到调色节点的组件输入。", "Select an object, Renderer or material slot; copy its path below.\nFor a Renderer, connect the path node's Component output to Color." },
            { "选择音效", "Select a sound" },
            { "选最新", "Latest" },
            { "透明度", "alpha" },
            { "速度", "Speed" },
            { "速度 ", "Speed " },
            { "逻辑", "Logic" },
            { "采样未开启。减少日志、重复扫描和协程分配。\n带逻辑的对象完整生成；纯视觉预算见统计与配置。", "Profiling is off. Fewer logs, scans and coroutine allocations.\nLogic-bearing objects stay intact; visual budgets are configurable." },
            { "采样统计（1 秒窗口）", "Profile (1 s window)" },
            { "重复", "Repeat" },
            { "重复间隔（秒）", "Repeat interval (s)" },
            { "重播当前预览", "Replay preview" },
            { "重播时从原色渐变到目标色；短寿命特效可能提前结束。\n复制参数包含过渡时长；无效输入保留上次有效值。", "Replay fades from original to target color; short effects may end first.\nCopied settings include transition time. Invalid input keeps the last value." },
            { "重播特效", "Replay" },
            { "重新检查已保存技能", "Recheck saved ability" },
            { "重新读取", "Reload file" },
            { "长度", "Length" },
            { "阈值", "Threshold" },
            { "随机", "Random" },
            { "随机变体", "Random variant" },
            { "需要：", "Required: " },
            { "音量 / 增益", "Volume / Gain" },
            { "音量/音高为0–3，倍速为0.1–3，裁剪时间不能为负。", "Volume/pitch: 0-3; speed: 0.1-3; trim times must be nonnegative." },
            { "音频", "Audio" },
            { "音频处理", "Sound editing" },
            { "音频库", "Sound library" },
            { "音频库尚未就绪，请稍后刷新。", "Sound library is not ready. Refresh later." },
            { "音高（0按1处理）", "Pitch (0 = 1)" },
            { "预览失败：", "Preview failed: " },
            { "颜色 B", "Color B" },
            { "颜色 G", "Color G" },
            { "颜色 R", "Color R" },
            { "额外文件: ", "Extra file: " },
            { "饱和 S", "Saturation S" },
            { "饱和度", "Saturation" },
            { "首次保存后自动生成依赖清单。", "The first save creates the dependency list." },
            { "（不使用：使用上方 AC 技能）", "(not used - use the AC ability above)" },
            { "；制作时 ", "; author " },
            { "🔍 检视（游戏特效也能调）", "Inspect spawned effects" }
        };

        /// <summary>
        /// One node of a prefix tree over UTF-16 characters. The characters on the path from the
        /// root to a node spell out a prefix of one or more table keys. DisplayLocked walks this
        /// tree character by character to find every key that starts at a given position in the
        /// input.
        /// </summary>
        private sealed class Trie
        {
            /// <summary>
            /// Non-null only on a node where a whole key ends, and it then holds that key's
            /// translation. Nodes that merely lie on the way to longer keys keep null. A key that
            /// is a prefix of another still gets its own Value on an interior node: "Replay" ends
            /// partway along the path to "Replay preview". This is how the scan sees both candidate
            /// lengths in a single walk.
            /// </summary>
            internal string Value;
            /// <summary>
            /// Next-character links. The reference is readonly, but the dictionary itself is filled
            /// in by BuildTrie when keys are inserted.
            /// </summary>
            internal readonly Dictionary<char, Trie> Children = new Dictionary<char, Trie>();
        }

        /// <summary>
        /// Prefix tree over the keys of ToEnglish, so it matches Chinese text. It stays null until
        /// the first Display call with `english` true builds it inside the lock, and is reused
        /// after that.
        /// </summary>
        private static Trie _enTrie;
        /// <summary>
        /// Prefix tree over the keys of ToChinese, so it matches English text. It is built on the
        /// first Display call with `english` false, under the same lock, and then kept.
        /// </summary>
        private static Trie _zhTrie;
        /// <summary>
        /// Lock taken by Display around all of its work. The caches are ordinary Dictionary
        /// instances, and the tries are created lazily on first use. Without the lock, two threads
        /// could corrupt a cache or build the same trie twice. T does not take this lock, because
        /// it only reads the fixed tables.
        /// </summary>
        private static readonly object _displayGate = new object();
        /// <summary>
        /// Results of phrase replacement for Chinese-to-English calls, keyed by the exact input
        /// string with ordinal comparison. It holds every input that missed the whole-string table,
        /// including inputs that came back unchanged, so repeated misses skip the scan. Its size is
        /// bounded by the wholesale clear at 512 entries in DisplayLocked.
        /// </summary>
        private static readonly Dictionary<string, string> _englishCache = new Dictionary<string, string>(System.StringComparer.Ordinal);
        /// <summary>
        /// Same memo for English-to-Chinese calls. It is kept apart from the English cache because
        /// the same input string can produce a different result in each direction.
        /// </summary>
        private static readonly Dictionary<string, string> _chineseCache = new Dictionary<string, string>(System.StringComparer.Ordinal);

        /// <summary>
        /// Whole-string lookup only; it never translates part of a string. On a hit it returns the
        /// table value. On a miss it returns the very same string it was given, which lets
        /// DisplayLocked detect the hit by comparing result and input. It neither locks nor caches.
        /// </summary>
        internal static string T(string value, bool english)
        {
            // Null and empty inputs come straight back. Dictionary.TryGetValue would throw on a
            // null key, so this guard is what makes T safe to call with null.
            if (string.IsNullOrEmpty(value)) return value;
            string translated;
            // Example: T("Replay", false) finds the key in ToChinese and returns its Chinese text.
            // T("Replay!", false) has no exact key, so it returns "Replay!" unchanged.
            return (english ? ToEnglish : ToChinese).TryGetValue(value, out translated) ? translated : value;
        }

        /// <summary>
        /// Shorthand that always translates toward English, that is, with Chinese source text,
        /// under the same lock and caching as the two-argument form.
        /// </summary>
        internal static string Display(string value)
        {
            // Passes true, which selects ToEnglish and the Chinese-keyed trie.
            return Display(value, true);
        }

        /// <summary>
        /// Public entry point for translation that also handles phrases embedded in longer strings.
        /// It serializes the call and then delegates the real work to DisplayLocked.
        /// </summary>
        internal static string Display(string value, bool english)
        {
            // The lock is held for the whole translation. That includes building the trie on a
            // direction's first call, so concurrent callers wait instead of seeing a half-built
            // tree.
            lock (_displayGate)
                return DisplayLocked(value, english);
        }

        /// <summary>
        /// Resolves text in three stages, each cheaper than the next. First a whole-string hit in
        /// the table, which is not cached. Then a cached earlier result. Finally a left-to-right
        /// scan that replaces the longest known phrase starting at each position and copies
        /// everything else through untouched. The caller must already hold _displayGate.
        /// </summary>
        private static string DisplayLocked(string value, bool english)
        {
            // Null and empty strings are returned as given, so they never reach the cache, where a
            // null key would throw.
            if (string.IsNullOrEmpty(value)) return value;
            // Whole-string match first, so exact table entries always win over piecewise
            // replacement.
            string exact = T(value, english);
            // String inequality in C# compares contents, so this tests whether T found an entry.
            // Exact hits return here without being cached, because a table lookup is already as
            // cheap as a cache lookup.
            if (exact != value) return exact;
            // Picks the cache for the requested direction; results for the two directions never
            // mix.
            var cache = english ? _englishCache : _chineseCache;
            string cached;
            // A cached entry is returned as is. This covers both translated and unchanged results
            // from earlier calls with the same input.
            if (cache.TryGetValue(value, out cached)) return cached;
            // Builds the trie for this direction on first use and stores it in the static field,
            // so later calls reuse it. The English-target trie comes from ToEnglish keys, and the
            // Chinese-target trie from ToChinese keys.
            Trie trie = english ? (_enTrie ?? (_enTrie = BuildTrie(ToEnglish)))
                                : (_zhTrie ?? (_zhTrie = BuildTrie(ToChinese)));
            // Output is assembled piece by piece: translations for matched phrases and original
            // characters everywhere else.
            var sb = new StringBuilder();
            // Current position in the input; each pass of the loop either consumes a whole matched
            // phrase or exactly one character.
            int i = 0;
            // Runs until every character of the input has been either replaced or copied, so no
            // text is dropped.
            while (i < value.Length)
            {
                // Length of the longest acceptable key found starting at position i. Zero means no
                // key matched here.
                int length = 0;
                // Translation belonging to that longest key. It is only read when length is above
                // zero.
                string translation = null;
                // Each position starts a fresh walk from the root of the trie.
                Trie node = trie;
                // Extends the candidate phrase one character at a time, from i toward the end of
                // the input, for as long as the trie has a matching path.
                for (int j = i; j < value.Length; j++)
                {
                    Trie child;
                    // Stops as soon as no key continues with this character. Longer candidates
                    // from this start point are impossible, so the walk ends early rather than
                    // scanning to the end of the string.
                    if (!node.Children.TryGetValue(value[j], out child)) break;
                    // Moves one character deeper into the tree; node now stands for the text
                    // value[i..j].
                    node = child;
                    // A complete key is accepted here in two cases. In the Chinese-to-English
                    // direction it is accepted anywhere, since Chinese text has no spaces between
                    // words. In the English-to-Chinese direction it must sit on word boundaries:
                    // the character before position i and the character after position j must be
                    // missing, or be neither a letter nor a digit. For example, "Play" inside
                    // "Replaying" is rejected because 'e' precedes it.
                    if (node.Value != null && (english || (i <= 0 || !char.IsLetterOrDigit(value[i - 1])) &&
                        (j + 1 >= value.Length || !char.IsLetterOrDigit(value[j + 1]))))
                    {
                        // Overwritten each time a longer accepted key ends further along the walk,
                        // so the last value kept is the longest match. Example: for "Replay
                        // preview!", the key "Replay" is accepted first with length 6, then
                        // "Replay preview" replaces it with length 14.
                        length = j - i + 1;
                        // Kept together with length so the winning key's translation is appended,
                        // not one belonging to a shorter prefix.
                        translation = node.Value;
                    }
                }
                // A match consumes the whole phrase. Otherwise a single character is copied and
                // the scan retries from the next position. Example in the English direction:
                // "正在试听：Foo" matches the five-character key "正在试听：" and becomes "Playing: ", then
                // 'F', 'o' and 'o' are copied, giving "Playing: Foo".
                if (length > 0)
                {
                    // The translation replaces the matched source text in full; the original
                    // characters of the phrase are not kept.
                    sb.Append(translation);
                    // Jumps past the matched phrase, so matches never overlap. Matching is greedy
                    // from left to right: a phrase that starts earlier wins over a longer one that
                    // would have started inside it.
                    i += length;
                }
                else sb.Append(value[i++]);
            }
            // The result may equal the input when nothing matched. It is stored anyway so the next
            // identical call skips the scan.
            string result = sb.ToString();
            // Once 512 entries are stored, the whole cache is emptied before the new entry is
            // added, rather than removing single old entries. It therefore never exceeds 512
            // entries, and right after a clear it holds just this one.
            if (cache.Count >= 512) cache.Clear();
            // The indexer sets or replaces the entry, so storing the same input twice cannot
            // throw.
            cache[value] = result;
            // Returns the freshly built string. Later calls with equal input get the cached
            // string.
            return result;
        }

        /// <summary>
        /// Turns one table into a prefix tree whose paths spell its keys, for use by DisplayLocked.
        /// It reads the table's contents at the moment it runs. Entries added to the dictionary
        /// later would not appear in an already built trie or in cached results.
        /// </summary>
        private static Trie BuildTrie(Dictionary<string, string> map)
        {
            // The root stands for the empty prefix and never carries a Value, so a match always
            // covers at least one character.
            var root = new Trie();
            // Each table entry is inserted independently. Keys sharing a prefix share nodes, so
            // "Replay" and "Replay preview" use one path.
            foreach (var kv in map)
            {
                // Keys shorter than three UTF-16 characters are left out of phrase replacement and
                // can only match as whole strings through T. For example, "播放" is two characters,
                // so "播放器" passes through Display unchanged, while "Red" (three characters) is
                // still eligible.
                if (kv.Key.Length < 3) continue;
                // Every key's walk starts at the root.
                Trie node = root;
                // Follows the key one UTF-16 character at a time. Text outside the Basic
                // Multilingual Plane, such as the magnifier symbol in one key, simply uses two
                // nodes for its surrogate pair.
                foreach (char ch in kv.Key)
                {
                    // Receives the existing node for this character when one is already present.
                    Trie child;
                    // Creates a node only when no earlier key has used this path yet.
                    if (!node.Children.TryGetValue(ch, out child))
                    {
                        // A new node starts with a null Value, so it does not count as a match
                        // until a key ends on it.
                        child = new Trie();
                        // Links the new node under the current one; because the lookup just
                        // failed, this Add cannot meet a duplicate character.
                        node.Children.Add(ch, child);
                    }
                    // Descends one level; after the loop, node is the last character of the key.
                    node = child;
                }
                // Marks the node as a complete key. Table keys are unique, so no two entries ever
                // write to the same node.
                node.Value = kv.Value;
            }
            // The finished root is returned to DisplayLocked, which stores it in the static field
            // for this direction.
            return root;
        }
    }
}
