// Stand-in for ModelReplacementAPI's body replacement: an instance of the subclass's model placed
// on its player with the vanilla body hidden, the subclass's scripts added after that, and on the
// player's death a copy of the model at the dead body, then OnDeath.
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement;

public abstract class BodyReplacementBase : MonoBehaviour
{
    public PlayerControllerB controller;
    public GameObject replacementModel;
    public GameObject replacementDeadBody;
    private GameObject prefab;

    protected abstract GameObject LoadAssetsAndReturnModel();

    protected virtual void AddModelScripts()
    {
    }

    protected virtual void OnDeath()
    {
    }

    private void Awake()
    {
        controller = GetComponent<PlayerControllerB>();
        prefab = LoadAssetsAndReturnModel();
        if (prefab == null)
        {
            Destroy(this);
            return;
        }
        replacementModel = Instantiate(prefab, controller.transform);
        SetVanilla(false);
        AddModelScripts();
    }

    private void Update()
    {
        if (!controller.isPlayerDead || replacementDeadBody != null || controller.deadBody == null) return;
        replacementDeadBody = Instantiate(prefab, controller.deadBody.transform);
        OnDeath();
    }

    internal void Remove()
    {
        SetVanilla(true);
        Destroy(replacementModel);
        Destroy(replacementDeadBody);
        Destroy(this);
    }

    private void SetVanilla(bool shown)
    {
        if (controller.thisPlayerModel != null) controller.thisPlayerModel.enabled = shown;
    }
}
