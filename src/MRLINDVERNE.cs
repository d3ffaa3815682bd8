/*
 * Body replacement that loads its model by asset name and then attaches helper scripts. It checks
 * jiggle rigs, plays a spawn sound, adds idle motion with bone names and tuning values when that
 * option is on, and adds eye tracking on two named eye bones. It also adds a blendshape blink when
 * blinking is on, and a voice-driven mouth. The configuration flags are read once, when the
 * scripts are added.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;

namespace ValdeVan;

public class MRLINDVERNE : BodyReplacementBase
{
    protected override GameObject LoadAssetsAndReturnModel()
    {
        return Assets.LoadModel("Lindverne");
    }

    protected override void AddModelScripts()
    {
        ModelUtil.CheckJiggle(replacementModel);
        SpawnSounds.Play(controller, "Lindverne");
        if (Plugin.idleMotion.Value)
        {
            IdleMotion idle = replacementModel.AddComponent<IdleMotion>();
            // The string names refer to bones in this model's hierarchy.
            idle.tails = new[] { "Ctr_Wis_L_String_C_01", "Ctr_Wis_R_String_C_01" };
            idle.ears = new[] { "Ctr_Wis_L_Ear_01", "Ctr_Wis_R_Ear_01" };
            idle.player = controller;
            idle.idleAngle = 5.0f;
            idle.idleSpeed = 2.5f;
            idle.wagAngle = 18f;
            idle.wagSpeed = 9f;
            idle.waveDelay = 0.55f;
            idle.liftMin = 5f;
            idle.liftMax = 30f;
            idle.liftSpeed = 0.5f;
            idle.flickAngle = 25f;
            idle.alertLift = 160f;
            idle.tailChainLength = 8;
            idle.twitchAngle = 18f;
            idle.twitchLength = 0.25f;
        }

        // Because eye bone names are passed, AddLook leaves headShare at its default.
        ModelUtil.AddLook(replacementModel, controller, "Skn_Wis_L_Eye", "Skn_Wis_R_Eye");
        if (Plugin.blinking.Value)
        {
            Blink blink = replacementModel.AddComponent<Blink>();
            blink.player = controller;
            blink.closeShape = "Fac_Eye_Blink";
        }

        // The mouth is added whatever the settings are. It disables itself in Start if none of its
        // shapes exist.
        VoiceMouth mouth = replacementModel.AddComponent<VoiceMouth>();
        mouth.player = controller;
        // The names are tried in order, and the first one found on any mesh is used.
        mouth.openShapes = new[] { "Fac_Mth_AaTalk", "Fac_Mth_Aa1" };
        mouth.roundShapes = new[] { "Fac_Mth_UuOo", "Fac_Mth_Uu" };
    }
}
