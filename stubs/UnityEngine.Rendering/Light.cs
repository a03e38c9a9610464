// Stand-in for Unity's Light (UnityEngine): keeps its type, range, intensity, colour and spot angles.
namespace UnityEngine
{
    public enum LightType { Spot = 0, Point = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.80208f;
    }
}
