// Stand-in for Unity's VideoClip (UnityEngine.Video): an asset with only its length.
namespace UnityEngine.Video
{
    public class VideoClip : Object
    {
        /// Stand-in only: a clip lasting the given seconds (Unity imports clips from files).
        public VideoClip(double length)
        {
            this.length = length;
        }

        /// Seconds.
        public double length { get; }
    }
}
