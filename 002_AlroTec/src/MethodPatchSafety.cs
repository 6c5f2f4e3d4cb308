/*
 * Decides whether Harmony may patch a method by reading its module from disk with Mono.Cecil. It
 * flags methods whose return, parameter, local or catch types use a generic parameter position
 * beyond what the method or its declaring type declares. Each module is read once per process,
 * keyed by module version ID, into a map from metadata token to reason. If the module cannot be
 * read, all of its methods are refused.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlroTec
{
    /// <summary>
    /// Before patching a method, verify no reachable signature/local/exception type contains
    /// an unbound generic parameter from the method's own declaring type.
    /// </summary>
    public static class MethodPatchSafety
    {
        sealed class ModuleReview
        {
            internal String Error;
            /// <summary>
            /// Invalid maps method tokens to a reason; Reported holds the tokens already warned
            /// about, so each method is logged once.
            /// </summary>
            internal readonly Dictionary<Int32, String> Invalid = new Dictionary<Int32, String>();
            internal readonly HashSet<Int32> Reported = new HashSet<Int32>();
        }
        static readonly Dictionary<Guid, ModuleReview> Reviews = new Dictionary<Guid, ModuleReview>();
        public static Boolean Allows(MethodBase method)
        {
            // Abstract methods have no body, and open generic methods are not concrete, so both
            // are refused before any metadata is read.
            if (method == null || method.IsAbstract || method.ContainsGenericParameters) return false;
            var module = method.Module; ModuleReview result;
            if (!Reviews.TryGetValue(module.ModuleVersionId, out result)) { result = Review(module); Reviews[module.ModuleVersionId] = result; }
            String reason;
            // Runtime and Cecil tokens are compared directly; this is sound because Review checked
            // that the file has the same MVID as the loaded module.
            if (result.Error == null && !result.Invalid.TryGetValue(method.MetadataToken, out reason)) return true;
            // A module-wide Error takes precedence over any per-method reason.
            reason = result.Error ?? result.Invalid[method.MetadataToken];
            if (result.Reported.Add(method.MetadataToken) && CrashGuardPlugin.Log != null)
                CrashGuardPlugin.Log.LogWarning("(PatchSafety) Leaving original method unchanged: " + method.DeclaringType.FullName + "." + method.Name + "; " + reason);
            return false;
        }
        static ModuleReview Review(Module runtimeModule)
        {
            var result = new ModuleReview();
            try
            {
                var path = runtimeModule.FullyQualifiedName;
                // InMemory loads the whole file into memory, and Deferred resolves members lazily;
                // symbols are not read, since they are not needed for signatures.
                using (var definition = ModuleDefinition.ReadModule(path, new ReaderParameters { ReadingMode = ReadingMode.Deferred, InMemory = true, ReadSymbols = false }))
                {
                    if (definition.Mvid != runtimeModule.ModuleVersionId) throw new InvalidOperationException("Loaded module differs from the file on disk");
                    // definition.Types lists only top-level types; ReviewType recurses into nested
                    // ones.
                    foreach (var type in definition.Types) ReviewType(type, result);
                }
                if (CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogInfo("(PatchSafety) Metadata reviewed: " + runtimeModule.Name + " invalidMethods=" + result.Invalid.Count + "; cached for this process.");
            }
            catch (Exception error) { result.Error = "Metadata unavailable: " + error.Message; if (CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogError("(PatchSafety) " + runtimeModule.Name + ": " + result.Error + "; automatic patching of this module is withheld."); }
            return result;
        }
        static void ReviewType(TypeDefinition type, ModuleReview result)
        {
            foreach (var method in type.Methods)
            {
                // A method that cannot be inspected is recorded as invalid, so one bad method does
                // not abort the rest of the module.
                try
                {
                    var reason = InvalidReason(method);
                    if (reason != null) result.Invalid[method.MetadataToken.ToInt32()] = reason;
                }
                catch (Exception error) { result.Invalid[method.MetadataToken.ToInt32()] = "Cannot inspect body: " + error.Message; }
            }
            foreach (var nested in type.NestedTypes) ReviewType(nested, result);
        }
        static string InvalidReason(MethodDefinition method)
        {
            if (Unbound(method.ReturnType, method)) return "Unbound generic parameter in return signature";
            foreach (var parameter in method.Parameters) if (Unbound(parameter.ParameterType, method)) return "Unbound generic parameter in parameter signature";
            // Methods without a body, such as extern ones, are judged on their signature alone.
            if (!method.HasBody) return null;
            foreach (var variable in method.Body.Variables) if (Unbound(variable.VariableType, method)) return "Unbound generic parameter in local slot " + variable.Index;
            foreach (var handler in method.Body.ExceptionHandlers) if (handler.CatchType != null && Unbound(handler.CatchType, method)) return "Unbound generic parameter in exception signature";
            return null;
        }
        static bool Unbound(TypeReference type, MethodDefinition method)
        {
            var generic = type as GenericParameter;
            if (generic != null)
            {
                // Checks the position against the owner's arity: a type parameter !1 in a type
                // that declares one generic parameter gives 1 >= 1, so it is unbound.
                var arity = generic.Type == GenericParameterType.Method ? method.GenericParameters.Count : method.DeclaringType.GenericParameters.Count;
                return generic.Position < 0 || generic.Position >= arity;
            }
            var instance = type as GenericInstanceType;
            // Generic instances are checked argument by argument and return here, before the
            // TypeSpecification branch below.
            if (instance != null) { foreach (var argument in instance.GenericArguments) if (Unbound(argument, method)) return true; return false; }
            var pointer = type as FunctionPointerType;
            if (pointer != null)
            {
                if (Unbound(pointer.ReturnType, method)) return true;
                foreach (var parameter in pointer.Parameters) if (Unbound(parameter.ParameterType, method)) return true;
                return false;
            }
            // Modifier types are checked first; because modifiers are TypeSpecifications, their
            // element type is then followed below.
            var required = type as RequiredModifierType;
            if (required != null && Unbound(required.ModifierType, method)) return true;
            var optional = type as OptionalModifierType;
            if (optional != null && Unbound(optional.ModifierType, method)) return true;
            var specification = type as TypeSpecification;
            // Arrays, pointers, by-ref types and similar wrappers are unwrapped down to their
            // element type; a plain type reference ends as false.
            if (specification != null && specification.ElementType != null) return Unbound(specification.ElementType, method);
            return false;
        }
    }
}
