using UnityEngine;
using GameNetcodeStuff;
using System.Collections.Generic;

namespace ValdeVan
{
    // Idle life for models with tails and ear bones: gentle sway, random tail wags, ear twitches,
    // then lifted, stiff tails when enemies are close.
    //
    // Each tail is a chain of bones that bends as one rope rooted at the body: the sway grows
    // towards the tip, the lift is strongest at the root.
    public class IdleMotion : MonoBehaviour
    {
        // Idle/wag/raised swing, degrees to each side.
        public float idleAngle = 6f;
        /// <summary>
        /// Speeds are in radians per second, used as sine frequencies in LateUpdate.
        /// </summary>
        public float idleSpeed = 2.5f;
        public float wagAngle = 28f;
        public float wagSpeed = 18f;
        public float liftMax = 15f;      // each tail arcs up and down between liftMin and this
        public float liftMin = 0f;
        public float liftSpeed = 0.6f;   // rad/s of the lift wave
        public float flickAngle = 20f;   // little upward flip now and then
        public float alertLift = 55f;    // tail lift when enemies are close
        public float twitchAngle = 18f;  // ear snap
        public float twitchLength = 0.25f;
        /// <summary>
        /// A chain stops early at a bone with no children, so it can be shorter than this.
        /// </summary>
        public int tailChainLength = 8;  // tail bones to move per chain
        public float waveDelay = 0.55f;  // phase delay per bone along a tail, 0 = move together
        public string[] tails;
        public string[] ears;
        public PlayerControllerB player;

        /// <summary>
        /// Rest lists run index for index with their bone lists; they are always added together.
        /// </summary>
        private readonly List<List<Transform>> tailChains = new List<List<Transform>>();
        private readonly List<List<Quaternion>> tailChainRest = new List<List<Quaternion>>();
        private readonly List<Transform> earBones = new List<Transform>();
        private readonly List<Quaternion> earRest = new List<Quaternion>();

        private float nextWag, nextFlick, nextTwitch;
        /// <summary>
        /// Start times of -100 keep each effect still until its first scheduled time.
        /// </summary>
        private float wagStart = -100f, wagLength = 1f;
        private float flickStart = -100f;
        /// <summary>
        /// Bit 0 moves even-indexed ears, and bit 1 moves odd-indexed ones.
        /// </summary>
        private int twitchMask;
        private float twitchStart = -100f;
        /// <summary>
        /// Weight from 0 to 1 that blends everything into the alert pose.
        /// </summary>
        private float alert;

        private float nextEnemyCheck;
        private bool enemyNear;
        private float bodyHeight = 1f;      // of the model, in metres
        private bool heightMeasured;        // true once a plausible height was measured

        /// <summary>
        /// The component disables itself only when no bone at all is found; single missing names
        /// are just logged.
        /// </summary>
        private void Start()
        {
            CollectChains();
            Collect(ears, earBones, earRest);
            if (tailChains.Count == 0 && earBones.Count == 0)
            {
                Plugin.Log.LogWarning("IdleMotion: none of the tail/ear bones found on " + name);
                enabled = false;
                return;
            }
            // bodyHeight scales the alert range. With the default 7 and the 1.8 m fallback, the
            // range is 12.6 m.
            bodyHeight = MeasureBodyHeight();
            if (player != null && Plugin.tailAlert.Value)
            {
                Plugin.Log.LogInfo("Tail motion ready on " + player.playerUsername + ": " +
                    tailChains.Count + " tail(s), " + earBones.Count + " ear(s), " +
                    "body " + (heightMeasured ? bodyHeight.ToString("0.00") + " m" : "not measured yet, using 1.8 m") + ", " +
                    string.Format("alert range {0:0.0} m, height band {1:0.0} m",
                        Plugin.alertDistance.Value * bodyHeight, Plugin.alertHeight.Value * bodyHeight));
            }
            // The first wag, flick and twitch get random delays.
            nextWag = Time.time + Random.Range(2f, 6f);
            nextFlick = Time.time + Random.Range(3f, 8f);
            nextTwitch = Time.time + Random.Range(1f, 4f);
        }

        private void Collect(string[] names, List<Transform> bones, List<Quaternion> rest)
        {
            if (names == null)
            {
                return;
            }
            foreach (string n in names)
            {
                Transform bone = ModelUtil.FindDeep(transform, n);
                if (bone == null)
                {
                    Plugin.Log.LogWarning("IdleMotion: bone \"" + n + "\" not found on " + name);
                    continue;
                }
                bones.Add(bone);
                // Rest rotations are captured once. Every pose is rebuilt from them, so turns
                // never pile up across frames.
                rest.Add(bone.localRotation);
            }
        }

