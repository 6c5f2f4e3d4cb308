/*
 * Lets a node graph react when units leave the ground. RunNode reads its fields, and for each
 * target adds or reuses one LaunchedWatcher, overwrites its settings and arms it, then ends after
 * one frame. The watcher polls on its own coroutine and triggers connection 0 of the saved node
 * when the air-time, speed and repeat rules allow. Running the node again on the same unit
 * reconfigures that same watcher and restarts its loop.
 */
using System.Collections;
using System.Collections.Generic;
using IDK;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    /// <summary>
    /// Starts a connection when one of its targeted units leaves the ground
    /// and its speed lies within the configured range. Falling counts as a
    /// launch unless upward motion is required.
    /// </summary>
    public class WhenUnitLaunchedNode : IDK.NodeScripts.IBehaviorNode
    {
        public override IEnumerator RunNode(SavedNode savedNode, Unit unit,
            List<Node.Connection> connections, string[] fields,
            NodeRunner nodeRunner)
        {
            // Field order: 0 target mode, 1 minimum air time, 2 and 3 speed bounds, 4 speed
            // source, 5 repeat mode, 6 poll interval, 7 upward only, 8 speed type. Only the exact
            // self string targets the unit itself.
            string targetMode = ActionX.Get(fields, 0, "Self (the unit with this ability)");
            float minimumAir = ActionX.Num(fields, 1, 0.05f);
            float minimum = ActionX.Num(fields, 2, 0f);
            float maximum = ActionX.Num(fields, 3, 0f);
            string source = ActionX.Get(fields, 4, ActionX.SpeedMainRig);
            string repeat = ActionX.Get(fields, 5, ActionX.LaunchRepeatFirst);
            float interval = ActionX.Num(fields, 6, 0.1f);
            bool upward = X.Bool(fields, 7, false);
            string speedType = ActionX.Get(fields, 8, ActionX.SpeedTotal);

            foreach (Unit target in targetMode == "Self (the unit with this ability)" ?
                X.Self(unit) : X.TargetUnits(connections, unit))
            {
                if (target == null) continue;
                LaunchedWatcher watcher =
                    target.gameObject.GetComponent<LaunchedWatcher>();
                if (watcher == null)
                    watcher = target.gameObject.AddComponent<LaunchedWatcher>();
                watcher.savedNode = savedNode;
                watcher.unit = target;
                watcher.nodeRunner = nodeRunner;
                // Negative inputs become 0, and a speed bound of 0 turns that bound off in Loop;
                // the interval is kept within 0.02 to 2 seconds.
                watcher.minAirTime = Mathf.Max(0f, minimumAir);
                watcher.minSpeed = Mathf.Max(0f, minimum);
                watcher.maxSpeed = Mathf.Max(0f, maximum);
                watcher.useMainRigSpeed = source == ActionX.SpeedMainRig;
                watcher.repeatMode = repeat;
                watcher.interval = Mathf.Clamp(interval, 0.02f, 2f);
                watcher.requireUpward = upward;
                watcher.useVerticalSpeed = speedType == ActionX.SpeedVertical;
                watcher.Arm();
            }
            yield return null;
        }

    }

    /// <summary>
    /// Attached to the launched unit while the node watches for takeoff.
    /// It fires the triggered connection.
    /// </summary>
    public class LaunchedWatcher : MonoBehaviour
    {
        public SavedNode savedNode;
        public Unit unit;
        public NodeRunner nodeRunner;
        public float minAirTime = 0.05f;
        /// <summary>
        /// Whether the previous poll saw the unit in the air; Loop uses it to detect when a launch
        /// starts.
        /// </summary>
        private bool _airborne;
        public float minSpeed;
        public float maxSpeed;
        public bool useMainRigSpeed = true;
        public string repeatMode;
        public float interval = 0.1f;
        public bool requireUpward;
        public bool useVerticalSpeed;
        private bool _armed;
        private bool _firedThisLaunch;
        private Coroutine _loop;

        public void Arm()
        {
            float unusedAirTime;
            // Seeds the state from the present, so a unit already in the air when armed is not a
            // new launch for "Every launch"; "First launch only" can still fire.
            _airborne = IsAirborne(out unusedAirTime);
            _firedThisLaunch = false;
            _armed = true;
            // Stops any earlier loop so that one watcher never polls twice.
            if (_loop != null) StopCoroutine(_loop);
            _loop = StartCoroutine(Loop());
        }

        private bool IsAirborne(out float airTime)
        {
            airTime = 0f;
            if (unit == null) return false;
            DataHandler data = unit.data;
            if (data == null) return false;
            airTime = data.sinceGrounded;
            // Example: with minAirTime 0.05, a unit 0.03 s after leaving the ground is not yet
            // airborne.
            return !data.isGrounded && data.sinceGrounded >= minAirTime;
        }

        private float Speed()
        {
            DataHandler data = unit != null ? unit.data : null;
            if (data == null) return 0f;
            Vector3 v = useMainRigSpeed && data.mainRig != null ?
                data.mainRig.velocity : data.currentVelocity;
            // Vertical mode uses the absolute y speed, so falling counts the same as rising.
            return useVerticalSpeed ? Mathf.Abs(v.y) : v.magnitude;
        }

        private IEnumerator Loop()
        {
            // The interval is read once, here, so a new value only takes effect when Arm restarts
            // the loop.
            WaitForSeconds wait =
                new WaitForSeconds(Mathf.Clamp(interval, 0.02f, 2f));
            while (true)
            {
                yield return wait;
                if (!_armed || unit == null || unit.data == null) yield break;

                float unusedAirTime;
                if (!IsAirborne(out unusedAirTime))
                {
                    // After touchdown, each repeat mode gets a fresh launch.
                    if (_airborne) _firedThisLaunch = false;
                    _airborne = false;
                    continue;
                }
                // True only on the first airborne poll after a grounded one.
                bool launchStarted = !_airborne;
                _airborne = true;
                float speed = Speed();
                // The filters run after _airborne is set, so in "Every launch" mode a flight whose
                // first airborne poll fails a filter does not fire later in that flight.
                if (minSpeed > 0f && speed < minSpeed) continue;
                if (maxSpeed > 0f && speed > maxSpeed) continue;
                if (requireUpward)
                {
                    Vector3 v = useMainRigSpeed && unit.data.mainRig != null ?
                        unit.data.mainRig.velocity : unit.data.currentVelocity;
                    if (v.y <= 0f) continue;
                }
                if (repeatMode == ActionX.LaunchRepeatFirst)
                {
                    if (!_firedThisLaunch)
                    {
                        _firedThisLaunch = true;
                        Fire();
                    }
                }
                else if (repeatMode == ActionX.LaunchRepeatEach)
                {
                    if (launchStarted && !_firedThisLaunch)
                    {
                        _firedThisLaunch = true;
                        Fire();
                    }
                }
                else Fire();
            }
        }

        private void Fire()
        {
            if (savedNode == null || nodeRunner == null) return;
            try
            {
                // Started on the NodeRunner so the triggered connection runs as that runner's
                // coroutine; exceptions thrown while starting it are logged.
                nodeRunner.StartCoroutine(Utility.TriggerConnection(savedNode, nodeRunner, 0));
            }
            catch (System.Exception e) { Debug.Log("(LaunchedWatcher) failed:\n" + e.ToString()); }
        }

        /// <summary>
        /// Clearing _armed makes a still-running loop exit on its next poll.
        /// </summary>
        void OnDestroy() { _armed = false; }
    }
}
