using UnityEngine;
using GameNetcodeStuff;

namespace ValdeVan
{
    // Drives a random blink by hand on one blendshape: close, hold, open.
    public class Blink : MonoBehaviour
    {
        public PlayerControllerB player;
        public string closeShape;

        private SkinnedMeshRenderer rend;
        private int shape = -1;
        private float nextBlink;
        /// <summary>
        /// -100 keeps the eyes open until the first scheduled blink.
        /// </summary>
        private float blinkStart = -100f;
        private bool doubleBlink;
        /// <summary>
        /// Seconds per stage. One blink lasts 0.07 + 0.04 + 0.12 = 0.23 s.
        /// </summary>
        private const float Close = 0.07f, Hold = 0.04f, Open = 0.12f;

        private void Start()
        {
            if (!ModelUtil.FindShape(gameObject, new string[] { closeShape }, out rend, out shape))
            {
                Plugin.Log.LogWarning("Blink: no \"" + closeShape + "\" blendshape on " + name);
                enabled = false;
                return;
            }
            nextBlink = Time.time + Random.Range(1f, 4f);
        }

        private void Update()
        {
            // Dead players keep their eyes fully shut.
            if (player != null && player.isPlayerDead)
            {
                rend.SetBlendShapeWeight(shape, 100f);
                return;
            }
            float now = Time.time;
            if (now >= nextBlink)
            {
                blinkStart = now;
                doubleBlink = Random.value < 0.15f;
                // A 15% chance queues a second blink 0.35 s later, after the first has ended at
                // 0.23 s.
                nextBlink = now + (doubleBlink ? 0.35f : Random.Range(2.5f, 6f));
            }

            float t = now - blinkStart;
            float weight;
            if (t < 0f) weight = 0f;
            else if (t < Close) weight = t / Close;
            else if (t < Close + Hold) weight = 1f;
            else if (t < Close + Hold + Open) weight = 1f - (t - Close - Hold) / Open;
            else weight = 0f;
            rend.SetBlendShapeWeight(shape, weight * 100f);
        }
    }
}
