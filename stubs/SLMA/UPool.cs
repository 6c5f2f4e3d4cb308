// Stand-in of the optional SLMA library's object pool: other plugins add named objects (custom
// props and items) that the game can then use; the pool keeps them by name.
using System.Collections.Generic;
using UnityEngine;

namespace SLMA
{
    public class UPool
    {
        private static UPool s_Pool;
        public static UPool MyPool { get { return s_Pool ?? (s_Pool = new UPool()); } }

        public readonly Dictionary<string, GameObject> Objects = new Dictionary<string, GameObject>();

        /// <summary>Keeps the object under its name (hidden and persistent as asked) and returns the stored object.</summary>
        public GameObject AddObject(string name, GameObject obj, bool hide, HideFlags flags, Sprite icon, int id, bool dontDestroy)
        {
            GameObject stored;
            if (Objects.TryGetValue(name, out stored) && stored != null) return stored;
            obj.name = name;
            obj.hideFlags = flags;
            if (hide) obj.SetActive(false);
            if (dontDestroy) Object.DontDestroyOnLoad(obj);
            Objects[name] = obj;
            Debug.Log("UPool: added " + name + " (" + string.Join(", ", System.Array.ConvertAll(obj.GetComponents<Component>(), c => c.GetType().Name)) + ")");
            return obj;
        }
    }
}
