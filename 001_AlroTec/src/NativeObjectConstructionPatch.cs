/*
 * Rewrites the instructions of behavior-node methods so that GameObject creation and a few object
 * calls go through static methods on ObjectConstruction. TargetMethods scans two assemblies for
 * methods of IBehaviorNode subclasses and keeps those where UsesConstruction finds either a call
 * that Replacement can map or a GameObject constructor taking nothing or one string. Harmony then
 * runs Transpiler over each kept method, and Transpiler applies the same two tests to every
 * instruction. Replacement is the single mapping used by both the filter and the rewrite, which
 * keeps them in step.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using IDK.NodeScripts;
using UnityEngine;

namespace AlroTec
{
    [HarmonyPatch]
    // Routes GameObject construction through object-level native construction.
    public static class NativeObjectConstructionPatch
    {
        /// <summary>
        /// Walks to the outermost declaring type so that nested types, such as those holding a
        /// node's iterator or lambda bodies, are patched along with their node class. The
        /// IBehaviorNode type itself is excluded. DeclaredOnly keeps an inherited method from being
        /// yielded once per subclass, and GetMethods returns no constructors, so constructor bodies
        /// are never patched.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (Assembly a in new[] {
                typeof(IDK.NodeScripts.IBehaviorNode).Assembly,
                typeof(ObjectConstruction).Assembly })
                foreach (Type t in a.GetTypes())
                {
                    Type top = t;
                    while (top.IsNested) top = top.DeclaringType;
                    if (!typeof(IDK.NodeScripts.IBehaviorNode).IsAssignableFrom(top) ||
                        top == typeof(IDK.NodeScripts.IBehaviorNode)) continue;
                    const BindingFlags flags =
                        BindingFlags.Instance | BindingFlags.Static |
                        BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly;
                    foreach (MethodInfo method in t.GetMethods(flags))
                        if (UsesConstruction(method)) yield return method;
                }
        }

        /// <summary>
        /// Uses the same conditions as Transpiler, so a method is chosen only for the kinds of
        /// instruction Transpiler rewrites; GameObject constructors other than the parameterless
        /// and single-string ones do not count.
        /// </summary>
        private static bool UsesConstruction(MethodBase method)
        {
            return PatchDiscovery.Matches(method, (opcode, member) =>
            {
                MethodInfo call = opcode == OpCodes.Call || opcode == OpCodes.Callvirt
                    ? member as MethodInfo : null;
                if (call != null && Replacement(call) != null) return true;

                ConstructorInfo ctor = opcode == OpCodes.Newobj
                    ? member as ConstructorInfo : null;
                if (ctor == null || ctor.DeclaringType != typeof(UnityEngine.GameObject))
                    return false;
                var parameters = ctor.GetParameters();
                return parameters.Length == 0 ||
                    (parameters.Length == 1 && parameters[0].ParameterType == typeof(string));
            });
        }

        /// <summary>
        /// Returns the static non-public ObjectConstruction method with the same name and generic
        /// arity whose parameter types equal sourceParams exactly, or null. For an instance call
        /// the receiver becomes the first parameter, so GameObject.SetActive(bool) maps to
        /// SetActive(GameObject, bool), and Component.GetComponentsInChildren&lt;PropItem&gt;(bool)
        /// maps to GetComponentsInChildren&lt;PropItem&gt;(Component, bool). The first match in
        /// reflection order wins.
        /// </summary>
        private static MethodInfo Replacement(MethodInfo call)
        {
            string name = call.Name;
            Type[] source = call.IsGenericMethod ? call.GetGenericArguments() : Type.EmptyTypes;
            List<Type> sourceParams = new List<Type>();

            if (name == "Instantiate" && call.DeclaringType == typeof(UnityEngine.Object))
            {
                // A non-generic Instantiate is matched against a replacement closed over
                // UnityEngine.Object, so Instantiate(Object, Transform) looks for
                // Instantiate<Object>(Object, Transform); Instantiate is static, so its parameters
                // are copied with no receiver.
                if (source.Length == 0) source = new Type[] { typeof(UnityEngine.Object) };
                foreach (ParameterInfo p in call.GetParameters()) sourceParams.Add(p.ParameterType);
            }
            else if (name == "SetActive" && call.DeclaringType == typeof(UnityEngine.GameObject))
            {
                sourceParams.Add(typeof(UnityEngine.GameObject));
                sourceParams.Add(typeof(bool));
            }
            else if (name == "PlayIn" && call.DeclaringType == typeof(CodeAnimation))
            {
                sourceParams.Add(typeof(CodeAnimation));
            }
            else if ((name == "GetComponentInChildren" || name == "GetComponentsInChildren") &&
                source.Length == 1 && typeof(UnityEngine.Component).IsAssignableFrom(source[0]) &&
                (call.DeclaringType == typeof(UnityEngine.GameObject) ||
                    call.DeclaringType == typeof(UnityEngine.Component)))
            {
                sourceParams.Add(call.DeclaringType);
                foreach (ParameterInfo p in call.GetParameters()) sourceParams.Add(p.ParameterType);
            }
            else return null;

            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            foreach (MethodInfo candidate in typeof(ObjectConstruction).GetMethods(flags))
            {
                if (candidate.Name != name) continue;
                // Arity is compared first so MakeGenericMethod is never handed the wrong number of
                // type arguments, which would throw.
                if (candidate.GetGenericArguments().Length != source.Length) continue;
                MethodInfo method = source.Length == 0
                    ? candidate
                    : candidate.MakeGenericMethod(source);
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != sourceParams.Count) continue;
                bool matches = true;
                for (int i = 0; i < parameters.Length; i++)
                    if (parameters[i].ParameterType != sourceParams[i]) matches = false;
                if (matches) return method;
            }
            return null;
        }

        /// <summary>
        /// Callvirt becomes Call because every replacement is static, and the receiver already on
        /// the stack is consumed as its first argument. A GameObject newobj becomes a call to
        /// ObjectConstruction.New with the same argument types, so the same values are taken off
        /// the stack.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                MethodInfo call =
                    instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt
                        ? instruction.operand as MethodInfo : null;
                MethodInfo replacement = call == null ? null : Replacement(call);
                if (replacement != null)
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                }

                // A call replaced above already has opcode Call, so this Newobj test cannot fire
                // on the same instruction.
                ConstructorInfo ctor =
                    instruction.opcode == OpCodes.Newobj
                        ? instruction.operand as ConstructorInfo : null;
                if (ctor != null && ctor.DeclaringType == typeof(UnityEngine.GameObject))
                {
                    ParameterInfo[] parameters = ctor.GetParameters();
                    if (parameters.Length == 0 ||
                        (parameters.Length == 1 && parameters[0].ParameterType == typeof(string)))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = AccessTools.Method(
                            typeof(ObjectConstruction), "New",
                            parameters.Length == 0 ? Type.EmptyTypes : new[] { typeof(string) });
                    }
                }

                yield return instruction;
            }
        }
    }
}
