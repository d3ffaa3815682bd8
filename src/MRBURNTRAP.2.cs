using UnityEngine;
using ModelReplacement;

namespace ValdeVan
{
    public class MRBURNTRAP : BodyReplacementBase
    {
        // this method is used to return the GameObject of the replacement model (which we cache in Assets.cs)
        // initial models being null will be populated on plugin Awake()
        protected override GameObject LoadAssetsAndReturnModel()
        {
            return Assets.LoadModel("SBBurntrap");
        }

        protected override void AddModelScripts()
        {
            // Recolour the eye materials from the configured colour, glow and tint.
            if (!ColorUtility.TryParseHtmlString(Plugin.burntrapEyeColor.Value, out Color eye))
            {
                Plugin.Log.LogWarning("Burntrap eye colour \"" + Plugin.burntrapEyeColor.Value + "\" isn't a valid hex colour");
                return;
            }
            float glow = Plugin.burntrapEyeGlow.Value;

            int done = 0;
            foreach (Renderer r in replacementModel.GetComponentsInChildren<Renderer>(true))
            {
                // Renderer.materials returns per-renderer instances, so the shared bundle
                // materials stay unchanged.
                foreach (Material m in r.materials)
                {
                    // The name is matched by prefix because instanced materials get " (Instance)"
                    // appended to their name.
                    if (!m.name.StartsWith("EyePurple"))
                    {
                        continue;
                    }
                    m.SetColor("_EmissiveColorLDR", eye);
                    m.SetFloat("_EmissiveIntensity", glow);             // otherwise the mesh keeps its baked overbright/white setting
                    // With the default glow of 0.6, the emission is 60% of the colour's linear
                    // value.
                    m.SetColor("_EmissiveColor", eye.linear * glow);    // the HDR shader factors this material actually uses
                    // A tint of 0 keeps a white base, and 1 uses the eye colour itself.
                    m.SetColor("_BaseColor", Color.Lerp(Color.white, eye, Plugin.burntrapEyeTint.Value));
                    done++;
                }
            }
            if (done == 0)
            {
                Plugin.Log.LogWarning("Burntrap: EyePurple material not found");
            }
        }
    }
}
