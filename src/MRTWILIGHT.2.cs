using UnityEngine;
using ModelReplacement;

namespace ValdeVan
{
    /// <summary>
    /// Plain replacement: loads the "Twilight" model and adds no animation scripts.
    /// </summary>
    public class MRTWILIGHT : BodyReplacementBase
    {
        // this method is used to return the GameObject of the replacement model (which we cache in Assets.cs)
        // initial models being null will be populated on plugin Awake()
        protected override GameObject LoadAssetsAndReturnModel()
        {
            return Assets.LoadModel("Twilight");
        }
    }
}
