// Stand-in of the game's sound player and sound bank: categories of named sound effects whose
// clips hold real samples (short tones made in code). Playing sets up a pooled AudioSource; nothing is heard.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TFBGames;
using UnityEngine;
using UnityEngine.Audio;

[Serializable]
public class SoundEffectVariations
{
    public enum MaterialType { Default, Wood, Metal, Flesh, Stone }
    public MaterialType materialType;
    public AudioClip[] clips = new AudioClip[0];
}

[Serializable]
public class SoundEffectInstance
{
    public string soundRef = "";
    public SoundEffectVariations[] clipTypes = new SoundEffectVariations[0];
    public Vector2 volume = Vector2.one;
    public Vector2 pitch = Vector2.one;
    public int priority = 128;
    public int maxInstances = 10;
    public float cooldown;
    public float spatialBlend = 1f;
    public float reverbZoneMix = 1f;
    public float minDistance = 12f;
    public float maxDistance = 120f;
    public AudioMixerGroup overrideMixerGroup;
}

[Serializable]
public class SoundBankCategory
{
    public string categoryName = "";
    public SoundEffectInstance[] soundEffects = new SoundEffectInstance[0];
    public float volumeMultiplier = 1f;
    public float pitchMultiplier = 1f;
    public float minDistanceMultiplier = 1f;
    public float maxDistanceMultiplier = 1f;
    public AudioMixerGroup categoryMixerGroup;
}

public class SoundBank : ScriptableObject
{
    public SoundBankCategory[] Categories = new SoundBankCategory[0];

    /// <summary>The game's sounds: a few categories with named effects, each a short tone.</summary>
    public static SoundBank CreateDefault()
    {
        var bank = CreateInstance<SoundBank>();
        bank.name = "SoundBank";
        bank.Categories = new[]
        {
            Category("Combat", 1f, "Sword Hit", "Arrow Hit", "Explosion"),
            Category("Footsteps", 1f, "Step Grass", "Step Stone"),
            Category("UI", 0f, "Click", "Confirm"),
        };
        return bank;
    }

    private static SoundBankCategory Category(string name, float spatialBlend, params string[] sounds)
    {
        var effects = new SoundEffectInstance[sounds.Length];
        for (int i = 0; i < sounds.Length; i++)
        {
            AudioClip clip = AudioClip.Create(sounds[i], 11025, 1, 44100, false);
            var data = new float[11025];
            for (int s = 0; s < data.Length; s++) data[s] = 0.5f * Mathf.Sin(s * (220f + 110f * i) * 2f * Mathf.PI / 44100f);
            clip.SetData(data, 0);
            effects[i] = new SoundEffectInstance { soundRef = sounds[i], spatialBlend = spatialBlend, clipTypes = new[] { new SoundEffectVariations { clips = new[] { clip } } } };
        }
        return new SoundBankCategory { categoryName = name, soundEffects = effects };
    }

    public SoundEffectInstance Find(string category, string soundRef)
    {
        foreach (SoundBankCategory c in Categories)
            if (c != null && c.categoryName == category && c.soundEffects != null)
                foreach (SoundEffectInstance e in c.soundEffects) if (e != null && e.soundRef == soundRef) return e;
        return null;
    }
}

/// <summary>Plays sound effects from its bank through pooled audio players.</summary>
public class SoundPlayer : MonoBehaviour
{
    public SoundBank soundBank;
    private readonly List<AudioPlayer> m_players = new List<AudioPlayer>();

    private void Awake()
    {
        if (soundBank == null) soundBank = SoundBank.CreateDefault();
        ServiceLocator.RegisterService(this);
    }

    private void Update()
    {
        foreach (AudioPlayer p in m_players) if (p.source != null && p.source.isPlaying) UpdateAudioPlayerPositionAndPitch(p);
    }

