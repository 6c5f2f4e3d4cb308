// Stand-in of small engine packages the plugins name: Unity.Entities (World and its managers,
// GameObjectEntity), Unity.Profiling, UnityEngine.Profiling, UnityEngine.AI and UnityEngine.Device.
using System;
using System.Collections.Generic;

namespace Unity.Entities
{
    public class World
    {
        private readonly Dictionary<Type, object> m_Managers = new Dictionary<Type, object>();
        public static World Active { get; set; }
        public string Name { get; }
        public World(string name) { Name = name; }
        /// <summary>One manager per type, created on first request.</summary>
        public T GetOrCreateManager<T>() where T : class
        {
            if (!m_Managers.TryGetValue(typeof(T), out object m)) m_Managers[typeof(T)] = m = Activator.CreateInstance(typeof(T), true);
            return (T)m;
        }
    }

    public class GameObjectEntity : UnityEngine.MonoBehaviour { }
}

namespace Unity.Profiling
{
    public struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
        public void Begin() { }
        public void End() { }
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        /// <summary>A rough size: mesh vertex and index data, texture pixels, else 0.</summary>
        public static long GetRuntimeMemorySizeLong(Object o)
        {
            if (o is Mesh m) return m.vertexCount * 48L + m.GetIndices(0).Length * 4L;
            if (o is Texture t) return (long)t.width * t.height * 4L;
            return 0L;
        }
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour { }
}

namespace UnityEngine.Device
{
    public static class SystemInfo { }
}
