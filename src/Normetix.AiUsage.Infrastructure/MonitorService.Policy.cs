/*
 * Applies usage-limit policy for the live account: it creates overrides, saves limit rules and
 * plan periods, runs managed jobs after a preflight check and a reservation, and evaluates each
 * stored token event against the rules. _policyGate serializes every step that reads or writes
 * rules, latches and overrides, and each such step ends by republishing state built by
 * WithPolicyState. RunManagedAsync registers a job under the gate, then claims and runs it outside
 * the gate. Its token callbacks store and queue evaluations, and the method awaits everything in
 * _evaluations before reading limit events to finish the job. _launchOverrides carries the
 * overrides seen at registration into those later evaluations.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Normetix.AiUsage.Core;

namespace Normetix.AiUsage.Infrastructure;

public sealed partial class MonitorService : IMonitorService, IAsyncDisposable
{
    /// <summary>
    /// Creates and stores an override for one rule of the live account. It can run for a fixed 15,
    /// 30 or 60 minutes, cover a single managed task, or, when neither is given, last until the
    /// rule's interval resets.
    /// </summary>
    public async Task<UsageOverride> CreateOverrideAsync(
        string? ruleId,
        TimeSpan? duration,
        bool oneManagedTask,
        string? reason,
        CancellationToken cancellationToken)
    {
        // Holding the gate keeps the rule lookup, the reset calculation and the save consistent
        // with concurrent policy evaluations.
        await _policyGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            AccountSnapshot account = State.Snapshot ?? throw new InvalidOperationException(
                "No live account identity is available.");
            // SingleOrDefault returns null for a null or unknown ruleId, which becomes the
            // exception here; it throws if two rules share the id.
            LimitRule rule = State.LimitRules.SingleOrDefault(candidate => candidate.Id == ruleId)
                ?? throw new InvalidOperationException("The requested rule is unavailable.");
            // A TotalMinutes such as 45 or 15.5 fails every listed constant and throws. A null
            // duration skips this check entirely.
            if (duration is { } requested && requested.TotalMinutes is not 15 and not 30 and not 60)
                throw new ArgumentOutOfRangeException(nameof(duration),
                    "Only the supported override durations are accepted.");
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Measures only this rule with no reservation, so the override records the metric
            // value at the moment it was granted.
            PolicyMetricSnapshot metricSnapshot = BuildPolicySnapshot(
                [rule], account, 0m, null);
            MetricMeasurement? measurement = metricSnapshot.RuleMeasurements
                .GetValueOrDefault(rule.Id);
            DateTimeOffset? expires = duration.HasValue ? now.Add(duration.Value) : null;
            // Open-ended case: no duration and not one-task. The expiry is pinned to the rule's
            // next interval reset, so the override cannot outlive the period it was granted in.
            if (!oneManagedTask && expires is null)
            {
                // A rolling window has no fixed reset time, so an until-reset override cannot be
                // given an expiry.
                if (IsRollingInterval(rule.Period.Kind))
                    throw new InvalidOperationException(
                        "A rolling interval has no single reset instant; " +
                        "choose a timed or one-task override.");
                LimitWindow? metricWindow = FindRuleWindow(rule, account);
                // ForecastEndUtc is the projected end of the current interval, computed from the
                // rule period, the active plan period and any window reported for the rule.
                DateTimeOffset? anchor = UsagePolicyMath.ResolveInterval(
                    rule.Period,
                    now,
                    State.ActivePlanPeriod,
                    metricWindow).ForecastEndUtc;
                if (anchor is not { } resetAt)
                    throw new InvalidOperationException(
                        "The correct interval reset is unavailable; " +
                        "an open-ended override is refused.");
                expires = resetAt;
                // Guards against a reset already in the past, which would create an override that
                // is expired from the start.
                if (expires <= now) throw new InvalidOperationException(
                    "The interval reset is not in the future; the override is refused.");
            }

            // A one-task override gets RemainingManagedTasks 1 and keeps a null expiry when no
            // duration was given. Id is a GUID in "N" form: 32 hex digits with no hyphens.
            UsageOverride @override = new UsageOverride
            {
                Id = Guid.NewGuid().ToString("N"),
                AccountKey = account.Account.AccountKey,
                RuleId = rule.Id,
                Metric = rule.Metric,
                MetricValue = measurement?.Value,
                Threshold = rule.Threshold,
                StartUtc = now,
                ExpiresAtUtc = expires,
                RemainingManagedTasks = oneManagedTask ? 1 : null,
                User = Environment.UserName,
                Host = Environment.MachineName,
                Reason = string.IsNullOrWhiteSpace(reason)
                    ? "explicit_user_override"
                    : reason.Trim(),
                ApplicationVersion = ProductInfo.Version
            };
            // The override is saved before publishing so that the state built by WithPolicyState
            // already includes it.
            _store.SaveUsageOverride(@override);
            Publish(WithPolicyState(State, account.Account.AccountKey));
            _log.Write(
                "policy_override_created",
                oneManagedTask
                    ? "one_managed_task"
                    : $"duration_minutes={duration?.TotalMinutes.ToString("0", System.Globalization.CultureInfo.InvariantCulture) ?? "until_reset"}");
            return @override;
        }
        finally
        {
            _policyGate.Release();
        }
    }

    /// <summary>
    /// Evaluates policy after one token usage event. New latches are stored, the decision is
    /// recorded and state is republished under the gate. Any alert or interrupt is carried out
    /// after the gate is released.
    /// </summary>
    private async Task PersistUsageAndManagedInterruptAsync(TokenUsageEvent usage)
    {
        ManagedCodexRunner? managedRunner;
        string? interruptJobId = null;
        bool latchedNow = false;
        // Uses the service stop token rather than a caller token, so the evaluation is abandoned
        // only when the service stops.
        await _policyGate.WaitAsync(_stop.Token).ConfigureAwait(false);
        try
        {
            AccountSnapshot? account = State.Snapshot;
            // Events for another account, or arriving when there is no live snapshot, are dropped
            // without evaluation. A null event key never matches.
            if (account is null || !AccountKeysEqual(account.Account.AccountKey, usage.AccountKey))
                return;
            IReadOnlyList<LimitRule> persistedRules = _store.LoadLimitRules(
                usage.AccountKey, true, 1000);
            // The reservation counted comes from the job that produced the event. Events without a
            // job id are evaluated with zero reserved.
            ManagedJob? reservingJob = usage.ManagedJobId is null
                ? null
                : _store.LoadManagedJob(usage.ManagedJobId);
            UsageMetricKind? reservedMetric = reservingJob?.ReservedMetric;
            decimal reservedAmount = reservedMetric is { } metric
                ? ActiveReservedAmount(usage.AccountKey, metric)
                : 0m;
            PolicyMetricSnapshot metricSnapshot = BuildPolicySnapshot(
                persistedRules, account, reservedAmount, reservedMetric);
            PolicyDecision evaluation = UsagePolicyMath.EvaluatePolicy(
                persistedRules,
                metricSnapshot,
                _store.LoadPolicyLatches(usage.AccountKey, true, 5000),
                _store.LoadUsageOverrides(usage.AccountKey, true, null, 5000).Concat((usage.ManagedJobId is null ? null : _launchOverrides.GetValueOrDefault(usage.ManagedJobId)) ?? []).ToArray());
            evaluation = ResolveLatchReleaseTimes(evaluation, persistedRules, account);
            foreach (PolicyLatch latch in evaluation.NewLatches)
                latchedNow |= _store.LatchPolicy(latch);
            RecordPolicyDecision(
                usage.AccountKey,
                usage.ManagedJobId,
                persistedRules,
                metricSnapshot,
                evaluation);
            Publish(WithPolicyState(State, usage.AccountKey));
            // The job id and runner are copied out while holding the gate so the slow interrupt
            // call can run after the gate is released.
            interruptJobId = evaluation.InterruptCurrentManagedTurn
                ? usage.ManagedJobId
                : null;
            managedRunner = _managedRunner;
        }
        finally { _policyGate.Release(); }
        // Raised only when this event newly latched a rule, not on every evaluation that stays
        // blocked.
        if (latchedNow)
            AlertRaised?.Invoke(
                this,
                new MonitorAlert(
                    "\u200Fحد پردازش فعال شد",
                    "\u200Fقاعدهٔ توقف ثبت شد؛ پردازش مدیریت\u200Cشده متوقف و پایش حساب ادامه دارد."));
        if (interruptJobId is not null && managedRunner is not null)
        {
            // Interrupt is best effort and runs outside the policy gate.
            try
            {
                await managedRunner.InterruptAsync(interruptJobId, _stop.Token)
                    .ConfigureAwait(false);
            }
            catch (ManagedExecutionFailure error)
            {
                // An interrupt failure is logged by category and swallowed, so usage persistence
                // still completes.
                _log.Write("managed_interrupt", error.Category);
            }
        }
    }

    /// <summary>
    /// Single-slot semaphore that serializes all policy reads and writes in this service.
    /// </summary>
    private readonly SemaphoreSlim _policyGate = new(1, 1);
    private readonly ManagedCodexRunner _managedRunner = new();
    /// <summary>
    /// Pending token evaluations; RunManagedAsync awaits everything in the bag before deciding how
    /// a job finished.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentBag<Task> _evaluations = [];
    // A one-task override is consumed when its job registers; it still covers that job until it ends.
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, IReadOnlyList<UsageOverride>> _launchOverrides = new(StringComparer.Ordinal);

    /// <summary>
    /// True when AppServerClient.FindCodex locates an executable, which decides whether managed
    /// runs can be offered.
    /// </summary>
    public bool HasActivatableManagedProcess => AppServerClient.FindCodex() is not null;

    public async Task SaveLimitRuleAsync(LimitRule rule, CancellationToken cancellationToken = default)
    {
        var account = State.Snapshot?.Account.AccountKey ?? throw new InvalidOperationException("No live account identity is available.");
        await _policyGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A rule without an AccountKey is bound to the live account; a rule that already
            // carries a key is saved as it is.
            _store.SaveLimitRule(string.IsNullOrEmpty(rule.AccountKey) ? rule with { AccountKey = account } : rule);
            Publish(WithPolicyState(State, account));
            _log.Write("policy_rule_saved", rule.Metric + " " + rule.EnforcementAction);
        }
        finally { _policyGate.Release(); }
    }

    public async Task SavePlanPeriodAsync(PlanPeriod period, CancellationToken cancellationToken = default)
    {
        var account = State.Snapshot?.Account.AccountKey ?? throw new InvalidOperationException("No live account identity is available.");
        await _policyGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A default ConfirmationTimestampUtc is replaced with the current time, and a missing
            // AccountKey with the live account.
            _store.SavePlanPeriod(period with
            {
                AccountKey = string.IsNullOrEmpty(period.AccountKey) ? account : period.AccountKey,
                ConfirmationTimestampUtc = period.ConfirmationTimestampUtc == default ? DateTimeOffset.UtcNow : period.ConfirmationTimestampUtc
            });
            Publish(WithPolicyState(State, account));
            _log.Write("plan_period_saved", period.PlanTier);
        }
        finally { _policyGate.Release(); }
    }

    /// <summary>
    /// Runs one prompt as a managed job: preflight against the rules, atomic registration with its
    /// reservation, the turn itself, and every token notification stored and evaluated on the way.
    /// </summary>
    public async Task<ManagedJob> RunManagedAsync(ManagedRunRequest request, CancellationToken cancellationToken = default)
    {
        AccountSnapshot snapshot = State.Snapshot ?? throw new InvalidOperationException("No live account identity is available.");
        string account = snapshot.Account.AccountKey;
        ManagedJob job;
        await _policyGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Clears latches and other policy state whose reset time has passed before evaluating,
            // so an expired block does not refuse this launch.
            _store.ReleasePolicyStateAtReset(account, now);
            IReadOnlyList<LimitRule> rules = _store.LoadLimitRules(account, true, 1000);
            // A zero or negative ReserveAmount means the job reserves nothing and is stored with
            // no reserved metric.
            UsageMetricKind? reservedMetric = request.ReserveAmount > 0 ? request.ReserveMetric : null;
            // The preflight counts reservations of jobs already running plus this request. For
            // example, 2000 tokens held by active jobs and a 500-token request are evaluated as
            // 2500 reserved.
            PolicyMetricSnapshot metrics = BuildPolicySnapshot(rules, snapshot,
                ActiveReservedAmount(account, request.ReserveMetric) + request.ReserveAmount, request.ReserveMetric);
            IReadOnlyList<UsageOverride> overrides = _store.LoadUsageOverrides(account, true, now, 5000);
            PolicyDecision decision = ResolveLatchReleaseTimes(UsagePolicyMath.EvaluatePolicy(
                rules, metrics, _store.LoadPolicyLatches(account, true, 5000), overrides), rules, snapshot);
            // New latches are stored even when the launch is refused, so the block persists for
            // later launches.
            foreach (PolicyLatch latch in decision.NewLatches) _store.LatchPolicy(latch);
            if (!decision.CanLaunch)
            {
                RecordPolicyDecision(account, null!, rules, metrics, decision);
                Publish(WithPolicyState(State, account));
                // A refusal for missing data and a refusal by a rule surface as distinct failure
                // categories to the caller.
                throw new ManagedExecutionFailure(decision.Kind == PolicyDecisionKind.DataInsufficient ? "policy_data_insufficient" : "policy_blocked");
            }
            job = new ManagedJob
            {
                AccountKey = account, Status = ManagedJobStatus.Registered, RegisteredAtUtc = now, Model = request.Model,
                ReasoningEffort = request.ReasoningEffort, ServiceTier = request.ServiceTier, SourceHost = Environment.MachineName,
                ReservedAmount = request.ReserveAmount, ReservedMetric = reservedMetric, EphemeralThread = request.EphemeralThread,
                ActiveLatchesAtRegistration = _store.LoadPolicyLatches(account, true, 5000).Count,
                ActiveOverridesAtRegistration = overrides.Count(item => item.Interface == "app-server" && item.IsActive(now)),
                ConcurrentImmediateJobsAtRegistration = _store.LoadManagedJobs(account).Count(item => item.Status is ManagedJobStatus.Registered or ManagedJobStatus.Starting or ManagedJobStatus.Running),
                Origin = DataOrigin.Local("managed run registration", now)
            };
            // The remaining headroom of each measured hard-stop rule on the reserved metric. For
            // example, a threshold of 100000 with 92000 measured gives an allowance of 8000 for
            // the registration check.
            Dictionary<string, decimal> allowances = rules
                .Where(rule => rule.IsHardStop && rule.Metric == reservedMetric && metrics.RuleMeasurements.GetValueOrDefault(rule.Id)?.Value is not null)
                .ToDictionary(rule => rule.Id, rule => rule.Threshold - metrics.RuleMeasurements[rule.Id].Value!.Value, StringComparer.Ordinal);
            // Registration, the reservation and the allowance check are delegated to the store as
            // a single call; a refusal aborts before any launch.
            ManagedJobRegistrationResult registration = _store.TryRegisterManagedJob(job, null, null, allowances);
            if (!registration.Accepted) throw new ManagedExecutionFailure("registration_refused");
            // Captured overrides let later token evaluations for this job honour a one-task
            // override that registration consumed.
            _launchOverrides[job.Id] = overrides;
        }
        finally { _policyGate.Release(); }

        ManagedJob? claimed = _store.TryClaimManagedJob(job.Id);
        // Another worker may claim the job first. The captured overrides are dropped so the
        // dictionary does not keep an entry for a job this call never runs.
        if (claimed is null) { _launchOverrides.TryRemove(job.Id, out _); throw new ManagedExecutionFailure("claim_lost"); }
        Publish(WithPolicyState(State, account));
        ManagedJob finished;
        try
        {
            // The started job is saved when the turn begins. Each token notification is stored and
            // then queued for policy evaluation, which may interrupt this same turn.
            var (threadId, turnId, status) = await _managedRunner.RunAsync(claimed, request, started => _store.SaveManagedJob(started), usage =>
            {
                _store.SaveTokenEvent(usage);
                QueueManagedTokenEvaluation(usage);
            }, cancellationToken).ConfigureAwait(false);
            // Waiting for all queued evaluations ensures any blocked limit event for this job is
            // written before it is looked up.
            await Task.WhenAll(_evaluations.ToArray()).ConfigureAwait(false);
            // The last blocked event for this job names the stop rule. An interrupted turn with
            // such an event is reported as "policy_interrupt".
            UsageLimitEvent? stop = _store.LoadLimitEvents(account).LastOrDefault(item => item.ManagedJobId == job.Id && item.Decision == PolicyDecisionKind.Blocked);
            finished = claimed with
            {
                Status = status switch { TurnStates.Completed => ManagedJobStatus.Completed, TurnStates.Interrupted => ManagedJobStatus.Interrupted, "cancelled" => ManagedJobStatus.Cancelled, _ => ManagedJobStatus.Failed },
                ThreadId = threadId, TurnId = turnId, FinishedAtUtc = DateTimeOffset.UtcNow, StopRuleId = stop?.RuleId,
                FinalReason = stop is not null && status == TurnStates.Interrupted ? "policy_interrupt" : status
            };
        }
        catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // The failure reason is the RPC code, the managed failure category, or otherwise the
            // exception type name.
            finished = claimed with { Status = ManagedJobStatus.Failed, FinishedAtUtc = DateTimeOffset.UtcNow, FinalReason = error switch { RpcFailure failure => failure.Code, ManagedExecutionFailure failure => failure.Category, _ => error.GetType().Name } };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancelled before its turn started: stored as cancelled here, and the caller learns it below.
            finished = claimed with { Status = ManagedJobStatus.Cancelled, FinishedAtUtc = DateTimeOffset.UtcNow, FinalReason = "cancelled" };
        }
        // Reached on every path that set finished, so the job's captured overrides never outlive
        // the run.
        _launchOverrides.TryRemove(job.Id, out _);
        _store.SaveManagedJob(finished);
        Publish(WithPolicyState(State, account));
        _log.Write("managed_run_finished", finished.Status + " " + finished.FinalReason);
        // Only caller cancellation before a turn began is rethrown. A cancelled turn that has a
        // TurnId is returned as a job.
        if (finished is { Status: ManagedJobStatus.Cancelled, TurnId: null }) throw new OperationCanceledException(cancellationToken);
        return finished;
    }

    /// <summary>
    /// Rebuilds the policy part of the published state from the store for one account, using capped
    /// loads such as 500 latches and token events from the last seven days.
    /// </summary>
    private MonitorState WithPolicyState(MonitorState state, string accountKey)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        IReadOnlyList<PolicyLatch> latches = _store.LoadPolicyLatches(accountKey, false, 500);
        IReadOnlyList<UsageOverride> overrides = _store.LoadUsageOverrides(accountKey, false, null, 500);
        // Rule ids covered right now by an override. Their latches do not pause the managed queue.
        HashSet<string> overridden = overrides.Where(item => item.Active && item.IsActive(now)).Select(item => item.RuleId).ToHashSet(StringComparer.Ordinal);
        UsageSourceCoverage? coverage = _store.LoadSourceCoverage(accountKey, 50).FirstOrDefault(item => item.ExecutionSource == "normetix-managed");
        return state with
        {
            LimitRules = _store.LoadLimitRules(accountKey), PolicyLatches = latches, UsageOverrides = overrides,
            ManagedJobs = _store.LoadManagedJobs(accountKey, 500), RecentTokenEvents = _store.LoadTokenEvents(accountKey, now.AddDays(-7), null, 5000),
            PricingProfiles = _store.LoadPricingProfiles(null, 1000), ActivePlanPeriod = _store.LoadActivePlanPeriod(accountKey, now),
            EnforcementCoverage = coverage?.Coverage ?? EnforcementCoverageKind.MonitoringOnly,
            ManagedQueuePaused = latches.Any(latch => latch.Active && (latch.ReleaseAtUtc is null || latch.ReleaseAtUtc > now) && !overridden.Contains(latch.RuleId)),
            LastPolicyEvaluationUtc = now
        };
    }

    /// <summary>
    /// Measures each rule through MeasureRule and attaches the reservation that the policy math
    /// adds on top of measured usage.
    /// </summary>
    private PolicyMetricSnapshot BuildPolicySnapshot(IReadOnlyCollection<LimitRule> rules, AccountSnapshot account, decimal reservedAmount, UsageMetricKind? reservedMetric)
        => new()
        {
            AtUtc = DateTimeOffset.UtcNow,
            RuleMeasurements = rules.ToDictionary(rule => rule.Id, rule => MeasureRule(rule, account), StringComparer.Ordinal),
            ActiveReservedAmount = reservedAmount,
            ActiveReservedMetric = reservedMetric
        };

    /// <summary>
    /// Sums reservations only for jobs of the same metric that are registered, starting or running;
    /// finished jobs release their share.
    /// </summary>
    private decimal ActiveReservedAmount(string account, UsageMetricKind metric)
        => _store.LoadManagedJobs(account)
            .Where(job => job.ReservedMetric == metric && job.Status is ManagedJobStatus.Registered or ManagedJobStatus.Starting or ManagedJobStatus.Running)
            .Sum(job => job.ReservedAmount);

    // A latch stays until its interval resets: the official reset, the plan or custom end, or, for a
    // rolling interval, until the reaching usage has left the window.
    private PolicyDecision ResolveLatchReleaseTimes(PolicyDecision decision, IReadOnlyList<LimitRule> rules, AccountSnapshot account)
        => decision with
        {
            NewLatches = decision.NewLatches.Select(latch =>
            {
                // Latches that already have a release time, or whose rule is no longer loaded,
                // pass through unchanged.
                if (latch.ReleaseAtUtc is not null || rules.FirstOrDefault(rule => rule.Id == latch.RuleId) is not { } rule) return latch;
                ResolvedUsageInterval interval = UsagePolicyMath.ResolveInterval(rule.Period, latch.ReachedAtUtc, State.ActivePlanPeriod, FindRuleWindow(rule, account));
                // Rolling rules release at ReachedAtUtc plus the interval's Elapsed span; a latch
                // reached with 5 hours elapsed releases 5 hours later. Other rules release at the
                // forecast interval end.
                DateTimeOffset? release = IsRollingInterval(rule.Period.Kind) ? latch.ReachedAtUtc + interval.Elapsed : interval.ForecastEndUtc;
                // A missing release time, or one not after the reach time, leaves the latch
                // without a release time, so it stays active until policy state is released.
                return release > latch.ReachedAtUtc ? latch with { ReleaseAtUtc = release } : latch;
            }).ToArray()
        };

    /// <summary>
    /// These interval kinds move with the clock, so no fixed reset instant exists for them.
    /// </summary>
    private static bool IsRollingInterval(UsageIntervalKind kind)
        => kind is UsageIntervalKind.CurrentRollingFiveHours or UsageIntervalKind.Last24Hours or UsageIntervalKind.Last7Days
            or UsageIntervalKind.RollingHours or UsageIntervalKind.RollingDays;

    /// <summary>
    /// A null left key never matches, even when both keys are null.
    /// </summary>
    private static bool AccountKeysEqual(string? left, string? right)
        => left is not null && string.Equals(left, right, StringComparison.Ordinal);
}
