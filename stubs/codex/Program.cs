// Stand-in for `codex app-server` (the OpenAI Codex CLI speaking JSON-RPC 2.0 over stdio, one JSON
// object per line). Why: the real command needs OpenAI's sign-in, account, quota and usage backend,
// which cannot be reached here. This program serves the same methods so the project can be run and
// tested end to end. It has no canned answers: every result is computed from the state file below.
//
// Usage: `codex app-server` (JSON-RPC on stdin/stdout), `codex --version`. Anything else: exit 2.
//
// State file: $CODEX_HOME/app-server-state.json (CODEX_HOME unset: ~/.codex). It is read fresh for
// every request and written back atomically (temp file + move) when a request or a managed turn
// changes it. No file, or "account": null, means "not signed in". Shape (JSON, camelCase):
// {
//   "account": {"type":"chatgpt", "email":"a@b.c", "planType":"plus"},
//   "rateLimits": { "<limitId>": { "limitName":"...", "planType":"plus", "rateLimitReachedType":null,
//       "primary":   {"usedPercent":12.5, "windowDurationMins":300, "resetsAt":1765000000},
//       "secondary": {...same...} or null,
//       "credits":   {"hasCredits":true, "unlimited":false, "balance":"12.50"} or null } },
//   "resetCredits": 0,
//   "dailyUsage": [ {"startDate":"2026-12-09", "tokens":12345} ],
//   "summary": {"peakDailyTokens":0, "longestRunningTurnSec":0, "currentStreakDays":0, "longestStreakDays":0},
//              (lifetimeTokens is not stored: it is the sum of dailyUsage tokens)
//   "threads": [ {"id":"t1", "name":"...", "threadSource":"user", "source":"cli", "cwd":"/x",
//       "createdAt":unix, "updatedAt":unix, "status":"idle", "archived":false,
//       "parentThreadId":null, "forkedFromId":null, "path":null,
//       "model":"gpt-5", "reasoningEffort":"medium", "serviceTier":null,
//       "usage": {"inputTokens":0, "cachedInputTokens":0, "outputTokens":0, "reasoningOutputTokens":0},
//       "turns": [ {"id":"u1", "status":"completed", "startedAt":unix, "completedAt":unix, "durationMs":0} ] } ],
//   "models": [ {"id":"gpt-5", "displayName":"GPT-5", "upgrade":null, "hidden":false,
//       "inputModalities":["text","image"],
//       "supportedReasoningEfforts":[{"reasoningEffort":"low", "description":"..."}],
//       "defaultReasoningEffort":"medium", "isDefault":true, "contextWindow":272000 (optional)} ],
//   "failMethods": ["account/usage/read"],  optional: these methods answer error -32000
//   "tokensPerPercent": 10000,              optional: managed tokens that add 1 to every window's usedPercent
//   "turnSteps": 4, "stepDelayMs": 100      optional: pacing of managed turns
// }
//
// Managed turns (turn/start): input = ceil(prompt chars / 4); output = ceil((input + 32) * m * e) with
// m = 1 + (FNV-1a(model name) % 5) * 0.25 and e by effort (none .5, minimal .6, low .8, medium 1,
// high 1.6, xhigh 2.2); reasoningOutput = a share of output (0, .1, .2, .4, .6, .7 by the same order).
// Each of `turnSteps` steps adds its share to the thread usage, to today's (UTC) dailyUsage bucket and
// to every rate-limit window (tokens / tokensPerPercent, capped at 100), persists, and notifies.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Codex.Stub;

sealed class RpcException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}

sealed record RunningTurn(string ThreadId, string TurnId, long StartedAtMs, CancellationTokenSource Stop)
{
    public Task Work { get; set; } = Task.CompletedTask;
}

