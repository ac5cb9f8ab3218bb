// Stand-in for the game's Gear types (not the real assembly): weapons, tools and the placed sentry
// as plain holders of the native fields the plug-in reads. The host sets every field; GetShotCount
// returns the host's ShotCount and remembers the pressure it was asked about. No charge, recharge
// or ammo rules run here.
using Il2CppInterop.Runtime.InteropTypes;

namespace Gear
{
    public class BulletWeapon : ItemEquippable
    {
    }

    public class MeleeWeaponFirstPerson : ItemEquippable
    {
        public MWS_Base CurrentState { get; set; }
    }

    public class MWS_Base : Il2CppObjectBase
    {
    }


    public class MWS_ChargeUp : MWS_Base
    {
        public float m_maxDamageTime;
        public float m_elapsed;
        public bool m_chargeUpDone;
        public bool m_releaseWarning;
    }

    public class EnemyScanner : ItemEquippable
    {
        public bool m_recharging;
        public float m_rechargeDuration;
        public float m_rechargeStartTime;
    }

    public class GlueGun : ItemEquippable
    {
        public float m_pressure;
        public float m_pressureProgressToFire;
        public bool m_fireButtonDown;
        public bool m_reCharging;
        public bool m_firing;

        public float TimeToMaxpressure { get; set; }

        // Host-facing: what GetShotCount returns, and the pressure it was last asked about.
        public int ShotCount;
        public float LastShotCountPressure = float.NaN;

        public int GetShotCount(float pressure)
        {
            LastShotCountPressure = pressure;
            return ShotCount;
        }
    }

    public class SentryGunFirstPerson : ItemEquippable
    {
    }

    public class MineDeployerFirstPerson : ItemEquippable
    {
    }
}

// The placed turret in the level (global namespace: the map overlay names it without using Gear).
public class SentryGunInstance : Item
{
    public bool m_isDeployed;

    public Player.PlayerAgent Owner { get; set; }
    public float Ammo { get; set; }
    public float AmmoMaxCap { get; set; }
    public float CostOfBullet { get; set; }
}
