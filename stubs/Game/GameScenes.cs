// Stand-in of the game's scenes. There are no scene files: each scene the host loads by name is
// built here in code with the objects the game keeps in it (menu, battle, unit editor).
using System;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GameStandIn
{
    public static class GameScenes
    {
        public const string MainMenu = "MainMenu";
        public const string Battle = "Battle";
        public const string UnitEditor = "UnitCreator";
        /// <summary>Names of objects that carry a component whose script is missing (a broken mod asset), added to the next loaded scene.</summary>
        public static readonly List<string> BrokenObjects = new List<string>();

        public static void Register()
        {
            SceneManager.BuildScenes.Clear();
            SceneManager.BuildScenes.AddRange(new[] { MainMenu, Battle, UnitEditor });
            SceneManager.Builders[MainMenu] = BuildMainMenu;
            SceneManager.Builders[Battle] = BuildBattle;
            SceneManager.Builders[UnitEditor] = BuildUnitEditor;
            // Removing the handler before adding it keeps StartSystems from being subscribed twice
            // if Register runs again.
            BaseGameMode.BattleStarting -= StartSystems;
            BaseGameMode.BattleStarting += StartSystems;
        }

        private static void StartSystems(BaseGameMode mode)
        {
            new Landfall.TABS.AI.Systems.CalculateNavPathSystem().OnStartRunning();
        }

        private static GameObject Make(string name, params Type[] components)
        {
            var go = new GameObject(name);
            foreach (Type t in components) go.AddComponent(t);
            return go;
        }

        private static void AddBroken()
        {
            foreach (string n in BrokenObjects) new GameObject(n).AddComponent<MissingScript>();
            BrokenObjects.Clear();
        }

        internal static Camera MakeCamera()
        {
            GameObject cam = Make("Main Camera", typeof(Camera), typeof(TFBGames.PlayerCamera));
            cam.tag = "MainCamera";
            cam.transform.position = new Vector3(0, 12, -25);
            cam.transform.rotation = Quaternion.Euler(25, 0, 0);
            return cam.GetComponent<Camera>();
        }

        internal static Button MakeButton(Transform parent, string label, UnityEngine.Events.UnityAction onClick)
        {
            var go = new GameObject(label, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.AddComponent<Image>();
            Button b = go.AddComponent<Button>();
            var text = new GameObject("Text", typeof(RectTransform));
            text.transform.SetParent(go.transform, false);
            text.AddComponent<Text>().text = label;
            if (onClick != null) b.onClick.AddListener(onClick);
            return b;
        }

        internal static Canvas MakeCanvas(string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            Canvas c = go.AddComponent<Canvas>();
            go.AddComponent<GraphicRaycaster>();
            return c;
        }

        /// <summary>The game's services, made once and kept across scenes.</summary>
        private static void EnsureServices()
        {
            // An existing GameModeService means the services object was already made and kept by
            // DontDestroyOnLoad, so later scene builds reuse it.
            if (ServiceLocator.GetService<GameModeService>() != null) return;
            if (Unity.Entities.World.Active == null) Unity.Entities.World.Active = new Unity.Entities.World("Default World");
            GameObject services = Make("Game Services", typeof(SoundPlayer), typeof(Landfall.TABS.GameState.GameStateManager), typeof(GameModeService),
                typeof(TimeService), typeof(GlobalSettingsHandler));
            UnityEngine.Object.DontDestroyOnLoad(services);
        }

        private static void BuildMainMenu(Scene scene)
        {
            EnsureServices();
            MakeCamera();
            Make("Menu Post Process", typeof(PostProcessVolume)).GetComponent<PostProcessVolume>().isGlobal = true;
            Make("MainMenuButtons", typeof(MainMenuButtons));
            Make("Menu Time", typeof(MainMenuTimeHandler));
            Make("Menu Units", typeof(MainMenuUnitSpawner));
            Make("InControl", typeof(InControl.InControlManager));
            Make("InControl (menu copy)", typeof(InControl.InControlManager));
            Make("Player Actions", typeof(PlayerActionsHandler));
            Make("UI Input Module", typeof(Landfall.TABS_Input.UISetInputModuleInteractions));
            var views = Make("Mod Browser", typeof(ModIO.UI.ViewManager), typeof(ModIO.UI.ModBrowser));
            Canvas canvas = MakeCanvas("Menu Canvas");
            MakeButton(canvas.transform, "Mods", () => views.GetComponent<ModIO.UI.ViewManager>().ActivateExplorerView());
            MakeButton(canvas.transform, "Subscribed mods", () => views.GetComponent<ModIO.UI.ViewManager>().ActivateSubscriptionsView());
            MakeButton(canvas.transform, "Browse mods", () => views.GetComponent<ModIO.UI.ModBrowser>().ShowExplorerView());
            MakeButton(canvas.transform, "My subscriptions", () => views.GetComponent<ModIO.UI.ModBrowser>().ShowSubscriptionsView());
            MakeButton(canvas.transform, "Sandbox", () => SceneManager.LoadScene(Battle));
            MakeButton(canvas.transform, "Unit creator", () => SceneManager.LoadScene(UnitEditor));
            SettingsHandler settings = MakeCanvas("Settings Menu").gameObject.AddComponent<SettingsHandler>();
            MakeButton(canvas.transform, "Settings", settings.OpenGameplaySettings);
            Make("Main Menu Mode", typeof(MainMenuGameMode));
            AddBroken();
        }

        private static void BuildBattle(Scene scene)
        {
            EnsureServices();
            MakeCamera();
            Make("Player Cameras", typeof(TFBGames.PlayerCamerasManager));
            GameObject map = Make("Map", typeof(MapSettingsComponent));
            map.GetComponent<MapSettingsComponent>().mapName = "Simulation";
            Make("Scene Settings", typeof(SceneSettings));
            Canvas ui = MakeCanvas("Battle UI");
            var inspector = new GameObject("Win condition inspector", typeof(RectTransform));
            inspector.transform.SetParent(ui.transform, false);
            inspector.AddComponent<Landfall.TABS.UI.WinConditions.InspectorPanel>();
            Make("Placement UI", typeof(PlacementUI));
            Make("Map Selector", typeof(UIMapSelector));
            Make("Placement Camera", typeof(SandboxPlacementCamera));
            Make("Zoom In", typeof(CameraMovementZoomIn));
            Make("Interface State", typeof(UIStateManager.InterfaceStateManager));
            Make("Win Toggles", typeof(Landfall.TABS.WinConditions.ToggleGroupCallback));
            Make("Pathfinder", typeof(AstarPath), typeof(Pathfinding.GraphModifier));
            Make("Scout", typeof(Seeker));
            Make("Water", typeof(PirateWaterManager));
            Make("DM UI", typeof(DMUIManager));
            Make("Game Mode", typeof(CurtainController), typeof(SandboxGameMode));
            // The map's post-processing: a global volume whose profile holds the usual effects (all off).
            PostProcessVolume post = Make("Post Process", typeof(PostProcessVolume)).GetComponent<PostProcessVolume>();
            post.isGlobal = true;
            foreach (Type t in new[] { typeof(Vignette), typeof(MotionBlur), typeof(DepthOfField), typeof(AmbientOcclusion), typeof(ColorGrading), typeof(AutoExposure) })
                post.profile.AddSettings(t);
            AddBroken();
            // The event fires after the rest of the scene is built, so handlers find the camera,
            // map and services already in place.
            BattleStarted?.Invoke(scene);
        }

        /// <summary>Raised once a battle scene is built (the battle stand-in spawns its units from here).</summary>
        public static event Action<Scene> BattleStarted;

        private static void BuildUnitEditor(Scene scene)
        {
            EnsureServices();
            MakeCamera();
            // Built inactive so that the serialized fields are set before Awake, as in a scene file.
            GameObject root = Make("Unit Editor");
            root.SetActive(false);
            UnitEditorManager manager = root.AddComponent<UnitEditorManager>();
            ServiceLocator.RegisterService(root.AddComponent<ModalPanel>());
            Canvas canvas = MakeCanvas("Unit Editor UI");
            canvas.transform.SetParent(root.transform, false);
            UnitEditorUIManager ui = canvas.gameObject.AddComponent<UnitEditorUIManager>();
            var grid = new GameObject("Base Grid", typeof(RectTransform));
            grid.transform.SetParent(canvas.transform, false);
            ui.baseGrid = grid.AddComponent<UnitEditorUnitBaseGrid>();
            var content = new GameObject("Content Grid", typeof(RectTransform));
            content.transform.SetParent(canvas.transform, false);
            ui.contentGrid = content.AddComponent<UnitEditorContentGrid>();
            ui.contentGrid.Bind(ui);
            ui.unitEditorManager = manager;
            manager.UIManager = ui;
            var bases = new List<UnitEditorManager.UnitBaseWrapper>();
            foreach (UnitBlueprint bp in UnitBases)
                bases.Add(new UnitEditorManager.UnitBaseWrapper { UnitBaseBlueprint = bp, BaseDisplayName = bp.Name });
            manager.UnitBases = bases.ToArray();
            MakeButton(canvas.transform, "Abilities", () => ui.contentGrid.PopulateCells(UnitEditorContentGrid.ContentType.Abilities));
            var store = root.AddComponent<Landfall.TABS.Workshop.CustomUnitHandler>();
            foreach (var saved in SavedUnits)
            {
                UnitBlueprint unit = saved.Value;
                if (unit != null) store.savedUnits.Add(unit);
                MakeButton(canvas.transform, "Load " + saved.Key, () => manager.LoadUnit(unit));
            }
            BuildEditorPages(canvas.transform, manager, ui);
            root.SetActive(true);
            AddBroken();
        }

        /// <summary>The editor's name field, unit/save tabs, saving popup and overwrite popup.</summary>
        private static void BuildEditorPages(Transform canvas, UnitEditorManager manager, UnitEditorUIManager ui)
        {
            var name = new GameObject("Unit Name", typeof(RectTransform));
            name.transform.SetParent(canvas, false);
            manager.nameField = name.AddComponent<TMPro.TMP_InputField>();
            var pages = new GameObject("Unit Page", typeof(RectTransform));
            pages.transform.SetParent(canvas, false);
            ui.UnitPage = pages.AddComponent<GamepadUI.StateManager.Core.TabbedUIComponent>();
            var unitTab = new GameObject("Unit Tab", typeof(RectTransform));
            unitTab.transform.SetParent(pages.transform, false);
            var saveTab = new GameObject("Save Screen", typeof(RectTransform));
            saveTab.transform.SetParent(pages.transform, false);
            ui.UnitEditorSaveScreen = saveTab.AddComponent<UnitEditorSaveScreen>();
            ui.UnitPage.AddTab(unitTab.AddComponent<GamepadUI.StateManager.Core.UIComponent>(), MakeToggle(pages.transform, "Unit"));
            ui.UnitPage.AddTab(ui.UnitEditorSaveScreen, MakeToggle(pages.transform, "Save"));
            var saving = new GameObject("Saving", typeof(RectTransform));
            saving.transform.SetParent(canvas, false);
            saving.AddComponent<GamepadUI.StateManager.Core.UIComponentMainMenu>();
            saving.SetActive(false);
            var popup = new GameObject("Editor Popup", typeof(RectTransform));
            popup.transform.SetParent(canvas, false);
            manager.editorPopup = popup.AddComponent<UnitEditorPopup>();
            var panel = new GameObject("Overwrite?", typeof(RectTransform));
            panel.transform.SetParent(popup.transform, false);
            MakeButton(panel.transform, "Overwrite", () => manager.editorPopup.Answer(true));
            MakeButton(panel.transform, "Cancel", () => manager.editorPopup.Answer(false));
            manager.editorPopup.panel = panel;
            panel.SetActive(false);
        }

        private static Toggle MakeToggle(Transform parent, string label)
        {
            var go = new GameObject(label, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var text = new GameObject("Text", typeof(RectTransform));
            text.transform.SetParent(go.transform, false);
            text.AddComponent<Text>().text = label;
            return go.AddComponent<Toggle>();
        }

        /// <summary>Saved custom units the editor lists (a null value is a save whose blueprint did not resolve).</summary>
        public static readonly List<KeyValuePair<string, UnitBlueprint>> SavedUnits = new List<KeyValuePair<string, UnitBlueprint>>();

        /// <summary>The unit bases the editor offers (filled by the game content).</summary>
        public static readonly List<UnitBlueprint> UnitBases = new List<UnitBlueprint>();
    }
}

/// <summary>The game's scene changes (through its transition).</summary>
public static class TABSSceneManager
{
    public static void LoadMainMenu() { LoadScene(GameStandIn.GameScenes.MainMenu); }

    public static void LoadScene(string sceneName)
    {
        // Goes through Transition, which calls SceneManager.LoadScene immediately.
        Transition(() => SceneManager.LoadScene(sceneName));
    }

    /// <summary>
    /// The load runs at once, on the same call; this stub plays no transition and waits for nothing
    /// before the scene changes.
    /// </summary>
    private static void Transition(Action load) { load(); }
}
