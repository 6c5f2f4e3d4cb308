/*
 * Lets chosen units or objects pass through other units, or switches off all of an object's
 * colliders, and later puts every collider it changed back. Requests arrive through the static
 * Enable, Restore and ClearAll calls, which lazily create one persistent runtime and keep it
 * enabled only while a request remains. Each physics step prunes dead requests and runs Reconcile.
 * Reconcile periodically rebuilds collider groups, applies disable-all requests first, ignores
 * collisions only between colliders whose swept bounds overlap, and restores pairs no longer
 * needed. Earlier ignore and enabled states are stored so that a failure, a scene change or the
 * last restore returns physics to how it was found. A registration class adds a "Toggle collision"
 * node to the IDK node database, and a Harmony postfix fills in that node's default field values
 * when it spawns.
 */
using System.Collections.Generic;
using Landfall.TABS;
using IDK;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlroTec;

public sealed class UnitCollisionRuntime : MonoBehaviour
{
    /// <summary>
    /// The one runtime shared by all static entry points; null until Ensure creates it and again
    /// after it is destroyed.
    /// </summary>
    private static UnitCollisionRuntime _instance;
    /// <summary>
    /// Units asked to pass through other units, mapped to whether their weapon and held-item
    /// colliders pass through too.
    /// </summary>
    private readonly Dictionary<Unit, bool> _requests = new Dictionary<Unit, bool>();
    private readonly Dictionary<Unit, Group> _groups = new Dictionary<Unit, Group>();
    /// <summary>
    /// Requests from the GameObject overload. A root never holds a unit request and an object
    /// request at once, because each Enable path removes the other's entry.
    /// </summary>
    private readonly Dictionary<GameObject, ObjectRequest> _objects = new Dictionary<GameObject, ObjectRequest>();
    private readonly Dictionary<GameObject, Group> _objectGroups = new Dictionary<GameObject, Group>();
    /// <summary>
    /// Colliders this runtime has switched off, with their enabled state from before the first
    /// switch-off.
    /// </summary>
    private readonly Dictionary<Collider, Disabled> _disabled = new Dictionary<Collider, Disabled>();
    /// <summary>
    /// Pairs that already ignored each other before one of their colliders was disabled here, keyed
    /// like PairKey, kept so the ignore can be reapplied later.
    /// </summary>
    private readonly Dictionary<long, Pair> _priorIgnores = new Dictionary<long, Pair>();
    private readonly HashSet<Collider> _neededDisabled = new HashSet<Collider>();
    private readonly HashSet<Collider> _candidates = new HashSet<Collider>();
    private readonly List<Collider> _removeDisabled = new List<Collider>();
    private readonly List<GameObject> _removeObjects = new List<GameObject>();
    /// <summary>
    /// Every pair ignored for a pass-through request, with its ignore state from before this
    /// runtime first touched it.
    /// </summary>
    private readonly Dictionary<long, Pair> _pairs = new Dictionary<long, Pair>();
    /// <summary>
    /// Keys required by the current pass; any key in _pairs that is missing here is restored at the
    /// end of Reconcile.
    /// </summary>
    private readonly HashSet<long> _needed = new HashSet<long>();
    private readonly List<long> _removePairs = new List<long>();
    private readonly List<Unit> _removeUnits = new List<Unit>();
    /// <summary>
    /// Unscaled time of the next group rebuild; zero forces a rebuild on the next Reconcile.
    /// </summary>
    private float _nextScan;

