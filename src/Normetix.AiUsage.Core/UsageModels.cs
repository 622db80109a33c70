/*
 * Immutable records for source-coverage observations, job registration outcomes and policy-state
 * release counts; their settable members default to empty strings, empty lists or new instances
 * rather than null.
 */
using System.Text.Json;

namespace Normetix.AiUsage.Core;

public sealed record UsageSourceCoverage
{
    /// <summary>
    /// Each instance gets a fresh 32-hex-digit GUID with no hyphens unless the initializer sets
    /// one.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string AccountKey { get; init; } = "";
    public string ExecutionSource { get; init; } = "";
    public EnforcementCoverageKind Coverage { get; init; }
    public DateTimeOffset ObservedAtUtc { get; init; }
    public DateTimeOffset? ValidThroughUtc { get; init; }
    public string Note { get; init; } = "";
    public DataOrigin Origin { get; init; } = new();
}

public sealed record ManagedJobRegistrationResult
{
    public bool Accepted { get; init; }
    public bool Idempotent { get; init; }
    public string Reason { get; init; } = "";
    public ManagedJob Job { get; init; } = new();
    public IReadOnlyList<string> BlockingRuleIds { get; init; } = [];
    public decimal ExistingReservedAmount { get; init; }

    /// <summary>
    /// Each preset builds a new instance on every access; Conflict and Blocked leave Accepted false
    /// and Job empty, so callers can fill in details with a with-expression.
    /// </summary>
    public static ManagedJobRegistrationResult Registered => new() { Accepted = true, Reason = "registered" };
    public static ManagedJobRegistrationResult Conflict => new() { Reason = "policy state changed since evaluation" };
    public static ManagedJobRegistrationResult Blocked => new() { Reason = "reservation exceeds the remaining allowance" };
}

public sealed record PolicyStateReleaseResult
{
    public int ReleasedLatches { get; init; }
    public int ExpiredOverrides { get; init; }
}
