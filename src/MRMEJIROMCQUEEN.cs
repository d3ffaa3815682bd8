using ModelReplacement;
using UnityEngine;

namespace ValdeVan;

public class MRMEJIROMCQUEEN : BodyReplacementBase
{
    protected override GameObject LoadAssetsAndReturnModel()
    {
        return Assets.LoadModel("MejiroMcQueen");
    }

    protected override void AddModelScripts()
    {
        ModelUtil.CheckJiggle(replacementModel);
        SpawnSounds.Play(controller, "Mejiro McQueen");

        // The irises are painted on the face material, so looking shifts its
        // texture instead of turning the eye bones.
        var look = ModelUtil.AddLook(replacementModel, controller, "Eye_L", "Eye_R");
        // These fields are read in EyeLook's Start, so they take effect because they are set in
        // the same call as AddComponent.
        if (look != null)
        {
            look.rotateEyes = false;
            look.uvMaterial = "mtl_chr1013_00_face.001";
            // For eyeYaw 5° the U offset moves 0.015. For eyePitch 5° the V offset moves −0.02,
            // the opposite way to the pitch.
            look.uvPerDegree = new Vector2(0.003f, -0.004f);
        }
        if (Plugin.blinking.Value)
        {
            replacementModel.AddComponent<BoneBlink>().player = controller;
        }
    }

    // The corpse carries animators on the head and the hip that play the
    // death animation when triggered.
    protected override void OnDeath()
    {
        base.OnDeath();
        // Without a corpse there is nothing to trigger.
        if (replacementDeadBody == null) return;
        var corpse = replacementDeadBody.transform;
        // Paths are relative to the corpse root. A missing animator only logs a warning, and the
        // other trigger still runs.
        TriggerDeath(corpse, "pfb_bdy1013_00/Position/Hip/UpBody_Ctrl/Waist/Spine/Chest/Neck/Head");
        TriggerDeath(corpse, "pfb_bdy1013_00/Position/Hip");
    }

    private static void TriggerDeath(Transform root, string path)
    {
        var bone = root.Find(path);
        if (bone != null && bone.TryGetComponent<Animator>(out var animator))
        {
            animator.SetTrigger("OnDeath");
            return;
        }
        Plugin.Log.LogWarning($"McQueen death animator not found at {path}");
    }
}
