// The start: a console host doing what the game, BepInEx and ModelReplacementAPI do for the plugin.
// It sets the BepInEx root, builds the lobby, hosts or joins one over loopback when asked, loads the
// plugin as the chainloader does, then reads one line at a time, runs frames and prints the log.
// The input lines are listed in README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using ModelReplacement;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;

// Parses the command line into a BepInEx root, a player count and an optional host or join port,
// builds the lobby, starts the network if asked and loads the plugin, then hands each input line
// to Command. Command changes the scene and steps one frame after every change, except for lines
// that only read (state, scanner) or advance time themselves (run, click). The rest dictionary
// links the suit line, which records a model's pose as it is put on, to State, which prints each
// bone that has since left that pose. Bad lines are reported and skipped; quit or the end of input
// shuts the network down.
const float Frame = 1f / 60f;
string root = ".", mode = null;
int port = 7777, players = 4;
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--root": root = args[++i]; break;
        case "--players": players = int.Parse(args[++i]); break;
        case "--host":
        case "--join":
            mode = args[i];
            // The port is optional: it is taken only when the next argument parses as a number, so
            // "--join 9000" joins port 9000, while "--host --players 2" keeps 7777 and goes on to
            // read --players.
            if (i + 1 < args.Length && int.TryParse(args[i + 1], out int p)) { port = p; i++; }
            break;
        default:
            Console.WriteLine("usage: example [--root DIR] [--players N] [--host [PORT] | --join [PORT]]");
            return 2;
    }
}

// The root must be set first: PluginPath and ConfigPath are derived from it, and the plugin's base
// constructor places its config file under ConfigPath.
Paths.SetRoot(root);
System.IO.Directory.CreateDirectory(Paths.PluginPath);
Console.WriteLine("BepInEx root: " + Paths.BepInExRootPath);
// Index 0 starts as the local player, as it stays for the host and an offline run; a joining
// process switches once it learns its id.
StartOfRound round = Lobby.Build(players, 0);
var network = new NetworkManager();
// The network starts before LoadPlugins, so a plugin loaded while hosting or joining finds the
// manager already listening and NetworkManager.Singleton set.
if (mode == "--host" && !network.StartHost(port)) { Console.WriteLine("could not host on port " + port); return 1; }
if (mode == "--join")
{
    if (!network.StartClient(port)) { Console.WriteLine("could not join the lobby on port " + port); return 1; }
    // The host hands out client ids 1, 2, ... in order of connection, and the id is used as the
    // player index, so the first process to join controls Player1.
    Lobby.SetLocal((int)network.LocalClientId);
}
if (mode != null) Console.WriteLine((mode == "--host" ? "hosting" : "joined") + " on 127.0.0.1:" + port + " as client " + network.LocalClientId);
Console.WriteLine("you are " + round.localPlayerController.playerUsername);
Chainloader.LoadPlugins(typeof(ValdeVan.Plugin).Assembly);
EngineLoop.Step(Frame);

// Per player, every transform of the replacement model with the local position and rotation it had
// right after its suit was put on; a later suit replaces the entry.
var rest = new Dictionary<PlayerControllerB, Dictionary<Transform, (Vector3, Quaternion)>>();
string line;
while ((line = Console.ReadLine()) != null)
{
    // Blank lines and lines starting with # are skipped without being echoed.
    string[] a = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0 || a[0].StartsWith("#")) continue;
    Console.WriteLine("> " + line.Trim());
    try
    {
        if (!Command(a)) break;
    }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
    {
        Console.WriteLine("? " + e.Message + " (the lines are listed in README.md)");
    }
}
network.Shutdown();
return 0;

