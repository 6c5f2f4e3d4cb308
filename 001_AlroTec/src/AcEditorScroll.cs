/*
 * Filters the mouse-wheel delta for a NodeManager each frame and returns zero when the wheel
 * should not zoom the graph. The result is cached per frame, so callers in the same frame get the
 * same value. Prepare writes the configured step into every ScrollRect under the manager's
 * itemsList object; it is called from the ShowListItems postfix and again when Filter first sees a
 * newly opened list. Errors from either path are logged once and otherwise swallowed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using IDK;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AlroTec
{
    // Keeps the mouse wheel for AC's resource picker and its scroll areas instead of
    // letting it zoom the graph, and sets the picker's scroll step from the config.

    internal static class AcEditorScroll
    {
        /// <summary>
        /// Reflection handle for the manager's private itemsList field. If the field is missing it
        /// is null, and List then returns null.
        /// </summary>
        private static readonly FieldInfo ItemsList = AccessTools.Field(typeof(NodeManager), "itemsList");
        private static readonly List<RaycastResult> Hits = new List<RaycastResult>();
        /// <summary>
        /// _manager and _frame form the cache key for _filtered, so Filter works out the delta at
        /// most once per frame per manager.
        /// </summary>
        private static NodeManager _manager;
        private static int _frame = -1;
        private static GameObject _preparedList;
        private static bool _listWasOpen;
        private static Vector2 _filtered;
        private static PointerEventData _pointer;
        private static EventSystem _eventSystem;
        private static bool _warned;
        /// <summary>
        /// The default step of 100 applies until Configure runs.
        /// </summary>
        private static float _listStep = 100f;

        internal static void Configure(ConfigFile config)
        {
            var listStep = config.Bind("EditorUI", "ResourceListScrollStep", 100f,
                "AC resource-picker wheel distance in UI units per notch (20-500). " +
                "Does not change graph zoom speed.").Value;
            // NaN or infinite values fall back to 100; other values are clamped, so 1000 becomes
            // 500 and 5 becomes 20.
            _listStep = float.IsNaN(listStep) || float.IsInfinity(listStep)
                ? 100f : Mathf.Clamp(listStep, 20f, 500f);
        }

        private static GameObject List(NodeManager manager)
        {
            if (manager == null || ItemsList == null) return null;
            return ItemsList.GetValue(manager) as GameObject;
        }

        internal static void Prepare(NodeManager manager)
        {
            try
            {
                var list = List(manager);
                if (list == null) return;
                foreach (var rect in list.GetComponentsInChildren<ScrollRect>(true))
                    rect.scrollSensitivity = _listStep;
                // Remembers which list object already has the step, so Filter does not reapply it
                // every frame.
                _preparedList = list;
            }
            catch (Exception error) { Warn(error); }
        }

        internal static Vector2 Filter(NodeManager manager)
        {
            // The same frame and the same manager return the cached delta.
            if (_frame == Time.frameCount && _manager == manager) return _filtered;
            // A different manager resets the open-list tracking, so state from the old manager
            // cannot block or skip preparation.
            if (_manager != manager)
            {
                _listWasOpen = false;
                _preparedList = null;
            }
            _manager = manager;
            _frame = Time.frameCount;
            _filtered = Input.mouseScrollDelta;
            // The delta is zeroed while EffectLab's input owner reports the pointer inside.
            if (EffectLab.InputOwner != null && EffectLab.InputOwner.PointerInside)
                _filtered = Vector2.zero;
            // wasOpen holds the state from the previous call. For one frame after the list closes
            // the wheel stays blocked, so the notch that closed it cannot zoom.
            var wasOpen = _listWasOpen;
            try
            {
                var list = List(manager);
                var isOpen = list != null && list.activeInHierarchy;
                _listWasOpen = isOpen;
                // Apply the scroll step to a newly opened list.
                if (isOpen && _preparedList != list) Prepare(manager);
                // While the resource picker is open or was open last frame, or the pointer
                // is over a scroll area, the wheel does not reach the graph zoom.
                if ((isOpen || wasOpen || (_filtered != Vector2.zero && PointerOverScroll())))
                    _filtered = Vector2.zero;
            }
            catch (Exception error) { Warn(error); }
            return _filtered;
        }

        // True when the first UI graphic under the pointer sits in an active ScrollRect.
        private static bool PointerOverScroll()
        {
            var current = EventSystem.current;
            if (current == null) return false;
            // One PointerEventData is kept per EventSystem and Reset before each use, instead of
            // being allocated every time the wheel moves.
            if (_eventSystem != current || _pointer == null)
            {
                _eventSystem = current;
                _pointer = new PointerEventData(current);
            }
            _pointer.Reset();
            _pointer.position = Input.mousePosition;
            Hits.Clear();
            try
            {
                current.RaycastAll(_pointer, Hits);
                for (int i = 0; i < Hits.Count; i++)
                {
                    var hit = Hits[i];
                    // Only GraphicRaycaster hits count, and the first one decides the result;
                    // physics hits and destroyed objects are passed over.
                    if (!(hit.module is GraphicRaycaster) || hit.gameObject == null) continue;
                    var rect = hit.gameObject.GetComponentInParent<ScrollRect>();
                    return rect != null && rect.isActiveAndEnabled;
                }
                return false;
            }
            finally { Hits.Clear(); }
        }

        private static void Warn(Exception error)
        {
            // Only the first exception is reported, so a fault repeating every frame does not
            // flood the log.
            if (_warned) return;
            _warned = true;
            EffectObjectX.Warn("AC resource-picker scroll guard: " + error.Message);
        }
    }

    [HarmonyPatch(typeof(NodeManager), "ShowListItems")]
    internal static class AcResourceListScrollPatch
    {
        /// <summary>
        /// Runs after ShowListItems has populated the picker, so newly created ScrollRects also get
        /// the configured step.
        /// </summary>
        private static void Postfix(NodeManager __instance)
        {
            AcEditorScroll.Prepare(__instance);
        }
    }
}
