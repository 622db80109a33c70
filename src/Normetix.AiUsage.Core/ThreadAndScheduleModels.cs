/*
 * Immutable record types hold thread and schedule data: ThreadDetails pairs a ThreadInfo with its
 * turns, ScheduleInfo nests its ScheduleRun entries, and LocalCatalogResult groups threads,
 * schedules and notes. Collections default to empty lists and non-nullable strings to fixed
 * values, so an object built without initializers has no null members.
 */
namespace Normetix.AiUsage.Core;

public sealed record ThreadDetails
{
    public ThreadInfo Thread { get; init; } = new();
    public IReadOnlyList<TurnInfo> Turns { get; init; } = [];
    public bool HasMoreTurns { get; init; }
    public string? Note { get; init; }
}

public sealed record ScheduleRun
{
    public string Id { get; init; } = "";
    public string ScheduleId { get; init; } = "";
    public string? ThreadId { get; init; }
    public string? TurnId { get; init; }
    /// <summary>
    /// Defaults to the same "unknown" value that ScheduleInfo.Status uses, not to an empty string.
    /// </summary>
    public string Status { get; init; } = "unknown";
    public DateTimeOffset? StartedAt { get; init; }
    public DateTimeOffset? CompletedAt { get; init; }
    /// <summary>
    /// Stored on its own; the record never derives it from StartedAt and CompletedAt or checks it
    /// against them.
    /// </summary>
    public long? DurationMs { get; init; }
    public string? Model { get; init; }
    public TokenTotals? Tokens { get; init; }
    public DataOrigin Origin { get; init; } = new();
}

public sealed record ScheduleInfo
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "\u200Fعنوان در دسترس نیست";
    public string Status { get; init; } = "unknown";
    public string? Recurrence { get; init; }
    public DateTimeOffset? PreviousRun { get; init; }
    public DateTimeOffset? NextRun { get; init; }
    public string? Project { get; init; }
    public string? Destination { get; init; }
    public string? Model { get; init; }
    public IReadOnlyList<ScheduleRun> Runs { get; init; } = [];
    public DataOrigin Origin { get; init; } = new();
    public string? CoverageNote { get; init; }
}

public sealed record LocalCatalogResult
{
    public IReadOnlyList<ThreadInfo> Threads { get; init; } = [];
    public IReadOnlyList<ScheduleInfo> Schedules { get; init; } = [];
    public IReadOnlyList<string> Notes { get; init; } = [];
}
