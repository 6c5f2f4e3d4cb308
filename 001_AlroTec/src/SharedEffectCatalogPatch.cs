/*
 * Redirects node code that reads five shared dictionaries straight off Main so that it calls the
 * matching SharedEffectCatalog getters instead. TargetMethods scans the node assembly for methods
 * that load one of those fields. Transpiler then rewrites each such load in the found methods.
 * Both steps use Index, and Index matches a field only by its declaring type, its exact dictionary
 * type and its name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;

namespace AlroTec;

[HarmonyPatch]
internal static class SharedEffectCatalogPatch
{
    /// <summary>
    /// Fields and Getters are parallel arrays, so the field at position i is replaced by the getter
    /// at the same position; reordering one without the other would route reads to the wrong
    /// dictionary.
    /// </summary>
    static readonly string[] Fields =
    {
        "Effects", "particles", "Projectiles", "explosions", "weapons"
    };

    static readonly string[] Getters =
    {
        "Effects", "Particles", "Projectiles", "Explosions", "Weapons"
    };

    static int Index(CodeInstruction instruction)
    {
        return Index(instruction.opcode == OpCodes.Ldsfld ?
            instruction.operand as FieldInfo : null);
    }

    static int Index(FieldInfo field)
    {
        // Index returns -1 for anything else, so a field that shares a name but is declared
        // elsewhere or has a different type is left alone; for example, Main's "particles" gives
        // 1, which selects "Particles".
        if (field == null || field.DeclaringType != typeof(Main) ||
            field.FieldType != typeof(Dictionary<string, UnityEngine.GameObject>))
            return -1;
        return Array.IndexOf(Fields, field.Name);
    }

    static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (var type in typeof(IBehaviorNode).Assembly.GetTypes())
        {
            // Nested types are judged by their outermost declaring type, so helper classes
            // declared inside a node class are scanned too.
            var owner = type;
            while (owner.IsNested)
                owner = owner.DeclaringType;
            if (!typeof(IBehaviorNode).IsAssignableFrom(owner) &&
                !typeof(IValueNode).IsAssignableFrom(owner) &&
                owner != typeof(NodeManager))
                continue;
            foreach (var method in type.GetMethods(BindingFlags.Public |
                BindingFlags.NonPublic | BindingFlags.Instance |
                BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                if (PatchDiscovery.Matches(method, (opcode, member) =>
                    opcode == OpCodes.Ldsfld && Index(member as FieldInfo) >= 0))
                    yield return method;
            }
        }
    }

    static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        foreach (var instruction in instructions)
        {
            int index = Index(instruction);
            if (index >= 0)
            {
                // The instruction object is changed in place rather than replaced, so labels and
                // exception blocks attached to it stay valid.
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(
                    typeof(SharedEffectCatalog), Getters[index]);
            }
            yield return instruction;
        }
    }
}
