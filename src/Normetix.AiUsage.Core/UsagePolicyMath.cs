/*
 * Pure static calculations that turn an interval choice into UTC bounds, measure usage inside
 * those bounds from stored snapshots, and decide whether managed work may launch under limit
 * rules. ResolveInterval produces a start, an end clamped to now and a forecast end, which fit the
 * startUtc/endUtc parameters of ObservedQuotaPoints and CounterChange. ObservedQuotaPoints sums
 * percentage increases of a quota window, while CounterChange takes differences of a lifetime
 * token counter. EvaluatePolicy uses ResolveInterval through PolicyReleaseAt to time hard-stop
 * latches, and it shares with BlockingHardRuleIds the grouping of hard-stop rules by group id in
 * ALL or ANY mode. No state is kept between calls; each result is built from the arguments and the
 * clock value passed in.
 */
namespace Normetix.AiUsage.Core;
public static class UsagePolicyMath
{
    /// <summary>
    /// Returns used as a percentage of limit, or null when used is missing or negative or limit is
    /// missing or not positive; for example used 30 and limit 120 give 25. Values above 100 are not
    /// capped.
    /// </summary>
    public static decimal? NormalizedUtilization(decimal? used, decimal? limit)
        => used is not >= 0 || limit is not > 0 ? null : used.Value / limit.Value * 100;

