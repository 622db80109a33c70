/*
 * Runs one prompt through its own app-server client and reports the outcome and token usage.
 * RunAsync subscribes to notifications, starts a thread and then a turn, and records the client
 * with both ids in a shared dictionary keyed by job id, so that InterruptAsync can reach the turn
 * from another caller. RunAsync then waits for the turn's completion notification. On cancellation
 * it interrupts the turn itself and reports "cancelled". Failures surface as
 * ManagedExecutionFailure, which carries a short category string.
 */
using System;
using System.Buffers;
using System.Text.Json;
using System.Threading.Channels;
using Normetix.AiUsage.Core;

namespace Normetix.AiUsage.Infrastructure;

/// <summary>
/// Category is a short machine-readable tag, such as "thread_start" or "not_running", that is also
/// embedded in the message.
/// </summary>
public sealed class ManagedExecutionFailure : Exception
{
    public string Category { get; }
    public ManagedExecutionFailure(string category) : base($"Managed Codex execution failed: {category}") { Category = category; }
}

/// <summary>
/// Runs one managed prompt through its own `codex app-server` process: `thread/start`, `turn/start`,
/// each `thread/tokenUsage/updated` handed on as a token event, and `turn/interrupt` on request.
/// </summary>
public sealed class ManagedCodexRunner
{
    /// <summary>
    /// Job id maps to the live turn. An entry exists only from a successful turn/start until
    /// RunAsync finishes.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (AppServerClient Client, string ThreadId, string TurnId)> _active = new(StringComparer.Ordinal);

    internal async Task<(string ThreadId, string TurnId, string Status)> RunAsync(ManagedJob job, ManagedRunRequest request,
        Action<ManagedJob> started, Action<TokenUsageEvent> usage, CancellationToken cancellationToken)
    {
        await using var client = await AppServerClient.StartAsync(cancellationToken);
        // Continuations run asynchronously, so TrySetResult in the notification handler does not
        // resume the waiting RunAsync inline on that thread.
        var completed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        string? threadId = null;
        client.NotificationReceived += (method, payload) =>
        {
            // Notifications that arrive before the thread id is assigned, or that belong to other
            // threads, are dropped.
            if (threadId is null || UsageParser.Text(payload, "threadId") != threadId) return;
            // TrySetResult keeps only the first completion. A missing status becomes "unknown".
            if (method == "turn/completed") completed.TrySetResult(UsageParser.Text(UsageParser.Child(payload, "turn"), "status") ?? "unknown");
            if (method != "thread/tokenUsage/updated") return;
            var tokens = UsageParser.Child(payload, "tokenUsage");
            var last = UsageParser.Child(tokens, "last");
            var at = DateTimeOffset.UtcNow;
            usage(new TokenUsageEvent
            {
                // One event per notification: the running total identifies it, so a repeated notification is stored once.
                EventId = job.Id + "-" + UsageParser.Integer(UsageParser.Child(tokens, "total"), "totalTokens"),
                AccountKey = job.AccountKey, ManagedJobId = job.Id, ThreadId = threadId, TurnId = UsageParser.Text(payload, "turnId"),
                TimestampUtc = at, Model = job.Model, ServiceTier = job.ServiceTier, ContextClass = "short",
                InputTokens = UsageParser.Integer(last, "inputTokens"), CachedInputTokens = UsageParser.Integer(last, "cachedInputTokens"), CacheWriteTokens = 0,
                OutputTokens = UsageParser.Integer(last, "outputTokens"), ReasoningTokens = UsageParser.Integer(last, "reasoningOutputTokens"),
                TotalTokens = UsageParser.Integer(last, "totalTokens"), SourceHost = job.SourceHost, Managed = true, Exact = true,
                Origin = DataOrigin.Official("thread/tokenUsage/updated", at)
            });
        };
        var thread = await client.CallAsync("thread/start", new { model = request.Model, ephemeral = request.EphemeralThread, cwd = string.IsNullOrWhiteSpace(request.WorkingDirectory) ? null : request.WorkingDirectory }, cancellationToken);
        threadId = UsageParser.Text(UsageParser.Child(thread, "thread"), "id") ?? throw new ManagedExecutionFailure("thread_start");
        var turn = await client.CallAsync("turn/start", new { threadId, input = new[] { new { type = "text", text = request.Prompt } }, model = request.Model, effort = request.ReasoningEffort }, cancellationToken);
        var turnId = UsageParser.Text(UsageParser.Child(turn, "turn"), "id") ?? throw new ManagedExecutionFailure("turn_start");
        // The job is registered only once both ids are known. Interrupting earlier throws
        // "not_running".
        _active[job.Id] = (client, threadId, turnId);
        started(job with { Status = ManagedJobStatus.Running, ThreadId = threadId, TurnId = turnId });
        // The dictionary entry is removed when the wait ends, whether it completes, is cancelled
        // or throws. The client is disposed after that.
        try { return (threadId, turnId, await completed.Task.WaitAsync(cancellationToken)); }
        catch (OperationCanceledException)
        {
            // Uses CancellationToken.None because the caller's token is already cancelled. A
            // failed or impossible interrupt still yields "cancelled".
            try { await InterruptAsync(job.Id, CancellationToken.None); } catch (ManagedExecutionFailure) { }
            return (threadId, turnId, "cancelled");
        }
        finally { _active.TryRemove(job.Id, out _); }
    }

    public async Task InterruptAsync(string jobId, CancellationToken cancellationToken)
    {
        if (!_active.TryGetValue(jobId, out var turn)) throw new ManagedExecutionFailure("not_running");
        // An RPC error becomes the category "interrupt_" followed by its code.
        try { await turn.Client.CallAsync("turn/interrupt", new { threadId = turn.ThreadId, turnId = turn.TurnId }, cancellationToken); }
        catch (RpcFailure failure) { throw new ManagedExecutionFailure("interrupt_" + failure.Code); }
    }
}
