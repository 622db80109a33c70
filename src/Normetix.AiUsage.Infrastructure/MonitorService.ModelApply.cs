/*
 * Applies requested model and reasoning-effort changes to threads over an app-server RPC
 * connection and reports an outcome for each request. A first pass filters the input and fails
 * every request when the last scan is not fresh. It also blocks any thread id that appears more
 * than once, and checks each remaining thread against a fresh read. A second pass issues a model
 * resume, then a resume carrying reasoning instructions, then re-reads the thread to verify the
 * change. Verified threads get a completed receipt job in the store and replace their cached copy
 * in _state, and state is published once before the batch summary is built.
 */
using System.Text.Json;
using System.Collections.Concurrent;
using Normetix.AiUsage.Core;

namespace Normetix.AiUsage.Infrastructure;

public sealed partial class MonitorService : IMonitorService, IAsyncDisposable
{
    public async Task<ModelApplyBatchResult> ApplyModelRecommendationsAsync(
        IReadOnlyCollection<ModelApplyRequest> requests,
        CancellationToken cancellationToken)
    {
        // Captured once so that the receipt timestamps fallback and the batch summary share one
        // instant; freshness is computed from a separate clock read.
        var observedAt = DateTimeOffset.UtcNow;
        var freshness = ModelApplyPolicy.Freshness(State.LastSuccessfulScanAt, DateTimeOffset.UtcNow);
        var results = new List<ModelApplyResult>();
        var validRequests = new List<ModelApplyRequest>();
        var freshnessReason = ModelApplyPolicy.FreshnessReason(freshness);
        // Requests with a blank thread id, model or effort are dropped without producing any
        // result, and at most 1000 of the rest are processed.
        foreach (var request in requests.Where(request =>
            !string.IsNullOrWhiteSpace(request.ThreadId) &&
            !string.IsNullOrWhiteSpace(request.ExpectedModel) &&
            !string.IsNullOrWhiteSpace(request.ExpectedReasoningEffort)).Take(1000))
        {
            if (freshnessReason is not null)
            {
                results.Add(ModelApplyResult.FailedResult(request, freshnessReason));
                continue;
            }

            // Matching is case-insensitive and scans the whole input, including requests the
            // filter dropped or that fall past the 1000 cap. Each copy of a repeated thread gets
            // its own failure, so two requests for one thread yield two failures and neither is
            // applied.
            var duplicates = requests.Where(other =>
                    string.Equals(other.ThreadId, request.ThreadId, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (duplicates.Length > 1)
            {
                // The policy decides whether the copies differ or repeat; any other outcome falls
                // back to the generic conflict message.
                var conflict = ModelApplyPolicy.RequestConflict(duplicates);
                var message = conflict switch
                {
                    ModelApplyOutcome.MixedRequest =>
                        "A thread cannot receive different model assignments in the same batch.",
                    ModelApplyOutcome.DuplicateRequest =>
                        "Duplicate model assignments for one thread are blocked.",
                    _ => "Conflicting model assignments for one thread are blocked.",
                };
                results.Add(ModelApplyResult.FailedResult(request, message, conflict));
                continue;
            }

            try
            {
                // A missing connection after this call is turned into an exception so the catch
                // below records it like any other RPC failure.
                await EnsureRpcAsync(cancellationToken);
                if (_rpc is null)
                {
                    throw new InvalidOperationException("codex app-server is not connected.");
                }

                var read = await _rpc!.CallAsync(
                    "thread/read",
                    new { threadId = request.ThreadId, includeTurns = false },
                    cancellationToken);
                string? invariantError = null;
                // Only a thread that both parses and passes validation moves on to the apply pass.
                // If the read itself fails to parse, invariantError stays null and the generic
                // message is used.
                if (StateReducer.TryReadThread(read, out var thread, out _) &&
                    StateReducer.TryValidateModelApply(request, thread, out invariantError))
                {
                    validRequests.Add(request);
                }
                else
                {
                    results.Add(ModelApplyResult.FailedResult(
                        request,
                        invariantError ?? "The current thread state could not be validated."));
                }
            }
            catch (Exception error)
            {
                // Every exception, cancellation included, becomes a failure for this request only,
                // and the loop carries on with the next one.
                results.Add(ModelApplyResult.FailedResult(request, error.Message));
            }
        }

        // Because repeated thread ids were already rejected case-insensitively, each group holds a
        // single request, and group.First() speaks for it.
        foreach (var group in validRequests.GroupBy(request =>
            request.ThreadId, StringComparer.OrdinalIgnoreCase))
        {
            var request = group.First();
            bool appliedModel;
            bool appliedReasoning;
            try
            {
                // This first resume sets only the model. If it throws, the group fails with the
                // RPC message and no further calls are made for this thread.
                await _rpc!.CallAsync("thread/resume", new
                {
                    threadId = request.ThreadId,
                    model = request.ExpectedModel,
                    excludeTurns = true,
                    persistExtendedHistory = false,
                }, cancellationToken);
                appliedModel = true;
            }
            catch (Exception error)
            {
                foreach (var item in group)
                {
                    results.Add(ModelApplyResult.FailedResult(item, error.Message));
                }
                continue;
            }

            try
            {
                // The response of this intermediate read is discarded; only the call itself is
                // made between the two resumes.
                await _rpc!.CallAsync("thread/read", new
                {
                    threadId = request.ThreadId,
                    includeTurns = false,
                }, cancellationToken);
                // The reasoning effort is delivered as instruction text alongside the same model.
                // A failure here is swallowed and is recorded only through appliedReasoning.
                await _rpc!.CallAsync("thread/resume", new
                {
                    threadId = request.ThreadId,
                    model = request.ExpectedModel,
                    modelInstructions =
                        $"Use reasoning effort {request.ExpectedReasoningEffort} for this thread unless the user requests a different effort.",
                    excludeTurns = true,
                    persistExtendedHistory = false,
                }, cancellationToken);
                appliedReasoning = true;
            }
            catch
            {
                appliedReasoning = false;
            }

            JsonElement remote;
            try
            {
                remote = await _rpc!.CallAsync("thread/read", new
                {
                    threadId = request.ThreadId,
                    includeTurns = false,
                }, cancellationToken);
            }
            catch (Exception error)
            {
                // The resume already changed the thread, so it stays unverified rather than failed.
                foreach (var item in group)
                {
                    results.Add(ModelApplyResult.FailedResult(item, error.Message, ModelApplyOutcome.AmbiguousVerification));
                }
                continue;
            }
            // An unparseable verification read is stored in Health with the time of validation,
            // and the group gets a plain Failed outcome.
            if (!StateReducer.TryReadThread(remote, out var readThread, out var readError))
            {
                _state = _state with
                {
                    Health = _state.Health with
                    {
                        ValidationError = readError,
                        LastValidatedAt = DateTimeOffset.UtcNow,
                    },
                };
                foreach (var item in group)
                {
                    results.Add(ModelApplyResult.FailedResult(item, readError ?? "App Server returned an invalid thread read."));
                }
                continue;
            }

            if (!StateReducer.TryValidateModelApply(request, readThread, out var verificationError))
            {
                _state = _state with
                {
                    Health = _state.Health with
                    {
                        ValidationError = verificationError,
                        LastValidatedAt = DateTimeOffset.UtcNow,
                    },
                };
                // A verification error equal to the contract constant, with both resumes done,
                // gets the first message; otherwise the model-applied message is used. The model
                // resume must have succeeded to reach this point, so the outcome below resolves to
                // AmbiguousVerification.
                var message = verificationError switch
                {
                    ModelApplyTransitionContract.VerificationError when appliedModel && appliedReasoning =>
                        "Thread changed but app-server did not greenlight this change.",
                    _ when appliedModel =>
                        "Model applied, but app-server did not confirm reasoning effort.",
                    _ =>
                        "Model assignment could not be completed after re-reading the current thread. The app does not write the Codex database.",
                };
                var outcome = appliedModel
                    ? ModelApplyOutcome.AmbiguousVerification
                    : ModelApplyOutcome.Failed;
                foreach (var item in group)
                {
                    results.Add(ModelApplyResult.FailedResult(item, message, outcome));
                }
                continue;
            }

            // A receipt is saved only when the current snapshot has an account key. Its three
            // timestamps use the read receipt time when present, otherwise observedAt.
            if (State.Snapshot?.Account.AccountKey is { } receiptAccount)
            {
                // Any source other than "notification", compared case-insensitively, is recorded
                // as app-server-api.
                var executionSource = string.Equals(request.ExecutionSource, "notification", StringComparison.OrdinalIgnoreCase)
                    ? "notification"
                    : "app-server-api";
                // When the thread has no token data, the amount is 0, the metric is null and the
                // origin is marked Estimated from thread/read. A total of 0 also leaves the metric
                // null.
                _store.SaveManagedJob(new ManagedJob {
                    Id = Privacy.CreateOpaqueId("model-apply-receipt"), AccountKey = receiptAccount,
                    Status = ManagedJobStatus.Completed,
                    RegisteredAtUtc = readThread.ReadReceiptObservedAtUtc ?? observedAt,
                    StartedAtUtc = readThread.ReadReceiptObservedAtUtc ?? observedAt,
                    FinishedAtUtc = readThread.ReadReceiptObservedAtUtc ?? observedAt,
                    Model = readThread.Model ?? "",
                    ReasoningEffort = readThread.ReasoningEffort ?? "",
                    ServiceTier = readThread.ServiceTier ?? "standard",
                    ExecutionSource = executionSource,
                    ThreadId = readThread.Id,
                    ReservedAmount = readThread.Tokens?.Total ?? 0,
                    ReservedMetric = readThread.Tokens?.Total is > 0 ? UsageMetricKind.TotalTokens : null,
                    Origin = readThread.Tokens?.Origin ?? new DataOrigin { Kind = "Estimated", Source = "thread/read" } });
            }

            // The cached thread is replaced only if it is already listed, so threads not yet in
            // state are not added here; the id comparison is exact.
            if (_state.Threads.Any(item => item.Id == request.ThreadId))
            {
                _state = _state with
                {
                    Threads = _state.Threads.Select(item => item.Id == request.ThreadId ? readThread : item).ToArray(),
                };
            }

            foreach (var item in group)
            {
                // The final check compares the verified model to the requested one with ordinal,
                // case-sensitive equality.
                results.Add(readThread.Model == request.ExpectedModel
                    ? ModelApplyResult.Succeeded(item, $"Model assignment applied and verified for {item.ThreadId}.")
                    : ModelApplyResult.FailedResult(item, "Model assignment did not match the requested model."));
            }
        }

        // Publishing happens once, after all state changes. Policy state is recomputed only when a
        // snapshot with an account exists.
        Publish(State.Snapshot is { } current ? WithPolicyState(State, current.Account.AccountKey) : State);
        // Reached when every request was filtered out or the input was empty; the mode still
        // reflects freshness.
        if (results.Count == 0)
        {
            return ModelApplyBatchResult.Empty(
                observedAt: observedAt,
                mode: freshness == ProductionFreshness.Fresh
                    ? ModelApplyMode.AppServerApi
                    : ModelApplyMode.RejectedStale);
        }

        // Counts cover results, not input, so dropped requests are excluded: with 3 results and 2
        // successes, AppliedCount is 2 and FailedCount is 1.
        var successful = results.Where(result => result.Success).ToArray();
        return new ModelApplyBatchResult {
            RequestedCount = results.Count,
            AppliedCount = successful.Length,
            FailedCount = results.Count - successful.Length,
            Mode = freshness == ProductionFreshness.Fresh
                ? ModelApplyMode.AppServerApi
                : ModelApplyMode.RejectedStale,
            ObservedAtUtc = observedAt,
            Results = results };
    }
}
