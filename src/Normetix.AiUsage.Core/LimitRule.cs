/*
 * Describes one account's limit on a single usage metric: its threshold, interval, warning
 * percents, enforcement action and timing allowances. Every action other than WarningOnly counts
 * as a hard stop, and a rule counts as active only while enabled and, for custom fixed periods,
 * inside its window.
 */
namespace Normetix.AiUsage.Core;

public sealed record LimitRule
{
    public long? ExpectedQuotaReset{get;init;}
    /// <summary>
    /// Each rule built without an explicit Id gets a new GUID rendered as 32 hex digits with no
    /// hyphens.
    /// </summary>
    public string Id{get;init;}=Guid.NewGuid().ToString("N");
    public string AccountKey{get;init;}="";
    public string RuleName{get;init;}="";
    public bool Enabled{get;init;}=true;
    public UsageMetricKind Metric{get;init;}
    public string? QuotaBucketId{get;init;}
    public string? QuotaWindowKind{get;init;}="primary";
    public decimal Threshold{get;init;}
    public UsageIntervalSelection Period{get;init;}=new();
    public string? TimeZoneId{get;init;}="Asia/Tehran";
    public IReadOnlyList<decimal> WarningThresholdPercents{get;init;}=[75m,90m];
    public LimitAction EnforcementAction{get;init;}
    public string CurrentTurnBehaviour{get;init;}="continue";
    public IReadOnlyList<string> CoveredExecutionSources{get;init;}=["normetix-managed"];
    public string ResetBehaviour{get;init;}="automatic_at_interval_reset";
    public string TemporaryOverridePolicy{get;init;}="explicit_confirmation";
    public int Priority{get;init;}=100;
    public string Notes{get;init;}="";
    public string GroupId{get;init;}="";
    public PolicyGroupMode GroupMode{get;init;}
    public decimal PreflightReserve{get;init;}
    public decimal? MaximumOutputAllowance{get;init;}
    public decimal MinimumRemainingBudget{get;init;}
    public TimeSpan SamplingInterval{get;init;}=TimeSpan.FromSeconds(2);
    public TimeSpan EnforcementLatency{get;init;}=TimeSpan.FromSeconds(3);
    public decimal? MaximumPossibleOvershoot{get;init;}
    public bool AllowEstimatedHardStop{get;init;}
    public DataOrigin Origin{get;init;}=new();
    public bool IsHardStop=>EnforcementAction!=LimitAction.WarningOnly;
    public bool IsActiveAt(DateTimeOffset at)
    {
        // Non-custom periods are active whenever enabled; a custom window includes its start but
        // excludes its end, so at equal to CustomEndUtc gives false.
        if(!Enabled)return false; return Period.Kind!=UsageIntervalKind.CustomFixed || (at>=Period.CustomStartUtc && at<Period.CustomEndUtc);
    }
}
