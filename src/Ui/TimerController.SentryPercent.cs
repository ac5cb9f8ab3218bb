using SelroTra.EquipmentTimers.Timers;

namespace SelroTra.EquipmentTimers.Ui;

/// <summary>
/// The sentry row's percent label, shown beside the native ammo column while the sentry is placed.
/// </summary>
internal static partial class TimerController
{
    private static SentryAmmoPercentLabel? _percent;
    private static bool _percentShown;
    private static bool _percentPainted;
    /// <summary>World x of the native ammo column the sentry-ammo percent label anchors to. NaN
    /// when no native ammo column is known; measured again by each slot scan.</summary>
    private static float _ammoColumnWorldX = float.NaN;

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
}
