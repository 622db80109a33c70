/*
 * Cleans domain records before they are stored and writes two kinds of observation rows. Each
 * Protect method returns a `with` copy of its record. In that copy, text goes through Metadata or
 * OptionalMetadata with per-field limits, timestamps become universal time, and negative counters
 * become null. Several methods also check identifiers and time order and throw ArgumentException
 * when these fail. Nested parts go through shared helpers (ProtectOrigin, ProtectTokens,
 * ProtectWindow), so ProtectSnapshot, ProtectThread and ProtectSchedule build on them. SaveWindow
 * and SaveThreadObservation write inside the caller's connection and transaction, and
 * SaveThreadObservation reads the newest stored row for a thread before deriving a token delta.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Normetix.AiUsage.Core;

public sealed partial class UsageStore
{
    /// <summary>
    /// Every cost figure goes through NonNegative, and the assumptions text and the origin are
    /// cleaned the same way as on other records, so a stored breakdown carries no negative amounts.
    /// </summary>
    private static CostBreakdown ProtectCostBreakdown(CostBreakdown breakdown) => breakdown with
    {
        InputCost = NonNegative(breakdown.InputCost),
        CachedInputCost = NonNegative(breakdown.CachedInputCost),
        CacheWriteCost = NonNegative(breakdown.CacheWriteCost),
        OutputCost = NonNegative(breakdown.OutputCost),
        ToolCost = NonNegative(breakdown.ToolCost),
        ApiEquivalentCost = NonNegative(breakdown.ApiEquivalentCost),
        Assumptions = Metadata(breakdown.Assumptions),
        Origin = ProtectOrigin(breakdown.Origin)
    };

    /// <summary>
    /// The timestamp becomes universal time, and the currency is limited to 16 characters by
    /// Metadata and then upper-cased invariantly, so "usd" is stored as "USD".
    /// </summary>
    private static UsageCostEvent ProtectCostEvent(UsageCostEvent cost)
    {
        // OptionalLocalId is called on both ids before the copy is made, and the ids are carried
        // over unchanged.
        OptionalLocalId(cost.TokenEventId);
        OptionalLocalId(cost.PricingProfileId);
        return cost with
        {
            TokenEventId = cost.TokenEventId,
            PricingProfileId = cost.PricingProfileId,
            TimestampUtc = cost.TimestampUtc.ToUniversalTime(),
            Amount = NonNegative(cost.Amount),
            Currency = Metadata(cost.Currency, 16).ToUpperInvariant(),
            Breakdown = ProtectCostBreakdown(cost.Breakdown),
            Origin = ProtectOrigin(cost.Origin)
        };
    }

    /// <summary>
    /// GroupId is checked as a local id only when it has visible text, so a blank group is allowed.
    /// The period's own time zone and quota fields are cleaned with the same limits as the rule's
    /// top-level copies.
    /// </summary>
    private static LimitRule ProtectLimitRule(LimitRule rule)
    {
        if (!string.IsNullOrWhiteSpace(rule.GroupId))
            ValidateLocalId(rule.GroupId);
        // Warning thresholds keep only values from 0 to 100 inclusive, drop duplicates and sort
        // ascending; for example [80, 120, 50, 80] becomes [50, 80]. Covered execution sources
        // that are empty after cleaning are dropped. Duplicates are removed ignoring case, and the
        // first spelling seen is the one kept.
        return rule with
        {
            RuleName = Metadata(rule.RuleName, 256),
            QuotaBucketId = OptionalMetadata(rule.QuotaBucketId, 256),
            QuotaWindowKind = Metadata(rule.QuotaWindowKind, 32),
            Period = rule.Period with
            {
                TimeZoneId = Metadata(rule.Period.TimeZoneId, 128),
                QuotaBucketId = OptionalMetadata(rule.Period.QuotaBucketId, 256),
                QuotaWindowKind = Metadata(rule.Period.QuotaWindowKind, 32)
            },
            TimeZoneId = Metadata(rule.TimeZoneId, 128),
            WarningThresholdPercents = rule.WarningThresholdPercents
                .Where(value => value >= 0 && value <= 100)
                .Distinct()
                .Order()
                .ToArray(),
            CurrentTurnBehaviour = Metadata(rule.CurrentTurnBehaviour, 128),
            CoveredExecutionSources = rule.CoveredExecutionSources
                .Select(value => Metadata(value, 128))
                .Where(value => value.Length != 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray(),
            ResetBehaviour = Metadata(rule.ResetBehaviour, 128),
            TemporaryOverridePolicy = Metadata(rule.TemporaryOverridePolicy, 128),
            Notes = Metadata(rule.Notes),
            GroupId = Metadata(rule.GroupId, 256),
            Origin = ProtectOrigin(rule.Origin)
        };
    }

    /// <summary>
    /// The managed job id passes through OptionalLocalId and is kept as given. Metric value and
    /// threshold are passed through NonNegative, and the timestamp becomes universal time.
    /// </summary>
    private static UsageLimitEvent ProtectLimitEvent(UsageLimitEvent policyEvent)
    {
        OptionalLocalId(policyEvent.ManagedJobId);
        return policyEvent with
        {
            ManagedJobId = policyEvent.ManagedJobId,
            TimestampUtc = policyEvent.TimestampUtc.ToUniversalTime(),
            MetricValue = NonNegative(policyEvent.MetricValue),
            Threshold = NonNegative(policyEvent.Threshold),
            Reason = Metadata(policyEvent.Reason),
            Origin = ProtectOrigin(policyEvent.Origin)
        };
    }

    private static ManagedJob ProtectManagedJob(ManagedJob job)
    {
        ValidateAccountKey(job.AccountKey);
        ValidateLocalId(job.Id);
        OptionalLocalId(job.ThreadId);
        OptionalLocalId(job.TurnId);
        OptionalLocalId(job.StopRuleId);
        // Because && binds tighter than ||, this throws when the registration time is default,
        // when the reservation is negative, or when a positive reservation has no metric. For
        // example, ReservedAmount 5 with a null ReservedMetric throws, while 0 with a null metric
        // passes.
        if (job.RegisteredAtUtc == default || job.ReservedAmount < 0 || job.ReservedAmount > 0 && job.ReservedMetric is null)
            throw new ArgumentException("A managed job requires a registration time and a valid reservation.", nameof(job));
        // The finish time is compared with the start time, or with the registration time when
        // there is no start. A job registered at 10:00 and finished at 09:59 with no start
        // therefore throws. A job whose finish time equals its start time passes.
        if (job.StartedAtUtc is { } started && started < job.RegisteredAtUtc || job.FinishedAtUtc is { } finished && finished < (job.StartedAtUtc ?? job.RegisteredAtUtc))
            throw new ArgumentException("Managed job timestamps are out of order.", nameof(job));
        return job with
        {
            RegisteredAtUtc = job.RegisteredAtUtc.ToUniversalTime(),
            StartedAtUtc = job.StartedAtUtc?.ToUniversalTime(),
            FinishedAtUtc = job.FinishedAtUtc?.ToUniversalTime(),
            Model = Metadata(job.Model, 128),
            ReasoningEffort = Metadata(job.ReasoningEffort, 80),
            ServiceTier = Metadata(job.ServiceTier, 80),
            SourceHost = Metadata(job.SourceHost, 256),
            ExecutionSource = Metadata(job.ExecutionSource, 128),
            FinalReason = OptionalMetadata(job.FinalReason),
            ThreadId = job.ThreadId,
            TurnId = job.TurnId,
            StopRuleId = job.StopRuleId
        };
    }

    /// <summary>
    /// A release time must be strictly after the reached time. A threshold of 0 is rejected, while
    /// a metric value of 0 is accepted.
    /// </summary>
    private static PolicyLatch ProtectPolicyLatch(PolicyLatch latch)
    {
        ValidateAccountKey(latch.AccountKey);
        ValidateLocalId(latch.RuleId);
        if (latch.ReachedAtUtc == default || latch.ReleaseAtUtc is { } release && release <= latch.ReachedAtUtc || latch.MetricValue < 0 || latch.Threshold <= 0)
            throw new ArgumentException("A policy latch requires ordered times and valid metric values.", nameof(latch));
        return latch with
        {
            ReachedAtUtc = latch.ReachedAtUtc.ToUniversalTime(),
            ReleaseAtUtc = latch.ReleaseAtUtc?.ToUniversalTime(),
            StopReason = Metadata(latch.StopReason),
            Origin = ProtectOrigin(latch.Origin)
        };
    }

    private static UsageOverride ProtectUsageOverride(UsageOverride usageOverride)
    {
        ValidateAccountKey(usageOverride.AccountKey);
        ValidateLocalId(usageOverride.Id);
        ValidateLocalId(usageOverride.RuleId);
        OptionalLocalId(usageOverride.ManagedJobId);
        // The task allowance check uses a property pattern, so a null RemainingManagedTasks passes
        // and only a negative count throws. An expiry equal to the start time is rejected.
        if (usageOverride.StartUtc == default || usageOverride.ExpiresAtUtc is { } expires && expires <= usageOverride.StartUtc || usageOverride.RemainingManagedTasks is < 0)
            throw new ArgumentException("An override requires ordered times and a nonnegative task allowance.", nameof(usageOverride));
        return usageOverride with
        {
            StartUtc = usageOverride.StartUtc.ToUniversalTime(),
            ExpiresAtUtc = usageOverride.ExpiresAtUtc?.ToUniversalTime(),
            User = Metadata(usageOverride.User, 256),
            Host = Metadata(usageOverride.Host, 256),
            Reason = Metadata(usageOverride.Reason),
            ApplicationVersion = Metadata(usageOverride.ApplicationVersion, 64),
            ManagedJobId = usageOverride.ManagedJobId
        };
    }

    private static UsageDataGap ProtectDataGap(UsageDataGap gap)
    {
        ValidateAccountKey(gap.AccountKey);
        ValidateLocalId(gap.Id);
        // An end equal to the start is accepted, which allows a zero-length gap. A resolution time
        // earlier than the end throws.
        if (gap.StartUtc == default || gap.EndUtc < gap.StartUtc || gap.ResolvedAtUtc is { } resolved && resolved < gap.EndUtc)
            throw new ArgumentException("A data gap requires ordered UTC boundaries.", nameof(gap));
        // After the origin is cleaned, a kind of "Exact local record" is relabelled "Incomplete"
        // and any other kind is kept, so a gap is never stored under that exact-record kind.
        return gap with
        {
            StartUtc = gap.StartUtc.ToUniversalTime(),
            EndUtc = gap.EndUtc.ToUniversalTime(),
            ResolvedAtUtc = gap.ResolvedAtUtc?.ToUniversalTime(),
            Source = Metadata(gap.Source, 1024),
            Reason = Metadata(gap.Reason),
            Origin = ProtectOrigin(gap.Origin) with { Kind = gap.Origin.Kind == "Exact local record" ? "Incomplete" : gap.Origin.Kind }
        };
    }

    private static UsageSourceCoverage ProtectSourceCoverage(UsageSourceCoverage coverage)
    {
        ValidateAccountKey(coverage.AccountKey);
        ValidateLocalId(coverage.Id);
        // The validity end must be strictly after the observation time; a null ValidThroughUtc
        // leaves the coverage open-ended and passes.
        if (coverage.ObservedAtUtc == default || coverage.ValidThroughUtc is { } valid && valid <= coverage.ObservedAtUtc)
            throw new ArgumentException("Source coverage requires ordered UTC boundaries.", nameof(coverage));
        return coverage with
        {
            ExecutionSource = Metadata(coverage.ExecutionSource, 128),
            ObservedAtUtc = coverage.ObservedAtUtc.ToUniversalTime(),
            ValidThroughUtc = coverage.ValidThroughUtc?.ToUniversalTime(),
            Note = Metadata(coverage.Note),
            Origin = ProtectOrigin(coverage.Origin)
        };
    }

    /// <summary>
    /// Negative values map to null while zero and null pass through: -1 gives null, 0 gives 0.
    /// </summary>
    private static long? NonNegative(long? value) => value is < 0 ? null : value;

    /// <summary>
    /// A null token record stays null. Otherwise each counter, including Total, is checked on its
    /// own, so a negative Input does not clear Output.
    /// </summary>
    private static TokenTotals? ProtectTokens(TokenTotals? tokens) => tokens is null ? null : tokens with
    {
        Input = NonNegative(tokens.Input),
        CachedInput = NonNegative(tokens.CachedInput),
        Output = NonNegative(tokens.Output),
        ReasoningOutput = NonNegative(tokens.ReasoningOutput),
        Total = NonNegative(tokens.Total),
        Origin = ProtectOrigin(tokens.Origin)
    };
    /// <summary>
    /// UsedPercent is kept only when it is finite and not negative, so NaN, infinity and -3 all
    /// become null. A duration of zero or less becomes null, and a null duration stays null because
    /// the comparison fails. ResetsAt is kept only when IsValidResetTimestamp accepts it.
    /// </summary>
    private static LimitWindow? ProtectWindow(LimitWindow? window)
    {
        if (window is null) return null;
        return window with {
        UsedPercent = window.UsedPercent is { } value && double.IsFinite(value) && value >= 0 ? value : null,
        WindowDurationMins = window.WindowDurationMins > 0 ? window.WindowDurationMins : null,
        ResetsAt = IsValidResetTimestamp(window.ResetsAt) ? window.ResetsAt : null };
    }
    /// <summary>
    /// The email is passed through Privacy.MaskEmail before storage. Buckets are cleaned first and
    /// then grouped by the cleaned LimitId using ordinal comparison, keeping the last bucket in
    /// each group and sorting by LimitId. So two buckets with LimitId "a" leave only the later one.
    /// A null DailyUsage is stored as an empty array.
    /// </summary>
    private static AccountSnapshot ProtectSnapshot(AccountSnapshot snapshot)
    {
        return snapshot with
        {
            Account = snapshot.Account with
            {
                MaskedEmail = Privacy.MaskEmail(snapshot.Account.MaskedEmail),
                AuthType = Metadata(snapshot.Account.AuthType, 80),
                PlanType = OptionalMetadata(snapshot.Account.PlanType, 80),
                Origin = ProtectOrigin(snapshot.Account.Origin)
            },
        Buckets = snapshot.Buckets
            .Select(bucket => bucket with
            {
                LimitId = Metadata(bucket.LimitId, 256),
                LimitName = OptionalMetadata(bucket.LimitName, 256),
                PlanType = OptionalMetadata(bucket.PlanType, 80),
                Primary = ProtectWindow(bucket.Primary),
                Secondary = ProtectWindow(bucket.Secondary),
                Credits = bucket.Credits is null
                    ? null
                    : bucket.Credits with { Balance = OptionalMetadata(bucket.Credits.Balance, 128) },
                ReachedType = OptionalMetadata(bucket.ReachedType, 128),
                Origin = ProtectOrigin(bucket.Origin)
            })
            .GroupBy(bucket => bucket.LimitId, StringComparer.Ordinal)
            .Select(group => group.Last())
            .OrderBy(bucket => bucket.LimitId, StringComparer.Ordinal)
            .ToArray(),
        AvailableResetCredits = NonNegative(snapshot.AvailableResetCredits),
        Activity = snapshot.Activity with
        {
            LifetimeTokens = NonNegative(snapshot.Activity.LifetimeTokens),
            PeakDailyTokens = NonNegative(snapshot.Activity.PeakDailyTokens),
            LongestRunningTurnSec = NonNegative(snapshot.Activity.LongestRunningTurnSec),
            CurrentStreakDays = NonNegative(snapshot.Activity.CurrentStreakDays),
            LongestStreakDays = NonNegative(snapshot.Activity.LongestStreakDays),
            Origin = ProtectOrigin(snapshot.Activity.Origin)
        },
        DailyUsage = snapshot.DailyUsage?
            .Select(day => day with { StartDate = Metadata(day.StartDate, 32), Tokens = NonNegative(day.Tokens) })
            .ToArray() ?? [],
        CodexVersion = Metadata(snapshot.CodexVersion, 128)
        };
    }

    /// <summary>
    /// Parent and fork ids are checked only when present. ThreadSource is replaced by the result of
    /// ThreadSources.Classify, and RolloutPath is always set to null so that it is not kept in the
    /// stored copy.
    /// </summary>
    private static ThreadInfo ProtectThread(ThreadInfo thread)
    {
        ValidateLocalId(thread.Id);
        if (thread.ParentId is not null) ValidateLocalId(thread.ParentId);
        if (thread.ForkedFromId is not null) ValidateLocalId(thread.ForkedFromId);
        return thread with
        {
            Title = Metadata(thread.Title, 4096),
            Source = Metadata(thread.Source, 128),
            ThreadSource = ThreadSources.Classify(thread.ThreadSource),
            Project = OptionalMetadata(thread.Project, 4096),
            Model = OptionalMetadata(thread.Model, 128),
            ReasoningEffort = OptionalMetadata(thread.ReasoningEffort, 80),
            Status = Metadata(thread.Status, 128),
            TurnCount = NonNegative(thread.TurnCount),
            CompletedTurnCount = NonNegative(thread.CompletedTurnCount),
            FailedTurnCount = NonNegative(thread.FailedTurnCount),
            InterruptedTurnCount = NonNegative(thread.InterruptedTurnCount),
            AverageTurnDurationMs = NonNegative(thread.AverageTurnDurationMs),
            Tokens = ProtectTokens(thread.Tokens),
            Origin = ProtectOrigin(thread.Origin),
            RolloutPath = null
        };
    }

    /// <summary>
    /// Each run is checked and cleaned inside Select, so any exception surfaces when ToArray
    /// enumerates the runs, still within this call. Runs with the same Id keep only the last one.
    /// Groups follow the order in which each Id first appears, and the runs are not re-sorted.
    /// </summary>
    private static ScheduleInfo ProtectSchedule(ScheduleInfo schedule)
    {
        ValidateLocalId(schedule.Id);
        return schedule with
        {
            Title = Metadata(schedule.Title, 4096),
            Status = Metadata(schedule.Status, 128),
            Recurrence = OptionalMetadata(schedule.Recurrence, 1024),
            Project = OptionalMetadata(schedule.Project, 4096),
            Destination = OptionalMetadata(schedule.Destination, 256),
            Model = OptionalMetadata(schedule.Model, 128),
            Origin = ProtectOrigin(schedule.Origin),
            CoverageNote = OptionalMetadata(schedule.CoverageNote),
            Runs = schedule.Runs
                .Select(run => {
                    ValidateLocalId(run.Id);
                    ValidateLocalId(run.ScheduleId);
                    if (run.ThreadId is not null) ValidateLocalId(run.ThreadId);
                    if (run.TurnId is not null) ValidateLocalId(run.TurnId);
                    return run with
                    {
                        Status = Metadata(run.Status, 128),
                        Model = OptionalMetadata(run.Model, 128),
                        DurationMs = NonNegative(run.DurationMs),
                        Tokens = ProtectTokens(run.Tokens),
                        Origin = ProtectOrigin(run.Origin)
                    };
                })
                .GroupBy(run => run.Id, StringComparer.Ordinal)
                .Select(group => group.Last())
                .ToArray()
        };
    }

    /// <summary>
    /// A null window writes no row. Otherwise one row is written per window, stamped with the
    /// snapshot's collection time in UTC ticks and tagged with the given limit id and kind.
    /// </summary>
    private static void SaveWindow(SqliteConnection connection, SqliteTransaction transaction, long snapshotId, AccountSnapshot snapshot, string limitId, string kind, LimitWindow? window)
    {
        if (window is null) return;
        Execute(connection, transaction, "INSERT INTO window_observations(snapshot_id,account_key,observed_at_ticks,limit_id,window_kind,used_percent,window_duration_minutes,resets_at) VALUES($snapshot,$account,$at,$limit,$kind,$used,$duration,$reset);", ("$snapshot", snapshotId), ("$account", snapshot.Account.AccountKey), ("$at", snapshot.CollectedAt.UtcTicks), ("$limit", limitId), ("$kind", kind), ("$used", window.UsedPercent), ("$duration", window.WindowDurationMins), ("$reset", window.ResetsAt));
    }

    /// <summary>
    /// A thread counts as eligible only when it has a nonnegative total and is neither a child nor
    /// a fork. Its tokens must also not be marked as possibly including inherited history, and
    /// their origin must be either "Official live" or "Exact local record".
    /// </summary>
    private static void SaveThreadObservation(SqliteConnection connection, SqliteTransaction transaction, string accountKey, ThreadInfo thread, DateTimeOffset at)
    {
        var currentTotal = thread.Tokens?.Total;
        var eligible = currentTotal is >= 0 && thread.ParentId is null && thread.ForkedFromId is null && thread.Tokens is { MayIncludeInheritedHistory: false } tokens && tokens.Origin.Kind is "Official live" or "Exact local record";
        long? previousTotal = null;
        var previousEligible = false;
        // The newest stored row for this account and thread is read, with the row id breaking ties
        // between rows that share a timestamp.
        using (var previousCommand = Command(connection, transaction, "SELECT total_tokens,attribution_eligible,observed_at_ticks FROM thread_observations WHERE account_key=$account AND thread_id=$thread ORDER BY observed_at_ticks DESC,id DESC LIMIT 1;", ("$account", accountKey), ("$thread", thread.Id)))
        using (var reader = previousCommand.ExecuteReader()) if (reader.Read())
        {
            // If the stored row is at or after this observation's time, nothing is inserted. This
            // keeps rows in time order and stops a repeated observation from producing a zero or
            // negative delta. Returning here still disposes the reader and command.
            if (reader.GetInt64(2) >= at.UtcTicks) return;
            previousTotal = reader.IsDBNull(0) ? null : reader.GetInt64(0);
            previousEligible = reader.GetInt64(1) == 1;
        }
        // A delta is produced only when both this row and the previous row are eligible and the
        // counter has not decreased. For example, a previous 1000 and a current 1500 give 500,
        // while a current 900 or an ineligible previous row gives null. The first observation of a
        // thread always gets null.
        long? delta = eligible && previousEligible && currentTotal is { } current && previousTotal is { } previous && current >= previous ? current - previous : null;
        // The origin record describes whichever case applied: "Unavailable" when there is no
        // delta, or a formula and usage note when there is one.
        var origin = new DataOrigin { Kind = delta is null ? "Unavailable" : "Calculated from official snapshots", Source = "Two locally observed counters for the same root thread", CollectedAt = at, Formula = delta is null ? null : "current total - preceding total, only for a monotonic, non-inherited root-thread counter", Note = delta is null ? "First, missing, decreasing, inherited, child-agent or fork observations have no attributable delta." : "Local counter change only; not billed tokens or subscription-wide usage. Do not add descendant or fork totals." };
        // Eligibility is stored as 1 or 0, which is the value the lookup above compares with 1 on
        // the next observation.
        Execute(connection, transaction,
            "INSERT INTO thread_observations(account_key,thread_id,observed_at_ticks,total_tokens,observed_delta,attribution_eligible,origin) VALUES($account,$thread,$at,$total,$delta,$eligible,$origin);",
            ("$account", accountKey), ("$thread", thread.Id), ("$at", at.UtcTicks), ("$total", currentTotal), ("$delta", delta), ("$eligible", eligible ? 1 : 0), ("$origin", JsonSerializer.Serialize(origin, ProductInfo.Json)));
    }

    /// <summary>
    /// Null and values outside the open range between 0 and 32_503_680_000 fail, so 0 and negative
    /// timestamps are rejected.
    /// </summary>
    private static bool IsValidResetTimestamp(long? resetsAt) => resetsAt is > 0 and < 32_503_680_000;

    /// <summary>
    /// Null is treated as unknown rather than zero: (null, 5) gives 5, (3, 7) gives 7, and (null,
    /// null) gives null.
    /// </summary>
    internal static long? MaximumKnown(long? first, long? second)
    {
        if (first is null) return second;
        if (second is null) return first;
        return Math.Max(first.Value, second.Value);
    }
}
