// Stand-in of the game's unit editor: the manager with its unit bases, the base and content grids,
// the UI manager and the modal panel; and the services registry the game code asks for services.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GamepadUI.StateManager.Core;
using Landfall.TABS.Workshop;
using TMPro;
using UnityEngine;

/// <summary>Game-wide services by type (sound player, modal panel, game state, ...).</summary>
public static class ServiceLocator
{
    private static readonly Dictionary<Type, object> s_Services = new Dictionary<Type, object>();
    public static T GetService<T>() where T : class
    {
        if (s_Services.TryGetValue(typeof(T), out object s) && !(s is UnityEngine.Object o && o == null)) return (T)s;
        foreach (var p in s_Services) if (p.Value is T t && !(p.Value is UnityEngine.Object u && u == null)) return t;
        return null;
    }
    public static void RegisterService<T>(T service) where T : class { s_Services[typeof(T)] = service; }
    public static void Register(Type type, object service) { s_Services[type] = service; }
}

namespace Landfall.TABS
{
    /// <summary>Shows a popup message to the player.</summary>
    public class ModalPanel : MonoBehaviour
    {
        public bool IsPopupOpen { get; private set; }
        public string LastMessage = "";
        public void PopUp(string localizationKey, string[] args)
        {
            IsPopupOpen = true;
            LastMessage = localizationKey;
            Debug.Log("ModalPanel: " + localizationKey);
        }
        public void Close() { IsPopupOpen = false; }
    }
}

namespace Landfall.TABS.UnitEditor
{
    public class UnitEditorUnitBaseButton : MonoBehaviour
    {
        public UnitBlueprint blueprint;
        public string label = "";
    }

    /// <summary>The row of unit-base buttons in the editor.</summary>
    public class UnitEditorUnitBaseGrid : MonoBehaviour
    {
        private List<UnitEditorUnitBaseButton> baseButtons = new List<UnitEditorUnitBaseButton>();
        public List<UnitEditorUnitBaseButton> Buttons { get { return baseButtons; } }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnUnitBaseButtons(UnitEditorManager.UnitBaseWrapper[] bases)
        {
            foreach (UnitEditorManager.UnitBaseWrapper b in bases)
            {
                if (b == null) continue;
                var go = new GameObject("Base " + b.BaseDisplayName);
                go.transform.SetParent(transform, false);
                var button = go.AddComponent<UnitEditorUnitBaseButton>();
                button.blueprint = b.UnitBaseBlueprint;
                button.label = b.BaseDisplayName;
                baseButtons.Add(button);
            }
        }
    }

    /// <summary>The grid of ability, weapon and clothing cells of the editor.</summary>
    public class UnitEditorContentGrid : MonoBehaviour
    {
        public enum ContentType { Abilities, Weapons, Clothing }
        private UIStateManager.InterfaceStateManager stateManager;
        private UnitEditorManager m_unitEditorManager;
        public int CellCount;
        public UnitEditorManager Owner { get { return m_unitEditorManager; } }
        public void Bind(UIStateManager.InterfaceStateManager manager) { stateManager = manager; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PopulateCells(ContentType contentType)
        {
            CellCount = m_unitEditorManager != null && m_unitEditorManager.UnitBases != null ? m_unitEditorManager.UnitBases.Length : 0;
        }
    }

    public class UnitEditorUIManager : UIStateManager.InterfaceStateManager
    {
        public UnitEditorContentGrid contentGrid;
        public UnitEditorManager unitEditorManager;
        public UnitEditorUnitBaseGrid baseGrid;
        public TabbedUIComponent UnitPage;
        public UnitEditorSaveScreen UnitEditorSaveScreen;
        public string GetUnitName() { return unitEditorManager != null && unitEditorManager.nameField != null ? unitEditorManager.nameField.text : ""; }
        public void InitlizeUnitBaseButtons(UnitEditorManager.UnitBaseWrapper[] bases)
        {
            if (baseGrid != null) baseGrid.SpawnUnitBaseButtons(bases);
        }
    }

