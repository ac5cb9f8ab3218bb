/*
 * Holds stateless checks for the sentry ammo overlay. They decide whether an ammo reading can be
 * used, turn a deploy-gate result into a display status and short reason code, compute where the
 * count and percent labels go relative to the native map columns, and decide whether a status is
 * new enough to report. Every member is static and returns its answer through return values and
 * out parameters, so calls can come in any order.
 */
using System;

namespace SelroTra.EquipmentTimers.Timers;

public enum MapSentryAmmoSource
{
    None,
    Instance
}

public enum MapSentryAmmoRead
{
    Unknown,
    Known,
    ReadFailed,
    ValueInvalid
}

public enum MapSentryDeployGate
{
    Unknown,
    Resolved,
    NoOwner,
    NoBackpack,
    BackpackReadFailed,
    NotDeployed,
    DeployQueryFailed,
    NoDeployedItem,
    DeployedItemReadFailed,
    NotSentryInstance,
    DeployedFlagOff,
    DeployedFlagReadFailed,
    MetadataUnavailable,
    SlotMismatch,
    SentryCastThrew
}

public enum MapSentryStatus
{
    Unknown,
    Drawn,
    NoPage,
    NoInventoryOrOwner,
    NotDeployed,
    NoSlotAnchor,
    NativeColumnUnavailable,
    AmmoValueUnavailable,
    InvalidSentryMetadata,
    LabelPlacementFailed,
    DeployUnresolved
}

public static class MapSentryAmmoPolicy
{
    /// <summary>
    /// Succeeds only when ClassifyAmmoRead returns Known. On failure the outputs stay at 0 and
    /// None, so callers must check the return value rather than the ammo.
    /// </summary>
    public static bool TrySelectAmmo(
        bool instanceAmmoAvailable,
        float instanceAmmo,
        out float ammo,
        out MapSentryAmmoSource source)
    {
        ammo = 0.0f;
        source = MapSentryAmmoSource.None;
        if (ClassifyAmmoRead(instanceAmmoAvailable, instanceAmmo) != MapSentryAmmoRead.Known)
            return false;
        // The held instance's current ammoStorage is authoritative, even when 0.
        ammo = instanceAmmo;
        source = MapSentryAmmoSource.Instance;
        return true;
    }

    public static MapSentryAmmoRead ClassifyAmmoRead(bool available, float value)
    {
        if (!available)
            return MapSentryAmmoRead.ReadFailed;
        // Zero passes and counts as a real reading. A reading of -1, NaN or either infinity
        // becomes ValueInvalid.
        if (float.IsNaN(value) || float.IsInfinity(value) || value < 0.0f)
            return MapSentryAmmoRead.ValueInvalid;
        return MapSentryAmmoRead.Known;
    }

    /// <summary>
    /// Known and Unknown have no failure text and give null.
    /// </summary>
    public static string AmmoFailureReason(MapSentryAmmoRead read)
    {
        switch (read)
        {
            case MapSentryAmmoRead.ReadFailed:
                return "ammo-read-threw";
            case MapSentryAmmoRead.ValueInvalid:
                return "ammo-value-invalid";
            default:
                return null;
        }
    }

