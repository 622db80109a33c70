/*
 * Aggregates cost, usage measurements and enforcement descriptions. PriceEvents picks the latest
 * matching profile for each event, prices the event through PricingCalculator.Calculate and sums
 * the results, stopping at the first event that cannot be priced. Measure turns one used value and
 * a limit into a MetricMeasurement with remaining amount, hourly rate and forecast.
 * DescribePrecision classifies how precisely a limit rule can stop processing.
 */
namespace Normetix.AiUsage.Core;

public static class UsageComparisonCalculator
{
    public static CostBreakdown PriceEvents(IEnumerable<TokenUsageEvent> events, IEnumerable<PricingProfile> profiles, CostCalculationMode mode, TokenAllocation? allocation = null)
    {
        ArgumentNullException.ThrowIfNull(events);
        ArgumentNullException.ThrowIfNull(profiles);
        // Profiles are materialized once because they are filtered again for every event.
        var priceList = profiles.ToArray();
        // Events are sorted by time and then ordinally by EventId so the first failing event,
        // which decides the returned reason, is reported the same way on every run.
        var usageEvents = events.OrderBy(item => item.TimestampUtc).ThenBy(item => item.EventId, StringComparer.Ordinal).ToArray();
        if (usageEvents.Length == 0)
            return new CostBreakdown { Mode = CostCalculationMode.Unavailable, Assumptions = "No token events exist in the selected interval.", Origin = DataOrigin.Missing("token_events") };
        decimal input = 0, cached = 0, cacheWrite = 0, output = 0, tools = 0, total = 0; bool complete = true;
        foreach (var usage in usageEvents)
        {
            // Pricing is selected per event, not once for an entire reconciliation interval.
            var profile = priceList.Where(candidate => candidate.AppliesAt(usage.TimestampUtc, usage.Model ?? "", usage.ServiceTier ?? "standard", usage.ContextClass ?? "unknown")).OrderByDescending(candidate => candidate.EffectiveAtUtc).FirstOrDefault();
            if (profile is null) return new CostBreakdown { Mode = CostCalculationMode.Unavailable, Assumptions = "At least one event has no effective model, tier, and context pricing profile.", Origin = DataOrigin.Missing("pricing_profiles") };
            var calculated = PricingCalculator.Calculate(usage, profile, mode, allocation);
            // A single unpriced event makes the whole total unavailable. Its own reason follows
            // the prefix.
            if (!calculated.ApiEquivalentCost.HasValue) return calculated with { Assumptions = "Mixed-model total is unavailable. " + calculated.Assumptions };
            // Estimate modes leave categories null, which are added as zero. Only the total is
            // meaningful for those modes.
            total += calculated.ApiEquivalentCost.Value; input += calculated.InputCost ?? 0; cached += calculated.CachedInputCost ?? 0; cacheWrite += calculated.CacheWriteCost ?? 0; output += calculated.OutputCost ?? 0; tools += calculated.ToolCost ?? 0;
        }
        bool exact = mode == CostCalculationMode.Exact;
        // Category totals are exposed only in Exact mode. Confidence is 1.0 for Exact, 0.4 for
        // ConservativeEstimate and 0.5 for every other mode. CollectedAt is the latest event
        // timestamp.
        return new CostBreakdown { InputCost = exact ? input : null, CachedInputCost = exact ? cached : null, CacheWriteCost = exact ? cacheWrite : null, OutputCost = exact ? output : null, ToolCost = exact ? tools : null, ApiEquivalentCost = total, Mode = mode, Assumptions = exact ? "Each event was priced with the matching profile effective at its timestamp; reasoning output was not added twice." : "Each event was estimated independently with the matching profile effective at its timestamp.", Origin = new DataOrigin { Kind = exact ? "Calculated from official snapshots" : "Estimated", Source = "token_events + versioned pricing_profiles", CollectedAt = usageEvents.Max(item => item.TimestampUtc), Formula = "sum(per-event input + cached input + cache write + output + supported tool cost)", Confidence = exact ? 1.0 : (mode == CostCalculationMode.ConservativeEstimate ? 0.4 : 0.5) } };
    }

    public static MetricMeasurement Measure(UsageMetricKind metric, decimal? used, decimal? configuredLimit, string unit, bool exact, DataOrigin origin, ResolvedUsageInterval interval)
    {
        // Remaining is clamped at zero. For example, a limit of 100 with 130 used gives 0, not
        // -30.
        decimal? remaining = used is null || configuredLimit is null ? null : Math.Max(0, configuredLimit.Value - used.Value);
        // A negative elapsed time is treated as zero, which leaves the rate null instead of
        // dividing by zero.
        var elapsedHours = (decimal)Math.Max(0, interval.Elapsed.TotalHours);
        decimal? rate = used is not null && elapsedHours > 0 ? used.Value / elapsedHours : null;
        decimal? forecast = null;
        // Forecast extrapolates the hourly rate over the whole period from the start. Example: 20
        // used in 4 hours gives 5 per hour, and a forecast end 24 hours after the start gives 120.
        if (rate is not null && interval.ForecastEndUtc is { } end && end > interval.StartUtc) forecast = rate.Value * (decimal)(end - interval.StartUtc).TotalHours;
        // A single reading is reported as value, minimum and maximum alike.
        return new MetricMeasurement(){Metric=metric,Value=used,Minimum=used,Maximum=used,ConfiguredLimit=configuredLimit,Remaining=remaining,NormalizedUtilizationPercent=UsagePolicyMath.NormalizedUtilization(used,configuredLimit),CurrentRatePerHour=rate,ForecastAtPeriodEnd=forecast,Unit=unit,Exact=exact,Origin=origin};
    }

    public static EnforcementPrecision DescribePrecision(LimitRule rule, bool liveTelemetryAvailable, bool upstreamOutputCapSupported)
    {
        ArgumentNullException.ThrowIfNull(rule);
        // Rules that are not hard stops are classified as warnings, whatever telemetry is
        // available.
        if (!rule.IsHardStop) return new EnforcementPrecision { Kind = "warning-only", Explanation = "The selected action does not stop processing." };
        // An exact stop needs an upstream output cap, live telemetry and a rule that allows no
        // overshoot.
        if (upstreamOutputCapSupported && liveTelemetryAvailable && rule.MaximumPossibleOvershoot == 0)
            return new EnforcementPrecision { Kind = "exact", MaximumPossibleOvershoot = 0, Explanation = "Preflight reserve and an upstream output cap prevent budget overshoot." };
        // With live telemetry but no exact guarantee, the rule's own overshoot bound is reported.
        if (liveTelemetryAvailable) return new EnforcementPrecision { Kind = "one-in-flight-response", MaximumPossibleOvershoot = rule.MaximumPossibleOvershoot, Explanation = upstreamOutputCapSupported ? "Live interruption is available, but enforcement includes the configured sampling and telemetry latency." : "The installed turn/start contract has no output-token cap; one in-flight response plus telemetry latency can overshoot the threshold." };
        // Without live telemetry the stop depends on delayed or estimated usage.
        return new EnforcementPrecision { Kind = "estimated", MaximumPossibleOvershoot = rule.MaximumPossibleOvershoot, Explanation = "Only delayed or estimated usage is available; the stop is not mathematically exact." };
    }
}
