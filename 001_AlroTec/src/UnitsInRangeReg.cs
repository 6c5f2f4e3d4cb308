/*
 * Registers the "Units in range" behaviour node in the node database, once, with nine fields and
 * the flow, unit and GameObject connections that UnitsInRangeNode.RunNode reads. Any exception is
 * logged as an error and not thrown on.
 */
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlroTec
{
    // ---------------------------------------------------------------------
    // Node registration
    // ---------------------------------------------------------------------

    internal static class UnitsInRangeReg
    {
        public static void TryRegister()
        {
            try
            {
                Dictionary<string, NodeBlueprint> db = Main.nodeDatabase;
                // Nothing is recorded on an early return, so a later call can still register once
                // the database is filled.
                if (db == null || db.Count == 0) return;
                // Guards against a duplicate key when this runs more than once.
                if (db.ContainsKey("UNITSINRANGE")) return;

                // RunNode reads these by position, 0 to 8, so inserting or reordering a field
                // shifts every later value it reads.
                var fields = new List<NodeBlueprint.Field>
                {
                    AlroTecPlugin.Drop("Center unit",                   RangeX.Centers),
                    // One range control. It is the sphere's RADIUS, and the
                    // capsule's / cylinder's / box's half-width — except a
                    // box's forward length, which has its own field below.
                    AlroTecPlugin.Num("Range / radius / box half-width (m)", RangeX.DefaultRange),
                    AlroTecPlugin.Drop("Which units",                   RangeX.WhichUnits),
                    AlroTecPlugin.Drop("Include self",                  RangeX.YesNo),
                    AlroTecPlugin.Drop("Order",                         RangeX.Orders),
                    // 0 = no cap. The cap is applied AFTER the order is
                    // sorted — see UnitsInRangeNode.Find.
                    AlroTecPlugin.Num("Max units (0 = all)",            0f),
                    AlroTecPlugin.Drop("Shape",                         RangeX.Shapes),
                    AlroTecPlugin.Num("Forward length (m)",             RangeX.DefaultLength),
                    AlroTecPlugin.Num("Box height (m)",                 RangeX.DefaultBoxHeight),
                };

                // The before and after connections make this a flow node, and RunNode triggers
                // output 0 once per matched unit. RunNode tries fromUnit first when the centre is
                // set to "From Unit / GameObject", and falls back to fromGameobject only when no
                // unit comes through.
                AlroTecPlugin.Add(db, "UNITSINRANGE", "Units in range", "Unit Tools",
                    new Color(0.45f, 0.75f, 1f),
                    new List<NodeBlueprint.ConnectionType>
                    {
                        NodeBlueprint.ConnectionType.before,
                        NodeBlueprint.ConnectionType.after,
                        NodeBlueprint.ConnectionType.fromUnit,
                        NodeBlueprint.ConnectionType.fromGameobject,
                        // The unit handed on now, read like other unit values.
                        NodeBlueprint.ConnectionType.Unit ^ NodeBlueprint.ConnectionType.Special,
                    }, fields, typeof(UnitsInRangeNode));

                // Logged only on a successful registration.
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogInfo("(UnitsInRange) 已注册 Units in range —— Unit/GameObject 定位；球形、前向胶囊/圆柱/盒体；每个单位只输出一次。");
            }
            catch (Exception e)
            {
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogError("(UnitsInRange) 注册失败: " + e);
            }
        }
    }
}
