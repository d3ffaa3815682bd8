/*
 * Checks the plugin's model sounds: clips loaded from a sounds folder under a test root, played
 * when a model is put on or dies, and sent to the lobby as messages that Peer clients record. Wav
 * builds test files in several sample formats and Sound writes them under root/sounds before
 * Start(root) loads that folder. Played pulls the name, model and player of each play out of Log,
 * and the clip number in a peer message is the clip's position in the loaded list. DecodeWav is
 * also called directly to compare decoded samples and to check that broken input gives null.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;
using static ValdeVan.Tests.Host;

namespace ValdeVan.Tests;

// Jobs 10 and 11: spawn and death sounds from the sounds folder, heard by the whole lobby.
public class SoundTests
{
    // A mono tone at half scale in the given sample format (format 3 is float, -2 extensible).
    internal static byte[] Wav(int bits, short format = 1, float seconds = 0.1f, float[] samples = null, int channels = 1)
    {
        // By default 8000 × seconds samples of a sine at 0.5 amplitude at an 8000 Hz rate: 800
        // samples for 0.1 s. Samples that are passed in are written as given, interleaved when
        // there is more than one channel.
        samples ??= Enumerable.Range(0, (int)(8000 * seconds)).Select(i => 0.5f * (float)Math.Sin(i * 0.3)).ToArray();
        var data = new MemoryStream();
        var w = new BinaryWriter(data);
        foreach (float s in samples)
        {
            // Format 3 writes 32-bit floats whatever bits says; otherwise each sample is scaled to
            // the integer size: 8 bits unsigned around 128 (0.5 gives 192), 16 bits times 32768
            // (0.5 gives 16384), 24 bits as three little-endian bytes of s × 2^23, and anything
            // else as 32 bits times 2^31.
            if (format == 3) w.Write(s);
            else if (bits == 8) w.Write((byte)(s * 128 + 128));
            else if (bits == 16) w.Write((short)(s * 32768));
            else if (bits == 24) w.Write(new[] { (byte)(int)(s * 8388608), (byte)((int)(s * 8388608) >> 8), (byte)((int)(s * 8388608) >> 16) });
            else w.Write((int)(s * 2147483648.0));
        }
        var file = new MemoryStream();
        var f = new BinaryWriter(file);
        // The extensible format uses a 40-byte fmt chunk: the usual 16 bytes plus the 24 written
        // below.
        int fmtLength = format == -2 ? 40 : 16;
        f.Write("RIFF"u8);
        // The RIFF size counts everything after itself: 'WAVE' (4), the fmt header (8) and body,
        // and the data header (8) and samples, hence 20 + fmtLength + data.
        f.Write(20 + fmtLength + (int)data.Length);
        f.Write("WAVEfmt "u8);
        f.Write(fmtLength);
        // Written as a short, so a format of -2 goes into the file as 0xFFFE.
        f.Write(format);
        f.Write((short)channels);
        f.Write(8000);
        // Byte rate and block align follow from channels and bits: two channels of 16 bits make
        // 4-byte frames and 32000 bytes a second.
        f.Write(8000 * channels * bits / 8);
        f.Write((short)(channels * bits / 8));
        f.Write((short)bits);
        if (format == -2) f.Write(new byte[] { 22, 0, (byte)bits, 0, 4, 0, 0, 0, 1, 0, 0, 0, 0, 0, 16, 0, 128, 0, 0, 170, 0, 56, 155, 113 });
        f.Write("data"u8);
        f.Write((int)data.Length);
        f.Write(data.ToArray());
        return file.ToArray();
    }

    internal static void Sound(string root, string path, byte[] bytes)
    {
        string file = Path.Combine(root, "sounds", path);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllBytes(file, bytes);
    }

    /// <summary>
    /// Reads a ready-made file from the data folder beside the test build.
    /// </summary>
    private static byte[] Data(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", name));

    /// <summary>
    /// Each log line 'playing &lt;kind&gt; sound &lt;name&gt; (&lt;model&gt;) for &lt;player&gt;'
    /// becomes '&lt;name&gt; &lt;model&gt; &lt;player&gt;', such as 'b Phoenix Player0'.
    /// </summary>
    private static string[] Played(string kind) => Regex.Matches(Log, "playing " + kind + " sound (\\S+) \\((.+?)\\) for (\\S+)").Select(m => m.Groups[1].Value + " " + m.Groups[2].Value + " " + m.Groups[3].Value).ToArray();

    [Fact]
    public void A_suit_plays_one_of_its_models_spawn_sounds_and_every_other_player_gets_the_same_pick()
    {
        string root = NewRoot();
        Sound(root, "Phoenix/spawn/hello.wav", Wav(16));
        Sound(root, "Phoenix/spawn/mp3tone.mp3", Data("tone.mp3"));
        Sound(root, "Phoenix/spawn/oggtone.ogg", Data("tone.ogg"));
        // Only the three audio files count; the .txt file is ignored, which leaves no death
        // sounds.
        Sound(root, "Twilight/death/ignored.txt", new byte[1]);
        Start(root);
        Assert.Contains("[Info:valdevan] Model sounds: using folder " + Path.Combine(root, "sounds"), Log);
        Assert.Contains("[Info:valdevan] Model sounds: loaded 3 spawn and 0 death sound(s)", Log);
        Assert.Matches(@"Model sounds: loaded Phoenix/spawn/mp3tone\.mp3 \(0\.[23]\d s\)", Log);
        Assert.Matches(@"Model sounds: loaded Phoenix/spawn/oggtone\.ogg \(0\.2\d s\)", Log);
        // The half-scale .wav tone is logged as boosted to full level when it loads.
        Assert.Contains("[Info:valdevan] Model sounds: hello boosted x1.9 to full level", Log);
        int port = Peer.Host();
        Peer[] others = { Peer.Join(port), Peer.Join(port) };
        Exchange();

        Dress(0, "Phoenix");
        Exchange();
        string pick = Assert.Single(Played("spawn"));
        string name = pick.Split(' ')[0];
        Assert.Matches(@"\[Audio\] " + name + @" \(0\.\d\d s\) at \(0\.00, 0\.00, 0\.00\), volume 2\.00", Log);
        // The clip number sent to the peers is the pick's position among these three names, so
        // both peers must get the same number the host played.
        int clip = Array.IndexOf(new[] { "hello", "mp3tone", "oggtone" }, name);
        Assert.All(others, o => Assert.Equal(new[] { "from 0: kind 0 player 0 model 6 clip " + clip }, o.Sounds));
    }

    [Fact]
    public void Each_wav_kind_decodes_to_its_samples_and_a_broken_one_gives_null()
    {
        Start();
        float[] samples = { 0.5f, -0.25f, 0.125f, -0.5f };
        // Four samples over two channels make two frames, and every value is exact in every
        // format, for example in 8 bits 0.125 becomes 144 and -0.25 becomes 96, so the decoded
        // floats can be compared for equality.
        foreach (var (bits, format) in new (int, short)[] { (8, 1), (16, 1), (24, 1), (32, 1), (32, 3), (24, -2) })
        {
            AudioClip clip = SpawnSounds.DecodeWav(Wav(bits, format, samples: samples, channels: 2), "x");
            var got = new float[4];
            Assert.True(clip.GetData(got, 0));
            Assert.Equal(samples, got);
            Assert.Equal((2, 2, 8000), (clip.samples, clip.channels, clip.frequency));
        }
        byte[] good = Wav(16);
        // A header cut one byte short of its 44 bytes, format code 2, no samples and a broken
        // 'WAVE' tag must each give null.
        Assert.Null(SpawnSounds.DecodeWav(good[..43], "short"));
        Assert.Null(SpawnSounds.DecodeWav(Wav(16, format: 2), "adpcm"));
        Assert.Null(SpawnSounds.DecodeWav(Wav(16, samples: new float[0]), "empty"));
        // Offset 8 holds the first letter of 'WAVE'.
        good[8] = (byte)'X';
        Assert.Null(SpawnSounds.DecodeWav(good, "not wave"));
    }

    [Fact]
    public void A_file_neither_reader_takes_is_skipped_and_leaves_no_gap()
    {
        string root = NewRoot();
        // a.wav is read by neither the built-in decoder nor Unity's loader, so only b loads and
        // takes clip 0 with no empty slot.
        Sound(root, "Phoenix/spawn/a.wav", Wav(16, format: 2));
        Sound(root, "Phoenix/spawn/b.wav", Wav(8));
        Start(root);
        Assert.Contains("[Warning:valdevan] Model sounds: " + Path.Combine(root, "sounds", "Phoenix", "spawn", "a.wav") + " is a kind of .wav I can't read myself, trying Unity's loader", Log);
        Assert.Contains("[Info:valdevan] Model sounds: loaded 1 spawn and 0 death sound(s)", Log);
        Dress(0, "Phoenix");
        Assert.Equal(new[] { "b Phoenix Player0" }, Played("spawn"));
    }

    [Fact]
    public void The_shuffle_plays_each_sound_once_before_a_repeat_and_never_one_twice_in_a_row()
    {
        string root = NewRoot();
        foreach (string n in new[] { "a", "b", "c" }) Sound(root, "Phoenix/spawn/" + n + ".wav", Wav(16));
        Start(root);
        // A zero cooldown lets every one of the 15 dresses play.
        Plugin.spawnSoundCooldown.Value = 0f;
        for (int i = 0; i < 15; i++) Dress(0, "Phoenix");
        string[] played = Played("spawn").Select(p => p[..1]).ToArray();
        Assert.Equal(15, played.Length);
        // Each run of three is an ordering of a, b and c; pairing each pick with the one before it
        // also checks across the borders between runs.
        for (int i = 0; i < 15; i += 3) Assert.Equal(new[] { "a", "b", "c" }, played.Skip(i).Take(3).OrderBy(x => x));
        Assert.All(played.Skip(1).Zip(played), pair => Assert.NotEqual(pair.First, pair.Second));
    }

    [Fact]
    public void The_cooldown_holds_back_a_second_spawn_sound_for_its_seconds()
    {
        string root = NewRoot();
        Sound(root, "Phoenix/spawn/a.wav", Wav(16));
        Start(root);
        Dress(0, "Phoenix");
        // The second play is skipped 4.9 s after the first, and the third plays 5.1 s after it, so
        // the cooldown lies between those two times.
        Run(4.9f);
        Dress(0, "Phoenix");
        Assert.Contains("[Info:valdevan] Model sounds: spawn sound for Phoenix skipped (cooldown)", Log);
        Run(0.2f);
        Dress(0, "Phoenix");
        Assert.Equal(2, Played("spawn").Length);
    }

    [Fact]
    public void Ticked_sounds_replace_the_worn_models_own_after_a_restart()
    {
        string root = NewRoot();
        Sound(root, "Phoenix/spawn/own.wav", Wav(16));
        Sound(root, "Twilight/spawn/mine.wav", Wav(16));
        Sound(root, "Twilight/death/scream.wav", Wav(16));
        Start(root);
        string cfg = Path.Combine(root, "config", "com.dorvevia.valdevan.cfg");
        Assert.Contains("[My spawn sounds]", File.ReadAllText(cfg));
        // The first Start writes a '[My spawn sounds]' section with one entry per file, set to
        // false; setting Twilight's two to true makes them replace Phoenix's own sounds after the
        // next Start.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Twilight - mine.wav = false", "Twilight - mine.wav = true").Replace("Twilight - scream.wav = false", "Twilight - scream.wav = true"));
        Start(root);
        Dress(0, "Phoenix");
        Player(0).KillPlayer(Vector3.zero);
        Run(0.1f);
        Assert.Equal(new[] { "mine Twilight Player0" }, Played("spawn"));
        Assert.Equal(new[] { "scream Twilight Player0" }, Played("death"));
    }

    [Fact]
    public void Dying_in_a_model_plays_one_death_sound_for_that_death_which_the_lobby_hears_too()
    {
        string root = NewRoot();
        Sound(root, "Phoenix/death/scream.wav", Wav(16));
        Start(root);
        Peer other = Peer.Join(Peer.Host());
        Exchange();
        Dress(0, "Phoenix");
        Dress(1, "Phoenix");
        // Player 1 dies first in the same model, yet only Player0's death plays and is sent.
        Player(1).KillPlayer(Vector3.zero);
        Player(0).KillPlayer(Vector3.zero);
        Exchange();
        Assert.Equal(new[] { "scream Phoenix Player0" }, Played("death"));
        Assert.Contains("[Info:valdevan] Model sounds: Player0 died wearing Phoenix", Log);
        Assert.Contains("[Audio] scream (0.10 s) at (0.00, 0.00, 0.00), volume 2.00", Log);
        // Death messages carry kind 1, while spawn messages carry kind 0.
        Assert.Equal(new[] { "from 0: kind 1 player 0 model 6 clip 0" }, other.Sounds);
    }

    [Fact]
    public void The_host_relays_a_clients_sound_to_the_other_clients_only_and_drops_what_it_lacks()
    {
        string root = NewRoot();
        Sound(root, "Phoenix/spawn/a.wav", Wav(16));
        Start(root);
        int port = Peer.Host();
        Peer sender = Peer.Join(port), other = Peer.Join(port);
        Exchange();
        // Four sends: a valid sound for player 1, a clip number the host lacks, player 9 beyond
        // the list, and player 0.
        sender.SendSound(0, 1, 6, 0);
        sender.SendSound(0, 1, 6, 5);
        sender.SendSound(0, 9, 6, 0);
        sender.SendSound(0, 0, 6, 0);
        Exchange();
        Assert.Equal(new[] { "a Phoenix Player1" }, Played("spawn"));
        Assert.Contains("[Warning:valdevan] Model sounds: no spawn sound #5 for Phoenix here (1 loaded) - different sound files than the other player?", Log);
        // The missing clip is logged and not played here but is still relayed; player 9 and player
        // 0 are neither played nor relayed, and nothing goes back to the sender.
        Assert.Equal(new[] { "from 0: kind 0 player 1 model 6 clip 0", "from 0: kind 0 player 1 model 6 clip 5" }, other.Sounds);
        Assert.Empty(sender.Sounds);
    }
}
