/*
 * Converts between a Transform or Component and a text path relative to a root object, and exposes
 * the reverse lookup as a graph node. Of and OfComponent build paths, while Resolve and
 * ResolveComponent walk them back and return null on any mismatch. Register adds the GETOBJECTPATH
 * blueprint once, and GetObjectAtPathNode resolves the path in its field against each connected
 * root on every read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    // A sibling-index path is the smallest handle the game's connection graph
    // can carry: Object variables hold references, not stable data. The name is
    // still checked, so reordered geometry makes the old path fail rather than
    // silently retarget.
    internal static class ObjectPath
    {
        /// <summary>
        /// Each segment is the escaped name, '@' and sibling index, collected from target upward
        /// and then reversed. A child Arm at sibling index 2 under a child Body at index 0 yields
        /// "Body@0/Arm@2". Returns "." when target is root, and null when the walk reaches the top
        /// without meeting root.
        /// </summary>
        internal static string Of(Transform root, Transform target)
        {
            List<string> segments = new List<string>();
            for (Transform t = target; t != root; t = t.parent)
            {
                if (t == null) return null;
                segments.Add(Uri.EscapeDataString(t.name) + "@" +
                    t.GetSiblingIndex().ToString(CultureInfo.InvariantCulture));
            }
            segments.Reverse();
            return segments.Count == 0 ? "." : string.Join("/", segments.ToArray());
        }

        internal static GameObject Resolve(GameObject root, string path)
        {
            if (root == null) return null;
            // Component references use the companion Component::path form below.
            int inlineMarker = path == null ? -1 : path.IndexOf("::", StringComparison.Ordinal);
            // Everything from the first "::" onward is dropped, so a component path resolves to
            // the GameObject that holds the component.
            if (inlineMarker >= 0) path = path.Substring(0, inlineMarker);
            if (string.IsNullOrWhiteSpace(path) || path == ".") return root;
            Transform t = root.transform;
            foreach (string part in path.Split('/'))
            {
                // LastIndexOf keeps a name that still contains '@' intact, since the index always
                // follows the final one. NumberStyles.None rejects signs and spaces, so "-1"
                // fails. An out-of-range index or a name that differs from the child's fails the
                // whole path rather than stopping partway.
                int marker = part.LastIndexOf('@');
                int index;
                if (marker < 0 ||
                    !int.TryParse(part.Substring(marker + 1), NumberStyles.None,
                        CultureInfo.InvariantCulture, out index) ||
                    index < 0 || index >= t.childCount)
                    return null;
                t = t.GetChild(index);
                if (t.name != Uri.UnescapeDataString(part.Substring(0, marker))) return null;
            }
            return t.gameObject;
        }

        // A component instance is a stable reference within a running object
        // tree: its GameObject path plus its index among components of that
        // exact type. Concrete type name alone is not unique.
        internal static string OfComponent(Transform root, Component component)
        {
            // Counts earlier components on the same GameObject whose runtime type equals the
            // target's exactly, so subclasses and null entries are not counted; the second
            // BoxCollider on Body@0 becomes "Body@0::UnityEngine.BoxCollider@1".
            int index = 0;
            foreach (Component c in component.GetComponents<Component>())
            {
                if (c == component) break;
                if (c != null && c.GetType() == component.GetType()) index++;
            }
            return Of(root, component.transform) + "::" + component.GetType().FullName +
                "@" + index.ToString(CultureInfo.InvariantCulture);
        }

        internal static Component ResolveComponent(GameObject root, string path)
        {
            GameObject target = Resolve(root, path);
            if (target == null || path == null) return null;
            int marker = path.IndexOf("::", StringComparison.Ordinal);
            // The ordinal follows the last '@', which must lie past "::" plus at least one
            // character of type name. The loop decrements ordinal on each FullName match and
            // returns the match seen while it was zero, so ordinal 1 picks the second.
            int index = path.LastIndexOf('@');
            int ordinal;
            if (marker < 0 || index <= marker + 2 ||
                !int.TryParse(path.Substring(index + 1), NumberStyles.None,
                    CultureInfo.InvariantCulture, out ordinal))
                return null;
            string typeName = path.Substring(marker + 2, index - marker - 2);
            foreach (Component c in target.GetComponents<Component>())
                if (c != null && c.GetType().FullName == typeName && ordinal-- == 0)
                    return c;
            return null;
        }

        internal static void Register()
        {
            Dictionary<string, NodeBlueprint> db = IDK.Main.nodeDatabase;
            // Returns early when the database is missing or already holds the key, so repeated
            // calls register once.
            if (db == null || db.ContainsKey("GETOBJECTPATH")) return;
            AlroTecPlugin.Add(db, "GETOBJECTPATH", "Get object at path", "Data",
                UnityEngine.Color.white,
                new List<NodeBlueprint.ConnectionType>
                {
                    NodeBlueprint.ConnectionType.TargetObjectInput, NodeBlueprint.ConnectionType.TargetObjectInput ^ NodeBlueprint.ConnectionType.Special,
                    NodeBlueprint.ConnectionType.Particle
                },
                new List<NodeBlueprint.Field>
                {
                    AlroTecPlugin.Text("Object or component path (empty = root)")
                },
                typeof(GetObjectAtPathNode));
        }
    }

    public sealed class GetObjectAtPathNode : IValueNode
    {
        public override bool IsDynamic() { return true; }
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit,
            List<Node.Connection> connections, string[] fields)
        { return GetDynamicValue(savedNode, unit, connections, fields); }
        /// <summary>
        /// Both IsDynamic and GetValuePool route here, so the path is resolved again on every read.
        /// A plain path adds one GameObject per root. A component path adds both the GameObject and
        /// the component, because Resolve ignores the suffix, and roots where the path fails add
        /// nothing.
        /// </summary>
        public override ValuePool GetDynamicValue(SavedNode savedNode, Unit unit,
            List<Node.Connection> connections, string[] fields)
        {
            ValuePool pool = new ValuePool();
            string path = X.Get(fields, 0, ".");
            foreach (GameObject root in NodeToolX.Objects(connections, unit))
            {
                GameObject target = ObjectPath.Resolve(root, path);
                if (target != null) pool.AddValue(target);
                Component component = ObjectPath.ResolveComponent(root, path);
                if (component != null) pool.AddValue(component);
            }
            return pool;
        }
    }
}
