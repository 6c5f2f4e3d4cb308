/*
 * Upgrades the enhanced PLAYSOUND node with trim start and end, a playback speed, two read-only
 * duration text fields and a playback-space choice, while keeping its first three fields and their
 * indices. The RunNode prefix hands control back to the game's own node whenever all the new
 * settings are at their neutral values. Otherwise a coroutine plays the sound once per connected
 * object, or once with no position in global mode. Around each play call it places the trim
 * settings in SoundEditAudio.Current and restores the previous value afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using IDK;
using IDK.NodeScripts;
using Landfall.TABS;
using UnityEngine;

namespace AlroTec
{
    internal static class SoundEditX
    {
        internal const string Key="AACEX_PLAYSOUND_V2";
        internal const string StartName="Trim start (s)", EndName="Trim end (s, 0 = full)", SpeedName="Playback speed (x, changes pitch)", PlaybackName="Playback space";
        internal const string Spatial="Spatial (object position)", Global="Global (ignore distance)";
        internal const string SourceName="Source duration (read only)", PlayedName="Playback duration (read only)";
        /// <summary>
        /// Default values for fields 3 to 8, in order: trim start, trim end, speed, the two
        /// read-only durations and the playback space.
        /// </summary>
        internal static readonly string[] Defaults={"0","0","1","Select a sound","Select a sound",Spatial};
        static float _nextWarning;
        internal static float Number(string[] fields,int index,float fallback) { return EffectObjectX.Finite(X.Num(fields,index,fallback),fallback); }
        /// <summary>
        /// Speed falls back to 1 when the value is not finite and is clamped to 0.1 to 3.
        /// </summary>
        internal static float Speed(float value) { return Mathf.Clamp(EffectObjectX.Finite(value,1),.1f,3); }
        /// <summary>
        /// A pitch of 0 means normal pitch, 1; any other value is clamped to 0.05 to 3.
        /// </summary>
        internal static float Pitch(float value) { return value==0?1:Mathf.Clamp(EffectObjectX.Finite(value,1),.05f,3); }
        /// <summary>
        /// Formats with at most three decimals in the invariant culture; for example 1.5 becomes
        /// "1.5 s".
        /// </summary>
        internal static string Seconds(double value) { return value.ToString("0.###",CultureInfo.InvariantCulture)+" s"; }
        /// <summary>
        /// Warnings are limited to one every 2 s of unscaled time and are dropped when no log
        /// exists.
        /// </summary>
        internal static void Warn(string message) { if(AlroTecPlugin.Log==null||Time.unscaledTime<_nextWarning)return;_nextWarning=Time.unscaledTime+2;AlroTecPlugin.Log.LogWarning("(Sound edit) "+message); }
    }

    public static class SoundEditReg
    {
        static NodeBlueprint _extended; static bool _warned;
        internal static void TryRegister()
        {
            var b=NodeVersions.Enhanced("PLAYSOUND");
            if(b==null||b==_extended)return;
            // The extension needs the original SoundRef, Volume and Pitch fields at indices 0 to
            // 2; otherwise it warns once and leaves the blueprint as it is.
            if(b.fields==null||b.fields.Count<3||b.fields[0].name!="SoundRef"||b.fields[1].name!="Volume"||b.fields[2].name!="Pitch")
            { if(!_warned&&AlroTecPlugin.Log!=null) AlroTecPlugin.Log.LogWarning("(Sound edit) PLAYSOUND original fields changed; extension deferred to preserve indices."); _warned=true;return; }
            // v1 is the preview without spatial. The extra field is appended once.
            if(b.fields.Count==9 && b.fields[3].name=="Trim start (s)" && b.fields[8].name=="Playback space") { _extended=b;return; }
            // Only the plain 3-field layout or the earlier 8-field layout without playback space
            // can be upgraded.
            if(b.fields.Count!=3 && !(b.fields.Count==8 && b.fields[3].name=="Trim start (s)"))
            { if(!_warned&&AlroTecPlugin.Log!=null) AlroTecPlugin.Log.LogWarning("(Sound edit) PLAYSOUND has unknown appended fields; extension deferred."); _warned=true;return; }
            if(b.fields.Count==3)
            b.fields.AddRange(new[]{
                AlroTecPlugin.Num("Trim start (s)",0),
                AlroTecPlugin.Num("Trim end (s, 0 = full)",0),
                AlroTecPlugin.Num("Playback speed (x, changes pitch)",1),
                AlroTecPlugin.Text("Source duration (read only)"),
                AlroTecPlugin.Text("Playback duration (read only)")});
            // Playback space is appended in both accepted cases, which gives 9 fields with the
            // space choice at index 8.
            b.fields.Add(AlroTecPlugin.Drop("Playback space",new[]{"Spatial (object position)","Global (ignore distance)"}));
            _extended=b; if(AlroTecPlugin.Log!=null) AlroTecPlugin.Log.LogInfo("(Sound edit) Upgraded PLAYSOUND: trim, speed, source/playback duration. Original fields and ports preserved.");
        }
    }

    internal sealed class SoundEditRequest { internal float Start,End; internal string SoundRef; internal bool Global; }

    [HarmonyPatch(typeof(PlaySoundNode),"RunNode")]
    public static class SoundEditNodePatch
    {
        static bool Prefix(SavedNode savedNode,Unit unit,List<Node.Connection> connections,string[] fields,NodeRunner nodeRunner,ref IEnumerator __result)
        {
            if(!NodeVersions.IsEnhanced(savedNode,"PLAYSOUND"))return true;
            // Negative trims become 0. A trim end of 0 means the sound plays to its end.
            float start=Mathf.Max(0,SoundEditX.Number(fields,3,0)),end=Mathf.Max(0,SoundEditX.Number(fields,4,0));
            float speed=SoundEditX.Speed(SoundEditX.Number(fields,5,1));
            // With no trim, speed 1 and spatial playback, the game's own node runs unchanged.
            if(start==0&&end==0&&speed==1&&X.Get(fields,8,SoundEditX.Spatial)!=SoundEditX.Global)return true;
            __result=Run(savedNode,unit,connections,fields,nodeRunner,start,end,speed);return false;
        }
        static IEnumerator Run(SavedNode savedNode,Unit unit,List<Node.Connection> connections,string[] fields,NodeRunner runner,float start,float end,float speed)
        {
            string sound=X.Get(fields,0,"");bool global=X.Get(fields,8,SoundEditX.Spatial)==SoundEditX.Global;
            // Trimming and global playback depend on the audio hook, so without it nothing is
            // played.
            if((start>0||end>0||global)&&!SoundEditAudio.ClipHookReady) SoundEditX.Warn("Playback hook is not ready. No sound played: "+sound);
            else if(end>0&&end<=start) SoundEditX.Warn("Trim end must be after trim start. No sound played: "+sound);
            else if(!string.IsNullOrEmpty(sound))
            {
                SoundPlayer player=null;
                try{player=ServiceLocator.GetService<SoundPlayer>();}catch(Exception e){SoundEditX.Warn("SoundPlayer unavailable: "+e.Message);}
                // Global mode skips the connected unit node entirely.
                SavedNode objects=!global&&connections!=null?Utility.GetNode(connections,NodeBlueprint.ConnectionType.Unit):null;
                var pool=objects!=null?Utility.GetValuePoolSmart(objects,unit):null;
                var units=pool!=null?pool.GetValues<GameObject>():null;
                float volume=Mathf.Clamp(SoundEditX.Number(fields,1,1),0,SoundVolumeFixPatch.MaxVolume), pitch=SoundEditX.Pitch(SoundEditX.Number(fields,2,1));
                // Global mode uses a one-element array holding null, so the loop plays the sound
                // exactly once, at the origin and without a parent transform.
                if(global)units=new GameObject[1];
                if(player!=null&&units!=null) foreach(var o in units)
                    if(global||o!=null)
                    {
                        // The previous request is restored in finally, so the trim settings apply
                        // only to this play call, including when it throws.
                        var previous=SoundEditAudio.Current;
                        try
                        {
                            TFBGames.AudioPathData data=null;
                            TFBGames.AudioPathData.ValidateAndAssignPathData(sound.Replace("&","/"),ref data,null);
                            SoundEditAudio.Current=new SoundEditRequest{Start=start,End=end,SoundRef=sound,Global=global};
                            // Pitch and speed are combined and clamped; for example pitch 1.2 with
                            // speed 2 gives 2.4.
                            player.PlaySoundEffectNonAlloc(data,volume,global?Vector3.zero:o.transform.position,SoundEffectVariations.MaterialType.Default,global?null:o.transform,Mathf.Clamp(pitch*speed,.05f,3));
                        }
                        catch(Exception ex){SoundEditX.Warn("Playback failed: "+sound+": "+ex.Message);}
                        finally{SoundEditAudio.Current=previous;}
                    }
            }
            // The output fires whether or not a sound was played.
            yield return Utility.TriggerConnection(savedNode,runner,0);
        }
    }
}
