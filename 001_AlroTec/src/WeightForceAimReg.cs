/*
 * Adds two aim fields to the custom force node blueprints and retries on each call until both
 * nodes are extended. TryRegister does nothing until the node database is filled. It sets
 * Registered only when both Extend calls return 1, and it logs any exception so that the next call
 * can try again.
 */
using System.Collections.Generic;
using UnityEngine;
using IDK;

namespace AlroTec
{
    /// <summary>
    /// 给 CUSTOMFORCEUNIT / CUSTOMFORCERELATIVE 加「Aim at / Aim offset」（Manual = 原行为）。
    /// 通过 NodeVersions.Enhanced 取蓝图，只做纯叠加：fields.Add 追加两个新字段，原有字段、端口一概不动。
    /// </summary>
    public static class WeightForceAimReg
    {
        public static bool Registered;

        public static void TryRegister()
        {
            if (Registered) return;
            try
            {
                var db = Main.nodeDatabase;
                if (db == null || db.Count == 0) return;

                int n = 0;
                n += Extend(db, "CUSTOMFORCEUNIT");
                n += Extend(db, "CUSTOMFORCERELATIVE");
                if (n == 2)
                {
                    Registered = true;
                    if (AlroTecPlugin.Log != null)
                        AlroTecPlugin.Log.LogInfo("(WeightForceAim) 已给 " + n + " 个力节点加「Aim at / Aim offset」（Manual = 原行为）。");
                }
            }
            catch (System.Exception e)
            {
                if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(WeightForceAim) 注册失败: " + e.Message);
            }
        }

        /// <summary>只做纯叠加：追加两个新字段，原 fields/ports 一概不动。返回成功与否（1/0）。</summary>
        static int Extend(Dictionary<string, NodeBlueprint> db, string key)
        {
            // The key is only checked against the database; the blueprint that gets changed is the
            // one NodeVersions.Enhanced returns.
            if (!db.ContainsKey(key)) return 0;
            NodeBlueprint bp = NodeVersions.Enhanced(key);
            if (bp == null) return 0;

            if (bp.fields == null) bp.fields = new List<NodeBlueprint.Field>();
            for (int i = 0; i < bp.fields.Count; i++)
                if (bp.fields[i].name == "Aim at") return 1;        // 已加过（幂等）

            bp.fields.Add(AlroTecPlugin.Drop("Aim at", AimX.Modes));
            bp.fields.Add(AlroTecPlugin.Num("Aim offset (deg)", 0f));
            return 1;   // 端口原样沿用，不追加端口
        }
    }
}
