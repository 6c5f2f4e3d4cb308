/*
 * Installs Harmony prefixes that skip four mod.io UI view methods. The types are looked up by name
 * across the loaded assemblies, so no compile-time reference to them is needed. Each successful
 * patch adds one to a count, and that count decides whether an info or a warning message is
 * logged.
 */
using System;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace AlroTec
{
  public static class AntiModio
  {
    static ManualLogSource Log { get { return CrashGuardPlugin.Log; } }
    private static Harmony _harmony;
    private static int _blocked;
    private static bool _installed;
    public static bool Enable = true;
    public static bool Quiet;   // true：拦截时不输出 Log

    public static void Install()
    {
      // _installed is set before Harmony is created, so a failed install is not attempted again.
      if (!Enable || _installed) return;
      _installed = true;
      try { _harmony = new Harmony("quavelor.torlelin.antimodio"); }
      catch (Exception e) { if (Log != null) Log.LogWarning("[AntiModio] 建 Harmony 失败: " + e.Message); return; }

      int n = 0;
      n += Patch("ModIO.UI.ViewManager", "ActivateExplorerView", "浏览 mod");
      n += Patch("ModIO.UI.ViewManager", "ActivateSubscriptionsView", "我订阅的 mod（崩溃入口）");
      n += Patch("ModIO.UI.ModBrowser", "ShowExplorerView", "ModBrowser.ShowExplorerView");
      n += Patch("ModIO.UI.ModBrowser", "ShowSubscriptionsView", "ModBrowser.ShowSubscriptionsView");
      if (Log != null)
      {
        if (n > 0) Log.LogInfo("[AntiModio] 已布防，封死 " + n + " 个 mod.io 界面入口。那个必崩的列表再也打不开了。（解除：删插件）");
        else Log.LogWarning("[AntiModio] 没找到 mod.io 的界面方法 —— 可能版本不同，告我我改。");
      }
    }

    private static int Patch(string typeName, string methodName, string label)
    {
      try
      {
        Type t = null;
        Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
        // The search stops at the first assembly that defines the type, and exceptions from
        // individual assemblies are ignored.
        for (int i = 0; i < asms.Length && t == null; i++)
        {
          try { t = asms[i].GetType(typeName, false); } catch { }
        }
        if (t == null) return 0;
        // Only instance methods are searched. Several overloads with the same name would make
        // GetMethod throw, which the catch below turns into a result of 0.
        MethodInfo m = t.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (m == null) return 0;
        _harmony.Patch(m,
          new HarmonyMethod(typeof(AntiModio).GetMethod("BlockPrefix", BindingFlags.Public | BindingFlags.Static)),
          null, null, null);
        if (Log != null) Log.LogInfo("[AntiModio] 已封住：" + label);
        return 1;
      }
      catch (Exception e)
      {
        if (Log != null) Log.LogWarning("[AntiModio] 给 " + typeName + "." + methodName + " 打补丁失败: " + e.Message);
        return 0;
      }
    }

    // 前缀：直接跳过原方法。
    private static float _lastLog = -999f;
    /// <summary>
    /// Returning false from a Harmony prefix skips the original method. Every call is counted, but
    /// logging is throttled to once per second of real time, and the initial -999 makes the first
    /// block log.
    /// </summary>
    public static bool BlockPrefix()
    {
      _blocked++;
      if (Log != null && !Quiet && Time.realtimeSinceStartup - _lastLog >= 1f)
      {
        _lastLog = Time.realtimeSinceStartup;
        Log.LogInfo("[AntiModio] 拦下 mod.io 界面（累计 " + _blocked + " 次）");
      }
      return false;
    }
  }
}
