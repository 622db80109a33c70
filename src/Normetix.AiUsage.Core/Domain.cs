/*
 * Immutable records for window usage readings, lifetime token counts, a rolling token-activity
 * estimate and a forecast. Strings default to empty and origins to a new DataOrigin, so no
 * default-built instance has null members. RollingTokenActivity stores its token count as a
 * minimum–maximum range and derives status flags that JSON serialization skips.
 */
namespace Normetix.AiUsage.Core;

public sealed record WindowObservation
{
    public string AccountKey { get; init; } = "";
    public DateTimeOffset At { get; init; }
    public string LimitId { get; init; } = "";
    public string WindowKind { get; init; } = "primary";
    public double? UsedPercent { get; init; }
    public long? WindowDurationMins { get; init; }
    public long? ResetsAt { get; init; }
}

public sealed record ActivityObservation
{
    public string AccountKey { get; init; } = "";
    public DateTimeOffset At { get; init; }
    public long? LifetimeTokens { get; init; }
    public DataOrigin Origin { get; init; } = new();
}

public sealed record RollingTokenActivity
{
    public int ReadableHours { get; init; }
    public IReadOnlyDictionary<string, long> ThreadDeltas { get; init; } = new Dictionary<string, long>();
    /// <summary>
    /// Defaults to a twelve-hour span when not set.
    /// </summary>
    public TimeSpan Window { get; init; } = TimeSpan.FromHours(12);
    public DateTimeOffset? BoundaryAt { get; init; }
    public DateTimeOffset? StartBeforeAt { get; init; }
    public DateTimeOffset? StartAfterAt { get; init; }
    public DateTimeOffset? EndAt { get; init; }
    public long? MinimumTokens { get; init; }
    public long? MaximumTokens { get; init; }
    public DataOrigin Origin { get; init; } = new();

    /// <summary>
    /// Needs both bounds present, non-negative and ordered; for example, minimum 50 and maximum 40
    /// gives false.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsAvailable => MinimumTokens is { } minimum and >= 0 &&
        MaximumTokens is { } maximum and >= 0 &&
        minimum <= maximum;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsExact => IsAvailable && MinimumTokens == MaximumTokens;

    /// <summary>
    /// A known count only when both bounds match, as with 40 and 40 giving 40; any wider or invalid
    /// range yields null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public long? ExactTokens => IsExact ? MinimumTokens : null;
}

public sealed record Forecast
{
    public double? PercentPerHour { get; init; }
    public DateTimeOffset? ExhaustedAt { get; init; }
    public double? UnusedAtReset { get; init; }
    public DataOrigin Origin { get; init; } = new();
}
