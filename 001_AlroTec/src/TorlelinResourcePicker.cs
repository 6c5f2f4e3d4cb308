/*
 * Locates the editor's resource picker panel by scene and structure instead of by a global name
 * lookup, and hands it to NodeManager. A transpiler rewrites Awakeinternal so that itemsList is
 * filled by AcResourcePicker.FindPanel(manager) instead of GameObject.Find. Before each
 * ShowListItems call, a prefix checks that itemsList still belongs to the manager's scene and has
 * a usable template, searches again if not, and stores the panel and its button template into
 * itemsList and baseButton.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using IDK;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace AlroTec
{
    internal static class AcResourcePicker
    {
        private const string PanelName = "ListItems";

        internal static GameObject FindPanel(NodeManager manager)
        {
            if (manager == null) return null;
            // Tracks scene handles already scanned, so the manager's scene, the active scene and
            // the loaded-scene loop never scan the same scene twice.
            var visited = new HashSet<int>();
            var panel = FindPanel(manager.gameObject.scene, visited);
            if (panel != null) return panel;
            panel = FindPanel(SceneManager.GetActiveScene(), visited);
            if (panel != null) return panel;
            for (var i = 0; i < SceneManager.sceneCount; i++)
            {
                panel = FindPanel(SceneManager.GetSceneAt(i), visited);
                if (panel != null) return panel;
            }
            return null;
        }

        private static GameObject FindPanel(Scene scene, HashSet<int> visited)
        {
            if (!scene.IsValid() || !scene.isLoaded || !visited.Add(scene.handle)) return null;
            foreach (var root in scene.GetRootGameObjects())
            {
                if (root == null) continue;
                foreach (var transform in root.GetComponentsInChildren<Transform>(true))
                {
                    // The search includes inactive objects, and a transform named ListItems counts
                    // only if it has the expected children.
                    if (transform != null && transform.name == PanelName && Template(transform) != null)
                        return transform.gameObject;
                }
            }
            return null;
        }

        internal static GameObject Template(Transform panel)
        {
            if (panel == null) return null;
            var item = panel.Find("Scroll/Viewport/Content/ContentButton");
            var search = panel.Find("SearchBarListItems");
            // The panel is rejected unless the button, its TMP text and the search field's
            // TMP_InputField are all present.
            if (item == null || item.GetComponent<Button>() == null || item.GetComponentInChildren<TextMeshProUGUI>(true) == null ||
                search == null || search.GetComponent<TMP_InputField>() == null) return null;
            return item.gameObject;
        }
    }

    [HarmonyPatch]
    internal static class AcResourcePickerInitializationPatch
    {
        private static MethodBase TargetMethod()
        {
            return RuntimePerf.Iterator(AccessTools.Method(typeof(NodeManager), "Awakeinternal", System.Type.EmptyTypes));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var list = new List<CodeInstruction>(instructions);
            var find = AccessTools.Method(typeof(GameObject), "Find", new[] { typeof(string) });
            var finder = AccessTools.Method(typeof(AcResourcePicker), "FindPanel", new[] { typeof(NodeManager) });
            var field = AccessTools.Field(typeof(NodeManager), "itemsList");
            var hits = 0;
            for (var i = 1; i + 2 < list.Count; i++)
            {
                // Matches only the exact sequence that loads the string ListItems, calls
                // GameObject.Find on it and stores the result into itemsList.
                if (field == null || list[i].opcode != OpCodes.Ldstr || !object.Equals(list[i].operand, "ListItems") ||
                    !list[i + 1].Calls(find) || list[i + 2].opcode != OpCodes.Stfld ||
                    !object.Equals(list[i + 2].operand, field)) continue;
                // The object whose itemsList is being set is already on the stack. Dup copies it
                // as the NodeManager argument for FindPanel, and the original copy still feeds
                // stfld.
                list[i].opcode = OpCodes.Dup;
                list[i].operand = null;
                list[i + 1].operand = finder;
                hits++;
            }
            // Any match count other than one throws, so a changed method body makes the patch fail
            // instead of rewriting the wrong place or nothing.
            if (hits != 1) throw new System.InvalidOperationException("Unexpected AC resource panel initialization layout: " + hits);
            return list;
        }
    }

    [HarmonyPatch(typeof(NodeManager), "ShowListItems")]
    public static class NodeManagerListItemsFix
    {
        private static readonly System.Reflection.FieldInfo Panel = AccessTools.Field(typeof(NodeManager), "itemsList");
        private static readonly System.Reflection.FieldInfo BaseButton = AccessTools.Field(typeof(NodeManager), "baseButton");
        private static float _nextNotice;

        private static bool Prepare()
        {
            // Harmony skips this patch when either field is missing or not a GameObject, since the
            // prefix writes GameObjects into both.
            return Panel != null && BaseButton != null && Panel.FieldType == typeof(GameObject) && BaseButton.FieldType == typeof(GameObject);
        }

        private static bool Prefix(NodeManager __instance)
        {
            if (__instance == null) return false;
            var panel = Panel.GetValue(__instance) as GameObject;
            var scene = __instance.gameObject.scene;
            GameObject template = null;
            // An existing panel is reused only if it is in the manager's own scene and still
            // passes the template check.
            if (panel != null && panel.scene == scene) template = AcResourcePicker.Template(panel.transform);
            if (template == null)
            {
                panel = AcResourcePicker.FindPanel(__instance);
                if (panel != null) template = AcResourcePicker.Template(panel.transform);
            }
            if (template == null)
            {
                // The notice repeats at most every three real-time seconds, while the original
                // method is skipped every time no template is found.
                if (Time.realtimeSinceStartup >= _nextNotice)
                {
                    _nextNotice = Time.realtimeSinceStartup + 3f;
                    AbilitySaving.Notice("The resource picker is not ready. Open it again after the editor loads.");
                }
                return false;
            }
            Panel.SetValue(__instance, panel);
            BaseButton.SetValue(__instance, template);
            // The template is hidden before the original ShowListItems runs.
            if (template.activeSelf) template.SetActive(false);
            return true;
        }
    }
}
