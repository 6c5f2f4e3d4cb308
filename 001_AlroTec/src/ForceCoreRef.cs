/*
 * Reaches the force plugin's ForceCore.Apply and WorldForceNode.TargetUnits by reflection, so
 * callers can apply forces and gather target units through plain static methods. Both wrappers
 * report failure by returning false or an empty array instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using HarmonyLib;
using IDK;
using Landfall.TABS;

namespace AlroTec
{
    internal static class ForceCoreRef
    {
        static Type _t; static MethodInfo _apply; static bool _ready;
        // TargetUnits 通过反射调用。
        static MethodInfo _targetUnits; static bool _tuReady;

        static void Ready()
        {
            // The flag is set before the search, so the lookup runs once per process; if ForceCore
            // is not loaded at that moment, _apply stays null and Apply returns false from then
            // on.
            if (_ready) return;
            _ready = true;
            try
            {
                Assembly[] cs = AppDomain.CurrentDomain.GetAssemblies();
                // Scans the loaded assemblies and stops at the first one that defines the type;
                // errors from a single assembly are ignored.
                for (int i = 0; i < cs.Length && _t == null; i++)
                    try { _t = cs[i].GetType("WeightForceAddon.ForceCore", false); } catch { }
                if (_t != null) _apply = _t.GetMethod("Apply", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            }
            catch { }
        }

        public static bool Apply(Landfall.TABS.Unit target, Vector3 dir, string part, float size, float duration, string mode)
        {
            Ready();
            if (_apply == null) return false;
            // Any exception from the call, including one thrown inside Apply, is reported as
            // false.
            try { _apply.Invoke(null, new object[] { target, dir, part, size, duration, mode }); return true; }
            catch { return false; }
        }

        // Resolve target units through WorldForceNode.TargetUnits via reflection; returns empty when unavailable.
        public static Landfall.TABS.Unit[] TargetUnits(List<Node.Connection> connections, Landfall.TABS.Unit unit)
        {
            try
            {
                if (!_tuReady)
                {
                    _tuReady = true;
                    _targetUnits = typeof(WeightForceAddon.WorldForceNode).GetMethod("TargetUnits", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                }
                if (_targetUnits != null)
                {
                    Landfall.TABS.Unit[] r = _targetUnits.Invoke(null, new object[] { connections, unit }) as Landfall.TABS.Unit[];
                    if (r != null) return r;
                }
            }
            catch { }
            // Reached when the method is missing, the call throws, or the result is not a Unit
            // array.
            return new Landfall.TABS.Unit[0];
        }
    }
}