    /// <summary>
    /// A valid selection yields StartUtc at or before EndUtc, with EndUtc clamped to nowUtc, so a
    /// running interval reports usage so far while ForecastEndUtc says where it will end. Invalid
    /// or unavailable inputs return a zero-length unavailable interval at nowUtc instead of
    /// throwing.
    /// </summary>
    public static ResolvedUsageInterval ResolveInterval(UsageIntervalSelection selection, DateTimeOffset nowUtc, PlanPeriod? activePlan = null, LimitWindow? officialWindow = null)
    {
        ArgumentNullException.ThrowIfNull(selection);
        // Normalising once here means every branch below computes in UTC whatever offset the
        // caller passed.
        nowUtc = nowUtc.ToUniversalTime();
        // Resolve time zones at invocation; cached TimeZoneInfo instances would otherwise hide OS database refreshes.
        var timeZone = ResolveTimeZone(selection.TimeZoneId);
        // End stays at now and complete stays true unless a branch changes them; the rolling
        // branches only move start.
        var start = nowUtc;
        var end = nowUtc;
        DateTimeOffset? forecast = null;
        var complete = true;
        string label;
        switch (selection.Kind)
        {
            case UsageIntervalKind.Today:
                // The day is taken in the configured zone: with a +03:30 zone and now at 22:00
                // UTC, local time is 01:30, so start becomes local midnight, 20:30 UTC on the
                // previous UTC day, and the forecast is the next local midnight.
                var local = TimeZoneInfo.ConvertTime(nowUtc, timeZone);
                var localStart = new DateTime(local.Year, local.Month, local.Day, 0, 0, 0, DateTimeKind.Unspecified);
                var localEnd = localStart.AddDays(1);
                // Each boundary uses its own offset, so a day crossing a daylight-saving change
                // spans the zone's real number of hours.
                start = new DateTimeOffset(localStart, timeZone.GetUtcOffset(localStart)).ToUniversalTime();
                forecast = new DateTimeOffset(localEnd, timeZone.GetUtcOffset(localEnd)).ToUniversalTime();
                label = "today";
                break;
            case UsageIntervalKind.CurrentRollingFiveHours:
                start = nowUtc.AddHours(-5);
                forecast = nowUtc;
                label = "rolling-5-hours";
                break;
            case UsageIntervalKind.CurrentOfficialWindow:
                // Both the reset time in Unix seconds and a positive duration are needed; a
                // 300-minute window resetting at 18:00 UTC runs from 13:00 UTC.
                if (officialWindow?.ResetsAt is not { } epoch || officialWindow.WindowDurationMins is not > 0)
                    return MissingInterval(nowUtc, "Official window boundary is unavailable.");
                var reset = DateTimeOffset.FromUnixTimeSeconds(epoch);
                start = reset.AddMinutes(-officialWindow.WindowDurationMins.Value);
                // Clamping to the reset stops a window whose reset has passed from stretching to
                // now; a window not yet begun fails the start > end check below.
                end = nowUtc < reset ? nowUtc : reset;
                forecast = reset;
                label = "official-window";
                break;
            case UsageIntervalKind.Last24Hours:
                start = nowUtc.AddHours(-24); forecast = nowUtc; label = "last-24-hours"; break;
            case UsageIntervalKind.Last7Days:
                start = nowUtc.AddDays(-7); forecast = nowUtc; label = "last-7-days"; break;
            case UsageIntervalKind.CurrentActivePlanPeriod:
                if (activePlan is null) return MissingInterval(nowUtc, "An active plan period is unavailable.");
                start = activePlan.StartUtc.ToUniversalTime();
                // Without an end date the period is open-ended: end stays at now, no forecast is
                // made and the result is marked incomplete.
                if (activePlan.EndUtc is { } planEnd) { forecast = planEnd.ToUniversalTime(); end = nowUtc < forecast.Value ? nowUtc : forecast.Value; }
                else complete = false;
                label = "active-plan-period";
                break;
            case UsageIntervalKind.RollingHours:
                // Lengths outside 1..8784 hours, or 1..3660 days below, are rejected rather than
                // clamped.
                if (selection.Length is < 1 or > 8784) return MissingInterval(nowUtc, "Rolling-hour length is invalid.");
                start = nowUtc.AddHours(-selection.Length); forecast = nowUtc; label = "rolling-hours"; break;
            case UsageIntervalKind.RollingDays:
                if (selection.Length is < 1 or > 3660) return MissingInterval(nowUtc, "Rolling-day length is invalid.");
                start = nowUtc.AddDays(-selection.Length); forecast = nowUtc; label = "rolling-days"; break;
            case UsageIntervalKind.CustomFixed:
                // The end must be strictly after the start; the end is clamped to now, and an
                // interval that has not started fails the start > end check.
                if (selection.CustomStartUtc is not { } customStart || selection.CustomEndUtc is not { } customEnd || customEnd <= customStart)
                    return MissingInterval(nowUtc, "Custom interval boundaries are invalid.");
                start = customStart.ToUniversalTime(); forecast = customEnd.ToUniversalTime(); end = nowUtc < forecast.Value ? nowUtc : forecast.Value; label = "custom-fixed"; break;
            case UsageIntervalKind.CustomRecurring:
                if (selection.RecurrenceAnchorUtc is not { } anchorValue || selection.RecurrenceLength is not { } duration || duration <= TimeSpan.Zero)
                    return MissingInterval(nowUtc, "Recurring interval anchor or duration is invalid.");
                // count is the number of whole durations since the anchor, so start is the latest
                // recurrence boundary at or before now; anchor at midnight, duration 7 days and
                // now 16 days 3 hours later give count 2, start at day 14 and forecast at day 21.
                // Before the anchor count is 0 and start is the future anchor.
                var anchor = anchorValue.ToUniversalTime();
                var count = nowUtc <= anchor ? 0 : decimal.Floor((decimal)(nowUtc - anchor).Ticks / duration.Ticks); // Numeric division rounds toward negative infinity, including sub-millisecond ticks.
                start = anchor.AddTicks((long)count * duration.Ticks);
                forecast = start.Add(duration);
                end = nowUtc < forecast.Value ? nowUtc : forecast.Value;
                label = "custom-recurring";
                break;
            default: return MissingInterval(nowUtc, "Interval type is unsupported.");
        }
        // One check covers every branch whose start lies after the clamped end, such as a future
        // custom start or recurrence anchor.
        if (start > end) return MissingInterval(nowUtc, "The selected interval starts in the future.");
        // The origin kind follows only the complete flag, which only an open-ended plan period
        // clears.
        return new ResolvedUsageInterval
        {
            StartUtc = start.ToUniversalTime(), EndUtc = end.ToUniversalTime(), ForecastEndUtc = forecast, IsComplete = complete, Label = label,
            Origin = new DataOrigin { Kind = complete ? "Calculated from official snapshots" : "Incomplete", Source = "User-selected interval and UTC clock", CollectedAt = nowUtc, Formula = "Resolve selected interval in configured timezone; store UTC instants." }
        };
    }

