/*
 * Measures how far an account has progressed against a limit rule, records policy decisions as
 * limit events and queues background evaluation of managed token usage. MeasureRule finds the
 * rule's quota window in the snapshot and resolves the measurement interval. It then picks a data
 * source by metric kind: official snapshot fields, quota history, the local token-event ledger or
 * a forecast. The resulting value, completeness flag and origin go to
 * UsageComparisonCalculator.Measure. RecordPolicyDecision reads these measurements back from a
 * PolicyMetricSnapshot to persist one event per affected rule.
 */
using System.Collections.Concurrent;
using Normetix.AiUsage.Core;

namespace Normetix.AiUsage.Infrastructure;

public sealed partial class MonitorService : IMonitorService, IAsyncDisposable
{
    /// <summary>
    /// The optional overrides let a caller measure against a state or plan period other than the
    /// service's current State and its ActivePlanPeriod.
    /// </summary>
    public MetricMeasurement MeasureRule(
        LimitRule rule,
        AccountSnapshot snapshot,
        MonitorState? stateOverride = null,
        PlanPeriod? planOverride = null)
    {
        var state = stateOverride ?? State;
        var now = DateTimeOffset.UtcNow;
        // Null when the bucket or window is absent, or when the window's reset time differs from
        // the rule's expected reset; the interval is then resolved without a window.
        var ruleWindow = FindRuleWindow(rule, snapshot);
        var interval = UsagePolicyMath.ResolveInterval(
            rule.Period, now, planOverride ?? state.ActivePlanPeriod, ruleWindow);
        // An unavailable interval returns early without a value, so Measure and the threshold
        // comparison are skipped.
        if (interval.Label == "unavailable")
        {
            return new MetricMeasurement
            {
                Metric = rule.Metric,
                Unit = MetricUnit(rule.Metric),
                Origin = interval.Origin
            };
        }
        // These defaults (missing origin, no value, incomplete) stand for any metric kind that no
        // branch below handles.
        var origin = DataOrigin.Missing("managed policy measurement");
        decimal? value = null;
        var complete = false;
        if (rule.Metric == UsageMetricKind.OfficialUsedPercent)
        {
            if (ruleWindow?.UsedPercent is { } used)
            {
                value = (decimal)used;
            }
            // Complete only when the window reported a used percentage.
            complete = value is not null;
            origin = complete
                ? DataOrigin.Official("account/rateLimits/read", snapshot.CollectedAt)
                : DataOrigin.Missing("account/rateLimits/read");
        }
        else if (rule.Metric == UsageMetricKind.QuotaPercentagePointsConsumed)
        {
            // Without a bucket id the value stays null, so the origin below becomes Missing.
            if (rule.QuotaBucketId is not null)
            {
                (value, complete) = UsagePolicyMath.ObservedQuotaPoints(
                    state.History, snapshot.Account.AccountKey, rule.QuotaBucketId,
                    rule.QuotaWindowKind, interval.StartUtc, interval.EndUtc);
            }
            // A value that ObservedQuotaPoints flags as incomplete is still reported, but its
            // origin kind is Incomplete rather than Calculated.
            origin = value is null
                ? DataOrigin.Missing("window_observations")
                : new DataOrigin
                {
                    Kind = complete ? "Calculated from official snapshots" : "Incomplete",
                    Source = "account/rateLimits/read snapshots",
                    CollectedAt = snapshot.CollectedAt,
                    Formula = "sum nonnegative used-percent deltas by independent reset segment"
                };
        }
        else if (rule.Metric is UsageMetricKind.OutputTokens
            or UsageMetricKind.InputTokens
            or UsageMetricKind.CachedInputTokens
            or UsageMetricKind.TotalTokens)
        {
            // Only events flagged Managed count toward the rule.
            var events = _store.LoadTokenEvents(
                snapshot.Account.AccountKey, interval.StartUtc, interval.EndUtc, 20000).Where(item => item.Managed).ToArray();
            // The switch falls back to OutputTokens, so OutputTokens itself takes the default arm.
            var values = events.Select(item => rule.Metric switch
            {
                UsageMetricKind.TotalTokens => item.TotalTokens,
                UsageMetricKind.InputTokens => item.InputTokens,
                UsageMetricKind.CachedInputTokens => item.CachedInputTokens,
                _ => item.OutputTokens
            }).ToArray();
            // The earliest observation from the "normetix-managed" source marks where managed
            // event coverage begins; null when there is none.
            var firstCoverage = _store.LoadSourceCoverage(snapshot.Account.AccountKey, 5000)
                .Where(item => item.ExecutionSource == "normetix-managed")
                .OrderBy(item => item.ObservedAtUtc)
                .Select(item => (DateTimeOffset?)item.ObservedAtUtc)
                .FirstOrDefault();
            // Example: coverage starting 10:00 and an interval starting 09:00 makes the result
            // incomplete even if every event has the category.
            complete = firstCoverage is not null && interval.StartUtc >= firstCoverage && values.All(item => item is not null);
            // A single null category makes the whole value null instead of a partial sum. With no
            // events, All is true and Sum is 0, so an empty ledger yields 0.
            value = values.All(item => item is not null) ? values.Sum(item => (decimal)item!.Value) : null;
            origin = value is null
                ? DataOrigin.Missing("managed token_events")
                : new DataOrigin
                {
                    Kind = complete ? "Exact local record" : "Incomplete",
                    Source = "deduplicated managed thread/tokenUsage/updated events",
                    CollectedAt = events.LastOrDefault()?.TimestampUtc,
                    Formula = "sum selected exposed token category for Normetix-managed turns only",
                    Note = complete ? null : "The selected interval begins before managed event coverage or contains an incomplete category."
                };
        }
        else if (rule.Metric == UsageMetricKind.ApiEquivalentUsd)
        {
            var events = _store.LoadTokenEvents(
                    snapshot.Account.AccountKey, interval.StartUtc, interval.EndUtc, 20000)
                .Where(item => item.Managed).ToArray();
            var firstCoverage = _store.LoadSourceCoverage(snapshot.Account.AccountKey, 5000)
                .Where(item => item.ExecutionSource == "normetix-managed")
                .OrderBy(item => item.ObservedAtUtc)
                .Select(item => (DateTimeOffset?)item.ObservedAtUtc)
                .FirstOrDefault();
            // An interval with no events is priced as exact zero only when it starts at or after
            // coverage. Before coverage it is unavailable, because zero cannot be inferred. Any
            // events are priced with pricing profiles.
            var cost = events.Length == 0 && firstCoverage is not null && interval.StartUtc >= firstCoverage
                ? new CostBreakdown
                {
                    ApiEquivalentCost = 0m,
                    Mode = CostCalculationMode.Exact,
                    Origin = DataOrigin.Local("managed token event ledger", now),
                    Assumptions = "No managed token event is registered in the selected covered interval."
                }
                : events.Length == 0
                ? new CostBreakdown
                {
                    ApiEquivalentCost = null,
                    Mode = CostCalculationMode.Unavailable,
                    Origin = DataOrigin.Incomplete("managed token event ledger", now,
                        "The selected interval begins before exact managed token-event coverage; zero cannot be inferred."),
                    Assumptions = "An uncovered interval is unavailable rather than zero."
                }
                : UsageComparisonCalculator.PriceEvents(
                events, _store.LoadPricingProfiles(null, 1000), CostCalculationMode.Exact);
            // When exact pricing yields no cost for existing events, pricing is retried in mixed
            // exact-and-estimated mode.
            if (cost.ApiEquivalentCost is null && events.Length > 0)
            {
                cost = UsageComparisonCalculator.PriceEvents(
                    events, _store.LoadPricingProfiles(null, 1000), CostCalculationMode.MixedExactAndEstimated);
            }
            value = cost.ApiEquivalentCost;
            // Complete requires both exact pricing and covered start, so the mixed-mode retry
            // always gives an incomplete result.
            complete = cost.Mode == CostCalculationMode.Exact && firstCoverage is not null && interval.StartUtc >= firstCoverage;
            origin = cost.Origin;
        }
        else if (rule.Metric == UsageMetricKind.ActualApiSpendUsd)
        {
            // No spend source is read here, so this metric always has a null value and a Missing
            // origin.
            origin = DataOrigin.Missing(
                "official API billing source",
                "Actual API spend is independent from API-equivalent value and subscription price.");
        }
        else if (rule.Metric == UsageMetricKind.ChatGptCredits)
        {
            // The credit balance is a string taken from the bucket matching the rule's
            // QuotaBucketId.
            var credits = snapshot.Buckets.FirstOrDefault(item => item.LimitId == rule.QuotaBucketId)?.Credits?.Balance;
            // Invariant culture keeps the decimal separator independent of machine locale. A null
            // or unparsable balance falls to Missing.
            if (decimal.TryParse(credits, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var numeric))
            {
                value = numeric;
                complete = true;
                origin = DataOrigin.Official("account/rateLimits/read.credits", snapshot.CollectedAt);
            }
            else
            {
                origin = DataOrigin.Missing("account/rateLimits/read.credits");
            }
        }
        else if (rule.Metric is UsageMetricKind.RecentBurnRate
            or UsageMetricKind.ForecastAtPeriodEnd)
        {
            // History is narrowed to the same account, bucket and window kind, so the burn rate
            // reflects only this quota.
            var history = state.History.Where(item => item.AccountKey == snapshot.Account.AccountKey && item.LimitId == rule.QuotaBucketId
                && item.WindowKind == rule.QuotaWindowKind);
            var forecast = UsageMath.BuildForecast(history, now);
            if (rule.Metric == UsageMetricKind.RecentBurnRate)
            {
                if (forecast.PercentPerHour is { } rate)
                {
                    value = (decimal)rate;
                }
                else
                {
                    value = null;
                }
            }
            else
            {
                // Example: 40% used, a rate of 5 pp/h and 3 hours to projection end give 55. Once
                // the end has passed, Math.Max clamps the remaining hours to zero and the forecast
                // equals the current value.
                if (ruleWindow?.UsedPercent is { } current && forecast.PercentPerHour is { } rate
                    && interval.ForecastEndUtc is { } projectionEnd)
                {
                    value = (decimal)current + (decimal)rate *
                        (decimal)Math.Max(0, (projectionEnd - now).TotalHours);
                }
                else
                {
                    value = null;
                }
            }
            // Burn rate and forecast are estimates, so both are always marked incomplete.
            complete = false;
            origin = forecast.Origin;
        }
        // Measure combines the value with the rule threshold, unit, completeness, origin and
        // interval into the returned measurement.
        return UsageComparisonCalculator.Measure(
            rule.Metric,
            value,
            rule.Threshold,
            MetricUnit(rule.Metric),
            complete,
            origin,
            interval);
    }
    /// <summary>
    /// Token metrics, and any kind not listed, fall to "tokens".
    /// </summary>
    private static string MetricUnit(UsageMetricKind metric)
    {
        return metric switch
        {
            UsageMetricKind.OfficialUsedPercent => "%",
            UsageMetricKind.QuotaPercentagePointsConsumed => "pp",
            UsageMetricKind.ApiEquivalentUsd
                or UsageMetricKind.ActualApiSpendUsd => "USD",
            UsageMetricKind.ChatGptCredits => "credits",
            UsageMetricKind.RecentBurnRate => "pp/h",
            UsageMetricKind.ForecastAtPeriodEnd => "pp",
            _ => "tokens"
        };
    }
    /// <summary>
    /// "secondary" selects the Secondary window, and any other kind selects Primary. A rule with an
    /// expected reset gets null if the window is missing or resets at another time, so a
    /// rolled-over window is not measured as the expected one.
    /// </summary>
    private static LimitWindow? FindRuleWindow(LimitRule rule, AccountSnapshot snapshot)
    {
        var bucket = snapshot.Buckets.FirstOrDefault(item => item.LimitId == rule.QuotaBucketId);
        var window = rule.QuotaWindowKind == "secondary" ? bucket?.Secondary : bucket?.Primary;
        if (rule.ExpectedQuotaReset is { } expectedReset && window?.ResetsAt != expectedReset)
        {
            return null;
        }
        return window;
    }
    private void RecordPolicyDecision(string accountKey, string jobId,
        IReadOnlyCollection<LimitRule> rules, PolicyMetricSnapshot snapshot, PolicyDecision decision)
    {
        // A rule appearing in several decision lists is logged once, thanks to ordinal
        // deduplication.
        var ruleIds = decision.ReachedRuleIds.Concat(decision.WarningRuleIds)
            .Concat(decision.DataInsufficientRuleIds).Distinct(StringComparer.Ordinal).ToArray();
        for (var index = 0; index < ruleIds.Length; index++)
        {
            var ruleId = ruleIds[index];
            // Ids with no matching rule in the supplied collection are skipped rather than logged.
            var rule = rules.FirstOrDefault(item => item.Id == ruleId);
            if (rule is null)
            {
                continue;
            }
            // A rule without a measurement is still recorded, with a null value and a Missing
            // origin.
            snapshot.RuleMeasurements.TryGetValue(ruleId, out var measurement);
            // Each event gets a fresh id and the snapshot's timestamp, so all events from one
            // decision share a time.
            _store.SaveLimitEvent(new UsageLimitEvent
            {
                Id = Guid.NewGuid().ToString("N"),
                AccountKey = accountKey,
                RuleId = ruleId,
                ManagedJobId = jobId,
                TimestampUtc = snapshot.AtUtc,
                Decision = decision.Kind,
                Action = rule.EnforcementAction,
                Metric = rule.Metric,
                MetricValue = measurement?.Value,
                Threshold = rule.Threshold,
                Reason = decision.Reason,
                Origin = measurement?.Origin ?? DataOrigin.Missing("policy metric")
            });
        }
        // The replica backup runs only when the decision created new latches, and not at all when
        // no replica is configured.
        if (decision.NewLatches.Count > 0)
        {
            _replica?.Backup();
        }
    }
    /// <summary>
    /// Runs persistence and interrupt evaluation on the thread pool and keeps the task in
    /// _evaluations. Any exception is caught and logged with a fixed message without details, so a
    /// failure never surfaces to the caller.
    /// </summary>
    private void QueueManagedTokenEvaluation(TokenUsageEvent usage)
    {
        _evaluations.Add(Task.Run(async () =>
        {
            try
            {
                await PersistUsageAndManagedInterruptAsync(usage);
            }
            catch
            {
                _log.Write("managed_policy_evaluation_failed", "sanitized");
            }
        }));
    }
}
