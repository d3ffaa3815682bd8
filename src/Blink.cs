/*
 * Drives one eyelid blendshape with randomly timed blinks, and holds it fully shut while the
 * linked player is dead. Start finds the shape once through ModelUtil.FindShape and disables the
 * component if it is absent, so Update can rely on the renderer and index. Update schedules each
 * blink and maps the time since it began onto a close, hold, reopen weight curve.
 */
using System;
using BepInEx.Configuration;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;

namespace ValdeVan;

public class Blink : MonoBehaviour
{
    public PlayerControllerB player;

    // Blendshape that fully closes the eyelid (e.g. "Eyes_Closed", "Fac_Eye_Blink", "Blink").
    public string closeShape;

    private SkinnedMeshRenderer rend;

    /// <summary>
    /// Stays -1 until Start finds the shape.
    /// </summary>
    private int shape = -1;

    private float nextBlink;

    /// <summary>
    /// Starting far in the past puts the elapsed time beyond the whole curve, so the lids stay open
    /// until the first scheduled blink.
    /// </summary>
    private float blinkStart = -100f;

    private bool doubleBlink;

    /// <summary>
    /// Close, Hold and Open are in seconds, so one blink lasts 0.23 s.
    /// </summary>
    private const float Close = 0.07f;

    private const float Hold = 0.04f;

    private const float Open = 0.12f;

    private void Start()
    {
        if (!ModelUtil.FindShape(gameObject, new[] { closeShape }, out rend, out shape))
        {
            Plugin.Log.LogWarning("Blink: no \"" + closeShape + "\" blendshape on " + name);
            enabled = false;
            return;
        }

        nextBlink = Time.time + UnityEngine.Random.Range(1f, 4f);
    }

    private void Update()
    {
        // Hold the lids fully shut while dead.
        if (player != null && player.isPlayerDead)
        {
            rend.SetBlendShapeWeight(shape, 100f);
            return;
        }

        float now = Time.time;
        if (now >= nextBlink)
        {
            blinkStart = now;
            // There is a 15% chance of a double blink. Its follow-up starts 0.35 s later, after
            // the 0.23 s first blink has ended.
            doubleBlink = UnityEngine.Random.value < 0.15f;
            nextBlink = now + (doubleBlink ? 0.35f : UnityEngine.Random.Range(2.5f, 6f));
        }

        float t = now - blinkStart;
        float w;
        if (t < 0f)
        {
            w = 0f;
        }
        else if (t < Close)
        {
            // For example, t = 0.035 gives w = 0.5, which is half closed.
            w = t / Close;
        }
        else if (t < Close + Hold)
        {
            w = 1f;
        }
        else if (t < Close + Hold + Open)
        {
            // For example, t = 0.17 gives 1 - (0.17 - 0.11) / 0.12 = 0.5.
            w = 1f - (t - Close - Hold) / Open;
        }
        else
        {
            w = 0f;
        }

        // Blendshape weights run from 0 to 100.
        rend.SetBlendShapeWeight(shape, w * 100f);
    }
}
