/*
 * Immutable records that carry token-share splits, per-category cost results with how they were
 * calculated, and measured usage metrics with limits and forecasts. Most amounts are nullable
 * decimals, so an unknown value stays null rather than becoming zero.
 */
namespace Normetix.AiUsage.Core;

public sealed record TokenAllocation
{
    public decimal InputShare { get; init; } = 0.5m;
    public decimal CachedInputShare { get; init; }
    public decimal CacheWriteShare { get; init; }
    public decimal OutputShare { get; init; } = 0.5m;
    /// <summary>
    /// Nothing checks that the shares add to one. The defaults give 0.5 + 0 + 0 + 0.5 = 1, but
    /// setting only InputShare to 0.7 gives a Sum of 1.2.
    /// </summary>
    public decimal Sum => InputShare + CachedInputShare + CacheWriteShare + OutputShare;
}

public sealed record CostBreakdown
{
    public decimal? InputCost { get; init; }
    public decimal? CachedInputCost { get; init; }
    public decimal? CacheWriteCost { get; init; }
    public decimal? OutputCost { get; init; }
    public decimal? ToolCost { get; init; }
    public decimal? ApiEquivalentCost { get; init; }
    public CostCalculationMode Mode { get; init; }
    public string Assumptions { get; init; } = "";
    public DataOrigin Origin { get; init; } = new DataOrigin();
    /// <summary>
    /// True only in Exact mode with a known, non-negative total. An Exact breakdown with a null
    /// ApiEquivalentCost returns false.
    /// </summary>
    public bool CanEnforceExactDollarLimit => Mode == CostCalculationMode.Exact && ApiEquivalentCost.HasValue && ApiEquivalentCost >= 0m;
}

public sealed record MetricMeasurement
{
    public UsageMetricKind Metric { get; init; }
    public decimal? Value { get; init; }
    public decimal? Minimum { get; init; }
    public decimal? Maximum { get; init; }
    public decimal? ConfiguredLimit { get; init; }
    public decimal? Remaining { get; init; }
    public decimal? NormalizedUtilizationPercent { get; init; }
    public decimal? CurrentRatePerHour { get; init; }
    public decimal? ForecastAtPeriodEnd { get; init; }
    public string Unit { get; init; } = "";
    public bool Exact { get; init; }
    public DataOrigin Origin { get; init; } = new DataOrigin();
}
