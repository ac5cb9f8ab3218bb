/*
 * Drives the per-frame timer display for the four gear slots of the local player's inventory HUD.
 * Each Tick walks a fixed chain: it initialises on demand, finds the HUD, finds the local
 * inventory, scans slots, binds each row to its current gear item through a backpack probe, then
 * prepares, paints, column-aligns and places the rows. HUD and inventory lookups are retried at
 * most every half second. Any failure along the chain hides the rows, while scanner recharge keeps
 * being sampled without an anchor. A completion detected by a tracker triggers a ready cue, which
 * is a character voice, a named event, a local WAV file or the game's native event. All logging
 * goes through one budgeted log with per-row and per-key throttles.
 */
using System;
using System.Collections.Generic;
using SelroTra.EquipmentTimers.Diagnostics;
using SelroTra.EquipmentTimers.Game;
using SelroTra.EquipmentTimers.Timers;
using TMPro;
using UnityEngine;

namespace SelroTra.EquipmentTimers.Ui;

/// <summary>
/// Owns the four persistent TMP rows.
/// The controller is a passive view model: game state changes the sampler; this class only observes it.
/// </summary>
internal static partial class TimerController
{
    /// <summary>
    /// The order here is the row index used throughout. Index 3 is the melee row, and SyncSlotItems
    /// files a holder probe warning under that index. The per-row arrays below are sized from this
    /// list.
    /// </summary>
    private static readonly Player.InventorySlot[] Slots =
    {
        Player.InventorySlot.GearStandard,
        Player.InventorySlot.GearSpecial,
        Player.InventorySlot.GearClass,
        Player.InventorySlot.GearMelee
    };

    /// <summary>
    /// Rows are kept across HUD rebuilds and level cleanup; capacity matches the four slots.
    /// </summary>
    private static readonly List<TimerSlotRow> Rows = new(Slots.Length);
    /// <summary>
    /// Records the item currently bound to each slot. BindItem adds entries, and they are removed
    /// whenever a row detaches, drops or resets.
    /// </summary>
    private static readonly Dictionary<Player.InventorySlot, ItemEquippable> Items = new();
    private static bool _slotsDirty = true;
    /// <summary>
    /// _localPlayer is the attached candidate. _player is set when an inventory lookup is attempted
    /// for it, and it is cleared on every failing path of EnsureInventory.
    /// </summary>
    private static Player.PlayerAgent _localPlayer;
    private static Player.PlayerAgent _player;
    private static PlayerInventoryBase _inventory;
    private static PUI_Inventory _hud;
    /// <summary>
    /// Earliest times at which the HUD or inventory may be probed again; zero means probe on the
    /// next tick.
    /// </summary>
    private static float _nextHudProbe;
    private static float _nextInventoryProbe;
    private static float _nextSlotScan;
    private static BoundedLog _log;
    private static bool _initialised;
    /// <summary>
    /// Last line budget handed to the log; Tick compares it with the configured value every frame.
    /// </summary>
    private static int _budget;
    /// <summary>
    /// Set after the first ContainsKey/indexer failure and kept until Initialize; from then on
    /// TryGetValue is used alone.
    /// </summary>
    private static bool _slotReadFellBack;
    private static readonly SlotReadDiagnostics SlotDiagnostics = new(Slots.Length);
    /// <summary>
    /// Retry interval for HUD and inventory probes. A failed probe at now=3.2 blocks further probes
    /// until 3.7.
    /// </summary>
    private const float ProbeSeconds = 0.5f;
    private static RowAdmission _admission;
    /// <summary>
    /// int.MinValue marks that no frame has been admitted yet, so the first UpdateRows starts a
    /// fresh admission.
    /// </summary>
    private static int _admissionFrame = int.MinValue;
    private static readonly RepeatGate ResetLogGate = new();
    /// <summary>
    /// Allows one probe warning per row index, cleared by Initialize and Shutdown.
    /// </summary>
    private static readonly bool[] ItemProbeWarned = new bool[Slots.Length];
    /// <summary>
    /// Scratch arrays reused every frame for the column vote, holding at most one entry per row.
    /// </summary>
    private static readonly float[] ColumnEdges = new float[Slots.Length];
    private static readonly float[] ColumnWidths = new float[Slots.Length];
    private static readonly float[] ColumnGaps = new float[Slots.Length];
    /// <summary>
    /// Marks rows that passed PrepareRow this frame; only those rows are painted, measured and
    /// placed.
    /// </summary>
    private static readonly bool[] RowReady = new bool[Slots.Length];
    /// <summary>
    /// Result of walking one backpack entry. Each flag is set only after all earlier checks passed,
    /// so a true later flag implies every earlier one, and Item is set only together with
    /// SlotMatches.
    /// </summary>
    private struct SlotProbe
    {
        public bool TryGetSucceeded;
        public bool BackpackLoaded;
        public bool InstanceAlive;
        public bool InstanceIsGear;
        public bool SlotMatches;
        public ItemEquippable Item;
    }

    /// <summary>
    /// Returns null once the attached agent is no longer alive, without clearing the field.
    /// </summary>
    internal static Player.PlayerAgent LocalPlayer => TimerSlotRow.IsAlive(_localPlayer) ? _localPlayer : null;

    /// <summary>
    /// Does nothing again until Shutdown clears _initialised. It recreates the log with the current
    /// budget and zeroes the probe timers and throttles, so the first tick probes immediately.
    /// </summary>
    internal static void Initialize()
    {
        if (_initialised) return;
        _initialised = true;
        _budget = Plugin.LogLineBudget;
        // Both sinks tolerate a missing plugin instance, so a line logged without one is dropped.
        _log = new BoundedLog(message => Plugin.Instance?.Log.LogInfo(message), message => Plugin.Instance?.Log.LogWarning(message), _budget);
        _slotsDirty = true;
        _nextHudProbe = _nextInventoryProbe = _nextSlotScan = 0;
        SlotDiagnostics.Reset();
        _slotReadFellBack = false;
        Array.Clear(ItemProbeWarned, 0, ItemProbeWarned.Length);
        _admissionFrame = int.MinValue;
        _admission = default;
        _createdLabelLogs = 0;
        _log.Info($"[hud] controller initialised; budget={_budget} lines.");
    }

