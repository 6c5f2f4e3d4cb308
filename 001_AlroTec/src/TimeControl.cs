using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using Landfall.TABS.GameState;
using IDK;
using IDK.NodeScripts;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlroTec
{
    // ======================================================================
    //  Time control (ability nodes).
    //
    //  Time is a single global clock in TABS, so these nodes affect it for
    //  everyone.
    //
    //  Round resets, scene changes, an external time change and a disabled
    //  controller all drain through one controller. Releasing never writes
    //  timeScale itself; the lease is simply given up.
    // ======================================================================
    internal static class TimeX
    {
        /// <summary>
        /// Tab and key strings are matched exactly elsewhere, so renaming any of these breaks
        /// lookups that use the old text.
        /// </summary>
        public const string TabAction   = "Action";
        public const string KeyTimeControl = "TIMECONTROL";
        public const string KeyTimeExempt  = "TIMEEXEMPT";

        /// <summary>
        /// The action and curve labels are compared by value in Ease, BuildCurve and the nodes, so
        /// each label must stay the same as its case label.
        /// </summary>
        public const string ActStop     = "Stop / slow time (multiply)";
        public const string ActResume   = "Restore previous time";

        public const string CurveLinear    = "Linear (even)";
        public const string CurveEaseIn    = "Ease in (slow start)";
        public const string CurveEaseOut   = "Ease out (fast start)";
        public const string CurveEaseInOut = "Ease in-out (smooth)";
        public const string CurveInstant   = "Instant (no transition)";

        public static readonly string[] Actions = { ActStop, ActResume };
        public static readonly string[] Curves  = { CurveLinear, CurveEaseIn, CurveEaseOut, CurveEaseInOut, CurveInstant };

        // ---- how Time control ENDS  ---

        public const string EndAutoRestore = "Resume automatically after N seconds";
        public const string EndManual      = "Stay until told to resume";

        public static readonly string[] EndModes = { EndAutoRestore, EndManual };

        // ---- scope -------------------------------------------------------

        public const string ScopeGlobal = "Whole game";
        public const string ScopeUnits  = "Units only";

        public static readonly string[] Scopes = { ScopeGlobal, ScopeUnits };

        public static float Num(string[] f, int i, float d) { return X.Num(f, i, d); }
        public static string Get(string[] f, int i, string d) { return X.Get(f, i, d); }

        /// Build an AnimationCurve for timeScale easing. `t` goes 0 to 1 over
        /// the whole transition; the value returned is the multiplier on the
        /// scale. A linear kind ramps straight; an "instant" kind is a step.
        public static AnimationCurve BuildCurve(string kind)
        {
            switch (kind)
            {
                case CurveEaseIn:    return new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
                case CurveEaseOut:   return AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
                case CurveEaseInOut: return AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);
                // Instant finishes its ramp by t = 0.001, so almost the whole range evaluates to
                // 0.
                case CurveInstant:   return AnimationCurve.Linear(0f, 1f, 0.001f, 0f);
            }
            return AnimationCurve.Linear(0f, 1f, 1f, 0f);
        }

        /// Evaluate the easing shapes analytically so the per-frame coroutine
        /// does not allocate a keyframe array every update.
        public static float Ease(string kind, float t)
        {
            t = Mathf.Clamp01(t);
            switch (kind)
            {
                case CurveEaseIn:    return t * t;
                case CurveEaseOut:   return 1f - (1f - t) * (1f - t);
                // Smoothstep: at t = 0.25 this gives 0.15625, and at t = 0.5 it gives 0.5.
                case CurveEaseInOut: return t * t * (3f - 2f * t);
                case CurveInstant:   return 1f;
            }
            return t;
        }
    }

    /// <summary>
    /// Shared time-control state, read by the controller and the per-unit
    /// exemption components.
    /// </summary>
    internal static class TimeGlobal
    {
        // ---- the global controller ---------------------------------------

        // True only while the time handler owns the clock, so other nodes
        // can tell whether the speed is being changed on purpose.
        public static bool Controlled;

        // True while time is stopped. The per-frame unit hook reads this
        // without touching a TimeController on every unit, every frame.
        public static bool IsStopped
        {
            // Any scale at or below 0.0001 counts as stopped, but only while this mod holds
            // control.
            get { return Controlled && CurrentScale <= 0.0001f; }
        }

        // The time scale requested for the current change.
        public static float TargetScale = 1f;

        // The scale currently in force.
        public static float CurrentScale = 1f;

        // The scale before the first change, so a restore can put it back
        // even through several transitions in a row.
        public static float OriginalScale = 1f;

        // ---- exemptions --------------------------------------------------

        // Unit instance ids that keep moving while time is stopped. Cleared
        // when the game state changes, so a unit that dies or the match ends
        // does not leave a stale exemption behind.
        public static readonly HashSet<int> ExemptUnits = new HashSet<int>();

        /// <summary>
        /// Drop every exemption. Called when time control is released, so no
        /// flag survives into the next match.
        /// </summary>
        public static void ClearExempt()
        {
            ExemptUnits.Clear();
        }

        /// <summary>True if this unit is marked exempt right now.</summary>
        public static bool IsExempt(Unit u)
        {
            if (u == null) return false;
            return ExemptUnits.Contains(u.GetInstanceID());
        }

        // ---- rigidbody bookkeeping (for "stop movement too") -------------

        // Velocities saved when time is stopped, so they can be given
        // back to bodies that are not exempt.
        public struct VelocitySnapshot
        {
            public Rigidbody rig;
            public Vector3 velocity;
            public Vector3 angularVelocity;
        }

        // Keyed by rigidbody instance id. A unit with several rigidbodies
        // (some have one per limb) keeps one entry per body.
        public static readonly Dictionary<int, VelocitySnapshot> Saved = new Dictionary<int, VelocitySnapshot>();
    }

    /// <summary>
    /// Owns the global time scale through a shared lease and eases it between
    /// values. Requests stack; time returns to its original scale once the
    /// last request ends.
    /// </summary>
    public class TimeStopController : MonoBehaviour
    {
        // ---- singleton ---------------------------------------------------
        internal sealed class Request
        {
            /// <summary>
            /// Complete is set by Finish or by a release. Cancelled is set only by a release, so a
            /// waiting node can tell a forced end from a normal one.
            /// </summary>
            internal bool Complete;
            internal bool Cancelled;
            internal float ResumeTime;
            internal string Curve;
            internal bool Momentum;
            /// <summary>
            /// Negative means no real-time expiry, which is how a manual request stays until
            /// resumed.
            /// </summary>
            internal float Deadline = -1f;
        }

        private static TimeStopController _instance;

        private readonly List<Request> _requests = new List<Request>();
        /// <summary>
        /// Only the first 64 trace lines are logged. Nothing here refills the budget.
        /// </summary>
        private int _traceBudget = 64;

        private StateChannel<float>.Lease _timeLease;
        private Coroutine _transition;
        private int _pauseDepth;

        /// <summary>Lazily create the controller.</summary>
        public static TimeStopController Instance
        {
            get {
                if (_instance == null)
                {
                    var go = new GameObject("AlroTec_TimeStop");
                    // The controller survives scene loads, so the scene-change hook can still
                    // release the lease.
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _instance = go.AddComponent<TimeStopController>();
                }
                return _instance;
            }
        }

        // ---- lifecycle ---------------------------------------------------

        private Landfall.TABS.GameState.GameStateManager _states;

        private void OnEnable()
        {
            SceneManager.activeSceneChanged += SceneChanged;
            // If the game-state service is missing or throws, only scene changes will release
            // time.
            try {
                _states = ServiceLocator.GetService<GameStateManager>();
                if (_states != null) _states.GameStateChanged += BattleChanged;
            } catch (Exception err) {
                NodeToolX.Warn("Time control lifecycle: " + err.Message);
            }
        }

        private void BattleChanged(GameState state)
        {
            ReleaseTime();
        }

        private void SceneChanged(Scene before, Scene after)
        {
            ReleaseTime();
        }

        /// <summary>
        /// Ending every request here also releases any TimeControlNode waiting on one. Those nodes
        /// see Cancelled and do not continue their chains.
        /// </summary>
        private void ReleaseTime()
        {
            // Do not clear another mod's time: only the lease is given up.
            if (_requests.Count > 0 || TimeGlobal.Controlled)
            {
                Trace("release/reset requests=" + _requests.Count);
            }
            foreach (Request request in _requests) {
                request.Complete = true;
                request.Cancelled = true;
            }
            _requests.Clear();
            // This also stops a transition that is still running, so it can no longer write
            // through a disposed lease.
            StopAllCoroutines();
            _transition = null;
            if (_timeLease != null)
            {
                _timeLease.Dispose();
                _timeLease = null;
            }
            TimeGlobal.Controlled = false;
            float nativeScale = 1f;
            TimeGlobal.OriginalScale = nativeScale;
            TimeGlobal.TargetScale = nativeScale;
            TimeGlobal.CurrentScale = nativeScale;
            _pauseDepth = 0;
            TimeGlobal.Saved.Clear();
            TimeGlobal.ClearExempt();
        }

        private void OnDisable()
        {
            SceneManager.activeSceneChanged -= SceneChanged;
            if (_states != null) _states.GameStateChanged -= BattleChanged;
            _states = null;
            ReleaseTime();
        }

        private void OnDestroy()
        {
            // Only the live instance clears the static, so the next Instance call builds a new
            // controller.
            if (_instance == this) _instance = null;
        }

        private void Trace(string message)
        {
            if (_traceBudget <= 0 || AlroTecPlugin.Log == null) return;
            _traceBudget--;
            AlroTecPlugin.Log.LogInfo("(Time control) " + message +
                " scale=" + UnityEngine.Time.timeScale + " frame=" + UnityEngine.Time.frameCount +
                " real=" + UnityEngine.Time.unscaledTime);
        }

        private void Update()
        {
            // An external time change ends our claim.
            if (TimeGlobal.Controlled && (_timeLease == null || !_timeLease.Holds))
            {
                Trace("external time change; relinquish old requests");
                ReleaseTime();
                return;
            }
            // Real-time expiry for each request. Time.timeScale is 0
            // while stopped, so the timer deliberately uses unscaled time.
            for (int index = _requests.Count - 1; index >= 0; index--)
            {
                // StartCoroutine runs the coroutine synchronously up to its first yield. An
                // instant transition whose write fails can therefore call ReleaseTime inside
                // Finish and empty the whole list, not just one entry.
                if (index >= _requests.Count) continue;
                Request request = _requests[index];
                if (request.Deadline >= 0f && UnityEngine.Time.unscaledTime >= request.Deadline)
                    Finish(request);
            }
        }

        // Write the clock through its typed lease. A failed write means the
        // lease no longer holds.
        private bool SetTimeScaleDirect(float v)
        {
            // Returns false when no lease is held.
            return _timeLease != null && _timeLease.Write(v);
        }

        public void MultiplyTimeScale(float factor, float transitionTime, string curveKind, bool saveMomentum)
        {
            Begin(factor, transitionTime, curveKind, saveMomentum);
        }

        private Request Begin(float factor, float transitionTime, string curveKind, bool saveMomentum)
        {
            // A lease lost to someone else leaves stale requests behind, so they are released
            // before a fresh lease is taken.
            if (_timeLease == null || !_timeLease.Holds)
            {
                if (_timeLease != null || TimeGlobal.Controlled || _requests.Count > 0)
                    ReleaseTime();
                _timeLease = SharedState.TimeScale.Acquire(UnityEngine.Time.timeScale);
            }
            // OriginalScale and the momentum snapshot are taken only by the first request. Nested
            // requests leave both alone.
            if (!TimeGlobal.Controlled)
            {
                TimeGlobal.OriginalScale = UnityEngine.Time.timeScale;
                TimeGlobal.Controlled = true;
                _pauseDepth = 0;
                if (saveMomentum) SaveMomentum();
            }
            Request request = new Request {
                Curve = curveKind,
                Momentum = saveMomentum
            };
            _requests.Add(request);
            // The pause depth always mirrors the request count.
            _pauseDepth = _requests.Count;
            // The factor multiplies the current scale, so sequential changes
            // compound; 0.25 is 4x slower.
            TimeGlobal.TargetScale = Mathf.Clamp(
                UnityEngine.Time.timeScale * Mathf.Clamp01(EffectObjectX.Finite(factor, 1f)), 0f, 100f);
            // Only one transition runs at a time, and a newer request takes over from the old one.
            if (_transition != null) StopCoroutine(_transition);
            _transition = StartCoroutine(TransitionTo(TimeGlobal.TargetScale, transitionTime, curveKind, null));
            Trace("begin factor=" + factor + " requests=" + _requests.Count);
            return request;
        }

        internal Request BeginAutomatic(float factor, float transitionTime, string curveKind, bool momentum, float hold, float resume)
        {
            Request request = Begin(factor, transitionTime, curveKind, momentum);
            // The hold is counted in real seconds. Hold 0.12 expires 0.12 s after now, and a
            // negative hold expires on the next Update.
            request.Deadline = UnityEngine.Time.unscaledTime + Mathf.Max(0f, EffectObjectX.Finite(hold, 0f));
            request.ResumeTime = Mathf.Max(0f, EffectObjectX.Finite(resume, 0f));
            return request;
        }

        public void ResumeToPrevious(float transitionTime, string curveKind, bool restoreMomentum)
        {
            // Resuming finishes only the newest request. Its resume duration, curve and momentum
            // choice are replaced by these arguments.
            if (_requests.Count == 0) return;
            Request request = _requests[_requests.Count - 1];
            request.ResumeTime = transitionTime;
            request.Curve = curveKind;
            request.Momentum = restoreMomentum;
            Finish(request);
        }

        private void Finish(Request request)
        {
            // The Remove check makes a second Finish on the same request a no-op.
            if (!_requests.Remove(request)) return; // a failsafe already finished it
            request.Complete = true;
            _pauseDepth = _requests.Count;
            Trace("end request; remaining=" + _requests.Count);
            // Time goes back only when the last request ends. That request's ResumeTime, Curve and
            // Momentum decide how the return happens.
            if (_pauseDepth > 0) return;
            float target = TimeGlobal.OriginalScale;
            if (_transition != null) StopCoroutine(_transition);
            // The lease is held until the clock has reached OriginalScale. If the transition is
            // cut off first, this callback never runs.
            _transition = StartCoroutine(TransitionTo(target, request.ResumeTime, request.Curve, () => {
                if (_timeLease != null)
                {
                    _timeLease.Dispose();
                    _timeLease = null;
                }
                TimeGlobal.Controlled = false;
                TimeGlobal.CurrentScale = 1f;
                TimeGlobal.TargetScale = 1f;
                // Without momentum restore, the snapshot is simply dropped.
                if (request.Momentum) RestoreMomentum(); else TimeGlobal.Saved.Clear();
            }));
        }

        // ---- transitions -------------------------------------------------

        public void Stop(float targetScale, float transitionTime, string curveKind, bool saveMomentum)
        {
            MultiplyTimeScale(targetScale, transitionTime, curveKind, saveMomentum);
        }

        /// <summary>Return to the scale that was in force before the last change.</summary>
        public void Resume(float transitionTime, string curveKind, bool restoreMomentum)
        {
            ResumeToPrevious(transitionTime, curveKind, restoreMomentum);
        }

        private IEnumerator TransitionTo(float target, float duration, string curveKind, Action onDone = null)
        {
            // The start value is read once, so the ease runs from wherever the clock is now.
            float from = UnityEngine.Time.timeScale;
            duration = Mathf.Max(0f, EffectObjectX.Finite(duration, 0f));
            // A duration of 0.0001 or less, or the instant curve, produces one write and no frame
            // wait.
            if (duration <= 0.0001f || curveKind == TimeX.CurveInstant)
            {
                // A failed write means the lease is gone, so all requests are ended.
                if (!SetTimeScaleDirect(target)) { ReleaseTime(); yield break; }
                TimeGlobal.CurrentScale = target;
                if (onDone != null) onDone();
                yield break;
            }

            float t = 0f;
            while (t < duration)
            {
                // The first step happens before any yield, so a frame's worth of change applies
                // straight away. For 1 → 0.25 over 0.08 s with ease out, at t = 0.04 the ease is
                // 0.75 and the scale is 0.4375.
                t += UnityEngine.Time.unscaledDeltaTime;
                // Real time drives the easing, since the game clock itself
                // may be stopped.
                float curveVal = TimeX.Ease(curveKind, t / duration);
                float scale = Mathf.Lerp(from, target, curveVal);
                if (!SetTimeScaleDirect(scale)) { ReleaseTime(); yield break; }
                TimeGlobal.CurrentScale = scale;
                yield return null;
            }
            if (!SetTimeScaleDirect(target)) { ReleaseTime(); yield break; }
            TimeGlobal.CurrentScale = target;
            if (onDone != null) onDone();
        }

        // ---- momentum handoff --------------------------------------------

        /// <summary>
        /// Snapshot every non-kinematic rigidbody's velocity, so units can be
        /// stopped without losing the speed they were going.
        /// A scene full of bodies is a lot of FindObjects, so this only runs
        /// when the node's "save momentum" setting is on.
        /// </summary>
        public void SaveMomentum()
        {
            // Every call replaces the whole snapshot.
            TimeGlobal.Saved.Clear();
            Rigidbody[] all = SafeSearch.FindObjectsOfType<Rigidbody>();
            foreach (Rigidbody rb in all)
            {
                // Kinematic bodies are not driven by velocity, so they are skipped.
                if (rb == null || rb.isKinematic) continue;
                TimeGlobal.VelocitySnapshot snap = new TimeGlobal.VelocitySnapshot();
                snap.rig = rb;
                snap.velocity = rb.velocity;
                snap.angularVelocity = rb.angularVelocity;
                TimeGlobal.Saved[rb.GetInstanceID()] = snap;
            }
        }

        /// <summary>
        /// Return saved velocities to the bodies that are not exempt.
        /// Bodies that are still exempt keep their current velocity.
        /// </summary>
        public void RestoreMomentum()
        {
            foreach (KeyValuePair<int, TimeGlobal.VelocitySnapshot> kv in TimeGlobal.Saved)
            {
                TimeGlobal.VelocitySnapshot snap = kv.Value;
                // Bodies destroyed while time was stopped compare equal to null and are skipped.
                if (snap.rig == null) continue;
                if (IsExemptRig(snap.rig)) continue;
                snap.rig.velocity = snap.velocity;
                snap.rig.angularVelocity = snap.angularVelocity;
            }
            TimeGlobal.Saved.Clear();
        }

        private static bool IsExemptRig(Rigidbody rb)
        {
            // With no exemptions this skips a GetComponentInParent call for every saved body.
            if (TimeGlobal.ExemptUnits.Count == 0) return false;
            Unit u = rb.GetComponentInParent<Unit>();
            return u != null && TimeGlobal.IsExempt(u);
        }
    }

    /// <summary>
    /// Stop or slow global time, or restore the previous time.
    /// </summary>
    public class TimeControlNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections,
                                            string[] fields, NodeRunner nodeRunner)
        {
            string action     = TimeX.Get(fields, 0, TimeX.ActStop);
            // With the default factor of 0, the node stops time.
            float  factor     = Mathf.Clamp01(TimeX.Num(fields, 1, 0f));
            float  transition = TimeX.Num(fields, 2, 0.08f);
            string curve      = TimeX.Get(fields, 3, TimeX.CurveEaseOut);
            string end        = TimeX.Get(fields, 4, TimeX.EndAutoRestore);
            float  hold       = TimeX.Num(fields, 5, 0.12f);
            float  resume     = TimeX.Num(fields, 6, 0.12f);
            bool   momentum   = X.Bool(fields, 7, true);

            TimeStopController controller = TimeStopController.Instance;
            if (action == TimeX.ActResume)
            {
                // Resume continues the chain straight away, even when there was nothing to resume.
                controller.ResumeToPrevious(transition, curve, momentum);
                yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
                yield break;
            }

            if (end == TimeX.EndAutoRestore)
            {
                TimeStopController.Request request = controller.BeginAutomatic(factor, transition, curve, momentum, hold, resume);
                // Hold the chain until the request ends; a cancelled request
                // does not continue it.
                while (controller != null && !request.Complete)
                    yield return null;
                if (controller == null || request.Cancelled) yield break;
            }
            else
            {
                // A manual request has no deadline and lasts until a resume action or a release.
                controller.MultiplyTimeScale(factor, transition, curve, momentum);
            }

            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    // ======================================================================
    //  Unit-time exemption.
    //
    //  A unit marked exempt keeps moving while time is stopped. The node
    //  adds a TimeExemptWatch that moves the unit by its own velocity in
    //  real time, an optional audio exemption, and an optional timer that
    //  ends the exemption after N real seconds.
    // ======================================================================

    /// <summary>
    /// Mark or unmark units as exempt from time stopping.
    /// </summary>
    public class TimeExemptNode : IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit, List<Node.Connection> connections,
                                            string[] fields, NodeRunner nodeRunner)
        {
            string who    = TimeX.Get(fields, 0, "Self (the unit with this ability)");
            string action = TimeX.Get(fields, 1, "Mark as exempt");
            bool   move   = X.Bool(fields, 2, true);
            float  secs   = TimeX.Num(fields, 3, 0f);
            bool   self   = X.Bool(fields, 4, true);
            bool   clear  = X.Bool(fields, 5, false);
            string audio   = TimeX.Get(fields, 6, "Keep the original pitch");

            Unit[] targets = who == "Self (the unit with this ability)" ? X.Self(unit) : X.TargetUnits(connections, unit);
            // When no connected targets are found, the self option falls back to this unit.
            if (targets.Length == 0 && self && unit != null) targets = X.Self(unit);

            // Clearing happens before marking, so units marked in this same run stay exempt.
            if (clear) TimeGlobal.ClearExempt();

            // Any action not starting with "Remove" marks the unit.
            bool exempt = !action.StartsWith("Remove");

            for (int i = 0; i < targets.Length; i++)
            {
                Unit t = targets[i];
                if (t == null) continue;

                if (exempt)
                {
                    TimeGlobal.ExemptUnits.Add(t.GetInstanceID());

                    // The watcher tracks the rigidbody across frames, so
                    // it needs a live reference even when the rigidbody
                    // is empty now and filled in later.
                    TimeExemptWatch watch = t.gameObject.GetComponent<TimeExemptWatch>();
                    if (watch == null) watch = t.gameObject.AddComponent<TimeExemptWatch>();
                    // Running the node again on the same unit reuses its watcher and only updates
                    // keepMoving.
                    watch.keepMoving = move;

                    if (audio != "Keep the original speed")
                    {
                        TimeAudioExempt hearing = t.gameObject.GetComponent<TimeAudioExempt>();
                        if (hearing == null) hearing = t.gameObject.AddComponent<TimeAudioExempt>();
                        hearing.Begin(secs);
                    }

                    // Exempt for N seconds, then let it stop. N <= 0 keeps it
                    // exempt until removed or time control is released.
                    ExemptTimer timer = t.gameObject.GetComponent<ExemptTimer>();
                    // A new positive duration restarts the countdown from now instead of adding to
                    // it.
                    if (secs > 0f)
                    {
                        if (timer == null) timer = t.gameObject.AddComponent<ExemptTimer>();
                        timer.StartCountdown(secs);
                    }
                    else if (timer != null)
                    {
                        timer.Cancel();
                    }
                }
                else
                {
                    TimeGlobal.ExemptUnits.Remove(t.GetInstanceID());
                    ExemptTimer timer = t.gameObject.GetComponent<ExemptTimer>();
                    if (timer != null) timer.Cancel();
                    TimeAudioExempt hearing = t.gameObject.GetComponent<TimeAudioExempt>();
                    if (hearing != null) hearing.End();
                }
            }

            yield return Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }
    }

    // ======================================================================
    //  Exemption timer.
    //
    //  Removes a unit from the exempt set N seconds after it is given.
    //  The countdown ticks in UNSCALED time, so the exemption lasts N real
    //  seconds however slow the fight is.
    // ======================================================================

    /// <summary>
    /// Removes a unit from the exempt set after a set number of real seconds.
    /// </summary>
    public class ExemptTimer : MonoBehaviour
    {
        // Unscaled-time deadline. A negative value means "no timer running".
        private float _deadline = -1f;

        public void StartCountdown(float seconds)
        {
            // Durations are at least 0.01 s. The timer is re-enabled in case it was disabled.
            _deadline = UnityEngine.Time.unscaledTime + Mathf.Max(0.01f, seconds);
            enabled = true;
        }

        public void Cancel()
        {
            // The component stays enabled and simply idles on the negative deadline.
            _deadline = -1f;
        }

        private void Update()
        {
            if (_deadline < 0f) return;
            if (UnityEngine.Time.unscaledTime < _deadline) return;

            Unit u = GetComponent<Unit>();
            if (u != null) TimeGlobal.ExemptUnits.Remove(u.GetInstanceID());
            TimeExemptWatch watch = GetComponent<TimeExemptWatch>();
            // Turning off keepMoving stops the motion at once, even if the watcher runs before
            // this timer in the same frame.
            if (watch != null) watch.keepMoving = false;
            _deadline = -1f;
        }
    }

    // ======================================================================
    //  Per-unit exemption keeper.
    //
    //  While time is stopped, an exempt unit's main rigidbody is moved by
    //  MovePosition/MoveRotation using the velocity captured when time
    //  stopped, advanced in real time. It never touches timeScale.
    // ======================================================================

    /// <summary>
    /// Keeps one unit moving while time is stopped. Lives on the unit's own
    /// gameObject and moves it by its captured velocity each update.
    /// </summary>
    public class TimeExemptWatch : MonoBehaviour
    {
        public bool keepMoving = true;

        private Unit       _unit;
        private Rigidbody  _rig;
        private Vector3    _velocity;
        private Vector3    _angular;
        private bool       _wasStopped;

        private void Resolve()
        {
            // Resolve live, so a unit that gains a rigidbody later is
            // still handled.
            if (_unit == null) _unit = GetComponent<Unit>();
            // Once a rigidbody has been found it is cached. The lookup repeats only while it is
            // missing.
            if (_rig == null && _unit != null && _unit.data != null)
                _rig = _unit.data.mainRig;
        }

        private void Update()
        {
            Resolve();
            if (_unit == null || !TimeGlobal.IsExempt(_unit)) return;

            bool stopped = TimeGlobal.IsStopped;

            // Capture the velocity on the first frame time is seen stopped.
            if (stopped && !_wasStopped && _rig != null)
            {
                _velocity = _rig.velocity;
                _angular  = _rig.angularVelocity;
            }
            // This latch holds until LateUpdate sees time running again, so velocity is captured
            // once per stop.
            if (stopped) _wasStopped = true;

            if (!stopped) return;
            if (!keepMoving) return;
            if (_rig == null || _rig.isKinematic) return;

            // Keep its own motion, advanced by this frame's real delta.
            float dt = UnityEngine.Time.unscaledDeltaTime;
            // Velocity (2, 0, 0) with a real delta of 0.016 s moves the body 0.032 units this
            // frame.
            _rig.MovePosition(_rig.position + _velocity * dt);
            if (_angular.sqrMagnitude > 0.0001f)
            {
                // Angular velocity is in radians per second, so it is converted to degrees for
                // this frame's Euler turn.
                Quaternion turn = Quaternion.Euler(_angular * Mathf.Rad2Deg * dt);
                _rig.MoveRotation(_rig.rotation * turn);
            }
        }

        /// <summary>
        /// Put the captured velocity back once time resumes.
        /// </summary>
        private void LateUpdate()
        {
            if (_unit == null || _rig == null) return;
            // Only give velocities back once time is actually running
            // again.
            if (TimeGlobal.IsStopped) return;
            if (!TimeGlobal.IsExempt(_unit)) { _wasStopped = false; return; }
            if (!_wasStopped) return;

            _wasStopped = false;
            // Values with a magnitude of 0.01 or less are not written back, which leaves the
            // body's current motion in place.
            if (_velocity.sqrMagnitude > 0.0001f) _rig.velocity = _velocity;
            if (_angular.sqrMagnitude > 0.0001f)  _rig.angularVelocity = _angular;
        }

        private void OnDisable()
        {
            // A disabled or destroyed unit drops out of the exempt set, so its instance id cannot
            // linger there.
            if (_unit != null) TimeGlobal.ExemptUnits.Remove(_unit.GetInstanceID());
        }
    }
}
