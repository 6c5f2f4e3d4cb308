// Stand-in of the game's state services: the game state (main menu, placement, battle), the game
// mode service with the current mode, the game modes of the menu, sandbox and campaign, and small
// services the modes and sounds ask for.
using System;
using Landfall.TABS.GameMode;
using UnityEngine;

public enum GameModeState { MainMenu, Sandbox, Campaign }

public static class CampaignPlayerDataHolder
{
    public static GameModeState CurrentGameModeState = GameModeState.MainMenu;
}

/// <summary>Set while a UI screen takes the player's input.</summary>
public static class UIScreenInputBlocker
{
    public static bool BlockInput;
}

namespace Landfall.TABS.GameState
{
    public enum GameState { MainMenuState, PlacementState, BattleState, Battle = BattleState }

    public class GameStateManager : MonoBehaviour
    {
        public GameState GameState { get; private set; } = GameState.MainMenuState;
        public event Action<GameState> GameStateChanged;

        private void Awake() { ServiceLocator.RegisterService(this); }

        public void EnterMainMenuState() { SetState(GameState.MainMenuState); }
        public void EnterPlacementState() { SetState(GameState.PlacementState); }
        public void EnterBattleState() { SetState(GameState.BattleState); }

        private void SetState(GameState state)
        {
            if (GameState == state) return;
            GameState = state;
            Debug.Log("GameState: " + state);
            GameStateChanged?.Invoke(state);
        }
    }
}

namespace Landfall.TABS
{
    /// <summary>The game's time service (time scale of the battle).</summary>
    public class TimeService : MonoBehaviour
    {
        private void Awake() { ServiceLocator.RegisterService(this); }
    }

    /// <summary>The battle's scene-transition curtain.</summary>
    public class CurtainController : MonoBehaviour { }
}

namespace Landfall.TABS.GameMode
{
    /// <summary>Keeps the game mode of the loaded scene.</summary>
    public class GameModeService : MonoBehaviour
    {
        public BaseGameMode CurrentGameMode;
        private void Awake() { ServiceLocator.RegisterService(this); }
    }

    public class MainMenuGameMode : BaseGameMode
    {
        protected override GameModeState ModeState { get { return GameModeState.MainMenu; } }
        protected override void Start() { GameStateManager?.EnterMainMenuState(); }
    }

    public class SandboxGameMode : BaseGameMode { }

    public class CampaignGameMode : BaseGameMode
    {
        protected override GameModeState ModeState { get { return GameModeState.Campaign; } }
    }
}
