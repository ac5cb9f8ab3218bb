/*
 * Shows a deployed sentry's ammunition in the native ammo text fields of the GearClass row for up
 * to four map inventories. `Tick` runs every frame: it rewrites the remembered text at once, then
 * re-resolves each inventory at most every 0.2 seconds through `UpdateInventory`.
 * `UpdateInventory` finds the row and the sentry, validates and formats the ammo, writes both
 * fields and remembers them. Each slot keeps its identity pointers, writers and report memory in a
 * `MapInventoryState`, and a change of page, inventory, owner or row clears the older state. Every
 * failure hides the output and logs a reason code only when that slot's reported status changes.
 */
using SelroTra.EquipmentTimers.Timers;
using SNetwork;
using UnityEngine;
using Player;
using TMPro;
using System;
using System.Globalization;
using CellMenu;
using GameData;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace SelroTra.EquipmentTimers.Ui;

/// <summary>Same-frame native ammo-row count for map Sentry GearClass rows.</summary>
internal static class MapSentryAmmoOverlay
{
    /// <summary>
    /// Per-slot memory for one map inventory. The three pointers identify which page objects the
    /// cached handles belong to, so a new object at the same index starts from a clean state.
    /// </summary>
    private sealed class MapInventoryState
    {
        /// <summary>
        /// These are compared in `Tick`; any difference from the live inventory or owner pointer
        /// resets the whole slot before it is updated.
        /// </summary>
        internal long InventoryPointer;
        internal long OwnerPointer;
        internal long RowPointer;
        /// <summary>
        /// Dedupes diagnostics: `ReportStatus` and `ReportDrawn` log only when `TryReport` accepts
        /// the status and reason pair, and resetting it lets the next status log again.
        /// </summary>
        internal readonly MapSentryReportMemory Report = new();
        /// <summary>
        /// There is one writer per native field (selected and slim), because a row can show either
        /// layout and each writer keeps its own seeded style and anchor.
        /// </summary>
        internal readonly NativeAmmoFieldWriter SelectedAmmoWriter = new();
        internal readonly NativeAmmoFieldWriter SlimAmmoWriter = new();

        /// <summary>
        /// These are only hidden or destroyed here and never created; the writers now carry the
        /// visible output.
        /// </summary>
        internal SentryAmmoPercentLabel CountLabel;
        internal SentryAmmoPercentLabel PercentLabel;
        private TextMeshPro _selectedField;
        internal TextMeshPro SelectedField => _selectedField;
        private TextMeshPro _slimField;
        internal TextMeshPro SlimField => _slimField;
        private string _text;
        /// <summary>
        /// Captures the fields and text of the last successful draw. `Reassert` replays them every
        /// frame until `DropCache` clears them.
        /// </summary>
        internal void Remember(TextMeshPro selected, TextMeshPro slim, string text)
            => (_selectedField, _slimField, _text) = (selected, slim, text);

        /// <summary>
        /// A null text means nothing was drawn since the last drop, so nothing is written.
        /// Otherwise both fields get the same text even if only one of them rendered on the draw.
        /// </summary>
        internal void Reassert()
        {
            string text = _text;
            if (text is null) return;
            SelectedAmmoWriter.Write(_selectedField, text);
            SlimAmmoWriter.Write(_slimField, text);
        }

        /// <summary>
        /// Keeps the row identity and the report memory, so a passing failure on the same row hides
        /// the output without forcing a full re-resolve.
        /// </summary>
        internal void HideLabels()
        {
            DropCache();
            CountLabel?.Hide();
            PercentLabel?.Hide();
        }

        /// <summary>
        /// Forgets the row as well, so the next `UpdateInventory` treats any GearClass row as new;
        /// the inventory and owner pointers survive.
        /// </summary>
        internal void ResetRow()
        {
            DropCache();
            CountLabel?.Destroy();
            PercentLabel?.Destroy();
            CountLabel = null;
            PercentLabel = null;
            RowPointer = 0;
        }

        /// <summary>
        /// Full slot wipe, which also clears the report memory, so the next status for this index
        /// is logged even if it repeats an earlier one.
        /// </summary>
        internal void Reset()
        {
            ResetRow();
            InventoryPointer = 0;
            OwnerPointer = 0;
            Report.Reset();
        }

        // Dead-row memory: the cached TMPro handles are only meaningful while
        // their row is alive, and a later-frame write onto a destroyed row
        // swallows the native IL2CPP SEH fault under BepInEx. Drop every
        // handle with the owning row so no stale path can ever touch them.
        private void DropCache()
        {
            _text = null;
            _selectedField = null;
            _slimField = null;
            // Releasing the writers is part of dropping the handles, so neither writer keeps a
            // reference to a field of a dead row.
            SelectedAmmoWriter.Release();
            SlimAmmoWriter.Release();
        }
    }

