// Stand-in for the Unity engine's shadow casting modes of a renderer.
namespace UnityEngine.Rendering;

public enum ShadowCastingMode
{
    Off,
    On,
    TwoSided,
    ShadowsOnly,
}
