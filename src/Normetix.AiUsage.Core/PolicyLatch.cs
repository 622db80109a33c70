/*
 * Records that one rule's threshold was reached for an account, keeping when it happened, the
 * metric value, the stop reason and whether it remains active.
 */
namespace Normetix.AiUsage.Core;

public sealed record PolicyLatch
{
 public string RuleId{get;init;}="";
 public string AccountKey{get;init;}="";
 public DateTimeOffset ReachedAtUtc{get;init;}
 public DateTimeOffset? ReleaseAtUtc{get;init;}
 public UsageMetricKind Metric{get;init;}
 public decimal MetricValue{get;init;}
 public decimal Threshold{get;init;}
 public string StopReason{get;init;}="";
 public bool Active{get;init;}=true;
 public DataOrigin Origin{get;init;}=new();
}
