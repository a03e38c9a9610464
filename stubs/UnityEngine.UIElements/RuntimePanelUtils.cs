// Stand-in for UI Toolkit's RuntimePanelUtils (UnityEngine.UIElements): maps a world point through
// the camera's real projection to panel coordinates (the panel is the screen, y down).
namespace UnityEngine.UIElements
{
    public static class RuntimePanelUtils
    {
        public static Vector2 CameraTransformWorldToPanel(IPanel panel, Vector3 worldPosition, Camera camera)
        {
            // Screen pixels, y up from the bottom of the camera's picture.
            Vector3 screen = camera.WorldToScreenPoint(worldPosition);
            Rect size = panel.visualTree.layout;
            return new Vector2(screen.x * size.width / camera.pixelWidth,
                (camera.pixelHeight - screen.y) * size.height / camera.pixelHeight);
        }
    }
}
