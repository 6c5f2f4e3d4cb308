/*
 * Keeps stock node blueprints in Main.nodeDatabase and adds prefixed copies beside them. Enhanced
 * registers the _V2 copy only when the stock field count equals the BaseFields entry, remembers
 * the original/enhanced pair and, except for CUSTOMFORCEUNIT, demotes the original to the Old tab.
 * ResolveSaved chooses a blueprint for a saved node from its key and value count: the stock one,
 * the enhanced one for a recognized earlier layout, or a legacy copy sized to the values.
 * MenuValues runs EnsureRegistered and builds the node menu, and Notice logs each message key at
 * most once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using IDK;
using Landfall.TABS;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AlroTec {
// Breaking-change-safe versioning: the original row keeps its exact base and schema.
// Enhanced nodes live under AACEX_<KEY>_V2. Unknown unversioned layouts are cloned
// into private append-only AACEX_LEGACY_<KEY>_F<count> IDs.
internal static class NodeVersions {
    internal const string Prefix = "AACEX_";
    internal const string LegacyPrefix = "AACEX_LEGACY_";
    /// <summary>
    /// The tab given to demoted originals; Promote both sets it and checks it so the recommended
    /// node is never filed there.
    /// </summary>
    internal const string OldTab = "Old";
    private const string OldLabel = "[Old] ";
    // Original field counts before any enhancement.
    private static readonly Dictionary<string, int> BaseFields = new Dictionary<string, int> {
        {"PLAYSLICE", 0}, {"PLAYSOUND", 3}, {"SPAWNPROJ", 3}, {"COLOR", 7}, {"COLORHSV", 7},
        {"TRANSFORMROT", 5}, {"ADDFORCE", 3}, {"ADDFORCEGLOBAL", 3}, {"ROTATETOUNIT", 1},
        {"GOTOUNIT", 2}, {"MAKEUNITATTACK", 2}, {"CUSTOMFORCEUNIT", 6},
        {"CUSTOMFORCERELATIVE", 8}, {"ONHITTRIGGER", 3}, {"FREAZE", 1}, {"DAMAGE_LIMITER", 4}
    };
    /// <summary>
    /// Links a stock blueprint to its _V2 copy; ResolveSaved and LegacyLayout rely on the pair
    /// existing.
    /// </summary>
    private sealed class Pair {
        internal NodeBlueprint Original;
        internal NodeBlueprint Enhanced;
    }
    private static readonly Dictionary<string, Pair> Pairs = new Dictionary<string, Pair>();
    /// <summary>
    /// Makes a nested EnsureRegistered call return at once; it is reset in finally even when a
    /// registrar throws.
    /// </summary>
    private static bool _registering;

    internal static string NewKey(string original) { return Prefix + original + "_V2"; }
    internal static bool IsEnhanced(SavedNode node, string original) {
        return node != null && node.blueprint != null && node.blueprint.key == NewKey(original);
    }
    internal static bool IsEnhanced(NodeBlueprint blueprint, string original) {
        return blueprint != null && blueprint.key == NewKey(original);
    }

    /// <summary>
    /// Builds a new blueprint with the same settings. The connection list, the field list and each
    /// dropDowns array are new copies, so editing them on the copy leaves the source's lists alone.
    /// </summary>
    private static NodeBlueprint Copy(NodeBlueprint source, string key) {
        NodeBlueprint copy = ScriptableObject.CreateInstance<NodeBlueprint>();
        copy.name = source.name;
        copy.Name = source.Name;
        copy.key = key;
        copy.tab = source.tab;
        copy.color = source.color;
        copy.type = source.type;
        copy.LongField = source.LongField;
        copy.nodeFunction = source.nodeFunction;
        copy.connections = source.connections == null ? new List<NodeBlueprint.ConnectionType>()
            : new List<NodeBlueprint.ConnectionType>(source.connections);
        copy.fields = new List<NodeBlueprint.Field>();
        if (source.fields != null) foreach (NodeBlueprint.Field field in source.fields) {
                NodeBlueprint.Field cloned = field;
                if (field.dropDowns != null) cloned.dropDowns = (string[])field.dropDowns.Clone();
                copy.fields.Add(cloned);
            }
        UnityEngine.Object.DontDestroyOnLoad(copy);
        return copy;
    }

    /// <summary>
    /// Returns null when the stock node is absent or its field count differs. For example,
    /// PLAYSOUND with 3 fields gets AACEX_PLAYSOUND_V2, but with 4 fields it is left alone. The
    /// cached copy is reused while the database holds the same stock object.
    /// </summary>
    internal static NodeBlueprint Enhanced(string original) {
        NodeBlueprint source;
        if (Main.nodeDatabase == null || !Main.nodeDatabase.TryGetValue(original, out source) || source == null) return null;
        Pair pair;
        if (Pairs.TryGetValue(original, out pair) && pair.Original == source) return pair.Enhanced;
        int expected;
        if (!BaseFields.TryGetValue(original, out expected) || source.fields == null || source.fields.Count != expected) {
            Notice("schema:" + original, "Original schema differs for " + original + "; left untouched, enhanced registration deferred.");
            return null;
        }
        string key = NewKey(original);
        // An existing _V2 key without a matching pair counts as a conflict and throws.
        if (Main.nodeDatabase.ContainsKey(key)) throw new InvalidOperationException("Independent node ID is already registered: " + key);
        NodeBlueprint enhanced = Copy(source, key);
        NodePresentation.Name(enhanced);
        Main.nodeDatabase.Add(key, enhanced);
        Pairs[original] = new Pair { Original = source, Enhanced = enhanced };
        // CUSTOMFORCEUNIT keeps its stock tab and name; MenuValues hides it instead.
        if (original != "CUSTOMFORCEUNIT") Promote(source, enhanced);
        Notice("pair:" + original, "Preserved " + original + " (" + expected + " fields); enhanced ID=" + key);
        return enhanced;
    }

    /// <summary>
    /// Does nothing unless both keys are registered.
    /// </summary>
    internal static void Promote(string original, string recommended, string recommendedTab = null) {
        Dictionary<string, NodeBlueprint> database = Main.nodeDatabase;
        NodeBlueprint previous, replacement;
        if (database != null && database.TryGetValue(original, out previous) && database.TryGetValue(recommended, out replacement))
            Promote(previous, replacement, recommendedTab);
    }

    internal static void EnsureRegistered() {
        if (_registering || Main.nodeDatabase == null) return;
        _registering = true;
        try {
            Ac10Migration.Register();
            DamageTriggerNodes.Register();
            IntegratedForce.IntegratedForceRuntime.RegisterNodes();
            ControlledDamageLimiter.Register();
            SliceStylesReg.TryRegister();
            SoundEditReg.TryRegister();
            ProjectileNodeReg.TryRegister();
            ColorEditing.Register();
            RotationEdit.Register();
            AddForceAimReg.TryRegister();
            AttackDirReg.TryRegister();
            ForceAimReg.TryRegister();
            RotateAimReg.TryRegister();
            GoToAimReg.TryRegister();
            OnHitTriggerFieldPatch.Extend(Main.nodeDatabase);

            UnitControlX.Register();
            OfficialUnitNodes.Register();
        } finally { _registering = false; }
    }

    /// <summary>
    /// Remembers the stock title and tab from before demotion, so repeated Promote calls neither
    /// stack the label nor lose the tab.
    /// </summary>
    private sealed class LegacyDisplay {
        internal NodeBlueprint Blueprint;
        internal NodeBlueprint Recommended;
        internal string Title;
        internal string Tab;
    }
    private static readonly Dictionary<string, LegacyDisplay> LegacyDisplays =
        new Dictionary<string, LegacyDisplay>();
    private static readonly HashSet<string> Notices = new HashSet<string>();

    private static void Promote(NodeBlueprint original, NodeBlueprint recommended, string recommendedTab = null) {
        if (original == null || recommended == null || original == recommended) return;
        LegacyDisplay display;
        if (!LegacyDisplays.TryGetValue(original.key, out display) || display.Blueprint != original) {
            string title = original.Name ?? original.name ?? original.key;
            // For example, "[Old] Play Sound" becomes "Play Sound", so the label is only ever
            // added once.
            if (title.StartsWith(OldLabel, StringComparison.Ordinal)) title = title.Substring(OldLabel.Length);
            display = new LegacyDisplay {
                Blueprint = original, Title = title,
                Tab = original.tab == OldTab ? recommended.tab : original.tab
            };
            LegacyDisplays[original.key] = display;
        }
        display.Recommended = recommended;
        recommended.tab = recommendedTab ?? display.Tab;
        original.tab = OldTab;
        original.Name = OldLabel + display.Title;
        original.name = original.Name;
    }

    /// <summary>
    /// Returns true only when three things hold: the value count matches a listed earlier layout,
    /// at least one value past baseCount fails X.IsBlank, and a checked field passes its test. For
    /// example, PLAYSOUND with 9 values needs values[3] to be blank or a number such as "0.5".
    /// </summary>
    private static bool KnownLayout(string key, string[] values, int baseCount) {
        int count = values.Length;
        bool known;
        switch (key) {
            case "PLAYSLICE": known = count == 18 || count == 21 || count == 22; break;
            case "PLAYSOUND": known = count == 8 || count == 9; break;
            case "SPAWNPROJ": known = count == 6 || count == 13 || count == 14; break;
            case "COLOR":
            case "COLORHSV": known = count == 10 || count == 11; break;
            case "TRANSFORMROT": known = count == 8 || count == 11 || count == 12; break;
            case "MAKEUNITATTACK": known = count == 4 || count == 5; break;
            case "ONHITTRIGGER": known = count == 4; break;
            // Other keys expect exactly two extra values; for example, ADDFORCE with 3 base fields
            // needs 5.
            default: known = count == baseCount + 2; break;
        }
        if (!known) return false;
        bool extra = false;
        for (int i = baseCount; !extra && i < count; i++)
            if (!X.IsBlank(values[i])) extra = true;
        // A tail with nothing filled in is not taken as an enhanced layout and goes to
        // LegacyLayout.
        if (!extra) return false;
        if (key == "PLAYSLICE") return Array.IndexOf(SliceX.Styles, X.Get(values, 0, "")) >= 0;
        if (key == "TRANSFORMROT") return Array.IndexOf(RotationEdit.Modes, X.Get(values, 5, "")) >= 0;
        if (key == "ONHITTRIGGER") return Array.IndexOf(OnHitTriggerFieldPatch.Choices, X.Get(values, 3, "")) >= 0;
        if (key == "DAMAGE_LIMITER") return Array.IndexOf(ControlledDamageLimiter.Operations, X.Get(values, 4, "")) >= 0;
        if (key == "FREAZE") return Array.IndexOf(UnitControlX.FreezeModes, X.Get(values, 1, "")) >= 0;
        if (key == "COLOR" || key == "COLORHSV")
            return X.IsBlank(values[8]) || Array.IndexOf(EffectObjectX.TimeModes, values[8]) >= 0;
        if (key == "MAKEUNITATTACK")
            return count == 4 || X.IsBlank(values[4]) || Array.IndexOf(AimX.Modes, values[4]) >= 0;
        if (key == "PLAYSOUND" || key == "SPAWNPROJ") {
            float number;
            return X.IsBlank(values[3]) || float.TryParse(values[3], NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }
        return X.IsBlank(values[baseCount]) || Array.IndexOf(AimX.Modes, values[baseCount]) >= 0;
    }

    /// <summary>
    /// The key encodes the stock key and the total count; for example, PLAYSOUND saved with 5
    /// values gets AACEX_LEGACY_PLAYSOUND_F5, and an existing one is reused. Fields are only
    /// appended: the _V2 copy supplies those it has at each index, and AlroTecPlugin.Text fields
    /// with 1-based labels fill the rest.
    /// </summary>
    private static NodeBlueprint LegacyLayout(string original, int count) {
        string key = LegacyPrefix + original + "_F" + count;
        NodeBlueprint legacy;
        if (Main.nodeDatabase.TryGetValue(key, out legacy)) return legacy;
        // The indexer needs the stock key registered, which ResolveSaved checks before each call.
        legacy = Copy(Main.nodeDatabase[original], key);
        Pair pair;
        Pairs.TryGetValue(original, out pair);
        while (legacy.fields.Count < count) {
            int index = legacy.fields.Count;
            if (pair != null && index < pair.Enhanced.fields.Count) {
                NodeBlueprint.Field field = pair.Enhanced.fields[index];
                if (field.dropDowns != null) field.dropDowns = (string[])field.dropDowns.Clone();
                legacy.fields.Add(field);
            } else {
                legacy.fields.Add(AlroTecPlugin.Text("Preserved legacy parameter " + (index + 1)));
            }
        }
        Main.nodeDatabase.Add(key, legacy);
        Notice("tail:" + key, "Preserved unversioned/blank extra fields for " + original + " (" + count + "); legacy execution retained.");
        return legacy;
    }

    /// <summary>
    /// A null or unregistered key gives null. A value count no longer than the stock field count
    /// keeps the stock blueprint. A longer one maps to the _V2 copy when KnownLayout recognizes it,
    /// or else to a legacy copy of exactly that length.
    /// </summary>
    internal static NodeBlueprint ResolveSaved(string key, string[] values) {
        if (string.IsNullOrEmpty(key)) return null;
        NodeBlueprint blueprint;
        if (key.StartsWith(LegacyPrefix, StringComparison.Ordinal)) {
            int marker = key.LastIndexOf("_F", StringComparison.Ordinal);
            // AACEX_LEGACY_PLAYSOUND_F5 yields original PLAYSOUND and count 5; a key that fails
            // any check falls through to an ordinary lookup.
            string original = marker > LegacyPrefix.Length ? key.Substring(LegacyPrefix.Length, marker - LegacyPrefix.Length) : "";
            int count;
            if (BaseFields.ContainsKey(original) && Main.nodeDatabase.TryGetValue(original, out blueprint) && blueprint != null
                && int.TryParse(key.Substring(marker + 2), out count) && count >= BaseFields[original] && count == values.Length)
                return LegacyLayout(original, count);
        }
        if (!Main.nodeDatabase.TryGetValue(key, out blueprint) || blueprint == null) {
            Notice("missing:" + key, "Missing provider node '" + key + "'; preserving a private placeholder and original fields.");
            return null;
        }
        int baseCount;
        // For example, COLOR saved with 7 values keeps the stock blueprint, while with 10 values
        // it is examined further; keys outside BaseFields always stay stock.
        if (!BaseFields.TryGetValue(key, out baseCount) || values.Length <= baseCount) return blueprint;
        Pair pair;
        // Needs the pair, so the _V2 copy must already be registered.
        if (Pairs.TryGetValue(key, out pair) && KnownLayout(key, values, baseCount)) {
            Notice("transition:" + key + ":" + values.Length, "Recognized earlier enhanced layout " + key + " (" + values.Length
                + ") -> " + pair.Enhanced.key + "; raw saved data untouched.");
            return pair.Enhanced;
        }
        return LegacyLayout(key, values.Length);
    }

    /// <summary>
    /// Results are keyed by blueprint key so duplicates collapse. Prefixed keys, CUSTOMFORCEUNIT
    /// and the two GET_DAMAGE keys are left out. A demoted original contributes its recommended
    /// node under that node's key, which lets a _V2 copy appear despite the prefix filter.
    /// </summary>
    internal static Dictionary<string, NodeBlueprint>.ValueCollection MenuValues(Dictionary<string, NodeBlueprint> database) {
        EnsureRegistered();
        Dictionary<string, NodeBlueprint> shown = new Dictionary<string, NodeBlueprint>();
        List<NodeBlueprint> old = new List<NodeBlueprint>();
        foreach (KeyValuePair<string, NodeBlueprint> entry in database) {
            if (entry.Key.StartsWith(Prefix, StringComparison.Ordinal) || entry.Key == "CUSTOMFORCEUNIT"
                || entry.Key == "GET_DAMAGE" || entry.Key == "GET_DAMAGE_VALUE") continue;
            LegacyDisplay display;
            if (LegacyDisplays.TryGetValue(entry.Key, out display) && display.Blueprint == entry.Value && display.Recommended != null) {
                shown[display.Recommended.key] = display.Recommended;
                old.Add(display.Blueprint);
            } else if (entry.Value != null) {
                if (entry.Value.tab == OldTab) old.Add(entry.Value);
                else shown[entry.Value.key] = entry.Value;
            }
        }
        // Old blueprints are added after the rest, overwriting any entry with the same key.
        foreach (NodeBlueprint blueprint in old) shown[blueprint.key] = blueprint;
        return shown.Values;
    }

    /// <summary>
    /// The key is recorded even when no log exists, so that message is never logged later.
    /// </summary>
    private static void Notice(string key, string message) {
        if (Notices.Add(key) && AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogInfo("(Node versions) " + message);
    }
}
}
