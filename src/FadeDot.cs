using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace ValdeVan
{
    /// <summary>
    /// The grounded hit dot + spotlight: starts at full strength, then shrinks and dims out over
    /// its life, then destroys itself. The light is optional.
    /// </summary>
    public class FadeDot : MonoBehaviour
    {
        public float life = 1f;
        public HDAdditionalLightData hdLight;
        public float lightStart;
        float t;
        Renderer r;
        Vector3 size;

        void Start()
        {
            r = GetComponent<Renderer>();
            size = transform.localScale;
        }

        void Update()
        {
            t += Time.deltaTime;
            // Same 1 to 0 ramp as the laser, with the same 0.01 floor against a zero life.
            float a = 1f - Mathf.Clamp01(t / Mathf.Max(0.01f, life)); // 1 -> 0
            // Shrinks towards 30% of the scale captured in Start, not to zero.
            transform.localScale = size * (0.3f + 0.7f * a);
            if (r != null)
            {
                var c = new Color(1f, 0.1f, 0.1f) * (0.15f + 0.85f * a);
                if (r.material.HasProperty("_UnlitColor")) r.material.SetColor("_UnlitColor", c);
                r.material.color = c;
            }
            // Squared so the light dies faster than the dot: halfway through life a = 0.5 gives a
            // quarter of lightStart.
            if (hdLight != null) hdLight.SetIntensity(lightStart * a * a, LightUnit.Lumen);
            if (t >= life) Destroy(gameObject);
        }

        void OnDestroy()
        {
            if (r != null) Destroy(r.material); // instance clone, not the shared template
        }
    }
}