    /// <summary>
    /// One unit's or object's colliders plus a broad-phase box around them.
    /// </summary>
    private sealed class Group
    {
        internal Unit Unit;
        internal GameObject Root;
        internal Rigidbody Body;
        internal Collider[] Colliders;
        internal Bounds Bounds;
        internal bool HasBounds;
        /// <summary>
        /// Colliders under a Weapon or Holdable component, which are left out when a request
        /// excludes weapons.
        /// </summary>
        internal readonly HashSet<Collider> Weapons = new HashSet<Collider>();
        /// <summary>
        /// Merges the bounds of the usable colliders into one box. HasBounds stays false when none
        /// are usable, and such a group then takes no part in pair tests.
        /// </summary>
        internal void UpdateBounds()
        {
            HasBounds = false;
            foreach (Collider col in Colliders)
            {
                if (!Usable(col))
                {
                    continue;
                }
                if (!HasBounds)
                {
                    Bounds = col.bounds;
                    HasBounds = true;
                }
                else
                {
                    Bounds.Encapsulate(col.bounds);
                }
            }

            // Speed comes from the unit's main rig, else from the object's own Rigidbody, else
            // zero. Example: speed 10 with a 0.02 step gives Expand(2 * (1 + 10 * 0.02)) = 2.4 on
            // each axis.
            float speed = Unit != null && Unit.data != null && Unit.data.mainRig != null
                ? Unit.data.mainRig.velocity.magnitude
                : Body != null ? Body.velocity.magnitude : 0f;
            // Bound swept travel to the next scan, with a small ordinary-contact fixed-step floor
            // rather than the coarse unit-scan interval.
            Bounds.Expand(2f * (1f + Mathf.Clamp(speed, 0f, 10000f) * Mathf.Max(0.02f, Time.fixedDeltaTime)));
        }
    }

    /// <summary>
    /// Two colliders in ascending instance-ID order, and whether they ignored each other before
    /// this runtime changed them.
    /// </summary>
    private sealed class Pair
    {
        internal Collider A;
        internal Collider B;
        internal bool Before;
    }

    /// <summary>
    /// Mode is matched against exact dropdown strings. Unit is the root's Unit component, if any,
    /// so that unit's death ends the request.
    /// </summary>
    private sealed class ObjectRequest
    {
        internal bool IncludeWeapons;
        internal string Mode;
        internal Unit Unit;
    }

    private sealed class Disabled
    {
        internal Collider Collider;
        internal bool Before;
    }

    /// <summary>
    /// A collider counts only when it exists, is enabled and its object is active in the hierarchy.
    /// Destroyed Unity objects compare equal to null here.
    /// </summary>
    private static bool Usable(Collider col) =>
        col != null && col.enabled && col.gameObject.activeInHierarchy;

    /// <summary>
    /// Creates the runtime on a new object that survives scene loads, and starts it disabled so
    /// FixedUpdate runs only after a request enables it.
    /// </summary>
    private static UnitCollisionRuntime Ensure()
    {
        if (_instance != null)
        {
            return _instance;
        }
        GameObject go = new GameObject("AlroTec Unit collision");
        Object.DontDestroyOnLoad(go);
        _instance = go.AddComponent<UnitCollisionRuntime>();
        _instance.enabled = false;
        return _instance;
    }

    /// <summary>
    /// Makes the unit pass through all other units; dead or inactive units are ignored. Any object
    /// request for the same root is dropped and the scan timer is zeroed so groups rebuild at once.
    /// The first reconcile runs immediately instead of waiting for the next physics step.
    /// </summary>
    internal static void Enable(Unit unit, bool includeWeapons)
    {
        if (!ParryX.Alive(unit) || !unit.gameObject.activeInHierarchy)
        {
            return;
        }
        UnitCollisionRuntime runtime = Ensure();
        runtime._objects.Remove(unit.gameObject);
        runtime._requests[unit] = includeWeapons;
        runtime._nextScan = 0f;
        runtime.enabled = true;
        runtime.ReconcileSafely();
    }

