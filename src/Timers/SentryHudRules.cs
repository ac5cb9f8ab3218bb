/*
 * Holds game-free logic for the Sentry ammo HUD. The text gates choose the string handed to the
 * writer, and NativeAmmoTextOverrideState carries the exact-restore rule used by its Apply and
 * Release. The badge types name the placement outcomes and their log labels. SentryBadgePlacement
 * computes the badge's edge or glyph origin, right side first. SentryBadgeSignature and
 * SentryBadgeRetryGate remember a failed placement and block retries until an input changes.
 */
using System;

namespace SelroTra.EquipmentTimers.Timers;

/// <summary>
/// Pure gates that decide which Sentry text may be written into the native ammo
/// field. The camera, the owner write and the native field each share one decision.
/// </summary>
public static class SentryAmmoHudTextPolicy
{
    /// <summary>
    /// The repair percent of a carried Sentry, when it is known.
    /// </summary>
    public static bool TryFormatCarriedRepair(SentryAmmoView view, out string text)
    {
        text = null;
        // Both the mode and the known-percent flag must agree. An empty PercentText is refused
        // too, because an empty replacement would mean a restore in Apply and is rejected by the
        // writer.
        if (view.Mode != SentryAmmoMode.Carried || !view.PercentKnown || string.IsNullOrEmpty(view.PercentText))
        {
            return false;
        }

        // Passed through unchanged; the percent text is formatted by whoever built the view.
        text = view.PercentText;
        return true;
    }

    /// <summary>
    /// The deployed Sentry ammo percent, exactly as it was read.
    /// </summary>
    public static bool TryFormatNativeAmmoText(SentryAmmoView view, out string text)
    {
        text = null;
        // Same rule as the carried form, for the Deployed mode only, so one view never passes both
        // gates.
        if (view.Mode != SentryAmmoMode.Deployed || !view.PercentKnown || string.IsNullOrEmpty(view.PercentText))
        {
            return false;
        }

        text = view.PercentText;
        return true;
    }
}

/// <summary>
/// Save and restore of the native ammo field text, kept pure. It captures the game's
/// own text on the first owned write and remembers what was written. It hands the
/// native text back when the game (not us) changed it. Lifted out of the writer so
/// the exact-restore rule is a game-free invariant.
/// </summary>
public sealed class NativeAmmoTextOverrideState
{
    private bool _active;
    /// <summary>
    /// The text to give back on release; re-recorded whenever the game rewrites the field.
    /// </summary>
    private string _nativeText;
    /// <summary>
    /// The last replacement. A mismatch with the live text shows that the game has written the
    /// field since then.
    /// </summary>
    private string _writtenText;
    private int _reverts;

    public bool Active => _active;
    public int Reverts => _reverts;

    /// <summary>
    /// Folds one owned write. Returns the text the field must carry now: the
    /// replacement when there is one, otherwise the game's own text (an empty
    /// replacement is an exact restore).
    /// </summary>
    public string Apply(string currentNativeText, string replacement)
    {
        // An empty or null replacement ends ownership and returns the text the game should have.
        if (string.IsNullOrEmpty(replacement)) return Restore(currentNativeText);

        if (!_active)
        {
            // First owned write: capture the field's own text for exact restore.
            _nativeText = currentNativeText;
        }
        else if (!string.Equals(currentNativeText, _writtenText, StringComparison.Ordinal))
        {
            // Game text changed underneath us: recapture.
            _nativeText = currentNativeText;
            _reverts++;
        }

        _writtenText = replacement;
        _active = true;
        return replacement;
    }

    /// <summary>
    /// Releases back to whatever text the game now owns. This is the captured native
    /// text when ours is still on the field, or the live text when the game already
    /// moved on.
    /// </summary>
    public string Restore(string currentText)
    {
        if (!_active) return currentText;
        // Example: with "75%" still on the field, the recorded "12" comes back. If the game
        // already shows "30", "30" is returned and nothing is overwritten.
        var restored = string.Equals(currentText, _writtenText, StringComparison.Ordinal)
            ? _nativeText
            : currentText;
        Reset();
        return restored;
    }

    /// <summary>
    /// Drops ownership but keeps the Reverts count.
    /// </summary>
    public void Reset()
    {
        _active = false;
        _nativeText = null;
        _writtenText = null;
    }
}

