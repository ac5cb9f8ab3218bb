/*
 * Pins down, with xUnit facts and theories, the pure layout, colour and sentry ammo rules behind
 * the HUD, plus one Unity-backed check of the native ammo field writer. Most classes call a static
 * policy with hand-picked numbers whose expected results can be traced by hand. The stateful types
 * (NativeAmmoTextOverrideState, MapSentryReportMemory, NativeAmmoFieldWriter) are each driven
 * through a fixed order of calls inside one test, so every later assert depends on the calls made
 * before it.
 */
using SelroTra.EquipmentTimers.Timers;
using SelroTra.EquipmentTimers.Ui;
using Xunit;

namespace EquipmentTimers.Tests;

public class TimerLayoutRulesTests
{
    [Fact]
    public void TryColumnLeftEdge_LeftmostEdgeLessWidestSpan_SkipsNonFinite()
    {
        // Only the first three entries count, because the fourth argument is 3, so the edge 10 is
        // ignored. The NaN edge at index 2 is skipped together with its 500 width, which would
        // otherwise be the widest span.
        var edges = new[] { 100f, 80f, float.NaN, 10f };
        var widths = new[] { 30f, 20f, 500f, 1f };
        var gaps = new[] { 5f, 4f, 5f, 1f };

        // Trace: the leftmost finite edge is 80, and each span is width plus gap, 30+5=35 and
        // 20+4=24. The widest span is 35, so the left edge is 80-35=45.
        Assert.True(TimerLayout.TryColumnLeftEdge(edges, widths, gaps, 3, out float left));
        Assert.Equal(45f, left);
    }

    [Fact]
    public void TryColumnLeftEdge_NoUsableVote_False()
    {
        // The only vote has an infinite width, so no finite span remains; the call returns false
        // and leaves the output as NaN rather than a usable number.
        Assert.False(TimerLayout.TryColumnLeftEdge(new[] { 5f }, new[] { float.PositiveInfinity }, new[] { 1f }, 1, out float left));
        Assert.True(float.IsNaN(left));
    }

    [Fact]
    public void TryPlaceLeftEdge_WorldToAnchored_ZeroScaleRefused()
    {
        // The third argument acts as the scale: 2 gives an anchored position of 53, while 0 on the
        // next line makes the call fail.
        Assert.True(TimerLayout.TryPlaceLeftEdge(10f, 4f, 2f, -50f, 100f, 0f, out float anchored));
        Assert.Equal(53f, anchored);
        Assert.False(TimerLayout.TryPlaceLeftEdge(10f, 4f, 0f, -50f, 100f, 0f, out _));
    }

    [Theory]
    [InlineData(20f, 4.4f)]
    [InlineData(100f, 8f)]
    [InlineData(1f, 2f)]
    [InlineData(float.NaN, 2f)]
    public void Gap_ClampedToMinMax(float fontSize, float expected)
    {
        // Gap is font size times 0.22, clamped to [2, 8]: 20 gives 4.4, 100 gives 22 cut to 8, 1
        // gives 0.22 raised to 2, and NaN falls to 2. The last argument compares to four decimal
        // places.
        Assert.Equal(expected, TimerLayout.Gap(fontSize, 0.22f, 2f, 8f), 4);
    }

    [Theory]
    [InlineData(14f, 56f)]
    [InlineData(5f, 24f)]
    [InlineData(float.NaN, 24f)]
    public void LabelWidth_FlooredAtMinimum(float fontSize, float expected)
    {
        // Width is font size times 4, floored at 24: 14 gives 56, 5 gives 20 lifted to 24, and NaN
        // is also lifted to 24.
        Assert.Equal(expected, TimerLayout.LabelWidth(fontSize, 4f, 24f));
    }

    [Fact]
    public void LabelAnchoredY_CentresOnNativeRect()
    {
        Assert.Equal(20f, TimerLayout.LabelAnchoredY(10f, 20f, 0f));
    }

    [Theory]
    [InlineData(12f, 8f, 1.5f)]
    [InlineData(0f, 8f, 1f)]
    [InlineData(12f, float.NaN, 1f)]
    public void FontScaleToMatchGlyphHeight_UnusableGivesOne(float native, float label, float expected)
    {
        // The scale is native height over label height, 12/8=1.5. A zero native height or a NaN
        // label height returns 1, so the font stays unscaled.
        Assert.Equal(expected, TimerLayout.FontScaleToMatchGlyphHeight(native, label));
    }
}