static class Program
{
    static readonly object StateGate = new();   // guards the state file and Ephemeral
    static readonly object OutputGate = new();  // one writer per stdout line
    static readonly Dictionary<string, JsonObject> Ephemeral = new();
    static readonly ConcurrentDictionary<string, RunningTurn> Running = new(); // by thread id
    static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };
    // Exact text written by MonitorService.ApplyModelAsync for the second thread/resume.
    static readonly Regex EffortInstruction = new(@"Use reasoning effort ([A-Za-z_-]+) for this thread");
    static readonly Dictionary<string, Func<JsonObject, JsonObject, JsonNode>> Handlers = new()
    {
        ["account/rateLimits/read"] = RateLimitsRead,
        ["account/usage/read"] = UsageRead,
        ["thread/list"] = ThreadList,
        ["thread/read"] = (state, p) => new JsonObject { ["thread"] = View(FindThread(state, p), Bool(p["includeTurns"])) },
        ["thread/turns/list"] = TurnsList,
        ["thread/resume"] = ThreadResume,
        ["model/list"] = ModelList,
        ["thread/start"] = ThreadStart,
        ["turn/start"] = TurnStart,
        ["turn/interrupt"] = TurnInterrupt,
    };
    static TextWriter output = TextWriter.Null;
    static bool initialized;
    static Action? afterReply; // work that must follow the reply (notifications, cancellation)

    static int Main(string[] args)
    {
        // The version is a fixed string, so any version check made by callers always sees
        // 0.0.0-stub, unlike the real CLI, which prints the version that is installed.
        if (args is ["--version"]) { Console.WriteLine("codex-cli 0.0.0-stub"); return 0; }
        if (args is not ["app-server", ..])
        {
            Console.Error.WriteLine("usage: codex app-server | codex --version   (local stand-in for the Codex CLI)");
            return 2;
        }
        output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { NewLine = "\n" };
        using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        while (input.ReadLine() is { } line)
            if (!string.IsNullOrWhiteSpace(line)) HandleLine(line);
        Task.WaitAll(Running.Values.Select(run => run.Work).ToArray()); // stdin closed: let turns finish
        return 0;
    }

    static void HandleLine(string line)
    {
        JsonObject? message;
        try { message = JsonNode.Parse(line) as JsonObject; }
        catch (JsonException) { Send(Error(null, -32700, "parse error")); return; }
        var method = Str(message?["method"]);
        if (message is null || method is null)
        {
            if (message?["result"] is null && message?["error"] is null) Send(Error(null, -32600, "invalid request"));
            return; // otherwise a client response to a server request: nothing to answer
        }
        if (!message.ContainsKey("id")) return; // notifications ("initialized", ...) are accepted silently
        var id = message["id"]?.DeepClone();
        afterReply = null;
        JsonObject reply;
        try { reply = Reply(id, Dispatch(method, message["params"] as JsonObject ?? new JsonObject())); }
        catch (RpcException e) { reply = Error(id, e.Code, e.Message); afterReply = null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { reply = Error(id, -32603, e.Message); afterReply = null; }
        Send(reply);
        afterReply?.Invoke();
    }

    static JsonNode Dispatch(string method, JsonObject p)
    {
        if (method == "initialize")
        {
            if (initialized) throw new RpcException(-32600, "already initialized");
            initialized = true;
            return new JsonObject { ["userAgent"] = "codex-stub/0.0.0" };
        }
        if (!initialized) throw new RpcException(-32002, "not initialized");
        lock (StateGate)
        {
            var state = Load();
            if (state?["failMethods"] is JsonArray fail && fail.Any(item => Str(item) == method))
                throw new RpcException(-32000, $"simulated backend failure for {method}");
            if (method == "account/read")
                return state?["account"] is JsonObject account
                    ? new JsonObject { ["account"] = account.DeepClone(), ["requiresOpenaiAuth"] = false }
                    : new JsonObject { ["account"] = null, ["requiresOpenaiAuth"] = true };
            if (!Handlers.TryGetValue(method, out var handler)) throw new RpcException(-32601, $"method not found: {method}");
            if (state?["account"] is not JsonObject) throw new RpcException(-32001, "not signed in");
            return handler(state, p);
        }
    }

    // ---- account ----

    static JsonNode RateLimitsRead(JsonObject state, JsonObject p)
    {
        var byId = Snapshots(state);
        return new JsonObject
        {
            ["rateLimits"] = byId.FirstOrDefault().Value?.DeepClone(),
            ["rateLimitsByLimitId"] = byId,
            ["rateLimitResetCredits"] = new JsonObject { ["availableCount"] = Num(state["resetCredits"]) },
        };
    }

    static JsonObject Snapshots(JsonObject state)
    {
        var byId = new JsonObject();
        foreach (var (limitId, snapshot) in state["rateLimits"] as JsonObject ?? new JsonObject())
        {
            if (snapshot is not JsonObject value) continue;
            var copy = (JsonObject)value.DeepClone();
            copy["limitId"] = limitId;
            byId[limitId] = copy;
        }
        return byId;
    }

    static JsonNode UsageRead(JsonObject state, JsonObject p)
    {
        var daily = ArrayOf(state, "dailyUsage").OfType<JsonObject>().ToList();
        var summary = state["summary"]?.DeepClone() as JsonObject ?? new JsonObject();
        summary["lifetimeTokens"] = daily.Sum(day => Num(day["tokens"]));
        var result = new JsonObject
        {
            ["summary"] = summary,
            ["dailyUsageBuckets"] = new JsonArray(daily.Select(day => (JsonNode)new JsonObject
                { ["startDate"] = Str(day["startDate"]), ["tokens"] = Num(day["tokens"]) }).ToArray()),
        };
        if (Str(p["threadId"]) is not null)
            result["threadUsage"] = new JsonObject { ["groups"] = new JsonArray(Totals(FindThread(state, p))) };
        return result;
    }

    // ---- threads ----

    static JsonNode ThreadList(JsonObject state, JsonObject p)
    {
        var archived = Bool(p["archived"]);
        var sortKey = Str(p["sortKey"]) == "created_at" ? "createdAt" : "updatedAt";
        var rows = Threads(state).Where(thread => Bool(thread["archived"]) == archived)
            .OrderByDescending(thread => Num(thread[sortKey]))
            .Select(thread => (JsonNode)View(thread, false)).ToList();
        return Page(rows, p);
    }

    static JsonNode TurnsList(JsonObject state, JsonObject p)
    {
        var turns = ArrayOf(FindThread(state, p), "turns").Select(turn => turn!.DeepClone()).ToList();
        if (Str(p["sortDirection"]) != "asc") turns.Reverse(); // default: newest first
        return Page(turns, p);
    }

    static JsonNode ThreadResume(JsonObject state, JsonObject p)
    {
        var thread = FindThread(state, p);
        if (Str(p["model"]) is { } model) thread["model"] = RequireModel(state, model);
        if (Str(p["modelInstructions"]) is { } text && EffortInstruction.Match(text) is { Success: true } match
            && SupportsEffort(state, Str(thread["model"]), match.Groups[1].Value))
            thread["reasoningEffort"] = match.Groups[1].Value;
        Persist(state, thread);
        return new JsonObject
        {
            ["thread"] = View(thread, !Bool(p["excludeTurns"])),
            ["model"] = Str(thread["model"]),
            ["reasoningEffort"] = Str(thread["reasoningEffort"]),
        };
    }

    static JsonNode ModelList(JsonObject state, JsonObject p)
    {
        var includeHidden = Bool(p["includeHidden"]);
        var rows = Models(state).Where(model => includeHidden || !Bool(model["hidden"])).Select(model =>
        {
            var copy = (JsonObject)model.DeepClone();
            copy["model"] ??= Str(model["id"]);
            return (JsonNode)copy;
        }).ToList();
        return Page(rows, p);
    }

    // ---- managed runs ----

    static JsonNode ThreadStart(JsonObject state, JsonObject p)
    {
        var model = RequireModel(state, Str(p["model"]) ?? DefaultModel(state) ?? throw new RpcException(-32602, "no model given or listed"));
        var now = Now();
        var ephemeral = Bool(p["ephemeral"]);
        var thread = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(), ["name"] = "", ["threadSource"] = null, ["source"] = "app-server",
            ["cwd"] = Str(p["cwd"]) ?? Environment.CurrentDirectory, ["createdAt"] = now, ["updatedAt"] = now,
            ["status"] = "idle", ["archived"] = false, ["ephemeral"] = ephemeral,
            ["parentThreadId"] = null, ["forkedFromId"] = null, ["path"] = null,
            ["model"] = model, ["reasoningEffort"] = Str(p["effort"]) ?? DefaultEffort(state, model),
            ["serviceTier"] = Str(p["serviceTier"]),
            ["usage"] = new JsonObject { ["inputTokens"] = 0, ["cachedInputTokens"] = 0, ["outputTokens"] = 0, ["reasoningOutputTokens"] = 0 },
            ["turns"] = new JsonArray(),
        };
        if (ephemeral) Ephemeral[Str(thread["id"])!] = thread;
        else { ArrayOf(state, "threads").Add(thread); Save(state); }
        var view = View(thread, false);
        afterReply = () => Notify("thread/started", new JsonObject { ["thread"] = view.DeepClone() });
        return new JsonObject
        {
            ["thread"] = view, ["model"] = model,
            ["reasoningEffort"] = Str(thread["reasoningEffort"]), ["cwd"] = Str(thread["cwd"]),
        };
    }

    static JsonNode TurnStart(JsonObject state, JsonObject p)
    {
        var thread = FindThread(state, p);
        var threadId = Str(thread["id"])!;
        if (Running.ContainsKey(threadId)) throw new RpcException(-32602, "a turn is already in progress on this thread");
        var prompt = string.Concat((p["input"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
            .Where(item => Str(item["type"]) == "text").Select(item => Str(item["text"])));
        if (prompt.Length == 0) throw new RpcException(-32602, "input must contain a text item");
        if (Str(p["model"]) is { } model) thread["model"] = RequireModel(state, model);
        if (Str(p["effort"]) is { } effort) thread["reasoningEffort"] = effort;
        var modelName = Str(thread["model"]) ?? DefaultModel(state) ?? "unknown";
        var effortName = Str(thread["reasoningEffort"]) ?? DefaultEffort(state, modelName) ?? "medium";
        var run = new RunningTurn(threadId, Guid.NewGuid().ToString(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), new CancellationTokenSource());
        ArrayOf(thread, "turns").Add(new JsonObject
            { ["id"] = run.TurnId, ["status"] = "inProgress", ["startedAt"] = Now(), ["completedAt"] = null, ["durationMs"] = null });
        thread["status"] = "active";
        thread["updatedAt"] = Now();
        Persist(state, thread);
        Running[threadId] = run;
        var plan = Plan(prompt, modelName, effortName, (int)(Num(state["turnSteps"]) is > 0 and var steps ? steps : 4));
        var delay = (int)(state["stepDelayMs"] is null ? 100 : Math.Max(0, Num(state["stepDelayMs"])));
        var window = Num(FindModel(state, modelName)?["contextWindow"]) is > 0 and var size ? size : 272000;
        afterReply = () =>
        {
            Notify("turn/started", new JsonObject { ["threadId"] = threadId, ["turn"] = TurnView(run.TurnId, "inProgress") });
            run.Work = Task.Run(() => RunTurn(run, plan, delay, window));
        };
        return new JsonObject { ["turn"] = TurnView(run.TurnId, "inProgress") };
    }

    static JsonNode TurnInterrupt(JsonObject state, JsonObject p)
    {
        var threadId = Str(p["threadId"]) ?? throw new RpcException(-32602, "threadId is required");
        if (!Running.TryGetValue(threadId, out var run) || (Str(p["turnId"]) is { } turnId && turnId != run.TurnId))
            throw new RpcException(-32602, "no turn with this id is in progress");
        afterReply = run.Stop.Cancel; // after the {} reply; RunTurn then reports "interrupted"
        return new JsonObject();
    }

    static (long Input, long Output, long Reasoning)[] Plan(string prompt, string model, string effort, int steps)
    {
        long input = Math.Max(1, (prompt.Length + 3) / 4);
        var modelFactor = 1 + Fnv(model) % 5 * 0.25;
        var (effortFactor, reasoningShare) = effort switch
        {
            "none" => (0.5, 0.0), "minimal" => (0.6, 0.1), "low" => (0.8, 0.2),
            "high" => (1.6, 0.6), "xhigh" => (2.2, 0.7), _ => (1.0, 0.4),
        };
        var output = (long)Math.Ceiling((input + 32) * modelFactor * effortFactor);
        var reasoning = (long)(output * reasoningShare);
        static long Share(long total, int i, int n) => total * (i + 1) / n - total * i / n;
        return Enumerable.Range(0, steps).Select(i => (Share(input, i, steps), Share(output, i, steps), Share(reasoning, i, steps))).ToArray();
    }

    static async Task RunTurn(RunningTurn run, (long Input, long Output, long Reasoning)[] plan, int delayMs, long window)
    {
        var status = "completed";
        try
        {
            foreach (var step in plan)
            {
                await Task.Delay(delayMs, run.Stop.Token);
                lock (StateGate) ApplyStep(run, step, window);
            }
            if (run.Stop.IsCancellationRequested) status = "interrupted";
        }
        catch (OperationCanceledException) { status = "interrupted"; }
        catch (Exception e) { status = "failed"; Console.Error.WriteLine($"codex stub: turn {run.TurnId} failed: {e.Message}"); }
        lock (StateGate)
        {
            try { Finish(run, status); }
            catch (Exception e) { Console.Error.WriteLine($"codex stub: could not record turn {run.TurnId}: {e.Message}"); }
            Running.TryRemove(run.ThreadId, out _);
        }
        Notify("turn/completed", new JsonObject { ["threadId"] = run.ThreadId, ["turn"] = TurnView(run.TurnId, status) });
    }

    static void ApplyStep(RunningTurn run, (long Input, long Output, long Reasoning) step, long window)
    {
        var state = Load();
        var thread = Ephemeral.GetValueOrDefault(run.ThreadId)
            ?? (state is null ? null : Threads(state).FirstOrDefault(t => Str(t["id"]) == run.ThreadId));
        if (thread is null) return; // the thread left the state file: nothing to charge
        var usage = thread["usage"] as JsonObject ?? new JsonObject();
        thread["usage"] = usage;
        usage["inputTokens"] = Num(usage["inputTokens"]) + step.Input;
        usage["cachedInputTokens"] = Num(usage["cachedInputTokens"]);
        usage["outputTokens"] = Num(usage["outputTokens"]) + step.Output;
        usage["reasoningOutputTokens"] = Num(usage["reasoningOutputTokens"]) + step.Reasoning;
        thread["updatedAt"] = Now();
        if (state is not null)
        {
            Charge(state, step.Input + step.Output);
            Save(state);
        }
        Notify("thread/tokenUsage/updated", new JsonObject
        {
            ["threadId"] = run.ThreadId, ["turnId"] = run.TurnId,
            ["tokenUsage"] = new JsonObject
            {
                ["total"] = Totals(thread),
                ["last"] = Breakdown(step.Input, 0, step.Output, step.Reasoning),
                ["modelContextWindow"] = window,
            },
        });
        if (state is not null && Snapshots(state).FirstOrDefault().Value is { } first)
            Notify("account/rateLimits/updated", new JsonObject { ["rateLimits"] = first.DeepClone() });
    }

    static void Charge(JsonObject state, long tokens)
    {
        var perPercent = Dbl(state["tokensPerPercent"]) is > 0 and var n ? n : 10000;
        foreach (var (_, snapshot) in state["rateLimits"] as JsonObject ?? new JsonObject())
            foreach (var key in new[] { "primary", "secondary" })
                if (snapshot?[key] is JsonObject window)
                    window["usedPercent"] = Math.Min(100, Math.Round(Dbl(window["usedPercent"]) + tokens / perPercent, 4));
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var daily = ArrayOf(state, "dailyUsage");
        if (daily.OfType<JsonObject>().FirstOrDefault(day => Str(day["startDate"]) == today) is { } bucket)
            bucket["tokens"] = Num(bucket["tokens"]) + tokens;
        else daily.Add(new JsonObject { ["startDate"] = today, ["tokens"] = tokens });
    }

    static void Finish(RunningTurn run, string status)
    {
        var state = Load();
        var thread = Ephemeral.GetValueOrDefault(run.ThreadId)
            ?? (state is null ? null : Threads(state).FirstOrDefault(t => Str(t["id"]) == run.ThreadId));
        if (thread is null) return;
        if (ArrayOf(thread, "turns").OfType<JsonObject>().FirstOrDefault(t => Str(t["id"]) == run.TurnId) is { } turn)
        {
            turn["status"] = status;
            turn["completedAt"] = Now();
            turn["durationMs"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - run.StartedAtMs;
        }
        thread["status"] = "idle";
        thread["updatedAt"] = Now();
        if (state is not null) Persist(state, thread);
    }

    // ---- views and lookups ----

    static JsonObject View(JsonObject thread, bool includeTurns)
    {
        var view = new JsonObject();
        foreach (var (key, value) in thread)
            if (key is not ("usage" or "turns")) view[key] = value?.DeepClone();
        view["tokenUsage"] = new JsonObject { ["total"] = Totals(thread) };
        if (includeTurns) view["turns"] = ArrayOf(thread, "turns").DeepClone();
        return view;
    }

    static JsonObject Totals(JsonObject thread)
    {
        var usage = thread["usage"] as JsonObject ?? new JsonObject();
        return Breakdown(Num(usage["inputTokens"]), Num(usage["cachedInputTokens"]), Num(usage["outputTokens"]), Num(usage["reasoningOutputTokens"]));
    }

    // totalTokens = input + output (cached input is part of input, reasoning output part of output).
    static JsonObject Breakdown(long input, long cached, long output, long reasoning) => new()
    {
        ["inputTokens"] = input, ["cachedInputTokens"] = cached, ["outputTokens"] = output,
        ["reasoningOutputTokens"] = reasoning, ["totalTokens"] = input + output,
    };

    /// <summary>
    /// Turns in this stub always carry an empty items list and never produce any model output; only
    /// token counts and status change. The real app-server does produce turn items, such as the
    /// agent's reply messages.
    /// </summary>
    static JsonObject TurnView(string id, string status) =>
        new() { ["id"] = id, ["items"] = new JsonArray(), ["status"] = status, ["error"] = null };

    static JsonObject Page(List<JsonNode> rows, JsonObject p)
    {
        var cursor = Str(p["cursor"]);
        var start = 0;
        if (cursor is not null && (!int.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out start) || start > rows.Count))
            throw new RpcException(-32602, $"invalid cursor: {cursor}");
        var end = p["limit"] is null ? rows.Count : (int)Math.Min(rows.Count, start + Math.Max(1, Num(p["limit"])));
        return new JsonObject
        {
            ["data"] = new JsonArray(rows.Skip(start).Take(end - start).ToArray()),
            ["nextCursor"] = end < rows.Count ? end.ToString(CultureInfo.InvariantCulture) : null,
        };
    }

    static JsonObject FindThread(JsonObject state, JsonObject p)
    {
        var id = Str(p["threadId"]) ?? throw new RpcException(-32602, "threadId is required");
        return Ephemeral.GetValueOrDefault(id) ?? Threads(state).FirstOrDefault(thread => Str(thread["id"]) == id)
            ?? throw new RpcException(-32602, $"unknown thread: {id}");
    }

    static IEnumerable<JsonObject> Threads(JsonObject state) => ArrayOf(state, "threads").OfType<JsonObject>();
    static IEnumerable<JsonObject> Models(JsonObject state) => ArrayOf(state, "models").OfType<JsonObject>();
    static JsonObject? FindModel(JsonObject state, string? id) => Models(state).FirstOrDefault(model => Str(model["id"]) == id);
    static string? DefaultModel(JsonObject state) =>
        Str((Models(state).FirstOrDefault(model => Bool(model["isDefault"])) ?? Models(state).FirstOrDefault())?["id"]);
    static string? DefaultEffort(JsonObject state, string model) => Str(FindModel(state, model)?["defaultReasoningEffort"]);

    static string RequireModel(JsonObject state, string model) =>
        !Models(state).Any() || FindModel(state, model) is not null ? model : throw new RpcException(-32602, $"unknown model: {model}");

    // An effort the model does not list is ignored (the thread keeps its effort), as an unconfirmed change.
    static bool SupportsEffort(JsonObject state, string? model, string effort)
    {
        var efforts = FindModel(state, model)?["supportedReasoningEfforts"] as JsonArray;
        return efforts is null || efforts.Count == 0
            || efforts.Any(item => (Str(item) ?? Str(item?["reasoningEffort"])) == effort);
    }

    static void Persist(JsonObject state, JsonObject thread)
    {
        if (!Ephemeral.ContainsKey(Str(thread["id"]) ?? "")) Save(state);
    }

    // ---- state file ----

    static string StatePath => Path.Combine(
        Environment.GetEnvironmentVariable("CODEX_HOME") is { Length: > 0 } home
            ? home : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex"),
        "app-server-state.json");

    static JsonObject? Load()
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if (!File.Exists(StatePath)) return null;
                return JsonNode.Parse(File.ReadAllText(StatePath)) as JsonObject
                    ?? throw new RpcException(-32603, "state file is not a JSON object");
            }
            catch (Exception e) when (e is IOException or JsonException && attempt < 5) { Thread.Sleep(20); } // mid-rewrite
            catch (Exception e) when (e is IOException or JsonException) { throw new RpcException(-32603, "state file unreadable: " + e.Message); }
        }
    }

    static void Save(JsonObject state)
    {
        var temp = $"{StatePath}.{Environment.ProcessId}.tmp";
        File.WriteAllText(temp, state.ToJsonString(Indented));
        File.Move(temp, StatePath, overwrite: true);
    }

    // ---- JSON helpers ----

    static JsonArray ArrayOf(JsonObject parent, string key)
    {
        if (parent[key] is JsonArray existing) return existing;
        var created = new JsonArray();
        parent[key] = created;
        return created;
    }

    static string? Str(JsonNode? node) => node is JsonValue value && value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : null;
    static bool Bool(JsonNode? node) => node is JsonValue value && value.GetValueKind() == JsonValueKind.True;
    static double Dbl(JsonNode? node) =>
        node is JsonValue value && value.GetValueKind() == JsonValueKind.Number ? double.Parse(value.ToJsonString(), CultureInfo.InvariantCulture) : 0;
    static long Num(JsonNode? node) =>
        node is JsonValue value && value.GetValueKind() == JsonValueKind.Number
            ? long.TryParse(value.ToJsonString(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var whole) ? whole : (long)Dbl(node)
            : 0;
    static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    static uint Fnv(string text) { var hash = 2166136261; foreach (var c in text) hash = (hash ^ c) * 16777619; return hash; }

    static JsonObject Reply(JsonNode? id, JsonNode result) => new() { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };
    static JsonObject Error(JsonNode? id, int code, string message) =>
        new() { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };
    static void Notify(string method, JsonObject parameters) =>
        Send(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters });

    static void Send(JsonObject message)
    {
        var text = message.ToJsonString();
        lock (OutputGate) { output.Write(text); output.Write('\n'); output.Flush(); }
    }
}
