using System;
using System.Collections.Generic;
using Gear;
using Il2CppInterop.Runtime;
using Player;
using UnityEngine;
using SelroTra.EquipmentTimers.Audio;
using SelroTra.EquipmentTimers.Diagnostics;
using SelroTra.EquipmentTimers.Game;
using SelroTra.EquipmentTimers.Timers;

namespace SelroTra.EquipmentTimers.Ui;

internal static partial class TimerController
{
    private const float ProbeSeconds = 0.5f;
    private static BoundedLog? _log;
    private static PlayerAgent? _localPlayer;
    private static PlayerAgent? _player;
    private static PlayerInventoryBase? _inventory;
    private static PUI_Inventory? _hud;
    private static float _nextHudProbe;
    private static float _nextInventoryProbe;
    private static float _nextSlotScan;
    private static bool _initialised;
    private static int _budget;
    private static bool _slotReadFellBack;
    private static SNetwork.SNet_Player? _owner;
    private static SentryAmmoPercentLabel? _percent;
    private static bool _percentShown;
    private static bool _percentPainted;

    private static readonly InventorySlot[] Slots =
    {
        InventorySlot.GearStandard,
        InventorySlot.GearSpecial,
        InventorySlot.GearClass,
        InventorySlot.GearMelee,
    };
    private static readonly List<TimerSlotRow> Rows = new(Slots.Length);
    private static readonly Dictionary<InventorySlot, ItemEquippable> Items = new();
    private static bool _slotsDirty = true;
    /// <summary>Gate for the row-reset log line. Reset to "unseen" in <see cref="Shutdown"/>
    /// alongside the rest of the projection cache.</summary>
    private static readonly RepeatGate ResetLogGate = new();
    private static readonly SlotReadDiagnostics SlotDiagnostics = new(Slots.Length);
    /// <summary>World x of the native ammo column the sentry-ammo percent label anchors to. NaN
    /// when no native ammo column is known; cleared with the cache in
    /// <see cref="Shutdown"/>.</summary>
    private static float _ammoColumnWorldX = float.NaN;
    /// <summary>One-shot probe-failure warning gate: the sampler calls an item's natives that can
    /// throw once the item is half-destroyed. Indexed by row; reset with the controller, bounded by
    /// the four slots.</summary>
    private static readonly bool[] ItemProbeWarned = new bool[4];
    private static readonly float[] ColumnEdges = new float[4];
    private static readonly float[] ColumnWidths = new float[4];
    private static readonly float[] ColumnGaps = new float[4];
    private static readonly bool[] RowReady = new bool[4];

    internal static void Initialize()
    {
        // Initialize runs only once until Shutdown clears _initialised. Tick calls it on demand,
        // so an early Tick still gets a log and a budget.
        if (_initialised) return;
        _initialised = true;
        _budget = Plugin.LogLineBudget;
        _log = new BoundedLog(
            msg => Plugin.Instance?.Log.LogInfo(msg),
            msg => Plugin.Instance?.Log.LogWarning(msg),
            _budget);

        // Probe times are reset to zero so the first Tick after start probes the HUD and inventory
        // at once instead of waiting out an old deadline.
        _slotsDirty = true;
        _nextHudProbe = 0f;
        _nextInventoryProbe = 0f;
        _nextSlotScan = 0f;
        SlotDiagnostics.Reset();
        _slotReadFellBack = false;
        Array.Clear(ItemProbeWarned, 0, ItemProbeWarned.Length);
        _log.Info("[hud] controller initialised; budget=" + _budget + " lines.");
    }

    internal static void Shutdown()
    {
        DestroyRows();
        DestroyPercentLabel();
        Items.Clear();
        _owner = null;
        _ammoColumnWorldX = float.NaN;
        _hud = null;
        _inventory = null;
        _player = null;
        _localPlayer = null;
        _slotsDirty = true;
        _initialised = false;
        ResetLogGate.Reset();
        Array.Clear(ItemProbeWarned, 0, ItemProbeWarned.Length);
        _log = null;
    }

    internal static void AttachLocalPlayer(PlayerAgent player)
    {
        // The new local player invalidates the bound player and inventory. Binding is deferred
        // until Initialize has created _log, because BindPlayer dereferences it.
        _localPlayer = player;
        _player = null;
        _inventory = null;
        _nextInventoryProbe = 0f;
        if (_initialised) BindPlayer();
    }

    internal static void NotifyHudRebuilt(PUI_Inventory hud)
    {
        if (hud == null) return;
        _slotsDirty = true;
    }

    /// <summary>Called on end-level cleanup. The rows and the cached HUD, inventory and player
    /// references drop, so the next tick re-acquires them. Repeated calls are harmless.</summary>
    internal static void NotifyLevelCleanup()
    {
        // Before Initialize has run there are no rows or log to reset, so a cleanup then does
        // nothing.
        if (!_initialised) return;
        ResetRows("level-cleanup");
        // The acquired refs may now point at a dead HUD — drop them so the next tick
        // re-acquires them. The local player survives the cleanup unless it is no longer alive.
        _hud = null;
        _inventory = null;
        _player = null;
        _nextHudProbe = 0f;
        _nextInventoryProbe = 0f;
        _slotsDirty = true;
        // The local player is kept across the cleanup only while it is still alive, so
        // AttachLocalPlayer does not have to run again after each level.
        if (!TimerSlotRow.IsAlive(_localPlayer)) _localPlayer = null;
    }