    /// <summary>
    /// This always holds exactly `MaxMapInventories` entries. `Tick` indexes it from 0 to 3
    /// regardless of how long the page's inventory array is.
    /// </summary>
    private static readonly MapInventoryState[] States =
    {
        new(),
        new(),
        new(),
        new(),
    };

    /// <summary>
    /// This must stay equal to the length of `States`, or `Tick` and `ReportAllUnavailable` would
    /// index past the array.
    /// </summary>
    private const int MaxMapInventories = 4;
    /// <summary>
    /// With `now` = 10.0 the next full pass runs at 10.2. Frames in between only reassert the
    /// cached text.
    /// </summary>
    private const float PollSeconds = 0.2f;
    private static float _nextPoll;
    /// <summary>
    /// Identity of the page the cached states were built for. Zero means no page is being tracked.
    /// </summary>
    private static long _pagePointer;
    /// <summary>
    /// The last reason logged by `ReportNoPage`. It suppresses repeats while the page stays absent,
    /// and clears once a live page completes a poll.
    /// </summary>
    private static string _noPageReason;

    /// <summary>
    /// Runs once per frame with the game time. Disabled settings reset everything. A missing or
    /// hidden page drops the caches. A live page gets a reassert every frame and a full scan every
    /// `PollSeconds`.
    /// </summary>
    internal static void Tick(float now)
    {
        try
        {
            // `Enabled` is checked for null before `.Value`, because the config entry may not
            // exist yet. `Reset` also clears `_noPageReason`, so turning the plugin back on logs
            // afresh.
            if (!Plugin.Ready || Plugin.Enabled is null || !Plugin.Enabled.Value
                || !Plugin.KindEnabled(TimerKind.SentryAmmo))
            {
                Reset();
                return;
            }

            CM_PageMap page = CM_PageMap.Current;
            // The page must be alive, enabled and active in the hierarchy. A page object that
            // still exists but is hidden counts as no page.
            if (!TimerSlotRow.IsAlive(page) || !page.enabled || !page.gameObject.activeInHierarchy)
            {
                // Clearing only when a page was tracked keeps a long stretch with no page from
                // resetting the states every frame.
                if (_pagePointer != 0)
                {
                    // Cached rows, handles and labels may belong to a page
                    // teardown that sends no explicit page/inventory signal.
                    ClearForNoPage();
                }

                ReportNoPage("no-page");
                return;
            }

            // DuplicatedTextMesh text/style persists across frames. Restore the
            // current frame's authority before any early return can leave a
            // previous frame's rendered value visible.
            Reassert();
            // The reassert above runs before this throttle, so frames that skip the scan still
            // hold the current text.
            if (now < _nextPoll) return;
            _nextPoll = now + PollSeconds;
            // A live page was reached, so a later disappearance logs its no-page reason again.
            _noPageReason = null;

            long pagePointer = page.Pointer.ToInt64();
            // A different page object means every cached row handle belongs to the old page. All
            // slots reset before any of them is read.
            if (_pagePointer != pagePointer)
            {
                ResetStates();
                _pagePointer = pagePointer;
            }

            Il2CppReferenceArray<PUI_Inventory> inventories;
            // Reading the IL2CPP field can throw during teardown. That case and a null array are
            // reported the same way for all four slots.
            try { inventories = page.m_inventory; }
            catch { ReportAllUnavailable("inventory-array-unavailable"); return; }
            if (inventories is null)
            {
                ReportAllUnavailable("inventory-array-unavailable");
                return;
            }

            // For a 3-element array `count` is 3, so index 3 is still visited and reported as
            // `inventory-missing`, which clears its stale state.
            int count = Math.Min(MaxMapInventories, inventories.Length);
            for (int index = 0; index < MaxMapInventories; index++)
            {
                MapInventoryState state = States[index];
                if (index >= count)
                {
                    ReportUnavailable(state, index, null, "inventory-missing");
                    continue;
                }

                PUI_Inventory inventory = null;
                // A failed element read leaves `inventory` null, and `IsAlive` then routes it to
                // the unavailable branch.
                try { inventory = inventories[index]; }
                catch { }
                if (!TimerSlotRow.IsAlive(inventory))
                {
                    ReportUnavailable(state, index, null, "inventory-unavailable");
                    continue;
                }

                SNet_Player owner = null;
                try { owner = inventory.m_owner; }
                catch { }
                // A managed wrapper with a zero native pointer is treated the same as a missing
                // owner.
                if (owner == null || owner.Pointer == IntPtr.Zero)
                {
                    ReportUnavailable(state, index, owner, "owner-unavailable");
                    continue;
                }

                long inventoryPointer = inventory.Pointer.ToInt64();
                long ownerPointer = owner.Pointer.ToInt64();
                // If either the inventory or the owner object changed, the slot resets. Its row
                // and report memory then cannot carry over to another player.
                if (state.InventoryPointer != inventoryPointer || state.OwnerPointer != ownerPointer)
                {
                    state.Reset();
                    state.InventoryPointer = inventoryPointer;
                    state.OwnerPointer = ownerPointer;
                }

                // Reaching this point means the slot's pointers match this inventory and owner, so
                // `UpdateInventory` may reuse its cached row state.
                UpdateInventory(state, index, inventory, owner);
            }
        }
        catch
        {
            // Crossing a live page close or an unusual component lifetime can
            // throw after the native TMP object starts teardown.
            ClearForNoPage();
            // `ClearForNoPage` keeps `_noPageReason`, so a throw repeated every poll is logged
            // only once.
            ReportNoPage("map-page-read-threw");
        }
    }

