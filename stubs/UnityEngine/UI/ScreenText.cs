// Host side of the UI stand-ins: what is on screen as text, and the clicks the host queues.
// IMGUI calls record their captions for the current frame; uGUI controls are read from the live
// objects. A queued click presses the IMGUI button or the uGUI control whose caption matches.
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class ScreenText
    {
        private static readonly List<string> s_Current = new List<string>();
        private static List<string> s_LastFrame = new List<string>();
        private static readonly List<string> s_PendingClicks = new List<string>();
        /// <summary>Extra lines that stand-ins add for objects that are only values (for example the node editor's boards).</summary>
        public static readonly List<Func<IEnumerable<string>>> Providers = new List<Func<IEnumerable<string>>>();

        private static readonly List<KeyValuePair<string, string>> s_PendingTypes = new List<KeyValuePair<string, string>>();
        private static string s_LastLabel;

        /// <summary>IMGUI: records one drawn element of this frame.</summary>
        public static void Record(string kind, string text)
        {
            if (kind.Length == 0) s_LastLabel = text;
            s_Current.Add(kind.Length == 0 ? text : "[" + kind + "] " + text);
        }

        /// <summary>Host: type <paramref name="text"/> into the IMGUI text field drawn after the label <paramref name="label"/>.</summary>
        public static void QueueType(string label, string text) { s_PendingTypes.Add(new KeyValuePair<string, string>(label, text)); }

        /// <summary>IMGUI: the typed text when one is queued for the field after the last label, else <paramref name="text"/>.</summary>
        internal static string TakeTyped(string text)
        {
            string typed;
            return Take(s_PendingTypes, s_LastLabel, null, out typed) ? typed : text;
        }

        /// <summary>Removes and gives the first queued value whose label matches <paramref name="label"/> or <paramref name="other"/> (either may be null).</summary>
        private static bool Take<T>(List<KeyValuePair<string, T>> pending, string label, string other, out T value)
        {
            for (int i = 0; i < pending.Count; i++)
                if ((label != null && Matches(label, pending[i].Key)) || (other != null && Matches(other, pending[i].Key)))
                {
                    value = pending[i].Value;
                    pending.RemoveAt(i);
                    return true;
                }
            value = default(T);
            return false;
        }

        private static readonly List<KeyValuePair<string, float>> s_PendingSlides = new List<KeyValuePair<string, float>>();

        /// <summary>Host: move the IMGUI slider of the row labelled <paramref name="label"/> to <paramref name="value"/>.</summary>
        public static void QueueSlide(string label, float value) { s_PendingSlides.Add(new KeyValuePair<string, float>(label, value)); }

        /// <summary>
        /// IMGUI: the queued value, clamped to the slider's range, when one is queued for the label drawn
        /// just before this slider or, as the last frame showed, just after it; else <paramref name="value"/>.
        /// </summary>
        internal static float TakeSlide(float value, float left, float right)
        {
            int at = s_Current.Count;
            string after = at + 1 < s_LastFrame.Count && s_LastFrame[at].StartsWith("[slider] ", StringComparison.Ordinal) ? s_LastFrame[at + 1] : null;
            float wanted;
            return Take(s_PendingSlides, s_LastLabel, after, out wanted) ? Mathf.Clamp(wanted, Mathf.Min(left, right), Mathf.Max(left, right)) : value;
        }

        /// <summary>Host: queue a click on the control whose caption is <paramref name="caption"/>.</summary>
        public static void QueueClick(string caption) { s_PendingClicks.Add(caption); }

        /// <summary>IMGUI: true once when a click is queued for this caption.</summary>
        public static bool TakeClick(string caption)
        {
            if (caption == null) return false;
            for (int i = 0; i < s_PendingClicks.Count; i++)
                if (Matches(caption, s_PendingClicks[i])) { s_PendingClicks.RemoveAt(i); return true; }
            return false;
        }

        private static bool Matches(string caption, string wanted)
        {
            string c = Strip(caption).Trim();
            return string.Equals(c, wanted, StringComparison.OrdinalIgnoreCase);
        }

        internal static string Strip(string text)
        {
            if (text == null) return "";
            var sb = new StringBuilder();
            bool tag = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                // A '<' opens a tag only when a letter or '/' follows and a '>' closes it.
                if (!tag && ch == '<' && i + 1 < text.Length && (char.IsLetter(text[i + 1]) || text[i + 1] == '/') && text.IndexOf('>', i + 1) > 0) { tag = true; continue; }
                if (ch == '>' && tag) { tag = false; continue; }
                if (!tag) sb.Append(ch);
            }
            return sb.ToString();
        }

        /// <summary>Called by the engine after OnGUI: keeps this frame's IMGUI lines, starts a new Event and clicks uGUI controls.</summary>
        internal static void EndGUI()
        {
            s_LastFrame = new List<string>(s_Current);
            s_Current.Clear();
            Event.current = null;
            for (int i = s_PendingClicks.Count - 1; i >= 0; i--)
            {
                if (ClickUGUI(s_PendingClicks[i])) s_PendingClicks.RemoveAt(i);
            }
        }

        private static bool ClickUGUI(string caption)
        {
            foreach (Object o in Object.FindObjectsOfType(typeof(Selectable)))
            {
                var s = (Selectable)o;
                if (!s.isActiveAndEnabled || !s.IsInteractable()) continue;
                if (!Matches(Caption(s), caption) && !Matches(s.gameObject.name, caption)) continue;
                var data = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, pointerPress = s.gameObject, clickCount = 1 };
                ExecuteEvents.Execute(s.gameObject, data, ExecuteEvents.pointerDownHandler);
                ExecuteEvents.Execute(s.gameObject, data, ExecuteEvents.pointerUpHandler);
                ExecuteEvents.Execute(s.gameObject, data, ExecuteEvents.pointerClickHandler);
                return true;
            }
            return false;
        }

        /// <summary>The label a control shows: the first text below it, else its object name.</summary>
        public static string Caption(Component c, bool visibleOnly = false)
        {
            foreach (Component t in c.GetComponentsInChildren<Component>())
            {
                if (visibleOnly && t is Graphic g && g.color.a <= 0f) continue;
                string s = TextOf(t);
                if (s != null) return Strip(s);
            }
            return c.gameObject.name;
        }

        private static readonly List<Func<Component, string>> s_TextReaders = new List<Func<Component, string>> { c => (c as Text)?.text };
        /// <summary>Stand-ins of other text components (for example TMP) add a reader.</summary>
        public static void AddTextReader(Func<Component, string> reader) { s_TextReaders.Add(reader); }
        private static string TextOf(Component c)
        {
            foreach (var r in s_TextReaders) { string s = r(c); if (s != null) return s; }
            return null;
        }

        /// <summary>Everything on screen, one element a line.</summary>
        public static List<string> Capture()
        {
            var lines = new List<string>();
            foreach (Object o in Object.FindObjectsOfType(typeof(Canvas)))
            {
                var canvas = (Canvas)o;
                if (!canvas.isRootCanvas || !canvas.enabled) continue;
                lines.Add("canvas " + canvas.gameObject.name + ":");
                Walk(canvas.transform, lines, 1);
            }
            if (s_LastFrame.Count > 0) { lines.Add("gui:"); foreach (string l in s_LastFrame) lines.Add("  " + l); }
            if (GL.LastFrameLines > 0) lines.Add("gl lines: " + GL.LastFrameLines);
            foreach (var p in Providers)
            {
                try { lines.AddRange(p()); } catch (Exception e) { lines.Add("(screen provider failed: " + e.Message + ")"); }
            }
            return lines;
        }

        private static void Walk(Transform t, List<string> lines, int depth)
        {
            if (!t.gameObject.activeInHierarchy) return;
            string pad = new string(' ', depth * 2);
            foreach (Component c in t.gameObject.GetComponents<Component>())
            {
                if (c == null) continue;
                string line = Describe(c);
                // A second line tells what a control shows beside its value.
                if (line != null) foreach (string part in line.Split('\n')) lines.Add(pad + part);
            }
            foreach (Transform child in t) Walk(child, lines, depth + 1);
        }

        private static string Describe(Component c)
        {
            switch (c)
            {
                case Button b:
                    // The first text below the button, and the text actually shown when that one is transparent.
                    string first = Caption(b), visible = Caption(b, true).Trim().Replace("\n", " / ");
                    return "[button] " + first + (visible != first ? "\n  shown: " + visible : "");
                case Toggle t: return "[" + (t.isOn ? "x" : " ") + "] " + Caption(t);
                case Slider s: return "[slider] " + c.gameObject.name + " = " + s.value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                case InputField f: return "[field] " + c.gameObject.name + " = " + f.text;
                case Dropdown d: return "[dropdown] " + c.gameObject.name + " = " + (d.options.Count > d.value ? d.options[d.value].text : "");
                case TMP_InputField f: return "[field] " + c.gameObject.name + " = " + (f.text.Length == 0 && f.placeholder is TMP_Text p && p.enabled ? "(" + Strip(p.text) + ")" : f.text);
                case TMP_Dropdown d:
                    // The caption shows the option, and whatever else a caption was given.
                    string option = d.options.Count > d.value ? d.options[d.value].text : "", shown = d.captionText != null ? Strip(d.captionText.text).Replace("\n", " / ") : option;
                    return "[dropdown] " + c.gameObject.name + " = " + option + (shown != option ? "\n  shown: " + shown : "");
            }
            Graphic g = c as Graphic;
            if (g != null && g.color.a <= 0f) return null;
            int quads = g != null ? g.MeshQuads() : 0;
            if (quads > 0) return "[mesh] " + c.gameObject.name + ": " + quads + " quads";
            string text = TextOf(c);
            if (text != null && c.GetComponentInParent<Selectable>() == null && text.Length > 0) return Strip(text);
            return null;
        }
    }
}
