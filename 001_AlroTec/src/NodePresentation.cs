/*
 * Controls how this add-on's node blueprints appear in the editor: which blueprints belong to it,
 * what title each one shows, and which of a node's fields are shown for the current choices. Name
 * uses Owns as its gate. Owns and Key both recognise a key of the form AACEX_<id>_V2, and Key
 * strips that wrapping so a single table of bare ids serves both wrapped and bare keys. Visible
 * works only from a field view's key, field count and current field values.
 */
using UnityEngine;

using HarmonyLib;

using IDK;

using System;

using System.Collections.Generic;

using System.Linq;

using System.Text;

using TMPro;

using UnityEngine.UI;

namespace AlroTec

{
    /// <summary>Display names and editor field visibility for this add-on's nodes.</summary>
    internal static class NodePresentation
    {
        /// <summary>
        /// Maps bare node ids, as returned by Key, to editor titles. Ids not listed here keep the
        /// Name the blueprint already has, so adding an entry is all it takes to retitle a node.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            {"BEAM","Create beam"},{"BEAMCONTROL","Control beam"},
            {"BEAMOBJECTS","Get active beams"},{"BLOOMCONTROL","Control bloom"},
            {"SCREENDIM","Dim background"},{"PULSE","Animate visual pulse"},
            {"SCROLLTEX","Scroll texture"},{"ATTACKTUNE","Configure attacks"},
            {"TIMECONTROL","Control time"},{"TIMEEXEMPT","Exempt units from time stop"},
            {"LINEARMOTION","Control linear motion"},{"ANGULARMOTION","Control angular motion"},
            {"WATCHMARK","Watch area for marks"},{"MARKWATCHCONTROL","Control area watch"},
            {"IMPACTFRAME","Screen impact frame"},{"EVERYTHINGSILENTER","Control sound volume"},
            {"MOLDCAST","Capture object mold"},{"MOLDPOUR","Spawn from mold"},
            {"REPEATBREAK","End block"},{"UNITSINRANGE","For each unit in area"},
            {"PLAYSLICE","Play slash effect"},{"COLOR","Color object RGB"},
            {"COLORHSV","Color object HSV"},{"TRANSFORMROT","Rotate object"},
            {"CUSTOMFORCERELATIVE","Apply relative force"}
        };

        internal static bool Owns(NodeBlueprint blueprint)
        {
            // A MissingNodeBlueprint is excluded even when its key matches. Either test alone is
            // enough: a node function type compiled into this assembly, or a key that starts with
            // AACEX_ and ends with _V2, compared ordinally so culture never affects the match.
            return blueprint != null && !(blueprint is MissingNodeBlueprint) && (
                (blueprint.nodeFunction != null && blueprint.nodeFunction.Assembly == typeof(NodePresentation).Assembly) ||
                (!string.IsNullOrEmpty(blueprint.key) && blueprint.key.StartsWith("AACEX_", StringComparison.Ordinal) &&
                    blueprint.key.EndsWith("_V2", StringComparison.Ordinal)));
        }
        internal static string Key(NodeBlueprint blueprint)
        {
            var value = blueprint.key ?? "";
            // Example: AACEX_BEAM_V2 has length 13, so the substring starts at 6 and runs 13 - 6 -
            // 3 = 4 characters, giving BEAM. A key without both markers, or a null key read as
            // empty, is returned unchanged.
            return value.StartsWith("AACEX_", StringComparison.Ordinal) && value.EndsWith("_V2", StringComparison.Ordinal)
                ? value.Substring("AACEX_".Length, value.Length - "AACEX_".Length - 3)
                : value;
        }
        internal static void Name(NodeBlueprint blueprint)
        {
            if (!Owns(blueprint)) return;
            string value;
            // Falling back to the current Name keeps unlisted ids titled as before, while the
            // lowercase name is still synced to that title.
            if (!Names.TryGetValue(Key(blueprint), out value)) value = blueprint.Name;
            blueprint.Name = value;
            blueprint.name = value;
        }
        /// <summary>
        /// Collapses each run of whitespace and round brackets, ASCII or full-width, into a single
        /// space, drops separators before the first kept character, and removes trailing periods.
        /// Example: "Beam  (soft)" gives "Beam soft".
        /// </summary>
        private static string PlainTitle(string value)
        {
            var sb = new StringBuilder(); bool space = false;
            var raw = value ?? "";
            for (int i = 0; i < raw.Length; i++)
            {
                var c = raw[i];
                // A separator only marks a space as pending. The space is written just before the
                // next kept character, so runs never double.
                if (char.IsWhiteSpace(c) || c == '(' || c == ')' || c == '（' || c == '）') space = sb.Length > 0;
                else { if (space) { sb.Append(' '); space = false; } sb.Append(c); }
            }
            return sb.ToString().Trim().TrimEnd('.');
        }

