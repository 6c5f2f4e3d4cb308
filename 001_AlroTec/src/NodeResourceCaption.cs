/*
 * Overlays a field button's text with a second TextMeshPro label that shows the field title and
 * the raw text on two lines. The raw text keeps its place but is made transparent. While enabled,
 * it listens to TEXT_CHANGED_EVENT and redraws when the raw text changes. OnDestroy restores the
 * raw alpha and removes the overlay.
 */
using UnityEngine;
using TMPro;

namespace AlroTec
{
    internal sealed class NodeResourceCaption : MonoBehaviour
    {
        private TMP_Text _raw;
        private TMP_Text _display;
        private string _title;
        private float _alpha;

        internal void Bind(TMP_Text raw, string title)
        {
            _raw = raw;
            _title = title;
            // The overlay is built once. Later binds only replace the raw text and title. The
            // original alpha is saved only at that first bind, before the text is hidden.
            if (_display == null)
            {
                _alpha = raw.alpha;
                GameObject host = new GameObject("AlroTec display caption",
                    typeof(RectTransform));
                host.transform.SetParent(raw.transform, false);
                RectTransform rect = (RectTransform)host.transform;
                rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
                // Zero offsets with full anchors stretch the overlay over the raw text's
                // rectangle.
                rect.offsetMin = rect.offsetMax = Vector2.zero;
                TextMeshProUGUI display = host.AddComponent<TextMeshProUGUI>();
                display.font = raw.font; display.fontSharedMaterial = raw.fontSharedMaterial;
                display.fontSize = raw.fontSize; display.fontStyle = raw.fontStyle;
                display.alignment = raw.alignment; display.color = raw.color;
                display.raycastTarget = false; display.enableAutoSizing = true;
                // Autosizing keeps the two lines between size 8 and the raw font size.
                display.fontSizeMin = 8f; display.fontSizeMax = raw.fontSize;
                UiFonts.Bind(display);
                _display = display;
            }
            raw.alpha = 0f;
            Refresh();
        }

        private void OnEnable() { TMPro_EventManager.TEXT_CHANGED_EVENT.Add(TextChanged); }
        private void OnDisable() { TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(TextChanged); }
        /// <summary>
        /// The event fires for every TMP text, so it is filtered down to the bound raw text.
        /// </summary>
        private void TextChanged(Object value) { if (value == _raw) Refresh(); }

        private void Refresh()
        {
            if (_raw == null || _display == null) return;
            // Example: title "Resource" with raw text "Gold" shows "Resource\nGold". Raw text
            // equal to the title is shown once.
            _display.text = _raw.text == _title ? _title : _title + "\n" + _raw.text;
        }

        private void OnDestroy()
        {
            if (_raw != null) _raw.alpha = _alpha;
            if (_display != null) Object.Destroy(_display.gameObject);
        }
    }
}
