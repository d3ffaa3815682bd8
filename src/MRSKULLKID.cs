/*
 * Body replacement that loads its model by asset name, runs the jiggle check, plays its spawn
 * sound, and adds look with no eye bones.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;

namespace ValdeVan;

public class MRSKULLKID : BodyReplacementBase
{
    protected override GameObject LoadAssetsAndReturnModel()
    {
        return Assets.LoadModel("SkullKid");
    }

    protected override void AddModelScripts()
    {
        ModelUtil.CheckJiggle(replacementModel);
        SpawnSounds.Play(controller, "Skull Kid");
        ModelUtil.AddLook(replacementModel, controller);
    }
}