    internal static void Tick(float now)
    {
        // Everything per frame runs under one catch. A native read that throws only hides the rows
        // for this frame; the next tick tries again from the cached state instead of letting the
        // exception escape the game loop.
        try
        {
            if (!_initialised)
            {
                Initialize();
            }

            if (!Plugin.Ready) return;

            // Pick up in-game budget changes.
            int budget = Plugin.LogLineBudget;
            // The log budget is read every tick, so a change made in game takes effect without a
            // restart.
            if (budget != _budget)
            {
                _budget = budget;
                _log!.SetBudget(budget);
            }

            if (!Plugin.Enabled.Value)
            {
                HideRows();
                return;
            }

            if (!EnsureHud(now))
            {
                HideRows();
                return;
            }

            if (!EnsureInventory(now))
            {
                HideRows();
                return;
            }

            ScanSlots(now);
            SyncSlotItems();
            UpdateRows(now);
        }
        catch (Exception ex)
        {
            if (_log != null && _log.HasWarnBudget)
                _log.Warn("[hud] update failed: " + ex.GetType().Name + ": " + ex.Message);
            HideRows();
        }
    }

    private static void BindPlayer()
    {
        PlayerAgent? player = _localPlayer;
        if (!TimerSlotRow.IsAlive(player))
        {
            _localPlayer = null;
            return;
        }

        // The existing binding is kept only when the same native pointer is bound and its
        // inventory is already resolved. A new wrapper for the same agent does not force a rebind,
        // but a missing inventory does.
        if (_player != null
            && _player.Pointer == player!.Pointer
            && _inventory != null)
        {
            return;
        }

        _player = player;
        _inventory = SafeInventory(player);
        _slotsDirty = true;

        if (_log!.HasInfoBudget)
            _log.Info("[hud] local player bound; inventory=" + (_inventory != null ? "ready" : "pending") + ".");
    }

    private static bool EnsureHud(float now)
    {
        if (_hud != null) return true;

        // While no HUD is cached the rows are hidden first, so nothing stays drawn against a HUD
        // that may have been torn down.
        HideRows();
        // Failed acquisitions are retried at most once every ProbeSeconds (0.5 s). For example, a
        // miss at 10.0 blocks further probes until 10.5.
        if (now < _nextHudProbe) return false;
        _nextHudProbe = now + ProbeSeconds;

        PUI_Inventory? hud;
        try
        {
            PlayerGuiLayer? layer = GuiManager.PlayerLayer;
            if (layer == null) return false;
            hud = layer.Inventory;
        }
        catch (Exception ex)
        {
            _hud = null;
            if (_log!.HasWarnBudget)
                _log.Warn("[hud] player layer unavailable: " + ex.GetType().Name);
            return false;
        }

        if (hud == null) return false;
        _hud = hud;
        _slotsDirty = true;

        if (_log!.HasInfoBudget)
            _log.Info("[hud] player inventory HUD acquired.");

        return true;
    }

    private static bool EnsureInventory(float now)
    {
        if (_inventory != null) return true;

        // Without an inventory the bound player is cleared too. _player and _inventory are then
        // either both set or both null for later reads.
        _player = null;
        if (now < _nextInventoryProbe) return false;
        _nextInventoryProbe = now + ProbeSeconds;

        PlayerInventoryBase? inventory;
        try
        {
            PlayerAgent? player = _localPlayer;
            if (!TimerSlotRow.IsAlive(player))
            {
                _localPlayer = null;
                return false;
            }

            _player = player;
            inventory = SafeInventory(player);
        }
        catch (Exception ex)
        {
            _player = null;
            _inventory = null;
            if (_log!.HasWarnBudget)
                _log.Warn("[hud] local inventory unavailable: " + ex.GetType().Name);
            return false;
        }

        if (inventory == null)
        {
            _player = null;
            return false;
        }

        _inventory = inventory;
        _slotsDirty = true;
        return true;
    }

