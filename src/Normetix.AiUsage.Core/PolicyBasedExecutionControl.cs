/*
 * Defines immutable records for policy checks: the metrics measured at one instant, the decision
 * reached from them, the result of a plan switch, and how exact enforcement is. Unset collections
 * default to empty and unset strings to fixed text, so a default-built instance of these records
 * holds no null collections or strings.
 */
namespace Normetix.AiUsage.Core;

public sealed record PolicyMetricSnapshot
{
    public DateTimeOffset AtUtc { get; init; }
    public IReadOnlyDictionary<UsageMetricKind, MetricMeasurement> Measurements { get; init; } = new Dictionary<UsageMetricKind, MetricMeasurement>();
    /// <summary>
    /// The default dictionary matches rule ids by ordinal, case-sensitive comparison.
    /// </summary>
    public IReadOnlyDictionary<string, MetricMeasurement> RuleMeasurements { get; init; } = new Dictionary<string, MetricMeasurement>(StringComparer.Ordinal);
    public decimal ActiveReservedAmount { get; init; }
    public UsageMetricKind? ActiveReservedMetric { get; init; }
    public string ExecutionSource { get; init; } = "normetix-managed";
}

public sealed record PolicyDecision
{
    public PolicyDecisionKind Kind { get; init; }
    public bool CanLaunch { get; init; }
    public bool PauseManagedQueue { get; init; }
    public bool InterruptCurrentManagedTurn { get; init; }
    public IReadOnlyList<string> ReachedRuleIds { get; init; } = [];
    public IReadOnlyList<string> WarningRuleIds { get; init; } = [];
    public IReadOnlyList<string> DataInsufficientRuleIds { get; init; } = [];
    public IReadOnlyList<PolicyLatch> NewLatches { get; init; } = [];
    public string Reason { get; init; } = "";
}

public sealed record PlanTransition
{
    /// <summary>
    /// This is null when no earlier period was closed, as when PlanPeriodMath.Transition receives
    /// no active plan.
    /// </summary>
    public PlanPeriod? ClosedPeriod { get; init; }
    /// <summary>
    /// The default is an empty PlanPeriod rather than null.
    /// </summary>
    public PlanPeriod ActivePeriod { get; init; } = new();
    public bool StartsNewForecastCycle { get; init; }
}

public sealed record EnforcementPrecision
{
    public string Kind { get; init; } = "estimated";
    public decimal? MaximumPossibleOvershoot { get; init; }
    public string Explanation { get; init; } = "";
}
