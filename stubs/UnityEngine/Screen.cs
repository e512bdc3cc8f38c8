// Plain stand-in for Unity's UnityEngine.Screen: a screen size the host can set (1920x1080 until
// then, and again after FrameLoop.Reset).
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;

        internal static void Reset()
        {
            width = 1920;
            height = 1080;
        }
    }
}