// Every branch that breaks reaches the single frame step at the end, so each change is seen after
// one frame; run and click step frames themselves, and state and scanner only read and step none.
bool Command(string[] a)
{
    switch (a[0])
    {
        case "quit": return false;
        case "run": EngineLoop.Run(F(a[1]), Frame); return true;
        case "suit":
            PlayerControllerB who = Player(a[1]);
            // The suit name is the rest of the line rejoined with single spaces, so names with
            // spaces work. When no replacement comes back, rest keeps whatever pose was recorded
            // for that player before.
            BodyReplacementBase body = ModelReplacementAPI.SetPlayerSuit(who, string.Join(" ", a.Skip(2)));
            Console.WriteLine(who.playerUsername + " wears " + (body != null ? body.GetType().Name : "the vanilla body"));
            if (body != null && body.replacementModel != null)
                rest[who] = body.replacementModel.GetComponentsInChildren<Transform>(true).ToDictionary(t => t, t => (t.localPosition, t.localRotation));
            break;
        case "move": Player(a[1]).transform.position = V(a, 2); break;
        case "turn":
            Player(a[1]).transform.rotation = Quaternion.Euler(0f, F(a[2]), 0f);
            Player(a[1]).gameplayCamera.transform.localRotation = Quaternion.Euler(a.Length > 3 ? F(a[3]) : 0f, 0f, 0f);
            break;
        case "enemy":
            if (a[1] == "kill") Enemy(a[2]).isEnemyDead = true;
            else Lobby.AddEnemy(a[1], V(a, 2));
            break;
        case "speak":
            var voice = round.voiceChatModule.FindPlayer(Player(a[1]).playerUsername);
            voice.IsSpeaking = a.Length > 2;
            voice.Amplitude = a.Length > 2 ? F(a[2]) : 0f;
            break;
        case "press": Keyboard.current.Press((Key)Enum.Parse(typeof(Key), a[1], true)); break;
        case "click":
            Mouse.current.Click();
            EngineLoop.Step(Frame);
            Scanners();
            return true;
        case "type": round.localPlayerController.isTypingChat = a[1] == "on"; break;
        case "pickup": Player(a[1]).GrabObject(Lobby.AddItem("Flashlight", Player(a[1]).transform.position)); break;
        case "drop": Player(a[1]).DiscardHeldObject(); break;
        case "kill": Player(a[1]).KillPlayer(Vector3.zero); break;
        case "state": State(Player(a[1])); return true;
        case "scanner": Scanners(); return true;
        default: throw new FormatException("unknown line \"" + a[0] + "\"");
    }
    EngineLoop.Step(Frame);
    return true;
}

// Matches the username ignoring case or the client id as text, so "player1" and "1" both find
// Player1 as the lobby names them.
PlayerControllerB Player(string name)
    => round.allPlayerScripts.FirstOrDefault(p => p.playerUsername.Equals(name, StringComparison.OrdinalIgnoreCase) || p.playerClientId.ToString() == name)
       ?? throw new ArgumentException("no player " + name);

EnemyAI Enemy(string name)
    => RoundManager.Instance.SpawnedEnemies.LastOrDefault(e => e.name == name) ?? throw new ArgumentException("no enemy " + name);

// Numbers are read in the invariant culture, so "0.5" works on every locale and "0,5" fails with
// FormatException.
float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

Vector3 V(string[] a, int i) => new(F(a[i]), F(a[i + 1]), F(a[i + 2]));

