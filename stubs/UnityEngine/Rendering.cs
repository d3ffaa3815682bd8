// Stand-in for the Unity engine's rendering side, with nothing drawn: shaders as lists of property
// names, materials holding their values, meshes with blend shape names, renderers with their
// materials, bounds and blend shape weights, line renderers, animators (which play their rest
// pose) and cameras.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed class Shader : Object
{
    private static readonly Dictionary<string, Shader> known = new();
    internal readonly string[] properties;

    private Shader(string name, params string[] properties)
    {
        this.name = name;
        this.properties = properties;
        known[name] = this;
    }

    static Shader()
    {
        new Shader("HDRP/Lit", "_BaseColor", "_BaseColorMap", "_Color", "_MainTex", "_EmissiveColor", "_EmissiveColorLDR", "_EmissiveIntensity");
        new Shader("HDRP/Unlit", "_UnlitColor", "_UnlitColorMap", "_Color", "_MainTex");
        new Shader("Sprites/Default", "_Color", "_MainTex");
    }

    /// <summary>
    /// Only the three shaders made in the static constructor exist here, so any other name gives
    /// null, while Unity finds any shader included in the build.
    /// </summary>
    public static Shader Find(string name) => known.TryGetValue(name, out Shader s) ? s : null;
}

public class Material : Object
{
    private readonly Dictionary<string, Color> colors = new();
    private readonly Dictionary<string, float> floats = new();
    private readonly Dictionary<string, Vector2> offsets = new();

    public Material(Shader shader) => this.shader = shader ?? throw new ArgumentNullException(nameof(shader));

    public Material(Material source)
    {
        shader = source.shader;
        name = source.name;
        colors = new Dictionary<string, Color>(source.colors);
        floats = new Dictionary<string, float>(source.floats);
        offsets = new Dictionary<string, Vector2>(source.offsets);
    }

    public Shader shader { get; set; }

    /// <summary>
    /// Always the _Color property here, and mainTextureOffset always uses _MainTex. Unity uses the
    /// shader's properties marked as main colour or main texture and only falls back to _Color and
    /// _MainTex.
    /// </summary>
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

    public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

    public bool HasProperty(string name) => Array.IndexOf(shader.properties, name) >= 0;

    public void SetColor(string name, Color value) => colors[name] = value;

    /// <summary>
    /// A colour never set gives default here; Unity gives the value the material holds from its
    /// shader's defaults.
    /// </summary>
    public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;

    public void SetFloat(string name, float value) => floats[name] = value;

    public float GetFloat(string name) => floats.TryGetValue(name, out float f) ? f : 0f;

    public void SetTextureOffset(string name, Vector2 value) => offsets[name] = value;

    public Vector2 GetTextureOffset(string name) => offsets.TryGetValue(name, out Vector2 v) ? v : Vector2.zero;
}

public class Mesh : Object
{
    internal string[] blendShapes = new string[0];

    public int blendShapeCount => blendShapes.Length;

    public int GetBlendShapeIndex(string blendShapeName) => Array.IndexOf(blendShapes, blendShapeName);

    public string GetBlendShapeName(int shapeIndex) => blendShapes[shapeIndex];
}

public class Renderer : Component
{
    private Material[] slots = new Material[0];
    private bool[] instanced = new bool[0];
    internal Bounds localBounds;

    public bool enabled { get; set; } = true;

    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

    public bool receiveShadows { get; set; } = true;

    public Material[] sharedMaterials
    {
        get => (Material[])slots.Clone();
        set
        {
            slots = (Material[])value.Clone();
            instanced = new bool[slots.Length];
        }
    }

    // Each slot gets this renderer's own copy on first use, named "X (Instance)".
    public Material[] materials
    {
        get
        {
            for (int i = 0; i < slots.Length; i++)
                if (!instanced[i] && slots[i] != null)
                {
                    slots[i] = new Material(slots[i]) { name = slots[i].name + " (Instance)" };
                    instanced[i] = true;
                }
            return (Material[])slots.Clone();
        }
    }

    public Material material
    {
        get => slots.Length == 0 ? null : materials[0];
        set
        {
            if (slots.Length == 0) sharedMaterials = new Material[1];
            slots[0] = value;
            instanced[0] = true;
        }
    }

    // The world-space box around the local bounds.
    public Bounds bounds
    {
        get
        {
            var b = new Bounds(transform.TransformPoint(localBounds.center), Vector3.zero);
            Vector3 e = localBounds.size * 0.5f;
            for (int i = 0; i < 8; i++)
                b.Encapsulate(transform.TransformPoint(localBounds.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
    }
}

public class MeshRenderer : Renderer
{
}

public class SkinnedMeshRenderer : Renderer
{
    private float[] weights = new float[0];

    public Mesh sharedMesh { get; set; }

    public void SetBlendShapeWeight(int index, float value)
    {
        if (sharedMesh == null || index < 0 || index >= sharedMesh.blendShapeCount) throw new ArgumentOutOfRangeException(nameof(index));
        if (weights.Length < sharedMesh.blendShapeCount) Array.Resize(ref weights, sharedMesh.blendShapeCount);
        weights[index] = value;
    }

    public float GetBlendShapeWeight(int index) => index >= 0 && index < weights.Length ? weights[index] : 0f;
}

public class LineRenderer : Renderer
{
    private Vector3[] points = new Vector3[0];

    public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }

    public float widthMultiplier { get; set; } = 1f;

    public void SetPosition(int index, Vector3 position) => points[index] = position;

    public Vector3 GetPosition(int index) => points[index];
}

public enum HumanBodyBones
{
    Hips,
    LeftUpperLeg,
    RightUpperLeg,
    LeftLowerLeg,
    RightLowerLeg,
    LeftFoot,
    RightFoot,
    Spine,
    Chest,
    Neck,
    Head,
    LeftShoulder,
    RightShoulder,
    LeftUpperArm,
    RightUpperArm,
    LeftLowerArm,
    RightLowerArm,
    LeftHand,
    RightHand,
    LeftMiddleProximal,
    RightMiddleProximal,
    LastBone,
}

public class Animator : Behaviour
{
    internal bool human;
    internal Transform[] bones = new Transform[(int)HumanBodyBones.LastBone];
    private Dictionary<string, bool> parameters = new();

    // The pose it plays, here the rest pose it found, which it writes every frame after Update.
    [NonSerialized]
    private List<(Transform bone, Vector3 position, Quaternion rotation)> pose;

    public bool isHuman => human;

    internal void WritePose()
    {
        pose ??= GetComponentsInChildren<Transform>(true).Select(t => (t, t.localPosition, t.localRotation)).ToList();
        foreach (var (bone, position, rotation) in pose)
            if (bone)
            {
                bone.localPosition = position;
                bone.localRotation = rotation;
            }
    }

    public Transform GetBoneTransform(HumanBodyBones humanBoneId) => human ? bones[(int)humanBoneId] : null;

    /// <summary>
    /// Any parameter name is accepted and kept here; Unity only knows the parameters of the
    /// assigned controller and warns about others.
    /// </summary>
    public void SetTrigger(string name) => parameters[name] = true;

    public void SetBool(string name, bool value) => parameters[name] = value;

    // Also reads a trigger, which stays set here since no state machine consumes it.
    public bool GetBool(string name) => parameters.TryGetValue(name, out bool v) && v;
}

public class Camera : Behaviour
{
}
