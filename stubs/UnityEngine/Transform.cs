// Stand-in for the Unity engine's Transform: a parent/child hierarchy with local position, rotation
// and scale, and the world values worked out through the parents.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    private Transform parentTransform;
    private readonly List<Transform> children = new();

    public Vector3 localPosition { get; set; }

    public Quaternion localRotation { get; set; } = Quaternion.identity;

    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent { get => parentTransform; set => SetParent(value, true); }

    public Vector3 position
    {
        get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
        set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
        set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
    }

    public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 up => rotation * Vector3.up;

    public Vector3 right => rotation * Vector3.right;

    public int childCount => children.Count;

    public Transform GetChild(int index) => children[index];

    public Vector3 TransformPoint(Vector3 point)
    {
        Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, point);
        return parentTransform == null ? p : parentTransform.TransformPoint(p);
    }

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        Vector3 p = parentTransform == null ? point : parentTransform.InverseTransformPoint(point);
        p = Quaternion.Inverse(localRotation) * (p - localPosition);
        return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
    }

    public void SetParent(Transform newParent) => SetParent(newParent, true);

    public void SetParent(Transform newParent, bool worldPositionStays)
    {
        Vector3 p = position, s = lossyScale;
        Quaternion r = rotation;
        parentTransform?.children.Remove(this);
        parentTransform = newParent;
        newParent?.children.Add(this);
        if (!worldPositionStays) return;
        position = p;
        rotation = r;
        Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
        localScale = new Vector3(s.x / ps.x, s.y / ps.y, s.z / ps.z);
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    // A path of child names separated by '/', relative to this transform.
    public Transform Find(string path)
    {
        Transform t = this;
        foreach (string part in path.Split('/'))
        {
            Transform next = null;
            foreach (Transform c in t.children)
                if (c.name == part) { next = c; break; }
            if (next == null) return null;
            t = next;
        }
        return t;
    }

    // True for the transform itself too, as in Unity.
    public bool IsChildOf(Transform parent)
    {
        for (Transform t = this; t != null; t = t.parentTransform)
            if (t == parent) return true;
        return false;
    }

    /// <summary>
    /// Loops over a copy of the children, so reparenting them inside a foreach misses none. Unity's
    /// enumerator walks the live child list by index and can skip children then.
    /// </summary>
    public IEnumerator GetEnumerator() => new List<Transform>(children).GetEnumerator();
}
