/*
 * Sets a spawned node's field value by index. It finds the field through the blueprint field's
 * name under the node's "Fields" child. Throws InvalidOperationException when the child or its
 * NodeField is missing.
 */
using IDK;
using System;
using UnityEngine;

namespace AlroTec
{
    internal static class NodeFieldDefaults
    {
        internal static void Set(Node node, int index, string value)
        {
            Transform fields = node.transform.Find("Fields");
            // The blueprint list indexer throws if index is out of range.
            Transform fieldTransform = fields == null ? null : fields.Find(node.blueprint.fields[index].name);
            NodeField field = fieldTransform == null ? null : fieldTransform.GetComponentInChildren<NodeField>(true);
            if (field == null) throw new InvalidOperationException("Cannot find node field " + index);
            field.Value = value;
        }
    }
}
