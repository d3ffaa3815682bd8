// Stand-in for the Dissonance voice chat: one voice state per player in the session, which the
// host sets (speaking, amplitude) for whoever is talking.
using System.Collections.Generic;
using UnityEngine;

namespace Dissonance;

public class VoicePlayerState
{
    internal VoicePlayerState(string name) => Name = name;

    public string Name { get; }

    public bool IsSpeaking { get; set; }

    public float Amplitude { get; set; }
}

public class DissonanceComms : MonoBehaviour
{
    private readonly Dictionary<string, VoicePlayerState> players = new();

    public string LocalPlayerName { get; set; }

    public VoicePlayerState FindPlayer(string playerId) => players.TryGetValue(playerId, out VoicePlayerState s) ? s : null;

    public VoicePlayerState Join(string playerId)
    {
        if (!players.TryGetValue(playerId, out VoicePlayerState s)) players[playerId] = s = new VoicePlayerState(playerId);
        return s;
    }
}
