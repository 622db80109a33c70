/*
 * Immutable records and enums describing catalog entries for models, per-thread model
 * recommendations, requests to apply a recommended model and reasoning effort, and the outcomes of
 * single and batched applies. Each ModelApplyResult carries the request it answers. A batch result
 * gathers those results together with counts, a mode and an observation time. Plain strings, not
 * enums, hold the recommendation state that decides availability.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Normetix.AiUsage.Core;

public sealed record ModelCatalogEntry
{
    public string Id { get; init; } = "";
    public string? DisplayName { get; init; }
    public string? UpgradeModel { get; init; }
    public long? RetirementAt { get; init; }
    public bool IsVisible { get; init; }
    public bool SupportsText { get; init; }
    public bool SupportsImages { get; init; }
    /// <summary>
    /// Defaults to an empty list, so readers get no efforts rather than null unless null is
    /// assigned explicitly.
    /// </summary>
    public IReadOnlyList<string> SupportedReasoningEfforts { get; init; } = [];
}

public sealed record ModelRecommendation
{
    /// <summary>
    /// State and ReasonCode both default to "insufficient_evidence", so a freshly built record
    /// never counts as available.
    /// </summary>
    public string State { get; init; } = "insufficient_evidence";
    public string ReasonCode { get; init; } = "insufficient_evidence";
    public string? Model { get; init; }
    public string? ReasoningEffort { get; init; }
    public double? Confidence { get; init; }
    public IReadOnlyList<string> Evidence { get; init; } = [];
    public DataOrigin Origin { get; init; }
        = DataOrigin.Missing("Local non-content thread aggregates");

    /// <summary>
    /// Left out of JSON because it is derived. It is true only when State is exactly "available"
    /// (ordinal, case-sensitive) and both Model and ReasoningEffort are non-blank. For example,
    /// State "available" with ReasoningEffort " " gives false.
    /// </summary>
    [JsonIgnore]
    public bool IsAvailable => State == "available"
        && !string.IsNullOrWhiteSpace(Model)
        && !string.IsNullOrWhiteSpace(ReasoningEffort);
}

public sealed record ModelApplyRequest
{
    public string ThreadId { get; init; } = "";
    public string ExpectedModel { get; init; } = "";
    public string ExpectedReasoningEffort { get; init; } = "";
    public string ExecutionSource { get; init; } = "app-server-api";
}

public enum ProductionFreshness { Fresh, Stale, Missing }

public enum ModelApplyOutcome { Succeeded, Failed, MixedRequest, DuplicateRequest, AmbiguousVerification }

public enum ModelApplyMode { AppServerApi, RejectedStale }

public sealed record ModelApplyResult
{
    public ModelApplyRequest Request { get; init; } = new();
    public bool Success { get; init; }
    public ModelApplyOutcome Outcome { get; init; }
    public string Message { get; init; } = "";

    /// <summary>
    /// This is the only factory that sets Success to true.
    /// </summary>
    public static ModelApplyResult Succeeded(ModelApplyRequest request, string message)
        => new() { Request = request, Success = true, Outcome = ModelApplyOutcome.Succeeded, Message = message };

    /// <summary>
    /// Success keeps its default of false whatever outcome is passed, so MixedRequest,
    /// DuplicateRequest or AmbiguousVerification all still read as non-successes. The outcome
    /// defaults to Failed.
    /// </summary>
    public static ModelApplyResult FailedResult(ModelApplyRequest request, string message, ModelApplyOutcome outcome = ModelApplyOutcome.Failed)
        => new() { Request = request, Outcome = outcome, Message = message };
}

public sealed record ModelApplyBatchResult
{
    public int RequestedCount { get; init; }
    public int AppliedCount { get; init; }
    public int SkippedCount { get; init; }
    public int FailedCount { get; init; }
    public int ActiveWriterCount { get; init; }
    public int RecommendationChangedCount { get; init; }
    public bool IdentityChanged { get; init; }
    public ModelApplyMode Mode { get; init; }
    public DateTimeOffset ObservedAtUtc { get; init; }
    public IReadOnlyList<ModelApplyResult> Results { get; init; } = [];

    /// <summary>
    /// All counts are zero, IdentityChanged is false and Results is empty, which describes a batch
    /// that attempted nothing.
    /// </summary>
    public static ModelApplyBatchResult Empty(DateTimeOffset observedAt, ModelApplyMode mode) => new() { ObservedAtUtc = observedAt, Mode = mode };
}

public sealed record TurnInfo
{
    public string Id { get; init; } = "";
    public string Status { get; init; } = "unknown";
    public DateTimeOffset? StartedAt { get; init; }
    public DateTimeOffset? CompletedAt { get; init; }
    public long? DurationMs { get; init; }
    public TokenTotals? Tokens { get; init; }
    /// <summary>
    /// Unlike ModelRecommendation, Origin here defaults to a plain new instance rather than
    /// DataOrigin.Missing.
    /// </summary>
    public DataOrigin Origin { get; init; } = new();
}
