/*
 * Builds one fixed pricing profile for a single model and service tier, with separate
 * per-million-token rates for short and long context and a validity window. Only the verification
 * instant comes from the caller; every other value is constant.
 */
namespace Normetix.AiUsage.Core;

/// <summary>Seeded pricing data captured from the official rate card (UTC+3:30).</summary>
public static class InitialPricingProfiles
{
    public static PricingProfile Gpt56SolStandard(DateTimeOffset verifiedAtUtc)
    {
        // A fixed +3:30 offset, so the effective and expiry boundaries are midnight at this
        // offset, which becomes 20:30 UTC on the previous day after ToUniversalTime.
        var tehran = new TimeSpan(3, 30, 0);
        // The verification instant is converted to UTC too, so every timestamp on the profile
        // compares on the same basis.
        return new PricingProfile
        {
            Id = "official-gpt-5.6-sol-standard-2026-08-31",
            ProfileName = "OpenAI API standard pricing — GPT-5.6-Sol — 2026-08-31",
            Model = "gpt-5.6-sol",
            ServiceTier = "standard",
            ContextClass = "short-and-long",
            InputRatePerMillion = 4.00m,
            CachedInputRatePerMillion = 0.40m,
            CacheWriteRatePerMillion = 5.00m,
            OutputRatePerMillion = 20.00m,
            LongContextInputRatePerMillion = 8.00m,
            LongContextCachedInputRatePerMillion = 0.80m,
            LongContextCacheWriteRatePerMillion = 10.00m,
            LongContextOutputRatePerMillion = 30.00m,
            EffectiveAtUtc = new DateTimeOffset(2026, 8, 31, 0, 0, 0, tehran).ToUniversalTime(),
            ExpiresAtUtc = new DateTimeOffset(2026, 11, 22, 0, 0, 0, tehran).ToUniversalTime(),
            SourceUrl = "https://developers.openai.com/api/docs/pricing",
            LastVerifiedAtUtc = verifiedAtUtc.ToUniversalTime(),
            UserOverride = false,
            Notes = "Promotional short- and long-context standard rates shown by the official rate card through 2026-11-21; re-verify before expiry. Tool charges are unavailable for this token-only profile."
        };
    }
}
