// Stand-in of the node editor's node views: the title, one row per field (input, dropdown or
// resource button), the port connectors and their wires, dragging and selecting a node.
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
using FieldType = IDK.NodeBlueprint.Field.FieldType;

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

        /// <summary>Marks the node selected: an Outline on its background.</summary>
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
            foreach (Outline o in GetComponentsInChildren<Outline>(true)) DestroyImmediate(o);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetNodeInstanceID() { return GetInstanceID(); }

        private void OnDestroy()
        {
            NodeManager manager = FindObjectOfType<NodeManager>();
            if (manager != null) manager.nodes.Remove(this);
            foreach (NodeConnector port in Connections.Values) if (port != null && port.other != null && port.other.other == port) port.other.other = null;
        }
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
            if (rect != null && NodeManager != null && NodeManager.CanMove) rect.anchoredPosition += eventData.delta;
        }
    }

    /// <summary>The value of one field row of a node view: its input text, dropdown option or resource button label.</summary>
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
                TMP_Text label = Label();
                return label != null ? label.text : "";
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                TMP_InputField input = GetComponentInChildren<TMP_InputField>(true);
                if (input != null) { input.text = value ?? ""; return; }
                TMP_Dropdown dropdown = GetComponentInChildren<TMP_Dropdown>(true);
                if (dropdown != null) { int i = dropdown.options.FindIndex(o => o.text == value); if (i >= 0) dropdown.value = i; return; }
                TMP_Text label = Label();
                if (label != null) label.text = value ?? "";
            }
        }

        private TMP_Text Label()
        {
            Button button = GetComponentInChildren<Button>(true);
            Transform text = button != null ? button.transform.Find("Text") : null;
            return text != null ? text.GetComponent<TMP_Text>() : null;
        }
    }

    /// <summary>Builds node views from blueprints, under the editor's board ("nodesScaler").</summary>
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

        internal const float Width = 280f, Row = 26f, Header = 36f, Port = 18f;

        internal static GameObject Child(Transform parent, string name, Vector2 position, Vector2 size, Vector2 pivot)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)go.transform;
            rect.pivot = pivot;
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            return go;
        }

        private static readonly Vector2 Top = new Vector2(0.5f, 1f);

        internal static Node Build(NodeBlueprint blueprint)
        {
            GameObject board = GameObject.Find("nodesScaler");
            int count = blueprint.fields != null ? blueprint.fields.Count : 0;
            GameObject root = Child(board != null ? board.transform : null, blueprint.Name ?? blueprint.key, Vector2.zero, new Vector2(Width, Header + count * Row), Top);
            Node node = root.AddComponent<Node>();
            node.blueprint = blueprint;
            root.AddComponent<NodeWindow>().dragRectTransform = (RectTransform)root.transform;
            // The panel grows with the field count as a power law: 100 units of height per unit of y scale.
            GameObject background = Child(root.transform, "Background", Vector2.zero, new Vector2(Width, 100f), Top);
            background.AddComponent<Image>().color = blueprint.color;
            background.transform.localScale = new Vector3(1f, (Header + 5f + (float)Math.Pow(Math.Max(0, count - 1), 1.4) * 12f) / 100f, 1f);
            GameObject top = Child(root.transform, "Top", Vector2.zero, new Vector2(Width, Header - 6f), Top);
            Child(top.transform, "Title", Vector2.zero, new Vector2(Width, Header - 6f), Top).AddComponent<TextMeshProUGUI>().text = blueprint.Name;
            Transform fields = Child(root.transform, "Fields", new Vector2(0f, -Header), new Vector2(Width - 20f, count * Row), Top).transform;
            for (int i = 0; i < count; i++) Row_(fields, blueprint.fields[i], i);
            Transform recives = Child(root.transform, "Recives", new Vector2(-Width / 2f, -Header), new Vector2(Port, Port), Top).transform;
            Transform outs = Child(root.transform, "Out", new Vector2(Width / 2f, -Header), new Vector2(Port, Port), Top).transform;
            if (blueprint.connections != null)
                foreach (NodeBlueprint.ConnectionType t in blueprint.connections)
                {
                    if (node.Connections.ContainsKey(t)) continue;
                    Transform side = NodeBlueprint.IsOutput(t) ? outs : recives;
                    GameObject port = Child(side, t.ToString(), new Vector2(0f, -side.childCount * Port), new Vector2(Port - 4f, Port - 4f), Top);
                    port.AddComponent<Image>().color = NodeBlueprint.IsExecInput(t) || NodeBlueprint.IsExecOutput(t) ? Color.white : Color.cyan;
                    NodeConnector c = port.AddComponent<NodeConnector>();
                    c.connectionType = t;
                    c.node = node;
                    node.Connections[t] = c;
                }
            NodeManager manager = UnityEngine.Object.FindObjectOfType<NodeManager>();
            if (manager != null && board != null) manager.nodes.Add(node);
            return node;
        }

        /// <summary>One field row: a dropdown, a resource (or source) button that opens the editor's list, or a text input with the title as placeholder.</summary>
        private static void Row_(Transform fields, NodeBlueprint.Field f, int index)
        {
            GameObject row = Child(fields, f.name, new Vector2(0f, -index * Row), new Vector2(Width - 20f, Row - 2f), Top);
            row.AddComponent<NodeField>();
            Vector2 size = new Vector2(Width - 20f, Row - 2f);
            if (f.isDropdown)
            {
                TMP_Dropdown d = Child(row.transform, "Dropdown", Vector2.zero, size, Top).AddComponent<TMP_Dropdown>();
                d.captionText = Child(d.transform, "Label", Vector2.zero, size, Top).AddComponent<TextMeshProUGUI>();
                // A new dropdown holds the control's default options until the field's own are given.
                if (f.dropDowns == null || f.dropDowns.Length == 0) foreach (string o in new[] { "Option A", "Option B", "Option C" }) d.options.Add(new TMP_Dropdown.OptionData(o));
                else foreach (string o in f.dropDowns) d.options.Add(new TMP_Dropdown.OptionData(o));
                d.RefreshShownValue();
            }
            else if (f.fieldType >= FieldType.Object && f.fieldType <= FieldType.Particle || f.fieldType == FieldType.Source)
            {
                GameObject go = Child(row.transform, "Button", Vector2.zero, size, Top);
                go.AddComponent<Image>();
                Button b = go.AddComponent<Button>();
                TMP_Text label = Child(go.transform, "Text", Vector2.zero, size, Top).AddComponent<TextMeshProUGUI>();
                label.text = f.name;
                FieldType kind = f.fieldType;
                b.onClick.AddListener(() => Pick(kind, label));
            }
            else
            {
                TMP_InputField input = Child(row.transform, "InputField", Vector2.zero, size, Top).AddComponent<TMP_InputField>();
                input.contentType = f.contentType;
                input.textComponent = Child(input.transform, "Text", Vector2.zero, size, Top).AddComponent<TextMeshProUGUI>();
                TextMeshProUGUI placeholder = Child(input.transform, "Placeholder", Vector2.zero, size, Top).AddComponent<TextMeshProUGUI>();
                placeholder.text = f.name;
                input.placeholder = placeholder;
                input.onValueChanged.AddListener(v => placeholder.enabled = v.Length == 0);
            }
        }

        /// <summary>A resource button opens the editor's list of that kind; the pick becomes the button label.</summary>
        private static void Pick(FieldType kind, TMP_Text label)
        {
            NodeManager manager = UnityEngine.Object.FindObjectOfType<NodeManager>();
            if (manager == null) return;
            UnityAction<string> onPick = v => { if (label != null) label.text = v; };
            if (kind == FieldType.Sound) { manager.ShowSounds(onPick); return; }
            IEnumerable keys = kind == FieldType.Unit ? Main.units.Keys : kind == FieldType.Ability ? Main.abilites.Keys : kind == FieldType.Effect ? Main.Effects?.Keys
                : kind == FieldType.Projectile ? Main.Projectiles?.Keys : kind == FieldType.Explosion ? Main.explosions?.Keys : kind == FieldType.Weapon ? Main.weapons?.Keys
                : kind == FieldType.Particle ? Main.particles?.Keys : kind == FieldType.Component ? (IEnumerable)Main.components.Keys : null;
            var items = new List<string>();
            if (keys != null) foreach (object k in keys) items.Add(k.ToString());
            manager.ShowListItems(items.ToArray(), onPick, false);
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

        /// <summary>Draws the dragged wire from the port to the pointer.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDrag(PointerEventData eventData)
        {
            if (m_lineRenderer == null) m_lineRenderer = gameObject.AddComponent<LineRenderer>();
            m_lineRenderer.enabled = true;
            m_lineRenderer.positionCount = 2;
            m_lineRenderer.SetPosition(0, transform.position);
            m_lineRenderer.SetPosition(1, eventData.position);
        }

        /// <summary>Ends a wire drag: links to the connector under the pointer when the two ports pair; the ports' old links go.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEndDrag(PointerEventData eventData)
        {
            if (m_lineRenderer != null) m_lineRenderer.enabled = false;
            GameObject hit = eventData.pointerCurrentRaycast.gameObject;
            NodeConnector target = hit != null ? hit.GetComponentInParent<NodeConnector>() : null;
            if (target == null || target == this || target.node == node || (target.connectionType ^ NodeBlueprint.ConnectionType.Special) != connectionType)
            {
                Debug.Log("Connection refused: " + connectionType + " -> " + (target != null ? target.connectionType.ToString() : "nothing"));
                return;
            }
            if (other != null && other.other == this) other.other = null;
            if (target.other != null && target.other.other == target) target.other.other = null;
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
            if (board != null && (nodeman == null || nodeman.CanMove)) board.transform.localPosition += (Vector3)eventData.delta;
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
