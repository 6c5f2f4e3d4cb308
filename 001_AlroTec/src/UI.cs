/*
 * Routes every immediate-mode GUI string through a display function before it reaches Unity's GUI
 * and GUILayout calls, and gives TextMeshPro texts a fallback to a runtime CJK font. UiGUI holds
 * the function and wraps GUI, and UiGUILayout hands all its text handling to a UiGUI; both expose
 * English instances bound to UiText.Display. UiFonts builds the OS-derived font once and caches
 * one patched copy per source font asset. Its Dispose tears all of this down, so a later Bind
 * starts over.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace AlroTec
{
    /// <summary>
    /// A UnityEngine.GUI facade that translates the static strings at the call site.
    /// </summary>
    internal sealed class UiGUI
    {
        /// <summary>
        /// Applied to every label, button, toggle, box and window title before the string is handed
        /// to Unity; set once at construction and never replaced.
        /// </summary>
        private readonly Func<string, string> _display;

        internal UiGUI(Func<string, string> display)
        {
            _display = display;
        }

        internal string Display(string value)
        {
            return _display(value);
        }

        /// <summary>
        /// Builds a new GUIContent instead of editing the argument, so a caller's cached content
        /// keeps its untranslated text. Text and tooltip both pass through the display function,
        /// the image is reused, and null comes back as null.
        /// </summary>
        internal GUIContent Content(GUIContent value)
        {
            return value == null ? null : new GUIContent(_display(value.text), value.image, _display(value.tooltip));
        }

        internal void Label(Rect r, string text)
        {
            GUI.Label(r, _display(text));
        }

        internal void Label(Rect r, string text, GUIStyle style)
        {
            GUI.Label(r, _display(text), style);
        }

        internal void Label(Rect r, GUIContent text, GUIStyle style)
        {
            GUI.Label(r, Content(text), style);
        }

        internal void Box(Rect r, string text)
        {
            GUI.Box(r, _display(text));
        }

        internal void Box(Rect r, string text, GUIStyle style)
        {
            GUI.Box(r, _display(text), style);
        }

        internal void Box(Rect r, GUIContent text, GUIStyle style)
        {
            GUI.Box(r, Content(text), style);
        }

        internal bool Button(Rect r, string text)
        {
            return GUI.Button(r, _display(text));
        }

        internal bool Button(Rect r, string text, GUIStyle style)
        {
            return GUI.Button(r, _display(text), style);
        }

        internal bool Button(Rect r, GUIContent text, GUIStyle style)
        {
            return GUI.Button(r, Content(text), style);
        }

        internal bool Toggle(Rect r, bool value, string text)
        {
            return GUI.Toggle(r, value, _display(text));
        }

        internal bool Toggle(Rect r, bool value, string text, GUIStyle style)
        {
            return GUI.Toggle(r, value, _display(text), style);
        }

        internal Rect Window(int id, Rect r, GUI.WindowFunction draw, string title, GUIStyle style)
        {
            return GUI.Window(id, r, draw, _display(title), style);
        }

        internal Rect Window(int id, Rect r, GUI.WindowFunction draw, string title)
        {
            return GUI.Window(id, r, draw, _display(title));
        }

        /// <summary>
        /// Shared instance used by callers that need no other display function; UiGUILayout.English
        /// wraps this same object.
        /// </summary>
        internal static readonly UiGUI English = new UiGUI(UiText.Display);
    }

    /// <summary>
    /// GUILayout counterpart of UiGUI. It keeps no display function of its own and reuses the
    /// wrapped UiGUI's Display and Content, so both classes translate strings the same way.
    /// </summary>
    internal sealed class UiGUILayout
    {
        private readonly UiGUI _gui;

        internal UiGUILayout(UiGUI gui)
        {
            _gui = gui;
        }

        internal bool Button(GUIContent text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUILayout.Button(_gui.Content(text), style, options);
        }

        internal void Label(GUIContent text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUILayout.Label(_gui.Content(text), style, options);
        }

        internal void Label(string text, params GUILayoutOption[] options)
        {
            GUILayout.Label(_gui.Display(text), options);
        }

        internal void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUILayout.Label(_gui.Display(text), style, options);
        }

        internal bool Button(string text, params GUILayoutOption[] options)
        {
            return GUILayout.Button(_gui.Display(text), options);
        }

        internal bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUILayout.Button(_gui.Display(text), style, options);
        }

        internal bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return GUILayout.Toggle(value, _gui.Display(text), options);
        }

        internal bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUILayout.Toggle(value, _gui.Display(text), style, options);
        }

        internal void Box(string text, params GUILayoutOption[] options)
        {
            GUILayout.Box(_gui.Display(text), options);
        }

        internal void Box(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUILayout.Box(_gui.Display(text), style, options);
        }

        internal static readonly UiGUILayout English = new UiGUILayout(UiGUI.English);
    }

    internal static class UiFonts
    {
        /// <summary>
        /// Maps each original font asset to its patched copy. Because the values are the copies,
        /// Bind can recognise a text that has already been switched over.
        /// </summary>
        private static readonly Dictionary<TMP_FontAsset, TMP_FontAsset> Copies = new Dictionary<TMP_FontAsset, TMP_FontAsset>();
        /// <summary>
        /// Set before the OS font is tried, so a failed or empty attempt is not repeated on every
        /// Bind until Dispose clears it.
        /// </summary>
        private static bool _attempted;
        private static Font _source;
        private static TMP_FontAsset _cjk;

        /// <summary>
        /// Switches the text to a copy of its current font whose fallback list ends with the CJK
        /// asset. For example, two texts using the same font asset get the same cached copy. A
        /// later call on a text that already holds that copy returns at the ContainsValue check, so
        /// no copy of a copy is made.
        /// </summary>
        internal static void Bind(TMP_Text text)
        {
            if (text == null || text.font == null)
            {
                return;
            }
            if (!_attempted)
            {
                _attempted = true;
                try
                {
                    // Asks the operating system for the first available family from this list at
                    // size 32. If none is found or an exception is thrown, _cjk stays null and
                    // Bind leaves all texts unchanged.
                    _source = Font.CreateDynamicFontFromOSFont(
                        new[] { "Microsoft YaHei", "SimHei", "Noto Sans CJK SC", "Arial Unicode MS" }, 32);
                    if (_source != null)
                    {
                        // HideAndDontSave keeps these runtime objects out of the hierarchy and
                        // scene saves and stops them from being unloaded with scenes, so Dispose
                        // is where they get destroyed.
                        _source.hideFlags = HideFlags.HideAndDontSave;
                        _cjk = TMP_FontAsset.CreateFontAsset(_source);
                        if (_cjk != null)
                        {
                            _cjk.hideFlags = HideFlags.HideAndDontSave;
                        }
                    }
                }
                catch (Exception ex)
                {
                    AcNodeFixes.Warn("Addon CJK font", ex);
                }
            }
            if (_cjk == null || Copies.ContainsValue(text.font))
            {
                return;
            }
            TMP_FontAsset copy;
            if (!Copies.TryGetValue(text.font, out copy))
            {
                var source = text.font;
                // Copies the asset instead of editing it, so the source font and its other users
                // are left unchanged.
                copy = UnityEngine.Object.Instantiate(source);
                copy.name = source.name + " AlroTec";
                copy.hideFlags = HideFlags.HideAndDontSave;
                // The copy's fallback list is rebuilt from the source's entries, so the CJK asset
                // is appended only to the copy's list.
                copy.fallbackFontAssetTable = source.fallbackFontAssetTable != null
                    ? new List<TMP_FontAsset>(source.fallbackFontAssetTable)
                    : new List<TMP_FontAsset>();
                copy.fallbackFontAssetTable.Add(_cjk);
                Copies.Add(source, copy);
            }
            text.font = copy;
        }

        /// <summary>
        /// Destroys every cached copy, then the CJK asset's material, atlas textures and the asset
        /// itself, then the OS font. It also resets the attempt flag, so the next Bind tries to
        /// build the font again.
        /// </summary>
        internal static void Dispose()
        {
            foreach (var font in Copies.Values)
            {
                if (font != null)
                {
                    UnityEngine.Object.Destroy(font);
                }
            }
            Copies.Clear();
            if (_cjk != null)
            {
                if (_cjk.material != null)
                {
                    UnityEngine.Object.Destroy(_cjk.material);
                }
                foreach (var texture in _cjk.atlasTextures)
                {
                    if (texture != null)
                    {
                        UnityEngine.Object.Destroy(texture);
                    }
                }
                UnityEngine.Object.Destroy(_cjk);
            }
            if (_source != null)
            {
                UnityEngine.Object.Destroy(_source);
            }
            _cjk = null;
            _source = null;
            _attempted = false;
        }
    }
}
