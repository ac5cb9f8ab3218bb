/*
 * Retirement arithmetic for cached generated clips. RetireAt schedules the earliest destruction
 * time from now and the clip length. ShouldDestroy compares that time with now and refuses while a
 * source still plays the clip. IsOverCapacity compares the cache size with a cap.
 */
namespace SelroTra.EquipmentTimers.Audio;

/// <summary>
/// Pure lifetime rules for cached generated ready-cue clips. Game code applies
/// these thresholds to UnityEngine.AudioClip objects, while tests pin the
/// policy without requiring an AudioClip.
/// </summary>
public static class ClipRetentionPolicy
{
    /// <summary>
    /// Hard cap on simultaneously cached generated clips.
    /// </summary>
    public const int MaxCachedClips = 6;

    /// <summary>
    /// Seconds added to a clip's length before retirement, so a late tick past the
    /// end cannot race destruction.
    /// </summary>
    public const float RetireMarginSeconds = 1f;

    /// <summary>
    /// Upper bound on the clip length used for retirement.
    /// </summary>
    public const float MaxClipLengthSeconds = 30f;

    /// <summary>First time a clip may be destroyed after <paramref name="now"/>.</summary>
    public static float RetireAt(float now, float clipLengthSeconds)
    {
        // Repair corrupt inputs before arithmetic. Non-finite now would otherwise
        // become a non-finite retirement instant, poison the stored schedule,
        // and make every later sweep comparison false.
        if (float.IsNaN(now) || float.IsInfinity(now))
        {
            now = 0f;
        }

        float length = clipLengthSeconds;
        if (float.IsNaN(length) || float.IsInfinity(length) || length < 0f)
        {
            length = 0f;
        }

        // Example: with now 10, a length of 45 is clamped to 30, giving 41; a NaN length counts as
        // 0 and gives 11.
        if (length > MaxClipLengthSeconds)
        {
            length = MaxClipLengthSeconds;
        }

        float result = now + length + RetireMarginSeconds;
        if (float.IsNaN(result) || float.IsInfinity(result))
        {
            result = now + RetireMarginSeconds;
        }

        return result;
    }

    /// <summary>
    /// A clip may be destroyed only after its window elapsed and nothing plays it.
    /// NaN instants are rejected so destruction cannot hinge on bad clock math.
    /// </summary>
    public static bool ShouldDestroy(float now, float retireAt, bool sourcePlaying)
    {
        // A playing source vetoes destruction whatever the time.
        if (sourcePlaying)
        {
            return false;
        }

        if (float.IsNaN(now) || float.IsNaN(retireAt))
        {
            return false;
        }

        return now >= retireAt;
    }

    /// <summary>True when the cached count exceeds the cap; a non-positive cap uses the default.</summary>
    public static bool IsOverCapacity(int cachedCount, int max)
    {
        // Example: 7 cached clips with max 0 use the default cap of 6 and report over capacity,
        // while 6 do not.
        int cap = max > 0 ? max : MaxCachedClips;
        return cachedCount > cap;
    }
}