        /// <summary>
        /// Returns whether a field should be shown, given the values of the view's other fields.
        /// Each case acts only when the view has the exact field count of its layout. Any other
        /// count, unknown key or unhandled index falls through to true, so a node whose field
        /// layout differs shows every field rather than hiding the wrong one.
        /// </summary>
        internal static bool Visible(NodeFieldView view, int index)
        {
            switch (view.Key)
            {
            case "CUSTOMFORCERELATIVE":
                // In the ten-field layout, fields 0 to 2 and field 7 show only when AimX.IsManual
                // accepts field 8, and field 9 shows only when it does not. All other fields
                // always show.
                if (view.Count == 10)
                {
                    if (index < 3 || index == 7) return AimX.IsManual(view.Read(8, "Manual (use the values)"));
                    if (index == 9) return !AimX.IsManual(view.Read(8, "Manual (use the values)"));
                }
                break;
            case "CUSTOMFORCEUNIT":
                if (view.Count == 8 && index == 7) return !AimX.IsManual(view.Read(6, "Manual (use the values)"));
                break;
            case "ADDFORCE": case "ADDFORCEGLOBAL":
                if (view.Count == 5 && index == 4) return !AimX.IsManual(view.Read(3, "Manual (use the values)"));
                break;
            case "TRIPUNIT":
                if (view.Count == 10)
                {
                    if (index == 3) return AimX.IsManual(view.Read(8, "Manual (use the values)"));
                    if (index == 9) return !AimX.IsManual(view.Read(8, "Manual (use the values)"));
                }
                break;
            case "ROTATETOUNIT":
                if (view.Count == 3 && index == 0)
                {
                    var mode = view.Read(1, "Manual (use the values)");
                    if (mode == "Camera direction" || mode == "Away from me") return false;
                }
                if (view.Count == 3 && index == 2) return !AimX.IsManual(view.Read(1, "Manual (use the values)"));
                break;
            case "GOTOUNIT":
                if (view.Count == 4 && index == 3) return !AimX.IsManual(view.Read(2, "Manual (use the values)"));
                break;
            case "TRANSFORMROT":
                if (view.Count == 11 || view.Count == 12)
                {
                    // Field 5 holds the mode. Face enemy shows fields 5 and 7 and every field from
                    // 8 on; any other mode shows only fields 0 to 7. Example: in a 12-field view
                    // with any other mode, field 10 is hidden.
                    var mode = view.Read(5, RotationEdit.Modes[0]);
                    if (mode == "Face enemy") return index == 5 || index == 7 || index >= 8;
                    return index < 8;
                }
                break;
            case "PLAYSLICE":
                if (view.Count == 21)
                {
                    // Fields 5 to 9 are hidden for every slash kind. The checks below give each
                    // kind chosen in field 0 its own extra fields, and fields not named here
                    // always show.
                    if (index >= 5 && index <= 9) return false;
                    var kind = view.Read(0, "Original Slice");
                    if (index == 1 || index == 16) return kind != "Straight slash";
                    if (index == 3) return kind == "Original Slice" || kind == "Fan slash" || kind == "Shard slash";
                    if (index == 12 || index == 13) return kind == "Shard slash";
                    if (index == 14) return kind == "Spiral slash";
                    if (index == 17) return kind == "Fan slash";
                    if (index == 18) return kind == "Original Slice";
                    if (index == 19 || index == 20) return kind == "Straight slash";
                }
                break;
            case "MOLDPOUR":
                if (view.Count == 8 && index >= 2 && index <= 6) return false;
                break;
            case "RUN_ABILITY":
                if (view.Count == 6 && index == 1) return false;
                break;
            case "SPACEWARPTRAIL":
                if (view.Count == 15 && index == 14) return false;
                break;
            case "UNITSINRANGE":
                if (view.Count == 9)
                {
                    if (index == 7) return view.Read(6, "Sphere") != "Sphere";
                    if (index == 8) return view.Read(6, "Sphere") == "Forward box";
                }
                break;
            case "BEAM":
                if (view.Count == 44)
                {
                    var effect = view.Read(6, "Soft energy (editable color)");
                    // Both hue-flow effects hide field 19 and show fields 37 to 41 instead. Field
                    // 20 also needs field 19 set to something other than the uniform option.
                    var colorFlow = effect == "Continuous hue flow" || effect == "Continuous hue streaks";
                    if (index == 19) return !colorFlow;
                    if (index == 20) return !colorFlow && view.Read(19, "Uniform (same all around)") != "Uniform (same all around)";
                    if (index == 35 || index == 36) return view.Read(34, "Flare near origin") == "Flare near origin";
                    if (index >= 37 && index <= 41) return colorFlow;
                }
                break;
            case "BEAMCONTROL":
                if (view.Count == 7)
                {
                    var action = view.Read(2, "Tune parameter");
                    if (index == 3 || index == 6) return action == "Tune parameter";
                    if (index == 4) return action == "Tune parameter" || action == "Restart lifetime";
                    if (index == 5) return action == "Tune parameter" || action == "Fade out and stop";
                }
                break;
            case "PULSE":
                if (view.Count == 12)
                {
                    // The stop action leaves only field 0 and the action field 10, so the scale
                    // check for field 9 is reached only while starting or updating.
                    if (view.Read(10, "Start or update") == "Stop and restore") return index == 0 || index == 10;
                    if (index == 9) return PulseX.HasScale(view.Read(1, "Scale + brightness"));
                }
                break;
            case "SCREENFLASH":
                // Field 8 shows only when field 7 is above 1. For example, a value of 2 shows it,
                // while 1 or less hides it.
                if (view.Count == 10 && index == 8) return view.Number(7, 1f) > 1f;
                break;
            case "IMPACTFRAME":
                if (view.Count == 13)
                {
                    if (index == 2 || index == 3) return view.Read(0, "Black and white") != "Inverted colors";
                    if (index >= 4 && index <= 6) return view.Read(0, "Black and white") == "Black and red";
                    if (index == 11) return view.Number(10, 1f) > 1f;
                }
                break;
            case "BACKGROUNDDEFOCUS":
                if (view.Count == 10 && index == 1) return view.Read(0, "Connected object") == "Manual distance";
                break;
            case "EVERYTHINGSILENTER":
                if (view.Count == 14)
                {
                    var mode = view.Read(0, "Quiet then restore"); var source = view.Read(8, "Connected or selected");
                    // Restore now leaves only fields 0 and 6. In other modes, fields 9 to 12
                    // follow the source choice in field 8, and Connected or selected shows both
                    // groups.
                    if (mode == "Restore now") return index == 0 || index == 6;
                    if (index == 3) return view.Read(2, "No") == "Yes";
                    if (index == 5) return mode == "Quiet then restore";
                    if (index == 9) return source == "Connected sources" || source == "Connected or selected";
                    if (index >= 10 && index <= 12) return source == "Selected sounds" || source == "Connected or selected";
                }
                break;
            case "TIMECONTROL":
                if (view.Count == 8)
                {
                    // Restoring hides fields 1, 4, 5 and 6. Outside restore, fields 5 and 6 also
                    // need the automatic-resume option in field 4.
                    var restore = view.Read(0, "Stop / slow time (multiply)") == "Restore previous time";
                    if (index == 1 || index == 4) return !restore;
                    if (index == 5 || index == 6) return !restore && view.Read(4, "Resume automatically after N seconds") == "Resume automatically after N seconds";
                }
                break;
            case "LINEARMOTION": case "ANGULARMOTION":
                if (view.Count == 17)
                {
                    // Field 15 is hidden before any other check, so it stays hidden even in Stop
                    // mode. Stop keeps only fields 0, 1, 2 and 14, and otherwise fields 2 and 16
                    // hide when field 1 is GameObject input.
                    if (index == 15) return false;
                    if (view.Read(0, "Start") == "Stop") return index == 0 || index == 1 || index == 2 || index == 14;
                    if (index == 2 || index == 16) return view.Read(1, "Self") != "GameObject input";
                }
                break;
            case "SCROLLTEX":
                if (view.Count == 10 && view.Read(8, "Start or update") == "Stop flow") return index == 0 || index == 8;
                break;
            }
            return true;
        }

    }
}
