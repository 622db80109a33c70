/*
 * Drives ApplyModelRecommendationsAsync on the service from CodexStand.Service() and checks each
 * result against the stub's own state file. A refresh must come first; without it the request set
 * is rejected as stale. Each test gets its own stand, and the shared collection keeps these tests
 * from running in parallel with the others in it.
 */
using System.Text.Json.Nodes;
using Normetix.AiUsage.Core;
using Normetix.AiUsage.Infrastructure;

namespace Normetix.AiUsage.Tests;

[Collection("codex")]
public sealed class ModelApplyTests
{
    /// <summary>
    /// Each request carries the model and reasoning effort to set on one thread.
    /// </summary>
    private static ModelApplyRequest Request(string thread, string model, string effort) => new() { ThreadId = thread, ExpectedModel = model, ExpectedReasoningEffort = effort };

    /// <summary>
    /// Reads the model from the stub's app-server-state.json, so assertions see what the server
    /// stored rather than the service's cached state.
    /// </summary>
    private static string? StubModel(CodexStand stand, string thread)
        => JsonNode.Parse(File.ReadAllText(Path.Combine(stand.Home, "app-server-state.json")))!["threads"]!.AsArray().Single(item => (string?)item!["id"] == thread)!["model"]?.GetValue<string>();

    [Fact]
    public async Task TwoThreadsGetTheirNewModelAndReadBackWithIt()
    {
        using var stand = new CodexStand();
        await using var service = stand.Service();
        await service.RefreshAsync();
        var result = await service.ApplyModelRecommendationsAsync([Request("thread-alpha", "gpt-5-mini", "low"), Request("thread-beta", "gpt-5", "high")], CancellationToken.None);
        // Both requests succeed through the app-server API. The service state and two completed
        // managed jobs with execution source app-server-api reflect the change.
        Assert.Equal((2, 2, 0, ModelApplyMode.AppServerApi), (result.RequestedCount, result.AppliedCount, result.FailedCount, result.Mode));
        Assert.Equal(("gpt-5-mini", "gpt-5"), (StubModel(stand, "thread-alpha"), StubModel(stand, "thread-beta")));
        Assert.Equal("gpt-5-mini", service.State.Threads.Single(thread => thread.Id == "thread-alpha").Model);
        Assert.Equal(2, service.State.ManagedJobs.Count(job => job.Status == ManagedJobStatus.Completed && job.ExecutionSource == "app-server-api"));
    }

    [Fact]
    public async Task StaleDuplicateAndMixedRequestsAreRefusedWithoutAResume()
    {
        using var stand = new CodexStand();
        await using var service = stand.Service();
        // There has been no refresh yet, so the request is rejected as stale and counted as
        // failed.
        var stale = await service.ApplyModelRecommendationsAsync([Request("thread-alpha", "gpt-5-mini", "low")], CancellationToken.None);
        Assert.Equal((ModelApplyMode.RejectedStale, 0, 1), (stale.Mode, stale.AppliedCount, stale.FailedCount));

        await service.RefreshAsync();
        // Repeating a request marks both copies DuplicateRequest. Asking for two different models
        // on one thread marks both MixedRequest. Nothing is applied.
        var conflicts = await service.ApplyModelRecommendationsAsync([
            Request("thread-alpha", "gpt-5-mini", "low"), Request("thread-alpha", "gpt-5-mini", "low"),
            Request("thread-beta", "gpt-5", "high"), Request("thread-beta", "gpt-5-mini", "low")], CancellationToken.None);
        Assert.Equal(0, conflicts.AppliedCount);
        Assert.Equal([ModelApplyOutcome.DuplicateRequest, ModelApplyOutcome.DuplicateRequest, ModelApplyOutcome.MixedRequest, ModelApplyOutcome.MixedRequest], conflicts.Results.Select(item => item.Outcome));
        // The stub still holds each thread's original model, so no partial change was made.
        Assert.Equal(("gpt-5", "gpt-5-mini"), (StubModel(stand, "thread-alpha"), StubModel(stand, "thread-beta")));
    }

    [Fact]
    public async Task AnUnknownThreadFailsAlone()
    {
        using var stand = new CodexStand();
        await using var service = stand.Service();
        await service.RefreshAsync();
        // A missing thread fails without stopping the valid request next to it.
        var result = await service.ApplyModelRecommendationsAsync([Request("thread-alpha", "gpt-5-mini", "medium"), Request("thread-missing", "gpt-5-mini", "low")], CancellationToken.None);
        Assert.Equal((1, 1), (result.AppliedCount, result.FailedCount));
        Assert.False(result.Results.Single(item => item.Request.ThreadId == "thread-missing").Success);
        Assert.Equal("gpt-5-mini", StubModel(stand, "thread-alpha"));
    }
}
