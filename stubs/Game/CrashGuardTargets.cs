// Stand-in of the game's scene, menu, camera, input, pathfinding and mod-browser classes that the
// crash guard patches. Each patched method exists on the patched type with the searches that its
// transpiler counts, and does the plain work its name says.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace Landfall.TABS
{
    public class MapSettingsComponent : MonoBehaviour
    {
        public string mapName = "Simulation";
        public float mapSize = 60f;
    }

    /// <summary>Per-scene settings: finds the map settings and the win-condition inspector panels.</summary>
    public class SceneSettings : MonoBehaviour
    {
        private static SceneSettings s_Instance;
        public MapSettingsComponent MapSettings;
        public UI.WinConditions.InspectorPanel[] Inspectors = new UI.WinConditions.InspectorPanel[0];

        public static SceneSettings Instance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (s_Instance == null) s_Instance = UnityEngine.Object.FindObjectOfType<SceneSettings>();
                return s_Instance;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            MapSettings = UnityEngine.Object.FindObjectOfType<MapSettingsComponent>();
            Debug.Log("SceneSettings: map " + (MapSettings != null ? MapSettings.mapName + " #" + MapSettings.GetInstanceID() : "none"));
            LoadDefaultWinConditions();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadDefaultWinConditions()
        {
            MapSettingsComponent map = UnityEngine.Object.FindObjectOfType<MapSettingsComponent>();
            Inspectors = UnityEngine.Object.FindObjectsOfType<UI.WinConditions.InspectorPanel>();
            Debug.Log("SceneSettings: win conditions for " + (map != null ? map.mapName : "none") + ", inspectors=" + Inspectors.Length);
        }
    }

    /// <summary>Main menu units: needs the menu's time handler.</summary>
    public class MainMenuUnitSpawner : MonoBehaviour
    {
        public MainMenuTimeHandler timeHandler;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            timeHandler = UnityEngine.Object.FindObjectOfType<MainMenuTimeHandler>();
            Debug.Log("MainMenuUnitSpawner: time handler " + (timeHandler != null ? "#" + timeHandler.GetInstanceID() : "none"));
        }
    }

    public class MainMenuTimeHandler : MonoBehaviour
    {
        public float menuTimeScale = 1f;
    }

    public class SandboxPlacementCamera : MonoBehaviour { }
    public class PlacementUI : MonoBehaviour { }
}

namespace Landfall.TABS.UI.WinConditions
{
    public class InspectorPanel : MonoBehaviour { public string conditionName = "Default"; }
}

namespace Landfall.TABS.WinConditions
{
    public class ToggleGroupCallback : MonoBehaviour { }
}

namespace Landfall.TABS.GameMode
{
    /// <summary>The battle's game mode: placement UI, map selector, cameras and the state manager.</summary>
    public class BaseGameMode : MonoBehaviour
    {
        protected PlacementUI m_placementUI;
        protected UIMapSelector m_mapSelector;
        protected SandboxPlacementCamera m_placementCamera;
        protected CameraMovementZoomIn m_zoomIn;
        protected UIStateManager.InterfaceStateManager m_stateManager;
        protected WinConditions.ToggleGroupCallback m_toggles;
        public bool GameStarted;
        public GameModeService GameModeService;
        public GameState.GameStateManager GameStateManager;
        public TimeService TimeService;
        public CurtainController CurtainController;
        public bool MatchOver;
        public Coroutine DelayedEndGameRoutine;

        protected virtual GameModeState ModeState { get { return GameModeState.Sandbox; } }

        protected virtual void Awake()
        {
            CampaignPlayerDataHolder.CurrentGameModeState = ModeState;
            GameModeService = ServiceLocator.GetService<GameModeService>();
            GameStateManager = ServiceLocator.GetService<GameState.GameStateManager>();
            TimeService = ServiceLocator.GetService<TimeService>();
            CurtainController = GetComponent<CurtainController>();
            if (GameModeService != null) GameModeService.CurrentGameMode = this;
            if (ModeState != GameModeState.MainMenu) GameStateManager?.EnterPlacementState();
        }

        private void OnDestroy() { Destroy(); }

        private void Update()
        {
            UpdateForEnterExitBattle();
            if (!MatchOver && DelayedEndGameRoutine == null && GameModeService != null && InBattle && OneTeamLeft())
                DelayedEndGameRoutine = GameModeService.StartCoroutine(DelayedCheckMatchOver());
        }

