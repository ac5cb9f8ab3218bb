/*
 * Stateless helpers for the caller's lost-since field. Elapsed starts the clock on the first lost
 * visit and returns how long the loss has lasted, KeepPrevious compares that duration against a
 * limit, and Clear ends the loss once the slot resolves again.
 */
using System;

namespace SelroTra.EquipmentTimers.Diagnostics;

/// <summary>
/// Grace for a slot that stopped resolving a still-alive instance. One frame of loss
/// must not stall a live bar; this only arbitrates whether the last good value may survive
/// briefly. The lost-since start is kept in the caller's own field.
/// </summary>
public static class SlotGrace
{
    /// <summary>
    /// How long a lost slot anchor may be kept. It stays shorter than the anchor latch's
    /// hold window (0.35 s).
    /// </summary>
    public const float DefaultAnchorSeconds = 0.18f;

    /// <summary>
    /// How long a lost item may be kept.
    /// </summary>
    public const float DefaultItemSeconds = 0.25f;

    /// <summary>
    /// A missing previous value, a non-finite or negative duration, or a non-finite or non-positive
    /// limit refuses the grace. For example, a loss of 0.20 s gives false against the 0.18 s anchor
    /// limit and true against the 0.25 s item limit.
    /// </summary>
    public static bool KeepPrevious(bool havePrevious, float lostForSeconds, float limit)
    {
        if (!havePrevious)
        {
            return false;
        }

        if (float.IsNaN(lostForSeconds) || float.IsInfinity(lostForSeconds))
        {
            return false;
        }

        if (float.IsNaN(limit) || float.IsInfinity(limit) || limit <= 0f)
        {
            return false;
        }

        if (lostForSeconds < 0f)
        {
            return false;
        }

        return lostForSeconds <= limit;
    }

    /// <summary>
    /// Advance a lost-since start stored in the caller's own field (NaN means not lost)
    /// and return how long the loss has lasted. Negative clock skew counts as zero.
    /// </summary>
    public static float Elapsed(float now, ref float lostSince)
    {
        if (float.IsNaN(lostSince))
        {
            lostSince = now;
        }

        // With lostSince 5.0 and now 4.9, the result is 0 rather than -0.1.
        return MathF.Max(0f, now - lostSince);
    }

    public static void Clear(ref float lostSince)
    {
        lostSince = float.NaN;
    }
}
