// Stand-in of the game's UI state components (tabbed pages, menus, text input), the custom-unit
// store of the workshop, the unit editor's preview renderer, and namespaces that the project only
// imports.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace GamepadUI.StateManager.Core
{
    /// <summary>A piece of UI that is shown (active) or hidden.</summary>
    public class UIComponent : MonoBehaviour
    {
        public bool IsActive { get { return isActiveAndEnabled; } }
    }

    public class UIComponentMainMenu : UIComponent { }

    [Serializable]
    public class TabbedUIPage
    {
        public UIComponent tabSubMenu;
        public Toggle toggleTab;
    }

    /// <summary>Pages behind tabs; one page is shown at a time.</summary>
    public class TabbedUIComponent : UIComponent
    {
        private TabbedUIPage[] TABS = new TabbedUIPage[0];
        public int CurrentTab;

        public void AddTab(UIComponent page, Toggle toggle)
        {
            var tabs = new List<TabbedUIPage>(TABS) { new TabbedUIPage { tabSubMenu = page, toggleTab = toggle } };
            TABS = tabs.ToArray();
            int index = TABS.Length - 1;
            if (toggle != null) toggle.isOn = index == CurrentTab;
            if (toggle != null) toggle.onValueChanged.AddListener(on => { if (on && CurrentTab != index) SwitchTab(index); });
            page.gameObject.SetActive(index == CurrentTab);
        }

        public void SwitchTab(int index)
        {
            CurrentTab = index;
            for (int i = 0; i < TABS.Length; i++)
            {
                TABS[i].tabSubMenu.gameObject.SetActive(i == index);
                if (TABS[i].toggleTab != null) TABS[i].toggleTab.isOn = i == index;
            }
            Debug.Log("TabbedUI: " + name + " tab " + index);
        }
    }
}

namespace UI
{
    /// <summary>A text input that is typed into only after it is entered.</summary>
    public class NavigableTMPTextInput : MonoBehaviour
    {
        public bool IsTextInputEnabled;
        public void EnableTextInput() { IsTextInputEnabled = true; }
        public void DisableTextInput() { IsTextInputEnabled = false; }
    }
}

namespace Landfall.TABS
{
    /// <summary>Draws the unit editor's preview camera into a raw image.</summary>
    public class UnitEditorRenderer : MonoBehaviour
    {
        public RawImage output;
        public Camera GetRenderCamera() { return GetComponent<Camera>(); }
    }
}

namespace Landfall.TABS.Workshop
{
    public enum WorkshopContentType { Unit, Faction, Gear, Misc }

    /// <summary>Keeps the player's saved custom units.</summary>
    public class CustomUnitHandler : MonoBehaviour
    {
        public readonly List<UnitBlueprint> savedUnits = new List<UnitBlueprint>();
        public bool IsSaved(UnitBlueprint unit) { return savedUnits.Contains(unit); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveUnit(UnitBlueprint unit)
        {
            if (!savedUnits.Contains(unit)) savedUnits.Add(unit);
            Debug.Log("CustomUnitHandler: saved unit " + unit.Name);
        }
    }
}

namespace Photon.Pun { internal class PunNamespace { } }
namespace Landfall.Network { internal class NetworkNamespace { } }
namespace Landfall.Modding { internal class ModdingNamespace { } }
namespace Landfall.TABS.AbilityEditor { internal class AbilityEditorNamespace { } }
namespace Landfall.TABS.GameState.Save { internal class SaveNamespace { } }
namespace Zorro.Core { internal class CoreNamespace { } }
namespace Zorro.Core.CLI { internal class CliNamespace { } }
namespace DM { internal class DMNamespace { } }
namespace TABS.Databases.Localization { internal class LocalizationNamespace { } }
namespace TABS.LobbyThings.LevelPreview { internal class LevelPreviewNamespace { } }
namespace TABS.NodeScripts { internal class NodeScriptsNamespace { } }
namespace TABS.UI { internal class UINamespace { } }
namespace TABS.Weather { internal class WeatherNamespace { } }
