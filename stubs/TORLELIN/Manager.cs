// Stand-in of the node editor's board manager (node menu, resource list, building a graph from the
// board) and of the scene manager that opens abilities in the editor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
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
        private readonly List<string> m_Tabs = new List<string>();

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

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            float wheel = Input.mouseScrollDelta.y;
            if (canScroll && wheel != 0f)
            {
                zoom = Mathf.Clamp(zoom + wheel * 0.1f, 0.2f, 3f);
                GameObject board = GameObject.Find("nodesScaler");
                if (board != null) board.transform.localScale = Vector3.one * zoom;
                scale = Vector3.one * zoom;
            }
            if (Input.GetKeyDown(KeyCode.Delete))
                foreach (Node n in SelectedNodes) { nodes.Remove(n); Destroy(n.gameObject); }
        }

        /// <summary>Builds a graph from the node views on the board.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NodeScene BuildNodeScene()
        {
            Node[] views = UnityEngine.Object.FindObjectsOfType<Node>();
            NodeScene scene = new GameObject("Built Node Scene").AddComponent<NodeScene>();
            var map = new Dictionary<Node, SavedNode>();
            foreach (Node view in views)
            {
                SavedNode saved = new GameObject("Saved Node").AddComponent<SavedNode>();
                saved.transform.SetParent(scene.transform, false);
                saved.blueprint = view.blueprint;
                saved.position = view.transform.position;
                saved.corispondingNode = view;
                foreach (NodeField f in NodeViews.Rows(view)) saved.fields.Add(f.Value);
                map[view] = saved;
            }
            foreach (Node view in views)
                foreach (var port in view.Connections)
                {
                    Node far = port.Value.other != null ? port.Value.other.node : null;
                    if (far == null || !map.ContainsKey(far) || !StoresLink(port.Key)) continue;
                    map[view].connections.Add(new Node.Connection { connectionsType = port.Key, savedNode = map[far] });
                }
            scene.everyNode = new List<SavedNode>(map.Values).ToArray();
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

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshAbility()
        {
            if (m_ability != null) Destroy(m_ability);
            m_ability = Main.CreateAbility(BuildNodeScene(), false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoInAnimation() { gameObject.SetActive(true); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoOutAnimation() { StreamedSceneManager m = FindObjectOfType<StreamedSceneManager>(); if (m != null) m.EnterNodeChanger(); }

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

        /// <summary>Opens the searchable list panel with one button per item.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowListItems(string[] items, UnityAction<string> onPick, bool b)
        {
            if (itemsList == null || baseButton == null) return;
            itemsList.SetActive(true);
            Transform content = baseButton.transform.parent;
            foreach (Transform child in content) if (child.gameObject != baseButton) Destroy(child.gameObject);
            foreach (string item in items)
            {
                string value = item;
                GameObject row = Instantiate(baseButton, content);
                row.name = item;
                row.SetActive(true);
                Text label = row.GetComponentInChildren<Text>(true);
                if (label != null) label.text = item;
                Button button = row.GetComponent<Button>();
                if (button != null) button.onClick.AddListener(() => { onPick(value); itemsList.SetActive(false); });
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowSounds(UnityAction<string> unityAction)
        {
            ShowListItems(Main.sounds.ToArray(), unityAction, true);
        }

        /// <summary>The node menu: one tab per blueprint tab.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GenerateTabMenu()
        {
            m_Tabs.Clear();
            foreach (NodeBlueprint blueprint in Main.nodeDatabase.Values)
                if (blueprint != null && !m_Tabs.Contains(blueprint.tab)) m_Tabs.Add(blueprint.tab);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<NodeBlueprint> GetAllNodeblueprintsWithTAB(string tab)
        {
            var list = new List<NodeBlueprint>();
            foreach (NodeBlueprint blueprint in Main.nodeDatabase.Values) if (blueprint != null && blueprint.tab == tab) list.Add(blueprint);
            return list;
        }

        public IEnumerable<string> Tabs { get { return m_Tabs; } }
    }

    /// <summary>Moves between the ability selector and the graph editor.</summary>
    public class StreamedSceneManager : MonoBehaviour
    {
        public static NodeScene currentscene { get; set; }
        private GameObject butto;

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

        /// <summary>Loads the editor scene; its own manager then spawns the current scene's nodes.</summary>
        private static bool s_Open;
        private void OpenEditor()
        {
            s_Open = true;
            UnityEngine.SceneManagement.SceneManager.LoadScene("AbilityCreator");
        }

        private void Start()
        {
            if (!s_Open || gameObject.scene.name != "AbilityCreator") return;
            s_Open = false;
            StartCoroutine(EnterNodeSceneEnumerator());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnterNodeChanger()
        {
            StartCoroutine(EnterNodeChangerEnumerator());
        }

        public IEnumerator EnterNodeChangerEnumerator()
        {
            UnityEngine.SceneManagement.SceneManager.LoadScene("Ability Selector");
            yield return null;
        }

        /// <summary>Spawns a view for every node of the current scene and links their connectors.</summary>
        public IEnumerator EnterNodeSceneEnumerator()
        {
            NodeScene scene = currentscene;
            yield return null;
            if (scene == null) yield break;
            var views = new Dictionary<SavedNode, Node>();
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
            yield return null;
        }

        private void MoveMenu(NodeScene scene) { currentscene = scene; }
        private void EnterGuides() { UnityEngine.SceneManagement.SceneManager.LoadScene("Guides"); }
        private void EnterUnitAbilites() { UnityEngine.SceneManagement.SceneManager.LoadScene("Bundled units"); }
    }
}
