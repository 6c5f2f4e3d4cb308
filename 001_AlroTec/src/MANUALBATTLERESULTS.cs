/*
 * Lets single-player sandbox and campaign battles keep running after a win condition until the
 * player releases Tab, as a choice in the gameplay settings. Harmony patches insert the option
 * after the game over delay setting, bind it when settings storage is ready, hide it in other game
 * modes, keep its menu row refreshed and answer its text lookups. When DelayedCheckMatchOver
 * builds its coroutine, Wrap records a Pending entry for the mode, and Run replaces the
 * coroutine's first realtime wait with ResultWait. While that entry exists, the
 * UpdateForEnterExitBattle prefix asks BlockDefaultExit whether to skip the game's own exit
 * handling. Entering or leaving battle, a scene change or Destroy cancels the entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlroTec
{
    internal static class LoadedSceneComponents
    {
        /// <summary>
        /// Collects enabled components of type T under active roots of every loaded scene and of
        /// SafePlayerCameraSearch.PersistentScene. The loop runs one step past the last scene index
        /// so that the final step reads the persistent scene. Scene handles are tracked so that a
        /// scene met twice is searched only once.
        /// </summary>
        internal static List<T> Find<T>() where T : Component
        {
            List<T> results = new List<T>();
            HashSet<int> seenScenes = new HashSet<int>();
            for (int index = 0; index <= SceneManager.sceneCount; index++)
            {
                Scene scene = index == SceneManager.sceneCount
                    ? SafePlayerCameraSearch.PersistentScene
                    : SceneManager.GetSceneAt(index);
                if (!scene.IsValid() || !scene.isLoaded || !seenScenes.Add(scene.handle))
                    continue;
                GameObject[] roots = scene.GetRootGameObjects();
                for (int rootIndex = 0; rootIndex < roots.Length; rootIndex++)
                {
                    GameObject root = roots[rootIndex];
                    // Inactive roots are skipped, and passing false also leaves out inactive
                    // children.
                    if (root != null && root.activeInHierarchy)
                        results.AddRange(root.GetComponentsInChildren<T>(false));
                }
            }
            return results;
        }
    }

    internal static class ManualBattleResults
    {
        internal const string Key = "ALROTEC_BATTLE_RESULT_MODE";

        const string AutoKey = "ALROTEC_BATTLE_RESULT_AUTO";
        const string TabKey = "ALROTEC_BATTLE_RESULT_TAB";
        const string TipKey = "ALROTEC_BATTLE_RESULT_TIP";

        /// <summary>
        /// Per-battle record. Scene is the active scene's handle when the coroutine was wrapped.
        /// Waiting is true only while ResultWait is being yielded. Cancelled stops Run and
        /// ResultWait at their next check. SuppressThroughFrame is the last frame on which
        /// BlockDefaultExit still blocks, with -1 meaning none.
        /// </summary>
        sealed class Pending
        {
            internal int Scene;
            internal bool Waiting;
            internal bool Cancelled;
            internal int SuppressThroughFrame = -1;
        }

        /// <summary>
        /// Weak keys let a game mode be collected while it still has an entry. Each mode has at
        /// most one entry, and Current treats any record that is no longer the mode's entry as
        /// stale.
        /// </summary>
        static readonly ConditionalWeakTable<BaseGameMode, Pending> PendingResults =
            new ConditionalWeakTable<BaseGameMode, Pending>();

        static GlobalSettingsHandler _settingsOwner;
        static SettingsInstance _setting;
        static float _nextWarning;

        /// <summary>
        /// True only in Tab mode: option index 1 is TabKey and index 0 is the automatic option. An
        /// unbound or missing setting counts as automatic.
        /// </summary>
        internal static bool Enabled =>
            _settingsOwner != null && _setting != null && _setting.currentValue == 1;

        internal static bool Supported(BaseGameMode mode)
        {
            return mode is SandboxGameMode || mode is CampaignGameMode;
        }

        /// <summary>
        /// Inserts the new option right after GAMEPLAY_DELAYGAMEOVER, or does nothing if the key is
        /// already present or no delay setting exists. Example: five settings with the delay at
        /// index 2 give a six-slot array; indices 0 to 2 are copied, the new setting sits at 3, and
        /// old indices 3 and 4 move to 4 and 5.
        /// </summary>
        internal static void AddSetting(ref SettingsInstance[] settings)
        {
            if (settings == null)
                return;
            int before = -1;
            for (int i = 0; i < settings.Length; i++)
            {
                SettingsInstance existing = settings[i];
                if (existing == null)
                    continue;
                if (existing.m_settingsKey == Key)
                    return;
                if (existing.m_settingsKey == "GAMEPLAY_DELAYGAMEOVER")
                    before = i;
            }
            if (before < 0)
                return;

            SettingsInstance delay = settings[before];
            SettingsInstance setting = new SettingsInstance
            {
                m_settingsKey = Key,
                settingName = Key,
                toolTip = TipKey,
                settingsType = SettingsInstance.SettingsType.Options,
                options = new string[] { AutoKey, TabKey },
                defaultValue = 0,
                currentValue = 0,
                localizeOptions = true,
                m_platform = delay.m_platform,
                ExcludeFromGameModeState = delay.ExcludeFromGameModeState,
            };
            SettingsInstance[] extended = new SettingsInstance[settings.Length + 1];
            Array.Copy(settings, 0, extended, 0, before + 1);
            extended[before + 1] = setting;
            Array.Copy(settings, before + 1, extended, before + 2, settings.Length - before - 1);
            settings = extended;
        }

        internal static void Bind(GlobalSettingsHandler handler)
        {
            if (handler == null)
                return;
            // If the handler yields no setting for the key, Enabled stays false even though an
            // owner is bound.
            _setting = handler.GetSettingsInstance(Key);
            _settingsOwner = handler;
        }

        internal static void Unbind(GlobalSettingsHandler handler)
        {
            // Only the handler that was bound can clear the binding, so unregistering some other
            // handler leaves it in place.
            if (!ReferenceEquals(_settingsOwner, handler))
                return;
            _settingsOwner = null;
            _setting = null;
        }

        internal static SettingsInstance[] VisibleSettings(
            SettingsInstance[] settings, GameModeService service)
        {
            // Settings pass through unchanged when there is no current mode, in the main menu, and
            // in sandbox or campaign; any other mode loses just this row. The original array is
            // returned when nothing was removed.
            if (settings == null || service == null || service.CurrentGameMode == null ||
                service.CurrentGameMode is MainMenuGameMode || Supported(service.CurrentGameMode))
                return settings;
            List<SettingsInstance> visible = new List<SettingsInstance>(settings.Length);
            for (int i = 0; i < settings.Length; i++)
            {
                SettingsInstance setting = settings[i];
                if (setting == null || setting.m_settingsKey != Key)
                    visible.Add(setting);
            }
            return visible.Count == settings.Length ? settings : visible.ToArray();
        }

        /// <summary>
        /// The language is not used, so every language gets these English strings; unknown keys
        /// return false so the caller falls back to the game's lookup.
        /// </summary>
        internal static bool Text(string key, Localizer.Language language, out string text)
        {
            switch (key)
            {
                case Key: text = "Battle results"; return true;
                case AutoKey: text = "Automatic (original delay)"; return true;
                case TabKey: text = "Confirm with Tab"; return true;
                case TipKey:
                    text = "In single-player sandbox and campaigns, keep the battle running after a win condition. Press and release Tab to show results. Automatic mode uses the result delay above.";
                    return true;
                default: text = null; return false;
            }
        }

        internal static IEnumerator Wrap(
            BaseGameMode mode, IEnumerator original)
        {
            // Any mode other than sandbox or campaign, or a battle that is not live and undecided
            // in a loaded scene, keeps the original coroutine untouched.
            if (original == null || !Supported(mode))
                return original;
            Scene scene = SceneManager.GetActiveScene();
            if (!scene.IsValid() || !scene.isLoaded ||
                mode.GameModeService == null || mode.GameStateManager == null ||
                mode.GameStateManager.GameState != Landfall.TABS.GameState.GameState.BattleState ||
                mode.MatchOver || !Live(mode.TimeService) ||
                mode.CurtainController == null)
                return original;

            Pending state = new Pending { Scene = scene.handle };
            // Remove comes before Add because ConditionalWeakTable.Add throws on an existing key;
            // any older pending entry for the mode is discarded.
            PendingResults.Remove(mode);
            PendingResults.Add(mode, state);
            return Run(mode, original, state);
        }

        /// <summary>
        /// Run and ResultWait call this at each step. False means the record was cancelled or
        /// replaced, or the mode, scene, battle state, time service or curtain has changed, so
        /// waiting stops.
        /// </summary>
        static bool Current(BaseGameMode mode, Pending state)
        {
            Pending current;
            if (ReferenceEquals(mode, null) || state.Cancelled ||
                !PendingResults.TryGetValue(mode, out current) || !ReferenceEquals(current, state))
                return false;
            GameModeService service = mode.GameModeService;
            Scene scene = SceneManager.GetActiveScene();
            return service != null &&
                   service.isActiveAndEnabled && ReferenceEquals(service.CurrentGameMode, mode) &&
                   scene.IsValid() && scene.isLoaded && scene.handle == state.Scene &&
                   mode.GameStateManager != null &&
                   mode.GameStateManager.GameState == Landfall.TABS.GameState.GameState.BattleState &&
                   !mode.MatchOver && Live(mode.TimeService) && mode.CurtainController != null;
        }

        static bool Live(object value)
        {
            // Destroyed Unity objects compare equal to null only through UnityEngine.Object's
            // operator, so the cast is needed; other values just need to be non-null.
            return value != null && (!(value is UnityEngine.Object) ||
                                     (UnityEngine.Object)value != null);
        }

        static bool MoveNext(IEnumerator original, Pending state)
        {
            // A throwing original is treated as finished and its record is marked cancelled, so
            // the wrapper ends quietly.
            try { return original.MoveNext(); }
            catch (Exception e) { state.Cancelled = true; Warn(e); return false; }
        }

        /// <summary>
        /// Forwards every yield of the original except the first WaitForSecondsRealtime, which
        /// becomes a ResultWait. After the wait it rechecks Current and then resumes the original
        /// past that delay, so the original's remaining steps run only when the wait ended
        /// normally. Later realtime waits pass through unchanged.
        /// </summary>
        static IEnumerator Run(
            BaseGameMode mode, IEnumerator original, Pending state)
        {
            bool replacedDelay = false;
            try
            {
                while (Current(mode, state) && MoveNext(original, state))
                {
                    WaitForSecondsRealtime automatic = original.Current as WaitForSecondsRealtime;
                    if (!replacedDelay && automatic != null)
                    {
                        replacedDelay = true;
                        state.Waiting = true;
                        yield return new ResultWait(mode, state, automatic);
                        state.Waiting = false;
                        if (!Current(mode, state))
                            yield break;
                        continue;
                    }
                    yield return original.Current;
                }
            }
            finally
            {
                state.Waiting = false;
                Pending current;
                // The entry is removed here unless a Tab release set SuppressThroughFrame to this
                // frame or later; in that case BlockDefaultExit drops it once the frame has
                // passed. Example: a Tab release on frame 100 sets 101, so BlockDefaultExit
                // returns true through frame 101 and removes the entry on frame 102.
                if (PendingResults.TryGetValue(mode, out current) &&
                    ReferenceEquals(current, state) &&
                    state.SuppressThroughFrame < Time.frameCount)
                {
                    PendingResults.Remove(mode);
                    if (!mode.MatchOver)
                        mode.DelayedEndGameRoutine = null;
                }
                // Disposing the original lets its own finally blocks run.
                try { if (original is IDisposable disposable) disposable.Dispose(); }
                catch (Exception e) { Warn(e); }
            }
        }

        /// <summary>
        /// Returns true when the game's exit handling should be skipped: during the suppress
        /// frames, or while waiting in Tab mode. In automatic mode it returns false, so the game's
        /// input works as before. An entry that is no longer waiting and is past its frames is
        /// removed, and a stale one is cancelled.
        /// </summary>
        internal static bool BlockDefaultExit(BaseGameMode mode)
        {
            Pending state;
            if (ReferenceEquals(mode, null) || !PendingResults.TryGetValue(mode, out state))
                return false;
            if (state.SuppressThroughFrame >= Time.frameCount)
                return true;
            if (!state.Waiting)
            {
                PendingResults.Remove(mode);
                return false;
            }
            if (!Current(mode, state))
            {
                Cancel(mode);
                return false;
            }
            return Enabled;
        }

        /// <summary>
        /// Marks the entry cancelled so Run and ResultWait stop at their next check. It then
        /// removes the entry and stops the coroutine stored in DelayedEndGameRoutine on the
        /// GameModeService.
        /// </summary>
        internal static void Cancel(BaseGameMode mode)
        {
            Pending state;
            if (ReferenceEquals(mode, null) || !PendingResults.TryGetValue(mode, out state))
                return;
            state.Cancelled = true;
            PendingResults.Remove(mode);
            Coroutine wrapper = mode.DelayedEndGameRoutine;
            mode.DelayedEndGameRoutine = null;
            if (wrapper != null && mode.GameModeService != null)
            {
                try { mode.GameModeService.StopCoroutine(wrapper); }
                catch (Exception e) { Warn(e); }
            }
        }

        internal static void Warn(Exception error)
        {
            // Logs at most one warning per five seconds of real time; warnings in between are
            // dropped.
            if (Time.realtimeSinceStartup < _nextWarning)
                return;
            _nextWarning = Time.realtimeSinceStartup + 5f;
            if (AlroTecPlugin.Log != null)
                AlroTecPlugin.Log.LogWarning("(Manual battle results) " + error);
        }

        /// <summary>
        /// Unity polls keepWaiting every frame. The wait ends when the record is stale, follows the
        /// original delay in automatic mode, and in Tab mode lasts until a Tab key release while
        /// the window is focused, no menu is open and UI input is not blocked.
        /// </summary>
        sealed class ResultWait : CustomYieldInstruction
        {
            readonly BaseGameMode _mode;
            readonly Pending _state;
            readonly WaitForSecondsRealtime _automatic;

            internal ResultWait(BaseGameMode mode, Pending state, WaitForSecondsRealtime automatic)
            {
                _mode = mode;
                _state = state;
                _automatic = automatic;
            }

            public override bool keepWaiting
            {
                get
                {
                    try
                    {
                        if (!ManualBattleResults.Current(_mode, _state))
                            return false;
                        if (!ManualBattleResults.Enabled)
                            return _automatic.keepWaiting;

                        if (Application.isFocused && !_mode.IsMenuOpen() &&
                            !UIScreenInputBlocker.BlockInput && Input.GetKeyUp(KeyCode.Tab))
                        {
                            // Blocking exit handling through the next frame means the same Tab
                            // release is not also handled by UpdateForEnterExitBattle.
                            _state.SuppressThroughFrame = Time.frameCount + 1;
                            return false;
                        }
                        return true;
                    }
                    catch (Exception e)
                    {
                        // An error ends the wait and cancels the record, so Run stops right after
                        // it.
                        _state.Cancelled = true;
                        ManualBattleResults.Warn(e);
                        return false;
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(GlobalSettingsHandler), "OnStorageReady")]
    internal static class ManualBattleResultsSettings
    {
        /// <summary>
        /// The prefix edits the gameplay settings array before the original OnStorageReady runs;
        /// the postfix then binds to the finished handler.
        /// </summary>
        static void Prefix(ref SettingsInstance[] ___m_gameplaySettings)
        {
            try { ManualBattleResults.AddSetting(ref ___m_gameplaySettings); }
            catch (Exception e) { ManualBattleResults.Warn(e); }
        }

        static void Postfix(GlobalSettingsHandler __instance)
        {
            try { ManualBattleResults.Bind(__instance); }
            catch (Exception e) { ManualBattleResults.Warn(e); }
        }
    }

    [HarmonyPatch(typeof(GlobalSettingsHandler), "UnRegister")]
    internal static class ManualBattleResultsSettingsCleanup
    {
        static void Prefix(GlobalSettingsHandler __instance)
        {
            ManualBattleResults.Unbind(__instance);
        }
    }

    [HarmonyPatch(typeof(SettingsHandler), "OpenSettingsMenu",
        new Type[] { typeof(int), typeof(SettingsInstance[]) })]
    internal static class ManualBattleResultsSettingsVisibility
    {
        // __1 is the method's second argument, the settings array shown in the menu.
        static void Prefix(ref SettingsInstance[] __1, GameModeService ___m_gameModeService)
        {
            try { __1 = ManualBattleResults.VisibleSettings(__1, ___m_gameModeService); }
            catch (Exception e) { ManualBattleResults.Warn(e); }
        }
    }

    /// <summary>
    /// Keeps a settings row showing this option in sync by subscribing the button's UpdateUI(int)
    /// to OnValueChanged; OnDestroy removes the subscription.
    /// </summary>
    public sealed class ManualBattleResultsRow : MonoBehaviour
    {
        SettingsInstance _setting;
        Action<int> _update;

        internal void Bind(MenuSettingsButton button)
        {
            // Dropping the earlier subscription first keeps a rebound row from stacking handlers.
            OnDestroy();
            if (button == null || button.settingsInstance == null ||
                button.settingsInstance.m_settingsKey != ManualBattleResults.Key)
                return;
            var update = AccessTools.DeclaredMethod(typeof(MenuSettingsButton), "UpdateUI",
                new Type[] { typeof(int) });
            // The exception reaches the Init postfix, which logs it.
            if (update == null || update.IsStatic || update.ReturnType != typeof(void))
                throw new MissingMethodException("Native MenuSettingsButton.UpdateUI(int) is unavailable");
            _update = Delegate.CreateDelegate(typeof(Action<int>), button, update, true) as Action<int>;
            _setting = button.settingsInstance;
            _setting.OnValueChanged += _update;
        }

        void OnDestroy()
        {
            if (_setting != null && _update != null)
                _setting.OnValueChanged -= _update;
            _setting = null;
            _update = null;
        }
    }

    [HarmonyPatch(typeof(MenuSettingsButton), "Init", new Type[] { typeof(SettingsInstance) })]
    internal static class ManualBattleResultsRowBinding
    {
        static void Postfix(MenuSettingsButton __instance)
        {
            if (__instance == null || __instance.settingsInstance == null ||
                __instance.settingsInstance.m_settingsKey != ManualBattleResults.Key)
                return;
            try
            {
                // An existing component is reused, so repeated Init calls rebind one row instead
                // of adding another.
                ManualBattleResultsRow row =
                    __instance.GetComponent<ManualBattleResultsRow>();
                if (row == null)
                    row = __instance.gameObject.AddComponent<ManualBattleResultsRow>();
                row.Bind(__instance);
            }
            catch (Exception e) { ManualBattleResults.Warn(e); }
        }
    }

    [HarmonyPatch(typeof(Localizer), "GetSinglePhrase",
        new Type[] {
            typeof(Dictionary<string, string>), typeof(Localizer.Language), typeof(string),
            typeof(string[]) })]
    internal static class ManualBattleResultsLanguage
    {
        // __1 is the language and __2 the key; returning false skips the game's lookup for the
        // four keys owned here.
        static bool Prefix(Localizer.Language __1, string __2, ref string __result)
        {
            string text;
            if (!ManualBattleResults.Text(__2, __1, out text))
                return true;
            __result = text;
            return false;
        }
    }

    [HarmonyPatch(typeof(BaseGameMode), "DelayedCheckMatchOver")]
    internal static class ManualBattleResultsDelay
    {
        static void Postfix(BaseGameMode __instance,
            ref IEnumerator __result)
        {
            // Each DelayedCheckMatchOver call hands back its coroutine, which Wrap may replace
            // with Run.
            try { __result = ManualBattleResults.Wrap(__instance, __result); }
            catch (Exception e) { ManualBattleResults.Warn(e); }
        }
    }

    [HarmonyPatch(typeof(BaseGameMode), "UpdateForEnterExitBattle")]
    internal static class ManualBattleResultsExitInput
    {
        static bool Prefix(BaseGameMode __instance)
        {
            // On error the game's method still runs.
            try { return !ManualBattleResults.BlockDefaultExit(__instance); }
            catch (Exception e) { ManualBattleResults.Warn(e); return true; }
        }
    }

    [HarmonyPatch]
    internal static class ManualBattleResultsCleanup
    {
        /// <summary>
        /// Battle entry and exit, a new scene and Destroy each cancel any pending result for the
        /// mode before the game's method runs.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(typeof(BaseGameMode), "OnEnterBattleState");
            yield return AccessTools.DeclaredMethod(typeof(BaseGameMode), "OnExitBattleState");
            yield return AccessTools.DeclaredMethod(typeof(BaseGameMode), "OnEnterNewScene");
            yield return AccessTools.DeclaredMethod(typeof(BaseGameMode), "Destroy");
        }

        static void Prefix(BaseGameMode __instance)
        {
            ManualBattleResults.Cancel(__instance);
        }
    }
}
