/*
 * Checks the service built by CodexStand.Service() end to end: refreshing from the stub,
 * persisting state that a second instance reloads, seeding pricing, degrading on failures,
 * refusing an unexpected account, exporting, and paging thread details. Each test owns a stand.
 * The stub's behavior is changed between refreshes on the same service by editing stand.State and
 * calling Save, or by calling UseCodex.
 */
using System.Text.Json.Nodes;
using Normetix.AiUsage.Core;
using Normetix.AiUsage.Infrastructure;

namespace Normetix.AiUsage.Tests;

[Collection("codex")]
public sealed class MonitorServiceTests
{
    [Fact]
    public async Task RefreshFillsStateAndHistoryThatANewInstanceReadsBack()
    {
        using var stand = new CodexStand();
        // Writes a local catalog entry for thread-alpha with 1300 tokens, a model and an effort.
        // The refreshed thread shows these values.
        stand.WriteLocalCatalog("thread-alpha", 1300, "gpt-5", "medium");
        await using (var service = stand.Service())
        {
            await service.RefreshAsync();
            var state = service.State;
            Assert.Equal(ConnectionState.Live, state.Connection);
            Assert.Null(state.Error);
            // The account email reaches the state only in masked form.
            Assert.Equal("u***@example.com", state.Snapshot!.Account.MaskedEmail);
            var bucket = Assert.Single(state.Snapshot.Buckets);
            Assert.Equal(("codex", 12.5, 40.0), (bucket.LimitId, bucket.Primary!.UsedPercent, bucket.Secondary!.UsedPercent));
            // Daily usage and lifetime activity both total 5000 tokens in the stub data.
            Assert.Equal(5000, Assert.Single(state.Snapshot.DailyUsage).Tokens);
            Assert.Equal(5000, state.Snapshot.Activity.LifetimeTokens);
            var alpha = state.Threads.Single(thread => thread.Id == "thread-alpha");
            Assert.Equal(("gpt-5", "medium", 1300L), (alpha.Model, alpha.ReasoningEffort, alpha.Tokens!.Total!.Value));
            Assert.True(state.Threads.Single(thread => thread.Id == "thread-beta").IsArchived);
            Assert.Equal(["gpt-5", "gpt-5-mini"], state.ModelCatalog.Select(model => model.Id));
            Assert.Contains(state.History, row => row.LimitId == "codex" && row.WindowKind == "secondary" && row.UsedPercent == 40);
            // Diagnostics report the connection but must not contain the raw email.
            Assert.Contains("\"connection\": \"Live\"", service.Diagnostics());
            Assert.DoesNotContain("user@example.com", service.Diagnostics());
        }
        // A new instance that never refreshes loads the saved snapshot marked Stale, along with
        // the two history rows and the two threads.
        await using var again = stand.Service();
        Assert.Equal("Stale", again.State.Snapshot!.Buckets[0].Origin.Kind);
        Assert.Equal(2, again.State.History.Count);
        Assert.Equal(2, again.State.Threads.Count);
    }

    [Fact]
    public async Task TheOfficialRateCardIsSeededAndPricesEventsInItsWindow()
    {
        using var stand = new CodexStand();
        await using var service = stand.Service();
        // StartAsync seeds a single pricing profile with a fixed verification time.
        await service.StartAsync();
        var profile = Assert.Single(service.State.PricingProfiles);
        Assert.Equal(new DateTimeOffset(2026, 8, 30, 20, 30, 0, TimeSpan.Zero), profile.LastVerifiedAtUtc);
        var usage = new TokenUsageEvent
        {
            EventId = "e-1", TimestampUtc = new DateTimeOffset(2026, 10, 1, 0, 0, 0, TimeSpan.Zero), Model = "gpt-5.6-sol", ServiceTier = "standard", ContextClass = "short",
            InputTokens = 1_000_000, CachedInputTokens = 0, CacheWriteTokens = 0, OutputTokens = 1_000_000
        };
        // An event inside the profile's window, with one million input and one million output
        // tokens, prices at 24 in Exact mode.
        Assert.Equal(24m, UsageComparisonCalculator.PriceEvents([usage], service.State.PricingProfiles, CostCalculationMode.Exact).ApiEquivalentCost);
    }

