/*
 * Replaces the player's body with the YeShunguang model and adds jiggle, a spawn sound, optional
 * tail motion, eye tracking, an optional blink and a mouth component given its shape names.
 */
using ModelReplacement;
using UnityEngine;

namespace ValdeVan;

public class MRYESHUNGUANG : BodyReplacementBase
{
    protected override GameObject LoadAssetsAndReturnModel()
    {
        return Assets.LoadModel("YeShunguang");
    }

    protected override void AddModelScripts()
    {
        ModelUtil.CheckJiggle(replacementModel);
        SpawnSounds.Play(controller, "Ye Shunguang");

        if (Plugin.idleMotion.Value)
        {
            var motion = replacementModel.AddComponent<IdleMotion>();
            // Only a tail is named and ears stay unset, so only the tail moves, following up to
            // seven bones from this one. The idle, wag, lift and alert values sit below
            // IdleMotion's defaults (6, 28, 15, 55), and the wag speed is half of 18.
            motion.tails = new[] { "joint1 21860" };
            motion.player = controller;
            motion.tailChainLength = 7;
            motion.idleAngle = 5f;
            motion.wagAngle = 16f;
            motion.wagSpeed = 9f;
            motion.liftMax = 12f;
            motion.alertLift = 50f;
        }

        ModelUtil.AddLook(replacementModel, controller, "Left Eye", "Right Eye");

        if (Plugin.blinking.Value)
        {
            var blink = replacementModel.AddComponent<Blink>();
            blink.player = controller;
            blink.closeShape = "blink";
        }

        var mouth = replacementModel.AddComponent<VoiceMouth>();
        mouth.player = controller;
        mouth.openShapes = new[] { "mouth_a" };
        mouth.roundShapes = new[] { "mouth_o" };
    }
}
