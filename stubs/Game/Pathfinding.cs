// Stand-in of the pathfinding package that the game ships and of the game's nav-path system. Each
// method that the crash guard rewrites holds the object search it is known for; the searches feed
// a plain list of graph objects, and no path is ever computed.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The scene's pathfinding core.</summary>
public class AstarPath : MonoBehaviour
{
    public static AstarPath active;
    public List<Pathfinding.GraphModifier> modifiers = new List<Pathfinding.GraphModifier>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void FindAstarPath()
    {
        if (active == null) active = UnityEngine.Object.FindObjectOfType<AstarPath>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        // Only registers this instance as active, warns about duplicates and gathers the
        // modifiers; the package's own Awake also sets up path processing and the graph data, so
        // no graph exists and no path is ever searched here.
        active = this;
        AstarPath[] all = UnityEngine.Object.FindObjectsOfType<AstarPath>();
        if (all.Length > 1) Debug.LogWarning("Multiple AstarPath components in the scene");
        modifiers = Pathfinding.GraphModifier.FindAllModifiers();
    }
}

/// <summary>Asks for paths for one agent.</summary>
public class Seeker : MonoBehaviour { }

namespace Pathfinding
{
    public class GraphModifier : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<GraphModifier> FindAllModifiers()
        {
            return new List<GraphModifier>(UnityEngine.Object.FindObjectsOfType<GraphModifier>());
        }
    }

    public class RecastMeshObj : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void GetAllInBounds(List<RecastMeshObj> buffer, Bounds bounds)
        {
            // Only objects whose transform position lies inside the bounds are added; the
            // package's own version tests each object's bounds for overlap, so an object that only
            // partly reaches into the bounds is missed here.
            foreach (RecastMeshObj o in UnityEngine.Object.FindObjectsOfType<RecastMeshObj>())
                if (bounds.Contains(o.transform.position)) buffer.Add(o);
        }
    }

    public class RelevantGraphSurface : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static RelevantGraphSurface[] FindAllGraphSurfaces()
        {
            return UnityEngine.Object.FindObjectsOfType<RelevantGraphSurface>();
        }
    }

    public class UnityReferenceHelper : MonoBehaviour
    {
        public string guid = "";
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reset()
        {
            if (string.IsNullOrEmpty(guid)) guid = Guid.NewGuid().ToString();
            foreach (UnityReferenceHelper other in UnityEngine.Object.FindObjectsOfType<UnityReferenceHelper>())
                if (other != this && other.guid == guid) guid = Guid.NewGuid().ToString();
        }
    }
}

namespace Pathfinding.Recast
{
    public class RecastMeshGatherer
    {
        public readonly List<MeshFilter> meshes = new List<MeshFilter>();
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CollectSceneMeshes()
        {
            meshes.Clear();
            meshes.AddRange(UnityEngine.Object.FindObjectsOfType<MeshFilter>());
        }
    }
}

namespace Pathfinding.Serialization
{
    public class GraphSerializationContext
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UnityEngine.Object DeserializeUnityObject(string guid)
        {
            foreach (UnityReferenceHelper h in UnityEngine.Object.FindObjectsOfType<UnityReferenceHelper>())
                if (h.guid == guid) return h.gameObject;
            return null;
        }
    }

    public class TinyJsonDeserializer
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public UnityEngine.Object DeserializeUnityObjectInner(string guid, Type type)
        {
            foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(typeof(UnityReferenceHelper)))
                if (((UnityReferenceHelper)o).guid == guid) return ((UnityReferenceHelper)o).gameObject;
            return null;
        }
    }
}

namespace Landfall.TABS.AI.Systems
{
    /// <summary>The battle's nav-path system: needs the scene's pathfinder and seekers.</summary>
    public class CalculateNavPathSystem
    {
        public AstarPath astar;
        public Seeker seeker;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnStartRunning()
        {
            astar = UnityEngine.Object.FindObjectOfType<AstarPath>();
            seeker = UnityEngine.Object.FindObjectOfType<Seeker>();
            Debug.Log("Nav path system running: pathfinder " + (astar != null ? "#" + astar.GetInstanceID() : "none") + ", seeker " + (seeker != null ? "#" + seeker.GetInstanceID() : "none"));
        }
    }
}
