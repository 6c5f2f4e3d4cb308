// Stand-in of the engine's player loop. The host calls Engine.Frame() once per frame; it runs the
// lifecycle messages (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable,
// OnDestroy), the coroutines, a simple physics step and the deferred Destroy calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<Behaviour> s_Behaviours = new List<Behaviour>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<Object> s_PendingDestroy = new List<Object>();
        private static readonly List<KeyValuePair<Object, float>> s_DelayedDestroy = new List<KeyValuePair<Object, float>>();
        private static readonly HashSet<MonoBehaviour> s_Invokers = new HashSet<MonoBehaviour>();
        private static readonly Dictionary<string, MethodInfo> s_Methods = new Dictionary<string, MethodInfo>();
        private static float s_FixedAccumulator;

        /// <summary>Frame step in seconds of unscaled time.</summary>
        public static float FrameStep = 0.02f;
        /// <summary>Called once per physics step after FixedUpdate (Physics stand-in).</summary>
        public static event Action PhysicsStep;
        /// <summary>Host hooks, run at the start of each frame (input) and after OnGUI (screen capture).</summary>
        public static event Action BeforeFrame, AfterGUI;

        // ---------------- lifecycle ----------------
        internal static MethodInfo FindMethod(Type type, string name)
        {
            string key = type.AssemblyQualifiedName + "::" + name;
            lock (s_Methods)
            {
                if (s_Methods.TryGetValue(key, out MethodInfo m)) return m;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                {
                    foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (mi.Name == name && mi.GetParameters().Length <= 1 && !mi.IsGenericMethodDefinition && !mi.IsAbstract) { m = mi; break; }
                    if (m != null) break;
                }
                s_Methods[key] = m;
                return m;
            }
        }

        internal static object InvokeMessage(object target, string name, object arg = null)
        {
            MethodInfo m = FindMethod(target.GetType(), name);
            if (m == null) return null;
            try
            {
                object r = m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
                if (r is IEnumerator e && target is MonoBehaviour mb && (name == "Start" || m.ReturnType == typeof(IEnumerator))) mb.StartCoroutine(e);
                return r;
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        internal static void ComponentAdded(Component c)
        {
            if (!(c is Behaviour b)) return;
            lock (s_Behaviours) s_Behaviours.Add(b);
            if (s_Defer > 0) { s_Deferred.Add(b); return; }
            if (c.gameObject.activeInHierarchy) Wake(b);
        }

        private static int s_Defer;
        private static readonly List<Behaviour> s_Deferred = new List<Behaviour>();

        /// <summary>While a scene is being built, Awake/OnEnable wait until every object of the scene exists.</summary>
        internal static void BeginSceneBuild() { s_Defer++; }
        internal static void EndSceneBuild()
        {
            if (--s_Defer > 0) return;
            Behaviour[] batch = s_Deferred.ToArray();
            s_Deferred.Clear();
            foreach (Behaviour b in batch) if (!b.m_Destroyed && b.gameObject != null && b.gameObject.activeInHierarchy) Wake(b);
        }

        private static void Wake(Behaviour b)
        {
            if (b.m_Destroyed) return;
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                if (b is MonoBehaviour) InvokeMessage(b, "Awake");
            }
            if (b.m_Enabled && !b.m_EnabledCalled && !b.m_Destroyed && b.gameObject.activeInHierarchy)
            {
                b.m_EnabledCalled = true;
                if (b is MonoBehaviour) InvokeMessage(b, "OnEnable");
            }
        }

        private static void Disable(Behaviour b)
        {
            if (!b.m_EnabledCalled) return;
            b.m_EnabledCalled = false;
            if (b is MonoBehaviour) InvokeMessage(b, "OnDisable");
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!b.m_Awoken || b.gameObject == null || !b.gameObject.activeInHierarchy) return;
            if (b.m_Enabled) Wake(b); else Disable(b);
        }

        internal static void HierarchyActiveChanged(GameObject go, bool active)
        {
            var all = new List<Component>();
            CollectTree(go, all);
            foreach (Component c in all)
            {
                if (!(c is Behaviour b) || b.m_Destroyed) continue;
                if (active) { if (c.gameObject.activeInHierarchy && s_Defer == 0) Wake(b); }
                else
                {
                    Disable(b);
                    if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
        }

        internal static void CollectTree(GameObject go, List<Component> into)
        {
            into.AddRange(go.ComponentList);
            foreach (Transform t in go.transform.m_Children.ToArray()) CollectTree(t.gameObject, into);
        }

        internal static List<Component> Walk(GameObject go, Type type, bool includeInactive)
        {
            var list = new List<Component>();
            WalkInto(go, type, includeInactive, list);
            return list;
        }
        private static void WalkInto(GameObject go, Type type, bool includeInactive, List<Component> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.ComponentList) if (Object.IsAlive(c) && type.IsInstanceOfType(c)) list.Add(c);
            foreach (Transform t in go.transform.m_Children.ToArray()) WalkInto(t.gameObject, type, includeInactive, list);
        }

        // ---------------- destruction ----------------
        internal static void QueueDestroy(Object o) { if (!s_PendingDestroy.Contains(o)) s_PendingDestroy.Add(o); }
        internal static void DestroyLater(Object o, float when) { s_DelayedDestroy.Add(new KeyValuePair<Object, float>(o, when)); }

        internal static void DestroyComponent(Component c)
        {
            if (c is Behaviour b)
            {
                Disable(b);
                if (b.m_Awoken && b is MonoBehaviour) InvokeMessage(b, "OnDestroy");
                if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                lock (s_Behaviours) s_Behaviours.Remove(b);
            }
            c.gameObject?.RemoveComponent(c);
            c.MarkDestroyed();
        }

        internal static void DestroyGameObject(GameObject go)
        {
            var all = new List<Component>();
            CollectTree(go, all);
            foreach (Component c in all) if (c is Behaviour b && !b.m_Destroyed) Disable(b);
            foreach (Component c in all)
                if (c is Behaviour b && !b.m_Destroyed)
                {
                    if (b.m_Awoken && b is MonoBehaviour) InvokeMessage(b, "OnDestroy");
                    if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                    lock (s_Behaviours) s_Behaviours.Remove(b);
                }
            Transform t = go.transform;
            if (t.m_Parent != null) { t.m_Parent.m_Children.Remove(t); t.m_Parent = null; }
            var gos = new List<GameObject>();
            foreach (Component c in all) { if (c is Transform tr) gos.Add(tr.gameObject); else c.MarkDestroyed(); }
            foreach (GameObject g in gos) { g.transform.MarkDestroyed(); g.DestroyedCleanup(); }
        }

        private static void FlushDestroys()
        {
            for (int i = s_DelayedDestroy.Count - 1; i >= 0; i--)
                if (s_DelayedDestroy[i].Value <= Time.time) { QueueDestroy(s_DelayedDestroy[i].Key); s_DelayedDestroy.RemoveAt(i); }
            while (s_PendingDestroy.Count > 0)
            {
                Object[] batch = s_PendingDestroy.ToArray();
                s_PendingDestroy.Clear();
                foreach (Object o in batch) if (Object.IsAlive(o)) o.DestroyNow();
            }
        }

        // ---------------- searches ----------------
        internal static List<Object> Search(Type type, bool includeInactive)
        {
            var list = new List<Object>();
            if (type == typeof(GameObject))
            {
                foreach (SceneData s in SceneManager.AllLoaded())
                    foreach (GameObject root in s.Roots.ToArray())
                        foreach (Component t in Walk(root, typeof(Transform), includeInactive)) list.Add(t.gameObject);
            }
            else if (typeof(Component).IsAssignableFrom(type) || type.IsInterface)
            {
                foreach (SceneData s in SceneManager.AllLoaded())
                    foreach (GameObject root in s.Roots.ToArray())
                        foreach (Component c in Walk(root, type, includeInactive))
                            if (includeInactive || !(c is Behaviour b) || b.enabled || true) list.Add(c);
            }
            else
            {
                lock (Object.s_Live) foreach (Object o in Object.s_Live) if (type.IsInstanceOfType(o) && Object.IsAlive(o)) list.Add(o);
            }
            list.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return list;
        }

        internal static List<Object> AllLive(Type type)
        {
            var list = new List<Object>();
            lock (Object.s_Live) foreach (Object o in Object.s_Live) if (type.IsInstanceOfType(o) && Object.IsAlive(o)) list.Add(o);
            return list;
        }

        // ---------------- coroutines ----------------
        internal static void StartCoroutine(Coroutine co) { s_Coroutines.Add(co); Step(co); }

        internal static void TrackInvokes(MonoBehaviour mb) { s_Invokers.Add(mb); }

        /// <summary>Advances a coroutine until it yields something to wait for.</summary>
        private static void Step(Coroutine co)
        {
            co.Waiting = null;
            while (!co.Done)
            {
                if (!Object.IsAlive(co.Owner) || !co.Owner.gameObject.activeInHierarchy) { co.Stop(); break; }
                IEnumerator top = co.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.Stop(); break; }
                if (!more)
                {
                    co.Stack.Pop();
                    if (co.Stack.Count == 0) { co.Done = true; co.Owner?.m_Coroutines.Remove(co); break; }
                    continue;
                }
                object y = top.Current;
                if (y == null) { co.Waiting = "frame"; return; }
                if (y is WaitForSeconds ws) { co.Waiting = y; co.WaitUntil = Time.time + ws.m_Seconds; return; }
                if (y is WaitForFixedUpdate || y is WaitForEndOfFrame) { co.Waiting = y; return; }
                if (y is Coroutine other) { if (other.Done) continue; co.Waiting = y; return; }
                if (y is AsyncOperation op) { if (op.isDone) continue; co.Waiting = y; return; }
                if (y is IEnumerator nested) { co.Stack.Push(nested); continue; }
                co.Waiting = "frame"; return;
            }
        }

        private static void RunCoroutines(Func<Coroutine, bool> ready)
        {
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (co.Done) continue;
                if (ready(co)) Step(co);
            }
            s_Coroutines.RemoveAll(c => c.Done);
        }

        private static bool ReadyAfterUpdate(Coroutine co)
        {
            object w = co.Waiting;
            if (w == null || w is string) return true;
            if (w is WaitForSeconds) return Time.time >= co.WaitUntil;
            if (w is Coroutine other) return other.Done;
            if (w is AsyncOperation op) return op.isDone;
            return false;
        }

        // ---------------- the frame ----------------
        private static Behaviour[] Snapshot() { lock (s_Behaviours) return s_Behaviours.ToArray(); }

        private static void Broadcast(string message)
        {
            foreach (Behaviour b in Snapshot())
                if (b is MonoBehaviour && b.isActiveAndEnabled && b.m_Started) InvokeMessage(b, message);
        }

        /// <summary>Runs one frame of FrameStep unscaled seconds.</summary>
        public static void Frame()
        {
            Time.BeginFrame(FrameStep);
            BeforeFrame?.Invoke();
            // Start runs before the first Update a behaviour receives.
            RunStarts();
            s_FixedAccumulator += FrameStep * Time.timeScale;
            int steps = 0;
            while (s_FixedAccumulator >= Time.fixedDeltaTime - 1e-6f && steps < 8)
            {
                s_FixedAccumulator -= Time.fixedDeltaTime;
                steps++;
                Time.inFixedTimeStep = true;
                Time.fixedTime += Time.fixedDeltaTime;
                Broadcast("FixedUpdate");
                Physics.AutoStep();
                PhysicsStep?.Invoke();
                RunCoroutines(co => co.Waiting is WaitForFixedUpdate);
                Time.inFixedTimeStep = false;
            }
            RunStarts();
            Broadcast("Update");
            RunInvokes();
            RunCoroutines(ReadyAfterUpdate);
            Broadcast("LateUpdate");
            GL.BeginFrame();
            Broadcast("OnRenderObject");
            GL.EndFrame();
            Broadcast("OnGUI");
            ScreenText.EndGUI();
            AfterGUI?.Invoke();
            RunCoroutines(co => co.Waiting is WaitForEndOfFrame);
            FlushDestroys();
            SceneManager.RunPendingLoads();
            Input.EndFrame();
        }

        private static void RunStarts()
        {
            foreach (Behaviour b in Snapshot())
                if (!b.m_Started && b.isActiveAndEnabled)
                {
                    b.m_Started = true;
                    if (b is MonoBehaviour) InvokeMessage(b, "Start");
                }
        }

        private static void RunInvokes()
        {
            foreach (MonoBehaviour mb in new List<MonoBehaviour>(s_Invokers))
            {
                if (!Object.IsAlive(mb)) { s_Invokers.Remove(mb); continue; }
                for (int i = 0; i < mb.m_Invokes.Count; i++)
                {
                    var p = mb.m_Invokes[i];
                    if (p.Value > Time.time) continue;
                    mb.m_Invokes.RemoveAt(i--);
                    InvokeMessage(mb, p.Key);
                }
            }
        }

        /// <summary>Destroys every object of every scene (quit).</summary>
        public static void Quit()
        {
            foreach (Behaviour b in Snapshot()) if (b is MonoBehaviour && !b.m_Destroyed && b.m_Awoken) InvokeMessage(b, "OnApplicationQuit");
            foreach (SceneData s in SceneManager.AllLoaded())
                foreach (GameObject root in s.Roots.ToArray()) if (Object.IsAlive(root)) root.DestroyNow();
        }
    }
}