public class TimerColorRulesTests
{
    /// <summary>
    /// Compares R, G and B to three decimal places; 128/255 is about 0.50196, which rounds to the
    /// 0.502 used below.
    /// </summary>
    private static void AssertColor(TimerColor c, float r, float g, float b)
    {
        Assert.Equal(r, c.R, 3);
        Assert.Equal(g, c.G, 3);
        Assert.Equal(b, c.B, 3);
    }

    [Theory]
    [InlineData("#FF8000", 1f, 0.502f, 0f)]
    [InlineData(" 0,128,255 ", 0f, 0.502f, 1f)]
    [InlineData("1,0.5,-2", 1f, 0.5f, 0f)]
    public void TryParse_HexAndBothChannelScales(string text, float r, float g, float b)
    {
        // '#FF8000' gives 255, 128 and 0 over 255. ' 0,128,255 ' is trimmed and read on the 0-255
        // scale, while '1,0.5,-2' is read on the 0-1 scale with -2 clamped to 0.
        Assert.True(TimerColor.TryParse(text, out var color));
        AssertColor(color, r, g, b);
    }

    [Theory]
    [InlineData("")]
    [InlineData("#FF80")]
    [InlineData("#GG0000")]
    [InlineData("1,2")]
    [InlineData("1,x,0")]
    public void TryParse_BadText_FalseWithDefaultReady(string text)
    {
        // A failed parse still hands back DefaultReady in the out value, so a caller that ignores
        // the result gets that colour.
        Assert.False(TimerColor.TryParse(text, out var color));
        var d = TimerColor.DefaultReady;
        AssertColor(color, d.R, d.G, d.B);
    }

    [Fact]
    public void Reload_EmptinessWithoutRatio_LinearWithRatio()
    {
        // Without a ratio only emptiness decides: empty gives the red tone and not empty the amber
        // one. With a ratio the colour runs linearly to amber at 1. By the arithmetic of the 0.5
        // case, the ratio-0 end is (0.82, 0.11, 0.15), not the empty colour used without a ratio.
        AssertColor(TimerColor.Reload(true, null), 0.95f, 0.32f, 0.30f);
        AssertColor(TimerColor.Reload(false, null), 0.95f, 0.79f, 0.30f);
        AssertColor(TimerColor.Reload(true, 0.5f), 0.885f, 0.45f, 0.225f);
        AssertColor(TimerColor.Reload(true, 1f), 0.95f, 0.79f, 0.30f);
    }

    [Theory]
    [InlineData(0f, 2.7f, 0.25f)]
    [InlineData(0f, 2.2f, 1f)]
    [InlineData(null, 2.7f, 1f)]
    [InlineData(0.5f, 2.7f, 1f)]
    public void ReloadAlpha_OnlyKnownEmptyReserveBlinks(float? ratio, float now, float expected)
    {
        // Only a known ratio of exactly 0 blinks, with alpha 0.25 at time 2.7 and 1 at 2.2. An
        // unknown ratio or a non-empty reserve stays at alpha 1.
        Assert.Equal(expected, TimerColor.ReloadAlpha(ratio, now));
    }

    [Theory]
    [InlineData(35, 70, 0.5f)]
    [InlineData(90, 70, 1f)]
    [InlineData(-1, 70, null)]
    [InlineData(5, 0, null)]
    public void ReserveRatio_CappedOrUnknown(int rounds, int capacity, float? expected)
    {
        // Ratio is rounds over capacity: 35/70=0.5 and 90/70 is capped to 1. A negative count or a
        // zero capacity gives null, meaning unknown.
        Assert.Equal(expected, TimerColor.ReserveRatio(rounds, capacity));
    }

    [Theory]
    [InlineData(100, 30, 70)]
    [InlineData(30, 30, 0)]
    [InlineData(100, -1, 0)]
    public void FrontReserveCapacity_BeyondOneMagazine(int total, int clip, int expected)
    {
        // Reserve capacity beyond the loaded magazine is total minus clip, 100-30=70. Equal values
        // give 0, and a negative clip also gives 0.
        Assert.Equal(expected, TimerColor.FrontReserveCapacity(total, clip));
    }
}

public class SentryAmmoRulesTests
{
    [Fact]
    public void TryInstanceRounds_DividesByCost()
    {
        // Both values are divided by the per-round cost: 30/1.5=20 rounds out of 120/1.5=80.
        Assert.True(SentryAmmoPolicy.TryInstanceRounds(true, 30f, 120f, 1.5f, out int rounds, out int cap));
        Assert.Equal((20, 80), (rounds, cap));
    }

