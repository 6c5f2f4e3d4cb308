/*
 * Drives the post-processing side of the effect lab. It finds the scene's post-process profile,
 * exposes its effect settings, and applies effect and bloom changes as a preview that can be
 * undone. Bloom changes go through BloomRuntime, whose Revision counter tells whether a snapshot
 * taken here still matches the latest change. Other effects have their enabled flag changed
 * through StateChannel leases, one kept per effect. ReleasePreview undoes both kinds of change and
 * clears every cached reference, so the next Refresh searches for the profile again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Vignette = UnityEngine.Rendering.PostProcessing.Vignette;
using MotionBlur = UnityEngine.Rendering.PostProcessing.MotionBlur;
using DepthOfField = UnityEngine.Rendering.PostProcessing.DepthOfField;
using AmbientOcclusion = UnityEngine.Rendering.PostProcessing.AmbientOcclusion;
using ColorGrading = UnityEngine.Rendering.PostProcessing.ColorGrading;

namespace AlroTec
{
    internal class LabPostFx
    {
        PostProcessVolume _vol;
        PostProcessProfile _prof;
        float _nextFind;
        /// <summary>
        /// Holds the bloom snapshot taken before the first preview change; _bloomRevision holds the
        /// revision seen after this class's last bloom change.
        /// </summary>
        BloomRuntime.PreviewState _bloomBefore;
        int _bloomRevision;
        internal bool HasPreview { get { return _bloomBefore != null || _changed.Count > 0; } }
        internal void BeforeBloomChange()
        {
            BloomRuntime bloom = BloomRuntime.Ensure();
            // A new snapshot is taken on the first change, or when the revision no longer matches
            // because bloom was changed elsewhere. Back-to-back changes from here keep the first
            // snapshot.
            if (_bloomBefore == null || _bloomRevision != bloom.Revision)
                _bloomBefore = bloom.CapturePreview();
            _bloomRevision = bloom.Revision;
        }

        internal void RestoreBloomDefault()
        {
            // Takes a snapshot first so ReadPixels-style undo is possible: ReleasePreview can
            // later reverse the restore itself. The revision is recorded after the restore.
            BeforeBloomChange();
            BloomRuntime bloom = BloomRuntime.Ensure();
            bloom.Restore();
            _bloomRevision = bloom.Revision;
        }

        internal void TogglePreview(PostProcessEffectSettings effect)
        {
            StateChannel<EffectEnabled>.Lease channel;
            // The requested state is the opposite of the current enabled value, with the override
            // forced on so the volume applies it.
            EffectEnabled requested = new EffectEnabled
            {
                Value = !effect.enabled.value,
                Override = true
            };

            // An existing lease that still holds is rewritten in place. A lease that no longer
            // holds is disposed and replaced by a new channel.
            if (_changed.TryGetValue(effect, out channel) && channel.Holds)
            {
                channel.Write(requested);
                return;
            }
            if (channel != null) channel.Dispose();

            // The first delegate reads the effect's enabled value and override flag, the second
            // writes both back, and the third reports whether the effect still exists.
            _changed[effect] = new StateChannel<EffectEnabled>(
                () => new EffectEnabled
                {
                    Value = effect.enabled.value,
                    Override = effect.enabled.overrideState
                },
                value =>
                {
                    effect.enabled.value = value.Value;
                    effect.enabled.overrideState = value.Override;
                },
                () => effect != null,
                null).Acquire(requested);
        }

        internal void ReleasePreview()
        {
            BloomRuntime bloom = BloomRuntime.Existing;
            // Bloom is restored only if its revision still equals the one recorded after this
            // class's last change. If bloom was changed elsewhere since then, that newer state is
            // kept.
            if (bloom != null && _bloomBefore != null && _bloomRevision == bloom.Revision)
                bloom.RestorePreview(_bloomBefore);
            _bloomBefore = null;
            foreach (StateChannel<EffectEnabled>.Lease channel in _changed.Values)
                channel.Dispose();
            _changed.Clear();
            _vol = null;
            _prof = null;
            // Resetting the timer lets the next Refresh search at once.
            _nextFind = 0;
            Bloom = null;
            Vig = null;
            Blur = null;
            Dof = null;
            Ao = null;
            Grading = null;
            Expo = null;
        }
        readonly Dictionary<PostProcessEffectSettings, StateChannel<EffectEnabled>.Lease>
            _changed = new Dictionary<PostProcessEffectSettings, StateChannel<EffectEnabled>.Lease>();
        struct EffectEnabled
        {
            internal bool Value;
            internal bool Override;
        }

        public Bloom Bloom;
        public Vignette Vig;
        public MotionBlur Blur;
        public DepthOfField Dof;
        public AmbientOcclusion Ao;
        public ColorGrading Grading;
        public AutoExposure Expo;

        public bool Found { get { return _prof != null || Bloom != null; } }
        public void Refresh()
        {
            // Bloom always comes from BloomRuntime, even when no profile is found, so Found can be
            // true without a profile.
            Bloom = BloomRuntime.Ensure().Settings;
            if (_prof != null) return;
            // The search runs at most once per second and uses unscaled time, so it keeps going
            // while Time.timeScale is 0.
            if (Time.unscaledTime < _nextFind) return;
            _nextFind = Time.unscaledTime + 1f;
            try
            {
                _vol = null;
                // Takes the first volume that has no RuntimePostFxVolume component.
                foreach (var v in SafeSearch.FindObjectsOfType<PostProcessVolume>())
                    if (v != null && v.GetComponent<RuntimePostFxVolume>() == null) { _vol = v; break; }
                if (_vol == null) return;
                _prof = _vol.profile;
                // A volume without a profile leaves _prof null, so the search repeats after the
                // next interval.
                if (_prof == null) return;
                // Each TryGetSettings call leaves its field null when the profile has no such
                // effect.
                _prof.TryGetSettings(out Vig);
                _prof.TryGetSettings(out Blur);
                _prof.TryGetSettings(out Dof);
                _prof.TryGetSettings(out Ao);
                _prof.TryGetSettings(out Grading);
                _prof.TryGetSettings(out Expo);
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogInfo("(Lab) 找到后处理 profile："
                        + "Bloom=" + (Bloom != null) + " Vignette=" + (Vig != null) + " MotionBlur=" + (Blur != null)
                        + " DoF=" + (Dof != null) + " AO=" + (Ao != null) + " Grading=" + (Grading != null)
                        + " AutoExposure=" + (Expo != null));
            }
            catch (Exception e)
            {
                if (AlroTecPlugin.Log != null)
                    AlroTecPlugin.Log.LogWarning("(Lab) 找后处理失败: " + e.Message);
            }
        }

        public void SetBloomOn(bool on)
        {
            BeforeBloomChange();
            BloomRuntime bloom = BloomRuntime.Ensure();
            // The current intensity, threshold and soft knee are passed back in unchanged along
            // with the on/off choice.
            bloom.Configure(on ? "Enable" : "Disable",
                bloom.Settings.intensity.value, bloom.Settings.threshold.value,
                bloom.Settings.softKnee.value, 0f, "Keep current override");
            _bloomRevision = bloom.Revision;
        }
        public bool BloomOn { get { return BloomRuntime.Ensure().IsOn; } }

        public void SetEnabled<T>(bool on) where T : PostProcessEffectSettings
        {
            try
            {
                T e;
                if (_prof != null && _prof.TryGetSettings(out e) && e != null)
                {
                    // The override flag must be set for the volume to apply the value. The method
                    // does nothing when no profile was found, and any exception is ignored.
                    e.enabled.overrideState = true;
                    e.enabled.value = on;
                }
            }
            catch { }
        }

        public bool GetEnabled<T>(bool fallback) where T : PostProcessEffectSettings
        {
            try
            {
                T e;
                // Returns the profile's value, or the caller's fallback when there is no profile
                // or setting, or when the lookup throws.
                if (_prof != null && _prof.TryGetSettings(out e) && e != null) return e.enabled.value;
            }
            catch { }
            return fallback;
        }
    }
}
