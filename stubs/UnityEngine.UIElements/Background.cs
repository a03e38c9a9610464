// Stand-in for UI Toolkit's Background (UnityEngine.UIElements): the image an element's
// background-image style holds; kept, not drawn.
namespace UnityEngine.UIElements
{
    public struct Background
    {
        public RenderTexture renderTexture { get; set; }

        public static Background FromRenderTexture(RenderTexture rt) => new Background { renderTexture = rt };
    }
}