        // World height of the spawned model (takes whatever suit scaling is already applied).
        // Measured on Start and again at each enemy check until a plausible height is found.
        private float MeasureBodyHeight()
        {
            Bounds bounds = new Bounds();
            bool any = false;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (r.bounds.size.sqrMagnitude < 0.000001f)
                {
                    continue;           // empty renderer, its bounds are garbage at the origin
                }
                if (!any)
                {
                    bounds = r.bounds;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }
            // With no usable renderer the height is 0, and the 1.8 m fallback applies.
            float height = any ? bounds.size.y : 0f;
            // Anything that is not player-ish (a mesh mid-build, a bounds fluke) uses 1.8 m.
            heightMeasured = height >= 0.5f && height <= 6f;
            return heightMeasured ? height : 1.8f;
        }

        private void CollectChains()
        {
            if (tails == null)
            {
                return;
            }
            foreach (string n in tails)
            {
                Transform root = ModelUtil.FindDeep(transform, n);
                if (root == null)
                {
                    Plugin.Log.LogWarning("IdleMotion: tail bone \"" + n + "\" not found on " + name);
                    continue;
                }
                List<Transform> chain = new List<Transform>();
                List<Quaternion> rest = new List<Quaternion>();
                // Only the first child is followed at each step; other branches stay still.
                for (Transform bone = root; bone != null && chain.Count < tailChainLength; bone = bone.childCount > 0 ? bone.GetChild(0) : null)
                {
                    chain.Add(bone);
                    rest.Add(bone.localRotation);
                }
                tailChains.Add(chain);
                tailChainRest.Add(rest);
            }
        }

        private void CheckEnemies(float now)
        {
            if (now < nextEnemyCheck)
            {
                return;
            }
            // Enemies are checked twice a second, not every frame.
            nextEnemyCheck = now + 0.5f;
            if (!heightMeasured)
            {
                bodyHeight = MeasureBodyHeight();   // model may just have been finished
            }
            bool was = enemyNear;
            enemyNear = false;
            string hit = null;
            float hitDistance = 0f, hitHeight = 0f;
            if (Plugin.tailAlert.Value && player != null && !player.isPlayerDead && RoundManager.Instance != null)
            {
                // Configured in body heights of the wearer, so they scale with the model.
                float rangeMax = Plugin.alertDistance.Value * bodyHeight;
                float rangeSqrMax = rangeMax * rangeMax;
                float heightMax = Plugin.alertHeight.Value * bodyHeight;
                // Measured from the player's feet: a horizontal range plus a vertical band.
                Vector3 playerPos = player.transform.position;

                foreach (EnemyAI enemy in RoundManager.Instance.SpawnedEnemies)
                {
                    if (enemy == null || enemy.isEnemyDead)
                    {
                        continue;
                    }
                    Vector3 offset = enemy.transform.position - playerPos;
                    // With 0.55 and a 1.8 m body, enemies more than 0.99 m above or below the feet
                    // are ignored.
                    if (Mathf.Abs(offset.y) > heightMax)
                    {
                        continue;
                    }
                    float dy = offset.y;
                    offset.y = 0f;
                    // The comparison is done on squared distance, horizontally only.
                    if (offset.sqrMagnitude > rangeSqrMax)
                    {
                        continue;
                    }
                    enemyNear = true;
                    hit = enemy.enemyType != null ? enemy.enemyType.enemyName : enemy.name;
                    hitDistance = offset.magnitude;
                    hitHeight = dy;
                    // The loop stops at the first match, so the logged enemy is not necessarily
                    // the closest.
                    break;
                }
            }
            // Only the local player's model logs alert changes.
            if (enemyNear != was && player == StartOfRound.Instance?.localPlayerController)
            {
                Plugin.Log.LogInfo(enemyNear
                    ? string.Format("Tail alert ON: {0} {1:0.0} m away, {2:+0.0;-0.0} m height (range {3:0.0} m, band {4:0.0} m, body {5:0.00} m)",
                        hit, hitDistance, hitHeight, Plugin.alertDistance.Value * bodyHeight, Plugin.alertHeight.Value * bodyHeight, bodyHeight)
                    : "Tail alert off");
            }
        }

