/*
 * Gates a batch of model-assignment requests and checks each one against the thread that App
 * Server reports. Freshness and FreshnessReason decide whether the last scan is recent enough.
 * RequestConflict classifies several requests that clash. TryReadThread turns a thread/read answer
 * into a ThreadInfo, and TryValidateModelApply compares a request with that ThreadInfo.
 */
using System.Text.Json;
using Normetix.AiUsage.Core;

namespace Normetix.AiUsage.Infrastructure;

public static class ModelApplyTransitionContract
{
    /// <summary>
    /// Used when the id read back does not equal the requested thread id under ordinal comparison.
    /// </summary>
    public const string VerificationError = "The thread read back is not the thread that was requested.";
}

/// <summary>Gates for a model-assignment batch: a fresh scan and one unambiguous request per thread.</summary>
public static class ModelApplyPolicy
{
    /// <summary>
    /// The 15 minutes here must match the wording in FreshnessReason.
    /// </summary>
    public static readonly TimeSpan MaximumScanAge = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Compared case-insensitively, so "High" counts as a known level.
    /// </summary>
    private static readonly string[] Efforts = ["none", "minimal", "low", "medium", "high", "xhigh"];

    /// <summary>
    /// A null scan gives Missing. A scan later than now gives Stale. Otherwise an age of up to 15
    /// minutes inclusive gives Fresh: a scan at 10:00 is Fresh at 10:15 and Stale at 10:15:01.
    /// </summary>
    public static ProductionFreshness Freshness(DateTimeOffset? lastScan, DateTimeOffset now)
        => lastScan is not { } scan ? ProductionFreshness.Missing
            : scan <= now && now - scan <= MaximumScanAge ? ProductionFreshness.Fresh : ProductionFreshness.Stale;

    /// <summary>
    /// Fresh gives null, and every other value except Stale gets the no-scan text.
    /// </summary>
    public static string? FreshnessReason(ProductionFreshness freshness) => freshness switch
    {
        ProductionFreshness.Fresh => null,
        ProductionFreshness.Stale => "The last successful scan is older than 15 minutes; refresh before assigning models.",
        _ => "No successful scan exists yet; refresh before assigning models."
    };

    /// <summary>
    /// Compares lowercased (model, effort) pairs. "Model-A/High" and "model-a/high" give
    /// DuplicateRequest, and two different pairs give MixedRequest. An empty list counts zero pairs
    /// and gives DuplicateRequest.
    /// </summary>
    public static ModelApplyOutcome RequestConflict(IReadOnlyList<ModelApplyRequest> requests)
        => requests.Select(request => (request.ExpectedModel.ToLowerInvariant(), request.ExpectedReasoningEffort.ToLowerInvariant())).Distinct().Count() > 1
            ? ModelApplyOutcome.MixedRequest : ModelApplyOutcome.DuplicateRequest;

    internal static bool IsKnownEffort(string effort) => Efforts.Contains(effort, StringComparer.OrdinalIgnoreCase);
}

/// <summary>Turns `thread/read` answers into thread state and checks a requested model change against it.</summary>
public static class StateReducer
{
    /// <summary>
    /// A missing thread object or an empty id returns false, leaving a default ThreadInfo. The
    /// title is replaced only by a non-empty, sanitized name. Tokens stay null unless
    /// tokenUsage.total is an object, and both origins share one timestamp.
    /// </summary>
    public static bool TryReadThread(JsonElement response, out ThreadInfo thread, out string? error)
    {
        var value = UsageParser.Child(response, "thread");
        thread = new ThreadInfo();
        if (UsageParser.Text(value, "id") is not { Length: > 0 } id)
        {
            error = "App Server returned no thread.";
            return false;
        }
        var at = DateTimeOffset.UtcNow;
        var total = UsageParser.Child(UsageParser.Child(value, "tokenUsage"), "total");
        thread = new ThreadInfo
        {
            Id = id, Title = UsageParser.Text(value, "name") is { Length: > 0 } name ? Privacy.Sanitize(name)! : thread.Title,
            Model = UsageParser.Text(value, "model"), ReasoningEffort = UsageParser.Text(value, "reasoningEffort"), ServiceTier = UsageParser.Text(value, "serviceTier"),
            ThreadSource = ThreadSources.Classify(UsageParser.Text(value, "threadSource")), ReadReceiptObservedAtUtc = at,
            Tokens = total.ValueKind != JsonValueKind.Object ? null : new TokenTotals
            {
                Input = UsageParser.Integer(total, "inputTokens"), CachedInput = UsageParser.Integer(total, "cachedInputTokens"), Output = UsageParser.Integer(total, "outputTokens"),
                Total = UsageParser.Integer(total, "totalTokens"), Origin = DataOrigin.Official("thread/read", at)
            },
            Origin = DataOrigin.Official("thread/read", at)
        };
        error = null;
        return true;
    }

    /// <summary>
    /// Checks run in order and the first failure sets the error. A thread that reports no reasoning
    /// effort passes the last check.
    /// </summary>
    public static bool TryValidateModelApply(ModelApplyRequest request, ThreadInfo thread, out string? error)
    {
        error = !string.Equals(thread.Id, request.ThreadId, StringComparison.Ordinal) ? ModelApplyTransitionContract.VerificationError
            : thread.IsInternalAutoReview ? "Internal review threads are not changed."
            : string.IsNullOrWhiteSpace(thread.Model) ? "App Server did not report the thread's model."
            : !ModelApplyPolicy.IsKnownEffort(request.ExpectedReasoningEffort) ? "The requested reasoning effort is not a known level."
            : thread.ReasoningEffort is { } effort && !ModelApplyPolicy.IsKnownEffort(effort) ? "App Server reported an unknown reasoning effort."
            : null;
        return error is null;
    }
}