    /// <summary>
    /// A live unit in any mode other than "Disable all collisions" is routed to the unit overload.
    /// Every other case is stored as an object request, and any unit request for that root is
    /// dropped. Example: "Pass through units" on a plain prop becomes an object request, while the
    /// same mode on a unit becomes a unit request.
    /// </summary>
    internal static void Enable(GameObject root, bool includeWeapons, string mode)
    {
        if (root == null || !root.activeInHierarchy)
        {
            return;
        }
        Unit unit = root.GetComponent<Unit>();
        // A dead unit gets no request of either kind.
        if (unit != null && !ParryX.Alive(unit))
        {
            return;
        }
        if (unit != null && mode != "Disable all collisions")
        {
            Enable(unit, includeWeapons);
            return;
        }
        UnitCollisionRuntime runtime = Ensure();
        if (unit != null)
        {
            runtime._requests.Remove(unit);
        }
        runtime._objects[root] = new ObjectRequest
        {
            IncludeWeapons = includeWeapons,
            Mode = mode,
            Unit = unit
        };
        runtime._nextScan = 0f;
        runtime.enabled = true;
        runtime.ReconcileSafely();
    }

    internal static void Restore(Unit unit)
    {
        if (unit != null)
        {
            Restore(unit.gameObject);
        }
    }

    /// <summary>
    /// Drops whatever request the root has, and nothing changes if it had none. With no requests
    /// left, the runtime resets and disables itself; otherwise a reconcile frees the released pairs
    /// and colliders straight away.
    /// </summary>
    internal static void Restore(GameObject root)
    {
        if (_instance == null || root == null)
        {
            return;
        }
        Unit unit = root.GetComponent<Unit>();
        bool removed = _instance._objects.Remove(root);
        if (unit != null)
        {
            removed |= _instance._requests.Remove(unit);
        }
        if (!removed)
        {
            return;
        }
        if (_instance._requests.Count == 0 && _instance._objects.Count == 0)
        {
            _instance.ResetAll();
            _instance.enabled = false;
            return;
        }
        _instance.ReconcileSafely();
    }

    /// <summary>
    /// Undoes every change and stops the runtime; does nothing before the runtime exists.
    /// </summary>
    internal static void ClearAll()
    {
        if (_instance != null)
        {
            _instance.ResetAll();
            _instance.enabled = false;
        }
    }

    private void OnEnable()
    {
        SceneManager.activeSceneChanged += SceneChanged;
    }

    /// <summary>
    /// Disabling the component for any reason also restores physics. ResetAll therefore runs twice
    /// after each explicit reset followed by enabled = false, and must stay harmless when repeated.
    /// </summary>
    private void OnDisable()
    {
        SceneManager.activeSceneChanged -= SceneChanged;
        ResetAll();
    }

    private void OnDestroy()
    {
        ResetAll();
        if (_instance == this)
        {
            _instance = null;
        }
    }

    /// <summary>
    /// Groups and requests refer to objects of the scene being left, so everything is reset and the
    /// runtime waits for a new request.
    /// </summary>
    private void SceneChanged(Scene before, Scene after)
    {
        ResetAll();
        enabled = false;
    }

    /// <summary>
    /// Used by the entry points so that a failure in an immediate reconcile restores physics
    /// instead of leaving pairs half applied.
    /// </summary>
    private void ReconcileSafely()
    {
        try
        {
            Reconcile();
        }
        catch (System.Exception e)
        {
            Recover(e);
        }
    }

    /// <summary>
    /// Logs the error, then undoes every change and disables the runtime, so one failing step ends
    /// all requests.
    /// </summary>
    private void Recover(System.Exception e)
    {
        if (AlroTecPlugin.Log != null)
        {
            AlroTecPlugin.Log.LogError("(Collision) Restored collision after update failure: " + e);
        }
        ResetAll();
        enabled = false;
    }

