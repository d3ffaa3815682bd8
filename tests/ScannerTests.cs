/*
 * Drives the barcode scanner through simulated keyboard and mouse input against the plugin running
 * in this process, then checks what appears in the scene: the scanner on the model and in first
 * person, the laser line, the dot light and the logged beep. Press and Click each step one frame
 * after the input, so the result can be checked straight away, and Run is given the seconds a
 * timed check needs. The lobby tests join Peer clients over loopback and compare the equip and
 * scan messages they record, with Seen collapsing repeats. Tests that edit the config restart the
 * plugin on the same NewRoot folder.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using static ValdeVan.Tests.Host;

namespace ValdeVan.Tests;

// Jobs 12 and 13: the barcode scanner, held, scanning, and synced to the lobby.
public class ScannerTests
{
    /// <summary>
    /// Finds a scanner by its object name, such as 'BarcodeScanner (Player0)' on player 0's model
    /// or 'BarcodeScanner (first person)'; it returns null when none exists, which is how the tests
    /// check that it was put away.
    /// </summary>
    private static GameObject Scanner(string holder) => Object.FindObjectsOfType<Transform>().Select(t => t.gameObject).FirstOrDefault(g => g.name == "BarcodeScanner (" + holder + ")");

    // The messages a peer got, a resend of the same state counted once.
    private static string[] Seen(Peer peer) => peer.Scans.Where((m, i) => i == 0 || m != peer.Scans[i - 1]).ToArray();

    /// <summary>
    /// Stepping one Frame after the press means a frame has seen the key before the test inspects
    /// the scene.
    /// </summary>
    private static void Press(Key key)
    {
        Keyboard.current.Press(key);
        EngineLoop.Step(Frame);
    }

    private static void Click()
    {
        Mouse.current.Click();
        EngineLoop.Step(Frame);
    }

    [Fact]
    public void The_equip_key_takes_the_scanner_into_the_models_hands_and_a_click_scans_the_wall()
    {
        Start();
        GameObject model = Dress(0, "Burntrap").replacementModel;
        Animator rig = model.GetComponentInChildren<Animator>();
        // Backslash is the default equip key; the 0.2 s run lets the scanner settle into the hands
        // before the distances are measured.
        Press(Key.Backslash);
        Run(0.2f);
        GameObject held = Scanner("Player0"), firstPerson = Scanner("first person");
        // The right hand must be within 0.1 units of the scanner and the left within 0.25, so both
        // hand bones end up on it.
        Assert.InRange(Vector3.Distance(rig.GetBoneTransform(HumanBodyBones.RightHand).position, held.transform.position), 0f, 0.1f);
        Assert.InRange(Vector3.Distance(rig.GetBoneTransform(HumanBodyBones.LeftHand).position, held.transform.position), 0f, 0.25f);
        // The first-person copy hangs under the gameplay camera, apart from the copy held by the
        // model.
        Assert.Same(Player(0).gameplayCamera.transform, firstPerson.transform.parent);
        Assert.True(firstPerson.activeSelf);

        Click();
        LineRenderer laser = Assert.Single(Object.FindObjectsOfType<LineRenderer>());
        Assert.Equal(firstPerson.transform.Find("LaserOrigin").position.ToString(), laser.GetPosition(0).ToString());
        // The laser runs from the first-person scanner's LaserOrigin child to the wall hit point;
        // positions are compared as Unity's two-decimal strings.
        Assert.Equal("(0.00, 1.55, 7.74)", laser.GetPosition(1).ToString());
        HDAdditionalLightData light = Assert.Single(Object.FindObjectsOfType<HDAdditionalLightData>());
        Assert.Equal("BarcodeScanner dot", light.transform.parent.name);
        Assert.Equal("(0.00, 1.55, 7.74)", light.transform.parent.position.ToString());
        // The dot is a single HDRP light whose parent, 'BarcodeScanner dot', sits on the same hit
        // point as the laser's end.
        Assert.InRange(light.intensity, 55f, 60f);
        Assert.Matches(@"\[Audio\] BarcodeScanner beep \(0\.12 s\) at .*, volume 0\.80", Log);
        // After 1.1 s both the laser and the dot are gone, so a scan's visuals last no longer than
        // that.
        Run(1.1f);
        Assert.Empty(Object.FindObjectsOfType<LineRenderer>());
        Assert.Empty(Object.FindObjectsOfType<HDAdditionalLightData>());

        // A second press of the same key removes both copies.
        Press(Key.Backslash);
        Run(0.1f);
        Assert.Null(Scanner("Player0"));
        Assert.Null(Scanner("first person"));
    }

    [Fact]
    public void Clicks_inside_the_cooldown_do_nothing()
    {
        Start();
        Press(Key.Backslash);
        Click();
        // The second click, 0.3 s after the first, adds no laser, so the cooldown is longer than
        // that; the third, 0.2 s later, adds one while the first laser, not yet 1.1 s old, is
        // still there, giving two.
        Run(0.3f);
        Click();
        Assert.Single(Object.FindObjectsOfType<LineRenderer>());
        Run(0.2f);
        Click();
        Assert.Equal(2, Object.FindObjectsOfType<LineRenderer>().Length);
    }

    [Fact]
    public void An_unknown_key_name_falls_back_to_backslash_and_a_known_one_replaces_it()
    {
        string root = NewRoot();
        Start(root);
        string cfg = Path.Combine(root, "config", "com.dorvevia.valdevan.cfg");
        // The first Start writes the config with the default key; 'Shift+B' is not a key name, so
        // after the restart Backslash still equips.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Equip key = Backslash", "Equip key = Shift+B"));
        Start(root);
        Press(Key.Backslash);
        Assert.NotNull(Scanner("Player0"));

        // The lowercase 'numpad5' is accepted and replaces Backslash entirely.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Equip key = Shift+B", "Equip key = numpad5"));
        Start(root);
        Press(Key.Backslash);
        Assert.Null(Scanner("Player0"));
        Press(Key.Numpad5);
        Assert.NotNull(Scanner("Player0"));
    }

    [Fact]
    public void Death_or_an_item_puts_the_scanner_away_and_tells_the_lobby()
    {
        Start();
        // One peer joins the host on a free loopback port and records what the plugin sends.
        Peer other = Peer.Join(Peer.Host());
        Exchange();
        Press(Key.Backslash);
        // Grabbing an item while the scanner is out puts it away, and the equip key does nothing
        // while an item is held.
        Player(0).GrabObject(Lobby.AddItem("Flashlight", Vector3.zero));
        Exchange();
        Assert.Null(Scanner("Player0"));
        Press(Key.Backslash);
        Assert.Null(Scanner("Player0"));

        // After the item is dropped the key works again, and then death puts the scanner away.
        Player(0).DiscardHeldObject();
        Press(Key.Backslash);
        Player(0).KillPlayer(Vector3.zero);
        Exchange();
        Assert.Null(Scanner("Player0"));
        // The item and the death each produce an 'off' after their 'on'; the blocked press sends
        // nothing.
        Assert.Equal(new[] { "from 0: equip player 0 on", "from 0: equip player 0 off", "from 0: equip player 0 on", "from 0: equip player 0 off" }, Seen(other));
    }

    [Fact]
    public void Keys_and_clicks_do_nothing_while_typing_in_the_terminal_or_in_the_menu()
    {
        Start();
        // Each of the three flags alone blocks the equip key: chat typing, the terminal, then the
        // quick menu.
        Player(0).isTypingChat = true;
        Press(Key.Backslash);
        Player(0).isTypingChat = false;
        Player(0).inTerminalMenu = true;
        Press(Key.Backslash);
        Player(0).inTerminalMenu = false;
        Player(0).quickMenuManager.isMenuOpen = true;
        Press(Key.Backslash);
        Assert.Null(Scanner("Player0"));

        Player(0).quickMenuManager.isMenuOpen = false;
        Press(Key.Backslash);
        // Typing in chat also blocks the scan click but leaves the scanner out.
        Player(0).isTypingChat = true;
        Click();
        Assert.Empty(Object.FindObjectsOfType<LineRenderer>());
        Assert.NotNull(Scanner("Player0"));
    }

    [Fact]
    public void The_beep_comes_from_the_sounds_scanner_folder_when_it_holds_one()
    {
        string root = NewRoot();
        // Wav(16) lasts 0.1 s, so the beep is logged as 'boop (0.10 s)' instead of the 0.12 s
        // default beep.
        SoundTests.Sound(root, "scanner/boop.wav", SoundTests.Wav(16));
        Start(root);
        Assert.Contains("[Info:valdevan] Scanner: beep from " + Path.Combine(root, "sounds", "scanner", "boop.wav"), Log);
        Press(Key.Backslash);
        Click();
        Assert.Contains("[Audio] boop (0.10 s)", Log);
    }

    [Fact]
    public void Other_players_see_the_scanner_come_out_scan_and_go_away_and_a_late_joiner_within_five_seconds()
    {
        Start();
        int port = Peer.Host();
        Peer early = Peer.Join(port);
        Exchange();
        Press(Key.Backslash);
        Click();
        Exchange();
        // The late peer joins after the scan, and the scan never reaches it.
        Peer late = Peer.Join(port);
        Run(5f);
        Exchange();
        Press(Key.Backslash);
        Exchange();
        // After the late join and five seconds, 'on' arrives again at both peers; for early a scan
        // line lies between its two 'on' lines, so Seen keeps both.
        Assert.Equal(new[] { "from 0: equip player 0 on", "from 0: scan player 0 (0.00, 1.55, 7.74) hit", "from 0: equip player 0 on", "from 0: equip player 0 off" }, Seen(early));
        Assert.Equal(new[] { "from 0: equip player 0 on", "from 0: equip player 0 off" }, Seen(late));
    }

    [Fact]
    public void The_host_shows_and_relays_a_clients_scan_to_the_others_and_drops_an_index_off_the_list()
    {
        Start();
        int port = Peer.Host();
        Peer sender = Peer.Join(port), other = Peer.Join(port);
        Exchange();
        sender.SendScan(1, 1, true, new Vector3(1.5f, 1.5f, 7.74f), true);
        // Player 7 is off the player list, so this scan is neither shown nor relayed.
        sender.SendScan(1, 7, true, Vector3.zero, false);
        Exchange();
        Assert.NotNull(Scanner("Player1"));
        // A client's scan shows the scanner on that player's model only, with no first-person
        // copy, and the dot sits at the end point that was sent.
        Assert.Null(Scanner("first person"));
        Assert.Equal("(1.50, 1.50, 7.74)", Assert.Single(Object.FindObjectsOfType<HDAdditionalLightData>()).transform.parent.position.ToString());
        Assert.Equal(new[] { "from 0: scan player 1 (1.50, 1.50, 7.74) hit" }, other.Scans);
        // The host relays to the other clients but never back to the sender.
        Assert.Empty(sender.Scans);

        // Killing the scanning player removes its scanner on the host.
        Player(1).KillPlayer(Vector3.zero);
        Run(0.1f);
        Assert.Null(Scanner("Player1"));
    }
}