    private static PlayerInventoryBase? SafeInventory(PlayerAgent? player)
    {
        try
        {
            return player == null ? null : player.Inventory;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Left edge, world x, of the rendered text inside the native ammo TMP labels, or NaN
    /// when no native ammo label is usable. Probes the four ammo labels of the standard item, then
    /// of the special item, and returns the first edge that can be measured.</summary>
    private static float MeasureNativeAmmoColumn(
        PUI_InventoryItem? standard,
        PUI_InventoryItem? special)
    {
        // The standard item is probed before the special item. The first label whose left edge can
        // be measured wins, and NaN means neither item gave one.
        for (int i = 0; i < 2; i++)
        {
            PUI_InventoryItem? item = i == 0 ? standard : special;
            if (item == null) continue;

            TMPro.TextMeshPro?[] labels;
            try
            {
                labels = new[]
                {
                    item.m_selected_ammoTotal,
                    item.m_slim_ammoTotal,
                    item.m_selected_ammoPack,
                    item.m_selected_ammoCap,
                };
            }
            catch
            {
                continue;
            }

            for (int j = 0; j < labels.Length; j++)
            {
                TMPro.TextMeshPro? label = labels[j];
                if (!TmpColumnProbe.IsUsable(label)) continue;

                var rect = TmpColumnProbe.RectOf(label);
                if (TmpColumnProbe.TryMeasureLeftEdge(label, rect, out float x)) return x;
            }
        }

        return float.NaN;
    }

    /// <summary>Read one PUI slot defensively: ContainsKey and the indexer first, and TryGetValue
    /// once that pair has thrown. Returns false when neither read works, preserving the last good
    /// projection for this frame.</summary>
    private static bool TryResolveSlot(Il2CppSystem.Collections.Generic.Dictionary<InventorySlot, PUI_InventoryItem> slots, InventorySlot slot, int slotIndex, out PUI_InventoryItem? item)
    {
        item = null;
        // After the ContainsKey/indexer pair has thrown once, _slotReadFellBack stays true until
        // Initialize runs again. Every later read goes straight to TryGetValue and never retries
        // the pair that failed.
        if (!_slotReadFellBack)
        {
            try
            {
                // A slot missing from the HUD map is a successful read with a null item. Only an
                // exception returns false, which tells the caller to keep the last good
                // projection.
                if (!slots.ContainsKey(slot)) return true;
                item = slots[slot];
                return true;
            }
            catch (Exception ex)
            {
                _slotReadFellBack = true;
                ReportSlotFailure(slotIndex, slot, "ContainsKey/indexer", ex);
            }
        }

        try
        {
            item = slots.TryGetValue(slot, out PUI_InventoryItem? value) ? value : null;
            return true;
        }
        catch (Exception ex)
        {
            ReportSlotFailure(slotIndex, slot, "TryGetValue", ex);
            return false;
        }
    }

    private static void ReportSlotFailure(int slotIndex, InventorySlot slot, string member, Exception error)
    {
        if (_log == null || !_log.HasWarnBudget) return;
        if (!SlotDiagnostics.ShouldReport(slotIndex)) return;
        _log.Warn(SlotReadDiagnostics.Describe(slot.ToString(), member, error));
    }

    private static bool RowsBound()
    {
        for (int i = 0; i < Rows.Count; i++)
        {
            if (Rows[i].UiItem == null) return false;
        }
        return true;
    }

    private static void SyncSlotItems()
    {
        SNetwork.SNet_Player? owner;
        try
        {
            PlayerAgent? player = _player;
            owner = TimerSlotRow.IsAlive(player) ? player!.Owner : null;
        }
        catch (Exception ex)
        {
            owner = null;
            WarnItemProbe(0, "owner", ex);
        }

        ItemEquippable? meleeInHand = null;
        try
        {
            PlayerAgent? player = _player;
            if (TimerSlotRow.IsAlive(player) && player!.FPItemHolder != null)
                meleeInHand = player.FPItemHolder.m_meleeWeapon;
        }
        catch (Exception ex)
        {
            meleeInHand = null;
            WarnItemProbe(3, "holder", ex);
        }
        // A holder melee weapon that is no longer alive counts as none. The verdict then sees
        // meleeInHand != null as false and never binds a dying object.
        if (!TimerSlotRow.IsAlive(meleeInHand)) meleeInHand = null;

        _owner = owner;
        float now = Time.time;
        for (int i = 0; i < Rows.Count; i++)
        {
            TimerSlotRow row = Rows[i];
            try
            {
                // Backpack probe, null-owner tolerant: the verdict decides what a missing owner means.
                SlotProbe probe = ProbeSlot(row.Slot, owner, i);
                ItemEquippable? item = SlotItemRules.Decide(
                    row.Slot == InventorySlot.GearMelee,
                    owner != null,
                    probe.TryGetSucceeded,
                    probe.BackpackLoaded,
                    probe.InstanceAlive,
                    probe.InstanceIsGear,
                    probe.SlotMatches,
                    meleeInHand != null)
                switch
                {
                    SlotItemVerdict.BindHolderMelee => meleeInHand,
                    SlotItemVerdict.BindBackpack => probe.Item,
                    _ => null,
                };

                // A null or dead item does not detach the row right away. HoldThroughItemLoss
                // keeps the current binding through a grace window, so a brief backpack reload
                // does not make the row flash empty.
                if (!TimerSlotRow.IsAlive(item))
                {
                    // Hold through transient item losses before detaching.
                    if (row.HoldThroughItemLoss(now)) continue;
                    DetachItem(row);
                    continue;
                }

                row.NoteItemPresent();
                BindItem(row, item!);
            }
            catch (Exception ex)
            {
                DetachItem(row);
                WarnItemProbe(i, "slot " + row.Slot, ex);
            }
        }
    }

    private struct SlotProbe
    {
        public bool TryGetSucceeded;
        public bool BackpackLoaded;
        public bool InstanceAlive;
        public bool InstanceIsGear;
        public bool SlotMatches;
        public ItemEquippable? Item;
    }

    /// <summary>Probe one backpack slot, recording each readiness step. Every native touch sits
    /// under this try, so a recycled or dying item stays confined to the row probe.</summary>
    private static SlotProbe ProbeSlot(InventorySlot slot, SNetwork.SNet_Player? owner, int rowIndex)
    {
        SlotProbe probe = default;
        // Every flag starts false. Each step sets its flag only after the one before it has
        // passed, so the flags always form a prefix: SlotMatches true means all the earlier flags
        // are true too, and Item is set only in that case.
        if (owner == null) return probe;
        try
        {
            if (!PlayerBackpackManager.TryGetItem(owner, slot, out BackpackItem? pack) || pack == null)
                return probe;
            probe.TryGetSucceeded = true;
            if (!pack.IsLoaded) return probe;
            probe.BackpackLoaded = true;

            Item ownedItem = pack.Instance;
            // A zero native pointer is tested before IsAlive, so a wrapper whose native object is
            // already gone never reaches a native call.
            if (ownedItem == null || ownedItem.Pointer == IntPtr.Zero || !TimerSlotRow.IsAlive(ownedItem)) return probe;
            probe.InstanceAlive = true;

            ItemEquippable? item = ownedItem.TryCast<ItemEquippable>();
            if (item == null) return probe;
            probe.InstanceIsGear = true;

            GameData.ItemDataBlock? block = item.ItemDataBlock;
            // An instance whose data block names a different inventory slot is rejected, so a row
            // binds only gear that really belongs to its slot.
            if (block == null || block.inventorySlot != slot) return probe;
            probe.SlotMatches = true;
            probe.Item = item;
        }
        catch (Exception ex)
        {
            // If anything throws part way through the probe, the flags set so far stay as they
            // are, but Item is cleared. Decide can then see how far the probe got without being
            // handed a half-checked item.
            probe.Item = null;
            WarnItemProbe(rowIndex, "backpack " + slot, ex);
        }
        return probe;
    }

    private static void WarnItemProbe(int rowIndex, string what, Exception error)
    {
        if (_log == null || !_log.HasWarnBudget) return;
        if (rowIndex >= 0 && rowIndex < ItemProbeWarned.Length)
        {
            if (ItemProbeWarned[rowIndex]) return;
            ItemProbeWarned[rowIndex] = true;
        }
        _log.Warn("[hud] item probe failed (" + what + "): " + error.GetType().Name);
    }

    private static void DetachItem(TimerSlotRow row)
    {
        // A row that is already empty is left alone, so repeated detaches each frame do not keep
        // calling row.DetachItem or touching Items.
        if (row.Item == null && row.Kind == TimerKind.None && row.Tracker == null) return;
        row.DetachItem();
        Items.Remove(row.Slot);
    }

    private static void BindItem(TimerSlotRow row, ItemEquippable item)
    {
        TimerKind kind;
        try
        {
            kind = GearSampler.KindOf(item);
        }
        catch (Exception ex)
        {
            kind = TimerKind.None;
            if (_log!.HasWarnBudget)
                _log.Warn("[hud] slot " + row.Slot + " type probe failed: " + ex.GetType().Name);
        }

        bool trackedKind = TimerKindRules.HasTracker(kind);
        // Rebinding the same native object with the same kind is a no-op while a tracked kind
        // still has its tracker. This keeps a running countdown from being reset every frame.
        if (row.Item != null
            && row.Item.Pointer == item.Pointer
            && row.Kind == kind
            && (!trackedKind || row.Tracker != null)) return;

        row.Item = item;
        Items[row.Slot] = item;
        // A new tracker, and a reload clock for Reload only, is built when the kind changes or
        // when a tracked kind has lost its tracker. Otherwise the existing tracker is kept and
        // only its timer is reset for the new item.
        if (row.Kind != kind || (trackedKind && row.Tracker == null))
        {
            row.Kind = kind;
            // Kinds without a tracker get a null Tracker. PaintRow then returns false for them
            // unless they are SentryAmmo or GlueGunCharge, which are painted straight from a
            // sample.
            row.Tracker = trackedKind ? new TimerTracker(kind, Plugin.Policy) : null;
            row.Clock = kind == TimerKind.Reload ? new ReloadClock() : null;
        }
        else row.ResetTimer();

        if (_log!.HasInfoBudget)
            _log.Info("[hud] slot " + row.Slot + " bound; kind=" + kind + ".");
    }

    private static void UpdateRows(float now)
    {
        // The flag is cleared at the start of every frame and set only by a successful percent
        // Show during painting.
        _percentPainted = false;
        TimerStyle style = Plugin.Style;
        var policy = Plugin.Policy;

        // Pass 1: anchors and label mounts only. Measure-time policies below read the complete
        // anchor set and must ignore any slot whose anchor moved during this same frame.
        for (int i = 0; i < Rows.Count; i++)
        {
            TimerSlotRow row = Rows[i];
            RowReady[i] = false;
            try
            {
                // Layout is synced in Pass 1 so that the text measured in later passes uses this
                // frame's style.
                if (!PrepareRow(row, now, style))
                {
                    // Anchor momentarily gone: hold through the grace window instead of
                    // flashing empty, and skip the later passes for this row.
                    if (!row.HoldThroughAnchorLoss(now)) row.Hide();
                    continue;
                }
                row.NoteAnchorPresent();
                RowReady[i] = true;
                row.SyncLayout(style);
            }
            catch (Exception ex)
            {
                DropRow(row, ex);
            }
        }

        // Pass 2: paint first, so the shared column decision measures this frame's text.
        for (int i = 0; i < Rows.Count; i++)
        {
            if (!RowReady[i]) continue;
            TimerSlotRow row = Rows[i];
            try
            {
                if (!PaintRow(row, now, style, policy)) row.Hide();
            }
            catch (Exception ex)
            {
                DropRow(row, ex);
            }
        }

        // Shared column decision: one vote over all ready rows so every row gets the same
        // column. A slot that throws mid-walk is dropped from the vote; survivors still agree.
        int voted = 0;
        for (int i = 0; i < Rows.Count; i++)
        {
            if (!RowReady[i]) continue;
            if (voted >= ColumnEdges.Length) break;
            TimerSlotRow row = Rows[i];
            try
            {
                if (!row.TryMeasureColumnVote(
                        style,
                        out float edge,
                        out float width,
                        out float pad))
                    continue;
                ColumnEdges[voted] = edge;
                ColumnWidths[voted] = width;
                ColumnGaps[voted] = pad;
                voted++;
            }
            catch (Exception ex)
            {
                DropRow(row, ex);
            }
        }

        // With no usable votes, for example when every row declined or threw, columnLeft becomes
        // NaN and each row gets NaN from PlaceOnColumn instead of a stale edge from an earlier
        // frame.
        float columnLeft = TimerLayout.TryColumnLeftEdge(
            ColumnEdges,
            ColumnWidths,
            ColumnGaps,
            voted,
            out float columnLeftResult)
            ? columnLeftResult
            : float.NaN;
        for (int i = 0; i < Rows.Count; i++)
        {
            if (!RowReady[i]) continue;
            TimerSlotRow row = Rows[i];
            try
            {
                row.PlaceOnColumn(style, columnLeft);
            }
            catch (Exception ex)
            {
                DropRow(row, ex);
            }
        }

        // The percent label is shown only while some sentry row painted it this frame. If no row
        // set _percentPainted, the label hides, so it cannot outlive the sentry row or the
        // deployed turret.
        if (!_percentPainted) HidePercentIfShown();
    }

    /// <summary>Invalidate a row whose native reads failed and mark the slots for a rescan.</summary>
    private static void DropRow(TimerSlotRow row, Exception error)
    {
        row.Invalidate();
        Items.Remove(row.Slot);
        _slotsDirty = true;
        if (_log!.HasWarnBudget) _log.Warn("[hud] slot " + row.Slot + " read failed: " + error.GetType().Name);
    }

    /// <summary>Anchor and label lifecycle only. Column measurement is separate and runs only after
    /// every visible row has finished Pass 1.</summary>
    private static bool PrepareRow(TimerSlotRow row, float now, TimerStyle style)
    {
        PUI_InventoryItem? item = row.UiItem;
        if (item == null || !TimerSlotRow.IsAlive(item.gameObject)) return false;

        TMPro.TextMeshPro? name = ResolveName(item);
        if (name == null) return false;

        return row.EnsureLabel(name, style, now);
    }

    private static bool PaintRow(TimerSlotRow row, float now, TimerStyle style, TimerPolicy policy)
    {
        // A kind that is switched off in settings hides its row without touching its tracker.
        if (row.Kind == TimerKind.None || !Plugin.KindEnabled(row.Kind)) return false;
        if (row.Kind == TimerKind.SentryAmmo)
        {
            if (row.Item == null) return false;
            TimerSample sample = GearSampler.Sample(row.Kind, row.Item, row.Clock, now, _owner, row.Slot);
            SentryAmmoView model = sample.SentryDeployed
                ? SentryAmmoPolicy.BuildDeployed(
                    sample.PackAmmoKnown,
                    sample.PackAmmo,
                    sample.PackAmmoCapKnown,
                    sample.PackAmmoCap,
                    sample.DeployedAmmoKnown,
                    sample.DeployedAmmo,
                    sample.DeployedCap)
                : SentryAmmoPolicy.BuildCarried(
                    sample.PackAmmoKnown,
                    sample.PackAmmo,
                    sample.PackAmmoCapKnown,
                    sample.PackAmmoCap);
            row.Apply(TimerDisplayPolicy.ForSentryAmmo(model), style, now);
            UpdateSentryPercent(row, model, style);
            ReportRowDiagnostics(row, now);
            return true;
        }
        if (row.Kind == TimerKind.GlueGunCharge)
        {
            if (row.Item == null) return false;
            TimerSample sample = GearSampler.Sample(row.Kind, row.Item, row.Clock, now);
            TimerRowView gunView = TimerDisplayPolicy.ForGlueGun(
                policy,
                sample.Active,
                sample.ShotsKnown,
                sample.Shots,
                sample.ChargeElapsedKnown,
                sample.ChargeElapsed);
            row.Apply(gunView, style, now);
            ReportRowDiagnostics(row, now);
            return true;
        }
        if (row.Item == null || row.Tracker == null) return false;
        // The tracker takes the live policy on each paint, so changes to the policy apply without
        // a rebind.
        if (policy != null) row.Tracker.Policy = policy;

        TimerSample value = GearSampler.Sample(row.Kind, row.Item, row.Clock, now);
        // When the melee item is no longer in its charge state, the sample is marked as cancelled
        // before the tracker sees it. A released or interrupted charge then reads as a
        // cancellation and never as a completion that would play the ready cue.
        if (row.Kind == TimerKind.MeleeCharge
            && !value.InChargeState)
            value.Cancelled = true;
        // Completions and suppressed completions are compared before and after Observe. The ready
        // sound plays once for each frame in which the count went up, never while the timer is
        // still in progress, and a suppressed completion only changes what is shown.
        int completionsBefore = row.Tracker.Completions;
        int suppressedBefore = row.Tracker.SuppressedCompletions;
        TimerRowView view = row.Tracker.Observe(value);
        bool sessionSuppressed = row.Tracker.SuppressedCompletions > suppressedBefore;
        if (row.Tracker.Completions > completionsBefore) PlayReadySound(row, now);
        TimerRowView shownView = ForKind(row, view, value, sessionSuppressed, policy);
        row.Apply(shownView, style, now);
        ReportRowDiagnostics(row, now);
        return true;
    }

    /// <summary>Drive the optional percent label from the sentry-ammo model's decided branch. Only
    /// a Deployed branch whose percent is known earns a live label, and only while the native ammo
    /// column is known; otherwise the label hides.</summary>
    private static void UpdateSentryPercent(
        TimerSlotRow row,
        SentryAmmoView ammo,
        TimerStyle style)
    {
        if (ammo.Mode != SentryAmmoMode.Deployed
            || !ammo.PercentKnown
            || string.IsNullOrEmpty(ammo.PercentText))
        {
            HidePercentIfShown();
            return;
        }

        float columnX = _ammoColumnWorldX;
        // Infinity is rejected along with NaN, so the label is never moved to a position that
        // can't be used.
        if (float.IsNaN(columnX) || float.IsInfinity(columnX))
        {
            HidePercentIfShown();
            return;
        }

        // The percent label is created lazily on the first deployed reading and then reused until
        // DestroyPercentLabel runs.
        _percent ??= new SentryAmmoPercentLabel();
        if (_percent.Show(row.Anchor, columnX, ammo.PercentText, style))
        {
            _percentShown = true;
            _percentPainted = true;
        }
        else HidePercentIfShown();
    }

    private static void HidePercentIfShown()
    {
        // Hide is only called on a shown label, so it is not called again every frame while the
        // label stays hidden.
        if (!_percentShown) return;
        _percentShown = false;
        _percent?.Hide();
    }

    private static void DestroyPercentLabel()
    {
        _percentShown = false;
        if (_percent == null) return;
        _percent.Destroy();
        _percent = null;
    }

    private static TimerRowView ForKind(
        TimerSlotRow row,
        TimerRowView view,
        TimerSample sample,
        bool sessionSuppressed,
        TimerPolicy? policy)
    {
        string? readyText = policy?.ReadyText;
        bool overrunHidden = row.Tracker?.OverrunHidden == true;
        return row.Kind switch
        {
            TimerKind.Reload => TimerDisplayPolicy.ForWeapon(view, sample.Active, sample.ClipKnown, sample.Clip,
                sample.MaxClip, sample.Cancelled, overrunHidden: overrunHidden,
                sessionSuppressed: sessionSuppressed, readyText: readyText),
            TimerKind.ScannerRecharge => TimerDisplayPolicy.ForScanner(view, sample.Active, sample.Cancelled,
                overrunHidden: overrunHidden, sessionSuppressed: sessionSuppressed, readyText: readyText),
            TimerKind.MeleeCharge => TimerDisplayPolicy.ForMelee(
                view, sample.InChargeState, sample.Done, sample.MeleeReleaseWarning,
                sample.Cancelled, readyText: readyText),
            _ => view
        };
    }

    /// <summary>Drain the row's one-shot diagnostics into the log.</summary>
    private static void ReportRowDiagnostics(TimerSlotRow row, float now)
    {
        string? invalidMeshNote = row.TakeInvalidMeshNote();
        if (invalidMeshNote != null && _log!.HasInfoBudget) _log.Info(invalidMeshNote + ".");

        if (row.TakeVisibleSample(now) is { } reportNote && _log!.HasInfoBudget)
            _log.Info(reportNote + "; " + SafeGeometry(row) + ".");
    }

    private static void PlayReadySound(TimerSlotRow row, float now)
    {
        if (!(Plugin.PlayReadySound?.Value ?? false))
        {
            if (_log!.HasInfoBudget)
                _log.Info("[hud] slot " + row.Slot + " completed; ready cue disabled.");
            return;
        }

        string? cue = TimerKindRules.CueName(row.Kind);
        // Custom sounds are used unless the setting is present and off. A kind without a cue name
        // always uses the native entry.
        ReadyCueEntry entry = (Plugin.CustomReadySounds == null || Plugin.CustomReadySounds.Value) && cue != null
            ? Plugin.ReadySounds.For(cue)
            : ReadyCueEntry.Native();

        bool posted = false;
        switch (entry.Source)
        {
            case ReadyCueSource.None:
                // Explicit opt-out in the cue map — not a fallthrough.
                if (_log!.HasInfoBudget)
                    _log.Info("[hud] slot " + row.Slot + " completed; cue '" + (cue ?? "default") + "' is silenced by the cue map.");
                return;

            case ReadyCueSource.PlayerVoice:
                posted = PostCharacterVoice(entry, row);
                if (!posted && ReadySoundPlayer.ShouldWarn("voice:" + entry.EventName))
                    WarnOnce("[sound] character voice '" + entry.EventName + "' is unavailable; using the native ready event.");
                break;

            case ReadyCueSource.WwiseEvent:
                posted = PostEvent(Plugin.ResolveNamedEvent(entry.EventName), row);
                if (!posted && ReadySoundPlayer.ShouldWarn("wwise:" + entry.EventName))
                    WarnOnce("[sound] Wwise event '" + entry.EventName + "' is unavailable; using the native ready event.");
                break;

            case ReadyCueSource.WavFile:
                posted = PlayLocalWav(entry, row);
                if (!posted && ReadySoundPlayer.ShouldWarn("wav:" + entry.WavFile))
                    WarnOnce("[sound] " + entry.WavFile + " is unusable; using the native ready event.");
                break;
        }

        // Any source that did not post falls back to the native ready event.
        if (!posted) posted = PostEvent(Plugin.ReadySoundId, row);
        if (_log!.HasInfoBudget)
        {
            _log.Info("[hud] slot " + row.Slot + " completed; ready cue "
                + (posted ? "posted" : "unavailable") + " (" + entry.Source + ") at " + now.ToString("0.00") + ".");
        }
    }

    private static void WarnOnce(string message)
    {
        if (_log != null && _log.HasWarnBudget) _log.Warn(message);
    }

    private static bool PostCharacterVoice(ReadyCueEntry entry, TimerSlotRow row)
    {
        uint id = Plugin.ResolveNamedEvent(entry.EventName);
        // An event name that resolves to id 0 is treated as unavailable, so the caller can fall
        // back to the native event.
        if (id == 0) return false;
        PlayerAgent? player = _player;
        if (!TimerSlotRow.IsAlive(player)) return false;
        try
        {
            // Only a locally owned player asks for a voice line; otherwise the caller falls back
            // to the native event.
            if (!player!.IsLocallyOwned) return false;
            Player.PlayerVoiceManager.WantToSay(player.CharacterID, id);
            return true;
        }
        catch (Exception ex)
        {
            if (_log!.HasWarnBudget)
                _log.Warn("[sound] slot " + row.Slot + " voice post failed: " + ex.GetType().Name);
            return false;
        }
    }

    private static bool PlayLocalWav(ReadyCueEntry entry, TimerSlotRow row)
    {
        if (!ReadySoundPlayer.TryPlay(entry.WavFile, entry.Volume, out string reason))
        {
            // The caller falls back to the native ready event.
            if (ReadySoundPlayer.ShouldWarn("wav-reason:" + entry.WavFile))
                WarnOnce("[sound] " + entry.WavFile + ": " + reason);
            return false;
        }

        if (_log!.HasInfoBudget)
        {
            _log.Info("[sound] slot " + row.Slot + " played local cue "
                + entry.WavFile + ".");
        }
        return true;
    }

    private static bool PostEvent(uint eventId, TimerSlotRow row)
    {
        // NativeRules decides first whether this event id can be posted at all. When it says no,
        // neither path is tried.
        if (!NativeRules.ShouldPostReadyCue(true, eventId)) return false;
        bool posted = false;
        try
        {
            // The player's pooled sound player is tried first, and a failure there still leaves
            // the global path below.
            CellSoundPlayer? pooled = _player == null ? null : _player.Sound;
            if (pooled != null)
            {
                pooled.Post(eventId, true);
                posted = true;
            }
        }
        catch (Exception ex)
        {
            if (_log!.HasWarnBudget)
                _log.Warn("[sound] player 2D post failed: " + ex.GetType().Name);
        }

        if (posted) return true;

        // If the pooled emitter is unavailable, use the game-wide 2D path rather than a world
        // emitter at the player.
        try
        {
            if (CellSound.Current != null)
            {
                CellSound.Post(eventId);
                return true;
            }
        }
        catch (Exception ex)
        {
            if (_log!.HasWarnBudget)
                _log.Warn("[sound] global post failed: " + ex.GetType().Name);
        }

        return false;
    }

    private static string SafeName(UnityEngine.Object? native)
    {
        try { return native == null ? "-" : native.name; }
        catch (Exception) { return "?"; }
    }

    private static string SafeGeometry(TimerSlotRow row)
    {
        try { return row.DescribeGeometry(); }
        catch (Exception ex) { return "geometry=?(" + ex.GetType().Name + ")"; }
    }

    private static TMPro.TextMeshPro? ResolveName(PUI_InventoryItem item)
    {
        // Every member read here goes through an IL2CPP wrapper; a recycled or dying wrapper
        // throws out of these getters and the row is skipped.
        try
        {
            TMPro.TextMeshPro? selected = item.m_selected_archetypeName;
            TMPro.TextMeshPro? slim = item.m_slim_archetypeName;
            // A label counts as visible only if it is alive and active in the hierarchy. An
            // inactive label is never chosen as the anchor.
            bool selectedVisible = TimerSlotRow.IsAlive(selected) && selected!.gameObject.activeInHierarchy;
            bool slimVisible = TimerSlotRow.IsAlive(slim) && slim!.gameObject.activeInHierarchy;
            // Prefer the name label of the current state, falling back to the other live one.
            switch (item.CurrentState)
            {
                case ePUI_InventortyItemState.Selected:
                    return selectedVisible ? selected : slimVisible ? slim : null;

                case ePUI_InventortyItemState.Slim:
                    return slimVisible ? slim : selectedVisible ? selected : null;

                // A hidden item has no visible name label, so PrepareRow fails and the row waits
                // for its anchor grace window.
                case ePUI_InventortyItemState.Hidden:
                    return null;

                default:
                    // Unknown states: whichever name is live.
                    return selectedVisible ? selected : slimVisible ? slim : null;
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static TimerSlotRow? FindRow(InventorySlot slot)
    {
        for (int i = 0; i < Rows.Count; i++)
        {
            if (Rows[i].Slot == slot) return Rows[i];
        }

        return null;
    }

    private static void RemoveRow(InventorySlot slot)
    {
        // Walking backwards keeps indices valid while RemoveAt shifts the list, and removes every
        // row for the slot, including duplicates.
        for (int i = Rows.Count - 1; i >= 0; i--)
        {
            if (Rows[i].Slot != slot) continue;
            Rows[i].DestroyLabel();
            Rows.RemoveAt(i);
        }

        Items.Remove(slot);
    }

    private static void HideRows()
    {
        HidePercentIfShown();
        for (int i = 0; i < Rows.Count; i++)
        {
            try { Rows[i].Hide(); }
            catch (Exception ex)
            {
                // A row whose native label died mid-hide must not stop the other rows hiding.
                if (_log != null && _log.HasWarnBudget)
                    _log.Warn("[hud] hide failed: " + ex.GetType().Name);
            }
        }
    }

    private static void ResetRows(string reason)
    {
        _slotsDirty = true;
        HidePercentIfShown();
        // With nothing bound, the reset stops after marking the slots dirty, and it logs nothing.
        if (Rows.Count == 0 && Items.Count == 0) return;

        int rows = Rows.Count;
        for (int i = 0; i < rows; i++)
        {
            try { Rows[i].Invalidate(); }
            catch (Exception ex)
            {
                // Same isolation as HideRows: one decommissioned native must not abort the reset
                // and leave the ready-state caches half-invalidated.
                if (_log != null && _log.HasWarnBudget)
                    _log.Warn("[hud] reset failed: " + ex.GetType().Name);
            }
        }
        Items.Clear();
        // ResetLogGate limits repeats of this log line; it is cleared again in DestroyRows and
        // Shutdown.
        if (!ResetLogGate.ShouldLog(rows, reason)) return;

        if (_log != null && _log.HasInfoBudget)
            _log.Info("[hud] rows reset (" + reason + "), rows=" + rows + ".");
    }

    private static void DestroyRows()
    {
        for (int i = 0; i < Rows.Count; i++)
        {
            try { Rows[i].DestroyLabel(); }
            catch (Exception ex)
            {
                // Keep going — the projection tables still need clearing below.
                if (_log != null && _log.HasWarnBudget)
                    _log.Warn("[hud] destroy failed: " + ex.GetType().Name);
            }
        }
        DestroyPercentLabel();
        // Rows are cleared even if some label destroys threw, so no row ever survives a destroy.
        Rows.Clear();
        Items.Clear();
        _slotsDirty = true;
        ResetLogGate.Reset();
    }

    /// <summary>How many rows currently own a mounted label.</summary>
    internal static int LiveLabelCount
    {
        get
        {
            int live = 0;
            for (int i = 0; i < Rows.Count; i++)
                if (Rows[i].HasLabel) live++;
            return live;
        }
    }

}
