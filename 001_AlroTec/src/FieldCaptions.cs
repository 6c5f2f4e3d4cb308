/*
 * Adds a title to the dropdowns and resource buttons on spawned node fields. Bind runs once per
 * spawned node whose blueprint NodePresentation.Owns. For each dropdown field it stores a Caption,
 * keyed weakly by the dropdown, and sets up the caption text so that Refresh can write the field
 * title in small type above the selected option. Fields with a non-default fieldType that are not
 * dropdowns get a NodeResourceCaption overlay instead. When a list opens,
 * DisableInvalidDestinations greys out options that need a unit. For the five-field
 * AddGlobalForceNode, the placeholders of the first three fields follow the aim dropdown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace AlroTec
{
    internal static class FieldCaptions
    {
        internal sealed class Caption
        {
            internal string Title;
            internal bool RequiresUnit;
        }

        /// <summary>
        /// The weak table drops an entry once its dropdown is collected. Refresh and
        /// DisableInvalidDestinations do nothing for dropdowns that have no entry here.
        /// </summary>
        private static readonly ConditionalWeakTable<TMP_Dropdown, Caption> Titles =
            new ConditionalWeakTable<TMP_Dropdown, Caption>();

        /// <summary>
        /// Entry i is the aimed title for blueprint field i, for i from 0 to 2.
        /// </summary>
        private static readonly string[] AimedForceTitles = new string[]
        {
            "Forward force / aimed forward",
            "Up force / world up",
            "Side force / aimed side"
        };

        internal static void Bind(NodeBlueprint blueprint, Node node)
        {
            // Any missing piece, or a blueprint that NodePresentation does not own, makes this a
            // silent no-op.
            if (blueprint == null || node == null || blueprint.fields == null || !NodePresentation.Owns(blueprint)) return;
            Transform fields = node.transform.Find("Fields");
            if (fields == null) return;
            for (int index = 0; index < blueprint.fields.Count; index++)
            {
                NodeBlueprint.Field field = blueprint.fields[index];
                // Each field's transform is found by the field's name under the "Fields" child. A
                // field with no matching child is skipped.
                Transform fieldTransform = fields.Find(field.name);
                if (fieldTransform == null) continue;
                if (!field.isDropdown)
                {
                    // Only fields whose fieldType differs from the enum default get the overlay.
                    // Other fields that are not dropdowns are left untouched.
                    if (field.fieldType != default(NodeBlueprint.Field.FieldType))
                    {
                        Button button = fieldTransform.GetComponentInChildren<Button>(true);
                        TMP_Text raw = button == null ? null : button.GetComponentInChildren<TMP_Text>(true);
                        if (raw != null)
                        {
                            NodeResourceCaption resourceCaption = raw.GetComponent<NodeResourceCaption>();
                            // An existing component is reused, so binding again does not stack a
                            // second overlay.
                            if (resourceCaption == null) resourceCaption = raw.gameObject.AddComponent<NodeResourceCaption>();
                            resourceCaption.Bind(raw, field.name);
                        }
                    }
                    continue;
                }
                TMP_Dropdown dropdown = fieldTransform.GetComponentInChildren<TMP_Dropdown>(true);
                if (dropdown == null || dropdown.captionText == null) continue;
                // On a rebind, GetOrCreateValue returns the existing Caption, so its title and
                // flag are overwritten in place.
                Caption caption = Titles.GetOrCreateValue(dropdown);
                caption.Title = field.name;
                // Only field index 2 of a GoToUnitNode is flagged as needing a unit destination.
                caption.RequiresUnit = blueprint.nodeFunction == typeof(GoToUnitNode) && index == 2;
                // Rich text must be on for the size tag. Autosizing, with a minimum of 10, fits
                // the two-line caption.
                dropdown.captionText.richText = true;
                dropdown.captionText.enableAutoSizing = true;
                dropdown.captionText.fontSizeMin = 10f;
                Refresh(dropdown);
                // The aim dropdown is field index 3, and only when the blueprint has exactly five
                // fields.
                if (blueprint.nodeFunction == typeof(AddGlobalForceNode) && index == 3 && blueprint.fields.Count == 5)
                    BindForceTitles(fields, blueprint, dropdown);
            }
        }

        internal static void Refresh(TMP_Dropdown dropdown)
        {
            Caption caption;
            if (dropdown == null || dropdown.captionText == null || !Titles.TryGetValue(dropdown, out caption)) return;
            if (dropdown.options == null || dropdown.options.Count == 0) return;
            // The clamp keeps the index in range. For example, a value of 5 with 3 options shows
            // option 2.
            int index = Mathf.Clamp(dropdown.value, 0, dropdown.options.Count - 1);
            string selected = dropdown.options[index].text ?? "";
            // Example: title "Target", option "Away from me", unit required gives
            // "<size=65%>Target</size>\nAway from me · Needs a unit destination".
            dropdown.captionText.text = "<size=65%>" + Escape(caption.Title) + "</size>\n" + Escape(selected) +
                (Unsupported(caption, selected) ? " · Needs a unit destination" : "");
        }

        private static void BindForceTitles(Transform fields, NodeBlueprint bp, TMP_Dropdown aim)
        {
            // labels[i] holds the TMP_Text placeholders of every input field under blueprint field
            // i.
            TMP_Text[][] labels = new TMP_Text[3][];
            for (int i = 0; i < labels.Length; i++)
            {
                Transform field = fields.Find(bp.fields[i].name);
                List<TMP_Text> found = new List<TMP_Text>();
                if (field != null) foreach (TMP_InputField input in field.GetComponentsInChildren<TMP_InputField>(true))
                    { TMP_Text t = input.placeholder as TMP_Text; if (t != null) found.Add(t); }
                labels[i] = found.ToArray();
            }
            UnityAction<int> update = value =>
            {
                if (aim == null || aim.options == null || value < 0 || value >= aim.options.Count) return;
                bool manual = AimX.IsManual(aim.options[value].text);
                // A label is rewritten only while it shows the field's name or its aimed title, so
                // any other text stays. A manual aim shows the field names; any other aim shows
                // the aimed titles.
                for (int i = 0; i < labels.Length; i++) foreach (TMP_Text label in labels[i])
                    if (label != null && (label.text == bp.fields[i].name || label.text == AimedForceTitles[i]))
                        label.text = manual ? bp.fields[i].name : AimedForceTitles[i];
            };
            aim.onValueChanged.AddListener(update);
            // Runs once right away, so the labels match the aim already selected.
            update(aim.value);
        }

        private static bool Unsupported(Caption caption, string option)
        {
            // Only these two option texts are rejected, and only for a caption that requires a
            // unit.
            return caption.RequiresUnit && (option == "Camera direction" || option == "Away from me");
        }

        internal static void DisableInvalidDestinations(TMP_Dropdown dropdown)
        {
            Caption caption;
            if (dropdown == null || !Titles.TryGetValue(dropdown, out caption) || !caption.RequiresUnit) return;
            // The patch runs after Show, so the "Dropdown List" child exists when the list is
            // open.
            Transform list = dropdown.transform.Find("Dropdown List");
            if (list == null) return;
            int index = 0;
            // Inactive toggles are skipped. The running index pairs the active toggles, in order,
            // with options[index].
            foreach (Toggle toggle in list.GetComponentsInChildren<Toggle>(false))
            {
                // Stops once every option has been paired, whatever toggles remain.
                if (toggle == null || index >= dropdown.options.Count) break;
                if (!Unsupported(caption, dropdown.options[index++].text)) continue;
                toggle.interactable = false;
                TMP_Text label = toggle.GetComponentInChildren<TMP_Text>(true);
                if (label != null) label.text += " · Needs a unit destination";
            }
        }

        private static string Escape(string text)
        {
            // Angle brackets become full-width forms, so titles and option text cannot insert
            // rich-text tags now that rich text is on.
            return (text ?? "").Replace("<", "＜").Replace(">", "＞");
        }
    }
}
