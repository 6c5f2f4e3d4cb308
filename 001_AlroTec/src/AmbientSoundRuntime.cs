/*
 * Lowers the game's audio while an effect runs: the master listener volume is scaled through a
 * shared lease, and each AudioSource in the scene gets a volume factor and an optional low-pass
 * muffle, unless it is exempt through connected roots or sound names. Playback hooks call
 * ObservePlay, which records each source's owner, sound name and bank category path in weak tables
 * that Exempt reads later. Configure starts an attack/hold/release envelope that LateUpdate
 * advances through Tick, and ResetAll hands every changed source and the listener back to its
 * saved values. The file also holds a Harmony guard that skips another plugin's revive methods
 * when their phases component is missing, and a one-time registration of extra fields on the
 * attack node blueprint.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using IDK;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AlroTec
{
    /// <summary>
    /// Order 1500 runs this LateUpdate after components at the default order, so its volume writes
    /// come after theirs in the same frame phase.
    /// </summary>
    [DefaultExecutionOrder(1500)]
    public sealed class AmbientSoundRuntime : MonoBehaviour
    {
        /// <summary>
        /// Keyed weakly on the AudioSource, so entries vanish with the source; RememberPlay fills
        /// it and Exempt reads it.
        /// </summary>
        private static readonly ConditionalWeakTable<AudioSource, SoundOrigin> Origins = new();
        /// <summary>
        /// Caches the category path per effect, so the sound bank is scanned once per effect rather
        /// than on every play.
        /// </summary>
        private static readonly ConditionalWeakTable<SoundEffectInstance, SoundPath> Paths = new();
        /// <summary>
        /// Remembers a filter that Apply added, so a later SourceState for the same source reuses
        /// it instead of adding a second one.
        /// </summary>
        private static readonly ConditionalWeakTable<AudioSource, OwnedFilter> OwnedFilters = new();

        private sealed class SoundOrigin
        {
            /// <summary>
            /// A weak reference, so the record does not keep the owner alive.
            /// </summary>
            internal WeakReference Owner;
            internal string Name;
            internal string Path;
        }

        private sealed class SoundPath
        {
            internal string Value;
        }

        private sealed class OwnedFilter
        {
            internal AudioLowPassFilter Filter;
        }

        /// <summary>
        /// Holds the values a source had before this code touched it, so Restore can put them back.
        /// </summary>
        private sealed class SourceState
        {
            internal readonly AudioSource Source;
            internal readonly bool OriginalIgnore;
            /// <summary>
            /// _volume is the source's own unscaled volume and _lastVolume the value last written;
            /// comparing them in Apply reveals changes made by other code.
            /// </summary>
            private float _volume;
            private float _lastVolume;
            private bool _originalBypass;
            private bool _filterHeld;
            private bool _filterEnabled;
            private float _filterCutoff;
            private float _filterLast;
            private AudioLowPassFilter _filter;

            internal SourceState(AudioSource source)
            {
                Source = source;
                OriginalIgnore = source.ignoreListenerVolume;
                _volume = _lastVolume = source.volume;
            }

            internal void NewPlayback(float volume)
            {
                _volume = _lastVolume = volume;
            }

            internal void Apply(float volumeFactor, bool ignore, float muffle, float cutoff)
            {
                // Another writer changed the volume since the last write, so its value becomes the
                // new base. Base 0.8 with factor 0.5 writes 0.4; if the game then sets 1.0, the
                // next call writes 0.5.
                if (!Mathf.Approximately(Source.volume, _lastVolume)) _volume = Source.volume;
                _lastVolume = Mathf.Clamp01(_volume * volumeFactor);
                Source.volume = _lastVolume;
                Source.ignoreListenerVolume = ignore;
                // Zero muffle means no filtering, so any held filter goes back to its saved state.
                if (muffle <= 0) { RestoreFilter(); return; }
                // Filter state is captured once per hold and kept until RestoreFilter releases it.
                if (!_filterHeld || _filter == null)
                {
                    _filter = Source.GetComponent<AudioLowPassFilter>();
                    if (_filter == null)
                    {
                        var owned = OwnedFilters.GetOrCreateValue(Source);
                        if (owned.Filter == null)
                        {
                            owned.Filter = Source.gameObject.AddComponent<AudioLowPassFilter>();
                            // The new filter starts disabled, so its saved state reads as off and
                            // a restore leaves it off.
                            owned.Filter.enabled = false;
                        }
                        _filter = owned.Filter;
                    }
                    _filterEnabled = _filter.enabled;
                    _filterCutoff = _filterLast = _filter.cutoffFrequency;
                    _originalBypass = Source.bypassEffects;
                    _filterHeld = true;
                }
                else if (!Mathf.Approximately(_filter.cutoffFrequency, _filterLast))
                    _filterCutoff = _filter.cutoffFrequency;
                // A filter that was off counts as fully open at 22000 Hz.
                var baseCutoff = _filterEnabled ? _filterCutoff : 22000f;
                // Interpolates in log space. With base 22000, cutoff 1000 and muffle 0.5, this
                // gives exp((ln 22000 + ln 1000)/2), about 4690 Hz. Min keeps the target at or
                // below the base.
                _filterLast = Mathf.Exp(Mathf.Lerp(Mathf.Log(Mathf.Max(10f, baseCutoff)), Mathf.Log(Mathf.Min(baseCutoff, cutoff)), muffle));
                // Effects must not be bypassed, or the filter would not be heard.
                Source.bypassEffects = false;
                _filter.cutoffFrequency = _filterLast;
                _filter.enabled = true;
            }

            private void RestoreFilter()
            {
                if (!_filterHeld) return;
                if (_filter != null)
                {
                    // The cutoff is put back only if nobody changed it after the last write.
                    if (Mathf.Approximately(_filter.cutoffFrequency, _filterLast)) _filter.cutoffFrequency = _filterCutoff;
                    _filter.enabled = _filterEnabled;
                }
                if (Source != null) Source.bypassEffects = _originalBypass;
                _filterHeld = false;
            }

            internal void Restore()
            {
                if (Source == null) return;
                // The volume is restored only if it still holds the value written here; a newer
                // external value is left alone.
                if (Mathf.Approximately(Source.volume, _lastVolume)) Source.volume = _volume;
                Source.ignoreListenerVolume = OriginalIgnore;
                RestoreFilter();
            }
        }

        private static AmbientSoundRuntime _instance;
        /// <summary>
        /// Unscaled time before which tracking warnings are suppressed.
        /// </summary>
        private static float _nextWarning;

        internal static AmbientSoundRuntime Existing => _instance;

        public static AmbientSoundRuntime Ensure()
        {
            if (_instance != null) return _instance;
            // The host survives scene loads, and SceneChanged resets its state on each change.
            var host = new GameObject("AlroTec Everything silenter");
            UnityEngine.Object.DontDestroyOnLoad(host);
            _instance = host.AddComponent<AmbientSoundRuntime>();
            return _instance;
        }

        internal static void ObservePlay(AudioSource source, SoundPlayer player, SoundEffectInstance effect, Transform owner)
        {
            try { RememberPlay(source, player, effect, owner); }
            catch (Exception e)
            {
                // Limits warnings to one every five unscaled seconds.
                if (Time.unscaledTime >= _nextWarning)
                {
                    _nextWarning = Time.unscaledTime + 5f;
                    AmbientX.Warn("Everything silenter playback tracking failed: " + e.Message);
                }
            }
        }

        private static void RememberPlay(AudioSource source, SoundPlayer player, SoundEffectInstance effect, Transform owner)
        {
            if (source == null) return;
            var origin = Origins.GetOrCreateValue(source);
            // Unity's bool conversion treats a destroyed owner as missing.
            origin.Owner = owner ? new WeakReference(owner) : null;
            origin.Name = effect?.soundRef ?? "";
            // The first time an effect is seen, the bank categories are searched for it to build a
            // "category/name" path; the bare name is used if none holds it.
            if (effect != null && !Paths.TryGetValue(effect, out var path))
            {
                path = new SoundPath { Value = origin.Name };
                if (player != null && player.soundBank != null && player.soundBank.Categories != null)
                    foreach (var category in player.soundBank.Categories)
                    {
                        if (category == null || category.soundEffects == null) continue;
                        foreach (var candidate in category.soundEffects)
                            if (candidate == effect)
                            {
                                path.Value = category.categoryName + "/" + origin.Name;
                                break;
                            }
                    }
                Paths.Add(effect, path);
            }
            origin.Path = effect != null && Paths.TryGetValue(effect, out path) ? path.Value : origin.Name;
            // Origins are recorded even while inactive; volume is only applied while an effect is
            // running.
            if (_instance == null || !_instance._active) return;
            var state = _instance.Track(source);
            // A fresh play resets the base to the volume the playback just set, so it is not
            // compared against the previously written value.
            state.NewPlayback(source.volume);
            _instance.Apply(state);
        }

        private readonly Dictionary<AudioSource, SourceState> _sources = new();
        private readonly List<AudioSource> _dead = new();
        private readonly HashSet<Transform> _roots = new();
        private readonly List<string> _names = new();

        private SavedNode _objectInput, _unitInput;
        private Landfall.TABS.Unit _caster, _watched;
        private string _mode, _timeMode, _selectedSound;
        /// <summary>
        /// _stay keeps the hold phase going until Restore is called.
        /// </summary>
        private bool _active, _stay, _muffle, _children, _contains, _stopOnDeath, _hadCaster;
        /// <summary>
        /// _amount is the envelope strength from 0 to 1, and _from is the strength at which the
        /// release began.
        /// </summary>
        private float _amount, _from, _targetGain, _cutoff, _attack, _hold, _release;
        private float _phaseStart, _nextScan, _listenerOriginal;
        /// <summary>
        /// Lease on the shared master volume; when Write returns false, Tick resets everything.
        /// </summary>
        private StateChannel<float>.Lease _listenerLease;
        /// <summary>
        /// 0 idle, 1 attack, 2 hold, 3 release.
        /// </summary>
        private int _phase;

        private void OnEnable()
        {
            SceneManager.activeSceneChanged += SceneChanged;
        }

        private void OnDisable()
        {
            SceneManager.activeSceneChanged -= SceneChanged;
            ResetAll();
        }

        private void OnDestroy()
        {
            ResetAll();
            if (_instance == this) _instance = null;
        }

        private void SceneChanged(Scene before, Scene after)
        {
            ResetAll();
        }

        private float Now => EffectObjectX.Now(_timeMode);
        /// <summary>
        /// Amount 0 gives 1 and amount 1 gives _targetGain; target 0.2 at amount 0.5 gives 0.6.
        /// </summary>
        private float Gain => Mathf.Lerp(1f, _targetGain, _amount);

        internal void Configure(Landfall.TABS.Unit caster, SavedNode objectInput, SavedNode unitInput, float gain,
            bool muffle, float cutoff, float attack, float hold, float release, string timeMode, bool stay,
            string mode, bool children, string selected, string extra, bool contains, bool stopOnDeath)
        {
            // Resetting first hands the sources from a previous configuration back before new
            // settings are taken.
            ResetAll();
            _caster = caster;
            // The Caster connection's first unit is the one watched for the restore on death; the
            // node's own unit when nothing is connected.
            var watched = unitInput != null ? IDK.Utility.GetValuePoolSmart(unitInput, caster)?.GetValues<Landfall.TABS.Unit>() : null;
            _watched = watched != null && watched.Length > 0 ? watched[0] : caster;
            _hadCaster = _watched != null;
            _stopOnDeath = stopOnDeath;
            _objectInput = objectInput;
            _unitInput = unitInput;
            _mode = mode;
            _children = children;
            _contains = contains;
            _selectedSound = SilenterX.Normalize(selected);
            // The picker's placeholder entries count as no selection.
            if (_selectedSound == "Except sound (pick from list)" || _selectedSound == "(none - click to pick sound)") _selectedSound = "";
            foreach (var name in (extra ?? "").Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var value = SilenterX.Normalize(name);
                if (value.Length > 0) _names.Add(value);
            }
            _targetGain = gain;
            _muffle = muffle;
            _cutoff = cutoff;
            _attack = attack;
            _hold = hold;
            _release = release;
            _timeMode = timeMode;
            _stay = stay;
            _phase = 1;
            _from = 0f;
            // With no attack the effect is at full strength at once.
            _amount = attack <= 0 ? 1f : 0f;
            _phaseStart = Now;
            // The listener volume is saved before the lease is taken; it is the base for scaling
            // and for exempt compensation.
            _listenerOriginal = AudioListener.volume;
            _listenerLease = SharedState.MasterVolume.Acquire(_listenerOriginal);
            _active = true;
            RefreshRoots();
            // Discover and Tick run now, so the effect takes hold on this frame rather than the
            // next LateUpdate.
            Discover();
            Tick();
            AmbientX.Info("Everything silenter gain=" + gain + " muffle=" + muffle + " cutoffHz=" + cutoff
                + " exceptions=" + mode + " sourceRoots=" + _roots.Count + " selected=" + _selectedSound
                + " extraNames=" + _names.Count);
        }

        /// <summary>
        /// Starts the release from the current strength; zero seconds restores everything
        /// immediately.
        /// </summary>
        internal void Restore(float seconds)
        {
            if (!_active) return;
            _phase = 3;
            _from = _amount;
            _phaseStart = Now;
            _release = seconds;
            if (seconds <= 0) ResetAll();
        }

        private void LateUpdate()
        {
            if (!_active) return;
            // Fires when the watched unit is destroyed or flagged dead by either of its two dead
            // markers.
            if (_stopOnDeath && _hadCaster && (_watched == null || _watched.dead || _watched.data != null && _watched.data.Dead))
            {
                // Cleared so the death restore is triggered only once.
                _stopOnDeath = false;
                Restore(_release);
            }
            // Checked again because a zero-length release has already deactivated the effect.
            if (!_active) return;
            // Rescans roots and sources every 0.1 unscaled seconds.
            if (Time.unscaledTime >= _nextScan) { RefreshRoots(); Discover(); }
            Tick();
        }

        private void Tick()
        {
            var local = Mathf.Max(0f, Now - _phaseStart);
            if (_phase == 1)
            {
                _amount = _attack <= 0 ? 1f : Mathf.SmoothStep(0f, 1f, local / _attack);
                // The phase start is advanced by the attack length rather than set to Now, so time
                // past the end of the attack counts toward the hold.
                if (local >= _attack) { _phase = 2; _phaseStart += _attack; local = Mathf.Max(0f, Now - _phaseStart); }
            }
            if (_phase == 2 && !_stay && local >= _hold) { _phase = 3; _from = _amount; _phaseStart += _hold; local = Mathf.Max(0f, Now - _phaseStart); }
            if (_phase == 3)
            {
                if (_release <= 0 || local >= _release) { ResetAll(); return; }
                // Eases from _from down to zero over the release.
                _amount = _from * (1f - Mathf.SmoothStep(0f, 1f, local / _release));
            }
            if (_listenerLease == null || !_listenerLease.Write(_listenerOriginal * Gain)) { ResetAll(); return; }
            _dead.Clear();
            foreach (var item in _sources)
            {
                // A destroyed source compares equal to null; dead keys are gathered and removed
                // afterwards because the dictionary cannot change during enumeration.
                if (item.Key == null) { _dead.Add(item.Key); continue; }
                Apply(item.Value);
            }
            foreach (var dead in _dead) _sources.Remove(dead);
        }

        private void Discover()
        {
            _nextScan = Time.unscaledTime + 0.1f;
            // Track adds only unseen sources, so known sources keep the originals saved when they
            // were first found.
            foreach (var source in SafeSearch.FindObjectsOfType<AudioSource>()) if (source != null) Track(source);
        }

        private SourceState Track(AudioSource source)
        {
            if (!_sources.TryGetValue(source, out var state)) { state = new SourceState(source); _sources.Add(source, state); }
            return state;
        }

        private void RefreshRoots()
        {
            _roots.Clear();
            // Roots are only needed by the two modes that exempt connected sources.
            if (_mode != "Connected sources" && _mode != "Connected or selected") return;
            try
            {
                var values = _objectInput != null ? IDK.Utility.GetValuePoolSmart(_objectInput, _caster) : null;
                if (values != null)
                    foreach (var go in values.GetValues<GameObject>() ?? Array.Empty<GameObject>())
                        if (go != null) _roots.Add(go.transform);
                var units = _objectInput != null ? IDK.Utility.GetValuePoolSmart(_objectInput, _caster) : null;
                if (units != null)
                    foreach (var unit in units.GetValues<Landfall.TABS.Unit>() ?? Array.Empty<Landfall.TABS.Unit>())
                        if (unit != null) _roots.Add(unit.transform);
            }
            catch (Exception e) { AmbientX.Warn("Everything silenter source exceptions unavailable: " + e.Message); }
        }

        private bool MatchesRoot(Transform source)
        {
            if (source == null) return false;
            foreach (var root in _roots)
                if (root != null && (source == root || _children && source.IsChildOf(root))) return true;
            return false;
        }

        private bool Exempt(AudioSource source)
        {
            Origins.TryGetValue(source, out var origin);
            if (_mode == "Connected sources" || _mode == "Connected or selected")
            {
                // Either the owner recorded at play time or the source's own transform can place
                // the source under a root.
                var owner = origin != null && origin.Owner != null ? origin.Owner.Target as Transform : null;
                if (MatchesRoot(owner) || MatchesRoot(source.transform)) return true;
            }
            if (_mode != "Selected sounds" && _mode != "Connected or selected") return false;
            // The picked sound is compared with the full category path, ignoring case.
            if (_selectedSound.Length > 0 && origin != null && string.Equals(_selectedSound, SilenterX.Normalize(origin.Path), StringComparison.OrdinalIgnoreCase)) return true;
            var clip = source.clip ? source.clip.name : "";
            foreach (var name in _names)
                if (Match(name, clip) || origin != null && (Match(name, origin.Name) || Match(name, origin.Path))) return true;
            return false;
        }

        private bool Match(string name, string candidate)
        {
            if (string.IsNullOrEmpty(candidate)) return false;
            candidate = SilenterX.Normalize(candidate);
            return _contains ? candidate.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 : string.Equals(name, candidate, StringComparison.OrdinalIgnoreCase);
        }

        private void Apply(SourceState state)
        {
            var exempt = Exempt(state.Source);
            // The listener is scaled by Gain, so a normal source needs factor 1 and a source that
            // ignores the listener gets Gain directly. An exempt source is switched to ignore the
            // listener and compensated: listener 0.8 and volume 0.5 write 0.4, which is as loud as
            // before.
            var volumeFactor = exempt ? (state.OriginalIgnore ? 1f : _listenerOriginal) : (state.OriginalIgnore ? Gain : 1f);
            // Only non-exempt sources are muffled, with strength following the envelope.
            state.Apply(volumeFactor, exempt || state.OriginalIgnore, !exempt && _muffle ? _amount : 0f, _cutoff);
        }

        private void ResetAll()
        {
            // The lease is released before the sources are handed back.
            if (_listenerLease != null) { _listenerLease.Dispose(); _listenerLease = null; }
            foreach (var state in _sources.Values) state.Restore();
            _sources.Clear(); _dead.Clear(); _roots.Clear(); _names.Clear();
            _objectInput = null; _unitInput = null; _caster = null; _watched = null; _active = false; _amount = 0; _phase = 0;
        }
    }

    /// <summary>
    /// Installs Harmony prefixes that skip the Start and DoRevive methods of another plugin's
    /// revive component when its phases component is missing.
    /// </summary>
    internal static class AnimalKingdomReviveCompatibility
    {
        private const string PluginGuid = "teamgrad.animalkingdom";
        private static readonly Guid VerifiedModule = new Guid("b9154e35-51a5-4c57-bab9-0740ee9d8f78");
        private static FieldInfo _phases;

        internal static void Apply(Harmony harmony)
        {
            // A set _phases means the guard is already installed.
            if (harmony == null || _phases != null) return;
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(PluginGuid, out var info) || info == null || info.Instance == null)
                return;

            MethodInfo start = null, doRevive = null;
            var beforeStart = AccessTools.DeclaredMethod(typeof(AnimalKingdomReviveCompatibility), nameof(BeforeStart));
            var before = AccessTools.DeclaredMethod(typeof(AnimalKingdomReviveCompatibility), nameof(BeforeRevive));
            var startPatched = false;
            var doRevivePatched = false;
            try
            {
                var assembly = info.Instance.GetType().Assembly;
                // Only the exact build whose module version id matches the constant is patched.
                if (assembly.GetName().Name != "AnimalKingdom" || assembly.ManifestModule.ModuleVersionId != VerifiedModule)
                    return;
                var type = assembly.GetType("AnimalKingdom.PBRevive", false);
                if (type == null || !typeof(MonoBehaviour).IsAssignableFrom(type)) return;
                var field = AccessTools.DeclaredField(type, "plaguePhases");
                // The field must be an instance field whose type is a Component with the expected
                // full name.
                if (field == null || field.IsStatic || field.FieldType.FullName != "AnimalKingdom.PlaguePhases" || !typeof(Component).IsAssignableFrom(field.FieldType)) return;
                start = AccessTools.DeclaredMethod(type, "Start", Type.EmptyTypes);
                doRevive = AccessTools.DeclaredMethod(type, "DoRevive", Type.EmptyTypes);
                if (!IsInstanceVoid(start) || !IsInstanceVoid(doRevive)) return;
                _phases = field;
                // Each flag is set before its Patch call, so a Patch that throws partway is still
                // undone in the rollback.
                doRevivePatched = true;
                harmony.Patch(doRevive, prefix: new HarmonyMethod(before));
                startPatched = true;
                harmony.Patch(start, prefix: new HarmonyMethod(beforeStart));
            }
            catch (Exception e)
            {
                try
                {
                    if (startPatched) harmony.Unpatch(start, beforeStart);
                    if (doRevivePatched) harmony.Unpatch(doRevive, before);
                    // Cleared so that any prefix still installed lets the originals run and a
                    // later Apply can try again.
                    _phases = null;
                }
                catch (Exception rollback) { AlroTecPlugin.Log?.LogError("(Animal Kingdom) Compatibility rollback failed: " + rollback); }
                AlroTecPlugin.Log?.LogWarning("(Animal Kingdom) Revive compatibility could not be installed: " + e);
                return;
            }
            AlroTecPlugin.Log?.LogInfo("(Animal Kingdom) Missing PlaguePhases revive guard installed.");
        }

        private static bool IsInstanceVoid(MethodInfo method)
        {
            return method != null && !method.IsStatic && !method.ContainsGenericParameters && method.ReturnType == typeof(void);
        }

        /// <summary>
        /// A prefix returning false makes Harmony skip the original; Start runs only if the object
        /// carries a component of the field's type.
        /// </summary>
        private static bool BeforeStart(Component __instance)
        {
            return _phases == null || (__instance != null && __instance.GetComponent(_phases.FieldType) != null);
        }

        private static bool BeforeRevive(Component __instance)
        {
            // DoRevive runs only if the instance's phases field is set.
            return _phases == null || (__instance != null && (Component)_phases.GetValue(__instance) != null);
        }
    }

    /// <summary>
    /// Adds direction offset, spread and aim fields to the enhanced blueprint of the attack node,
    /// once per session.
    /// </summary>
    public static class AttackDirReg
    {
        public static bool Registered;

        public static void TryRegister()
        {
            if (Registered) return;
            try
            {
                var db = IDK.Main.nodeDatabase;
                // The database is not ready yet; Registered stays false so a later call retries.
                if (db == null || db.Count == 0) return;
                if (!db.ContainsKey("MAKEUNITATTACK")) return;
                var bp = NodeVersions.Enhanced("MAKEUNITATTACK");
                if (bp == null) return;
                if (bp.fields == null) bp.fields = new List<NodeBlueprint.Field>();
                for (var i = 0; i < bp.fields.Count; i++)
                {
                    // The fields are already present, so nothing is added again.
                    if (bp.fields[i].name == "Direction offset (deg)") { Registered = true; return; }
                }
                bp.fields.Add(AlroTecPlugin.Num("Direction offset (deg)", 0f));
                bp.fields.Add(AlroTecPlugin.Num("Random spread (deg)", 0f));
                bp.fields.Add(AlroTecPlugin.Drop("Aim at", AimX.Modes));
                Registered = true;
                if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogInfo(
                    "(AttackDir) Make unit attack 已加「Direction offset / Random spread」： 正=左 负=右 0=刺击。");
            }
            catch (Exception e)
            {
                // A failure leaves Registered false, so the next call tries again.
                if (AlroTecPlugin.Log != null) AlroTecPlugin.Log.LogWarning("(AttackDir) 注册失败: " + e.Message);
            }
        }
    }
}
