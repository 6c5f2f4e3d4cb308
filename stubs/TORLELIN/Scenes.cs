// Stand-in of the node editor's scenes, built in code: the ability selector and the graph editor
// with the object names the editor code looks up.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace IDK
{
    internal static class EditorScenes
    {
        internal static void Register()
        {
            SceneManager.Builders["AbilityCreator"] = BuildEditor;
            SceneManager.Builders["Ability Selector"] = BuildSelector;
        }

        private static GameObject Ui(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        private static Button ButtonUnder(Transform parent, string name, string label)
        {
            GameObject go = Ui(parent, name);
            go.AddComponent<Image>();
            Button b = go.AddComponent<Button>();
            Ui(go.transform, "Text").AddComponent<TextMeshProUGUI>().text = label;
            return b;
        }

        private static Transform Canvas(string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.AddComponent<Canvas>();
            go.AddComponent<GraphicRaycaster>();
            return go.transform;
        }

        private static void BuildEditor(Scene scene)
        {
            var cam = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            Transform canvas = Canvas("Canvas");
            GameObject board = Ui(canvas, "Board");
            board.AddComponent<Image>();
            Ui(board.transform, "nodesScaler");
            GameObject list = Ui(canvas, "ListItems");
            Ui(list.transform, "SearchBarListItems").AddComponent<TMP_InputField>();
            GameObject scroll = Ui(list.transform, "Scroll");
            scroll.AddComponent<ScrollRect>();
            GameObject content = Ui(Ui(scroll.transform, "Viewport").transform, "Content");
            scroll.GetComponent<ScrollRect>().content = (RectTransform)content.transform;
            Button template = ButtonUnder(content.transform, "ContentButton", "");
            template.GetComponentInChildren<TextMeshProUGUI>().gameObject.AddComponent<Text>();
            template.gameObject.SetActive(false);
            list.SetActive(false);
            GameObject managers = new GameObject("Managers");
            NodeManager manager = managers.AddComponent<NodeManager>();
            managers.AddComponent<StreamedSceneManager>();
            board.AddComponent<Node_Related_Scripts.NodeSceneMovement>().nodeman = manager;
            ButtonUnder(canvas, "Back", "Back").onClick.AddListener(manager.DoOutAnimation);
            ButtonUnder(canvas, "Test", "Test").onClick.AddListener(manager.TestUnit);
        }

        private static void BuildSelector(Scene scene)
        {
            new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            Transform canvas = Canvas("Canvas");
            StreamedSceneManager manager = new GameObject("Managers").AddComponent<StreamedSceneManager>();
            ButtonUnder(canvas, "GoMainMenu", "Main menu").onClick.AddListener(() => SceneManager.LoadScene("MainMenu"));
            ButtonUnder(canvas, "New Ability", "New ability").onClick.AddListener(manager.EnterNewNodeScene);
            ButtonUnder(canvas, "Guides", "Guides");
            ButtonUnder(canvas, "Unit's abilites", "Unit's abilities");
            ButtonUnder(canvas, "ScrollUP", "Up");
            ButtonUnder(canvas, "ScrollDOWN", "Down");
            ButtonUnder(canvas, "FuckingDeleteButton", "Delete");
            GameObject abilities = Ui(canvas, "Abilites");
            for (int i = 0; i < Main.nodeScenes.Count; i++)
            {
                int index = i;
                NodeScene s = Main.nodeScenes[i];
                Button row = ButtonUnder(abilities.transform, "Ability", s != null ? s.sceneName : "");
                Ui(row.transform, "Icon").AddComponent<Image>();
                row.onClick.AddListener(() => manager.EnterNodeScene(index));
            }
        }
    }
}
