// Stand-in for the Unity engine's audio mixer groups, which sources route their output to.
namespace UnityEngine.Audio;

public class AudioMixerGroup : Object
{
}
