using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace ValdeVan;

// Procedural head and eye motion: the eyes aim at the nearest thing in view
// (hostile enemies first, then other players), the head takes a share of that
// turn and the neck a share of the head's, so eyes > head > neck, and with
// nothing near by the look wanders slowly. Head and neck writes are undone at
// the top of the next late update, so the animator's pose is always the
// starting point.
[DefaultExecutionOrder(1000)]
public class EyeLook : MonoBehaviour
{
    public PlayerControllerB player;
    public string[] eyes;
    // Eyes painted onto a face material instead of drawn as bones: looking
    // shifts that material's texture offset, in UV units per degree. Unused
    // when empty.
    public string uvMaterial;
    public Vector2 uvPerDegree;

    public float maxYaw = 8f;
    public float maxPitch = 5f;
    public float headMaxYaw = 30f;
    public float headMaxPitch = 18f;
    public float headShare = 0.75f;
    public float neckShare = 0.35f;
    public float range = 12f;
    public float fieldOfView = 160f;    // degrees, centred forward
    public float eyeSpeed = 12f;
    public float headSpeed = 5f;
    public bool rotateEyes = true;

    private readonly List<Material> uvMats = new();
    private readonly List<Material> copies = new();   // made by r.materials, destroyed with this
    private readonly List<Vector2> uvBase = new();
    private readonly List<Transform> eyeBones = new();
    private readonly List<Quaternion> eyeRest = new();
    private Transform head;
    private Transform neck;
    private Vector3 fwdLocal, upLocal, rightLocal;   // character basis in head space, rig rest pose
    private Transform target;
    private float nextTargetCheck;
    private float nextWander;

    private float eyeYaw, eyePitch;               // current aim, degrees
    private float headYaw, headPitch;
    private float wanderYaw, wanderPitch;
    private Turned headTurn;
    private Turned neckTurn;

    void Start()
    {
        if (eyes != null)
        {
            foreach (var name in eyes)
            {
                var bone = ModelUtil.FindDeep(transform, name);
                if (bone == null) { Plugin.Log.LogWarning($"EyeLook: eye bone \"{name}\" not found on {this.name}"); continue; }
                eyeBones.Add(bone);
                eyeRest.Add(bone.localRotation);
            }
        }
        // The first found eye bone's parent is taken as the head. The humanoid head bone and then
        // the common head names are only fallbacks.
        head = eyeBones.Count > 0 ? eyeBones[0].parent : null;
        var animator = GetComponentInChildren<Animator>();
        if (head == null && animator != null && animator.isHuman)
            head = animator.GetBoneTransform(HumanBodyBones.Head);
        if (head == null)
        {
            foreach (var name in new[] { "Head", "head", "ValveBiped.Bip01_Head1", "bip_head", "Bip01 Head" })
            {
                head = ModelUtil.FindDeep(transform, name);
                if (head != null) break;
            }
        }
        if (head == null) { Plugin.Log.LogWarning($"EyeLook: no head bone found on {name}"); enabled = false; return; }

        if (!string.IsNullOrEmpty(uvMaterial))
        {
            foreach (var r in GetComponentsInChildren<Renderer>(true))
                foreach (var mat in r.materials)
                {
                    copies.Add(mat);
                    if (mat == null || !mat.name.StartsWith(uvMaterial)) continue;
                    uvMats.Add(mat);
                    uvBase.Add(mat.HasProperty("_BaseColorMap")
                                   ? mat.GetTextureOffset("_BaseColorMap")
                                   : mat.mainTextureOffset);
                }
            if (uvMats.Count == 0)
                Plugin.Log.LogWarning($"EyeLook: eye material \"{uvMaterial}\" not found on {name}");
        }
        neck = animator != null && animator.isHuman ? animator.GetBoneTransform(HumanBodyBones.Neck) : null;
        if (neck == null || !head.IsChildOf(neck)) neck = head.parent;   // no usable neck: the parent takes the pair's share
        headTurn = new Turned { bone = head };
        // A neck that resolves to the model root is never turned, so the whole model is never
        // rotated as a neck.
        if (neck != null && neck != transform) neckTurn = new Turned { bone = neck };

        var inv = Quaternion.Inverse(head.rotation);   // rest pose: character forward/up/right in head space
        fwdLocal = inv * transform.forward;
        upLocal = inv * transform.up;
        rightLocal = inv * transform.right;
    }

