/*
 * Takes over InControl's singleton lookup for each closed SingletonMonoBehavior<T> base, reading
 * and writing the base's private static instance, hasInstance, instanceId and lockObject fields
 * through reflection handles cached per base in a State. Targets finds these bases and hands their
 * lifecycle methods to Harmony, validating each field layout on the way. Awake and Enforce, called
 * from patch prefixes, both go through Acquire. Under the base's own lock, Acquire either returns
 * the recorded instance or scans the scene once and records the component with the lowest sibling
 * index. During play, every other instance is disabled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace AlroTec
{
    internal static class InControlSearchRuntime
    {
        /// <summary>
        /// Closed singleton base types, filled on the first Targets call and reused by later calls.
        /// </summary>
        private static List<Type> _bases;
        /// <summary>
        /// Counters that cap Awake info logs and Report error logs at eight each.
        /// </summary>
        private static int _diagnostics;
        private static int _errors;
        /// <summary>
        /// Flags for the base's private static fields; DeclaredOnly keeps the lookup on the closed
        /// base type itself.
        /// </summary>
        private const BindingFlags Declared = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly;
        internal static bool IsInstanceGetter(MethodInfo method)
        {
            // True only for a static, parameterless, non-generic get_Instance declared on a closed
            // SingletonMonoBehavior<X> whose return type is exactly X.
            if (method == null || !method.IsStatic || method.Name != "get_Instance" || method.ContainsGenericParameters || method.GetParameters().Length != 0) return false;
            var declaring = method.DeclaringType;
            return declaring != null && declaring.IsGenericType && declaring.GetGenericTypeDefinition() == typeof(InControl.SingletonMonoBehavior<>) && method.ReturnType == declaring.GetGenericArguments()[0];
        }
        public static T GetInstance<T>() where T : MonoBehaviour
        {
            MonoBehaviour[] found;
            return (T)Acquire(GetState(typeof(InControl.SingletonMonoBehavior<T>)), out found);
        }
        /// <summary>
        /// Reflection handles for one closed base, plus the lock object read once from its static
        /// lockObject field.
        /// </summary>
        sealed class State
        {
            internal Type ComponentType;
            internal FieldInfo Instance, HasInstance, InstanceId;
            internal object Sync;
            internal Func<MonoBehaviour[]> Scan;
        }
        /// <summary>
        /// A base that fails validation throws before it is added here, so nothing is cached for it
        /// and the next call checks it again.
        /// </summary>
        static readonly Dictionary<Type, State> States = new Dictionary<Type, State>();
        static State GetState(Type type)
        {
            State state;
            if (States.TryGetValue(type, out state)) return state;
            var componentType = type.GetGenericArguments()[0];
            var instance = type.GetField("instance", Declared);
            var hasInstance = type.GetField("hasInstance", Declared);
            var instanceId = type.GetField("instanceId", Declared);
            var sync = type.GetField("lockObject", Declared);
            // A missing field or a changed field type throws instead of writing through a
            // mismatched field.
            if (instance == null || instance.FieldType != componentType || hasInstance == null || hasInstance.FieldType != typeof(bool) ||
                instanceId == null || instanceId.FieldType != typeof(int) || sync == null || sync.FieldType != typeof(object))
                throw new InvalidOperationException("InControl singleton layout changed: " + type);
            state = new State { ComponentType = componentType, Instance = instance, HasInstance = hasInstance, InstanceId = instanceId, Sync = sync.GetValue(null) };
            // Binds Scan<T> to the componentType type, so later scans need no reflection.
            state.Scan = (Func<MonoBehaviour[]>)Delegate.CreateDelegate(typeof(Func<MonoBehaviour[]>), typeof(InControlSearchRuntime).GetMethod("Scan", BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(componentType));
            // Acquire locks on this object, so a null is rejected before the state is cached.
            if (state.Sync == null) throw new InvalidOperationException("InControl singleton lock unavailable: " + type);
            States.Add(type, state); return state;
        }
        static State GetState(MonoBehaviour value)
        {
            // Walks up from the runtime type, so a deeper subclass still finds its
            // SingletonMonoBehavior<> base.
            for (var type = value.GetType(); type != null; type = type.BaseType)
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(InControl.SingletonMonoBehavior<>)) return GetState(type);
            throw new InvalidOperationException("No InControl singleton base on " + value.GetType());
        }
        static MonoBehaviour[] Scan<T>() where T : MonoBehaviour
        {
            var found = SafeSearch.FindObjectsOfType<T>();
            // Sorts by sibling index so the choice is stable: indices 3, 0 and 5 put the index-0
            // component first.
            Array.Sort(found, (a, b) => a.transform.GetSiblingIndex().CompareTo(b.transform.GetSiblingIndex()));
            return found;
        }
        static MonoBehaviour Acquire(State state, out MonoBehaviour[] found)
        {
            lock (state.Sync)
            {
                found = null;
                // Here found stays null, which tells Awake that no scan took place.
                if ((bool)state.HasInstance.GetValue(null)) return (MonoBehaviour)state.Instance.GetValue(null);
                found = state.Scan();
                var selected = found.Length == 0 ? null : found[0];
                // The field is written before the empty check, so an empty scan leaves it null
                // with hasInstance still false, and the next call scans again.
                state.Instance.SetValue(null, selected);
                if (selected == null) throw new Exception("The instance of singleton component " + state.ComponentType + " was requested, but it doesn't appear to exist in the scene.");
                state.HasInstance.SetValue(null, true); state.InstanceId.SetValue(null, selected.GetInstanceID());
                return selected;
            }
        }
        internal static bool Awake(MonoBehaviour value)
        {
            if (!Application.isPlaying) return false;
            try
            {
                var state = GetState(value);
                MonoBehaviour[] found;
                // Relies on Unity's object-to-bool conversion, so a recorded instance that has
                // since been destroyed also returns false here.
                if (!Acquire(state, out found)) return false;
                var id = (int)state.InstanceId.GetValue(null);
                if (value.GetInstanceID() != id) value.enabled = false;
                // A cached result comes back without a list, so a scan is made here to find the
                // other instances to disable.
                if (found == null) found = state.Scan();
                foreach (var component in found) if (component != null && component.GetInstanceID() != id) component.enabled = false;
                if (_diagnostics++ < 8 && CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogInfo("(Input singleton) Awake " + state.ComponentType.FullName + " instances=" + found.Length + " selected=" + id + "; hierarchy search, original lifecycle retained.");
            }
            catch (Exception error) { Report(error); }
            // Every path returns false, which as a Harmony prefix result skips the original Awake
            // body.
            return false;
        }
        internal static bool Enforce(MonoBehaviour value)
        {
            MonoBehaviour[] found;
            var selected = Acquire(GetState(value), out found);
            // The selected instance gets false; any other instance is disabled during play and
            // gets true.
            if (value.GetInstanceID() == selected.GetInstanceID()) return false;
            if (Application.isPlaying) value.enabled = false; return true;
        }
        internal static void Report(Exception error)
        {
            if (_errors++ < 8 && CrashGuardPlugin.Log != null) CrashGuardPlugin.Log.LogError("(Input singleton) Initialization withheld; unsafe native search will not be retried. " + error);
        }
        internal static IEnumerable<MethodBase> Targets(String name)
        {
            if (_bases == null)
            {
                var bases = new HashSet<Type>(); var assemblies = new HashSet<Assembly>();
                assemblies.Add(typeof(InControl.InControlManager).Assembly); assemblies.Add(typeof(Landfall.TABS.MainMenuUnitSpawner).Assembly);
                CrashGuardPlugin.AddOptionalAbilityCreator(assemblies);
                foreach (var assembly in assemblies)
                {
                    Type[] types;
                    // If loading is partial, the types that did load are still searched, and null
                    // entries are skipped below.
                    try { types = assembly.GetTypes(); } catch (ReflectionTypeLoadException loaded) { types = loaded.Types; }
                    foreach (var type in types)
                    {
                        if (type == null || type.ContainsGenericParameters) continue;
                        for (var current = type; current != null; current = current.BaseType)
                            if (current.IsGenericType && current.GetGenericTypeDefinition() == typeof(InControl.SingletonMonoBehavior<>)) { bases.Add(current); break; }
                    }
                }
                _bases = new List<Type>(bases);
            }
            foreach (var type in _bases)
            {
                // Expose layout/lock failures during patch enumeration so Harmony cannot install a partial fix.
                GetState(type);
                var method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                // A missing method, or one that MethodPatchSafety rejects, throws during
                // enumeration instead of being skipped.
                if (method == null || !MethodPatchSafety.Allows(method)) throw new InvalidOperationException("InControl lifecycle method unavailable: " + type + "." + name);
                yield return method;
            }
        }
    }
}
