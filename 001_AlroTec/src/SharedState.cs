/*
 * A lease stack over a shared engine value, so several callers can each set the value and get back
 * the one underneath when they finish. Acquire records the original value as the baseline when no
 * lease is active, and the newest active lease's value is the one applied. Releasing that lease
 * applies the next lease's value, or the baseline once none remain. Each operation first runs
 * Check, which drops every lease when the target is invalid or someone else changed the value.
 * SharedState builds channels for time scale and master volume and clears both on scene change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlroTec;

internal sealed partial class StateChannel<T>
{
    readonly Func<T> _read;
    readonly Action<T> _write;
    readonly Func<bool> _valid;
    readonly Func<T, T, bool> _same;
    /// <summary>
    /// _baseline is the value seen before the first lease, and _written is what the target read
    /// back after our last write; _owned is true while the target still holds a value we put there.
    /// </summary>
    T _baseline;
    T _written;
    bool _owned;
    readonly List<Lease> _leases = new List<Lease>();

    /// <summary>
    /// A channel over one shared value. Without a validity check the target is always valid, and
    /// without a comparer values are compared with the type's default equality.
    /// </summary>
    internal StateChannel(Func<T> read, Action<T> write, Func<bool> valid = null, Func<T, T, bool> same = null)
    {
        _read = read;
        _write = write;
        _valid = valid ?? (() => true);
        _same = same ?? EqualityComparer<T>.Default.Equals;
    }

    Lease Top
    {
        get
        {
            // Scans from the end, so the most recently acquired lease that is still active wins;
            // with A(2) then B(0.5), the value applied is 0.5.
            for (int i = _leases.Count - 1; i >= 0; i--)
                if (_leases[i].Active)
                    return _leases[i];
            return null;
        }
    }

    bool Check()
    {
        if (!_valid())
        {
            Revoke();
            return false;
        }
        // A mismatch means something outside the channel wrote the value; every lease is revoked
        // and the count in SharedState.ExternalChanges rises, which does not happen when the
        // target is only invalid.
        if (_owned && !_same(_read(), _written))
        {
            Revoke();
            SharedState.ExternalChanges++;
            return false;
        }
        return true;
    }

    void Revoke()
    {
        foreach (var lease in _leases)
            lease.Active = false;
        _owned = false;
    }

    void Put(T value)
    {
        _write(value);
        // Reading back after writing stores any clamped result; writing -1 to TimeScale stores 0,
        // so the next Check does not see a change.
        _written = _read();
        _owned = true;
    }

    internal Lease Acquire(T value)
    {
        // Check runs first so leases made stale by an outside change are revoked before deciding
        // whether to capture a new baseline.
        Check();
        // The baseline is captured only when no lease is active, so a nested Acquire never takes
        // another lease's value as the original.
        if (Top == null && _valid())
            _baseline = _read();
        var lease = new Lease(this, value);
        _leases.Add(lease);
        if (_valid())
            Put(value);
        else
            lease.Active = false;
        return lease;
    }

    void Release(Lease lease, bool restore)
    {
        // These three values are taken before removal, because Top and Active change once the
        // lease is gone.
        bool wasTop = Top == lease;
        bool owned = Check();
        bool active = lease.Active;
        _leases.Remove(lease);
        lease.Active = false;
        if (!restore)
        {
            // Abandon leaves the current value on the target; ownership is dropped only when no
            // active lease remains.
            if (Top == null)
                _owned = false;
            return;
        }
        // The value is restored only if we still own it and this lease was the one applied. With A
        // then B, disposing A keeps B's value, and disposing B then puts A's.
        if (!owned || !wasTop || !active)
            return;
        var next = Top;
        Put(next == null ? _baseline : next.Value);
        if (next == null)
            _owned = false;
    }

    internal void Clear()
    {
        // The baseline is written back only if no one changed the value externally.
        if (Check() && _owned)
            Put(_baseline);
        Revoke();
        _leases.Clear();
    }

    internal sealed class Lease : IDisposable
    {
        StateChannel<T> _channel;
        internal T Value;

        /// <summary>
        /// Holds runs Check, so simply asking can revoke every lease.
        /// </summary>
        internal bool Holds => _channel != null && Active && _channel.Check();

        internal bool Active = true;

        internal Lease(StateChannel<T> channel, T value)
        {
            _channel = channel;
            Value = value;
        }

        internal bool Write(T value)
        {
            var channel = _channel;
            if (channel == null || !Active || !channel.Check())
                return false;
            Value = value;
            // A lease below the top only records its new value, which applies once the leases
            // above it are released.
            if (channel.Top == this)
                channel.Put(value);
            return true;
        }

        public void Dispose() { Finish(true); }
        internal void Abandon() { Finish(false); }

        void Finish(bool restore)
        {
            var channel = _channel;
            // _channel is cleared first, so a second Dispose or Abandon does nothing.
            _channel = null;
            if (channel != null)
                channel.Release(this, restore);
        }
    }
}

internal static class SharedState
{
    internal static readonly StateChannel<float> TimeScale;
    internal static readonly StateChannel<float> MasterVolume;
    internal static long ExternalChanges;

    static SharedState()
    {
        // Writes clamp time scale to at least 0 and volume to 0–1. The 0.00001 tolerance keeps
        // float rounding from counting as an outside change.
        TimeScale = new StateChannel<float>(
            () => Time.timeScale,
            value => Time.timeScale = Mathf.Max(0f, value),
            null,
            (a, b) => Mathf.Abs(a - b) < 0.00001f);
        MasterVolume = new StateChannel<float>(
            () => AudioListener.volume,
            value => AudioListener.volume = Mathf.Clamp01(value),
            null,
            (a, b) => Mathf.Abs(a - b) < 0.00001f);
        // Any scene change restores both baselines and drops all leases.
        SceneManager.activeSceneChanged += (a, b) =>
        {
            TimeScale.Clear();
            MasterVolume.Clear();
        };
    }
}
