using System;
using System.Collections;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    /// <summary>
    /// Fires its connection when the unit is knocked down.
    /// </summary>
    /// <remarks>
    /// The game has no "fell" event, so a TripWatcher on each target polls whether the unit is
    /// down at the chosen interval and fires on the edge — immediately, after it has been down
    /// for a delay, or repeatedly while it stays down.
    /// </remarks>
    public class WhenUnitTrippedNode : IDK.NodeScripts.IBehaviorNode
    {
        public override IEnumerator RunNode(IDK.SavedNode savedNode, Unit unit, List<IDK.Node.Connection> connections, string[] fields, IDK.NodeRunner nodeRunner)
        {
            string targetMode = X.Get(fields, 0, "Self (the unit with this ability)");
            string whenMode   = X.Get(fields, 1, "Immediately when down");
            float delay       = X.Num(fields, 2, 1f);
            string groundCheck = X.Get(fields, 3, "Down and grounded (recommended)");
            string repeatMode = X.Get(fields, 4, "Once per fall");
            float interval    = X.Num(fields, 5, 0.1f);

            Unit[] targets = targetMode == "Self (the unit with this ability)" ? X.Self(unit) : X.TargetUnits(connections, unit);

            for (int i = 0; i < targets.Length; i++)
            {
                Unit t = targets[i];
                if (t == null) continue;

                // One watcher per unit. Another node targeting the same unit overwrites these
                // settings and re-arms it.
                TripWatcher watcher = t.gameObject.GetComponent<TripWatcher>();
                if (watcher == null) watcher = t.gameObject.AddComponent<TripWatcher>();
                watcher.savedNode = savedNode;
                watcher.unit = t;
                watcher.nodeRunner = nodeRunner;
                watcher.delay = delay;
                watcher.detectGround = groundCheck == "Down and grounded (recommended)";
                watcher.repeatWhileDown = repeatMode == "Every time while down";
                // Clamped to 0.02–2 s. StateLoop clamps again.
                watcher.interval = Mathf.Clamp(interval, 0.02f, 2f);
                watcher.Arm(whenMode == "After being down for N seconds");
            }

            // This node never pulses itself. The watchers pulse connection 0 later.
            yield return null;
        }
    }

    /// <summary>
    /// Watches one unit and fires its connection when it goes down.
    /// </summary>
    public class TripWatcher : MonoBehaviour
    {
        public IDK.SavedNode savedNode;
        public Unit unit;
        public IDK.NodeRunner nodeRunner;
        public float delay = 1f;
        public bool detectGround = true;
        public float interval = 0.1f;
        public bool repeatWhileDown;

        /// <summary>A fire that finds no runner waits and tries again, this often.</summary>
        private const float RetryStep = 0.25f;

        private bool _waitForDelay;
        private bool _wasDown;
        private bool _armed;
        private Coroutine _stateLoop;
        private Coroutine _delayLoop;

        public void Arm(bool waitForDelay)
        {
            _waitForDelay = waitForDelay;
            // Starts from the current state, so a unit already down when armed is not treated as a
            // fresh fall.
            _wasDown = X.IsDown(unit, detectGround);
            _armed = true;
            // Re-arming restarts the poll. A delay already running is left alone.
            if (_stateLoop != null) StopCoroutine(_stateLoop);
            _stateLoop = StartCoroutine(StateLoop());
        }

        private IEnumerator StateLoop()
        {
            // The interval is read once here, so a change takes effect only through Arm.
            WaitForSeconds wait = new WaitForSeconds(Mathf.Clamp(interval, 0.02f, 2f));
            while (true)
            {
                yield return wait;
                // Stops when the unit is gone or OnDestroy has disarmed the watcher.
                if (unit == null || !_armed) yield break;

                bool down = X.IsDown(unit, detectGround);
                if (down && !_wasDown)
                {
                    if (!_waitForDelay) Fire();
                    else
                    {
                        if (_delayLoop != null) StopCoroutine(_delayLoop);
                        _delayLoop = StartCoroutine(DelayThenFire());
                    }
                }
                else if (!down && _wasDown)
                {
                    // Got back up during the delay: cancel, no second chance for the same trip.
                    if (_delayLoop != null) { StopCoroutine(_delayLoop); _delayLoop = null; }
                }
                else if (down && _wasDown && repeatWhileDown && !_waitForDelay)
                {
                    Fire();
                }
                _wasDown = down;
            }
        }

        private IEnumerator DelayThenFire()
        {
            // Counts down by frame time and checks each frame. A zero delay fires at once.
            for (float left = Mathf.Max(0f, delay); left > 0f; left -= Time.deltaTime)
            {
                if (!X.IsDown(unit, detectGround)) yield break;   // got back up before the delay ended
                yield return null;
            }
            Fire();
            _delayLoop = null;
        }

        private void Fire()
        {
            if (savedNode == null) return;
            try { StartCoroutine(RunSafely()); }
            catch (Exception exc) { Debug.Log("(TripWatcher) failed:\n" + exc); }
        }

        /// <summary>
        /// Delivers the pulse once a node runner is available, waiting up to 40 retries for it.
        /// </summary>
        private IEnumerator RunSafely()
        {
            int tries = 0;
            // 40 tries of 0.25 s: gives up after about 10 seconds.
            while (nodeRunner == null && tries < 40) { tries++; yield return new WaitForSeconds(RetryStep); }
            if (nodeRunner == null) yield break;
            yield return IDK.Utility.TriggerConnection(savedNode, nodeRunner, 0);
        }

        /// <summary>
        /// Lets StateLoop end on its next check.
        /// </summary>
        private void OnDestroy() { _armed = false; }
    }
}
