/*
 * Shared helpers called while a model's scripts are added. They disable jiggle rig components
 * whose references are gone, attach EyeLook when eye tracking is on, search a transform tree by
 * name, and find a blendshape on any skinned mesh under a root. The lookups are uncached linear
 * scans, and Blink, BoneBlink and VoiceMouth call them from Start rather than per frame.
 */
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;

namespace ValdeVan;

internal static class ModelUtil
{
    // Unity's destroyed objects are fake-null: "x == null" lies about whether a field is really empty, so use this instead.
    private static bool IsMissing(object o)
    {
        return o is null || (o is Object u && u == null);
    }

    public static void CheckJiggle(GameObject model)
    {
        // Inactive children are included. Null entries are skipped, and the jiggle type is matched
        // by name and read through reflection instead of being referenced directly.
        foreach (MonoBehaviour comp in model.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (comp == null || comp.GetType().Name != "JiggleRigBuilder")
            {
                continue;
            }

            System.Type type = comp.GetType();
            FieldInfo rootField = type.GetField("rootTransform", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo settingsField = type.GetField("jiggleSettings", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // A field that does not exist counts as fine. Only a field that exists and holds null
            // or a destroyed object marks the rig as broken.
            bool brokenRoot = rootField != null && IsMissing(rootField.GetValue(comp));
            bool brokenSettings = settingsField != null && IsMissing(settingsField.GetValue(comp));
            if (!brokenRoot && !brokenSettings)
            {
                continue;
            }

            comp.enabled = false;
            // When both checks fail, the message reads "(no root bone, no Jiggle Settings)".
            Plugin.Log.LogWarning("Jiggle rig \"" + comp.gameObject.name + "\" on " + model.name + " is broken (" + (brokenRoot ? "no root bone" : "") + (brokenRoot && brokenSettings ? ", " : "") + (brokenSettings ? "no Jiggle Settings" : "") + ") - turned off. Re-run Tools > Jiggle on this model in Unity.");
        }
    }

    public static EyeLook AddLook(GameObject model, PlayerControllerB player, params string[] eyes)
    {
        // Returns null when eye tracking is off; the callers shown ignore the return value.
        if (!Plugin.eyeTracking.Value)
        {
            return null;
        }

        EyeLook look = model.AddComponent<EyeLook>();
        look.player = player;
        look.eyes = eyes;
        // headShare is set to 0.9 only when no eye names are given, as for the models that pass
        // just the model and the player.
        if (eyes == null || eyes.Length == 0)
        {
            look.headShare = 0.9f;
        }

        return look;
    }

    /// <summary>
    /// Depth-first search. Each child is checked, then its subtree, before the next sibling, so the
    /// first match in that order wins. The parent itself is never checked, and the result is null
    /// when nothing matches.
    /// </summary>
    public static Transform FindDeep(Transform parent, string name)
    {
        foreach (Transform child in parent)
        {
            if (child.name == name)
            {
                return child;
            }

            Transform deep = FindDeep(child, name);
            if (deep != null)
            {
                return deep;
            }
        }

        return null;
    }

    public static bool FindShape(GameObject root, string[] names, out SkinnedMeshRenderer renderer, out int index)
    {
        renderer = null;
        index = -1;
        if (names == null)
        {
            return false;
        }

        // Names form the outer loop, so an earlier name on any mesh beats a later name. For
        // example, with { "vrc.v_aa", "Ah" } the first name is searched on every mesh before "Ah"
        // is tried.
        foreach (string name in names)
        {
            foreach (SkinnedMeshRenderer skinnedMesh in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Renderers with no shared mesh are skipped.
                if (skinnedMesh.sharedMesh == null)
                {
                    continue;
                }

                int shape = skinnedMesh.sharedMesh.GetBlendShapeIndex(name);
                if (shape >= 0)
                {
                    renderer = skinnedMesh;
                    index = shape;
                    return true;
                }
            }
        }

        return false;
    }
}
