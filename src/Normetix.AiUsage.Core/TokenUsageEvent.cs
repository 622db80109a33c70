/*
 * Records the token counts one usage event reported for an account at an instant, with the model,
 * tier and context class that PricingProfile.AppliesAt takes as its keys, plus per-tool counts and
 * the data's origin.
 */
using System;
using System.Collections.Generic;

namespace Normetix.AiUsage.Core;

public sealed record TokenUsageEvent
{
    public string EventId { get; init; } = "";
    public string AccountKey { get; init; } = "";

    public string? ManagedJobId { get; init; }
    public string? ThreadId { get; init; }
    public string? TurnId { get; init; }

    public DateTimeOffset TimestampUtc { get; init; }

    public string Model { get; init; } = "";
    /// <summary>
    /// Defaults to empty, unlike the profile's "standard", so an event whose tier is never set
    /// matches no profile with a non-empty tier.
    /// </summary>
    public string ServiceTier { get; init; } = "";
    public string ContextClass { get; init; } = "";

    /// <summary>
    /// Nullable so that an absent count can be told apart from zero.
    /// </summary>
    public long? InputTokens { get; init; }
    public long? CachedInputTokens { get; init; }
    public long? CacheWriteTokens { get; init; }
    public long? OutputTokens { get; init; }
    public long? ReasoningTokens { get; init; }
    public long? TotalTokens { get; init; }

    public IReadOnlyDictionary<string, long> ToolUsage { get; init; }
        = new Dictionary<string, long>();

    public string SourceHost { get; init; } = "";

    public bool Managed { get; init; }
    public bool Exact { get; init; }
    public DataOrigin Origin { get; init; } = new();
}