        private void LateUpdate()
        {
            float now = Time.time;
            Vector3 up = transform.up;      // wag around the model's own spine
            Vector3 side = transform.right;
            Vector3 fwd = transform.forward;

            CheckEnemies(now);
            // Raising takes 0.4 s (2.5 per second), and lowering takes 2 s (0.5 per second).
            alert = Mathf.MoveTowards(alert, enemyNear ? 1f : 0f, Time.deltaTime * (enemyNear ? 2.5f : 0.5f));

            // Tails: idle sway plus a wag and a little flick now and then.
            if (tailChains.Count > 0)
            {
                if (now >= nextWag)
                {
                    wagStart = now;
                    wagLength = Random.Range(1.2f, 3f);
                    // The next wag starts 4 to 10 s after this one ends.
                    nextWag = now + wagLength + Random.Range(4f, 10f);
                }
                if (now >= nextFlick)
                {
                    flickStart = now;
                    nextFlick = now + Random.Range(4f, 12f);
                }
                float wag = (now - wagStart) / wagLength;
                // The wag weight is a half sine over wagLength, and 0 outside it.
                wag = wag >= 0f && wag <= 1f ? Mathf.Sin(wag * Mathf.PI) : 0f;
                float flick = (now - flickStart) / 0.6f;
                // The flick lasts 0.6 s and peaks at flickAngle halfway.
                flick = flick >= 0f && flick <= 1f ? Mathf.Sin(flick * Mathf.PI) * flickAngle : 0f;

                for (int c = 0; c < tailChains.Count; c++)
                {
                    List<Transform> chain = tailChains[c];
                    int count = chain.Count;
                    float phase = c * 1.3f;     // the two tails of a pair do not move as a mirror

                    // Whole tail rises and falls together: one slow arc up and back down.
                    float chainLift = Mathf.Lerp(liftMin, liftMax, 0.5f + 0.5f * Mathf.Sin(now * liftSpeed + phase * 0.7f)) + flick;
                    chainLift = Mathf.Lerp(chainLift, alertLift, alert);    // lifted while an enemy is near

                    // Triangular total: for 8 bones the lift shares run from 8/36 at the root to
                    // 1/36 at the tip, and the sway shares the other way.
                    float rootTotal = count * (count + 1) * 0.5f; // shares sum to 1 along the chain
                    float tipTotal = rootTotal;
                    for (int i = 0; i < count; i++)
                    {
                        float rotShare = (count - i) / rootTotal;   // largest at the hip
                        float benShare = (i + 1) / tipTotal;        // largest at the tip
                        float wave = i * waveDelay;
                        // The speed differs by 15% per chain index, so the tails drift apart over
                        // time.
                        float sway = idleAngle * Mathf.Sin(now * idleSpeed * (1f + c * 0.15f) + phase - wave);
                        sway = Mathf.Lerp(sway, wagAngle * Mathf.Sin((now - wagStart) * wagSpeed + phase - wave), wag);
                        float shake = Mathf.Sin(now * 7f + phase - wave) * 3f;      // relaxed tail still moves a little
                        // While alert, the swing gives way to the small shake, so the tail looks
                        // stiff.
                        sway = Mathf.Lerp(sway, shake, alert);
                        // Parents are posed before children, so each bone builds on its parent's
                        // new rotation. Lift is applied first, then sway about the body's up axis.
                        Pose(chain[i], tailChainRest[c][i],
                            Quaternion.AngleAxis(sway * benShare, up) * Quaternion.AngleAxis(chainLift * rotShare, side));
                    }
                }
            }

            // Ears: an occasional little twitch, one ear or both.
            if (earBones.Count > 0)
            {
                if (now >= nextTwitch)
                {
                    twitchStart = now;
                    // The integer Random.Range excludes the top. Two or more ears give 1 to 3 (one
                    // side or both); a single ear gives only 1.
                    twitchMask = Random.Range(1, 1 << Mathf.Min(earBones.Count, 2));
                    // At full alert the wait drops to 35%, so the ears twitch more often.
                    nextTwitch = now + Random.Range(2.5f, 8f) * Mathf.Lerp(1f, 0.35f, alert);
                }
                float twitch = (now - twitchStart) / twitchLength;
                twitch = twitch >= 0f && twitch <= 1f ? twitchAngle * Mathf.Sin(twitch * Mathf.PI) : 0f;
                for (int i = 0; i < earBones.Count; i++)
                {
                    // Ears pair up by index parity, so more than two ears repeat the pattern.
                    bool moving = (twitchMask & (1 << (i % 2))) != 0;
                    float direction = i % 2 == 0 ? 1f : -1f;    // out to the side rather than towards the head
                    Pose(earBones[i], earRest[i], Quaternion.AngleAxis(moving ? twitch * direction : 0f, fwd));
                }
            }
        }

        // Sets a bone's local rotation so its world rotation becomes rest turned by worldRotation,
        // with the turn applied on world axes and regardless of where the suit put the model.
        private static void Pose(Transform bone, Quaternion rest, Quaternion worldRotation)
        {
            // A bone with no parent takes the turn as its own local rotation.
            Quaternion parent = bone.parent != null ? bone.parent.rotation : Quaternion.identity;
            // parent * rest is the rest pose in world space under the parent's current rotation.
            bone.localRotation = Quaternion.Inverse(parent) * (worldRotation * (parent * rest));
        }
    }
}