    /// <summary>
    /// Stale requests are gathered first and removed afterwards, because a dictionary cannot change
    /// while it is enumerated. A unit request ends when the unit dies or is disabled. An object
    /// request ends when its root is destroyed or inactive, or when its unit dies.
    /// </summary>
    private void FixedUpdate()
    {
        try
        {
            _removeUnits.Clear();
            foreach (Unit unit in _requests.Keys)
            {
                if (!ParryX.Alive(unit) || !unit.isActiveAndEnabled)
                {
                    _removeUnits.Add(unit);
                }
            }
            foreach (Unit unit in _removeUnits)
            {
                _requests.Remove(unit);
            }
            _removeObjects.Clear();
            foreach (KeyValuePair<GameObject, ObjectRequest> item in _objects)
            {
                if (item.Key == null || !item.Key.activeInHierarchy || (item.Value.Unit != null && !ParryX.Alive(item.Value.Unit)))
                {
                    _removeObjects.Add(item.Key);
                }
            }
            foreach (GameObject root in _removeObjects)
            {
                _objects.Remove(root);
            }
            // Pruning removed the last request, so ResetAll restores everything before the
            // component turns off.
            if (_requests.Count == 0 && _objects.Count == 0)
            {
                ResetAll();
                enabled = false;
                return;
            }
            Reconcile();
        }
        catch (System.Exception e)
        {
            Recover(e);
        }
    }

    /// <summary>
    /// Builds a unit's group at most once per scan, so a requested unit already found in the cache
    /// pass is not rebuilt.
    /// </summary>
    private void AddGroup(Unit unit)
    {
        if (unit == null || !unit.gameObject.activeInHierarchy || _groups.ContainsKey(unit))
        {
            return;
        }
        Group group = new Group
        {
            Unit = unit,
            Root = unit.gameObject,
            Colliders = CollisionX.Colliders(unit)
        };
        foreach (Collider col in group.Colliders)
        {
            if (col != null && (col.GetComponentInParent<Weapon>() != null || col.GetComponentInParent<Holdable>() != null))
            {
                group.Weapons.Add(col);
            }
        }
        _groups.Add(unit, group);
    }

    /// <summary>
    /// Works like AddGroup for an object root, but also keeps its Rigidbody so that a moving object
    /// without a unit still has a speed for its bounds.
    /// </summary>
    private void AddObjectGroup(GameObject root)
    {
        if (root == null || !root.activeInHierarchy || _objectGroups.ContainsKey(root))
        {
            return;
        }
        Group group = new Group
        {
            Root = root,
            Unit = root.GetComponent<Unit>(),
            Body = root.GetComponent<Rigidbody>(),
            Colliders = CollisionX.Colliders(root)
        };
        foreach (Collider col in group.Colliders)
        {
            if (col != null && (col.GetComponentInParent<Weapon>() != null || col.GetComponentInParent<Holdable>() != null))
            {
                group.Weapons.Add(col);
            }
        }
        _objectGroups.Add(root, group);
    }

