/*
 * Replaces the player's body with the Phoenix model and adds jiggle, a spawn sound, eye tracking
 * on its two eye bones, an optional blink and a mouth component given open and round shape names.
 */
using ModelReplacement;
using UnityEngine;

namespace ValdeVan;

public class MRPHOENIX : BodyReplacementBase
{
    protected override GameObject LoadAssetsAndReturnModel()
    {
        return Assets.LoadModel("Phoenix");
    }

    protected override void AddModelScripts()
    {
        ModelUtil.CheckJiggle(replacementModel);
        SpawnSounds.Play(controller, "Phoenix");

        ModelUtil.AddLook(replacementModel, controller, "Skn_L_Eye", "Skn_R_Eye");

        // The blink is added only when the config enables it; the mouth below is added either way.
        if (Plugin.blinking.Value)
        {
            var blink = replacementModel.AddComponent<Blink>();
            blink.player = controller;
            blink.closeShape = "Fac_Eye_Close";
        }

        var mouth = replacementModel.AddComponent<VoiceMouth>();
        mouth.player = controller;
        mouth.openShapes = new[] { "Fac_Mth_AaTalk", "Fac_Mth_Aa1" };
        mouth.roundShapes = new[] { "Fac_Mth_UuOo", "Fac_Mth_Uu" };
    }
}
