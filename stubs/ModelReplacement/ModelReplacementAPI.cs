// Stand-in for ModelReplacementAPI's suit registry: models registered per suit name (matched
// without regard to case), and the body replacement the API puts on a player when the game dresses
// that player in a suit.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace ModelReplacement;

public static class ModelReplacementAPI
{
    private static readonly Dictionary<string, Type> suits = new(StringComparer.OrdinalIgnoreCase);

    public static void RegisterSuitModelReplacement(string suitNameToReplace, Type type)
    {
        if (!typeof(BodyReplacementBase).IsAssignableFrom(type)) throw new ArgumentException(type + " is not a BodyReplacementBase");
        suits[suitNameToReplace] = type;
    }

    /// <summary>
    /// What the API does when the game puts a player in a suit: the registered body replacement
    /// takes the place of any earlier one, and a suit with none registered leaves the vanilla body.
    /// </summary>
    public static BodyReplacementBase SetPlayerSuit(PlayerControllerB player, string suitName)
    {
        BodyReplacementBase old = player.GetComponent<BodyReplacementBase>();
        if (old != null) old.Remove();
        return suits.TryGetValue(suitName, out Type type) ? (BodyReplacementBase)player.gameObject.AddComponent(type) : null;
    }
}