    private Vector3 EyeCentre()
    {
        if (eyeBones.Count == 0) return head.position;
        var sum = Vector3.zero;
        foreach (var b in eyeBones) sum += b.position;
        return sum / eyeBones.Count;
    }

    private void PickTarget(float now, Vector3 fwd)
    {
        if (now < nextTargetCheck) return;
        // Re-picks four times a second. Between checks the last target is kept, even if it leaves
        // the field of view.
        nextTargetCheck = now + 0.25f;
        target = null;
        if (player == null || player.isPlayerDead || StartOfRound.Instance == null) return;

        var eyePos = EyeCentre();
        // With the default 160° this is cos 80° ≈ 0.174. Anything more than 80° off forward is
        // ignored.
        var cosHalf = Mathf.Cos(fieldOfView * 0.5f * Mathf.Deg2Rad);
        // Distances are compared squared. Starting at range² (144 for 12 m) means nothing beyond
        // range can win.
        var best = range * range;
        if (RoundManager.Instance != null)
            foreach (var enemy in RoundManager.Instance.SpawnedEnemies)
            {
                if (enemy == null || enemy.isEnemyDead) continue;
                var point = enemy.eye != null ? enemy.eye : enemy.transform;
                var offset = point.position - eyePos;
                var dist = offset.sqrMagnitude;
                if (dist < best && Vector3.Dot(fwd, offset.normalized) >= cosHalf)
                {
                    best = dist;
                    target = point;
                }
            }
        // Enemies take priority. Players are searched only when no enemy qualified.
        if (target != null) return;
        best = range * range;
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
        {
            if (p == null || p == player || !p.isPlayerControlled || p.isPlayerDead) continue;
            // Aims at another player's camera when it has one, which is roughly eye height rather
            // than the feet.
            var point = p.gameplayCamera != null ? p.gameplayCamera.transform : p.transform;
            var offset = point.position - eyePos;
            var dist = offset.sqrMagnitude;
            if (dist < best && Vector3.Dot(fwd, offset.normalized) >= cosHalf)
            {
                best = dist;
                target = point;
            }
        }
    }

