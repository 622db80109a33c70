/*
 * Builds an isolated Codex environment for integration tests: a temp Root holding CODEX_HOME and a
 * data folder, with PATH pointing first at the newest built codex binary under stubs. Tests change
 * State and call Save to write app-server-state.json, add rows to a SQLite state file with
 * WriteLocalCatalog, and get a MonitorService on the data folder from Service. Because PATH and
 * CODEX_HOME belong to the whole process, tests using this class share a collection that runs them
 * one at a time.
 */
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using Normetix.AiUsage.Core;
using Normetix.AiUsage.Infrastructure;

namespace Normetix.AiUsage.Tests;

/// <summary>
/// Parallelization is off because every stand rewrites process-wide environment variables.
/// </summary>
[CollectionDefinition("codex", DisableParallelization = true)]
public sealed class CodexCollection;

/// <summary>A temporary CODEX_HOME with the stubs/codex stand-in first on PATH, and a data folder.</summary>
internal sealed class CodexStand : IDisposable
{
    /// <summary>
    /// PATH is captured once, when the class is first used, so UseCodex can always rebuild PATH
    /// from it.
    /// </summary>
    private static readonly string OriginalPath = Environment.GetEnvironmentVariable("PATH") ?? "";
    /// <summary>
    /// Computed once per test run, three hours ahead; the secondary window's reset is this plus one
    /// day.
    /// </summary>
    public static readonly long Reset = DateTimeOffset.UtcNow.AddHours(3).ToUnixTimeSeconds();
    public readonly string Root = Path.Combine(Path.GetTempPath(), "normetix-" + Guid.NewGuid().ToString("N"));
    public string Home => Path.Combine(Root, "codex-home");
    public string Data => Path.Combine(Root, "data");
    /// <summary>
    /// Fresh default data for each stand; tests may change it, but nothing reaches disk until Save.
    /// </summary>
    public JsonObject State = DefaultState();

    public CodexStand()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("CODEX_HOME", Home);
        UseCodex(true);
        Save();
    }

    public static string StubDirectory()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "Normetix.AiUsage.sln"))) directory = directory.Parent!;
        var name = OperatingSystem.IsWindows() ? "codex.exe" : "codex";
        // When several builds exist, the most recently written binary is chosen.
        return Directory.GetFiles(Path.Combine(directory.FullName, "stubs", "codex", "bin"), name, SearchOption.AllDirectories)
            .Select(path => new FileInfo(path)).OrderByDescending(file => file.LastWriteTimeUtc).First().DirectoryName!;
    }

    public void UseCodex(bool present)
        => Environment.SetEnvironmentVariable("PATH", present ? StubDirectory() + Path.PathSeparator + OriginalPath : Root);

    public void Save() => File.WriteAllText(Path.Combine(Home, "app-server-state.json"), State.ToJsonString());

    public MonitorService Service(bool deploymentShare = true)
        => new(Data, _ => Task.FromResult(deploymentShare), Path.Combine(Root, "absent-share"));

    public void WriteLocalCatalog(string threadId, long tokens, string model, string effort)
    {
        // Pooling=false lets the file handle close on dispose, so Dispose can delete Root.
        using var connection = new SqliteConnection("Data Source=" + Path.Combine(Home, "state_5.sqlite") + ";Pooling=false");
        connection.Open();
        using var command = connection.CreateCommand();
        // Creates the table if needed and appends one row per call; thread_source is always 'user'
        // and title is NULL.
        command.CommandText = "CREATE TABLE IF NOT EXISTS threads(id TEXT,tokens_used INTEGER,model TEXT,reasoning_effort TEXT,thread_source TEXT,title TEXT); INSERT INTO threads VALUES($id,$tokens,$model,$effort,'user',NULL);";
        command.Parameters.AddWithValue("$id", threadId);
        command.Parameters.AddWithValue("$tokens", tokens);
        command.Parameters.AddWithValue("$model", model);
        command.Parameters.AddWithValue("$effort", effort);
        command.ExecuteNonQuery();
    }

    private static JsonObject DefaultState()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var turns = new JsonArray();
        // 150 turns, one second apart, each ending 10 seconds after it starts; only the first is
        // interrupted.
        for (var i = 0; i < 150; i++)
            turns.Add(new JsonObject { ["id"] = "turn-" + i, ["status"] = i == 0 ? "interrupted" : "completed", ["startedAt"] = now - 1000 + i, ["completedAt"] = now - 990 + i, ["durationMs"] = 10_000 });
        return new JsonObject
        {
            ["account"] = new JsonObject { ["type"] = "chatgpt", ["email"] = "user@example.com", ["planType"] = "pro" },
            ["rateLimits"] = new JsonObject
            {
                ["codex"] = new JsonObject
                {
                    ["limitName"] = "Codex", ["planType"] = "pro",
                    ["primary"] = new JsonObject { ["usedPercent"] = 12.5, ["windowDurationMins"] = 300, ["resetsAt"] = Reset },
                    ["secondary"] = new JsonObject { ["usedPercent"] = 40, ["windowDurationMins"] = 10080, ["resetsAt"] = Reset + 86_400 },
                    ["credits"] = new JsonObject { ["hasCredits"] = true, ["unlimited"] = false, ["balance"] = "12.50" }
                }
            },
            ["dailyUsage"] = new JsonArray(new JsonObject { ["startDate"] = DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd"), ["tokens"] = 5000 }),
            ["summary"] = new JsonObject { ["peakDailyTokens"] = 5000 },
            ["threads"] = new JsonArray(
                new JsonObject { ["id"] = "thread-alpha", ["name"] = "Alpha", ["threadSource"] = "user", ["source"] = "cli", ["createdAt"] = now - 5000, ["updatedAt"] = now - 100, ["status"] = "idle", ["model"] = "gpt-5", ["reasoningEffort"] = "medium", ["turns"] = turns,
                    ["usage"] = new JsonObject { ["inputTokens"] = 900, ["cachedInputTokens"] = 100, ["outputTokens"] = 300 } },
                new JsonObject { ["id"] = "thread-beta", ["name"] = "Beta", ["threadSource"] = "user", ["source"] = "cli", ["createdAt"] = now - 9000, ["updatedAt"] = now - 8000, ["status"] = "idle", ["archived"] = true, ["model"] = "gpt-5-mini", ["reasoningEffort"] = "low" }),
            ["models"] = new JsonArray(
                new JsonObject { ["id"] = "gpt-5", ["displayName"] = "GPT-5", ["inputModalities"] = new JsonArray("text", "image"), ["supportedReasoningEfforts"] = new JsonArray(new JsonObject { ["reasoningEffort"] = "low" }, new JsonObject { ["reasoningEffort"] = "medium" }, new JsonObject { ["reasoningEffort"] = "high" }) },
                new JsonObject { ["id"] = "gpt-5-mini", ["displayName"] = "GPT-5 mini", ["inputModalities"] = new JsonArray("text"), ["supportedReasoningEfforts"] = new JsonArray(new JsonObject { ["reasoningEffort"] = "low" }, new JsonObject { ["reasoningEffort"] = "medium" }) })
        };
    }

    public void Dispose()
    {
        // Restores the binary to PATH before deleting Root; an IOException during the delete is
        // ignored.
        UseCodex(true);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
