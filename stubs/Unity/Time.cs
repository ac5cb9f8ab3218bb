// Stand-in for UnityEngine.CoreModule (not the real assembly): Time and Screen.
// HOST-FACING CONTROL: Time.AdvanceFrame(seconds) moves the clock on by `seconds` (time,
// unscaledTime), increments frameCount, then calls Update on every live, enabled MonoBehaviour
// whose GameObject is active in the hierarchy. The list is snapshotted first, so components
// added during an Update run from the next frame on. After the Updates, a render pass lets
// changed TextMeshPro texts rebuild their mesh (as TMP does before drawing).
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }

        public static void AdvanceFrame(float seconds)
        {
            time += seconds;
            unscaledTime += seconds;
            frameCount++;
            foreach (var behaviour in MonoBehaviour.UpdateTargets()) behaviour.RunUpdate();
            foreach (var behaviour in MonoBehaviour.UpdateTargets()) behaviour.OnRenderPass();
        }
    }

    public static class Screen
    {
        // A 1920x1080 display.
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }
}
