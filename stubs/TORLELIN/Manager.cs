// Stand-in of the node editor's board manager (node menu, selection, zoom, resource list, building a
// graph from the board, the test unit) and of the scene manager that moves between the ability
// selector and the graph editor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace IDK
{
    public class NodeManager : MonoBehaviour
    {
        public bool canScroll = true;
        public Vector3 scale = Vector3.one;
        public List<Node> nodes = new List<Node>();
        public bool CanMove { get; set; } = true;
        private GameObject m_ability;
        private GameObject itemsList;
        private GameObject baseButton;
        private float zoom = 1f;

        public GameObject Ability
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return m_ability; }
        }

        public Node[] SelectedNodes
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                var list = new List<Node>();
                foreach (Node n in FindObjectsOfType<Node>()) if (n.GetComponentInChildren<Outline>() != null) list.Add(n);
                return list.ToArray();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            StartCoroutine(Awakeinternal());
        }

        private IEnumerator Awakeinternal()
        {
            yield return null;
            baseButton = GameObject.Find("ContentButton");
            itemsList = GameObject.Find("ListItems");
            GenerateTabMenu();
        }

        /// <summary>Wheel zoom of the board, click selection, Delete and Ctrl+D on the selected nodes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            float wheel = Input.mouseScrollDelta.y;
            if (canScroll && wheel != 0f)
            {
                GameObject board = GameObject.Find("nodesScaler");
                Canvas canvas = FindObjectOfType<Canvas>();
                if (board != null && canvas != null && canvas.isActiveAndEnabled)
                {
                    zoom = Mathf.Clamp(zoom + wheel * 0.1f, 0.2f, 3f);
                    board.transform.localScale = Vector3.one * zoom;
                    scale = Vector3.one * zoom;
                }
            }
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (Input.GetMouseButtonDown(0)) Select(ctrl || Input.GetKey(KeyCode.LeftShift));
            if (Input.GetKeyDown(KeyCode.Delete))
                foreach (Node n in SelectedNodes) DestroyImmediate(n.gameObject);
            if (ctrl && Input.GetKeyDown(KeyCode.D))
                foreach (Node n in SelectedNodes) Duplicate(n);
        }

        /// <summary>A click on a node selects it (adding to the selection with Ctrl or Shift; a selected node keeps the selection for a group drag); a click on the board clears it.</summary>
        private void Select(bool add)
        {
            EventSystem events = EventSystem.current;
            if (events == null) return;
            var hits = new List<RaycastResult>();
            events.RaycastAll(new PointerEventData(events) { position = Input.mousePosition }, hits);
            Node hit = hits.Count > 0 && hits[0].gameObject != null ? hits[0].gameObject.GetComponentInParent<Node>() : null;
            if (hit == null && hits.Count > 0 && hits[0].gameObject != null && hits[0].gameObject.GetComponentInParent<Node_Related_Scripts.NodeSceneMovement>() == null) return;
            if (hit != null && !add && Array.IndexOf(SelectedNodes, hit) >= 0) return;
            if (!add) foreach (Node n in SelectedNodes) if (n != hit) n.RemoveOutline();
            if (hit != null) hit.AddOutline();
        }

        private void Duplicate(Node source)
        {
            Node copy = source.blueprint.Spawn();
            copy.transform.position = source.transform.position + new Vector3(40f, -40f, 0f);
            List<NodeField> from = NodeViews.Rows(source), to = NodeViews.Rows(copy);
            for (int i = 0; i < from.Count && i < to.Count; i++) to[i].Value = from[i].Value;
        }

        /// <summary>Builds a graph from the node views on the board: one SavedNode per view, links by the views' node ids.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NodeScene BuildNodeScene()
        {
            Node[] views = UnityEngine.Object.FindObjectsOfType<Node>();
            NodeScene scene = new GameObject("Built Node Scene").AddComponent<NodeScene>();
            var byId = new Dictionary<int, SavedNode>();
            var saved = new List<SavedNode>();
            foreach (Node view in views)
            {
                SavedNode node = new GameObject("Saved Node").AddComponent<SavedNode>();
                node.transform.SetParent(scene.transform, false);
                node.blueprint = view.blueprint;
                node.position = view.transform.position;
                node.corispondingNode = view;
                view.corispondingNode = node;
                foreach (NodeField f in NodeViews.Rows(view)) node.fields.Add(f.Value);
                byId[view.GetNodeInstanceID()] = node;
                saved.Add(node);
            }
            foreach (Node view in views)
                foreach (var port in view.Connections)
                {
                    Node far = port.Value != null && port.Value.other != null ? port.Value.other.node : null;
                    SavedNode from, to;
                    if (far == null || !StoresLink(port.Key) || !byId.TryGetValue(view.GetNodeInstanceID(), out from) || !byId.TryGetValue(far.GetNodeInstanceID(), out to)) continue;
                    from.connections.Add(new Node.Connection { connectionsType = port.Key, savedNode = to });
                }
            scene.everyNode = saved.ToArray();
            SavedNodeSceneStorer.SavedNodes.AddRange(saved);
            NodeScene current = StreamedSceneManager.currentscene;
            if (current != null) { scene.id = current.id; scene.sceneName = current.sceneName; scene.sceneDescription = current.sceneDescription; scene.sceneImage = current.sceneImage; }
            scene.zoom = zoom;
            Debug.Log("Built node scene with " + scene.everyNode.Length + " nodes");
            return scene;
        }

        /// <summary>A link is kept on the node whose port carries the run out, or takes a value in.</summary>
        internal static bool StoresLink(NodeBlueprint.ConnectionType t)
        {
            return NodeBlueprint.IsExecOutput(t) || !NodeBlueprint.IsExecInput(t) && !NodeBlueprint.IsOutput(t);
        }

        /// <summary>Builds the preview ability of the board: its template stays in the editor scene, its graph is listed with the abilities.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshAbility()
        {
            if (m_ability != null) Destroy(m_ability);
            NodeScene preview = BuildNodeScene();
            DontDestroyOnLoad(preview.gameObject);
            Main.nodeScenes.Add(preview);
            m_ability = Main.CreateAbility(preview, false);
            SceneManager.MoveGameObjectToScene(m_ability, gameObject.scene);
        }

        /// <summary>Opens the editor once its nodes are on the board.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoInAnimation() { CanMove = true; canScroll = true; }

        /// <summary>Closes the editor and goes back to the ability selector.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoOutAnimation()
        {
            CanMove = false;
            StreamedSceneManager.Instance.EnterNodeChanger();
        }

        /// <summary>Spawns a test unit in the editor with the preview ability.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TestUnit()
        {
            RefreshAbility();
            Debug.Log("Testing ability on a unit: " + (m_ability != null ? m_ability.name : "none"));
            SpawnTestUnits();
        }

        private readonly List<GameObject> m_TestUnits = new List<GameObject>();

        /// <summary>The test field: a red unit carrying the ability and a blue one facing it, in the editor scene; a new test replaces them.</summary>
        private void SpawnTestUnits()
        {
            foreach (GameObject old in m_TestUnits) if (old != null) Destroy(old);
            m_TestUnits.Clear();
            if (!GameStandIn.GameContent.Units.TryGetValue("Peasant", out Landfall.TABS.UnitBlueprint bp)) return;
            bp.Spawn(new Vector3(0f, 0f, -2f), Quaternion.identity, Landfall.TABS.Team.Red, out Landfall.TABS.Unit red);
            bp.Spawn(new Vector3(0f, 0f, 2f), Quaternion.LookRotation(Vector3.back), Landfall.TABS.Team.Blue, out Landfall.TABS.Unit blue);
            if (red != null) m_TestUnits.Add(red.gameObject);
            if (blue != null) m_TestUnits.Add(blue.gameObject);
            if (red != null && m_ability != null) Instantiate(m_ability, red.transform).SetActive(true);
        }

        /// <summary>Opens the searchable list panel with one button per item; a pick closes it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowListItems(string[] items, UnityAction<string> onPick, bool b)
        {
            if (itemsList == null || baseButton == null) return;
            itemsList.SetActive(true);
            Transform content = baseButton.transform.parent;
            foreach (Transform child in content) if (child.gameObject != baseButton) Destroy(child.gameObject);
            var rows = new List<GameObject>();
            foreach (string item in items)
            {
                string value = item;
                GameObject row = Instantiate(baseButton, content);
                row.name = item;
                row.SetActive(true);
                TMP_Text label = row.GetComponentInChildren<TMP_Text>(true);
                if (label != null) label.text = item;
                foreach (TMPro.TMP_Text shown in row.GetComponentsInChildren<TMPro.TMP_Text>(true)) shown.text = item;
                row.GetComponent<Button>().onClick.AddListener(() => { itemsList.SetActive(false); onPick(value); });
                rows.Add(row);
            }
            Transform search = itemsList.transform.Find("SearchBarListItems");
            TMP_InputField bar = search != null ? search.GetComponent<TMP_InputField>() : null;
            if (bar == null) return;
            bar.onValueChanged.RemoveAllListeners();
            bar.text = "";
            bar.onValueChanged.AddListener(text => { foreach (GameObject row in rows) if (row != null) row.SetActive(row.name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0); });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowSounds(UnityAction<string> unityAction)
        {
            ShowListItems(Main.sounds.ToArray(), unityAction, true);
        }

        /// <summary>The node menu: one button per blueprint tab; a tab lists its nodes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GenerateTabMenu()
        {
            Transform tabs = MenuPart("Tabs");
            if (tabs == null) return;
            foreach (Transform child in tabs) Destroy(child.gameObject);
            var seen = new List<string>();
            foreach (NodeBlueprint blueprint in Main.nodeDatabase.Values)
                if (blueprint != null && blueprint.tab != null && !seen.Contains(blueprint.tab)) seen.Add(blueprint.tab);
            seen.Sort(StringComparer.Ordinal);
            foreach (string tab in seen)
            {
                string name = tab;
                MenuButton(tabs, "Tab " + tab, tab).onClick.AddListener(() => ShowTab(name));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<NodeBlueprint> GetAllNodeblueprintsWithTAB(string tab)
        {
            var list = new List<NodeBlueprint>();
            foreach (NodeBlueprint blueprint in Main.nodeDatabase.Values) if (blueprint != null && blueprint.tab == tab) list.Add(blueprint);
            return list;
        }

        /// <summary>Lists a tab's nodes (button name = node key); a click puts that node on the board.</summary>
        private void ShowTab(string tab)
        {
            Transform list = MenuPart("Nodes");
            if (list == null) return;
            foreach (Transform child in list) Destroy(child.gameObject);
            foreach (NodeBlueprint blueprint in GetAllNodeblueprintsWithTAB(tab))
            {
                NodeBlueprint chosen = blueprint;
                MenuButton(list, blueprint.key, blueprint.Name).onClick.AddListener(() =>
                {
                    Node node = chosen.Spawn();
                    GameObject canvas = GameObject.Find("Canvas");
                    if (canvas != null) node.transform.position = canvas.transform.position;
                });
            }
        }

        private Transform MenuPart(string part)
        {
            foreach (GameObject root in gameObject.scene.GetRootGameObjects())
            {
                Transform found = root.transform.Find("NodeMenu/" + part);
                if (found != null) return found;
            }
            return null;
        }

        private static Button MenuButton(Transform parent, string name, string caption)
        {
            GameObject go = NodeViews.Child(parent, name, new Vector2(0f, -parent.childCount * 24f), new Vector2(200f, 22f), new Vector2(0.5f, 1f));
            go.AddComponent<Image>();
            NodeViews.Child(go.transform, "Text", Vector2.zero, new Vector2(200f, 22f), new Vector2(0.5f, 1f)).AddComponent<TextMeshProUGUI>().text = caption;
            return go.AddComponent<Button>();
        }
    }

    /// <summary>Moves between the ability selector and the graph editor; it lives across scene loads.</summary>
    public class StreamedSceneManager : MonoBehaviour
    {
        internal const string SelectorPath = "Assets/Scenes/Ability Selector.unity", EditorPath = "Assets/Scenes/AbilityCreator.unity";
        public static NodeScene currentscene { get; set; }
        private static StreamedSceneManager s_Instance;
        internal static bool s_Entering;
        private GameObject butto;

        /// <summary>The persistent manager that runs the scene coroutines.</summary>
        internal static StreamedSceneManager Instance
        {
            get
            {
                if (s_Instance != null) return s_Instance;
                var go = new GameObject("StreamedSceneManager");
                DontDestroyOnLoad(go);
                return s_Instance = go.AddComponent<StreamedSceneManager>();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterNodeScene(int nodesceneIndex)
        {
            if (nodesceneIndex < 0 || nodesceneIndex >= Main.nodeScenes.Count) return;
            currentscene = Main.nodeScenes[nodesceneIndex];
            OpenEditor();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterNewNodeScene()
        {
            currentscene = null;
            OpenEditor();
        }

        private static void OpenEditor()
        {
            TABSSceneManager.LoadScene(EditorPath);
            Instance.StartCoroutine(Instance.EnterNodeSceneEnumerator());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterNodeChanger()
        {
            s_Entering = true;
            TABSSceneManager.LoadScene(SelectorPath);
            Instance.StartCoroutine(Instance.EnterNodeChangerEnumerator());
        }

        /// <summary>Builds the ability selector once it is loaded: its buttons and one row per ability.</summary>
        public IEnumerator EnterNodeChangerEnumerator()
        {
            Scene scene = SceneManager.GetActiveScene();
            while (scene.name != "Ability Selector" || !scene.isLoaded) { yield return null; scene = SceneManager.GetActiveScene(); }
            var objects = new Dictionary<string, GameObject>();
            foreach (GameObject root in scene.GetRootGameObjects())
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true)) if (!objects.ContainsKey(t.name)) objects[t.name] = t.gameObject;
            GameObject template;
            if (!objects.TryGetValue("Ability", out template) || objects.ContainsKey("Built")) yield break;
            new GameObject("Built").transform.SetParent(template.transform.parent, false);
            Bind(objects, "GoMainMenu", TABSSceneManager.LoadMainMenu);
            Bind(objects, "New Ability", EnterNewNodeScene);
            Bind(objects, "Guides", EnterGuides);
            Bind(objects, "Unit's abilites", EnterUnitAbilites);
            objects.TryGetValue("FuckingDeleteButton", out butto);
            if (butto != null) butto.transform.parent.gameObject.SetActive(false);
            template.SetActive(false);
            foreach (NodeScene s in Main.nodeScenes.ToArray())
            {
                if (s == null) continue;
                NodeScene selected = s;
                GameObject row = Instantiate(template, template.transform.parent, false);
                row.name = s.id.ToString();
                row.GetComponentInChildren<TMP_Text>(true).text = s.sceneName;
                row.transform.Find("Icon").GetComponent<Image>().sprite = Main.GetSprite(s);
                row.GetComponent<Button>().onClick.AddListener(() => MoveMenu(selected));
                row.SetActive(true);
            }
            Debug.Log("Ability selector: " + Main.nodeScenes.Count + " abilities");
        }

        private static void Bind(Dictionary<string, GameObject> objects, string name, UnityAction action)
        {
            GameObject go;
            if (objects.TryGetValue(name, out go) && go.GetComponent<Button>() != null) go.GetComponent<Button>().onClick.AddListener(action);
        }

        /// <summary>Spawns a view for every node of the current scene once the editor is loaded, and links their connectors.</summary>
        public IEnumerator EnterNodeSceneEnumerator()
        {
            NodeScene scene = currentscene;
            NodeManager manager = null;
            while (manager == null)
            {
                yield return null;
                if (SceneManager.GetActiveScene().name == "AbilityCreator") manager = FindObjectOfType<NodeManager>();
            }
            var views = new Dictionary<SavedNode, Node>();
            if (scene != null)
                foreach (SavedNode saved in scene.everyNode)
                {
                    if (saved == null || saved.blueprint == null) continue;
                    Node view = saved.blueprint.Spawn();
                    view.corispondingNode = saved;
                    saved.corispondingNode = view;
                    view.transform.position = saved.position;
                    List<NodeField> rows = NodeViews.Rows(view);
                    for (int i = 0; i < rows.Count && i < saved.fields.Count; i++) rows[i].Value = saved.fields[i];
                    views[saved] = view;
                }
            foreach (var pair in views)
                foreach (Node.Connection c in pair.Key.connections)
                {
                    Node far;
                    if (c.savedNode == null || !views.TryGetValue(c.savedNode, out far)) continue;
                    NodeBlueprint.ConnectionType mine = c.connectionsType, theirs = mine ^ NodeBlueprint.ConnectionType.Special;
                    if (pair.Value.Connections.ContainsKey(mine) && far.Connections.ContainsKey(theirs))
                    {
                        pair.Value.Connections[mine].other = far.Connections[theirs];
                        far.Connections[theirs].other = pair.Value.Connections[mine];
                    }
                }
            manager.DoInAnimation();
            yield return null;
        }

        /// <summary>Shows the selected ability's menu: its name, Edit and the delete button.</summary>
        private void MoveMenu(NodeScene scene)
        {
            if (butto == null || scene == null) return;
            Transform menu = butto.transform.parent;
            menu.gameObject.SetActive(true);
            TMP_Text title = menu.Find("Title") != null ? menu.Find("Title").GetComponent<TMP_Text>() : null;
            if (title != null) title.text = scene.sceneName;
            Button edit = menu.Find("Edit") != null ? menu.Find("Edit").GetComponent<Button>() : null;
            if (edit == null) return;
            edit.onClick.RemoveAllListeners();
            edit.onClick.AddListener(() => EnterNodeScene(Main.nodeScenes.IndexOf(scene)));
        }

        private void EnterGuides() { TABSSceneManager.LoadScene("Assets/Scenes/Guides.unity"); }
        private void EnterUnitAbilites() { TABSSceneManager.LoadScene("Assets/Scenes/Bundled units.unity"); }
    }
}
