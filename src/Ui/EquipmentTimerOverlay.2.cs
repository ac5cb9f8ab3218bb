/*
 * A Unity component that passes its lifecycle to TimerController: Awake initializes it, every
 * Update ticks it with Time.time, and OnDestroy shuts it down. Each call is wrapped so that an
 * exception only logs its type name and the next frame still runs.
 */
using System;
using UnityEngine;

namespace SelroTra.EquipmentTimers.Ui;

/// <summary>
/// Injected <c>MonoBehaviour</c> pump that initializes, ticks and shuts down
/// <see cref="TimerController"/>.
/// </summary>
public sealed class EquipmentTimerOverlay : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop needs this pointer constructor to wrap the native object of an injected type.
    /// </summary>
    public EquipmentTimerOverlay(nint pointer) : base(pointer) { }

    private void Awake()
    {
        try { TimerController.Initialize(); }
        catch (Exception ex) { Plugin.Instance?.Log.LogWarning($"[hud] controller init failed: {ex.GetType().Name}"); }
    }

    private void Update()
    {
        try { TimerController.Tick(Time.time); }
        catch (Exception ex) { Plugin.Instance?.Log.LogWarning($"[hud] pump failed: {ex.GetType().Name}"); }
    }

    private void OnDestroy()
    {
        try { TimerController.Shutdown(); }
        catch (Exception ex) { Plugin.Instance?.Log.LogWarning($"[hud] shutdown failed: {ex.GetType().Name}"); }
    }
}
