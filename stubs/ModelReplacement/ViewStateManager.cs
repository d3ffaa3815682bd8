// Stand-in for ModelReplacementAPI's view state: the local player sees through their own eyes,
// everyone else is seen from outside.
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement;

public enum ViewState
{
    None,
    ThirdPerson,
    FirstPerson,
}

public class ViewStateManager : MonoBehaviour
{
    public ViewState GetViewState()
    {
        var player = GetComponent<PlayerControllerB>();
        if (player == null) return ViewState.None;
        return player == GameNetworkManager.Instance?.localPlayerController ? ViewState.FirstPerson : ViewState.ThirdPerson;
    }
}
