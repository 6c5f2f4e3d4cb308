// Stand-in of the node editor's runtime: the static catalogues (Main), the graph runner that runs
// an ability graph on the unit that carries it, the value pools that carry values between nodes
// and the base classes of behaviour, trigger and value nodes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using IDK.Node_Related_Scripts;
using IDK.NodeScripts;
using Landfall.TABS;
using Newtonsoft.Json;
using UnityEngine;

namespace IDK.Node_Related_Scripts
{
    /// <summary>A number carried in a value pool.</summary>
    public class Variable
    {
        public float value;
    }

    /// <summary>A list of objects carried in a value pool.</summary>
    public class ObjectVariable
    {
        public object value;
    }
}

namespace IDK.NodeScripts
{
    /// <summary>The values one node published for one unit, in insertion order.</summary>
    public class ValuePool
    {
        private readonly List<object> m_Values = new List<object>();
        public void AddValue<T>(T v) { m_Values.Add(v); }
        public T[] GetValues<T>()
        {
            var list = new List<T>();
            foreach (object o in m_Values) if (o is T t && !(o is UnityEngine.Object uo && uo == null)) list.Add(t);
            return list.ToArray();
        }
        public void ClearValues() { m_Values.Clear(); }
    }

    public abstract class IBehaviorNode
    {
        public abstract IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner);
        public virtual ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields) { return savedNode.GetValuePool(unit); }
    }

    public abstract class ITriggerNode
    {
        public abstract void StartFrame(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner);
        public abstract void EveryFrame(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner);
        public virtual ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields) { return savedNode.GetValuePool(unit); }
    }

    public abstract class IValueNode
    {
        public abstract bool IsDynamic();
        public abstract ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields);
        public abstract ValuePool GetDynamicValue(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields);
    }
}

namespace IDK
{
    public static class Main
    {
        public static Dictionary<string, NodeBlueprint> nodeDatabase = new Dictionary<string, NodeBlueprint>();
        public static Dictionary<string, GameObject> abilites = new Dictionary<string, GameObject>();
        public static Dictionary<string, UnitBlueprint> units = new Dictionary<string, UnitBlueprint>();
        public static List<NodeScene> nodeScenes = new List<NodeScene>();
        public static Dictionary<string, GameObject> Effects;
        public static Dictionary<string, GameObject> particles;
        public static Dictionary<string, GameObject> Projectiles;
        public static Dictionary<string, GameObject> explosions;
        public static Dictionary<string, GameObject> weapons;
        public static GameObject sliceEffect;
        public static List<string> sounds = new List<string>();
        public static Dictionary<string, Type> components = new Dictionary<string, Type>();
        public static Dictionary<string, Sprite> pepsis = new Dictionary<string, Sprite>();
        public static string abilitespath = "";

        public static SavedNodeScene DeserializeAbility(string json)
        {
            return JsonConvert.DeserializeObject<SavedNodeScene>(json);
        }

