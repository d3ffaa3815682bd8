using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;

namespace ValdeVan
{
    /// <summary>
    /// Plays a random sound - when a model costume appears, or when that model's player dies -
    /// picked from that model's own folder under sounds/.
    ///
    /// Loading from disk instead of an AudioClip embedded in the bundle: nobody has to rebuild the
    /// bundle to change the sounds. WAV needs no Unity decoder: decoding is in DecodeWav below.
    /// Put your sounds in a folder named sounds (next to the plugin dll or in one of its sub folders,
    /// inside this mod's own folder under plugins, BepInEx\plugins\sounds, or BepInEx\sounds), shaped like:
    ///
    ///     sounds/&lt;Model&gt;/spawn/*.wav    &lt;- drop as many as you like; one is picked at random each time
    ///     sounds/&lt;Model&gt;/death/*.wav    &lt;- same, for when the player wearing that model dies
    ///
    /// A sounds/scanner folder belongs to the scanner and is skipped here.
    ///
    /// Model name must be one of modelOrder (matched case-insensitively). MP3/OGG are still loaded
    /// when present, but WAV is the safe bet.
    /// </summary>
    public static class SpawnSounds
    {
        public const byte Spawn = 0;
        public const byte Death = 1;

        /// <summary>
        /// The index in this array is the model index sent between players, so every player needs
        /// the same order; reordering changes which model an index names.
        /// </summary>
        static readonly string[] modelOrder = new[]
        {
            "Twilight", "Trixie V2", "Skull Kid", "Smacko", "Noelle V2",
            "Lindverne", "Phoenix", "Ye Shunguang", "Burntrap", "Mejiro McQueen",
        };

        // The model is named by its body prefab's class name.
        static readonly Dictionary<string, string> classToModel = new Dictionary<string, string>
        {
            { "MRTWILIGHT", "Twilight" },
            { "MRTRIXIEMODEL", "Trixie V2" },
            { "MRSKULLKID", "Skull Kid" },
            { "MRSMACKO", "Smacko" },
            { "MRNOELLE", "Noelle V2" },
            { "MRLINDVERNE", "Lindverne" },
            { "MRPHOENIX", "Phoenix" },
            { "MRYESHUNGUANG", "Ye Shunguang" },
            { "MRBURNTRAP", "Burntrap" },
            { "MRMEJIROMCQUEEN", "Mejiro McQueen" },
        };

        /// <summary>The model a body type is named for, e.g. "Skull Kid", from the type's name; null if unknown.</summary>
        public static string ModelName(Type t)
        {
            // Exact, case-sensitive match on the type name; an unlisted type or null gives null.
            return t != null && classToModel.TryGetValue(t.Name, out var m) ? m : null;
        }

