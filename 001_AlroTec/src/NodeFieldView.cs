/*
 * Adjusts a spawned node's field UI so rows can be hidden and the node background resized to fit
 * what remains. The Spawn postfix adds the component and calls Bind, which matches each blueprint
 * field by name to a NodeField child under "Fields" and hooks its input or dropdown change events.
 * Each change calls Request, which re-enables the component so that one LateUpdate pass asks
 * NodePresentation.Visible about every row, collapses or restores rows, and refits the background,
 * storing the result in Height and Width. Read and Number give current field values, and an
 * exception in the pass restores the full layout and stops further passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using IDK;
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace AlroTec {
public sealed class NodeFieldView : MonoBehaviour {
    /// <summary>
    /// Caches a template's components and the settings captured before it was first hidden, so
    /// showing it again restores exactly those values.
    /// </summary>
    private sealed class Row {
        internal RectTransform Rect;
        internal TMP_InputField Input;
        internal TMP_Dropdown Dropdown;
        internal CanvasGroup Group;
        internal LayoutElement Layout;
        internal Vector3 Scale;
        internal float Alpha;
        internal bool Interactable;
        internal bool BlocksRaycasts;
        internal bool IgnoreLayout;
        internal bool Visible = true;
    }

    /// <summary>
    /// Indexed like blueprint.fields; a slot stays null when no template has that field's name, and
    /// every user skips null slots.
    /// </summary>
    private Row[] _rows;
    private RectTransform _fields, _inputs, _outputs, _background, _top;
    private Vector3 _originalBackgroundScale, _originalBackgroundPosition;
    private UnityAction<int> _choiceChanged;
    private UnityAction<string> _textChanged;
    /// <summary>
    /// _failed is never cleared, so after a failed pass Request stops re-enabling the component;
    /// _initial forces one Fit even if no row changes.
    /// </summary>
    private bool _failed, _initial = true;
    private readonly Vector3[] _corners = new Vector3[4];

    internal string Key { get; private set; }
    internal int Count { get { return _rows == null ? 0 : _rows.Length; } }
    /// <summary>
    /// Measured by Fit in this node's local space; they are 0 until the first Fit and again after a
    /// failure.
    /// </summary>
    internal float Height { get; private set; }
    internal float Width { get; private set; }

    internal void Bind(NodeBlueprint blueprint) {
        Key = NodePresentation.Key(blueprint);
        _fields = transform.Find("Fields") as RectTransform;
        _inputs = transform.Find("Recives") as RectTransform;
        _outputs = transform.Find("Out") as RectTransform;
        _background = transform.Find("Background") as RectTransform;
        _top = transform.Find("Top") as RectTransform;
        // With _rows left null, Request never re-enables this component and Read always returns
        // its fallback.
        if (_fields == null || _background == null || blueprint.fields == null) {
            enabled = false;
            return;
        }

        _originalBackgroundScale = _background.localScale;
        _originalBackgroundPosition = _background.localPosition;
        // Stored so that OnDestroy removes these same delegate instances; the new value is ignored
        // because the pass rereads every row.
        _choiceChanged = _ => Request();
        _textChanged = _ => Request();

        Dictionary<string, Transform> templates = new Dictionary<string, Transform>();
        // NodeField children become templates keyed by name, and a later duplicate name replaces
        // an earlier one; a plain child named "Field" is hidden.
        for (int i = 0; i < _fields.childCount; i++) {
            Transform child = _fields.GetChild(i);
            if (child.GetComponent<NodeField>() != null) {
                templates[child.name] = child;
            } else if (child.name == "Field") {
                child.gameObject.SetActive(false);
            }
        }

        _rows = new Row[blueprint.fields.Count];
        for (int i = 0; i < _rows.Length; i++) {
            Transform source;
            if (!templates.TryGetValue(blueprint.fields[i].name, out source)) continue;
            Row row = new Row {
                Rect = source as RectTransform,
                Scale = source.localScale,
                Input = source.GetComponentInChildren<TMP_InputField>(true),
                Dropdown = source.GetComponentInChildren<TMP_Dropdown>(true)
            };
            _rows[i] = row;
            if (row.Input != null) row.Input.onValueChanged.AddListener(_textChanged);
            if (row.Dropdown != null) row.Dropdown.onValueChanged.AddListener(_choiceChanged);
        }
        Request();
    }

    /// <summary>
    /// Enabling is the whole request: LateUpdate disables the component at once, so several edits
    /// in one frame cost a single pass.
    /// </summary>
    private void Request() {
        if (!_failed && _rows != null) enabled = true;
    }

    /// <summary>
    /// A dropdown takes precedence when its own GameObject is active; a selection outside the
    /// options list gives the fallback.
    /// </summary>
    internal string Read(int index, string fallback) {
        if (index < 0 || index >= Count || _rows[index] == null) return fallback;
        Row row = _rows[index];
        string value = null;
        if (row.Dropdown != null && row.Dropdown.gameObject.activeSelf) {
            int selected = row.Dropdown.value;
            if (row.Dropdown.options != null && selected >= 0 && selected < row.Dropdown.options.Count) value = row.Dropdown.options[selected].text;
        } else if (row.Input != null && row.Input.gameObject.activeSelf) {
            value = row.Input.text;
        }
        return X.IsBlank(value) ? fallback : value;
    }

    /// <summary>
    /// Uses the invariant culture, so "1.5" gives 1.5 in any locale; Read's empty fallback fails to
    /// parse, and a parsed NaN or infinity also yields the fallback.
    /// </summary>
    internal float Number(int index, float fallback) {
        float value;
        return float.TryParse(Read(index, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value) ? value : fallback;
    }

    private void LateUpdate() {
        enabled = false;
        if (_rows == null) return;
        try {
            bool changed = _initial;
            for (int i = 0; i < _rows.Length; i++) {
                Row row = _rows[i];
                if (row == null || row.Rect == null) continue;
                bool visible = NodePresentation.Visible(this, i);
                if (visible != row.Visible) {
                    SetVisible(row, visible);
                    changed = true;
                }
            }
            if (changed) Fit();
            _initial = false;
        } catch (Exception exception) {
            // Blocks further passes, re-shows hidden rows, restores the background and reports
            // zero size, which leaves the full default layout in place.
            _failed = true;
            foreach (Row row in _rows) if (row != null && row.Rect != null && !row.Visible) SetVisible(row, true);
            if (_background != null) {
                _background.localScale = _originalBackgroundScale;
                _background.localPosition = _originalBackgroundPosition;
            }
            Height = Width = 0f;
            if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(Node presentation) Retaining full fields for " + Key + ": " + exception.Message);
        }
    }

    /// <summary>
    /// The first call finds or adds a CanvasGroup and LayoutElement and snapshots their settings;
    /// hiding zeroes alpha and scale, blocks input and drops the row from layout, while showing
    /// restores the snapshot.
    /// </summary>
    private static void SetVisible(Row row, bool visible) {
        if (row.Group == null) {
            row.Group = row.Rect.GetComponent<CanvasGroup>();
            if (row.Group == null) row.Group = row.Rect.gameObject.AddComponent<CanvasGroup>();
            row.Alpha = row.Group.alpha;
            row.Interactable = row.Group.interactable;
            row.BlocksRaycasts = row.Group.blocksRaycasts;
            row.Layout = row.Rect.GetComponent<LayoutElement>();
            if (row.Layout == null) row.Layout = row.Rect.gameObject.AddComponent<LayoutElement>();
            row.IgnoreLayout = row.Layout.ignoreLayout;
        }
        row.Group.alpha = visible ? row.Alpha : 0f;
        row.Group.interactable = visible && row.Interactable;
        row.Group.blocksRaycasts = visible && row.BlocksRaycasts;
        row.Layout.ignoreLayout = !visible || row.IgnoreLayout;
        row.Rect.localScale = visible ? row.Scale : Vector3.zero;
        row.Visible = visible;
    }

    private void Fit() {
        // Layouts are rebuilt first so the measured rects already reflect rows that were just
        // hidden or shown.
        LayoutRebuilder.ForceRebuildLayoutImmediate(_fields);
        if (_inputs != null) LayoutRebuilder.ForceRebuildLayoutImmediate(_inputs);
        if (_outputs != null) LayoutRebuilder.ForceRebuildLayoutImmediate(_outputs);

        Bounds bg = BoundsOf(_background), bounds = bg;
        // bottom starts at the background's top edge and drops to the lowest visible row or active
        // port.
        float top = bg.max.y, bottom = top;
        foreach (Row row in _rows) if (row != null && row.Rect != null && row.Visible && row.Rect.gameObject.activeInHierarchy) bottom = Mathf.Min(bottom, BoundsOf(row.Rect).min.y);
        MeasurePorts(_inputs, ref bottom);
        MeasurePorts(_outputs, ref bottom);
        // Adds 8 units of padding to the span, with a minimum of 24. For example, top 0 and lowest
        // bottom -100 give 108, so a background 200 tall has its y scale multiplied by 0.54.
        float wanted = Mathf.Max(24f, top - bottom + 8f);
        if (bg.size.y > 0.001f && !float.IsNaN(wanted) && !float.IsInfinity(wanted)) {
            Vector3 scale = _background.localScale;
            scale.y *= wanted / bg.size.y;
            _background.localScale = scale;
            // Scaling about the pivot moves the top edge, so the background is shifted back by
            // that local offset, converted to world space.
            float offset = top - BoundsOf(_background).max.y;
            _background.position = _background.position + transform.TransformVector(Vector3.up * offset);
        }

        // The reported size also covers Top and the active port children, so it can exceed the
        // background.
        bounds = BoundsOf(_background);
        if (_top != null) bounds.Encapsulate(BoundsOf(_top));
        IncludePorts(_inputs, ref bounds);
        IncludePorts(_outputs, ref bounds);
        Height = bounds.size.y;
        Width = bounds.size.x;
    }

    private Bounds BoundsOf(RectTransform rect) {
        rect.GetWorldCorners(_corners);
        Bounds bounds = new Bounds(transform.InverseTransformPoint(_corners[0]), Vector3.zero);
        for (int i = 1; i < 4; i++) bounds.Encapsulate(transform.InverseTransformPoint(_corners[i]));
        return bounds;
    }

    private void MeasurePorts(RectTransform holder, ref float bottom) {
        if (holder == null) return;
        for (int i = 0; i < holder.childCount; i++) {
            RectTransform rect = holder.GetChild(i) as RectTransform;
            if (rect != null && rect.gameObject.activeInHierarchy) bottom = Mathf.Min(bottom, BoundsOf(rect).min.y);
        }
    }

    private void IncludePorts(RectTransform holder, ref Bounds bounds) {
        if (holder == null) return;
        for (int i = 0; i < holder.childCount; i++) {
            RectTransform rect = holder.GetChild(i) as RectTransform;
            if (rect != null && rect.gameObject.activeInHierarchy) bounds.Encapsulate(BoundsOf(rect));
        }
    }

    private void OnDestroy() {
        if (_rows == null) return;
        foreach (Row row in _rows) if (row != null) {
            if (row.Input != null) row.Input.onValueChanged.RemoveListener(_textChanged);
            if (row.Dropdown != null) row.Dropdown.onValueChanged.RemoveListener(_choiceChanged);
        }
    }
}

/// <summary>
/// Adds and binds the view once per node for blueprints that NodePresentation.Owns; any exception
/// is logged and swallowed so Spawn still returns the node.
/// </summary>
[HarmonyPatch(typeof(NodeBlueprint), "Spawn")]
public static class NodePresentationSpawnPatch {
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(NodeBlueprint __instance, Node __result) {
        if (__result == null || !NodePresentation.Owns(__instance)) return;
        try {
            if (__result.GetComponent<NodeFieldView>() == null) __result.gameObject.AddComponent<NodeFieldView>().Bind(__instance);
        } catch (Exception exception) {
            if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(Node presentation) Default layout retained: " + exception.Message);
        }
    }
}

}
