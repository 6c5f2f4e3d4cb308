// Stand-in of the game's content: a handful of named units, weapons, projectiles, explosions and
// combat moves created in code, the small battle spawned when the battle scene is built, and the
// unit state the host prints.
using System.Collections.Generic;
using System.Globalization;
using Landfall.TABS;
using Landfall.TABS.RuntimeCleanup;
using TFBGames;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GameStandIn
{
    public static class GameContent
    {
        public static readonly Dictionary<string, UnitBlueprint> Units = new Dictionary<string, UnitBlueprint>();
        public static readonly Dictionary<string, GameObject> Weapons = new Dictionary<string, GameObject>();
        public static readonly Dictionary<string, GameObject> Projectiles = new Dictionary<string, GameObject>();
        public static readonly Dictionary<string, GameObject> Explosions = new Dictionary<string, GameObject>();
        /// <summary>Unit effects (prefabs with a UnitEffectBase).</summary>
        public static readonly Dictionary<string, GameObject> Effects = new Dictionary<string, GameObject>();
        /// <summary>Units of the battle per team, in spawn order (team 0 first).</summary>
        public static readonly List<Unit> BattleUnits = new List<Unit>();
        /// <summary>Unit names spawned per team when a battle scene is built.</summary>
        public static string[] RedArmy = { "Peasant", "Squire", "Archer" };
        public static string[] BlueArmy = { "Peasant", "Squire", "Archer" };

        public static void Create()
        {
            Units.Clear(); Weapons.Clear(); Projectiles.Clear(); Explosions.Clear(); Effects.Clear();
            s_Body = new Material(Shader.Find("Standard")) { name = "Unit body", color = Color.white };
            GameObject small = MakeExplosion("Small Explosion", 60f, 2.5f, 6f);
            GameObject sparks = new GameObject("Sparks", typeof(ParticleSystem), typeof(ParticleSystemRenderer));
            sparks.transform.SetParent(MakeExplosion("Big Explosion", 150f, 5f, 14f).transform, false);
            Asset("Thunderclap").AddComponent<Explosion>().damage = 20f;
            GameObject arrow = MakeProjectile("Arrow", 40f, 9.81f, 35f, null);
            MakeProjectile("Fireball", 20f, 0f, 20f, small);
            MakeProjectile("Web", 10f, 9.81f, 35f, null);
            GameObject pitchfork = Melee("Pitchfork", 35f, 2.2f, 1.3f);
            GameObject sword = Melee("Sword", 60f, 1.9f, 1.2f);
            GameObject bow = Bow("Bow", arrow);
            GameScenes.UnitBases.Clear();
            GameScenes.UnitBases.Add(Blueprint("Peasant", 100f, pitchfork, null, 80));
            GameScenes.UnitBases.Add(Blueprint("Squire", 160f, sword, null, 140));
            GameObject helmet = Prefab("Helmet");
            helmet.AddComponent<PropItem>();
            helmet.AddComponent<MeshRenderer>();
            ContentDatabase.Instance().AddProp(new DatabaseID(0, 601), helmet);
            Units["Squire"].m_propDatabaseIds = new[] { new DatabaseID(0, 601) };
            Units["Squire"].UnitBase.GetComponent<Unit>().RigType = Stitcher.TransformCatalog.RigType.Gorilla;
            Blueprint("Archer", 80f, bow, null, 120);
            GameObject shield = Held("Shield", new Vector3(0.6f, 0.8f, 0.1f), Vector3.zero, 3f);
            shield.AddComponent<ShieldWobble>();
            Blueprint("Shieldbearer", 120f, sword, shield, 110).UnitBase.AddComponent<BlockMove>();
            GameScenes.SavedUnits.Clear();
            var copy = Object.Instantiate(GameScenes.UnitBases[0]);
            copy.Name = "Peasant copy";
            GameScenes.SavedUnits.Add(new KeyValuePair<string, UnitBlueprint>(copy.Name, copy));
            var imported = ScriptableObject.CreateInstance<UnitBlueprint>();
            imported.Name = "Imported giant";
            imported.UnitBase = Prefab("Giant Base");
            GameScenes.SavedUnits.Add(new KeyValuePair<string, UnitBlueprint>(imported.Name, imported));
            GameScenes.SavedUnits.Add(new KeyValuePair<string, UnitBlueprint>("Broken save", null));
            GameObject burn = Prefab("Burn");
            burn.AddComponent<BurnEffect>().effectID = "Burn";
            var flames = new GameObject("Flames", typeof(ParticleSystem), typeof(ParticleSystemRenderer));
            flames.transform.SetParent(burn.transform, false);
            flames.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Legacy Shaders/Particles/Additive")) { name = "Flames" };
            Effects["Burn"] = burn;
            GameObject dodge = Prefab("Dodge Back");
            dodge.AddComponent<DodgeMove>().moves = new[] { new DodgeMove.CombatMove { force = new Vector3(0f, 1f, -4f) } };
            ContentDatabase.Instance().AddCombatMove(dodge);
            GameObject cry = Prefab("Battle Cry");
            cry.AddComponent<SpecialAbility>().Entity = new DatabaseEntity { Name = "Battle Cry", GUID = new DatabaseID(0, 501) };
            cry.AddComponent<ConditionalEvent>().events = new[] { new ConditionalEvent.ConditionalEventInstance { range = 12f, cooldown = 2f } };
            ContentDatabase.Instance().AddCombatMove(cry);
            // Removing the handler before adding it keeps a single subscription when Create runs
            // more than once, so each built battle scene spawns the armies once.
            GameScenes.BattleStarted -= SpawnBattle;
            GameScenes.BattleStarted += SpawnBattle;
        }

        private static Transform s_Prefabs;
        /// <summary>The material of the units' torso renderer (the game's units are drawn; tint nodes recolour them).</summary>
        private static Material s_Body;

        /// <summary>A prefab: an active object under an inactive holder, so its copies come out active.</summary>
        private static GameObject Prefab(string name)
        {
            if (s_Prefabs == null)
            {
                var holder = new GameObject("Prefabs");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
                s_Prefabs = holder.transform;
            }
            var go = new GameObject(name);
            go.transform.SetParent(s_Prefabs, false);
            return go;
        }

        private static Transform s_Assets;

        /// <summary>A game asset loaded in memory but listed nowhere (no scene, not in the catalogues).</summary>
        private static GameObject Asset(string name)
        {
            if (s_Assets == null)
            {
                var holder = new GameObject("Assets");
                holder.SetActive(false);
                s_Assets = holder.transform;
            }
            var go = new GameObject(name);
            go.transform.SetParent(s_Assets, false);
            Resources.Register(name, go);
            return go;
        }

        private static T Part<T>(Transform parent, string name, Vector3 local, Vector3 size, float mass) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            go.AddComponent<Rigidbody>().mass = mass;
            go.AddComponent<BoxCollider>().size = size;
            return typeof(T) == typeof(Transform) ? (T)(Component)go.transform : go.AddComponent<T>();
        }

        /// <summary>A unit body: root components and eleven body parts with rigidbodies and colliders.</summary>
        private static GameObject UnitBase(string name)
        {
            GameObject root = Prefab(name + " Base");
            Transform r = root.transform;
            Unit unit = root.AddComponent<Unit>();
            DataHandler data = root.AddComponent<DataHandler>();
            data.unit = unit;
            unit.data = data;
            data.healthHandler = root.AddComponent<HealthHandler>();
            data.weaponHandler = root.AddComponent<WeaponHandler>();
            unit.holdingHandler = root.AddComponent<HoldingHandler>();
            data.allRigs = root.AddComponent<RigidbodyHolder>();
            unit.api = root.AddComponent<UnitAPI>();
            root.AddComponent<MovementHandler>();
            root.AddComponent<AnimationHandler>();
            root.AddComponent<SetAnimationByInput>();
            root.AddComponent<TeamHolder>();
            root.AddComponent<SetGlobalJointSettings>();
            data.hip = Part<Hip>(r, "Hip", new Vector3(0f, 1f, 0f), new Vector3(0.35f, 0.25f, 0.25f), 15f).GetComponent<Rigidbody>();
            data.mainRig = data.hip;
            data.torso = Part<Torso>(r, "Torso", new Vector3(0f, 1.35f, 0f), new Vector3(0.4f, 0.45f, 0.25f), 20f).transform;
            data.torso.gameObject.AddComponent<MeshRenderer>().sharedMaterial = s_Body;
            data.head = Part<Head>(r, "Head", new Vector3(0f, 1.75f, 0f), new Vector3(0.25f, 0.25f, 0.25f), 5f).transform;
            data.rightArm = Part<Transform>(r, "ArmRight", new Vector3(0.3f, 1.4f, 0f), new Vector3(0.12f, 0.35f, 0.12f), 3f);
            data.leftArm = Part<Transform>(r, "ArmLeft", new Vector3(-0.3f, 1.4f, 0f), new Vector3(0.12f, 0.35f, 0.12f), 3f);
            data.rightHand = Part<HandRight>(r, "HandRight", new Vector3(0.35f, 1.1f, 0.25f), new Vector3(0.1f, 0.1f, 0.1f), 1f).transform;
            data.leftHand = Part<HandLeft>(r, "HandLeft", new Vector3(-0.35f, 1.1f, 0.25f), new Vector3(0.1f, 0.1f, 0.1f), 1f).transform;
            data.legRight = Part<Transform>(r, "LegRight", new Vector3(0.12f, 0.55f, 0f), new Vector3(0.14f, 0.6f, 0.14f), 7f);
            data.legLeft = Part<Transform>(r, "LegLeft", new Vector3(-0.12f, 0.55f, 0f), new Vector3(0.14f, 0.6f, 0.14f), 7f);
            data.footRight = Part<Transform>(r, "FootRight", new Vector3(0.12f, 0.1f, 0.05f), new Vector3(0.12f, 0.1f, 0.25f), 2f);
            data.footLeft = Part<Transform>(r, "FootLeft", new Vector3(-0.12f, 0.1f, 0.05f), new Vector3(0.12f, 0.1f, 0.25f), 2f);
            var forward = new GameObject("CharacterForward");
            forward.transform.SetParent(r, false);
            data.characterForwardObject = forward.transform;
            return root;
        }

        private static UnitBlueprint Blueprint(string name, float health, GameObject right, GameObject left, int cost)
        {
            var bp = ScriptableObject.CreateInstance<UnitBlueprint>();
            bp.name = bp.Name = name;
            bp.health = health;
            bp.baseCost = cost;
            bp.m_propDatabaseIds = new DatabaseID[0];
            bp.UnitBase = UnitBase(name);
            bp.RightWeapon = right;
            bp.LeftWeapon = left;
            bp.Entity = new DatabaseEntity { Name = name, GUID = new DatabaseID(0, 100 + Units.Count) };
            Units[name] = bp;
            return bp;
        }

        private static GameObject Held(string name, Vector3 size, Vector3 center, float mass)
        {
            GameObject go = Prefab(name);
            go.AddComponent<Rigidbody>().mass = mass;
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.center = center;
            go.AddComponent<Holdable>();
            go.AddComponent<WeaponItem>().Name = name;
            Weapons[name] = go;
            return go;
        }

        private static GameObject Melee(string name, float damage, float range, float cooldown)
        {
            GameObject go = Held(name, new Vector3(0.12f, 0.12f, 0.9f), new Vector3(0f, 0f, 0.45f), 2f);
            MeleeWeapon melee = go.AddComponent<MeleeWeapon>();
            melee.maxRange = range;
            melee.internalCooldown = cooldown;
            CollisionWeapon hit = go.AddComponent<CollisionWeapon>();
            hit.damage = damage;
            go.AddComponent<CollisionSound>();
            return go;
        }

        private static GameObject Bow(string name, GameObject arrow)
        {
            GameObject go = Held(name, new Vector3(0.1f, 0.6f, 0.1f), Vector3.zero, 1f);
            RangeWeapon bow = go.AddComponent<RangeWeapon>();
            bow.ObjectToSpawn = arrow;
            bow.maxRange = 18f;
            bow.internalCooldown = 2f;
            bow.maxAngle = 30f;
            return go;
        }

        private static GameObject MakeProjectile(string name, float damage, float gravity, float speed, GameObject spawnOnHit)
        {
            GameObject go = Prefab(name);
            go.AddComponent<Projectile>();
            MoveTransform move = go.AddComponent<MoveTransform>();
            move.speed = speed;
            move.gravity = gravity;
            go.AddComponent<RaycastTrail>();
            ProjectileHit hit = go.AddComponent<ProjectileHit>();
            hit.damage = damage;
            if (spawnOnHit != null) hit.objectsToSpawn = new[] { new ObjectToSpawn { objectToSpawn = spawnOnHit } };
            go.AddComponent<ProjectileStick>();
            go.AddComponent<PooledProjectile>();
            Projectiles[name] = go;
            return go;
        }

        private static GameObject MakeExplosion(string name, float damage, float radius, float force)
        {
            GameObject go = Prefab(name);
            Explosion e = go.AddComponent<Explosion>();
            e.damage = damage;
            e.radius = radius;
            e.force = force;
            go.AddComponent<RemoveAfterSeconds>().seconds = 2f;
            Explosions[name] = go;
            return go;
        }

        /// <summary>Builds the battle in a freshly built battle scene: services and two armies 10 m apart.</summary>
        private static void SpawnBattle(Scene scene)
        {
            BattleUnits.Clear();
            ServiceLocator.RegisterService(new FixedTimeStepService());
            ServiceLocator.RegisterService(new RuntimeGarbageCollector());
            ServiceLocator.RegisterService(new GameObject("Projectiles Spawn Manager").AddComponent<ProjectilesSpawnManager>());
            if (Unity.Entities.World.Active == null) Unity.Entities.World.Active = new Unity.Entities.World("Battle");
            Army(RedArmy, Team.Red, -5f);
            Army(BlueArmy, Team.Blue, 5f);
        }

        private static void Army(string[] names, Team team, float z)
        {
            for (int i = 0; i < names.Length; i++)
            {
                if (!Units.TryGetValue(names[i], out UnitBlueprint bp)) continue;
                // Units are spread 2.5 m apart and centred on x = 0. With three names, i = 0, 1, 2
                // gives x = -2.5, 0, 2.5. A name skipped above leaves its slot empty rather than
                // closing the gap.
                var position = new Vector3((i - (names.Length - 1) * 0.5f) * 2.5f, 0f, z);
                // Each army faces the other: the red army at z = -5 looks along +z, and the blue
                // army at z = 5 looks along -z.
                bp.Spawn(position, Quaternion.LookRotation(new Vector3(0f, 0f, -z)), team, out Unit unit);
                if (unit != null) BattleUnits.Add(unit);
            }
        }

        /// <summary>Gives an ability prefab to the first living unit of team 0 (as objectsToSpawnAsChildren would).</summary>
        public static GameObject GiveAbility(GameObject prefab)
        {
            Unit unit = FirstUnit(Team.Red);
            if (unit == null || prefab == null) return null;
            GameObject ability = Object.Instantiate(prefab, unit.transform.position, unit.transform.rotation, unit.transform);
            ability.SetActive(true);
            return ability;
        }

        public static Unit FirstUnit(Team team)
        {
            foreach (Unit u in BattleUnits) if (u != null && u.Team == team && !u.dead) return u;
            foreach (Unit u in Unit.All) if (u != null && u.Team == team && !u.dead) return u;
            return null;
        }

        /// <summary>Every unit alive in the loaded scenes (dead ones included until destroyed).</summary>
        public static List<Unit> AllUnits() { return new List<Unit>(Unit.All); }

        /// <summary>One line of unit state: team, name, position, velocity, health, alive, fall time, animation state.</summary>
        public static string Describe(Unit unit)
        {
            DataHandler d = unit.data;
            Vector3 p = unit.transform.position, v = d != null ? d.currentVelocity : Vector3.zero;
            return string.Format(CultureInfo.InvariantCulture, "unit {0} team={1} pos=({2:0.00},{3:0.00},{4:0.00}) vel=({5:0.00},{6:0.00},{7:0.00}) health={8:0.0}/{9:0.0} alive={10} fallTime={11:0.00} grounded={12} anim={13}",
                unit.gameObject.name, unit.Team, p.x, p.y, p.z, v.x, v.y, v.z, d != null ? d.health : 0f, d != null ? d.maxHealth : 0f,
                d != null && !d.Dead ? "yes" : "no", d != null ? d.fallTime : 0f, d != null && d.isGrounded ? "yes" : "no",
                unit.GetComponent<AnimationHandler>() != null ? unit.GetComponent<AnimationHandler>().currentState : 0) + Props(unit);
        }

        /// <summary>" props=shown/total" for a unit that wears props, else nothing.</summary>
        private static string Props(Unit unit)
        {
            PropItem[] props = unit.GetComponentsInChildren<PropItem>(true);
            int shown = 0;
            foreach (PropItem p in props) if (p.visible) shown++;
            return props.Length == 0 ? "" : " props=" + shown + "/" + props.Length;
        }
    }
}
