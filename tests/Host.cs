// Starts the plugin the way the example host does (BepInEx root, lobby, chainloader, first frame),
// as a fresh start of the game each time, and keeps what it printed.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using ValdeVan;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValdeVan.Tests;

internal static class Host
{
    public const float Frame = 1f / 60f;
    private static StringWriter output = new();

    public static string Log => output.ToString();

    public static string NewRoot()
    {
        string root = Path.Combine(Path.GetTempPath(), "valdevan-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "plugins"));
        return root;
    }

    public static StartOfRound Start(string root = null, int localIndex = 0)
    {
        Peer.CloseAll();
        Unity.Netcode.NetworkManager.Singleton?.Shutdown();
        EngineLoop.Reset();
        UnityEngine.Random.InitState(7);
        Restart();
        Paths.SetRoot(root ?? NewRoot());
        output = new StringWriter();
        Console.SetOut(output);
        StartOfRound round = Lobby.Build(4, localIndex);
        Chainloader.LoadPlugins(typeof(Plugin).Assembly);
        EngineLoop.Step(Frame);
        return round;
    }

    public static PlayerControllerB Player(int index) => StartOfRound.Instance.allPlayerScripts[index];

    public static BodyReplacementBase Dress(int index, string suit) => ModelReplacementAPI.SetPlayerSuit(Player(index), suit);

    public static Transform Bone(GameObject model, string name) => model.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    public static void Run(float seconds) => EngineLoop.Run(seconds, Frame);

    // Frames in real time too, long enough for messages to cross loopback and back.
    public static void Exchange()
    {
        for (int i = 0; i < 25; i++)
        {
            EngineLoop.Step(Frame);
            System.Threading.Thread.Sleep(10);
        }
    }

    // What a new process starts without: the static state the plugin and the API kept from the
    // last start (the loaded bundles stay, as they cannot be loaded twice).
    private static void Restart()
    {
        Clear(typeof(ModelReplacementAPI), "suits");
        foreach (IList list in (IList[])Field(typeof(SpawnSounds), "personal").GetValue(null)) list.Clear();
        Clear(typeof(SpawnSounds), "playlists");
        Clear(typeof(SpawnSounds), "lastPick");
        Clear(typeof(SpawnSounds), "lastSpawn");
        Array.Fill((string[])Field(typeof(SpawnSounds), "poolSignature").GetValue(null), "");
        Field(typeof(ScannerNet), "registeredOn").SetValue(null, null);
        Field(typeof(SoundNet), "registeredOn").SetValue(null, null);
    }

    private static FieldInfo Field(Type t, string name) => t.GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

    private static void Clear(Type t, string name) => ((IDictionary)Field(t, name).GetValue(null)).Clear();
}
