/*
 * Hooks the game's sound playback so a thread-static request can trim a clip to a start/end window
 * and force a source to play non-spatially, and adds duration labels and a live duration summary
 * to the sound-picking node editor. Two transpilers redirect AudioSource property accesses inside
 * SoundPlayer to static replacements. AssignClip builds trimmed copies through a shared cache kept
 * under an entry and byte budget, then hands each copy to a lease component on the playing source.
 * The lease gives the copy back once the source stops or is destroyed. SoundEditMetadata indexes
 * the current sound bank by category and ref, and feeds the picker labels and the node's read-only
 * duration fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection.Emit;
using HarmonyLib;
using IDK;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace AlroTec
{
    /// <summary>
    /// Rewrites SoundPlayer.Play so its clip assignment, spatialBlend assignment and spatialBlend
    /// read go through the sound edit helpers.
    /// </summary>
    [HarmonyPatch(typeof(SoundPlayer), "Play")]
    public static class SoundEditClipPatch
    {
        /// <summary>
        /// Each matched instance call is swapped for a static call on the same operand, which works
        /// because the static replacements take the AudioSource as their first parameter, matching
        /// the instance already on the stack.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var setter = AccessTools.PropertySetter(typeof(AudioSource), "clip");
            var replacement = AccessTools.Method(typeof(SoundEditAudio), nameof(SoundEditAudio.AssignClip));
            var spatialSetter = AccessTools.PropertySetter(typeof(AudioSource), "spatialBlend");
            var spatialReplacement = AccessTools.Method(typeof(SoundEditAudio), nameof(SoundEditAudio.AssignSpatialBlend));
            var spatialGetter = AccessTools.PropertyGetter(typeof(AudioSource), "spatialBlend");
            var timingReplacement = AccessTools.Method(typeof(SoundEditGlobalTime), nameof(SoundEditGlobalTime.TimingBlend));
            if (setter == null || replacement == null || spatialSetter == null ||
                spatialReplacement == null || spatialGetter == null || timingReplacement == null)
                throw new MissingMethodException("Sound edit AudioSource playback setters are unavailable");
            int count = 0, spatialCount = 0, timingCount = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(setter))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    count++;
                }
                else if (instruction.Calls(spatialSetter))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = spatialReplacement;
                    spatialCount++;
                }
                else if (instruction.Calls(spatialGetter))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = timingReplacement;
                    timingCount++;
                }
                yield return instruction;
            }
            // Any count other than exactly one per target makes Harmony fail the patch rather than
            // apply a partial rewrite.
            if (count != 1 || spatialCount != 1 || timingCount != 1)
                throw new InvalidOperationException("Sound edit expected one clip setter, spatial setter and timing read, found " + count + "/" + spatialCount + "/" + timingCount);
            // Iterator code after the loop runs only once Harmony has enumerated every
            // instruction, so the flag is set only after a full, validated rewrite.
            SoundEditAudio.ClipHookReady = true;
        }
    }

    /// <summary>
    /// Redirects the single spatialBlend read in the per-frame position and pitch update to
    /// TimingBlend, so global sources get the same timing treatment as in Play.
    /// </summary>
    [HarmonyPatch(typeof(SoundPlayer), "UpdateAudioPlayerPositionAndPitch")]
    public static class SoundEditTimeScalePatch
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var getter = AccessTools.PropertyGetter(typeof(AudioSource), "spatialBlend");
            var replacement = AccessTools.Method(typeof(SoundEditGlobalTime), nameof(SoundEditGlobalTime.TimingBlend));
            if (getter == null || replacement == null)
                throw new MissingMethodException("SoundPlayer time-scale blend hook is unavailable");
            int count = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(getter))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    count++;
                }
                yield return instruction;
            }
            if (count != 1)
                throw new InvalidOperationException("SoundPlayer timing expected one spatialBlend read, found " + count);
        }
    }

    /// <summary>
    /// Holds the per-play request, the trimmed-clip cache and its bookkeeping. Cache entries are
    /// counted by users: a lease holds one use per playing source, and only unused entries can be
    /// evicted.
    /// </summary>
    internal static class SoundEditAudio
    {
        /// <summary>
        /// Read on the calling thread by the patched Play; when null, clips and spatial blend pass
        /// through unchanged.
        /// </summary>
        [ThreadStatic] internal static SoundEditRequest Current;
        internal static bool ClipHookReady;
        /// <summary>
        /// Eviction starts once cached sample data exceeds 64 MiB or the cache holds more than 64
        /// entries, whichever comes first.
        /// </summary>
        const long CacheBudget = 64L * 1024 * 1024;
        const int CacheEntries = 64;
        /// <summary>
        /// Total bytes of cached sample data, and a counter that only grows and stamps LastUse for
        /// least-recently-used ordering.
        /// </summary>
        static long _bytes, _clock;
        static readonly Dictionary<string, Entry> Cache = new Dictionary<string, Entry>();
        static AudioClip _silent;

        /// <summary>
        /// Global requests force a 2D blend of 0 and set the timing marker, while other requests
        /// keep the game's value and clear any existing marker.
        /// </summary>
        internal static void AssignSpatialBlend(AudioSource source, float original)
        {
            if (source == null) return;
            bool global = Current != null && Current.Global;
            source.spatialBlend = global ? 0f : original;
            SoundEditGlobalTime.Configure(source, global);
        }

        /// <summary>
        /// Key is the cache key, Bytes the estimated float sample size, and Users the number of
        /// leases currently playing Clip.
        /// </summary>
        internal sealed class Entry
        {
            internal string Key;
            internal AudioClip Original, Clip;
            internal long Bytes, LastUse;
            internal int Users;
        }

        /// <summary>
        /// Works out the sample window from the request and swaps in a cached trimmed copy, a
        /// silent clip, or the original.
        /// </summary>
        internal static void AssignClip(AudioSource source, AudioClip original)
        {
            if (source == null) return;
            var lease = source.GetComponent<SoundEditClipLease>();
            Entry acquired = null;
            var clip = original;
            var request = Current;
            // Start and End both at zero means no trim, so the original clip plays untouched.
            if (request != null && original != null &&
                (request.Start > 0f || request.End > 0f))
            {
                try
                {
                    int samples = original.samples, rate = original.frequency;
                    // Seconds become sample frames, rounded and clamped to the clip: Start 0.5 at
                    // 44100 Hz gives frame 22050. End 0 or below means the clip end.
                    int from = (int)Math.Min(samples, Math.Max(0d, Math.Round(request.Start * rate)));
                    int to = request.End <= 0f ? samples : (int)Math.Min(samples, Math.Max(0d, Math.Round(request.End * rate)));
                    // An empty window, such as End 1.0 with Start 2.0, plays the one-sample silent
                    // clip instead of the full sound.
                    if (to <= from || rate <= 0 || samples <= 0)
                    {
                        SoundEditX.Warn("Trim is empty or outside the source duration. No sound played: " + request.SoundRef);
                        clip = Silent();
                    }
                    else if (from != 0 || to != samples)
                    {
                        acquired = Acquire(original, from, to);
                        clip = acquired.Clip;
                    }
                }
                catch (Exception ex)
                {
                    SoundEditX.Warn("Cannot read audio samples for trim. No sound played: " + request.SoundRef + ": " + ex.Message);
                    clip = Silent();
                }
            }

            try
            {
                // The source's previous trimmed copy is given back before the new clip is
                // assigned, so the old entry's user count drops first.
                if (lease != null) lease.Release();
                source.clip = clip;
                if (acquired != null)
                {
                    if (lease == null) lease = source.gameObject.AddComponent<SoundEditClipLease>();
                    lease.Hold(source, acquired);
                    // Clearing the local hands ownership to the lease, so the finally block does
                    // not release the same use a second time.
                    acquired = null;
                }
            }
            finally
            {
                // Reached only if assignment or lease setup threw, and gives back the use Acquire
                // took.
                if (acquired != null) Release(acquired);
            }
        }

        /// <summary>
        /// Built lazily and shared by every empty or failed trim; it holds a single sample at 44100
        /// Hz.
        /// </summary>
        static AudioClip Silent()
        {
            if (_silent == null)
                _silent = AudioClip.Create("TORLELINSoundEdit empty", 1, 1, 44100, false);
            return _silent;
        }

        /// <summary>
        /// Returns a cache entry holding a copy of frames [start, end) with one user already
        /// counted.
        /// </summary>
        static Entry Acquire(AudioClip original, int start, int end)
        {
            string key = original.GetInstanceID() + ":" + start + ":" + end;
            Entry hit;
            // A hit must still point at the same clip object and a live copy, because instance IDs
            // alone could match a stale entry.
            if (Cache.TryGetValue(key, out hit) && hit.Original == original && hit.Clip != null)
            {
                hit.Users++;
                hit.LastUse = ++_clock;
                return hit;
            }
            // A stale entry under this key is removed before a new copy is added under the same
            // key.
            if (hit != null) Evict(hit);
            if (original.loadState != AudioDataLoadState.Loaded && !original.LoadAudioData())
                throw new InvalidOperationException("Audio data is not loaded.");
            AudioClip clip = null;
            try
            {
                int length = end - start, channels = original.channels;
                if (channels <= 0) throw new InvalidOperationException("Invalid channel count.");
                clip = AudioClip.Create(original.name + " [trim " + start + "-" + end + "]", length, channels, original.frequency, false);
                if (clip == null) throw new InvalidOperationException("Cannot create trimmed audio.");
                // Copies in 8192-frame chunks, and the buffer holds frames times channels floats.
                // For 20000 stereo frames the chunks are 8192, 8192 and 3616, and the last one
                // gets a 7232-float buffer.
                var buffer = new float[Math.Min(8192, length) * channels];
                for (int done = 0; done < length; done += 8192)
                {
                    int count = Math.Min(8192, length - done);
                    if (count != 8192) buffer = new float[count * channels];
                    if (!original.GetData(buffer, start + done) || !clip.SetData(buffer, done))
                        throw new InvalidOperationException("Audio samples are unavailable (streaming or compressed clip).");
                }
                // The size estimate counts 4 bytes per float sample: 20000 stereo frames count as
                // 160000 bytes.
                hit = new Entry{Key = key, Original = original, Clip = clip, Bytes = (long)length * channels * 4L, LastUse = ++_clock, Users = 1};
                // The new entry already has one user, so the trim that follows cannot evict it.
                Cache.Add(key, hit); _bytes += hit.Bytes; TrimCache();
                return hit;
            }
            catch
            {
                if (clip != null) UnityEngine.Object.Destroy(clip);
                throw;
            }
        }

        internal static void Release(Entry entry)
        {
            if (entry == null) return;
            // The count is clamped at zero; the entry stays cached for reuse until budget pressure
            // evicts it.
            entry.Users = Math.Max(0, entry.Users - 1);
            entry.LastUse = ++_clock;
            TrimCache();
        }

        /// <summary>
        /// Evicts the least recently used unused entry until both limits hold. It stops early when
        /// every remaining entry is in use, which can leave the cache over budget.
        /// </summary>
        static void TrimCache()
        {
            while (_bytes > CacheBudget || Cache.Count > CacheEntries)
            {
                Entry victim = null;
                foreach (var item in Cache.Values)
                    if (item.Users == 0 && (victim == null || item.LastUse < victim.LastUse)) victim = item;
                if (victim == null) break;
                Evict(victim);
            }
        }

        /// <summary>
        /// Drops the entry from the cache. Its clip is destroyed only when nobody plays it; a clip
        /// still in use is left to its users.
        /// </summary>
        static void Evict(Entry entry)
        {
            // The bytes are dropped from the total even when the clip survives for its current
            // users.
            Cache.Remove(entry.Key); _bytes -= entry.Bytes;
            if (entry.Users == 0 && entry.Clip != null)
            {
                SoundVolumeFixPatch.ForgetClonesFor(entry.Clip);
                UnityEngine.Object.Destroy(entry.Clip);
            }
        }
    }

    /// <summary>
    /// Marker component that records whether a source is playing a global request.
    /// </summary>
    internal sealed class SoundEditGlobalTime : MonoBehaviour
    {
        internal bool Global;

        internal static void Configure(AudioSource source, bool global)
        {
            if (source == null) return;
            try
            {
                var marker = source.GetComponent<SoundEditGlobalTime>();
                // The marker is created only for global plays; on non-global plays an existing
                // marker is set to false.
                if (marker == null && global) marker = source.gameObject.AddComponent<SoundEditGlobalTime>();
                if (marker != null) marker.Global = global;
            }
            catch (Exception ex)
            {
                SoundEditX.Warn("Could not update global playback timing marker: " + ex.Message);
            }
        }

        /// <summary>
        /// Stands in for the patched spatialBlend reads: global sources report 1 even though their
        /// real blend was set to 0; all others report their actual value.
        /// </summary>
        internal static float TimingBlend(AudioSource source)
        {
            if (source == null) return 0f;
            try
            {
                var marker = source.GetComponent<SoundEditGlobalTime>();
                return marker != null && marker.Global ? 1f : source.spatialBlend;
            }
            catch (Exception ex)
            {
                SoundEditX.Warn("Could not read global playback timing marker: " + ex.Message);
                return source != null ? source.spatialBlend : 0f;
            }
        }
    }

    // Plays always resolve the trim; this component is only the unload lease.
    public sealed class SoundEditClipLease : MonoBehaviour
    {
        AudioSource _source;
        SoundEditAudio.Entry _entry;
        /// <summary>
        /// Enabling the component starts the per-frame check in Update.
        /// </summary>
        internal void Hold(AudioSource source, SoundEditAudio.Entry entry){_source=source;_entry=entry;enabled=true;}
        /// <summary>
        /// Clears the fields before releasing, so OnDestroy or a later Update cannot give back the
        /// same use twice; a null entry is ignored by SoundEditAudio.Release.
        /// </summary>
        internal void Release(){var old=_entry;_entry=null;_source=null;enabled=false;SoundEditAudio.Release(old);}        
        void Update()
        {
            // A destroyed source or one that has stopped playing ends the lease, which also
            // disables further Update calls.
            if (_source == null || !_source.isPlaying) Release();
        }

        void OnDestroy() => Release();
    }

    /// <summary>
    /// Clip variants of one bank entry with their category-scaled pitch range, used to produce
    /// readable duration text.
    /// </summary>
    internal sealed class SoundEditInfo
    {
        internal AudioClip[] Clips;
        internal float MinPitch, MaxPitch;
        internal string Duration
        {
            get
            {
                float min = float.PositiveInfinity, max = 0;
                foreach (var clip in Clips) if (clip != null) {min = Mathf.Min(min, clip.length);max=Mathf.Max(max,clip.length);}
                if (float.IsInfinity(min)) return "Duration unavailable";
                // Lengths within 0.5 ms of each other show as one value; otherwise the shortest
                // and longest are shown as a range.
                return Mathf.Abs(max-min)<0.0005f?SoundEditX.Seconds(max):SoundEditX.Seconds(min)+" - "+SoundEditX.Seconds(max)+" (variants)";
            }
        }
        /// <summary>
        /// Estimates playback time for each variant after trimming, divided by the fastest and
        /// slowest effective pitch.
        /// </summary>
        internal string Playback(float start,float end,float speed,float pitch)
        {
            if (end>0&&end<=start) return "Invalid trim: end <= start";
            double min=double.PositiveInfinity,max=0;bool empty=false;
            // Speed and pitch combine into one clamped factor in [0.05, 3], and each end of the
            // bank's pitch range is then clamped again.
            float scale=Mathf.Clamp(SoundEditX.Pitch(pitch)*SoundEditX.Speed(speed),.05f,3);
            float lo=Mathf.Clamp(MinPitch*scale,.05f,3),hi=Mathf.Clamp(MaxPitch*scale,.05f,3);
            foreach(var clip in Clips)
            {
                if(clip==null||clip.frequency<=0)continue;
                double f=Math.Min(clip.samples,Math.Max(0,Math.Round(Mathf.Max(0,start)*clip.frequency)));
                double t=end<=0?clip.samples:Math.Min(clip.samples,Math.Max(0,Math.Round(end*clip.frequency)));
                if(t<=f){empty=true;continue;}
                // If the clamped scale is 2 with MinPitch and MaxPitch both 1, a 1.5 s trimmed
                // window shows as 0.75 s.
                double d=(t-f)/clip.frequency;min=Math.Min(min,d/hi);max=Math.Max(max,d/lo);
            }
            if(double.IsInfinity(min))return "Empty trim: no sound";
            return (Math.Abs(max-min)<.0005?SoundEditX.Seconds(max):SoundEditX.Seconds(min)+" - "+SoundEditX.Seconds(max))+(empty?" (some variants empty)":" (normal game speed)");
        }
    }

    /// <summary>
    /// Lookup from category-and-ref strings to SoundEditInfo, built from the SoundPlayer service's
    /// sound bank.
    /// </summary>
    internal static class SoundEditMetadata
    {
        static readonly Dictionary<string, SoundEditInfo> Index = new Dictionary<string, SoundEditInfo>(StringComparer.Ordinal);
        static global::SoundBank _bank;
        static global::SoundBankCategory[] _categories;
        static global::SoundEffectInstance[][] _effects;
        /// <summary>
        /// Rebuilds only when the bank, its categories array, or any category's effects array has
        /// been replaced. If no bank is available, the previous index is kept.
        /// </summary>
        static void Ensure()
        {
            var service = ServiceLocator.GetService<SoundPlayer>();
            var bank = service != null ? service.soundBank : null;
            if (bank == null || bank.Categories == null) return;
            bool same = bank == _bank && bank.Categories == _categories;
            if (same) for (int i = 0; i < _categories.Length; i++)
                if ((_categories[i] != null ? _categories[i].soundEffects : null) != _effects[i]) {same = false; break;}
            if (same) return;
            _bank = bank; _categories = bank.Categories;
            _effects = new global::SoundEffectInstance[_categories.Length][];
            Index.Clear();
            for (int c = 0; c < _categories.Length; c++)
            {
                var cat = _categories[c];
                _effects[c] = cat != null ? cat.soundEffects : null;
                if (_effects[c] == null) continue;
                foreach (var item in _effects[c])
                {
                    if (item == null || item.clipTypes == null || item.clipTypes.Length == 0 || item.clipTypes[0] == null || item.clipTypes[0].clips == null) continue;
                    float a = Mathf.Min(item.pitch.x, item.pitch.y)*cat.pitchMultiplier;
                    float b = Mathf.Max(item.pitch.x, item.pitch.y)*cat.pitchMultiplier;
                    // Keys are category name plus '&' plus ref, using only the first clip type's
                    // clips. A zero pitch bound counts as 1.
                    Index[cat.categoryName + "&" + item.soundRef] = new SoundEditInfo {Clips=item.clipTypes[0].clips,MinPitch=a==0?1:a,MaxPitch=b==0?1:b};
                }
            }
        }
        internal static SoundEditInfo Get(string soundRef)
        {
            Ensure();
            SoundEditInfo result;
            // Refs written with '/' are normalised to the '&' key form; unknown or null refs
            // return null.
            return soundRef != null && Index.TryGetValue(soundRef.Replace("/","&"), out result) ? result : null;
        }
    }

    // Full game picker remains available, only the labels contain the metadata.
    [HarmonyPatch(typeof(NodeManager), "ShowSounds")]
    public static class SoundEditPickerPatch
    {
        /// <summary>
        /// Shows the game's full sound list with a duration suffix on each label and maps the
        /// chosen label back to its plain ref before calling the game's callback.
        /// </summary>
        static bool Prefix(NodeManager __instance, UnityEngine.Events.UnityAction<string>unityAction)
        {
            try
            {
                if (Main.sounds == null) return true;
                var labels = new List<string>();
                var refs = new Dictionary<string,string>(StringComparer.Ordinal);
                foreach (string soundRef in Main.sounds)
                {
                    var info = SoundEditMetadata.Get(soundRef);
                    string label = soundRef + "  [" + (info != null ? info.Duration : "Duration unavailable") + "]";
                    labels.Add(label); refs[label] = soundRef;
                }
                __instance.ShowListItems(labels.ToArray(), label => {
                    string soundRef;
                    if (refs.TryGetValue(label, out soundRef) && unityAction != null) unityAction(soundRef);
                }, true);
                // Returning false skips the original ShowSounds, because this list replaces it.
                return false;
            }
            catch(Exception ex)
            {
                SoundEditX.Warn("Sound picker duration labels unavailable: "+ex.Message);
                // On failure, or when no sound list exists, the original picker runs with plain
                // labels.
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(NodeBlueprint), "Spawn")]
    public static class SoundEditDefaultsPatch
    {
        static void Postfix(NodeBlueprint __instance, Node __result)
        {
            // Only the play-sound node with exactly nine fields gets the extra setup; other nodes
            // and other layouts are left alone.
            if (__result == null || __instance.key != "AACEX_PLAYSOUND_V2" || __instance.fields.Count != 9) return;
            for (int i=0;i<SoundEditX.Defaults.Length;i++)
                NodeFieldDefaults.Set(__result, i+3, SoundEditX.Defaults[i]);
            __result.gameObject.AddComponent<SoundEditNodeUI>().Bind(__result);
        }
    }

    // The duration summaries are read-only.
    public sealed class SoundEditNodeUI : MonoBehaviour
    {
        TMP_InputField _start,_end,_speed,_pitch,_total,_played;TMP_Text _soundLabel;float _nextRefresh;
        /// <summary>
        /// Finds the editor's input fields by their display names; any that are missing stay null,
        /// and the matching steps are skipped.
        /// </summary>
        internal void Bind(Node node)
        {
            var fields=node.transform.Find("Fields");
            if(fields==null)return;
            var soundField=fields.Find("SoundRef");
            var button=soundField!=null?soundField.GetComponentInChildren<Button>(true):null;
            _soundLabel=button!=null?button.GetComponentInChildren<TMP_Text>(true):null;
            _start=Input(fields,"Trim start (s)");_end=Input(fields,"Trim end (s, 0 = full)");
            _speed=Input(fields,"Playback speed (x, changes pitch)");
            _pitch=Input(fields,"Pitch");_total=Input(fields,"Source duration (read only)");
            _played=Input(fields,"Playback duration (read only)");
            if(_total!=null)_total.readOnly=true;if(_played!=null)_played.readOnly=true;
            Refresh();
        }
        static TMP_InputField Input(Transform fields,string name)
        {
            var child=fields.Find(name);
            return child!=null?child.GetComponentInChildren<TMP_InputField>(true):null;
        }
        /// <summary>
        /// Parses with the invariant culture so '.' is always the decimal point; unparsable text
        /// and missing fields use the fallback.
        /// </summary>
        static float Number(TMP_InputField input,float fallback)
        {
            float v;return input!=null&&float.TryParse(input.text,NumberStyles.Float,CultureInfo.InvariantCulture,out v)?EffectObjectX.Finite(v,fallback):fallback;
        }
        /// <summary>
        /// Refreshes every 0.25 s of unscaled time, so the summaries keep updating while the game's
        /// time scale is 0.
        /// </summary>
        void Update()
        {
            if(Time.unscaledTime<_nextRefresh)return;_nextRefresh=Time.unscaledTime+.25f;Refresh();
        }
        void Refresh()
        {
            try
            {
                // The sound button's label text is used as the ref, so the summary follows
                // whatever the picker last wrote there.
                var info=_soundLabel!=null?SoundEditMetadata.Get(_soundLabel.text):null;
                Set(_total,info!=null?info.Duration:"Select a sound");
                Set(_played,info!=null?info.Playback(Mathf.Max(0,Number(_start,0)),Mathf.Max(0,Number(_end,0)),Number(_speed,1),Number(_pitch,1)):"Select a sound");
            }
            catch(Exception ex) {Set(_total,"Duration unavailable");Set(_played,"Duration unavailable");SoundEditX.Warn("Duration display: "+ex.Message);}
        }
        /// <summary>
        /// Writes only changed text, and does so without raising the field's change events.
        /// </summary>
        static void Set(TMP_InputField input,string value){if(input!=null&&input.text!=value)input.SetTextWithoutNotify(value);}
    }
}
