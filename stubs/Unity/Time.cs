// Stand-in for UnityEngine.CoreModule (not the real assembly): Time and Screen.
// HOST-FACING CONTROL: Time.AdvanceFrame(seconds) moves the clock on by `seconds` (time,
// unscaledTime), sets deltaTime, increments frameCount, then calls Update on every live,
// enabled MonoBehaviour whose GameObject is active in the hierarchy. The list is snapshotted
// first, so components added during an Update run from the next frame on. After the Updates,
// a render pass lets changed TextMeshPro texts rebuild their mesh (as TMP does before drawing).
// Time.Reset() puts the clock back to zero (for hosts running several scenarios).
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        public static void AdvanceFrame(float seconds)
        {
            time += seconds;
            unscaledTime += seconds;
            deltaTime = seconds;
            unscaledDeltaTime = seconds;
            frameCount++;
            foreach (var behaviour in MonoBehaviour.UpdateTargets()) behaviour.RunUpdate();
            foreach (var behaviour in MonoBehaviour.UpdateTargets()) behaviour.OnRenderPass();
        }

        public static void Reset()
        {
            time = unscaledTime = deltaTime = unscaledDeltaTime = 0f;
            frameCount = 0;
        }
    }

    public static class Screen
    {
        // Host may set these; they default to a 1920x1080 display.
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }
}
