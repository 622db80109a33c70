/*
 * Declares immutable records for a subscription renewal estimate and for per-plan advice together
 * with the usage coverage behind it; the renewal's string members default to "unknown" or empty
 * rather than null.
 */
namespace Normetix.AiUsage.Core;

// A concrete renewal value, or none when the provider metadata leaves it unknown.
public sealed record SubscriptionRenewal {
    public DateOnly? Date { get; init; }
    public string Source { get; init; } = "unknown";
    public bool Estimated { get; init; }
    public bool IsPast { get; init; }
    public string Note { get; init; } = "";
}

public sealed record SubscriptionPlanAdvice {
    public string Plan { get; init; }
    public string Status { get; init; } = "unknown";
    public string Rationale { get; init; } = "";
    public string Coverage { get; init; } = "";
    public int SampleCount { get; init; }
    public int CycleCount { get; init; }
    public int ObservedDays { get; init; }
    /// <summary>
    /// Nullable, so an unmeasured peak stays distinct from zero percent.
    /// </summary>
    public double? PeakPercent { get; init; }
    public bool SufficientCoverage { get; init; }
}
