/*
 * Rotates every object linked to a node so that a chosen axis points at an enemy of the caster.
 * Apply first resolves a target point through Target, which tries in turn a connected Unit input,
 * the caster's native target rig, its main target unit and a point remembered in
 * FaceEnemyAimMemory. Apply then computes each object's new rotation with Align and hands the
 * before/after pair to a RotationTransition. Diagnostics go through Report, which is capped, and
 * exceptions are logged at most once every five seconds. A Harmony postfix reorders the UI fields
 * of enhanced TRANSFORMROT nodes so the mode and axis fields sit beside the fields they relate to.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using IDK;
using Landfall.TABS;
using UnityEngine;
namespace AlroTec {
internal static class RotationFaceEnemy {
    /// <summary>
    /// Local and Global are the two values field 11 can select; any other value is read as Local.
    /// </summary>
    internal const string Mode = "Face enemy", Local = "Local", Global = "Global";
    internal static readonly string[] Spaces = { Local, Global };
    /// <summary>
    /// Count of info lines written so far; once it reaches 64, Report drops every later message.
    /// </summary>
    private static int _reports;
    private static float _nextWarning;
    internal static bool Align(Quaternion rotation, Vector3 forward, Vector3 direction, out Quaternion result) {
        return Align(rotation, forward, direction, false, out result);
    }
    /// <summary>
    /// FromToRotation gives the shortest turn taking the object's axis onto the aim, and that turn
    /// is applied on top of the current rotation. With identity rotation, axis (0,0,1) and aim
    /// (1,0,0), the result is a 90° turn about Y. In Local space the axis is first carried by the
    /// current rotation; in Global space it is used as a world vector. Returns false, leaving
    /// result at the input rotation, if either vector cannot be normalized or the result has a NaN
    /// or infinite component.
    /// </summary>
    internal static bool Align(Quaternion rotation, Vector3 forward, Vector3 direction, bool global, out Quaternion result) {
        result = rotation;
        if (!Normalize(forward, out forward) || !Normalize(direction, out direction)) return false;
        Vector3 from = global ? forward : rotation * forward;
        result = Quaternion.FromToRotation(from, direction) * rotation;
        return Finite(result.x) && Finite(result.y) && Finite(result.z) && Finite(result.w);
    }
    private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    /// <summary>
    /// Dividing by the largest absolute component first means the vector being normalized always
    /// has a largest component of 1. For example, (2e-5,0,0) becomes (1,0,0), and (1e30,1e30,0)
    /// becomes (1,1,0) instead of overflowing when squared. Vectors whose largest component is
    /// below 1e-6 are rejected.
    /// </summary>
    private static bool Normalize(Vector3 value, out Vector3 normalized) {
        normalized = Vector3.zero;
        if (!Finite(value.x) || !Finite(value.y) || !Finite(value.z)) return false;
        // Scale first so that very small vectors still normalize.
        float scale = Mathf.Max(Mathf.Abs(value.x), Mathf.Max(Mathf.Abs(value.y), Mathf.Abs(value.z)));
        if (scale < 0.000001f) return false;
        normalized = (value / scale).normalized;
        return true;
    }
    internal static bool Target(Unit caster, out Vector3 point) {
        string source;
        return Target(caster, out point, out source);
    }
    internal static bool Target(Unit caster, out Vector3 point, out string source) {
        return Target(caster, null, out point, out source);
    }
    /// <summary>
    /// Returns true with a world point and writes a diagnostic into source in every case. Each
    /// successful native or connected lookup is also stored in FaceEnemyAimMemory, when the caster
    /// has one, so that a later call with no live target can still use the remembered point.
    /// </summary>
    internal static bool Target(Unit caster, List<Node.Connection> connections, out Vector3 point, out string source) {
        point = Vector3.zero; source = "caster/data unavailable";
        if (caster == null || caster.data == null) return false;
        // A connected Unit must never fall back to caster aim. It overrides native data too.
        SavedNode input = null;
        try { input = Utility.GetNode(connections, NodeBlueprint.ConnectionType.Target); }
        catch (Exception e) { source = "connected Unit input lookup failed: " + e.Message; return false; }
        // Once a Target input exists, only its units are considered. The first valid enemy with a
        // point wins; otherwise the call fails without trying the native sources.
        if (input != null) {
            Unit[] units;
            try { units = X.TargetUnits(connections, caster); }
            catch (Exception e) { source = "connected Unit input read failed: " + e.Message; return false; }
            if (units != null)
                foreach (Unit unit in units)
                    if (ValidEnemy(caster, unit) && AimX.TryPoint(unit, out point)) {
                        var fallback = caster.GetComponent<FaceEnemyAimMemory>();
                        if (fallback != null) fallback.RememberNative(null, unit.data, point);
                        source = "connected Unit input; target=" + unit.name + "#" + unit.GetInstanceID() + "; defeated=" + unit.data.Dead;
                        return true;
                    }
            source = "connected Unit input has no usable enemy";
            return false;
        }
        // The rig counts only while its GameObject is active, and the Unit above it must pass
        // ValidEnemy.
        var rig = caster.data.targetMainRig;
        if (rig != null && rig.gameObject.activeInHierarchy) {
            var unit = rig.GetComponentInParent<Unit>();
            if (ValidEnemy(caster, unit)) {
                point = rig.position;
                var fallback = caster.GetComponent<FaceEnemyAimMemory>();
                if (fallback != null) fallback.RememberNative(rig, unit.data, point);
                source = "native rig; defeated=" + unit.data.Dead;
                return true;
            }
        }
        var main = AimX.MainTargetUnit(caster);
        if (ValidEnemy(caster, main) && AimX.TryPoint(main, out point)) {
            var fallback = caster.GetComponent<FaceEnemyAimMemory>();
            if (fallback != null) fallback.RememberNative(null, main.data, point);
            source = "native data; defeated=" + main.data.Dead;
            return true;
        }
        var memory = caster.GetComponent<FaceEnemyAimMemory>();
        if (memory != null && memory.TryPoint(out point)) {
            source = "recent native enemy";
            return true;
        }
        source = "no usable native/recent enemy; rig=" + (rig != null) + " dataUnit=" + (main != null) + " recent=" + (memory != null);
        return false;
    }
    /// <summary>
    /// A valid enemy is a different, active unit on another team, in the same scene as the caster,
    /// whose data is not null.
    /// </summary>
    internal static bool ValidEnemy(Unit caster, Unit enemy) {
        return caster != null && enemy != null && enemy != caster && enemy.Team != caster.Team
            && enemy.data != null && enemy.gameObject.activeInHierarchy
            && enemy.gameObject.scene == caster.gameObject.scene;
    }
    internal static string Space(string[] fields) { return X.Get(fields, 11, Local) == Global ? Global : Local; }
    /// <summary>
    /// Field 7 is the transition duration, clamped to 0..60 (90 becomes 60). Fields 8–10 are the
    /// axis to aim and field 11 is the space. When no target resolves, nothing rotates and only a
    /// report is written.
    /// </summary>
    internal static void Apply(Unit caster, List<Node.Connection> connections, string[] fields) {
        Vector3 target; string source;
        if (!Target(caster, connections, out target, out source)) { Report("skipped: " + source + "; frame=" + Time.frameCount); return; }
        Vector3 direction = new Vector3(X.Num(fields, 8), X.Num(fields, 9), X.Num(fields, 10, 1f));
        bool global = Space(fields) == Global;
        float duration = Mathf.Clamp(EffectObjectX.Finite(X.Num(fields, 7), 0f), 0f, 60f);
        // Tracks objects already handled so a null or repeated entry is skipped and each object is
        // rotated once per call.
        HashSet<GameObject> objects = new HashSet<GameObject>();
        foreach (GameObject go in NodeToolX.Objects(connections, caster)) {
            if (go == null || !objects.Add(go)) continue;
            try {
                Transform tr = go.transform;
                Quaternion before = tr.rotation, after;
                // The aim is measured from each object's own position, so several objects all turn
                // toward the same point.
                Vector3 aim = target - tr.position;
                if (!Align(before, direction, aim, global, out after)) {
                    Report("skipped: zero/nonfinite vector or coincident target; object=" + go.name + "#" + go.GetInstanceID() + " frame=" + Time.frameCount);
                    continue;
                }
                RotationTransition transition = go.GetComponent<RotationTransition>();
                // An existing RotationTransition is reused, so a new Set replaces whatever
                // transition it was running.
                if (transition == null) transition = go.AddComponent<RotationTransition>();
                transition.Set(before, after, false, duration);
                Report("frame=" + Time.frameCount + " object=" + go.name + "#" + go.GetInstanceID()
                    + " parent=" + (tr.parent != null ? tr.parent.name : "none")
                    + " space=" + (global ? Global : Local)
                    + " vector=" + direction + " aim=" + source + " target=" + target + " direction=" + aim
                    + " before=" + before.eulerAngles + " result=" + after.eulerAngles
                    + " duration=" + duration);
            } catch (Exception ex) {
                // Warnings are throttled by unscaled time, so at most one is logged every five
                // seconds, even while the game is paused or slowed.
                if (Time.unscaledTime >= _nextWarning) { _nextWarning = Time.unscaledTime + 5f; if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(Face enemy) Object rotation skipped: " + ex); }
            }
        }
    }
    private static void Report(string message) {
        if (_reports >= 64 || AlroTecPlugin.Log == null) return;
        _reports++;
        AlroTecPlugin.Log.LogInfo("(Face enemy) " + message);
    }
}
[HarmonyPatch(typeof(NodeBlueprint), "Spawn")]
public static class RotationFaceEnemyFieldOrderPatch {
    /// <summary>
    /// Priority.Last makes this postfix run after other Spawn postfixes, so its ordering is the one
    /// that remains.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(NodeBlueprint __instance, Node __result) {
        // Only enhanced TRANSFORMROT nodes with 11 or 12 fields are touched; field 11 exists only
        // in the 12-field form.
        if (__instance == null || __result == null || !NodeVersions.IsEnhanced(__instance, "TRANSFORMROT") || __instance.fields == null || (__instance.fields.Count != 11 && __instance.fields.Count != 12)) return;
        Transform fields = __result.transform.Find("Fields");
        if (fields == null) return;
        Transform space = fields.Find(__instance.fields[7].name);
        if (space == null) return;
        Transform fixedSwitch = fields.Find(__instance.fields[5].name);
        Transform mode = __instance.fields.Count > 11 ? fields.Find(__instance.fields[11].name) : null;
        // Place the mode after Fixed and the XYZ fields next to Duration.
        if (fixedSwitch != null && mode != null) mode.SetSiblingIndex(fixedSwitch.GetSiblingIndex() + 1);
        // Each of fields 8, 9 and 10 is moved to the sibling index that field 7 holds at that
        // moment.
        for (int i = 8; i < 11; i++) {
            Transform tr = fields.Find(__instance.fields[i].name);
            if (tr != null) tr.SetSiblingIndex(space.GetSiblingIndex());
        }
    }
}
}
