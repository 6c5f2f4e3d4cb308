// Stand-in of the node editor's editing side: the node views (title, field rows, port connectors),
// the board manager with its node menu and resource list, and the scene manager that moves
// between the ability selector and the graph editor. Scenes are built in code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using IDK.Node_Related_Scripts;
using IDK.Node_Related_Scripts.connection_stuff;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace IDK
{
    /// <summary>The editor view of one node.</summary>
    public class Node : MonoBehaviour
    {
        [Serializable]
        public class Connection
        {
            public NodeBlueprint.ConnectionType connectionsType;
            public SavedNode savedNode;
        }

        public NodeBlueprint blueprint;
        public SavedNode corispondingNode;
        public Dictionary<NodeBlueprint.ConnectionType, NodeConnector> Connections = new Dictionary<NodeBlueprint.ConnectionType, NodeConnector>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddOutline()
        {
            Transform background = transform.Find("Background");
            GameObject target = background != null ? background.gameObject : gameObject;
            if (target.GetComponent<Outline>() == null) target.AddComponent<Outline>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveOutline()
        {
            foreach (Outline o in GetComponentsInChildren<Outline>(true)) Destroy(o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetNodeInstanceID() { return GetInstanceID(); }
    }

    /// <summary>Moves a node view when it is dragged.</summary>
    public class NodeWindow : MonoBehaviour, IDragHandler
    {
        public RectTransform dragRectTransform;
        public NodeManager NodeManager
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return FindObjectOfType<NodeManager>(); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDrag(PointerEventData eventData)
        {
            RectTransform rect = dragRectTransform != null ? dragRectTransform : transform as RectTransform;
            if (rect != null) rect.anchoredPosition += eventData.delta;
        }
    }

    /// <summary>The value of one field row of a node view.</summary>
    public class NodeField : MonoBehaviour
    {
        public string Value
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                TMP_InputField input = GetComponentInChildren<TMP_InputField>(true);
                if (input != null) return input.text;
                TMP_Dropdown dropdown = GetComponentInChildren<TMP_Dropdown>(true);
                if (dropdown != null) return dropdown.options.Count > dropdown.value ? dropdown.options[dropdown.value].text : "";
                TMP_Text label = GetComponentInChildren<TMP_Text>(true);
                return label != null ? label.text : "";
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                TMP_InputField input = GetComponentInChildren<TMP_InputField>(true);
                if (input != null) { input.text = value ?? ""; return; }
                TMP_Dropdown dropdown = GetComponentInChildren<TMP_Dropdown>(true);
                if (dropdown != null) { int i = dropdown.options.FindIndex(o => o.text == value); if (i >= 0) dropdown.value = i; return; }
                TMP_Text label = GetComponentInChildren<TMP_Text>(true);
                if (label != null) label.text = value ?? "";
            }
        }
    }

    /// <summary>Builds node views from blueprints.</summary>
    internal static class NodeViews
    {
        /// <summary>A view's field rows in blueprint field order, found by field name (rows may be moved among their siblings).</summary>
        internal static List<NodeField> Rows(Node view)
        {
            var rows = new List<NodeField>(view.GetComponentsInChildren<NodeField>(true));
            if (view.blueprint == null || view.blueprint.fields == null || view.blueprint.fields.Count != rows.Count) return rows;
            var ordered = new List<NodeField>();
            foreach (NodeBlueprint.Field f in view.blueprint.fields)
            {
                NodeField row = rows.Find(r => r.name == f.name && !ordered.Contains(r));
                if (row == null) return rows;
                ordered.Add(row);
            }
            return ordered;
        }

        private static GameObject Child(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        internal static Node Build(NodeBlueprint blueprint)
        {
            GameObject board = GameObject.Find("nodesScaler");
            GameObject root = Child(board != null ? board.transform : null, blueprint.Name ?? blueprint.key);
            Node node = root.AddComponent<Node>();
            node.blueprint = blueprint;
            root.AddComponent<NodeWindow>().dragRectTransform = (RectTransform)root.transform;
            Child(root.transform, "Background").AddComponent<Image>().color = blueprint.color;
            Child(Child(root.transform, "Top").transform, "Title").AddComponent<TextMeshProUGUI>().text = blueprint.Name;
            Transform fields = Child(root.transform, "Fields").transform;
            if (blueprint.fields != null)
                foreach (NodeBlueprint.Field f in blueprint.fields)
                {
                    GameObject row = Child(fields, f.name);
                    row.AddComponent<NodeField>();
                    if (f.isDropdown)
                    {
                        TMP_Dropdown d = Child(row.transform, "Dropdown").AddComponent<TMP_Dropdown>();
                        d.captionText = Child(d.transform, "Label").AddComponent<TextMeshProUGUI>();
                        if (f.dropDowns != null) foreach (string o in f.dropDowns) d.options.Add(new TMP_Dropdown.OptionData(o));
                        d.RefreshShownValue();
                    }
                    else if (f.fieldType >= NodeBlueprint.Field.FieldType.Object && f.fieldType <= NodeBlueprint.Field.FieldType.Particle)
                    {
                        Button b = Child(row.transform, "Button").AddComponent<Button>();
                        TextMeshProUGUI label = Child(b.transform, "Text").AddComponent<TextMeshProUGUI>();
                        label.text = "_";
                        // A sound field opens the editor's sound list; the pick becomes the field's value.
                        if (f.fieldType == NodeBlueprint.Field.FieldType.Sound)
                            b.onClick.AddListener(() => { NodeManager m = UnityEngine.Object.FindObjectOfType<NodeManager>(); if (m != null) m.ShowSounds(v => label.text = v); });
                    }
                    else
                    {
                        TMP_InputField input = Child(row.transform, "InputField").AddComponent<TMP_InputField>();
                        input.contentType = f.contentType;
                        input.textComponent = Child(input.transform, "Text").AddComponent<TextMeshProUGUI>();
                        TextMeshProUGUI hint = Child(input.transform, "Placeholder").AddComponent<TextMeshProUGUI>();
                        hint.text = f.name;
                        input.placeholder = hint;
                    }
                }
            Transform recives = Child(root.transform, "Recives").transform;
            Transform outs = Child(root.transform, "Out").transform;
            if (blueprint.connections != null)
                foreach (NodeBlueprint.ConnectionType t in blueprint.connections)
                {
                    if (node.Connections.ContainsKey(t)) continue;
                    GameObject port = Child(NodeBlueprint.IsOutput(t) ? outs : recives, t.ToString());
                    NodeConnector c = port.AddComponent<NodeConnector>();
                    c.connectionType = t;
                    c.node = node;
                    node.Connections[t] = c;
                }
            return node;
        }
    }
}

namespace IDK.Node_Related_Scripts.connection_stuff
{
    /// <summary>A port of a node view; a wire is a link to the connector at its far end.</summary>
    public class NodeConnector : MonoBehaviour, IDragHandler, IEndDragHandler
    {
        public NodeConnector other;
        public NodeBlueprint.ConnectionType connectionType;
        public LineRenderer m_lineRenderer;
        public Node node;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDrag(PointerEventData eventData) { }

        /// <summary>Ends a wire drag: links to the connector under the pointer when the two ports pair.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEndDrag(PointerEventData eventData)
        {
            GameObject hit = eventData.pointerCurrentRaycast.gameObject;
            NodeConnector target = hit != null ? hit.GetComponentInParent<NodeConnector>() : null;
            if (target == null || target == this || (target.connectionType ^ NodeBlueprint.ConnectionType.Special) != connectionType) return;
            other = target;
            target.other = this;
        }
    }
}

namespace IDK.Node_Related_Scripts
{
    /// <summary>Pans the board when the background is dragged.</summary>
    public class NodeSceneMovement : MonoBehaviour, IDragHandler
    {
        public NodeManager nodeman;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDrag(PointerEventData eventData)
        {
            GameObject board = GameObject.Find("nodesScaler");
            if (board != null) board.transform.localPosition += (Vector3)eventData.delta;
        }
    }
}

namespace IDK.Screen_Real_Estate.Editor_State
{
    public class VariableGetter : MonoBehaviour { }
    public class VariableSetter : MonoBehaviour { }
}

namespace IDK.Screen_Real_Estate.Node_Specialized_Scripts
{
    public class NodeTitle : MonoBehaviour { }
}

namespace IDK.ModNodeLoading
{
    public static class ModNodes { }
}
