/*
 * Patches game methods and adds editor nodes. Awake binds four [ModCompat] config entries, taking
 * their defaults from an older config file when one exists. It then installs the grab-throw damage
 * transpiler and the BlockMove.ProjectileBlock prefix, and registers damage hooks and gear items.
 * Start swaps the ProjectileHit.Hit prefix owned by the AC Harmony id for a corrected one. Update
 * polls every 60 frames to retry gear items, add any node blueprint missing from
 * Main.nodeDatabase, and retry the throw clamp until it is done or out of attempts; patch failures
 * are caught and logged so startup continues.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using IDK;
using Landfall.TABS;
using TMPro;
using UnityEngine;

namespace WeightForceAddon
{
    public partial class WeightForcePlugin : MonoBehaviour
    {
        /// <summary>
        /// GUID is also the Harmony id for every patch this class installs, so the Unpatch calls
        /// filtered by GUID remove only this component's own earlier patches before re-patching.
        /// </summary>
        public const string GUID = "quavelor.torlelin.weightforce";
        public const string NAME = "TORLELIN Force, Hit & Attack Nodes";
        public const string VERSION = "4.2.0";

        /// <summary>
        /// Node database keys; RegisterNodes checks each one before registering, so a blueprint
        /// already stored under a key is never replaced from here.
        /// </summary>
        public const string KEY_FORCE_WORLD = "CUSTOMFORCEUNIT";
        public const string KEY_FORCE_RELATIVE = "CUSTOMFORCERELATIVE";
        public const string KEY_HIT_TRIGGER = "ONHITTRIGGER";
        public const string KEY_MAKE_ATTACK = "MAKEUNITATTACK";
        public const string KEY_SWING_TRIGGER = "ONWEAPONSWING";

        private const int NodeCount = 5;

        // --- Force mode ---
        public const string ModeImpulseWeight = "Impulse (x body weight)";
        public const string ModeConstantWeight = "Constant (x body weight)";
        public const string ModeImpulseAbsolute = "Impulse (absolute N*s)";
        public const string ModeConstantAbsolute = "Constant (absolute N)";

        // --- Direction space (relative node only) ---
        public const string SpaceFacing = "Relative to unit facing";
        public const string SpaceTransform = "Relative to unit transform";
        public const string SpaceWorld = "World space";

        // --- Body parts ---
        public const string PartAll = "All (whole body)";
        /// <summary>
        /// Dropdown options for the relative node's Body part field; entry 0 is the same text as
        /// PartAll.
        /// </summary>
        public static readonly string[] BodyParts = new string[]
        {
            "All (whole body)", "Torso", "Head", "Hip", "Right Arm", "Left Arm",
            "Right Hand", "Left Hand", "Right Knee", "Left Knee", "Right Foot", "Left Foot"
        };

        // --- Weapon listen type ---
        public const string ListenBoth = "Both (projectile + physics)";
        public const string ListenProjectile = "Projectile hits only";
        public const string ListenPhysics = "Physics collisions only";

        // --- Hit trigger: repeat mode ---
        public const string RepeatEvery = "Every hit";
        public const string RepeatFirst = "First hit only";

        // --- Hit trigger: output values ---
        public const string OutMarker = "Hit position marker";
        public const string OutHitObject = "The object that was hit";
        public const string OutSelf = "Self (the watched object)";

        // --- Make-unit-attack ---
        public const string HandBoth = "Both hands";
        public const string HandLeft = "Left hand only";
        public const string HandRight = "Right hand only";

        // --- Bypass behaviour for make-unit-attack ---
        public const string BypassCooldown = "Cooldown only (keep angle check)";
        public const string BypassAll = "Cooldown + angle (always swing)";

        /// <summary>
        /// Must be assigned before Awake runs, because BindConfig calls Settings.Bind with no null
        /// check and a null value would throw out of Awake.
        /// </summary>
        internal static ConfigFile Settings;

        // --- Grab-throw damage clamp ---
        private const string AcHarmonyId = "Alter.AbilityCreator";
        internal static ConfigEntry<float> ThrowDamageCap;
        /// <summary>
        /// Set once the clamp is installed or has failed in a way a retry cannot change; while
        /// false, Update keeps retrying.
        /// </summary>
        private bool throwPatchDone;
        private int throwPatchAttempts;
        /// <summary>
        /// With Update retrying every 60 frames, 60 attempts span about 3600 frames after the first
        /// attempt in Awake.
        /// </summary>
        private const int ThrowPatchMaxAttempts = 60;
        private const int ThrowPatchRetryInterval = 60;   // frames between attempts

        // --- Unblockable web ---
        internal static ConfigEntry<string> WebProjectileNames;
        internal static ConfigEntry<bool> EnableThrowDamageCap;
        internal static ConfigEntry<bool> EnableWebUnblockable;

        /// <summary>
        /// BindConfig must run first, because ClampThrowDamage reads ThrowDamageCap.Value when it
        /// logs a successful patch.
        /// </summary>
        private void Awake()
        {
            AlroTec.AlroTecPlugin.Log.LogInfo("TORLELIN Force, Hit & Attack Nodes v" + VERSION + ": initialising.");
            BindConfig();
            ClampThrowDamage();
            MakeWebProjectileUnblockable();
            DamageLimitPatch.RegisterAllHooks();
            WeightGearItems.RegisterAll();
        }

        private void Start()
        {
            // Start runs after Awake, so only prefixes already installed on ProjectileHit.Hit by
            // that point are seen and removed.
            RepairAcProjectileHit();
        }

        private void BindConfig()
        {
            // Each default is the older file's value when it parses, otherwise the literal given.
            // Once BepInEx stores the key in its own config file, the stored value takes
            // precedence over that default.
            ThrowDamageCap = Settings.Bind("ModCompat", "ThrowDamageCap", LegacyFloat("ThrowDamageCap", 10000f),
                "Upper limit applied to the grab-throw's slam damage. The skill normally uses the victim's " +
                "own maxHealth at runtime, so high-health targets produced enormous damage. Set to 0 to " +
                "disable clamping and restore the original scaling.");
            EnableThrowDamageCap = Settings.Bind("ModCompat", "EnableThrowDamageCap", LegacyBool("EnableThrowDamageCap", true),
                "Master switch for the grab-throw damage clamp.");
            WebProjectileNames = Settings.Bind("ModCompat", "WebProjectileNames", LegacySetting("WebProjectileNames", "web"),
                "Comma-separated, case-insensitive substrings matched against projectile names to " +
                "identify the web projectile. Projectiles carrying a WebStick component are also " +
                "detected automatically regardless of this list.");
            EnableWebUnblockable = Settings.Bind("ModCompat", "EnableWebUnblockable", LegacyBool("EnableWebUnblockable", true),
                "Master switch for making the web projectile unblockable.");
        }

        // Reads a [ModCompat] value from the older config file, if it exists.
        private static string LegacySetting(string key, string fallback)
        {
            try
            {
                // Reads the config file named after GUID in the BepInEx config folder as plain
                // text, line by line, without the config API.
                string path = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "quavelor.torlelin.weightforce.cfg");
                if (!System.IO.File.Exists(path)) return fallback;
                bool section = false;
                foreach (string raw in System.IO.File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    // A header line switches tracking on only for [ModCompat], so only lines after
                    // that header and before the next one are considered; comment lines starting
                    // with # are skipped.
                    if (line.StartsWith("[")) { section = line == "[ModCompat]"; continue; }
                    if (!section || line.StartsWith("#")) continue;
                    // equal > 0 rejects lines with no '=' or starting with it. Example:
                    // 'ThrowDamageCap = 5000' under [ModCompat] returns '5000' for key
                    // ThrowDamageCap, and the first matching line wins.
                    int equal = line.IndexOf('=');
                    if (equal > 0 && line.Substring(0, equal).Trim() == key)
                        return line.Substring(equal + 1).Trim();
                }
            }
            catch (Exception error)
            {
                // Any read error is logged and treated as if no older value existed.
                AlroTec.AcNodeFixes.Warn("Legacy force settings", error);
            }
            return fallback;
        }

        private static float LegacyFloat(string key, float fallback)
        {
            float value;
            // An empty string from LegacySetting fails TryParse and gives the fallback. Invariant
            // culture makes '2.5' parse the same on every locale. A stored 'NaN' or 'Infinity'
            // parses but is rejected, so ThrowDamageCap would get 10000.
            if (!float.TryParse(LegacySetting(key, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || float.IsNaN(value) || float.IsInfinity(value)) return fallback;
            return value;
        }

        private static bool LegacyBool(string key, bool fallback)
        {
            bool value;
            // bool.TryParse accepts 'true' or 'false' in any letter case; anything else, including
            // a missing key, gives the fallback.
            return bool.TryParse(LegacySetting(key, ""), out value) ? value : fallback;
        }

        // AC's Harmony prefix on ProjectileHit.Hit swallows hits on non-unit objects,
        // so it is removed and the corrected prefix is installed instead.
        private void RepairAcProjectileHit()
        {
            try
            {
                MethodInfo orig = AccessTools.Method(typeof(ProjectileHit), "Hit");
                if (orig == null)
                {
                    AlroTec.AlroTecPlugin.Log.LogError(NAME + ": could not locate ProjectileHit.Hit to repair.");
                    return;
                }

                // GetPatchInfo returns null for a method that has no patches at all, hence the
                // null checks before scanning the prefixes.
                Patches info = Harmony.GetPatchInfo(orig);
                bool acPresent = info != null && info.Prefixes != null
                    && ContainsOwner(info.Prefixes, AcHarmonyId);

                if (acPresent)
                {
                    // Removes only the prefix method IDK.ProjectileHitHarmonyPatch.Prefix
                    // registered under that owner; other patches on Hit stay in place.
                    new Harmony(AcHarmonyId).Unpatch(orig, AccessTools.Method(typeof(IDK.ProjectileHitHarmonyPatch), "Prefix"));
                    AlroTec.AlroTecPlugin.Log.LogInfo(NAME + ": removed AC's ProjectileHit.Hit prefix (it swallowed non-unit hits).");
                }

                MethodInfo ourPrefix = typeof(ProjectileHitHitFix).GetMethod("Prefix",
                    BindingFlags.Public | BindingFlags.Static);
                if (ourPrefix == null)
                {
                    AlroTec.AlroTecPlugin.Log.LogError(NAME + ": replacement prefix method not found.");
                    return;
                }

                Harmony harmony = new Harmony(GUID);
                // Clears this GUID's earlier prefix first, so calling this again leaves one copy
                // of the prefix rather than two.
                harmony.Unpatch(orig, HarmonyPatchType.Prefix, GUID);   // idempotent
                // The replacement is installed whether or not the AC prefix was found, as the log
                // message distinguishes.
                harmony.Patch(orig, new HarmonyMethod(ourPrefix));
                AlroTec.AlroTecPlugin.Log.LogInfo(NAME + ": installed corrected ProjectileHit.Hit prefix"
                    + (acPresent ? " (replacing AC's)." : " (AC prefix not found; installed anyway)."));
            }
            catch (Exception e)
            {
                AlroTec.AlroTecPlugin.Log.LogError(NAME + ": ProjectileHit.Hit repair failed: " + e);
            }
        }

        /// <summary>
        /// Null entries are skipped; returns true at the first patch whose owner equals the id
        /// exactly (ordinal, case-sensitive).
        /// </summary>
        private static bool ContainsOwner(IEnumerable<Patch> patches, string owner)
        {
            foreach (Patch p in patches)
            {
                if (p != null && p.owner == owner) return true;
            }
            return false;
        }

        // ---------------- Grab-throw damage clamp ----------------
        // The clamp is a transpiler (ThrowDamageClamp) on the grab-throw skill's hit method,
        // which is located by an IL fingerprint in the loaded mod assemblies.

        private void ClampThrowDamage()
        {
            try
            {
                Type owner;
                int candidates;
                // A null result means no scanned assembly matched yet. throwPatchDone stays false
                // so Update retries, and assemblies loaded since are scanned on that retry.
                MethodInfo targetMethod = FindSlamMethodGlobal(out owner, out candidates);
                if (targetMethod == null || owner == null) return; // will retry on Update

                MethodInfo transpiler = AccessTools.Method(typeof(ThrowDamageClamp), nameof(ThrowDamageClamp.Transpiler));
                if (transpiler == null)
                {
                    AlroTec.AlroTecPlugin.Log.LogError(NAME + ": throw-damage transpiler not found.");
                    // A missing transpiler cannot appear later, so retries are stopped.
                    throwPatchDone = true;
                    return;
                }

                var h = new Harmony(GUID);
                // Remove any earlier transpiler of ours first.
                h.Unpatch(targetMethod, HarmonyPatchType.Transpiler, GUID);
                h.Patch(targetMethod, transpiler: new HarmonyMethod(transpiler));
                throwPatchDone = true;

                AlroTec.AlroTecPlugin.Log.LogInfo(NAME + ": capped grab-throw slam damage to "
                    + ThrowDamageCap.Value + " in " + owner.FullName + "::" + targetMethod.Name
                    + (candidates > 1 ? " (best of " + candidates + " candidates)" : "") + ".");
            }
            catch (Exception e)
            {
                // Never throw out of a patcher; the mod must degrade gracefully.
                throwPatchDone = true;
                AlroTec.AlroTecPlugin.Log.LogError(NAME + ": grab-throw damage clamp failed: " + e);
            }
        }

        /// <summary>
        /// Scanned assemblies are recorded so each retry scans only newly loaded ones; an assembly
        /// scanned without a match is never rescanned.
        /// </summary>
        private readonly HashSet<Assembly> inspectedThrowAssemblies = new HashSet<Assembly>();

        // Scans not yet inspected, non-engine assemblies for MonoBehaviour methods matching
        // the slam-damage fingerprint, preferring the type that scores highest as a throw skill.
        private MethodInfo FindSlamMethodGlobal(out Type ownerType, out int candidateCount)
        {
            ownerType = null;
            candidateCount = 0;
            MethodInfo bestMethod = null;
            // Starting at -1 lets the first candidate win even with score 0. Later candidates
            // replace it only with a strictly higher score, so ties keep the earliest one found.
            int bestScore = -1;

            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Assemblies with no name are treated as engine assemblies and skipped.
                if (IsEngineOrGameAssembly(asm.GetName().Name ?? "")) continue;
                if (!inspectedThrowAssemblies.Add(asm)) continue;

                Type[] types;
                // ReflectionTypeLoadException still carries the types that did load, with nulls
                // for the rest, so those are scanned; any other failure skips the assembly.
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types; }
                catch { continue; }
                if (types == null) continue;

                foreach (Type t in types)
                {
                    if (t == null || !typeof(MonoBehaviour).IsAssignableFrom(t)) continue;

                    MethodInfo[] methods;
                    // DeclaredOnly leaves out inherited methods, so each method is matched only on
                    // the type that declares it.
                    try { methods = t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly); }
                    catch { continue; }

                    foreach (MethodInfo mi in methods)
                    {
                        if (!IsSlamDamageMethod(mi)) continue;
                        // Counts matching methods, not types, so one type with two matching
                        // methods adds two.
                        candidateCount++;
                        int score = ScoreThrowSkillType(t);
                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestMethod = mi;
                            ownerType = t;
                        }
                    }
                }
            }
            return bestMethod;
        }

        private static bool IsEngineOrGameAssembly(string name)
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
            // Exact-name checks exclude this project's own assemblies; the prefix checks above
            // exclude engine, runtime, game and loader assemblies.
            if (name.Equals("AlroTec", StringComparison.OrdinalIgnoreCase)) return true;
            if (name.Equals("WeightForceNode", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // IL fingerprint of the throw skill's hit method: at least one call to a method named
        // TakeDamage and at least two ldfld reads of DataHandler.maxHealth.
        private static bool IsSlamDamageMethod(MethodInfo mi)
        {
            if (mi == null || mi.IsAbstract) return false;
            MethodBody body;
            try { body = mi.GetMethodBody(); } catch { return false; }
            if (body == null) return false;
            byte[] il;
            try { il = body.GetILAsByteArray(); } catch { return false; }
            // Bodies shorter than 16 bytes are rejected without scanning.
            if (il == null || il.Length < 16) return false;
            Module module = mi.Module;
            bool hasTakeDamage = false;
            int maxHealthStfldCount = 0;
            // Every byte position is tried as an opcode, with the next four bytes read as a
            // metadata token. Tokens that do not resolve throw and are ignored.
            for (int i = 0; i + 4 < il.Length; i++)
            {
                byte op = il[i];
                int token = BitConverter.ToInt32(il, i + 1);
                switch (op)
                {
                    case 0x28: case 0x6F: // call / callvirt
                        try
                        {
                            MethodBase callee = module.ResolveMethod(token);
                            // Matches a callee by name only, whatever type declares it.
                            if (callee != null && callee.Name == "TakeDamage") hasTakeDamage = true;
                        }
                        catch { }
                        break;
                    case 0x7B: // ldfld
                        try
                        {
                            FieldInfo fi = module.ResolveField(token);
                            // Counts reads of a field named maxHealth whose declaring type is
                            // named DataHandler, matched by simple names in any namespace.
                            if (fi != null && fi.Name == "maxHealth" && fi.DeclaringType != null
                                && fi.DeclaringType.Name == "DataHandler")
                            {
                                maxHealthStfldCount++;
                            }
                        }
                        catch { }
                        break;
                }
            }
            // Both conditions are required: for example, one TakeDamage call with only one
            // maxHealth read returns false.
            if (hasTakeDamage) return maxHealthStfldCount >= 2;
            return false;
        }

        // Scores a type by fields typical of the throw skill (AnimationCurve, GameObject, Unit)
        // and by whether it has an Update method.
        private static int ScoreThrowSkillType(Type t)
        {
            int score = 0;
            FieldInfo[] fields;
            try { fields = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); }
            catch { return score; }
            if (fields == null) return score;
            foreach (FieldInfo f in fields)
            {
                Type ft = f.FieldType;
                // Example: one AnimationCurve field, two GameObject fields, one Unit field and an
                // Update method score 3 + 2 + 2 + 1 + 2 = 10.
                if (ft == typeof(AnimationCurve)) score += 3;
                else if (ft == typeof(GameObject)) score += 2;
                else if (ft == typeof(Landfall.TABS.Unit)) score += 1;
            }
            if (t.GetMethod("Update", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) != null)
                score += 2;
            return score;
        }

        // ---------------- Unblockable web ----------------

        private void MakeWebProjectileUnblockable()
        {
            try
            {
                // A failure here is logged once and not retried, unlike the throw clamp.
                Type blockMoveType = AccessTools.TypeByName("BlockMove");
                if (blockMoveType == null)
                {
                    AlroTec.AlroTecPlugin.Log.LogError(NAME + ": could not locate the BlockMove type.");
                    return;
                }

                MethodInfo target = AccessTools.Method(blockMoveType, "ProjectileBlock");
                if (target == null)
                {
                    AlroTec.AlroTecPlugin.Log.LogError(NAME + ": could not locate BlockMove.ProjectileBlock.");
                    return;
                }

                MethodInfo prefix = AccessTools.Method(typeof(WebUnblockable), "Prefix");
                var h = new Harmony(GUID);
                // Same unpatch-then-patch step as the other patches, so a repeat call leaves a
                // single prefix.
                h.Unpatch(target, HarmonyPatchType.Prefix, GUID);
                h.Patch(target, prefix: new HarmonyMethod(prefix));
                AlroTec.AlroTecPlugin.Log.LogInfo(NAME + ": web projectiles can no longer be blocked.");
            }
            catch (Exception e)
            {
                AlroTec.AlroTecPlugin.Log.LogError(NAME + ": unblockable-web patch failed: " + e);
            }
        }

        // ---------------- Node registration ----------------

        private void Update()
        {
            // Every 60 frames, retry gear items, node registration and the throw-damage clamp.
            if (Time.frameCount % 60 != 0) return;   // cheap poll
            // WeightGearItems.RegisterAll returns early once both items exist or within 5 s of its
            // last try, and RegisterNodes adds only missing keys, so repeating these calls every
            // poll changes nothing once they have succeeded.
            WeightGearItems.RegisterAll();
            SwingBus.Cleanup();
            RegisterNodes();
            // The counter only advances while throwPatchDone is false, and the short-circuit stops
            // both counting and calling after attempt 60.
            if (!throwPatchDone && ++throwPatchAttempts <= ThrowPatchMaxAttempts) ClampThrowDamage();
        }

        internal static void RegisterNodes()
        {
            // Returns with no change while the database is missing or empty, so polling simply
            // waits until it has been filled.
            Dictionary<string, NodeBlueprint> db = Main.nodeDatabase;
            if (db == null || db.Count == 0) return;

            if (!db.ContainsKey(KEY_FORCE_WORLD)) RegisterForceWorld(db);
            if (!db.ContainsKey(KEY_FORCE_RELATIVE)) RegisterForceRelative(db);
            if (!db.ContainsKey(KEY_HIT_TRIGGER)) RegisterHitTrigger(db);
            if (!db.ContainsKey(KEY_MAKE_ATTACK)) RegisterMakeAttack(db);
            if (!db.ContainsKey(KEY_SWING_TRIGGER)) RegisterSwingTrigger(db);
            DamageNodes.TryRegisterAll(db);
        }

        private static void RegisterForceWorld(Dictionary<string, NodeBlueprint> db)
        {
            // Field order sets each field's index: X 0, Y 1, Z 2, Size 3, Duration 4, Force mode
            // 5.
            var fields = new List<NodeBlueprint.Field>();
            fields.Add(NumField("X (direction)"));
            fields.Add(NumField("Y (direction)"));
            fields.Add(NumField("Z (direction)"));
            fields.Add(NumField("Size"));
            fields.Add(NumField("Duration (s)"));
            fields.Add(DropField("Force mode", ModeImpulseWeight, ModeConstantWeight, ModeImpulseAbsolute, ModeConstantAbsolute));

            Add(db, KEY_FORCE_WORLD, "Custom force on unit", "Unit Tools",
                new Color(1f, 0f, 1f),
                Conn(NodeBlueprint.ConnectionType.Function, NodeBlueprint.ConnectionType.Unit, NodeBlueprint.ConnectionType.Float),
                fields, typeof(WorldForceNode));
        }

        private static void RegisterForceRelative(Dictionary<string, NodeBlueprint> db)
        {
            // Same first six fields as the world node, then Body part at index 6 and Direction
            // space at index 7.
            var fields = new List<NodeBlueprint.Field>();
            fields.Add(NumField("X (direction)"));
            fields.Add(NumField("Y (direction)"));
            fields.Add(NumField("Z (direction)"));
            fields.Add(NumField("Size"));
            fields.Add(NumField("Duration (s)"));
            fields.Add(DropField("Force mode", ModeImpulseWeight, ModeConstantWeight, ModeImpulseAbsolute, ModeConstantAbsolute));
            fields.Add(DropField("Body part", BodyParts));
            fields.Add(DropField("Direction space", SpaceFacing, SpaceTransform, SpaceWorld));

            Add(db, KEY_FORCE_RELATIVE, "Custom force (unit-relative)", "Unit Tools",
                new Color(0.85f, 0.35f, 0.9f),
                Conn(NodeBlueprint.ConnectionType.Function, NodeBlueprint.ConnectionType.Unit, NodeBlueprint.ConnectionType.Float),
                fields, typeof(RelativeForceNode));
        }

        private static void RegisterMakeAttack(Dictionary<string, NodeBlueprint> db)
        {
            var fields = new List<NodeBlueprint.Field>();
            // Hand is field 0 and Bypass limits field 1; the first option listed in each dropdown
            // is both hands and cooldown-only.
            fields.Add(DropField("Hand", HandBoth, HandLeft, HandRight));
            fields.Add(DropField("Bypass limits", BypassCooldown, BypassAll));

            Add(db, KEY_MAKE_ATTACK, "Make unit attack", "Unit Tools",
                new Color(1f, 0.45f, 0.2f),
                Conn(NodeBlueprint.ConnectionType.Function, NodeBlueprint.ConnectionType.Unit, NodeBlueprint.ConnectionType.Float),
                fields, typeof(MakeUnitAttackNode));
        }

        // ---------------- Helpers ----------------

        private static void Add(Dictionary<string, NodeBlueprint> db, string key, string displayName, string tab,
            Color color, List<NodeBlueprint.ConnectionType> connections, List<NodeBlueprint.Field> fields, Type nodeFunction)
        {
            // NodeBlueprint is a ScriptableObject, so it is created with CreateInstance rather
            // than a constructor.
            var bp = ScriptableObject.CreateInstance<NodeBlueprint>();
            bp.key = key;
            bp.Name = displayName;
            // Both the blueprint's Name and Unity's object name get the display name.
            bp.name = displayName;
            bp.tab = tab;
            bp.type = NodeBlueprint.Type.Function;
            bp.color = color;
            bp.connections = connections;
            bp.fields = fields;
            bp.LongField = false;
            bp.nodeFunction = nodeFunction;
            // The indexer overwrites any blueprint already stored under the same key.
            db[key] = bp;
            // Keeps the blueprint from being destroyed on scene loads while the database still
            // refers to it.
            UnityEngine.Object.DontDestroyOnLoad(bp);
        }

        private static List<NodeBlueprint.ConnectionType> Conn(params NodeBlueprint.ConnectionType[] types)
        {
            // The connection types keep the order in which they are passed.
            return new List<NodeBlueprint.ConnectionType>(types);
        }

        private static NodeBlueprint.Field NumField(string name)
        {
            // Free-text decimal input with no dropdown.
            return new NodeBlueprint.Field { name = name, isDropdown = false, fieldType = NodeBlueprint.Field.FieldType.Single, contentType = TMP_InputField.ContentType.DecimalNumber };
        }

        private static NodeBlueprint.Field DropField(string name, params string[] options)
        {
            // The options array is stored by reference, so passing BodyParts stores that same
            // static array as dropDowns.
            return new NodeBlueprint.Field { name = name, isDropdown = true, fieldType = NodeBlueprint.Field.FieldType.Single, contentType = TMP_InputField.ContentType.Standard, dropDowns = options };
        }

        internal static string Get(string[] fields, int index, string fallback)
        {
            // A null array, an out-of-range index, or a null or empty entry all give the fallback.
            // For example, fields {"3", ""} give "3" at 0 and the fallback at 1 or 5.
            if (fields == null || index < 0 || index >= fields.Length) return fallback;
            string v = fields[index];
            return string.IsNullOrEmpty(v) ? fallback : v;
        }

        internal static float Num(string[] fields, int index, float fallback)
        {
            if (fields == null || index < 0 || index >= fields.Length) return fallback;
            string v = fields[index];
            if (string.IsNullOrEmpty(v)) return fallback;
            // A NaN or infinite result from QuickParse becomes the fallback, so callers receive
            // either a finite number or the fallback.
            float r = IDK.Utility.QuickParse(v);
            return (float.IsNaN(r) || float.IsInfinity(r)) ? fallback : r;
        }
    }
}