    [Fact]
    public void TryInstanceRounds_FloorsPartialBullet_ToleratesFloatError()
    {
        // 29.9/1.5 is about 19.93 and floors to 19. 0.7/0.1 in float need not be exactly 7, yet
        // the expected count is 7, so near-whole quotients are not knocked down a round.
        Assert.True(SentryAmmoPolicy.TryInstanceRounds(true, 29.9f, 120f, 1.5f, out int partial, out _));
        Assert.Equal(19, partial);
        Assert.True(SentryAmmoPolicy.TryInstanceRounds(true, 0.7f, 1f, 0.1f, out int exact, out _));
        Assert.Equal(7, exact);
    }

    [Theory]
    [InlineData(false, 30f, 120f, 1.5f)]
    [InlineData(true, -1f, 120f, 1.5f)]
    [InlineData(true, 30f, 0.00005f, 1.5f)]
    [InlineData(true, 30f, 120f, 0f)]
    [InlineData(true, 3e9f, 3e9f, 1f)]
    public void TryInstanceRounds_InvalidInput_False(bool known, float ammo, float cap, float cost)
    {
        // Refused cases are: ammo not known, negative ammo, a capacity too small to hold a round
        // at this cost, a zero cost, and 3e9 rounds, which is beyond int's range. Each case leaves
        // both outputs at 0.
        Assert.False(SentryAmmoPolicy.TryInstanceRounds(known, ammo, cap, cost, out int rounds, out int capRounds));
        Assert.Equal((0, 0), (rounds, capRounds));
    }

    [Fact]
    public void BuildDeployed_WithCost_HasRatioPercentAndCount()
    {
        // Percent is 30/120=25% and the ratio text comes from the 2 and 4 arguments. The instance
        // count uses the same division by 1.5 as above.
        var view = SentryAmmoPolicy.BuildDeployed(true, 2, true, 4, true, 30f, 120f, 1.5f);

        Assert.Equal(SentryAmmoMode.Deployed, view.Mode);
        Assert.Equal(("2/4", "25%", "20/80"), (view.RatioText, view.PercentText, view.InstanceCountText));
    }

    [Fact]
    public void BuildDeployed_WithoutCostOrRatio_PercentOnly_NeitherHidden()
    {
        // Without the ratio flag and without a cost only the percent survives, and the view stays
        // visible on that alone. The next call has a ratio cap of 0 and an instance read flagged
        // unknown, so nothing is left and the view is hidden.
        var percentOnly = SentryAmmoPolicy.BuildDeployed(false, 0, true, 4, true, 30f, 120f);
        Assert.True(percentOnly.Visible);
        Assert.False(percentOnly.RatioKnown);
        Assert.False(percentOnly.InstanceCountKnown);
        Assert.Equal("25%", percentOnly.PercentText);

        Assert.False(SentryAmmoPolicy.BuildDeployed(true, 2, true, 0, false, 30f, 120f, 1.5f).Visible);
    }

    [Theory]
    [InlineData(true, 0, true, 4, "0/4")]
    [InlineData(true, 3, true, 0, null)]
    [InlineData(false, 3, true, 4, null)]
    [InlineData(true, -1, true, 4, null)]
    public void BuildCarried_RatioOrHidden(bool currentKnown, int current, bool capKnown, int cap, string expected)
    {
        // A carried view shows only the ratio. It needs a known current count of at least 0 and a
        // known capacity above 0, so 0/4 still shows; percent is never known here.
        var view = SentryAmmoPolicy.BuildCarried(currentKnown, current, capKnown, cap);

        Assert.Equal(expected != null, view.Visible);
        Assert.Equal(expected, view.RatioText);
        Assert.False(view.PercentKnown);
    }

    [Theory]
    [InlineData(37.5f, 75f, 50)]
    [InlineData(48.5f, 100f, 49)]
    [InlineData(150f, 100f, 100)]
    public void TryPercentFromInstance_RoundsAwayFromZero_Clamps(float ammo, float cap, int expected)
    {
        // Percent is ammo over capacity times 100, rounded half away from zero and capped. 37.5/75
        // gives 50, 48.5 gives 49 rather than the banker's 48, and 150/100 is clamped to 100.
        Assert.True(SentryAmmoPolicy.TryPercentFromInstance(true, ammo, cap, out int percent));
        Assert.Equal(expected, percent);
    }

