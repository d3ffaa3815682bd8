// Stand-in for the game's scene as the host sets it up: the round's managers, the voice chat, a
// small level (a floor and a wall in front of the spawn point, with colliders), the lobby's players
// built like the game's (camera, item holder, vanilla rig and renderers), enemies and items.
using Dissonance;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;

public static class Lobby
{
    public static StartOfRound Build(int playerCount, int localIndex)
    {
        var systems = new GameObject("Systems");
        StartOfRound round = systems.AddComponent<StartOfRound>();
        systems.AddComponent<RoundManager>();
        systems.AddComponent<GameNetworkManager>();
        QuickMenuManager menu = systems.AddComponent<QuickMenuManager>();
        round.voiceChatModule = systems.AddComponent<DissonanceComms>();
        round.collidersAndRoomMaskAndDefault = LayerMask.GetMask("Default", "Room", "Colliders");
        round.playersMask = LayerMask.GetMask("Player");
        Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(40f, 1f, 40f));
        Box("Wall", new Vector3(0f, 2f, 8f), new Vector3(20f, 4f, 0.5f));
        round.allPlayerScripts = new PlayerControllerB[playerCount];
        for (int i = 0; i < playerCount; i++) round.allPlayerScripts[i] = Player(i, menu, round.voiceChatModule);
        SetLocal(localIndex);
        return round;
    }

    // Which player this machine controls: the one whose index is its client id.
    public static void SetLocal(int index)
    {
        StartOfRound round = StartOfRound.Instance;
        round.localPlayerController = GameNetworkManager.Instance.localPlayerController = round.allPlayerScripts[index];
        round.voiceChatModule.LocalPlayerName = round.localPlayerController.playerUsername;
        foreach (PlayerControllerB p in round.allPlayerScripts)
            p.thisPlayerModel.shadowCastingMode = p == round.localPlayerController ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : UnityEngine.Rendering.ShadowCastingMode.On;
    }

    public static EnemyAI AddEnemy(string enemyName, Vector3 position)
    {
        var go = new GameObject(enemyName) { layer = LayerMask.NameToLayer("Enemies") };
        go.transform.position = position;
        var box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 1f, 0f);
        box.size = new Vector3(0.8f, 2f, 0.8f);
        EnemyAI enemy = go.AddComponent<EnemyAI>();
        enemy.enemyType = new EnemyType { enemyName = enemyName, name = enemyName };
        enemy.eye = Child(go.transform, "Eye", new Vector3(0f, 1.6f, 0.2f));
        RoundManager.Instance.SpawnedEnemies.Add(enemy);
        return enemy;
    }

    public static GrabbableObject AddItem(string itemName, Vector3 position)
    {
        var go = new GameObject(itemName);
        go.transform.position = position;
        return go.AddComponent<GrabbableObject>();
    }

    private static PlayerControllerB Player(int index, QuickMenuManager menu, DissonanceComms voice)
    {
        var go = new GameObject("Player" + index) { layer = LayerMask.NameToLayer("Player") };
        go.transform.position = new Vector3(index * 1.5f, 0f, 0f);
        var box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.9f, 0f);
        box.size = new Vector3(0.6f, 1.8f, 0.6f);
        PlayerControllerB p = go.AddComponent<PlayerControllerB>();
        p.playerUsername = "Player" + index;
        p.playerClientId = (ulong)index;
        p.isPlayerControlled = true;
        p.quickMenuManager = menu;
        p.movementAudio = go.AddComponent<AudioSource>();
        p.movementAudio.volume = 0.8f;
        go.AddComponent<ViewStateManager>();
        voice.Join(p.playerUsername);

        Transform model = Child(go.transform, "ScavengerModel", Vector3.zero);
        p.thisPlayerBody = Child(model, "metarig", Vector3.zero);
        p.playerBodyAnimator = p.thisPlayerBody.gameObject.AddComponent<Animator>();
        // The vanilla rig here has only a spine, a chest and two arms with hands, far fewer bones
        // than the game's metarig.
        Transform chest = Child(Child(p.thisPlayerBody, "spine", new Vector3(0f, 0.95f, 0f)), "spine.003", new Vector3(0f, 0.45f, 0f));
        Transform hand = null;
        foreach (string side in new[] { "L", "R" })
        {
            Transform upper = Child(chest, "arm." + side + "_upper", new Vector3(side == "L" ? -0.2f : 0.2f, 0f, 0f));
            hand = Child(Child(upper, "arm." + side + "_lower", new Vector3(0f, -0.28f, 0f)), "hand." + side, new Vector3(0f, -0.26f, 0f));
        }
        p.serverItemHolder = Child(hand, "ServerItemHolder", new Vector3(0f, -0.08f, 0.05f));
        p.thisPlayerModel = Child(model, "LOD1", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        p.thisPlayerModel.localBounds = new Bounds(new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.4f));
        p.thisPlayerModelArms = Child(go.transform, "ScavengerModelArms", Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
        p.thisPlayerModelArms.gameObject.layer = LayerMask.NameToLayer("Arms");
        p.gameplayCamera = Child(Child(go.transform, "CameraContainer", new Vector3(0f, 1.55f, 0f)), "MainCamera", Vector3.zero).gameObject.AddComponent<Camera>();
        return p;
    }

    private static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go.transform;
    }

    private static void Box(string name, Vector3 position, Vector3 size)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("Room") };
        go.transform.position = position;
        go.AddComponent<BoxCollider>().size = size;
    }
}