    /// <summary>One-way page close signal from the global UI component.</summary>
    internal static void NotifyPageDisabled() => Reset();

    /// <summary>
    /// Unlike `ClearForNoPage`, this also forgets the last no-page reason, so the next absence is
    /// logged again.
    /// </summary>
    internal static void Reset()
    {
        _nextPoll = 0;
        _pagePointer = 0;
        _noPageReason = null;
        ResetStates();
    }

    private static void ResetStates()
    {
        for (int index = 0; index < States.Length; index++)
        {
            States[index].Reset();
        }
    }

    /// <summary>
    /// Replays every slot's remembered text. Slots whose cache was dropped return without writing.
    /// </summary>
    private static void Reassert()
    {
        for (int index = 0; index < States.Length; index++)
        {
            States[index].Reassert();
        }
    }

    /// <summary>Cached TMP rows are page-owned. Stop touching them as soon as
    /// no live <see cref="CM_PageMap"/> can prove they are still valid.</summary>
    private static void ClearForNoPage()
    {
        _nextPoll = 0;
        _pagePointer = 0;
        for (int index = 0; index < States.Length; index++)
        {
            States[index].Reset();
        }
    }

    private static void ReportNoPage(string reason)
    {
        // Ordinal comparison against the last reason. An identical reason on a later frame
        // produces no log line.
        if (string.Equals(_noPageReason, reason, System.StringComparison.Ordinal)) return;
        _noPageReason = reason;
        TimerController.LogMapSentryDiagnostic(() =>
            "[map-sentry] inventory=- owner=none status=NoPage reason=" + reason + ".");
    }

    /// <summary>
    /// Used when the inventory array itself cannot be read, so all four slots drop their rows and
    /// report the same reason.
    /// </summary>
    private static void ReportAllUnavailable(string reason)
    {
        for (int index = 0; index < MaxMapInventories; index++)
        {
            ReportUnavailable(States[index], index, null, reason);
        }
    }

    /// <summary>
    /// The inventory and owner pointers are zeroed as well, so the next valid inventory at this
    /// index always triggers a full `state.Reset` in `Tick`.
    /// </summary>
    private static void ReportUnavailable(MapInventoryState state, int index, SNet_Player owner, string reason)
    {
        state.ResetRow();
        state.InventoryPointer = 0;
        state.OwnerPointer = 0;
        ReportStatus(state, index, owner, MapSentryStatus.NoInventoryOrOwner, reason);
    }

