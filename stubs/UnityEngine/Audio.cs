// Stand-in for the Unity engine's audio: clips holding their samples, and audio sources. There is
// no sound device, so each sound played prints one line (clip, where, volume) instead.
using System;
using System.Globalization;

namespace UnityEngine;

public enum AudioType
{
    UNKNOWN,
    MPEG,
    OGGVORBIS,
    WAV,
}

public enum AudioClipLoadType
{
    DecompressOnLoad,
    CompressedInMemory,
    Streaming,
}

public enum AudioDataLoadState
{
    Unloaded,
    Loading,
    Loaded,
    Failed,
}

public enum AudioRolloffMode
{
    Logarithmic,
    Linear,
    Custom,
}

public sealed class AudioClip : Object
{
    private float[] data = new float[0];

    public int samples { get; private set; }

    public int channels { get; private set; }

    public int frequency { get; private set; }

    public float length => frequency > 0 ? (float)samples / frequency : 0f;

    /// <summary>
    /// These two are fixed values for every clip in this stub, while in Unity they follow the
    /// clip's import settings and how far its loading has got.
    /// </summary>
    public AudioClipLoadType loadType => AudioClipLoadType.DecompressOnLoad;

    public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

    // Interleaved samples; the offset counts per channel.
    public bool SetData(float[] data, int offsetSamples)
    {
        Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
        return true;
    }

    public bool GetData(float[] data, int offsetSamples)
    {
        Array.Copy(this.data, offsetSamples * channels, data, 0, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
        return true;
    }
}

public class AudioSource : Behaviour
{
    public AudioClip clip { get; set; }

    public float volume { get; set; } = 1f;

    public float spatialBlend { get; set; }

    public AudioRolloffMode rolloffMode { get; set; }

    public float minDistance { get; set; } = 1f;

    public float maxDistance { get; set; } = 500f;

    public float dopplerLevel { get; set; } = 1f;

    public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

    /// <summary>
    /// This stub prints the line even when the source is disabled or its object is inactive, while
    /// Unity refuses to play a disabled audio source.
    /// </summary>
    public void Play() => Print(clip, transform.position, volume);

    public void PlayOneShot(AudioClip clip, float volumeScale) => Print(clip, transform.position, volume * volumeScale);

    public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) => Print(clip, position, volume);

    private static void Print(AudioClip clip, Vector3 at, float volume)
    {
        if (clip == null) return;
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Audio] {0} ({1:0.00} s) at {2}, volume {3:0.00}", clip.name, clip.length, at, volume));
    }
}

public class AudioLowPassFilter : Behaviour
{
    public float cutoffFrequency { get; set; } = 5000f;
}
