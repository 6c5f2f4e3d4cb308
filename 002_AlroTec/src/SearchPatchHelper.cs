/*
 * Supplies transpilers that turn generic, parameterless FindObjectOfType<T>() calls, and for
 * singleton getters also FindObjectsOfType<T>() calls, into SafeSearch calls. ReplaceFind serves
 * the NavPath and SceneSettings patches: it rewrites only calls whose type argument's simple name
 * is listed, and only logs a warning when nothing matched. SingletonGetterCrashFixes looks up its
 * targets by name at patch time, skips any it cannot find, and rewrites every such search in them.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace AlroTec
{
    // 把 Object.FindObjectOfType<TypeName>() 换成安全搜索。
    internal static class SearchPatchHelper
    {
        /// <summary>
        /// Matches on method name and parameter count, not on declaring type, and on the type's
        /// simple Name without namespace. For Seeker and AstarPath, a
        /// FindObjectOfType&lt;Seeker&gt;() call is rewritten and FindObjectOfType&lt;Camera&gt;()
        /// is left as it is.
        /// </summary>
        public static IEnumerable<CodeInstruction> ReplaceFind(
            IEnumerable<CodeInstruction> instructions, string[] typeNames, string tag)
        {
            MethodInfo safeFind = AccessTools.Method(typeof(SafeSearch), "FindObjectOfType");
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                var mi = instruction.operand as MethodInfo;
                if (mi != null && mi.Name == "FindObjectOfType" && mi.IsGenericMethod
                    && mi.GetParameters().Length == 0)
                {
                    System.Type arg = mi.GetGenericArguments()[0];
                    bool match = false;
                    for (int i = 0; i < typeNames.Length; i++)
                    {
                        if (arg.Name == typeNames[i]) { match = true; break; }
                    }
                    if (match && safeFind != null)
                    {
                        // Set to Call in case the matched call used another opcode such as
                        // callvirt.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = safeFind.MakeGenericMethod(arg);
                        replaced++;
                    }
                }
                yield return instruction;
            }
            // Logged once enumeration ends. Zero replacements, including when
            // SafeSearch.FindObjectOfType cannot be found, only produce a warning and leave the
            // method unchanged.
            if (CrashGuardPlugin.Log != null)
            {
                if (replaced > 0)
                    CrashGuardPlugin.Log.LogInfo("(" + tag + ") 已把 " + replaced + " 处全局搜索换成场景层级搜索。");
                else
                    CrashGuardPlugin.Log.LogWarning("(" + tag + ") 没有找到可替换的全局搜索（AC/游戏版本可能变了）。");
            }
        }
    }

    // CalculateNavPathSystem.OnStartRunning
    [HarmonyPatch(typeof(Landfall.TABS.AI.Systems.CalculateNavPathSystem), "OnStartRunning")]
    public static class NavPathSearchCrashFix
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Both the Seeker and the AstarPath searches in OnStartRunning go through SafeSearch.
            return SearchPatchHelper.ReplaceFind(instructions, new[] { "Seeker", "AstarPath" }, "NavPathFix");
        }
    }

    // SceneSettings.get_Instance
    [HarmonyPatch(typeof(Landfall.TABS.SceneSettings), "get_Instance")]
    public static class SceneSettingsInstanceCrashFix
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return SearchPatchHelper.ReplaceFind(instructions, new[] { "SceneSettings" }, "SceneSettingsFix");
        }
    }

    // 单例 getter / 初始化器里的全局搜索。
    [HarmonyPatch]
    public static class SingletonGetterCrashFixes
    {
        /// <summary>
        /// Builds the target list at patch time; a type or method absent from the loaded assemblies
        /// is simply left out, so the list can hold fewer than three methods.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var list = new System.Collections.Generic.List<System.Reflection.MethodBase>();
            Add(list, "PirateWaterManager", "get_Instance");
            Add(list, "DMUIManager", "get_Instance");
            Add(list, "DMUIManager", "Init");
            if (CrashGuardPlugin.Log != null)
                CrashGuardPlugin.Log.LogInfo("(GetterSearchFix) 命中 " + list.Count + " 个单例 getter / Init 里的全局搜索 → 改为场景层级搜索。");
            return list;
        }

        static void Add(System.Collections.Generic.List<System.Reflection.MethodBase> list,
            string typeName, string methodName)
        {
            // Any exception while resolving this target is swallowed and drops only this target.
            try
            {
                System.Type type = AccessTools.TypeByName(typeName);
                if (type == null) return;
                System.Reflection.MethodBase method = AccessTools.Method(type, methodName);
                // A method without an IL body cannot be transpiled, so it is left out.
                if (method == null || method.GetMethodBody() == null) return;
                list.Add(method);
            }
            catch { /* 目标版本没有这个方法：跳过 */ }
        }

        /// <summary>
        /// Unlike ReplaceFind, this rewrites each generic parameterless FindObjectOfType or
        /// FindObjectsOfType call whatever its type argument, and it never checks or logs a count.
        /// </summary>
        static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo safeFind = AccessTools.Method(typeof(SafeSearch), "FindObjectOfType");
            MethodInfo safeFindAll = AccessTools.Method(typeof(SafeSearch), "FindObjectsOfType");
            foreach (var instruction in instructions)
            {
                var mi = instruction.operand as MethodInfo;
                if (mi != null && mi.IsGenericMethod && mi.GetParameters().Length == 0)
                {
                    if (mi.Name == "FindObjectOfType" && safeFind != null)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = safeFind.MakeGenericMethod(mi.GetGenericArguments()[0]);
                    }
                    else if (mi.Name == "FindObjectsOfType" && safeFindAll != null)
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = safeFindAll.MakeGenericMethod(mi.GetGenericArguments()[0]);
                    }
                }
                yield return instruction;
            }
        }
    }
}
