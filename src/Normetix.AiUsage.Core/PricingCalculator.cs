/*
 * Prices one token usage event against one pricing profile in one of four modes and returns a
 * CostBreakdown. Every path first checks that the profile applies to the event, then selects
 * short- or long-context rates. Exact mode prices each reported token category and tool use. The
 * two estimate modes price only the total token count. MixedExactAndEstimated calls Calculate
 * again in Exact mode and, if that yields no cost, in ConservativeEstimate mode. Any failed check
 * returns a breakdown in Unavailable mode with the reason in Assumptions.
 */
namespace Normetix.AiUsage.Core;

public static class PricingCalculator
{
    const decimal Million = 1_000_000m;

    public static CostBreakdown Calculate(TokenUsageEvent usage, PricingProfile profile, CostCalculationMode mode, TokenAllocation? allocation = null)
    {
        ArgumentNullException.ThrowIfNull(usage);
        ArgumentNullException.ThrowIfNull(profile);
        // Null model, tier and context class are passed to AppliesAt as "", "standard" and
        // "unknown".
        if (!profile.AppliesAt(usage.TimestampUtc, usage.Model ?? "", usage.ServiceTier?? "standard", usage.ContextClass ?? "unknown")) return Unavailable("No pricing profile is effective at the event timestamp.");
        var longContext = string.Equals(usage.ContextClass, "long", StringComparison.OrdinalIgnoreCase);
        if (mode == CostCalculationMode.MixedExactAndEstimated)
        {
            // Exact categories where the event has them, otherwise the conservative upper bound.
            var exact = Calculate(usage, profile, CostCalculationMode.Exact, allocation);
            var chosen = exact.ApiEquivalentCost.HasValue ? exact : Calculate(usage, profile, CostCalculationMode.ConservativeEstimate, allocation);
            // Only a priced result is relabelled as the mixed mode. An unavailable result keeps
            // the Unavailable mode and its reason.
            return chosen.ApiEquivalentCost.HasValue ? chosen with { Mode = mode } : chosen;
        }
        var knownContextClass = string.Equals(usage.ContextClass, "short", StringComparison.OrdinalIgnoreCase) || longContext;
        (decimal Input, decimal CachedInput, decimal CacheWrite, decimal Output) rates = longContext ? (profile.LongContextInputRatePerMillion, profile.LongContextCachedInputRatePerMillion, profile.LongContextCacheWriteRatePerMillion, profile.LongContextOutputRatePerMillion) : (profile.InputRatePerMillion, profile.CachedInputRatePerMillion, profile.CacheWriteRatePerMillion, profile.OutputRatePerMillion);

        if (mode == CostCalculationMode.Exact)
        {
            // An unknown or missing context class is allowed only when all four short-context
            // rates equal their long-context rates, so that either choice gives the same price.
            if (!knownContextClass && (profile.InputRatePerMillion!=profile.LongContextInputRatePerMillion || profile.CachedInputRatePerMillion!=profile.LongContextCachedInputRatePerMillion || profile.CacheWriteRatePerMillion!=profile.LongContextCacheWriteRatePerMillion || profile.OutputRatePerMillion!=profile.LongContextOutputRatePerMillion)) return Unavailable("The event has no defensible short- or long-context pricing class.");
            // InputTokens includes cached tokens, so cached may not exceed input. Cached tokens
            // are later subtracted so they are not priced twice.
            if (usage.InputTokens is null || usage.CachedInputTokens is null || usage.CacheWriteTokens is null || usage.OutputTokens is null || usage.InputTokens < 0 || usage.CachedInputTokens < 0 || usage.CacheWriteTokens < 0 || usage.OutputTokens < 0 || (usage.CachedInputTokens > usage.InputTokens)) return Unavailable("Exact token categories are incomplete.");
            // One tool category without a rate makes the whole event unavailable instead of
            // silently pricing that category at zero.
            if (usage.ToolUsage.Keys.Any(key => !profile.ToolRates.ContainsKey(key))) return Unavailable("An observed tool category has no effective price in this profile.");
            // Example: 1,000,000 input tokens, of which 200,000 are cached, at input rate 2 and
            // cached rate 0.5 give input 800,000 / 1,000,000 × 2 = 1.6 and cached 0.1.
            var input = Money(usage.InputTokens.Value - usage.CachedInputTokens.Value, rates.Input); var cached = Money(usage.CachedInputTokens.Value, rates.CachedInput); var cacheWrite = Money(usage.CacheWriteTokens.Value, rates.CacheWrite); var output = Money(usage.OutputTokens.Value, rates.Output); var tool = ToolCost(usage, profile);
            return new CostBreakdown { InputCost = input, CachedInputCost = cached, CacheWriteCost = cacheWrite, OutputCost = output, ToolCost = tool, ApiEquivalentCost = input + cached + cacheWrite + output + tool, Mode = mode, Assumptions = "Exact exposed categories; reasoning tokens are already included in output and are not added again.", Origin = DataOrigin.Local("Exact managed token event and versioned official pricing profile", usage.TimestampUtc) };
        }
        // Both estimate modes below use only TotalTokens, so a missing or negative total stops
        // them.
        if (usage.TotalTokens is null || usage.TotalTokens < 0) return Unavailable("A nonnegative total token count is unavailable.");
        if (mode == CostCalculationMode.ConservativeEstimate)
        {
            // With an unknown context class the maximum is taken over all eight rates. Example:
            // 500,000 tokens at a highest rate of 8 give 4.
            var maximum = knownContextClass ? new[] { rates.Input, rates.CachedInput, rates.CacheWrite, rates.Output }.Max() : new[] { profile.InputRatePerMillion, profile.CachedInputRatePerMillion, profile.CacheWriteRatePerMillion, profile.OutputRatePerMillion, profile.LongContextInputRatePerMillion, profile.LongContextCachedInputRatePerMillion, profile.LongContextCacheWriteRatePerMillion, profile.LongContextOutputRatePerMillion }.Max();
            var conservative = Money(usage.TotalTokens.Value, maximum);
            return new CostBreakdown { ApiEquivalentCost = conservative, Mode = mode, Assumptions = knownContextClass ? "All observed total tokens are priced at the highest applicable token rate; this is an upper-bound estimate, not an actual charge." : "The context pricing class is unavailable, so all observed tokens are priced at the highest short- or long-context rate; this is an upper-bound estimate, not an actual charge.", Origin = new DataOrigin { Kind = "Estimated", Source = "Observed total tokens + versioned pricing profile", CollectedAt = usage.TimestampUtc, Formula = "totalTokens / 1,000,000 × maximum applicable token rate", Confidence = 0.4 } };
        }
        if (mode == CostCalculationMode.UserDefinedAllocationEstimate)
        {
            // A null allocation is replaced with a default-constructed TokenAllocation. Its shares
            // still have to pass the check below.
            allocation ??= new TokenAllocation();
            if (!knownContextClass && (profile.InputRatePerMillion!=profile.LongContextInputRatePerMillion || profile.CachedInputRatePerMillion!=profile.LongContextCachedInputRatePerMillion || profile.CacheWriteRatePerMillion!=profile.LongContextCacheWriteRatePerMillion || profile.OutputRatePerMillion!=profile.LongContextOutputRatePerMillion)) return Unavailable("The event has no defensible short- or long-context pricing class.");
            // The comparison is exact decimal equality. Shares of 0.25 × 4 pass, but three shares
            // of 0.3333 do not.
            if (allocation.Sum != 1m || new[]{allocation.InputShare,allocation.CachedInputShare,allocation.CacheWriteShare,allocation.OutputShare}.Any(x=>x<0)) return Unavailable("User allocation shares must be nonnegative and sum exactly to one.");
            // Example: 1,000,000 total tokens with an input share of 0.7 at input rate 2 give an
            // input cost of 1.4. Tool usage is not priced in this mode.
            var total = (decimal)usage.TotalTokens.Value; var input = total * allocation.InputShare / Million * rates.Input; var cached = total * allocation.CachedInputShare / Million * rates.CachedInput; var cacheWrite = total * allocation.CacheWriteShare / Million * rates.CacheWrite; var output = total * allocation.OutputShare / Million * rates.Output;
            return new CostBreakdown { InputCost=input, CachedInputCost=cached, CacheWriteCost=cacheWrite, OutputCost=output, ToolCost=0, ApiEquivalentCost=input+cached+cacheWrite+output, Mode=mode, Assumptions=FormattableString.Invariant($"User allocation input={allocation.InputShare:P2}, cached={allocation.CachedInputShare:P2}, cache-write={allocation.CacheWriteShare:P2}, output={allocation.OutputShare:P2}."), Origin=new DataOrigin{Kind="Estimated",Source="Observed total tokens + user-defined allocation + versioned pricing profile",CollectedAt=usage.TimestampUtc,Formula="allocated token categories × effective per-million rates",Confidence=0.5} };
        }
        return Unavailable("Cost calculation mode is unavailable.");
    }

    /// <summary>
    /// Dividing by one million before multiplying keeps the rate as a per-million price. Decimal
    /// division keeps 1 / 1,000,000 exact.
    /// </summary>
    static decimal Money(long tokens, decimal rate) => tokens / Million * rate;
    static decimal ToolCost(TokenUsageEvent usage, PricingProfile profile)
    {
        decimal total = 0;
        // Negative counts and negative rates are skipped rather than subtracted from the total.
        foreach (var (type, count) in usage.ToolUsage) if (count >= 0 && profile.ToolRates.TryGetValue(type, out var rate) && rate >= 0) total += count * rate;
        return total;
    }
    /// <summary>
    /// ApiEquivalentCost is left unset. Callers detect an unavailable result by checking HasValue.
    /// </summary>
    static CostBreakdown Unavailable(string reason) => new CostBreakdown { Mode = CostCalculationMode.Unavailable, Assumptions = reason, Origin = DataOrigin.Missing("Versioned pricing profile", reason) };
}