    /// <summary>
    /// Runs one slot through a fixed chain: GearClass row, name anchor, deployed sentry, cap and
    /// cost, ammo read, view, text, native column, field writes. The first failing step hides the
    /// output, logs its status and returns, and only a full pass remembers the text.
    /// </summary>
    private static void UpdateInventory(MapInventoryState state, int index, PUI_Inventory inventory,
        SNet_Player owner)
    {
        PUI_InventoryItem gearClassRow;
        try
        {
            var slots = inventory.m_inventorySlots;
            // A missing dictionary or GearClass key gives the same status as a row that cannot be
            // read or is empty. All three use `NoSlotAnchor` with different reasons.
            if (slots == null || !slots.ContainsKey(InventorySlot.GearClass))
            {
                state.ResetRow();
                ReportStatus(state, index, owner, MapSentryStatus.NoSlotAnchor, "gearclass-row-missing");
                return;
            }
            gearClassRow = slots[InventorySlot.GearClass];
        }
        catch { state.ResetRow(); ReportStatus(state, index, owner, MapSentryStatus.NoSlotAnchor, "gearclass-row-read-threw"); return; }
        // An `Empty` row has nothing to annotate. Its row state is dropped rather than just
        // hidden.
        if (!TimerSlotRow.IsAlive(gearClassRow) || gearClassRow.CurrentState == ePUI_InventortyItemState.Empty)
        {
            state.ResetRow();
            ReportStatus(state, index, owner, MapSentryStatus.NoSlotAnchor, "gearclass-row-empty");
            return;
        }

        long rowPointer = gearClassRow.Pointer.ToInt64();
        // A new row object on the same inventory gets fresh report memory, so its first status is
        // always logged.
        if (state.RowPointer != rowPointer)
        {
            state.ResetRow();
            state.Report.Reset();
            state.RowPointer = rowPointer;
        }

        // The name field serves only as a visibility check and a position for the diagnostic line;
        // nothing is written into it.
        TextMeshPro nameAnchor = ResolveName(gearClassRow);
        if (!TimerSlotRow.IsUsable(nameAnchor))
        {
            state.HideLabels();
            ReportStatus(state, index, owner, MapSentryStatus.NoSlotAnchor, "name-anchor-unavailable");
            return;
        }

        // On failure only the gate is reported. `ReportGate` may decide that a gate produces no
        // log at all.
        DeployLookup deployed = ResolveDeployedSentry(owner);
        if (deployed.Sentry is null)
        {
            state.HideLabels();
            ReportGate(state, index, owner, deployed.Gate);
            return;
        }

        SentryGunInstance sentry = deployed.Sentry;
        float cap;
        float cost;
        try { cap = sentry.AmmoMaxCap; cost = sentry.CostOfBullet; }
        catch
        {
            state.HideLabels();
            ReportStatus(state, index, owner, MapSentryStatus.InvalidSentryMetadata, "cap-or-cost-read-threw");
            return;
        }
        // Called with a known zero ammo only to validate cap and cost; the computed rounds are
        // discarded.
        if (!SentryAmmoPolicy.TryInstanceRounds(true, 0f, cap, cost, out _, out _))
        {
            state.HideLabels();
            ReportStatus(state, index, owner, MapSentryStatus.InvalidSentryMetadata, "cap-or-cost-invalid");
            return;
        }

        float instanceAmmo = 0f;
        bool ammoAvailable;
        // A throwing `Ammo` getter is recorded as `ammoAvailable = false` and not propagated.
        // `ClassifyAmmoRead` then turns it into a failure reason.
        try { instanceAmmo = sentry.Ammo; ammoAvailable = true; }
        catch { instanceAmmo = 0f; ammoAvailable = false; }

        MapSentryAmmoRead read = MapSentryAmmoPolicy.ClassifyAmmoRead(ammoAvailable, instanceAmmo);
        if (read != MapSentryAmmoRead.Known)
        {
            state.HideLabels();
            ReportStatus(state, index, owner, MapSentryStatus.AmmoValueUnavailable,
                MapSentryAmmoPolicy.AmmoFailureReason(read));
            return;
        }

        // The first argument is always true here, because the branch above has already returned
        // for every read that is not `Known`.
        if (!MapSentryAmmoPolicy.TrySelectAmmo(
                ammoAvailable && read == MapSentryAmmoRead.Known,
                instanceAmmo, out float ammo, out MapSentryAmmoSource ammoSource))
        {
            state.HideLabels();
            ReportStatus(state, index, owner, MapSentryStatus.AmmoValueUnavailable, "ammo-value-invalid");
            return;
        }

        // Only the instance ammo is supplied (`true, ammo`); the two earlier count inputs are
        // marked unknown with zeros.
        SentryAmmoView view = SentryAmmoPolicy.BuildDeployed(
            false, 0, false, 0, true, ammo, cap, cost);
        // Both the count and the percent must be representable; the text formatter and the drawn
        // diagnostic use them.
        if (!view.InstanceCountKnown || !view.PercentKnown)
        {
            state.HideLabels();
            ReportStatus(state, index, owner, MapSentryStatus.InvalidSentryMetadata, "count-not-representable");
            return;
        }

        // This measurement feeds the diagnostic only. A failure leaves NaN, which `ReportDrawn`
        // prints as `unmeasured`, and drawing continues.
        if (!TryMeasureRectEdges(
                ResolveAmmoTotalForMeasurement(gearClassRow), out float columnLeft, out float columnRight))
        {
            columnLeft = float.NaN;
            columnRight = float.NaN;
        }
        // The formatted text goes into both native fields, and `Reassert` replays it every frame.
        if (!SentryAmmoHudTextPolicy.TryFormatNativeAmmoText(view, out string text))
        {
            state.HideLabels();
            ReportStatus(state, index, owner, MapSentryStatus.InvalidSentryMetadata, "percent-not-formattable");
            return;
        }
        // Measured on the weapon rows of the same inventory, so the sentry text lines up with the
        // existing ammo column and takes its style.
        if (!TryMeasureWeaponPercentColumn(
                inventory, out float anchorRight, out NativeAmmoFieldStyle nativeStyle))
        {
            state.HideLabels();
            ReportStatus(state, index, owner, MapSentryStatus.NativeColumnUnavailable, "native-ammo-rect-unavailable");
            return;
        }

        TextMeshPro selectedField;
        TextMeshPro slimField;
        try
        {
            selectedField = gearClassRow.m_selected_ammoTotal;
            slimField = gearClassRow.m_slim_ammoTotal;
        }
        catch
        {
            state.HideLabels();
            ReportStatus(state, index, owner, MapSentryStatus.LabelPlacementFailed, "native-ammo-field-unreadable");
            return;
        }

        // Style and anchor are seeded on both writers before either write, so each field gets the
        // same column alignment.
        state.SelectedAmmoWriter.SeedStyle(nativeStyle);
        state.SlimAmmoWriter.SeedStyle(nativeStyle);
        state.SelectedAmmoWriter.SetAnchor(anchorRight);
        state.SlimAmmoWriter.SetAnchor(anchorRight);
        bool wroteSelected = state.SelectedAmmoWriter.Write(selectedField, text);
        bool wroteSlim = state.SlimAmmoWriter.Write(slimField, text);
        // One successful write is enough to continue. `Reassert` later writes to both fields
        // again.
        if (!wroteSelected && !wroteSlim)
        {
            state.HideLabels();
            ReportStatus(state, index, owner, MapSentryStatus.LabelPlacementFailed, "native-ammo-write-failed");
            return;
        }

        // A write can succeed without anything showing. At least one field has to render, or the
        // draw counts as failed.
        bool nativeShowed = state.SelectedAmmoWriter.LastWriteShowed
            || state.SlimAmmoWriter.LastWriteShowed;
        if (!nativeShowed)
        {
            state.HideLabels();
            ReportStatus(state, index, owner, MapSentryStatus.NativeColumnUnavailable,
                "native-ammo-not-rendering");
            return;
        }

        // The text is remembered only after a confirmed render, so `Reassert` never replays text
        // that failed to show.
        state.Remember(selectedField, slimField, text);
        // The slim field measured after the write replaces the earlier column estimate in the
        // diagnostic, when it can be measured.
        if (TryMeasureRectEdges(state.SlimField, out float measuredSlimLeft, out float measuredSlimRight))
        {
            columnLeft = measuredSlimLeft;
            columnRight = measuredSlimRight;
        }

        // Count and percent labels an earlier build may have left on this row are hidden.
        state.CountLabel?.Hide();
        state.PercentLabel?.Hide();

        // NaN is kept when the transform read throws, and `Number` then prints it in the
        // diagnostic.
        float anchorX = float.NaN;
        float anchorY = float.NaN;
        try
        {
            Vector3 anchorPosition = nameAnchor.transform.position;
            anchorX = anchorPosition.x;
            anchorY = anchorPosition.y;
        }
        catch { }

        // Logged only when the slot's last reported status was not already `Drawn`.
        ReportDrawn(state, index, owner, ammoSource, view.InstanceCountText, view.PercentText,
            columnLeft, columnRight, nameAnchor, anchorX, anchorY);
    }

