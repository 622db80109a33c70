using System.Text.Json.Nodes;
using Normetix.AiUsage.Core;
using Normetix.AiUsage.Infrastructure;

namespace Normetix.AiUsage.Tests;

[Collection("codex")]
public sealed class PolicyServiceTests
{
    /// <summary>
    /// A fixed 400-character prompt gives each managed run the same input.
    /// </summary>
    private static readonly ManagedRunRequest Run = new() { Prompt = new string('x', 400), Model = "gpt-5", ReasoningEffort = "low" };

    /// <summary>
    /// Six steps 300 ms apart keep a turn running about 1.8 s, long enough for a rule to interrupt
    /// it mid-turn; the caller disposes the service.
    /// </summary>
    private static async Task<MonitorService> LiveService(CodexStand stand)
    {
        stand.State["turnSteps"] = 6;
        stand.State["stepDelayMs"] = 300;
        stand.Save();
        var service = stand.Service();
        await service.RefreshAsync();
        Assert.Equal(ConnectionState.Live, service.State.Connection);
        return service;
    }

    /// <summary>
    /// The period starts when the rule is built, so only usage after that counts, and its end one
    /// hour later is what an until-reset override expires at.
    /// </summary>
    private static LimitRule TokenRule(decimal threshold) => new()
    {
        RuleName = "tokens", Metric = UsageMetricKind.TotalTokens, Threshold = threshold, EnforcementAction = LimitAction.ImmediatelyInterruptCurrentManagedTurn,
        Period = new UsageIntervalSelection { Kind = UsageIntervalKind.CustomFixed, CustomStartUtc = DateTimeOffset.UtcNow, CustomEndUtc = DateTimeOffset.UtcNow.AddHours(1) }
    };

    [Fact]
    public async Task EverySavedRuleIsMeasuredUnderItsOwnMetric()
    {
        using var stand = new CodexStand();
        await using var service = await LiveService(stand);
        // One rule per metric kind; with the horizon rule added the count comes to 12.
        foreach (var metric in Enum.GetValues<UsageMetricKind>())
            await service.SaveLimitRuleAsync(new LimitRule { RuleName = metric.ToString(), Metric = metric, QuotaBucketId = "codex", Threshold = 50, Period = new() { Kind = UsageIntervalKind.CurrentOfficialWindow, QuotaBucketId = "codex" } });
        var snapshot = service.State.Snapshot!;
        var horizon = SafeHorizonBudget.Create(snapshot.Account.AccountKey, "codex", "primary", snapshot.Buckets[0].Primary!, snapshot.CollectedAt, DateTimeOffset.UtcNow, 12).Rule;
        await service.SaveLimitRuleAsync(horizon);

        Assert.Equal(12, service.State.LimitRules.Count);
        var measured = service.State.LimitRules.ToDictionary(rule => rule.Id, rule => service.MeasureRule(rule, snapshot));
        Assert.All(service.State.LimitRules, rule => Assert.Equal(rule.Metric, measured[rule.Id].Metric));
        // The horizon rule also measures used percent, so it is skipped when looking up a metric's
        // plain rule.
        decimal? Value(UsageMetricKind metric) => measured[service.State.LimitRules.First(rule => rule.Metric == metric && rule.Id != horizon.Id).Id].Value;
        Assert.Equal(12.5m, Value(UsageMetricKind.OfficialUsedPercent));
        Assert.Equal(12.5m, Value(UsageMetricKind.QuotaPercentagePointsConsumed));
        Assert.Equal(12.5m, Value(UsageMetricKind.ChatGptCredits));
        // No managed run has happened yet, so tokens read zero while actual spend has no value at
        // all.
        Assert.Equal(0m, Value(UsageMetricKind.TotalTokens));
        Assert.Null(Value(UsageMetricKind.ActualApiSpendUsd));
        // The horizon rule reads the primary window's 12.5% exactly.
        Assert.Equal((12.5m, "%", true), (measured[horizon.Id].Value, measured[horizon.Id].Unit, measured[horizon.Id].Exact));
    }

    [Fact]
    public async Task AHardTokenRuleInterruptsTheManagedRunLatchesAndBlocksTheNext()
    {
        using var stand = new CodexStand();
        await using var service = await LiveService(stand);
        var rule = TokenRule(40);
        await service.SaveLimitRuleAsync(rule);

        var job = await service.RunManagedAsync(Run);
        // The 40-token rule stops the run mid-turn and is recorded as the stop reason.
        Assert.Equal((ManagedJobStatus.Interrupted, "policy_interrupt", rule.Id), (job.Status, job.FinalReason, job.StopRuleId));
        var account = service.State.Snapshot!.Account.AccountKey;
        Assert.Contains(service.State.PolicyLatches, latch => latch.RuleId == rule.Id && latch.Active);
        Assert.True(service.State.ManagedQueuePaused);
        Assert.Contains(new UsageStore(stand.Data).LoadLimitEvents(account), item => item.RuleId == rule.Id && item.ManagedJobId == job.Id && item.Decision == PolicyDecisionKind.Blocked);
        var events = service.State.RecentTokenEvents.Where(item => item.ManagedJobId == job.Id).ToArray();
        // Interruption comes before all six steps, so at most five exact managed events remain.
        Assert.InRange(events.Length, 1, 5);
        Assert.All(events, item => Assert.True(item.Exact && item.Managed));

        // Priced, these events still leave an interval that began before managed coverage inexact.
        new UsageStore(stand.Data).SavePricingProfile(InitialPricingProfiles.Gpt56SolStandard(DateTimeOffset.UtcNow) with { Model = "gpt-5", EffectiveAtUtc = DateTimeOffset.UtcNow.AddDays(-1), ExpiresAtUtc = null });
        var spend = service.MeasureRule(new LimitRule { Metric = UsageMetricKind.ApiEquivalentUsd, Threshold = 50, Period = new() { Kind = UsageIntervalKind.RollingHours, Length = 24 } }, service.State.Snapshot!);
        Assert.Equal((true, false), (spend.Value > 0, spend.Exact));

        // The active latch refuses the next run before any new job is stored.
        var blocked = await Assert.ThrowsAsync<ManagedExecutionFailure>(() => service.RunManagedAsync(Run));
        Assert.Equal("policy_blocked", blocked.Category);
        Assert.Equal(ManagedJobStatus.Interrupted, Assert.Single(service.State.ManagedJobs).Status);
    }