    /// <summary>
    /// Returns percentage points used in one quota window between startUtc and endUtc and a flag
    /// that is false when part of the usage went unobserved. No usable snapshot gives (null,
    /// false), but snapshots with none inside the interval give (0, true).
    /// </summary>
    public static (decimal? UsedPoints, bool CompleteBoundaryCoverage) ObservedQuotaPoints(IEnumerable<WindowObservation> history, string accountKey, string limitId, string windowKind, DateTimeOffset startUtc, DateTimeOffset endUtc)
    {
        // Snapshots after endUtc and percentages outside 0..100 are dropped; earlier ones are kept
        // to act as baselines.
        var points = history.Where(x => x.AccountKey == accountKey && x.LimitId == limitId && x.WindowKind == windowKind && x.At <= endUtc && x.UsedPercent is >= 0 and <= 100)
            .OrderBy(x => x.At).ToArray();
        if (points.Length == 0) return (null, false);
        decimal used = 0; bool complete = true;
        // Snapshots sharing a ResetsAt value form one window cycle, so each cycle is measured on
        // its own and a reset between cycles is not read as a drop; cycles go in order of their
        // earliest snapshot.
        foreach (var cycle in points.GroupBy(x => x.ResetsAt).OrderBy(x => x.Min(y => y.At)))
        {
            var ordered = cycle.OrderBy(x => x.At).ToArray();
            var inside = ordered.Where(x => x.At >= startUtc && x.At <= endUtc).ToArray();
            if (inside.Length == 0) continue;
            // The baseline is this cycle's last snapshot at or before startUtc; increases inside
            // are measured from it.
            var baseline = ordered.LastOrDefault(x => x.At <= startUtc);
            if (baseline is null)
            {
                var first = inside[0];
                // Without a baseline the first inside snapshot counts in full only if its cycle
                // began at or after startUtc, so all its usage accrued inside the interval;
                // otherwise earlier usage is unknown and the result is incomplete.
                if (first.ResetsAt is not { } reset || first.WindowDurationMins is not > 0 || DateTimeOffset.FromUnixTimeSeconds(reset).AddMinutes(-first.WindowDurationMins.Value) < startUtc) complete = false;
                else used += (decimal)first.UsedPercent!.Value;
            }
            var previous = baseline ?? inside[0];
            foreach (var current in inside)
            {
                // The starting snapshot is skipped when it is also inside (no baseline, or a
                // baseline exactly at startUtc) so it is not compared with itself.
                if (ReferenceEquals(current, previous)) continue;
                // A drop within one cycle cannot be accounted for, so coverage becomes incomplete
                // and counting restarts from the lower value; baseline 10 then 15, 12, 20 adds 5 +
                // 0 + 8 = 13.
                if (current.UsedPercent < previous.UsedPercent) { complete = false; previous = current; continue; }
                used += (decimal)(current.UsedPercent!.Value - previous.UsedPercent!.Value);
                previous = current;
            }
        }
        return (used, complete);
    }
    /// <summary>
    /// Measures growth of an account's lifetime token counter between startUtc and endUtc as a
    /// lower bound, an upper bound and whether they agree. Only snapshots whose origin kind is one
    /// of the three listed are used.
    /// </summary>
    public static (long? Delta, long? MaximumDelta, bool Exact, DataOrigin Origin) CounterChange(IEnumerable<ActivityObservation> history, string accountKey, DateTimeOffset startUtc, DateTimeOffset endUtc)
    {
        var points = history.Where(x => x.AccountKey == accountKey && x.At <= endUtc && x.LifetimeTokens is >= 0 && x.Origin.Kind is "Official live" or "Calculated from official snapshots" or "Stale").OrderBy(x => x.At).ToArray();
        // end is the latest snapshot up to endUtc, before the last one at or before startUtc and
        // after the first one at or after it; a snapshot exactly at startUtc is both.
        var end = points.LastOrDefault(); var before = points.LastOrDefault(x => x.At <= startUtc); var after = points.FirstOrDefault(x => x.At >= startUtc);
        // A missing boundary, an end earlier than after, or an end counter below either boundary
        // gives a missing result rather than a guess.
        if (end?.LifetimeTokens is not { } endValue || before?.LifetimeTokens is not { } beforeValue || after?.LifetimeTokens is not { } afterValue || end.At < after.At || endValue < beforeValue || endValue < afterValue)
            return (null, null, false, DataOrigin.Missing("Official lifetime token snapshots", "The selected interval lacks valid boundary coverage."));
        // exactDelta counts only growth after the start boundary, conservative also counts growth
        // since the prior snapshot; before 1000, after 1200 and end 1500 give 300 and 500, not
        // exact. They match when one snapshot sits at startUtc.
        var exactDelta = endValue - afterValue; var conservative = endValue - beforeValue;
        // Rejects boundaries where the snapshot before the start holds a higher counter than the
        // one after it.
        if (exactDelta < 0 || conservative < exactDelta) return (null, null, false, DataOrigin.Missing("Official lifetime token snapshots", "The account counter decreased or boundary values conflict."));
        return (exactDelta, conservative, exactDelta == conservative, new DataOrigin { Kind = exactDelta == conservative ? "Calculated from official snapshots" : "Incomplete", Source = "Official lifetime token snapshots", CollectedAt = end.At, Formula = "end counter minus snapshots immediately after/before the selected start boundary", Note = exactDelta == conservative ? null : "A defensible range is shown because the exact boundary falls between different snapshots." });
    }
    /// <summary>
    /// Results rank Blocked, then OverrideActive, then DataInsufficient, then AllowedWithWarning,
    /// then Allowed. New latches are only returned, not stored.
    /// </summary>
    public static PolicyDecision EvaluatePolicy(IReadOnlyCollection<LimitRule> rules, PolicyMetricSnapshot snapshot, IReadOnlyCollection<PolicyLatch> existingLatches, IReadOnlyCollection<UsageOverride> overrides)
    {
        // Ordering by priority then id also decides which member's GroupMode governs each group
        // below.
        var applicable = rules.Where(rule => rule.IsActiveAt(snapshot.AtUtc) && rule.Threshold > 0 && rule.CoveredExecutionSources.Contains(snapshot.ExecutionSource, StringComparer.OrdinalIgnoreCase)).OrderBy(rule => rule.Priority).ThenBy(rule => rule.Id, StringComparer.Ordinal).ToArray();
        if (applicable.Length == 0) return new PolicyDecision { Kind = PolicyDecisionKind.Allowed, CanLaunch = true, Reason = "No enabled rule covers this managed execution source." };
        var reached = new HashSet<string>(StringComparer.Ordinal); var warned = new HashSet<string>(StringComparer.Ordinal); var insufficient = new HashSet<string>(StringComparer.Ordinal);
        // A latch without a release time stays in force while Active is set; one with a release
        // time lapses at that instant.
        var latches = new Dictionary<string, PolicyLatch>(StringComparer.Ordinal); var active = existingLatches.Where(x => x.Active && (x.ReleaseAtUtc is null || snapshot.AtUtc < x.ReleaseAtUtc)).ToDictionary(x => x.RuleId, StringComparer.Ordinal);
        foreach (var rule in applicable)
        {
            // A latched rule counts as reached without being measured again, so falling usage does
            // not lift an earlier hard stop, and it gets no new latch.
            if (active.ContainsKey(rule.Id)) { reached.Add(rule.Id); continue; }
            // A rule-specific measurement wins over the metric-wide one. A missing value, or an
            // estimate for a hard stop that does not allow estimates, makes a hard-stop rule
            // insufficient; other rules are just skipped.
            if (!(snapshot.RuleMeasurements.TryGetValue(rule.Id, out var measurement) || snapshot.Measurements.TryGetValue(rule.Metric, out measurement)) || measurement.Value is not { } measured || (!measurement.Exact && rule.IsHardStop && !rule.AllowEstimatedHardStop)) { if (rule.IsHardStop) insufficient.Add(rule.Id); continue; }
            // Reserved work on the same metric counts as already used.
            var effective = measured + (snapshot.ActiveReservedMetric == rule.Metric ? snapshot.ActiveReservedAmount : 0);
            var remaining = rule.Threshold - effective;
            // Reached at the threshold or once the remaining budget falls to the larger of
            // preflight reserve and minimum remaining budget: threshold 100, measured 85 plus
            // reserved 5 gives 90, remaining 10, reached with a reserve of 10 as
            // preflight_reserve_reached. Otherwise a warning fires when 90 / 100 * 100 meets any
            // warning level.
            if (effective >= rule.Threshold || remaining <= Math.Max(rule.PreflightReserve, rule.MinimumRemainingBudget))
            {
                reached.Add(rule.Id);
                // Fixed-bounded periods release the latch at their forecast end; sliding periods
                // give no release time.
                if (rule.IsHardStop) latches[rule.Id] = new PolicyLatch { RuleId = rule.Id, AccountKey = rule.AccountKey, ReachedAtUtc = snapshot.AtUtc, ReleaseAtUtc = PolicyReleaseAt(rule.Period, snapshot.AtUtc), Metric = rule.Metric, MetricValue = effective, Threshold = rule.Threshold, StopReason = effective >= rule.Threshold ? "threshold_reached" : "preflight_reserve_reached", Origin = measurement.Origin };
            }
            else if (rule.WarningThresholdPercents.Any(level => effective / rule.Threshold * 100 >= level)) warned.Add(rule.Id);
        }

        // Only hard-stop members form policy groups. Warning rules remain visible on their own row.
        var hardRules = applicable.Where(rule => rule.IsHardStop).ToArray();
        // A rule without a group id forms a group of one keyed by its own id.
        var hardGroups = hardRules.GroupBy(rule => string.IsNullOrWhiteSpace(rule.GroupId) ? rule.Id : rule.GroupId).ToArray();
        var triggeredRuleIds = new HashSet<string>(StringComparer.Ordinal); var groupInsufficient = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in hardGroups)
        {
            var members = group.ToArray();
            // ANY remains independent for each member rule. ALL needs a complete set of reached or insufficient members before it is finalized.
            if (members[0].GroupMode == PolicyGroupMode.All)
            {
                // An ALL group triggers only when every member is reached; if the rest are reached
                // and some are insufficient those are reported, and a member plainly below its
                // limit leaves the group idle.
                if (members.All(rule => reached.Contains(rule.Id))) foreach (var rule in members) triggeredRuleIds.Add(rule.Id);
                else if (members.All(rule => reached.Contains(rule.Id) || insufficient.Contains(rule.Id)) && members.Any(rule => insufficient.Contains(rule.Id)))
                    foreach (var rule in members.Where(rule => insufficient.Contains(rule.Id))) groupInsufficient.Add(rule.Id);
            }
            else
            {
                var reachedMembers = members.Where(rule => reached.Contains(rule.Id)).ToArray();
                // In ANY mode insufficient members are reported only when no member was reached,
                // since a reached member already settles the group.
                if (reachedMembers.Length > 0) foreach (var rule in reachedMembers) triggeredRuleIds.Add(rule.Id);
                else foreach (var rule in members.Where(rule => insufficient.Contains(rule.Id))) groupInsufficient.Add(rule.Id);
            }
        }
        var activeOverrideRules = overrides.Where(x => x.IsActive(snapshot.AtUtc)).Select(x => x.RuleId).ToHashSet(StringComparer.Ordinal);
        var blockedRules = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in hardGroups.Where(group => group.Any(rule => triggeredRuleIds.Contains(rule.Id))))
        {
            var members = group.ToArray();
            // A completed ALL group is released by an active override on any member. ANY members still block independently.
            if (members[0].GroupMode == PolicyGroupMode.All)
            {
                if (members.All(rule => !activeOverrideRules.Contains(rule.Id))) foreach (var rule in members) blockedRules.Add(rule.Id);
                continue;
            }
            foreach (var rule in members.Where(rule => triggeredRuleIds.Contains(rule.Id) && !activeOverrideRules.Contains(rule.Id))) blockedRules.Add(rule.Id);
        }
        // Override status needs something triggered, nothing still blocked and no group waiting on
        // data.
        var overridden = triggeredRuleIds.Count > 0 && blockedRules.Count == 0 && groupInsufficient.Count == 0;
        var triggeringBlockedRules = hardRules.Where(rule => blockedRules.Contains(rule.Id)).ToArray();
        // Blocked wins even when other groups are insufficient. Only latches of triggered rules
        // are returned, so reached members of an unfinished ALL group are not latched.
        if (triggeringBlockedRules.Length > 0) return new PolicyDecision { Kind = PolicyDecisionKind.Blocked, CanLaunch = false, PauseManagedQueue = true, InterruptCurrentManagedTurn = triggeringBlockedRules.Any(rule => rule.EnforcementAction is LimitAction.ImmediatelyInterruptCurrentManagedTurn or LimitAction.BlockNewWorkAndInterruptCurrentWork), ReachedRuleIds = blockedRules.ToArray(), WarningRuleIds = warned.ToArray(), DataInsufficientRuleIds = groupInsufficient.ToArray(), NewLatches = latches.Values.Where(x => triggeredRuleIds.Contains(x.RuleId)).ToArray(), Reason = "One or more hard-stop groups reached their threshold or preflight reserve." };
        if (overridden) return new PolicyDecision { Kind = PolicyDecisionKind.OverrideActive, CanLaunch = true, ReachedRuleIds = triggeredRuleIds.ToArray(), WarningRuleIds = warned.ToArray(), DataInsufficientRuleIds = groupInsufficient.ToArray(), NewLatches = latches.Values.Where(x => triggeredRuleIds.Contains(x.RuleId)).ToArray(), Reason = "A deliberate active override prevents every triggered hard-stop group from blocking this task." };
        if (groupInsufficient.Count > 0) return new PolicyDecision { Kind = PolicyDecisionKind.DataInsufficient, CanLaunch = false, PauseManagedQueue = true, WarningRuleIds = warned.ToArray(), DataInsufficientRuleIds = groupInsufficient.ToArray(), NewLatches = latches.Values.Where(x => triggeredRuleIds.Contains(x.RuleId)).ToArray(), Reason = "A potentially triggering hard-stop group lacks exact or explicitly approved conservative data." };
        // Reached here can include warning-only rules and members of incomplete ALL groups; this
        // outcome never carries latches.
        if (warned.Count > 0 || reached.Count > 0)
            return new PolicyDecision { Kind = PolicyDecisionKind.AllowedWithWarning, CanLaunch = true, ReachedRuleIds = reached.ToArray(), WarningRuleIds = warned.ToArray(), NewLatches = [], Reason = "Only warning rules or an incomplete ALL group were reached." };
        return new PolicyDecision { Kind = PolicyDecisionKind.Allowed, CanLaunch = true, Reason = "All covered rules are below their reserve and warning thresholds." };
    }
    /// <summary>
    /// Uses the same grouping and ALL/ANY rules as EvaluatePolicy on supplied reached and
    /// overridden ids, but filters on Enabled alone, ignores data sufficiency, and takes each
    /// group's mode from its first member in the given order.
    /// </summary>
    public static HashSet<string> BlockingHardRuleIds(IEnumerable<LimitRule> rules, IReadOnlySet<string> reachedRuleIds, IReadOnlySet<string> overriddenRuleIds)
    {
        ArgumentNullException.ThrowIfNull(rules); ArgumentNullException.ThrowIfNull(reachedRuleIds); ArgumentNullException.ThrowIfNull(overriddenRuleIds);
        var blocked = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in rules.Where(rule => rule.Enabled && rule.IsHardStop).GroupBy(rule => string.IsNullOrWhiteSpace(rule.GroupId) ? rule.Id : rule.GroupId))
        {
            var members = group.ToArray();
            if (members[0].GroupMode == PolicyGroupMode.All)
            {
                if (members.All(rule => reachedRuleIds.Contains(rule.Id)) && members.All(rule => !overriddenRuleIds.Contains(rule.Id))) foreach (var rule in members) blocked.Add(rule.Id);
            }
            else foreach (var rule in members.Where(rule => reachedRuleIds.Contains(rule.Id) && !overriddenRuleIds.Contains(rule.Id))) blocked.Add(rule.Id);
        }
        return blocked;
    }
    private static TimeZoneInfo ResolveTimeZone(string value)
    {
        // The second candidate differs only for Asia/Tehran, where the Windows id is tried; any
        // other id is looked up twice.
        foreach (var name in new[] { value, value == "Asia/Tehran" ? "Iran Standard Time" : value })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(name); }
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }
        }
        // Unknown or invalid ids fall back to UTC rather than failing the interval.
        return TimeZoneInfo.Utc;
    }
    /// <summary>
    /// Sliding or externally bounded kinds give no release time; Today and the custom kinds release
    /// at their forecast end, and a selection that fails to resolve gives none because
    /// MissingInterval sets no forecast.
    /// </summary>
    private static DateTimeOffset? PolicyReleaseAt(UsageIntervalSelection selection, DateTimeOffset nowUtc) => selection.Kind is UsageIntervalKind.CurrentRollingFiveHours or UsageIntervalKind.CurrentOfficialWindow or UsageIntervalKind.Last24Hours or UsageIntervalKind.Last7Days or UsageIntervalKind.CurrentActivePlanPeriod or UsageIntervalKind.RollingHours or UsageIntervalKind.RollingDays ? null : ResolveInterval(selection, nowUtc).ForecastEndUtc;
    /// <summary>
    /// Zero-length and incomplete, so any total over it is empty; the reason travels in the origin.
    /// </summary>
    private static ResolvedUsageInterval MissingInterval(DateTimeOffset now, string reason)
        => new() { StartUtc = now, EndUtc = now, IsComplete = false, Label = "unavailable", Origin = DataOrigin.Missing("Selected interval", reason) };
}
