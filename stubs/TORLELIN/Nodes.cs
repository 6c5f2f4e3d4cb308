// Stand-in of the node editor's built-in nodes: start/interval/death triggers, unit and value
// getters, and the stock actions (sound, slash, projectile, explosion, damage, color, rotation,
// force, teleport, freeze, health, repeat, spawn, drop). Each does its plain effect and then
// continues the graph.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using IDK.Node_Related_Scripts;
using Landfall.TABS;
using TFBGames;
using UnityEngine;
using ConnectionType = IDK.NodeBlueprint.ConnectionType;

namespace IDK.NodeScripts
{
    /// <summary>Reading a node's inputs.</summary>
    internal static class In
    {
        internal static T[] Values<T>(List<Node.Connection> connections, Unit unit, params ConnectionType[] ports)
        {
            var list = new List<T>();
            foreach (ConnectionType port in ports)
            {
                ValuePool pool = Utility.GetValuePoolSmart(Utility.GetNode(connections, port), unit);
                if (pool != null) list.AddRange(pool.GetValues<T>());
            }
            return list.ToArray();
        }
        internal static Unit[] Units(List<Node.Connection> c, Unit unit) { return Values<Unit>(c, unit, ConnectionType.Unit, ConnectionType.Target); }
        internal static GameObject[] Objects(List<Node.Connection> c, Unit unit)
        {
            var list = new List<GameObject>(Values<GameObject>(c, unit, ConnectionType.Object, ConnectionType.TargetObjectInput, ConnectionType.GameObject, ConnectionType.GiveGameObject));
            if (list.Count == 0) foreach (Unit u in Units(c, unit)) list.Add(u.data != null && u.data.mainRig != null ? u.data.mainRig.gameObject : u.gameObject);
            return list.ToArray();
        }
        internal static Rigidbody[] Bodies(List<Node.Connection> c, Unit unit)
        {
            var list = new List<Rigidbody>(Values<Rigidbody>(c, unit, ConnectionType.FIELD_BODY, ConnectionType.GiveGameObject));
            if (list.Count == 0) foreach (GameObject o in Objects(c, unit)) { Rigidbody r = o.GetComponentInParent<Rigidbody>(); if (r != null) list.Add(r); }
            return list.ToArray();
        }
        internal static float Num(string[] fields, int i, float fallback) { return fields != null && i < fields.Length && fields[i] != "" ? Utility.QuickParse(fields[i]) : fallback; }
        internal static string Text(string[] fields, int i, string fallback) { return fields != null && i < fields.Length ? fields[i] : fallback; }
        internal static Transform Part(Unit u, string part)
        {
            DataHandler d = u != null ? u.data : null;
            if (d == null) return u != null ? u.transform : null;
            switch (part)
            {
                case "Head": return d.head;
                case "Torso": return d.torso;
                case "Right Hand": return d.rightHand;
                case "Left Hand": return d.leftHand;
                case "Right Leg": return d.legRight;
                case "Left Leg": return d.legLeft;
                default: return d.mainRig != null ? d.mainRig.transform : u.transform;
            }
        }
    }

    // ---------------- triggers ----------------

    /// <summary>Runs the graph once when the ability starts.</summary>
    public class Start : ITriggerNode
    {
        public override void StartFrame(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            nodeRunner.StartCoroutine(Utility.TriggerConnection(savedNode, nodeRunner, 0));
        }
        public override void EveryFrame(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner) { }
    }

    /// <summary>Runs the graph every N seconds.</summary>
    public class DoEveryNode : ITriggerNode
    {
        public override void StartFrame(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            nodeRunner.StartCoroutine(IntervalLoop(nodeRunner, savedNode, In.Num(fields, 0, 1f)));
        }
        public override void EveryFrame(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator IntervalLoop(NodeRunner nodeRunner, SavedNode savedNode, float seconds)
        {
            while (nodeRunner != null && savedNode != null)
            {
                yield return new WaitForSeconds(Mathf.Max(0f, seconds));
                nodeRunner.StartCoroutine(nodeRunner.TriggerConnection(savedNode));
            }
        }
    }

