// Stand-in of the node editor's graph data: saved nodes and scenes, the JSON form of a saved
// ability (SavedNodeScene) and the loader/serializer between the two.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;

namespace IDK
{
    /// <summary>One node of a graph: its blueprint, field values, links and per-unit runtime state.</summary>
    public class SavedNode : MonoBehaviour
    {
        public NodeBlueprint blueprint;
        public List<string> fields = new List<string>();
        public List<Node.Connection> connections = new List<Node.Connection>();
        public Dictionary<Unit, ValuePool> valuePools = new Dictionary<Unit, ValuePool>();
        public Dictionary<Unit, NodeRunner> nodeRunners = new Dictionary<Unit, NodeRunner>();
        public Node corispondingNode;
        public Vector3 position;
        public object m_instance;

        public object InstanceFunction
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (m_instance == null && blueprint != null && blueprint.nodeFunction != null) m_instance = Activator.CreateInstance(blueprint.nodeFunction);
                return m_instance;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ValuePool GetValuePool(Unit unit)
        {
            ValuePool pool;
            if (!valuePools.TryGetValue(unit, out pool) || pool == null) { pool = new ValuePool(); valuePools[unit] = pool; }
            return pool;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetNodeInstanceID() { return GetInstanceID(); }
    }

    /// <summary>A graph: every node of one ability.</summary>
    public class NodeScene : MonoBehaviour
    {
        public SavedNode[] everyNode = new SavedNode[0];
        public int id;
        public float zoom = 1f;
        public string sceneName = "";
        public string sceneDescription = "";
        public string sceneImage = "";
        public bool isFinal;

        /// <summary>A copy whose nodes link among themselves.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NodeScene CreateCopy()
        {
            return SavedNodeScene.Instance(this).SavedNodeSceneToNodeScene();
        }
    }

    [Serializable]
    public class NodeConnections
    {
        public List<NodeBlueprint.ConnectionType> connectionsTypes = new List<NodeBlueprint.ConnectionType>();
        public List<int> otherIDs = new List<int>();
    }

    public static class SavedNodeSceneStorer
    {
        public static List<SavedNode> SavedNodes = new List<SavedNode>();
    }

    /// <summary>The saved (JSON) form of a graph: parallel per-node lists keyed by node id.</summary>
    [Serializable]
    public class SavedNodeScene
    {
        public int id;
        public float zoom = 1f;
        public string sceneName = "";
        public string sceneDescription = "";
        public string sceneImage = "";
        public List<int> Positions = new List<int>();
        public List<int> blueprints = new List<int>();
        public List<int> fields = new List<int>();
        public List<int> connections = new List<int>();
        public List<string> blueprints2 = new List<string>();
        public List<string> fields2 = new List<string>();
        public List<Vector3> Positions2 = new List<Vector3>();
        public List<NodeConnections> connections2 = new List<NodeConnections>();

        /// <summary>Serializes a graph; node ids are the nodes' instance ids.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SavedNodeScene Instance(NodeScene nodescene)
        {
            var saved = new SavedNodeScene
            {
                id = nodescene.id, zoom = nodescene.zoom, sceneName = nodescene.sceneName,
                sceneDescription = nodescene.sceneDescription, sceneImage = nodescene.sceneImage
            };
            foreach (SavedNode node in nodescene.everyNode)
            {
                int nodeId = node.GetNodeInstanceID();
                saved.Positions.Add(nodeId); saved.blueprints.Add(nodeId); saved.fields.Add(nodeId); saved.connections.Add(nodeId);
                saved.blueprints2.Add(node.blueprint != null ? node.blueprint.key : "");
                saved.fields2.Add(string.Join("###", node.fields));
                saved.Positions2.Add(node.position);
                var links = new NodeConnections();
                foreach (Node.Connection c in node.connections)
                {
                    if (c == null || c.savedNode == null) continue;
                    links.connectionsTypes.Add(c.connectionsType);
                    links.otherIDs.Add(c.savedNode.GetNodeInstanceID());
                }
                saved.connections2.Add(links);
            }
            Debug.Log("Saved node scene " + saved.sceneName + " nodes=" + saved.Positions.Count);
            return saved;
        }

        /// <summary>Builds the live graph: one SavedNode per record, then the links by node id.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NodeScene SavedNodeSceneToNodeScene()
        {
            NodeScene scene = new GameObject("Node Scene (" + sceneName + ")").AddComponent<NodeScene>();
            var byId = new Dictionary<int, SavedNode>();
            var nodes = new List<SavedNode>();
            int count = Math.Min(Positions.Count, Math.Min(blueprints2.Count, fields2.Count));
            for (int i = 0; i < count; i++)
            {
                NodeBlueprint blueprint;
                if (!Main.nodeDatabase.TryGetValue(blueprints2[i], out blueprint))
                {
                    Debug.Log("NULL ALERT: no node blueprint " + blueprints2[i]);
                    nodes.Add(null);
                    continue;
                }
                var go = new GameObject("Saved Node");
                go.transform.SetParent(scene.transform, false);
                SavedNode node = go.AddComponent<SavedNode>();
                node.blueprint = blueprint;
                node.fields = new List<string>((fields2[i] ?? "").Split(new[] { "###" }, StringSplitOptions.RemoveEmptyEntries));
                if (i < Positions2.Count) node.position = Positions2[i];
                byId[Positions[i]] = node;
                nodes.Add(node);
            }
            for (int i = 0; i < nodes.Count && i < connections2.Count; i++)
            {
                if (nodes[i] == null || connections2[i] == null) continue;
                NodeConnections links = connections2[i];
                for (int j = 0; j < Math.Min(links.connectionsTypes.Count, links.otherIDs.Count); j++)
                {
                    SavedNode target;
                    if (links.otherIDs[j] == 999 || !byId.TryGetValue(links.otherIDs[j], out target)) continue;
                    nodes[i].connections.Add(new Node.Connection { connectionsType = links.connectionsTypes[j], savedNode = target });
                }
            }
            nodes.RemoveAll(n => n == null);
            scene.everyNode = nodes.ToArray();
            scene.id = id; scene.zoom = zoom; scene.sceneName = sceneName;
            scene.sceneDescription = sceneDescription; scene.sceneImage = sceneImage;
            SavedNodeSceneStorer.SavedNodes.AddRange(nodes);
            return scene;
        }
    }
}