    /// <summary>
    /// Clears references and _initialised but leaves Rows in place. The next Tick calls Initialize
    /// again, which recreates the log that this method nulls.
    /// </summary>
    internal static void Shutdown()
    {
        // The native list was owned by the destroyed HUD; do not Destroy a row we did not create here.
        Items.Clear();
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

    /// <summary>
    /// The player can be attached before initialisation. In that case binding waits for
    /// EnsureInventory, because BindPlayer writes through the log.
    /// </summary>
    internal static void AttachLocalPlayer(Player.PlayerAgent player)
    {
        _localPlayer = player;
        _player = null;
        _inventory = null;
        // Zero lets the next EnsureInventory probe at once instead of waiting out an earlier
        // delay.
        _nextInventoryProbe = 0;
        if (!_initialised) return;
        BindPlayer();
    }

    internal static void NotifyHudRebuilt(PUI_Inventory hud)
    {
        // A null HUD is ignored and the current bindings stay as they are.
        if (hud == null) return;
        // The rows are parent-owned; the native HUD already released its old item list. Rebind on the next tick.
        _slotsDirty = true;
    }

    internal static void NotifyLevelCleanup()
    {
        // Runs even before initialisation, so the door call state is reset on every level cleanup.
        Audio.AlarmDoorCall.Reset();
        if (!_initialised) return;
        // The HUD and inventory belong to the previous level; never keep them alive across it.
        _hud = null;
        _inventory = null;
        _player = null;
        _nextHudProbe = _nextInventoryProbe = 0;
        _slotsDirty = true;
        // The attached local player is kept across the level only while it is still alive.
        if (!TimerSlotRow.IsAlive(_localPlayer)) _localPlayer = null;
    }

    /// <summary>
    /// Swallows every exception. A failure logs one warning within budget, resets scanner trackers
    /// and hides rows, and the next frame starts again from the top.
    /// </summary>
    internal static void Tick(float now)
    {
        try
        {
            if (!_initialised) Initialize();
            if (!Plugin.Ready) return;
            var budget = Plugin.LogLineBudget;
            if (budget != _budget)
            {
                _budget = budget;
                _log.SetBudget(budget); // never reset the runtime gate in response to config
            }
            // Disabling the mod drops scanner recharge state, so re-enabling it samples from live
            // state.
            if (!Plugin.Enabled.Value)
            {
                ResetScannerTrackers();
                HideRows();
                return;
            }
            // The HUD comes first; only inventory/slot matching waits for a concrete PlayerAgent.
            if (!EnsureHud(now))
            {
                // Scanner recharge keeps advancing while the HUD or inventory is missing, so a
                // completion still plays its cue.
                AdvanceScannerRowsWithoutAnchor(now, Plugin.Policy);
                HideRows();
                return;
            }
            if (!EnsureInventory(now))
            {
                AdvanceScannerRowsWithoutAnchor(now, Plugin.Policy);
                HideRows();
                return;
            }
            // Order matters here: slots are scanned before items are synced, and rows are painted
            // only after both steps.
            ScanSlots(now);
            SyncSlotItems();
            UpdateRows(now);
        }
        catch (Exception error)
        {
            if (_log != null && _log.HasWarnBudget) _log.Warn($"[hud] update failed: {error.GetType().Name}: {error.Message}");
            ResetScannerTrackers();
            HideRows();
        }
    }

    /// <summary>
    /// Rebinds only when the candidate's native pointer differs or no inventory is held. A dead
    /// candidate clears _localPlayer.
    /// </summary>
    private static void BindPlayer()
    {
        var candidate = _localPlayer;
        if (!TimerSlotRow.IsAlive(candidate)) { _localPlayer = null; return; }
        if (_player != null && _player.Pointer == candidate.Pointer && _inventory != null) return;
        _player = candidate;
        _inventory = SafeInventory(candidate);
        _slotsDirty = true;
        if (_log.HasInfoBudget) _log.Info($"[hud] local player bound; inventory={(_inventory != null ? "ready" : "pending")}.");
    }

    private static bool EnsureHud(float now)
    {
        // A cached HUD is reused without a recheck; NotifyLevelCleanup and Shutdown are what clear
        // it.
        if (_hud != null) return true;
        // Rows are hidden on every tick without a HUD, including ticks that are throttled.
        HideRows();
        if (now < _nextHudProbe) return false;
        _nextHudProbe = now + ProbeSeconds;
        PUI_Inventory found;
        try
        {
            var layer = GuiManager.PlayerLayer;
            if (layer == null) return false;
            found = layer.Inventory;
        }
        catch (Exception error)
        {
            _hud = null;
            if (_log.HasWarnBudget) _log.Warn($"[hud] player layer unavailable: {error.GetType().Name}");
            return false;
        }
        if (found == null) return false;
        _hud = found;
        // A newly found HUD marks the slots dirty so rows are bound against it.
        _slotsDirty = true;
        if (_log.HasInfoBudget) _log.Info("[hud] player inventory HUD acquired.");
        return true;
    }

    private static bool EnsureInventory(float now)
    {
        if (_inventory != null) return true;
        // Without an inventory, no player counts as bound.
        _player = null;
        if (now < _nextInventoryProbe) return false;
        _nextInventoryProbe = now + ProbeSeconds;
        PlayerInventoryBase inventory;
        try
        {
            var player = _localPlayer;
            if (!TimerSlotRow.IsAlive(player)) { _localPlayer = null; return false; }
            _player = player;
            inventory = SafeInventory(player);
        }
        catch (Exception error)
        {
            _player = null;
            _inventory = null;
            if (_log.HasWarnBudget) _log.Warn($"[hud] local inventory unavailable: {error.GetType().Name}");
            return false;
        }
        // A live player whose inventory is not ready yet is retried after the probe delay.
        if (inventory == null) { _player = null; return false; }
        _inventory = inventory;
        _slotsDirty = true;
        return true;
    }

    /// <summary>
    /// Any exception from the native property reads as "no inventory yet".
    /// </summary>
    private static PlayerInventoryBase SafeInventory(Player.PlayerAgent player)
    {
        try { return player == null ? null : player.Inventory; } catch { return null; }
    }

    // A missing key is an empty slot, not a read failure. After the first failing ContainsKey/indexer read
    // the lookup falls back to TryGetValue for the rest of the session.
    private static bool TryResolveSlot(Il2CppSystem.Collections.Generic.Dictionary<Player.InventorySlot, PUI_InventoryItem> slots, Player.InventorySlot slot, int slotIndex, out PUI_InventoryItem item)
    {
        // Returns true with a null item for an empty slot. It returns false only when TryGetValue
        // itself throws, so callers can tell a read failure from an empty slot.
        item = null;
        if (!_slotReadFellBack)
        {
            try
            {
                if (!slots.ContainsKey(slot)) return true;
                item = slots[slot];
                return true;
            }
            catch (Exception error) { _slotReadFellBack = true; ReportSlotFailure(slotIndex, slot, "ContainsKey/indexer", error); }
        }
        // Also reached on the call that first failed, so that slot is still read this frame.
        try
        {
            item = slots.TryGetValue(slot, out var found) ? found : null;
            return true;
        }
        catch (Exception error)
        {
            ReportSlotFailure(slotIndex, slot, "TryGetValue", error);
            return false;
        }
    }

    private static void ReportSlotFailure(int slotIndex, Player.InventorySlot slot, string member, Exception error)
    {
        // Two throttles apply: the shared warn budget and a per-slot report check in
        // SlotDiagnostics.
        if (_log == null || !_log.HasWarnBudget) return;
        if (!SlotDiagnostics.ShouldReport(slotIndex)) return;
        _log.Warn(SlotReadDiagnostics.Describe(slot.ToString(), member, error));
    }

    /// <summary>
    /// Keeps one row per HUD slot that holds a UI item, in Slots order: a new item row rebinds its
    /// row, an emptied slot drops its row, and a slot that cannot be read keeps its last row. Runs
    /// when the slots are dirty, a row is unbound, or every ProbeSeconds; the native ammo column
    /// for the sentry percent is measured on the same pass.
    /// </summary>
    private static void ScanSlots(float now)
    {
        if (!_slotsDirty && RowsBound() && now < _nextSlotScan) return;
        _nextSlotScan = now + ProbeSeconds;
        var slots = _hud.m_inventorySlots;
        if (slots == null)
        {
            ResetRows("no-slots");
            return;
        }
        PUI_InventoryItem standard = null;
        PUI_InventoryItem special = null;
        for (var i = 0; i < Slots.Length; i++)
        {
            var slot = Slots[i];
            if (!TryResolveSlot(slots, slot, i, out var item)) continue;
            if (!TimerSlotRow.IsAlive(item))
            {
                RemoveRow(slot);
                continue;
            }
            if (slot == Player.InventorySlot.GearStandard) standard = item;
            if (slot == Player.InventorySlot.GearSpecial) special = item;
            var row = FindRow(slot);
            if (row == null)
            {
                row = new TimerSlotRow(slot);
                Rows.Add(row);
            }
            if (row.UiItem != null && row.UiItem.Pointer == item.Pointer) continue;
            row.RebindUiItem(item);
            if (_log.HasInfoBudget) _log.Info($"[hud] slot {slot} row bound to {SafeName(item)}.");
        }
        _ammoColumnWorldX = MeasureNativeAmmoColumn(standard, special);
        _slotsDirty = false;
    }

    /// <summary>
    /// The map page's status lines share the controller's log budget; the text is built only when
    /// the budget allows it.
    /// </summary>
    internal static void LogMapSentryDiagnostic(Func<string> message)
    {
        if (_log != null && _log.HasInfoBudget) _log.Info(message);
    }

    /// <summary>
    /// True only when every row has a UI item; an empty row list counts as bound.
    /// </summary>
    private static bool RowsBound()
    {
        for (var i = 0; i < Rows.Count; i++)
            if (Rows[i].UiItem == null) return false;
        return true;
    }

    // The melee row may bind the first-person holder's melee weapon; the other rows bind the owner's backpack item.
    private static void SyncSlotItems()
    {
        // Owner and holder melee are read once per tick and shared by all rows. A failed owner
        // read is filed under row 0, and a failed holder read under the melee row.
        SNetwork.SNet_Player owner = null;
        try
        {
            var player = _player;
            if (TimerSlotRow.IsAlive(player)) owner = player.Owner;
        }
        catch (Exception error)
        {
            owner = null;
            WarnItemProbe(0, "owner", error);
        }

        ItemEquippable melee = null;
        try
        {
            var player = _player;
            if (TimerSlotRow.IsAlive(player) && player.FPItemHolder != null) melee = player.FPItemHolder.m_meleeWeapon;
        }
        catch (Exception error)
        {
            melee = null;
            WarnItemProbe(3, "holder", error);
        }
        // A melee weapon that is still referenced but dismantled counts as absent.
        if (!TimerSlotRow.IsAlive(melee)) melee = null;
        // Item-loss grace is measured on Time.time rather than on the now value passed to Tick.
        var renderTime = Time.time;

        for (var i = 0; i < Rows.Count; i++)
        {
            var row = Rows[i];
            try
            {
                // A failed/None owner backpack read is a backpack read, not an applicable-slot decision.
                var probe = ProbeSlot(row.Slot, owner, i);
                var verdict = SlotItemRules.Decide(
                    row.Slot == Player.InventorySlot.GearMelee,
                    owner != null,
                    probe.TryGetSucceeded,
                    probe.BackpackLoaded,
                    probe.InstanceAlive,
                    probe.InstanceIsGear,
                    probe.SlotMatches,
                    melee != null);
                // Only the two bind verdicts yield an item; every other verdict leads to detaching
                // after the row's grace.
                ItemEquippable boundItem = verdict switch
                {
                    SlotItemVerdict.BindHolderMelee => melee,
                    SlotItemVerdict.BindBackpack => probe.Item,
                    _ => null
                };
                if (!TimerSlotRow.IsAlive(boundItem))
                {
                    // Grace before dismantling so a transient detach does not flash the estimate.
                    if (row.HoldThroughItemLoss(renderTime)) continue;

                    DetachItem(row);
                    continue;
                }
                row.NoteItemPresent();
                // Bind whenever pointer or kind changes.
                BindItem(row, boundItem);
            }
            catch (Exception error)
            {
                // A row that throws is detached alone; the other rows still sync this tick.
                DetachItem(row);
                WarnItemProbe(i, "slot " + row.Slot, error);
            }
        }
    }

    private static SlotProbe ProbeSlot(Player.InventorySlot slot, SNetwork.SNet_Player owner, int rowIndex)
    {
        var probe = new SlotProbe();
        if (owner == null) return probe; // no SNet player = cannot be the local owner
        try
        {
            // A failed lookup and a null entry both leave every flag false.
            if (!Player.PlayerBackpackManager.TryGetItem(owner, slot, out var entry) || entry == null) return probe;
            probe.TryGetSucceeded = true;
            if (!entry.IsLoaded) return probe; // backpack reservation; not our gear
            probe.BackpackLoaded = true;
            // The native may return entities already dismantled while keeping a non-NULL Pointer: IsAlive.
            var instance = entry.Instance;
            if (instance == null || instance.Pointer == IntPtr.Zero || !TimerSlotRow.IsAlive(instance)) return probe;
            probe.InstanceAlive = true;
            // TryCast yields null for a live instance that is not equippable gear.
            var cast = instance.TryCast<ItemEquippable>();
            if (cast == null) return probe;
            probe.InstanceIsGear = true;
            var block = cast.ItemDataBlock;
            if (block == null || block.inventorySlot != slot) return probe; // no match = not our gear in this slot
            probe.SlotMatches = true;
            probe.Item = cast;
        }
        catch (Exception error)
        {
            probe.Item = null; // missing item, leaving a stale estimate up, is the failure mode to prevent
            WarnItemProbe(rowIndex, "backpack " + slot, error);
        }
        return probe;
    }

    /// <summary>
    /// Indices outside the row range skip the once-per-row gate and warn each time the budget
    /// allows.
    /// </summary>
    private static void WarnItemProbe(int rowIndex, string what, Exception error)
    {
        if (_log == null || !_log.HasWarnBudget) return;
        if (rowIndex >= 0 && rowIndex < ItemProbeWarned.Length)
        {
            if (ItemProbeWarned[rowIndex]) return;
            ItemProbeWarned[rowIndex] = true;
        }
        _log.Warn($"[hud] item probe failed ({what}): {error.GetType().Name}");
    }

    private static void DetachItem(TimerSlotRow row)
    {
        // A row that is already empty returns early, so repeated absences do not touch the row or
        // Items.
        if (row.Item == null && row.Kind == TimerKind.None && row.Tracker == null) return;
        row.DetachItem(); // drops item, kind, tracker and clock; the row keeps its label and anchor
        Items.Remove(row.Slot);
    }

    /// <summary>
    /// Leaves an unchanged binding alone: the same native pointer, the same kind and, where the
    /// kind needs one, an existing tracker.
    /// </summary>
    private static void BindItem(TimerSlotRow row, ItemEquippable item)
    {
        TimerKind kind;
        // A failing kind probe binds the item as TimerKind.None instead of skipping it.
        try { kind = GearSampler.KindOf(item); }
        catch (Exception error)
        {
            kind = TimerKind.None; // the timeless kind is the safe fallback; the row stays hidden
            if (_log.HasWarnBudget) _log.Warn($"[hud] slot {row.Slot} type probe failed: {error.GetType().Name}");
        }
        var needsTracker = TimerKindRules.HasTracker(kind); // keep no-op trackers off rows
        if (row.Item != null && row.Item.Pointer == item.Pointer && row.Kind == kind
            && (!needsTracker || row.Tracker != null))
            return;
        row.Item = item;
        row.ReloadLogKey = int.MinValue; // a recreated instance must log its first reserve band
        row.ReloadLogCount = 0;
        Items[row.Slot] = item;
        // A kind change replaces tracker and clock; only reload rows get a ReloadClock.
        if (row.Kind != kind || (needsTracker && row.Tracker == null))
        {
            row.Kind = kind;
            row.Tracker = needsTracker ? new TimerTracker(kind, Plugin.Policy) : null;
            row.Clock = kind == TimerKind.Reload ? new ReloadClock() : null;
        }
        else row.ResetTimer(); // same kind but a recreated identity: restart the timer
        if (_log.HasInfoBudget) _log.Info($"[hud] slot {row.Slot} bound; kind={kind}.");
    }

    /// <summary>
    /// Runs four passes so every row is prepared before any is painted, and every ready row has
    /// voted before any is placed: prepare, paint, measure column votes, place.
    /// </summary>
    private static void UpdateRows(float now)
    {
        // Cleared every frame; only a successful percent Show while painting sets it again.
        _percentPainted = false;
        var style = Plugin.Style;
        var policy = Plugin.Policy;
        // Label creation is admission-gated per frame; painting is deferred until every candidate has been
        // prepared.
        var frame = Time.frameCount;
        // The admission state lives across calls within one frame and is reset only when the frame
        // count changes.
        if (RowAdmission.IsNewFrame(_admissionFrame, frame))
        {
            _admissionFrame = frame;
            _admission = default;
        }
        var createdLabels = 0;
        for (var i = 0; i < Rows.Count; i++)
        {
            var row = Rows[i];
            // Cleared first so a row that throws in PrepareRow is skipped by the later passes.
            RowReady[i] = false;
            try
            {
                var hadLabel = row.HasLabel;
                if (!PrepareRow(row, now, style, ref _admission))
                {
                    // A row may hold through a brief anchor loss; the scanner recharge keeps advancing.
                    if (!row.HoldThroughAnchorLoss(now)) row.Hide();
                    // Called for every unprepared row; AdvanceScannerWithoutAnchor returns at once
                    // unless the row is a scanner row.
                    AdvanceScannerWithoutAnchor(row, now, policy);
                    continue;
                }
                row.NoteAnchorPresent();
                // Counts only labels created during this frame, for the capped creation log.
                if (!hadLabel && row.HasLabel) createdLabels++;
                RowReady[i] = true;
                row.SyncLayout(style);
            }
            catch (Exception error) { DropRow(row, error); }
        }
        if (createdLabels > 0) ReportCreatedLabels(createdLabels, frame);

        for (var i = 0; i < Rows.Count; i++)
        {
            if (!RowReady[i]) continue;
            var row = Rows[i];
            // A row whose kind is disabled or unbound paints nothing and is hidden. It keeps its
            // ready mark, so the later passes still visit it.
            try { if (!PaintRow(row, now, style, policy)) row.Hide(); }
            catch (Exception error) { DropRow(row, error); }
        }

        // Each ready row votes for a shared column so the timer texts keep the same left edge.
        var edgeCount = 0;
        for (var i = 0; i < Rows.Count; i++)
        {
            // Votes beyond the array size are ignored.
            if (!RowReady[i] || edgeCount >= ColumnEdges.Length) continue;
            var row = Rows[i];
            try
            {
                if (!row.TryMeasureColumnVote(
                        style,
                        out var edge,
                        out var width,
                        out var gap)) continue;
                ColumnEdges[edgeCount] = edge;
                ColumnWidths[edgeCount] = width;
                ColumnGaps[edgeCount] = gap;
                edgeCount++;
            }
            catch (Exception error) { DropRow(row, error); }
        }
        // NaN when no column can be derived; PlaceOnColumn receives it as the target left edge.
        var columnLeft = TimerLayout.TryColumnLeftEdge(
            ColumnEdges,
            ColumnWidths,
            ColumnGaps,
            edgeCount,
            out var targetColumnLeft)
            ? targetColumnLeft
            : float.NaN;
        for (var i = 0; i < Rows.Count; i++)
        {
            if (!RowReady[i]) continue;
            var row = Rows[i];
            try { row.PlaceOnColumn(style, columnLeft); }
            catch (Exception error) { DropRow(row, error); }
        }
        // The percent label cannot outlive the sentry row or the deployed turret.
        if (!_percentPainted) HidePercentIfShown();
    }

    // Native teardown and screen transitions can null children under an old label.
    // Never let that escape. Drop the row, keep the other rows alive, and let the next tick rebuild it.
    private static void DropRow(TimerSlotRow row, Exception error)
    {
        // Invalidation plus the dirty flag let the next tick bind this row again from scratch.
        row.Invalidate();
        Items.Remove(row.Slot);
        _slotsDirty = true;
        if (_log.HasWarnBudget) _log.Warn($"[hud] slot {row.Slot} read failed: {error.GetType().Name}");
    }

    private static bool PrepareRow(
        TimerSlotRow row,
        float now,
        TimerStyle style,
        ref RowAdmission admission)
    {
        // Rows without a live UI item or a visible name label are skipped; creation stays admission-gated.
        var item = row.UiItem;
        if (item == null || !TimerSlotRow.IsAlive(item.gameObject)) return false;
        var nameText = ResolveName(item);
        if (nameText == null) return false;
        // EnsureLabel may decline under the frame's admission, which counts as not prepared for
        // this frame.
        return row.EnsureLabel(nameText, style, now, ref admission);
    }

    private static int _createdLabelLogs;
    /// <summary>
    /// Caps the label-creation log at eight lines per initialisation.
    /// </summary>
    private const int CreatedLabelLogCap = 8;
    /// <summary>
    /// Number of bands a reload ratio is split into, and also the per-row cap on band-change logs.
    /// </summary>
    private const int ReloadLeftLogBands = 10;

    private static void ReportCreatedLabels(int created, int frame)
    {
        if (_log == null || _createdLabelLogs >= CreatedLabelLogCap || !_log.HasInfoBudget) return;
        _createdLabelLogs++;
        _log.Info($"[hud] labels created={created} frame={frame} budget=1/frame.");
    }

    // Scanner recharge is a timed state; advance it even while the HUD anchor or inventory title is absent.
    private static void AdvanceScannerWithoutAnchor(TimerSlotRow row, float now, TimerPolicy policy)
    {
        // Only scanner rows with a tracker advance here; rows of other kinds stay frozen while
        // unanchored.
        if (row.Kind != TimerKind.ScannerRecharge || row.Tracker == null) return;
        if (!Plugin.KindEnabled(TimerKind.ScannerRecharge))
        {
            row.ScannerLogActive = false;
            row.Tracker.Reset();
            return;
        }
        if (row.Item == null || !TimerSlotRow.IsAlive(row.Item)) return;
        if (policy != null) row.Tracker.Policy = policy;
        var sample = GearSampler.Sample(TimerKind.ScannerRecharge, row.Item, row.Clock, now, _player);
        ReportScannerClock(row, sample);
        // A completion shows up as a rise in the tracker's completion count across Observe. That
        // rise fires the ready cue even while the row is hidden.
        var priorCompletions = row.Tracker.Completions;
        row.Tracker.Observe(sample);
        if (row.Tracker.Completions > priorCompletions) PlayReadySound(row, now);
    }

    /// <summary>
    /// Returns false when the row should be hidden. Glue-gun rows are shown straight from the
    /// sample with no tracker, so they never play a ready cue. All other kinds go through the
    /// tracker, the per-kind display rules and the optional reserve ratio.
    /// </summary>
    private static bool PaintRow(TimerSlotRow row, float now, TimerStyle style, TimerPolicy policy)
    {
        if (row.Kind == TimerKind.None || !Plugin.KindEnabled(row.Kind))
        {
            // Disabling a trackable row kind abandons its edge detector so re-enabling starts from live state.
            if (row.Kind == TimerKind.ScannerRecharge)
            {
                row.ScannerLogActive = false;
                row.Tracker?.Reset();
            }
            return false;
        }
        if (row.Kind == TimerKind.SentryAmmo)
        {
            if (row.Item == null) return false;
            var sentrySample = GearSampler.Sample(row.Kind, row.Item, row.Clock, now, _player);
            var model = sentrySample.SentryDeployed
                ? SentryAmmoPolicy.BuildDeployed(
                    sentrySample.PackAmmoKnown,
                    sentrySample.PackAmmo,
                    sentrySample.PackAmmoCapKnown,
                    sentrySample.PackAmmoCap,
                    sentrySample.DeployedAmmoKnown,
                    sentrySample.DeployedAmmo,
                    sentrySample.DeployedCap)
                : SentryAmmoPolicy.BuildCarried(
                    sentrySample.PackAmmoKnown,
                    sentrySample.PackAmmo,
                    sentrySample.PackAmmoCapKnown,
                    sentrySample.PackAmmoCap);
            row.Apply(TimerDisplayPolicy.ForSentryAmmo(model), style, now);
            UpdateSentryPercent(row, model, style);
            ReportRowDiagnostics(row, now);
            return true;
        }
        if (row.Kind == TimerKind.GlueGunCharge)
        {
            if (row.Item == null) return false;
            // Passes no player, unlike the tracked kinds.
            var glueSample = GearSampler.Sample(row.Kind, row.Item, row.Clock, now, null);
            var glueView = TimerDisplayPolicy.ForGlueGun(
                policy,
                glueSample.Active,
                glueSample.ShotsKnown,
                glueSample.Shots,
                glueSample.ChargeElapsedKnown,
                glueSample.ChargeElapsed);
            row.Apply(glueView, style, now);
            ReportRowDiagnostics(row, now);
            return true;
        }
        if (row.Item == null || row.Tracker == null) return false;
        // The timer is informational; config changes apply without resetting a running round.
        if (policy != null) row.Tracker.Policy = policy;
        var sample = GearSampler.Sample(row.Kind, row.Item, row.Clock, now, _player);
        if (row.Kind == TimerKind.ScannerRecharge) ReportScannerClock(row, sample);
        // A melee that left its charge state counts as cancelled.
        if (row.Kind == TimerKind.MeleeCharge && !sample.InChargeState) sample.Cancelled = true;
        var priorCompletions = row.Tracker.Completions;
        // The suppressed count is compared before and after Observe to learn whether this frame's
        // completion was suppressed.
        var priorSuppressed = row.Tracker.SuppressedCompletions;
        var view = row.Tracker.Observe(sample);
        var sessionSuppressed = row.Tracker.SuppressedCompletions > priorSuppressed;
        if (row.Tracker.Completions > priorCompletions) PlayReadySound(row, now);
        view = ForKind(row, view, sample, sessionSuppressed, policy);
        float? leftRatio = null;
        // The reserve ratio is computed only for reload tones on the standard and special rows;
        // otherwise leftRatio stays null.
        if ((view.Tone == TimerRowTone.ReloadAvailable || view.Tone == TimerRowTone.ReloadEmpty)
            && (row.Slot == Player.InventorySlot.GearStandard || row.Slot == Player.InventorySlot.GearSpecial))
        {
            leftRatio = TimerColor.ReserveRatio(sample.Clip, sample.MaxClip);
            ReportReloadLeft(row, sample, leftRatio);
        }
        row.Apply(view, style, now, leftRatio);
        ReportRowDiagnostics(row, now);
        return true;
    }

    // Logs a pending invalid-mesh note first, then the row's visible sample with its geometry.
    private static void ReportRowDiagnostics(TimerSlotRow row, float now)
    {
        var invalid = row.TakeInvalidMeshNote();
        if (invalid != null && _log.HasInfoBudget) _log.Info($"{invalid}.");
        var sample = row.TakeVisibleSample(now);
        if (sample != null && _log.HasInfoBudget)
            _log.Info($"{sample}; {SafeGeometry(row)}.");
    }

    /// <summary>
    /// Logs a reload line only when the row's band or blink state changes. Ratio 0.35 gives band
    /// (int)(3.5+0.0001)=3 and key 100+4*2=108. Ratio 0 gives band 0 with blink, key 103. No ratio
    /// gives band -1 and key 100. The small epsilon keeps a ratio a hair below a band edge from
    /// dropping a band.
    /// </summary>
    private static void ReportReloadLeft(TimerSlotRow row, TimerSample sample, float? leftRatio)
    {
        if (_log == null || !_log.HasInfoBudget) return;
        var blink = leftRatio.HasValue && leftRatio.Value == 0f;
        var band = leftRatio.HasValue ? (int)(leftRatio.Value * ReloadLeftLogBands + 0.0001f) : -1;
        // The clamps keep the band inside -1..10 even for ratios outside 0..1.
        if (band < -1) band = -1;
        if (band > ReloadLeftLogBands) band = ReloadLeftLogBands;
        var logKey = 100 + (band + 1) * 2 + (blink ? 1 : 0);
        if (logKey == row.ReloadLogKey) return;
        // Past the cap, only the empty and unknown bands still log.
        if (band > 0 && row.ReloadLogCount >= ReloadLeftLogBands) return;
        row.ReloadLogKey = logKey;
        // The count stops at the cap, which then blocks every positive band.
        if (row.ReloadLogCount < ReloadLeftLogBands) row.ReloadLogCount++;
        var pool = sample.ReserveKnown ? sample.Reserve.ToString() : "unknown";
        _log.Info(() => $"[reload] slot {row.Slot} left={sample.Clip}/{sample.MaxClip} blink={blink} pool={pool}.");
    }

    /// <summary>
    /// Applies the per-kind display rules to the tracker's view; kinds without rules pass the view
    /// through unchanged.
    /// </summary>
    private static TimerRowView ForKind(TimerSlotRow row, TimerRowView view, TimerSample sample, bool sessionSuppressed, TimerPolicy policy)
    {
        var readyText = policy?.ReadyText;
        var overrunHidden = row.Tracker != null && row.Tracker.OverrunHidden;
        return row.Kind switch
        {
            TimerKind.Reload => TimerDisplayPolicy.ForWeapon(
                view,
                sample.Active,
                sample.ClipKnown,
                sample.Clip,
                sample.MaxClip,
                sample.Cancelled,
                overrunHidden,
                sessionSuppressed,
                readyText),
            TimerKind.ScannerRecharge => TimerDisplayPolicy.ForScanner(view, !row.Tracker.ScannerComplete, sample.Cancelled, overrunHidden, sessionSuppressed, readyText),
            TimerKind.MeleeCharge => TimerDisplayPolicy.ForMelee(view, sample.InChargeState, sample.Done, sample.MeleeReleaseWarning, sample.Cancelled, readyText),
            _ => view
        };
    }

    /// <summary>
    /// Logs the scanner durations once per active run. The flag rises on the first active sample
    /// and falls on any inactive or cancelled one. A base of 10 with effective 7.5 logs
    /// modifier=0.75. A non-positive, NaN or infinite duration prints "unknown".
    /// </summary>
    private static void ReportScannerClock(TimerSlotRow row, TimerSample sample)
    {
        if (!sample.Active || sample.Cancelled)
        {
            // Re-report after cancellation or a new native clock even when the matching duration is unchanged.
            row.ScannerLogActive = false;
            return;
        }
        if (row.ScannerLogActive) return;
        row.ScannerLogActive = true;
        // The flag is raised before the budget check, so a run seen while the budget is spent is
        // never logged later.
        if (_log == null || !_log.HasInfoBudget) return;
        var baseKnown = sample.ScannerBaseDuration > 0f && !float.IsNaN(sample.ScannerBaseDuration) && !float.IsInfinity(sample.ScannerBaseDuration);
        var effectiveKnown = sample.ScannerModifierKnown && sample.ScannerEffectiveDuration > 0f && !float.IsNaN(sample.ScannerEffectiveDuration) && !float.IsInfinity(sample.ScannerEffectiveDuration);
        var baseText = baseKnown ? sample.ScannerBaseDuration.ToString("0.###") : "unknown";
        var modifierText = baseKnown && effectiveKnown ? (sample.ScannerEffectiveDuration / sample.ScannerBaseDuration).ToString("0.###") : "unknown";
        var effectiveText = effectiveKnown ? sample.ScannerEffectiveDuration.ToString("0.###") : "unknown";
        var remaining = sample.RemainingKnown ? sample.Remaining.ToString("0.###") : "--";
        _log.Info($"[hud] scanner clock base={baseText} modifier={modifierText} effective={effectiveText} remaining={remaining}.");
    }

    /// <summary>
    /// Picks the cue source. A silenced cue returns without any sound, while a failed custom source
    /// falls back to Plugin.ReadySoundId.
    /// </summary>
    private static void PlayReadySound(TimerSlotRow row, float now)
    {
        if (Plugin.PlayReadySound == null || !Plugin.PlayReadySound.Value)
        {
            if (_log.HasInfoBudget) _log.Info($"[hud] slot {row.Slot} completed; ready cue disabled.");
            return;
        }
        // Without a cue name, or with custom sounds switched off, the game's native ready event plays.
        var cueName = TimerKindRules.CueName(row.Kind);
        // Custom sounds count as on while that setting is missing.
        var cue = (Plugin.CustomReadySounds == null || Plugin.CustomReadySounds.Value) && cueName != null
            ? Plugin.ReadySounds.For(cueName)
            : Audio.ReadyCueEntry.Native();
        var posted = false;
        switch (cue.Source)
        {
            case Audio.ReadyCueSource.None:
                if (_log.HasInfoBudget) _log.Info($"[hud] slot {row.Slot} completed; cue '{cueName ?? "default"}' is silenced by the cue map.");
                return;
            case Audio.ReadyCueSource.PlayerVoice:
                posted = PostCharacterVoice(cue, row);
                if (!posted && Audio.ReadySoundPlayer.ShouldWarn("voice:" + cue.EventName))
                    WarnOnce($"[sound] character voice '{cue.EventName}' is unavailable; using the native ready event.");
                break;
            case Audio.ReadyCueSource.WwiseEvent:
                posted = PostEvent(Plugin.ResolveNamedEvent(cue.EventName), row);
                if (!posted && Audio.ReadySoundPlayer.ShouldWarn("wwise:" + cue.EventName))
                    WarnOnce($"[sound] Wwise event '{cue.EventName}' is unavailable; using the native ready event.");
                break;
            case Audio.ReadyCueSource.WavFile:
                posted = PlayLocalWav(cue, row);
                if (!posted && Audio.ReadySoundPlayer.ShouldWarn("wav:" + cue.WavFile))
                    WarnOnce($"[sound] {cue.WavFile} is unusable; using the native ready event.");
                break;
        }
        // Also reached for a source with no case above, which therefore posts the native ready
        // event.
        if (!posted) posted = PostEvent(Plugin.ReadySoundId, row);
        if (_log.HasInfoBudget)
            _log.Info($"[hud] slot {row.Slot} completed; ready cue {(posted ? "posted" : "unavailable")} ({cue.Source}) at {now:0.00}.");
    }

    private static void WarnOnce(string message)
    {
        if (_log != null && _log.HasWarnBudget) _log.Warn(message);
    }

    private static bool PostCharacterVoice(Audio.ReadyCueEntry entry, TimerSlotRow row)
    {
        // The cue names a voice event; resolve it to its id first.
        var voiceId = Plugin.ResolveNamedEvent(entry.EventName);
        // An id of zero means the event name did not resolve.
        if (voiceId == 0u) return false;
        var local = Audio.ReadyCueAudiencePolicy.PostsVoiceLocally(Plugin.Audience, entry.Source);
        // A local audience speaks on the local player's voice only; otherwise the line is handed to the
        // game's voice system for everyone.
        if (local
                ? Audio.CharacterVoice.TrySpeakLocally(_player, voiceId, out var why)
                : Audio.CharacterVoice.TrySpeakToEveryone(_player, voiceId, out why))
        {
            if (_log.HasInfoBudget)
                _log.Info($"[sound] slot {row.Slot} voice cue '{entry.EventName}' {(local ? "said on the local voice." : "handed to the game voice system.")}");
            return true;
        }
        if (_log.HasWarnBudget)
            _log.Warn($"[sound] slot {row.Slot} voice cue '{entry.EventName}' unavailable ({why}); using the native ready event.");
        return false;
    }

    private static bool PlayLocalWav(Audio.ReadyCueEntry entry, TimerSlotRow row)
    {
        if (!Audio.ReadySoundPlayer.TryPlay(entry.WavFile, entry.Volume, out var why))
        {
            // Same sound throttle as its sibling warnings.
            if (Audio.ReadySoundPlayer.ShouldWarn("wav-reason:" + entry.WavFile))
                WarnOnce($"[sound] {entry.WavFile}: {why}");
            return false;
        }
        if (_log.HasInfoBudget) _log.Info($"[sound] slot {row.Slot} played local cue {entry.WavFile}.");
        return true;
    }

    /// <summary>
    /// Returns true once any post succeeds. A throwing player post falls through to the global
    /// post.
    /// </summary>
    private static bool PostEvent(uint eventId, TimerSlotRow row)
    {
        if (!NativeRules.ShouldPostReadyCue(true, eventId)) return false;
        var posted = false;
        try
        {
            var player = _player;
            // Prefer the player's own sound player; fall back to the global post below.
            var sound = player == null ? null : player.Sound;
            if (sound != null)
            {
                sound.Post(eventId, true);
                posted = true;
            }
        }
        catch (Exception error) { if (_log.HasWarnBudget) _log.Warn($"[sound] player 2D post failed: {error.GetType().Name}"); }
        if (posted) return true;
        try
        {
            if (CellSound.Current != null)
            {
                CellSound.Post(eventId);
                return true;
            }
        }
        catch (Exception error) { if (_log.HasWarnBudget) _log.Warn($"[sound] global post failed: {error.GetType().Name}"); }
        return false;
    }

    // ---- helpers ------------------------------------------------------------------------

    private static string SafeName(UnityEngine.Object native)
    {
        // Returns "-" for a null object and "?" when reading the name throws.
        try { return native == null ? "-" : native.name; } catch { return "?"; }
    }

    private static string SafeGeometry(TimerSlotRow row)
    {
        // Never throws; a failure becomes a placeholder naming the exception type.
        try { return row.DescribeGeometry(); } catch (Exception error) { return "geometry=?(" + error.GetType().Name + ")"; }
    }

    // Prefers the name label that matches the item's state; activeInHierarchy picks the visible one.
    private static TextMeshPro ResolveName(PUI_InventoryItem item)
    {
        // In Selected state the selected label wins and the slim label is the fallback. Slim state
        // reverses this, and unknown states behave like Selected. Any exception yields null, so
        // PrepareRow skips the row.
        try
        {
            var selectedName = item.m_selected_archetypeName;
            var slimName = item.m_slim_archetypeName;
            var selectedVisible = TimerSlotRow.IsAlive(selectedName) && selectedName.gameObject.activeInHierarchy;
            var slimVisible = TimerSlotRow.IsAlive(slimName) && slimName.gameObject.activeInHierarchy;
            return item.CurrentState switch
            {
                ePUI_InventortyItemState.Selected => selectedVisible ? selectedName : slimVisible ? slimName : null,
                ePUI_InventortyItemState.Slim => slimVisible ? slimName : selectedVisible ? selectedName : null,
                // Empty native rows intentionally retain stale text fields. Do not title or show them from
                // the name field, even if that stale graph is temporarily active.
                ePUI_InventortyItemState.Empty => null,
                _ => selectedVisible ? selectedName : slimVisible ? slimName : null
            };
        }
        catch { return null; }
    }

    private static TimerSlotRow FindRow(Player.InventorySlot slot)
    {
        // Returns the first row for the slot, or null.
        for (var i = 0; i < Rows.Count; i++) if (Rows[i].Slot == slot) return Rows[i];
        return null;
    }

    // Removes the row for the slot and destroys its label.
    private static void RemoveRow(Player.InventorySlot slot)
    {
        // Walks backwards so RemoveAt does not skip the next element; every row for the slot is
        // removed.
        for (var i = Rows.Count - 1; i >= 0; i--)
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
        for (var i = 0; i < Rows.Count; i++)
            try { Rows[i].Hide(); } catch (Exception error) { if (_log != null && _log.HasWarnBudget) _log.Warn($"[hud] hide failed: {error.GetType().Name}"); }
    }

    private static void ResetScannerTrackers()
    {
        for (var i = 0; i < Rows.Count; i++)
        {
            var row = Rows[i];
            if (row.Kind != TimerKind.ScannerRecharge || row.Tracker == null) continue;
            row.Tracker.Reset();
            row.ScannerLogActive = false;
        }
    }

    private static void AdvanceScannerRowsWithoutAnchor(float now, TimerPolicy policy)
    {
        for (var i = 0; i < Rows.Count; i++)
        {
            var row = Rows[i];
            try { AdvanceScannerWithoutAnchor(row, now, policy); }
            catch (Exception error) { DropRow(row, error); }
        }
    }

    // Invalidates every owned row and forgets the bound items.
    // `reason` documents why in the lifecycle log line.
    private static void ResetRows(string reason)
    {
        _slotsDirty = true; // force a native probe before the next update re-enters the row
        HidePercentIfShown();
        // With nothing to invalidate, only the dirty flag changes.
        if (Rows.Count == 0 && Items.Count == 0) return;
        var rows = Rows.Count;
        for (var i = 0; i < rows; i++)
            try { Rows[i].Invalidate(); } catch (Exception error) { if (_log != null && _log.HasWarnBudget) _log.Warn($"[hud] reset failed: {error.GetType().Name}"); }
        Items.Clear();
        // Native open/close/refresh can evaluate this hot path many times; keep first action plus sparse occurrences.
        if (!ResetLogGate.ShouldLog(rows, reason)) return;
        if (_log != null && _log.HasInfoBudget) _log.Info($"[hud] rows reset ({reason}), rows={rows}.");
    }

    // Plugin/Il2Cpp shutdown only. Row UnityObjects can already be gone; do not use this as normal reset.
    internal static void DestroyRows()
    {
        // Unlike ResetRows, this destroys the labels and empties the row list, so rows have to be
        // created anew.
        for (var i = 0; i < Rows.Count; i++)
            try { Rows[i].DestroyLabel(); } catch (Exception error) { if (_log != null && _log.HasWarnBudget) _log.Warn($"[hud] destroy failed: {error.GetType().Name}"); }
        DestroyPercentLabel();
        Rows.Clear();
        Items.Clear();
        _slotsDirty = true;
        ResetLogGate.Reset();
    }

    // Number of rows that currently own a label.
    internal static int LiveLabelCount
    {
        get
        {
            // Counts rows whose label exists, whether it is shown or hidden.
            var live = 0;
            for (var i = 0; i < Rows.Count; i++) if (Rows[i].HasLabel) live++;
            return live;
        }
    }
}
