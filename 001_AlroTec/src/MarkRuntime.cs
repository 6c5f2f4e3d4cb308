/*
 * Keeps a per-scope, per-key ledger of marks on game objects and queues "when marked" deliveries
 * to subscribed nodes. It also runs range watches under fixed per-frame budgets and shows an F8
 * debug window for tuning those watches live. TryMark checks cascade depth and queue space, then
 * records the mark in MarkLedger and enqueues one MarkDelivery per live subscription. Update later
 * starts at most a few deliveries per frame as coroutines, scans watches round-robin and prunes
 * dead subscriptions and ledger records once per second. Scene changes and disabling wipe all
 * shared state and bump Generation so older coroutines stop affecting the counters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using IDK;
using Landfall.TABS;
using Newtonsoft.Json;
using UnityEngine;
using TMPro;
using Object = UnityEngine.Object;
using Path = System.IO.Path;

namespace AlroTec;

/// <summary>
/// IMGUI panel added next to the singleton runtime. Its text-field strings persist across frames
/// and are parsed only when Apply range is pressed, so typing a half-finished number never changes
/// the selected watch.
/// </summary>
public sealed class MarkRangeDebug : MonoBehaviour
{
    private bool _visible;
    private Rect _window = new(20f, 80f, 540f, 620f);
    private Vector2 _scroll;
    private string _message = "Enable Debug preview on a node. F8 toggles this panel.";
    private MarkRangeWatch _watch;
    private string _radius;
    private string _scan;
    private string _repeat;

    /// <summary>
    /// Invariant culture with up to three decimals, so a field shows "0.25" and not "0,25" on
    /// comma-decimal locales.
    /// </summary>
    private static string F(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Rejects NaN and infinities as well as unparsable text, so "Infinity" typed as a radius fails
    /// validation.
    /// </summary>
    private static bool Number(string text, out float value) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
        !float.IsNaN(value) && !float.IsInfinity(value);

    private void Update()
    {
        // Only a bare F8 toggles the panel, so Ctrl+F8 and Alt+F8 stay free for other bindings,
        // such as the detection preview the toggle label mentions.
        if (Input.GetKeyDown(KeyCode.F8) && !Input.GetKey(KeyCode.LeftControl) &&
            !Input.GetKey(KeyCode.RightControl) && !Input.GetKey(KeyCode.LeftAlt) &&
            !Input.GetKey(KeyCode.RightAlt))
            _visible = !_visible;
    }

    private void OnGUI()
    {
        if (!_visible) return;
        // Shrinks the window to fit small screens, while the position kept in _window carries over
        // between frames.
        _window.width = Mathf.Min(540f, Screen.width);
        _window.height = Mathf.Min(620f, Screen.height);
        _window = UiGUI.English.Window(GetInstanceID(), _window, DrawWindow, "AlroTec | Marks | F8");
    }

    private void DrawWindow(int id)
    {
        _scroll = GUILayout.BeginScrollView(_scroll);
        UiGUILayout.English.Label("Temporary tuning. Copy parameters into nodes to save.");
        DetectionPreview.Visible = UiGUILayout.English.Toggle(
            DetectionPreview.Visible, "白色检测范围（仅 AC 测试场，Alt+F8）");
        // Existing does not create the runtime, so opening the panel before any mark node has run
        // shows only the message and Close button.
        var runtime = MarkRuntime.Existing;
        if (runtime != null)
        {
            UiGUILayout.English.Label($"Mark events: {runtime.TotalMarks} | active branches: {runtime.ActiveFlows} | pending: {runtime.PendingEvents}");
            UiGUILayout.English.Label(runtime.LastEvent);
            UiGUILayout.English.Label("标记诊断（每个节点和兵种最多每 2 秒记录一次）");
            // At most twelve lines, because RecordDiagnostic drops the oldest line once the queue
            // is full.
            foreach (var line in runtime.DiagnosticHistory) UiGUILayout.English.Label(line);
            if (runtime.DiagnosticHistory.Count == 0) UiGUILayout.English.Label(runtime.LastDiagnostic);
            if (UiGUILayout.English.Button("把标记诊断写入日志"))
            {
                if (AlroTecPlugin.Log != null)
                {
                    foreach (var line in runtime.DiagnosticHistory)
                        AlroTecPlugin.Log.LogInfo("(Mark snapshot) " + line);
                    AlroTecPlugin.Log.LogInfo("(Mark snapshot) successes=" + runtime.TotalMarks);
                }
            }

            UiGUILayout.English.Label("Range watches (Debug preview = Yes)");
            // Iterates over a copy, so a change to Watches during this pass cannot invalidate the
            // enumerator. Only watches with Debug preview enabled and a valid center are listed.
            foreach (var watch in new List<MarkRangeWatch>(runtime.Watches))
            {
                if (!watch.Debug || !watch.Valid) continue;
                if (UiGUILayout.English.Button($"{watch.Key} | {watch.Center.name} | {(watch.Paused ? "Paused" : "Running")} | candidates {watch.LastCandidates} | marked {watch.Accepted}"))
                    SelectWatch(watch);
            }
            // The editor appears only while the selected watch is still valid and still
            // registered, so a watch removed by Update or by a node drops out of the editor on its
            // own.
            if (_watch != null && _watch.Valid && runtime.Watches.Contains(_watch))
            {
                Field("Radius (m)", ref _radius);
                Field("Check interval (s)", ref _scan);
                Field("Repeat interval (s)", ref _repeat);
                GUILayout.BeginHorizontal();
                if (UiGUILayout.English.Button("Apply range")) ApplyWatch();
                if (UiGUILayout.English.Button(_watch.Paused ? "Resume" : "Pause"))
                {
                    if (_watch.Paused) _watch.Resume();
                    else _watch.Pause();
                }
                if (UiGUILayout.English.Button("Stop watch"))
                {
                    // Removes the watch directly, without ReportStop, unlike the expiry path in
                    // MarkRuntime.Update.
                    runtime.Watches.Remove(_watch);
                    _watch = null;
                }
                GUILayout.EndHorizontal();
            }
        }
        UiGUILayout.English.Label(_message);
        if (UiGUILayout.English.Button("Close")) _visible = false;
        GUILayout.EndScrollView();
        // Only the top 22 pixels drag the window, so clicks in the scroll view and text fields
        // still reach their controls.
        GUI.DragWindow(new Rect(0f, 0f, _window.width, 22f));
    }

    private static void Field(string label, ref string value)
    {
        GUILayout.BeginHorizontal();
        UiGUILayout.English.Label(label);
        // A null string becomes empty so the text field always receives a value, and the edited
        // text is written back through the ref.
        value = GUILayout.TextField(value ?? "", GUILayout.MinWidth(45f));
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Loads the watch's current numbers into the edit strings. Nothing changes on the watch until
    /// ApplyWatch runs.
    /// </summary>
    private void SelectWatch(MarkRangeWatch watch)
    {
        _watch = watch;
        _radius = F(watch.Radius);
        _scan = F(watch.CheckInterval);
        _repeat = F(watch.RepeatInterval);
    }

    private void ApplyWatch()
    {
        // All three fields must parse before anything is assigned, so one bad field leaves the
        // watch untouched. Example: radius "2000", scan "30", repeat "0.5" passes here, then
        // becomes radius 1000, check interval 10 and repeat 0.5.
        if (!Number(_radius, out var radius) || !Number(_scan, out var scan) ||
            !Number(_repeat, out var repeat) || radius <= 0f || scan < 0.02f || repeat < 0.02f)
        {
            _message = "Invalid range. Radius > 0; scan/repeat >= 0.02 s.";
            return;
        }
        // Radius is capped at 1000 and check interval at 10 seconds, while the repeat interval is
        // stored as entered.
        _watch.Radius = Mathf.Clamp(radius, 0.01f, 1000f);
        _watch.CheckInterval = Mathf.Min(scan, 10f);
        _watch.RepeatInterval = repeat;
        _message = "Range applied for this listener.";
    }
}

/// <summary>
/// Harmony postfix on NodeBlueprint.Spawn that pre-fills the input fields of newly spawned mark and
/// motion nodes.
/// </summary>
[HarmonyPatch(typeof(NodeBlueprint), "Spawn")]
public static class MarkMotionDefaultsPatch
{
    /// <summary>
    /// Outer keys are blueprint keys. Inner keys are indexes into the blueprint's fields list, and
    /// each value is the text placed in that field's input box.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<int, string>> Defaults = new()
    {
        ["MARK"] = new() { [1] = "mark", [3] = "1", [4] = "0", [5] = "0" },
        ["CLEARMARK"] = new() { [1] = "mark", [3] = "0" },
        ["IFMARKED"] = new() { [1] = "mark", [4] = "1" },
        ["MARKCOUNT"] = new() { [1] = "mark" },
        ["WATCHMARK"] = new()
        {
            [0] = "mark", [4] = "2", [5] = "0", [6] = "0", [7] = "0",
            [12] = "0.05", [13] = "1", [14] = "0.25", [15] = "0", [16] = "0"
        },
        ["MARKWATCHCONTROL"] = new() { [0] = "mark", [3] = "0" },
        ["WHENMARKED"] = new() { [0] = "mark" },
        ["LINEARMOTION"] = new()
        {
            [4] = "0", [5] = "0", [6] = "1", [7] = "10", [8] = "0.5",
            [10] = "0", [14] = "motion"
        },
        ["ANGULARMOTION"] = new()
        {
            [4] = "0", [5] = "1", [6] = "0", [7] = "360", [8] = "0.5",
            [10] = "0", [14] = "rotation"
        }
    };

    private static void Postfix(NodeBlueprint __instance, Node __result)
    {
        // Blueprints whose key is not in the table are left untouched.
        if (__result == null || __instance.key == null ||
            !Defaults.TryGetValue(__instance.key, out var values)) return;
        var fields = __result.transform.Find("Fields");
        if (fields == null) return;
        foreach (var entry in values)
        {
            // Indexes past the blueprint's field count are skipped, so a table entry longer than
            // the blueprint cannot throw.
            if (entry.Key >= __instance.fields.Count) continue;
            var field = fields.Find(__instance.fields[entry.Key].name);
            // Searches inactive children too, so an input that is currently hidden still gets its
            // default.
            var input = field == null ? null : field.GetComponentInChildren<TMP_InputField>(true);
            if (input != null) input.text = entry.Value;
        }
    }
}

/// <summary>
/// Ties a ledger address back to the live object. AppendMarkedObjects and the cleanup pass both use
/// it to decide whether the mark still counts.
/// </summary>
sealed class MarkReference
{
    internal GameObject Target;
    internal Object Anchor;
    internal bool Shared;
}

/// <summary>
/// One listener for a scope and key, which MarkRuntime.Subscribe keeps unique per node and caster
/// pair.
/// </summary>
sealed class MarkSubscription
{
    internal string Scope, Key;
    internal SavedNode Node;
    internal Unit Caster;
    internal NodeRunner Runner;
}

/// <summary>
/// A queued notification for one subscription. Depth and CascadeStart carry the cascade position so
/// marks added while handling it can be limited.
/// </summary>
sealed class MarkDelivery
{
    internal MarkSubscription Subscription;
    internal GameObject Target;
    internal Unit Unit;
    internal int Stacks;
    internal int Depth;
    internal float CascadeStart;
    internal long EventId;
}

public sealed class MarkRuntime : MonoBehaviour
{
    /// <summary>
    /// Set by Ensure and cleared by OnDestroy, and only when this instance is the one being
    /// destroyed.
    /// </summary>
    private static MarkRuntime _instance;
    internal readonly MarkLedger Ledger = new();
    private readonly Dictionary<MarkAddress, MarkReference> _references = new();
    private readonly List<MarkSubscription> _subscriptions = new();
    private readonly Queue<MarkDelivery> _deliveries = new();
    internal readonly List<MarkRangeWatch> Watches = new();
    /// <summary>
    /// ActiveFlows counts delivery coroutines in flight. Update starts new ones only while it is
    /// below 8.
    /// </summary>
    internal int ActiveFlows, TotalMarks;
    internal string LastEvent = "No mark events yet";
    internal string LastDecision = "No attempt";
    internal string LastDiagnostic = "尚无单次标记诊断";
    internal readonly Queue<string> DiagnosticHistory = new();
    internal int PendingEvents => _deliveries.Count;
    private float _nextCleanup, _nextWarning;
    private int _scansThisFrame, _watchCursor;
    private int _scanFrame = -1;
    /// <summary>
    /// Bumped on every reset so a Deliver coroutine started before the reset does not decrement the
    /// freshly zeroed ActiveFlows.
    /// </summary>
    internal int Generation;
    internal long LastAcceptedEventId;
    internal int LastAcceptedRecipients;
    internal int EventTraceBudget = 512;

    private void OnEnable()
    {
        UnityEngine.SceneManagement.SceneManager.activeSceneChanged += SceneChanged;
    }

    private void OnDisable()
    {
        // Performs the same reset as a scene change, so no queued delivery or watch survives a
        // disable.
        UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= SceneChanged;
        Generation++;
        StopAllCoroutines();
        ActiveFlows = 0;
        _deliveries.Clear();
        _subscriptions.Clear();
        Watches.Clear();
        _references.Clear();
        Ledger.Records.Clear();
        EventTraceBudget = 512;
    }

    private void SceneChanged(UnityEngine.SceneManagement.Scene before,
        UnityEngine.SceneManagement.Scene after)
    {
        Generation++;
        StopAllCoroutines();
        ActiveFlows = 0;
        _deliveries.Clear();
        _subscriptions.Clear();
        Watches.Clear();
        _references.Clear();
        Ledger.Records.Clear();
        // Every encounter gets the real first 512 events even if an earlier match filled the budget.
        EventTraceBudget = 512;
    }

    /// <summary>
    /// Keeps only the last twelve lines. Once twelve are stored, each new line pushes out the
    /// oldest.
    /// </summary>
    internal void RecordDiagnostic(string line)
    {
        LastDiagnostic = line;
        if (DiagnosticHistory.Count >= 12) DiagnosticHistory.Dequeue();
        DiagnosticHistory.Enqueue(line);
    }

    /// <summary>
    /// Creates the singleton lazily on a persistent GameObject, together with its F8 debug panel,
    /// so later scene loads keep the same runtime.
    /// </summary>
    internal static MarkRuntime Ensure()
    {
        if (_instance != null) return _instance;
        var go = new GameObject("AlroTec Mark Runtime");
        DontDestroyOnLoad(go);
        _instance = go.AddComponent<MarkRuntime>();
        go.AddComponent<MarkRangeDebug>();
        return _instance;
    }

    internal static MarkRuntime Existing => _instance;

    /// <summary>
    /// A caster without data counts as alive. Only an explicit Dead flag, a missing caster or an
    /// inactive runner disqualifies it.
    /// </summary>
    internal static bool Alive(NodeRunner runner, Unit caster) => runner != null &&
        runner.isActiveAndEnabled && caster != null && (caster.data == null || !caster.data.Dead);

    internal void Subscribe(string scope, string key, SavedNode node, Unit caster, NodeRunner runner)
    {
        if (scope == null) return;
        // Re-subscribing the same node for the same caster replaces the old entry, which may
        // change its scope, key or runner.
        _subscriptions.RemoveAll(s => s.Node == node && s.Caster == caster);
        _subscriptions.Add(new MarkSubscription
            { Scope = scope, Key = key, Node = node, Caster = caster, Runner = runner });
    }

    internal bool TryMark(string scope, string key, Object anchor, GameObject target,
        int maxStacks, float interval, float lifetime, bool refresh, out int stacks)
    {
        stacks = 0;
        if (scope == null) { LastDecision = "InvalidScope"; return false; }
        if (target == null) { LastDecision = "InvalidTarget"; return false; }
        var parent = MarkEventFlow.Current;
        // A mark added inside a running delivery inherits its depth only within one unscaled
        // second of the cascade's root. Example: parent depth 3 started 0.4 seconds ago gives
        // depth 4, while the same parent started 1.2 seconds ago restarts the count at 0.
        var depth = parent != null && Time.unscaledTime - parent.CascadeStart < 1f ?
            parent.EventDepth + 1 : 0;
        if (depth > 64)
        {
            LastDecision = "EventCascadeLimit";
            // Warnings are throttled to one every two unscaled seconds, a timer shared with the
            // queue-full warning.
            if (Time.unscaledTime >= _nextWarning)
            {
                NodeToolX.Warn("Mark event cascade stopped before adding a mark (64 generations within 1 second). " +
                     "Check When marked -> clear/re-mark loops, including Caster/Shared skills.");
                _nextWarning = Time.unscaledTime + 2f;
            }
            return false;
        }
        // Conservative pre-check keeps over-cap events whole and avoids unbounded queue growth.
        int recipients = 0;
        foreach (var s in _subscriptions)
            if (s.Scope == scope && s.Key == key && Alive(s.Runner, s.Caster)) recipients++;
        // The whole event is refused rather than partly enqueued. Example: 2000 queued deliveries
        // plus 50 recipients gives 2050, which is over 2048, so no mark is added.
        if (_deliveries.Count + recipients > 2048)
        {
            if (Time.unscaledTime >= _nextWarning)
            {
                NodeToolX.Warn("Mark event queue is full; new marks are deferred. Shorten the When marked branch.");
                _nextWarning = Time.unscaledTime + 2f;
            }
            LastDecision = "EventQueueFull";
            return false;
        }
        var address = new MarkAddress(scope, key, target.GetInstanceID());
        if (!Ledger.TryAdd(address, Time.time, maxStacks, interval, lifetime, refresh, out stacks))
        {
            var r = Ledger.Records[address];
            // Reasons are checked in order: cooldown after a clear, then stack cap or saturated
            // stacks, then repeat interval. Anything else reports Rejected.
            LastDecision = Time.time < r.BlockedUntil ? "ReMarkCooldown" :
                (maxStacks > 0 && r.Stacks >= maxStacks) || r.Stacks == int.MaxValue ? "StackLimit" :
                Time.time < r.NextAddAt ? "RepeatInterval" : "Rejected";
            return false;
        }
        // Replaces any earlier reference, so the most recent anchor is the one whose lifetime
        // keeps a non-shared mark alive.
        _references[address] = new MarkReference { Target = target, Anchor = anchor, Shared = scope == "Shared" };
        var eventId = ++LastAcceptedEventId;
        LastAcceptedRecipients = recipients;
        var targetUnit = NodeToolX.UnitOf(target);
        // Recipients are collected again with the same filter, so the queue grows by exactly the
        // number counted in the pre-check.
        foreach (var subscription in _subscriptions)
            if (subscription.Scope == scope && subscription.Key == key && Alive(subscription.Runner, subscription.Caster))
                _deliveries.Enqueue(new MarkDelivery
                {
                    Subscription = subscription, Target = target, Unit = targetUnit,
                    Stacks = stacks, Depth = depth,
                    CascadeStart = depth > 0 ? parent.CascadeStart : Time.unscaledTime,
                    EventId = eventId
                });
        TotalMarks++;
        LastEvent = $"{key} -> {target.name} ({stacks})";
        LastDecision = "Success";
        return true;
    }

    // Cheap but useful clone guard: summoned objects usually have a distinct instance ID but the
    // same parent unit.
    internal string RelatedMarkedTarget(string scope, string key, GameObject target)
    {
        // Returns the first other object with the same unit that still holds a live mark for this
        // scope and key, formatted as its name, "#" and its instance ID. It returns null when the
        // target has no unit.
        var unit = NodeToolX.UnitOf(target);
        if (unit == null || scope == null) return null;
        foreach (var entry in _references)
        {
            var other = entry.Value.Target;
            if (other == null || other == target || entry.Key.Scope != scope ||
                entry.Key.Key != key || NodeToolX.UnitOf(other) != unit ||
                Ledger.Count(entry.Key, Time.time) <= 0) continue;
            return other.name + "#" + other.GetInstanceID();
        }
        return null;
    }

    /// <summary>
    /// Null scope or target reads as zero stacks rather than failing.
    /// </summary>
    internal int Count(string scope, string key, GameObject target) =>
        scope == null || target == null ? 0 : Ledger.Count(new MarkAddress(scope, key, target.GetInstanceID()), Time.time);

    internal void AppendMarkedObjects(string scope, string key, List<GameObject> output)
    {
        if (scope == null || key == null) return;
        foreach (var entry in _references)
        {
            var reference = entry.Value;
            // Skips expired marks, destroyed targets, non-shared marks whose anchor is gone and
            // duplicates already in the output, so callers can append several keys into one list.
            if (entry.Key.Scope != scope || entry.Key.Key != key || reference.Target == null ||
                (!reference.Shared && reference.Anchor == null) || Ledger.Count(entry.Key, Time.time) <= 0 ||
                output.Contains(reference.Target)) continue;
            output.Add(reference.Target);
        }
    }

    internal void Clear(string scope, string key, Object anchor, GameObject target, float cooldown)
    {
        if (scope == null || target == null) return;
        var address = new MarkAddress(scope, key, target.GetInstanceID());
        Ledger.Clear(address, Time.time, cooldown);
        // Writing a reference after the clear keeps the record tied to a live target, so the
        // cleanup pass does not drop it for lacking a reference before its cooldown can apply.
        _references[address] = new MarkReference { Target = target, Anchor = anchor, Shared = scope == "Shared" };
    }

    internal void ClearAll(string scope, string key, float cooldown)
    {
        // Iterates over a copy of the keys so ledger changes made by Clear cannot break the loop.
        // References are left for the cleanup pass.
        foreach (var address in new List<MarkAddress>(Ledger.Records.Keys))
            if (address.Scope == scope && address.Key == key)
                Ledger.Clear(address, Time.time, cooldown);
    }

    internal void ReplaceWatches(string scope, string key, NodeRunner runner)
    {
        for (var i = Watches.Count - 1; i >= 0; i--)
            if (Watches[i].Scope == scope && Watches[i].Key == key && Watches[i].Runner == runner)
                Watches.RemoveAt(i);
    }

    /// <summary>
    /// Pause and Resume act on every matching watch, while any other action string removes them.
    /// Stop and clear additionally clears every mark of that scope and key.
    /// </summary>
    internal void Control(string scope, string key, string action, float cooldown)
    {
        for (var index = Watches.Count - 1; index >= 0; index--)
        {
            var watch = Watches[index];
            if (watch.Scope != scope || watch.Key != key) continue;
            if (action == "Pause") watch.Pause();
            else if (action == "Resume") watch.Resume();
            else Watches.RemoveAt(index);
        }
        if (action == "Stop and clear") ClearAll(scope, key, cooldown);
    }

    private bool ScanAvailable()
    {
        // The scan counter resets on the first call in each frame, capping watch scans at eight
        // per frame across Update and ScanInitial.
        if (_scanFrame != Time.frameCount) { _scanFrame = Time.frameCount; _scansThisFrame = 0; }
        return _scansThisFrame < 8;
    }

    internal void ScanInitial(MarkRangeWatch watch)
    {
        // With the budget spent, the scan is not skipped but made due now, so Update picks it up
        // on a later frame.
        if (!ScanAvailable()) { watch.NextScan = Time.time; return; }
        _scansThisFrame++;
        try
        {
            watch.Scan(this);
            watch.NextScan = Time.time + watch.CheckInterval;
        }
        catch (Exception exception)
        {
            // A broken user listener must not poison the node runner for the whole battle.
            Watches.Remove(watch);
            NodeToolX.Warn("Range listener stopped: " + exception);
        }
    }

    private void Update()
    {
        // Hard budgets protect normal battles.
        var scans = Math.Min(256, Watches.Count);
        // The loop also stops once eight scans have run this frame, so the 256 limit mostly bounds
        // passes over idle or paused watches.
        while (scans-- > 0 && Watches.Count > 0 && ScanAvailable())
        {
            if (_watchCursor >= Watches.Count) _watchCursor = 0;
            var watch = Watches[_watchCursor];
            // Paused watches never expire, even after their end time has passed.
            if (!watch.Valid || (watch.EndAt > 0f && !watch.Paused && Time.time >= watch.EndAt))
            {
                watch.ReportStop(!watch.Valid ? "CenterOrOwnerInvalid" : "WatchDurationExpired");
                // The cursor is not advanced because the next watch shifts into this slot.
                Watches.RemoveAt(_watchCursor);
                continue;
            }
            if (!watch.Paused && Time.time >= watch.NextScan)
            {
                ScanInitial(watch);
                // If the scan threw and removed the watch, the cursor already points at the next
                // one.
                if (_watchCursor >= Watches.Count || Watches[_watchCursor] != watch) continue;
            }
            _watchCursor++;
        }
        // Environment/range events may be very large without running every mark in one frame.
        var delivered = Math.Min(8, _deliveries.Count);
        // At most eight deliveries are taken per frame, and none while eight flows are running.
        // Stale items are dropped here but still use up one of the eight.
        while (delivered-- > 0 && ActiveFlows < 8 && _deliveries.Count > 0)
        {
            var item = _deliveries.Dequeue();
            if (item.Target == null || item.Subscription.Node == null || !Alive(item.Subscription.Runner, item.Subscription.Caster)) continue;
            ActiveFlows++;
            StartCoroutine(Deliver(item));
        }
        if (Time.unscaledTime >= _nextCleanup)
        {
            _nextCleanup = Time.unscaledTime + 1f;
            _subscriptions.RemoveAll(s => s.Node == null || !Alive(s.Runner, s.Caster));
            foreach (var address in new List<MarkAddress>(Ledger.Records.Keys))
            {
                // Once per unscaled second, records lose their entry if they have no reference, a
                // destroyed target, a destroyed anchor for a non-shared mark, or the ledger says
                // they can be discarded.
                if (!_references.TryGetValue(address, out var reference) || reference.Target == null ||
                    (!reference.Shared && reference.Anchor == null) || Ledger.CanDiscard(address, Time.time))
                {
                    Ledger.Records.Remove(address);
                    _references.Remove(address);
                }
            }
        }
    }

    private IEnumerator Deliver(MarkDelivery delivery)
    {
        var generation = Generation;
        // The finally block decrements the flow count only if no reset happened since this
        // coroutine started, because a reset already set it to zero.
        try { yield return MarkEventFlow.EmitDelivery(delivery); }
        finally { if (generation == Generation) ActiveFlows--; }
    }

    private void OnDestroy() { if (_instance == this) _instance = null; }
}
