using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace ValdeVan;

// Procedural tail and ear motion: simple harmonic idles, a periodic slow
// wag, ears twitching off their phase, and the whole tail going on alert
// while an enemy is near. Every bone is posed from its captured rest
// rotation each late update.
public class IdleMotion : MonoBehaviour
{
    public string[] tails;
    public string[] ears;
    public PlayerControllerB player;      // whose surroundings the alert watches

    public float idleAngle = 6f;
    public float idleSpeed = 2.5f;
    public float wagAngle = 28f;
    public float wagSpeed = 18f;
    public float liftMin;                 // resting lift, degrees
    public float liftMax = 15f;
    public float liftSpeed = 0.6f;        // slow bob of that lift, so the tail breathes rather than clocking
    public float flickAngle = 20f;        // occasional extra lift
    public float alertLift = 55f;
    public float twitchAngle = 18f;
    public float twitchLength = 0.25f;
    public int tailChainLength = 8;       // bones followed per tail, starting bone included
    public float waveDelay = 0.55f;       // radians of idle phase lag per bone: the tail ripples

    private readonly List<List<Transform>> tailChains = new();
    private readonly List<List<Quaternion>> tailChainRest = new();
    private readonly List<Transform> earBones = new();
    private readonly List<Quaternion> earRest = new();
    private float nextWag;
    private float nextFlick;
    private float nextTwitch;
    private int twitchMask;
    private float wagStart = -100f;
    private float wagLength = 1f;
    private float flickStart = -100f;
    private float twitchStart = -100f;
    private float alert;                 // 0 calm .. 1 on alert, eased so the tail gets up slowly
    private float nextEnemyCheck;
    private bool enemyNear;
    private float bodyHeight = 1f;       // fallback until measured
    private bool heightMeasured;

    void Start()
    {
        CollectChains();
        Collect(ears, earBones, earRest);

        // With no tail and no ear found, the component turns itself off and never runs late
        // updates.
        if (tailChains.Count == 0 && earBones.Count == 0)
        {
            Plugin.Log.LogWarning($"IdleMotion: none of the tail/ear bones found on {name}");
            enabled = false;
            return;
        }
        bodyHeight = MeasureBodyHeight();
        if (player != null && Plugin.tailAlert.Value)
            Plugin.Log.LogInfo($"Tail motion ready on {player.playerUsername}: {tailChains.Count} tail(s), {earBones.Count} ear(s), "
                + $"body {(heightMeasured ? bodyHeight.ToString("0.00") + " m" : "not measured yet, using 1.8 m")}, "
                + $"alert range {Plugin.alertDistance.Value * bodyHeight:0.0} m, height band {Plugin.alertHeight.Value * bodyHeight:0.0} m");
        // First wag, flick and twitch start at random times, so copies of the model do not move in
        // step.
        nextWag = Time.time + Random.Range(2f, 6f);
        nextFlick = Time.time + Random.Range(3f, 8f);
        nextTwitch = Time.time + Random.Range(1f, 4f);
    }

    private void Collect(string[] names, List<Transform> bones, List<Quaternion> rest)
    {
        if (names == null) return;
        foreach (var n in names)
        {
            var bone = ModelUtil.FindDeep(transform, n);
            if (bone == null) { Plugin.Log.LogWarning($"IdleMotion: bone \"{n}\" not found on {name}"); continue; }
            bones.Add(bone);
            rest.Add(bone.localRotation);
        }
    }

    // Height of all renderers on the model together; anything outside
    // 0.5–6 m counts as not measured and falls back to 1.8 m.
    private float MeasureBodyHeight()
    {
        var bounds = new Bounds();
        bool have = false;
        foreach (var r in GetComponentsInChildren<Renderer>(true))
        {
            // Empty bounds are skipped. The first real bounds are copied because encapsulating
            // into a default Bounds would include the world origin.
            if (r.bounds.size.sqrMagnitude < 1e-6f) continue;
            if (!have) { bounds = r.bounds; have = true; }
            else bounds.Encapsulate(r.bounds);
        }
        float h = have ? bounds.size.y : 0f;
        heightMeasured = h >= 0.5f && h <= 6f;
        return heightMeasured ? h : 1.8f;
    }

