// Stand-in for the Unity engine's UnityEngine.Object: names, instance ids, Instantiate as a deep
// copy of a hierarchy, Destroy at the end of the frame, and Unity's "fake null" for destroyed objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

[Flags]
public enum HideFlags
{
    None = 0,
    HideInHierarchy = 1,
    HideInInspector = 2,
    DontSaveInEditor = 4,
    NotEditable = 8,
    DontSaveInBuild = 16,
    DontUnloadUnusedAsset = 32,
    DontSave = 52,
    HideAndDontSave = 61,
}

public class Object
{
    private static int nextId;
    private readonly int id = ++nextId;
    internal bool destroyed;
    private string objectName = "";

    public virtual string name { get => objectName; set => objectName = value; }

    public HideFlags hideFlags { get; set; }

    public int GetInstanceID() => id;

    public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;

    public override int GetHashCode() => id;

    /// <summary>
    /// This gives the short type name, as in "Cube (GameObject)", while Unity gives the full name,
    /// as in "Cube (UnityEngine.GameObject)".
    /// </summary>
    public override string ToString() => name + " (" + GetType().Name + ")";

    // A destroyed object compares equal to null, as in Unity.
    public static bool operator ==(Object a, Object b)
    {
        bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
        return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;

    public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);

    public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
        T copy = (T)Clone(original, null);
        (copy is GameObject g ? g.transform : ((Component)(Object)copy).transform).SetPositionAndRotation(position, rotation);
        return copy;
    }

    public static void Destroy(Object obj) => Destroy(obj, 0f);

    public static void Destroy(Object obj, float t)
    {
        if (obj) EngineLoop.QueueDestroy(obj, Time.time + t);
    }

    // The live components of that type in the scene.
    public static T[] FindObjectsOfType<T>() where T : Object
    {
        // Unlike Unity, this stub keeps components on inactive objects and disabled behaviours,
        // and it only matches components, so FindObjectsOfType<GameObject> always returns an empty
        // array.
        var found = new List<T>();
        foreach (GameObject g in EngineLoop.scene)
            foreach (Component c in g.components)
                if (c is T t) found.Add(t);
        return found.ToArray();
    }

    public static void DontDestroyOnLoad(Object target)
    {
        // There are no scene loads here, so every object already outlives them.
    }

    private static Object Clone(Object original, Transform parent)
    {
        if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
        if (original is Material m) return new Material(m) { name = m.name + "(Clone)" };
        GameObject source = original is GameObject g ? g : ((Component)original).gameObject;
        var map = new Dictionary<int, Object>();
        var pairs = new List<(Component from, Component to)>();
        GameObject copy = CopyTree(source, parent, map, pairs);
        copy.name = source.name + "(Clone)";
        foreach (var (from, to) in pairs) CopyFields(from, to, map);
        foreach (var (_, to) in pairs) EngineLoop.Awake(to);
        return original is GameObject ? copy : map[original.GetInstanceID()];
    }

    private static GameObject CopyTree(GameObject source, Transform parent, Dictionary<int, Object> map, List<(Component, Component)> pairs)
    {
        var copy = new GameObject(source.name) { layer = source.layer };
        copy.SetActive(source.activeSelf);
        map[source.GetInstanceID()] = copy;
        map[source.transform.GetInstanceID()] = copy.transform;
        copy.transform.SetParent(parent, false);
        copy.transform.localPosition = source.transform.localPosition;
        copy.transform.localRotation = source.transform.localRotation;
        copy.transform.localScale = source.transform.localScale;
        foreach (Component c in source.components)
        {
            if (c is Transform) continue;
            var to = (Component)Activator.CreateInstance(c.GetType(), true);
            copy.Attach(to);
            map[c.GetInstanceID()] = to;
            pairs.Add((c, to));
        }
        foreach (Transform child in source.transform) CopyTree(child.gameObject, copy.transform, map, pairs);
        return copy;
    }

    // Copies what Unity would serialize: every field of the stand-in's own components, the public
    // fields of scripts. References into the copied hierarchy point at the copies.
    private static void CopyFields(Component from, Component to, Dictionary<int, Object> map)
    {
        for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
        {
            bool own = t.Assembly == typeof(Object).Assembly;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!f.IsNotSerialized && (own || (f.IsPublic && !f.IsInitOnly)))
                    f.SetValue(to, CopyValue(f.GetValue(from), map));
        }
    }

    private static object CopyValue(object value, Dictionary<int, Object> map)
    {
        switch (value)
        {
            case Object o:
                return map.TryGetValue(o.GetInstanceID(), out Object mapped) ? mapped : o;
            case Array a:
                var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                return arr;
            case IDictionary d:
                var dict = (IDictionary)Activator.CreateInstance(d.GetType());
                foreach (DictionaryEntry e in d) dict[e.Key] = CopyValue(e.Value, map);
                return dict;
            case IList l when value.GetType().IsGenericType:
                var list = (IList)Activator.CreateInstance(l.GetType());
                foreach (object e in l) list.Add(CopyValue(e, map));
                return list;
            default:
                return value;
        }
    }
}

// Asset-like objects that live outside any scene (enemy types, jiggle settings).
public class ScriptableObject : Object
{
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrder : Attribute
{
    public DefaultExecutionOrder(int order) => this.order = order;

    public int order { get; }
}

public static class Time
{
    public static float time { get; internal set; }

    public static float deltaTime { get; internal set; }

    public static int frameCount { get; internal set; }
}
