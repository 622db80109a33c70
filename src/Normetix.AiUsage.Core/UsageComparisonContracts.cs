/*
 * Immutable record of one usage comparison for a resolved interval and quota bucket, pairing the
 * official percentage with quota-point, token and API-equivalent dollar measurements, trend
 * figures and coverage.
 */
namespace Normetix.AiUsage.Core;

public sealed record UsageComparison
{
    public ResolvedUsageInterval Interval { get; init; } = new();
    /// <summary>
    /// Has no default, so it stays null unless an initializer sets it.
    /// </summary>
    public string QuotaBucketId { get; init; }
    public string QuotaWindowKind { get; init; } = "primary";
    public decimal? OfficialCurrentPercent { get; init; }
    /// <summary>
    /// Each measurement starts with its metric kind and unit already set.
    /// </summary>
    public MetricMeasurement QuotaPoints { get; init; } = new() { Metric = UsageMetricKind.QuotaPercentagePointsConsumed, Unit = "pp" };
    public MetricMeasurement Tokens { get; init; } = new() { Metric = UsageMetricKind.TotalTokens, Unit = "tokens" };
    public MetricMeasurement ApiEquivalentUsd { get; init; } = new() { Metric = UsageMetricKind.ApiEquivalentUsd, Unit = "USD" };
    public decimal? ExpectedUsageByNow { get; init; }
    public decimal? SafeTrendDifference { get; init; }
    public TimeSpan? RemainingTime { get; init; }
    public string DataQuality { get; init; } = "";
    public DateTimeOffset? LastReceivedAtUtc { get; init; }
    /// <summary>
    /// Unless set, coverage defaults to monitoring only.
    /// </summary>
    public EnforcementCoverageKind Coverage { get; init; } = EnforcementCoverageKind.MonitoringOnly;
}