        /// <summary>Where the ability file of a graph is: an existing &lt;id&gt;.ability under the folder, else a new one at its top.</summary>
        public static string GetPath(NodeScene nodeScene) { return PathOf(nodeScene.id); }
        public static string GetPath(SavedNodeScene nodeScene) { return PathOf(nodeScene.id); }
        private static string PathOf(int id)
        {
            if (Directory.Exists(abilitespath))
                foreach (string f in Directory.GetFiles(abilitespath, id + ".ability", SearchOption.AllDirectories)) return f;
            return Path.Combine(abilitespath, id + ".ability");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Sprite GetSprite(NodeScene nodeScene) { return SpriteOf(nodeScene.sceneImage); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Sprite GetSprite(SavedNodeScene nodeScene) { return SpriteOf(nodeScene.sceneImage); }
        private static Sprite SpriteOf(string image)
        {
            Sprite s;
            return image != null && pepsis.TryGetValue(image, out s) ? s : null;
        }

        /// <summary>The ability object of a graph: a registered one is an inactive template cloned onto units; an unregistered one is a live copy that runs once placed under a unit.</summary>
        public static GameObject CreateAbility(NodeScene scene, bool register = true)
        {
            var go = new GameObject(scene.sceneName);
            go.SetActive(!register);
            UnityEngine.Object.DontDestroyOnLoad(go);
            SpecialAbility ability = go.AddComponent<SpecialAbility>();
            ability.Entity = new DatabaseEntity { GUID = new DatabaseID(-2, scene.id), Name = scene.sceneName };
            NodeRunner runner = go.AddComponent<NodeRunner>();
            runner.nodeScene = scene;
            if (register) abilites[scene.sceneName] = go;
            return go;
        }

        /// <summary>Registers a loaded graph as an ability the game can give to units.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddAbility(NodeScene scene)
        {
            scene.isFinal = true;
            UnityEngine.Object.DontDestroyOnLoad(scene.gameObject);
            int at = nodeScenes.FindIndex(s => s != null && s.id == scene.id);
            if (at >= 0) nodeScenes[at] = scene; else nodeScenes.Add(scene);
            CreateAbility(scene, true);
        }

        /// <summary>Reads every &lt;id&gt;.ability under the ability folder.</summary>
        public static int LoadAbilities()
        {
            int loaded = 0;
            if (!Directory.Exists(abilitespath)) return 0;
            foreach (string file in Directory.GetFiles(abilitespath, "*.ability", SearchOption.AllDirectories))
            {
                try
                {
                    SavedNodeScene saved = DeserializeAbility(File.ReadAllText(file));
                    if (saved == null) continue;
                    NodeScene scene = saved.SavedNodeSceneToNodeScene();
                    if (scene == null) continue;
                    AddAbility(scene);
                    loaded++;
                    Debug.Log("Loaded ability '" + scene.sceneName + "' (" + scene.id + ") nodes=" + scene.everyNode.Length);
                }
                catch (Exception e) { Debug.LogError("Something went wrong loading " + file + ": " + e.Message); }
            }
            return loaded;
        }
    }

    public static class Utility
    {
        /// <summary>Runs the nodes that follow a node: links stored on it whose type carries the run out,
        /// and links stored on other nodes whose type carries the run in from it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerator TriggerConnection(SavedNode savedNode, NodeRunner nodeRunner, int x = 0)
        {
            if (savedNode == null || nodeRunner == null || nodeRunner.nodeScene == null) yield break;
            foreach (SavedNode next in Successors(savedNode, nodeRunner.nodeScene))
            {
                if (!nodeRunner.isActiveAndEnabled) yield break;
                yield return nodeRunner.RunNode(next);
            }
        }

        public static List<SavedNode> Successors(SavedNode node, NodeScene scene)
        {
            var list = new List<SavedNode>();
            foreach (Node.Connection c in node.connections)
                if (c != null && c.savedNode != null && NodeBlueprint.IsExecOutput(c.connectionsType) && !list.Contains(c.savedNode)) list.Add(c.savedNode);
            if (scene != null && scene.everyNode != null)
                foreach (SavedNode other in scene.everyNode)
                {
                    if (other == null || other == node) continue;
                    foreach (Node.Connection c in other.connections)
                        if (c != null && c.savedNode == node && NodeBlueprint.IsExecInput(c.connectionsType) && !list.Contains(other)) list.Add(other);
                }
            return list;
        }

        public static SavedNode GetNode(List<Node.Connection> connections, NodeBlueprint.ConnectionType type)
        {
            if (connections == null) return null;
            foreach (Node.Connection c in connections) if (c != null && c.connectionsType == type) return c.savedNode;
            return null;
        }

        /// <summary>A node's values for a unit: computed for dynamic value nodes, cached for the others.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ValuePool GetValuePoolSmart(SavedNode savedNode, Unit unit)
        {
            if (savedNode == null || unit == null) return null;
            object function = savedNode.InstanceFunction;
            string[] fields = savedNode.fields.ToArray();
            if (function is IValueNode value)
            {
                if (value.IsDynamic()) return value.GetDynamicValue(savedNode, unit, savedNode.connections, fields);
                ValuePool cached;
                if (savedNode.valuePools.TryGetValue(unit, out cached) && cached != null) return cached;
                ValuePool pool = value.GetValuePool(savedNode, unit, savedNode.connections, fields);
                if (pool != null) savedNode.valuePools[unit] = pool;
                return pool;
            }
            if (function is IBehaviorNode behavior) return behavior.GetValuePool(savedNode, unit, savedNode.connections, fields);
            if (function is ITriggerNode trigger) return trigger.GetValuePool(savedNode, unit, savedNode.connections, fields);
            return null;
        }

        public static float QuickParse(string text)
        {
            float v;
            return text != null && float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
        }
    }

    /// <summary>Runs one ability graph on the unit that carries the ability object.</summary>
    public class NodeRunner : MonoBehaviour
    {
        public NodeScene nodeScene;
        public List<SavedNode> triggerNodes = new List<SavedNode>();
        private bool m_Begun;

        public Unit unit { get { return transform.root.GetComponent<Unit>(); } }

        private void Start()
        {
            if (!m_Begun && transform.root.GetComponent<Unit>() != null) { m_Begun = true; Begin(); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Begin()
        {
            StartCoroutine(BeginInternal());
        }

        /// <summary>Sets up every trigger node of the graph for the caster.</summary>
        public IEnumerator BeginInternal()
        {
            Unit caster = transform.root.GetComponent<Unit>();
            if (nodeScene == null || caster == null) yield break;
            foreach (SavedNode node in nodeScene.everyNode)
            {
                if (node == null) continue;
                node.nodeRunners[caster] = this;
                if (!(node.InstanceFunction is ITriggerNode trigger)) continue;
                triggerNodes.Add(node);
                trigger.StartFrame(node, caster, node.connections, node.fields.ToArray(), this);
            }
            yield return null;
        }

        private void Update()
        {
            Unit caster = transform.root.GetComponent<Unit>();
            if (caster == null) return;
            foreach (SavedNode node in triggerNodes.ToArray())
                if (node != null && node.InstanceFunction is ITriggerNode trigger)
                    trigger.EveryFrame(node, caster, node.connections, node.fields.ToArray(), this);
        }

        /// <summary>Refreshes the values wired into a node, then runs it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator RunNode(SavedNode node)
        {
            if (node == null) yield break;
            GetValueOfConnections(node);
            IBehaviorNode behavior = node.InstanceFunction as IBehaviorNode;
            if (behavior == null)
            {
                Debug.Log("No nodeFunction to run on " + (node.blueprint != null ? node.blueprint.key : "?"));
                yield break;
            }
            yield return behavior.RunNode(node, transform.root.GetComponent<Unit>(), node.connections, node.fields.ToArray(), this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator TriggerConnection(SavedNode savedNode)
        {
            yield return Utility.TriggerConnection(savedNode, this, 0);
        }

        /// <summary>Recomputes the cached pools of the value nodes wired into a node.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetValueOfConnections(SavedNode node)
        {
            Unit caster = transform.root.GetComponent<Unit>();
            if (node == null || caster == null) return;
            foreach (Node.Connection c in node.connections)
            {
                SavedNode source = c != null ? c.savedNode : null;
                if (source == null || !(source.InstanceFunction is IValueNode value) || value.IsDynamic()) continue;
                string[] fields = source.fields.ToArray();
                source.valuePools[caster] = value.GetValuePool(source, caster, source.connections, fields);
            }
        }
    }
}
