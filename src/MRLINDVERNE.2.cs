using UnityEngine;
using ModelReplacement;

namespace ValdeVan
{
    public class MRLINDVERNE : BodyReplacementBase
    {
        // this method is used to return the GameObject of the replacement model (which we cache in Assets.cs)
        // initial models being null will be populated on plugin Awake()
        protected override GameObject LoadAssetsAndReturnModel()
        {
            return Assets.LoadModel("Lindverne");
        }

        protected override void AddModelScripts()
        {
            // Ears twitching and tails wagging
            if (Plugin.idleMotion.Value)
            {
                IdleMotion motion = replacementModel.AddComponent<IdleMotion>();
                // Each name is the root of a chain: up to tailChainLength bones, following the
                // first child each step.
                motion.tails = new string[] { "Ctr_Wis_L_String_C_01", "Ctr_Wis_R_String_C_01" };
                motion.ears = new string[] { "Ctr_Wis_L_Ear_01", "Ctr_Wis_R_Ear_01" };
                motion.player = controller;
                // slow whispy motion
                motion.idleAngle = 5f;
                motion.idleSpeed = 2.5f;
                motion.wagAngle = 18f;
                motion.wagSpeed = 9f;
                // Each bone lags the one above it, so bone 3 runs 3 × 0.55 = 1.65 rad behind the
                // root.
                motion.waveDelay = 0.55f;
                motion.liftMin = 5f;
                motion.liftMax = 30f;
                motion.liftSpeed = 0.5f;
                motion.flickAngle = 25f;
                // The lift is split in shares that sum to 1 along the chain, and the turns add up,
                // so the tip reaches the full angle.
                motion.alertLift = 160f;
                motion.tailChainLength = 8;
                // soft ears
                motion.twitchAngle = 18f;
                motion.twitchLength = 0.25f;
            }

            // Random blinking
            if (Plugin.blinking.Value)
            {
                Blink blink = replacementModel.AddComponent<Blink>();
                blink.player = controller;
                blink.closeShape = "Fac_Eye_Blink";
            }

            VoiceMouth mouth = replacementModel.AddComponent<VoiceMouth>();
            mouth.player = controller;
            mouth.openShapes = new string[] { "Fac_Mth_AaTalk", "Fac_Mth_Aa1" };
            mouth.roundShapes = new string[] { "Fac_Mth_UuOo", "Fac_Mth_Uu" };
        }
    }
}
