using IDK;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace AlroTec {
    internal static class NodeGraphRuntime {
        /// <summary>
        /// A single null node, blueprint, field list or connection list makes the whole graph
        /// unusable.
        /// </summary>
        internal static bool Valid(NodeScene scene) {
            if(scene==null||scene.everyNode==null)return false;
            foreach(SavedNode node in scene.everyNode)if(node==null||node.blueprint==null||
                node.fields==null||node.connections==null)return false;
            return true;
        }

        internal static bool Recover(NodeRunner runner) {
            if(Valid(runner.nodeScene))return true;
            // Recover only the exact transferred ability id. Scanning a runner's
            // children also finds nested template abilities that explicitly
            // disable/delete their own graph, which would invalidate cast trees.
            SpecialAbility ability=runner.GetComponent<SpecialAbility>();
            // Only abilities whose GUID mod id is -2 are recovered. All others fail at once.
            if(ability==null||ability.Entity==null||ability.Entity.GUID.m_modID!=-2)return false;
            int id=ability.Entity.GUID.m_ID;
            // Eager preload splits one mod ability across several unit-editor
            // roots. The exact live runner can recover a complete sibling graph.
            foreach(GameObject go in Main.abilites.Values)if(go!=null&&go!=runner.gameObject){
                NodeRunner candidate=go.GetComponent<NodeRunner>();
                if(candidate!=null&&Valid(candidate.nodeScene)&&candidate.nodeScene.id==id)
                    {runner.nodeScene=candidate.nodeScene;return true;}
            }
            // AC's cast-time lookup is only a name cache after the spawning
            // dictionary was cleared. The id is the true graph identity here.
            if(!Directory.Exists(Main.abilitespath))return false;
            // Searches all subfolders for files named after the id. For example, id 42 matches any
            // 42.ability, and the deserialized id must match as well.
            foreach(string file in Directory.GetFiles(Main.abilitespath,id+".ability",
                SearchOption.AllDirectories)){
                SavedNodeScene scene=Main.DeserializeAbility(File.ReadAllText(file));
                if(scene!=null&&scene.id==id){runner.nodeScene=scene.SavedNodeSceneToNodeScene();
                    if(Valid(runner.nodeScene))return true;}
            }
            return false;
        }

        // One cached fan-out must not own mutable node data, repeat counters
        // or mark counters shared with its siblings.
        internal static NodeScene Copy(NodeScene source) {
            if(!Valid(source))throw new InvalidDataException("Cannot copy an incomplete AC graph.");
            // The new object is destroyed in the catch below if copying fails partway.
            NodeScene scene=new GameObject("AC runtime graph (" + source.sceneName + ")").AddComponent<NodeScene>();
            try {
                Dictionary<SavedNode,SavedNode> map=new Dictionary<SavedNode,SavedNode>();
                scene.everyNode=new SavedNode[source.everyNode.Length];
                for(int i=0;i<source.everyNode.Length;i++){
                    SavedNode original=source.everyNode[i];
                    GameObject gameObject=new GameObject("Runtime Saved Node");
                    gameObject.transform.SetParent(scene.transform,false);
                    SavedNode copy=gameObject.AddComponent<SavedNode>();
                    copy.blueprint=original.blueprint; copy.position=original.position;
                    // Field values are copied so runtime edits never reach the source. Blueprints
                    // stay shared.
                    copy.fields=new System.Collections.Generic.List<string>(original.fields);
                    // Add throws if a node appears twice in the source, which aborts the copy.
                    map.Add(original,copy); scene.everyNode[i]=copy;
                }
                // Connections must point into the new save; otherwise a sibling
                // fan would execute nodes owned by the shared source graph.
                foreach(KeyValuePair<SavedNode,SavedNode> item in map)
                    foreach(Node.Connection connection in item.Key.connections){
                        if(connection.savedNode==null)continue;
                        SavedNode target;
                        if(!map.TryGetValue(connection.savedNode,out target))
                            throw new InvalidDataException("Connection leaves its AC graph.");
                        item.Value.connections.Add(new Node.Connection {connectionsType=connection.connectionsType,savedNode=target});
                    }
                scene.id=source.id; scene.zoom=source.zoom;
                scene.sceneName=source.sceneName; scene.sceneDescription=source.sceneDescription;
                scene.sceneImage=source.sceneImage;
                GraphIntegrity.Attach(scene,source.GetComponent<GraphIntegrity>());
                return scene;
            } catch { UnityEngine.Object.Destroy(scene.gameObject); throw; }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(NodeScene),"CreateCopy")]
    public static class IndependentNodeGraphCopyPatch {
        /// <summary>
        /// Returning false skips the original CreateCopy, so every call yields a fresh graph. An
        /// incomplete source throws instead.
        /// </summary>
        private static bool Prefix(NodeScene __instance,ref NodeScene __result){
            // Reusing a cached source directly let two mounted copies mutate
            // each other's execution state while both trees were live.
            __result=NodeGraphRuntime.Copy(__instance);return false;
        }
    }

    /// Owns one validated graph for a live NodeRunner. Destroying the component
    /// tears down the runtime graph.
    public sealed class NodeGraphLease : MonoBehaviour {
        [NonSerialized] internal NodeScene Scene; [NonSerialized] internal bool Started;
        internal void Own(NodeScene scene){
            if(Started)throw new InvalidOperationException("Cannot replace a running AC graph.");
            // Each lease needs its own mutable graph.
            if(Scene!=null && Scene!=scene)UnityEngine.Object.Destroy(Scene.gameObject);
            Scene=scene;
        }
        internal IEnumerator Initialize(NodeRunner runner){
            IEnumerator begin=runner.BeginInternal();
            for(;;){
                object current;
                // Only MoveNext sits inside the try, because a yield return cannot appear in a try
                // with a catch. A failure ends initialization without the ready log.
                try{ if(!begin.MoveNext())break;current=begin.Current; }
                catch(Exception e){if(AlroTecPlugin.Log!=null)AlroTecPlugin.Log.LogError("(AC graph) Trigger initialization failed for '"+runner.name+"': "+e);yield break;}
                yield return current;
            }
            // Counted after trigger initialization has finished.
            int links=0;foreach(SavedNode node in Scene.everyNode)links+=node.connections.Count;
            if(AlroTecPlugin.Log!=null)AlroTecPlugin.Log.LogInfo("(AC graph) Ready ability='"+runner.name+"' caster="+
                runner.transform.root.name+" nodes="+Scene.everyNode.Length+" links="+links+
                " triggers="+runner.triggerNodes.Count);
        }
        /// <summary>
        /// The lease destroys its graph, so one scene must never be owned by two leases.
        /// </summary>
        private void OnDestroy(){if(Scene!=null)UnityEngine.Object.Destroy(Scene.gameObject);}
    }
}
