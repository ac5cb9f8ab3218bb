/*
 * Classifies the held item into one timer kind and reads that kind's native fields into a
 * TimerSample each time it is sampled. KindOf picks the kind, and Sample dispatches to the
 * matching reader. The reader fills remaining time and activity, plus extra fields such as clip,
 * reserve, scanner durations or foam shots. A reader returns false only when the item, or the
 * reload clock, is missing or of the wrong type, and Sample then marks the result Cancelled.
 * Native reads that may throw are wrapped, so a failed read becomes an inactive or unknown field
 * instead of an exception.
 */
using Agents;
using Gear;
using GameData;
using SelroTra.EquipmentTimers.Timers;
using Player;
using SNetwork;
using UnityEngine;

namespace SelroTra.EquipmentTimers.Game;

internal static class GearSampler
{
    public static TimerKind KindOf(ItemEquippable? item)
    {
        if (item == null)
        {
            return TimerKind.None;
        }

        // A tool can itself be reloadable; exactly one native cooldown wins. The sentry tool gets
        // its ammo read-out and the mine deployer no timer, so neither falls through to the
        // generic clip branch.
        if (item.TryCast<EnemyScanner>() != null)
        {
            return TimerKind.ScannerRecharge;
        }

        if (item.TryCast<MeleeWeaponFirstPerson>() != null)
        {
            return TimerKind.MeleeCharge;
        }

        if (item.TryCast<GlueGun>() != null)
        {
            return TimerKind.GlueGunCharge;
        }

        if (item.TryCast<SentryGunFirstPerson>() != null)
        {
            return TimerKind.SentryAmmo;
        }

        if (item.TryCast<MineDeployerFirstPerson>() != null)
        {
            return TimerKind.None;
        }

        int maxClip;
        try
        {
            // The max clip is tried first; if it throws or is zero, ClipSize is tried next, and
            // only when both give nothing does the item get no timer. For example, if GetMaxClip
            // throws and ClipSize is 30, the result is Reload.
            maxClip = item.GetMaxClip();
        }
        catch
        {
            maxClip = 0;
        }

        if (maxClip > 0)
        {
            return TimerKind.Reload;
        }

        int clipSize;
        try
        {
            clipSize = item.ClipSize;
        }
        catch
        {
            clipSize = 0;
        }

        return clipSize > 0 ? TimerKind.Reload : TimerKind.None;
    }

    public static bool SampleMelee(ItemEquippable? item, float now, out TimerSample sample)
    {
        sample = new TimerSample { Kind = TimerKind.MeleeCharge, Now = now };
        MeleeWeaponFirstPerson? melee =
            item == null ? null : item.TryCast<MeleeWeaponFirstPerson>();
        if (melee == null)
        {
            return false;
        }

        // A throwing state read, or any melee state other than MWS_ChargeUp, yields a valid but
        // inactive sample (return true), so the bar goes idle instead of being cancelled.
        MWS_Base state;
        MWS_ChargeUp? chargeUp;
        try
        {
            state = melee.CurrentState;
            chargeUp = state == null ? null : state.TryCast<MWS_ChargeUp>();
        }
        catch
        {
            sample.InChargeState = false;
            sample.Active = false;
            return true;
        }

        if (chargeUp == null)
        {
            sample.InChargeState = false;
            sample.Active = false;
            return true;
        }

        float duration = chargeUp.m_maxDamageTime;
        float elapsed = chargeUp.m_elapsed;
        bool nativeDone = chargeUp.m_chargeUpDone;
        sample.InChargeState = true;
        sample.Done = NativeRules.IsChargeComplete(nativeDone, elapsed, duration);
        sample.MeleeReleaseWarning = chargeUp.m_releaseWarning;
        // Active needs the charge to have started and not completed. Remaining is duration minus
        // elapsed while elapsed is within the duration, and zero otherwise: with m_maxDamageTime
        // 1.5 and m_elapsed 0.6, Remaining is 0.9; at elapsed 1.7 it is 0.
        sample.Active = elapsed > 0f && !sample.Done;
        sample.Remaining = duration > 0f && elapsed <= duration ? duration - elapsed : 0f;
        if (float.IsNaN(sample.Remaining) || float.IsInfinity(sample.Remaining))
        {
            sample.Remaining = 0f;
        }

        return true;
    }

