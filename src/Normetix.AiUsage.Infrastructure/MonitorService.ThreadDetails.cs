/*
 * Loads one known local thread's details over RPC, merges them into the cached thread entry, and
 * publishes and saves the result. It holds the refresh lock for the whole run. It reads the
 * account first and rechecks it at the end, so results from a session whose account changed midway
 * are not published. The stage variable records the step that was running, so any failure is
 * reported against that step and the RPC connection is reset.
 */
using System.Buffers;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Channels;
using Normetix.AiUsage.Core;

namespace Normetix.AiUsage.Infrastructure;

public sealed partial class MonitorService : IMonitorService, IAsyncDisposable
{
    public async Task<ThreadDetails> LoadThreadAsync(string threadId, CancellationToken cancellationToken)
    {
        var local = State.Threads.FirstOrDefault(thread => thread.Id == threadId)
            ?? throw new ArgumentException("Unknown local thread.", nameof(threadId));
        // The linked source cancels the whole load if either the caller's token or the service's
        // stop token fires.
        using var refreshCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stop.Token);
        // The refresh lock is taken before the try, so the finally block releases only a lock that
        // was actually acquired.
        await _refreshLock.WaitAsync(refreshCts.Token);
        var stage = "deployment_share";
        try
        {
            if (!await _deploymentShareProbe(refreshCts.Token))
                throw new RpcFailure("deployment_share_unavailable");
            stage = "thread/account_read";
            await EnsureRpcAsync(refreshCts.Token);
            var accountRequested = DateTimeOffset.UtcNow;
            // The epoch is captured before the account read. It is compared again under the
            // identity gate, so an account switch during this load stops the result from being
            // published.
            var accountEpoch = Volatile.Read(ref _accountEpoch);
            var accountPayload = await _rpc.CallAsync("account/read", new { refreshToken = false }, refreshCts.Token);
            var account = UsageParser.Account(accountPayload, _salt, accountRequested);
            AssertExpectedAccount(account.AccountKey);
            stage = "thread/read";
            var payload = await _rpc.CallAsync("thread/read", new { threadId, includeTurns = false }, refreshCts.Token);
            var thread = UsageParser.Child(payload, "thread");
            var threadSource = UsageParser.Text(thread, "threadSource");
            var loaded = new Dictionary<string, TurnInfo>(StringComparer.Ordinal);
            string? cursor = null;
            var cursors = new HashSet<string>(StringComparer.Ordinal);
            var turnsTruncated = false;
            // Paging stops after at most 50 pages of 100 turns each, so at most 5,000 turns are
            // read.
            for (var page = 0; page < 50; page++)
            {
                stage = "thread/turns/list";
                var turnsPayload = await _rpc.CallAsync("thread/turns/list",
                    new { threadId, limit = 100, cursor, itemsView = "notLoaded" }, refreshCts.Token);
                // Turns are keyed by id, so a turn repeated on a later page replaces the earlier
                // copy instead of being counted twice.
                foreach (var turn in UsageParser.Turns(turnsPayload, accountRequested)) loaded[turn.Id] = turn;
                cursor = UsageParser.Text(turnsPayload, "nextCursor");
                if (cursor is null) break;
                // A repeated cursor would loop forever. Reaching the last page while a cursor
                // remains means turns were left unread. Both cases mark the list as truncated.
                if (!cursors.Add(cursor) || page == 49)
                {
                    turnsTruncated = true;
                    break;
                }
            }
            // The stored turn count is kept when paging was truncated, because the loaded count
            // would then be too low.
            var updated = local with { TurnCount = turnsTruncated ? local.TurnCount : loaded.Count };
            // Server metadata is applied only when the returned thread id matches the requested
            // one.
            if (UsageParser.Text(thread, "id") == threadId)
            {
                var official = UsageParser.Text(thread, "name");
                updated = updated with
                {
                    Title = official is { Length: > 0 } ? Privacy.Sanitize(official) : local.Title,
                    TitleQuality = official is { Length: > 0 } ? "official" : local.TitleQuality,
                    Model = UsageParser.Text(thread, "model") ?? local.Model,
                    ThreadSource = threadSource is null ? local.ThreadSource : ThreadSources.Classify(threadSource)
                };
            }
            if (!turnsTruncated && loaded.Count > 0)
            {
                var completeTurns = loaded.Values.Where(turn => turn.Status != TurnStates.InProgress).ToArray();
                // Status counts are set only when no turn is in progress. With 3 turns where 1 is
                // still running, the earlier counts stay unchanged.
                if (completeTurns.Length == loaded.Count)
                {
                    updated = updated with
                    {
                        CompletedTurnCount = completeTurns.LongCount(turn => turn.Status == TurnStates.Completed),
                        FailedTurnCount = completeTurns.LongCount(turn => turn.Status == TurnStates.Failed),
                        InterruptedTurnCount = completeTurns.LongCount(turn => turn.Status == TurnStates.Interrupted)
                    };
                }
                var durations = loaded.Values.Select(turn => turn.DurationMs).ToArray();
                // The average is computed only if every turn has a duration. For durations of 100
                // and 300, the result is 200.
                if (durations.All(value => value.HasValue))
                    updated = updated with { AverageTurnDurationMs = (long)durations.Average(value => (double)value!.Value) };
            }
            TokenTotals? computed = null;
            try
            {
                var tokenPayload = await _rpc.CallAsync("account/usage/read", new { threadId }, refreshCts.Token);
                computed = UsageParser.EstimatedThreadTokens(tokenPayload, accountRequested);
            }
            catch (RpcFailure failure) when (!IsIdentityFailure(failure)) { }
            // The estimate only fills in missing token totals and never replaces a known total.
            if (updated.Tokens?.Total is null && computed is not null) updated = updated with { Tokens = computed };
            stage = "thread/account_recheck";
            await VerifyAccountAsync(account.AccountKey, accountEpoch, refreshCts.Token);
            lock (_identityGate)
            {
                AssertAccountEpoch(accountEpoch);
                Publish(State with { Threads = State.Threads.Select(thread => thread.Id == threadId ? updated : thread).ToList() });
                var snapshot = State.Snapshot;
                if (snapshot is not null)
                {
                    // The catalog is saved only when a snapshot exists, under that snapshot's
                    // account key.
                    _store.SaveCatalog(snapshot.Account.AccountKey, State.Threads, State.Schedules);
                    Publish(State with
                    {
                        CountableRolling12HourActivity = LoadCountableRolling12HourActivity(snapshot.Account.AccountKey)
                    });
                }
            }
            return new ThreadDetails
            {
                Thread = updated,
                Turns = loaded.Values.OrderByDescending(turn => turn.StartedAt).ToList(),
                HasMoreTurns = turnsTruncated,
                Note = "\u200Fمتن ورودی و خروجی نوبت\u200Cها خوانده یا ذخیره نمی\u200Cشود. نبود توکن هر نوبت به معنی مصرف صفر نیست."
            };
        }
        catch (OperationCanceledException) when (refreshCts.IsCancellationRequested)
        {
            // Cancellation is rethrown without counting a failure or resetting the RPC connection.
            throw;
        }
        catch (Exception exception)
        {
            _failures++;
            SetError(exception, stage);
            await ResetRpcAsync();
            throw;
        }
        finally
        {
            // Status-write errors are swallowed so that the lock release below always runs.
            try { WriteRuntimeStatus(); } catch { }
            _refreshLock.Release();
        }
    }
}
