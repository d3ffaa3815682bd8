using UnityEngine;
using ModelReplacement;

namespace ValdeVan
{
    public class MRNOELLE : BodyReplacementBase
    {
        // this method is used to return the GameObject of the replacement model (which we cache in Assets.cs)
        // initial models being null will be populated on plugin Awake()
        protected override GameObject LoadAssetsAndReturnModel()
        {
            return Assets.LoadModel("NoelleDefault");
        }

        /// <summary>
        /// The mouth is always added; only idle motion and blinking follow their config switches.
        /// </summary>
        protected override void AddModelScripts()
        {
            // Ear twitches and tail wags
            if (Plugin.idleMotion.Value)
            {
                IdleMotion motion = replacementModel.AddComponent<IdleMotion>();
                motion.tails = new string[] { "Tail" };
                motion.ears = new string[] { "Ear0_L", "Ear0_R" };
                motion.player = controller;
                // The tail arcs up to 10 degrees at rest and lifts towards 40 while an enemy is
                // near.
                motion.liftMax = 10f;
                motion.alertLift = 40f;
            }

            VoiceMouth mouth = replacementModel.AddComponent<VoiceMouth>();
            mouth.player = controller;
            // Names are tried in order, so the first one that exists on the mesh wins.
            mouth.openShapes = new string[] { "vrc.v_aa", "Ah" };
            mouth.roundShapes = new string[] { "vrc.v_oh", "Oh" };

            // Random blinking
            if (Plugin.blinking.Value)
            {
                Blink blink = replacementModel.AddComponent<Blink>();
                blink.player = controller;
                blink.closeShape = "Blink";
            }
        }
    }
}
