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
    public async Task<UsageOverride> CreateOverrideAsync(
        string? ruleId,
        TimeSpan? duration,
        bool oneManagedTask,
        string? reason,
        CancellationToken cancellationToken)
    {
        await _policyGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            AccountSnapshot account = State.Snapshot ?? throw new InvalidOperationException(
                "No live account identity is available.");
            LimitRule rule = State.LimitRules.SingleOrDefault(candidate => candidate.Id == ruleId)
                ?? throw new InvalidOperationException("The requested rule is unavailable.");
            if (duration is { } requested && requested.TotalMinutes is not 15 and not 30 and not 60)
                throw new ArgumentOutOfRangeException(nameof(duration),
                    "Only the supported override durations are accepted.");
            DateTimeOffset now = DateTimeOffset.UtcNow;
            PolicyMetricSnapshot metricSnapshot = BuildPolicySnapshot(
                [rule], account, 0m, null);
            MetricMeasurement? measurement = metricSnapshot.RuleMeasurements
                .GetValueOrDefault(rule.Id);
            DateTimeOffset? expires = duration.HasValue ? now.Add(duration.Value) : null;
            if (!oneManagedTask && expires is null)
            {
                if (IsRollingInterval(rule.Period.Kind))
                    throw new InvalidOperationException(
                        "A rolling interval has no single reset instant; " +
                        "choose a timed or one-task override.");
                LimitWindow? metricWindow = FindRuleWindow(rule, account);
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
                if (expires <= now) throw new InvalidOperationException(
                    "The interval reset is not in the future; the override is refused.");
            }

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

    private async Task PersistUsageAndManagedInterruptAsync(TokenUsageEvent usage)
    {
        ManagedCodexRunner? managedRunner;
        string? interruptJobId = null;
        bool latchedNow = false;
        await _policyGate.WaitAsync(_stop.Token).ConfigureAwait(false);
        try
        {
            AccountSnapshot? account = State.Snapshot;
            if (account is null || !AccountKeysEqual(account.Account.AccountKey, usage.AccountKey))
                return;
            IReadOnlyList<LimitRule> persistedRules = _store.LoadLimitRules(
                usage.AccountKey, true, 1000);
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
                _store.LoadUsageOverrides(usage.AccountKey, true, null, 5000));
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
            interruptJobId = evaluation.InterruptCurrentManagedTurn
                ? usage.ManagedJobId
                : null;
            managedRunner = _managedRunner;
        }
        finally { _policyGate.Release(); }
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
                _log.Write("managed_interrupt", error.Category);
            }
        }
    }
}
