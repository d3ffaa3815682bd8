// Stand-in for the game's player: the fields the plugin reads, set up by Lobby, and what the host
// does to a player (kill, pick up, drop).
using Dissonance;
using UnityEngine;

namespace GameNetcodeStuff;

public class PlayerControllerB : MonoBehaviour
{
    public string playerUsername = "Player";
    public ulong playerClientId;
    public bool isPlayerControlled;
    public bool isPlayerDead;
    public bool isTypingChat;
    public bool inTerminalMenu;
    public bool inSpecialInteractAnimation;
    public bool isHoldingObject;
    public Camera gameplayCamera;
    public Transform serverItemHolder;
    public Transform thisPlayerBody;
    public SkinnedMeshRenderer thisPlayerModel;
    public SkinnedMeshRenderer thisPlayerModelArms;
    public Animator playerBodyAnimator;
    public AudioSource movementAudio;
    public DeadBodyInfo deadBody;
    public GrabbableObject currentlyHeldObjectServer;
    public QuickMenuManager quickMenuManager;
    public VoicePlayerState voicePlayerState;

    // The player drops what they hold and leaves a dead body where they stood.
    public void KillPlayer(Vector3 bodyVelocity)
    {
        if (isPlayerDead) return;
        DiscardHeldObject();
        isPlayerDead = true;
        isPlayerControlled = false;
        var body = new GameObject(playerUsername + " ragdoll");
        body.transform.SetPositionAndRotation(transform.position, transform.rotation);
        deadBody = body.AddComponent<DeadBodyInfo>();
    }

    public void GrabObject(GrabbableObject item)
    {
        currentlyHeldObjectServer = item;
        isHoldingObject = true;
        playerBodyAnimator.SetBool("Grab", true);
    }

    public void DiscardHeldObject()
    {
        if (currentlyHeldObjectServer == null) return;
        currentlyHeldObjectServer = null;
        isHoldingObject = false;
        playerBodyAnimator.SetBool("Grab", false);
    }
}