    /// <summary>Authority-rich backpack/item lookup that distinguishes the map
    /// Sentry Ammo diagnostic classes without changing the strict serial-number
    /// resolver used by other telemetry paths.</summary>
    private static DeployLookup ResolveDeployedSentry(SNet_Player owner)
    {
        // Every return sets `Gate`, and `Sentry` is non-null only when `Gate` is `Resolved`.
        var result = new DeployLookup { Gate = MapSentryDeployGate.Unknown };
        if (owner == null || owner.Pointer == IntPtr.Zero)
        {
            result.Gate = MapSentryDeployGate.NoOwner;
            return result;
        }

        PlayerBackpack backpack;
        try
        {
            // Both a false return and a null backpack count as `NoBackpack`; a throw is reported
            // separately.
            if (!PlayerBackpackManager.TryGetBackpack(owner, out backpack) || backpack == null)
            {
                result.Gate = MapSentryDeployGate.NoBackpack;
                return result;
            }
        }
        catch { result.Gate = MapSentryDeployGate.BackpackReadFailed; return result; }

        bool deployed;
        // Asks whether the GearClass slot is deployed before searching for an instance.
        try { deployed = backpack.IsDeployed(InventorySlot.GearClass); }
        catch { result.Gate = MapSentryDeployGate.DeployQueryFailed; return result; }
        if (!deployed)
        {
            result.Gate = MapSentryDeployGate.NotDeployed;
            return result;
        }

        SentryGunInstance sentry;
        try
        {
            // The returned instance is checked again below for its deployed flag and its item
            // slot.
            sentry = Game.GearSampler.FindDeployedSentryFor(backpack);
        }
        catch { result.Gate = MapSentryDeployGate.DeployedItemReadFailed; return result; }
        if (sentry == null)
        {
            result.Gate = MapSentryDeployGate.NoDeployedItem;
            return result;
        }

        // An instance can be found while its own flag is off. That case gets its own gate rather
        // than counting as resolved.
        try { if (!sentry.m_isDeployed) { result.Gate = MapSentryDeployGate.DeployedFlagOff; return result; } }
        catch { result.Gate = MapSentryDeployGate.DeployedFlagReadFailed; return result; }
        try
        {
            // A null block and a throwing read both report `MetadataUnavailable`. An item from
            // another slot reports `SlotMismatch`.
            ItemDataBlock block = sentry.ItemDataBlock;
            if (block == null) { result.Gate = MapSentryDeployGate.MetadataUnavailable; return result; }
            if (block.inventorySlot != InventorySlot.GearClass)
            { result.Gate = MapSentryDeployGate.SlotMismatch; return result; }
        }
        catch { result.Gate = MapSentryDeployGate.MetadataUnavailable; return result; }

        result.Sentry = sentry;
        result.Gate = MapSentryDeployGate.Resolved;
        return result;
    }

