// Stand-in of the engine's scenes: Scene handles, SceneManager with its events, single and additive
// loads (run at the end of the frame, as the engine does) and the DontDestroyOnLoad scene. Scenes
// have no asset files: a builder registered by name fills a scene with objects made in code.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }
    public enum UnloadSceneOptions { None, UnloadAllEmbeddedSceneObjects }
    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;
        public LoadSceneParameters(LoadSceneMode mode) { loadSceneMode = mode; }
    }

    internal sealed class SceneData
    {
        internal int Handle;
        internal string Name;
        internal string Path;
        internal int BuildIndex;
        internal bool Loaded = true;
        internal readonly List<GameObject> Roots = new List<GameObject>();
    }

    public struct Scene : IEquatable<Scene>
    {
        private readonly int m_Handle;
        internal Scene(int handle) { m_Handle = handle; }
        internal SceneData Data { get { return SceneManager.Get(m_Handle); } }
        public int handle { get { return m_Handle; } }
        public string name { get { return Data?.Name; } set { if (Data != null) Data.Name = value; } }
        public string path { get { return Data?.Path; } }
        public int buildIndex { get { return Data != null ? Data.BuildIndex : -1; } }
        public bool isLoaded { get { return Data != null && Data.Loaded; } }
        public bool isDirty { get { return false; } }
        public int rootCount { get { return Data != null ? Data.Roots.Count : 0; } }
        public bool IsValid() { return Data != null; }
        public GameObject[] GetRootGameObjects()
        {
            if (Data == null) throw new ArgumentException("The scene is invalid.");
            return Data.Roots.ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }
        public bool Equals(Scene other) { return m_Handle == other.m_Handle; }
        public override bool Equals(object o) { return o is Scene s && Equals(s); }
        public override int GetHashCode() { return m_Handle; }
        public static bool operator ==(Scene a, Scene b) { return a.m_Handle == b.m_Handle; }
        public static bool operator !=(Scene a, Scene b) { return a.m_Handle != b.m_Handle; }
    }

    public static class SceneManager
    {
        private static readonly Dictionary<int, SceneData> s_Scenes = new Dictionary<int, SceneData>();
        private static readonly List<SceneData> s_Order = new List<SceneData>();
        private static SceneData s_Active;
        private static SceneData s_DontDestroy;
        private static int s_NextHandle = 100;
        private static readonly List<Action> s_Pending = new List<Action>();

        /// <summary>Builders that fill a scene when it is loaded by name (set by the host and the stand-ins).</summary>
        public static readonly Dictionary<string, Action<Scene>> Builders = new Dictionary<string, Action<Scene>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Scene names by build index.</summary>
        public static readonly List<string> BuildScenes = new List<string>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        internal static SceneData Get(int handle) { s_Scenes.TryGetValue(handle, out SceneData d); return d; }
        internal static SceneData ActiveData { get { if (s_Active == null) CreateInitial(); return s_Active; } }
        internal static SceneData DontDestroyScene
        {
            get
            {
                if (s_DontDestroy == null)
                {
                    s_DontDestroy = new SceneData { Handle = s_NextHandle++, Name = "DontDestroyOnLoad", Path = "", BuildIndex = -1 };
                    s_Scenes[s_DontDestroy.Handle] = s_DontDestroy;
                }
                return s_DontDestroy;
            }
        }

        private static void CreateInitial() { s_Active = NewScene("Boot", ""); }

        private static SceneData NewScene(string name, string path)
        {
            var d = new SceneData { Handle = s_NextHandle++, Name = name, Path = path ?? "", BuildIndex = BuildScenes.IndexOf(name) };
            s_Scenes[d.Handle] = d;
            s_Order.Add(d);
            return d;
        }

        internal static IEnumerable<SceneData> AllLoaded()
        {
            foreach (SceneData d in s_Order.ToArray()) if (d.Loaded) yield return d;
            if (s_DontDestroy != null) yield return s_DontDestroy;
        }

        public static int sceneCount { get { if (s_Active == null) CreateInitial(); return s_Order.Count; } }
        public static int sceneCountInBuildSettings { get { return BuildScenes.Count; } }
        public static Scene GetSceneAt(int index) { if (s_Active == null) CreateInitial(); return new Scene(s_Order[index].Handle); }
        public static Scene GetActiveScene() { return new Scene(ActiveData.Handle); }
        public static bool SetActiveScene(Scene scene)
        {
            SceneData d = scene.Data;
            if (d == null || !d.Loaded || d == s_DontDestroy) return false;
            Scene prev = GetActiveScene();
            s_Active = d;
            activeSceneChanged?.Invoke(prev, scene);
            return true;
        }
        public static Scene GetSceneByName(string name)
        {
            foreach (SceneData d in s_Order) if (d.Name == name || d.Path == name) return new Scene(d.Handle);
            return default(Scene);
        }
        public static Scene GetSceneByPath(string path) { return GetSceneByName(path); }
        public static Scene GetSceneByBuildIndex(int index) { return index >= 0 && index < BuildScenes.Count ? GetSceneByName(BuildScenes[index]) : default(Scene); }
        public static Scene CreateScene(string sceneName)
        {
            SceneData d = NewScene(sceneName, "");
            return new Scene(d.Handle);
        }
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            // An invalid scene is silently ignored here and a child object is first detached from
            // its parent, while Unity throws an ArgumentException for an invalid scene and moves
            // only root objects.
            if (go == null || scene.Data == null) return;
            go.transform.SetParent(null);
            go.MoveToScene(scene.Data);
        }

        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }
        /// <summary>
        /// A build index outside BuildScenes throws ArgumentOutOfRangeException here before
        /// anything is queued, while Unity logs an error and loads nothing.
        /// </summary>
        public static void LoadScene(int sceneBuildIndex) { LoadScene(BuildScenes[sceneBuildIndex], LoadSceneMode.Single); }
        public static void LoadScene(int sceneBuildIndex, LoadSceneMode mode) { LoadScene(BuildScenes[sceneBuildIndex], mode); }
        /// <summary>
        /// Always returns the invalid default Scene, whose IsValid() is false, while Unity returns
        /// a handle to the scene being loaded.
        /// </summary>
        public static Scene LoadScene(string sceneName, LoadSceneParameters parameters) { LoadScene(sceneName, parameters.loadSceneMode); return default(Scene); }
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            s_Pending.Add(() => LoadNow(sceneName, mode));
        }
        public static AsyncOperation LoadSceneAsync(string sceneName) { return LoadSceneAsync(sceneName, LoadSceneMode.Single); }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex) { return LoadSceneAsync(BuildScenes[sceneBuildIndex], LoadSceneMode.Single); }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode) { return LoadSceneAsync(BuildScenes[sceneBuildIndex], mode); }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneParameters parameters) { return LoadSceneAsync(sceneName, parameters.loadSceneMode); }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            var op = new AsyncOperation();
            // The whole load and Finish happen in one step when the pending loads run, while Unity
            // spreads an async load over several frames.
            s_Pending.Add(() => { LoadNow(sceneName, mode); op.Finish(); });
            return op;
        }
        public static AsyncOperation UnloadSceneAsync(string sceneName) { return UnloadSceneAsync(GetSceneByName(sceneName)); }
        public static AsyncOperation UnloadSceneAsync(int sceneBuildIndex) { return UnloadSceneAsync(GetSceneByBuildIndex(sceneBuildIndex)); }
        /// <summary>
        /// The options argument is ignored, so UnloadAllEmbeddedSceneObjects changes nothing in
        /// this stub.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene, UnloadSceneOptions options) { return UnloadSceneAsync(scene); }
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            var op = new AsyncOperation();
            s_Pending.Add(() => { Unload(scene.Data); op.Finish(); });
            return op;
        }

        /// <summary>Loads a scene at once (the host's first scene).</summary>
        public static Scene LoadNow(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (SceneData d in s_Order.ToArray()) Unload(d);
            string name = sceneName;
            string path = sceneName;
            int slash = name.LastIndexOf('/');
            if (slash >= 0) name = name.Substring(slash + 1);
            if (name.EndsWith(".unity", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 6);
            if (!path.StartsWith("Assets/")) path = "Assets/Scenes/" + name + ".unity";
            // A name with no builder and no entry in BuildScenes still yields an empty loaded
            // scene here, while Unity refuses to load a scene missing from the build settings.
            SceneData data = NewScene(name, path);
            Scene scene = new Scene(data.Handle);
            if (mode == LoadSceneMode.Single || s_Active == null || !s_Active.Loaded)
            {
                Scene prev = s_Active != null ? new Scene(s_Active.Handle) : default(Scene);
                s_Active = data;
                activeSceneChanged?.Invoke(prev, scene);
            }
            SceneData previous = s_Active;
            s_Active = data;
            Engine.BeginSceneBuild();
            try
            {
                if (Builders.TryGetValue(name, out Action<Scene> build)) build(scene);
            }
            catch (Exception e) { Debug.LogException(e); }
            finally
            {
                if (mode == LoadSceneMode.Additive) s_Active = previous;
                Engine.EndSceneBuild();
            }
            sceneLoaded?.Invoke(scene, mode);
            return scene;
        }

        private static void Unload(SceneData d)
        {
            if (d == null || !d.Loaded || d == s_DontDestroy) return;
            foreach (GameObject root in d.Roots.ToArray()) if (Object.IsAlive(root)) root.DestroyNow();
            d.Loaded = false;
            s_Order.Remove(d);
            s_Scenes.Remove(d.Handle);
            sceneUnloaded?.Invoke(new Scene(d.Handle));
            if (s_Active == d) s_Active = s_Order.Count > 0 ? s_Order[0] : null;
        }

        internal static void RunPendingLoads()
        {
            while (s_Pending.Count > 0)
            {
                Action a = s_Pending[0];
                s_Pending.RemoveAt(0);
                a();
            }
        }
    }
}
