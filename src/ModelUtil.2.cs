using UnityEngine;

namespace ValdeVan
{
    internal static class ModelUtil
    {
        // Depth-first search for a bone by exact name.
        public static Transform FindDeep(Transform parent, string name)
        {
            // Depth first, so a match deep in an earlier branch wins over a shallower one later.
            // Returns null when nothing matches.
            foreach (Transform child in parent)
            {
                if (child.name == name)
                {
                    return child;
                }
                Transform found = FindDeep(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        // Searches every renderer under root for a blendshape with one of the given names
        // (tried in order). Returns false if none of the names match anything.
        public static bool FindShape(GameObject root, string[] names, out SkinnedMeshRenderer renderer, out int index)
        {
            renderer = null;
            index = -1;
            if (names == null)
            {
                return false;
            }
            // Names form the outer loop: an earlier name found on any renderer beats a later name
            // on any renderer.
            foreach (string candidate in names)
            {
                // Inactive renderers are included, so shapes on hidden meshes are found too.
                SkinnedMeshRenderer[] renderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                foreach (SkinnedMeshRenderer smr in renderers)
                {
                    if (smr.sharedMesh == null)
                    {
                        continue;
                    }
                    int shape = smr.sharedMesh.GetBlendShapeIndex(candidate);
                    if (shape >= 0)
                    {
                        renderer = smr;
                        index = shape;
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
