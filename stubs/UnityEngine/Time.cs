// Stand-in for the engine's Time: simulated clock advanced by EngineLoop, not the wall clock.
namespace UnityEngine
{
    public static class Time
    {
        static float s_frameDelta;
        static bool s_inFixed;

        /// <summary>
        /// Inside fixed steps this still gives the frame clock, unlike Unity, where Time.time read
        /// during FixedUpdate returns fixedTime.
        /// </summary>
        public static float time { get; private set; }
        public static double timeAsDouble => time;
        public static float deltaTime => s_inFixed ? fixedDeltaTime : s_frameDelta;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void BeginFrame(float dt)
        {
            if (dt < 0f) dt = 0f;
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            s_frameDelta = dt * timeScale;
            time += s_frameDelta;
        }

        internal static void BeginFixed(float fdt) { s_inFixed = true; fixedTime += fdt; }
        internal static void EndFixed() { s_inFixed = false; }
    }
}
