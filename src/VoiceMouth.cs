/*
 * Opens a mouth blendshape in step with the player's voice chat level, and optionally adds a
 * round-vowel shape once the mouth is open far enough. Start finds both shapes, but only the open
 * shape is required. Update lazily fetches the voice state through FindVoice, turns amplitude
 * times the configured sensitivity into a 0 to 1 target, and smooths toward that target before
 * writing the weights.
 */
using System;
using Dissonance;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValdeVan;

public class VoiceMouth : MonoBehaviour
{
    public PlayerControllerB player;

    // Blendshape that fully opens the mouth, and the one used for round vowels (oo,ee,oh). Max weight is 100 in Unity.
    public string[] openShapes;

    public string[] roundShapes;

    /// <summary>
    /// Maximum weight of the round shape.
    /// </summary>
    public float roundAmount = 40f;

    private SkinnedMeshRenderer openRenderer;

    private SkinnedMeshRenderer roundRenderer;

    private int openShape = -1;

    private int roundShape = -1;

    private VoicePlayerState voice;

    /// <summary>
    /// Smoothed openness from 0 to 1, carried across frames.
    /// </summary>
    private float open;

    private void Start()
    {
        if (!ModelUtil.FindShape(gameObject, openShapes, out openRenderer, out openShape))
        {
            Plugin.Log.LogWarning("VoiceMouth: no mouth blendshape (" + string.Join(", ", openShapes ?? new string[0]) + ") on " + name);
            enabled = false;
            return;
        }

        // The round shape is optional. If it is not found, roundRenderer stays null and Update
        // skips it.
        ModelUtil.FindShape(gameObject, roundShapes, out roundRenderer, out roundShape);
    }

    private void Update()
    {
        // Until the player and voice chat exist, nothing is written and the last weights remain.
        if (player == null || StartOfRound.Instance == null || StartOfRound.Instance.voiceChatModule == null)
        {
            return;
        }

        if (voice == null)
        {
            FindVoice();
        }

        float target = 0f;
        // Silence or death gives a target of 0, so the mouth eases shut.
        if (voice != null && voice.IsSpeaking && !player.isPlayerDead)
        {
            target = Mathf.Clamp01(voice.Amplitude * Plugin.mouthSensitivity.Value);
        }

        // Smoothing is exponential and independent of frame rate. It opens faster than it closes:
        // at 60 fps, opening covers about 34% of the gap per frame and closing about 18%.
        float speed = target > open ? 25f : 12f;
        open = Mathf.Lerp(open, target, 1f - Mathf.Exp(-speed * Time.deltaTime));

        openRenderer.SetBlendShapeWeight(openShape, open * 100f);
        if (roundRenderer != null)
        {
            // The round shape ramps in from open = 1/3 up to open = 1. For example, open = 0.6
            // gives 0.4 * 40 = 16.
            roundRenderer.SetBlendShapeWeight(roundShape, Mathf.Clamp01(open * 1.5f - 0.5f) * roundAmount);
        }
    }

    private void FindVoice()
    {
        // The voice module loses track of players (bad networks, late spawns), so rebuilding its player list each frame effectively retries finding the right one.
        StartOfRound.Instance.RefreshPlayerVoicePlaybackObjects();
        voice = player.voicePlayerState;
        // For the local player, this falls back to looking up the voice module's local player
        // name.
        if (voice == null && player == StartOfRound.Instance.localPlayerController)
        {
            voice = StartOfRound.Instance.voiceChatModule.FindPlayer(StartOfRound.Instance.voiceChatModule.LocalPlayerName);
        }
    }
}
