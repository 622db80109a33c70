/*
 * Unit tests for the core calculators: renewal dates, plan advice, API-equivalent pricing, usage
 * forecasts, retry backoff and the previous local day's activity. Every case uses one fixed UTC
 * instant, Now, and the Tehran time zone, so day boundaries are known exactly. The pricing tests
 * price a single event shape, 1.6M tokens in total, against one pricing profile stamped at Now, so
 * every expected figure below is simple per-million arithmetic.
 */
using Normetix.AiUsage.Core;
using static Normetix.AiUsage.Core.PricingCalculator;
using static Normetix.AiUsage.Core.SubscriptionAdvisor;
using static Normetix.AiUsage.Core.UsageComparisonCalculator;
using static Normetix.AiUsage.Core.UsageMath;
using static Normetix.AiUsage.Core.CostCalculationMode;

namespace Normetix.AiUsage.Tests;

public class CoreCalculationTests
{
    private static readonly string Key = CoreFixtures.Key;
    private static readonly TimeZoneInfo Tehran = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tehran");
    private static readonly DateTimeOffset Now = new(2026, 9, 20, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Renewal_prefers_user_date_then_period_end_then_monthly_estimate()
    {
        var open = new PlanPeriod { AccountKey = Key, StartUtc = new(2026, 8, 26, 8, 0, 0, TimeSpan.Zero) };
        var user = Renewal(new DateOnly(2026, 9, 1), open, Now, Tehran);
        // A user-set renewal date wins even when it has already passed, which is why IsPast is
        // true.
        Assert.Equal((new DateOnly(2026, 9, 1), "user", true), (user.Date!.Value, user.Source, user.IsPast));

        // 2026-10-25 21:00 UTC is already 2026-10-26 in Tehran.
        var period = Renewal(null, open with { EndUtc = new(2026, 10, 25, 21, 0, 0, TimeSpan.Zero) }, Now, Tehran);
        Assert.Equal((new DateOnly(2026, 10, 26), "period", false), (period.Date!.Value, period.Source, period.IsPast));

        var estimate = Renewal(null, open, new DateTimeOffset(2026, 10, 28, 12, 0, 0, TimeSpan.Zero), Tehran);
        // With no user date and no period end, the estimate moves forward from the start's day of
        // the month to the first such day after the evaluation time.
        Assert.Equal((new DateOnly(2026, 11, 26), "monthly-estimate", true), (estimate.Date!.Value, estimate.Source, estimate.Estimated));
    }

    [Fact]
    public void Recommend_upgrades_on_a_fresh_rising_window_and_keeps_current_on_stale_quota()
    {
        var period = new PlanPeriod { AccountKey = Key, PlanTier = "Pro 5x", StartUtc = new(2026, 9, 1, 0, 0, 0, TimeSpan.Zero) };
        var reset = Now.AddHours(1).ToUnixTimeSeconds();
        // A 5-hour window sampled every 30 min for 3 h, rising 30% -> 90%.
        var rows = Enumerable.Range(0, 7).Select(i => new WindowObservation
        {
            AccountKey = Key, LimitId = "codex", WindowKind = "primary", At = Now.AddMinutes(-180 + 30 * i),
            UsedPercent = 30 + 10 * i, WindowDurationMins = 300, ResetsAt = reset
        }).ToArray();
        var bucket = new RateBucket
        {
            LimitId = "codex",
            Primary = new LimitWindow { UsedPercent = 90, WindowDurationMins = 300, ResetsAt = reset },
            Origin = DataOrigin.Official("account/rateLimits/read", Now)
        };

        var advice = Recommend(period, rows, [bucket], Now, Tehran);
        // Seven samples rising to 90% in one cycle give an estimated move up one tier;
        // SufficientCoverage is still false.
        Assert.Equal(("estimated", "Pro 20x", 7, 1, 90d, false), (advice.Status, advice.Plan, advice.SampleCount, advice.CycleCount, advice.PeakPercent!.Value, advice.SufficientCoverage));

        // Collected 31 minutes before Now, the bucket counts as stale, and the advice falls back
        // to keeping the current plan.
        var stale = bucket with { Origin = bucket.Origin with { CollectedAt = Now.AddMinutes(-31) } };
        var kept = Recommend(period, rows, [stale], Now, Tehran);
        Assert.Equal(("keep-current", "Pro 5x"), (kept.Status, kept.Plan));
    }

    private static readonly PricingProfile Sol = InitialPricingProfiles.Gpt56SolStandard(Now);

    private static TokenUsageEvent Event(string context, DateTimeOffset? at = null) => new()
    {
        EventId = "e-" + context, AccountKey = Key, ManagedJobId = "job-1", TimestampUtc = at ?? Now, Model = "gpt-5.6-sol", ServiceTier = "standard",
        ContextClass = context, InputTokens = 1_000_000, CachedInputTokens = 200_000, CacheWriteTokens = 100_000, OutputTokens = 500_000,
        ReasoningTokens = 100_000, TotalTokens = 1_600_000, Managed = true, Exact = true
    };

    [Fact]
    public void Pricing_exact_event_uses_context_rates_without_double_counting_reasoning()
    {
        var exact = Calculate(Event("short"), Sol, Exact);
        // 0.8M uncached x $4 + 0.2M cached x $0.40 + 0.1M write x $5 + 0.5M output x $20
        Assert.Equal((3.2m, 0.08m, 0.5m, 10m, 13.78m), (exact.InputCost!.Value, exact.CachedInputCost!.Value, exact.CacheWriteCost!.Value, exact.OutputCost!.Value, exact.ApiEquivalentCost!.Value));
        // Long context: 0.8M uncached at $8 (6.4) plus the other parts, 22.56 in total.
        Assert.Equal(22.56m, Calculate(Event("long"), Sol, Exact).ApiEquivalentCost);
        Assert.Equal(Unavailable, Calculate(Event(""), Sol, Exact).Mode);
        // The same event dated after Now's profile date by several months cannot be priced.
        Assert.Equal(Unavailable, Calculate(Event("short", new(2026, 12, 1, 0, 0, 0, TimeSpan.Zero)), Sol, Exact).Mode);
    }

    [Fact]
    public void Pricing_estimates_use_the_highest_rate_or_a_complete_user_allocation()
    {
        Assert.Equal(32m, Calculate(Event("short"), Sol, ConservativeEstimate).ApiEquivalentCost); // 1.6M x $20
        Assert.Equal(48m, Calculate(Event(""), Sol, ConservativeEstimate).ApiEquivalentCost); // unknown context: $30

        // 19.2 over 1.6M tokens is $12 per million.
        Assert.Equal(19.2m, Calculate(Event("short"), Sol, UserDefinedAllocationEstimate).ApiEquivalentCost);
        Assert.Equal(Unavailable, Calculate(Event(""), Sol, UserDefinedAllocationEstimate).Mode); // no context class
        // Shares of 0.6 and 0.3 add up to only 0.9, so the allocation is incomplete and no cost is
        // given.
        var partial = Calculate(Event("short"), Sol, UserDefinedAllocationEstimate, new TokenAllocation { InputShare = 0.6m, OutputShare = 0.3m });
        Assert.Equal((Unavailable, null), (partial.Mode, partial.ApiEquivalentCost));
    }

    [Fact]
    public void PriceEvents_sums_each_event_and_refuses_an_unpriced_one()
    {
        var total = PriceEvents([Event("short"), Event("long")], [Sol], Exact);
        // 13.78 + 22.56 = 36.34 in total, and the input costs sum to 3.2 + 6.4 = 9.6.
        Assert.Equal((Exact, 36.34m, 9.6m), (total.Mode, total.ApiEquivalentCost!.Value, total.InputCost!.Value));

        // One event on a model with no profile makes the whole total unavailable, not a partial
        // sum.
        var unpriced = PriceEvents([Event("short"), Event("long") with { Model = "other-model" }], [Sol], Exact);
        Assert.Equal((Unavailable, null), (unpriced.Mode, unpriced.ApiEquivalentCost));
    }

    private static WindowObservation Observation(int minutesAgo, double used) => new()
    {
        AccountKey = Key, LimitId = "codex", WindowKind = "primary", At = Now.AddMinutes(-minutesAgo), UsedPercent = used,
        WindowDurationMins = 300, ResetsAt = Now.AddHours(4).ToUnixTimeSeconds()
    };

    [Fact]
    public void Forecast_projects_rate_and_exhaustion_before_reset()
    {
        var forecast = BuildForecast([Observation(60, 10), Observation(30, 20), Observation(0, 30)], Now);
        // 70% left at 20%/h with the reset 4h away: exhausted after 3.5h.
        Assert.Equal((20d, Now.AddHours(3.5), 0d, "Estimated"),
            (Math.Round(forecast.PercentPerHour!.Value, 6), forecast.ExhaustedAt!.Value, forecast.UnusedAtReset!.Value, forecast.Origin.Kind));
    }

    [Fact]
    public void Forecast_refuses_decreasing_or_stale_observations()
    {
        // A drop from 25% to 20% means the window was not rising steadily, so no rate is
        // projected.
        Assert.Null(BuildForecast([Observation(60, 10), Observation(30, 25), Observation(0, 20)], Now).PercentPerHour);
        // The same rising samples, evaluated 31 minutes after the last one, count as stale.
        var stale = BuildForecast([Observation(60, 10), Observation(30, 20), Observation(0, 30)], Now.AddMinutes(31));
        Assert.Equal(("Stale", null), (stale.Origin.Kind, stale.PercentPerHour));
    }

    [Fact]
    public void Backoff_doubles_per_failure_up_to_an_hour()
    {
        // Doubling from 5 minutes: one failure gives 5, three give 5 × 2 × 2 = 20, and fifty stop
        // at the 60-minute cap.
        Assert.Equal([5d, 20d, 60d], new[] { 1, 3, 50 }.Select(failures => Backoff(failures).TotalMinutes));
        // A zero-minute interval is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => Backoff(2, 0));
    }

    [Fact]
    public void PreviousLocalDayActivity_uses_the_local_calendar_day()
    {
        // 21:00 UTC on 10 Sep is 00:30 on 11 Sep in Tehran, so "yesterday" is 10 Sep.
        var now = new DateTimeOffset(2026, 9, 10, 21, 0, 0, TimeSpan.Zero);
        DailyTokenBucket[] days = [new() { StartDate = "2026-09-09", Tokens = 999 }, new() { StartDate = "2026-09-10", Tokens = 500 }];
        Assert.Equal(("2026-09-10", (long?)500), PreviousLocalDayActivity(days, now, Tehran));
        // A negative token count comes back as null, not as a value.
        Assert.Null(PreviousLocalDayActivity([new() { StartDate = "2026-09-10", Tokens = -1 }], now, Tehran).Tokens);
    }
}
