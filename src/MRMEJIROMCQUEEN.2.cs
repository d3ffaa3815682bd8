using UnityEngine;
using ModelReplacement;

namespace ValdeVan
{
    public class MRMEJIROMCQUEEN : BodyReplacementBase
    {
        // this method is used to return the GameObject of the replacement model (which we cache in Assets.cs)
        // initial models being null will be populated on plugin Awake()
        protected override GameObject LoadAssetsAndReturnModel()
        {
            return Assets.LoadModel("MejiroMcQueen");
        }

        /// <summary>
        /// Nothing happens when there is no dead body to animate.
        /// </summary>
        protected override void OnDeath()
        {
            base.OnDeath();
            if (replacementDeadBody == null)
            {
                return;
            }

            Transform root = replacementDeadBody.transform;
            // Trigger the death animation on both animators, head and hip.
            TriggerDeath(root, "pfb_bdy1013_00/Position/Hip/UpBody_Ctrl/Waist/Spine/Chest/Neck/Head");
            // Paths are relative to the dead body's root and must match its hierarchy exactly. A
            // missing animator only logs a warning.
            TriggerDeath(root, "pfb_bdy1013_00/Position/Hip");
        }

        private static void TriggerDeath(Transform root, string path)
        {
            Transform guide = root.Find(path);
            if (guide != null && guide.TryGetComponent(out Animator animator))
            {
                // The trigger name must match the animator's parameter.
                animator.SetTrigger("OnDeath");
                return;
            }
            Plugin.Log.LogWarning("McQueen death animator not found at " + path);
        }
    }
}
