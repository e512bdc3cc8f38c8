// Plain stand-in for Unity's UnityEngine.Time: the clocks, advanced by FrameLoop.Step.
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        /// <summary>
        /// There is no timeScale or wall clock: every clock advances by the same dt.
        /// </summary>
        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt;
            unscaledDeltaTime = dt;
            time += dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
        }

        internal static void Reset()
        {
            time = unscaledTime = realtimeSinceStartup = deltaTime = unscaledDeltaTime = 0f;
            frameCount = 0;
        }
    }
}
