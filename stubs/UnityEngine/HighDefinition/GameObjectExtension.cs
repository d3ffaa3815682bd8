// Stand-in for HDRP's GameObject extension that adds a light. It sits in the UnityEngine namespace
// here, where the plugin's calls to it resolve.
using UnityEngine.Rendering.HighDefinition;

namespace UnityEngine;

public static class GameObjectExtension
{
    public static HDAdditionalLightData AddHDLight(this GameObject gameObject, HDLightTypeAndShape lightTypeAndShape)
        => gameObject.AddComponent<HDAdditionalLightData>();
}
