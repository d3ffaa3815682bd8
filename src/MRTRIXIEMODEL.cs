/*
 * Body replacement that loads its model by asset name and attaches a jiggle check, a spawn sound,
 * and eye tracking on two named eye bones. It also adds an optional blink on a blendshape and a
 * voice-driven mouth with one open shape and one round shape.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;

namespace ValdeVan;

public class MRTRIXIEMODEL : BodyReplacementBase
{
    protected override GameObject LoadAssetsAndReturnModel()
    {
        return Assets.LoadModel("TrixieV2");
    }

    protected override void AddModelScripts()
    {
        ModelUtil.CheckJiggle(replacementModel);
        SpawnSounds.Play(controller, "Trixie V2");
        ModelUtil.AddLook(replacementModel, controller, "Eye_L", "Eye_R");
        if (Plugin.blinking.Value)
        {
            Blink blink = replacementModel.AddComponent<Blink>();
            blink.player = controller;
            blink.closeShape = "Eyes_Closed";
        }

        VoiceMouth mouth = replacementModel.AddComponent<VoiceMouth>();
        mouth.player = controller;
        // Each array has one name, so there is no fallback if the name is absent.
        mouth.openShapes = new[] { "Mouth_Open" };
        mouth.roundShapes = new[] { "Mouth_OpenWide" };
    }
}
