// Stand-in for Unity's Camera (UnityEngine): keeps its lens settings and projects world points to
// the screen (Screen's size) as a perspective camera does.
namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => (float)pixelWidth / pixelHeight;

        /// Pixels from the bottom left corner of the screen; z is the distance in front of the
        /// camera, along its view direction (negative behind it).
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Transform t = transform;
            Vector3 view = Quaternion.Inverse(t.rotation) * (position - t.position);
            float tanHalf = (float)System.Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            // Perspective divide by the depth, as the projection matrix and w do.
            float ndcX = view.x / (view.z * tanHalf * aspect);
            float ndcY = view.y / (view.z * tanHalf);
            return new Vector3((ndcX + 1f) * 0.5f * pixelWidth, (ndcY + 1f) * 0.5f * pixelHeight, view.z);
        }
    }
}
