/*
 * Builds a five-tab catalogue of named GameObject prefabs over several frames. Each tab holds the
 * game's native dictionaries from IDK.Main plus extra assets found with
 * Resources.FindObjectsOfTypeAll, and each extra asset gets a content-hashed id. RequestRefresh
 * snapshots the native dictionaries and creates the Rebuild iterator. TickRefresh advances the
 * iterator within a small time budget once per frame, while Get forces it to finish at once.
 * Rebuild publishes _runtime (unique ids that can be saved) and _preview (which also holds
 * ambiguous duplicates) only at its end, so readers see either the previous result or native data.
 * Scene loads and unloads cancel a running pass, and an exception falls back to native entries
 * plus surviving extended ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlroTec {
  static class SharedEffectCatalog {
    /// <summary>
    /// Per tab, the entries that may be stored as references. It is null until the first pass
    /// completes or the failure fallback runs.
    /// </summary>
    static Dictionary<string, GameObject>[] _runtime;
    static Dictionary<string, GameObject>[] _preview;
    /// <summary>
    /// The reference and count of each native dictionary at the start of the last pass.
    /// RequestRefresh compares against them to notice that the game replaced or resized a
    /// dictionary.
    /// </summary>
    static readonly Dictionary<string, GameObject>[] _native = new Dictionary<string, GameObject>[5];
    static readonly int[] Counts = new int[5];
    /// <summary>
    /// Starts true, so the first RequestRefresh always starts a pass.
    /// </summary>
    static bool _dirty = true;
    static IEnumerator _builder;
    /// <summary>
    /// The frame of the last TickRefresh step, so several callers in one frame advance the pass
    /// only once.
    /// </summary>
    static int _stepFrame = -1;
    static long _buildStart;
    /// <summary>
    /// Total and longest single Advance time of the current pass, used only in the completion log
    /// line.
    /// </summary>
    static double _workMs;
    static double _maxStepMs;

    internal static bool Building => _builder != null;
    internal static string BuildStage { get; private set; }
    internal static int Generation { get; private set; }
    internal static int Ambiguous { get; private set; }
    internal static string LastFailure { get; private set; }

    static SharedEffectCatalog() {
      // Both handlers ignore their arguments and only cancel and mark dirty.
      SceneManager.sceneLoaded += delegate { Invalidate(); };
      SceneManager.sceneUnloaded += delegate { Invalidate(); };
    }

    static void Invalidate() { CancelRefresh(); _dirty = true; }

    // A scene may be unloaded on any frame (host restore during game start).
    // A discovery pass in progress must not run against destroyed objects.
    internal static void CancelRefresh() {
      if (_builder == null) return;
      (_builder as IDisposable)?.Dispose();
      _builder = null;
      // Partial results are never published, so the pass is marked dirty and a later
      // RequestRefresh starts it again from the beginning.
      _dirty = true;
    }

    static Dictionary<string, GameObject> Native(int tab) {
      switch (tab) {
        case 0: return IDK.Main.Effects;
        case 1: return IDK.Main.particles;
        case 2: return IDK.Main.Projectiles;
        case 3: return IDK.Main.explosions;
        // Index 4, and any index outside 0 to 3, returns the weapons dictionary.
        default: return IDK.Main.weapons;
      }
    }

    internal static Dictionary<string, GameObject> Effects() { return Get(0); }
    internal static Dictionary<string, GameObject> Particles() { return Get(1); }
    internal static Dictionary<string, GameObject> Projectiles() { return Get(2); }
    internal static Dictionary<string, GameObject> Explosions() { return Get(3); }
    internal static Dictionary<string, GameObject> Weapons() { return Get(4); }

    internal static Dictionary<string, GameObject> Get(int tab) {
      // Ensure runs any pending pass to completion on this call, so Get can cost a whole Rebuild
      // in one frame.
      Ensure();
      return _runtime[tab];
    }

    // Until a catalogue has been built, readers see the game's native resources.
    internal static Dictionary<string, GameObject> Preview(int tab) {
      if (_preview == null) return Native(tab);
      return _preview[tab];
    }

    internal static void RequestRefresh(bool force) {
      if (force) Invalidate();
      // The first tab whose dictionary object or count differs from the snapshot invalidates
      // everything. For example, a tab whose native count grew from 40 to 41 restarts the pass,
      // even one already running.
      for (int tab = 0; tab < 5; tab++) {
        Dictionary<string, GameObject> current = Native(tab);
        if (ReferenceEquals(current, _native[tab])
            && (current == null ? 0 : current.Count) == Counts[tab]) continue;
        Invalidate();
        break;
      }
      // This returns when nothing changed or a pass is already running. After an Invalidate no
      // pass is running, because Invalidate cancels it.
      if (!_dirty || _builder != null) return;
      for (int tab = 0; tab < 5; tab++) {
        _native[tab] = Native(tab);
        Counts[tab] = _native[tab] == null ? 0 : _native[tab].Count;
      }
      // Creating the iterator runs none of Rebuild's body; work starts on the first MoveNext in
      // Advance.
      _builder = Rebuild();
      _buildStart = Stopwatch.GetTimestamp();
      _workMs = _maxStepMs = 0;
      LastFailure = null;
      BuildStage = "Collecting assets";
    }

    // The bounded part of rebuilding runs in Update, once per frame.
    internal static void TickRefresh() {
      if (_stepFrame == Time.frameCount) return;
      _stepFrame = Time.frameCount;
      // The budget is checked only between yields, so one long step can overrun it.
      Advance(2);
    }

    /// <summary>
    /// Scans tabs 0 to 4 in order and returns the first key whose value is this prefab, labelled
    /// with LabX.Tabs. A prefab listed only under a preview-only key is not in _runtime, so it gets
    /// the fixed message instead.
    /// </summary>
    internal static string Reference(GameObject prefab) {
      for (int tab = 0; tab < 5; tab++) {
        Dictionary<string, GameObject> items = _runtime != null ? _runtime[tab] : Native(tab);
        if (items == null) continue;
        foreach (KeyValuePair<string, GameObject> item in items)
          if (item.Value == prefab) return LabX.Tabs[tab] + " / " + item.Key;
      }
      return "仅预览：资源身份重复，不能可靠地保存为节点引用";
    }

    static void Ensure() {
      RequestRefresh(false);
      // With an infinite budget the elapsed check never returns early, so the pass finishes inside
      // this call.
      Advance(double.PositiveInfinity);
    }

    static void Advance(double budgetMs) {
      if (_builder == null) return;
      long start = Stopwatch.GetTimestamp();
      try {
        // Each MoveNext runs Rebuild up to its next yield; the check after it is the only point
        // where work stops for the frame.
        while (_builder.MoveNext()) {
          if (RuntimePerf.Elapsed(start) >= budgetMs) {
            double spent = RuntimePerf.Elapsed(start);
            _workMs += spent;
            _maxStepMs = Math.Max(_maxStepMs, spent);
            return;
          }
        }
        (_builder as IDisposable)?.Dispose();
        _builder = null;
        double last = RuntimePerf.Elapsed(start);
        _workMs += last;
        _maxStepMs = Math.Max(_maxStepMs, last);
        if (AlroTecPlugin.Log != null)
          AlroTecPlugin.Log.LogInfo("(Shared catalog) generation=" + Generation
            + " ambiguous preview-only=" + Ambiguous
            + " wallMs=" + RuntimePerf.Elapsed(_buildStart).ToString("0.0")
            + " workMs=" + _workMs.ToString("0.0")
            + " maxStepMs=" + _maxStepMs.ToString("0.0"));
      } catch (Exception ex) {
        // CancelRefresh marks the catalogue dirty, but the fallback below clears that flag. A new
        // pass then starts only after an invalidation or a detected native change.
        CancelRefresh();
        // Keep every object already found by Unity and expose the rest for this
        // frame. A discovery failure must never remove native resources.
        Dictionary<string, GameObject>[] native = new Dictionary<string, GameObject>[5];
        for (int tab = 0; tab < 5; tab++) {
          Dictionary<string, GameObject> items = Native(tab);
          _native[tab] = items;
          Counts[tab] = items == null ? 0 : items.Count;
          // The fallback keeps native entries that are not lab previews. It also keeps extended-id
          // entries from the previous _runtime whose object is still outside any scene and whose
          // key is not already native.
          native[tab] = new Dictionary<string, GameObject>(StringComparer.Ordinal);
          if (items != null) foreach (KeyValuePair<string, GameObject> item in items)
            if (item.Value != null && !IsLabPreview(item.Value)) native[tab][item.Key] = item.Value;
          if (_runtime != null) foreach (KeyValuePair<string, GameObject> item in _runtime[tab])
            if (IsExtendedId(item.Key) && item.Value != null && !item.Value.scene.IsValid()
                && (items == null || !items.ContainsKey(item.Key))) native[tab].Add(item.Key, item.Value);
        }
        // Runtime and preview share one array here, so preview-only entries from the last pass are
        // dropped.
        _runtime = _preview = native;
        _dirty = false;
        Generation++;
        LastFailure = ex.Message;
        EffectObjectX.Warn("Shared resource discovery failed; keeping native and live extended resources: " + ex);
      }
    }

    /// <summary>
    /// Appends one token per component: assembly name, module version id and full type name.
    /// Renderers also add, for each non-null shared material, its name, shader name and every
    /// texture property with texture name and size. A MeshFilter adds its shared mesh name and
    /// vertex count. A null component appends "|missing". Type and material tokens are cached in
    /// the passed dictionaries, so each is built once per pass.
    /// </summary>
    static void AppendSignature(StringBuilder value, Component component,
        Dictionary<Material, string> materials, Dictionary<Type, string> types) {
      if (component == null) { value.Append("|missing"); return; }
      Type type = component.GetType();
      string typeId;
      if (!types.TryGetValue(type, out typeId))
        types[type] = typeId = "|" + type.Assembly.GetName().Name + ":" + type.Module.ModuleVersionId + ":" + type.FullName;
      value.Append(typeId);

      Renderer renderer = component as Renderer;
      if (renderer != null) foreach (Material material in renderer.sharedMaterials) {
        if (material == null) continue;
        string materialId;
        if (!materials.TryGetValue(material, out materialId)) {
          StringBuilder sb = new StringBuilder();
          sb.Append('|').Append(material.name).Append(':')
            .Append(material.shader != null ? material.shader.name : "");
          foreach (string property in material.GetTexturePropertyNames()) {
            Texture texture = material.GetTexture(property);
            if (texture != null) sb.Append('|').Append(property).Append(':').Append(texture.name)
              .Append(':').Append(texture.width).Append('x').Append(texture.height);
          }
          materials[material] = materialId = sb.ToString();
        }
        value.Append(materialId);
      }
      MeshFilter filter = component as MeshFilter;
      if (filter != null && filter.sharedMesh != null)
        value.Append('|').Append(filter.sharedMesh.name).Append(':').Append(filter.sharedMesh.vertexCount);
    }

    /// <summary>
    /// Recognises keys in the id format built by Rebuild, so the failure fallback can carry them
    /// over.
    /// </summary>
    static bool IsExtendedId(string key) {
      // The suffix " [torlelin:" plus 24 hex digits plus "]" is 36 characters. Length > 36 rejects a
      // key that is only the suffix.
      return key != null && key.EndsWith("]", StringComparison.Ordinal)
        && key.LastIndexOf(" [torlelin:", StringComparison.Ordinal) == key.Length - 36 && key.Length > 36;
    }
    /// <summary>
    /// The hash is SHA-256 of the UTF-8 text, written as uppercase hex without dashes and cut to
    /// the first 24 characters. That gives the 36-character suffix: 11 for " [torlelin:", 24 for
    /// the digits and 1 for "]".
    /// </summary>
    static string Digest(string value) {
      using (SHA256 sha = SHA256.Create())
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").Substring(0, 24);
    }

    /// <summary>
    /// Walks from the object through every ancestor up to the root; a matching name at any level
    /// makes it a lab preview.
    /// </summary>
    static bool IsLabPreview(GameObject go) {
      for (Transform t = go.transform; t != null; t = t.parent)
        if (t.name.StartsWith("[lab] ", StringComparison.Ordinal) || t.name.StartsWith("TORLELINLab", StringComparison.Ordinal)) return true;
      return false;
    }

    // Accept only real assets outside any scene, not a live block or a lab preview.
    static bool IsLabAsset(Component component) {
      // Scene.IsValid is false for objects that belong to no loaded scene, such as loaded prefab
      // assets.
      return component != null && !component.gameObject.scene.IsValid() && !IsLabPreview(component.gameObject);
    }

    /// <summary>
    /// Memoised per root for the whole pass. A root qualifies if it has one of the listed
    /// components itself and no Unit, Weapon or ProjectileHit anywhere below it, inactive children
    /// included.
    /// </summary>
    static bool IsStandaloneLabEffect(GameObject root, Dictionary<GameObject, bool> roots) {
      bool result;
      if (roots.TryGetValue(root, out result)) return result;
      result = root != null
          && (root.GetComponent<Explosion>() != null || root.GetComponent<UnitEffectBase>() != null
              || root.GetComponent<ParticleSystem>() != null || root.GetComponent<CodeAnimation>() != null
              || root.GetComponent<Renderer>() != null)
          && root.GetComponentInChildren<Unit>(true) == null
          && root.GetComponentInChildren<Weapon>(true) == null
          && root.GetComponentInChildren<ProjectileHit>(true) == null;
      roots[root] = result;
      return result;
    }

    static void AddLabEffect(Dictionary<string, GameObject> catalog, HashSet<GameObject> seen,
        Component effect, Dictionary<GameObject, bool> roots) {
      if (!IsLabAsset(effect)) return;
      GameObject root = effect.transform.root.gameObject;
      // Only a deliberate, unparented effect template is a standalone Effects entry.
      // Weapons and projectiles carry an Effect component too, and ten identical
      // "河狸幼崽 #n" rows are not meaningful to a block builder.
      if (IsStandaloneLabEffect(root, roots)) AddLabAsset(catalog, seen, CleanLabName(root.name), root);
      // The component is also selectable when an asset is hosted by a bare
      // prefab or by a composite unit/weapon template.
      AddLabAsset(catalog, seen, CleanLabName(effect.name), effect.gameObject);
    }

    static void AddLabAsset(Dictionary<string, GameObject> catalog, HashSet<GameObject> seen,
        string name, GameObject prefab) {
      // The object is added to seen before the name is checked, so an object with a blank name is
      // never listed in that tab later either.
      if (!prefab || !seen.Add(prefab) || string.IsNullOrWhiteSpace(name)) return;
      // The running count keeps keys unique: the fourth entry of a tab, named "Smoke", becomes
      // "Smoke #3". The count only grows, so Add never meets a duplicate key.
      catalog.Add(name + " #" + catalog.Count, prefab);
    }

    static string CleanLabName(string name) {
      // Every prefix is removed wherever it occurs, in order; for example "Fire_3 Effects_VB"
      // becomes "Fire".
      foreach (string prefix in new string[] { "_1 Prefabs_VB", "_1 Weapons_VB", "_4 Moves_VB",
                                               "_2 Projectiles_VB", "_3 Effects_VB", "_0 UnitBases_VB" })
        name = name.Replace(prefix, "");
      return name;
    }

    // A Unit can host several VisualBlueprint-authored particle systems. Root
    // names alone collapse e.g. an attack effect and an idle effect. The hierarchy
    // path is still deliberately contextual rather than an asset-unique path.
    static string LabParticlePath(Transform part) {
      string value = part.name;
      // The root itself is left out. With root R > Body > Spark, Spark gives "Body/Spark", and the
      // root alone gives just its own name.
      for (Transform t = part.parent; t != null && t.parent != null; t = t.parent) value = t.name + "/" + value;
      return value;
    }

    static IEnumerator Rebuild() {
      // All results are built in locals and published only at the end, so a cancelled pass leaves
      // the previous catalogue untouched.
      Dictionary<string, GameObject>[] runtime = new Dictionary<string, GameObject>[5];
      Dictionary<string, GameObject>[] preview = new Dictionary<string, GameObject>[5];
      Dictionary<string, GameObject>[] catalog = new Dictionary<string, GameObject>[5];
      HashSet<GameObject>[] seen = new HashSet<GameObject>[5];
      for (int tab = 0; tab < 5; tab++) {
        runtime[tab] = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        preview[tab] = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        catalog[tab] = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        seen[tab] = new HashSet<GameObject>();

        // Native first. If a later stage aborts, readers keep every native object.
        Dictionary<string, GameObject> native = Native(tab);
        _native[tab] = native;
        Counts[tab] = native == null ? 0 : native.Count;
        // A null native dictionary leaves that tab's native part empty; discovery below still
        // runs.
        if (native == null) continue;
        foreach (KeyValuePair<string, GameObject> item in native)
          if (item.Value != null && !IsLabPreview(item.Value))
            runtime[tab][item.Key] = item.Value;
        yield return null;
      }

      Dictionary<GameObject, bool> standalone = new Dictionary<GameObject, bool>();

      // Ordering encodes ownership sensitivity: identical components in an explosion
      // (gameplay/impact radii), player effect (gameplay feedback) and projectile
      // (payload profile) must not collide after their roots are stripped.
      BuildStage = "Collecting explosions";
      Explosion[] explosions = Resources.FindObjectsOfTypeAll<Explosion>();
      // Explosions go to tab 3, unit effects to tab 0 and particles to tab 1. Tabs 2 and 4 receive
      // nothing from discovery and keep only native entries.
      for (int i = 0; i < explosions.Length; i++) { AddLabEffect(catalog[3], seen[3], explosions[i], standalone); yield return null; }
      explosions = null;

      BuildStage = "Collecting effects";
      UnitEffectBase[] effects = Resources.FindObjectsOfTypeAll<UnitEffectBase>();
      for (int i = 0; i < effects.Length; i++) { AddLabEffect(catalog[0], seen[0], effects[i], standalone); yield return null; }
      effects = null;

      BuildStage = "Collecting particles";
      ParticleSystem[] particles = Resources.FindObjectsOfTypeAll<ParticleSystem>();
      for (int i = 0; i < particles.Length; i++) {
        ParticleSystem particle = particles[i];
        if (IsLabAsset(particle)) {
          GameObject root = particle.transform.root.gameObject;
          // A deliberate standalone VFX template remains the root entry. A
          // multi-part unit also gets a selector for each particle child.
          if (IsStandaloneLabEffect(root, standalone)) AddLabAsset(catalog[1], seen[1], CleanLabName(root.name), root);
          // Each particle gets its own entry under root name plus path. seen[1] stops a standalone
          // root that is itself a particle system from being listed twice.
          AddLabAsset(catalog[1], seen[1], CleanLabName(root.name) + "+" + LabParticlePath(particle.transform), particle.gameObject);
        }
        yield return null;
      }
      particles = null;

      // rootIdentity caches one digest per root, so every entry under the same root shares one
      // signature pass.
      Dictionary<GameObject, string> rootIdentity = new Dictionary<GameObject, string>();
      Dictionary<Material, string> materialSignature = new Dictionary<Material, string>();
      Dictionary<Type, string> typeSignature = new Dictionary<Type, string>();
      int ambiguous = 0;
      BuildStage = "Reading resource identities";
      for (int tab = 0; tab < 5; tab++) {
        // Objects already present natively are never added again under an extended key.
        HashSet<GameObject> nativeSet = new HashSet<GameObject>(runtime[tab].Values);
        Dictionary<string, List<GameObject>> groups = new Dictionary<string, List<GameObject>>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, GameObject> item in catalog[tab]) {
          GameObject prefab = item.Value;
          if (prefab == null) continue;
          GameObject root = prefab.transform.root.gameObject;
          string common;
          if (!rootIdentity.TryGetValue(root, out common)) {
            // Resource identity must not include mutable live save fields. Type + name
            // + asset component payloads are enough for this runtime lab catalogue.
            StringBuilder signature = new StringBuilder(root.name);
            // Inactive children are included, with one yield per component, because a large
            // hierarchy is the most expensive step.
            Component[] parts = root.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < parts.Length; i++) {
              AppendSignature(signature, parts[i], materialSignature, typeSignature);
              yield return null;
            }
            rootIdentity[root] = common = Digest(signature.ToString());
            yield return null;
          }
          // Objects can be destroyed between yields; Unity's null comparison catches a root or
          // prefab destroyed since the cache step.
          if (root == null || prefab == null) continue;
          // Tab, root signature and the object's path are hashed together, so the same object in
          // two tabs, or two objects under one root, get different ids. Any "#" in the readable
          // part becomes "%23".
          string path = ObjectPath.Of(root.transform, prefab.transform);
          string id = (CleanLabName(root.name) + "+" + LabParticlePath(prefab.transform)).Replace("#", "%23")
                      + " [torlelin:" + Digest(tab + "|" + common + "|" + path) + "]";
          List<GameObject> list;
          if (!groups.TryGetValue(id, out list)) groups.Add(id, list = new List<GameObject>());
          list.Add(prefab);
          yield return null;
        }
        // A group with exactly one object whose id is not a native key goes to runtime, unless
        // that object is native. A group with two or more objects, or whose id matches a native
        // key, is ambiguous: all members are counted, and each non-native one goes to preview as
        // "[preview only 1] id", "[preview only 2] id", and so on. An empty group adds nothing.
        foreach (KeyValuePair<string, List<GameObject>> group in groups) {
          group.Value.RemoveAll(delegate (GameObject go) { return go == null; });
          if (group.Value.Count == 1 && !runtime[tab].ContainsKey(group.Key)) {
            if (!nativeSet.Contains(group.Value[0]))
              runtime[tab].Add(group.Key, group.Value[0]);
          } else {
            ambiguous += group.Value.Count;
            // Preview remains lossless even when gameplay identity is ambiguous.
            for (int i = 0; i < group.Value.Count; i++)
              if (!nativeSet.Contains(group.Value[i]))
                preview[tab].Add("[preview only " + (i + 1) + "] " + group.Key, group.Value[i]);
          }
          yield return null;
        }
        // Preview is filled with every runtime entry, so it is a superset of runtime.
        foreach (KeyValuePair<string, GameObject> item in runtime[tab]) {
          if (item.Value != null) preview[tab][item.Key] = item.Value;
          yield return null;
        }
        nativeSet = null;
        groups = null;
      }
      // Both arrays are assigned with no yield between, so readers never mix the results of two
      // passes.
      _runtime = runtime;
      _preview = preview;
      _dirty = false;
      Ambiguous = ambiguous;
      Generation++;
      BuildStage = "Ready";
    }
  }
}