    /// <summary>Runs the graph when the unit dies.</summary>
    public class WhenUnitDies : ITriggerNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void StartFrame(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            if (unit == null || unit.data == null || unit.data.healthHandler == null) return;
            unit.data.healthHandler.AddDieAction(() => { if (nodeRunner != null) nodeRunner.StartCoroutine(nodeRunner.TriggerConnection(savedNode)); });
        }
        public override void EveryFrame(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner) { }
    }

    /// <summary>Runs the graph when the unit's health drops, with the damage taken as a number.</summary>
    public class WhenUnitDamaged : ITriggerNode
    {
        private readonly Dictionary<Unit, float> m_Last = new Dictionary<Unit, float>();
        public override void StartFrame(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner) { Health.Start(m_Last, unit); }
        public override void EveryFrame(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner) { Health.Check(m_Last, unit, savedNode, nodeRunner); }
    }

    /// <summary>Runs the graph when the unit's current target loses health, with the damage as a number.</summary>
    public class WhenDealsDamage : ITriggerNode
    {
        private readonly Dictionary<Unit, float> m_Last = new Dictionary<Unit, float>();
        public override void StartFrame(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner) { }
        public override void EveryFrame(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            Unit target = unit != null && unit.data != null && unit.data.targetData != null ? unit.data.targetData.unit : null;
            if (target != null && !m_Last.ContainsKey(target)) Health.Start(m_Last, target);
            if (target != null) Health.Check(m_Last, target, savedNode, nodeRunner);
        }
    }

    internal static class Health
    {
        internal static void Start(Dictionary<Unit, float> last, Unit unit) { if (unit != null && unit.data != null) last[unit] = unit.data.health; }
        internal static void Check(Dictionary<Unit, float> last, Unit watched, SavedNode savedNode, NodeRunner nodeRunner)
        {
            if (watched == null || watched.data == null) return;
            float before;
            if (last.TryGetValue(watched, out before) && watched.data.health < before)
            {
                ValuePool pool = savedNode.GetValuePool(nodeRunner.unit);
                pool.ClearValues();
                pool.AddValue(new Variable { value = before - watched.data.health });
                nodeRunner.StartCoroutine(Utility.TriggerConnection(savedNode, nodeRunner, 0));
            }
            last[watched] = watched.data.health;
        }
    }

    // ---------------- values ----------------

    /// <summary>Value nodes that output units (and their objects).</summary>
    internal static class UnitsValue
    {
        internal static ValuePool Pool(IEnumerable<Unit> units)
        {
            var pool = new ValuePool();
            foreach (Unit u in units) if (u != null) { pool.AddValue(u); pool.AddValue(u.gameObject); }
            return pool;
        }
        internal static IEnumerable<Unit> Team(Unit unit, bool enemies)
        {
            foreach (Unit u in UnityEngine.Object.FindObjectsOfType<Unit>())
                if (u != null && !u.dead && unit != null && (u.Team != unit.Team) == enemies && u != unit) yield return u;
        }
        internal static Unit MostExpensive(Unit meUnit, bool enemies)
        {
            Unit best = null; int cost = -1;
            foreach (Unit u in Team(meUnit, enemies)) { int c = u.unitBlueprint != null ? (int)u.unitBlueprint.GetUnitCost() : 0; if (c > cost) { cost = c; best = u; } }
            return best;
        }
    }