    private void Reconcile()
    {
        // Groups are rebuilt at most every 0.1 s of unscaled time, so slow motion or a zero time
        // scale does not stop the rescans. Between scans the stored collider arrays are reused,
        // and only the bounds refresh.
        if (Time.unscaledTime >= _nextScan)
        {
            _nextScan = Time.unscaledTime + 0.1f;
            _groups.Clear();
            _objectGroups.Clear();
            foreach (Unit unit in UnitCache.All())
            {
                if (unit != null && unit.gameObject.activeInHierarchy)
                {
                    AddGroup(unit);
                }
            }
            foreach (Unit requested in _requests.Keys)
            {
                AddGroup(requested);
            }
            foreach (GameObject root in _objects.Keys)
            {
                AddObjectGroup(root);
            }
        }
        // Runs before the pair pass, so colliders switched off in this step are no longer usable
        // and no pairs are made with them.
        ReconcileDisabled();
        _needed.Clear();
        foreach (Group group in _groups.Values)
        {
            group.UpdateBounds();
        }
        foreach (Group group in _objectGroups.Values)
        {
            group.UpdateBounds();
        }
        // Each unit request pairs its colliders with every collider of each other unit whose
        // bounds overlap. The other side's weapons are always included, and the request's own
        // weapons only when its flag is true. Example: 12 colliders near two units of 10 colliders
        // each give up to 240 needed pairs.
        foreach (KeyValuePair<Unit, bool> request in _requests)
        {
            if (!_groups.TryGetValue(request.Key, out Group left) || !left.HasBounds)
            {
                continue;
            }
            foreach (Group right in _groups.Values)
            {
                if (right.Unit == request.Key || !right.HasBounds || !left.Bounds.Intersects(right.Bounds))
                {
                    continue;
                }
                foreach (Collider a in left.Colliders)
                {
                    if (!Usable(a) || !request.Value && left.Weapons.Contains(a))
                    {
                        continue;
                    }
                    foreach (Collider b in right.Colliders)
                    {
                        if (Usable(b))
                        {
                            Need(a, b);
                        }
                    }
                }
            }
        }
        // A "Pass through units" object request is tested against every unit group; its weapon
        // colliders are left out only when the object itself has a Unit.
        foreach (KeyValuePair<GameObject, ObjectRequest> request in _objects)
        {
            if (request.Value.Mode == "Pass through units" && _objectGroups.TryGetValue(request.Key, out Group first) && first.HasBounds)
            {
                foreach (Group second in _groups.Values)
                {
                    if (!second.HasBounds || !first.Bounds.Intersects(second.Bounds))
                    {
                        continue;
                    }
                    foreach (Collider a in first.Colliders)
                    {
                        if (!Usable(a) || !request.Value.IncludeWeapons && first.Unit != null && first.Weapons.Contains(a))
                        {
                            continue;
                        }
                        foreach (Collider b in second.Colliders)
                        {
                            if (Usable(b))
                            {
                                Need(a, b);
                            }
                        }
                    }
                }
            }
        }
        // Pairs not needed in this pass, or whose collider was destroyed, return to their earlier
        // ignore state and are forgotten.
        _removePairs.Clear();
        foreach (KeyValuePair<long, Pair> pair in _pairs)
        {
            if (!_needed.Contains(pair.Key) || pair.Value.A == null || pair.Value.B == null)
            {
                _removePairs.Add(pair.Key);
            }
        }
        foreach (long key in _removePairs)
        {
            RestorePair(_pairs[key]);
            _pairs.Remove(key);
        }
    }

    /// <summary>
    /// Orders the colliders by instance ID so that (a, b) and (b, a) share one key. Example: IDs 5
    /// and 3 are swapped to 3 and 5, giving key 0x0000000300000005; the uint cast stops a negative
    /// second ID from filling the high half with ones.
    /// </summary>
    private void Need(Collider a, Collider b)
    {
        if (a == null || b == null || a == b)
        {
            return;
        }
        int first = a.GetInstanceID();
        int second = b.GetInstanceID();
        if (first > second)
        {
            Collider col = a;
            a = b;
            b = col;
            int id = first;
            first = second;
            second = id;
        }
        // Instance IDs are object identities, not transform paths; they avoid
        // per-pair boxing and path allocation.
        long key = ((long)first << 32) | (uint)second;
        // A key already added in this pass was handled by an earlier request.
        if (!_needed.Add(key))
        {
            return;
        }
        // A new key records the current ignore state as the one to restore. If the key holds
        // different colliders, that old pair is restored before it is replaced.
        if (!_pairs.TryGetValue(key, out Pair pair) || pair.A != a || pair.B != b)
        {
            if (pair != null)
            {
                RestorePair(pair);
            }
            pair = new Pair { A = a, B = b, Before = Physics.GetIgnoreCollision(a, b) };
            _pairs[key] = pair;
        }
        if (!Physics.GetIgnoreCollision(a, b))
        {
            Physics.IgnoreCollision(a, b, true);
        }
    }

    /// <summary>
    /// Writes back the stored state only when both colliders are usable and the current state
    /// differs; otherwise the pair is left as it is.
    /// </summary>
    private static void RestorePair(Pair pair)
    {
        if (pair != null && Usable(pair.A) && Usable(pair.B) &&
            Physics.GetIgnoreCollision(pair.A, pair.B) != pair.Before)
        {
            Physics.IgnoreCollision(pair.A, pair.B, pair.Before);
        }
    }

