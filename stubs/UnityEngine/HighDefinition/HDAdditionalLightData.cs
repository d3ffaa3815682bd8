// Stand-in for HDRP's light data and AddHDLight. Nothing is lit here: a light holds its colour,
// intensity and range for whoever reads them back.
namespace UnityEngine.Rendering.HighDefinition;

public enum LightUnit
{
    Candela,
    Lumen,
    Lux,
    Nits,
    Ev100,
}

public enum HDLightTypeAndShape
{
    Point,
    BoxSpot,
    PyramidSpot,
    ConeSpot,
    Directional,
    Rectangle,
    Tube,
    Disc,
}

public class HDAdditionalLightData : MonoBehaviour
{
    public Color color { get; private set; } = Color.white;

    public float intensity { get; private set; }

    public float range { get; private set; } = 10f;

    public bool affectsVolumetric { get; set; } = true;

    public void SetColor(Color color) => this.color = color;

    public void SetIntensity(float intensity, LightUnit unit) => this.intensity = intensity;

    public void SetRange(float range) => this.range = range;
}
