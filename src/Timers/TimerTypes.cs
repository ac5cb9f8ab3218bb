/*
 * Shared timer vocabulary: which timer a sample describes, how its row is toned, where sentry ammo
 * is counted and how a slot item is bound, plus the plain TimerSample struct carrying one timer's
 * readings.
 */
namespace SelroTra.EquipmentTimers.Timers
{
    public enum SentryAmmoMode
    {
        /// <summary>
        /// Unknown is 0, the value of a default-initialized field.
        /// </summary>
        Unknown = 0,
        Carried = 1,
        Deployed = 2,
    }

    public enum SlotItemVerdict
    {
        /// <summary>
        /// Detach is 0, so a default verdict is Detach.
        /// </summary>
        Detach = 0,
        BindBackpack = 1,
        BindHolderMelee = 2,
    }

    public enum TimerKind
    {
        /// <summary>
        /// None is 0, so a default TimerSample has Kind None.
        /// </summary>
        None = 0,
        MeleeCharge = 1,
        Reload = 2,
        ScannerRecharge = 3,
        GlueGunCharge = 4,
        SentryAmmo = 5,
    }

    public enum TimerRowTone
    {
        Neutral = 0,
        Completion = 1,
        ReloadAvailable = 2,
        ReloadEmpty = 3,
        Warning = 4,
    }

    /// <summary>One timer's state at a point in time.</summary>
    public struct TimerSample
    {
        /// <summary>
        /// Known flags sit beside values such as Reserve, Shots, PackAmmo and DeployedAmmo; in a
        /// default TimerSample every flag is false and every number 0.
        /// </summary>
        public TimerKind Kind;
        public float Now;
        public bool Active;
        public bool Done;
        public bool MeleeReleaseWarning;
        public float Remaining;
        public bool InChargeState;
        public int Clip;
        public bool ClipFull;
        public bool ReserveKnown;
        public int Reserve;
        public bool Approximate;
        public bool Cancelled;
        public int MaxClip;
        public bool ClipKnown;
        public int Shots;
        public bool ShotsKnown;
        public float ChargeElapsed;
        public bool ChargeElapsedKnown;
        public int PackAmmo;
        public bool PackAmmoKnown;
        public int PackAmmoCap;
        public bool PackAmmoCapKnown;
        public bool SentryDeployed;
        /// <summary>
        /// Deployed ammo and its cap are floats, while clip, reserve and pack counts are ints.
        /// </summary>
        public float DeployedAmmo;
        public float DeployedCap;
        public bool DeployedAmmoKnown;
        public bool DeployedAmmoFromSync;
        /// <summary>
        /// Scanner fields apply to the ScannerRecharge kind: the base duration, the one after the
        /// owner's cooldown modifier, and the native start time of the recharge.
        /// </summary>
        public bool ScannerStateKnown;
        public float ScannerBaseDuration;
        public float ScannerEffectiveDuration;
        public bool ScannerModifierKnown;
        public float ScannerStartTime;
        public bool ScannerStartTimeKnown;
        public bool RemainingKnown;
    }
}
