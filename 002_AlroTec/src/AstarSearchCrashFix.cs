/*
 * Patches a fixed list of A* pathfinding methods so that their FindObjectOfType/FindObjectsOfType
 * calls go to AstarHierarchySearch helpers instead.
 */
using System;
using System.Reflection.Emit;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace AlroTec
{
  [HarmonyPatch]
  public static class AstarSearchCrashFix
  {
    /// <summary>
    /// GetType(..., true) and the MissingMethodException make a missing type or method fail the
    /// whole patch class rather than skip it.
    /// </summary>
    static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
      string[,] targets = new string[,] {
        {"AstarPath", "FindAstarPath"}, {"AstarPath", "Awake"},
        {"Pathfinding.GraphModifier", "FindAllModifiers"},
        {"Pathfinding.RecastMeshObj", "GetAllInBounds"},
        {"Pathfinding.RelevantGraphSurface", "FindAllGraphSurfaces"},
        {"Pathfinding.UnityReferenceHelper", "Reset"},
        {"Pathfinding.Recast.RecastMeshGatherer", "CollectSceneMeshes"},
        {"Pathfinding.Serialization.GraphSerializationContext", "DeserializeUnityObject"},
        {"Pathfinding.Serialization.TinyJsonDeserializer", "DeserializeUnityObjectInner"} };
      Assembly assembly = typeof(AstarPath).Assembly;
      for (int i = 0; i < targets.GetLength(0); i++) {
        MethodInfo method = AccessTools.DeclaredMethod(assembly.GetType(targets[i, 0], true), targets[i, 1]);
        if (method == null) throw new MissingMethodException(targets[i, 0], targets[i, 1]);
        yield return method;
      }
    }

    static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
      int replaced = 0;
      foreach (CodeInstruction code in instructions) {
        MethodInfo original = code.operand as MethodInfo;
        if (code.opcode == OpCodes.Call || code.opcode == OpCodes.Callvirt) {
          if (original != null && original.DeclaringType == typeof(UnityEngine.Object)) {
            if (original.Name == "FindObjectOfType" || original.Name == "FindObjectsOfType") {
              MethodInfo repl;
              // The non-generic FindObjectsOfType(Type) overload returning Object[] is sent to
              // FindByType.
              if (!original.IsGenericMethod && original.Name == "FindObjectsOfType" && original.ReturnType == typeof(UnityEngine.Object[]) && original.GetParameters().Length == 1 && original.GetParameters()[0].ParameterType == typeof(Type))
                repl = AccessTools.Method(typeof(AstarHierarchySearch), "FindByType");
              else if (original.IsGenericMethod && original.GetParameters().Length == 0 && original.GetGenericArguments().Length == 1 && typeof(UnityEngine.Component).IsAssignableFrom(original.GetGenericArguments()[0]))
                repl = AccessTools.Method(typeof(AstarHierarchySearch), original.Name).MakeGenericMethod(original.GetGenericArguments());
              else throw new System.NotSupportedException("Unsupported A* search signature: " + original);
              code.opcode = OpCodes.Call; code.operand = repl; replaced++;
            }
          }
        }
        yield return code;
      }
      // This check runs after every instruction has been yielded. Because the transpiler is an
      // iterator, the exception surfaces while Harmony enumerates it, and the patch fails when no
      // search was rewritten.
      if (replaced == 0) throw new System.InvalidOperationException("No expected A* search in " + __originalMethod);
      if (CrashGuardPlugin.Log != null)
        CrashGuardPlugin.Log.LogInfo("(AstarSearchFix) " + __originalMethod.DeclaringType.FullName + "." + __originalMethod.Name + " replaced=" + replaced);
    }
  }
}
