/*
 * Small gates that the label code combines. Text must be non-empty and the mesh must report both
 * characters and vertices before the label shows. Mesh rebuilds are capped at three attempts, and
 * a one-time diagnostic may fire only after the label has been shown. The caller keeps the attempt
 * count, the reported and armed flags and the shown-at time.
 */
namespace SelroTra.EquipmentTimers.Diagnostics;

/// <summary>
/// Rendering policy for the pooled battery glyph label. Generated text can become visible
/// only after the mesh contains a printable glyph, and a rebuild attempt needs a small replay
/// cap so a bad font/material state cannot retry forever.
/// </summary>
internal static class VisibilityPolicy
{
    public const int MaxMeshRetries = 3;
    public const int InvalidMeshReportLimit = 3;

    /// <summary>
    /// Small safety margin, in seconds, after showing before the once-only visible
    /// diagnostic may be reported.
    /// </summary>
    public const float VisibleSampleDelay = 0.0005f;

    /// <summary>
    /// True when the component currently represents real readable text. Empty text remains a
    /// deliberately inactive blank battery cell.
    /// </summary>
    public static bool HasText(string? text)
    {
        return !string.IsNullOrEmpty(text);
    }

    /// <summary>
    /// True when TextMeshPro reports rendered characters and vertices.
    /// </summary>
    public static bool CanShow(int characterCount, int vertexCount)
    {
        // A mesh with characters but no vertices, or vertices but no characters, still stays
        // hidden.
        return characterCount > 0 && vertexCount > 0;
    }

    /// <summary>
    /// Combined non-blank source text and rendered mesh check. Empty text always hides.
    /// </summary>
    public static bool ShouldShow(bool hasText, int characterCount, int vertexCount)
    {
        return hasText && CanShow(characterCount, vertexCount);
    }

    /// <summary>
    /// True while another mesh rebuild attempt is still within the replay budget. The attempt
    /// number is zero-based: attempts 0..MaxMeshRetries-1 may replay.
    /// </summary>
    public static bool CanRetryMesh(int attempts)
    {
        return attempts < MaxMeshRetries;
    }

    /// <summary>
    /// Once-only gate for the after-show visible-glyph diagnostic.
    /// Caller owns already-reported state, arming, shown-at time, and live hierarchy state.
    /// </summary>
    public static bool CanReportVisibleSample(
        bool alreadyReported,
        bool armed,
        float shownAt,
        float now,
        bool activeInHierarchy,
        int characterCount,
        int vertexCount)
    {
        // Each gate must pass in order: not yet reported and armed, both times are real numbers,
        // at least 0.0005 s have passed since showing, the label is active in the hierarchy, and
        // the mesh is rendered. For example, shown at 2.0 and now 2.0002 gives false, while 2.001
        // passes the delay.
        if (alreadyReported || !armed)
        {
            return false;
        }

        if (float.IsNaN(now) || float.IsNaN(shownAt))
        {
            return false;
        }

        if (now - shownAt < VisibleSampleDelay)
        {
            return false;
        }

        if (!activeInHierarchy)
        {
            return false;
        }

        return CanShow(characterCount, vertexCount);
    }
}
