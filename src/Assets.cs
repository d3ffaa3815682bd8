/*
 * Loads the asset bundles embedded in this assembly into a shared static dictionary and finds
 * prefabs by file name across all of them. PopulateAssets must run before LoadModel, which
 * otherwise finds no bundles and returns null. Both methods log through Plugin.Log, so that logger
 * must be assigned first.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ValdeVan
{
    public static class Assets
    {
        public static readonly Dictionary<string, AssetBundle> Bundles = new Dictionary<string, AssetBundle>();

        private static string GetAssemblyName()
        {
            // An assembly named "My Mod" gives "My_Mod", the prefix PopulateAssets requires on
            // resource names.
            return Assembly.GetExecutingAssembly().GetName().Name.Replace(" ", "_");
        }

        // loads every embedded resource ending in "bundle" from the dll
        public static void PopulateAssets()
        {
            // If every bundle failed earlier, the dictionary is still empty, so a later call tries
            // them all again.
            if (Bundles.Count > 0) return; // already loaded

            Assembly asm = Assembly.GetExecutingAssembly();
            string prefix = GetAssemblyName() + ".";
            foreach (string resourceName in asm.GetManifestResourceNames())
            {
                if (!resourceName.StartsWith(prefix) || !resourceName.EndsWith("bundle")) continue;

                byte[] data;
                // LoadFromMemory takes a byte array, so the resource stream is copied into memory
                // first.
                using (Stream s = asm.GetManifestResourceStream(resourceName))
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    data = ms.ToArray();
                }

                AssetBundle bundle = AssetBundle.LoadFromMemory(data);
                if (bundle == null)
                {
                    Plugin.Log.LogError("Failed to load embedded bundle " + resourceName +
                        ". Is another mod loading the same bundle?");
                    continue;
                }

                // With prefix "My_Mod.", resource "My_Mod.models.bundle" is stored under
                // "models.bundle".
                string bundleName = resourceName.Substring(prefix.Length);
                Bundles[bundleName] = bundle;
                foreach (string asset in bundle.GetAllAssetNames())
                    Plugin.Log.LogInfo(bundleName + " contains: " + asset);
            }
        }

        // prefabName e.g. "Phoenix" -> searches every bundle for a prefab with that file name (case-insensitive)
        public static GameObject LoadModel(string prefabName)
        {
            // Unity lists asset paths in lower case, so lowering the request makes the match
            // case-insensitive.
            string prefabLower = prefabName.ToLowerInvariant();
            List<string> found = new List<string>();
            foreach (AssetBundle bundle in Bundles.Values)
            {
                foreach (string asset in bundle.GetAllAssetNames())
                {
                    if (!asset.EndsWith(".prefab")) continue;
                    // "assets/models/phoenix.prefab" becomes "phoenix", which matches
                    // LoadModel("Phoenix").
                    string p = Path.GetFileNameWithoutExtension(asset);
                    found.Add(p);
                    // If several bundles hold a prefab of this name, the first one in dictionary
                    // order wins.
                    if (p == prefabLower)
                        return bundle.LoadAsset<GameObject>(asset);
                }
            }
            Plugin.Log.LogError("Prefab \"" + prefabName + "\" not found in any bundle. The bundles contain: " +
                (found.Count > 0 ? string.Join(", ", found) : "(no prefabs)") +
                ". If it's missing, rebuild the bundle in Unity (Build Project) and recompile.");
            return null;
        }
    }
}