// What a look at the player shows: the model, its scripts, blend shapes, the bones away from rest,
// the colours and offsets of the materials its scripts took copies of, and the scanner in its hands.
void State(PlayerControllerB p)
{
    BodyReplacementBase body = p.GetComponent<BodyReplacementBase>();
    Console.WriteLine(p.playerUsername + ": " + (p.isPlayerDead ? "dead" : "alive") + " at " + p.transform.position + ", " + (body != null ? body.GetType().Name : "vanilla body"));
    Scanner(p);
    if (body == null || body.replacementModel == null) return;
    GameObject model = body.replacementModel;
    // Only the components on the model's root are listed, with (off) after disabled ones.
    Console.WriteLine("  scripts: " + string.Join(", ", model.GetComponents<MonoBehaviour>().Select(m => m.GetType().Name + (m.enabled ? "" : " (off)"))));
    foreach (SkinnedMeshRenderer r in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        if (r.sharedMesh.blendShapeCount > 0)
            Console.WriteLine("  shapes on " + r.name + ": " + string.Join(", ", Enumerable.Range(0, r.sharedMesh.blendShapeCount).Select(i => r.sharedMesh.GetBlendShapeName(i) + " " + r.GetBlendShapeWeight(i).ToString("0.0", CultureInfo.InvariantCulture))));
    foreach (var (t, (pos, rot)) in rest.TryGetValue(p, out var pose) ? pose : new())
    {
        // moved is in millimetres: 0.0003 m of drift prints as 0.3 mm. A bone is printed only past
        // 0.05 degree or 0.05 mm.
        float angle = Quaternion.Angle(rot, t.localRotation), moved = (t.localPosition - pos).magnitude * 1000f;
        if (t && (angle > 0.05f || moved > 0.05f))
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  bone {0}: turned {1:0.0} deg{2}", t.name, angle, moved > 0.05f ? string.Format(CultureInfo.InvariantCulture, ", moved {0:0.0} mm", moved) : ""));
    }
    foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
        foreach (Material m in r.sharedMaterials.Where(m => m.name.EndsWith(" (Instance)")))
        {
            // A colour equal to default(Color) is left out, as are a zero intensity and a zero
            // offset, and a material with nothing left is not printed.
            var props = new[] { "_BaseColor", "_EmissiveColor", "_EmissiveColorLDR" }.Where(n => !m.GetColor(n).Equals(default(Color))).Select(n => n + " " + m.GetColor(n)).ToList();
            if (m.GetFloat("_EmissiveIntensity") != 0f) props.Add("_EmissiveIntensity " + m.GetFloat("_EmissiveIntensity").ToString("0.00", CultureInfo.InvariantCulture));
            if (m.GetTextureOffset("_BaseColorMap").x != 0f || m.GetTextureOffset("_BaseColorMap").y != 0f) props.Add("offset " + m.GetTextureOffset("_BaseColorMap"));
            if (props.Count == 0) continue;
            Console.WriteLine("  material " + m.name + ": " + string.Join(", ", props));
        }
    if (body.replacementDeadBody != null)
        Console.WriteLine("  dead body copy at " + body.replacementDeadBody.transform.position + ", OnDeath triggered on: "
            + string.Join(", ", body.replacementDeadBody.GetComponentsInChildren<Animator>(true).Where(x => x.GetBool("OnDeath")).Select(x => x.name)));
}

// Where the player's scanners are: the world one against the hands holding it (the model's, else
// the vanilla rig's), the first-person one on the camera.
void Scanner(PlayerControllerB p)
{
    BodyReplacementBase body = p.GetComponent<BodyReplacementBase>();
    Animator anim = body != null && body.replacementModel != null ? body.replacementModel.GetComponentInChildren<Animator>() : null;
    // Without a replacement model holding an Animator, the hands come from the vanilla rig, found
    // by the names hand.R and hand.L that the lobby gives them.
    Transform hand = anim != null ? anim.GetBoneTransform(HumanBodyBones.RightHand) : p.thisPlayerBody.GetComponentsInChildren<Transform>().First(t => t.name == "hand.R");
    Transform support = anim != null ? anim.GetBoneTransform(HumanBodyBones.LeftHand) : p.thisPlayerBody.GetComponentsInChildren<Transform>().First(t => t.name == "hand.L");
    // The world scanner is matched by this player's name, the first-person one only for the local
    // player; a parented scanner prints its local placement, an unparented one its world position
    // and distance to each hand.
    foreach (Transform s in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.name == "BarcodeScanner (" + p.playerUsername + ")" || (t.name == "BarcodeScanner (first person)" && p == round.localPlayerController)))
        Console.WriteLine(s.parent != null
            ? "  " + s.name + ": " + (s.gameObject.activeSelf ? "shown" : "hidden") + " on " + s.parent.name + " at " + s.localPosition
            : string.Format(CultureInfo.InvariantCulture, "  {0}: at {1}, right hand {2:0.00} m from it, left hand {3:0.00} m", s.name, s.position, Vector3.Distance(hand.position, s.position), Vector3.Distance(support.position, s.position)));
}

// The scan's traces in the scene: laser beams, dots and their lights.
void Scanners()
{
    foreach (LineRenderer l in UnityEngine.Object.FindObjectsOfType<LineRenderer>())
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "laser from {0} to {1}, width {2:0.000}", l.GetPosition(0), l.GetPosition(1), l.widthMultiplier));
    foreach (HDAdditionalLightData d in UnityEngine.Object.FindObjectsOfType<HDAdditionalLightData>())
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "red dot at {0}, light {1:0} lm, range {2:0.0} m", d.transform.parent.position, d.intensity, d.range));
}
