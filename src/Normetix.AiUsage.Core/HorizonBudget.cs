/*
 * Builds a time-boxed quota budget for one account's quota bucket and window. PairSnapshots
 * matches consecutive official snapshots with exact token events to get quota-point and token
 * deltas. Estimate turns those pairs into a tokens-per-point rate, or returns null. Create uses
 * the fresh used percentage to build a blocking percent rule and can take that rate.
 * HorizonBudget.TokenRule then derives a parallel token-threshold rule from the estimate.
 */
namespace Normetix.AiUsage.Core;

/// <summary>Empirically derived active-token rate from positively paired quota and token evidence.</summary>
public sealed record EmpiricalTokenRate(decimal TokensPerPoint,int Samples,DateTimeOffset Start,DateTimeOffset End,string Quality);

/// <summary>
/// Immutable remaining-quota allocation for a fixed processing horizon. The optional
/// enforceable token rule is converted to current-window tokens from official quota
/// rates already observed in the same window; official percentage quota protection
/// remains part of the rule when tokens cannot be mapped.
/// </summary>
public sealed record HorizonBudget(
 LimitRule Rule,
 decimal RemainingPoints,
 decimal AllowedPoints,
 DateTimeOffset EndsAt,
 decimal SafetyReserve,
 decimal? EstimatedTokens,
 EmpiricalTokenRate? Estimate)
{
 /// <summary>
 /// Yields a rule only when EstimatedTokens is positive. It copies Rule, switches the metric to
 /// total tokens with the estimated count as threshold, and clears ExpectedQuotaReset, while the
 /// percent rule keeps guarding.
 /// </summary>
 public LimitRule? TokenRule => EstimatedTokens is > 0 ? Rule with{Id=Rule.Id+"-tokens",RuleName=Rule.RuleName+" — بودجهٔ توکنی اندازه‌گیری‌شده",Metric=UsageMetricKind.TotalTokens,Threshold=EstimatedTokens.Value,ExpectedQuotaReset=null,Notes=$"Measured tokens/pp={Estimate!.TokensPerPoint}; samples={Estimate.Samples}; quality={Estimate.Quality}; {Estimate.Start:o}..{Estimate.End:o}. Official quota backstop remains enabled."} : null;
}

