// Stand-in for UI Toolkit's vector drawing (UnityEngine.UIElements): generateVisualContent gets a
// MeshGenerationContext whose Painter2D keeps its settings and records nothing, as nothing is drawn.
using UnityEngine;

namespace UnityEngine.UIElements
{
    public enum LineJoin { Miter, Bevel, Round }
    public enum LineCap { Butt, Round }
    public enum FillRule { NonZero, OddEven }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element)
        {
            visualElement = element;
            painter2D = new Painter2D();
        }

        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; }
    }

    public class Painter2D
    {
        public LineJoin lineJoin { get; set; }
        public LineCap lineCap { get; set; }
        public Color strokeColor { get; set; } = Color.black;
        public Color fillColor { get; set; } = Color.black;
        public float lineWidth { get; set; } = 1f;

        public void BeginPath() { }
        public void MoveTo(Vector2 position) { }
        public void LineTo(Vector2 position) { }
        public void ClosePath() { }
        public void Stroke() { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
    }
}
