/*
 * Rewrites calls in game and plug-in code so that
 * UnityEngine.Object.FindObjectOfType/FindObjectsOfType<T>() with a Component type argument, and
 * instance getters recognised by InControlSearchRuntime, are routed to SafeSearch or
 * InControlSearchRuntime.GetInstance instead. Targets gathers candidate assemblies, and Discover
 * then scans each one exactly once, decoding raw IL with the opcode tables built by the static
 * constructor. ApplyTargets then attaches Transpiler to each target with Harmony and keeps running
 * success and failure totals. Apply runs the first pass, and ApplyLate picks up only assemblies
 * that the shared Reviewed set has not yet seen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using InControl;
using BepInEx;
using BepInEx.Logging;

namespace AlroTec
{
  public static class AllGameSearchGlobalFix
  {
    /// <summary>
    /// Both ApplyTargets and Targets check this flag, so clearing it before a pass turns that pass
    /// into a no-op.
    /// </summary>
    public static bool Enabled = true;
    /// <summary>
    /// These are crash-guard patch class names. A method that already carries one of their prefixes
    /// or transpilers is skipped so that its dedicated fix is not layered with this one.
    /// </summary>
    static readonly HashSet<string> Focused = new HashSet<string>(new string[]{"CameraSearchCrashFix","MainMenuSearchCrashFix","MainMenuUnitSpawnerCrashFix","GameModeSearchCrashFix","SceneSettingsSearchCrashFix","NavPathSearchCrashFix","SceneSettingsInstanceCrashFix","SingletonGetterCrashFixes","InputModuleCrashFix"});
    /// <summary>
    /// This set is shared by both passes. HashSet.Add returning false is what stops an assembly
    /// from being scanned a second time, including one whose scan threw.
    /// </summary>
    static readonly HashSet<Assembly> Reviewed = new HashSet<Assembly>();
    /// <summary>
    /// AddPlugin fills this set during Targets with patch methods attached to per-frame callbacks,
    /// so it only affects transpilations that run after that discovery.
    /// </summary>
    static readonly HashSet<MethodBase> FrequentCallbacks = new HashSet<MethodBase>();
    /// <summary>
    /// These are cumulative totals across every pass, logged after each pass.
    /// </summary>
    static int _applied, _incompatible;
    /// <summary>
    /// Opcode lookup tables indexed by byte: One holds single-byte opcodes and Two holds the byte
    /// that follows the 0xFE prefix. Unfilled slots keep a default OpCode with Size 0, which Calls
    /// rejects as unknown.
    /// </summary>
    static readonly OpCode[] One = new OpCode[256], Two = new OpCode[256];
    /// <summary>
    /// Casting Value to byte keeps only the low byte, so a two-byte opcode such as ceq (0xFE01)
    /// lands at Two[0x01].
    /// </summary>
    static AllGameSearchGlobalFix() {
      foreach (FieldInfo f in typeof(OpCodes).GetFields(BindingFlags.Public|BindingFlags.Static)) {
        if (f.FieldType == typeof(OpCode)) { OpCode o = (OpCode)f.GetValue(null); if (o.Size == 1) One[(byte)o.Value] = o; else Two[(byte)o.Value] = o; }
      }
    }

    /// <summary>
    /// This initial pass also seeds discovery with the game assembly and the InControl assembly.
    /// </summary>
    internal static void Apply(Harmony harmony) {
      ApplyTargets(harmony, Targets(true));
    }
    /// <summary>
    /// This later pass leaves out the two seed assemblies. Because Reviewed persists, only
    /// assemblies loaded or patched since the last pass can yield targets.
    /// </summary>
    internal static void ApplyLate(Harmony harmony) {
      ApplyTargets(harmony, Targets(false));
    }
    static void ApplyTargets(Harmony harmony, List<MethodBase> targets) {
      if (!Enabled) return;
      MethodInfo replacement = AccessTools.Method(typeof(AllGameSearchGlobalFix), "Transpiler");
      int pass=0, incompatible=0;
      foreach (MethodBase method in targets) {
        if (CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogInfo("(AllSearchFix) Applying " + method.DeclaringType.FullName + "." + method.Name);
        try {
          // Priority.Last makes this transpiler run after the other transpilers on the method, so
          // it rewrites the calls as they stand after them.
          harmony.Patch(method, transpiler:new HarmonyMethod(replacement) { priority = Priority.Last });
          pass++;
        } catch (Exception ex) {
          incompatible++;
          // This removes only this transpiler from the failed method. Its assembly is already in
          // Reviewed, so the method is never rediscovered or retried.
          try { harmony.Unpatch(method, replacement); } catch (Exception ex2) {
            if (CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogError("(AllSearchFix) Rollback failed: " + ex2);
          }
          if (CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogError("(AllSearchFix) Incompatible target " + method.DeclaringType.FullName + "." + method.Name + "; no automatic retry. " + ex);
        }
      }
      _applied += pass; _incompatible += incompatible;
      if (CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogInfo("(AllSearchFix) targets: applied=" + _applied + " incompatible=" + _incompatible + " passApplied=" + pass + " passIncompatible=" + incompatible);
    }
    static List<MethodBase> Targets(bool initial) {
      List<MethodBase> targets = new List<MethodBase>();
      if (!Enabled) return targets;
      HashSet<Assembly> assemblies = new HashSet<Assembly>();
      // Only the first pass seeds the game and InControl assemblies. Later passes rely on plug-in
      // folders and patch owners.
      if (initial) { assemblies.Add(typeof(Landfall.TABS.MainMenuUnitSpawner).Assembly); assemblies.Add(typeof(InControlManager).Assembly); }
      CrashGuardPlugin.AddOptionalAbilityCreator(assemblies);
      AddLoadedPlugins(assemblies, Paths.PluginPath);
      // Each patch of any kind on an already patched method adds its defining assembly. If the
      // patched method is a per-frame callback, the patch method is also recorded as frequent.
      foreach (var original in new List<MethodBase>(Harmony.GetAllPatchedMethods())) {
        Patches patches = Harmony.GetPatchInfo(original);
        if (patches == null) continue;
        bool frequent = IsFrequent(original);
        foreach (var p in patches.Prefixes) AddPlugin(p, assemblies, frequent);
        foreach (var p in patches.Postfixes) AddPlugin(p, assemblies, frequent);
        foreach (var p in patches.Transpilers) AddPlugin(p, assemblies, frequent);
        foreach (var p in patches.Finalizers) AddPlugin(p, assemblies, frequent);
      }
      int newAssemblies = 0;
      foreach (Assembly assembly in assemblies) {
        // Reviewed.Add both tests and marks the assembly, so a failed Discover leaves it marked
        // and it is not inspected again.
        if (Reviewed.Add(assembly)) {
          newAssemblies++;
          try { Discover(assembly, targets); }
          catch (Exception ex) { if (CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogError("(AllSearchFix) Cannot complete module inspection " + assembly.GetName().Name + "; other modules remain protected. " + ex); }
        }
      }
      if (CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogInfo("(AllSearchFix) " + (initial ? "Initial" : "Post-loader") + " discovery: newAssemblies=" + newAssemblies + " reviewedAssemblies=" + Reviewed.Count + " targets=" + targets.Count + "; each module reviewed once, no periodic rescan.");
      return targets;
    }
    /// <summary>
    /// The check is by name only: any method named Update in any type counts, as does any patch
    /// method recorded in FrequentCallbacks.
    /// </summary>
    static bool IsFrequent(MethodBase method) {
      string name = method.Name;
      return name == "Update" || name == "FixedUpdate" || name == "LateUpdate" || name == "OnGUI" || FrequentCallbacks.Contains(method);
    }
    static void AddPlugin(Patch patch, HashSet<Assembly> assemblies, bool frequent) {
      // Patches owned by these two Harmony IDs, or lacking a patch method, contribute nothing.
      if (patch.owner == "quavelor.torlelin.extras" || patch.owner == "quavelor.tabs.crashguard" || patch.PatchMethod == null) return;
      if (frequent) FrequentCallbacks.Add(patch.PatchMethod);
      Assembly assembly = patch.PatchMethod.Module.Assembly;
      // This file's own assembly is never a source, and dynamic assemblies have no file location
      // to test.
      if (assembly == typeof(AllGameSearchGlobalFix).Assembly || assembly.IsDynamic) return;
      try {
        // The trailing separator keeps a sibling folder from matching: a root of "plugins/" does
        // not match "plugins2/x.dll". The comparison ignores case.
        string root = Path.GetFullPath(Paths.PluginPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!string.IsNullOrEmpty(assembly.Location) && Path.GetFullPath(assembly.Location).StartsWith(root, StringComparison.OrdinalIgnoreCase)) assemblies.Add(assembly);
      } catch (NotSupportedException) { }
    }
    // Every loaded plug-in assembly, even one without a Harmony patch,
    // is a candidate for inspection.
    static void AddLoadedPlugins(HashSet<Assembly> assemblies, string pluginPath) {
      // With no plug-in path, no assemblies are added from the folder.
      if (string.IsNullOrEmpty(pluginPath)) return;
      // Both separator kinds are trimmed before a single one is appended, so the prefix test works
      // whichever form the path uses.
      string root = Path.GetFullPath(pluginPath)
        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
        Path.DirectorySeparatorChar;
      foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
        if (assembly.IsDynamic || assembly == typeof(AllGameSearchGlobalFix).Assembly) continue;
        try {
          if (!string.IsNullOrEmpty(assembly.Location) &&
              Path.GetFullPath(assembly.Location)
                .StartsWith(root, StringComparison.OrdinalIgnoreCase))
            assemblies.Add(assembly);
        } catch (NotSupportedException) { } catch (System.IO.IOException ex) {
          // An IO failure on one assembly is logged and the loop moves on. NotSupportedException
          // is skipped without logging.
          if (CrashGuardPlugin.Log != null)
            CrashGuardPlugin.Log.LogWarning("(AllSearchFix) Cannot inspect plugin location " + assembly.GetName().Name + ": " + ex.Message);
        }
      }
    }
    /// <summary>
    /// Counts every inspected method, skip reason and failure for one assembly's log line and
    /// appends matching methods to targets.
    /// </summary>
    static void Discover(Assembly assembly, List<MethodBase> targets) {
      int methods=0, failures=0, unsafeMethods=0, focused=0;
      int before = targets.Count, unsupportedCalls=0;
      Type[] types;
      try { types = assembly.GetTypes(); }
      catch (ReflectionTypeLoadException ex) { types = ex.Types; if (CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogWarning("(AllSearchFix) Some types unavailable in " + assembly.GetName().Name + "; inspecting loadable types only: " + ex.Message); }
      foreach (Type type in types) {
        if (type == null) continue;
        MethodInfo[] allMethods;
        try { allMethods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly); }
        catch (Exception ex) { failures++; if (CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogWarning("(AllSearchFix) Cannot inspect type " + type.FullName + ": " + ex.Message); continue; }
        foreach (MethodInfo method in allMethods) {
          // Abstract methods have no body, and open generic methods cannot be patched directly.
          if (method.IsAbstract || method.ContainsGenericParameters) continue;
          try {
            if (HasFocusedPatch(method)) { focused++; continue; }
            // Methods refused by MethodPatchSafety.Allows are counted and left unpatched.
            if (!MethodPatchSafety.Allows(method)) { unsafeMethods++; continue; }
            MethodBody body = method.GetMethodBody();
            // Methods without IL, such as extern ones, are passed over without counting.
            if (body == null) continue;
            methods++; bool match = false;
            // One instance-getter call or one supported search call is enough to make the method a
            // target. Unsupported search overloads are only counted and do not block a method that
            // also has a supported call.
            foreach (MethodInfo call in Calls(method, body.GetILAsByteArray())) {
              if (InControlSearchRuntime.IsInstanceGetter(call)) match = true;
              else if (IsSearch(call)) { if (Supported(call)) match = true; else unsupportedCalls++; }
            }
            if (match) targets.Add(method);
          } catch (Exception ex) { failures++; if (failures <= 3 && CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogWarning("(AllSearchFix) Cannot inspect " + method.DeclaringType.FullName + "." + method.Name + ": " + ex.Message); }
        }
      }
      if (CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogInfo("(AllSearchFix) Assembly=" + assembly.GetName().Name + " methods=" + methods + " targets=" + (targets.Count - before) + " unsafeMethods=" + unsafeMethods + " focused=" + focused + " unsupportedCalls=" + unsupportedCalls + " inspectionFailures=" + failures + "; cached for this process, no periodic rescan.");
    }
    /// <summary>
    /// Only prefixes and transpilers are consulted, and a match requires both the crash-guard owner
    /// ID and a class name in Focused.
    /// </summary>
    static bool HasFocusedPatch(MethodBase method) {
      Patches patches=Harmony.GetPatchInfo(method);
      if(patches==null) return false;
      foreach(Patch patch in patches.Prefixes) if(patch.owner=="quavelor.tabs.crashguard" && Focused.Contains(patch.PatchMethod.DeclaringType.Name)) return true;
      foreach(Patch patch in patches.Transpilers) if(patch.owner=="quavelor.tabs.crashguard" && Focused.Contains(patch.PatchMethod.DeclaringType.Name)) return true;
      return false;
    }
    /// <summary>
    /// Matches every overload by name, whether generic or not, and returns false for null, such as
    /// an unresolved constructor token.
    /// </summary>
    static bool IsSearch(MethodInfo call) {
      return call != null && call.DeclaringType == typeof(UnityEngine.Object) &&
        (call.Name == "FindObjectOfType" || call.Name == "FindObjectsOfType");
    }
    /// <summary>
    /// FindObjectOfType&lt;Camera&gt;() passes. FindObjectOfType(typeof(Camera)) fails as
    /// non-generic, and any generic overload that takes parameters fails on the parameter count.
    /// </summary>
    static bool Supported(MethodInfo call) {
      if (!IsSearch(call) || !call.IsGenericMethod || call.ContainsGenericParameters ||
          call.GetParameters().Length != 0) return false;
      Type[] types = call.GetGenericArguments();
      return types.Length == 1 && typeof(UnityEngine.Component).IsAssignableFrom(types[0]);
    }
    /// <summary>
    /// A lazy IL walker: for each opcode it works out the operand width from OperandType and yields
    /// the resolved target of every call and callvirt. Malformed IL throws, and Discover catches
    /// that per method. Tokens are resolved with the generic arguments of the method and its type,
    /// and a token naming a constructor yields null.
    /// </summary>
    static IEnumerable<MethodInfo> Calls(MethodInfo method, byte[] il) {
      if (il == null) yield break;
      int offset = 0;
      while (offset < il.Length) {
        byte raw = il[offset++];
        if (raw == 0xFE && offset >= il.Length) throw new InvalidOperationException("Truncated opcode");
        // An opcode byte of 0xFE means the real opcode is in the following byte.
        OpCode code = raw == 0xFE ? Two[il[offset++]] : One[raw];
        if (code.Size == 0) throw new InvalidOperationException("Unknown opcode");
        int size;
        switch (code.OperandType) {
          case OperandType.InlineNone: size = 0; break;
          case OperandType.ShortInlineBrTarget: case OperandType.ShortInlineI: case OperandType.ShortInlineVar: size = 1; break;
          // InlineVar is a 16-bit local or argument index.
          case OperandType.InlineVar: size = 2; break;
          case OperandType.InlineI8: case OperandType.InlineR: size = 8; break;
          // A switch operand is a 4-byte count followed by that many 4-byte targets, so a count of
          // 3 gives a size of 16.
          case OperandType.InlineSwitch:
            if (offset + 4 > il.Length) throw new InvalidOperationException("Truncated switch");
            int count = BitConverter.ToInt32(il, offset);
            // Subtract 4 first; comparing 4 + count * 4 can overflow on malformed input.
            if (count < 0 || count > (il.Length - offset - 4) / 4) throw new InvalidOperationException("Invalid switch");
            size = 4 + count * 4;
            break;
          // All remaining operand types, including tokens, int32, float32 and long branches, take
          // 4 bytes.
          default: size = 4; break;
        }
        // This bound check happens before any read of the operand, so the token read below stays
        // inside the array.
        if (size > il.Length - offset) throw new InvalidOperationException("Truncated operand");
        if (code == OpCodes.Call || code == OpCodes.Callvirt) {
          // The token is read at the operand start, before offset is advanced past it.
          yield return method.Module.ResolveMethod(BitConverter.ToInt32(il, offset), method.DeclaringType.GetGenericArguments(), method.GetGenericArguments()) as MethodInfo;
        }
        offset += size;
      }
    }

    [HarmonyPriority(Priority.Last)]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) {
      string name = __originalMethod.Name;
      // Frequent methods get the "Slow" SafeSearch variants.
      bool frequent = IsFrequent(__originalMethod);
      int replaced = 0;
      foreach (CodeInstruction code in instructions) {
        MethodInfo original = code.operand as MethodInfo;
        bool isCall = code.opcode == OpCodes.Call || code.opcode == OpCodes.Callvirt;
        // The getter is replaced by InControlSearchRuntime.GetInstance<T>, closed over the
        // getter's return type. The opcode becomes call because the replacement is static.
        if (isCall && InControlSearchRuntime.IsInstanceGetter(original)) {
          code.opcode = OpCodes.Call;
          code.operand = AccessTools.Method(typeof(InControlSearchRuntime), "GetInstance")
                                    .MakeGenericMethod(original.ReturnType);
          replaced++;
        } else if (isCall && Supported(original)) {
          // For example, FindObjectOfType<Camera> inside Update becomes
          // SafeSearch.FindObjectOfTypeSlow<Camera>, and elsewhere it becomes
          // SafeSearch.FindObjectOfType<Camera>.
          string helperName = original.Name + (frequent ? "Slow" : "");
          code.opcode = OpCodes.Call;
          code.operand = AccessTools.Method(typeof(SafeSearch), helperName)
                                    .MakeGenericMethod(original.GetGenericArguments()[0]);
          replaced++;
        }
        // Every instruction is yielded, changed or not, so the instruction count and labels stay
        // intact.
        yield return code;
      }
      // Zero replacements are only logged here, whereas AstarSearchCrashFix throws in the same
      // case.
      if (CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogInfo("(AllSearchFix) " + __originalMethod.DeclaringType.FullName + "." + name + " replaced=" + replaced + (replaced == 0 ? " (already transformed; inspect patch owners if unexpected)" : ""));
    }
  }
}
