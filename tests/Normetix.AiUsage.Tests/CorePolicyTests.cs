/*
 * Exercises the policy helpers brought in through UsagePolicyMath: interval resolution, rule
 * evaluation against a metric snapshot, and SafeHorizonBudget.Create. Every case is pinned to the
 * fixed instant Now, so expected bounds are written as offsets from it. EvaluatePolicy takes
 * rules, a snapshot, existing latches and overrides in that order. The latches it returns are fed
 * back in to show that a block persists after usage drops, and overrides are then layered on top
 * to show what lifts the block.
 */
using Normetix.AiUsage.Core;
using static Normetix.AiUsage.Core.LimitAction;
using static Normetix.AiUsage.Core.PolicyGroupMode;
using static Normetix.AiUsage.Core.PolicyDecisionKind;
using static Normetix.AiUsage.Core.UsageMetricKind;
using static Normetix.AiUsage.Core.UsageIntervalKind;
using static Normetix.AiUsage.Core.UsagePolicyMath;

namespace Normetix.AiUsage.Tests;

public class CorePolicyTests
{
    private static readonly string Key = CoreFixtures.Key;
    /// <summary>
    /// Fixed evaluation instant. Measured stamps every snapshot with it and ResolveInterval is
    /// handed it, so every expected start, end and release time is an offset from it.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 9, 10, 22, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds a total-token rule with a threshold of 1000 over a custom window running from one
    /// hour before Now to one hour after. A value of 1200 therefore reaches it, and a latch it
    /// raises releases at the window end, Now plus one hour.
    /// </summary>
    private static LimitRule Rule(string id, LimitAction action = BlockNewManagedProcessing, string group = "", PolicyGroupMode mode = Any) => new()
    {
        Id = id, AccountKey = Key, Metric = TotalTokens, Threshold = 1000m, EnforcementAction = action, GroupId = group, GroupMode = mode,
        Period = new UsageIntervalSelection { Kind = CustomFixed, CustomStartUtc = Now.AddHours(-1), CustomEndUtc = Now.AddHours(1) }
    };

    /// <summary>
    /// Maps each tuple to a measurement keyed by rule id. Exact false marks the value as estimated,
    /// and a rule left out of the arguments has no measurement at all.
    /// </summary>
    private static PolicyMetricSnapshot Measured(params (string Rule, decimal Value, bool Exact)[] values) => new()
    {
        AtUtc = Now,
        RuleMeasurements = values.ToDictionary(v => v.Rule, v => new MetricMeasurement { Metric = TotalTokens, Value = v.Value, Exact = v.Exact })
    };

    /// <summary>
    /// Flattens a resolved interval to a tuple, so one Assert.Equal compares start, end and
    /// forecast end together.
    /// </summary>
    private static (DateTimeOffset, DateTimeOffset, DateTimeOffset?) Span(ResolvedUsageInterval r) => (r.StartUtc, r.EndUtc, r.ForecastEndUtc);

    [Fact]
    public void Interval_resolves_local_day_custom_and_official_window()
    {
        // 22:00 UTC is 01:30 next day in Tehran (UTC+3:30); that day began 20:30 UTC.
        var dayStart = new DateTimeOffset(2026, 9, 10, 20, 30, 0, TimeSpan.Zero);
        Assert.Equal((dayStart, Now, dayStart.AddDays(1)), Span(ResolveInterval(new() { Kind = Today, TimeZoneId = "Asia/Tehran" }, Now)));
        // A fixed custom window that is still running ends at Now, and its configured end, three
        // hours ahead, becomes the forecast end.
        Assert.Equal((Now.AddHours(-2), Now, Now.AddHours(3)), Span(ResolveInterval(new() { Kind = CustomFixed, CustomStartUtc = Now.AddHours(-2), CustomEndUtc = Now.AddHours(3) }, Now)));
        // A window whose start equals its end has no span and resolves to the unavailable label.
        Assert.Equal("unavailable", ResolveInterval(new() { Kind = CustomFixed, CustomStartUtc = Now, CustomEndUtc = Now }, Now).Label);

        var official = new UsageIntervalSelection { Kind = CurrentOfficialWindow };
        var window = new LimitWindow { WindowDurationMins = 300, ResetsAt = Now.AddHours(1).ToUnixTimeSeconds() };
        // The official window is derived from its reset. 300 minutes is five hours, so a reset one
        // hour ahead puts the start four hours back and the forecast end at the reset.
        Assert.Equal((Now.AddHours(-4), Now, Now.AddHours(1)), Span(ResolveInterval(official, Now, officialWindow: window)));
        // Without an official window, the interval is reported incomplete with an Unavailable
        // origin rather than guessed.
        var missing = ResolveInterval(official, Now);
        Assert.Equal((false, "Unavailable"), (missing.IsComplete, missing.Origin.Kind));
    }