    /// <summary>
    /// Builds the same ordered key as Need, so lookups in _pairs and _priorIgnores match for either
    /// argument order.
    /// </summary>
    private static long PairKey(Collider a, Collider b)
    {
        int first = a.GetInstanceID();
        int second = b.GetInstanceID();
        return first < second ? ((long)first << 32) | (uint)second : ((long)second << 32) | (uint)first;
    }

    /// <summary>
    /// Before a collider is switched off, every ignore it has against another candidate is saved.
    /// If this runtime already ignores the pair, the stored earlier state is used instead, so only
    /// ignores that existed before the runtime are kept. The first saved entry for a key wins.
    /// </summary>
    private void RememberIgnored(Collider collider)
    {
        if (!Usable(collider))
        {
            return;
        }
        foreach (Collider other in _candidates)
        {
            if (other == collider || !Usable(other))
            {
                continue;
            }
            long key = PairKey(collider, other);
            bool before = _pairs.TryGetValue(key, out Pair existing)
                ? existing.Before
                : Physics.GetIgnoreCollision(collider, other);
            if (before && !_priorIgnores.ContainsKey(key))
            {
                _priorIgnores.Add(key, new Pair { A = collider, B = other, Before = true });
            }
        }
    }

    /// <summary>
    /// Collects the colliders of every "Disable all collisions" request. Weapons are left out only
    /// when the request excludes them and the root has a Unit.
    /// </summary>
    private void ReconcileDisabled()
    {
        _neededDisabled.Clear();
        _candidates.Clear();
        foreach (KeyValuePair<GameObject, ObjectRequest> request in _objects)
        {
            if (request.Value.Mode == "Disable all collisions" && _objectGroups.TryGetValue(request.Key, out Group group))
            {
                foreach (Collider col in group.Colliders)
                {
                    if (col != null && (request.Value.IncludeWeapons || group.Unit == null || !group.Weapons.Contains(col)))
                    {
                        _neededDisabled.Add(col);
                    }
                }
            }
        }
        // With nothing requested, nothing disabled and nothing remembered, there is no work to do.
        if (_neededDisabled.Count == 0 && _disabled.Count == 0 && _priorIgnores.Count == 0)
        {
            return;
        }
        // The candidate set is filled from all group colliders only when a collider is newly
        // disabled, because only those colliders call RememberIgnored.
        bool missing = false;
        foreach (Collider col in _neededDisabled)
        {
            if (!_disabled.ContainsKey(col))
            {
                missing = true;
                break;
            }
        }
        if (missing)
        {
            foreach (Group group in _groups.Values)
            {
                foreach (Collider col in group.Colliders)
                {
                    if (col != null)
                    {
                        _candidates.Add(col);
                    }
                }
            }
            foreach (Group group in _objectGroups.Values)
            {
                foreach (Collider col in group.Colliders)
                {
                    if (col != null)
                    {
                        _candidates.Add(col);
                    }
                }
            }
        }
        // The enabled state is captured once, at the first switch-off, so a collider this runtime
        // turned off is never recorded as originally disabled. RememberIgnored runs first, while
        // the collider is still usable.
        foreach (Collider col in _neededDisabled)
        {
            if (!_disabled.TryGetValue(col, out Disabled state))
            {
                RememberIgnored(col);
                state = new Disabled { Collider = col, Before = col.enabled };
                _disabled.Add(col, state);
            }
            if (col != null && col.enabled)
            {
                col.enabled = false;
            }
        }
        // Colliders no longer requested, or destroyed, get back their stored enabled state and
        // leave _disabled before RestoreRemembered checks it.
        _removeDisabled.Clear();
        foreach (KeyValuePair<Collider, Disabled> item in _disabled)
        {
            if (item.Key == null || !_neededDisabled.Contains(item.Key))
            {
                _removeDisabled.Add(item.Key);
            }
        }
        foreach (Collider col in _removeDisabled)
        {
            Disabled state = _disabled[col];
            if (state.Collider != null)
            {
                state.Collider.enabled = state.Before;
            }
            _disabled.Remove(col);
        }
        RestoreRemembered();
    }