    /// <summary>Plays "Category/Name" (or "Category&amp;Name").</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioPlayer PlaySoundEffect(string soundRef, float volumeMultiplier, Vector3 position, SoundEffectVariations.MaterialType materialType, Transform parent, float pitchMultiplier)
    {
        string[] parts = (soundRef ?? "").Split('/', '&');
        SoundEffectInstance effect = parts.Length == 2 && soundBank != null ? soundBank.Find(parts[0], parts[1]) : null;
        if (effect == null) return null;
        // Spatial sounds are not played in the main menu.
        if (CampaignPlayerDataHolder.CurrentGameModeState == GameModeState.MainMenu && effect.spatialBlend > 0.1f) return null;
        return Play(effect, volumeMultiplier, pitchMultiplier, position, materialType, parent);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public AudioPlayer PlaySoundEffectNonAlloc(AudioPathData audioPathData, float volumeMultiplier, Vector3 position, SoundEffectVariations.MaterialType materialType, Transform parent, float pitchMultiplier)
    {
        SoundEffectInstance effect = audioPathData != null && soundBank != null ? soundBank.Find(audioPathData.CategoryName, audioPathData.EffectName) : null;
        if (effect == null) return null;
        // Spatial sounds are not played in the main menu.
        if (CampaignPlayerDataHolder.CurrentGameModeState == GameModeState.MainMenu && effect.spatialBlend > 0.1f) return null;
        return Play(effect, volumeMultiplier * audioPathData.Volume, pitchMultiplier, position, materialType, parent);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private AudioPlayer Play(SoundEffectInstance effect, float volume, float pitch, Vector3 position, SoundEffectVariations.MaterialType materialType, Transform parent)
    {
        SoundEffectVariations variation = null;
        foreach (SoundEffectVariations v in effect.clipTypes) if (v != null && (variation == null || v.materialType == materialType)) variation = v;
        if (variation == null || variation.clips.Length == 0) return null;
        AudioPlayer player = GetPlayer();
        AudioSource source = player.source;
        player.follow = parent;
        player.basePitch = pitch * effect.pitch.x;
        player.transform.position = position;
        source.clip = variation.clips[0];
        source.volume = volume * effect.volume.x;
        source.spatialBlend = effect.spatialBlend;
        source.minDistance = effect.minDistance;
        source.maxDistance = effect.maxDistance;
        // World sounds follow the time scale; 2D sounds do not.
        source.pitch = player.basePitch * Mathf.Lerp(1f, Time.timeScale, source.spatialBlend);
        source.Play();
        return player;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAudioPlayerPositionAndPitch(AudioPlayer player)
    {
        if (player.follow != null) player.transform.position = player.follow.position;
        player.source.pitch = player.basePitch * Mathf.Lerp(1f, Time.timeScale, player.source.spatialBlend);
    }

    private AudioPlayer GetPlayer()
    {
        foreach (AudioPlayer p in m_players) if (p != null && !p.source.isPlaying) return p;
        var go = new GameObject("AudioPlayer " + m_players.Count);
        go.transform.SetParent(transform, false);
        AudioPlayer player = go.AddComponent<AudioPlayer>();
        player.source = go.AddComponent<AudioSource>();
        player.source.playOnAwake = false;
        m_players.Add(player);
        return player;
    }
}

namespace TFBGames
{
    /// <summary>A pooled player of one sound at a time.</summary>
    public class AudioPlayer : MonoBehaviour
    {
        public AudioSource source;
        public Transform follow;
        public float basePitch = 1f;
    }

    /// <summary>Where a sound is in the bank ("Category/Name") and its volume.</summary>
    [Serializable]
    public class AudioPathData
    {
        [SerializeField] private string Category = "";
        [SerializeField] private string Effect = "";
        [SerializeField] private float EffectVolume = 1f;

        public string CategoryName { get { return Category; } }
        public string EffectName { get { return Effect; } }
        public float Volume { get { return EffectVolume; } }

        public static bool ValidateAndAssignPathData(string path, ref AudioPathData data, UnityEngine.Object owner)
        {
            string[] parts = (path ?? "").Split('/');
            if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0) return false;
            data = new AudioPathData { Category = parts[0], Effect = parts[1] };
            return true;
        }
    }
}