        static int ModelIndex(string model)
        {
            // -1 when nothing matches; the whole name must match, only letter case is ignored.
            return Array.FindIndex(modelOrder, m => string.Equals(m, model, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Indexed [kind][model index]; the lists are created in Load, so every entry is null until
        /// then.
        /// </summary>
        static readonly List<AudioClip>[][] clips = new[]
        {
            new List<AudioClip>[modelOrder.Length],   // 0 = spawn
            new List<AudioClip>[modelOrder.Length],   // 1 = death
        };
        /// <summary>
        /// Parallel to clips, same indices: the file name of each clip, used for the config keys.
        /// </summary>
        static readonly List<string>[][] fileNames = new[]
        {
            new List<string>[modelOrder.Length],      // 0 = spawn
            new List<string>[modelOrder.Length],      // 1 = death
        };

        // Each one can optionally add some sound files you have in its folder to the pool the worn
        // model's own sounds are picked from: a checkbox per loaded file under
        // "My spawn sounds" / "My death sounds" in the config file. Tick several per model to shuffle
        // between them (no repeats until each has played). Untick all for one kind and that kind
        // falls back to the worn model's own sounds.
        static readonly List<(int mi, int ci, ConfigEntry<bool> on)>[] personal =
            new[] { new List<(int, int, ConfigEntry<bool>)>(), new List<(int, int, ConfigEntry<bool>)>() };

        public static string Folder { get; private set; }

        public static string FindFolder(string dllDir)
        {
            // Beside the dll, one of its sub folders, a sounds folder inside this mod's own folder
            // under plugins, then the classic places by name. The first candidate that contains a
            // model folder (or the scanner's) wins: a sounds folder with no models in it is skipped
            // rather than winning over the right one.
            var candidates = new List<string> { Path.Combine(dllDir, "sounds") };
            // A missing folder or denied access just leaves the candidates found so far.
            try { candidates.AddRange(Directory.GetDirectories(dllDir, "sounds", SearchOption.AllDirectories)); }
            catch (Exception) { }
            try
            {
                var pluginsDir = Paths.PluginPath;
                // Only this mod's own folders, by name. Scanning the whole plugins tree would walk
                // into other mods' huge asset folders.
                foreach (var d in Directory.GetDirectories(pluginsDir))
                    if (Path.GetFileName(d).IndexOf("valdevan", StringComparison.OrdinalIgnoreCase) >= 0)
                        candidates.AddRange(Directory.GetDirectories(d, "sounds", SearchOption.AllDirectories));
                candidates.Add(Path.Combine(pluginsDir, "sounds"));
                candidates.Add(Path.Combine(Paths.BepInExRootPath, "sounds"));
            }
            catch (Exception) { }
            // First candidate that has a model folder in it.
                foreach (var dir in candidates)
                    if (Directory.Exists(dir))
                        foreach (var d in Directory.GetDirectories(dir))
                        { var nm = Path.GetFileName(d).Trim(); if (ModelIndex(nm) >= 0 || string.Equals(nm, "scanner", StringComparison.OrdinalIgnoreCase)) { Plugin.Log.LogInfo("Model sounds: using folder " + dir); return dir; } }
            Plugin.Log.LogWarning("Model sounds: no sounds folder found. Looked in: " + string.Join(" | ", candidates));
            // With nothing found, the path beside the dll is returned anyway and Load logs that it
            // is missing.
            return candidates[0];
        }

        public static void Load(string folder)
        {
            Folder = folder;
            // Fresh lists every time, so a second Load starts from empty rather than appending.
            for (int kind = 0; kind < 2; kind++)
                for (int mi = 0; mi < modelOrder.Length; mi++)
                {
                    clips[kind][mi] = new List<AudioClip>();
                    fileNames[kind][mi] = new List<string>();
                }
            if (!Directory.Exists(folder))
            {
                Plugin.Log.LogInfo("Model sounds: no folder at " + folder + " (create sounds/<Model>/spawn and sounds/<Model>/death)");
                return;
            }
            int s = 0, d = 0;
            foreach (var dir in Directory.GetDirectories(folder))
            {
                if (string.Equals(Path.GetFileName(dir).Trim(), "scanner", StringComparison.OrdinalIgnoreCase)) continue;
                int mi = ModelIndex(Path.GetFileName(dir).Trim());
                if (mi < 0) { Plugin.Log.LogWarning("Model sounds: folder \"" + Path.GetFileName(dir) + "\" doesn't match a model name; ignored. Names: " + string.Join(", ", modelOrder)); continue; }
                foreach (var kindDir in Directory.GetDirectories(dir))
                {
                    // Only spawn and death subfolders count; any other name is ignored without a
                    // warning.
                    switch (Path.GetFileName(kindDir).Trim().ToLowerInvariant())
                    {
                        case "spawn": s += LoadInto(kindDir, clips[Spawn][mi], fileNames[Spawn][mi]); break;
                        case "death": d += LoadInto(kindDir, clips[Death][mi], fileNames[Death][mi]); break;
                    }
                }
            }
            Plugin.Log.LogInfo($"Model sounds: loaded {s} spawn and {d} death sound(s) from {folder}"
                + (s + d == 0 ? " - none! Are the files in <Model>/spawn and <Model>/death there?" : ""));
        }

        static int LoadInto(string folder, List<AudioClip> into, List<string> names)
        {
            // Alphabetical order, so other players can count on which clip is which
            string[] files = Directory.GetFiles(folder);
            // Ordinal comparison gives the same order on every machine whatever the culture; an
            // index only names the same sound if the receiver has the same files.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase); 
            int n = 0;
            foreach (var path in files)
            {
                AudioType type;
                switch (Path.GetExtension(path).ToLowerInvariant())
                {
                    case ".ogg": type = AudioType.OGGVORBIS; break;
                    case ".wav": type = AudioType.WAV; break;
                    case ".mp3": type = AudioType.MPEG; break;
                    // Other extensions are skipped and take no index.
                    default: continue;
                }
                var clip = LoadClip(path, type);
                // A failed file takes no index, so every later file moves down one.
                if (clip == null) continue;
                clip.name = Path.GetFileNameWithoutExtension(path);
                if (Plugin.spawnSoundNormalize.Value) Normalize(clip);
                into.Add(clip);
                names.Add(Path.GetFileName(path));
                n++;
                Plugin.Log.LogInfo(string.Format("Model sounds: loaded {0}/{1}/{2} ({3:0.00} s)",
                    Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(path))),
                    Path.GetFileName(Path.GetDirectoryName(path)),
                    Path.GetFileName(path), clip.length));
            }
            return n;
        }

        /// <summary>
        /// Reads a sound file into an AudioClip. WAV goes through DecodeWav below; every other format,
        /// and a .wav DecodeWav can't read, goes through Unity's loader.
        /// </summary>
        internal static AudioClip LoadClip(string path, AudioType type)
        {
            if (type == AudioType.WAV)
            {
                try
                {
                    var c = DecodeWav(File.ReadAllBytes(path), Path.GetFileNameWithoutExtension(path));
                    if (c != null) return c;
                    Plugin.Log.LogWarning("Model sounds: " + path + " is a kind of .wav I can't read myself, trying Unity's loader");
                }
                catch (Exception e) { Plugin.Log.LogWarning("Model sounds: reading " + path + " failed (" + e.Message + "), trying Unity's loader"); }
            }
            // Unity's loader wants a file URI; the full path first so a relative folder still
            // resolves.
            using var req = UnityWebRequestMultimedia.GetAudioClip(new System.Uri(Path.GetFullPath(path)).AbsoluteUri, type);
            ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = false;
            // Loaded synchronously: the method returns only with a finished clip or null.
            var op = req.SendWebRequest();
            while (!op.isDone) { } 
            if (req.result != UnityWebRequest.Result.Success)
            {
                Plugin.Log.LogWarning("Model sounds: couldn't load " + path + ": " + req.error);
                return null;
            }
            var clip = DownloadHandlerAudioClip.GetContent(req);
            if (clip == null || clip.length <= 0f) { Plugin.Log.LogWarning("Model sounds: " + path + " is empty or an unsupported format"); return null; }
            return clip;
        }

        /// <summary>
        /// Scales a loaded clip so its loudest sample sits at 0.97 of full scale, in place. A clip that
        /// is silent or already peaks above 0.95 is left alone. Clips whose data isn't loaded are skipped.
        /// </summary>
        static void Normalize(AudioClip clip)
        {
            try
            {
                if (clip.loadType != AudioClipLoadType.DecompressOnLoad && clip.loadState != AudioDataLoadState.Loaded) return;
                // samples counts per channel, so interleaved data needs samples × channels floats.
                var data = new float[clip.samples * clip.channels];
                if (!clip.GetData(data, 0)) return;
                float peak = 0f;
                foreach (var v in data) { var a = v < 0f ? -v : v; if (a > peak) peak = a; }
                // Below 0.0001 the clip is treated as silent, which keeps the gain from blowing
                // up.
                if (peak < 0.0001f || peak > 0.95f) return; 
                // A clip peaking at 0.5 gets ×1.94.
                float mult = 0.97f / peak;
                for (int i = 0; i < data.Length; i++) data[i] *= mult;
                clip.SetData(data, 0);
                Plugin.Log.LogInfo($"Model sounds: {clip.name} boosted x{mult:0.0} to full level");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Model sounds: couldn't normalize " + clip.name + ": " + e.Message); }
        }

        /// <summary>
        /// Reads a .wav's bytes itself, into an AudioClip (8, 16, 24 or 32-bit integer PCM, or 32-bit
        /// float) - or null if it's not a kind of file this reads.
        /// </summary>
        internal static AudioClip DecodeWav(byte[] d, string name)
        {
            // 44 bytes is the smallest plain header; "RIFF" sits at offset 0 and "WAVE" at 8.
            if (d.Length < 44 || System.Text.Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(d, 8, 4) != "WAVE") return null;
            int format = 0, channels = 0, rate = 0, bits = 0;
            int dataAt = -1, dataLen = 0;
            // The first chunk starts right after the 12-byte RIFF header.
            int at = 12;
            // Walk the chunks ("fmt " says what the audio is, "data" is the audio).
            // A chunk with a bad length means a file that's cut short, so stop.
            while (at + 8 <= d.Length)
            {
                var id = System.Text.Encoding.ASCII.GetString(d, at, 4);
                int len = BitConverter.ToInt32(d, at + 4);
                // A length with the top bit set reads as negative and ends the walk.
                if (len < 0) break;
                if (id == "fmt ")
                {
                    format = BitConverter.ToInt16(d, at + 8);
                    channels = BitConverter.ToInt16(d, at + 10);
                    rate = BitConverter.ToInt32(d, at + 12);
                    bits = BitConverter.ToInt16(d, at + 22);
                    // -2 is 0xFFFE as a signed short, the extensible format; the real format code
                    // is the first two bytes of the sub-format GUID, 24 bytes into the chunk body.
                    if (format == -2 && len >= 26) format = BitConverter.ToInt16(d, at + 32);
                }
                else if (id == "data") { dataAt = at + 8; dataLen = Math.Min(len, d.Length - dataAt); break; }
                // Chunks are padded to an even length: a 7-byte chunk takes 8 + 7 + 1 = 16 bytes.
                at += 8 + len + (len & 1);
            }
            if (dataAt < 0 || channels <= 0 || rate <= 0) return null;
            int bytes = bits / 8;
            if (bytes <= 0 || (format != 1 && !(format == 3 && bits == 32))) return null;
            // Counts interleaved samples, not frames: 1000 bytes of 16-bit data is 500 samples,
            // trimmed to a multiple of channels so no frame is split.
            int sampleCount = dataLen / bytes;
            sampleCount -= sampleCount % channels;
            if (sampleCount <= 0) return null;
            var s = new float[sampleCount];
            int f = dataAt;
            for (int i = 0; i < sampleCount; i++)
            {
                // 8-bit is unsigned around 128, the others signed; dividing by 2^(bits-1) maps
                // full scale to -1..1. For 24-bit, the sbyte cast on the top byte carries the
                // sign.
                if (format == 3) s[i] = BitConverter.ToSingle(d, f);
                else if (bits == 8) s[i] = (d[f] - 128) / 128f;
                else if (bits == 16) s[i] = BitConverter.ToInt16(d, f) / 32768f;
                else if (bits == 24) s[i] = ((d[f] | (d[f + 1] << 8) | ((sbyte)d[f + 2] << 16))) / 8388608f;
                else if (bits == 32) s[i] = BitConverter.ToInt32(d, f) / 2147483648f;
                else return null;
                f += bytes;
            }
            // Create wants frames per channel: 1000 stereo samples make a 500-frame clip.
            var clip = AudioClip.Create(name, sampleCount / channels, channels, rate, false);
            clip.SetData(s, 0);
            return clip;
        }

        /// <summary>Adds a checkbox for each loaded sound file to the config file (under "My
        /// spawn sounds" / "My death sounds"): the worn model's sounds normally, or the ticked ones when any are ticked.</summary>
        public static void BindChoices(ConfigFile config)
        {
            for (byte kind = Spawn; kind <= Death; kind++)
            {
                string section = kind == Spawn ? "My spawn sounds" : "My death sounds";
                for (int mi = 0; mi < modelOrder.Length; mi++)
                {
                    var names = fileNames[kind][mi];
                    // Null only when Load hasn't run.
                    if (names == null) continue;
                    for (int ci = 0; ci < names.Count; ci++)
                    {
                        // The key is built from model and file name, so a renamed file gets a new
                        // key and its tick doesn't carry over.
                        var e = config.Bind(section, SafeKey(modelOrder[mi] + " - " + names[ci]), false,
                            "Use " + modelOrder[mi] + "'s " + names[ci] + " as one of YOUR " + (kind == Spawn ? "spawn" : "death") + " sounds, whatever model you wear. Tick several to shuffle between them (no repeats). Nothing ticked = the worn model's own sounds. Everyone hears your pick.");
                        // Holds indices into clips, so they only name the right sound for the
                        // lists loaded when this ran.
                        personal[kind].Add((mi, ci, e));
                    }
                }
            }
        }

        // Config keys can't safely contain '=', line breaks, tabs, backslashes, quotes or brackets.
        static string SafeKey(string k)
        {
            var o = new System.Text.StringBuilder(k.Length);
            // Each listed character becomes an underscore, e.g. "A=B" turns into "A_B".
            foreach (var c in k) o.Append("=\n\t\\\"'[]".IndexOf(c) >= 0 ? '_' : c);
            return o.ToString();
        }

        // Playlists per (kind, model): each one plays through its sounds before any repeat.
        // Your own chosen sounds get one per kind; it's dropped when the set of ticked sounds changes.
        static readonly Dictionary<(byte, int), Queue<int>> playlists = new Dictionary<(byte, int), Queue<int>>();
        /// <summary>
        /// Kept across refills so a fresh shuffle doesn't start with the sound that just played.
        /// </summary>
        static readonly Dictionary<(byte, int), int> lastPick = new Dictionary<(byte, int), int>();
        /// <summary>
        /// The last ticked set per kind, as text; when it differs, the personal playlist is thrown
        /// away.
        /// </summary>
        static readonly string[] poolSignature = new[] { "", "" };

        /// <summary>The ticked sound files for a kind (0 = spawn, 1 = death), as
        /// (model index, clip index) pairs - empty when none are ticked.</summary>
        static List<(int, int)> PersonalPool(byte kind)
        {
            var pool = new List<(int, int)>();
            foreach (var e in personal[kind])
                if (e.on.Value) pool.Add((e.mi, e.ci));
            return pool;
        }

        /// <summary>Next of the model's own sounds for a kind, with no repeats until each has played. Returns -1 for none.</summary>
        static int NextPick(byte kind, int mi)
        {
            int count = clips[kind][mi].Count;
            if (count == 0) return -1;
            // A single clip needs no playlist.
            if (count == 1) return 0;

            var key = (kind, mi);
            if (!playlists.TryGetValue(key, out var list) || list.Count == 0)
            {
                var order = new List<int>();
                for (int i = 0; i < count; i++) order.Add(i);
                // Fisher-Yates shuffle; the int Range excludes its max, so j is 0..i.
                for (int i = count - 1; i > 0; i--) { int j = UnityEngine.Random.Range(0, i + 1); (order[i], order[j]) = (order[j], order[i]); }
                // not twice in a row across the wrap
                if (lastPick.TryGetValue(key, out int last) && order[0] == last) (order[0], order[count - 1]) = (order[count - 1], order[0]);
                playlists[key] = list = new Queue<int>(order);
            }
            // Recorded for the wrap check on the next refill.
            int pick = list.Dequeue(); lastPick[key] = pick; return pick;
        }

        /// <summary>Next sound from your own chosen pool, with no repeats until each has played.</summary>
        static (int mi, int ci) NextFromPool(byte kind, List<(int mi, int ci)> pool)
        {
            // Tuples print as "(0, 2)", so two ticks give e.g. "(0, 2),(3, 1)".
            string sig = string.Join(",", pool);
            // -1 in the model slot can't collide with a real model's playlist, whose index is 0 or
            // more.
            var key = (kind, -1);
            if (sig != poolSignature[kind]) { poolSignature[kind] = sig; playlists.Remove(key); }
            int count = pool.Count;
            // Choose only calls this with a non-empty pool, so count is at least 1.
            if (count == 1) return pool[0];
            if (!playlists.TryGetValue(key, out var list) || list.Count == 0)
            {
                var order = new List<int>();
                for (int i = 0; i < count; i++) order.Add(i);
                for (int i = count - 1; i > 0; i--) { int j = UnityEngine.Random.Range(0, i + 1); (order[i], order[j]) = (order[j], order[i]); }
                if (lastPick.TryGetValue(key, out int last) && order[0] == last) (order[0], order[count - 1]) = (order[count - 1], order[0]);
                playlists[key] = list = new Queue<int>(order);
            }
            // The playlist holds positions in the pool, turned into (model, clip) here.
            int pick = list.Dequeue(); lastPick[key] = pick; return pool[pick];
        }

        static (int mi, int ci) Choose(byte kind, int wornModel)
        {
            var pool = PersonalPool(kind);
            // Ticked sounds win over the worn model, so the model returned can differ from the one
            // worn.
            if (pool.Count > 0) return NextFromPool(kind, pool);
            // The clip index is -1 when the worn model has no sounds loaded.
            return (wornModel, NextPick(kind, wornModel));
        }

        static bool IsLocal(PlayerControllerB p)
            => GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == p;

        static readonly Dictionary<int, float> lastSpawn = new Dictionary<int, float>();

        /// <summary>Plays a spawn sound for the local player and sends the pick to everyone else in the lobby.</summary>
        public static void Play(PlayerControllerB player, string model)
        {
            if (!Plugin.spawnSounds.Value || player == null || player.isPlayerDead) return;
            if (!IsLocal(player)) return; // each client plays only for the local player; sent to everyone else below
            int mi = ModelIndex(model);
            if (mi < 0) { Plugin.Log.LogWarning("Model sounds: unknown model \"" + model + "\""); return; }

            // A spawn can be triggered several times in a row; a short cooldown per player keeps it
            // to one voice line.
            int key = player.GetInstanceID();
            // Time.time is in seconds: with a cooldown of 2 and a sound at 10.0, nothing plays
            // again before 12.0.
            if (lastSpawn.TryGetValue(key, out float last) && Time.time - last < Plugin.spawnSoundCooldown.Value)
            {
                Plugin.Log.LogInfo("Model sounds: spawn sound for " + model + " skipped (cooldown)");
                return;
            }

            // pick is a model index, which can differ from mi when it comes from the personal
            // pool.
            var (pick, ci) = Choose(Spawn, mi);
            if (ci < 0) { Plugin.Log.LogInfo("Model sounds: no spawn sounds for " + model + " (none loaded in sounds/" + model + "/spawn, none ticked)"); return; }
            // The cooldown starts only once a sound is actually found.
            lastSpawn[key] = Time.time;
            PlayLocal(Spawn, player, pick, ci);
            // Only the indices go out; each receiver plays its own clip at those indices.
            SoundNet.Send(Spawn, player, pick, ci);
        }

        /// <summary>Plays a death sound for the local player and sends the pick to everyone else. Works even with spawn sounds turned off.</summary>
        public static void PlayDeath(PlayerControllerB player, string model)
        {
            // No dead check here, unlike Play: this runs for a player who has died.
            if (!Plugin.deathSounds.Value || player == null || !IsLocal(player)) return;
            int mi = ModelIndex(model);
            if (mi < 0) { Plugin.Log.LogWarning("Model sounds: unknown model \"" + model + "\""); return; }

            Plugin.Log.LogInfo("Model sounds: " + player.playerUsername + " died wearing " + model);
            var (pick, ci) = Choose(Death, mi);
            if (ci < 0) { Plugin.Log.LogInfo("Model sounds: no death sounds for " + model + " (none loaded in sounds/" + model + "/death, none ticked)"); return; }
            PlayLocal(Death, player, pick, ci);
            SoundNet.Send(Death, player, pick, ci);
        }

        public static void PlayLocal(byte kind, PlayerControllerB player, int mi, int clipIndex)
        {
            // The indices can come from another player, so out-of-range values are dropped.
            if (player == null || mi < 0 || mi >= modelOrder.Length || kind > Death) return;
            // The receiver's own settings decide whether it plays, not the sender's.
            if (kind == Spawn && !Plugin.spawnSounds.Value) return;
            if (kind == Death && !Plugin.deathSounds.Value) return;
            // A missing clip means this player's sound files differ from the sender's.
            var list = clips[kind][mi];
            if (clipIndex < 0 || clipIndex >= list.Count)
            {
                Plugin.Log.LogWarning(string.Format("Model sounds: no {0} sound #{1} for {2} here ({3} loaded) - different sound files than the other player?", kind == Spawn ? "spawn" : "death", clipIndex, modelOrder[mi], list.Count));
                return;
            }

            var clip = list[clipIndex];
            Plugin.Log.LogInfo("Model sounds: playing " + (kind == Spawn ? "spawn" : "death") + " sound " + clip.name + " (" + modelOrder[mi] + ") for " + player.playerUsername);
            float volume = Mathf.Max(0f, Plugin.spawnSoundVolume.Value);
            if (player.movementAudio != null)
            {
                float baseVol = player.movementAudio.volume;
                // The one-shot scale multiplies the source's volume, so dividing gives about the
                // configured level: base 0.5 and volume 1 give a scale of 2. At 0.05 or below the
                // volume is used directly, without dividing by a tiny base.
                player.movementAudio.PlayOneShot(clip, baseVol > 0.05f ? volume / baseVol : volume); // positional, like the voice
            }
            else
            {
                // Plays at the dead body when there is one, otherwise at the player.
                var pos = player.deadBody != null ? player.deadBody.transform.position : player.transform.position;
                // One unit up from the position; volume clamped to 0..1.
                AudioSource.PlayClipAtPoint(clip, pos + Vector3.up, Mathf.Clamp01(volume));
            }
        }
    }
}
