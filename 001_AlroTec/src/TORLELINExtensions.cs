/*
 * Adds a Ctrl+S shortcut to the unit editor that saves the loaded unit through the editor's own
 * save screen, and keeps a cached registry of live units. A Harmony postfix on the editor
 * manager's Awake attaches UnitEditorQuickSave. Its Update detects the shortcut and commits any
 * focused text field, and a coroutine one frame later checks the save screen and calls SaveUnit.
 * While that call runs, the static request owner lets the AskOverwrite prefix skip the overwrite
 * prompt and confirm directly, and it sets a flag that tells the coroutine the request went
 * through. UnitCache is fed by patches on Unit Awake/Start and OnDestroy, and it is periodically
 * reconciled with a scene search.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GamepadUI.StateManager.Core;
using HarmonyLib;
using Landfall.Modding;
using Landfall.Network;
using Landfall.TABS;
using Landfall.TABS.AbilityComponent;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitEditor;
using Landfall.TABS.Weapon;
using Newtonsoft.Json;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using System.Xml.XPath;
using TFBGames;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;

namespace AlroTec
{
	public sealed class UnitEditorQuickSave : MonoBehaviour
	{
		/// <summary>
		/// Reuses an existing component on the manager, so repeated Awake calls do not stack
		/// components. Failures are only logged.
		/// </summary>
		internal static void Attach(UnitEditorManager manager)
		{
			if (manager == null) return;
			try
			{
				UnitEditorQuickSave quickSave = manager.GetComponent<UnitEditorQuickSave>();
				if (quickSave == null) quickSave = manager.gameObject.AddComponent<UnitEditorQuickSave>();
				quickSave._manager = manager;
			}
			catch (Exception e) { Warn("Cannot attach editor shortcut", e); }
		}
		/// <summary>
		/// Set only while SaveUnit runs in SaveAfterInput, so HandleOverwrite can tell a prompt
		/// raised by this shortcut from one the user opened. It is static because the Harmony
		/// prefix has no instance to reach.
		/// </summary>
		static UnitEditorQuickSave _requestOwner;

		/// <summary>
		/// True only when the editor is idle on its unit page: the app is focused, no unit is being
		/// tested, its scene is active and is not AbilityCreator, the UI parts exist, no modal
		/// popup is open, the saving popup is inactive and a spawned base exists. A reflected field
		/// that failed to resolve makes this false rather than throwing.
		/// </summary>
		bool EditorReady()
		{
			if (_manager == null || !_manager.isActiveAndEnabled || !Application.isFocused || UnitEditorManager.isTestingUnit) return false;
			Scene scene = _manager.gameObject.scene;
			if (!scene.IsValid() || !scene.isLoaded || scene != SceneManager.GetActiveScene() || scene.name == "AbilityCreator") return false;
			UnitEditorUIManager ui = _manager.UIManager;
			if (ui == null || !ui.isActiveAndEnabled || ui.UnitPage == null || !ui.UnitPage.IsActive || ui.UnitEditorSaveScreen == null || _manager.editorPopup == null) return false;
			if (Loaded == null || Spawned == null || Icon == null || Modal == null || SavingPage == null || Loader == null || Tabs == null) return false;
			ModalPanel modal = Modal.GetValue(_manager) as ModalPanel;
			UIComponentMainMenu saving = SavingPage.GetValue(_manager) as UIComponentMainMenu;
			UnityEngine.Object loader = Loader.GetValue(_manager) as UnityEngine.Object;
			GameObject[] spawned = Spawned.GetValue(_manager) as GameObject[];
			return modal != null && !modal.IsPopupOpen && saving != null && !saving.IsActive && loader != null && spawned != null && spawned.Length > 0 && spawned[0] != null;
		}

		void Update()
		{
			try
			{
				// While a save is in flight, the save counts as finished once the editor is ready
				// again; until then, new presses are ignored.
				if (_saving)
				{
					if (EditorReady()) { _saving = false; Notice("兵种保存流程已完成"); }
					return;
				}
				// Fires on the key-down frame of S with either Control key held. A save already
				// queued ignores further presses.
				if (_queued || !Input.GetKeyDown(KeyCode.S) || (!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl))) return;
				// This is a 0.30 s debounce on real time, which timeScale does not affect: a press
				// at 10.00 s blocks presses until 10.30 s, even while the game is paused.
				if (Time.realtimeSinceStartup - _lastShortcut < 0.30f || !EditorReady()) return;
				_lastShortcut = Time.realtimeSinceStartup;
				_queued = true;
				// Captures the loaded unit now, so the coroutine can abort if another unit has
				// been loaded by the time it runs.
				UnitBlueprint identity = Loaded.GetValue(_manager) as UnitBlueprint;
				// Ends text editing first, so a name typed but not submitted reaches the editor
				// before the save reads it.
				CommitSelectedInput();
				StartCoroutine(SaveAfterInput(identity));
			}
			catch (Exception e) { _queued = false; Report(e); }
		}

		/// <summary>
		/// Acts only on a selected object inside the editor UI or the name field. It tries the
		/// navigable wrapper first and returns if that was in text mode; otherwise it deactivates a
		/// focused TMP field and a focused legacy field.
		/// </summary>
		void CommitSelectedInput()
		{
			EventSystem current = EventSystem.current;
			GameObject selected = current == null ? null : current.currentSelectedGameObject;
			if (selected == null) return;
			Transform editor = _manager.UIManager.transform;
			if (!selected.transform.IsChildOf(editor) && (_manager.nameField == null || !selected.transform.IsChildOf(_manager.nameField.transform))) return;
			NavigableTMPTextInput navigable = selected.GetComponentInParent<NavigableTMPTextInput>();
			if (navigable != null && navigable.IsTextInputEnabled) { navigable.DisableTextInput(); return; }
			TMP_InputField text = selected.GetComponentInParent<TMP_InputField>();
			if (text != null && text.isFocused) text.DeactivateInputField(false);
			InputField legacy = selected.GetComponentInParent<InputField>();
			if (legacy != null && legacy.isFocused) legacy.DeactivateInputField();
		}

		IEnumerator SaveAfterInput(UnitBlueprint identity)
		{
			// Waits one frame so the deactivated input fields can push their values before the
			// save screen reads them.
			yield return null;
			try
			{
				if (!EditorReady() || identity != Loaded.GetValue(_manager)) yield break;
				UnitEditorUIManager ui = _manager.UIManager;
				UnitEditorSaveScreen saver = ui.UnitEditorSaveScreen;
				// Replays the save screen's entry steps (name, icon presence, legality), so
				// CanSave reflects the current unit without the user opening the tab.
				saver.OnEnterSaveScreen();
				saver.OnUnitNameChanged(ui.GetUnitName());
				saver.OnSetIcon((Icon.GetValue(_manager) as Texture2D) != null);
				saver.CheckSaveLegality();
				// A unit with no blueprint, entity or GUID, or one that fails the legality check,
				// is sent to the save tab for the user to complete instead of being saved.
				if (identity == null || identity.Entity == null || identity.Entity.GUID == default(DatabaseID) || !saver.CanSave)
				{
					OpenSaveTab(ui);
					Notice(identity == null ? "请先在原版保存页完成首次保存" : "请在保存页补齐名称、价格和图标");
					yield break;
				}
				// _submitted is set only by HandleOverwrite. If SaveUnit returns without reaching
				// the overwrite prompt, the user is told to finish in the normal window.
				_submitted = false;
				_saving = true;
				_requestOwner = this;
				try { _manager.SaveUnit(); }
				finally { if (_requestOwner == this) _requestOwner = null; }
				if (!_submitted) { _saving = false; Notice("请在原版窗口完成保存"); yield break; }
				Notice("正在保存兵种……");
			}
			catch (Exception e) { _saving = false; Report(e); }
			finally { _queued = false; }
		}

		/// <summary>
		/// Switches to the tab whose submenu is the save screen. It throws if that tab is disabled
		/// or missing, and the coroutine's catch reports the error.
		/// </summary>
		static void OpenSaveTab(UnitEditorUIManager ui)
		{
			TabbedUIPage[] tabs = Tabs.GetValue(ui.UnitPage) as TabbedUIPage[];
			if (tabs != null)
				for (int i = 0; i < tabs.Length; i++)
					if (tabs[i] != null && tabs[i].tabSubMenu == ui.UnitEditorSaveScreen)
					{
						if (tabs[i].toggleTab == null || !tabs[i].toggleTab.isActiveAndEnabled || !tabs[i].toggleTab.IsInteractable())
							throw new InvalidOperationException("Return to the main unit before opening its save tab");
						ui.UnitPage.SwitchTab(i); return;
					}
			throw new InvalidOperationException("Vanilla unit save tab is unavailable");
		}

		/// <summary>
		/// Called from the AskOverwrite prefix; returning true suppresses the original prompt. It
		/// acts only while this shortcut owns the request and the popup belongs to the same
		/// manager, then confirms the overwrite directly, passing false as the second argument.
		/// </summary>
		internal static bool HandleOverwrite(UnitEditorPopup popup, UnitBlueprint unit)
		{
			UnitEditorQuickSave owner = _requestOwner;
			if (owner == null || owner._manager == null || popup == null || popup != owner._manager.editorPopup) return false;
			if (unit == null || unit.Entity == null || UnitEditorManager.isTestingUnit) throw new InvalidOperationException("Unit save snapshot is unavailable");
			owner._submitted = true;
			owner._manager.OnCompleteSaveOverwrite(unit, false);
			return true;
		}

		/// <summary>
		/// Stops a pending coroutine and clears every flag, so a re-enabled editor starts clean.
		/// </summary>
		void OnDisable()
		{
			StopAllCoroutines();
			_queued = _saving = false;
			if (_requestOwner == this) _requestOwner = null;
		}

		void Notice(string text) { _message = text; _messageUntil = Time.realtimeSinceStartup + 4f; }
		/// <summary>
		/// The notice is shown every time, but log warnings are limited to one per 5 s.
		/// </summary>
		void Report(Exception error)
		{
			Notice("快捷保存遇到错误，请查看日志；不要连续重试");
			if (Time.realtimeSinceStartup < _nextWarning) return;
			_nextWarning = Time.realtimeSinceStartup + 5f;
			Warn("Shortcut deferred", error);
		}
		static void Warn(string message, Exception error) { if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(Unit quick save) " + message + ": " + error); }

		void OnGUI()
		{
			// Draws the current notice for 4 s after Notice was called. The style is built on the
			// first draw, inside OnGUI, where GUI.skin is available.
			if (string.IsNullOrEmpty(_message) || Time.realtimeSinceStartup > _messageUntil) return;
			if (_style == null) _style = new GUIStyle(GUI.skin.box) { fontSize = 18, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(12, 12, 8, 8), wordWrap = true };
			UiGUI.English.Box(new Rect(16f, Screen.height - 76, Mathf.Min(850f, Screen.width - 32f), 56f), _message, _style);
		}

		UnitEditorManager _manager;
		bool _queued, _saving, _submitted;
		float _lastShortcut = -10f, _nextWarning, _messageUntil;
		string _message;
		GUIStyle _style;
		/// <summary>
		/// Private editor fields read by name through reflection. A field whose name is not found
		/// stays null, and EditorReady treats that as not ready.
		/// </summary>
		static readonly FieldInfo Loaded = AccessTools.Field(typeof(UnitEditorManager), "loadedUnit");
		static readonly FieldInfo Spawned = AccessTools.Field(typeof(UnitEditorManager), "spawnedBase");
		static readonly FieldInfo Icon = AccessTools.Field(typeof(UnitEditorManager), "currentIcon");
		static readonly FieldInfo Modal = AccessTools.Field(typeof(UnitEditorManager), "modalPanel");
		static readonly FieldInfo SavingPage = AccessTools.Field(typeof(UnitEditorManager), "emptySavingPopup");
		static readonly FieldInfo Loader = AccessTools.Field(typeof(UnitEditorManager), "m_customContentLoader");
		static readonly FieldInfo Tabs = AccessTools.Field(typeof(GamepadUI.StateManager.Core.TabbedUIComponent), "TABS");

	}
	[HarmonyPatch(typeof(UnitEditorManager), "Awake")]
	static class UnitEditorQuickSaveBind
	{
		static void Postfix(UnitEditorManager __instance) { UnitEditorQuickSave.Attach(__instance); }
	}
	[HarmonyPatch(typeof(UnitEditorPopup), "AskOverwrite", new Type[] { typeof(UnitBlueprint), typeof(Action), typeof(Action) })]
	static class UnitEditorQuickSaveOverwrite
	{
		// A Harmony prefix that returns false skips the original, so the vanilla prompt is skipped
		// exactly when HandleOverwrite handled the call.
		static bool Prefix(UnitEditorPopup __instance, UnitBlueprint unit) { return !UnitEditorQuickSave.HandleOverwrite(__instance, unit); }
	}

	/// <summary>
	/// Keeps a set of live units and an array snapshot that is rebuilt only after the set changes.
	/// </summary>
	internal static class UnitCache
	{
		static UnitCache()
		{
			// A scene load forces the next All call to rescan. An unload also marks the snapshot
			// stale, since destroyed units can leave null entries.
			SceneManager.sceneLoaded += (Scene scene, LoadSceneMode mode) => { _correctAt = -1f; };
			SceneManager.sceneUnloaded += (Scene scene) => { _dirty = true; _correctAt = -1f; };
		}
		internal static void Add(Unit unit) { if (unit != null && Units.Add(unit)) _dirty = true; }
		internal static void Remove(Unit unit) { if (Units.Remove(unit)) _dirty = true; }

		internal static Unit[] All()
		{
			// At most once per 10 s of unscaled time, or right after a scene change, this adds
			// units found by a scene search and drops destroyed ones. That catches units the
			// patches missed.
			if (Time.unscaledTime >= _correctAt)
			{
				_correctAt = Time.unscaledTime + 10f;
				Unit[] sceneUnits = SafeSearch.FindObjectsOfType<Unit>();
				int i;
				for (i = 0; i < sceneUnits.Length; i++) Add(sceneUnits[i]);
				if (Units.RemoveWhere((Unit unit) => unit == null) > 0) _dirty = true;
			}
			// Every caller gets the same array until the set changes; a change allocates a new
			// array.
			if (_dirty) { _snapshot = new Unit[Units.Count]; Units.CopyTo(_snapshot); _dirty = false; }
			return _snapshot;
		}

		static readonly HashSet<Unit> Units = new HashSet<Unit>();
		static Unit[] _snapshot = new Unit[0];
		static bool _dirty = true;
		static float _correctAt = -1f;
	}

	[HarmonyPatch]
	internal static class UnitRegistryBirthPatch
	{
		/// <summary>
		/// Patches whichever of Awake and Start the Unit type declares itself, so an absent method
		/// is skipped instead of failing the patch.
		/// </summary>
		static IEnumerable<MethodBase> TargetMethods()
		{
			string[] names = new string[] { "Awake", "Start" };
			for (int i = 0; i < names.Length; i++)
			{
				MethodInfo method = AccessTools.DeclaredMethod(typeof(Unit), names[i]);
				if (method != null) yield return method;
			}
		}

		/// <summary>
		/// Both Awake and Start can add the same unit; the set ignores the duplicate.
		/// </summary>
		static void Postfix(Unit __instance) { UnitCache.Add(__instance); }
	}

	[HarmonyPatch(typeof(Unit), "OnDestroy")]
	internal static class UnitRegistryDeathPatch
	{
		/// <summary>
		/// Runs before OnDestroy, so the unit leaves the cache while it is still a live object.
		/// </summary>
		static void Prefix(Unit __instance) { UnitCache.Remove(__instance); }
	}
}