    [Theory]
    [InlineData(false, 10f, 100f)]
    [InlineData(true, float.NaN, 100f)]
    [InlineData(true, 10f, 0f)]
    public void TryPercentFromInstance_Invalid_False(bool known, float ammo, float cap)
    {
        Assert.False(SentryAmmoPolicy.TryPercentFromInstance(known, ammo, cap, out _));
    }

    [Fact]
    public void TextGates_EachModeHasItsOwnGate()
    {
        var deployed = SentryAmmoView.Deployed("2/4", "42%");

        // The native-text gate takes the percent, while the carried-repair gate refuses a deployed
        // view. An empty percent is refused, and a carried view never feeds the native text.
        Assert.True(SentryAmmoHudTextPolicy.TryFormatNativeAmmoText(deployed, out var text));
        Assert.Equal("42%", text);
        Assert.False(SentryAmmoHudTextPolicy.TryFormatCarriedRepair(deployed, out _));
        Assert.False(SentryAmmoHudTextPolicy.TryFormatNativeAmmoText(SentryAmmoView.Deployed("2/4", ""), out _));
        Assert.False(SentryAmmoHudTextPolicy.TryFormatNativeAmmoText(SentryAmmoView.Carried("2/4"), out _));
    }
}

public class NativeAmmoTextOverrideRulesTests
{
    [Fact]
    public void Restore_GivesBackCapturedText_WhenOursStillShows()
    {
        var state = new NativeAmmoTextOverrideState();

        // Apply receives the text the game currently shows and ours, and returns what to display;
        // the first call captures the game's '12'. The second call sees our own '75%' still
        // showing, so it does not count as a revert.
        Assert.Equal("75%", state.Apply("12", "75%"));
        Assert.Equal("74%", state.Apply("75%", "74%"));
        Assert.Equal(0, state.Reverts);
        // Restore returns the captured text only while our last text is still on screen, and the
        // state then goes inactive.
        Assert.Equal("12", state.Restore("74%"));
        Assert.False(state.Active);
    }

    [Fact]
    public void Restore_KeepsGameText_WhenGameMovedOn()
    {
        var state = new NativeAmmoTextOverrideState();
        state.Apply("12", "75%");

        // When the game has already replaced our text, Restore returns whatever is showing, here
        // '30', and does the same on later calls.
        Assert.Equal("30", state.Restore("30"));
        Assert.Equal("31", state.Restore("31"));
    }

    [Fact]
    public void Apply_GameRewrote_RecapturesAndCountsRevert()
    {
        var state = new NativeAmmoTextOverrideState();
        state.Apply("12", "75%");
        // The field shows '30' instead of our '75%', so the game rewrote it: '30' becomes the new
        // captured text and Reverts rises to 1.
        state.Apply("30", "74%");

        Assert.Equal(1, state.Reverts);
        // Applying null acts as a restore: our '74%' still shows, so the captured '30' comes back
        // and the state ends inactive.
        Assert.Equal("30", state.Apply("74%", null));
        Assert.False(state.Active);
    }
}

public class MapSentryRulesTests
{
    [Theory]
    [InlineData(false, 5f, MapSentryAmmoRead.ReadFailed)]
    [InlineData(true, -1f, MapSentryAmmoRead.ValueInvalid)]
    [InlineData(true, 0f, MapSentryAmmoRead.Known)]
    public void ClassifyAmmoRead_ZeroIsReal(bool available, float value, MapSentryAmmoRead expected)
    {
        // A reading of zero is Known; only a failed read or a negative value is refused.
        // TrySelectAmmo agrees and reports Instance as the source only for Known.
        Assert.Equal(expected, MapSentryAmmoPolicy.ClassifyAmmoRead(available, value));
        Assert.Equal(expected == MapSentryAmmoRead.Known, MapSentryAmmoPolicy.TrySelectAmmo(available, value, out _, out var source));
        Assert.Equal(expected == MapSentryAmmoRead.Known ? MapSentryAmmoSource.Instance : MapSentryAmmoSource.None, source);
    }

    [Theory]
    [InlineData(MapSentryDeployGate.Resolved, false, MapSentryStatus.Unknown, null)]
    [InlineData(MapSentryDeployGate.NoBackpack, true, MapSentryStatus.NoInventoryOrOwner, "backpack-unavailable")]
    [InlineData(MapSentryDeployGate.DeployQueryFailed, true, MapSentryStatus.DeployUnresolved, "deploy-query-threw")]
    [InlineData(MapSentryDeployGate.SlotMismatch, true, MapSentryStatus.InvalidSentryMetadata, "item-slot-mismatch")]
    [InlineData((MapSentryDeployGate)99, true, MapSentryStatus.DeployUnresolved, "deploy-unresolved")]
    public void TryDescribeDeployGate_StatusAndReason(MapSentryDeployGate gate, bool explains, MapSentryStatus status, string reason)
    {
        // Resolved explains nothing and yields Unknown with a null reason. A value outside the
        // named gates, such as 99, is reported as DeployUnresolved with 'deploy-unresolved'.
        Assert.Equal(explains, MapSentryAmmoPolicy.TryDescribeDeployGate(gate, out var actualStatus, out var actualReason));
        Assert.Equal((status, reason), (actualStatus, actualReason));
    }

