/*
 * A hidden template object that spawns runtime copies and owns the assets those copies rely on. A
 * template either holds a snapshot from a provider component, which does its own spawning, or is
 * instantiated directly. CaptureResources replaces a copy's materials and meshes with private
 * clones and keeps texture leases. Those clones and leases sit in one reference-counted Resources
 * object that all instances made from the template share, and they are freed when the last holder
 * disposes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace AlroTec {
public sealed class RuntimeObjectTemplate : MonoBehaviour, IRuntimeObjectResourceOwner {
    [NonSerialized] private IRuntimeObjectCopy _copy;
    [NonSerialized] private Resources _resources;
    [NonSerialized] internal Vector3 PositionOffset;
    [NonSerialized] internal Quaternion RotationOffset = Quaternion.identity;
    internal bool HasCopy { get { return _copy != null; } }
    /// <summary>
    /// The creator holds the first reference and each instance made in Spawn adds one. For example,
    /// a template with two spawned copies has References 3, and the owned assets survive until all
    /// three are disposed.
    /// </summary>
    private sealed class Resources {
        internal int References = 1;
        internal readonly List<UnityEngine.Object> Owned = new List<UnityEngine.Object>();
        internal readonly List<IDisposable> Leases = new List<IDisposable>();
        internal void Release() {
            if (--References != 0) return;
            // A null check covers resources that Unity has already destroyed elsewhere.
            foreach (UnityEngine.Object resource in Owned) if (resource != null) UnityEngine.Object.Destroy(resource);
            foreach (IDisposable lease in Leases) lease.Dispose();
            Owned.Clear();
            Leases.Clear();
        }
    }
    /// <summary>
    /// Only the first MonoBehaviour that implements IRuntimeObjectCopySource is used, and null is
    /// returned when there is none. The holder is created inactive and copies the source's scale.
    /// If capture throws or returns no snapshot, the holder is destroyed and the exception
    /// rethrown.
    /// </summary>
    internal static UnityEngine.GameObject CaptureProvided(UnityEngine.GameObject source) { foreach (MonoBehaviour behaviour in source.GetComponents<MonoBehaviour>()) { IRuntimeObjectCopySource copyable = behaviour as IRuntimeObjectCopySource; if (copyable == null) continue; UnityEngine.GameObject go = new UnityEngine.GameObject("Runtime object template"); go.SetActive(false); try { go.transform.localScale = source.transform.localScale; go.AddComponent<RuntimeObjectTemplate>()._copy = copyable.CaptureCopy(); if (go.GetComponent<RuntimeObjectTemplate>()._copy == null) throw new InvalidOperationException("Runtime copy provider returned no snapshot."); return go; } catch { DestroyOwned(go); throw; } } return null; }
    /// <summary>
    /// Rotating PositionOffset by the spawn rotation keeps it in the object's local frame. For
    /// example, offset (0,0,1) with a 90° turn about Y moves the spawn point by (1,0,0).
    /// </summary>
    internal UnityEngine.GameObject Spawn(Vector3 position, Quaternion rotation) {
        // PositionOffset/RotationOffset are local to the authored object.
        position += rotation * PositionOffset;
        rotation = rotation * RotationOffset;
        if (_copy != null) return _copy.Spawn(position, rotation);
        var go = ObjectConstruction.Instantiate(gameObject, position, rotation);
        var copy = go.GetComponent<RuntimeObjectTemplate>();
        // _resources is NonSerialized, so Instantiate leaves it null on the clone; it is set by
        // hand, and the count is raised so the clone also keeps the shared assets alive.
        if (copy != null && _resources != null) { copy._resources = _resources; _resources.References++; }
        return go;
    }
    internal static void CaptureResources(UnityEngine.GameObject copy) {
        RuntimeObjectTemplate owner = copy.GetComponent<RuntimeObjectTemplate>();
        if (owner == null) owner = copy.AddComponent<RuntimeObjectTemplate>();
        owner._resources = new Resources();
        // Maps each original material to its clone so a material used by several renderers or
        // slots is copied only once.
        var materials = new Dictionary<Material, Material>();
        foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true)) {
            Material[] shared = renderer.sharedMaterials;
            for (int i = 0; i < shared.Length; i++) {
                Material material = shared[i];
                if (material == null) continue;
                Material copied;
                if (!materials.TryGetValue(material, out copied)) {
                    copied = new Material(material);
                    materials[material] = copied;
                    owner._resources.Owned.Add(copied);
                    // Texture leases are taken once per cloned material and disposed together with
                    // the Owned objects when the count reaches zero.
                    foreach (string property in copied.GetTexturePropertyNames()) {
                        IDisposable lease = NeutralTextureCache.Retain(copied.GetTexture(property));
                        if (lease != null) owner._resources.Leases.Add(lease);
                    }
                }
                shared[i] = copied;
            }
            renderer.sharedMaterials = shared;
        }
        var meshes = new Dictionary<Mesh, Mesh>();
        foreach (MeshFilter filter in copy.GetComponentsInChildren<MeshFilter>(true)) filter.sharedMesh = CopyMesh(filter.sharedMesh, meshes, owner._resources);
        foreach (SkinnedMeshRenderer renderer in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true)) renderer.sharedMesh = CopyMesh(renderer.sharedMesh, meshes, owner._resources);
    }
    private static Mesh CopyMesh(Mesh mesh, Dictionary<Mesh, Mesh> copies, Resources resources) { if (mesh == null) return null; Mesh copy; if (!copies.TryGetValue(mesh, out copy)) { copy = UnityEngine.Object.Instantiate(mesh); copies[mesh] = copy; resources.Owned.Add(copy); } return copy; }
    /// <summary>
    /// Disposes every resource owner in the hierarchy, inactive ones included, before destroying
    /// the object. A failure is logged as a warning so the remaining owners are still disposed.
    /// </summary>
    internal static void DestroyOwned(UnityEngine.GameObject go) { if (go == null) return; foreach (MonoBehaviour behaviour in go.GetComponentsInChildren<MonoBehaviour>(true)) { IRuntimeObjectResourceOwner owner = behaviour as IRuntimeObjectResourceOwner; if (owner != null) { try { owner.Dispose(); } catch (Exception ex) { EffectObjectX.Warn("Object resource cleanup: " + ex.Message); } } } UnityEngine.Object.Destroy(go); }
    /// <summary>
    /// Fields are cleared after release, so the second call from OnDestroy after an explicit
    /// Dispose does nothing.
    /// </summary>
    public void Dispose() { if (_copy != null) { _copy.Dispose(); _copy = null; } if (_resources != null) { _resources.Release(); _resources = null; } }
    private void OnDestroy() { Dispose(); }
}
}
