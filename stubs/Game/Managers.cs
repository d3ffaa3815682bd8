// Stand-in for the game's round and network managers and the small game classes the plugin
// touches (enemies, items, dead bodies, the quick menu, audio occlusion).
using System.Collections.Generic;
using Dissonance;
using GameNetcodeStuff;
using UnityEngine;

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public DissonanceComms voiceChatModule;
    public int collidersAndRoomMaskAndDefault;
    public int playersMask;

    private void Awake() => Instance = this;

    // The voice chat's state of every other player, as the game hands it out.
    public void RefreshPlayerVoicePlaybackObjects()
    {
        foreach (PlayerControllerB p in allPlayerScripts)
            if (p != localPlayerController && p.isPlayerControlled)
                p.voicePlayerState = voiceChatModule.FindPlayer(p.playerUsername);
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance { get; private set; }

    public List<EnemyAI> SpawnedEnemies = new();

    private void Awake() => Instance = this;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
}

public class EnemyAI : MonoBehaviour
{
    public EnemyType enemyType;
    public Transform eye;
    public bool isEnemyDead;
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}

public class GrabbableObject : MonoBehaviour
{
}

public class DeadBodyInfo : MonoBehaviour
{
}

public class OccludeAudio : MonoBehaviour
{
}