    [Fact]
    public async Task FailuresKeepTheCachedSnapshotAsStaleWithAnError()
    {
        using var stand = new CodexStand();
        await using var service = stand.Service();
        await service.RefreshAsync();

        // Listing a method in failMethods and saving makes the stub fail that call on the next
        // refresh.
        stand.State["failMethods"] = new JsonArray("account/usage/read");
        stand.Save();
        await service.RefreshAsync();
        // The connection degrades, the error names rpc_error and the failing method, and the last
        // snapshot stays visible marked Stale.
        Assert.Equal(ConnectionState.Degraded, service.State.Connection);
        Assert.Equal(("rpc_error", "account/usage/read", true), (service.State.Error!.Code, service.State.Error.Stage, service.State.Error.ShowingCache));
        Assert.Equal("Stale", service.State.Snapshot!.Buckets[0].Origin.Kind);

        stand.UseCodex(false);
        // After UseCodex(false), the refresh goes Offline with codex_not_found but keeps the
        // cached snapshot.
        await service.RefreshAsync();
        Assert.Equal((ConnectionState.Offline, "codex_not_found"), (service.State.Connection, service.State.Error!.Code));
        Assert.NotNull(service.State.Snapshot);

        // A service built without the deployment share reports deployment_share_unavailable at the
        // deployment_share stage.
        await using var unshared = stand.Service(deploymentShare: false);
        await unshared.RefreshAsync();
        Assert.Equal(("deployment_share_unavailable", "deployment_share"), (unshared.State.Error!.Code, unshared.State.Error.Stage));
    }

    [Fact]
    public async Task AnotherAccountThanTheExpectedOneIsRefused()
    {
        using var stand = new CodexStand();
        await using var service = stand.Service();
        // Pinning a different expected account key makes the refresh refuse the stub's account and
        // keep no snapshot.
        await service.SaveSettingsAsync(service.Settings with { ExpectedAccountKey = Privacy.AccountKey("other@example.com", "salt") });
        await service.RefreshAsync();
        Assert.Equal("unexpected_account", service.State.Error!.Code);
        Assert.Null(service.State.Snapshot);
    }

    [Fact]
    public async Task ExportWritesCsvAndJsonWithoutRawIdentifiers()
    {
        using var stand = new CodexStand();
        await using var service = stand.Service();
        await service.RefreshAsync();
        foreach (var format in new[] { "csv", "json" })
        {
            var text = await File.ReadAllTextAsync(await service.ExportAsync(format));
            Assert.Contains("codex", text);
            // Both formats must mention the limit id but not the raw email, the thread id, or even
            // the hashed account key.
            foreach (var secret in new[] { "user@example.com", "thread-alpha", service.State.Snapshot!.Account.AccountKey })
                Assert.DoesNotContain(secret, text);
        }
        // An unsupported format throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => service.ExportAsync("xml"));
    }

    [Fact]
    public async Task ThreadDetailsPageThroughAllTurns()
    {
        using var stand = new CodexStand();
        await using var service = stand.Service();
        await service.RefreshAsync();
        // Loading details pages through all 150 turns and reports no further pages. The thread
        // counts split those turns into 149 completed and 1 interrupted.
        var details = await service.LoadThreadAsync("thread-alpha", CancellationToken.None);
        Assert.Equal(150, details.Turns.Count);
        Assert.False(details.HasMoreTurns);
        Assert.Equal((150L, 149L, 1L), (details.Thread.TurnCount!.Value, details.Thread.CompletedTurnCount!.Value, details.Thread.InterruptedTurnCount!.Value));
        // The thread total here is 1200, marked Estimated.
        Assert.Equal((1200L, "Estimated"), (details.Thread.Tokens!.Total!.Value, details.Thread.Tokens.Origin.Kind));
        // An unknown thread id throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => service.LoadThreadAsync("missing", CancellationToken.None));
    }
}
