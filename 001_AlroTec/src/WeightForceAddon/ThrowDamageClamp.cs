/*
 * Harmony transpiler and helper that cap every DataHandler.maxHealth value read inside the patched
 * method. The transpiler copies the IL unchanged and inserts a call to ClampValue after each
 * matching field load. That call consumes the loaded float and leaves its clamped value on the
 * stack in the same place.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace WeightForceAddon
{
    /// <summary>
    /// 给被补丁方法里每次读取 DataHandler.maxHealth 的地方加全局总闸：
    /// 读出的 float 先过一道 ClampValue（受 ThrowDamageCap 配置限制），再参与后续计算。
    /// </summary>
    public static class ThrowDamageClamp
    {
        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo clamp = AccessTools.Method(typeof(ThrowDamageClamp), nameof(ClampValue));
            if (clamp == null) return instructions;

            List<CodeInstruction> output = new List<CodeInstruction>();
            int count = 0;

            foreach (CodeInstruction ci in instructions)
            {
                output.Add(ci);

                bool isLoad = ci.opcode == OpCodes.Ldfld;
                FieldInfo field = ci.operand as FieldInfo;
                // Matches by field name and declaring type name rather than by FieldInfo identity;
                // only plain ldfld loads count, not address loads.
                if (isLoad && field != null && field.Name == "maxHealth" && field.DeclaringType != null && field.DeclaringType.Name == "DataHandler")
                {
                    // 插入总闸：栈顶的 float 经 ClampValue 过一道。
                    output.Add(new CodeInstruction(OpCodes.Call, clamp));
                    count++;
                }
            }

            // 记录插了多少处。
            if (count == 0)
                Debug.LogWarning("[TORLELIN ThrowClamp] found no DataHandler.maxHealth reads; clamp not applied.");
            else
                Debug.Log("[TORLELIN ThrowClamp] clamped " + count + " maxHealth read(s).");

            return output;
        }

        /// <summary>
        /// With the switch on and a cap of 500, 800 becomes 500 and -3 becomes 0. A cap of zero or
        /// less, a switch that is off, or any exception returns the value untouched, and a missing
        /// switch entry counts as on.
        /// </summary>
        public static float ClampValue(float value)
        {
            try
            {
                if (WeightForcePlugin.EnableThrowDamageCap != null && !WeightForcePlugin.EnableThrowDamageCap.Value)     // off
                    return value;

                float cap = (WeightForcePlugin.ThrowDamageCap != null) ? WeightForcePlugin.ThrowDamageCap.Value : 0f;
                if (cap <= 0f) return value;

                if (value > cap) return cap;
                if (value < 0f) return 0f;
                return value;
            }
            catch { return value; }
        }
    }
}
