/*
 * Harmony patch on SoundPlayer.PlaySoundEffectNonAlloc that takes over effect volume. Prefix uses
 * reflection to force the AudioPathData's private EffectVolume field to 1 before the original
 * method runs. Postfix then reads the call's volumeMultiplier and clamps it to 0–3. At or below 1
 * it writes that value to the returned AudioSource's volume; above 1 it swaps in a gain-multiplied
 * copy of the clip and restarts playback. Copies are cached in Clones under "instanceID|gain" and
 * also tracked in CloneList, so ForgetClonesFor and ClearClones can destroy them, while ScanBank
 * logs once which bank clips expose readable samples.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TFBGames;
using UnityEngine;

namespace AlroTec
{
    // 音量上限修复
    //
    //  1. Prefix 始终做：把音效数据里的 EffectVolume 先写成 1。
    //
    //  2. 在 Postfix 改正刚创建的那个 AudioSource：
    //       · 不超过 1 时直接写 AudioSource.volume。
    //       · 需要放大（>1）时对它的 clip 做增益克隆 —— 真正的 >1 放大，
    //         超过 1 的样本会削波。
    //       · 克隆不了（流式音频等）时按 1.0 播放。
    [HarmonyPatch(typeof(SoundPlayer), "PlaySoundEffectNonAlloc")]
    public static class SoundVolumeFixPatch
    {
        /// <summary>
        /// Upper bound for volumeMultiplier in Postfix; anything in (1, 3] goes through the
        /// clip-copy path.
        /// </summary>
        public const float MaxVolume = 3f;

        /// <summary>
        /// Looked up once; if the private field isn't found this is null, Prefix then does nothing
        /// and Postfix logs the effect name as "?".
        /// </summary>
        private static readonly FieldInfo EffectVolumeField = typeof(AudioPathData).GetField(
            "EffectVolume",
            BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo EffectNameField = typeof(AudioPathData).GetField(
            "Effect",
            BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// （原始 clip 的 InstanceID|增益）→ 增益采样后的克隆 clip（硬削波）。
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Clones = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Every clone created, kept so ClearClones can destroy them all even after a Clones key
        /// has been overwritten by a rebuilt copy.
        /// </summary>
        private static readonly List<AudioClip> CloneList = new List<AudioClip>();
        /// <summary>
        /// Set by the first ScanBank call that gets past its null checks, so the bank is probed
        /// only once per process.
        /// </summary>
        private static bool _scanned;

        /// <summary>
        /// Harmony matches this parameter to the original method's argument by its name.
        /// </summary>
        private static void Prefix(AudioPathData audioPathData)
        {
            if (audioPathData == null || EffectVolumeField == null)
            {
                return;
            }
            // 先写 1 再进方法。
            EffectVolumeField.SetValue(audioPathData, 1f);
        }

        /// <summary>
        /// Harmony passes the original's volumeMultiplier argument and its return value as
        /// __result; this runs after the original method has returned.
        /// </summary>
        private static void Postfix(AudioPathData audioPathData, float volumeMultiplier, AudioPlayer __result)
        {
            try
            {
                // Without a returned player and source there is nothing to adjust.
                if (__result == null || __result.source == null)
                {
                    return;
                }
                string name = "?";
                if (audioPathData != null && EffectNameField != null)
                {
                    name = (string)EffectNameField.GetValue(audioPathData) ?? "?";
                }

                // Examples: 2.3 stays 2.3, -1 becomes 0, 5 becomes MaxVolume 3.
                float v = Mathf.Clamp(volumeMultiplier, 0f, MaxVolume);
                float before = __result.source.volume;

                // The small tolerance treats float noise around 1 as exactly 1; this whole range
                // is written straight to AudioSource.volume.
                if (v <= 1.0001f)
                {
                    __result.source.volume = v;
                    if (AlroTecPlugin.Log != null && (!RuntimePerf.Enabled || RuntimePerf.VerboseLogs))
                    {
                        AlroTecPlugin.Log.LogInfo(string.Format(
                            "(PlaySound) {0}: Volume={1:0.###} -> AudioSource.volume {2:0.###}（改写前 {3:0.###}）",
                            name, volumeMultiplier, v, before));
                    }
                    return;
                }

                // 真正的放大：复制一份采样乘增益再赋给音源。SoundBank 里的 clip
                // 是游戏共享资源，直接改会把全游戏都染了。
                AudioClip src = __result.source.clip;
                if (src == null)
                {
                    return;
                }
                // Gain snaps to quarter steps to limit how many clones exist: 2.3 gives round(9.2)
                // = 9, so 2.25. Math.Round rounds halves to even, so 1.125 gives 4.5, then 4, then
                // gain 1.0. Any v up to 1.125 therefore gets the original clip back from
                // GetOrCreateClone and is replayed at volume 1.
                float g = (float)System.Math.Round(v * 4f) / 4f;
                AudioClip clone = GetOrCreateClone(src, g);
                if (clone != null)
                {
                    // Position is read before the swap and restored afterwards, clamped to just
                    // under the clone's length so it stays inside the clip.
                    float time = __result.source.time;
                    __result.source.clip = clone;
                    // The gain is already baked into the samples, so the source plays at full
                    // volume.
                    __result.source.volume = 1f;
                    __result.source.time = Mathf.Clamp(time, 0f, clone.length - 0.001f);
                    // Restarts playback on the newly assigned clip.
                    __result.source.Play();
                    if (AlroTecPlugin.Log != null && (!RuntimePerf.Enabled || RuntimePerf.VerboseLogs))
                    {
                        AlroTecPlugin.Log.LogInfo(string.Format(
                            "(PlaySound) {0}: Volume={1:0.###} -> 采样放大 x{2:0.##}（硬削波，和 Au 拉增益同理）",
                            name, volumeMultiplier, g));
                    }
                }
                else
                {
                    // Fallback when no copy could be made, for example when GetData failed.
                    __result.source.volume = 1f;
                    if (AlroTecPlugin.Log != null)
                    {
                        AlroTecPlugin.Log.LogWarning(
                            "(PlaySound) " + name + ": 采样放大失败（可能是流式音频），已按 1.0 播放。");
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception is only logged, so a failure here doesn't disturb the game's sound
                // call.
                if (AlroTecPlugin.Log != null)
                {
                    AlroTecPlugin.Log.LogWarning("(PlaySound) 音量修正失败: " + e.Message);
                }
            }
        }

        // ===== 采样放大 =====
        //
        // 每个 (源 clip, 增益) 只克隆一次并缓存；克隆逐样本乘增益，
        // 采样率/时长原样，超过 ±1 的样本被硬削波。
        /// <summary>把 clip 试放大任意倍数。</summary>
        internal static AudioClip PreviewGain(AudioClip src, float gain)
        {
            // Unlike Postfix, the gain isn't snapped; the key keeps two decimals, so 1.331 and
            // 1.334 both map to "…|1.33" and share whichever clone was built first.
            return GetOrCreateClone(src, gain);
        }

        /// <summary>
        /// Returns the source clip itself for gain ≤ 1.0001, a cached or new amplified copy
        /// otherwise, or null when the samples can't be read or creation throws.
        /// </summary>
        private static AudioClip GetOrCreateClone(AudioClip src, float gain)
        {
            if (src == null || gain <= 1.0001f)
            {
                return src;
            }
            // Example key: instance ID 1234 with gain 2.25 gives "1234|2.25".
            string key = src.GetInstanceID() + "|" + gain.ToString("0.##");
            AudioClip cached;
            // Unity's null check is true for a destroyed clip, so a destroyed cache entry is
            // rebuilt rather than returned.
            if (Clones.TryGetValue(key, out cached) && cached != null)
            {
                return cached;
            }

            try
            {
                int channels = src.channels;
                // samples counts frames per channel and GetData fills interleaved values, so a
                // 44100-frame stereo clip needs 88200 floats.
                int total = src.samples * channels;
                if (total <= 0)
                {
                    return null;
                }
                float[] data = new float[total];
                // False means the clip's data can't be read this way; null tells the caller to
                // fall back.
                if (!src.GetData(data, 0))
                {
                    return null;
                }
                for (int i = 0; i < total; i++)
                {
                    // Hard clip example: 0.6 × 2 = 1.2 is stored as 1, and -0.7 × 2 = -1.4 as -1.
                    float s = data[i] * gain;
                    if (s > 1f)
                    {
                        s = 1f;
                    }
                    else if (s < -1f)
                    {
                        s = -1f;
                    }
                    data[i] = s;
                }
                // Same frame count, channels and frequency as the source, not streamed; named like
                // "shot_x2.25".
                AudioClip clone = AudioClip.Create(
                    src.name + "_x" + gain.ToString("0.##"), src.samples, channels, src.frequency, false);
                clone.SetData(data, 0);
                // Indexer rather than Add, so a key whose clone was destroyed is replaced without
                // throwing.
                Clones[key] = clone;
                CloneList.Add(clone);
                return clone;
            }
            catch (Exception e)
            {
                if (AlroTecPlugin.Log != null)
                {
                    AlroTecPlugin.Log.LogWarning("(PlaySound) 克隆 clip 失败: " + e.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// 清掉某个源 clip 留下的所有克隆（各个 gain）。
        /// </summary>
        internal static void ForgetClonesFor(AudioClip source)
        {
            if (source == null)
            {
                return;
            }
            // The trailing "|" keeps instance ID 12 from matching keys that belong to ID 123.
            string prefix = source.GetInstanceID() + "|";
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws.
            List<string> dead = new List<string>();
            foreach (KeyValuePair<string, AudioClip> kv in Clones)
            {
                if (kv.Key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    dead.Add(kv.Key);
                }
            }
            foreach (string key in dead)
            {
                AudioClip clone = Clones[key];
                Clones.Remove(key);
                CloneList.Remove(clone);
                if (clone != null)
                {
                    UnityEngine.Object.Destroy(clone);
                }
            }
        }

        /// <summary>
        /// Destroys every tracked clone and empties both collections; the next amplified play
        /// builds fresh copies.
        /// </summary>
        public static void ClearClones()
        {
            for (int i = 0; i < CloneList.Count; i++)
            {
                if (CloneList[i] != null)
                {
                    UnityEngine.Object.Destroy(CloneList[i]);
                }
            }
            CloneList.Clear();
            Clones.Clear();
        }

        /// <summary>
        /// SoundBank 自检：统计哪些音效的 clip 能读采样（只做一次）。
        /// </summary>
        public static void ScanBank(SoundBank bank)
        {
            // A null bank or null Categories returns without setting _scanned, so a later call can
            // still scan.
            if (_scanned || bank == null || bank.Categories == null)
            {
                return;
            }
            _scanned = true;

            int canRead = 0;
            int unreadable = 0;
            int noClip = 0;
            List<string> failSamples = new List<string>();
            for (int ci = 0; ci < bank.Categories.Length; ci++)
            {
                SoundBankCategory cat = bank.Categories[ci];
                if (cat == null || cat.soundEffects == null)
                {
                    continue;
                }
                for (int si = 0; si < cat.soundEffects.Length; si++)
                {
                    SoundEffectInstance sound = cat.soundEffects[si];
                    if (sound == null || sound.clipTypes == null || sound.clipTypes.Length == 0)
                    {
                        continue;
                    }
                    // Only the first clip of the first clip type is probed, so the counts are per
                    // sound effect, not per clip.
                    AudioClip[] clips = sound.clipTypes[0].clips;
                    if (clips == null || clips.Length == 0)
                    {
                        noClip++;
                        continue;
                    }
                    AudioClip clip = clips[0];
                    if (clip == null)
                    {
                        noClip++;
                        continue;
                    }
                    // Zero-length clips are counted as having no clip.
                    int total = clip.samples * clip.channels;
                    if (total <= 0)
                    {
                        noClip++;
                        continue;
                    }
                    // 试读几个样本：流式/压缩采样 GetData 不可用，克隆会失败，音效就只能听正常响度
                    bool ok = false;
                    try
                    {
                        // At most 64 floats are read, enough to learn whether GetData works
                        // without copying the whole clip.
                        float[] probe = new float[Mathf.Min(total, 64)];
                        ok = clip.GetData(probe, 0);
                    }
                    catch
                    {
                        ok = false;
                    }
                    if (ok)
                    {
                        canRead++;
                    }
                    else
                    {
                        unreadable++;
                        // The example list is capped at 20 entries to keep the log line short.
                        if (failSamples.Count < 20)
                        {
                            failSamples.Add(cat.categoryName + "&" + sound.soundRef);
                        }
                    }
                }
            }
            if (AlroTecPlugin.Log != null)
            {
                AlroTecPlugin.Log.LogInfo(string.Format(
                    "SoundBank 自检: {0} 个音效可放大(>1)，{1} 个不可放大(流式/压缩)，{2} 个无 clip。",
                    canRead, unreadable, noClip));
                if (failSamples.Count > 0)
                {
                    AlroTecPlugin.Log.LogInfo(
                        "  不可放大的例子（这些填 >1 会按 1.0 播放）: " + string.Join(", ", failSamples.ToArray()));
                }
            }
        }
    }
}
