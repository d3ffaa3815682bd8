/*
 * Body replacement that loads its model by asset name and attaches its scripts. These are a jiggle
 * check, a spawn sound, optional idle motion on a single tail bone and two ear bones, head-only
 * look, a voice-driven mouth, and an optional blink on a blendshape.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;

namespace ValdeVan;

public class MRNOELLE : BodyReplacementBase
{
    protected override GameObject LoadAssetsAndReturnModel()
    {
        return Assets.LoadModel("NoelleDefault");
    }

    protected override void AddModelScripts()
    {
        ModelUtil.CheckJiggle(replacementModel);
        SpawnSounds.Play(controller, "Noelle V2");
        if (Plugin.idleMotion.Value)
        {
            IdleMotion idle = replacementModel.AddComponent<IdleMotion>();
            idle.tails = new[] { "Tail" };
            idle.ears = new[] { "Ear0_L", "Ear0_R" };
            idle.player = controller;
            // Only these two values are overridden; the rest keep IdleMotion's defaults.
            idle.liftMax = 10;
            idle.alertLift = 40;
        }

        // Passing no eye names makes AddLook set headShare to 0.9.
        ModelUtil.AddLook(replacementModel, controller);
        VoiceMouth mouth = replacementModel.AddComponent<VoiceMouth>();
        mouth.player = controller;
        mouth.openShapes = new[] { "vrc.v_aa", "Ah" };
        mouth.roundShapes = new[] { "vrc.v_oh", "Oh" };
        if (Plugin.blinking.Value)
        {
            Blink blink = replacementModel.AddComponent<Blink>();
            blink.player = controller;
            blink.closeShape = "Blink";
        }
    }
}
