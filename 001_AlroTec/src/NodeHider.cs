/*
 * Removes the four keys in Hidden from Main.nodeDatabase once the database has been filled. A
 * coroutine started in Start checks on the first frame and every 15th frame after that, for at
 * most 240 frames. Budget is a separate static time and step limit that long operations reset and
 * then poll; NodeGridRepacker.Repack uses it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using IDK;

namespace AlroTec
{
    /// 把节点列表里这四个节点从 Main.nodeDatabase 里拿掉：
    /// WEAPONMOTION / FACEUNIT / WEAPONSPIN / WEAPONAIM。
    public class NodeHider : MonoBehaviour
    {
        /// <summary>
        /// The limit counts frames, so the wall-clock time depends on the frame rate.
        /// </summary>
        const int MaxFrames = 240;   // 约 4 秒（帧率高则更短）
        const int RetryEvery = 15;

        static readonly string[] Hidden = { "WEAPONMOTION", "FACEUNIT", "WEAPONSPIN", "WEAPONAIM" };

        void Start()
        {
            StartCoroutine(HideRoutine());
        }

        IEnumerator HideRoutine()
        {
            Dictionary<string, bool> pending = new Dictionary<string, bool>();
            for (int i = 0; i < Hidden.Length; i++) pending[Hidden[i]] = true;

            HashSet<string> seen = new HashSet<string>();

            int frames = 0;
            while (frames < MaxFrames && pending.Count > 0)
            {
                yield return null;
                frames++;
                // Checks fall on frames 1, 15, 30, … 240.
                if (frames % RetryEvery != 0 && frames != 1) continue;

                Dictionary<string, NodeBlueprint> db = null;
                try { db = Main.nodeDatabase; } catch { }
                // Until the database exists and has entries, the check is skipped for that frame.
                if (db == null || db.Count == 0) continue;

                List<string> done = null;
                foreach (string k in new List<string>(pending.Keys))
                {
                    bool present = false;
                    try { present = db.ContainsKey(k); } catch { }
                    // A key that is present is removed but stays pending. It is marked done only
                    // when a later check finds it gone, so a key re-added in between is removed
                    // again. Example: removed on frame 1, confirmed on frame 15.
                    if (present)
                    {
                        seen.Add(k);
                        try { db.Remove(k); } catch { }
                        continue;
                    }
                    // 出现过、现在已不在：视为已隐藏
                    if (seen.Contains(k))
                    {
                        if (done == null) done = new List<string>();
                        done.Add(k);
                    }
                }
                if (done != null)
                    for (int i = 0; i < done.Count; i++)
                    {
                        pending.Remove(done[i]);
                        if (AlroTecPlugin.Log != null)
                            AlroTecPlugin.Log.LogInfo("(NodeHider) 已隐藏节点: " + done[i]);
                    }
            }

            if (AlroTecPlugin.Log != null)
            {
                if (pending.Count == 0)
                    AlroTecPlugin.Log.LogInfo("(NodeHider) 全部 " + Hidden.Length + " 个节点已从列表移除。");
                else
                {
                    // Keys still pending when the frame limit runs out are listed in one log line.
                    string rest = "";
                    foreach (string k in pending.Keys) rest += k + " ";
                    AlroTecPlugin.Log.LogInfo("(NodeHider) 以下 key 始终没在数据库里出现（提供它的插件可能没装），无需隐藏: " + rest);
                }
            }
        }
    }

    /// 浏览节点时的可选耗时上限。到点后直接收工，不再追求最优。
    public static class Budget
    {
        static float _deadline;
        static int _tick;
        static long _steps;
        static long _maxSteps;
        public static bool Tripped;

        /// 每个操作调用一次。seconds 是时间上限，maxSteps 是步数上限。
        public static void Reset(float seconds, long maxSteps)
        {
            // Uses realtimeSinceStartup, so slowing or pausing game time does not extend the
            // deadline.
            _deadline = Time.realtimeSinceStartup + seconds;
            _maxSteps = maxSteps;
            _tick = 0;
            _steps = 0;
            Tripped = false;
        }

        /// 每步调用一次，满 512 步才查一次时钟。
        public static bool Expired()
        {
            _steps++;
            // The step limit is checked on every call, but the clock only on every 512th call.
            // Tripped stays true until the next Reset. Example: with Reset(2f, 2000000) the
            // 2,000,001st call expires whatever the time.
            if (_steps > _maxSteps) { Tripped = true; return true; }
            if (++_tick < 512) return false;
            _tick = 0;
            if (Time.realtimeSinceStartup > _deadline) { Tripped = true; return true; }
            return false;
        }
    }
}
