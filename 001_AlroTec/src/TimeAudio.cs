/*
 * Keeps a static set of AudioSource instance IDs that callers can query with IsExempt.
 * TimeAudioExempt marks every AudioSource under its GameObject while active and rescans each frame
 * to pick up children spawned later. It also raises pitch to offset slow motion, and unmarks its
 * sources on End, at its deadline or when disabled.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlroTec
{
    // 按 GetInstanceID 登记豁免的 AudioSource。
    public static class TimeAudio
    {
        /// <summary>
        /// Stores instance IDs, so an entry outlives a destroyed source until Unmark or Clear
        /// removes it; marking twice changes nothing.
        /// </summary>
        private static readonly HashSet<int> Ids = new HashSet<int>();

        public static void Mark(AudioSource src)
        {
            if (src != null)
            {
                Ids.Add(src.GetInstanceID());
            }
        }

        public static void Unmark(AudioSource src)
        {
            if (src != null)
            {
                Ids.Remove(src.GetInstanceID());
            }
        }

        public static bool IsExempt(AudioSource src)
        {
            return src != null && Ids.Contains(src.GetInstanceID());
        }

        public static void Clear()
        {
            Ids.Clear();
        }
    }

    // 把子树里的 AudioSource 登记为豁免。Begin 开始（可带时限），到期或 End 时摘除登记。
    public class TimeAudioExempt : MonoBehaviour
    {
        /// <summary>
        /// Result of the latest scan; End unmarks only the sources listed here.
        /// </summary>
        private UnityEngine.AudioSource[] _sources;
        // Each source's pitch before compensation, so the division never compounds.
        private readonly Dictionary<int, float> _basePitch = new Dictionary<int, float>();
        private bool _active;
        private float _deadline = -1f; // <0 = infinite

        public void Begin(float duration)
        {
            _active = true;
            // The deadline uses unscaled time so slow motion doesn't stretch it: Begin(3) at
            // unscaled time 10 ends at 13, and zero or negative means no deadline.
            _deadline = duration > 0f ? Time.unscaledTime + duration : -1f;
            Refresh();
        }

        /// <summary>
        /// Only drops the marks and stops the per-frame work; pitches already changed are left as
        /// they are.
        /// </summary>
        public void End()
        {
            _active = false;
            if (_sources != null)
            {
                for (int i = 0; i < _sources.Length; i++)
                {
                    TimeAudio.Unmark(_sources[i]);
                }
            }
            _sources = null;
        }

        // 子节点有时在 Begin 之后才生成，刷新登记
        private void Refresh()
        {
            if (!_active)
            {
                return;
            }
            // Passing true includes inactive children, so sources that activate later are already
            // marked.
            UnityEngine.AudioSource[] found = GetComponentsInChildren<UnityEngine.AudioSource>(true);
            if (found != null)
            {
                _sources = found;
                for (int i = 0; i < found.Length; i++)
                {
                    TimeAudio.Mark(found[i]);
                }
            }
        }

        // 慢动作时按 timeScale 补偿 pitch
        private void Update()
        {
            if (!_active)
            {
                return;
            }
            Refresh();

            if (_sources != null)
            {
                for (int i = 0; i < _sources.Length; i++)
                {
                    UnityEngine.AudioSource src = _sources[i];
                    if (src == null || !src.isPlaying)
                    {
                        continue;
                    }
                    float ts = Time.timeScale;
                    float basePitch;
                    bool known = _basePitch.TryGetValue(src.GetInstanceID(), out basePitch);
                    // Only adjusts in slow motion; when paused the pitch is left alone, and at
                    // normal speed a compensated source gets its own pitch back.
                    if (ts >= 0.999f && known) { src.pitch = basePitch; _basePitch.Remove(src.GetInstanceID()); }
                    // Pitch is only written when the result lies between 0.01 and 10: a base of 1
                    // at timeScale 0.05 would need 20, so the pitch stays unchanged.
                    if (ts > 0.0001f && ts < 0.999f)
                    {
                        if (!known) _basePitch[src.GetInstanceID()] = basePitch = src.pitch;
                        // Example: a pitch of 1 at timeScale 0.5 gives 2, every frame.
                        float want = basePitch / Mathf.Max(0.0001f, ts);
                        if (want > 0.01f && want < 10f)
                        {
                            src.pitch = want;
                        }
                    }
                }
            }

            // The deadline is checked after the pitch pass, so the final frame is still
            // compensated.
            if (_deadline > 0f && Time.unscaledTime >= _deadline)
            {
                End();
            }
        }

        /// <summary>
        /// Disabling the component or its object ends the exemption, and Begin must be called again
        /// to resume it.
        /// </summary>
        private void OnDisable()
        {
            End();
        }
    }
}
