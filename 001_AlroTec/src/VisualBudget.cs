/*
 * Tracks batches of purely visual objects and hides whole batches, by setting forceRenderingOff on
 * their renderers and SuppressRendering on their providers, when a group, renderer, distance or
 * age budget is exceeded. Admit classifies each root with Pure and snapshots every renderer's
 * current flag. It then tags each root with a VisualBudgetMember pointing at one shared Record,
 * and either hides the batch at once or counts it as active. Tick hides records older than
 * MaxSeconds and drops records that are hidden or whose members were all destroyed, while
 * OnDestroy counts members down. VisualGroupingPatch wraps object-creating RunNode coroutines so
 * each step runs inside a VisualGroup scope.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    // Hides only returned renderers and the explicit providers in the live group. No component disable/removal/freeze.
    internal static class VisualBudget
    {
        /// <summary>
        /// A budget whose value is zero or less is switched off; Admit and Tick test each one for
        /// being positive before applying it.
        /// </summary>
        internal static float MaxDistance = 0f, MaxSeconds;
        /// <summary>
        /// MaxParticlesPerSystem only lowers main.maxParticles on groups that stay visible at
        /// admission.
        /// </summary>
        internal static int MaxGroups = 96, MaxRenderers = 512, MaxParticlesPerSystem = 0;
        /// <summary>
        /// Suppressed counts batches hidden at admission and Unclassified counts batches rejected
        /// by Pure; both feed Status only.
        /// </summary>
        internal static long Suppressed, Unclassified;
        /// <summary>
        /// Totals for visible records, raised in Admit and lowered once per record by Release.
        /// </summary>
        internal static int ActiveGroups, ActiveRenderers;
        private static float _nextTick;
        internal sealed class Record
        {
            internal readonly List<Renderer> Renderers = new List<Renderer>();
            internal readonly List<MonoBehaviour> Providers = new List<MonoBehaviour>();
            internal readonly List<GameObject> Roots = new List<GameObject>();
            /// <summary>
            /// Flag values as they were at admission, before any Hide; CopyPresentation reads them.
            /// </summary>
            internal readonly Dictionary<Renderer, bool> BeforeOff = new Dictionary<Renderer, bool>();
            /// <summary>
            /// Number of tagged roots still alive; each member's OnDestroy subtracts one.
            /// </summary>
            internal int Remaining;
            internal float Started;
            internal bool Visible;
            /// <summary>
            /// Hiding is one-way: nothing here clears forceRenderingOff or SuppressRendering again.
            /// </summary>
            internal void Hide()
            {
                foreach (var renderer in Renderers) if (renderer != null) renderer.forceRenderingOff = true;
                foreach (var provider in Providers) if (provider != null) ((IRuntimeVisualParticipant)provider).SuppressRendering = true;
                Release();
            }
            internal void Release()
            {
                // The Visible guard keeps counters from dropping twice, e.g. Tick hides a record
                // and later its last member is destroyed; batches hidden at admission were never
                // counted, so Release does nothing for them.
                if (!Visible) return;
                Visible = false; ActiveGroups--; ActiveRenderers -= Renderers.Count;
            }
        }
        private static readonly List<Record> Records = new List<Record>();
        /// <summary>
        /// Walks every component, including those on inactive children, and returns false on the
        /// first one outside the accepted set. The lists may already be partly filled on failure,
        /// so callers discard them.
        /// </summary>
        internal static bool Pure(GameObject root, List<Renderer> renderers, List<MonoBehaviour> providers,
            List<ParticleSystem> particles)
        {
            foreach (var component in root.GetComponentsInChildren<Component>(true))
            {
                // A null entry, such as a missing script, disqualifies the root.
                if (component == null) return false;
                if (component is Transform || component is MeshFilter || component is Renderer) { if (component is Renderer renderer) renderers.Add(renderer); continue; }
                if (component is ParticleSystem particle)
                {
                    if (particle.collision.enabled || particle.trigger.enabled || particle.subEmitters.enabled) return false;
                    particles.Add(particle); continue;
                }
                if (component is IRuntimeVisualParticipant visual && visual.PureVisual) { providers.Add((MonoBehaviour)component); continue; }
                if (component is ObjectTintDriver || component is VisualBudgetMember) continue;
                if (component is RuntimeObjectTemplate template && !template.HasCopy) continue;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Takes one batch of roots; a single impure root rejects the whole batch before anything
        /// is tagged.
        /// </summary>
        internal static void Admit(List<GameObject> roots)
        {
            // With every budget off nothing is tracked and no members are added.
            if (MaxGroups <= 0 && MaxRenderers <= 0 && MaxDistance <= 0 && MaxSeconds <= 0 && MaxParticlesPerSystem <= 0) return;
            var record = new Record(); var particles = new List<ParticleSystem>();
            foreach (var root in roots)
            {
                // Roots already inside a managed hierarchy are skipped, so an object belongs to at
                // most one record.
                if (root == null || ManagedAncestor(root.transform)) continue;
                if (!Pure(root, record.Renderers, record.Providers, particles)) { Unclassified++; return; }
                record.Roots.Add(root);
            }
            if (record.Roots.Count == 0 || record.Renderers.Count == 0) return;
            // Example: MaxRenderers 512, ActiveRenderers 500, a batch of 20 renderers gives 520 >
            // 512, so the batch is hidden.
            bool hide = (MaxGroups > 0 && ActiveGroups >= MaxGroups)
                || (MaxRenderers > 0 && ActiveRenderers + record.Renderers.Count > MaxRenderers);
            // The batch is hidden unless at least one root is within MaxDistance of the main
            // camera; squared lengths are compared, so MaxDistance 50 means sqrMagnitude up to
            // 2500.
            if (!hide && MaxDistance > 0 && Camera.main != null)
            {
                hide = true;
                foreach (var root in record.Roots)
                    if ((root.transform.position - Camera.main.transform.position).sqrMagnitude <= MaxDistance * MaxDistance) { hide = false; break; }
            }
            // Snapshot before Hide so copies can get the original flag back.
            foreach (var renderer in record.Renderers) record.BeforeOff[renderer] = renderer.forceRenderingOff;
            record.Remaining = record.Roots.Count;
            foreach (var root in record.Roots)
            {
                // Hidden batches are tagged too, so ManagedAncestor and CopyPresentation still
                // recognise them.
                var member = root.GetComponent<VisualBudgetMember>();
                if (member == null) member = root.AddComponent<VisualBudgetMember>();
                member.Record = record;
            }
            // Hidden batches never enter Records; Hide's Release is a no-op because Visible is
            // still false.
            if (hide) { record.Hide(); Suppressed++; return; }
            if (MaxParticlesPerSystem > 0)
                foreach (var particle in particles)
                {
                    var main = particle.main;
                    main.maxParticles = Mathf.Min(main.maxParticles, MaxParticlesPerSystem);
                }
            // Unscaled time keeps the MaxSeconds age independent of Time.timeScale.
            record.Visible = true; record.Started = Time.unscaledTime; ActiveGroups++; ActiveRenderers += record.Renderers.Count;
            Records.Add(record);
        }
        /// <summary>
        /// Checks the object itself and then every parent for a member that still holds a Record.
        /// </summary>
        private static bool ManagedAncestor(Transform current)
        {
            while (current != null)
            {
                var member = current.GetComponent<VisualBudgetMember>();
                if (member != null && member.Record != null) return true;
                current = current.parent;
            }
            return false;
        }
        /// <summary>
        /// When the source lies inside a managed group, each copied renderer gets the pre-hide flag
        /// of the source renderer at the same GetComponentsInChildren index. Extra renderers on
        /// either side and renderers missing from BeforeOff are left as they are.
        /// </summary>
        internal static T CopyPresentation<T>(T source, T copy) where T : UnityEngine.Object
        {
            var sourceObject = source as GameObject ?? (source as Component)?.gameObject;
            var copyObject = copy as GameObject ?? (copy as Component)?.gameObject;
            if (sourceObject == null || copyObject == null) return copy;
            var member = sourceObject.GetComponentInParent<VisualBudgetMember>();
            if (member == null || member.Record == null) return copy;
            var oldRenderers = sourceObject.GetComponentsInChildren<Renderer>(true);
            var newRenderers = copyObject.GetComponentsInChildren<Renderer>(true);
            for (var index = 0; index < oldRenderers.Length && index < newRenderers.Length; index++)
                if (member.Record.BeforeOff.TryGetValue(oldRenderers[index], out bool off)) newRenderers[index].forceRenderingOff = off;
            return copy;
        }
        /// <summary>
        /// Runs its work at most every 0.25 s of unscaled time; iterating backwards lets RemoveAt
        /// leave unvisited indices unchanged.
        /// </summary>
        internal static void Tick()
        {
            if (Time.unscaledTime < _nextTick) return; _nextTick = Time.unscaledTime + .25f;
            for (var index = Records.Count - 1; index >= 0; index--)
            {
                var record = Records[index];
                if (record.Visible && MaxSeconds > 0 && Time.unscaledTime - record.Started >= MaxSeconds) record.Hide();
                // Remaining 0 means every tagged root was destroyed; Release is harmless if
                // already called.
                if (!record.Visible || record.Remaining == 0) { record.Release(); Records.RemoveAt(index); }
            }
        }
        /// <summary>
        /// Formats the group and renderer counters against their limits plus the suppressed and
        /// unclassified totals.
        /// </summary>
        internal static string Status { get { return "纯视觉组 " + ActiveGroups + "/" + MaxGroups + " Renderer " + ActiveRenderers + "/"
            + MaxRenderers + " 隐藏组 " + Suppressed + " 未接管 " + Unclassified; } }
    }

    /// <summary>
    /// Marks a root as belonging to a Record and reports its destruction.
    /// </summary>
    public sealed class VisualBudgetMember : MonoBehaviour
    {
        /// <summary>
        /// NonSerialized keeps Unity from copying the reference, so an instantiated clone's member
        /// starts with a null Record.
        /// </summary>
        [System.NonSerialized] internal VisualBudget.Record Record;
        private void OnDestroy() { if (Record != null && --Record.Remaining == 0) Record.Release(); Record = null; }
    }

    [HarmonyPatch]
    internal static class VisualGroupingPatch
    {
        /// <summary>
        /// Scans the node assembly and this assembly. A method in a nested type is credited to its
        /// outermost declaring type, which must be a concrete IBehaviorNode. That type is marked
        /// when any method matches a GameObject constructor, ObjectConstruction.New or Instantiate,
        /// or Object.Instantiate.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            var owners = new HashSet<System.Type>();
            foreach (var assembly in new[] { typeof(IBehaviorNode).Assembly, typeof(VisualGroupingPatch).Assembly })
                foreach (var type in assembly.GetTypes())
                {
                    var owner = type;
                    while (owner.IsNested) owner = owner.DeclaringType;
                    if (owner.IsAbstract || !typeof(IBehaviorNode).IsAssignableFrom(owner) || owners.Contains(owner)) continue;
                    foreach (var method in type.GetMethods(System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance
                        | System.Reflection.BindingFlags.DeclaredOnly))
                        if (PatchDiscovery.Matches(method, (opcode, member) => member is System.Reflection.ConstructorInfo ctor
                            && ctor.DeclaringType == typeof(UnityEngine.GameObject) || member is System.Reflection.MethodInfo call
                            && ((call.DeclaringType == typeof(ObjectConstruction) && (call.Name == "New"
                            || call.Name == "Instantiate")) || (call.DeclaringType == typeof(UnityEngine.Object) && call.Name == "Instantiate"))))
                        { owners.Add(owner); break; }
                }
            foreach (var owner in owners)
            {
                // Only a RunNode declared on the owner itself, returning IEnumerator and accepted
                // by MethodPatchSafety.Allows, is patched.
                var method = AccessTools.DeclaredMethod(owner, "RunNode");
                if (method != null && method.ReturnType == typeof(IEnumerator) && MethodPatchSafety.Allows(method)) yield return method;
            }
        }
        /// <summary>
        /// A null coroutine is left untouched.
        /// </summary>
        private static void Postfix(ref IEnumerator __result) { if (__result != null) __result = Grouped(__result); }
        /// <summary>
        /// Each MoveNext runs inside its own VisualGroup that is disposed before the value is
        /// yielded, so code the caller runs between steps falls outside any group. The finally
        /// block disposes the inner enumerator when iteration ends or the wrapper is disposed.
        /// </summary>
        private static IEnumerator Grouped(IEnumerator inner)
        {
            try
            {
                while (true)
                {
                    bool more; object current;
                    using (new VisualGroup()) { more = inner.MoveNext(); current = more ? inner.Current : null; }
                    if (!more) yield break; yield return current;
                }
            }
            finally { (inner as System.IDisposable)?.Dispose(); }
        }
    }
}
