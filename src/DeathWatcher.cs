using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;

namespace ValdeVan;

/// <summary>
/// Lives on the plugin's persistent watcher object. When the local player dies wearing one of the
/// pack's models, it plays that model's death sound, once for that death. It also keeps the sounds'
/// message channel registered, as ScannerManager does for the scanner's.
/// </summary>
public class DeathWatcher : MonoBehaviour
{
    // The player whose current death has had its sound; cleared once they are alive again.
    private PlayerControllerB handled;

    private void Update()
    {
        SoundNet.EnsureRegistered();
        PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (me == null || !me.isPlayerDead)
        {
            handled = null;
            return;
        }
        if (handled == me)
        {
            return;
        }
        handled = me;
        // The model is named by the type of the body replacement on the player; the vanilla body
        // or another mod's model gives no name and no sound.
        BodyReplacementBase body = me.GetComponent<BodyReplacementBase>();
        string model = body != null ? SpawnSounds.ModelName(body.GetType()) : null;
        if (model != null)
        {
            SpawnSounds.PlayDeath(me, model);
        }
    }
}