    /// <summary>The unit editor: a catalogue of unit bases and the unit being edited.</summary>
    public class UnitEditorManager : MonoBehaviour
    {
        [Serializable]
        public class UnitBaseWrapper
        {
            public UnitBlueprint UnitBaseBlueprint;
            public string BaseDisplayName;
            public Sprite BaseIcon;
            public CharacterItem.UnitBaseRestrictions UnitBaseRestriction;
        }

        public static bool isTestingUnit;
        public UnitBaseWrapper[] UnitBases = new UnitBaseWrapper[0];
        public UnitEditorUIManager UIManager;
        private UnitBlueprint loadedUnit;
        public UnitBlueprint LoadedUnit { get { return loadedUnit; } }
        public UnitEditorPopup editorPopup;
        public TMP_InputField nameField;
        private GameObject[] spawnedBase = new GameObject[0];
        private Texture2D currentIcon;
        private ModalPanel modalPanel;
        private UIComponentMainMenu emptySavingPopup;
        private CustomUnitHandler m_customContentLoader;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            modalPanel = GetComponent<ModalPanel>();
            m_customContentLoader = GetComponent<CustomUnitHandler>();
            emptySavingPopup = GetComponentInChildren<UIComponentMainMenu>(true);
            if (editorPopup == null) editorPopup = GetComponentInChildren<UnitEditorPopup>(true);
        }

        /// <summary>Saves the loaded unit under the name in the name field; a unit saved before asks to be overwritten.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveUnit()
        {
            UnitBlueprint unit = loadedUnit;
            if (unit == null || m_customContentLoader == null) return;
            if (UIManager != null && UIManager.GetUnitName().Length > 0) unit.Name = UIManager.GetUnitName();
            if (m_customContentLoader.IsSaved(unit)) editorPopup.AskOverwrite(unit, () => OnCompleteSaveOverwrite(unit, true), null);
            else OnCompleteSaveOverwrite(unit, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCompleteSaveOverwrite(UnitBlueprint unit, bool showSavedPopup)
        {
            m_customContentLoader.SaveUnit(unit);
            if (showSavedPopup && modalPanel != null) modalPanel.PopUp("UNIT_SAVED", new[] { unit.Name });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            if (UIManager != null) UIManager.InitlizeUnitBaseButtons(UnitBases);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadUnit(UnitBlueprint blueprint)
        {
            loadedUnit = blueprint;
            int props = blueprint.m_props.Length;
            foreach (GameObject old in spawnedBase) if (old != null) Destroy(old);
            spawnedBase = blueprint.UnitBase != null ? new[] { Instantiate(blueprint.UnitBase, transform) } : new GameObject[0];
            currentIcon = new Texture2D(64, 64);
            if (nameField != null) nameField.text = blueprint.Name;
            Debug.Log("UnitEditor: loaded " + props + " props, unit " + (blueprint != null ? blueprint.Name : "null") + " base=" + (blueprint != null && blueprint.UnitBase != null ? blueprint.UnitBase.name : "none"));
        }
    }
}

namespace Landfall.TABS.UnitEditor
{
    /// <summary>The editor's yes/no popup (overwrite a saved unit?).</summary>
    public class UnitEditorPopup : MonoBehaviour
    {
        public GameObject panel;
        private Action m_yes, m_no;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AskOverwrite(UnitBlueprint unit, Action onYes, Action onNo)
        {
            m_yes = onYes; m_no = onNo;
            if (panel != null) panel.SetActive(true);
            Debug.Log("UnitEditorPopup: overwrite " + (unit != null ? unit.Name : "null") + "?");
        }

        public void Answer(bool yes)
        {
            Action a = yes ? m_yes : m_no;
            m_yes = m_no = null;
            if (panel != null) panel.SetActive(false);
            a?.Invoke();
        }
    }

    /// <summary>The save tab: the unit can be saved once it has a name and an icon.</summary>
    public class UnitEditorSaveScreen : UIComponent
    {
        private string m_name = "";
        private bool m_hasIcon;
        public bool CanSave { get; private set; }
        public void OnEnterSaveScreen() { CanSave = false; }
        public void OnUnitNameChanged(string unitName) { m_name = unitName ?? ""; }
        public void OnSetIcon(bool hasIcon) { m_hasIcon = hasIcon; }
        public void CheckSaveLegality() { CanSave = m_name.Trim().Length > 0 && m_hasIcon; }
    }
}
