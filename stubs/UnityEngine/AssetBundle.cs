// Stand-in for the Unity engine's AssetBundle. The real bundles are built in Unity; this reads the
// placeholder text form instead (see README.md): materials, then per prefab a tree of named
// objects, two spaces per level, each with its components after " | ". Prefabs come back as
// templates outside the scene. A second load of the same bundle gives null, as in Unity.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using JigglePhysics;

namespace UnityEngine;

public sealed class AssetBundle : Object
{
    private static readonly HashSet<string> loaded = new();
    private readonly Dictionary<string, GameObject> prefabs = new();

    public static AssetBundle LoadFromMemory(byte[] binary)
    {
        var bundle = new AssetBundle();
        var materials = new Dictionary<string, Material>();
        var stack = new List<GameObject>();
        var jiggles = new List<(JiggleRigBuilder rig, string root)>();
        string[] lines = Encoding.UTF8.GetString(binary).Split('\n');
        for (int n = 0; n < lines.Length; n++)
        {
            string line = lines[n].TrimEnd('\r');
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
            string[] parts = line.Trim().Split(new[] { " | " }, StringSplitOptions.None);
            string head = parts[0];
            try
            {
                if (head.StartsWith("bundle "))
                {
                    if (!loaded.Add(head.Substring(7))) return null;
                    bundle.name = head.Substring(7);
                }
                else if (head.StartsWith("material "))
                {
                    materials[head.Substring(9)] = new Material(Shader.Find(parts[1].Substring(7))) { name = head.Substring(9) };
                }
                else if (head.StartsWith("prefab "))
                {
                    stack.Clear();
                    Resolve(jiggles);
                }
                else
                {
                    int depth = (line.Length - line.TrimStart(' ').Length) / 2;
                    var go = new GameObject(head, true);
                    if (depth == 0) bundle.prefabs["assets/" + head.ToLowerInvariant() + ".prefab"] = go;
                    else go.transform.SetParent(stack[depth - 1].transform, false);
                    stack.RemoveRange(depth, stack.Count - depth);
                    stack.Add(go);
                    Renderer renderer = null;
                    foreach (string attr in parts.Skip(1))
                        Apply(go, attr.Split(' '), stack, materials, jiggles, ref renderer);
                }
            }
            catch (Exception e) when (!(e is FormatException))
            {
                // Text this reader cannot understand throws a FormatException that gives the line
                // number, while Unity's LoadFromMemory returns null for data it cannot read.
                throw new FormatException("placeholder bundle, line " + (n + 1) + ": " + e.Message, e);
            }
        }
        Resolve(jiggles);
        return bundle;
    }

    private static void Apply(GameObject go, string[] a, List<GameObject> stack, Dictionary<string, Material> materials,
        List<(JiggleRigBuilder, string)> jiggles, ref Renderer renderer)
    {
        float F(int i) => float.Parse(a[i], CultureInfo.InvariantCulture);
        Vector3 V(int i) => new(F(i), F(i + 1), F(i + 2));
        switch (a[0])
        {
            case "at": go.transform.localPosition = V(1); break;
            case "layer": go.layer = int.Parse(a[1]); break;
            case "animator": go.AddComponent<Animator>().human = a.Length > 1 && a[1] == "human"; break;
            case "bone":
                Animator human = stack.Select(s => s.GetComponent<Animator>()).LastOrDefault(x => x != null && x.human);
                human.bones[(int)Enum.Parse(typeof(HumanBodyBones), a[1])] = go.transform;
                break;
            case "skin":
                var skin = go.AddComponent<SkinnedMeshRenderer>();
                skin.sharedMesh = new Mesh { name = a[1] };
                renderer = skin;
                break;
            case "mesh": renderer = go.AddComponent<MeshRenderer>(); break;
            case "shapes": ((SkinnedMeshRenderer)renderer).sharedMesh.blendShapes = a[1].Split(','); break;
            case "mats": renderer.sharedMaterials = a[1].Split(',').Select(m => materials[m]).ToArray(); break;
            case "bounds": renderer.localBounds = new Bounds(V(1), V(4)); break;
            case "box":
                var box = go.AddComponent<BoxCollider>();
                box.center = V(1);
                box.size = V(4);
                break;
            case "sphere":
                var sphere = go.AddComponent<SphereCollider>();
                sphere.center = V(1);
                sphere.radius = F(4);
                break;
            case "jiggle":
                var rig = go.AddComponent<JiggleRigBuilder>();
                if (a[a.Length - 1] == "yes") rig.jiggleSettings = new JiggleSettings { name = "JiggleSettings" };
                jiggles.Add((rig, string.Join(" ", a.Skip(1).Take(a.Length - 2))));
                break;
            default: throw new FormatException("unknown attribute \"" + a[0] + "\"");
        }
    }

    // A jiggle rig's root is named anywhere in its prefab, so it is found once the prefab is whole.
    private static void Resolve(List<(JiggleRigBuilder rig, string root)> jiggles)
    {
        foreach (var (rig, root) in jiggles)
        {
            if (root == "-") continue;
            Transform top = rig.transform;
            while (top.parent != null) top = top.parent;
            rig.rootTransform = top.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == root)
                ?? throw new FormatException("jiggle root \"" + root + "\" not found");
        }
        jiggles.Clear();
    }

    public string[] GetAllAssetNames() => prefabs.Keys.ToArray();

    public T LoadAsset<T>(string name) where T : Object
    {
        string key = name.ToLowerInvariant();
        return prefabs.TryGetValue(key, out GameObject go) || prefabs.TryGetValue("assets/" + key + ".prefab", out go) ? go as T : null;
    }
}
