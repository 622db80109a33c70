/*
 * Immutable records hold one collected snapshot of account usage, per-thread metadata and token
 * counts, and ThreadSources reduces a raw thread-source string to a fixed label. Properties are
 * init-only, so an instance is filled once through an object initializer and changed only through
 * a with-expression.
 */
namespace Normetix.AiUsage.Core;

public sealed record AccountSnapshot
{
    public DateTimeOffset CollectedAt { get; init; }
    public AccountInfo Account { get; init; } = new();
    /// <summary>
    /// List and nested-object properties default to empty instances rather than null, so callers
    /// can read and enumerate them without null checks when an initializer leaves them out.
    /// </summary>
    public IReadOnlyList<RateBucket> Buckets { get; init; } = Array.Empty<RateBucket>();
    public long? AvailableResetCredits { get; init; }
    public ActivitySummary Activity { get; init; } = new();
    public IReadOnlyList<DailyTokenBucket> DailyUsage { get; init; } = Array.Empty<DailyTokenBucket>();
    public string CodexVersion { get; init; } = "";
}

public sealed record TokenTotals
{
    /// <summary>
    /// Counts are nullable, so an unknown value stays distinct from a measured zero.
    /// </summary>
    public long? Input { get; init; }
    public long? CachedInput { get; init; }
    public long? Output { get; init; }
    public long? ReasoningOutput { get; init; }
    public long? Total { get; init; }
    public DataOrigin Origin { get; init; } = new();
    public bool MayIncludeInheritedHistory { get; init; }
}

public sealed record ThreadInfo
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = Persian.Message("عنوان در دسترس نیست");
    public string TitleQuality { get; init; } = "none";
    public bool IsInternalAutoReview { get; init; }
    public string Source { get; init; } = "unknown";
    public string? ThreadSource { get; init; }
    public string? Project { get; init; }
    public string? Model { get; init; }
    public string? ReasoningEffort { get; init; }
    public string? ServiceTier { get; init; }
    public DateTimeOffset? ReadReceiptObservedAtUtc { get; init; }
    public DateTimeOffset? CreatedAt { get; init; }
    public DateTimeOffset? UpdatedAt { get; init; }
    public string Status { get; init; } = "unknown";
    public string? ParentId { get; init; }
    public string? ForkedFromId { get; init; }
    public bool IsArchived { get; init; }
    public long? TurnCount { get; init; }
    public long? CompletedTurnCount { get; init; }
    public long? FailedTurnCount { get; init; }
    public long? InterruptedTurnCount { get; init; }
    public long? AverageTurnDurationMs { get; init; }
    public TokenTotals? Tokens { get; init; }
    public DataOrigin Origin { get; init; } = new();
    /// <summary>
    /// System.Text.Json skips this property, so the path stays on the in-memory object but is not
    /// written out when the record is serialized.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? RolloutPath { get; init; }
}

public static class ThreadSources
{
    public const string User = "user";
    public const string Other = "other";

    /// <summary>
    /// Returns null for null, empty, or whitespace-only input of at most 128 characters. Otherwise
    /// only an exact, case-sensitive "user" maps to User, and anything else maps to Other,
    /// including "User" or a whitespace-only string longer than 128 characters.
    /// </summary>
    public static string? Classify(string? value)
    {
        if (value is null || value.Length == 0 || value.Length <= 128 && string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return string.Equals(value, User, StringComparison.Ordinal) ? User : Other;
    }
}
