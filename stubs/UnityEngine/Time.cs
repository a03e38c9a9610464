// Stand-in for Unity's Time (UnityEngine), driven by the frame loop: fixed 1/60 s frames.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime => Engine.FrameTime;
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => Engine.FrameTime;
        public static float fixedDeltaTime => Engine.FrameTime;
        /// <summary>
        /// This is game time here, not wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            if (frameCount > 0)
                time += dt;
            frameCount++;
        }

        internal static void Restart()
        {
            time = 0f;
            frameCount = 0;
        }
    }
}