    // Each configured tail becomes a chain: the named bone, then its first
    // child, and so on, up to tailChainLength bones.
    private void CollectChains()
    {
        if (tails == null) return;
        foreach (var n in tails)
        {
            var bone = ModelUtil.FindDeep(transform, n);
            if (bone == null) { Plugin.Log.LogWarning($"IdleMotion: tail bone \"{n}\" not found on {name}"); continue; }
            var chain = new List<Transform>();
            var rest = new List<Quaternion>();
            // Follows only the first child and stops at a leaf, so a chain can hold fewer than
            // tailChainLength bones.
            while (bone != null && chain.Count < tailChainLength)
            {
                chain.Add(bone);
                rest.Add(bone.localRotation);
                bone = bone.childCount > 0 ? bone.GetChild(0) : null;
            }
            tailChains.Add(chain);
            tailChainRest.Add(rest);
        }
    }

    // Light checks, not physics: the enemy must be within a height band of
    // the player, then horizontal distance decides.
    private void CheckEnemies(float now)
    {
        if (now < nextEnemyCheck) return;
        nextEnemyCheck = now + 0.5f;
        // Body height is re-measured at every check until a value in the 0.5–6 m range is found.
        if (!heightMeasured) bodyHeight = MeasureBodyHeight();
        bool was = enemyNear;
        enemyNear = false;
        string what = null;
        float howFar = 0f, howHigh = 0f;   // for the log: horizontal distance and signed height
        if (Plugin.tailAlert.Value && player != null && !player.isPlayerDead
            && RoundManager.Instance != null)
        {
            // Range and band scale with body height. For example, a setting of 3 on a 1.8 m body
            // gives 5.4 m.
            var range = Plugin.alertDistance.Value * bodyHeight;
            var maxSqr = range * range;
            var band = Plugin.alertHeight.Value * bodyHeight;
            var at = player.transform.position;
            foreach (var e in RoundManager.Instance.SpawnedEnemies)
            {
                if (e == null || e.isEnemyDead) continue;
                var d = e.transform.position - at;
                // The height band is tested first. The vertical offset is then dropped, so the
                // range check is horizontal.
                if (Mathf.Abs(d.y) > band) continue;
                var h = d.y;
                d.y = 0;
                if (d.sqrMagnitude <= maxSqr)
                {
                    enemyNear = true;
                    what = e.enemyType != null ? e.enemyType.enemyName : e.name;
                    howFar = d.magnitude;
                    howHigh = h;
                    // The first enemy in range ends the search, so the logged enemy is not
                    // necessarily the nearest.
                    break;
                }
            }
        }
        // Logged only when the state changes, and only for the local player.
        if (enemyNear != was && player == StartOfRound.Instance?.localPlayerController)
            Plugin.Log.LogInfo(enemyNear
                ? $"Tail alert ON: {what} {howFar:0.0} m away, {howHigh:+0.0;-0.0} m height (range {Plugin.alertDistance.Value * bodyHeight:0.0} m, band {Plugin.alertHeight.Value * bodyHeight:0.0} m, body {bodyHeight:0.00} m)"
                : "Tail alert off");
    }