    [Fact]
    public async Task AHardRuleWithoutExactDataForItsIntervalRefusesWithItsOwnCategory()
    {
        using var stand = new CodexStand();
        await using var service = await LiveService(stand);
        // Managed-source coverage starts at the first live scan, so a rolling 24 h interval reaches before it.
        await service.SaveLimitRuleAsync(TokenRule(40) with { Period = new() { Kind = UsageIntervalKind.RollingHours, Length = 24 } });

        var refused = await Assert.ThrowsAsync<ManagedExecutionFailure>(() => service.RunManagedAsync(Run));
        Assert.Equal("policy_data_insufficient", refused.Category);
        // The refusal happens before registration, leaving no latch and no job.
        Assert.Empty(service.State.PolicyLatches);
        Assert.Empty(service.State.ManagedJobs);
    }

    [Fact]
    public async Task ARunCancelledBeforeItsTurnStartsIsStoredCancelled()
    {
        using var stand = new CodexStand();
        await using var service = await LiveService(stand);
        using var cancel = new CancellationTokenSource();
        // Cancels as soon as a job reaches Starting, before its turn begins.
        service.StateChanged += (_, state) => { if (state.ManagedJobs.Any(job => job.Status == ManagedJobStatus.Starting)) cancel.Cancel(); };

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.RunManagedAsync(Run, cancel.Token));
        var job = Assert.Single(new UsageStore(stand.Data).LoadManagedJobs(service.State.Snapshot!.Account.AccountKey));
        // The stored job ends Cancelled with a finish time.
        Assert.Equal(ManagedJobStatus.Cancelled, job.Status);
        Assert.NotNull(job.FinishedAtUtc);
    }

    [Fact]
    public async Task OverridesLetRunsThroughUntilTheyAreUsedOrExpire()
    {
        using var stand = new CodexStand();
        await using var service = await LiveService(stand);
        var rule = TokenRule(40);
        await service.SaveLimitRuleAsync(rule);
        // This run trips the latch that the overrides below must get past.
        await service.RunManagedAsync(Run);

        // A one-task override lets exactly one run through, and the next is blocked again.
        var once = await service.CreateOverrideAsync(rule.Id, null, true, "test", CancellationToken.None);
        Assert.Equal(1, once.RemainingManagedTasks);
        Assert.Equal(ManagedJobStatus.Completed, (await service.RunManagedAsync(Run)).Status);
        await Assert.ThrowsAsync<ManagedExecutionFailure>(() => service.RunManagedAsync(Run));

        var timed = await service.CreateOverrideAsync(rule.Id, TimeSpan.FromMinutes(15), false, null, CancellationToken.None);
        Assert.InRange(timed.ExpiresAtUtc!.Value - DateTimeOffset.UtcNow, TimeSpan.FromMinutes(14), TimeSpan.FromMinutes(15));
        // The override is no longer active at the instant it expires.
        Assert.False(timed.IsActive(timed.ExpiresAtUtc.Value));
        Assert.Equal(ManagedJobStatus.Completed, (await service.RunManagedAsync(Run)).Status);

        // With no duration and no task limit the override lasts until the rule's period ends.
        var untilReset = await service.CreateOverrideAsync(rule.Id, null, false, null, CancellationToken.None);
        Assert.Equal(rule.Period.CustomEndUtc, untilReset.ExpiresAtUtc);
        // A 20-minute override is refused although 15 minutes was accepted.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => service.CreateOverrideAsync(rule.Id, TimeSpan.FromMinutes(20), false, null, CancellationToken.None));

        var rolling = TokenRule(40) with { Id = "rolling", Period = new() { Kind = UsageIntervalKind.RollingHours, Length = 5 } };
        await service.SaveLimitRuleAsync(rolling);
        // A rolling period has no fixed end, so an until-reset override cannot be made.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateOverrideAsync(rolling.Id, null, false, null, CancellationToken.None));
    }

    [Fact]
    public async Task ASavedPlanPeriodResolvesPlanIntervals()
    {
        using var stand = new CodexStand();
        await using var service = await LiveService(stand);
        var rule = new LimitRule { RuleName = "plan", Metric = UsageMetricKind.QuotaPercentagePointsConsumed, QuotaBucketId = "codex", Threshold = 80, Period = new() { Kind = UsageIntervalKind.CurrentActivePlanPeriod } };
        Assert.Equal("unavailable", service.MeasureRule(rule, service.State.Snapshot!).Origin.Source == "Selected interval" ? "unavailable" : "resolved");

        // A plan period covering now becomes the active one, and the plan interval then measures
        // 12.5.
        await service.SavePlanPeriodAsync(new PlanPeriod { PlanName = "ChatGPT Pro", PlanTier = "Pro 5x", StartUtc = DateTimeOffset.UtcNow.AddDays(-10), EndUtc = DateTimeOffset.UtcNow.AddDays(20) });
        Assert.Equal("Pro 5x", service.State.ActivePlanPeriod!.PlanTier);
        Assert.Equal(12.5m, service.MeasureRule(rule, service.State.Snapshot!).Value);
    }
}
