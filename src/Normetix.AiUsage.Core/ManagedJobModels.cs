/*
 * Immutable records describing usage overrides, managed jobs and requests to start a managed run.
 * Only UsageOverride carries logic: IsActive decides from its own fields whether the override
 * applies at a given instant.
 */
namespace Normetix.AiUsage.Core;

public sealed record UsageOverride
{
    /// <summary>
    /// Each new instance gets a fresh 32-hex-digit GUID with no hyphens; a with-expression copies
    /// the existing Id instead of generating a new one.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string AccountKey { get; init; } = "";
    public string RuleId { get; init; } = "";
    public UsageMetricKind? Metric { get; init; }
    public decimal? MetricValue { get; init; }
    public decimal? Threshold { get; init; }
    public DateTimeOffset StartUtc { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    public int? RemainingManagedTasks { get; init; }
    public string User { get; init; } = "";
    public string Host { get; init; } = "";
    public string Reason { get; init; } = "";
    public string ApplicationVersion { get; init; } = "";
    public string? ManagedJobId { get; init; }
    public string Interface { get; init; } = "app-server";
    public bool Active { get; init; } = true;

    /// <summary>
    /// The time window is half-open, with the start inclusive and the expiry exclusive: with
    /// StartUtc 10:00 and ExpiresAtUtc 11:00, a check at 11:00 returns false. A null expiry or a
    /// null task count imposes no limit, while a count of zero or below deactivates the override
    /// even when Active is true.
    /// </summary>
    public bool IsActive(DateTimeOffset at)
        => Active && at >= StartUtc && (!ExpiresAtUtc.HasValue || at < ExpiresAtUtc.Value) && (!RemainingManagedTasks.HasValue || RemainingManagedTasks.Value > 0);
}

public sealed record ManagedJob
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string AccountKey { get; init; } = "";
    public ManagedJobStatus Status { get; init; }
    public DateTimeOffset RegisteredAtUtc { get; init; }
    public DateTimeOffset? StartedAtUtc { get; init; }
    public DateTimeOffset? FinishedAtUtc { get; init; }
    public string? ThreadId { get; init; }
    public string? TurnId { get; init; }
    public string Model { get; init; } = "";
    public string ReasoningEffort { get; init; } = "";
    public string ServiceTier { get; init; } = "standard";
    public string SourceHost { get; init; } = "";
    public string ExecutionSource { get; init; } = "normetix-managed";
    public string? StopRuleId { get; init; }
    public string? FinalReason { get; init; }
    public decimal ReservedAmount { get; init; }
    /// <summary>
    /// Nullable, so a job can hold a ReservedAmount with no metric saying what it measures.
    /// </summary>
    public UsageMetricKind? ReservedMetric { get; init; }
    public bool EphemeralThread { get; init; }
    public string Interface { get; init; } = "app-server";
    public int ActiveLatchesAtRegistration { get; init; }
    public int ActiveOverridesAtRegistration { get; init; }
    public int ConcurrentImmediateJobsAtRegistration { get; init; }
    public PolicyEnforcement Enforcement { get; init; }
    public ManagedJobConcurrency Concurrency { get; init; }
    public DataOrigin Origin { get; init; } = new();
}

public sealed record ManagedRunRequest
{
    public string Prompt { get; init; } = "";
    public string WorkingDirectory { get; init; } = "";
    public string Model { get; init; } = "";
    public string ReasoningEffort { get; init; } = "low";
    public string ServiceTier { get; init; } = "standard";
    public decimal ReserveAmount { get; init; }
    /// <summary>
    /// Unlike ManagedJob.ReservedMetric this is never null and defaults to TotalTokens, while
    /// ReserveAmount defaults to zero.
    /// </summary>
    public UsageMetricKind ReserveMetric { get; init; } = UsageMetricKind.TotalTokens;
    public bool EphemeralThread { get; init; }
}