    [Fact]
    public void Policy_hard_stop_blocks_latches_and_yields_to_an_active_override()
    {
        var rule = Rule("cap");
        // A value of 1200 against a threshold of 1000 on a blocking rule refuses launches and
        // pauses the managed queue, but it does not interrupt the running turn.
        var blocked = EvaluatePolicy([rule], Measured(("cap", 1200m, true)), [], []);
        Assert.Equal((Blocked, false, true, false), (blocked.Kind, blocked.CanLaunch, blocked.PauseManagedQueue, blocked.InterruptCurrentManagedTurn));
        // Exactly one latch is raised. It records the measured value and releases at the end of
        // the rule period.
        var latch = Assert.Single(blocked.NewLatches);
        Assert.Equal(("cap", 1200m, Now.AddHours(1)), (latch.RuleId, latch.MetricValue, latch.ReleaseAtUtc!.Value));

        // The latch holds after usage falls back; an active override for the rule releases it.
        Assert.Equal(Blocked, EvaluatePolicy([rule], Measured(("cap", 10m, true)), [latch], []).Kind);
        var usageOverride = new UsageOverride { AccountKey = Key, RuleId = "cap", StartUtc = Now.AddMinutes(-1), ExpiresAtUtc = Now.AddHours(1) };
        // The override starts a minute before Now and expires an hour after, so it is active at
        // evaluation. It turns the latched block into OverrideActive with launches allowed.
        var overridden = EvaluatePolicy([rule], Measured(("cap", 10m, true)), [latch], [usageOverride]);
        Assert.Equal((OverrideActive, true), (overridden.Kind, overridden.CanLaunch));
        // The same override marked inactive no longer covers the latch, so the block returns.
        Assert.Equal(Blocked, EvaluatePolicy([rule], Measured(("cap", 10m, true)), [latch], [usageOverride with { Active = false }]).Kind);

        // Reservations count toward the threshold; an interrupting action interrupts.
        var reserved = Measured(("cap", 900m, true)) with { ActiveReservedAmount = 150m, ActiveReservedMetric = TotalTokens };
        // The measured 900 plus the reserved 150 is 1050, which is over the 1000 threshold, so the
        // reservation alone tips the rule. The interrupting action then also sets
        // InterruptCurrentManagedTurn.
        var interrupted = EvaluatePolicy([Rule("cap", ImmediatelyInterruptCurrentManagedTurn)], reserved, [], []);
        Assert.Equal((Blocked, true), (interrupted.Kind, interrupted.InterruptCurrentManagedTurn));
    }

    [Fact]
    public void Policy_warning_only_rules_warn_and_groups_follow_their_mode()
    {
        // A WarningOnly rule past its threshold still allows launching and raises no latch.
        var warn = EvaluatePolicy([Rule("soft", WarningOnly)], Measured(("soft", 1200m, true)), [], []);
        Assert.Equal((AllowedWithWarning, true, 0), (warn.Kind, warn.CanLaunch, warn.NewLatches.Count));
        // A blocking rule at 800 of 1000 has not been reached, yet it is already listed among the
        // warning rule ids.
        Assert.Equal(["cap"], EvaluatePolicy([Rule("cap")], Measured(("cap", 800m, true)), [], []).WarningRuleIds);

        // In All mode, a group blocks only once every member has reached its threshold, so one
        // member of two is not enough to stop launches.
        LimitRule[] all = [Rule("a", group: "g", mode: All), Rule("b", group: "g", mode: All)];
        Assert.True(EvaluatePolicy(all, Measured(("a", 1200m, true), ("b", 100m, true)), [], []).CanLaunch);
        var both = EvaluatePolicy(all, Measured(("a", 1200m, true), ("b", 1300m, true)), [], []);
        Assert.Equal(Blocked, both.Kind);
        // Both members are reported as reached. The ids are sorted first because their order is
        // not part of the expectation.
        Assert.Equal(["a", "b"], both.ReachedRuleIds.Order());

        // In Any mode, one reached member blocks the group, and only that member appears in
        // ReachedRuleIds.
        LimitRule[] any = [Rule("a", group: "g"), Rule("b", group: "g")];
        var one = EvaluatePolicy(any, Measured(("a", 1200m, true), ("b", 100m, true)), [], []);
        Assert.Equal(Blocked, one.Kind);
        Assert.Equal(["a"], one.ReachedRuleIds);
    }

