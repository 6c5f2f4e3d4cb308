/*
 * Keeps one persistent Unity object that takes raised parry events, queues a delivery for each
 * subscription that matches, and runs each delivery as a coroutine that fires the subscribing
 * node's outgoing connection. Raise filters and enqueues, LateUpdate starts queued deliveries
 * under per-frame and concurrency caps, and Deliver fills a fresh value pool with units, an object
 * and a result variable before running the connection inside a flow context. Weak tables tie each
 * delivery pool to its event and to per-node output pools, which lets CurrentEvent and OutputPool
 * find the event behind the flow now running. A scene change, disable or destroy stops running
 * coroutines and drops all subscriptions and queued deliveries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using IDK;
using IDK.NodeScripts;
using IDK.Node_Related_Scripts;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace AlroTec
{
    public sealed class ParryRuntime : MonoBehaviour
    {
        /// <summary>
        /// Set by Ensure and cleared in OnDestroy only while it still points at the component being
        /// destroyed.
        /// </summary>
        private static ParryRuntime _instance;
        /// <summary>
        /// Shared counter for NextId; the pre-increment makes the first id 1.
        /// </summary>
        private static long _nextId;
        private readonly List<ParrySubscription> _subscriptions = new List<ParrySubscription>();
        /// <summary>
        /// Deliveries waiting for LateUpdate; Raise adds nothing more once it holds 2048.
        /// </summary>
        private readonly Queue<Delivery> _pending = new Queue<Delivery>();
        /// <summary>
        /// Weak keys let an entry go away once its pool is no longer referenced elsewhere.
        /// </summary>
        private static readonly ConditionalWeakTable<ValuePool, ParryEvent> EventPools = new ConditionalWeakTable<ValuePool, ParryEvent>();
        /// <summary>
        /// Maps each delivery pool to the output pools that OutputPool made for nodes running
        /// inside that flow.
        /// </summary>
        private static readonly ConditionalWeakTable<ValuePool, Dictionary<SavedNode, ValuePool>> OutputPools = new ConditionalWeakTable<ValuePool, Dictionary<SavedNode, ValuePool>>();
        /// <summary>
        /// Count of Deliver coroutines started and not yet finished; LateUpdate starts no new ones
        /// while it is 64 or more.
        /// </summary>
        private int _flows;
        /// <summary>
        /// Unscaled time of the next sweep for dead subscriptions, done at most once per second.
        /// </summary>
        private float _nextCleanup;
        /// <summary>
        /// Unscaled time before which the queue-full warning is not repeated.
        /// </summary>
        private float _nextWarning;

        internal static long NextId()
        {
            return ++_nextId;
        }

        internal static ParryEvent CurrentEvent
        {
            get
            {
                var flow = MarkEventFlow.Current;
                ParryEvent value;
                // Yields null when no flow is running or when the flow's pool was not registered
                // by Deliver.
                return flow != null && EventPools.TryGetValue(flow.Values, out value) ? value : null;
            }
        }

        internal static ParryRuntime Ensure()
        {
            if (_instance != null) return _instance;
            var host = new GameObject("AlroTec Parry events");
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<ParryRuntime>();
            return _instance;
        }

        internal static ValuePool OutputPool(SavedNode node, Unit caster)
        {
            // Nested events get isolated output pools so an inner condition cannot replace
            // the object/input values that the enclosing flow is about to read.
            var flow = MarkEventFlow.Current;
            // Uses the node's own pool when there is no flow, the flow belongs to another caster,
            // or the flow did not start from a parry event.
            if (flow == null || flow.Caster != caster || CurrentEvent == null)
            {
                return node.GetValuePool(caster);
            }
            var pools = OutputPools.GetOrCreateValue(flow.Values);
            ValuePool pool;
            if (!pools.TryGetValue(node, out pool))
            {
                pool = new ValuePool();
                pools.Add(node, pool);
            }
            return pool;
        }

        internal void Subscribe(ParrySubscription subscription)
        {
            // Keeps one subscription per node and caster pair, so subscribing again replaces the
            // earlier one.
            _subscriptions.RemoveAll(s => s.Node == subscription.Node && s.Caster == subscription.Caster);
            _subscriptions.Add(subscription);
        }

        internal static void Raise(ParryEvent evt)
        {
            if (evt == null) return;
            var runtime = Ensure();
            foreach (var subscription in runtime._subscriptions)
            {
                bool match;
                // A Matches call that throws is logged and skipped so the remaining subscriptions
                // still get the event.
                try { match = subscription.Matches(evt); }
                catch (Exception error) { ParryCombat.Error(error); continue; }
                if (!match) continue;
                // At 2048 queued items the rest of this event's matches are dropped, with a
                // warning at most every 2 seconds.
                if (runtime._pending.Count >= 2048)
                {
                    if (Time.unscaledTime >= runtime._nextWarning)
                    {
                        runtime._nextWarning = Time.unscaledTime + 2f;
                        ParryX.Warn("Parry event queue full; shorten event branches. Physical parries still resolve.");
                    }
                    break;
                }
                runtime._pending.Enqueue(new Delivery { Subscription = subscription, Event = evt });
            }
        }

        private void OnEnable() { SceneManager.activeSceneChanged += SceneChanged; }
        private void OnDisable() { SceneManager.activeSceneChanged -= SceneChanged; Clear(); }
        private void OnDestroy() { Clear(); if (_instance == this) _instance = null; }
        private void SceneChanged(Scene before, Scene after) { Clear(); }

        private void Clear()
        {
            StopAllCoroutines();
            _subscriptions.Clear();
            _pending.Clear();
            _flows = 0;
        }

        private void LateUpdate()
        {
            if (Time.unscaledTime >= _nextCleanup)
            {
                _nextCleanup = Time.unscaledTime + 1f;
                _subscriptions.RemoveAll(s => !s.Alive);
            }
            // Starts at most 32 per frame and only while fewer than 64 flows run; with 60 running
            // and 100 queued, only 4 start.
            for (int count = 0; count < 32 && _flows < 64 && _pending.Count > 0; count++)
            {
                var item = _pending.Dequeue();
                // A dead subscription is discarded here but still uses one of the frame's 32
                // slots.
                if (!item.Subscription.Alive) continue;
                _flows++;
                StartCoroutine(Deliver(item));
            }
        }

        private IEnumerator Deliver(Delivery item)
        {
            try
            {
                var sub = item.Subscription;
                var evt = item.Event;
                if (!sub.Alive) yield break;
                var pool = new ValuePool();
                // With "Both", the attacker goes in first and the defender is skipped when it is
                // the same unit.
                if (sub.UnitOutput == "Attacker" || sub.UnitOutput == "Both")
                    if (evt.Attacker != null) pool.AddValue(evt.Attacker);
                if (sub.UnitOutput == "Defender" || sub.UnitOutput == "Both")
                    if (evt.Defender != null && !(sub.UnitOutput == "Both" && evt.Defender == evt.Attacker)) pool.AddValue(evt.Defender);

                // The object output defaults to the attack object unless ObjectOutput names the
                // defender, the attacker or the contact point.
                var output = evt.Attack;
                if (sub.ObjectOutput == "Defender") output = evt.Defender != null ? evt.Defender.gameObject : null;
                else if (sub.ObjectOutput == "Attacker") output = evt.Attacker != null ? evt.Attacker.gameObject : null;
                else if (sub.ObjectOutput == "Contact point")
                {
                    // The contact object is made once per event and shared by all its
                    // subscriptions, facing the hit normal or Vector3.forward when the normal is
                    // near zero.
                    if (evt.PointObject == null)
                    {
                        evt.PointObject = new GameObject("AlroTec Parry contact");
                        evt.PointObject.transform.position = evt.Point;
                        var normal = evt.Normal.sqrMagnitude > 0.000001f ? evt.Normal : Vector3.forward;
                        evt.PointObject.transform.rotation = Quaternion.LookRotation(normal);
                        evt.PointObject.AddComponent<ParryContactPoint>();
                    }
                    var component = evt.PointObject.GetComponent<ParryContactPoint>();
                    // Expiry only grows, so the longest PointLife among the subscriptions using
                    // this contact object decides it.
                    component.Expires = Mathf.Max(component.Expires, Time.unscaledTime + sub.PointLife);
                    output = evt.PointObject;
                }
                if (output != null) pool.AddValue(output);
                // The result variable reads 1 for a perfect success, 0 for a plain success and -1
                // for a failure.
                pool.AddValue(new Variable { value = evt.Success ? (evt.Perfect ? 1f : 0f) : -1f });
                // Registering the pool lets CurrentEvent resolve this event for code running in
                // the flow.
                EventPools.Add(pool, evt);
                sub.Node.valuePools[sub.Caster] = pool;
                var flow = new MarkFlowContext { Source = sub.Node, Caster = sub.Caster, Runner = sub.Runner, Values = pool, StartedAt = Time.time };
                if (sub.Debug) ParryX.Info("Event=" + evt.Id + " success=" + evt.Success + " perfect=" + evt.Perfect + " reason=" + evt.Reason
                    + " defender=" + (evt.Defender != null ? evt.Defender.name : "none") + " attacker=" + (evt.Attacker != null ? evt.Attacker.name : "none"));
                // The coroutine waits until the connection's flow completes, with this context set
                // as the current flow.
                yield return MarkEventFlow.Wrap(Utility.TriggerConnection(sub.Node, sub.Runner, 0), flow);
            }
            finally
            {
                // Runs however the delivery ends, including the early exit for a dead subscription
                // and exceptions.
                _flows--;
            }
        }

        private sealed class Delivery
        {
            internal ParrySubscription Subscription;
            internal ParryEvent Event;
        }
    }
}
