/*
 * Records one policy decision on a limit rule for an account, with the action, the metric, its
 * value and threshold, and an optional managed job it applies to.
 */
namespace Normetix.AiUsage.Core;

public sealed record UsageLimitEvent
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string AccountKey { get; init; } = "";
    public string RuleId { get; init; } = "";
    public string? ManagedJobId { get; init; }
    public DateTimeOffset TimestampUtc { get; init; }
    /// <summary>
    /// Decision, Action and Metric have no initializer, so unless set they hold their enum's zero
    /// value.
    /// </summary>
    public PolicyDecisionKind Decision { get; init; }
    public LimitAction Action { get; init; }
    public UsageMetricKind Metric { get; init; }
    public decimal? MetricValue { get; init; }
    public decimal? Threshold { get; init; }
    public string Reason { get; init; } = "";
    public DataOrigin Origin { get; init; } = new();
}
