// Stand-in of the game's settings: the gameplay settings list, the settings menu with one row
// (MenuSettingsButton) per setting, and the localizer that gives each key its text.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS.GameMode;
using UnityEngine;
using UnityEngine.UI;

namespace Landfall.TABS
{
    /// <summary>One setting: a key, its options and the chosen option.</summary>
    [Serializable]
    public class SettingsInstance
    {
        public enum SettingsType { Options, Slider }
        public enum Platform { All, PC, Console }

        public string m_settingsKey = "";
        public string settingName = "";
        public string toolTip = "";
        public SettingsType settingsType;
        public string[] options = new string[0];
        public int defaultValue;
        public int currentValue;
        public bool localizeOptions;
        public Platform m_platform;
        public bool ExcludeFromGameModeState;

        public event Action<int> OnValueChanged;

        public void ChangeValue(int value)
        {
            currentValue = value;
            OnValueChanged?.Invoke(value);
        }
    }

    /// <summary>Holds the game's settings; they are ready once the storage is.</summary>
    public class GlobalSettingsHandler : MonoBehaviour
    {
        private SettingsInstance[] m_gameplaySettings = new SettingsInstance[]
        {
            Options("GAMEPLAY_SHOWHEALTHBARS", new[] { "SETTINGS_OFF", "SETTINGS_ON" }, 1),
            Options("GAMEPLAY_DELAYGAMEOVER", new[] { "0", "2", "5" }, 1),
            Options("GAMEPLAY_BLOOD", new[] { "SETTINGS_OFF", "SETTINGS_ON" }, 1),
        };
        public bool StorageReady;

        public SettingsInstance[] GameplaySettings { get { return m_gameplaySettings; } }

        private static SettingsInstance Options(string key, string[] options, int value)
        {
            return new SettingsInstance { m_settingsKey = key, settingName = key, options = options, defaultValue = value, currentValue = value, localizeOptions = options[0].StartsWith("SETTINGS_") };
        }

        private void Awake() { ServiceLocator.RegisterService(this); }
        private void Start() { OnStorageReady(); }
        private void OnDestroy() { UnRegister(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnStorageReady()
        {
            StorageReady = true;
            Debug.Log("Settings: " + m_gameplaySettings.Length + " gameplay settings ready");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnRegister() { StorageReady = false; }

        public SettingsInstance GetSettingsInstance(string key)
        {
            foreach (SettingsInstance s in m_gameplaySettings) if (s != null && s.m_settingsKey == key) return s;
            return null;
        }
    }

    /// <summary>The settings menu: one row per setting under its panel.</summary>
    public class SettingsHandler : MonoBehaviour
    {
        private GameModeService m_gameModeService;
        public Transform panel;
        public bool IsOpen;

        private void Awake() { ServiceLocator.RegisterService(this); }

        /// <summary>The main menu's "Settings" button.</summary>
        public void OpenGameplaySettings()
        {
            var settings = ServiceLocator.GetService<GlobalSettingsHandler>();
            OpenSettingsMenu(0, settings != null ? settings.GameplaySettings : new SettingsInstance[0]);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OpenSettingsMenu(int page, SettingsInstance[] settings)
        {
            m_gameModeService = ServiceLocator.GetService<GameModeService>();
            if (panel == null) panel = transform;
            for (int i = panel.childCount - 1; i >= 0; i--) Destroy(panel.GetChild(i).gameObject);
            foreach (SettingsInstance setting in settings)
            {
                if (setting == null) continue;
                var row = new GameObject("Setting " + setting.m_settingsKey, typeof(RectTransform));
                row.transform.SetParent(panel, false);
                var label = new GameObject("Label", typeof(RectTransform), typeof(Text));
                label.transform.SetParent(row.transform, false);
                var value = new GameObject("Value", typeof(RectTransform), typeof(Image), typeof(Button));
                value.transform.SetParent(row.transform, false);
                var text = new GameObject("Text", typeof(RectTransform), typeof(Text));
                text.transform.SetParent(value.transform, false);
                MenuSettingsButton button = row.AddComponent<MenuSettingsButton>();
                button.label = label.GetComponent<Text>();
                button.valueButton = value.GetComponent<Button>();
                button.valueText = text.GetComponent<Text>();
                button.Init(setting);
            }
            IsOpen = true;
            Debug.Log("Settings menu: page " + page + ", " + settings.Length + " settings");
        }

        public void CloseSettingsMenu()
        {
            if (panel != null) for (int i = panel.childCount - 1; i >= 0; i--) Destroy(panel.GetChild(i).gameObject);
            IsOpen = false;
        }
    }

    /// <summary>A settings row: the setting's name and a button that shows and cycles its option.</summary>
    public class MenuSettingsButton : MonoBehaviour
    {
        public SettingsInstance settingsInstance;
        public Text label;
        public Button valueButton;
        public Text valueText;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init(SettingsInstance setting)
        {
            settingsInstance = setting;
            label.text = Localizer.GetText(setting.settingName);
            valueButton.onClick.AddListener(Next);
            setting.OnValueChanged += UpdateUI;
            UpdateUI(setting.currentValue);
        }

        private void Next()
        {
            if (settingsInstance.options.Length > 0) settingsInstance.ChangeValue((settingsInstance.currentValue + 1) % settingsInstance.options.Length);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateUI(int value)
        {
            string option = value >= 0 && value < settingsInstance.options.Length ? settingsInstance.options[value] : value.ToString();
            valueText.text = settingsInstance.localizeOptions ? Localizer.GetText(option) : option;
        }
    }

    /// <summary>Texts by key and language; a key with no text stands for itself.</summary>
    public static class Localizer
    {
        public enum Language { English, SimplifiedChinese }
        public static Language CurrentLanguage = Language.English;
        private static readonly Dictionary<string, string> s_English = new Dictionary<string, string>
        {
            { "GAMEPLAY_SHOWHEALTHBARS", "Health bars" }, { "GAMEPLAY_DELAYGAMEOVER", "Result delay (s)" },
            { "GAMEPLAY_BLOOD", "Blood" }, { "SETTINGS_OFF", "Off" }, { "SETTINGS_ON", "On" },
        };

        public static void Register(string key, string text) { s_English[key] = text; }

        public static string GetText(string key) { return GetSinglePhrase(s_English, CurrentLanguage, key, null); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetSinglePhrase(Dictionary<string, string> phrases, Language language, string key, string[] args)
        {
            if (key == null) return "";
            string text = phrases != null && phrases.TryGetValue(key, out string t) ? t : key;
            return args != null && args.Length > 0 ? string.Format(text, args) : text;
        }
    }
}
