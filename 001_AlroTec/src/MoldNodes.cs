/*
 * Keeps a bounded library of inactive object copies, called molds, that lives for the whole
 * process, and adds two behavior nodes that use it. MoldCastNode copies the objects on its object
 * input, or builds one through the chain up to a Break when that input is absent, and stores the
 * result in MoldVault by name. MoldPourNode looks a mold up by name, works out a world position
 * and rotation, applies the offsets, spin and scale, and adds each spawned clone to its own value
 * pool. Both nodes share MoldVault's static dictionary and order list, which drop the oldest mold
 * beyond 48. MoldReg registers both blueprints once, and a Harmony postfix sets the Pour scale
 * field to 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Unity.Entities;
using IDK;
using IDK.NodeScripts;
using Node = IDK.Node;
using Connection = IDK.Node.Connection;
using Color = UnityEngine.Color;
using Unity.Profiling;
using Newtonsoft.Json;
using Object = UnityEngine.Object;
using Random = System.Random;


namespace AlroTec
{
    public static class MoldVault
    {
        private const string Mark = "\x01mold\x01"; // internal prefix -> never collides with a user name

        /// <summary>
        /// The nodes compare field text against these strings, so each array entry must match its
        /// constant below exactly. Store treats any value it does not recognise as a replace.
        /// </summary>
        public static readonly string[] TakenModes = new[] { "Replace the old mold", "Keep both (add a number)", "Skip this one" };
        /// <summary>
        /// ResolveFrame treats any value it does not recognise here as "At me".
        /// </summary>
        public static readonly string[] WhereModes = new[] { "At the connected object", "At me", "At my main target", "World origin" };
        public const string TakenReplace = "Replace the old mold";
        public const string TakenKeepBoth = "Keep both (add a number)";
        public const string TakenSkip = "Skip this one";

        public const string AtConnected = "At the connected object";
        public const string AtMe = "At me";
        public const string AtMyTarget = "At my main target";
        public const string AtOrigin = "World origin";

        /// <summary>
        /// Maps prefixed keys to stored copies. A copy destroyed elsewhere stays as an entry that
        /// Unity compares equal to null, which is why every lookup also checks g != null.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _molds = new Dictionary<string, GameObject>();
        /// <summary>
        /// Keys in insertion order, oldest first. Store evicts from the front and Names lists in
        /// this order, so every add or remove on _molds must be mirrored here.
        /// </summary>
        private static readonly List<string> _order = new List<string>();

        /// <summary>
        /// Inactive root kept across scene loads. Copies are instantiated under it so they start
        /// out inactive in the hierarchy.
        /// </summary>
        private static GameObject _staging;

        /// <summary>
        /// Uses the copy from RuntimeObjectTemplate.CaptureProvided when there is one. Otherwise it
        /// clones the source under the staging root and returns an inactive root object that the
        /// caller then owns.
        /// </summary>
        internal static GameObject Capture(GameObject source)
        {
            GameObject provided = RuntimeObjectTemplate.CaptureProvided(source);
            if (provided != null) return provided;
            if (_staging == null)
            {
                _staging = new GameObject("AlroTec inactive mold staging");
                _staging.SetActive(false);
                Object.DontDestroyOnLoad(_staging);
            }
            // worldPositionStays is true, so the copy keeps the source's world pose even though it
            // gets a new parent.
            GameObject copy = Object.Instantiate(source, _staging.transform, true);
            VisualBudget.CopyPresentation(source, copy);
            // The copy is deactivated on itself before it is unparented, so it stays inactive once
            // the inactive staging root is no longer its ancestor.
            copy.SetActive(false);
            copy.transform.SetParent(null, true); // SceneManager only moves scene roots
            // If resource capture fails, the half-built copy is destroyed before the exception is
            // rethrown, so the caller never gets a partial mold.
            try { RuntimeObjectTemplate.CaptureResources(copy); }
            catch { RuntimeObjectTemplate.DestroyOwned(copy); throw; }
            return copy;
        }

        /// <summary>
        /// Names removes exactly Mark.Length characters from a key to get the user-facing name
        /// back.
        /// </summary>
        private static string Key(string name) => Mark + name;
        // The base is cut so the numbered name stays within Sanitize's 40 characters and lookups find it.
        private static string Numbered(string name, int n) { string suffix = " #" + n; return name.Substring(0, Math.Min(name.Length, 40 - suffix.Length)) + suffix; }

        /// <summary>
        /// Counts dictionary entries, including ones whose object has been destroyed. Names skips
        /// those entries, so it can return fewer names than this count.
        /// </summary>
        public static int Count => _molds.Count;

        /// <summary>
        /// Null or empty names return false before Sanitize runs, so they never match the default
        /// "mold". A whitespace-only name still sanitizes to "mold" and can match it.
        /// </summary>
        public static bool Has(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            GameObject g; return _molds.TryGetValue(Key(Sanitize(name)), out g) && g != null;
        }

        /// <summary>
        /// Returns the stored inactive object itself, not a copy. Pour clones from it, so callers
        /// must not move, activate or destroy it.
        /// </summary>
        public static GameObject Peek(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject g;
            return (_molds.TryGetValue(Key(Sanitize(name)), out g) && g != null) ? g : null;
        }

        public static string[] Names()
        {
            var list = new List<string>();
            for (int i = 0; i < _order.Count; i++)
            {
                var k = _order[i];
                GameObject g;
                if (_molds.TryGetValue(k, out g) && g != null) list.Add(k.Substring(Mark.Length));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Store evicts from the front of _order until no more than this many entries remain.
        /// </summary>
        public const int MaxMolds = 48; // plenty, but not unbounded

        // Returns the name actually used (may differ under Keep both),
        // or null if nothing was stored.
        public static string Store(string name, GameObject mold, string onTaken)
        {
            // Returning null leaves ownership of mold with the caller, and both callers then
            // destroy their copy.
            if (mold == null) return null;
            // The name is sanitized before it becomes the key, so the returned name is the trimmed
            // name of 40 characters or fewer that lookups use.
            name = Sanitize(name); var key = Key(name);

            if (_molds.ContainsKey(key))
            {
                // Under Skip the existing mold is kept and the caller destroys the new copy.
                if (onTaken == TakenSkip) return null;
                if (onTaken == TakenKeepBoth)
                {
                    // Numbering starts at 2. For example, if "fire" and "fire #2" are both taken,
                    // the new mold is stored as "fire #3".
                    int n = 2;
                    while (_molds.ContainsKey(Key(Numbered(name, n))) && n < 999) n++;
                    name = Numbered(name, n); key = Key(name);
                }
                else
                {
                    // Replace destroys the old object and removes its key from both collections.
                    // The re-added key therefore goes to the back of _order as the newest entry.
                    GameObject old;
                    if (_molds.TryGetValue(key, out old) && old != null) RuntimeObjectTemplate.DestroyOwned(old);
                    _order.Remove(key); _molds.Remove(key);
                }
            }

            _molds[key] = mold; _order.Add(key);

            // Example: with 48 molds stored, adding a 49th removes _order[0], destroys its object
            // and logs the evicted name.
            while (_order.Count > MaxMolds)
            {
                var oldest = _order[0]; _order.RemoveAt(0);
                GameObject g;
                if (_molds.TryGetValue(oldest, out g))
                {
                    if (g != null) RuntimeObjectTemplate.DestroyOwned(g);
                    _molds.Remove(oldest);
                    if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogInfo("(Mold) 模具库满了（上限 " + MaxMolds + "），淘汰最旧的：" + oldest.Substring(Mark.Length));
                }
            }
            // This is the name callers log, which can differ from the requested one.
            return name;
        }

        /// <summary>
        /// Pour reads these options in its field 7 to decide what a missing mold does.
        /// </summary>
        public static readonly string[] MissingModes = new[] { "Skip quietly", "Log a warning", "Stop the chain" };
        public const string MissingQuiet = "Skip quietly";
        public const string MissingWarn = "Log a warning";
        public const string MissingStop = "Stop the chain";

        /// <summary>
        /// Returns true whenever the key existed, even if its object had already been destroyed.
        /// Both collections are cleared of that key.
        /// </summary>
        public static bool Drop(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            var key = Key(Sanitize(name));
            GameObject g;
            if (!_molds.TryGetValue(key, out g)) return false;
            if (g != null) RuntimeObjectTemplate.DestroyOwned(g);
            _molds.Remove(key); _order.Remove(key);
            return true;
        }

        /// <summary>
        /// The returned count includes entries whose objects were already destroyed.
        /// </summary>
        public static int Clear()
        {
            int n = _molds.Count;
            foreach (var mold in _molds.Values) if (mold != null) RuntimeObjectTemplate.DestroyOwned(mold);
            _molds.Clear(); _order.Clear();
            return n;
        }

        /// <summary>
        /// Null, empty or whitespace-only input becomes "mold". Other names are trimmed and cut to
        /// their first 40 characters.
        /// </summary>
        private static string Sanitize(string name)
        {
            if (string.IsNullOrEmpty(name)) return "mold";
            name = name.Trim();
            if (name.Length == 0) return "mold";
            if (name.Length > 40) name = name.Substring(0, 40);
            return name;
        }
    }

    // ================== Cast: 存物体模具 ==================

    // 归入 Effect Object X 的 Gameobjects 分类（不新建只有一个节点的分类）。
    public class MoldCastNode : IBehaviorNode
    {
        /// <summary>
        /// Which path runs depends only on whether an Object connection exists, not on whether it
        /// yields any objects.
        /// </summary>
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit,
            List<Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            // Prepare continues the chain itself after the Break, so this path stops here instead
            // of firing output 0.
            if (Utility.GetNode(connections, NodeBlueprint.ConnectionType.Object) == null)
            {
                yield return Prepare(savedNode, unit, fields, nodeRunner);
                yield break;
            }
            // DoCast catches its own exceptions, so output 0 still fires after a failed cast.
            DoCast(unit, connections, fields);
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }

        /// <summary>
        /// Used by the construction path. It names and stores the copy the same way DoCast's loop
        /// does, and destroys it when Store declines it.
        /// </summary>
        private static void StoreCopy(GameObject copy, string[] fields)
        {
            string name = X.Get(fields, 0, "mold");
            // DontDestroyOnLoad only works on root objects, which is why Capture detaches the copy
            // from the staging root.
            Object.DontDestroyOnLoad(copy);
            copy.name = "[mold] " + name;
            string stored = MoldVault.Store(name, copy, X.Get(fields, 1, MoldVault.TakenReplace));
            if (stored == null) { RuntimeObjectTemplate.DestroyOwned(copy); return; }
            if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogInfo("(Mold) 已翻模：'" + stored + "'（库里现在 " + MoldVault.Count + " 个）");
        }

        private static void DoCast(Unit unit, List<Connection> connections, string[] fields)
        {
            try
            {
                string name   = X.Get(fields, 0, "mold");
                string onTake = X.Get(fields, 1, MoldVault.TakenReplace);
                bool hide     = X.Bool(fields, 2, false);

                // GetObjects returns an empty array rather than null on any failure, so this check
                // also covers a broken input.
                GameObject[] objs = GetObjects(connections, unit);
                if (objs.Length == 0)
                {
                    Warn("Cast：物体输入为空，未存入模具。请接入物体输出；准备新物体时使用 Cast → 生成/编辑物体 → Break。");
                    return;
                }
                for (int i = 0; i < objs.Length; i++)
                {
                    GameObject src = objs[i];
                    if (src == null) continue;

                    // This is only a warning: unit objects are still copied.
                    if (src.GetComponentInParent<DataHandler>() != null || src.GetComponentInChildren<DataHandler>() != null)
                        Warn("Cast object mold：'" + src.name + "' 看起来是个**单位**。复制单位会连布娃娃和所有组件一起复制，大概率不是你要的。建议抓一个纯特效物体。");

                    // Each object goes through Store under the same name. With Replace and three
                    // inputs, only the last copy remains; with Keep both they become name, name #2
                    // and name #3.
                    GameObject copy = MoldVault.Capture(src);
                    Object.DontDestroyOnLoad(copy);
                    copy.name = "[mold] " + name;
                    string stored = MoldVault.Store(name, copy, onTake);
                    if (stored == null) RuntimeObjectTemplate.DestroyOwned(copy);
                    else if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogInfo("(Mold) 已翻模：'" + stored + "'（库里现在 " + MoldVault.Count + " 个）");
                    // The source is hidden only after it has been copied, so the mold keeps its
                    // own inactive state whatever happens to the source.
                    if (hide) src.SetActive(false);
                }
            }
            catch (Exception e) { Warn("Cast object mold 出错: " + e.Message); }
        }

        /// <summary>
        /// Shared with Pour. It reads GameObjects from the value pool of the node on the Object
        /// connection.
        /// </summary>
        internal static GameObject[] GetObjects(List<Connection> connections, Unit unit)
        {
            try
            {
                SavedNode n = Utility.GetNode(connections, NodeBlueprint.ConnectionType.Object);
                if (n == null) return new GameObject[0];
                ValuePool pool = Utility.GetValuePoolSmart(n, unit);
                return pool != null ? (pool.GetValues<GameObject>() ?? new GameObject[0]) : new GameObject[0];
            }
            catch { return new GameObject[0]; }
        }

        internal static void Warn(string msg)
        { if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(Mold) " + msg); }

        // No object input: build the object from the chain up to the Break, then store it.
        private static IEnumerator Prepare(SavedNode node, Unit unit, string[] fields, NodeRunner runner)
        {
            // Without a boundary, nothing is built and the chain does not continue past this node.
            SavedNode boundary = RepeatFlow.Boundary(node);
            if (boundary == null)
            {
                Warn("Cast：接物体输入可直接存模具；不接物体输入时，执行线需要 Cast → 生成/编辑物体 → Break，以界定构建范围。");
                yield break;
            }
            // The construction is disposed when this block exits, after its result has been
            // captured.
            using (ObjectConstruction construction = new ObjectConstruction())
            {
                RepeatScope scope = new RepeatScope { Runner = runner, Caster = unit, Boundary = boundary, Construction = construction };
                try
                {
                    // Runs the nodes after this one in sequence within the scope, then waits until
                    // no pending work remains or the scope stops being alive.
                    yield return RepeatFlow.Wrap(RepeatFlow.Serial(runner, RepeatFlow.Next(node), scope), scope);
                    while (scope.Pending > 0 && scope.Alive) yield return null;
                    // A capture happens only when the scope survived and no step failed. Otherwise
                    // the chain moves on to the Break without storing anything.
                    if (scope.Alive && !scope.Failed)
                    {
                        GameObject copy = null;
                        try
                        {
                            try
                            {
                                copy = construction.Capture();
                                StoreCopy(copy, fields);
                                // Clearing copy hands ownership to the vault, or to StoreCopy's
                                // own cleanup. If Capture or StoreCopy throws first, the finally
                                // block destroys the copy so no orphan is left.
                                copy = null;
                            }
                            catch (Exception e) { Warn("Cast 构建失败：" + e.Message); }
                        }
                        finally
                        {
                            if (copy != null) RuntimeObjectTemplate.DestroyOwned(copy);
                        }
                    }
                }
                finally { scope.Closed = true; }
            }
            // Continues after the boundary only while the runner is active and the caster exists
            // and is not dead. A caster with no data counts as alive.
            SavedNode next = RepeatFlow.Next(boundary);
            if (next != null && runner != null && runner.isActiveAndEnabled && unit != null && (unit.data == null || !unit.data.Dead))
                yield return runner.RunNode(next);
        }
    }

    // ================== Pour: 浇模具 ==================
    public class MoldPourNode : IBehaviorNode
    {
        /// <summary>
        /// Exposes this node's own pool, which DoPour fills with spawned clones, so downstream
        /// nodes can read them.
        /// </summary>
        public override ValuePool GetValuePool(SavedNode savedNode, Unit unit,
            List<Connection> connections, string[] fields)
        {
            return savedNode.GetValuePool(unit);
        }

        public override IEnumerator RunNode(SavedNode savedNode, Unit unit,
            List<Connection> connections, string[] fields, NodeRunner nodeRunner)
        {
            // Only the "Stop the chain" missing mode sets stop. Any exception inside DoPour is
            // logged and the chain still continues.
            bool stop = false;
            DoPour(savedNode, unit, connections, fields, ref stop);
            if (stop) yield break;
            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }

        private static void DoPour(SavedNode savedNode, Unit unit,
            List<Connection> connections, string[] fields, ref bool stop)
        {
            try
            {
                // Cleared first so the pool holds only this run's clones. When the mold is
                // missing, the pool stays empty.
                ValuePool output = savedNode.GetValuePool(unit);
                output.ClearValues();

                string name     = X.Get(fields, 0, "mold");
                string where    = X.Get(fields, 1, MoldVault.AtConnected);
                // Field indexes follow the registration order: 2 is forward, 3 is up and 4 is
                // side.
                float dz       = EffectObjectX.Finite(X.Num(fields, 2, 0f), 0f);          // forward
                float dy       = EffectObjectX.Finite(X.Num(fields, 3, 0f), 0f);          // up
                float dx       = EffectObjectX.Finite(X.Num(fields, 4, 0f), 0f);          // side
                float add      = EffectObjectX.Finite(X.Num(fields, 5, 0f), 0f);          // extra spin
                float scale    = EffectObjectX.Finite(X.Num(fields, 6, 1f), 1f);          // multiplicative
                string missing = X.Get(fields, 7, MoldVault.MissingWarn);

                GameObject mold = MoldVault.Peek(name);
                if (mold == null)
                {
                    if (missing == MoldVault.MissingStop) { stop = true; Warn("Pour object mold：找不到模具 '" + name + "'，链条已停止。 库里现有：" + JoinNames()); }
                    else if (missing == MoldVault.MissingWarn) Warn("Pour object mold：找不到模具 '" + name + "'。 库里现有：" + JoinNames());
                    return;
                }
                // Zero or negative scale falls back to 1, so clones are never collapsed or
                // mirrored.
                if (scale <= 0f) scale = 1f;

                // Connected objects are read only in "At the connected object" mode. When there
                // are none, a single clone is placed at the caster through ResolveFrame's
                // fallback.
                GameObject[] anchors = where == MoldVault.AtConnected ? MoldCastNode.GetObjects(connections, unit) : new GameObject[0];
                if (anchors.Length == 0)
                {
                    Vector3 pos; Quaternion rot;
                    // ResolveFrame returns false only when there is no caster to fall back to, and
                    // then nothing spawns.
                    if (!ResolveFrame(where, unit, null, out pos, out rot)) return;
                    SpawnBatch(output, mold, pos, rot, dz, dy, dx, add, scale);
                    return;
                }
                // One clone per non-null anchor. Three connected objects give three clones in the
                // output pool.
                for (int i = 0; i < anchors.Length; i++)
                {
                    GameObject anchor = anchors[i];
                    if (anchor == null) continue;
                    Vector3 pos; Quaternion rot;
                    if (!ResolveFrame(where, unit, anchor.transform, out pos, out rot)) continue;
                    SpawnBatch(output, mold, pos, rot, dz, dy, dx, add, scale);
                }
            }
            catch (Exception e) { Warn("Pour object mold 出错: " + e.Message); }
        }

        /// <summary>
        /// Offsets are applied along the frame's own axes. Example: a frame turned 90 degrees to
        /// face world +X with forward 2 moves the clone 2 units along world X.
        /// </summary>
        private static void SpawnBatch(ValuePool output, GameObject mold, Vector3 position, Quaternion rotation,
                                       float forward, float up, float side, float spin, float scale)
        {
            Vector3 pos = position + rotation * new Vector3(side, up, forward);
            Quaternion rot = rotation;
            // Multiplying on the left rotates around the frame's up axis expressed in world space,
            // which acts as a local yaw. Spins of 0.001 degrees or less are ignored.
            if (Mathf.Abs(spin) > 0.001f) rot = Quaternion.AngleAxis(spin, rotation * Vector3.up) * rot;
            SpawnOne(output, mold, pos, rot, scale);
        }

        /// <summary>
        /// Spawns through the mold's RuntimeObjectTemplate when it has one, otherwise through
        /// ObjectConstruction.Instantiate.
        /// </summary>
        private static void SpawnOne(ValuePool output, GameObject mold, Vector3 pos, Quaternion rot, float scale)
        {
            RuntimeObjectTemplate template = mold.GetComponent<RuntimeObjectTemplate>();
            GameObject clone = template != null ? template.Spawn(pos, rot) : ObjectConstruction.Instantiate(mold, pos, rot);
            // Removes the "[mold] " prefix that the Cast node added.
            clone.name = mold.name.Replace("[mold] ", "");
            // A clone that lands in a scene other than the active one is moved into it. Any
            // failure here is ignored so the spawn still goes ahead.
            try { Scene active = SceneManager.GetActiveScene(); if (clone.scene.IsValid() && clone.scene != active) SceneManager.MoveGameObjectToScene(clone, active); } catch { }

            // Multiplies the clone's existing scale. Example: (1, 2, 1) with scale 1.5 becomes
            // (1.5, 3, 1.5).
            if (Mathf.Abs(scale - 1f) > 0.0001f)
            {
                Vector3 s = clone.transform.localScale;
                clone.transform.localScale = new Vector3(s.x * scale, s.y * scale, s.z * scale);
            }

            // Molds are stored inactive, so every clone has to be switched on explicitly.
            ObjectConstruction.SetActive(clone, true);
            // Force embedded particles back to t=0 so a clone of a
            // looping/OneShot effect fires from the start instead of resuming at
            // wherever the source had reached.
            if (template == null || !template.HasCopy)
            {
                ParticleSystem[] ps = clone.GetComponentsInChildren<ParticleSystem>(true);
                for (int i = 0; i < ps.Length; i++)
                    if (ps[i] != null) { ps[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); ps[i].Play(true); }
            }
            // Only activated clones reach the output pool.
            output.AddValue(clone);
        }

        // Resolve the world frame for one row in this batch.
        //   AtConnected → the connected object, or the caster when there is none;
        //   AtMe        → the caster;
        //   AtMyTarget  → the caster's target (data.targetData), or the caster when there is none;
        //   AtOrigin    → the world origin (identity, NOT the caster).
        private static bool ResolveFrame(string where, Unit unit, Transform anchor,
                                         out Vector3 position, out Quaternion rotation)
        {
            // These defaults are what "World origin" returns.
            position = Vector3.zero; rotation = Quaternion.identity;
            // World origin: identity frame — neither the caster nor anything else.
            if (where == MoldVault.AtOrigin) return true;

            Transform frame = null;

            if (where == MoldVault.AtConnected)
            {
                // A connected object's pose is used directly, including its rotation.
                if (anchor != null) { position = anchor.position; rotation = anchor.rotation; return true; }
                // No anchor — fall through to the caster.
                return ResolveFrame(MoldVault.AtMe, unit, null, out position, out rotation);
            }

            if (where == MoldVault.AtMyTarget)
            {
                // targetData is a DataHandler (data.targetData), not a Unit.
                if (unit != null && unit.data != null && unit.data.targetData != null)
                {
                    DataHandler td = unit.data.targetData;
                    // The target's torso is preferred. The unit's root transform is used only when
                    // there is no torso.
                    if (td.torso != null) frame = td.torso;
                    else if (td.unit != null) frame = td.unit.transform;

                    if (frame != null)
                    {
                        position = frame.position;
                        rotation = frame.rotation;
                        return true;
                    }
                }
                // No valid target — fall through to Me.
                return ResolveFrame(MoldVault.AtMe, unit, null, out position, out rotation);
            }

            // At me — the caster.
            if (unit != null) { position = unit.transform.position; rotation = unit.transform.rotation; return true; }
            // Reached only when there is no caster. Any Where value not handled above also ends up
            // here as "At me".
            return false;
        }

        /// <summary>
        /// Lists at most 12 mold names for warnings and adds the total count when there are more.
        /// </summary>
        private static string JoinNames()
        {
            string[] ns = MoldVault.Names();
            if (ns.Length == 0) return "（空）";
            string s = "";
            for (int i = 0; i < ns.Length && i < 12; i++) s += (i > 0 ? ", " : "") + ns[i];
            if (ns.Length > 12) s += " …（共 " + ns.Length + " 个）";
            return s;
        }

        private static void Warn(string msg) { MoldCastNode.Warn(msg); }
    }

    // 新建的 Pour 节点：Scale 字段默认为 1。
    [HarmonyLib.HarmonyPatch(typeof(NodeBlueprint), "Spawn")]
    public static class MoldPourDefaultsPatch
    {
        /// <summary>
        /// Acts only on the MOLDPOUR blueprint with exactly 8 fields, where index 6 is Scale. Any
        /// change to the Pour field list must keep this check in line with it.
        /// </summary>
        private static void Postfix(NodeBlueprint __instance, Node __result)
        {
            if (__result == null || __instance.key != "MOLDPOUR" || __instance.fields.Count != 8) return;
            NodeFieldDefaults.Set(__result, 6, "1");
        }
    }

    // ================== 注册 ==================
    public static class MoldReg
    {
        /// <summary>
        /// Stays false after an early return or a failure, so a later call can try again.
        /// </summary>
        public static bool Registered;

        /// <summary>
        /// Returns without registering while the node database is missing or empty. Each key is
        /// added only if it is absent, and Registered is set even when both keys already existed.
        /// </summary>
        public static void TryRegister()
        {
            if (Registered) return;
            try
            {
                var db = Main.nodeDatabase;
                if (db == null || db.Count == 0) return;

                string cat = "Gameobjects"; // merges into EFOX's category, doesn't add a one-node category
                var cJewel = new Color(0.35f, 0.85f, 0.9f);
                if (!db.ContainsKey("MOLDCAST"))
                {
                    var castFields = new List<NodeBlueprint.Field>();
                    castFields.Add(AlroTecPlugin.Text("Mold name 模具名（随便起一个）"));
                    castFields.Add(AlroTecPlugin.Drop("If the name is taken 名字重复时", MoldVault.TakenModes));
                    // Field indexes here (0 name, 1 taken mode, 2 hide) are the ones DoCast reads.
                    castFields.Add(AlroTecPlugin.Drop("Also hide the original 要不要把原物体藏起来", X.Bool2("hide the original too 藏起来", "keep it visible 保持可见")));
                    {
                        AlroTecPlugin.Add(
                            db,
                            "MOLDCAST",
                            "Cast object mold 存物体模具",
                            cat,
                            cJewel,
                            new List<NodeBlueprint.ConnectionType> { NodeBlueprint.ConnectionType.Event, NodeBlueprint.ConnectionType.Trigger, NodeBlueprint.ConnectionType.Object, NodeBlueprint.ConnectionType.Input, NodeBlueprint.ConnectionType.NextNode },
                            castFields,
                            typeof(MoldCastNode));
                    }
                }

                if (!db.ContainsKey("MOLDPOUR"))
                {
                    // Field indexes 0 to 7 here must match DoPour's reads and the postfix's count
                    // of 8 with Scale at index 6.
                    var pourFields = new List<NodeBlueprint.Field>();
                    pourFields.Add(AlroTecPlugin.Text("Mold name 要取出哪个模具"));
                    pourFields.Add(AlroTecPlugin.Drop("Where 放在哪里", MoldVault.WhereModes));
                    pourFields.Add(AlroTecPlugin.Num("Forward offset 前后偏移", 0));
                    pourFields.Add(AlroTecPlugin.Num("Up offset 上下偏移",     0));
                    pourFields.Add(AlroTecPlugin.Num("Side offset 左右偏移",      0));
                    pourFields.Add(AlroTecPlugin.Num("Extra spin (deg) 额外旋转", 0));
                    pourFields.Add(AlroTecPlugin.Num("Scale 缩放",       1));
                    pourFields.Add(AlroTecPlugin.Drop("If the mold is missing 模具不存在时", MoldVault.MissingModes));
                    {
                        AlroTecPlugin.Add(
                            db,
                            "MOLDPOUR",
                            "Pour object mold 取出物体模具",
                            cat,
                            cJewel,
                            new List<NodeBlueprint.ConnectionType> { NodeBlueprint.ConnectionType.Event, NodeBlueprint.ConnectionType.Trigger, NodeBlueprint.ConnectionType.Object, NodeBlueprint.ConnectionType.ObjectOutput },
                            pourFields,
                            typeof(MoldPourNode));
                    }
                }

                // Set only after both blueprints are in place, so later calls return at once.
                Registered = true;
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogInfo("(Mold) 模具库已就绪：MOLDCAST（翻模）+ MOLDPOUR（浇模）。 上限 " + MoldVault.MaxMolds + " 个，超了自动淘汰最旧的。");
            }
            catch (Exception e)
            { if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(Mold) 注册失败: " + e.Message); }
        }
    }
}
