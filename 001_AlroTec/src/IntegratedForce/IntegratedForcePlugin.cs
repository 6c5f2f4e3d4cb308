/*
 * Binds the plugin's settings, installs three Harmony patches, and keeps registering custom
 * ability-editor node blueprints into Main.nodeDatabase. Awake binds config first, taking each
 * default from a standalone plugin's cfg file when one exists. It then patches
 * BlockMove.ProjectileBlock and a slam-damage method found by scanning loaded assemblies. Start
 * swaps the ProjectileHit.Hit prefix. Every 60th frame Update re-adds any missing node keys and
 * retries the slam search until it settles. ForceCore turns a node's direction, size, duration and
 * mode into rigidbody forces for the node classes. BindConfig dereferences Settings, so Settings
 * must hold a ConfigFile before Awake runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using BepInEx;
using BepInEx.Configuration;
using IDK;

namespace AlroTec.IntegratedForce
{
    public partial class IntegratedForceRuntime : MonoBehaviour
    {
        // HarmonyLib owner for this integration. Must not collide with the standalone
        // WeightForce plugin's owner while both are installed side by side.
        internal const string HarmonyOwner = "quavelor.torlelin.extras.integrated-force";
        /// <summary>
        /// Config file that BindConfig binds every ModCompat entry against; it is static, so all
        /// runtime instances share the same entries.
        /// </summary>
        internal static ConfigFile Settings;
        private const string LegacyConfigGuid = "quavelor.torlelin.weightforce";   // removes the standalone plugin's prefixes when both are installed

        // Keys of the custom nodes
        public const string KEY_FORCE_WORLD = "CUSTOMFORCEUNIT";
        public const string KEY_FORCE_RELATIVE = "CUSTOMFORCERELATIVE";
        public const string KEY_HIT_TRIGGER = "ONHITTRIGGER";
        public const string KEY_MAKE_ATTACK = "MAKEUNITATTACK";
        public const string KEY_SWING_TRIGGER = "ONWEAPONSWING";
        /// <summary>
        /// Matches the five custom keys that RegisterNodes checks one by one.
        /// </summary>
        const int NodeCount = 5;

        // Force modes
        public const string ModeImpulseWeight = "Impulse (x body weight)";
        public const string ModeConstantWeight = "Constant (x body weight)";
        public const string ModeImpulseAbsolute = "Impulse (absolute N*s)";
        public const string ModeConstantAbsolute = "Constant (absolute N)";

        /// <summary>
        /// CollectBodies matches these strings exactly in its switch, except that any text starting
        /// with "All" selects the whole body. Text that matches nothing resolves to no bodies, and
        /// the force is then skipped.
        /// </summary>
        public readonly static string[] BodyParts = new string[]
        { "All (whole body)", "Torso", "Head", "Hip", "Right Arm", "Left Arm",
          "Right Hand", "Left Hand", "Right Knee", "Left Knee", "Right Foot", "Left Foot" };
        /// <summary>
        /// ResolveDirection only tests for SpaceWorld and SpaceFacing. SpaceTransform, or any other
        /// text, falls through to the unit's own transform.
        /// </summary>
        public const string SpaceFacing = "Relative to unit facing";
        public const string SpaceTransform = "Relative to unit transform";
        public const string SpaceWorld = "World space";
        public const string PartAll = "All (whole body)";

        // Hit trigger
        public const string ListenBoth = "Both (projectile + physics)";
        public const string ListenProjectile = "Projectile hits only";
        public const string ListenPhysics = "Physics collisions only";
        public const string RepeatEvery = "Every hit";
        public const string RepeatFirst = "First hit only";
        public const string OutMarker = "Hit position marker";
        public const string OutHitObject = "The object that was hit";
        public const string OutSelf = "Self (the watched object)";

        // Make unit attack
        public const string HandBoth = "Both hands";
        public const string HandLeft = "Left hand only";
        public const string HandRight = "Right hand only";
        /// <summary>
        /// Dropdown option texts for the second field of the make-attack node.
        /// </summary>
        public const string BypassCooldown = "Cooldown only (keep angle check)";
        public const string BypassAll = "Cooldown + angle (always swing)";
        /// <summary>
        /// Harmony owner id whose ProjectileHit.Hit prefix RepairAcProjectileHit looks for and
        /// removes.
        /// </summary>
        const string AcHarmonyId = "Alter.AbilityCreator";
        /// <summary>
        /// Update only does work on frames divisible by 60, and it counts one clamp attempt each
        /// time. The slam search therefore gives up after at most 60 retries, about 3600 frames, or
        /// a minute at 60 fps.
        /// </summary>
        const int ThrowPatchMaxAttempts = 60;
        const int ThrowPatchRetryInterval = 60;
        /// <summary>
        /// Maximum slam damage that the ThrowDamageClamp transpiler is built around. The setting's
        /// description says 0 disables clamping.
        /// </summary>
        internal static ConfigEntry<float> ThrowDamageCap;
        /// <summary>
        /// Comma-separated name substrings read by WebUnblockable to recognise web projectiles.
        /// </summary>
        internal static ConfigEntry<string> WebProjectileNames;
        internal static ConfigEntry<bool> EnableThrowDamageCap;
        internal static ConfigEntry<bool> EnableWebUnblockable;
        /// <summary>
        /// ClampThrowDamage sets this on success, when the transpiler method is missing, and on any
        /// exception. It stays false only while no slam method has been found, and that is the one
        /// case Update retries.
        /// </summary>
        bool throwPatchDone;
        int throwPatchAttempts;

        /// <summary>
        /// BindConfig must run before the patch methods, because ClampThrowDamage logs
        /// ThrowDamageCap.Value and the patch classes read these entries.
        /// </summary>
        void Awake()
        {
            AlroTecPlugin.Log.LogInfo("AlroTec integrated force nodes v4.2.0: initialising.");
            BindConfig();
            ClampThrowDamage();
            MakeWebProjectileUnblockable();
            DamageLimitPatch.RegisterAllHooks();
            ForceGearItems.RegisterAll();
        }

        /// <summary>
        /// Runs once, after Awake. The prefix swap is not retried if it fails.
        /// </summary>
        void Start()
        {
            RepairAcProjectileHit();
        }

        /// <summary>
        /// Each default passed to Bind comes from the standalone plugin's file when that file is
        /// present. Once this plugin's own cfg holds a key, BepInEx returns the stored value and
        /// ignores the default, so migration only affects the first run.
        /// </summary>
        void BindConfig()
        {
            ThrowDamageCap = Settings.Bind("ModCompat", "ThrowDamageCap", LegacyFloat("ThrowDamageCap", 10000f),
                "Upper limit applied to the grab-throw's slam damage. The skill normally uses the victim's own maxHealth at runtime, so high-health targets produced enormous damage. Set to 0 to disable clamping and restore the original scaling.");
            EnableThrowDamageCap = Settings.Bind("ModCompat", "EnableThrowDamageCap", LegacyBool("EnableThrowDamageCap", true),
                "Master switch for the grab-throw damage clamp.");
            WebProjectileNames = Settings.Bind("ModCompat", "WebProjectileNames", LegacySetting("WebProjectileNames", "web"),
                "Comma-separated, case-insensitive substrings matched against projectile names to identify the web projectile. Projectiles carrying a WebStick component are also detected automatically regardless of this list.");
            EnableWebUnblockable = Settings.Bind("ModCompat", "EnableWebUnblockable", LegacyBool("EnableWebUnblockable", true),
                "Master switch for making the web projectile unblockable.");
        }

        // Resolves one value from the standalone WeightForce plugin's config file if it is still
        // present, otherwise the given default. A user upgrading from the standalone plugin keeps
        // their settings rather than silently resetting them.
        static string LegacySetting(string key, string fallback)
        {
            // Any I/O or parse failure is logged and the fallback is returned, so a broken legacy
            // file never stops initialisation.
            try
            {
                string path = System.IO.Path.Combine(Paths.ConfigPath, LegacyConfigGuid + ".cfg");
                if (!System.IO.File.Exists(path)) return fallback;
                bool inCompat = false;
                foreach (var raw in System.IO.File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    // Only lines between a [ModCompat] header and the next header are considered.
                    // Any other section header switches matching off again.
                    if (line.StartsWith("[")) { inCompat = line == "[ModCompat]"; continue; }
                    if (!inCompat || line.StartsWith("#")) continue;
                    // eq > 0 skips lines with no '=' or a leading '='. For "ThrowDamageCap =
                    // 5000", the key is "ThrowDamageCap" and "5000" is returned. The first
                    // matching line wins.
                    int eq = line.IndexOf('=');
                    if (eq > 0 && line.Substring(0, eq).Trim() == key)
                        return line.Substring(eq + 1).Trim();
                }
            }
            catch (Exception ex) { AcNodeFixes.Warn("Legacy force settings", ex); }
            return fallback;
        }
        /// <summary>
        /// A missing key yields an empty string, which fails TryParse and gives the fallback.
        /// Invariant culture makes "1.5" parse on any locale. NaN and infinities are also replaced
        /// by the fallback.
        /// </summary>
        static float LegacyFloat(string key, float fallback)
        {
            float v;
            return float.TryParse(LegacySetting(key, ""), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v) && !float.IsNaN(v) && !float.IsInfinity(v) ? v : fallback;
        }
        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any letter case. Anything else, including an
        /// empty string, gives the fallback.
        /// </summary>
        static bool LegacyBool(string key, bool fallback)
        {
            bool v;
            return bool.TryParse(LegacySetting(key, ""), out v) ? v : fallback;
        }

        /// <summary>
        /// Reads the Harmony patch info on ProjectileHit.Hit. If a prefix owned by AcHarmonyId is
        /// present, it removes that owner's ProjectileHitHarmonyPatch.Prefix. It then clears this
        /// plugin's and the standalone plugin's prefixes and installs ProjectileHitHitFix.Prefix.
        /// The replacement prefix is installed whether or not the other prefix was found.
        /// </summary>
        void RepairAcProjectileHit()
        {
            try
            {
                MethodInfo target = AccessTools.Method(typeof(ProjectileHit), "Hit");
                if (target == null) { AlroTecPlugin.Log.LogError("AlroTec integrated force nodes: could not locate ProjectileHit.Hit to repair."); return; }
                var info = Harmony.GetPatchInfo(target);
                // info is null when the method has never been patched. In that case removedAc
                // stays false and the method moves straight on to installing the replacement.
                bool removedAc = info != null && info.Prefixes != null && ContainsOwner(info.Prefixes, AcHarmonyId);
                if (removedAc)
                {
                    var ac = new Harmony(AcHarmonyId);
                    ac.Unpatch(target, AccessTools.Method(typeof(ProjectileHitHarmonyPatch), "Prefix"));
                    AlroTecPlugin.Log.LogInfo("AlroTec integrated force nodes: removed AC's ProjectileHit.Hit prefix (it swallowed non-unit hits).");
                }
                MethodInfo ours = typeof(ProjectileHitHitFix).GetMethod("Prefix", BindingFlags.Static | BindingFlags.Public);
                if (ours == null) { AlroTecPlugin.Log.LogError("AlroTec integrated force nodes: replacement prefix method not found."); return; }
                var harmony = new Harmony(HarmonyOwner);
                harmony.Unpatch(target, HarmonyPatchType.Prefix, LegacyConfigGuid);   // remove the standalone plugin's prefix while it is still installed
                harmony.Unpatch(target, HarmonyPatchType.Prefix, HarmonyOwner);       // idempotent re-install
                // After the two unpatches there is exactly one prefix from this owner, even if
                // this method runs more than once.
                harmony.Patch(target, prefix: new HarmonyMethod(ours));
                AlroTecPlugin.Log.LogInfo("AlroTec integrated force nodes: installed corrected ProjectileHit.Hit prefix" + (removedAc ? " (replacing AC's)." : " (AC prefix not found; installed anyway)."));
            }
            catch (Exception e)
            {
                AlroTecPlugin.Log.LogError("AlroTec integrated force nodes: ProjectileHit.Hit repair failed: " + e);
            }
        }
        /// <summary>
        /// Linear scan that tolerates null entries. It returns true as soon as any patch in the
        /// list has exactly the given owner id.
        /// </summary>
        static bool ContainsOwner(IEnumerable<Patch> patches, string owner)
        {
            foreach (var p in patches) if (p != null && p.owner == owner) return true;
            return false;
        }

        /// <summary>
        /// Called once from Awake and again from Update until throwPatchDone is set. A method found
        /// on a later pass means the transpiler can be applied after startup.
        /// </summary>
        void ClampThrowDamage()
        {
            try
            {
                Type ownerType;
                int candidateCount;
                MethodInfo slam = FindSlamMethodGlobal(out ownerType, out candidateCount);
                // Returning here leaves throwPatchDone false, so Update searches again. This
                // covers assemblies that load after Awake.
                if (slam == null || ownerType == null) return;
                MethodInfo transpiler = AccessTools.Method(typeof(ThrowDamageClamp), "Transpiler");
                // A missing transpiler cannot appear later, so the method is marked done to stop
                // further retries.
                if (transpiler == null) { AlroTecPlugin.Log.LogError("AlroTec integrated force nodes: throw-damage transpiler not found."); throwPatchDone = true; return; }
                var harmony = new Harmony(HarmonyOwner);
                // Both transpiler owners are removed first, so that repeated calls or a coexisting
                // standalone plugin never stack two clamps on the same method.
                harmony.Unpatch(slam, HarmonyPatchType.Transpiler, LegacyConfigGuid);
                harmony.Unpatch(slam, HarmonyPatchType.Transpiler, HarmonyOwner);
                harmony.Patch(slam, transpiler: new HarmonyMethod(transpiler));
                throwPatchDone = true;
                AlroTecPlugin.Log.LogInfo("AlroTec integrated force nodes: capped grab-throw slam damage to " + ThrowDamageCap.Value + " in " + ownerType.FullName + "::" + slam.Name + (candidateCount > 1 ? " (best of " + candidateCount + " candidates)" : "") + ".");
            }
            catch (Exception e)
            {
                throwPatchDone = true;
                AlroTecPlugin.Log.LogError("AlroTec integrated force nodes: grab-throw damage clamp failed: " + e);
            }
        }

        /// <summary>
        /// Every assembly is scanned at most once across all retries. Later passes therefore only
        /// inspect assemblies loaded since the previous pass.
        /// </summary>
        HashSet<Assembly> inspectedThrowAssemblies = new HashSet<Assembly>();

        /// <summary>
        /// Finds every MonoBehaviour method whose IL looks like slam damage and counts them in
        /// candidateCount. It returns the method whose declaring type scores highest in
        /// ScoreThrowSkillType. The strict comparison keeps the first one found when two scores
        /// tie. If nothing matches, it returns null with ownerType null.
        /// </summary>
        MethodInfo FindSlamMethodGlobal(out Type ownerType, out int candidateCount)
        {
            ownerType = null; candidateCount = 0;
            MethodInfo best = null;
            int bestScore = -1;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // An empty assembly name counts as excluded, so such assemblies are neither
                // scanned nor added to the inspected set.
                if (IsEngineOrGameAssembly(asm.GetName().Name ?? "")) continue;
                if (!inspectedThrowAssemblies.Add(asm)) continue;
                Type[] types;
                // A partially loadable assembly still yields the types that did load. The null
                // entries it leaves behind are skipped below.
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                catch { continue; }
                if (types == null) continue;
                foreach (Type t in types)
                {
                    if (t == null) continue;
                    if (!typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                    MethodInfo[] methods;
                    // DeclaredOnly makes each method count once, on the type that declares it,
                    // rather than again on every subclass.
                    try { methods = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly); }
                    catch { continue; }
                    foreach (MethodInfo mi in methods)
                    {
                        if (mi == null || !IsSlamDamageMethod(mi)) continue;
                        candidateCount++;
                        int score = ScoreThrowSkillType(t);
                        if (score > bestScore) { bestScore = score; best = mi; ownerType = t; }
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Prefix matches ignore case, so "System" also excludes any assembly whose name merely
        /// begins with those letters. Only the plugin's own assembly is compared by exact name.
        /// </summary>
        static bool IsEngineOrGameAssembly(string name)
        {
            if (name.Length == 0) return true;
            if (name.StartsWith("UnityEngine", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.StartsWith("Unity.", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.StartsWith("System", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.StartsWith("Assembly-CSharp", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.StartsWith("BepInEx", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.StartsWith("0Harmony", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.StartsWith("Mono.", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.StartsWith("netstandard", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.StartsWith("mscorlib", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.StartsWith("TMPro", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.Equals("AlroTec", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Accepts a method only if its IL calls something named TakeDamage and reads
        /// DataHandler.maxHealth at least twice. Abstract methods, methods without a body, and
        /// bodies shorter than 16 bytes are rejected before the scan.
        /// </summary>
        static bool IsSlamDamageMethod(MethodInfo mi)
        {
            if (mi == null) return false;
            if (mi.IsAbstract) return false;
            MethodBody body;
            try { body = mi.GetMethodBody(); } catch { return false; }
            if (body == null) return false;
            byte[] il;
            try { il = body.GetILAsByteArray(); } catch { return false; }
            if (il == null || il.Length < 16) return false;
            Module module = mi.Module;

            bool hasTakeDamage = false;
            int hasMaxHealth = 0;

            // Every byte offset is tried, not only real instruction starts. Bytes that merely look
            // like an opcode can produce a meaningless token, which is why each resolve is wrapped
            // in an empty catch. The i + 4 < length bound keeps the four-byte read inside the
            // array.
            for (int i = 0; i + 4 < il.Length; i++)
            {
                byte opc = il[i];
                int token = BitConverter.ToInt32(il, i + 1);
                // 0x28 and 0x6F are the CIL call and callvirt opcodes, and each is followed by a
                // method token.
                if (opc == 0x28 || opc == 0x6F)
                {
                    try
                    {
                        MethodBase m = module.ResolveMethod(token);
                        if (m != null && m.Name == "TakeDamage") hasTakeDamage = true;
                    }
                    catch { }
                }
                else if (opc == 0x7B)
                {
                    try
                    {
                        FieldInfo f = module.ResolveField(token);
                        if (f != null && f.Name == "maxHealth" && f.DeclaringType != null
                            && f.DeclaringType.Name == "DataHandler")
                            hasMaxHealth++;
                    }
                    catch { }
                }
            }
            if (!hasTakeDamage) return false;
            return hasMaxHealth >= 2;
        }

        /// <summary>
        /// Ranks the types that own candidate methods. Each AnimationCurve field adds 3, each
        /// GameObject field 2, each Unit field 1, and an Update method another 2. For example, one
        /// curve, two GameObjects and an Update give 3 + 4 + 2 = 9. A type whose fields cannot be
        /// read scores 0.
        /// </summary>
        static int ScoreThrowSkillType(Type t)
        {
            int score = 0;
            FieldInfo[] fields;
            try { fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); }
            catch { return score; }
            if (fields == null) return score;
            foreach (FieldInfo f in fields)
            {
                Type ft = f.FieldType;
                if (ft == typeof(AnimationCurve)) score += 3;
                else if (ft == typeof(GameObject)) score += 2;
                else if (ft == typeof(Unit)) score += 1;
            }
            if (t.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic) != null) score += 2;
            return score;
        }

        /// <summary>
        /// Looks up BlockMove by name at runtime and prefixes its ProjectileBlock with
        /// WebUnblockable.Prefix. It first removes both owners' prefixes, the same way as the other
        /// patches. Any failure is only logged.
        /// </summary>
        void MakeWebProjectileUnblockable()
        {
            try
            {
                Type blockMove = AccessTools.TypeByName("BlockMove");
                if (blockMove == null) { AlroTecPlugin.Log.LogError("AlroTec integrated force nodes: could not locate the BlockMove type."); return; }
                MethodInfo target = AccessTools.Method(blockMove, "ProjectileBlock");
                if (target == null) { AlroTecPlugin.Log.LogError("AlroTec integrated force nodes: could not locate BlockMove.ProjectileBlock."); return; }
                MethodInfo prefix = AccessTools.Method(typeof(WebUnblockable), "Prefix");
                var harmony = new Harmony(HarmonyOwner);
                harmony.Unpatch(target, HarmonyPatchType.Prefix, LegacyConfigGuid);
                harmony.Unpatch(target, HarmonyPatchType.Prefix, HarmonyOwner);
                harmony.Patch(target, prefix: new HarmonyMethod(prefix));
                AlroTecPlugin.Log.LogInfo("AlroTec integrated force nodes: web projectiles can no longer be blocked.");
            }
            catch (Exception e)
            {
                AlroTecPlugin.Log.LogError("AlroTec integrated force nodes: unblockable-web patch failed: " + e);
            }
        }

        /// <summary>
        /// All periodic work runs on one frame in 60. Gear and node registration repeat because the
        /// targets they write to may not exist yet, or may be rebuilt, when the plugin starts.
        /// </summary>
        void Update()
        {
            if (Time.frameCount % 60 != 0) return;
            ForceGearItems.RegisterAll();
            SwingBus.Cleanup();
            RegisterNodes();
            if (!throwPatchDone && ++throwPatchAttempts <= ThrowPatchMaxAttempts) ClampThrowDamage();
        }

        // ---------------------------------------------------------------- nodes

        internal static void RegisterNodes()
        {
            // Nothing is added until the database exists and holds at least one entry. Each key is
            // added only when it is absent, so repeated calls are cheap and never duplicate a
            // node.
            Dictionary<string, NodeBlueprint> db = Main.nodeDatabase;
            if (db == null || db.Count == 0) return;
            if (!db.ContainsKey(KEY_FORCE_WORLD)) RegisterForceWorld(db);
            if (!db.ContainsKey(KEY_FORCE_RELATIVE)) RegisterForceRelative(db);
            if (!db.ContainsKey(KEY_HIT_TRIGGER)) RegisterHitTrigger(db);
            if (!db.ContainsKey(KEY_MAKE_ATTACK)) RegisterMakeAttack(db);
            if (!db.ContainsKey(KEY_SWING_TRIGGER)) RegisterSwingTrigger(db);
            DamageNodes.TryRegisterAll(db);
        }

        /// <summary>
        /// Field order fixes the index that each value is read from through Get and Num: 0 to 2 are
        /// the direction, 3 the size, 4 the duration and 5 the mode.
        /// </summary>
        static void RegisterForceWorld(Dictionary<string, NodeBlueprint> db)
        {
            var fields = new List<NodeBlueprint.Field>
            {
                NumField("X (direction)"), NumField("Y (direction)"), NumField("Z (direction)"),
                NumField("Size"), NumField("Duration (s)"),
                DropField("Force mode", ModeImpulseWeight, ModeConstantWeight, ModeImpulseAbsolute, ModeConstantAbsolute)
            };
            Add(db, KEY_FORCE_WORLD, "Custom force on unit", "Unit Tools", UnityEngine.Color.magenta, Conn(NodeBlueprint.ConnectionType.Connector, NodeBlueprint.ConnectionType.Target, NodeBlueprint.ConnectionType.String), fields, typeof(WorldForceNode));
        }

        /// <summary>
        /// Same first six fields as the world node. Index 6 is the body part and index 7 the
        /// direction space.
        /// </summary>
        static void RegisterForceRelative(Dictionary<string, NodeBlueprint> db)
        {
            var fields = new List<NodeBlueprint.Field>
            {
                NumField("X (direction)"), NumField("Y (direction)"), NumField("Z (direction)"),
                NumField("Size"), NumField("Duration (s)"),
                DropField("Force mode", ModeImpulseWeight, ModeConstantWeight, ModeImpulseAbsolute, ModeConstantAbsolute),
                DropField("Body part", BodyParts),
                DropField("Direction space", SpaceFacing, SpaceTransform, SpaceWorld)
            };
            Add(db, KEY_FORCE_RELATIVE, "Custom force (unit-relative)", "Unit Tools", new UnityEngine.Color(0.85f, 0.35f, 0.9f),
                Conn(NodeBlueprint.ConnectionType.Connector, NodeBlueprint.ConnectionType.Target, NodeBlueprint.ConnectionType.String), fields, typeof(RelativeForceNode));
        }

        /// <summary>
        /// Index 0 selects the hand and index 1 selects which limits the attack may bypass.
        /// </summary>
        static void RegisterMakeAttack(Dictionary<string, NodeBlueprint> db)
        {
            var fields = new List<NodeBlueprint.Field>
            {
                DropField("Hand", HandBoth, HandLeft, HandRight),
                DropField("Bypass limits", BypassCooldown, BypassAll)
            };
            Add(db, KEY_MAKE_ATTACK, "Make unit attack", "Unit Tools", new UnityEngine.Color(1f, 0.45f, 0.2f),
                Conn(NodeBlueprint.ConnectionType.Connector, NodeBlueprint.ConnectionType.Damage, NodeBlueprint.ConnectionType.String, NodeBlueprint.ConnectionType.Target), fields, typeof(MakeUnitAttackNode));
        }

        /// <summary>
        /// Builds a blueprint as a Normal node. Both the blueprint's Name and the Unity object name
        /// are set to the display text.
        /// </summary>
        static void Add(Dictionary<string, NodeBlueprint> db, string key, string displayName, string tab, UnityEngine.Color color, List<NodeBlueprint.ConnectionType> connections, List<NodeBlueprint.Field> fields, Type nodeFunction)
        {
            NodeBlueprint bp = ScriptableObject.CreateInstance<NodeBlueprint>();
            bp.key = key;
            bp.Name = displayName;
            bp.name = displayName;
            bp.tab = tab;
            bp.type = NodeBlueprint.Type.Normal;
            bp.color = color;
            bp.connections = connections;
            bp.fields = fields;
            bp.LongField = false;
            bp.nodeFunction = nodeFunction;
            // The indexer overwrites any existing entry with the same key. DontDestroyOnLoad then
            // keeps the blueprint alive across scene loads, so the database entry does not point
            // to a destroyed object.
            db[key] = bp;
            UnityEngine.Object.DontDestroyOnLoad(bp);
        }

        static List<NodeBlueprint.ConnectionType> Conn(params NodeBlueprint.ConnectionType[] types)
        {
            return new List<NodeBlueprint.ConnectionType>(types);
        }
        /// <summary>
        /// Text field restricted to decimal input. The node reads it back with Num.
        /// </summary>
        static NodeBlueprint.Field NumField(string name)
        {
            return new NodeBlueprint.Field { name = name, isDropdown = false, fieldType = NodeBlueprint.Field.FieldType.Normal, contentType = TMPro.TMP_InputField.ContentType.DecimalNumber };
        }
        /// <summary>
        /// The options array becomes the dropdown entries in the order given. The chosen text is
        /// what Get returns at run time.
        /// </summary>
        static NodeBlueprint.Field DropField(string name, params string[] options)
        {
            return new NodeBlueprint.Field { name = name, isDropdown = true, fieldType = NodeBlueprint.Field.FieldType.Normal, contentType = TMPro.TMP_InputField.ContentType.Standard, dropDowns = options };
        }

        // ---------------------------------------------------------------- helpers shared with the node classes

        internal static string Get(string[] fields, int index, string fallback)
        {
            // An index out of range, a null array or an empty string all count as unset and give
            // the fallback.
            if (fields == null || index < 0 || index >= fields.Length) return fallback;
            string s = fields[index];
            return string.IsNullOrEmpty(s) ? fallback : s;
        }
        internal static float Num(string[] fields, int index, float fallback)
        {
            if (fields == null || index < 0 || index >= fields.Length) return fallback;
            string s = fields[index];
            if (string.IsNullOrEmpty(s)) return fallback;
            float v = IDK.Utility.QuickParse(s);
            // A parse result of NaN or infinity is replaced by the fallback, so a bad field cannot
            // push NaN into the physics.
            return (float.IsNaN(v) || float.IsInfinity(v)) ? fallback : v;
        }
    }

    // Applies force to a unit's rigidbodies while honouring the weight multiplier.
    internal static class ForceCore
    {
        // Applies a force towards the supplied world direction. Impulse modes push once per body with
        // ForceMode.Impulse; Constant modes hand the per-body force to a SustainedForceComponent
        // added to the unit, which applies it until the duration ends.
        public static void Apply(Unit target, Vector3 direction, string part, float size, float duration, string mode)
        {
            // A null target, a part that resolves to no rigidbodies, or a total mass of zero means
            // no force is applied.
            if (target == null) return;
            List<Rigidbody> bodies = CollectBodies(target, part);
            if (bodies.Count == 0) return;

            // bodies without a rigidbody are skipped below, so the weighting must
            // follow the mass actually receiving force, not every resolved body
            float totalMass = 0f;
            for (int i = 0; i < bodies.Count; i++) if (bodies[i] != null) totalMass += bodies[i].mass;
            if (totalMass <= 0f) return;

            // The two flags split the four modes. Constant modes set constant, and the "x body
            // weight" modes set weighted.
            bool constant = mode == IntegratedForceRuntime.ModeConstantWeight || mode == IntegratedForceRuntime.ModeConstantAbsolute;
            bool weighted = mode == IntegratedForceRuntime.ModeImpulseWeight || mode == IntegratedForceRuntime.ModeConstantWeight;   // weight by multiplying bodyWeight
            // a non-positive size or duration falls back to a default
            if (size <= 0f) size = 2f;
            if (duration <= 0f) duration = 1f;

            // Weighted modes scale by the magnitude of the current gravity, so the body weight
            // follows any change to Physics.gravity.
            float gravity = Physics.gravity.magnitude;

            // per-body force, fixed once: relative weights by default; an "absolute"
            // mode treats size as a total force shared by mass
            float[] perBodyForce = new float[bodies.Count];
            for (int i = 0; i < bodies.Count; i++)
            {
                Rigidbody rb = bodies[i];
                if (rb == null) continue;
                // Weighted example: mass 3, gravity 9.81 and size 2 give 58.86 per body. Absolute
                // example: size 100 over masses 3 and 1 gives 75 and 25, which always sums to
                // size.
                if (weighted) perBodyForce[i] = rb.mass * gravity * size;            // relative: size x this body's weight
                else perBodyForce[i] = size * (rb.mass / totalMass);                 // absolute N, mass-apportioned
            }

            // Impulse modes ignore duration. Each body gets one AddForce with ForceMode.Impulse
            // and the method returns.
            if (!constant)
            {
                // Impulse: one instant per body. Unity scales impulse by 1/mass itself.
                for (int i = 0; i < bodies.Count; i++)
                    if (bodies[i] != null && perBodyForce[i] > 0f) bodies[i].AddForce(direction * perBodyForce[i], ForceMode.Impulse);
                return;
            }

            // Constant: a component on the unit's GameObject applies the per-body force until the end time.
            SustainedForceComponent comp = target.gameObject.AddComponent<SustainedForceComponent>();
            // Each call adds a new component, so overlapping constant forces on one unit stack
            // instead of replacing each other.
            comp.worldDirection = direction;
            comp.bodies = bodies.ToArray();
            comp.perBodyForce = perBodyForce;
            // The end time is absolute game time. A call at time 10 with duration 1.5 stops at
            // 11.5.
            comp.endTime = Time.time + duration;
        }

        // Resolves the body-part dropdown into the rigidbodies the force is spread over.
        // "All" (or a unit without data) means every rigidbody on the unit; a named part is
        // the rigidbody on the unit's registered reference for it, or the nearest parent
        // rigidbody when that reference has none.
        internal static List<Rigidbody> CollectBodies(Unit target, string part)
        {
            List<Rigidbody> list = new List<Rigidbody>();
            DataHandler data = target.data;
            if (string.IsNullOrEmpty(part) || part.StartsWith("All") || data == null)
            {
                // The true argument also collects rigidbodies on inactive children.
                Rigidbody[] rbs = target.GetComponentsInChildren<Rigidbody>(true);
                if (rbs != null) for (int i = 0; i < rbs.Length; i++) if (rbs[i] != null) list.Add(rbs[i]);
                return list;
            }
            Transform t = null;
            Rigidbody directRb = null;
            switch (part)
            {
                case "Torso": t = data.torso; break;
                case "Head": t = data.head; break;
                // DataHandler.hip is already a Rigidbody, so it goes into the list directly
                // instead of being looked up on a transform.
                case "Hip": directRb = data.hip; break;
                case "Right Arm": t = data.rightArm; break;
                case "Left Arm": t = data.leftArm; break;
                case "Right Hand": t = data.rightHand; break;
                case "Left Hand": t = data.leftHand; break;
                case "Right Knee": t = data.legRight; break;
                case "Left Knee": t = data.legLeft; break;
                case "Right Foot": t = data.footRight; break;
                case "Left Foot": t = data.footLeft; break;
            }
            if (directRb != null) list.Add(directRb);
            if (t != null)
            {
                Rigidbody rb = t.GetComponent<Rigidbody>();
                // GetComponentInParent checks the transform itself first, then its ancestors, so
                // the nearest rigidbody above the part is used.
                if (rb == null) rb = t.GetComponentInParent<Rigidbody>();
                if (rb != null && !list.Contains(rb)) list.Add(rb);
            }
            // Part text that none of the cases match returns an empty list.
            return list;
        }

        // Turns a node direction into a world-space force direction. A zero direction means up.
        //   - "World space"               the direction is used as given
        //   - "Relative to unit facing"   rotated by the unit's forward object
        //   - otherwise                   rotated by the unit's own transform
        internal static Vector3 ResolveDirection(Unit target, Vector3 localDir, string space)
        {
            // Directions shorter than about 0.001 become straight up, and all others are
            // normalised, so only the direction reaches the caller and never the length.
            if (localDir.sqrMagnitude < 1e-6f) localDir = Vector3.up;
            else localDir.Normalize();
            // A null target can only be handled in world space, so it returns the normalised local
            // direction unchanged.
            if (space == IntegratedForceRuntime.SpaceWorld || target == null) return localDir;

            Transform basis = null;
            // The facing option uses the unit's character forward object when the unit has data.
            // Otherwise it falls back to the unit transform below.
            if (space == IntegratedForceRuntime.SpaceFacing && target.data != null) basis = target.data.characterForwardObject;
            if (basis == null) basis = target.transform;
            if (basis == null) return localDir;

            Vector3 world = basis.TransformDirection(localDir);
            // If the rotation produces a near-zero vector, the unrotated direction is returned
            // instead of a zero force direction.
            if (world.sqrMagnitude < 1e-6f) return localDir;
            return world.normalized;
        }
    }
}

namespace AlroTec.IntegratedForce
{
    public partial class IntegratedForceRuntime
    {
        // Exactly three fields, in the order OnHitTriggerNode reads them; the Hit filter extension
        // appends index 3 to the enhanced copy. Object carries the GameObjects to watch.
        static void RegisterHitTrigger(Dictionary<string, NodeBlueprint> db)
        {
            var fields = new List<NodeBlueprint.Field>
            {
                DropField("Listen to", ListenBoth, ListenProjectile, ListenPhysics),
                DropField("Repeat", RepeatEvery, RepeatFirst),
                DropField("Output", OutMarker, OutHitObject, OutSelf)
            };
            // The connections include Object, which carries the objects to watch, and
            // BeginNodeAssignable, in this order.
            Add(db, KEY_HIT_TRIGGER, "On hit", "Triggers", new UnityEngine.Color(1f, 0.75f, 0.2f),
                Conn(NodeBlueprint.ConnectionType.Connector, NodeBlueprint.ConnectionType.Damage, NodeBlueprint.ConnectionType.String, NodeBlueprint.ConnectionType.Object, NodeBlueprint.ConnectionType.BeginNodeAssignable), fields, typeof(OnHitTriggerNode));
        }

        // A trigger node: it subscribes to the caster's swings itself, so Trigger replaces Normal
        // after Add, as for the other ITriggerNode registrations.
        static void RegisterSwingTrigger(Dictionary<string, NodeBlueprint> db)
        {
            // Single dropdown at index 0 choosing which hand's swings fire the trigger.
            var fields = new List<NodeBlueprint.Field> { DropField("Hand", HandBoth, HandLeft, HandRight) };
            Add(db, KEY_SWING_TRIGGER, "On weapon swing", "Triggers", new UnityEngine.Color(1f, 0.6f, 0.3f),
                Conn(NodeBlueprint.ConnectionType.Connector, NodeBlueprint.ConnectionType.Damage, NodeBlueprint.ConnectionType.String, NodeBlueprint.ConnectionType.BeginNodeAssignable), fields, typeof(OnSwingTriggerNode));
            db[KEY_SWING_TRIGGER].type = NodeBlueprint.Type.Trigger;
        }
    }
}
