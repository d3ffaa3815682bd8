// Stand-in for the Unity engine's UnityWebRequest audio loader, for file URIs only: OGG is decoded
// with NVorbis and MP3 with NLayer; anything else ends with an error result, as a failed load does.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking;

public class AsyncOperation
{
    public bool isDone { get; internal set; }
}

public class UnityWebRequestAsyncOperation : AsyncOperation
{
}

public class DownloadHandler
{
}

public sealed class DownloadHandlerAudioClip : DownloadHandler
{
    internal AudioClip clip;

    /// <summary>
    /// Stored but never read here. In Unity it makes the clip stream, whereas this stub always
    /// decodes the whole file into memory.
    /// </summary>
    public bool streamAudio { get; set; }

    public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).clip;
}

public static class UnityWebRequestMultimedia
{
    public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri, audioType);
}

public sealed class UnityWebRequest : IDisposable
{
    public enum Result
    {
        InProgress,
        Success,
        ConnectionError,
        ProtocolError,
        DataProcessingError,
    }

    private readonly string uri;
    private readonly AudioType type;

    internal UnityWebRequest(string uri, AudioType type)
    {
        this.uri = uri;
        this.type = type;
    }

    public DownloadHandler downloadHandler { get; } = new DownloadHandlerAudioClip();

    public Result result { get; private set; }

    public string error { get; private set; }

    // Loads at once; the operation comes back done.
    public UnityWebRequestAsyncOperation SendWebRequest()
    {
        string path = new Uri(uri).LocalPath;
        if (!File.Exists(path)) Fail(Result.ConnectionError, "Cannot connect to destination host");
        else
        {
            try
            {
                AudioClip clip = type switch
                {
                    AudioType.OGGVORBIS => Ogg(path),
                    AudioType.MPEG => Mp3(path),
                    _ => null,
                };
                if (clip == null) Fail(Result.DataProcessingError, "Error: Cannot create FMOD::Sound instance for clip \"" + uri + "\"");
                else
                {
                    ((DownloadHandlerAudioClip)downloadHandler).clip = clip;
                    result = Result.Success;
                }
            }
            catch (Exception e)
            {
                Fail(Result.DataProcessingError, e.Message);
            }
        }
        return new UnityWebRequestAsyncOperation { isDone = true };
    }

    private void Fail(Result r, string message)
    {
        result = r;
        error = message;
    }

    private static AudioClip Ogg(string path)
    {
        using var reader = new NVorbis.VorbisReader(path);
        return Clip(reader.Channels, reader.SampleRate, reader.ReadSamples);
    }

    private static AudioClip Mp3(string path)
    {
        using var reader = new NLayer.MpegFile(path);
        return Clip(reader.Channels, reader.SampleRate, reader.ReadSamples);
    }

    private static AudioClip Clip(int channels, int rate, Func<float[], int, int, int> read)
    {
        var all = new List<float>();
        var buffer = new float[4096 * channels];
        for (int n; (n = read(buffer, 0, buffer.Length)) > 0;)
            for (int i = 0; i < n; i++) all.Add(buffer[i]);
        int frames = all.Count / channels;
        if (frames == 0) return null;
        AudioClip clip = AudioClip.Create("", frames, channels, rate, false);
        clip.SetData(all.ToArray(), 0);
        return clip;
    }

    /// <summary>
    /// Releases nothing here; Unity's Dispose frees the request's native side and, by default, its
    /// download handler.
    /// </summary>
    public void Dispose()
    {
    }
}