/// <summary>Why the paired badge did or did not get a slot.</summary>
public enum SentryBadgeGate
{
    None = 0,
    PlacedRight = 1,
    PlacedLeft = 2,
    NoNativeBounds = 3,
    NoSpace = 4,
    GlyphCrossed = 5,
    NoInstance = 6,
    NoAnchor = 7,
    NoGlyphWidth = 8,
}

/// <summary>
/// DeployGate goes into diagnostic keys as its number and into lines by name. The members after
/// Unknown are numbered implicitly, so reordering them changes the keys.
/// </summary>
public enum SentryGate
{
    Unknown = 0,
    NoOwner,
    NoSlot,
    NoBackpack,
    NotLocal,
    NotDeployed,
    NoDeployedItem,
    NotSentryInstance,
    DeployedFlagOff,
    ReadFailed,

    // Not a refusal: the deployed Sentry instance was confirmed.
    Deployed,
}

/// <summary>
/// Pure badge-gate text labels used in the diagnostics reports.
/// </summary>
public static class SentryBadgeGateText
{
    public const string Right = "right";
    public const string Left = "left";
    public const string NoSpace = "no-space";
    public const string GlyphCrossed = "glyph-crossed";
    public const string NoNativeBounds = "no-native-bounds";
    public const string NoGlyphWidth = "no-glyph-width";
    public const string NoInstance = "no-instance";
    public const string NoAnchor = "no-anchor";
    public const string NotPlaced = "not-placed";

    /// <summary>
    /// None and any unlisted value map to "not-placed".
    /// </summary>
    public static string Of(SentryBadgeGate gate)
    {
        switch (gate)
        {
            case SentryBadgeGate.PlacedRight: return Right;
            case SentryBadgeGate.PlacedLeft: return Left;
            case SentryBadgeGate.NoSpace: return NoSpace;
            case SentryBadgeGate.GlyphCrossed: return GlyphCrossed;
            case SentryBadgeGate.NoNativeBounds: return NoNativeBounds;
            case SentryBadgeGate.NoGlyphWidth: return NoGlyphWidth;
            case SentryBadgeGate.NoInstance: return NoInstance;
            case SentryBadgeGate.NoAnchor: return NoAnchor;
            default: return NotPlaced;
        }
    }
}

/// <summary>
/// Pure rectangle math for the paired Sentry badge. The badge sits on the native
/// field's axis: right of the native value when it fits there, otherwise left of it.
/// The class is pure so the geometry can be tested outside the game.
/// </summary>
public static class SentryBadgePlacement
{
    /// <summary>World-unit comparison slack (sub-pixel float noise).</summary>
    public const float Tolerance = 0.001f;