    /// <summary>
    /// Carries the sentry together with the gate that explains the result, so callers can log why
    /// the lookup stopped.
    /// </summary>
    private struct DeployLookup
    {
        internal SentryGunInstance Sentry;
        internal MapSentryDeployGate Gate;
    }

    /// <summary>Measure the existing player-slot ammo column on the same CM page.</summary>
    private static bool TryMeasureWeaponPercentColumn(
        PUI_Inventory inventory, out float worldRight, out NativeAmmoFieldStyle style)
    {
        // Outputs start as NaN and default; the caller uses them only when the method returns
        // true.
        worldRight = float.NaN;
        style = default;
        PUI_InventoryItem primary = null;
        PUI_InventoryItem special = null;
        PUI_InventoryItem gearClass = null;
        try
        {
            var slots = inventory.m_inventorySlots;
            if (slots != null)
            {
                if (slots.ContainsKey(InventorySlot.GearStandard))
                    primary = slots[InventorySlot.GearStandard];
                if (slots.ContainsKey(InventorySlot.GearSpecial))
                    special = slots[InventorySlot.GearSpecial];
                if (slots.ContainsKey(InventorySlot.GearClass))
                    gearClass = slots[InventorySlot.GearClass];
            }
        }
        catch { return false; }

        // Order is primary, then special, then GearClass. The first field with measurable edges in
        // that order sets the right edge.
        for (int index = 0; index < 3; index++)
        {
            PUI_InventoryItem row = index == 0 ? primary : index == 1 ? special : gearClass;
            if (!TimerSlotRow.IsAlive(row)) continue;
            TextMeshPro[] fields;
            try
            {
                fields = new[]
                {
                    row.m_selected_ammoTotal, row.m_slim_ammoTotal,
                    row.m_selected_ammoPack, row.m_selected_ammoCap,
                };
            }
            catch { continue; }
            for (int fieldIndex = 0; fieldIndex < fields.Length; fieldIndex++)
            {
                TextMeshPro field = fields[fieldIndex];
                // The style is taken from the first usable field even when its edges cannot be
                // measured. A weapon row can then lend its style when a later row lends the
                // geometry.
                if (!style.Valid && TmpColumnProbe.IsUsable(field))
                    NativeAmmoFieldWriter.TryReadStyle(field, out style);
                if (!TryMeasureRectEdges(field, out _, out worldRight))
                    continue;
                // A second attempt on the field that did measure, covering a style that could not
                // be read earlier.
                if (!style.Valid)
                    NativeAmmoFieldWriter.TryReadStyle(field, out style);
                return true;
            }
        }
        return false;
    }

    /// <summary>Return world X edges for a real TMP field projected through its
    /// own transform.</summary>
    private static bool TryMeasureRectEdges(TextMeshPro text, out float worldLeft, out float worldRight)
    {
        // Zero outputs with a false return. Callers that need NaN set it themselves.
        worldLeft = 0f;
        worldRight = 0f;
        RectTransform rectTransform = TmpColumnProbe.RectOf(text);
        // The rect lookup and the liveness check must both pass before any transform is touched.
        if (rectTransform == null || !TimerSlotRow.IsAlive(text)) return false;
        try
        {
            Rect rect = rectTransform.rect;
            if (!Finite(rect.xMin) || !Finite(rect.xMax) || !Finite(rect.width) || rect.width <= 0f)
                return false;
            // Both edges use the rect's vertical center, so only the x positions after the
            // transform matter.
            float y = rect.center.y;
            Vector3 left = text.transform.TransformPoint(new Vector3(rect.xMin, y, 0f));
            Vector3 right = text.transform.TransformPoint(new Vector3(rect.xMax, y, 0f));
            // Edges that are non-finite or nearly equal (a gap of at most 0.0001 world units)
            // count as unmeasurable.
            if (!Finite(left.x) || !Finite(right.x) || Math.Abs(right.x - left.x) <= 0.0001f)
                return false;
            // Min and max are taken because a mirrored or rotated transform can put the local left
            // edge on the world right.
            worldLeft = Math.Min(left.x, right.x);
            worldRight = Math.Max(left.x, right.x);
            return Finite(worldLeft) && Finite(worldRight) && worldRight > worldLeft;
        }
        catch { return false; }
    }

