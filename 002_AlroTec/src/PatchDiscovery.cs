/*
 * Decides whether a method's IL calls a method, constructs an object, or reads a static field that
 * a caller-supplied predicate accepts, by walking the raw IL bytes. The static constructor fills
 * two opcode lookup tables from the public fields of `OpCodes`. `Matches` decodes each opcode
 * through those tables, skips its operand by size, and resolves method and field tokens in the
 * method's generic context. Any decode or resolve error ends the scan with false.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace AlroTec
{
    public static class PatchDiscovery
    {
        /// <summary>
        /// `One` is indexed by a single-byte opcode value, and `Two` by the second byte of a
        /// 0xFE-prefixed opcode. Unfilled slots hold a default `OpCode` whose `Size` is 0, which
        /// the decoder treats as unknown.
        /// </summary>
        private static readonly OpCode[] One = new OpCode[256], Two = new OpCode[256];
        /// <summary>
        /// Counts every scan failure; only the first eight are logged.
        /// </summary>
        private static int _failures;
        static PatchDiscovery()
        {
            foreach (FieldInfo field in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (field.FieldType != typeof(OpCode)) continue;
                OpCode code = (OpCode)field.GetValue(null);
                // A two-byte opcode has a `Value` such as 0xFE01, and casting it to byte keeps
                // 0x01, the index into `Two`.
                if (code.Size == 1) One[(byte)code.Value] = code; else Two[(byte)code.Value] = code;
            }
        }

        /// <summary>
        /// 读取方法的真实 IL，检查静态调用、callvirt、构造调用和静态字段读取。
        /// 读取失败一律返回 false，因此检测只会让补丁少用，绝不影响游戏逻辑。
        /// </summary>
        public static bool Matches(MethodBase method, Func<OpCode, MemberInfo, bool> match)
        {
            if (!MethodPatchSafety.Allows(method)) return false;
            try
            {
                MethodBody body = method.GetMethodBody();
                if (body == null) return false;
                byte[] il = body.GetILAsByteArray();
                if (il == null) return false;
                // The declaring type's and the method's generic arguments are passed to the
                // resolvers, so tokens that refer to generic parameters resolve to concrete types.
                Type[] typeArgs = method.DeclaringType == null ? Type.EmptyTypes : method.DeclaringType.GetGenericArguments();
                Type[] methodArgs = method.IsGenericMethod ? method.GetGenericArguments() : Type.EmptyTypes;
                for (int i = 0; i < il.Length; )
                {
                    byte value = il[i++];
                    // A 0xFE prefix in the last byte has no second byte to read.
                    if (value == 0xfe && i >= il.Length) throw new InvalidOperationException("Truncated opcode");
                    OpCode code = value == 0xfe ? Two[il[i++]] : One[value];
                    // A size of 0 means the lookup slot was never filled, so the byte is not a
                    // known opcode.
                    if (code.Size == 0) throw new InvalidOperationException("Unknown opcode");
                    int operandSize;
                    switch (code.OperandType)
                    {
                        case OperandType.InlineNone: operandSize = 0; break;
                        case OperandType.ShortInlineBrTarget:
                        case OperandType.ShortInlineI:
                        case OperandType.ShortInlineVar: operandSize = 1; break;
                        case OperandType.InlineVar: operandSize = 2; break;
                        case OperandType.InlineI8:
                        case OperandType.InlineR: operandSize = 8; break;
                        case OperandType.InlineSwitch:
                            if (il.Length - i < 4) throw new InvalidOperationException("Truncated switch");
                            int count = BitConverter.ToInt32(il, i);
                            // The bound guarantees that `count` targets of 4 bytes each fit after
                            // the 4-byte count field. For example, with 16 bytes left from `i`,
                            // (16 - 4) / 4 allows at most 3 targets. It also keeps `4 + count * 4`
                            // from overflowing.
                            if (count < 0 || count > (il.Length - i - 4) / 4) throw new InvalidOperationException("Invalid switch");
                            operandSize = 4 + count * 4; break;
                        // All remaining operand types take 4 bytes: metadata tokens, `InlineI`,
                        // `InlineBrTarget`, `ShortInlineR` and `InlineSig`.
                        default: operandSize = 4; break;
                    }
                    if (operandSize > il.Length - i) throw new InvalidOperationException("Truncated operand");
                    MemberInfo member = null;
                    // The token is read at `i` before `i` moves past the operand. Only `call`,
                    // `callvirt`, `newobj` and `ldsfld` are inspected; other member references
                    // such as `ldftn` or `stsfld` are never passed to the predicate.
                    if (code == OpCodes.Call || code == OpCodes.Callvirt || code == OpCodes.Newobj)
                        member = method.Module.ResolveMethod(BitConverter.ToInt32(il, i), typeArgs, methodArgs);
                    else if (code == OpCodes.Ldsfld)
                        member = method.Module.ResolveField(BitConverter.ToInt32(il, i), typeArgs, methodArgs);
                    // The scan stops at the first member the predicate accepts.
                    if (member != null && match(code, member)) return true;
                    i += operandSize;
                }
            }
            catch (Exception ex)
            {
                if (++_failures <= 8 && CrashGuardPlugin.Log != null)
                    CrashGuardPlugin.Log.LogWarning("(PatchDiscovery) Skipped " + method.DeclaringType + "." + method.Name + ": " + ex.Message);
            }
            return false;
        }
    }
}
