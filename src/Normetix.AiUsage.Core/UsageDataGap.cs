namespace Normetix.AiUsage.Core;

/// <summary>
/// Represents a span of time where the app observed ambiguous or unavailable
/// data. Gaps are never filled from prior values, paths, plans, memory, or
/// model picker state — they make uncertainty explicit.
/// </summary>
public sealed record UsageDataGap
{
    /// <summary>Stable gap identifier.</summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    /// <summary>Account this gap applies to.</summary>
    public string AccountKey { get; init; } = "";

    /// <summary>Metric the gap concerns; null for general gaps.</summary>
    public UsageMetricKind? Metric { get; init; }

    /// <summary>Start of the window with unknown or unstable data.</summary>
    public DateTimeOffset StartUtc { get; init; }

    /// <summary>End of the window with unknown or unstable data (inclusive/exclusive is source-defined).</summary>
    public DateTimeOffset EndUtc { get; init; }

    /// <summary>Adapter or component that reported the gap.</summary>
    public string Source { get; init; } = "";

    /// <summary>Human-readable reason for the gap.</summary>
    public string Reason { get; init; } = "";

    /// <summary>Timestamp when the gap was later reconciled or null if unresolved.</summary>
    public DateTimeOffset? ResolvedAtUtc { get; init; }

    /// <summary>Provenance captured when the gap was observed.</summary>
    public DataOrigin Origin { get; init; } = new();
}