    private void LateUpdate()
    {
        var now = Time.time;
        neckTurn?.Restore();
        headTurn.Restore();                // back to the animator's pose
        // Read after the restore, so the basis comes from the animator pose and last frame's turn
        // never feeds back into this one.
        var headRot = head.rotation;
        var fwd = headRot * fwdLocal;
        var up = headRot * upLocal;
        var right = headRot * rightLocal;

        PickTarget(now, fwd);
        float yaw, pitch;
        if (target != null)
        {
            var offset = target.position - EyeCentre();
            var x = Vector3.Dot(offset, right);
            var y = Vector3.Dot(offset, up);
            var z = Vector3.Dot(offset, fwd);
            // Clamping z above zero keeps a target beside or behind at about ±90° instead of
            // letting yaw flip past it.
            yaw = Mathf.Atan2(x, Mathf.Max(z, 0.01f)) * Mathf.Rad2Deg;
            pitch = Mathf.Atan2(y, Mathf.Sqrt(x * x + z * z)) * Mathf.Rad2Deg;
        }
        else
        {
            if (now >= nextWander)
            {
                nextWander = now + Random.Range(1.2f, 3.5f);
                wanderYaw = Random.Range(-0.6f, 0.6f) * maxYaw;
                wanderPitch = Random.Range(-0.4f, 0.3f) * maxPitch;
            }
            yaw = wanderYaw;
            pitch = wanderPitch;
        }

        // With no target the head eases back to straight. Wander moves only the eyes.
        var headYawTarget = target != null
            ? Mathf.Clamp(yaw * headShare, -headMaxYaw, headMaxYaw) : 0f;
        var headPitchTarget = target != null
            ? Mathf.Clamp(pitch * headShare, -headMaxPitch, headMaxPitch) : 0f;
        // Frame-rate independent easing. For headSpeed 5 at 60 fps the blend is 1 − e^(−5/60) ≈
        // 0.08 per frame.
        var headBlend = 1f - Mathf.Exp(-headSpeed * Time.deltaTime);
        headYaw = Mathf.Lerp(headYaw, headYawTarget, headBlend);
        headPitch = Mathf.Lerp(headPitch, headPitchTarget, headBlend);
        // The eyes cover what the head's current eased turn leaves. For yaw 20° and headShare 0.75
        // the head heads for 15°, and once it settles the eyes hold 5°.
        var eyeTargetYaw = Mathf.Clamp(yaw - headYaw, -maxYaw, maxYaw);
        var eyeTargetPitch = Mathf.Clamp(pitch - headPitch, -maxPitch, maxPitch);
        var blend = 1f - Mathf.Exp(-eyeSpeed * Time.deltaTime);
        eyeYaw = Mathf.Lerp(eyeYaw, eyeTargetYaw, blend);
        eyePitch = Mathf.Lerp(eyePitch, eyeTargetPitch, blend);

        // The head's turn is split. For headYaw 15° and neckShare 0.35, the neck turns 5.25° and
        // the head 9.75°, and since the head is the neck's child they add to 15°.
        if (neckTurn != null)
            neckTurn.Apply(Quaternion.AngleAxis(headYaw * neckShare, up)
                         * Quaternion.AngleAxis(-headPitch * neckShare, right));
        headTurn.Apply(Quaternion.AngleAxis(headYaw * (1f - neckShare), up)
                         * Quaternion.AngleAxis(-headPitch * (1f - neckShare), right));
        // Re-measure the head's basis AFTER the head has turned: the eye bones
        // are children of the head, so their rest pose already carries the
        // head's turn, and a turn measured before it would be added twice.
        var headRotAfter = head.rotation;
        var upAfter = headRotAfter * upLocal;
        var rightAfter = headRotAfter * rightLocal;

        var eyeDelta = Quaternion.AngleAxis(eyeYaw, upAfter)
                     * Quaternion.AngleAxis(-eyePitch, rightAfter);
        // Offsets are always rebuilt from the offset captured at start, so they never drift.
        for (var i = 0; i < uvMats.Count; i++)
        {
            var offset = uvBase[i] + new Vector2(eyeYaw * uvPerDegree.x, eyePitch * uvPerDegree.y);
            var mat = uvMats[i];
            if (mat.HasProperty("_BaseColorMap")) mat.SetTextureOffset("_BaseColorMap", offset);
            if (mat.HasProperty("_MainTex")) mat.SetTextureOffset("_MainTex", offset);
        }
        for (var i = 0; rotateEyes && i < eyeBones.Count; i++)
        {
            var bone = eyeBones[i];
            var parentRot = bone.parent.rotation;     // local rest is relative to it, and it already carries the head's turn
            // Applies the world-space delta to the eye's rest pose under its current parent, then
            // converts the result back to a local rotation.
            bone.localRotation = Quaternion.Inverse(parentRot)
                               * (eyeDelta * (parentRot * eyeRest[i]));
        }
    }

    private void OnDestroy()
    {
        foreach (var m in copies) if (m != null) Destroy(m);   // the shared originals stay
    }

    // One turning bone: the next late update undoes only this bone's own
    // write, and only if nothing else wrote to it since.
    private class Turned
    {
        public Transform bone;
        private Quaternion writtenLocal;
        private Quaternion baseLocal;
        private bool has;

        public void Restore()
        {
            // If the animator or anything else wrote the bone since this turn, its value is kept.
            if (has && bone.localRotation == writtenLocal) bone.localRotation = baseLocal;
        }

        public void Apply(Quaternion worldDelta)
        {
            // Captured before turning, so Restore puts back exactly the pose this bone had before
            // the turn.
            baseLocal = bone.localRotation;
            bone.rotation = worldDelta * bone.rotation;
            writtenLocal = bone.localRotation;
            has = true;
        }
    }
}
