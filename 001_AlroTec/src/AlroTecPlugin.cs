/*
 * Boots a set of node-editor extensions for the host game. Awake copies config values into static
 * settings on helper classes, applies Harmony patches unless the master switch is off, and starts
 * hotkey and helper components, each in its own try so one failure does not stop the others. Start
 * applies optional patches. Update polls every frame until the game's node database is filled,
 * adds the custom node blueprints once, and from then on retries registrations that could not
 * attach earlier. The static Add and field helpers build NodeBlueprint ScriptableObjects for this
 * class and other internal callers, and AbilityOptions merges two ability sources into one
 * dropdown list.
 */
using System;
using System.Collections.Generic;
using AlroTec.IntegratedForce;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using IDK;
using UnityEngine;

namespace AlroTec
{
    /// <summary>
    /// BepInEx will not load the plugin unless the hard dependency is present. The second
    /// dependency names a minimum version.
    /// </summary>
    [BepInPlugin(Guid, "AlroTec", "1.3.5")]
    [BepInDependency("TORLELIN", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("quavelor.tabs.crashguard", "1.0.1")]
    public class AlroTecPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Kept const so the BepInPlugin attribute above can use it.
        /// </summary>
        public const string Guid = "quavelor.torlelin.extras";
        /// <summary>
        /// Static copy of the instance Logger so the static helpers below can log. It stays null
        /// until Awake runs, which is why SafeFieldName and CollectAbilityNames check it before
        /// use.
        /// </summary>
        internal static ManualLogSource Log;

        // --- lifecycle -------------------------------------------------
        private bool _registered;
        /// <summary>
        /// Starts true, so if reading the config throws, patches are still applied. It is static so
        /// PatchesEnabled can expose it.
        /// </summary>
        private static bool _cfgPatches = true;

        /// <summary>
        /// Runs once when BepInEx creates the plugin, before Start and the first Update. Settings
        /// are read before any patching so the patch classes see their configured values.
        /// </summary>
        private void Awake()
        {
            // Assigned first because the helpers called below may log through the static field.
            Log = Logger;

            // An exception here is logged as a warning and does not stop the rest of Awake.
            try { ExampleContentInstaller.Ensure(Logger); }
            catch (Exception e) { Logger.LogWarning("TORLELIN Extras: example content setup failed: " + e.Message); }

            // Lets the Integrated Force console read this plugin's own config.
            IntegratedForceRuntime.Settings = Config;
            // Settings is assigned before this line because AddComponent runs the new component's
            // Awake immediately on an active object.
            gameObject.AddComponent<IntegratedForceRuntime>();
            // This call has no try around it. If it throws, Awake ends here and the patches,
            // hotkeys and components below are never set up.
            SkillDependencies.Ensure();

            try
            {
                // Master switch. When it reads false, only the Harmony patches are skipped. The
                // hotkeys and components below still start.
                _cfgPatches = Config.Bind("AlroTec", "EnablePatches", true,
                    "总开关：是否应用所有 Harmony 补丁。排查冲突时设 false。").Value;
                // Each Configure call binds its own keys on the same config file, before any patch
                // or component that reads them is created.
                AcNodeFixes.Configure(Config);
                AcEditorScroll.Configure(Config);
                DetectionPreview.Configure(Config);
                // Also gates VerboseLogs below only by naming. Each setting here is read once at
                // startup, so a change needs a restart.
                RuntimePerf.Enabled = Config.Bind("Performance", "EnableRuntimeOptimizations", true,
                    "Optimize AC logging, field snapshots, timers, graph ID lookups and explosion setup. No effect or damage is dropped.").Value;
                // Math.Max turns a negative entry into 0, and 0 disables the limit. For example,
                // -5 becomes 0, which means unlimited groups.
                VisualBudget.MaxGroups = Math.Max(0, Config.Bind("VisualBudget", "MaxVisibleGroups", 96,
                    "Maximum simultaneously visible pure-visual groups; 0 disables this limit. A Pour invocation stays one group. Gameplay objects are excluded.").Value);
                // Same clamping rule as MaxGroups: negative becomes 0, which disables the renderer
                // budget.
                VisualBudget.MaxRenderers = Math.Max(0, Config.Bind("VisualBudget", "MaxVisibleRenderers", 512,
                    "Pure-visual renderer budget; overflow hides a whole group. 0 disables.").Value);
                VisualBudget.MaxParticlesPerSystem = Math.Max(0, Config.Bind("VisualBudget", "MaxParticlesPerSystem", 0,
                    "Optional pure-visual particle quality limit. 0 preserves authored limits.").Value);
                // Mathf.Max clamps the float settings the same way, so a negative distance or
                // lifetime becomes 0, which means off.
                VisualBudget.MaxDistance = Mathf.Max(0f, Config.Bind("VisualBudget", "MaxDistance", 0f,
                    "Optional spawn distance; 0 disables.").Value);
                VisualBudget.MaxSeconds = Mathf.Max(0f, Config.Bind("VisualBudget", "MaxVisibleSeconds", 0f,
                    "Optional visible lifetime in real seconds; does not destroy gameplay objects. 0 disables.").Value);
                // MiB is converted to bytes as a long after clamping to 0–512. For example, 64
                // gives 64 × 1048576 = 67,108,864 bytes, and 1000 is first clamped to 512.
                NeutralTextureCache.IdleLimit = Mathf.Clamp(Config.Bind("Performance", "NeutralTextureIdleMiB", 64,
                    "Idle neutral-texture retention. Live leases are never evicted.").Value, 0, 512) * 1048576L;
                // The pool count is clamped to 0–64. For example, 100 becomes 64, and 0 turns the
                // pool off.
                VisualPreviewPool.Limit = Mathf.Clamp(Config.Bind("Performance", "PreviewPoolCount", 8,
                    "Private resettable preview pool count; 0 disables.").Value, 0, 64);
                // For example, 32 MiB gives 33,554,432 bytes. The input is clamped to 0–256 first.
                VisualPreviewPool.ByteLimit = Mathf.Clamp(Config.Bind("Performance", "PreviewPoolMiB", 32,
                    "Estimated private preview retained-memory limit.").Value, 0, 256) * 1048576L;
                RuntimePerf.VerboseLogs = Config.Bind("Performance", "VerboseNodeLogs", false,
                    "Print original routine AC node and per-sound logs. Errors remain visible when false.").Value;
            }
            catch { }
            // The empty catch above swallows any binding error. Settings not yet read keep their
            // earlier values, and _cfgPatches keeps true if it was not reached.
            if (_cfgPatches)
            {
                // 把 Harmony 补丁一次性装上；启动时类型还没准备好的，由 Start()/Update() 重试。
                try { PatchApplier.ApplyAll(); }
                catch (Exception e) { Logger.LogError("TORLELIN Extras: 补丁应用失败: " + e); }
            }
            else
            {
                // Logged once at startup so a disabled patch set shows up in the log.
                Logger.LogWarning("TORLELIN Extras: EnablePatches=false —— 跳过所有 Harmony 补丁。");
            }

            // Grid hotkeys are installed independently from Harmony so Skip/Set
            // remain available even if an unrelated game patch fails.
            try { NodeGridHotkeys.Ensure(); }
            catch (Exception e) { Logger.LogWarning("TORLELIN Extras: 网格热键启动失败: " + e.Message); }

            // Printed on every start, whatever EnablePatches is set to.
            Logger.LogInfo("(NodePerf) 已缓存 NodeWindow.NodeManager 和 NodeManager.SelectedNodes —— 拖动/复制/删除节点不再每帧全场景搜索。（想关掉：把 NodePerfFix.Enable 设成 false）");

            // DetectionPreview was configured above, so its settings are already in place when the
            // component is added to the plugin's GameObject.
            try { gameObject.AddComponent<DetectionPreview>(); }
            catch (Exception e) { Logger.LogWarning("TORLELIN Extras: detection preview failed: " + e.Message); }

            // The remaining Ensure and AddComponent steps each catch their own exception, so any
            // one of them can fail alone.
            try { RuntimePerfMonitor.Ensure(); }
            catch (Exception e) { Logger.LogWarning("TORLELIN Extras: performance monitor failed: " + e.Message); }

            try { EffectLab.Ensure(); } catch (Exception e) { Logger.LogWarning("TORLELIN Extras: EffectLab 启动失败: " + e.Message); }

            // Keyboard shortcuts for node layout now work even when the patch set is off.
            try { NodeLayoutHotkeys.Ensure(); } catch (Exception e) { Logger.LogWarning("TORLELIN Extras: 节点布局热键启动失败: " + e.Message); }
            // Like the grid and layout hotkeys, these start outside the EnablePatches check.
            try { MoldHotkeys.Ensure(); } catch (Exception e) { Logger.LogWarning("TORLELIN Extras: 模具热键启动失败: " + e.Message); }

            // Added as components on the plugin's own GameObject, so they live and die with the
            // plugin.
            try { gameObject.AddComponent<NodeHider>(); } catch (Exception e) { Logger.LogWarning("TORLELIN Extras: NodeHider 启动失败: " + e.Message); }

            // A failure is logged with the exception message only, and startup continues.
            try { gameObject.AddComponent<ExplosionNoKnockback>(); } catch (Exception e) { Logger.LogWarning("TORLELIN Extras: ExplosionNoKnockback 启动失败: " + e.Message); }
        }

        /// <summary>
        /// Runs after every Awake and before the first Update. Optional patches are applied here,
        /// still only when the master switch is on.
        /// </summary>
        private void Start()
        {
            if (_cfgPatches) PatchApplier.ApplyOptional();
        }

        /// <summary>
        /// Read-only view of the master switch for other classes.
        /// </summary>
        internal static bool PatchesEnabled => _cfgPatches;

        // ---------------------------------------------------------------
        private static bool _onHitExtended;

        /// <summary>
        /// Releases the static caches when the plugin object is destroyed. The preview pool is
        /// cleared, the texture cache is trimmed with true, and the UI fonts are disposed.
        /// </summary>
        private void OnDestroy()
        {
            VisualPreviewPool.Clear();
            NeutralTextureCache.Trim(true);
            UiFonts.Dispose();
        }

        /// <summary>
        /// Set when the first registration pass throws. From then on Update returns at once, so
        /// version registration and patch retries stop too.
        /// </summary>
        private bool _failed;

        /// <summary>
        /// Polled every frame. The version registrations and patch retries run first on every
        /// frame. After that comes either the retry block, once registered, or another attempt at
        /// the first pass.
        /// </summary>
        private void Update()
        {
            if (_failed) return;
            // Called every frame, so both registration methods are called repeatedly. An exception
            // is logged, but it does not set _failed.
            try { Ac10Migration.Register(); NodeVersions.EnsureRegistered(); }
            catch (Exception e) { Logger.LogWarning("Node version registration: " + e.Message); }

            // 补丁重试（某个补丁的类型/程序集当时没加载，稍后再挂；挂好的会自动跳过）。
            // 放在前面：这样即使下面“自定义节点注册”提前 return，补丁也照常重试。
            try { if (_cfgPatches) PatchApplier.Retry(); } catch { }

            // Retry mode. Only content that can attach late is retried here. The ten blueprints
            // built in this class are not rebuilt.
            if (_registered)
            {
                // Retry registration for content that couldn't attach in the first pass
                // (e.g. a dependency whose type/assembly wasn't loaded at the time).
                // It attaches itself and skips work that's already attached, so safe to call repeatedly.
                try { OfficialUnitNodes.Register(); }
                catch (Exception e) { Logger.LogWarning("TORLELIN Extras: official unit nodes registration retry failed: " + e.Message); }
                // Each retry has its own try, so one failing extension does not block the next one
                // in the same frame.
                try { SliceStylesReg.TryRegister(); } catch (Exception e) { Logger.LogWarning("TORLELIN Extras: PLAYSLICE extension retry failed: " + e.Message); }
                try { SoundEditReg.TryRegister(); } catch (Exception e) { Logger.LogWarning("TORLELIN Extras: PLAYSOUND extension retry failed: " + e.Message); }
                try { ProjectileNodeReg.TryRegister(); } catch (Exception e) { Logger.LogWarning("TORLELIN Extras: SPAWNPROJ extension retry failed: " + e.Message); }
                // Both calls share one try. If ColorEditing throws, RotationEdit is skipped for
                // that frame.
                try { ColorEditing.Register(); RotationEdit.Register(); }
                catch (Exception e) { Logger.LogWarning("TORLELIN Extras: color/rotation extension retry failed: " + e.Message); }
                // Retried every frame until ONHITTRIGGER appears and ExtendOnHitTrigger sets the
                // flag.
                if (!_onHitExtended) ExtendOnHitTrigger(Main.nodeDatabase);
                return;
            }
            try
            {
                // Stays in first-pass mode until the game has filled its node database. Returning
                // here leaves _registered false, so the next frame tries again.
                Dictionary<string, NodeBlueprint> db = Main.nodeDatabase;
                if (db == null || db.Count == 0) return;

                // Each Register method first checks whether its key already exists, so a repeated
                // pass does not replace an existing blueprint.
                RegisterRunAbility(db);
                RegisterTripUnit(db);
                RegisterWhenTripped(db);
                RegisterHasFallen(db);
                RegisterWhenLaunched(db);
                RegisterUntrip(db);
                RegisterAttackTune(db);
                RegisterRestoreAttack(db);
                RegisterTimeControl(db);
                RegisterTimeExempt(db);
                ExtendOnHitTrigger(db);
                // These registrations run in this order. An exception from any of them skips the
                // rest and goes to the catch below.
                ProjectileNodeReg.TryRegister();
                AttackDirReg.TryRegister();
                AddForceAimReg.TryRegister();
                ForceAimReg.TryRegister();
                RotateAimReg.TryRegister();
                SliceStylesReg.TryRegister();
                SoundEditReg.TryRegister();
                ColorEditing.Register();
                RotationEdit.Register();
                GoToAimReg.TryRegister();
                MoldReg.TryRegister();
                RepeatFlow.Register();
                UnitWeight.Register();
                OfficialUnitNodes.Register();
                ObjectPath.Register();
                ScrollReg.TryRegister();
                PulseReg.TryRegister();
                BeamReg.TryRegister();
                DimReg.TryRegister();
                ToggleCollisionReg.TryRegister();
                UnitsInRangeReg.TryRegister();
                MarkReg.TryRegister();
                MotionReg.TryRegister();
                AmbientReg.TryRegister();
                ParryReg.TryRegister();
                WeaponHitX.Register();
                HeldWeaponControl.Register();
                UnitControlX.Register();
                // Reached only if no call above threw. The log names only the ten blueprints built
                // in this class.
                _registered = true;
                Logger.LogInfo("TORLELIN Extras: registered RUN_ABILITY, TRIPUNIT, WHENUNITTRIPPED, IFUNITFALLEN, WHENUNITLAUNCHED, UNTRIPUNIT, ATTACKTUNE, RESTOREATTACK, TIMECONTROL, TIMEEXEMPT.");
            }
            catch (Exception e)
            {
                // Blueprints added before the throw stay in the database. Because of _failed,
                // Update will not try again this session.
                _failed = true;
                Logger.LogError("TORLELIN Extras: node registration failed: " + e);
            }
        }

        // --- blueprint construction ------------------------------------
        private static void RegisterRunAbility(Dictionary<string, NodeBlueprint> db)
        {
            // Leaves an existing RUN_ABILITY entry untouched. The same key guard opens each
            // Register method below.
            if (db.ContainsKey("RUN_ABILITY")) return;

            List<NodeBlueprint.Field> fields = new List<NodeBlueprint.Field>
            {
                AbilityField("Ability", NodeBlueprint.Field.FieldType.Ability),
                Num("Delay before running (s)", 0f),
                Drop("Run on", X.WatchModes),
                Drop("Trigger mode", X.AbilityTriggerModes),
                Drop("If not equipped", X.EquipModes),
                Drop("Afterwards", X.CleanupModes),
            };

            // Builds the game-ability cache here too. AbilityOptions makes the same call before
            // reading GameAbilityCache.Options().
            GameAbilityCache.Build(false);
            // The node gets Do, Unit and Target. Add then appends BeginNodeAssignable because Do
            // is present.
            Add(db, "RUN_ABILITY", "Run ability", "Unit Tools", new Color(0.35f, 0.9f, 0.55f),
                new List<NodeBlueprint.ConnectionType>
                {
                    NodeBlueprint.ConnectionType.Do,
                    NodeBlueprint.ConnectionType.Unit,
                    NodeBlueprint.ConnectionType.Target
                },
                fields, typeof(RunAbilityNode));
        }

        private static void RegisterTripUnit(Dictionary<string, NodeBlueprint> db)
        {
            if (db.ContainsKey("TRIPUNIT")) return;

            // A Drop can take a shared option array from X or an inline array. The params
            // parameter accepts both.
            List<NodeBlueprint.Field> fields = new List<NodeBlueprint.Field>
            {
                Num("Trip duration (s)", 1f),
                Num("Trip power", 1f),
                Drop("Fall type", X.TripModes),
                Drop("Trip direction", X.TripDirs),
                Drop("Force part", X.BodyParts),
                Num("Extra force", 0f),
                Num("Extra spin", 0f),
                Drop("Joint treatment", new[] { "Release joints (full collapse)", "Keep joints (slump only)" }),
                Drop("Aim at (overrides trip direction unless Manual)", AimX.Modes),
                Num("Aim offset (deg)", 0f),
            };

            // Tab "Unit Tools" and the color only affect where and how the node appears. The key
            // and nodeFunction decide what runs.
            Add(db, "TRIPUNIT", "Trip unit", "Unit Tools", new Color(0.95f, 0.55f, 0.15f),
                new List<NodeBlueprint.ConnectionType>
                {
                    NodeBlueprint.ConnectionType.Do,
                    NodeBlueprint.ConnectionType.Target,
                    NodeBlueprint.ConnectionType.Unit
                },
                fields, typeof(TripUnitNode));
        }

        private static void RegisterWhenTripped(Dictionary<string, NodeBlueprint> db)
        {
            if (db.ContainsKey("WHENUNITTRIPPED")) return;

            // Listed with Do, Unit and Target. The node sits in the Triggers tab.
            List<NodeBlueprint.Field> fields = new List<NodeBlueprint.Field>
            {
                Drop("Watch", X.WatchModes),
                Drop("Output", X.OutputModes),
                Num("Delay (s)", 1f),
                Drop("Detect", X.DetectModes),
                Drop("Repeat", X.RepeatModes),
                Num("Check interval (s)", 0.1f),
            };

            Add(db, "WHENUNITTRIPPED", "When unit tripped...", "Triggers", new Color(1.0f, 0.6f, 0.15f),
                new List<NodeBlueprint.ConnectionType>
                {
                    NodeBlueprint.ConnectionType.Do,
                    NodeBlueprint.ConnectionType.Unit,
                    NodeBlueprint.ConnectionType.Target
                },
                fields, typeof(WhenUnitTrippedNode));
        }

        private static void RegisterHasFallen(Dictionary<string, NodeBlueprint> db)
        {
            if (db.ContainsKey("IFUNITFALLEN")) return;

            // Four dropdowns and no numeric fields.
            List<NodeBlueprint.Field> fields = new List<NodeBlueprint.Field>
            {
                Drop("Check", X.DetectModes),
                Drop("Watch", X.WatchModes),
                Drop("If nothing connected", X.NoneModes),
                Drop("Multiple units", X.MatchModes),
            };

            Add(db, "IFUNITFALLEN", "If unit has fallen", "Unit Tools", new Color(1.0f, 0.75f, 0.4f),
                new List<NodeBlueprint.ConnectionType>
                {
                    NodeBlueprint.ConnectionType.Do,
                    NodeBlueprint.ConnectionType.Unit,
                    NodeBlueprint.ConnectionType.Target
                },
                fields, typeof(IfUnitFallenNode));
        }

        private static void RegisterUntrip(Dictionary<string, NodeBlueprint> db)
        {
            if (db.ContainsKey("UNTRIPUNIT")) return;

            // The stand-up mode and the re-fall guard time are set per node.
            List<NodeBlueprint.Field> fields = new List<NodeBlueprint.Field>
            {
                Drop("Who", UntripX.WhoModes),
                Drop("How to stand up", UntripX.Modes),
                Num("Cannot fall again (s)", 1f),
            };

            Add(db, "UNTRIPUNIT", "Untrip unit", "Unit Tools", new Color(0.55f, 0.95f, 0.85f),
                new List<NodeBlueprint.ConnectionType>
                {
                    NodeBlueprint.ConnectionType.Do,
                    NodeBlueprint.ConnectionType.Unit,
                    NodeBlueprint.ConnectionType.Target
                },
                fields, typeof(UntripNode));
        }

        private static void RegisterAttackTune(Dictionary<string, NodeBlueprint> db)
        {
            if (db.ContainsKey("ATTACKTUNE")) return;

            // Thirteen fields. The numbers give the blueprint field names. The defaults passed to
            // Num are not stored on the field.
            List<NodeBlueprint.Field> fields = new List<NodeBlueprint.Field>
            {
                Drop("Who", AtkX.WhoModes),
                Num("Attack speed", 2f),
                Num("Cooldown multiplier", 0.2f),
                Num("Duration (s)", 0f),
                Drop("Restore on finish", new[] { "Yes", "No" }),
                Drop("Swing start", new[] { "Original motion", "Continue from current pose" }),
                Num("Local windup (s)", 0.06f),
                Num("Swing duration (s)", 0.22f),
                Drop("Aim update", new[] { "Track target", "Lock at start" }),
                Num("Prediction (s)", 0.08f),
                Num("Swing force multiplier", 1f),
                Drop("Keep finishing pose", new[] { "Yes", "No" }),
                Drop("Debug swing", AtkX.OnOff),
            };

            Add(db, "ATTACKTUNE", "Attack tuning (speed / no windup)", "Action", new Color(0.95f, 0.6f, 0.5f),
                new List<NodeBlueprint.ConnectionType>
                {
                    NodeBlueprint.ConnectionType.Do,
                    NodeBlueprint.ConnectionType.Unit,
                    NodeBlueprint.ConnectionType.Target
                },
                fields, typeof(AttackTuneNode));
        }

        private static void RegisterRestoreAttack(Dictionary<string, NodeBlueprint> db)
        {
            if (db.ContainsKey("RESTOREATTACK")) return;

            // A single "Who" dropdown shared with ATTACKTUNE through AtkX.WhoModes.
            List<NodeBlueprint.Field> fields = new List<NodeBlueprint.Field> { Drop("Who", AtkX.WhoModes) };

            Add(db, "RESTOREATTACK", "Restore attack", "Action", new Color(0.7f, 0.75f, 0.85f),
                new List<NodeBlueprint.ConnectionType>
                {
                    NodeBlueprint.ConnectionType.Do,
                    NodeBlueprint.ConnectionType.Unit,
                    NodeBlueprint.ConnectionType.Target
                },
                fields, typeof(RestoreAttackNode));
        }

        private static void RegisterTimeControl(Dictionary<string, NodeBlueprint> db)
        {
            if (db.ContainsKey("TIMECONTROL")) return;

            // X.Bool2 builds a two-option dropdown from the two labels given.
            List<NodeBlueprint.Field> fields = new List<NodeBlueprint.Field>
            {
                Drop("Action", TimeX.Actions),
                Num("Multiplier", 0f),
                Num("Blend in time (s)", 0.08f),
                Drop("Transition curve", TimeX.Curves),
                Drop("Ends", TimeX.EndModes),
                Num("Hold time (s)", 0.12f),
                Num("Blend out time (s)", 0.12f),
                Drop("Restore momentum afterwards", X.Bool2("give the original speed back", "keep the new speed")),
            };

            // Only Do and Unit are given, with no Target. Add still appends BeginNodeAssignable.
            Add(db, "TIMECONTROL", "Time control (stop / slow)", "Action", new Color(0.55f, 0.6f, 1f),
                new List<NodeBlueprint.ConnectionType>
                {
                    NodeBlueprint.ConnectionType.Do,
                    NodeBlueprint.ConnectionType.Unit
                },
                fields, typeof(TimeControlNode));
        }

        private static void RegisterTimeExempt(Dictionary<string, NodeBlueprint> db)
        {
            if (db.ContainsKey("TIMEEXEMPT")) return;

            // "0 = permanent" in the name is the only hint for that value. The field itself holds
            // no rule.
            List<NodeBlueprint.Field> fields = new List<NodeBlueprint.Field>
            {
                Drop("Who", X.WatchModes),
                Drop("Mode", new[] { "Mark as exempt", "Remove exemption" }),
                Drop("Keep moving during the stop", X.Bool2("it keeps moving", "it stops too")),
                Num("Exempt for (s, 0 = permanent)", 0f),
                Drop("Also affect self", X.Bool2("me too", "only other units")),
                Drop("Clear all other exemptions", X.Bool2("clear every exemption", "keep the existing ones")),
                Drop("Sounds and effects exemption", X.UnaModes),
            };

            Add(db, "TIMEEXEMPT", "Time exempt (act while time is stopped)", "Action",
                new Color(0.6f, 0.85f, 1f),
                new List<NodeBlueprint.ConnectionType>
                {
                    NodeBlueprint.ConnectionType.Do,
                    NodeBlueprint.ConnectionType.Unit,
                    NodeBlueprint.ConnectionType.Target
                },
                fields, typeof(TimeExemptNode));
        }

        /// <summary>
        /// Extends the game's own ONHITTRIGGER blueprint instead of adding a new one. It returns
        /// quietly while the database or the entry is missing. Extend runs on every call that finds
        /// the entry. The flag only stops the log line and the per-frame retry in Update.
        /// </summary>
        private static void ExtendOnHitTrigger(Dictionary<string, NodeBlueprint> db)
        {
            if (db == null) return;
            NodeBlueprint bp;
            if (!db.TryGetValue("ONHITTRIGGER", out bp) || bp == null) return;
            OnHitTriggerFieldPatch.Extend(db);
            if (!_onHitExtended) { _onHitExtended = true; Log.LogInfo("TORLELIN Extras: ONHITTRIGGER found, added the Hit filter dropdown."); }
        }

        private static void RegisterWhenLaunched(Dictionary<string, NodeBlueprint> db)
        {
            if (db.ContainsKey("WHENUNITLAUNCHED")) return;

            // Nine fields, mixing numeric limits and dropdowns from ActionX and X.
            List<NodeBlueprint.Field> fields = new List<NodeBlueprint.Field>
            {
                Drop("Watch", X.WatchModes),
                Num("Min air time (s)", 0.05f),
                Num("Min flight speed (m per s)", 0f),
                Num("Max flight speed (m per s)", 0f),
                Drop("Speed source", ActionX.SpeedSources),
                Drop("Repeat", ActionX.LaunchRepeats),
                Num("Check interval (s)", 0.1f),
                Drop("Only while moving up", X.Bool2("only when it's rising", "any vertical speed")),
                Drop("Speed type", ActionX.SpeedTypes),
            };

            // Sits beside "When unit tripped..." under the same "Triggers" tab.
            Add(db, "WHENUNITLAUNCHED", "When unit launched...", "Triggers", new Color(0.4f, 0.75f, 1f),
                new List<NodeBlueprint.ConnectionType>
                {
                    NodeBlueprint.ConnectionType.Do,
                    NodeBlueprint.ConnectionType.Unit,
                    NodeBlueprint.ConnectionType.Target
                },
                fields, typeof(WhenUnitLaunchedNode));
        }

        // -----------------------------------------------------------------
        internal static void Add(Dictionary<string, NodeBlueprint> db, string key, string display, string tab,
            Color color, List<NodeBlueprint.ConnectionType> connections, List<NodeBlueprint.Field> fields, Type nodeFunction)
        {
            // Builds one blueprint as a ScriptableObject and stores it under key. Any existing
            // entry under the same key is overwritten, so callers check ContainsKey first.
            NodeBlueprint nb = ScriptableObject.CreateInstance<NodeBlueprint>();
            nb.key = key;
            nb.Name = display;
            // Sets both the blueprint's Name field and the Unity object name to the display text.
            nb.name = display;
            nb.tab = tab;
            nb.type = NodeBlueprint.Type.SCRIPT;
            nb.color = color;
            // A node that takes the run in through Do hands it on too (its code pulses connection 0).
            if (connections.Contains(NodeBlueprint.ConnectionType.Do) && !connections.Contains(NodeBlueprint.ConnectionType.BeginNodeAssignable)) connections.Add(NodeBlueprint.ConnectionType.BeginNodeAssignable);
            nb.connections = connections;
            nb.fields = fields;
            nb.LongField = false;
            nb.nodeFunction = nodeFunction;
            // Runs after all fields are set, so it sees the finished blueprint.
            NodePresentation.Name(nb);
            db[key] = nb;
            // Keeps the ScriptableObject alive across scene loads so the database entry does not
            // point to a destroyed object.
            UnityEngine.Object.DontDestroyOnLoad(nb);
        }

        // '/' and '\' are unsafe in field names (Unity's Transform.Find treats '/' as a path separator).
        internal static string SafeFieldName(string name)
        {
            // Null or empty names are returned as they are. Names with no slash or backslash and
            // no surrounding whitespace are returned unchanged, with no log.
            if (string.IsNullOrEmpty(name)) return name;
            if (name.IndexOf('/') < 0 && name.IndexOf('\\') < 0 && name == name.Trim()) return name;
            // " / " is replaced first so that "Speed / time" becomes "Speed or time" and not
            // "Speed  per  time". Then "m/s" becomes "m per s", "a\b" becomes "a-b", and the
            // result is trimmed.
            string safe = name.Replace(" / ", " or ").Replace("/", " per ").Replace("\\", "-").Trim();
            if (Log != null) Log.LogWarning("(FieldName) 字段名 '" + name + "' 含非法字符，已消毒为 '" + safe
                + "'（Unity 的 Transform.Find 会把 / 当路径）。");
            return safe;
        }

        /// <summary>
        /// A numeric input field with decimal content type and the Num field type. The def argument
        /// is not stored.
        /// </summary>
        internal static NodeBlueprint.Field Num(string name, float def)
        {
            NodeBlueprint.Field f = new NodeBlueprint.Field(SafeFieldName(name), TMPro.TMP_InputField.ContentType.DecimalNumber);
            f.isDropdown = false;
            f.fieldType = NodeBlueprint.Field.FieldType.Num;
            return f;
        }

        /// <summary>
        /// A dropdown whose options are the given strings, in order. It still uses the Num field
        /// type, like the other helpers.
        /// </summary>
        internal static NodeBlueprint.Field Drop(string name, params string[] options)
        {
            NodeBlueprint.Field f = new NodeBlueprint.Field(SafeFieldName(name), TMPro.TMP_InputField.ContentType.Standard);
            f.isDropdown = true;
            f.dropDowns = options;
            f.fieldType = NodeBlueprint.Field.FieldType.Num;
            return f;
        }

        /// <summary>
        /// Same as Num except the input takes Standard content instead of DecimalNumber.
        /// </summary>
        internal static NodeBlueprint.Field Text(string name)
        {
            NodeBlueprint.Field f = new NodeBlueprint.Field(SafeFieldName(name), TMPro.TMP_InputField.ContentType.Standard);
            f.isDropdown = false;
            f.fieldType = NodeBlueprint.Field.FieldType.Num;
            return f;
        }

        /// <summary>
        /// The only helper that lets the caller choose the field type. RUN_ABILITY uses it with
        /// FieldType.Ability.
        /// </summary>
        internal static NodeBlueprint.Field AbilityField(string name, NodeBlueprint.Field.FieldType t)
        {
            NodeBlueprint.Field f = new NodeBlueprint.Field(SafeFieldName(name), TMPro.TMP_InputField.ContentType.Standard);
            f.isDropdown = false;
            f.fieldType = t;
            return f;
        }

        /// <summary>
        /// Always the first entry of AbilityOptions.
        /// </summary>
        public const string AbilityNone = "(none - pick an ability)";

        /// <summary>
        /// Game ability names = the keys of IDK.Main.abilites, sorted case-insensitively.
        /// </summary>
        public static List<string> CollectAbilityNames()
        {
            // Skips empty keys and duplicates. If reading Main.abilites throws, the names gathered
            // so far are still sorted and returned.
            List<string> list = new List<string>();
            try
            {
                if (Main.abilites != null)
                    foreach (KeyValuePair<string, GameObject> kv in Main.abilites)
                        if (!string.IsNullOrEmpty(kv.Key) && !list.Contains(kv.Key)) list.Add(kv.Key);
            }
            catch (Exception e)
            {
                if (Log != null) Log.LogWarning("(AbilityList) 收集技能名失败: " + e.Message);
            }
            // Case-insensitive sort, so "bolt" and "Arc" come out as "Arc", "bolt".
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }

        public static string[] AbilityOptions()
        {
            // The list starts with the placeholder. Next come the sorted AC names with an "AC: "
            // prefix, then the game names with a "Game: " prefix. For example, AC {"Dash"} and
            // game {"Dash"} give ["(none - pick an ability)", "AC: Dash", "Game: Dash"].
            List<string> list = new List<string> { AbilityNone };
            // One case-insensitive set covers both sources. The prefixes keep AC and game entries
            // apart, so it only removes repeats within one source, such as "Game: Fire" and "Game:
            // fire".
            HashSet<string> acSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in CollectAbilityNames())
            {
                string label = "AC: " + name;          // prefix keeps AC and game entries distinguishable
                if (acSeen.Add(label)) list.Add(label);
            }
            // The cache is built before Options() is read, so the game list is available even if
            // RUN_ABILITY has not been registered yet.
            GameAbilityCache.Build(false);
            foreach (string gameLabel in GameAbilityCache.Options())
            {
                // Drops this game placeholder option, because the list already starts with
                // AbilityNone.
                if (gameLabel == "(not used - use the AC ability above)") continue;
                string label = "Game: " + gameLabel;
                if (acSeen.Add(label)) list.Add(label);
            }
            return list.ToArray();
        }
    }
}
