/*
 * Removes the node scenes behind a NodeManager's ability previews from Main.nodeScenes, and
 * destroys them when the preview exits. The postfixes on RefreshAbility and on the Ability getter
 * pass the current template to Track. Track marks the template's NodeScene through AcPreviewGraph,
 * takes it out of the scene list and records the template and scene on an AcPreviewLifetime added
 * to that manager. The DoOutAnimation postfix, or destruction of that component, calls Release.
 * Release destroys the templates, their scenes and their saved nodes, and points helper nodes back
 * at the current scene's saved nodes.
 */
using System.Collections.Generic;
using HarmonyLib;
using IDK;
using UnityEngine;

namespace AlroTec
{
    public sealed class AcPreviewLifetime : MonoBehaviour
    {
        /// <summary>
        /// Keyed by template, so repeated Track calls for the same template overwrite one entry
        /// instead of adding duplicates.
        /// </summary>
        private readonly Dictionary<GameObject, NodeScene> _owned =
            new Dictionary<GameObject, NodeScene>();

        internal static void Track(NodeManager manager, GameObject template)
        {
            // Only templates in the manager's own Unity scene are claimed; any other template is
            // left untouched.
            if (manager == null || template == null || template.scene != manager.gameObject.scene)
                return;
            NodeRunner runner = template.GetComponent<NodeRunner>();
            NodeScene source = runner != null ? runner.nodeScene : null;
            // Final scenes and the scene currently open are never claimed, so Release cannot
            // destroy them.
            if (source == null || source.isFinal ||
                source == StreamedSceneManager.currentscene)
                return;

            AcPreviewGraph.Mark(source);
            Main.nodeScenes?.Remove(source);

            // Created on first use, giving one lifetime component per manager object.
            AcPreviewLifetime lifetime = manager.GetComponent<AcPreviewLifetime>();
            if (lifetime == null)
                lifetime = manager.gameObject.AddComponent<AcPreviewLifetime>();
            lifetime._owned[template] = source;
        }

        internal bool Owns(GameObject template)
        {
            // The cast to object makes this a plain reference check that skips Unity's overloaded
            // equality, so a template that was destroyed but is still referenced can still be
            // found as a key.
            return (object)template != null && _owned.ContainsKey(template);
        }

        internal void Release()
        {
            NodeScene current = StreamedSceneManager.currentscene;
            // Indexes the current scene's saved nodes by their live Node once, before the loop, so
            // each helper node can be repointed with a single lookup.
            Dictionary<Node, SavedNode> currentSavedByNode =
                new Dictionary<Node, SavedNode>();
            if (current != null && current.everyNode != null)
            {
                foreach (SavedNode savedNode in current.everyNode)
                    if (savedNode != null && savedNode.corispondingNode != null)
                        currentSavedByNode[savedNode.corispondingNode] =
                            savedNode;
            }

            foreach (var pair in _owned)
            {
                if (pair.Key != null)
                    UnityEngine.Object.Destroy(pair.Key);

                NodeScene source = pair.Value;
                // Checked again because the current scene or the scene's finality may have changed
                // since Track ran.
                if (source == null || source == current || source.isFinal) continue;
                Main.nodeScenes?.Remove(source);
                if (source.everyNode == null) continue;
                foreach (SavedNode savedNode in source.everyNode)
                {
                    if (savedNode == null)
                        continue;

                    Node helperNode = savedNode.corispondingNode;
                    // Only helpers that still point back at this preview's saved node are
                    // repointed, and the lookup gives null when no match exists. Example: helper N
                    // points at preview node P; if the current scene's saved node C maps to N, N
                    // now points at C, otherwise at null.
                    if (helperNode != null &&
                        helperNode.corispondingNode == savedNode)
                    {
                        SavedNode currentSaved;
                        currentSavedByNode.TryGetValue(helperNode,
                            out currentSaved);
                        helperNode.corispondingNode = currentSaved;
                    }

                    SavedNodeSceneStorer.SavedNodes.Remove(savedNode);
                    UnityEngine.Object.Destroy(savedNode.gameObject);
                }

                UnityEngine.Object.Destroy(source.gameObject);
            }
            // Emptied so that a later Release or OnDestroy does nothing more for these entries.
            _owned.Clear();
        }

        void OnDestroy()
        {
            // Covers a manager object that is destroyed without passing through DoOutAnimation.
            if (_owned.Count > 0)
                Release();
        }
    }

    [HarmonyPatch(typeof(NodeManager), "RefreshAbility")]
    internal static class AcPreviewRefreshPatch
    {
        static void Postfix(NodeManager __instance, GameObject ___m_ability)
        {
            AcPreviewLifetime.Track(__instance, ___m_ability);
        }
    }

    [HarmonyPatch(typeof(NodeManager), "Ability", MethodType.Getter)]
    internal static class AcPreviewGetPatch
    {
        static void Postfix(NodeManager __instance, GameObject __result)
        {
            AcPreviewLifetime.Track(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(NodeManager), "DoOutAnimation")]
    internal static class AcPreviewExitPatch
    {
        static void Postfix(NodeManager __instance,
            ref GameObject ___m_ability)
        {
            if (__instance == null)
                return;
            AcPreviewLifetime lifetime =
                __instance.GetComponent<AcPreviewLifetime>();
            if (lifetime == null)
                return;
            // The field is cleared first when it holds an owned template, because Release is about
            // to destroy that object.
            if (lifetime.Owns(___m_ability))
                ___m_ability = null;
            lifetime.Release();
        }
    }
}