    /// <summary>The unit that carries the ability.</summary>
    public class GetSelfNode : IValueNode
    {
        public override bool IsDynamic() { return true; }
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields) { return GetDynamicValue(savedNode, unit, connections, fields); }
        public override ValuePool GetDynamicValue(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields) { return UnitsValue.Pool(new[] { unit }); }
    }

    /// <summary>The nearest living enemy.</summary>
    public class GetClosestEnemyNode : IValueNode
    {
        public override bool IsDynamic() { return true; }
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields) { return GetDynamicValue(savedNode, unit, connections, fields); }
        public override ValuePool GetDynamicValue(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields)
        {
            Unit best = null; float bestSqr = float.MaxValue;
            foreach (Unit u in UnitsValue.Team(unit, true)) { float d = (u.transform.position - unit.transform.position).sqrMagnitude; if (d < bestSqr) { bestSqr = d; best = u; } }
            return UnitsValue.Pool(new[] { best });
        }
    }

    public class GetAllEnemiesNode : IValueNode
    {
        public override bool IsDynamic() { return true; }
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields) { return GetDynamicValue(savedNode, unit, connections, fields); }
        public override ValuePool GetDynamicValue(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields) { return UnitsValue.Pool(UnitsValue.Team(unit, true)); }
    }

    public class GetAllAlliesNode : IValueNode
    {
        public override bool IsDynamic() { return true; }
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields) { return GetDynamicValue(savedNode, unit, connections, fields); }
        public override ValuePool GetDynamicValue(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields) { return UnitsValue.Pool(UnitsValue.Team(unit, false)); }
    }

    public class MostExspensiveEnemy : IValueNode
    {
        public override bool IsDynamic() { return true; }
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields) { return GetDynamicValue(savedNode, unit, connections, fields); }
        public override ValuePool GetDynamicValue(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields) { return UnitsValue.Pool(new[] { GetMostExpensiveUnit(unit, unit.Team) }); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Unit GetMostExpensiveUnit(Unit meUnit, Team team) { return UnitsValue.MostExpensive(meUnit, true); }
    }

    public class MostExspensiveTeamMateUnit : IValueNode
    {
        public override bool IsDynamic() { return true; }
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields) { return GetDynamicValue(savedNode, unit, connections, fields); }
        public override ValuePool GetDynamicValue(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields) { return UnitsValue.Pool(new[] { GetMostExpensiveUnit(unit, unit.Team) }); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Unit GetMostExpensiveUnit(Unit meUnit, Team team) { return UnitsValue.MostExpensive(meUnit, false); }
    }

    /// <summary>A body part of the input units, as object and rigidbody.</summary>
    public class GetGameobject : IValueNode
    {
        public override bool IsDynamic() { return true; }
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields) { return GetDynamicValue(savedNode, unit, connections, fields); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ValuePool GetDynamicValue(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields)
        {
            var pool = new ValuePool();
            foreach (Unit u in In.Units(connections, unit))
            {
                Transform part = In.Part(u, In.Text(fields, 0, "Root"));
                if (part == null) { Debug.Log("NULL ALERT: no body part " + In.Text(fields, 0, "Root")); continue; }
                pool.AddValue(part.gameObject);
                Rigidbody rig = part.GetComponent<Rigidbody>();
                if (rig != null) pool.AddValue(rig);
            }
            return pool;
        }
    }

    public class GetUnitHealth : IValueNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool IsDynamic() { return false; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields) { return GetDynamicValue(savedNode, unit, connections, fields); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ValuePool GetDynamicValue(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields)
        {
            var pool = new ValuePool();
            bool percent = In.Text(fields, 0, "Normal") != "Normal";
            foreach (Unit u in In.Units(connections, unit))
                if (u.data != null) pool.AddValue(new Variable { value = percent ? u.data.health / Mathf.Max(1f, u.data.maxHealth) * 100f : u.data.health });
            return pool;
        }
    }

    public class GetMaxUnitHealth : IValueNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool IsDynamic() { return false; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields) { return GetDynamicValue(savedNode, unit, connections, fields); }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override ValuePool GetDynamicValue(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields)
        {
            var pool = new ValuePool();
            foreach (Unit u in In.Units(connections, unit)) if (u.data != null) pool.AddValue(new Variable { value = u.data.maxHealth });
            return pool;
        }
    }

    /// <summary>A number from its field.</summary>
    public class NumberNode : IValueNode
    {
        public override bool IsDynamic() { return true; }
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields) { return GetDynamicValue(savedNode, unit, connections, fields); }
        public override ValuePool GetDynamicValue(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields)
        {
            var pool = new ValuePool();
            pool.AddValue(new Variable { value = In.Num(fields, 0, 0f) });
            return pool;
        }
    }

    /// <summary>The input units as one object variable (a list of objects).</summary>
    public class ObjectVariableNode : IValueNode
    {
        public override bool IsDynamic() { return true; }
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields) { return GetDynamicValue(savedNode, unit, connections, fields); }
        public override ValuePool GetDynamicValue(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields)
        {
            var pool = new ValuePool();
            pool.AddValue(new ObjectVariable { value = Array.ConvertAll(In.Units(connections, unit), u => (object)u) });
            return pool;
        }
    }

    // ---------------- actions ----------------

    /// <summary>Plays a sound ("Category&amp;Name") at each input object.</summary>
    public class PlaySoundNode : IBehaviorNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            SoundPlayer player = ServiceLocator.GetService<SoundPlayer>();
            foreach (GameObject o in In.Values<GameObject>(connections, unit, ConnectionType.Unit))
                if (player != null) player.PlaySoundEffect(In.Text(fields, 0, ""), In.Num(fields, 1, 1f), o.transform.position, SoundEffectVariations.MaterialType.Default, null, In.Num(fields, 2, 1f));
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>Spawns the slash effect at each input object.</summary>
    public class PlaySlice : IBehaviorNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            ValuePool pool = savedNode.GetValuePool(unit);
            pool.ClearValues();
            if (Main.sliceEffect != null)
                foreach (GameObject o in In.Values<GameObject>(connections, unit, ConnectionType.Object))
                    pool.AddValue(UnityEngine.Object.Instantiate(Main.sliceEffect, o.transform.position, o.transform.rotation));
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>Fires a projectile from each input object toward the caster's target.</summary>
    public class SpawnProjectileNode : IBehaviorNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            ValuePool pool = savedNode.GetValuePool(unit);
            pool.ClearValues();
            GameObject prefab;
            if (Main.Projectiles != null && Main.Projectiles.TryGetValue(In.Text(fields, 0, ""), out prefab))
                foreach (GameObject o in In.Values<GameObject>(connections, unit, ConnectionType.Object))
                {
                    GameObject shot = SpawnProjectile(prefab, o.transform.position, unit, o.transform, o.transform, In.Num(fields, 1, 0f));
                    if (shot != null) pool.AddValue(shot);
                }
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject SpawnProjectile(GameObject prefab, Vector3 pos, Unit u, Transform spawn, Transform target, float spread)
        {
            Rigidbody targetRig = u != null && u.data != null ? u.data.targetMainRig : null;
            Vector3 toTarget = targetRig != null ? (targetRig.position - pos).normalized : spawn.forward;
            toTarget = Quaternion.Euler(UnityEngine.Random.Range(-spread, spread), UnityEngine.Random.Range(-spread, spread), 0f) * toTarget;
            Projectile projectile;
            return ProjectilesSpawnManager.Instance.SpawnProjectile(prefab, pos, Quaternion.LookRotation(toTarget), u, 0, toTarget, toTarget, targetRig, toTarget, out projectile, false, null);
        }
    }

    /// <summary>Spawns an explosion at each input object.</summary>
    public class SpawnExplosionNode : IBehaviorNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            ValuePool pool = savedNode.GetValuePool(unit);
            pool.ClearValues();
            GameObject prefab;
            if (Main.explosions != null && Main.explosions.TryGetValue(In.Text(fields, 0, ""), out prefab))
                foreach (GameObject o in In.Values<GameObject>(connections, unit, ConnectionType.Any))
                {
                    GameObject go = UnityEngine.Object.Instantiate<GameObject>(prefab);
                    go.transform.position = o.transform.position;
                    go.SetActive(true);
                    Explosion explosion = go.GetComponent<Explosion>();
                    if (explosion != null)
                    {
                        explosion.damage = In.Num(fields, 1, explosion.damage);
                        HarmonyLib.AccessTools.Field(typeof(Explosion), "team").SetValue(explosion, In.Text(fields, 2, "My team") == "My team" ? unit.Team : unit.Team.GetOtherTeam());
                        HarmonyLib.AccessTools.Field(typeof(Explosion), "ownUnit").SetValue(explosion, unit);
                        pool.AddValue(explosion);
                    }
                }
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>Damages the input units.</summary>
    public class Deal_Damage : IBehaviorNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            float damage = In.Num(fields, 0, 10f);
            foreach (Unit target in In.Units(connections, unit))
            {
                if (target == null || target.data == null || target.data.healthHandler == null) continue;
                Vector3 direction = (target.transform.position - unit.transform.position).normalized;
                if (In.Text(fields, 1, "Once") == "Twice") target.data.healthHandler.TakeDamage(damage, direction, unit, DamageType.Default);
                target.data.healthHandler.TakeDamage(damage, direction, unit, DamageType.Default);
            }
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>Tints the renderers of the input objects (red, green, blue, opacity, material slot, children, mode).</summary>
    public class ColorObjectNode : IBehaviorNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            Tint(connections, unit, new Color(In.Num(fields, 0, 1f), In.Num(fields, 1, 1f), In.Num(fields, 2, 1f), In.Num(fields, 3, 1f)));
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
        internal static void Tint(List<Node.Connection> connections, Unit unit, Color color)
        {
            foreach (GameObject o in In.Objects(connections, unit))
                foreach (Renderer r in o.GetComponentsInChildren<Renderer>())
                    foreach (Material m in r.materials) if (m != null) m.color = color;
        }
    }

    public class ColorObjectNodeHSV : IBehaviorNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            Color c = Color.HSVToRGB(In.Num(fields, 0, 0f), In.Num(fields, 1, 0f), In.Num(fields, 2, 1f));
            c.a = In.Num(fields, 3, 1f);
            ColorObjectNode.Tint(connections, unit, c);
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>Rotates the input objects by (X, Y, Z) in world or local space, adding or setting.</summary>
    public class TransformRotationNode : IBehaviorNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            Vector3 angles = new Vector3(In.Num(fields, 0, 0f), In.Num(fields, 1, 0f), In.Num(fields, 2, 0f));
            bool local = In.Text(fields, 3, "Global") == "Local", add = In.Text(fields, 4, "Add") == "Add";
            foreach (GameObject o in In.Objects(connections, unit))
            {
                if (add) o.transform.Rotate(angles, local ? Space.Self : Space.World);
                else if (local) o.transform.localEulerAngles = angles;
                else o.transform.eulerAngles = angles;
            }
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>Pushes the input bodies along their own forward, right and up (×10).</summary>
    public class AddForceNode : IBehaviorNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            foreach (Rigidbody r in In.Bodies(connections, unit))
                r.AddForce((r.transform.forward * In.Num(fields, 0, 0f) + r.transform.right * In.Num(fields, 1, 0f) + r.transform.up * In.Num(fields, 2, 0f)) * 10f, ForceMode.VelocityChange);
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>Pushes the input bodies along world X, Y and Z (×10).</summary>
    public class AddGlobalForceNode : IBehaviorNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            Vector3 force = new Vector3(In.Num(fields, 0, 0f), In.Num(fields, 1, 0f), In.Num(fields, 2, 0f)) * 10f;
            foreach (Rigidbody r in In.Bodies(connections, unit)) r.AddForce(force, ForceMode.VelocityChange);
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>Turns the input objects toward a body part of the input units.</summary>
    public class RotateTowardsNode : IBehaviorNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            Unit[] units = In.Units(connections, unit);
            Transform part = units.Length > 0 ? In.Part(units[0], In.Text(fields, 0, "Head")) : null;
            if (part != null) foreach (GameObject o in In.Values<GameObject>(connections, unit, ConnectionType.Object)) o.transform.LookAt(part);
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>Moves (and/or turns) the input objects to a body part of the input units.</summary>
    public class GoToUnitNode : IBehaviorNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            Unit[] units = In.Units(connections, unit);
            Transform part = units.Length > 0 ? In.Part(units[0], In.Text(fields, 1, "Head")) : null;
            string mode = In.Text(fields, 0, "Both");
            if (part != null)
                foreach (GameObject o in In.Values<GameObject>(connections, unit, ConnectionType.Object))
                {
                    if (mode == "Position only") TeleportPos(o, part);
                    else if (mode == "Rotation only") TeleportRot(o, part);
                    else TeleportObject(o, part);
                }
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TeleportPos(GameObject obj, Transform target) { obj.transform.position = target.position; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TeleportRot(GameObject obj, Transform target) { obj.transform.rotation = target.rotation; }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TeleportObject(GameObject obj, Transform target) { TeleportPos(obj, target); TeleportRot(obj, target); }
    }

    /// <summary>Freezes the input units for N seconds.</summary>
    public class FreezeNode : IBehaviorNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            float seconds = Utility.QuickParse(In.Text(fields, 0, "0"));
            Unit[] units = In.Units(connections, unit);
            foreach (Unit u in units) Freeze(u, true);
            nodeRunner.StartCoroutine(Thaw(units, seconds));
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
        private static void Freeze(Unit u, bool frozen)
        {
            if (u == null || u.data == null || u.data.allRigs == null) return;
            foreach (Rigidbody r in u.data.allRigs.AllRigs) { r.isKinematic = frozen; if (frozen) { r.velocity = Vector3.zero; r.angularVelocity = Vector3.zero; } }
        }
        private static IEnumerator Thaw(Unit[] units, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            foreach (Unit u in units) Freeze(u, false);
        }
    }

    /// <summary>Sets, adds or multiplies the input units' health (also in percent).</summary>
    public class SetUnitHealth : IBehaviorNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            float value = In.Num(fields, 0, 0f);
            string mode = In.Text(fields, 1, "Set");
            foreach (Unit u in In.Units(connections, unit))
            {
                if (u.data == null) continue;
                float h = u.data.health, max = u.data.maxHealth;
                switch (mode)
                {
                    case "Add": h += value; break;
                    case "Multiply": h *= value; break;
                    case "Set (%)": h = max * value / 100f; break;
                    case "Add (%)": h += max * value / 100f; break;
                    default: h = value; break;
                }
                u.data.health = Mathf.Min(h, max);
            }
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>Multiplies the input units' weapon damage.</summary>
    public class SetUnitDamage : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            foreach (Unit u in In.Units(connections, unit))
                if (u.unitBlueprint != null) u.unitBlueprint.damageMultiplier = In.Num(fields, 0, 1f);
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>Sets the input units' attack speed multiplier.</summary>
    public class SetAttackSpeed : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            foreach (Unit u in In.Units(connections, unit)) u.attackSpeedMultiplier = In.Num(fields, 0, 1f);
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>Runs the following nodes N times, an interval apart.</summary>
    public class ReapetNode : IBehaviorNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            int times = Mathf.Max(0, (int)In.Num(fields, 0, 1f));
            float interval = In.Num(fields, 1, 0f);
            for (int i = 0; i < times; i++)
            {
                yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
                if (interval > 0f) yield return new WaitForSeconds(interval);
            }
        }
    }

    /// <summary>Repeats as many times as the input number.</summary>
    public class ReapetVarNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            Variable[] counts = In.Values<Variable>(connections, unit, ConnectionType.Variable, ConnectionType.ReadOutput, ConnectionType.ReadOutputValue, ConnectionType.GivefromVariable);
            int times = counts.Length > 0 ? (int)counts[0].value : 0;
            for (int i = 0; i < times; i++) yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>Spawns a unit at each input object, on the caster's team or the other.</summary>
    public class SpawnUnitNode : IBehaviorNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            ValuePool pool = savedNode.GetValuePool(unit);
            pool.ClearValues();
            UnitBlueprint blueprint;
            if (Main.units.TryGetValue(In.Text(fields, 0, ""), out blueprint) && blueprint != null)
            {
                Team team = In.Text(fields, 1, "My Team") == "My Team" ? unit.Team : unit.Team.GetOtherTeam();
                foreach (GameObject o in In.Values<GameObject>(connections, unit, ConnectionType.Object))
                {
                    Unit spawned;
                    blueprint.Spawn(o.transform.position, Quaternion.identity, team, out spawned);
                    if (spawned != null) pool.AddValue(spawned);
                }
            }
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>Makes the input units drop what they hold (both hands, right or left).</summary>
    public class LetGoNode : IBehaviorNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            string hand = In.Text(fields, 0, "Both");
            foreach (Unit u in In.Units(connections, unit))
            {
                if (u.holdingHandler == null) continue;
                if (hand != "Left hand" && u.holdingHandler.rightObject != null) u.holdingHandler.LetGoOfWeapon(u.holdingHandler.rightObject.gameObject);
                if (hand != "Right hand" && u.holdingHandler.leftObject != null) u.holdingHandler.LetGoOfWeapon(u.holdingHandler.leftObject.gameObject);
            }
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>Reflects or destroys the input projectiles.</summary>
    public class ParryProjectile : IBehaviorNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            bool reflect = In.Text(fields, 1, "Reflect") == "Reflect";
            foreach (GameObject o in In.Values<GameObject>(connections, unit, ConnectionType.Object))
            {
                MoveTransform move = o.GetComponent<MoveTransform>();
                if (reflect && move != null) move.velocity = -move.velocity;
                else UnityEngine.Object.Destroy(o);
            }
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>Continues only when the input number compares true with the field value.</summary>
    public class IfVariableNode : IBehaviorNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            Variable[] values = In.Values<Variable>(connections, unit, ConnectionType.Variable, ConnectionType.ReadOutput, ConnectionType.ReadOutputValue, ConnectionType.GivefromVariable);
            float a = values.Length > 0 ? values[0].value : 0f, b = In.Num(fields, 1, 0f);
            string op = In.Text(fields, 0, ">");
            bool pass = op == "<" ? a < b : op == "=" ? Mathf.Approximately(a, b) : a > b;
            Debug.Log("If " + a + " " + op + " " + b + ": " + pass);
            if (pass) yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>Destroys the input objects.</summary>
    public class DestroyNode : IBehaviorNode
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            GameObject[] objects = In.Values<GameObject>(connections, unit, ConnectionType.Object);
            Debug.Log("Destroying " + objects.Length + " objects");
            foreach (GameObject o in objects) UnityEngine.Object.Destroy(o);
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>Heals the input units by a percent of their max health.</summary>
    public class QuickBuffNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            foreach (Unit u in In.Units(connections, unit)) if (u.data != null) u.data.health = Mathf.Min(u.data.maxHealth, u.data.health + u.data.maxHealth * In.Num(fields, 1, 10f) / 100f);
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>Adds a unit effect (from the effect catalogue) to the input units.</summary>
    public class AddEffectNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            GameObject effect;
            if (Main.Effects != null && Main.Effects.TryGetValue(In.Text(fields, 0, ""), out effect))
                foreach (Unit u in In.Units(connections, unit)) UnityEngine.Object.Instantiate(effect, u.transform);
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    /// <summary>Shows or hides the input units' props.</summary>
    public class TogglePropsNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            bool show = In.Text(fields, 0, "Hide") == "Show";
            foreach (Unit u in In.Units(connections, unit))
                if (u.spawnedObjects != null) foreach (GameObject p in u.spawnedObjects) if (p != null) p.SetActive(show);
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }
}