/// <summary>Creates account-scoped remaining-quota budgets with explicit reserve and calibration semantics.</summary>
public static class SafeHorizonBudget
{
 /// <summary>
 /// Pairs only consecutive official live points from the same account, bucket, window and exact
 /// model. Any missing, inexact or duplicated event makes the interval unusable.
 /// </summary>
 public static IReadOnlyList<QuotaTokenPair> PairSnapshots(IEnumerable<AccountSnapshot> snapshots,
  IEnumerable<TokenUsageEvent> events,string account,string bucketId,string kind)
 {
  // Sorting by collection time makes each zipped pair chronologically adjacent.
  var accountSnapshots=snapshots.Where(x=>x.Account.AccountKey==account).OrderBy(x=>x.CollectedAt).ToArray();
  var accountEvents=events.Where(x=>x.AccountKey==account).ToArray();var result=new List<QuotaTokenPair>();
  // Pairs each snapshot with its successor, so n snapshots give at most n-1 intervals.
  foreach(var (earlier,later)in accountSnapshots.Zip(accountSnapshots.Skip(1)))
  {
   var left=earlier.Buckets.FirstOrDefault(x=>x.LimitId==bucketId);var right=later.Buckets.FirstOrDefault(x=>x.LimitId==bucketId);
   // Any kind other than "secondary" selects the primary window.
   var before=kind=="secondary"?left?.Secondary:left?.Primary;var after=kind=="secondary"?right?.Secondary:right?.Primary;
   // The window's own model identity wins and the bucket's is the fallback. Both ends must name
   // the same non-blank model.
   var leftModel=before?.ModelIdentity?.Name ?? left?.ModelIdentity?.Name;var rightModel=after?.ModelIdentity?.Name ?? right?.ModelIdentity?.Name;
   if(string.IsNullOrWhiteSpace(leftModel)||leftModel!=rightModel)continue;
   if(left?.Origin.Kind!="Official live"||right?.Origin.Kind!="Official live"||earlier.Activity.Origin.Kind!="Official live"||later.Activity.Origin.Kind!="Official live")continue;
   // Both ends need the same reset and finite used percentages, and usage must strictly rise. A
   // flat or falling percentage cannot yield a positive point delta.
   if(before?.ResetsAt is not long reset||reset!=after?.ResetsAt||before.UsedPercent is not double used||after.UsedPercent is not double usedAfter||!double.IsFinite(used)||!double.IsFinite(usedAfter)||usedAfter<=used)continue;
   // Lifetime tokens must be known, non-negative at the start and strictly increasing.
   if(earlier.Activity.LifetimeTokens is not long tokensBefore||tokensBefore<0||later.Activity.LifetimeTokens is not long tokensAfter||tokensAfter<=tokensBefore)continue;
   // Events are taken in the half-open interval after the earlier collection up to and including
   // the later one. Each must be exact, non-negative and for the same model, compared
   // case-insensitively.
   var inside=accountEvents.Where(x=>x.TimestampUtc>earlier.CollectedAt&&x.TimestampUtc<=later.CollectedAt).ToArray();if(inside.Length==0||inside.Any(x=>!x.Exact||x.TotalTokens is null or <0||!string.Equals(x.Model,leftModel,StringComparison.OrdinalIgnoreCase)))continue;
   if(inside.Select(x=>x.EventId).Distinct().Count()!=inside.Length)continue;
   // Event tokens must sum exactly to the lifetime delta. For example, events of 300 and 700 match
   // only a delta of 1000.
   if(inside.Aggregate(0m,(sum,x)=>sum+x.TotalTokens!.Value)!=tokensAfter-tokensBefore)continue;
   // Points are the percentage rise, for example 12.5 to 14.0 gives 1.5.
   result.Add(new(account,bucketId,kind,reset,earlier.CollectedAt,later.CollectedAt,(decimal)(usedAfter-used),tokensAfter-tokensBefore,true));
  }
  return result;
 }
 /// <summary>
 /// Derives a stable tokens-per-point rate from at least five recent, non-overlapping, completely
 /// attributed pairs of the same reset window; returns null when the measured rates disagree too much.
 /// </summary>
 public static EmpiricalTokenRate? Estimate(IEnumerable<QuotaTokenPair> pairs,string account,string bucket,string kind,long reset,DateTimeOffset now)
 {
  // Keeps pairs of the requested window that started in the last 24 hours, ended by now and before
  // reset, and lasted at most 30 minutes with 0–100 points.
  var rows=pairs.Where(x=>x.AccountKey==account&&x.Bucket==bucket&&x.WindowKind==kind&&x.Reset==reset&&x.CompleteAttribution&&x.Points>0&&x.Points<=100&&x.Tokens> 0&&x.Start>=now.AddHours(-24)&&x.End<=now&&x.End<DateTimeOffset.FromUnixTimeSeconds(reset)&&x.End>x.Start&&x.End-x.Start<=TimeSpan.FromMinutes(30)).OrderBy(x=>x.Start).ToArray();
  // Needs at least five pairs. The newest must have ended within 30 minutes, and since the pairs
  // are sorted by start, none may overlap.
  if(rows.Length<5||now-rows[^1].End>TimeSpan.FromMinutes(30)||rows.Zip(rows.Skip(1)).Any(x=>x.Second.Start<x.First.End))return null;
  var rates=rows.Select(x=>x.Tokens/x.Points).Order().ToArray();
  // For even counts the index picks the upper middle, so six rates use index 3. Stable rates lie
  // within 50%–150% of it.
  var median=rates[rates.Length/2];var stable=rows.Where(x=>(x.Tokens/x.Points)>=median*.5m&&(x.Tokens/x.Points)<=median*1.5m).ToArray();
  // Rejects the estimate if fewer than five rates stay or they are under 80% of rows. It also
  // rejects if they cover under 5 points in total, or their range exceeds 35% of the median.
  // Otherwise it returns the stable median.
  if(stable.Length<5||stable.Length<rows.Length*.8||stable.Sum(x=>x.Points)<5m)return null;var stableRates=stable.Select(x=>x.Tokens/x.Points).Order().ToArray();if(stableRates[^1]-stableRates[0]>median*.35m)return null;return new(stableRates[stableRates.Length/2],stable.Length,stable[0].Start,stable[^1].End,"measured-stable");
 }
 public static HorizonBudget Create(string account,string bucket,string kind,LimitWindow window,DateTimeOffset collected,DateTimeOffset now,int hours,decimal reserve=10m,EmpiricalTokenRate? estimate=null)
 {
  // Hours must be 12 or 24, and the reserve must lie in [0,100).
  if(hours is not(12 or 24)||reserve<0||reserve>=100)throw new ArgumentOutOfRangeException(nameof(hours));
  // The snapshot must be at most ten minutes old and not from the future, with a finite 0–100
  // usage and a known reset.
  if(collected>now||now-collected>TimeSpan.FromMinutes(10)||window.UsedPercent is not double used||!double.IsFinite(used)||used is <0 or >100||window.ResetsAt is not long resetUnix)
   throw new InvalidOperationException("Fresh official quota required.");
  var reset=DateTimeOffset.FromUnixTimeSeconds(resetUnix);if(reset<=now)throw new InvalidOperationException("Quota period has already reset.");
  // The horizon is clipped at reset.
  var end=now.AddHours(hours)<reset?now.AddHours(hours):reset;var remaining=100m-(decimal)used;
  // Remaining points lose the reserve, then get prorated by horizon over time to reset. For
  // example, 40 used leaves 60, which is 54 after a 10% reserve, and a 12-hour horizon with 48
  // hours to reset gives 13.5 allowed.
  var allowed=remaining*(1-reserve/100)*(end-now).Ticks/(reset-now).Ticks;
  // The threshold is the absolute used percentage to block at, for example 40 + 13.5 = 53.5.
  var rule=new LimitRule{AccountKey=account,RuleName=$"‏محدودیت {hours} ساعت — {bucket} / {kind}",Metric=UsageMetricKind.OfficialUsedPercent,QuotaBucketId=bucket,QuotaWindowKind=kind,ExpectedQuotaReset=resetUnix,Threshold=(decimal)used+allowed,EnforcementAction=LimitAction.BlockNewManagedProcessing,CurrentTurnBehaviour="continue",CoveredExecutionSources=["normetix-managed"]};
  rule=rule with{Period=new(){Kind=UsageIntervalKind.CustomFixed,CustomStartUtc=now,CustomEndUtc=end,QuotaBucketId=bucket,QuotaWindowKind=kind}};
  rule=rule with{Notes=estimate is null?"‏بودجه توکنی قابل اعتماد هنوز قابل محاسبه نیست؛ محدودیت بر اساس سهمیه رسمی اعمال شد.":"‏سهمیهٔ رسمی به‌عنوان محافظ مکمل بودجهٔ توکنی اندازه‌گیری‌شده حفظ می‌شود."};
  rule=rule with{Origin=DataOrigin.UserConfigured("official quota horizon budget",now,null)};
  // Tokens are floored, so 13.5 points at 1000 tokens per point gives 13500.
  return new(rule,remaining,allowed,end,reserve,estimate is null?null:decimal.Floor(allowed*estimate.TokensPerPoint),estimate);
 }
}
