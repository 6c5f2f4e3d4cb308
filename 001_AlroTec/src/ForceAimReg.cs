/*
 * Adds an "Aim at" dropdown and an "Aim offset (deg)" number field to the enhanced blueprints of
 * the two custom force nodes. TryRegister can be called repeatedly. It does nothing until the node
 * database is filled, and it sets Registered only when both keys succeed, so an incomplete attempt
 * is retried on the next call.
 */
using System;
using System.Collections.Generic;
using IDK;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;

namespace AlroTec
{
    public static class ForceAimReg
    {
        public static bool Registered;

        public static void TryRegister()
        {
            if (Registered) return;
            try
            {
                var db = Main.nodeDatabase;
                // An empty database returns without setting Registered, so a later call tries
                // again.
                if (db == null || db.Count == 0) return;
                int done = 0;
                done += Extend(db, "CUSTOMFORCEUNIT");
                done += Extend(db, "CUSTOMFORCERELATIVE");
                if (done == 2)
                {
                    Registered = true;
                    if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogInfo("(ForceAim) 已给 " + done + " 个力节点加「Aim at / Aim offset」（Manual = 原行为）。");
                }
            }
            catch (Exception e) { if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(ForceAim) 注册失败: " + e.Message); }
        }

        private static int Extend(Dictionary<string, NodeBlueprint> db, string key)
        {
            // The key only has to exist in the database; the fields are added to the
            // NodeVersions.Enhanced blueprint instead.
            if (!db.ContainsKey(key)) return 0;
            NodeBlueprint bp = NodeVersions.Enhanced(key);
            if (bp == null) return 0;
            if (bp.fields == null) bp.fields = new List<NodeBlueprint.Field>();
            // An existing "Aim at" field counts as success without adding anything, so repeated
            // calls do not duplicate the fields.
            for (int i = 0; i < bp.fields.Count; i++) if (bp.fields[i].name == "Aim at") return 1; // 已加过
            // Appended after the existing fields; the force patch reads the aim mode and offset at
            // indices 6 and 7.
            bp.fields.Add(AlroTecPlugin.Drop("Aim at", AimX.Modes));
            bp.fields.Add(AlroTecPlugin.Num("Aim offset (deg)", 0f));
            return 1;
        }
    }
}
