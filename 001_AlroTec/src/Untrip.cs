/*
 * Lets a node clear the fall state of chosen units by writing DataHandler fields through
 * reflection. RunNode reads three fields: who, mode and immunity seconds. Pick turns the who
 * choice into a unit array, and Apply writes the fields on each unit's DataHandler. The output is
 * then triggered once. InitReflect runs first, because Apply does nothing while the fall-time
 * field is unresolved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Landfall.TABS;
using IDK;
using IDK.NodeScripts;

namespace AlroTec
{
    /// <summary>"Stop a unit from falling" — recover one unit's balance.</summary>
    public static class UntripX
    {
        /// <summary>
        /// Pick compares these strings for exact equality, so a saved value that matches none of
        /// them selects no units.
        /// </summary>
        public const string WhoSelf     = "Self";
        public const string WhoTarget   = "Target unit";
        public const string WhoMyTeam   = "All my team";
        public const string WhoEnemyTeam= "All enemy team";
        public const string WhoEveryone = "Everyone";

        public const string ModeNatural = "Natural rise";
        public const string ModeSnap    = "Snap upright";

        /// <summary>
        /// These list the dropdown choices, built from the same constants that Pick and Apply test
        /// against.
        /// </summary>
        public static readonly string[] WhoModes =
        {
            WhoSelf, WhoTarget, WhoMyTeam, WhoEnemyTeam, WhoEveryone
        };

        public static readonly string[] Modes = { ModeNatural, ModeSnap };
    }

    public class UntripNode : IDK.NodeScripts.IBehaviorNode
    {
        // The DataHandler fields are reached by reflection, looked up once.
        private static FieldInfo _fallTimeField;
        private static FieldInfo _ragdollField;
        private static FieldInfo _muscleField;
        private static FieldInfo _cantFallField;
        /// <summary>
        /// This is set before the lookups, so a failed lookup is never retried. Fields not found
        /// stay null; Apply skips a null optional field, and a null fall-time field makes it return
        /// false for every unit.
        /// </summary>
        private static bool      _reflectReady;

        private static void InitReflect()
        {
            if (_reflectReady) return;
            _reflectReady = true;

            try
            {
                Type dataHandlerType = typeof(global::DataHandler);
                // Instance, Public and NonPublic together find the field whatever its access. A
                // missing name gives null here rather than an exception.
                _fallTimeField  = dataHandlerType.GetField("fallTime",           BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _ragdollField   = dataHandlerType.GetField("ragdollControl",     BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _muscleField    = dataHandlerType.GetField("muscleControl",      BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                _cantFallField  = dataHandlerType.GetField("cantFallForSeconds", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }
            catch (Exception e)
            {
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogError("(Untrip) 反射失败: " + e.Message);
            }
        }

        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            InitReflect();

            string who      = X.Get(fields, 0, UntripX.WhoSelf);
            string mode     = X.Get(fields, 1, UntripX.ModeNatural);
            // Defaults to 1 second. A value of 0 or less skips the immunity write.
            float immunity  = X.Num(fields, 2, 1f);

            Unit[] targets  = Pick(who, unit, connections);

            // Counts only the units where Apply succeeded, and the log below fires only when that
            // count is above zero.
            int done = 0;
            for (int i = 0; i < targets.Length; i++)
            {
                Unit u = targets[i];
                if (u == null) continue;

                // The fall state lives on the DataHandler, not on the Unit.
                if (u.data == null) continue;

                // Units with no DataHandler are skipped and left out of the count.
                if (Apply(u.data, mode, immunity)) done++;
            }

            if (AlroTecPlugin.Log != null && done > 0)
                AlroTecPlugin.Log.LogInfo("(Untrip) 已处理 " + done + " 个单位（" + mode + "）。");

            // The output fires once after every unit is handled, even when none changed.
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }

        /// <summary>
        /// An unknown choice, or an exception from a helper, yields an empty array, so RunNode
        /// touches no unit but still triggers its output.
        /// </summary>
        private static Unit[] Pick(string who, Unit unit, List<Node.Connection> connections)
        {
            try
            {
                if (who == UntripX.WhoSelf)       return X.Self(unit);
                if (who == UntripX.WhoTarget)     return X.TargetUnits(connections, unit);
                if (who == UntripX.WhoMyTeam)     return X.TeamUnits(unit, true);
                if (who == UntripX.WhoEnemyTeam)  return X.TeamUnits(unit, false);
                // "Everyone" searches the scene for every Unit instead of going through the team
                // helpers.
                if (who == UntripX.WhoEveryone)   return SafeSearch.FindObjectsOfType<Unit>();
            }
            catch (Exception e)
            {
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogWarning("(Untrip) 选目标失败: " + e.Message);
            }

            return new Unit[0];
        }

        /// <summary>
        /// Returns true only when the writes finished without throwing, so a failure leaves the
        /// unit out of RunNode's count.
        /// </summary>
        private static bool Apply(DataHandler d, string mode, float immunity)
        {
            if (d == null || _fallTimeField == null) return false;

            try
            {
                // Any mode other than "Snap upright" takes the natural branch, so an unexpected
                // mode still resets the fall timer.
                if (mode == UntripX.ModeSnap)
                {
                    // Clear the timer, restore the ragdoll control, and switch the muscles back on.
                    _fallTimeField.SetValue(d, 0f);
                    // The ragdoll and muscle values are set to 1 only when their fields were
                    // found; the timer reset above happens either way.
                    if (_ragdollField  != null) _ragdollField .SetValue(d, 1f);
                    if (_muscleField   != null) _muscleField  .SetValue(d, 1f);
                }
                else
                {
                    // Natural rise: clear the timer only.
                    _fallTimeField.SetValue(d, 0f);
                }

                // Grant the immunity window, if any.
                if (immunity > 0f && _cantFallField != null)
                    _cantFallField.SetValue(d, immunity);

                return true;
            }
            catch (Exception e)
            {
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogWarning("(Untrip) 应用失败: " + e.Message);
                return false;
            }
        }
    }
}
