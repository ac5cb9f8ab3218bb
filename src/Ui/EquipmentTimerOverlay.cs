/*
 * Per-frame pump for the timers: Unity calls Awake, Update and OnDestroy on this injected
 * component, and each forwards to TimerController, passing the game clock on every frame; Update
 * also drives the map page's sentry ammo.
 */
using System;
using UnityEngine;

namespace SelroTra.EquipmentTimers.Ui;

public sealed class EquipmentTimerOverlay : MonoBehaviour
{
    public EquipmentTimerOverlay(IntPtr pointer) : base(pointer)
    {
    }

    /// <summary>
    /// Each hook swallows its exception and logs it by type name, so one failure leaves the
    /// component mounted.
    /// </summary>
    private void Awake()
    {
        try
        {
            TimerController.Initialize();
        }
        catch (Exception ex)
        {
            Plugin.Instance?.Log.LogWarning("[hud] controller init failed: " + ex.GetType().Name);
        }
    }

    private void Update()
    {
        try
        {
            TimerController.Tick(Time.time);
            MapSentryAmmoOverlay.Tick(Time.time);
        }
        catch (Exception ex)
        {
            Plugin.Instance?.Log.LogWarning("[hud] pump failed: " + ex.GetType().Name);
        }
    }

    private void OnDestroy()
    {
        try
        {
            TimerController.Shutdown();
        }
        catch (Exception ex)
        {
            Plugin.Instance?.Log.LogWarning("[hud] shutdown failed: " + ex.GetType().Name);
        }
    }
}
