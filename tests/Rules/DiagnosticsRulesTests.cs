/*
 * Pins small helpers that keep state between calls: a log with a line budget, a gate against
 * repeated status lines, a latch choosing which anchor pointer to hold, a grace timer for a lost
 * slot, the rules for when text may show, and a one-row-per-frame admission. Each test builds its
 * helper fresh and checks it with traced numbers, with no game world.
 */
using System.Collections.Generic;
using SelroTra.EquipmentTimers.Diagnostics;
using Xunit;

namespace EquipmentTimers.Tests;

public class BoundedLogRulesTests
{
    /// <summary>
    /// Sinks that collect what the log passes to its info and warning outputs.
    /// </summary>
    private readonly List<string> _info = new();
    private readonly List<string> _warn = new();

    [Fact]
    public void Info_BudgetFlooredAtFour_OneNoticeThenDropped()
    {
        // A budget of 1 is raised to 4: six lines give four kept, one notice, and two counted as
        // dropped.
        var log = new BoundedLog(_info.Add, _warn.Add, 1);
        for (int i = 0; i < 6; i++)
        {
            log.Info("line " + i);
        }

        Assert.Equal(5, _info.Count);
        Assert.Equal("[log] budget of 4 lines reached; further detail is suppressed.", _info[4]);
        Assert.Equal((4, 2), (log.InfoCount, log.DroppedCount));
    }

    [Fact]
    public void Warn_OwnCapOfEight_UnaffectedByInfoBudget_NoNotice()
    {
        // Warnings have their own cap of 8: ten keep eight, and those two plus the one info line
        // over budget make 3 dropped, with no notice for warnings.
        var log = new BoundedLog(_info.Add, _warn.Add, 4);
        for (int i = 0; i < 5; i++)
        {
            log.Info("i");
        }
        for (int i = 0; i < 10; i++)
        {
            log.Warn("w");
        }

        Assert.Equal(8, _warn.Count);
        Assert.Equal(3, log.DroppedCount);
    }

    [Fact]
    public void InfoFactory_NotFormattedWhenExhausted_ButCountedWithTheNotice()
    {
        var log = new BoundedLog(_info.Add, null, 4);
        int built = 0;
        for (int i = 0; i < 6; i++)
        {
            // The factory runs only while the budget has room: built reaches 4, and the last two
            // calls are counted as dropped without being built.
            log.Info(() => "built " + ++built);
        }

        Assert.Equal(4, built);
        Assert.Equal(2, log.DroppedCount);
        Assert.Equal(5, _info.Count);
        Assert.StartsWith("[log] budget of 4", _info[4]);
    }

    [Fact]
    public void SetBudget_RaiseAdmitsMore_NoticeNotRepeated()
    {
        var log = new BoundedLog(_info.Add, null, 4);
        for (int i = 0; i < 5; i++)
        {
            log.Info("a");
        }
        // After the fifth line brought the notice, raising to 6 admits two "b" lines and drops the
        // third; no second notice is written.
        log.SetBudget(6);
        for (int i = 0; i < 3; i++)
        {
            log.Info("b");
        }

        Assert.Equal(6, log.InfoCount);
        Assert.Single(_info.FindAll(l => l.StartsWith("[log]")));
        Assert.Equal(2, log.DroppedCount);
    }
}

public class RepeatGateRulesTests
{
    [Fact]
    public void ShouldLog_OnlyWhenRowsOrReasonChange()
    {
        // The gate passes the first call and then only when the row count or reason differs from
        // the last pair; Reset forgets that pair.
        var gate = new RepeatGate();

        Assert.True(gate.ShouldLog(0, null));
        Assert.False(gate.ShouldLog(0, null));
        Assert.True(gate.ShouldLog(0, "no-page"));
        Assert.True(gate.ShouldLog(2, "no-page"));
        Assert.False(gate.ShouldLog(2, "no-page"));
        gate.Reset();
        Assert.True(gate.ShouldLog(2, "no-page"));
    }
}

public class AnchorLatchRulesTests
{
    /// <summary>
    /// Builds a latch already holding the given pointer.
    /// </summary>
    private static AnchorLatch Holding(long pointer)
    {
        var latch = new AnchorLatch();
        latch.Commit(pointer);
        return latch;
    }

    [Fact]
    public void EmptyLatch_AdoptsAtOnce_ZeroNever()
    {
        var latch = new AnchorLatch();

        // An empty latch adopts any non-zero candidate at once; zero is neither adopted nor
        // committed.
        Assert.False(latch.ShouldAdopt(0, false, 1f));
        Assert.True(latch.ShouldAdopt(7, false, 1f));
        Assert.False(latch.Commit(0));
    }

    [Fact]
    public void UsableHeld_Kept_SameCandidateIgnored()
    {
        var latch = Holding(7);

        // A usable held anchor is kept, and offering the held pointer itself changes nothing.
        Assert.False(latch.ShouldAdopt(8, true, 1f));
        Assert.False(latch.ShouldAdopt(7, false, 1f));
    }