    /// <summary>
    /// True only for ordinary numbers; NaN and both infinities are rejected.
    /// </summary>
    private static bool Finite(float value)
        => !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>Use native Total AMMO without requiring mutable TMP text for geometry.</summary>
    private static TextMeshPro ResolveAmmoTotalForMeasurement(PUI_InventoryItem row)
    {
        // The same four fields as the column probe. Any read that throws returns null.
        try
        {
            TextMeshPro[] fields = new[]
            {
                row.m_selected_ammoTotal, row.m_slim_ammoTotal,
                row.m_selected_ammoPack, row.m_selected_ammoCap,
            };
            // First preference is a field that `TmpColumnProbe` finds usable, in field order.
            for (int index = 0; index < fields.Length; index++)
                if (TmpColumnProbe.IsUsable(fields[index])) return fields[index];
            // Fallback: any live field, even one that is not usable for text. Geometry only needs
            // the rect.
            for (int index = 0; index < fields.Length; index++)
                if (TimerSlotRow.IsAlive(fields[index])) return fields[index];
        }
        catch { }
        return null;
    }

    /// <summary>Return the first usable native ammo TMP of the row.</summary>
    private static TextMeshPro ResolveAmmoTotal(PUI_InventoryItem row)
    {
        try
        {
            if (TmpColumnProbe.IsUsable(row.m_selected_ammoTotal)) return row.m_selected_ammoTotal;
            if (TmpColumnProbe.IsUsable(row.m_slim_ammoTotal)) return row.m_slim_ammoTotal;
            if (TmpColumnProbe.IsUsable(row.m_selected_ammoPack)) return row.m_selected_ammoPack;
            if (TmpColumnProbe.IsUsable(row.m_selected_ammoCap)) return row.m_selected_ammoCap;
        }
        catch { }
        return null;
    }

    private static TextMeshPro ResolveName(PUI_InventoryItem row)
    {
        try
        {
            // Both name fields are read, and the state decides which one counts as visible.
            TextMeshPro selected = row.m_selected_archetypeName;
            TextMeshPro slim = row.m_slim_archetypeName;
            bool selVis = TimerSlotRow.IsAlive(selected) && selected.gameObject.activeInHierarchy;
            bool slimVis = TimerSlotRow.IsAlive(slim) && slim.gameObject.activeInHierarchy;
            // Each state prefers its own layout's field and falls back to the other if that one is
            // inactive. For example, a Deselected row whose slim name is hidden but whose selected
            // name is active returns the selected field.
            switch (row.CurrentState)
            {
                // Existence alone is not native state: Slim rows keep the
                // selected field cached beside the visible slim field.
                case ePUI_InventortyItemState.Selected: return selVis ? selected : (slimVis ? slim : null);
                case ePUI_InventortyItemState.Deselected: return slimVis ? slim : (selVis ? selected : null);
                case ePUI_InventortyItemState.Empty: return null;
                default: return selVis ? selected : (slimVis ? slim : null);
            }
        }
        catch { return null; }
    }

    private static void ReportGate(MapInventoryState state, int index, SNet_Player owner,
        MapSentryDeployGate gate)
    {
        // Some gates give no description, and those produce no log line.
        if (!MapSentryAmmoPolicy.TryDescribeDeployGate(gate, out MapSentryStatus status, out string reason)) return;
        ReportStatus(state, index, owner, status, reason);
    }

    private static void ReportStatus(MapInventoryState state, int index, SNet_Player owner,
        MapSentryStatus status, string reason)
    {
        // The owner key is built only after dedupe passes, and the message is built lazily inside
        // the callback.
        if (!state.Report.TryReport(status, reason)) return;
        string ownerKey = OwnerKey(owner);
        TimerController.LogMapSentryDiagnostic(() =>
            "[map-sentry] inventory=" + index + " owner=" + ownerKey
            + " status=" + status + " reason=" + reason + ".");
    }