        /// <summary>The win condition: one team still has living units and the other has none.</summary>
        private static bool OneTeamLeft()
        {
            TeamSystem teams = Unity.Entities.World.Active?.GetOrCreateManager<TeamSystem>();
            return teams != null && (teams.GetTeamUnits(Team.Red).Count == 0) != (teams.GetTeamUnits(Team.Blue).Count == 0);
        }

        private bool InBattle { get { return GameStateManager != null && GameStateManager.GameState == GameState.GameState.BattleState; } }

        public bool IsMenuOpen()
        {
            SettingsHandler settings = ServiceLocator.GetService<SettingsHandler>();
            return settings != null && settings.IsOpen;
        }

        /// <summary>Tab leaves the battle (back to placement) or starts it again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateForEnterExitBattle()
        {
            if (GameStateManager == null || IsMenuOpen() || UIScreenInputBlocker.BlockInput || !Input.GetKeyDown(KeyCode.Tab)) return;
            if (InBattle)
            {
                GameStateManager.EnterPlacementState();
                OnExitBattleState();
            }
            else StartGame();
        }

        /// <summary>Waits the result delay of the settings, then the match is over and the results show.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IEnumerator DelayedCheckMatchOver()
        {
            SettingsInstance delay = ServiceLocator.GetService<GlobalSettingsHandler>()?.GetSettingsInstance("GAMEPLAY_DELAYGAMEOVER");
            float seconds = delay != null ? float.Parse(delay.options[delay.currentValue], System.Globalization.CultureInfo.InvariantCulture) : 2f;
            yield return new WaitForSecondsRealtime(seconds);
            MatchOver = true;
            Debug.Log("GameMode: match over, battle results shown");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnEnterBattleState() { MatchOver = false; Debug.Log("GameMode: battle state entered"); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void OnExitBattleState()
        {
            MatchOver = false;
            if (DelayedEndGameRoutine != null && GameModeService != null) GameModeService.StopCoroutine(DelayedEndGameRoutine);
            DelayedEndGameRoutine = null;
            Debug.Log("GameMode: battle state left");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Destroy()
        {
            if (GameModeService != null && GameModeService.CurrentGameMode == this) GameModeService.CurrentGameMode = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Start()
        {
            m_placementUI = UnityEngine.Object.FindObjectOfType<PlacementUI>();
            m_mapSelector = UnityEngine.Object.FindObjectOfType<UIMapSelector>();
            m_placementCamera = UnityEngine.Object.FindObjectOfType<SandboxPlacementCamera>();
            m_zoomIn = UnityEngine.Object.FindObjectOfType<CameraMovementZoomIn>();
            m_stateManager = UnityEngine.Object.FindObjectOfType<UIStateManager.InterfaceStateManager>();
            Debug.Log("GameMode: placement " + (m_placementUI != null) + ", map selector " + (m_mapSelector != null) + ", camera " + (m_placementCamera != null) + ", zoom " + (m_zoomIn != null) + ", states " + (m_stateManager != null));
            StartCoroutine(RunEnterPlacementStateSequence());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnEnterNewScene()
        {
            m_placementUI = UnityEngine.Object.FindObjectOfType<PlacementUI>();
            m_mapSelector = UnityEngine.Object.FindObjectOfType<UIMapSelector>();
            m_placementCamera = UnityEngine.Object.FindObjectOfType<SandboxPlacementCamera>();
            m_zoomIn = UnityEngine.Object.FindObjectOfType<CameraMovementZoomIn>();
            m_stateManager = UnityEngine.Object.FindObjectOfType<UIStateManager.InterfaceStateManager>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SandboxPlacementCamera FindPlacementCamera()
        {
            m_placementCamera = UnityEngine.Object.FindObjectOfType<SandboxPlacementCamera>();
            return m_placementCamera;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void StartGame()
        {
            m_toggles = UnityEngine.Object.FindObjectOfType<WinConditions.ToggleGroupCallback>();
            GameStarted = true;
            GameStateManager?.EnterBattleState();
            OnEnterBattleState();
            BattleStarting?.Invoke(this);
        }

        /// <summary>Raised when the battle starts (the battle systems begin to run).</summary>
        public static event Action<BaseGameMode> BattleStarting;

        /// <summary>Placement, then the battle starts by itself (the host plays the player who presses start).</summary>
        private IEnumerator RunEnterPlacementStateSequence()
        {
            yield return null;
            m_placementCamera = UnityEngine.Object.FindObjectOfType<SandboxPlacementCamera>();
            yield return null;
            StartGame();
        }
    }
}

namespace Landfall.TABS_Input
{
    /// <summary>Sets up the UI input module interactions of the menu.</summary>
    public class UISetInputModuleInteractions : MonoBehaviour
    {
        public bool configured;
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake() { configured = true; Debug.Log("UI input module interactions configured"); }
    }
}

namespace TFBGames
{
    public class PlayerCamera : MonoBehaviour
    {
        public Camera cam;
        private void Awake() { cam = GetComponent<Camera>(); }
    }

    /// <summary>Keeps the list of player cameras in the loaded scenes.</summary>
    public class PlayerCamerasManager : MonoBehaviour
    {
        public PlayerCamera[] cameras = new PlayerCamera[0];
        private void Start() { FindCameras(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FindCameras()
        {
            cameras = UnityEngine.Object.FindObjectsOfType<PlayerCamera>();
        }
    }
}

namespace InControl
{
    /// <summary>One live instance per type; extra ones are disabled.</summary>
    public class SingletonMonoBehavior<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T instance;
        private static bool hasInstance;
        private static int instanceId;
        private static object lockObject = new object();

        public static T Instance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (lockObject)
                {
                    if (hasInstance) return instance;
                    instance = UnityEngine.Object.FindObjectOfType<T>();
                    hasInstance = instance != null;
                    instanceId = hasInstance ? instance.GetInstanceID() : 0;
                    return instance;
                }
            }
        }

        protected bool EnforceSingleton
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                lock (lockObject)
                {
                    if (hasInstance && instanceId == GetInstanceID()) return false;
                    T[] all = UnityEngine.Object.FindObjectsOfType<T>();
                    if (all.Length > 1 && Instance != this) { enabled = false; return true; }
                    return false;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void Awake()
        {
            if (EnforceSingleton) return;
            lock (lockObject) { instance = this as T; hasInstance = true; instanceId = GetInstanceID(); }
        }
    }

    public class InControlManager : SingletonMonoBehavior<InControlManager>
    {
        public bool logDebugInfo;
    }

    public static class CrossPlatformInputManager
    {
        public static float GetAxis(string name) { return UnityEngine.Input.GetAxis(name); }
        public static bool GetButton(string name) { return UnityEngine.Input.GetButton(name); }
        public static bool GetButtonDown(string name) { return UnityEngine.Input.GetButtonDown(name); }
    }
}

namespace ModIO.UI
{
    /// <summary>The in-game mod browser's views.</summary>
    public class ViewManager : MonoBehaviour
    {
        public string activeView = "";
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateExplorerView() { activeView = "Explorer"; Debug.Log("mod browser: explorer view opened"); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ActivateSubscriptionsView() { activeView = "Subscriptions"; Debug.Log("mod browser: subscriptions view opened"); }
    }

    public class ModBrowser : MonoBehaviour
    {
        public string activeView = "";
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowExplorerView() { activeView = "Explorer"; Debug.Log("mod browser: explorer shown"); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowSubscriptionsView() { activeView = "Subscriptions"; Debug.Log("mod browser: subscriptions shown"); }
    }
}

/// <summary>Main menu buttons: takes the menu's post-processing volume.</summary>
public class MainMenuButtons : MonoBehaviour
{
    public PostProcessVolume volume;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        volume = UnityEngine.Object.FindObjectOfType<PostProcessVolume>();
        Debug.Log("MainMenuButtons: volume " + (volume != null ? "#" + volume.GetInstanceID() : "none"));
    }
}

/// <summary>Reads the player's input each frame and follows the player cameras.</summary>
public class PlayerActionsHandler : MonoBehaviour
{
    public InControl.InControlManager input;
    public TFBGames.PlayerCamerasManager cameras;
    private void Update()
    {
        input = InControl.InControlManager.Instance;
        if (cameras == null) cameras = UnityEngine.Object.FindObjectOfType<TFBGames.PlayerCamerasManager>();
    }
}

public class UIMapSelector : MonoBehaviour { }
public class CameraMovementZoomIn : MonoBehaviour { }

public class UIStateManager
{
    /// <summary>A UI state machine on an object.</summary>
    public class InterfaceStateManager : MonoBehaviour
    {
        public string CurrentState = "";
    }
}

public class PirateWaterManager : MonoBehaviour
{
    private static PirateWaterManager s_Instance;
    public static PirateWaterManager Instance
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { if (s_Instance == null) s_Instance = UnityEngine.Object.FindObjectOfType<PirateWaterManager>(); return s_Instance; }
    }
}

public class DMUIManager : MonoBehaviour
{
    private static DMUIManager s_Instance;
    public static DMUIManager Instance
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { if (s_Instance == null) Init(); return s_Instance; }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Init() { s_Instance = UnityEngine.Object.FindObjectOfType<DMUIManager>(); }
}
