using UnityEngine;

namespace ValdeVan
{
    /// <summary>
    /// One LineRenderer beam: starts at full strength, dims and thins out over its life, then
    /// destroys itself. Works for both the local ray and remote scanners' rays.
    /// </summary>
    public class FadeLaser : MonoBehaviour
    {
        public float life = 0.5f;
        public float width = 0.012f;
        float t;
        LineRenderer lr;

        void Start() => lr = GetComponent<LineRenderer>();

        void Update()
        {
            t += Time.deltaTime;
            // a runs from 1 down to 0 over life; the 0.01 floor keeps a life of zero or less from
            // dividing by zero and just ends the beam on its first frame.
            float a = 1f - Mathf.Clamp01(t / Mathf.Max(0.01f, life)); // 1 -> 0
            if (lr != null)
            {
                // The beam never thins to nothing: at a = 0 it is a quarter of width, 0.003 for
                // the default 0.012.
                lr.widthMultiplier = width * (0.25f + 0.75f * a);
                var c = new Color(1f, 0.05f, 0.05f) * (0.2f + 0.8f * a);
                if (lr.material.HasProperty("_UnlitColor")) lr.material.SetColor("_UnlitColor", c);
                lr.material.color = c;
            }
            if (t >= life) Destroy(gameObject);
        }

        void OnDestroy()
        {
            if (lr != null) Destroy(lr.material); // instance clone, not the scene's material
        }
    }
}