    /// <summary>
    /// Returns false only for Resolved, which means there is nothing to explain. Every other gate
    /// returns true, including values not listed here. Status starts as DeployUnresolved with
    /// reason "deploy-unresolved", and cases that set only a reason keep that status:
    /// DeployQueryFailed, for example, gives DeployUnresolved with "deploy-query-threw".
    /// </summary>
    public static bool TryDescribeDeployGate(
        MapSentryDeployGate gate,
        out MapSentryStatus status,
        out string reason)
    {
        status = MapSentryStatus.DeployUnresolved;
        reason = "deploy-unresolved";
        switch (gate)
        {
            case MapSentryDeployGate.Resolved:
                status = MapSentryStatus.Unknown;
                reason = null;
                return false;
            case MapSentryDeployGate.NoOwner:
                status = MapSentryStatus.NoInventoryOrOwner;
                reason = "owner-unavailable";
                return true;
            case MapSentryDeployGate.NoBackpack:
                status = MapSentryStatus.NoInventoryOrOwner;
                reason = "backpack-unavailable";
                return true;
            case MapSentryDeployGate.BackpackReadFailed:
                status = MapSentryStatus.NoInventoryOrOwner;
                reason = "backpack-read-threw";
                return true;
            case MapSentryDeployGate.NotDeployed:
                status = MapSentryStatus.NotDeployed;
                reason = "not-deployed";
                return true;
            case MapSentryDeployGate.DeployQueryFailed:
                reason = "deploy-query-threw";
                return true;
            case MapSentryDeployGate.NoDeployedItem:
                reason = "deployed-item-missing";
                return true;
            case MapSentryDeployGate.DeployedItemReadFailed:
                reason = "deployed-item-read-threw";
                return true;
            case MapSentryDeployGate.NotSentryInstance:
                reason = "not-a-sentry-instance";
                return true;
            case MapSentryDeployGate.SentryCastThrew:
                reason = "sentry-cast-read-threw";
                return true;
            case MapSentryDeployGate.DeployedFlagOff:
                reason = "deployed-flag-off";
                return true;
            case MapSentryDeployGate.DeployedFlagReadFailed:
                reason = "deployed-flag-read-threw";
                return true;
            case MapSentryDeployGate.MetadataUnavailable:
                status = MapSentryStatus.InvalidSentryMetadata;
                reason = "item-metadata-unavailable";
                return true;
            case MapSentryDeployGate.SlotMismatch:
                status = MapSentryStatus.InvalidSentryMetadata;
                reason = "item-slot-mismatch";
                return true;
            default:
                return true;
        }
    }

    /// <summary>
    /// The count label ends one gap left of the native pool column. The percent label starts one
    /// gap right of it but is pushed further right if needed, so its right edge is at least the
    /// native weapon-percent edge. Example: pool 100..200, weapon right 260, widths 30 and 40, gap
    /// 5: countLeft = 100-5-30 = 65, right = max(200+5+40, 260) = 260, percentLeft = 260-40 = 220.
    /// </summary>
    public static bool TryPlaceColumns(
        float nativePoolLeft,
        float nativePoolRight,
        float nativeWeaponPercentRight,
        float countWidth,
        float percentWidth,
        float gap,
        out float countLeft,
        out float percentLeft,
        out float percentRight)
    {
        countLeft = 0.0f;
        percentLeft = 0.0f;
        percentRight = 0.0f;
        // The pool column must have positive width, and both label widths and the gap must be
        // finite and above zero.
        if (!Finite(nativePoolLeft) ||
            !Finite(nativePoolRight) ||
            !(nativePoolRight > nativePoolLeft) ||
            !Finite(nativeWeaponPercentRight) ||
            !FinitePositive(countWidth) ||
            !FinitePositive(percentWidth) ||
            !FinitePositive(gap))
        {
            return false;
        }
        float left = nativePoolLeft - gap - countWidth;
        float right = Math.Max(nativePoolRight + gap + percentWidth, nativeWeaponPercentRight);
        float leftBoundary = right - percentWidth;
        // The sums can overflow to infinity even when every input is finite, so the results are
        // checked again before they are written out.
        if (!Finite(left) || !Finite(leftBoundary) || !Finite(right))
            return false;
        countLeft = left;
        percentLeft = leftBoundary;
        percentRight = right;
        return true;
    }

    /// <summary>
    /// Unknown is never reported. Any change of status is reported. For the same status, a null
    /// reason and an empty reason count as equal, and other reasons are compared ordinally.
    /// </summary>
    public static bool ShouldReportStatus(
        MapSentryStatus previous,
        string previousReason,
        MapSentryStatus current,
        string currentReason)
    {
        if (current == MapSentryStatus.Unknown)
            return false;
        if (previous != current)
            return true;
        return !string.Equals(
            previousReason ?? string.Empty,
            currentReason ?? string.Empty,
            StringComparison.Ordinal);
    }

    private static bool FinitePositive(float value)
    {
        return Finite(value) && value > 0.0f;
    }

    private static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
