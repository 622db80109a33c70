/*
 * Turns JSON responses from an RPC service into Core records: account identity, rate-limit
 * buckets, activity summaries, daily token series, threads, turns, estimated thread token totals
 * and a model catalog. Every reader is built on the typed accessors at the top, which return null
 * or default instead of throwing when a key is missing or has the wrong kind, so a malformed field
 * becomes a null value. Account, Buckets, Threads and Turns throw RpcFailure with a short code
 * when their core section is absent, while the other readers return null, empty or a Missing
 * origin. Most records carry a DataOrigin stamped with the caller's collection time.
 */
using System.Diagnostics; using System.Globalization; using System.Text; using System.Text.Json; using Microsoft.Data.Sqlite; using Microsoft.Win32.SafeHandles;
using Normetix.AiUsage.Core;
namespace Normetix.AiUsage.Infrastructure;
public static class UsageParser {
 public static string? Text(JsonElement value,string key)=>value.ValueKind==JsonValueKind.Object && value.TryGetProperty(key,out var v) && v.ValueKind==JsonValueKind.String?v.GetString():null;
 /// <summary>
 /// TryGetInt64 fails for fractional or out-of-range numbers such as 1.5 or 1e20, so these yield
 /// null rather than a truncated value.
 /// </summary>
 public static long? Integer(JsonElement value,string key)=>value.ValueKind==JsonValueKind.Object && value.TryGetProperty(key,out var v) && v.ValueKind==JsonValueKind.Number && v.TryGetInt64(out var n)?n:null;
 public static double? Number(JsonElement value,string key)=>value.ValueKind==JsonValueKind.Object && value.TryGetProperty(key,out var v) && v.ValueKind==JsonValueKind.Number && v.TryGetDouble(out var n) && double.IsFinite(n)?n:null;
 /// <summary>
 /// Only JSON true and false count, so the string "true" gives null.
 /// </summary>
 public static bool? Boolean(JsonElement value,string key)=>value.ValueKind==JsonValueKind.Object && value.TryGetProperty(key,out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False?v.GetBoolean():null;
 /// <summary>
 /// default(JsonElement) has kind Undefined, so chained Child calls and accessors on a missing
 /// parent fall through to null without throwing.
 /// </summary>
 public static JsonElement Child(JsonElement value,string key)=>value.ValueKind==JsonValueKind.Object && value.TryGetProperty(key,out var v)?v:default;
 /// <summary>
 /// FromUnixTimeSeconds throws beyond year 9999 (above 253402300799 seconds), and such values
 /// become null.
 /// </summary>
 public static DateTimeOffset? Timestamp(long? value) { try { return value is null?null:DateTimeOffset.FromUnixTimeSeconds(value.Value); } catch(ArgumentOutOfRangeException) { return null; } }
 public static AccountInfo Account(JsonElement response,string salt,DateTimeOffset at) {
  var account=Child(response,"account"); var type=Text(account,"type");
  // A missing or null account, or any type other than "chatgpt", is reported as an authentication
  // failure.
  if(account.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null || type!="chatgpt") throw new RpcFailure("authentication",null);
  var email=Text(account,"email"); if(string.IsNullOrWhiteSpace(email)||!email.Contains('@')) throw new RpcFailure("account_identity_unavailable",null);
  // Only the masked email and the salted key go into the record, not the raw address.
  return new(){AuthType=type!,MaskedEmail=Privacy.MaskEmail(email),PlanType=Text(account,"planType"),AccountKey=Privacy.AccountKey(email,salt),Origin=DataOrigin.Official("account/read",at)};
 }
 /// <summary>
 /// Per-limit entries are read first, and the single rateLimits object is added only when its id is
 /// not already present, so per-limit data wins. For example, a fallback with limitId "codex" is
 /// ignored when "codex" exists, and a fallback without limitId is stored as "default".
 /// </summary>
 public static IReadOnlyList<RateBucket> Buckets(JsonElement response,DateTimeOffset at) {
  var buckets=new Dictionary<string,RateBucket>(StringComparer.Ordinal); var byLimit=Child(response,"rateLimitsByLimitId");
  if(byLimit.ValueKind==JsonValueKind.Object) foreach(var item in byLimit.EnumerateObject()) buckets[item.Name]=Bucket(item.Value,item.Name,at);
  var fallback=Child(response,"rateLimits");
  if(fallback.ValueKind==JsonValueKind.Object) { var id=Text(fallback,"limitId")??"default"; if(!buckets.ContainsKey(id)) buckets[id]=Bucket(fallback,id,at); }
  // Buckets that hold only credits do not count, because at least one bucket needs a primary or
  // secondary window.
  if(buckets.Count==0||!buckets.Values.Any(b=>b.Primary is not null||b.Secondary is not null)) throw new RpcFailure("missing_limits",null);
  return buckets.Values.ToList();
 }
 static RateBucket Bucket(JsonElement value,string id,DateTimeOffset at) {
  var credits=Child(value,"credits"); var balance=Text(credits,"balance");
  // The balance stays as the original string only if it parses as a non-negative invariant-culture
  // decimal: "1,234.50" is kept, while "-3" or "abc" become null.
  if(balance is not null && (!decimal.TryParse(balance,NumberStyles.Number,CultureInfo.InvariantCulture,out var amount)||amount<0)) balance=null;
  return new RateBucket{LimitId=id,LimitName=Privacy.Sanitize(Text(value,"limitName")),PlanType=Text(value,"planType"),ModelIdentity=QuotaModel(value),Primary=Window(Child(value,"primary")),Secondary=Window(Child(value,"secondary")),
   Credits=credits.ValueKind==JsonValueKind.Object?new(){HasCredits=Boolean(credits,"hasCredits"),Unlimited=Boolean(credits,"unlimited"),Balance=balance}:null,ReachedType=Text(value,"rateLimitReachedType"),Origin=DataOrigin.Official("account/rateLimits/read",at)};
 }
 /// <summary>
 /// Each field is checked on its own: negative usedPercent becomes null, though values above 100
 /// pass; a zero or negative duration becomes null; resetsAt keeps its raw seconds only when
 /// Timestamp can convert them.
 /// </summary>
 static LimitWindow? Window(JsonElement value)=>value.ValueKind!=JsonValueKind.Object?null:new(){UsedPercent=(Number(value,"usedPercent") is < 0 ? null : Number(value,"usedPercent")),WindowDurationMins=(Integer(value,"windowDurationMins") is <= 0 ? null : Integer(value,"windowDurationMins")),ResetsAt=(Integer(value,"resetsAt") is {} reset && Timestamp(reset) is null ? null : Integer(value,"resetsAt")),ModelIdentity=QuotaModel(value)};
 /// <summary>
 /// Explicit model keys take precedence over limit names. A name is returned only when every
 /// present key cleans to the same string, and SourceField still lists the keys when they disagree.
 /// Example: model "gpt-5" and modelId "GPT-5" differ under ordinal comparison, which gives a null
 /// Name with SourceField "model, modelId".
 /// </summary>
 static QuotaModelIdentity? QuotaModel(JsonElement value) {
  if(value.ValueKind!=JsonValueKind.Object) return null;
  var exactKeys=new[]{"model","model_id","modelId"}.Where(key=>value.TryGetProperty(key,out var raw)&&raw.ValueKind!=JsonValueKind.Null).ToArray();
  if(exactKeys.Length>0) { var values=exactKeys.Select(key=>CleanName(Text(value,key))).ToArray(); return new(){Name=values.All(name=>name is not null)&&values.Distinct(StringComparer.Ordinal).Count()==1?values[0]:null,SourceField=string.Join(", ",exactKeys)}; }
  // The fallback accepts only names of the form "GPT-" plus at least one ASCII letter, digit, '-',
  // '.' or '_'. For example, "GPT-4.1" qualifies, but "GPT 4" with a space does not.
  var named=new[]{"limitName","rate_limit_name"}.Select(key=>(Key:key,Name:CleanName(Text(value,key)))).Where(pair=>pair.Name is not null && pair.Name.StartsWith("GPT-",StringComparison.OrdinalIgnoreCase) && pair.Name.Length>4 && pair.Name.All(c=>char.IsAsciiLetterOrDigit(c)||c is '-'or'.'or'_')).ToArray();
  return named.Length==0?null:new(){Name=named.Select(pair=>pair.Name).Distinct(StringComparer.Ordinal).Count()==1?named[0].Name:null,SourceField=string.Join(", ",named.Select(pair=>pair.Key))};
 }
 public static long? ResetCredits(JsonElement response)=>Integer(Child(response,"rateLimitResetCredits"),"availableCount") is >=0 and var n ? n : null;
 /// <summary>
 /// A missing summary yields a record with a Missing origin and a fixed note instead of an
 /// exception.
 /// </summary>
 public static ActivitySummary Activity(JsonElement response,DateTimeOffset at) { var summary=Child(response,"summary"); if(summary.ValueKind!=JsonValueKind.Object) return new(){Origin=DataOrigin.Missing("account/usage/read","\u200Fخلاصهٔ فعالیت در پاسخ موجود نیست.")};
  return new(){LifetimeTokens=Nonnegative(summary,"lifetimeTokens"),PeakDailyTokens=Nonnegative(summary,"peakDailyTokens"),LongestRunningTurnSec=Nonnegative(summary,"longestRunningTurnSec"),CurrentStreakDays=Nonnegative(summary,"currentStreakDays"),LongestStreakDays=Nonnegative(summary,"longestStreakDays"),Origin=DataOrigin.Official("account/usage/read",at)}; }
 static long? Nonnegative(JsonElement value,string key)=>Integer(value,key) is >=0 and var n ? n : null;
 /// <summary>سریال‌های روزانه باید تقویمی و یکتا باشند تا جمع نوار ثبت تغییری نکند.</summary>
 public static IReadOnlyList<DailyTokenBucket>? Daily(JsonElement response) {
  // A null result means no array was present, while an empty list means the array held no valid
  // dates.
  var buckets=Child(response,"dailyUsageBuckets"); if(buckets.ValueKind!=JsonValueKind.Array) return null; var byDate=new Dictionary<string,DailyTokenBucket>(StringComparer.Ordinal);
  // Entries without an exact yyyy-MM-dd date, such as "2024-2-3", are skipped. On duplicate dates
  // the later entry replaces the earlier one, so each day appears once.
  foreach(var bucket in buckets.EnumerateArray()) { var date=Text(bucket,"startDate"); if(date is not null && DateOnly.TryParseExact(date,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out _)) byDate[date]=new(){StartDate=date,Tokens=Nonnegative(bucket,"tokens")}; }
  // Ordinal ordering of fixed-width, zero-padded dates matches calendar order.
  return byDate.Values.OrderBy(b=>b.StartDate,StringComparer.Ordinal).ToList();
 }
 public static IReadOnlyList<ThreadInfo> Threads(JsonElement response,bool archived,DateTimeOffset at) {
  var data=Child(response,"data"); if(data.ValueKind!=JsonValueKind.Array) throw new RpcFailure("missing_threads",null);
  // Entries without an id are dropped, and an empty name falls back to a fixed placeholder title.
  // Status is read from status.type when status is an object, otherwise from status as a plain
  // string.
  return data.EnumerateArray().Where(v=>!string.IsNullOrEmpty(Text(v,"id"))).Select(value=>new ThreadInfo{Id=Text(value,"id")!,Title=Text(value,"name") is {Length:>0} n ? Privacy.Sanitize(n) : "\u200Fعنوان در دسترس نیست",TitleQuality="official",IsInternalAutoReview=Text(value,"threadSource")=="codex_auto_review",Source=Source(Child(value,"source")),ThreadSource=ProtocolThreadSource(value),Project=Text(value,"cwd"),CreatedAt=Timestamp(Integer(value,"createdAt")),UpdatedAt=Timestamp(Integer(value,"updatedAt")),Status=Text(Child(value,"status"),"type")??Text(value,"status")??"unknown",ParentId=Text(value,"parentThreadId"),ForkedFromId=Text(value,"forkedFromId"),IsArchived=archived,RolloutPath=Text(value,"path"),Origin=DataOrigin.Local("thread/list (useStateDbOnly)",at,"\u200Fفرادادهٔ محلی؛ پیش\u200Cنمایش و متن گفتگو نگه\u200Cداری نمی\u200Cشود.")}).ToList();
 }
 static string ProtocolThreadSource(JsonElement value)=>ThreadSources.Classify(Text(value,"threadSource"));
 /// <summary>
 /// A string source passes through unchanged. An object with a subAgent or sub_agent key maps to
 /// "subAgent", and anything else maps to "unknown".
 /// </summary>
 static string Source(JsonElement value)=>value.ValueKind==JsonValueKind.String?value.GetString()!:value.ValueKind==JsonValueKind.Object&&(value.TryGetProperty("subAgent",out _)||value.TryGetProperty("sub_agent",out _))?"subAgent":"unknown";
 public static IReadOnlyList<TurnInfo> Turns(JsonElement response,DateTimeOffset at) { var data=Child(response,"data"); if(data.ValueKind!=JsonValueKind.Array) throw new RpcFailure("missing_turns",null); var result=new List<TurnInfo>();
  foreach(var turn in data.EnumerateArray()) { var id=Text(turn,"id"); if(id is null) continue; result.Add(new(){Id=id,Status=Text(turn,"status")??"unknown",StartedAt=Timestamp(Integer(turn,"startedAt")),CompletedAt=Timestamp(Integer(turn,"completedAt")),DurationMs=Nonnegative(turn,"durationMs"),Origin=DataOrigin.Local("thread/turns/list (itemsView=notLoaded)",at,null)}); }
  return result; }
 /// <summary>تفکیک ورودی/ذخیره/خروجی برآورد سرویس از درصد استفاده حساب متمایز می‌شود.</summary>
 public static TokenTotals? EstimatedThreadTokens(JsonElement response,DateTimeOffset at) {
  var usage=Child(response,"threadUsage"); var groups=Child(usage,"groups");
  // Each sum is all-or-nothing: if any group lacks a valid non-negative value, the total is null
  // rather than partial, and checked addition turns overflow into null. For example, input 100 and
  // 250 give 350. Sum is only called after the array check below, since EnumerateArray throws on a
  // non-array.
  long? Sum(string key) { var values=groups.EnumerateArray().Select(g=>Nonnegative(g,key)).ToList(); if(values.Any(n=>n is null)) return null; try { return values.Aggregate(0L,(sum,n)=>checked(sum+n!.Value)); } catch(OverflowException) { return null; } }
  if(groups.ValueKind!=JsonValueKind.Array||groups.GetArrayLength()==0) return null;
  return new(){Input=Sum("inputTokens"),CachedInput=Sum("cachedInputTokens"),Output=Sum("outputTokens"),Total=Sum("totalTokens"),MayIncludeInheritedHistory=true,Origin=new(){Kind="Estimated",Source="account/usage/read(threadId)",CollectedAt=at,Note="\u200Fبرآورد سرویس برای مسیر صورتحساب گفتگو؛ معادل درصد محدودیت نیست. میزان اطمینان عددی ارائه نشده است."}};
 }
 public static IReadOnlyList<ModelCatalogEntry> Models(JsonElement response) { var data=Child(response,"data"); if(data.ValueKind!=JsonValueKind.Array) return [];
  // When inputModalities is absent or not an array, every modality counts as supported, so text
  // and images both become true.
  return data.EnumerateArray().Where(m=>!string.IsNullOrEmpty(Text(m,"id"))).Select(m=>{ var modalities=Child(m,"inputModalities"); var efforts=Child(m,"supportedReasoningEfforts"); bool Has(string kind)=>modalities.ValueKind!=JsonValueKind.Array||modalities.EnumerateArray().Any(x=>x.ValueKind==JsonValueKind.String&&x.GetString()==kind);
   // A model is visible unless hidden is exactly true. Efforts keep only entries whose
   // reasoningEffort is a string.
   return new ModelCatalogEntry{Id=Text(m,"id")!,DisplayName=CleanName(Text(m,"displayName")),UpgradeModel=Text(m,"upgrade"),RetirementAt=Integer(m,"retirementAt"),IsVisible=Boolean(m,"hidden")!=true,SupportsText=Has("text"),SupportsImages=Has("image"),SupportedReasoningEfforts=efforts.ValueKind!=JsonValueKind.Array?[]:efforts.EnumerateArray().Select(e=>Text(e,"reasoningEffort")).OfType<string>().ToList()}; }).ToList(); }
 /// <summary>
 /// The name is trimmed and then rejected as a whole if it is over 160 characters, holds any
 /// control character, or would be changed by Sanitize, so callers get null rather than an altered
 /// name.
 /// </summary>
 internal static string? CleanName(string? raw) { if(string.IsNullOrWhiteSpace(raw)) return null; var trimmed=raw.Trim(); return trimmed.Length is <=160 && trimmed.All(c=>!char.IsControl(c)) && Privacy.Sanitize(trimmed)==trimmed ? trimmed : null; }
}