    private static void ReportDrawn(MapInventoryState state, int index, SNet_Player owner,
        MapSentryAmmoSource source, string count, string percent, float percentLeft, float percentRight,
        TextMeshPro nameAnchor, float anchorX, float anchorY)
    {
        // The empty reason means every successful poll on the same row after the first one is
        // silent.
        if (!state.Report.TryReport(MapSentryStatus.Drawn, string.Empty)) return;
        string ownerKey = OwnerKey(owner);
        string sourceName = source == MapSentryAmmoSource.Instance ? "instance" : "none";
        // Example column text: edges 1.234 and 2.5 give "1.23..2.5"; a NaN on either side gives
        // "unmeasured".
        string column = Finite(percentLeft) && Finite(percentRight)
            ? percentLeft.ToString("0.##", CultureInfo.InvariantCulture) + ".."
                + percentRight.ToString("0.##", CultureInfo.InvariantCulture)
            : "unmeasured";
        TimerController.LogMapSentryDiagnostic(() =>
            "[map-sentry] inventory=" + index + " owner=" + ownerKey
            + " source=" + sourceName + " authority=instance"
            + " count=" + count + " percent=" + percent
            + " column=" + column
            + " anchor=" + Number(anchorX) + "," + Number(anchorY)
            + " screen=" + Screen.width + "x" + Screen.height
            + " sel=" + DescribeAmmoField(state.SelectedField, state.SelectedAmmoWriter)
            + " slim=" + DescribeAmmoField(state.SlimField, state.SlimAmmoWriter)
            + " nm=" + DescribeAmmoField(nameAnchor)
            + ".");
    }

    /// <summary>
    /// Builds a short state string for one field. Each risky property read is wrapped separately,
    /// so one throwing getter costs only its own segment.
    /// </summary>
    private static string DescribeAmmoField(TextMeshPro field, NativeAmmoFieldWriter writer = null)
    {
        if (field == null) return "null";
        try
        {
            string text = field.text ?? string.Empty;
            // At most 8 characters of text go into the log. "1234567890" becomes "12345678".
            if (text.Length > 8) text = text.Substring(0, 8);

            var sb = new System.Text.StringBuilder(96);
            sb.Append(field.gameObject.activeInHierarchy ? "on" : "off");
            sb.Append(field.enabled ? 'e' : 'd');
            sb.Append("fs").Append(Number(field.fontSize));
            try
            {
                TMP_TextInfo info = field.textInfo;
                sb.Append(" ch").Append(info == null ? -1 : info.characterCount);
            }
            catch { sb.Append(" ch?"); }
            try { sb.Append(" mv").Append(field.maxVisibleCharacters); }
            catch { sb.Append(" mv?"); }
            RectTransform rect = TmpColumnProbe.RectOf(field);
            if (rect != null)
            {
                try { Rect r = rect.rect; sb.Append(" w").Append(Number(r.width)).Append('x').Append(Number(r.height)); }
                catch { }
            }
            try
            {
                sb.Append(" a").Append(Number(field.color.a));
                sb.Append("/al").Append(Number(field.alpha));
                sb.Append("/fa").Append(Number(field.faceColor.a / 255f));
                Color c = field.color;
                sb.Append("/rgb").Append(Tint(c.r)).Append(',').Append(Tint(c.g)).Append(',').Append(Tint(c.b));
            }
            catch { }
            try
            {
                CanvasRenderer cr = field.canvasRenderer;
                // Prints "null", or "cull" or "ok" followed by the renderer's alpha. For example,
                // an unculled renderer at alpha 1 gives "crok1".
                sb.Append(" cr").Append(cr == null ? "null" : (cr.cull ? "cull" : "ok") + Number(cr.GetAlpha()));
            }
            catch { }
            try { sb.Append(" fg").Append(field.font == null ? "null" : "ok"); }
            catch { }
            try { sb.Append(" n=").Append(field.gameObject.name); }
            catch { }
            // The writer's revert count is included only for the two ammo fields, never for the
            // name anchor.
            if (writer != null) sb.Append(" rev").Append(writer.Reverts);
            sb.Append(" '").Append(text).Append('\'');
            return sb.ToString();
        }
        catch { return "threw"; }
    }

    /// <summary>Culture-invariant number text for diagnostics.</summary>
    private static string Number(float value)
        => value.ToString("0.#", CultureInfo.InvariantCulture);

    private static string Tint(float channel)
    {
        // Converts a 0 to 1 channel to 0 to 255: 0.5 × 255 = 127.5 rounds to 128. Out-of-range
        // channels such as 1.2 clamp to 255.
        int byte8 = (int)Math.Round(channel * 255f);
        if (byte8 < 0) byte8 = 0;
        if (byte8 > 255) byte8 = 255;
        return byte8.ToString(CultureInfo.InvariantCulture);
    }

    private static string OwnerKey(SNet_Player owner)
    {
        if (owner == null) return "none";
        try
        {
            // The numeric `Lookup` is the owner key in the diagnostic lines. A throwing read gives
            // "unknown", and a null owner gives "none".
            return owner.Lookup.ToString();
        }
        catch { return "unknown"; }
    }
}
