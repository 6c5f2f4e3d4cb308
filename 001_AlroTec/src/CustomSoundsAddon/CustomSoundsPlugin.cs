using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace CustomSoundsAddon
{
    // Loads .wav files from BepInEx/plugins/AlroTecSounds into a custom category in the in-game
    // sound select menu. The folder is created on first run if it doesn't exist yet.
    //
    // To add more sounds: drop .wav files into that folder (no plugin edit / rebuild needed), then
    // restart the game. Each sound shows up in the sound select UI under the "# Custom" category.
    //
    // WAV format notes: only 16-bit PCM is accepted. Other bit depths or float WAVs are skipped.
    //
    // Loudness: a file named "auto@name.wav" is normalized to a shared target RMS (LoudnessTarget).
    // A numeric prefix sets a manual multiplier instead — e.g. "2@shout.wav" boosts this one ~2x
    // (capped at 20x). Without a prefix the clip keeps its recorded level. Every clip is soft-clipped
    // afterwards. The prefix never appears in the sound menu.
    //
    // Registration waits for the SoundPlayer service and its SoundBank, then appends the category.
    [BepInPlugin(Guid, "TABS Custom Sounds", "1.0.0")]
    [BepInDependency("quavelor.tabs.crashguard", "1.0.1")]
    public class CustomSoundsPlugin : BaseUnityPlugin
    {
        public const string Guid = "quavelor.tabs.customsounds";
        public const string CategoryName = "# Custom";

        // Clips loaded with the "auto@" prefix are normalized to this RMS, then soft-clipped if a
        // transient pokes past the threshold. Use values like "2@name.wav" for a fixed multiplier instead.
        public const float LoudnessTarget = 0.25f;

        static readonly HashSet<string> AlreadyRegistered = new HashSet<string>();

        void Awake()
        {
            try
            {
                AlroTec.ExampleContentInstaller.Ensure(Logger);
                string dir = Path.Combine(Paths.PluginPath, "AlroTecSounds");
                if (!Directory.Exists(dir))
                {
                    try
                    {
                        Directory.CreateDirectory(dir);
                        Logger.LogInfo("TABS Custom Sounds: 音效目录不存在，已自动创建：" + dir);
                        Logger.LogInfo("TABS Custom Sounds: 把 .wav 放进这个目录，重启游戏后就会出现在音效菜单的 \"# Custom\" 分类里。");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning("TABS Custom Sounds: 创建音效目录失败（手动建一个即可）：" + dir + " —— " + ex.Message);
                    }
                    // Returns whether or not the folder could be created, since a folder that did
                    // not exist has no files to load yet.
                    return;
                }
                string[] files = Directory.GetFiles(dir, "*.wav");
                if (files.Length == 0)
                {
                    Logger.LogInfo("TABS Custom Sounds: 音效目录里没有 .wav：" + dir);
                    return;
                }
                // The SoundPlayer service may not be registered yet. Wait until
                // ServiceLocator.GetService<SoundPlayer>() exists, then grab its .soundBank instance and
                // inject ours. Gives up after 600 frames.
                StartCoroutine(RegisterWhenReady(files, dir));
            }
            catch (Exception ex)
            {
                Logger.LogError("TABS Custom Sounds: 初始化失败: " + ex);
            }
        }

        IEnumerator RegisterWhenReady(string[] files, string dir)
        {
            SoundPlayer player = null;
            // Each yield waits one frame, so 600 passes wait 600 frames.
            for (int i = 0; i < 600; i++)
            {
                try { player = ServiceLocator.GetService<SoundPlayer>(); } catch { player = null; }
                if (player != null && player.soundBank != null) break;
                yield return null;
            }
            if (player == null || player.soundBank == null)
            {
                Logger.LogError("TABS Custom Sounds: 等不到 SoundPlayer/SoundBank，放弃注册。");
                yield break;
            }
            // A failing scan is ignored so the category is still registered.
            try { AlroTec.SoundVolumeFixPatch.ScanBank(player.soundBank); } catch { /* optional */ }
            int n = Register(player.soundBank, files, Logger);
            Logger.LogInfo(string.Format("TABS Custom Sounds: 已注册 {0} 个音效到分类 \"{1}\"（共扫描 {2} 个 wav，目录 {3}）",
                n, CategoryName, files.Length, dir));
        }

        // Append a category holding one entry per file to <paramref name="bank"/>.
        //
        // Two file-name prefixes, stripped before the name is used as the sound reference:
        //   auto@X   -> gain = -99 sentinel: the clip is normalized to LoudnessTarget from its raw
        //               file level, however loud (or quiet) the source wav was.
        //   N@X      -> explicit multiplier (e.g. 2@, 0.5@), clamped to 0.01..20.
        //   (none)   -> flat: the clip's own level is used as-is. Prefer this for SOURCE audio whose
        //               level is already deliberate (recorded quiet, or loud on purpose) — pass it
        //               through to the ability's volume knob instead.
        public static int Register(SoundBank bank, string[] files, BepInEx.Logging.ManualLogSource log)
        {
            if (bank == null) return 0;
            SoundBankCategory cat = FindCategory(bank, CategoryName);
            if (cat == null)
            {
                cat = new SoundBankCategory
                {
                    categoryName = CategoryName,
                    soundEffects = new SoundEffectInstance[0],
                    volumeMultiplier = 1f,
                    pitchMultiplier = 1f,
                    minDistanceMultiplier = 1f,
                    maxDistanceMultiplier = 1f,
                };
                // The Categories array is replaced by a copy with the new category appended, not
                // resized in place. The same copy-and-replace is used for soundEffects below.
                var list = new List<SoundBankCategory>(bank.Categories ?? new SoundBankCategory[0]);
                list.Add(cat);
                bank.Categories = list.ToArray();
            }
            int added = 0;
            for (int i = 0; i < files.Length; i++)
            {
                string path = files[i];
                string name = Path.GetFileNameWithoutExtension(path);
                if (string.IsNullOrEmpty(name)) continue;
                float gain = 1f;
                // Length > 5 leaves a bare "auto@" name unstripped instead of reducing it to an
                // empty name. -99 is a non-positive gain, which LoadWav treats as the normalize
                // request.
                if (name.Length > 5 && name.Substring(0, 5).Equals("auto@", StringComparison.OrdinalIgnoreCase))
                {
                    gain = -99f;
                    name = name.Substring(5);
                }
                else if (name.Length > 1 && name[0] >= '0' && name[0] <= '9')
                {
                    int at = name.IndexOf('@');
                    float g;
                    if (at > 0 && float.TryParse(name.Substring(0, at),
                        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out g))
                    {
                        gain = Mathf.Clamp(g, 0.01f, 20f);
                        name = name.Substring(at + 1);
                    }
                }
                // Duplicates are checked against the category and against every name registered
                // earlier in this process.
                if (HasSound(cat, name) || AlreadyRegistered.Contains(name)) continue;
                UnityEngine.AudioClip clip = LoadWav(path, name, log, gain);
                if (clip == null) continue;
                var eff = new SoundEffectInstance();
                eff.soundRef = name;
                eff.clipTypes = new[] {
                    new SoundEffectVariations {
                        materialType = SoundEffectVariations.MaterialType.Default,
                        clips = new[] { clip },
                    }
                };
                eff.volume = new Vector2(1f, 1f);
                eff.pitch = new Vector2(1f, 1f);
                eff.priority = 128;
                eff.maxInstances = 10;
                eff.cooldown = 0.05f;
                eff.spatialBlend = 1f;
                eff.reverbZoneMix = 1f;
                eff.minDistance = 12f;
                eff.maxDistance = 120f;
                var effList = new List<SoundEffectInstance>(cat.soundEffects ?? new SoundEffectInstance[0]);
                effList.Add(eff);
                cat.soundEffects = effList.ToArray();
                AlreadyRegistered.Add(name);
                added++;
                if (log != null) log.LogInfo("   + " + name + "  (" + clip.length.ToString("0.00") + "s" +
                    (gain != 1f ? ", 增益 x" + gain.ToString("0.##") : "") + ")");
            }
            return added;
        }

        static SoundBankCategory FindCategory(SoundBank bank, string name)
        {
            if (bank.Categories == null) return null;
            for (int i = 0; i < bank.Categories.Length; i++)
            {
                SoundBankCategory c = bank.Categories[i];
                if (c != null && c.categoryName == name) return c;
            }
            return null;
        }

        static bool HasSound(SoundBankCategory category, string soundRef)
        {
            if (category.soundEffects == null) return false;
            for (int i = 0; i < category.soundEffects.Length; i++)
            {
                SoundEffectInstance e = category.soundEffects[i];
                if (e != null && e.soundRef == soundRef) return true;
            }
            return false;
        }

        // gain <= 0  : normalize to LoudnessTarget (perceived loudness, RMS-based)
        // gain  > 0  : multiply by gain
        // both end with a soft clip just above the threshold so no overs survive
        public static UnityEngine.AudioClip LoadWav(string path, string clipName, BepInEx.Logging.ManualLogSource log, float gain = 1f)
        {
            try
            {
                byte[] data = File.ReadAllBytes(path);
                // 44 bytes is the smallest canonical header: 12 for RIFF/size/WAVE, 24 for the fmt
                // chunk and 8 for the data chunk header.
                if (data.Length < 44) { Err(log, path, "文件太小"); return null; }
                if (BytesToString(data, 0, 4) != "RIFF" || BytesToString(data, 8, 4) != "WAVE") { Err(log, path, "不是 RIFF/WAVE 文件"); return null; }

                // Walk the chunk list to find "fmt " and "data". Most files have them at fixed offsets, but
                // some encoders insert LIST/INFO or JUNK chunks before data.
                int channels = 1, sampleRate = 44100, bits = 16, format = 1;
                int dataStart = -1, dataLen = 0;
                // Chunks start after the 12-byte RIFF header.
                int p = 12;
                while (p + 8 <= data.Length)
                {
                    string chunkId = BytesToString(data, p, 4);
                    int chunkSize = BitConverter.ToInt32(data, p + 4);
                    int chunkData = p + 8;
                    if (chunkId == "fmt ")
                    {
                        format = BitConverter.ToInt16(data, chunkData);
                        channels = BitConverter.ToInt16(data, chunkData + 2);
                        sampleRate = BitConverter.ToInt32(data, chunkData + 4);
                        // Offsets inside the fmt body: format 0, channels 2, sample rate 4, byte
                        // rate 8, block align 12, bits per sample 14.
                        bits = BitConverter.ToInt16(data, chunkData + 14);
                    }
                    else if (chunkId == "data")
                    {
                        // The walk ends at data, so an fmt chunk placed after it is never read,
                        // and the defaults (PCM, 16-bit, mono, 44100) are used.
                        dataStart = chunkData; dataLen = chunkSize; break;
                    }
                    // A zero or negative size ends the walk, so the position always moves forward.
                    if (chunkSize <= 0) break;
                    // Chunk bodies are padded to an even length: a 7-byte chunk takes 8 bytes
                    // before the next id.
                    p = chunkData + chunkSize + (chunkSize % 2);
                }
                if (dataStart < 0) { Err(log, path, "找不到 data 块"); return null; }
                if (format != 1 || bits != 16) { Err(log, path, "只支持 16-bit PCM（当前 format=" + format + " bits=" + bits + "）"); return null; }
                // A declared data size longer than the file is cut down to the bytes actually
                // present.
                if (dataStart + dataLen > data.Length) dataLen = data.Length - dataStart;
                if (channels < 1) channels = 1;

                // An odd trailing byte is dropped.
                int sampleCount = dataLen / 2;
                float[] samples = new float[sampleCount];
                float peak = 0f;
                double sumSq = 0.0;
                for (int i = 0; i < sampleCount; i++)
                {
                    // Dividing by 32768 maps -32768..32767 to -1..about 0.99997.
                    float v = BitConverter.ToInt16(data, dataStart + i * 2) / 32768f;
                    samples[i] = v;
                    float abs = v < 0 ? -v : v;
                    if (abs > peak) peak = abs;
                    sumSq += (double)v * v;
                }
                // average of raw squared samples over the whole file, including any tiny-amplitude lead-in
                // or tail. Near-silent regions drag this toward dead even when the loud part is fine.
                float rms = sampleCount > 0 ? (float)System.Math.Sqrt((sumSq / sampleCount)) : 0f;
                // Any gain at or below 0.0001 means normalize, including the -99 from "auto@".
                bool auto = gain <= 0.0001f;
                // auto-normalize to the fixed target RMS when gain <= 0; never multiply up a near-silent
                // recording (cap prevents it blowing up to huge amplification)
                float effGain = auto
                    ? (rms > 0.00001f ? Mathf.Clamp(LoudnessTarget / rms, 0.1f, 12.0f) : 1f)
                    : Mathf.Clamp(gain, 0.01f, 20f);
                float outPeak = 0f;
                for (int k = 0; k < sampleCount; k++)
                {
                    float s = samples[k] * effGain;
                    // With a 0.9 knee the soft clip stays below 1, so the clamp after it only
                    // guards the range.
                    s = SoftClip(s, 0.9f);
                    s = Mathf.Clamp(s, -1f, 1f);
                    samples[k] = s;
                    float a = s < 0 ? -s : s;
                    if (a > outPeak) outPeak = a;
                }
                if (log != null && Mathf.Abs(effGain - 1f) > 0.01f)
                    log.LogInfo(string.Format("TABS Custom Sounds: {0} {1} x{2:0.##}（峰值 {3:0.000}->{4:0.000}，RMS {5:0.000}->{6:0.000}）",
                        clipName, auto ? "响度归一化" : "手动增益", effGain, peak, outPeak, rms,
                        effGain > 0.001f ? Mathf.Min(1f, rms * effGain) : rms));

                // Samples are interleaved, so the length is in frames: 88200 stereo samples give
                // 44100 frames.
                var clip = UnityEngine.AudioClip.Create(clipName, sampleCount / channels, channels, sampleRate, false);
                clip.SetData(samples, 0);
                return clip;
            }
            catch (Exception e)
            {
                Err(log, path, e.Message);
                return null;
            }
        }

        // Smoothly saturate values above the threshold instead of hard-clamping (no harsh flat top,
        // no clicky discontinuity at the knee). Below threshold it's a no-op so normal levels pass through unchanged;
        // above, it bends gently toward a 1.0 asymptote. Applied after the gain is folded in so
        // normalized/boosted clips stay clean instead of spraying overs.
        static float SoftClip(float v, float threshold)
        {
            float a = Mathf.Abs(v);
            if (a <= threshold) return v;
            float over = a - threshold;
            float headroom = 1.0f - threshold;
            // The slope is 1 at the knee, so the curve joins the straight part without a corner.
            // With threshold 0.9, an input of 1.2 gives 0.9 + 0.1 * (1 - e^-3) ≈ 0.995, and 0.95
            // gives ≈ 0.939.
            float y = threshold + headroom * (1.0f - Mathf.Exp(-over / headroom)); // ≤ 1.0, asymptotic
            return v < 0 ? -y : y;
        }

        static void Err(BepInEx.Logging.ManualLogSource log, string path, string why)
        {
            if (log != null) log.LogWarning("TABS Custom Sounds: 跳过 " + Path.GetFileName(path) + " —— " + why);
        }

        static string BytesToString(byte[] b, int off, int len)
        {
            char[] c = new char[len];
            // Each byte becomes one char. This is used only to compare four-letter ASCII chunk
            // ids.
            for (int i = 0; i < len; i++) c[i] = (char)b[off + i];
            return new string(c);
        }
    }
}
