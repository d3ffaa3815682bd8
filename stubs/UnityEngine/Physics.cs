// Stand-in for the Unity engine's physics queries: sphere and box colliders in the scene, layers and
// masks, and Physics.RaycastAll against them. There is no simulation.
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum QueryTriggerInteraction
{
    UseGlobal,
    Ignore,
    Collide,
}

public struct RaycastHit
{
    public Vector3 point { get; internal set; }

    public Vector3 normal { get; internal set; }

    public float distance { get; internal set; }

    public Collider collider { get; internal set; }

    public Transform transform => collider.transform;
}

public abstract class Collider : Component
{
    public bool enabled { get; set; } = true;

    public Vector3 center { get; set; }

    // Distance along the ray (origin outside the collider) and the surface normal there.
    internal abstract bool Hit(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal);
}

public class SphereCollider : Collider
{
    public float radius { get; set; } = 0.5f;

    internal override bool Hit(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
    {
        normal = Vector3.zero;
        Vector3 s = transform.lossyScale, c = transform.TransformPoint(center);
        float r = radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
        Vector3 oc = origin - c;
        float b = Vector3.Dot(oc, direction), q = oc.sqrMagnitude - r * r, disc = b * b - q;
        distance = -b - (float)Math.Sqrt(Math.Max(disc, 0f));
        if (q <= 0f || disc < 0f || distance < 0f) return false;
        normal = (origin + direction * distance - c).normalized;
        return true;
    }
}

public class BoxCollider : Collider
{
    public Vector3 size { get; set; } = Vector3.one;

    internal override bool Hit(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
    {
        // The ray in the box's own space, where the box is axis-aligned; the parameter along the
        // ray stays the world distance.
        Vector3 o = transform.InverseTransformPoint(origin) - center;
        Vector3 d = transform.InverseTransformPoint(origin + direction) - center - o;
        float near = float.NegativeInfinity, far = float.PositiveInfinity;
        int axis = 0;
        float sign = 0f;
        for (int i = 0; i < 3; i++)
        {
            float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
            float half = (i == 0 ? size.x : i == 1 ? size.y : size.z) * 0.5f;
            if (Math.Abs(di) < 1e-9f)
            {
                if (oi < -half || oi > half) { distance = 0f; normal = Vector3.zero; return false; }
                continue;
            }
            float t1 = (-half - oi) / di, t2 = (half - oi) / di;
            float enter = Math.Min(t1, t2);
            if (enter > near) { near = enter; axis = i; sign = di > 0f ? -1f : 1f; }
            far = Math.Min(far, Math.Max(t1, t2));
        }
        distance = near;
        normal = Vector3.zero;
        if (near > far || near < 0f) return false;
        normal = transform.rotation * (new Vector3(axis == 0 ? sign : 0f, axis == 1 ? sign : 0f, axis == 2 ? sign : 0f)).normalized;
        return true;
    }
}

public static class LayerMask
{
    /// <summary>
    /// Layer names come from this fixed table here, whereas Unity reads them from the project's
    /// layer settings. A name not in it gives -1 from NameToLayer and adds no bit in GetMask, as in
    /// Unity.
    /// </summary>
    private static readonly string[] names = new string[32];

    static LayerMask()
    {
        names[0] = "Default";
        names[2] = "Ignore Raycast";
        names[3] = "Player";
        names[8] = "Room";
        names[11] = "Colliders";
        names[19] = "Enemies";
        names[23] = "Arms";
    }

    public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);

    public static int GetMask(params string[] layerNames)
    {
        int mask = 0;
        foreach (string n in layerNames)
            if (NameToLayer(n) >= 0) mask |= 1 << NameToLayer(n);
        return mask;
    }
}

public static class Physics
{
    /// <summary>
    /// The trigger argument is ignored here, unlike Unity, where it decides whether trigger
    /// colliders are hit; these colliders have no trigger flag at all.
    /// </summary>
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
    {
        var hits = new List<RaycastHit>();
        direction = direction.normalized;
        foreach (GameObject g in EngineLoop.scene)
        {
            if (!g.activeInHierarchy || (layerMask & (1 << g.layer)) == 0) continue;
            foreach (Component c in g.components)
            {
                if (!(c is Collider col) || !col.enabled) continue;
                if (col.Hit(origin, direction, out float d, out Vector3 n) && d <= maxDistance)
                    hits.Add(new RaycastHit { point = origin + direction * d, normal = n, distance = d, collider = col });
            }
        }
        return hits.ToArray();
    }
}