    public static bool SampleReload(
        ItemEquippable? item, ReloadClock? clock, float now, PlayerAgent player, out TimerSample sample)
    {
        sample = new TimerSample { Kind = TimerKind.Reload, Now = now };
        if (item == null || clock == null)
        {
            return false;
        }

        bool reloading = item.IsReloading;
        int clip = item.GetCurrentClip();
        float totalDuration = item.ReloadTime;
        // The clock's return value becomes Active and its out value becomes Remaining, and
        // clock.Estimated is copied as Approximate, so the display can tell an estimate from a
        // native figure.
        sample.Active = clock.Tick(now, reloading, totalDuration, clip, out float estimatedRemaining);
        sample.Clip = clip;
        sample.ClipFull = item.ClipIsFull();
        sample.Remaining = estimatedRemaining;
        sample.Approximate = clock.Estimated;

        // MaxClip counts as known only when GetMaxClip returns a positive value; a throw leaves it
        // 0 and unknown.
        int clipSize = 0;
        bool clipKnown = false;
        try
        {
            clipSize = item.GetMaxClip();
            clipKnown = clipSize > 0;
        }
        catch
        {
            clipSize = 0;
            clipKnown = false;
        }

        sample.MaxClip = clipSize;
        sample.ClipKnown = clipKnown;

        try
        {
            // A missing data block falls back to the enum's default slot, and only the standard,
            // special and class gear slots can resolve a pool.
            InventorySlot slot = item.ItemDataBlock?.inventorySlot ?? default;
            InventorySlotAmmo? stock = ReadLocalAmmoPool(player, slot);
            // An unresolved pool leaves Reserve at 0 but ReserveKnown false, and a negative count
            // is also treated as unknown, so a zero is never shown as a real empty reserve.
            sample.Reserve = stock == null ? 0 : stock.BulletsInPack;
            sample.ReserveKnown = stock != null && sample.Reserve >= 0;
        }
        catch
        {
            sample.ReserveKnown = false;
        }

        return true;
    }

    /// <summary>
    /// Reads the carried reserve for a weapon slot from the local player's own backpack only,
    /// so another player's pickups cannot change this display. Returns null when the pool
    /// cannot be resolved, so the reserve is reported as unknown instead of zero.
    /// </summary>
    private static InventorySlotAmmo? ReadLocalAmmoPool(PlayerAgent? player, InventorySlot slot)
    {
        // Only the three gear slots carry a reserve pool here; any other slot returns null before
        // the backpack is touched.
        if (player == null || (slot != InventorySlot.GearStandard &&
            slot != InventorySlot.GearSpecial && slot != InventorySlot.GearClass))
        {
            return null;
        }

        SNet_Player? owner = player.Owner;
        if (owner == null || !PlayerBackpackManager.TryGetBackpack(owner, out PlayerBackpack backpack) ||
            backpack == null || !backpack.IsLocal)
        {
            return null;
        }

        InventorySlotAmmo? stock = backpack.AmmoStorage?.GetInventorySlotAmmo(slot);
        // The storage must report the same slot it was asked for, and a mismatch is treated as
        // unresolved.
        return stock == null || stock.Slot != slot ? null : stock;
    }

