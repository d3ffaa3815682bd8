/*
 * Replaces the player's body with the SBBurntrap model. It then adds jiggle, a spawn sound and eye
 * tracking on its two eye joints, and recolours the EyePurple eye materials from the config.
 */
using System.Linq;
using ModelReplacement;
using UnityEngine;

namespace ValdeVan;

public class MRBURNTRAP : BodyReplacementBase
{
    protected override GameObject LoadAssetsAndReturnModel()
    {
        return Assets.LoadModel("SBBurntrap");
    }

    protected override void AddModelScripts()
    {
        ModelUtil.CheckJiggle(replacementModel);
        SpawnSounds.Play(controller, "Burntrap");

        ModelUtil.AddLook(replacementModel, controller, "L_EyeALL_jnt", "R_EyeALL_jnt");

        // Eye colour from the config: the emissive colour and intensity on
        // every EyePurple material, with the base colour tinted toward it.
        if (!ColorUtility.TryParseHtmlString(Plugin.burntrapEyeColor.Value, out var eyeColor))
        {
            // An unparsable colour stops here and leaves the materials as they are; recolouring is
            // the last step, so nothing else is skipped.
            Plugin.Log.LogWarning($"Burntrap eye colour \"{Plugin.burntrapEyeColor.Value}\" isn't a valid hex colour");
            return;
        }
        var glow = Plugin.burntrapEyeGlow.Value;
        var eyes = 0;
        foreach (var r in replacementModel.GetComponentsInChildren<Renderer>(true))
            foreach (var mat in r.materials)
                if (mat.name.StartsWith("EyePurple"))
                {
                    mat.SetColor("_EmissiveColorLDR", eyeColor);
                    mat.SetFloat("_EmissiveIntensity", glow);
                    // The emissive value is the linear colour scaled by the glow, so a glow of 2
                    // doubles each channel.
                    mat.SetColor("_EmissiveColor", eyeColor.linear * glow);
                    // A tint of 0 keeps the base white, 1 makes it the eye colour, and 0.5 lands
                    // halfway.
                    mat.SetColor("_BaseColor", Color.Lerp(Color.white, eyeColor, Plugin.burntrapEyeTint.Value));
                    eyes++;
                }
        if (eyes == 0)
            Plugin.Log.LogWarning("Burntrap: EyePurple material not found");
    }
}