    [Fact]
    public void UnusableHeld_ReplacedAfterHoldWindow_FromFirstUnusableVisit()
    {
        var latch = Holding(7);

        // The window starts at the first unusable visit, 10; 10.2 is inside it and 10.35 past it,
        // and the candidate may change between visits.
        Assert.False(latch.ShouldAdopt(8, false, 10f));
        Assert.False(latch.ShouldAdopt(9, false, 10.2f));
        Assert.True(latch.ShouldAdopt(8, false, 10.35f));
    }

    [Fact]
    public void UsableVisit_RestartsTheWindow()
    {
        var latch = Holding(7);
        // A usable visit at 10.2 restarts the window, so 10.4 is too soon and 10.75 is past it.
        latch.ShouldAdopt(8, false, 10f);
        latch.ShouldAdopt(8, true, 10.2f);

        Assert.False(latch.ShouldAdopt(8, false, 10.4f));
        Assert.True(latch.ShouldAdopt(8, false, 10.75f));
    }

    [Fact]
    public void InactiveHeld_NegativeHold_OrNaNNow_AdoptAtOnce()
    {
        // A held anchor marked inactive, a negative hold or a NaN time each give adoption at once.
        Assert.True(Holding(7).ShouldAdopt(8, false, 10f, AnchorLatch.DefaultHoldSeconds, heldInactive: true));
        Assert.True(Holding(7).ShouldAdopt(8, false, 10f, -1f));
        Assert.True(Holding(7).ShouldAdopt(8, false, float.NaN));
    }
}

public class SlotGraceRulesTests
{
    [Theory]
    [InlineData(true, 0.20f, SlotGrace.DefaultAnchorSeconds, false)]
    [InlineData(true, 0.20f, SlotGrace.DefaultItemSeconds, true)]
    [InlineData(false, 0f, 1f, false)]
    [InlineData(true, -0.1f, 1f, false)]
    [InlineData(true, float.NaN, 1f, false)]
    [InlineData(true, 0.1f, 0f, false)]
    public void KeepPrevious(bool havePrevious, float lostFor, float limit, bool expected)
    {
        // Keeping needs a previous slot and a finite, non-negative loss time the limit allows; 0.2
        // seconds is past the anchor limit but within the item limit, and a zero limit keeps
        // nothing.
        Assert.Equal(expected, SlotGrace.KeepPrevious(havePrevious, lostFor, limit));
    }

    [Fact]
    public void Elapsed_StartsOnFirstLoss_SkewCountsZero_ClearEnds()
    {
        float lostSince = float.NaN;

        // The first loss at 5 starts the clock; an earlier time reads as 0 rather than negative,
        // 5.5 gives 0.5, and after Clear the next loss starts again at 0.
        Assert.Equal(0f, SlotGrace.Elapsed(5f, ref lostSince));
        Assert.Equal(0f, SlotGrace.Elapsed(4.9f, ref lostSince));
        Assert.Equal(0.5f, SlotGrace.Elapsed(5.5f, ref lostSince));
        SlotGrace.Clear(ref lostSince);
        Assert.Equal(0f, SlotGrace.Elapsed(9f, ref lostSince));
    }
}

public class VisibilityPolicyRulesTests
{
    [Theory]
    [InlineData(true, 1, 4, true)]
    [InlineData(false, 1, 4, false)]
    [InlineData(true, 1, 0, false)]
    [InlineData(true, 0, 4, false)]
    public void ShouldShow_NeedsTextCharactersAndVertices(bool hasText, int chars, int verts, bool expected)
    {
        // Text shows only when present with at least one character and one vertex.
        Assert.Equal(expected, VisibilityPolicy.ShouldShow(hasText, chars, verts));
    }

    [Fact]
    public void CanRetryMesh_ZeroBasedBudgetOfThree()
    {
        // Retries are counted from zero with three allowed: count 2 may retry, 3 may not.
        Assert.True(VisibilityPolicy.CanRetryMesh(2));
        Assert.False(VisibilityPolicy.CanRetryMesh(3));
    }

    [Theory]
    [InlineData(false, true, 2.001f, true, true)]
    [InlineData(true, true, 2.001f, true, false)]
    [InlineData(false, false, 2.001f, true, false)]
    [InlineData(false, true, 2.0002f, true, false)]
    [InlineData(false, true, float.NaN, true, false)]
    [InlineData(false, true, 2.001f, false, false)]
    public void CanReportVisibleSample_OnceArmedAfterDelayWhileActive(bool reported, bool armed, float now, bool active, bool expected)
    {
        // With the delay from 2, a sample is reported once, when armed, active and past the delay;
        // 2.0002 is still too soon and NaN never qualifies.
        Assert.Equal(expected, VisibilityPolicy.CanReportVisibleSample(reported, armed, 2f, now, active, 1, 4));
    }
}

public class RowAdmissionRulesTests
{
    [Fact]
    public void OneRowPerFrame()
    {
        // One row may be built until Consume; frame 5 then 6 is new, 5 then 5 is not.
        var admission = new RowAdmission();
        Assert.True(admission.CanBuild);
        admission.Consume();
        Assert.False(admission.CanBuild);
        Assert.False(RowAdmission.IsNewFrame(5, 5));
        Assert.True(RowAdmission.IsNewFrame(5, 6));
    }
}
