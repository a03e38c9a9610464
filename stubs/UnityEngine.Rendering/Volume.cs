// Stand-in for the render pipeline's Volume (UnityEngine.Rendering): keeps the weight of its effects.
namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public float weight = 1f;
    }
}