    /// <summary>
    /// Always returns true, so a scanner sample is never cancelled. Each failed read just stops
    /// early with the fields filled so far, which leaves RemainingKnown false.
    /// </summary>
    public static bool SampleScanner(ItemEquippable? item, PlayerAgent? playerAgent, float now, out TimerSample sample)
    {
        sample = new TimerSample { Kind = TimerKind.ScannerRecharge, Now = now };
        EnemyScanner? scanner;
        try
        {
            scanner = item == null ? null : item.TryCast<EnemyScanner>();
        }
        catch
        {
            return true;
        }

        if (scanner == null)
        {
            return true;
        }

        bool recharging;
        try
        {
            recharging = scanner.m_recharging;
            sample.ScannerStateKnown = true;
        }
        catch
        {
            return true;
        }

        // An idle scanner is a known inactive state, with ScannerStateKnown true and Active false.
        sample.Active = recharging;
        if (!recharging)
        {
            return true;
        }

        float duration;
        float started;
        try
        {
            duration = scanner.m_rechargeDuration;
            started = scanner.m_rechargeStartTime;
        }
        catch
        {
            return true;
        }

        sample.ScannerBaseDuration = duration;

        // The owner's cooldown modifier is applied to the base duration. Without the owner or the
        // modifier the policy refuses, and the time left stays unknown.
        bool hasOwner = false;
        try
        {
            hasOwner = playerAgent != null && playerAgent.Owner != null;
        }
        catch
        {
            hasOwner = false;
        }

        bool modifierKnown = false;
        float effectiveDuration = 0f;
        if (hasOwner)
        {
            try
            {
                effectiveDuration = AgentModifierManager.ApplyModifier(
                    playerAgent!, AgentModifier.ScannerCooldown, duration);
                modifierKnown = true;
            }
            catch
            {
                modifierKnown = false;
            }
        }

        sample.ScannerEffectiveDuration = effectiveDuration;
        sample.ScannerModifierKnown = modifierKnown;

        // ScannerRechargePolicy chooses the usable duration from the base and modified values. If
        // it refuses, the sample stays active but RemainingKnown is false.
        if (!ScannerRechargePolicy.TryEffectiveDuration(
            hasOwner, modifierKnown, duration, effectiveDuration, out float usableDuration))
        {
            return true;
        }

        // TryRemaining derives the time left from the chosen duration, the native start time and
        // now. Only when it succeeds are the start time and the remaining time marked known.
        if (!ScannerRechargePolicy.TryRemaining(usableDuration, started, now,
            out float remaining))
        {
            return true;
        }

        sample.ScannerStartTime = started;
        sample.ScannerStartTimeKnown = true;
        sample.Remaining = remaining;
        sample.RemainingKnown = true;
        return true;
    }

    /// <summary>
    /// The sentry tool's read-out: the local player's own class-ammo pool (count and cap), and,
    /// while the class slot is deployed, the placed sentry's own ammo and cap. Each read that
    /// fails leaves its Known flag false; only a missing sentry tool cancels the sample.
    /// </summary>
    public static bool SampleSentry(ItemEquippable? item, PlayerAgent? player, float now, out TimerSample sample)
    {
        sample = new TimerSample { Kind = TimerKind.SentryAmmo, Now = now };
        if (item == null || item.TryCast<SentryGunFirstPerson>() == null)
        {
            return false;
        }

        try
        {
            InventorySlotAmmo? pool = ReadLocalAmmoPool(player, InventorySlot.GearClass);
            if (pool != null)
            {
                sample.PackAmmo = pool.BulletsInPack;
                sample.PackAmmoKnown = sample.PackAmmo >= 0;
                sample.PackAmmoCap = pool.BulletsMaxCap;
                sample.PackAmmoCapKnown = sample.PackAmmoCap > 0;
            }
        }
        catch
        {
            sample.PackAmmoKnown = false;
            sample.PackAmmoCapKnown = false;
        }

        try
        {
            SNet_Player? owner = player == null ? null : player.Owner;
            if (owner != null && PlayerBackpackManager.TryGetBackpack(owner, out PlayerBackpack backpack) &&
                backpack != null && backpack.IsDeployed(InventorySlot.GearClass))
            {
                SentryGunInstance? sentry = FindDeployedSentryFor(backpack);
                // As on the map page, the instance counts as placed only with its own deployed
                // flag on and an item block of the class slot.
                ItemDataBlock? block = sentry == null ? null : sentry.ItemDataBlock;
                if (sentry != null && sentry.m_isDeployed && block != null && block.inventorySlot == InventorySlot.GearClass)
                {
                    sample.SentryDeployed = true;
                    sample.DeployedCap = sentry.AmmoMaxCap;
                    sample.DeployedAmmo = sentry.Ammo;
                    sample.DeployedAmmoKnown = true;
                }
            }
        }
        catch
        {
            sample.DeployedAmmoKnown = false;
        }

        sample.Active = sample.PackAmmoKnown || sample.SentryDeployed;
        return true;
    }