    private void LateUpdate()
    {
        var now = Time.time;
        var up = transform.up;
        var right = transform.right;
        var fwd = transform.forward;
        CheckEnemies(now);
        // Alert rises at 2.5 per second (0.4 s to full) and falls at 0.5 per second (2 s back to
        // calm).
        alert = Mathf.MoveTowards(alert, enemyNear ? 1f : 0f, Time.deltaTime * (enemyNear ? 2.5f : 0.5f));

        if (tailChains.Count > 0)
        {
            if (now >= nextWag)
            {
                wagStart = now;
                wagLength = Random.Range(1.2f, 3f);
                // The next wag is timed from this wag's end, so wags never overlap and come 4–10 s
                // apart.
                nextWag = now + wagLength + Random.Range(4f, 10f);
            }
            if (now >= nextFlick)
            {
                flickStart = now;
                nextFlick = now + Random.Range(4f, 12f);
            }
            var wag = (now - wagStart) / wagLength;
            // sin over 0..1 gives a 0→1→0 envelope. Outside the window it is zero.
            var wagAmount = wag >= 0f && wag <= 1f ? Mathf.Sin(wag * Mathf.PI) : 0f;
            // A flick lasts 0.6 s.
            var flick = (now - flickStart) / 0.6f;
            var flickAmount = flick >= 0f && flick <= 1f ? Mathf.Sin(flick * Mathf.PI) * flickAngle : 0f;

            for (var ci = 0; ci < tailChains.Count; ci++)
            {
                var chain = tailChains[ci];
                int count = chain.Count;
                var phase = ci * 1.3f;   // two tails never swing in step
                var lift = Mathf.Lerp(liftMin, liftMax, 0.5f + 0.5f * Mathf.Sin(now * liftSpeed + phase * 0.7f)) + flickAmount;
                lift = Mathf.Lerp(lift, alertLift, alert);
                // Shares of the chain's total: the lift is weighted toward the
                // base, the swing toward the tip.
                float sumRest = count * (count + 1) * 0.5f;
                for (var bi = 0; bi < count; bi++)
                {
                    float frac = (count - bi) / sumRest;
                    float travel = (bi + 1) / sumRest;
                    // Each segment starts its wave a beat after the one
                    // before it, so the tail ripples instead of wagging
                    // as stiff joints in step.
                    float delay = bi * waveDelay;
                    var idle = idleAngle * Mathf.Sin(now * idleSpeed * (1f + ci * 0.15f) + phase - delay);
                    idle = Mathf.Lerp(idle, wagAngle * Mathf.Sin((now - wagStart) * wagSpeed + phase - delay), wagAmount);
                    var shake = Mathf.Sin(now * 7f + phase - delay) * 3f;
                    // On alert a fast ±3° shake replaces both the idle and the wag.
                    idle = Mathf.Lerp(idle, shake, alert);
                    Pose(chain[bi], tailChainRest[ci][bi],
                        Quaternion.AngleAxis(idle * travel, up)
                            * Quaternion.AngleAxis(lift * frac, right));
                }
            }
        }
        if (earBones.Count > 0)
        {
            if (now >= nextTwitch)
            {
                twitchStart = now;
                // The upper bound is exclusive. Two or more ears give a mask of 1–3 (even, odd or
                // both), and one ear always gives 1.
                twitchMask = Random.Range(1, 1 << Mathf.Min(earBones.Count, 2));
                // Full alert shortens the gap to 35%, so the ears twitch more often.
                nextTwitch = now + Random.Range(2.5f, 8f) * Mathf.Lerp(1f, 0.35f, alert);
            }
            var t = (now - twitchStart) / twitchLength;
            var twitch = t >= 0f && t <= 1f ? twitchAngle * Mathf.Sin(t * Mathf.PI) : 0f;
            for (var i = 0; i < earBones.Count; i++)
            {
                bool hit = (twitchMask & (1 << (i % 2))) != 0;   // even ears on bit 0, odd ears on bit 1
                // The sign is mirrored so that a pair of ears tilts opposite ways about forward.
                float side = i % 2 == 0 ? 1f : -1f;
                Pose(earBones[i], earRest[i], Quaternion.AngleAxis(hit ? twitch * side : 0f, fwd));
            }
        }
    }

    private static void Pose(Transform bone, Quaternion rest, Quaternion worldRotation)
    {
        var parentRot = bone.parent != null ? bone.parent.rotation : Quaternion.identity;
        // Posed from the captured rest each frame, so rotations never accumulate.
        bone.localRotation = Quaternion.Inverse(parentRot) * (worldRotation * (parentRot * rest));
    }
}
