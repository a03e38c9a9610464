// Stand-in for UI Toolkit's vector drawing (UnityEngine.UIElements): generateVisualContent gets a
// MeshGenerationContext whose Painter2D keeps its settings and records nothing, as nothing is drawn.
using UnityEngine;

namespace UnityEngine.UIElements
{
    public enum LineJoin { Round }
    public enum LineCap { Round }
    public enum FillRule { NonZero }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext()
        {
            painter2D = new Painter2D();
        }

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