    /// <summary>
    /// Tries the right side first, then the left side. It reports why no slot was
    /// found when neither side fits.
    /// </summary>
    public static bool TryPlace(
        float nativeLeft,
        float nativeRight,
        float spaceLeft,
        float spaceRight,
        float boxWidth,
        float gap,
        out SentryBadgeGate gate,
        out float leftEdge)
    {
        // Starts as NoNativeBounds, so any invalid input reports that gate, including a bad space,
        // box width or gap.
        gate = SentryBadgeGate.NoNativeBounds;
        leftEdge = 0f;
        if (!Valid(nativeLeft, nativeRight, spaceLeft, spaceRight, boxWidth, gap)) return false;

        // Once the input is valid, failing on both sides reports NoSpace.
        gate = SentryBadgeGate.NoSpace;
        // Example: native 0..2, space -5..3, box 1, gap 0.5. The right side needs 2.5..3.5, which
        // passes 3 and fails. The left side gives 0 - 0.5 - 1 = -1.5, which is at least -5, so the
        // badge is placed left at -1.5.
        if (TryPlaceOnSide(SentryBadgeGate.PlacedRight, nativeLeft, nativeRight, spaceLeft, spaceRight, boxWidth, gap, out leftEdge))
        {
            gate = SentryBadgeGate.PlacedRight;
            return true;
        }

        if (TryPlaceOnSide(SentryBadgeGate.PlacedLeft, nativeLeft, nativeRight, spaceLeft, spaceRight, boxWidth, gap, out leftEdge))
        {
            gate = SentryBadgeGate.PlacedLeft;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Tries one explicit side and returns the badge's left edge.
    /// </summary>
    public static bool TryPlaceOnSide(
        SentryBadgeGate side,
        float nativeLeft,
        float nativeRight,
        float spaceLeft,
        float spaceRight,
        float boxWidth,
        float gap,
        out float leftEdge)
    {
        leftEdge = 0f;
        // Sides other than the two placement values are refused.
        if (side != SentryBadgeGate.PlacedRight && side != SentryBadgeGate.PlacedLeft) return false;
        if (!Valid(nativeLeft, nativeRight, spaceLeft, spaceRight, boxWidth, gap)) return false;

        if (side == SentryBadgeGate.PlacedRight)
        {
            float edge = nativeRight + gap;
            // Exact comparison here, with no Tolerance, unlike the glyph form.
            if (edge + boxWidth > spaceRight) return false;
            leftEdge = edge;
            return true;
        }

        float leftSide = nativeLeft - gap - boxWidth;
        if (leftSide < spaceLeft) return false;
        leftEdge = leftSide;
        return true;
    }

    /// <summary>
    /// Glyph form of the placement. The glyph origin is placed so that its bearing box
    /// keeps <paramref name="gap"/> clear of the native block on the given side and
    /// stays inside the space. The method returns that origin.
    /// </summary>
    public static bool TryPlaceForGlyph(
        SentryBadgeGate side,
        float blockLeft,
        float blockRight,
        float spaceLeft,
        float spaceRight,
        float bearingLeft,
        float bearingRight,
        float gap,
        out float probeWorldX)
    {
        probeWorldX = 0f;
        if (side != SentryBadgeGate.PlacedRight && side != SentryBadgeGate.PlacedLeft) return false;
        if (!Finite(bearingLeft) || !Finite(bearingRight)) return false;

        // The bearings are the glyph box offsets from the origin; Valid requires the box width to
        // be positive.
        float bearingWidth = bearingRight - bearingLeft;
        if (!Valid(blockLeft, blockRight, spaceLeft, spaceRight, bearingWidth, gap)) return false;

        if (side == SentryBadgeGate.PlacedRight)
        {
            // Picks the origin that puts the glyph box's left edge exactly gap past the block.
            // Example: blockRight 2, gap 0.5, bearings 0.1..0.9 give origin 2.4 and a box at
            // 2.5..3.3.
            float rightTarget = blockRight + gap - bearingLeft;
            float rightProbeLeft = rightTarget + bearingLeft;
            float rightProbeRight = rightTarget + bearingRight;
            if (!Finite(rightTarget) || rightProbeLeft < spaceLeft - Tolerance || rightProbeRight > spaceRight + Tolerance) return false;
            // Re-checks the clearance with Tolerance, because the computed box edge can differ
            // slightly from the target through float rounding.
            if (rightProbeLeft < blockRight + gap - Tolerance) return false;

            probeWorldX = rightTarget;
            return true;
        }

        // Mirror case: the box's right edge sits gap before the block. Example: blockLeft 0, gap
        // 0.5, bearingRight 0.9 give origin -1.4 and, with bearingLeft 0.1, a box at -1.3..-0.5.
        float leftTarget = blockLeft - gap - bearingRight;
        float probeLeft = leftTarget + bearingLeft;
        float probeRight = leftTarget + bearingRight;
        if (!Finite(leftTarget) || probeLeft < spaceLeft - Tolerance || probeRight > spaceRight + Tolerance) return false;
        if (probeRight > blockLeft - gap + Tolerance) return false;

        probeWorldX = leftTarget;
        return true;
    }

    /// <summary>
    /// True when the badge box fits the remaining space on the field axis and keeps at
    /// least <paramref name="gap"/> clear of the native value box on either side.
    /// </summary>
    public static bool Fits(
        float badgeLeft,
        float badgeRight,
        float nativeLeft,
        float nativeRight,
        float spaceLeft,
        float spaceRight,
        float gap)
    {
        if (!Finite(badgeLeft) || !Finite(badgeRight) || !Finite(nativeLeft) || !Finite(nativeRight)
            || !Finite(spaceLeft) || !Finite(spaceRight) || !Finite(gap)) return false;
        // Written as negated greater-than, so degenerate widths (right not above left) are
        // rejected.
        if (!(badgeRight > badgeLeft) || !(nativeRight > nativeLeft) || !(spaceRight > spaceLeft)) return false;

        // Fail closed on malformed geometry rather than "repair" it into a degenerate
        // rectangle that can pass a clearance check wrongly.
        if (!(gap > 0f)) return false;
        if (badgeLeft < spaceLeft - Tolerance || badgeRight > spaceRight + Tolerance) return false;

        // Example: native 0..2, gap 0.5. A badge starting at 2.4995 is right-clear within
        // Tolerance, while one starting at 2.4 is not clear on either side.
        bool rightClear = badgeLeft >= nativeRight + gap - Tolerance;
        bool leftClear = badgeRight <= nativeLeft - gap + Tolerance;
        return rightClear || leftClear;
    }

    /// <summary>
    /// Shared input check for every placement form: all values finite, both ranges non-empty, and a
    /// positive box width and gap.
    /// </summary>
    private static bool Valid(float nativeLeft, float nativeRight, float spaceLeft, float spaceRight, float boxWidth, float gap) =>
        Finite(nativeLeft) && Finite(nativeRight) && Finite(spaceLeft) && Finite(spaceRight)
        && Finite(boxWidth) && Finite(gap) && nativeRight > nativeLeft && spaceRight > spaceLeft
        && boxWidth > 0f && gap > 0f;

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}

/// <summary>
/// The retry gate for an incomplete badge generation. Left-axis geometry depends on
/// the camera, so "block this exact signature" is wrong. The player can aim right and
/// back left with identical text and still deserve a fresh attempt. Signatures here
/// are small numeric snapshots of the world inputs.
/// </summary>
public struct SentryBadgeSignature
{
    public string Text;
    /// <summary>
    /// Font, material, shader and parent are numeric identities compared exactly; any change means
    /// a different world setup.
    /// </summary>
    public long Font;
    public long Material;
    public long Shader;
    public long Parent;
    public float ScaleX;
    public float FontSize;
    public float AnchorX;
    public float SpaceLeft;
    public float SpaceRight;
    public float Gap;
    public float BlockLeft;
    public float BlockRight;
    public float BoxWidth;

    public bool SameAs(SentryBadgeSignature other)
    {
        if (!string.Equals(Text, other.Text, StringComparison.Ordinal)) return false;
        if (Font != other.Font || Material != other.Material || Shader != other.Shader || Parent != other.Parent) return false;
        // Positions and sizes compare within small slacks, so float noise from frame to frame does
        // not count as a change.
        return Near(ScaleX, other.ScaleX, 0.0001f)
            && Near(FontSize, other.FontSize, 0.001f)
            && Near(AnchorX, other.AnchorX, 0.0001f)
            && Near(SpaceLeft, other.SpaceLeft, 0.001f)
            && Near(SpaceRight, other.SpaceRight, 0.001f)
            && Near(Gap, other.Gap, 0.001f)
            && Near(BlockLeft, other.BlockLeft, 0.001f)
            && Near(BlockRight, other.BlockRight, 0.001f)
            && Near(BoxWidth, other.BoxWidth, 0.001f);
    }

    private static bool Near(float left, float right, float tolerance)
    {
        // Unlike float ==, two NaNs count as equal here, so a value that stays unreadable does not
        // keep reopening the gate.
        if (float.IsNaN(left) || float.IsNaN(right)) return float.IsNaN(left) && float.IsNaN(right);
        // Infinities match only an infinity of the same sign.
        if (float.IsInfinity(left) || float.IsInfinity(right)) return left == right;
        return Math.Abs(left - right) <= tolerance;
    }
}

/// <summary>One-generation "no room" memory, cleared by any signature change.</summary>
public sealed class SentryBadgeRetryGate
{
    private bool _blocked;
    private SentryBadgeSignature _signature;
    private SentryBadgeGate _gate;

    public bool Blocked => _blocked;
    public SentryBadgeGate Gate => _gate;

    /// <summary>
    /// Example: after Block with SpaceRight 3.0, a signature with SpaceRight 3.0005 is still
    /// blocked, while 3.5 gets a new attempt.
    /// </summary>
    public bool ShouldAttempt(SentryBadgeSignature current) => !_blocked || !current.SameAs(_signature);

    /// <summary>
    /// Replaces any earlier block; only the latest failing signature is remembered.
    /// </summary>
    public void Block(SentryBadgeSignature current, SentryBadgeGate gate)
    {
        _blocked = true;
        _signature = current;
        _gate = gate;
    }

    public void Clear()
    {
        _blocked = false;
        _gate = SentryBadgeGate.None;
        _signature = default;
    }
}
