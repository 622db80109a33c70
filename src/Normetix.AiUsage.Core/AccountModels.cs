/*
 * Immutable, init-only records that describe an AI account, its rate-limit buckets with primary
 * and secondary windows and credits, daily token totals and an activity summary. Nullable members
 * keep a missing value distinct from zero or false, while non-nullable strings start with fixed
 * default text instead of null.
 */
using System.Text.Json.Serialization;

namespace Normetix.AiUsage.Core;

public sealed record AccountInfo
{
    public string MaskedEmail { get; init; } = "—";
    public string AuthType { get; init; } = "unknown";
    public string PlanType { get; init; } = "—";
    public string AccountKey { get; init; } = "";
    public DataOrigin Origin { get; init; } = new();
}

public sealed record QuotaModelIdentity
{
    public string Name { get; init; } = "";
    public string SourceField { get; init; } = "";
}

public sealed record LimitWindow
{
    public QuotaModelIdentity? ModelIdentity { get; init; }
    public double? UsedPercent { get; init; }               // 0~100
    public long?   WindowDurationMins { get; init; }
    public long?   ResetsAt { get; init; }                  // Unix seconds, nullable

    /// <summary>
    /// Computed on every read, so JsonIgnore keeps it out of System.Text.Json output; UsedPercent
    /// 40 gives 60, 130 is clamped to 0 rather than -30, and a null UsedPercent gives null.
    /// </summary>
    [JsonIgnore]
    public double? RemainingPercent => UsedPercent is { } u ? Math.Max(0, 100 - u) : null;
}

public sealed record CreditInfo
{
    public bool?   HasCredits { get; init; }
    public bool?   Unlimited  { get; init; }
    public string? Balance    { get; init; }
}

public sealed record RateBucket
{
    /// <summary>
    /// Starts as an empty identity instead of null, unlike the optional ModelIdentity on
    /// LimitWindow.
    /// </summary>
    public QuotaModelIdentity ModelIdentity { get; init; } = new();
    public string LimitId { get; init; } = "";
    public string? LimitName { get; init; }
    public string? PlanType { get; init; }
    /// <summary>
    /// Either window may be absent independently of the other.
    /// </summary>
    public LimitWindow? Primary { get; init; }
    public LimitWindow? Secondary { get; init; }
    public CreditInfo? Credits { get; init; }
    public string? ReachedType { get; init; }
    public DataOrigin Origin { get; init; } = new();
}

public sealed record DailyTokenBucket
{
    public string StartDate { get; init; } = "";          // local "yyyy-MM-dd"
    public long? Tokens { get; init; }                    // this day's sum of last_token_usage.total_tokens
}

public sealed record ActivitySummary
{
    public long? LifetimeTokens { get; init; }
    public long? PeakDailyTokens { get; init; }
    public long? LongestRunningTurnSec { get; init; }
    public long? CurrentStreakDays { get; init; }
    public long? LongestStreakDays { get; init; }
    public DataOrigin Origin { get; init; } = new();
}
