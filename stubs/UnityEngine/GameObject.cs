// Stand-in for the Unity engine's GameObject, Component, Behaviour and MonoBehaviour: components
// added at once (Awake then), looked up on the object and its children, and active flags.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum PrimitiveType
{
    Sphere,
    Capsule,
    Cylinder,
    Cube,
    Plane,
    Quad,
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    private bool active = true;

    // Objects read from an asset bundle are templates: outside the scene, with no callbacks.
    internal readonly bool isAsset;

    public GameObject() : this("New Game Object")
    {
    }

    public GameObject(string name) : this(name, false)
    {
    }

    internal GameObject(string name, bool asset)
    {
        this.name = name;
        isAsset = asset;
        Attach(new Transform());
        if (!asset) EngineLoop.scene.Add(this);
    }

    public Transform transform => (Transform)components[0];

    public int layer { get; set; }

    public bool activeSelf => active;

    public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    /// <summary>
    /// In this stub SetActive only stores the flag, while Unity also calls OnEnable or OnDisable on
    /// the object's behaviours right away.
    /// </summary>
    public void SetActive(bool value) => active = value;

    internal void Attach(Component c)
    {
        c.owner = this;
        components.Add(c);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        Attach(c);
        if (!isAsset) EngineLoop.Awake(c);
        return c;
    }

    public T GetComponent<T>()
    {
        foreach (Component c in components)
            if (c is T t && !c.destroyed) return t;
        return default;
    }

    public T[] GetComponents<T>()
    {
        var found = new List<T>();
        foreach (Component c in components)
            if (c is T t && !c.destroyed) found.Add(t);
        return found.ToArray();
    }

    public bool TryGetComponent<T>(out T component)
    {
        component = GetComponent<T>();
        return component != null;
    }

    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        var all = GetComponentsInChildren<T>(includeInactive);
        return all.Length > 0 ? all[0] : default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Collect(this, includeInactive, found);
        return found.ToArray();
    }

    private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
    {
        if (!includeInactive && !go.activeInHierarchy) return;
        found.AddRange(go.GetComponents<T>());
        foreach (Transform child in go.transform) Collect(child.gameObject, includeInactive, found);
    }

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterials = new[] { new Material(Shader.Find("HDRP/Lit")) { name = "Default-Material" } };
        r.localBounds = new Bounds(Vector3.zero, Vector3.one);
        if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
        else go.AddComponent<BoxCollider>();
        return go;
    }
}

public class Component : Object
{
    internal GameObject owner;
    internal bool started;

    public GameObject gameObject => owner;

    public Transform transform => owner.transform;

    public override string name { get => owner.name; set => owner.name = value; }

    public T GetComponent<T>() => owner.GetComponent<T>();

    public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);

    public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
}
