/*
 * Blinks bone-rigged eyelids by moving each lid bone between an open and a closed local position,
 * using the same close, hold, reopen timing and random scheduling as Blink. Start computes both
 * positions once for each configured side. It projects the bones into a 2D frame (along the eye,
 * and up across it), then builds piecewise-linear lower-lid and upper-edge lines and places each
 * bone's closed height between them. LateUpdate blends every collected bone by one shared amount,
 * which is fully closed while the player is dead.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;

namespace ValdeVan;

// Blinks a round-lid rig by sliding bones toward their neighbours instead of blendshapes.
public class BoneBlink : MonoBehaviour
{
    public PlayerControllerB player;

    // Which eye sides the model has (blink both by default).
    public string[] sides = new[] { "L", "R" };

    /// <summary>
    /// bones, openPos and closedPos are parallel lists: index i in each refers to the same bone.
    /// Add is the only place that fills them, which keeps them in step.
    /// </summary>
    private readonly List<Transform> bones = new List<Transform>();

    private readonly List<Vector3> openPos = new List<Vector3>();

    private readonly List<Vector3> closedPos = new List<Vector3>();

    // Where the lids meet when closed, between the lower lid (0) and the upper lid edge (1).
    public float closePoint = 0.3f;

    private const float Close = 0.07f;

    private const float Hold = 0.04f;

    private const float Open = 0.12f;

    private float nextBlink;

    /// <summary>
    /// Starting far in the past keeps the lids open until the first scheduled blink.
    /// </summary>
    private float blinkStart = -100f;

    private bool doubleBlink;

    private Transform FindBone(string n)
    {
        return ModelUtil.FindDeep(transform, n);
    }

    /// <summary>
    /// Linear interpolation over points sorted by x. Outside the range it returns the end y value,
    /// and an empty list gives 0. For example, points (0,0) and (2,4) with x = 1 give s = 0.5 and a
    /// result of 2. The 1e-6 floor avoids dividing by zero when two points share an x.
    /// </summary>
    private static float Interp(List<Vector2> pts, float x)
    {
        if (pts.Count == 0)
        {
            return 0f;
        }

        if (x <= pts[0].x)
        {
            return pts[0].y;
        }

        for (int i = 1; i < pts.Count; i++)
        {
            if (x <= pts[i].x)
            {
                float s = (x - pts[i - 1].x) / Mathf.Max(pts[i].x - pts[i - 1].x, 1e-6f);
                return Mathf.Lerp(pts[i - 1].y, pts[i].y, s);
            }
        }

        return pts[pts.Count - 1].y;
    }

    private void Start()
    {
        // Bones are looked up by numbered name (1 to 5 for the upper and lower rows, 1 to 4 for
        // the bottom row). Missing ones are skipped, so each list holds only the bones that exist.
        foreach (string side in sides)
        {
            var upper = new List<Transform>();
            var lower = new List<Transform>();
            var bottom = new List<Transform>();
            for (int i = 1; i <= 5; i++)
            {
                Transform u = FindBone(string.Format("Eye_up_1{0}_{1}", i, side));
                Transform l = FindBone(string.Format("Eye_up_0{0}_{1}", i, side));
                if (u != null)
                {
                    upper.Add(u);
                }

                if (l != null)
                {
                    lower.Add(l);
                }
            }

            for (int i = 1; i <= 4; i++)
            {
                Transform b = FindBone(string.Format("Eye_bottom_0{0}_{1}", i, side));
                if (b != null)
                {
                    bottom.Add(b);
                }
            }

            // At least two upper and two bottom bones are needed to define the axes. The lower row
            // may be empty.
            if (upper.Count < 2 || bottom.Count < 2)
            {
                Plugin.Log.LogWarning("BoneBlink: eyelid bones for side " + side + " not found on " + name);
                continue;
            }

            // The lids aren't arcs of one circle but reversed S shapes, so use a fitted 2D axes space instead of one circle.
            Vector3 upMid = Vector3.zero;
            Vector3 lowMid = Vector3.zero;
            foreach (Transform t in upper) upMid += t.localPosition;
            foreach (Transform t in bottom) lowMid += t.localPosition;
            upMid /= upper.Count;
            lowMid /= bottom.Count;
            // up points from the bottom bones' centre to the upper bones' centre. left runs from
            // the first to the last bottom bone with its up part removed, so the two axes are
            // perpendicular.
            Vector3 up = (upMid - lowMid).normalized;
            Vector3 left = Vector3.ProjectOnPlane(bottom[bottom.Count - 1].localPosition - bottom[0].localPosition, up).normalized;
            Vector3 origin = lowMid;
            var lowLine = new List<Vector2>();
            var edgeLine = new List<Vector2>();
            // Each bone becomes (distance along the eye, height), measured from the bottom centre.
            foreach (Transform t in bottom) lowLine.Add(new Vector2(Vector3.Dot(t.localPosition - origin, left), Vector3.Dot(t.localPosition - origin, up)));
            foreach (Transform t in upper) edgeLine.Add(new Vector2(Vector3.Dot(t.localPosition - origin, left), Vector3.Dot(t.localPosition - origin, up)));
            // Sorting by x lets Interp walk the points in order.
            lowLine.Sort((a, b) => a.x.CompareTo(b.x));
            edgeLine.Sort((a, b) => a.x.CompareTo(b.x));

            // Closed height at a point along the eye: a blend between the lower lid line and the upper lid edge.
            float ClosedV(float bf)
            {
                float vb = Interp(lowLine, bf);
                float ve = Interp(edgeLine, bf);
                // For example, vb = 0.1, ve = 0.5 and closePoint = 0.3 give 0.1 + 0.3 * 0.4 =
                // 0.22. The Max keeps the result from dropping below the lower line where the edge
                // dips beneath it.
                return vb + closePoint * Mathf.Max(ve - vb, 0f);
            }

            // Each upper bone moves only along up, to the closed height at its own position.
            // lower[i] receives the same shift as upper[i], so the two rows are paired by list
            // index.
            for (int i = 0; i < upper.Count; i++)
            {
                Vector3 p = upper[i].localPosition;
                float bf = Vector3.Dot(p - origin, left);
                float shift = ClosedV(bf) - Vector3.Dot(p - origin, up);
                Add(upper[i], p + up * shift);
                if (i < lower.Count)
                {
                    Add(lower[i], lower[i].localPosition + up * shift);
                }
            }

            // A bottom bone that lies on the lower line rises by closePoint times the gap to the
            // edge above it.
            foreach (Transform t in bottom)
            {
                Vector3 p = t.localPosition;
                float bf = Vector3.Dot(p - origin, left);
                Add(t, p + up * (ClosedV(bf) - Vector3.Dot(p - origin, up)));
            }
        }

        // Disables the component when no side produced any bones.
        if (bones.Count == 0)
        {
            enabled = false;
            return;
        }

        nextBlink = Time.time + UnityEngine.Random.Range(1f, 4f);
    }

    /// <summary>
    /// A bone that is already listed is ignored, so its first recorded closed position wins. The
    /// pose at the time of the call is stored as the open pose.
    /// </summary>
    private void Add(Transform t, Vector3 closed)
    {
        if (bones.Contains(t))
        {
            return;
        }

        bones.Add(t);
        openPos.Add(t.localPosition);
        closedPos.Add(closed);
    }

    private void LateUpdate()
    {
        float a;
        if (player != null && player.isPlayerDead)
        {
            // Set every frame while dead, so the lids stay fully shut.
            a = 1f;
        }
        else
        {
            float now = Time.time;
            if (now >= nextBlink)
            {
                blinkStart = now;
                doubleBlink = UnityEngine.Random.value < 0.15f;
                nextBlink = now + (doubleBlink ? 0.35f : UnityEngine.Random.Range(2.5f, 6f));
            }

            float t = now - blinkStart;
            if (t < 0f)
            {
                a = 0f;
            }
            else if (t < Close)
            {
                a = t / Close;
            }
            else if (t < Close + Hold)
            {
                a = 1f;
            }
            else if (t < Close + Hold + Open)
            {
                a = 1f - (t - Close - Hold) / Open;
            }
            else
            {
                a = 0f;
            }
        }

        for (int i = 0; i < bones.Count; i++)
        {
            // a = 0 restores the stored open pose exactly, and a = 1 gives the full closed pose.
            bones[i].localPosition = Vector3.Lerp(openPos[i], closedPos[i], a);
        }
    }
}
