/*
 * Harmony patches for Totally Accurate Battle Simulator's scene settings and unit editor. A
 * transpiler swaps two whole-scene searches in SceneSettings for SafeSceneSettingsSearch calls. A
 * prefix gives blueprints with no prop data an empty prop array. The unit editor patches share one
 * UnitEditorBaseState component on the manager's GameObject. Awake snapshots the serialized bases,
 * then Start and LoadUnit restore their order and add any missing model before the original code
 * runs. Other prefixes destroy old base buttons and bind content grids to their owning manager,
 * and logging happens only when CrashGuardPlugin.Log is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace AlroTec
{
    // Routes the whole-scene searches for map settings and inspector panels in SceneSettings
    // through SafeSceneSettingsSearch.
    [HarmonyPatch]
    public static class SceneSettingsSearchCrashFix
    {
        /// <summary>
        /// Both yielded methods get the same transpiler, which uses __originalMethod to tell them
        /// apart when checking its replacement counts.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(typeof(SceneSettings), "Start");
            yield return AccessTools.DeclaredMethod(typeof(SceneSettings), "LoadDefaultWinConditions");
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions,
            System.Reflection.MethodBase __originalMethod)
        {
            // The stream is put into a list so operands can be rewritten in place and the counts
            // checked before anything is returned.
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            var mapSearch = AccessTools.Method(typeof(SafeSceneSettingsSearch), "FindMapSettings");
            var inspectorSearch = AccessTools.Method(typeof(SafeSceneSettingsSearch), "FindInspectors");
            int mapReplacements = 0, inspectorReplacements = 0;

            foreach (var instruction in list)
            {
                var operand = instruction.operand as System.Reflection.MethodInfo;
                // Only parameterless generic methods declared on UnityEngine.Object qualify, so
                // the non-generic and Type-taking overloads and other classes' methods pass
                // through untouched.
                if (operand == null || operand.DeclaringType != typeof(UnityEngine.Object) || !operand.IsGenericMethod || operand.GetParameters().Length != 0)
                    continue;

                Type searchedType = operand.GetGenericArguments()[0];
                if (operand.Name == "FindObjectOfType" && searchedType == typeof(MapSettingsComponent))
                {
                    // The call opcode is kept, so the replacement is called with no arguments and
                    // its return value sits where the original search result did.
                    instruction.operand = mapSearch;
                    mapReplacements++;
                }
                else if (operand.Name == "FindObjectsOfType" && searchedType == typeof(Landfall.TABS.UI.WinConditions.InspectorPanel))
                {
                    instruction.operand = inspectorSearch;
                    inspectorReplacements++;
                }
            }

            // Start must contain exactly one map search and no inspector search, and
            // LoadDefaultWinConditions one of each. Any other count throws during patching rather
            // than returning a partly rewritten method.
            int expectedInspectors = __originalMethod.Name == "LoadDefaultWinConditions" ? 1 : 0;
            if (mapReplacements != 1 || inspectorReplacements != expectedInspectors)
                throw new InvalidOperationException("SceneSettingsSearchFix unexpected layout in " + __originalMethod + ": map=" + mapReplacements + ", inspectors=" + inspectorReplacements);
            if (CrashGuardPlugin.Log != null)
                CrashGuardPlugin.Log.LogInfo("(SceneSettingsSearchFix) Replaced map=" + mapReplacements + ", inspectors=" + inspectorReplacements + " global searches in SceneSettings." + __originalMethod.Name + ".");
            return list;
        }
    }

    // Returns an empty prop array when a blueprint has neither primary props nor prop database ids.
    [HarmonyPatch(typeof(UnitBlueprint), "get_m_props")]
    public static class UnitBlueprintEmptyPropsFix
    {
        /// <summary>
        /// If either field is non-null the original getter runs. Only when both are null is the
        /// getter skipped and a zero-length array returned.
        /// </summary>
        private static bool Prefix(GameObject[] ___m_props_primary, DatabaseID[] ___m_propDatabaseIds, ref GameObject[] __result)
        {
            if (___m_props_primary != null || ___m_propDatabaseIds != null)
                return true;
            __result = new GameObject[0];
            return false;
        }
    }

    // Captures the serialized unit bases on Awake and restores their order on Start and before LoadUnit.
    [HarmonyPatch(typeof(UnitEditorManager), "Awake")]
    public static class UnitEditorBaseCaptureFix
    {
        /// <summary>
        /// First priority takes the snapshot before lower-priority Awake prefixes run, which could
        /// otherwise change UnitBases first.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(UnitEditorManager __instance)
        {
            UnitEditorBaseState.For(__instance).Capture(__instance);
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), "Start")]
    public static class UnitEditorBaseStartFix
    {
        private static void Prefix(UnitEditorManager __instance)
        {
            // On Start the catalog is only reordered; no blueprint is loaded and the base buttons
            // are not rebuilt.
            UnitEditorBaseState.For(__instance).Prepare(__instance, null, false);
        }
    }

    [HarmonyPatch(typeof(UnitEditorManager), "LoadUnit")]
    public static class UnitEditorBaseLoadFix
    {
        /// <summary>
        /// A null blueprint or one without a UnitBase skips the original LoadUnit and shows the
        /// validation popup instead. Otherwise the model's slot is ensured and the buttons rebuilt
        /// before loading.
        /// </summary>
        private static bool Prefix(UnitEditorManager __instance, UnitBlueprint blueprint)
        {
            if (blueprint == null || blueprint.UnitBase == null)
            {
                if (CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogWarning("(Editor bases) Cannot load unresolved saved model; current edit retained.");
                ModalPanel panel = ServiceLocator.GetService<ModalPanel>();
                if (panel != null) panel.PopUp("CUSTOM_CONTENT_VALIDATION_FAILED_UNIT_ADDITIONAL_INFO", new string[0]);
                return false;
            }
            UnitEditorBaseState.For(__instance).Prepare(__instance, blueprint, true);
            return true;
        }
    }

    // Removes the previous base buttons before new ones are spawned.
    [HarmonyPatch(typeof(UnitEditorUnitBaseGrid), "SpawnUnitBaseButtons")]
    public static class UnitEditorBaseButtonsFix
    {
        /// <summary>
        /// Each button is hidden at once because Destroy only removes the object at the end of the
        /// frame.
        /// </summary>
        private static void Prefix(List<UnitEditorUnitBaseButton> ___baseButtons)
        {
            foreach (UnitEditorUnitBaseButton button in ___baseButtons)
                if (button != null) { button.gameObject.SetActive(false); UnityEngine.Object.Destroy(button.gameObject); }
        }
    }

    /// <summary>
    /// One instance per manager, created on demand by For and holding state that the Awake, Start
    /// and LoadUnit prefixes share.
    /// </summary>
    public sealed class UnitEditorBaseState : MonoBehaviour
    {
        /// <summary>
        /// Snapshot of the serialized bases, null until Capture runs and never replaced after that.
        /// </summary>
        private UnitEditorManager.UnitBaseWrapper[] _defaults;
        /// <summary>
        /// Blueprint clones made in Prepare for unmatched models, destroyed with this component.
        /// </summary>
        private readonly List<UnitBlueprint> _owned = new List<UnitBlueprint>();
        /// <summary>
        /// Counts Trace calls so each instance logs at most eight messages.
        /// </summary>
        private int _diagnostics;

        internal static UnitEditorBaseState For(UnitEditorManager manager)
        {
            UnitEditorBaseState state = manager.GetComponent<UnitEditorBaseState>();
            return state != null ? state : manager.gameObject.AddComponent<UnitEditorBaseState>();
        }

        internal void Capture(UnitEditorManager manager)
        {
            // Capture runs only once per component, so later calls keep the first snapshot.
            if (_defaults != null) return;
            List<UnitEditorManager.UnitBaseWrapper> serialized = new List<UnitEditorManager.UnitBaseWrapper>();
            // Wrappers are copied into new objects, and null wrappers or wrappers without a
            // blueprint are skipped, so [A, null, C] is stored as [A, C].
            if (manager.UnitBases != null) foreach (var wrapper in manager.UnitBases)
                if (wrapper != null && wrapper.UnitBaseBlueprint != null) serialized.Add(new UnitEditorManager.UnitBaseWrapper
                {
                    UnitBaseBlueprint = wrapper.UnitBaseBlueprint,
                    BaseDisplayName = wrapper.BaseDisplayName,
                    BaseIcon = wrapper.BaseIcon,
                    UnitBaseRestriction = wrapper.UnitBaseRestriction
                });
            _defaults = serialized.ToArray();
            Trace("captured serialized defaults=" + _defaults.Length + " first=" + (_defaults.Length == 0 ? "none" : _defaults[0].BaseDisplayName));
        }

        internal void Prepare(UnitEditorManager manager, UnitBlueprint loaded, bool rebuild)
        {
            // Falls back to capturing now if no snapshot exists yet.
            if (_defaults == null) Capture(manager);
            var bases = manager.UnitBases ?? new UnitEditorManager.UnitBaseWrapper[0];
            bool changed = false;
            // Order holds only if bases starts with every default, matched by blueprint and
            // display name at the same index. With defaults [A, B], [A, B, X] passes but [B, A]
            // fails.
            bool order = bases.Length >= _defaults.Length;
            for (int i = 0; order && i < _defaults.Length; i++)
                order = bases[i] != null && bases[i].UnitBaseBlueprint == _defaults[i].UnitBaseBlueprint && bases[i].BaseDisplayName == _defaults[i].BaseDisplayName;
            if (!order)
            {
                HashSet<UnitBlueprint> serialized = new HashSet<UnitBlueprint>();
                List<UnitEditorManager.UnitBaseWrapper> ordered = new List<UnitEditorManager.UnitBaseWrapper>(_defaults.Length + bases.Length);
                // The defaults come first, then every entry whose blueprint is not a default,
                // nulls included. Defaults [A, B] and bases [X, B, null] give [A, B, X, null].
                foreach (var wrapper in _defaults) { ordered.Add(wrapper); serialized.Add(wrapper.UnitBaseBlueprint); }
                foreach (var wrapper in bases) if (wrapper == null || !serialized.Contains(wrapper.UnitBaseBlueprint)) ordered.Add(wrapper);
                bases = ordered.ToArray();
                changed = true;
                Trace("restored serialized default order; catalog=" + bases.Length);
            }

            if (loaded != null)
            {
                GameObject target = loaded.UnitBase;
                int slot = -1;
                // A slot matches when its blueprint's UnitBase is the same GameObject as the
                // loaded model.
                for (int i = 0; i < bases.Length; i++)
                    if (bases[i] != null && bases[i].UnitBaseBlueprint != null && bases[i].UnitBaseBlueprint.UnitBase == target) { slot = i; break; }
                if (slot < 0)
                {
                    // The clone copies the first default blueprint, or the loaded one when there
                    // are no defaults. Weapons, props, child objects, custom rider and custom cost
                    // are then cleared so it carries only the model.
                    UnitBlueprint attachment = UnityEngine.Object.Instantiate<UnitBlueprint>(_defaults.Length > 0 ? _defaults[0].UnitBaseBlueprint : loaded);
                    _owned.Add(attachment);
                    attachment.UnitBase = target;
                    attachment.RightWeapon = null; attachment.LeftWeapon = null;
                    attachment.m_props = new GameObject[0]; attachment.m_propData = new PropItemData[0];
                    attachment.objectsToSpawnAsChildren = new GameObject[0];
                    attachment.SetNoCustomRider(); attachment.useCustomCost = false;
                    // The new entry is appended, so existing slot indices stay valid.
                    Array.Resize(ref bases, bases.Length + 1); slot = bases.Length - 1;
                    bases[slot] = new UnitEditorManager.UnitBaseWrapper
                    {
                        UnitBaseBlueprint = attachment, BaseDisplayName = target.name,
                        BaseIcon = _defaults.Length > 0 ? _defaults[0].BaseIcon : null,
                        UnitBaseRestriction = default(CharacterItem.UnitBaseRestrictions)
                    };
                    changed = true;
                    Trace("registered missing saved model=" + target.name + " slot=" + slot);
                }
                // bases[slot] is non-null here, since a matched slot was checked for null and a
                // new one was just filled.
                Trace("load saved model=" + target.name + " matched slot=" + slot + " label=" + bases[slot].BaseDisplayName + " catalog=" + bases.Length);
            }

            // The manager is written only on a reorder or an added slot. Buttons are rebuilt only
            // when rebuild is set, which is the LoadUnit path.
            if (!changed) return;
            manager.UnitBases = bases;
            if (rebuild && manager.UIManager != null) manager.UIManager.InitlizeUnitBaseButtons(bases);
        }

        private void Trace(string message)
        {
            // After eight messages further traces are dropped silently.
            if (_diagnostics >= 8) return;
            _diagnostics++;
            if (CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogInfo("(Editor bases) " + message);
        }

        private void OnDestroy()
        {
            // Only clones this component created are destroyed; catalog blueprints it did not make
            // are left alone.
            foreach (UnitBlueprint blueprint in _owned) if (blueprint != null) UnityEngine.Object.Destroy(blueprint);
            _owned.Clear();
        }
    }

    // Binds the content grid to the unit editor manager that owns it through the UI manager.
    [HarmonyPatch(typeof(UnitEditorContentGrid), "PopulateCells")]
    public static class UnitEditorContentBindingFix
    {
        /// <summary>
        /// Static, so the limit of eight log lines is shared by every content grid.
        /// </summary>
        private static int _diagnostics;
        private static void Prefix(UnitEditorContentGrid __instance, UnitEditorContentGrid.ContentType contentType,
            UIStateManager.InterfaceStateManager ___stateManager, ref UnitEditorManager ___m_unitEditorManager)
        {
            // The owner is taken from the state manager if it is a UnitEditorUIManager, otherwise
            // from the nearest one in the parents. It counts only if that UI manager's contentGrid
            // is this grid.
            UnitEditorUIManager ui = ___stateManager as UnitEditorUIManager;
            if (ui == null) ui = __instance.GetComponentInParent<UnitEditorUIManager>();
            UnitEditorManager owner = ui != null && ui.contentGrid == __instance ? ui.unitEditorManager : null;
            // With no owner the field is left as it is, and a warning is logged only when it is
            // also null.
            if (owner == null) { if (___m_unitEditorManager == null && _diagnostics++ < 8 && CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogWarning("(Editor binding) No owner manager for " + contentType + "; existing item initialization retained."); return; }
            if (___m_unitEditorManager == owner) return;
            bool wasMissing = ___m_unitEditorManager == null;
            // The ref parameter writes the private field before PopulateCells runs, so the cells
            // it creates see the bound manager.
            ___m_unitEditorManager = owner;
            if (_diagnostics++ < 8 && CrashGuardPlugin.Log != null)
                CrashGuardPlugin.Log.LogInfo("(Editor binding) " + contentType + " previous=" + (wasMissing ? "missing" : "different") + " bound to UI owner " + owner.GetInstanceID() + "; shared by ability, weapon and clothing cells.");
        }
    }
}
