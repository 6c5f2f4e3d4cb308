/*
 * Adds a "Get unit weight" data node whose value is the total rigidbody mass of each unit fed to
 * it. Register puts the blueprint into the node database, GetUnitWeightNode reads the connected
 * unit input when evaluated, and Read does the summing for one unit.
 */
using IDK;
using IDK.Node_Related_Scripts;
using IDK.NodeScripts;
using Landfall.TABS;
using System.Collections.Generic;
using UnityEngine;

namespace AlroTec
{
    internal static class UnitWeight
    {
        internal const string Key = "GETUNITWEIGHT";

        internal static void Register()
        {
            Dictionary<string, NodeBlueprint> db = Main.nodeDatabase;
            // Returns when the database is missing or the key is already there, so repeated calls
            // register one blueprint at most.
            if (db == null || db.ContainsKey(Key)) return;
            AlroTecPlugin.Add(db, Key, "Get unit weight", "Data", Color.white,
                new List<NodeBlueprint.ConnectionType> { NodeBlueprint.ConnectionType.fromUnit, NodeBlueprint.ConnectionType.fromVariable },
                new List<NodeBlueprint.Field>(), typeof(GetUnitWeightNode));
        }

        internal static float Read(Unit target)
        {
            // A unit with no data or rig list weighs 0.
            if (target == null || target.data == null || target.data.allRigs == null) return 0f;
            Rigidbody[] rigs = target.data.allRigs.AllRigs;
            if (rigs == null) return 0f;
            double sum = 0d;
            foreach (Rigidbody rig in rigs)
                if (rig != null) sum += Mathf.Max(0f, EffectObjectX.Finite(rig.mass, 0f));
            // The sum runs in double and is capped at float.MaxValue before the cast; masses 2,
            // 3.5 and -1 give 2 + 3.5 + 0 = 5.5.
            return (float)System.Math.Min(sum, float.MaxValue);
        }
    }

    public class GetUnitWeightNode : IDK.NodeScripts.IValueNode
    {
        public override bool IsDynamic()
        {
            return true;
        }

        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields)
        {
            // Both entry points build a fresh pool from the current inputs.
            return GetDynamicValue(savedNode, unit, connections, fields);
        }

        public override ValuePool GetDynamicValue(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields)
        {
            ValuePool pool = new ValuePool();
            SavedNode source = Utility.GetNode(connections, NodeBlueprint.ConnectionType.fromUnit);
            ValuePool units = source == null ? null : Utility.GetValuePoolSmart(source, unit);
            // With no unit input wired, the pool comes back empty.
            if (units == null) return pool;
            foreach (Unit target in units.GetValues<Unit>())
                if (target != null) pool.AddValue(new Variable { value = UnitWeight.Read(target) });
            return pool;
        }
    }
}
