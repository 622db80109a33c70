/*
 * Holds the per-million-token prices for one model, service tier and context class, with separate
 * long-context rates, per-tool rates and a validity window. AppliesAt decides whether the profile
 * covers a given instant and usage key. The rate fields are only stored here; nothing in this
 * record computes a cost from them.
 */
using System;
using System.Collections.Generic;

namespace Normetix.AiUsage.Core;

public sealed record PricingProfile
{
    /// <summary>
    /// Defaults to a fresh GUID written as 32 hex digits without hyphens; a copy made with a `with`
    /// expression keeps the source's Id rather than getting a new one.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string ProfileName { get; init; } = "";

    public string Model { get; init; } = "";
    public string ServiceTier { get; init; } = "standard";
    public string ContextClass { get; init; } = "short";

    public decimal InputRatePerMillion { get; init; }
    public decimal CachedInputRatePerMillion { get; init; }
    public decimal CacheWriteRatePerMillion { get; init; }
    public decimal OutputRatePerMillion { get; init; }

    public decimal LongContextInputRatePerMillion { get; init; }
    public decimal LongContextCachedInputRatePerMillion { get; init; }
    public decimal LongContextCacheWriteRatePerMillion { get; init; }
    public decimal LongContextOutputRatePerMillion { get; init; }

    /// <summary>
    /// Empty by default, so a profile with no tool rates still exposes a non-null map.
    /// </summary>
    public IReadOnlyDictionary<string, decimal> ToolRates { get; init; }
        = new Dictionary<string, decimal>();

    public DateTimeOffset EffectiveAtUtc { get; init; }
    public DateTimeOffset? ExpiresAtUtc { get; init; }
    public string SourceUrl { get; init; } = "";
    public DateTimeOffset LastVerifiedAtUtc { get; init; }
    public bool UserOverride { get; init; }
    public string Notes { get; init; } = "";
    public bool AppliesAt(
        DateTimeOffset instant,
        string model,
        string serviceTier,
        string contextClass)
    {
        // Model and tier must match ignoring case; the context class matches when equal or when
        // the profile's class is "all" or "short-and-long". The window is half-open: an instant
        // equal to ExpiresAtUtc no longer applies, so two profiles sharing that boundary never
        // both match, and a null expiry never ends.
        return string.Equals(Model, model, StringComparison.OrdinalIgnoreCase)
            && string.Equals(
                ServiceTier,
                serviceTier,
                StringComparison.OrdinalIgnoreCase)
            && (string.Equals(
                    ContextClass,
                    contextClass,
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    ContextClass,
                    "all",
                    StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    ContextClass,
                    "short-and-long",
                    StringComparison.OrdinalIgnoreCase))
            && instant >= EffectiveAtUtc
            && (!ExpiresAtUtc.HasValue || instant < ExpiresAtUtc.Value);
    }
}