    /// <summary>
    /// The placed sentry whose owner is the backpack's owner, or null when none is in the level.
    /// The caller checks the instance's own deployed flag and slot.
    /// </summary>
    public static SentryGunInstance? FindDeployedSentryFor(PlayerBackpack backpack)
    {
        SNet_Player? owner = backpack == null ? null : backpack.Owner;
        if (owner == null)
        {
            return null;
        }

        foreach (SentryGunInstance sentry in Object.FindObjectsOfType<SentryGunInstance>())
        {
            SNet_Player? sentryOwner = sentry.Owner == null ? null : sentry.Owner.Owner;
            if (sentryOwner != null && sentryOwner.Pointer == owner.Pointer)
            {
                return sentry;
            }
        }

        return null;
    }

    public static bool SampleGlueGun(ItemEquippable? item, float now, out TimerSample sample)
    {
        sample = new TimerSample { Kind = TimerKind.GlueGunCharge, Now = now };
        GlueGun? gun = item == null ? null : item.TryCast<GlueGun>();
        if (gun == null)
        {
            return false;
        }

        float pressure = gun.m_pressure;
        // NativeRules decides from the fire button, recharge and firing flags and the pressure
        // whether the foam launcher is charging; a gun that is not charging is a valid inactive
        // sample.
        sample.Active = NativeRules.IsChargeInput(
            gun.m_fireButtonDown, gun.m_reCharging, gun.m_firing, pressure);
        if (!sample.Active)
        {
            return true;
        }

        sample.ChargeElapsedKnown = NativeRules.TryElapsedCharge(
            pressure, gun.TimeToMaxpressure, out float elapsed);
        sample.ChargeElapsed = sample.ChargeElapsedKnown ? elapsed : 0f;

        // Shots come in three tiers. A threshold that cannot normalise the pressure gives an
        // unknown count. Pressure below the fire threshold gives a known zero. Only past the
        // threshold is GetShotCount asked, using the normalised pressure.
        float threshold = gun.m_pressureProgressToFire;
        if (!NativeRules.TryNormalizedChargePressure(pressure, threshold, out float normalized))
        {
            sample.Shots = 0;
            sample.ShotsKnown = false;
            return true;
        }

        if (!NativeRules.IsFireThresholdPassed(pressure, threshold))
        {
            sample.Shots = 0;
            sample.ShotsKnown = true;
            return true;
        }

        try
        {
            sample.Shots = gun.GetShotCount(normalized);
            sample.ShotsKnown = true;
        }
        catch
        {
            sample.Shots = 0;
            sample.ShotsKnown = false;
        }

        return true;
    }

    /// <summary>
    /// The kind is expected to come from KindOf. A None kind yields an empty sample that is also
    /// marked Cancelled. A null playerAgent still reaches SampleReload, where ReadLocalAmmoPool
    /// returns null and the reserve is reported as unknown.
    /// </summary>
    public static TimerSample Sample(
        TimerKind kind, ItemEquippable? item, ReloadClock? clock, float now,
        PlayerAgent? playerAgent = null)
    {
        bool sampled;
        TimerSample sample;
        switch (kind)
        {
            case TimerKind.MeleeCharge:
                sampled = SampleMelee(item, now, out sample);
                break;
            case TimerKind.Reload:
                sampled = SampleReload(item, clock, now, playerAgent!, out sample);
                break;
            case TimerKind.ScannerRecharge:
                sampled = SampleScanner(item, playerAgent, now, out sample);
                break;
            case TimerKind.GlueGunCharge:
                sampled = SampleGlueGun(item, now, out sample);
                break;
            case TimerKind.SentryAmmo:
                sampled = SampleSentry(item, playerAgent, now, out sample);
                break;
            default:
                sample = new TimerSample { Kind = TimerKind.None, Now = now };
                sampled = false;
                break;
        }

        // A false return from the chosen reader marks the sample Cancelled, and a reader that
        // returns true never sets this flag.
        if (!sampled)
        {
            sample.Cancelled = true;
        }

        return sample;
    }
}
