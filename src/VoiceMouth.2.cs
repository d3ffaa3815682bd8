using UnityEngine;
using GameNetcodeStuff;
using Dissonance;

namespace ValdeVan
{
    // Mouth-flap for models with "talk" blendshapes: drives the open-your-mouth shape
    // (and, when there is one, a rounder mouth) from the player's voice volume, using the
    // game's own Dissonance voice data, so it works for other players too.
    public class VoiceMouth : MonoBehaviour
    {
        public PlayerControllerB player;
        public string[] openShapes;   // tried in order
        public string[] roundShapes;  // tried in order, optional
        public float roundAmount = 40f;  // 0-100, weight at full volume

        private SkinnedMeshRenderer openRenderer;
        private SkinnedMeshRenderer roundRenderer;
        private int openShape = -1;
        private int roundShape = -1;
        private VoicePlayerState voice;
        private float open;

        /// <summary>
        /// Without an open shape the component turns itself off. The round shape is optional and
        /// leaves roundRenderer null.
        /// </summary>
        private void Start()
        {
            if (!ModelUtil.FindShape(gameObject, openShapes, out openRenderer, out openShape))
            {
                Plugin.Log.LogWarning("VoiceMouth: no mouth blendshape (" +
                    string.Join(", ", openShapes ?? new string[0]) + ") on " + name);
                enabled = false;
                return;
            }
            ModelUtil.FindShape(gameObject, roundShapes, out roundRenderer, out roundShape);
        }

        private void Update()
        {
            if (player == null || StartOfRound.Instance == null || StartOfRound.Instance.voiceChatModule == null)
            {
                return;
            }
            // Retried every frame until a voice state is found.
            if (voice == null)
            {
                FindVoice();
            }

            // Voice level from the shared Dissonance voice chat.
            float target = 0f;
            if (voice != null && voice.IsSpeaking && !player.isPlayerDead)
            {
                // With a sensitivity of 0 the target stays 0 and the mouth stays shut.
                target = Mathf.Clamp01(voice.Amplitude * Plugin.mouthSensitivity.Value);
            }

            // Fast attack, slower close.
            float speed = (target > open) ? 25f : 12f;
            // This is frame-rate independent. At 60 fps opening covers 1 - e^(-25/60) ≈ 34% of the
            // gap per frame, and closing about 18%.
            open = Mathf.Lerp(open, target, 1f - Mathf.Exp(-speed * Time.deltaTime));
            openRenderer.SetBlendShapeWeight(openShape, open * 100f);
            if (roundRenderer != null)
            {
                // Rounding starts only past one third open: open 0.5 gives 0.25 × 40 = 10, and
                // fully open gives 40.
                roundRenderer.SetBlendShapeWeight(roundShape, Mathf.Clamp01(open * 1.5f - 0.5f) * roundAmount);
            }
        }

        private void FindVoice()
        {
            StartOfRound.Instance.RefreshPlayerVoicePlaybackObjects();
            voice = player.voicePlayerState;
            // For the local player only, with no voice state on the controller, this falls back to
            // Dissonance's lookup by local name.
            if (voice == null && player == StartOfRound.Instance.localPlayerController)
            {
                voice = StartOfRound.Instance.voiceChatModule.FindPlayer(StartOfRound.Instance.voiceChatModule.LocalPlayerName);
            }
        }
    }
}