    [Fact]
    public void Policy_estimated_or_missing_data_on_a_hard_stop_is_insufficient()
    {
        // An estimated value past a hard-stop threshold is not acted on as fact. The result is
        // DataInsufficient, launches are refused, and the rule is named.
        var estimated = EvaluatePolicy([Rule("cap")], Measured(("cap", 1200m, false)), [], []);
        Assert.Equal((DataInsufficient, false), (estimated.Kind, estimated.CanLaunch));
        Assert.Equal(["cap"], estimated.DataInsufficientRuleIds);
        // A rule with no measurement at all gives the same DataInsufficient outcome.
        Assert.Equal(DataInsufficient, EvaluatePolicy([Rule("cap")], Measured(), [], []).Kind);
        // Setting AllowEstimatedHardStop lets the same estimated 1200 block as if it were exact.
        Assert.Equal(Blocked,
            EvaluatePolicy([Rule("cap") with { AllowEstimatedHardStop = true }], Measured(("cap", 1200m, false)), [], []).Kind);

        // An override on the reached group does not lift the pause for another group without data.
        var cover = new UsageOverride { AccountKey = Key, RuleId = "cap", StartUtc = Now.AddMinutes(-1) };
        // The cover override has no expiry and matches only cap, so the unmeasured blind rule
        // still leaves the whole result DataInsufficient.
        Assert.Equal(DataInsufficient, EvaluatePolicy([Rule("cap"), Rule("blind")], Measured(("cap", 1200m, true)), [], [cover]).Kind);
    }

    [Fact]
    public void Horizon_budget_allocates_remaining_quota_until_horizon_or_reset()
    {
        var window = new LimitWindow { UsedPercent = 40, ResetsAt = Now.AddHours(48).ToUnixTimeSeconds() };
        // The arguments after the window are an observation one minute old, the current time, a
        // 12-hour horizon and a margin of 10. The resulting rule is a hard stop on the official
        // used percent.
        var budget = SafeHorizonBudget.Create(Key, "codex", "primary", window, Now.AddMinutes(-1), Now, 12, 10m);
        var rule = budget.Rule;
        Assert.Equal((OfficialUsedPercent, true, CustomFixed), (rule.Metric, rule.IsHardStop, rule.Period.Kind));
        // The budget period runs from Now, not from the observation time, until Now plus the
        // horizon.
        Assert.Equal((Now, Now.AddHours(12)), (rule.Period.CustomStartUtc!.Value, rule.Period.CustomEndUtc!.Value));
        Assert.Equal((13.5m, 53.5m), (budget.AllowedPoints, rule.Threshold)); // 60 remaining x 90% x 12h/48h, plus 40 used

        var soon = window with { ResetsAt = Now.AddHours(6).ToUnixTimeSeconds() };
        // The reset is six hours away, inside the 12-hour horizon, so the budget ends at the reset
        // and the whole margin-reduced remainder applies: 60 × 90% = 54 points, giving a threshold
        // of 40 + 54 = 94.
        var capped = SafeHorizonBudget.Create(Key, "codex", "primary", soon, Now, Now, 12, 10m, new EmpiricalTokenRate(1000m, 5, Now.AddHours(-1), Now, "measured-stable"));
        Assert.Equal((Now.AddHours(6), 94m), (capped.EndsAt, capped.Rule.Threshold));
        // The 54 allowed points times the rate's 1000 give a companion total-token rule of 54,000.
        Assert.Equal((54_000m, TotalTokens), (capped.TokenRule!.Threshold, capped.TokenRule.Metric));
    }

    [Fact]
    public void Horizon_budget_refuses_stale_or_reset_quota_and_unsupported_horizons()
    {
        var window = new LimitWindow { UsedPercent = 40, ResetsAt = Now.AddHours(48).ToUnixTimeSeconds() };
        // An observation eleven minutes old is refused with InvalidOperationException, while the
        // one-minute-old observation above was accepted.
        Assert.Throws<InvalidOperationException>(() => SafeHorizonBudget.Create(Key, "codex", "primary", window, Now.AddMinutes(-11), Now, 12));
        // A reset already one minute in the past means the window has rolled over, so no budget is
        // built.
        Assert.Throws<InvalidOperationException>(() => SafeHorizonBudget.Create(Key, "codex", "primary", window with { ResetsAt = Now.AddMinutes(-1).ToUnixTimeSeconds() }, Now, Now, 24));
        // A 6-hour horizon is rejected as out of range, unlike the 12-hour horizon used above.
        Assert.Throws<ArgumentOutOfRangeException>(() => SafeHorizonBudget.Create(Key, "codex", "primary", window, Now, Now, 6));
    }
}
