// Stand-in of the node editor's scenes, built in code: the ability selector and the graph editor
// with the object names the editor code looks up, and the editor's board as screen text.
using System.Collections.Generic;
using System.Globalization;
using IDK.Node_Related_Scripts.connection_stuff;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace IDK
{
    /// <summary>
    /// Builds the ability selector and graph editor scenes in code, not from scene assets: Register
    /// maps each scene name to a builder and adds Board as a screen-text provider. Each builder
    /// first adds a tagged camera, an event system and the streamed scene manager. It then places
    /// named UI objects on a screen-sized overlay canvas, and the editor wires its Back and Test
    /// buttons to a NodeManager. The selector starts the manager's entry coroutine unless
    /// s_Entering is set, and then clears that flag. Board reports the selector's row icons and, in
    /// the editor, the board's zoom, offset, nodes and stored wires as text lines.
    /// </summary>
    internal static class EditorScenes
    {
        internal static void Register()
        {
            SceneManager.Builders["AbilityCreator"] = BuildEditor;
            SceneManager.Builders["Ability Selector"] = BuildSelector;
            ScreenText.Providers.Add(Board);
        }

        private static GameObject Ui(Transform parent, string name, Vector2 position, Vector2 size)
        {
            return NodeViews.Child(parent, name, position, size, new Vector2(0.5f, 0.5f));
        }

        private static Button ButtonUnder(Transform parent, string name, string label, Vector2 position)
        {
            GameObject go = Ui(parent, name, position, new Vector2(160f, 30f));
            go.AddComponent<Image>();
            Button b = go.AddComponent<Button>();
            Ui(go.transform, "Text", Vector2.zero, new Vector2(160f, 30f)).AddComponent<TextMeshProUGUI>().text = label;
            return b;
        }

        /// <summary>A screen-space canvas whose rect is the screen (its centre at the screen centre).</summary>
        private static Transform Canvas(string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            go.AddComponent<GraphicRaycaster>();
            RectTransform rect = (RectTransform)go.transform;
            rect.sizeDelta = new Vector2(Screen.width, Screen.height);
            rect.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
            return go.transform;
        }

        private static void Common()
        {
            var cam = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            cam.AddComponent<AudioListener>();
            new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule));
            StreamedSceneManager unused = StreamedSceneManager.Instance;
        }

        private static void BuildEditor(Scene scene)
        {
            Common();
            Transform canvas = Canvas("Canvas");
            GameObject board = Ui(canvas, "Board", Vector2.zero, new Vector2(Screen.width, Screen.height));
            board.AddComponent<Image>();
            Ui(board.transform, "nodesScaler", Vector2.zero, new Vector2(100f, 100f));
            GameObject menu = Ui(canvas, "NodeMenu", new Vector2(-800f, 300f), new Vector2(220f, 400f));
            Ui(menu.transform, "Tabs", Vector2.zero, new Vector2(200f, 200f));
            Ui(menu.transform, "Nodes", new Vector2(0f, -220f), new Vector2(200f, 200f));
            GameObject list = Ui(canvas, "ListItems", new Vector2(600f, 0f), new Vector2(300f, 600f));
            list.AddComponent<Image>();
            Ui(list.transform, "SearchBarListItems", new Vector2(0f, 280f), new Vector2(280f, 30f)).AddComponent<TMP_InputField>();
            GameObject scroll = Ui(list.transform, "Scroll", Vector2.zero, new Vector2(280f, 520f));
            ScrollRect rect = scroll.AddComponent<ScrollRect>();
            GameObject viewport = Ui(scroll.transform, "Viewport", Vector2.zero, new Vector2(280f, 520f));
            viewport.AddComponent<Image>();
            GameObject content = Ui(viewport.transform, "Content", Vector2.zero, new Vector2(280f, 520f));
            rect.viewport = (RectTransform)viewport.transform;
            rect.content = (RectTransform)content.transform;
            ButtonUnder(content.transform, "ContentButton", "", Vector2.zero).gameObject.SetActive(false);
            list.SetActive(false);
            GameObject managers = new GameObject("Managers");
            NodeManager manager = managers.AddComponent<NodeManager>();
            board.AddComponent<Node_Related_Scripts.NodeSceneMovement>().nodeman = manager;
            ButtonUnder(canvas, "Back", "Back", new Vector2(-860f, 500f)).onClick.AddListener(manager.DoOutAnimation);
            ButtonUnder(canvas, "Test", "Test", new Vector2(-680f, 500f)).onClick.AddListener(manager.TestUnit);
        }

        /// <summary>The selector's buttons, the ability row template and the menu of a picked ability; the scene manager fills them in.</summary>
        private static void BuildSelector(Scene scene)
        {
            Common();
            Transform canvas = Canvas("Canvas");
            ButtonUnder(canvas, "GoMainMenu", "Main menu", new Vector2(-860f, 500f));
            ButtonUnder(canvas, "New Ability", "New ability", new Vector2(-680f, 500f));
            ButtonUnder(canvas, "Guides", "Guides", new Vector2(-500f, 500f));
            ButtonUnder(canvas, "Unit's abilites", "Unit's abilities", new Vector2(-320f, 500f));
            ButtonUnder(canvas, "ScrollUP", "Up", new Vector2(0f, 400f));
            ButtonUnder(canvas, "ScrollDOWN", "Down", new Vector2(0f, -400f));
            GameObject abilities = Ui(canvas, "Abilites", Vector2.zero, new Vector2(400f, 700f));
            Button row = ButtonUnder(abilities.transform, "Ability", "", Vector2.zero);
            Ui(row.transform, "Icon", new Vector2(-100f, 0f), new Vector2(28f, 28f)).AddComponent<Image>();
            GameObject menu = Ui(canvas, "AbilityMenu", new Vector2(500f, 0f), new Vector2(300f, 200f));
            Ui(menu.transform, "Title", new Vector2(0f, 60f), new Vector2(280f, 30f)).AddComponent<TextMeshProUGUI>();
            ButtonUnder(menu.transform, "Edit", "Edit ability", Vector2.zero);
            ButtonUnder(menu.transform, "FuckingDeleteButton", "Delete", new Vector2(0f, -60f));
            StreamedSceneManager manager = StreamedSceneManager.Instance;
            // Loaded from elsewhere than the selector's own entry, the list is built here.
            if (!StreamedSceneManager.s_Entering) manager.StartCoroutine(manager.EnterNodeChangerEnumerator());
            StreamedSceneManager.s_Entering = false;
        }

        /// <summary>The selector's row icons; the editor's board as text: zoom and offset, each node with its board position, height, hidden field rows and selection, each wire.</summary>
        private static IEnumerable<string> Board()
        {
            if (SceneManager.GetActiveScene().name == "Ability Selector")
                foreach (Image icon in Object.FindObjectsOfType<Image>())
                    if (icon.name == "Icon" && icon.transform.parent.GetComponentInChildren<TMP_Text>() != null)
                        yield return "selector icon of '" + icon.transform.parent.GetComponentInChildren<TMP_Text>().text + "': " + (icon.sprite != null ? "set" : "none");
            if (SceneManager.GetActiveScene().name != "AbilityCreator") yield break;
            GameObject board = GameObject.Find("nodesScaler");
            if (board == null) yield break;
            CultureInfo c = CultureInfo.InvariantCulture;
            Transform t = board.transform;
            yield return string.Format(c, "editor board: zoom={0:0.###} offset=({1:0.#},{2:0.#})", t.localScale.x, t.localPosition.x, t.localPosition.y);
            foreach (Transform child in t)
            {
                Node node = child.GetComponent<Node>();
                if (node == null) continue;
                Vector2 p = ((RectTransform)child).anchoredPosition;
                RectTransform bg = child.Find("Background") as RectTransform;
                var hidden = new List<string>();
                foreach (NodeField row in NodeViews.Rows(node))
                    if (row.transform.localScale.y == 0f || (row.GetComponent<CanvasGroup>() != null && row.GetComponent<CanvasGroup>().alpha <= 0f)) hidden.Add(row.name);
                yield return string.Format(c, "  node '{0}' at ({1:0.#},{2:0.#}) height={3:0.#}{4}{5}", child.name, p.x, p.y, bg != null ? bg.rect.height * bg.localScale.y : 0f,
                    hidden.Count > 0 ? " hidden rows: " + string.Join(", ", hidden) : "", node.GetComponentInChildren<Outline>() != null ? " [selected]" : "");
                foreach (NodeConnector port in node.Connections.Values)
                    if (port != null && port.other != null && port.other.node != null && NodeManager.StoresLink(port.connectionType))
                        yield return "    wire " + port.connectionType + " -> '" + port.other.node.name + "'." + port.other.connectionType;
            }
        }
    }
}