    [Theory]
    [InlineData(260f, 65f, 220f, 260f)]
    [InlineData(230f, 65f, 205f, 245f)]
    public void TryPlaceColumns_CountLeftOfPool_PercentReachesWeaponEdge(float weaponRight, float countLeft, float percentLeft, float percentRight)
    {
        // The count column ends one gap left of the pool, so its left edge is 100-5-30=65. The
        // 40-wide percent column ends at the weapon's right edge unless that would start it before
        // poolRight+gap (205). With 260-40=220, the column spans 220..260. With 230-40=190, it
        // starts at 205 and ends at 245.
        Assert.True(MapSentryAmmoPolicy.TryPlaceColumns(100f, 200f, weaponRight, 30f, 40f, 5f, out var c, out var l, out var r));
        Assert.Equal((countLeft, percentLeft, percentRight), (c, l, r));
    }

    [Theory]
    [InlineData(200f, 200f, 30f, 5f)]
    [InlineData(100f, 200f, 30f, 0f)]
    [InlineData(-3e38f, 200f, 3e38f, 5f)]
    public void TryPlaceColumns_BadGeometryOrOverflow_False(float poolLeft, float poolRight, float countWidth, float gap)
    {
        // Refused cases are a zero-width pool, a zero gap, and a count column whose left edge
        // overflows float to negative infinity.
        Assert.False(MapSentryAmmoPolicy.TryPlaceColumns(poolLeft, poolRight, 260f, countWidth, 40f, gap, out _, out _, out _));
    }

    [Fact]
    public void ReportMemory_DedupesStatusAndReason()
    {
        var memory = new MapSentryReportMemory();

        // Unknown is never reported. Otherwise a repeated status and reason pair is swallowed,
        // while a new reason under the same status counts as new. Null and empty reasons are
        // treated alike, and Reset forgets what was reported.
        Assert.False(memory.TryReport(MapSentryStatus.Unknown, "x"));
        Assert.True(memory.TryReport(MapSentryStatus.NotDeployed, "not-deployed"));
        Assert.False(memory.TryReport(MapSentryStatus.NotDeployed, "not-deployed"));
        Assert.True(memory.TryReport(MapSentryStatus.NotDeployed, "deployed-flag-off"));
        Assert.True(memory.TryReport(MapSentryStatus.Drawn, null));
        Assert.False(memory.TryReport(MapSentryStatus.Drawn, ""));
        memory.Reset();
        Assert.True(memory.TryReport(MapSentryStatus.Drawn, null));
    }
}

public class NativeAmmoFieldWriterRulesTests
{
    [Fact]
    public void Release_PutsBackTheGamesPlacement_WhenTheStyleIsTakenAfterTheAnchor()
    {
        // Builds a parented 160x30 RectTransform at x=10 with a TextMeshPro showing '30', then
        // deactivates it. Release therefore has position, text and active flag to put back.
        var go = new UnityEngine.GameObject("Ammo");
        var rect = go.AddComponent<UnityEngine.RectTransform>();
        rect.SetParent(new UnityEngine.GameObject("Row").AddComponent<UnityEngine.RectTransform>(), false);
        rect.sizeDelta = new UnityEngine.Vector2(160f, 30f);
        rect.anchoredPosition = new UnityEngine.Vector2(10f, 0f);
        var field = go.AddComponent<TMPro.TextMeshPro>();
        field.text = "30";
        go.SetActive(false);
        var writer = new NativeAmmoFieldWriter();

        writer.Write(field, "25%"); // shows the field; no style is held yet
        writer.SetAnchor(500f);
        writer.Write(field, "25%"); // the style is taken from the moved field
        // The style is first taken after SetAnchor moved the field to 500. Release must still
        // return x to the game's 10, the text to '30' and the object to inactive.
        writer.Release();

        Assert.Equal((10f, "30", false), (rect.anchoredPosition.x, field.text, go.activeSelf));
    }
}
