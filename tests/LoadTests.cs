/*
 * Starts the plugin in a fresh root folder and checks the config file it writes and that suit
 * names edited into that file are read back on the next start. It also checks that with no asset
 * bundle nothing is registered, logged as loaded or created.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ModelReplacement;
using Xunit;

namespace ValdeVan.Tests;

public class LoadTests
{
    [Fact]
    public void Load_writes_the_config_keeps_a_saved_value_and_registers_every_suit_name()
    {
        string root = Host.NewRoot();
        Host.Start(root);
        string cfg = Path.Combine(root, "config", "com.dorvevia.valdevan.cfg");
        Assert.Contains("Noelle suits = Noelle V2", File.ReadAllText(cfg));
        Assert.Contains("Laser range = 30", File.ReadAllText(cfg));
        // One "-> suit" line is expected per registered suit, ten with the written defaults.
        Assert.Equal(10, Regex.Matches(Host.Log, "-> suit ").Count);
        Assert.EndsWith("[Info:valdevan] valdevan 0.13.2 loaded", Host.Log.TrimEnd());

        // Pads the suit list with spaces, an empty entry and a trailing comma, and sets Loudness
        // to 9, so the second start has to parse and keep what was typed.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Noelle suits = Noelle V2", "Noelle suits =  Noelle V2, ,Orange suit,").Replace("Loudness = 2", "Loudness = 9"));
        var round = Host.Start(root);
        Assert.Equal(new[] { "Noelle V2", "Orange suit" }, Regex.Matches(Host.Log, "MRNOELLE -> suit \"(.*)\"").Select(m => m.Groups[1].Value));
        Assert.IsType<MRNOELLE>(ModelReplacementAPI.SetPlayerSuit(round.allPlayerScripts[1], "orange SUIT"));
        // The saved Loudness of 9 is expected to show up as a volume of 4.
        Assert.Equal(4f, Plugin.spawnSoundVolume.Value);
        Assert.Contains("Orange suit", File.ReadAllText(cfg));
    }

    [Fact]
    public void Without_a_bundle_nothing_is_registered_or_started()
    {
        // Assets.Bundles is static, so its entries are copied out first and put back in finally
        // for the tests that run after.
        var bundles = Assets.Bundles.ToDictionary(b => b.Key, b => b.Value);
        Assets.Bundles.Clear();
        try
        {
            Host.Start();
            Assert.Contains("[Error:valdevan] No asset bundles loaded; no models registered.", Host.Log);
            Assert.DoesNotContain("-> suit", Host.Log);
            Assert.DoesNotContain("valdevan 0.13.2 loaded", Host.Log);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<ScannerManager>());
        }
        finally
        {
            foreach (var b in bundles) Assets.Bundles[b.Key] = b.Value;
        }
    }
}