    /// <summary>
    /// Reapplies a remembered ignore once both colliders are usable and neither is still held
    /// disabled, then forgets it. Entries with a destroyed collider are dropped. The _removePairs
    /// scratch list is shared with Reconcile, which clears it before its own use.
    /// </summary>
    private void RestoreRemembered()
    {
        _removePairs.Clear();
        foreach (KeyValuePair<long, Pair> item in _priorIgnores)
        {
            Pair pair = item.Value;
            if (pair.A == null || pair.B == null)
            {
                _removePairs.Add(item.Key);
            }
            else if (Usable(pair.A) && Usable(pair.B) &&
                     !_disabled.ContainsKey(pair.A) && !_disabled.ContainsKey(pair.B))
            {
                RestorePair(pair);
                _removePairs.Add(item.Key);
            }
        }
        foreach (long key in _removePairs)
        {
            _priorIgnores.Remove(key);
        }
    }

    /// <summary>
    /// Order matters here. Colliders are re-enabled and _disabled is emptied first, so
    /// RestoreRemembered finds them usable. Pass-through pairs then return to their earlier states,
    /// and all bookkeeping is cleared as if the runtime were new.
    /// </summary>
    private void ResetAll()
    {
        foreach (Disabled disabled in _disabled.Values)
        {
            if (disabled.Collider != null)
            {
                disabled.Collider.enabled = disabled.Before;
            }
        }
        _disabled.Clear();
        RestoreRemembered();
        foreach (Pair pair in _pairs.Values)
        {
            RestorePair(pair);
        }
        _pairs.Clear();
        _requests.Clear();
        _groups.Clear();
        _needed.Clear();
        _objects.Clear();
        _objectGroups.Clear();
        _priorIgnores.Clear();
        _neededDisabled.Clear();
        _candidates.Clear();
        _nextScan = 0f;
    }
}

/// <summary>
/// Adds the "TOGGLEUNITCOLLISION" node to the IDK node database once, and does nothing when the
/// database is missing or already holds the key.
/// </summary>
internal static class ToggleCollisionReg
{
    public static void TryRegister()
    {
        var db = IDK.Main.nodeDatabase;
        if (db == null || db.ContainsKey("TOGGLEUNITCOLLISION"))
        {
            return;
        }
        // The two dropdowns become field indexes 0 and 1, which ToggleCollisionDefaultsPatch
        // relies on when it sets defaults.
        AlroTecPlugin.Add(db, "TOGGLEUNITCOLLISION", "Toggle collision", "Gameobjects",
            new Color(0.85f, 0.45f, 0.95f),
            new System.Collections.Generic.List<NodeBlueprint.ConnectionType>
            {
                NodeBlueprint.ConnectionType.both,
                NodeBlueprint.ConnectionType.normal,
                NodeBlueprint.ConnectionType.invoke,
                NodeBlueprint.ConnectionType.notConnectable,
                NodeBlueprint.ConnectionType.Target,
                NodeBlueprint.ConnectionType.InputList
            },
            new System.Collections.Generic.List<NodeBlueprint.Field>
            {
                AlroTecPlugin.Drop("Include weapons", CollisionX.YesNo),
                AlroTecPlugin.Drop("Mode", CollisionX.Modes)
            },
            typeof(ToggleCollisionNode));
    }
}

/// <summary>
/// Postfix on NodeBlueprint.Spawn that gives new "Toggle collision" nodes the defaults "Yes" for
/// Include weapons and "Pass through units" for Mode; nodes from other blueprints are untouched.
/// </summary>
[HarmonyPatch(typeof(NodeBlueprint), "Spawn")]
public static class ToggleCollisionDefaultsPatch
{
    private static void Postfix(NodeBlueprint __instance, Node __result)
    {
        if (__result == null || __instance.key != "TOGGLEUNITCOLLISION")
        {
            return;
        }
        NodeFieldDefaults.Set(__result, 0, "Yes");
        NodeFieldDefaults.Set(__result, 1, "Pass through units");
    }
}
