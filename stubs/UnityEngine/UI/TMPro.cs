// Stand-in of TextMesh Pro: text components that hold their text and settings, and the TMP input
// field and dropdown, which hold their state and raise their events like their uGUI twins.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class FastAction<A>
    {
        private readonly List<Action<A>> m_Calls = new List<Action<A>>();
        public void Add(Action<A> rhs) { if (!m_Calls.Contains(rhs)) m_Calls.Add(rhs); }
        public void Remove(Action<A> rhs) { m_Calls.Remove(rhs); }
        public void Call(A param) { foreach (Action<A> a in m_Calls.ToArray()) a(param); }
    }

    public static class TMPro_EventManager
    {
        public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();
        public static void ON_TEXT_CHANGED(UnityEngine.Object obj) { TEXT_CHANGED_EVENT.Call(obj); }
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
        public Texture2D[] atlasTextures = new Texture2D[0];
        public List<TMP_FontAsset> fallbackFontAssetTable;
        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            // Only names the asset after the font, so atlasTextures stays empty and material null;
            // TextMesh Pro builds an atlas texture and a material here.
            var asset = CreateInstance<TMP_FontAsset>();
            asset.name = font.name;
            return asset;
        }
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        static TMP_Text() { ScreenText.AddTextReader(c => (c as TMP_Text)?.text); }
        [SerializeField] protected string m_text = "";
        /// <summary>Setting a different text raises TMPro_EventManager.TEXT_CHANGED_EVENT.</summary>
        public virtual string text
        {
            get { return m_text; }
            set { value = value ?? ""; if (m_text == value) return; m_text = value; TMPro_EventManager.ON_TEXT_CHANGED(this); }
        }
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f;
        public bool enableAutoSizing, richText = true;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public float alpha { get { return color.a; } set { Color c = color; c.a = value; color = c; } }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [SerializeField] protected string m_Text = "";
        public TMP_Text textComponent;
        public Graphic placeholder;
        public ContentType contentType;
        public bool readOnly;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        public bool isFocused { get; private set; }
        public string text { get { return m_Text; } set { Set(value, true); } }
        public void SetTextWithoutNotify(string input) { Set(input, false); }
        private void Set(string value, bool notify)
        {
            value = value ?? "";
            if (m_Text == value) return;
            m_Text = value;
            if (textComponent != null) textComponent.text = value;
            if (notify) onValueChanged.Invoke(value);
        }
        public void ActivateInputField() { isFocused = true; }
        public void DeactivateInputField(bool clearSelection = false) { if (isFocused) { isFocused = false; onEndEdit.Invoke(m_Text); } }
    }

    public class TMP_Dropdown : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class OptionData
        {
            public string text;
            public OptionData(string text) { this.text = text; }
        }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }
        public TMP_Text captionText;
        public List<OptionData> options = new List<OptionData>();
        [SerializeField] private int m_Value;
        public DropdownEvent onValueChanged = new DropdownEvent();
        private GameObject m_List;
        public int value
        {
            get { return m_Value; }
            set
            {
                int v = options.Count == 0 ? 0 : Mathf.Clamp(value, 0, options.Count - 1);
                if (m_Value == v) return;
                m_Value = v;
                RefreshShownValue();
                onValueChanged.Invoke(v);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshShownValue() { if (captionText != null) captionText.text = options.Count > m_Value ? options[m_Value].text : ""; }

        /// <summary>Builds the child "Dropdown List" with one Toggle (and its TMP label) per option; picking one sets value and hides it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show()
        {
            Hide();
            m_List = new GameObject("Dropdown List", typeof(RectTransform));
            m_List.transform.SetParent(transform, false);
            for (int i = 0; i < options.Count; i++)
            {
                int index = i;
                var item = new GameObject("Item " + i + ": " + options[i].text, typeof(RectTransform));
                item.transform.SetParent(m_List.transform, false);
                var label = new GameObject("Item Label", typeof(RectTransform));
                label.transform.SetParent(item.transform, false);
                label.AddComponent<TextMeshProUGUI>().text = options[i].text;
                var toggle = item.AddComponent<Toggle>();
                toggle.SetIsOnWithoutNotify(i == m_Value);
                toggle.onValueChanged.AddListener(_ => { value = index; Hide(); });
            }
        }
        /// <summary>
        /// The list is destroyed at once; TextMesh Pro fades the list out and destroys it after a
        /// short delay.
        /// </summary>
        public void Hide() { if (m_List != null) DestroyImmediate(m_List); m_List = null; }
        public virtual void OnPointerClick(PointerEventData eventData) { if (IsActive() && IsInteractable()) Show(); }
    }
}
