/*
 * Holds one cost figure for an account, priced under a pricing profile and optionally linked to a
 * token event through TokenEventId; unless set otherwise, it is an API-equivalent amount in USD.
 */
namespace Normetix.AiUsage.Core;

public sealed record UsageCostEvent
{
    /// <summary>
    /// Each new instance gets a fresh GUID in "N" format (32 hex digits, no hyphens) unless an Id
    /// is given.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string AccountKey { get; init; } = "";
    public string? TokenEventId { get; init; }
    public string PricingProfileId { get; init; } = "";
    public DateTimeOffset TimestampUtc { get; init; }
    public UsageMetricKind Metric { get; init; } = UsageMetricKind.ApiEquivalentUsd;
    public decimal? Amount { get; init; }
    public string Currency { get; init; } = "USD";
    public CostBreakdown Breakdown { get; init; } = new();
    public DataOrigin Origin { get; init; } = new();
}
