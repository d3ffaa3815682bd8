// Stand-in for JigglePhysics (shipped with ModelReplacementAPI), so a model can carry a jiggle rig.
// Nothing wobbles here; a rig only holds its root bone and settings.
using UnityEngine;

namespace JigglePhysics;

public class JiggleSettingsBase : ScriptableObject
{
}

public class JiggleSettings : JiggleSettingsBase
{
}

public class JiggleRigBuilder : MonoBehaviour
{
    public Transform rootTransform;
    public JiggleSettingsBase jiggleSettings;
}
