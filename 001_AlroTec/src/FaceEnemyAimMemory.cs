/*
 * Remembers the most recent enemy aim point that the game's AI reports for a caster through
 * UnitAPI.AttackTargetSet, so the face-enemy rotation can ask for a point to turn toward. Arm
 * binds the component to its own unit and seeds the memory from targetMainRig. The event
 * subscription is retried from Update, at most every 0.25 unscaled seconds, until a UnitAPI is
 * found. TryPoint answers for 5 unscaled seconds after the last remembered target: first the live
 * rigidbody, then AimX.TryPoint, then the stored point. The Harmony postfix on NodeRunner.Begin
 * adds and arms the component when the runner's scene contains an enhanced TRANSFORMROT node set
 * to "Face enemy".
 */
using Landfall.TABS;
using Landfall.TABS.AI;
using UnityEngine;

namespace AlroTec
{
    public sealed class FaceEnemyAimMemory : MonoBehaviour
    {
        private Unit _caster, _enemy;
        private UnitAPI _api;
        private Rigidbody _rig;
        private Vector3 _point;
        private bool _hasPoint;
        private float _until;
        private bool _subscribed;
        /// <summary>
        /// Scene handle at arming time; TryPoint refuses to answer once the object is in a
        /// different scene.
        /// </summary>
        private int _scene;
        /// <summary>
        /// _nextSubscribe spaces out UnitAPI lookups; _nextWarning limits capture errors to one
        /// warning every 5 seconds.
        /// </summary>
        private float _nextSubscribe, _nextWarning;
        internal void Arm(Unit caster)
        {
            // Only a unit on this same GameObject can be the caster.
            if (caster == null || caster.gameObject != gameObject) return;
            // A different caster drops the old subscription and memory before rebinding.
            if (_caster != caster) Clear();
            _caster = caster;
            _scene = gameObject.scene.handle;
            TrySubscribe();
            if (caster.data != null && caster.data.targetMainRig != null)
            {
                Unit enemy = caster.data.targetMainRig.GetComponentInParent<Unit>();
                if (RotationFaceEnemy.ValidEnemy(caster, enemy)) Remember(caster.data.targetMainRig, enemy.data, caster.data.targetMainRig.position);
            }
        }
        private void TrySubscribe()
        {
            // A destroyed UnitAPI compares equal to null, so the flag is reset and a fresh lookup
            // is allowed.
            if (_subscribed && _api == null) _subscribed = false;
            if (_subscribed || _caster == null || Time.unscaledTime < _nextSubscribe) return;
            _nextSubscribe = Time.unscaledTime + 0.25f;
            _api = _caster.GetComponent<UnitAPI>();
            if (_api != null) { _api.AttackTargetSet += OnTarget; _subscribed = true; }
        }
        private void Remember(Rigidbody rig, DataHandler data, Vector3 point)
        {
            Unit enemy = data != null ? data.unit : null;
            // When data does not name a valid enemy, the unit that owns the rigidbody is tried
            // instead.
            if (!RotationFaceEnemy.ValidEnemy(_caster, enemy) && rig != null) enemy = rig.GetComponentInParent<Unit>();
            if (!RotationFaceEnemy.ValidEnemy(_caster, enemy)) return;
            _enemy = enemy;
            // The rigidbody is kept only when it belongs to the chosen enemy; otherwise only the
            // point is used.
            _rig = rig != null && rig.GetComponentInParent<Unit>() == enemy ? rig : null;
            _point = point;
            // A NaN or infinite point is still stored, but TryPoint returns false until a finite
            // point is remembered.
            _hasPoint = Finite(point.x) && Finite(point.y) && Finite(point.z);
            _until = Time.unscaledTime + 5f;
        }
        internal void RememberNative(Rigidbody rig, DataHandler data, Vector3 point) { Remember(rig, data, point); }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private void OnTarget(Unit unit, Vector3 point, Rigidbody rig, DataHandler data,
            Landfall.TABS.AI.Components.TargetData target, bool visible)
        {
            // Reports for other units are ignored. Exceptions are caught here so they do not
            // escape into the code that raises the event.
            try { if (isActiveAndEnabled && unit == _caster) Remember(rig, data, point); }
            catch (System.Exception e)
            {
                if (Time.unscaledTime >= _nextWarning)
                {
                    _nextWarning = Time.unscaledTime + 5f;
                    EffectObjectX.Warn("Face enemy target capture: " + e.Message);
                }
            }
        }
        internal bool TryPoint(out Vector3 point)
        {
            point = Vector3.zero;
            // No answer while the component is disabled, in another scene, more than 5 seconds
            // after the last capture, or when no finite point was captured.
            if (!isActiveAndEnabled || _scene != gameObject.scene.handle || Time.unscaledTime > _until || !_hasPoint) return false;
            if (RotationFaceEnemy.ValidEnemy(_caster, _enemy))
            {
                // Reading the live rigidbody also refreshes _point, so the stored fallback follows
                // the last place the enemy was seen.
                if (_rig != null && _rig.gameObject.activeInHierarchy) { point = _rig.position; _point = point; return true; }
                if (AimX.TryPoint(_enemy, out point)) { _point = point; return true; }
            }
            // When the enemy is no longer valid, the last stored point is still returned until
            // _until runs out.
            point = _point;
            return Finite(point.x) && Finite(point.y) && Finite(point.z);
        }
        private void Update() { if (!_subscribed) TrySubscribe(); }
        private void Clear()
        {
            // The handler is removed before the fields are cleared, so no subscription is left on
            // the UnitAPI.
            if (_subscribed && _api != null) _api.AttackTargetSet -= OnTarget;
            _subscribed = false; _api = null; _caster = _enemy = null; _rig = null; _until = 0; _hasPoint = false;
        }
        private void OnDisable() { Clear(); }
        private void OnDestroy() { Clear(); }
        /// <summary>
        /// Re-arms after OnDisable has cleared everything, seeding the memory again from
        /// targetMainRig.
        /// </summary>
        private void OnEnable()
        {
            Unit caster = GetComponent<Unit>();
            if (caster != null) Arm(caster);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(IDK.NodeRunner), "Begin")]
    internal static class FaceEnemyAimStartPatch
    {
        private static void Postfix(IDK.NodeRunner __instance)
        {
            try
            {
                if (__instance == null || __instance.nodeScene == null || __instance.nodeScene.everyNode == null) return;
                foreach (IDK.SavedNode sn in __instance.nodeScene.everyNode)
                {
                    // Field index 5 holds the enhanced rotate node's mode; a missing or shorter
                    // field list is skipped.
                    if (sn == null || sn.blueprint == null
                        || !NodeVersions.IsEnhanced(sn.blueprint, "TRANSFORMROT")
                        || sn.fields == null || sn.fields.Count <= 5
                        || sn.fields[5] != "Face enemy") continue;
                    // Returns after the first matching node, so Arm runs at most once per Begin;
                    // without a Unit on the root, nothing is attached.
                    Unit unit = __instance.transform.root.GetComponent<Unit>();
                    if (unit == null) return;
                    FaceEnemyAimMemory memory = unit.GetComponent<FaceEnemyAimMemory>();
                    if (memory == null) memory = unit.gameObject.AddComponent<FaceEnemyAimMemory>();
                    memory.Arm(unit);
                    return;
                }
            }
            catch (System.Exception e) { EffectObjectX.Warn("Face enemy initialization: " + e.Message); }
        }
    }
}
