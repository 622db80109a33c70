namespace Normetix.AiUsage.Core;

/// <summary>
/// One absolute token-total snapshot observed from a local provider artifact.
/// The value is cumulative for its thread/profile, not the delta itself.
/// </summary>
public sealed record LocalTokenObservation
{
    /// <summary>The account this observation is attributed to (auth identity).</summary>
    public string AccountKey { get; init; } = "";

    /// <summary>Provider-owned thread or session identifier.</summary>
    public string ThreadId { get; init; } = "";

    /// <summary>Timestamp recorded by the source artifact for this snapshot.</summary>
    public DateTimeOffset At { get; init; }

    /// <summary>Timestamp of the previous snapshot in the same cumulative stream.</summary>
    public DateTimeOffset? PreviousAt { get; init; }

    /// <summary>Cumulative total token count at this snapshot.</summary>
    public long? TotalTokens { get; init; }

    /// <summary>Non-negative total-token difference from the previous snapshot.</summary>
    public long? ObservedDelta { get; init; }

    /// <summary>True when cache lineage and week alignment make ObservedDelta safe for Codex attribution.</summary>
    public bool AttributionEligible { get; init; }

    /// <summary>Extraction provenance for the source artifact.</summary>
    public DataOrigin Origin { get; init; } = new();
}
