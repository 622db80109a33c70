/*
 * Checks the card order and placeholder produced by QuotaCardLayout.Build, and the rate produced
 * by QuotaBudget.SustainablePointsPerMinute.
 */
using Normetix.AiUsage.Core;

namespace Normetix.AiUsage.Tests;

public sealed class CoreQuotaCardTests
{
    /// <summary>
    /// Builds a bucket with a primary window at 10% used and a secondary window at 20% used. Each
    /// window is present only when a duration is supplied for it.
    /// </summary>
    private static RateBucket Bucket(string id, params long[] durations) => new()
    {
        LimitId = id,
        Primary = durations.Length > 0 ? new LimitWindow { UsedPercent = 10, WindowDurationMins = durations[0] } : null,
        Secondary = durations.Length > 1 ? new LimitWindow { UsedPercent = 20, WindowDurationMins = durations[1] } : null
    };

    [Fact]
    public void TheMainWeeklyCardIsFollowedByItsFiveHourCardOrAnExplicitPlaceholder()
    {
        // The 10,080-minute (seven-day) codex secondary comes first, then its 300-minute primary,
        // then the other buckets.
        var cards = QuotaCardLayout.Build([Bucket("other", 60), Bucket("codex", 300, 10_080)]);
        Assert.Equal(["codex/secondary", "codex/primary", "other/primary"], cards.Select(card => card.Bucket.LimitId + "/" + card.Kind));

        // When only the weekly window exists, a requested-5h card with a null window follows it in
        // place of the five-hour card.
        var missing = QuotaCardLayout.Build([Bucket("codex", 10_080)]);
        Assert.Equal(["primary", "requested-5h"], missing.Select(card => card.Kind));
        Assert.Null(missing[1].Window);
    }

    [Fact]
    public void TheSustainableRateSpreadsTheRemainderOverTheTimeLeftOnlyForCurrentData()
    {
        // 60 points over 120 minutes is 0.5 per minute. Data that is not current, or no time left,
        // yields null instead of a rate.
        Assert.Equal(0.5, QuotaBudget.SustainablePointsPerMinute(60, TimeSpan.FromHours(2), true));
        Assert.Null(QuotaBudget.SustainablePointsPerMinute(60, TimeSpan.FromHours(2), false));
        Assert.Null(QuotaBudget.SustainablePointsPerMinute(60, TimeSpan.Zero, true));
    }
}
