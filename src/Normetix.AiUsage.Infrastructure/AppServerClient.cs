/*
 * Runs `codex app-server` as a child process and exchanges line-framed JSON-RPC with it.
 * StartAsync finds the executable on PATH, starts it and performs the initialize/initialized
 * handshake. Each CallAsync registers a completion under a fresh id, writes one line under the
 * write lock and waits for the answer. A background loop reads stdout and either completes the
 * matching pending call or raises NotificationReceived. When stdout ends, every call still pending
 * fails with app_server_exited. DisposeAsync closes stdin, waits for the process and kills it if
 * needed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Normetix.AiUsage.Core;

namespace Normetix.AiUsage.Infrastructure;

/// <summary>
/// The message is "codex app-server: code" with ": detail" appended when a detail exists. For
/// example, code "timeout" with detail "thread/read" gives "codex app-server: timeout:
/// thread/read".
/// </summary>
public sealed class RpcFailure : Exception
{
    public RpcFailure(string code, string? detail = null)
        : base(detail is null ? "codex app-server: " + code : "codex app-server: " + code + ": " + detail)
    {
        Code = code;
        Detail = detail;
    }

    public string Code { get; }
    public string? Detail { get; }
}

public static class TurnStates
{
    public const string InProgress = "inProgress";
    public const string Completed = "completed";
    public const string Failed = "failed";
    public const string Interrupted = "interrupted";
}

/// <summary>`codex app-server` over stdio: JSON-RPC 2.0, one JSON object per line.</summary>
internal sealed class AppServerClient : IAsyncDisposable
{
    /// <summary>
    /// Counted from the moment the request line has been written, so time spent waiting for the
    /// write lock is not included.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);
    private readonly Process _process;
    /// <summary>
    /// Keyed by request id. CallAsync removes its entry in every case, so a reply that arrives
    /// after a timeout or cancellation finds nothing and is dropped.
    /// </summary>
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonElement>> _pending = new();
    /// <summary>
    /// Serializes writers so that two concurrent calls never interleave characters within a stdin
    /// line.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly Task _readLoop;
    /// <summary>
    /// Incremented before use, so the first request id is 1.
    /// </summary>
    private long _nextId;

    private AppServerClient(Process process, string path)
    {
        _process = process;
        CodexPath = path;
        // Stderr is read and discarded so that the child cannot stall on a full stderr pipe.
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        // Started before the handshake, so the reply to initialize can already be matched.
        _readLoop = Task.Run(ReadLoopAsync);
    }

    public string CodexPath { get; }
    public string UserAgent { get; private set; } = "";
    public bool HasExited => _process.HasExited;
    public event Action<string, JsonElement>? NotificationReceived;

    /// <summary>
    /// Searches PATH directories in order, with quotes stripped, and returns the first existing
    /// file. On Windows codex.exe is tried before codex.cmd in each directory. Returns null if
    /// nothing is found.
    /// </summary>
    public static string? FindCodex()
    {
        var names = OperatingSystem.IsWindows() ? new[] { "codex.exe", "codex.cmd" } : new[] { "codex" };
        foreach (var directory in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            foreach (var name in names)
            {
                var candidate = Path.Combine(directory.Trim('"'), name);
                if (File.Exists(candidate)) return candidate;
            }
        return null;
    }

    public static async Task<AppServerClient> StartAsync(CancellationToken cancellationToken)
    {
        var path = FindCodex() ?? throw new RpcFailure("codex_not_found");
        var info = new ProcessStartInfo(path)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true, StandardOutputEncoding = new UTF8Encoding(false)
        };
        info.ArgumentList.Add("app-server");
        Process process;
        // Both a null process and a Win32Exception (for example, a file that cannot be executed)
        // become app_server_unavailable, with the OS message as the detail.
        try { process = Process.Start(info) ?? throw new RpcFailure("app_server_unavailable"); }
        catch (System.ComponentModel.Win32Exception exception) { throw new RpcFailure("app_server_unavailable", exception.Message); }
        var client = new AppServerClient(process, path);
        try
        {
            // The handshake is an initialize request, then an initialized notification without an
            // id, so no reply is awaited for the second message.
            var result = await client.CallAsync("initialize", new { clientInfo = new { name = "normetix_ai_usage", title = ProductInfo.Name, version = ProductInfo.Version } }, cancellationToken);
            client.UserAgent = UsageParser.Text(result, "userAgent") ?? "";
            await client.SendAsync(new { jsonrpc = "2.0", method = "initialized" }, cancellationToken);
            return client;
        }
        catch
        {
            // Any handshake failure disposes the client, which stops the child process, before the
            // exception is rethrown.
            await client.DisposeAsync();
            throw;
        }
    }

    public async Task<JsonElement> CallAsync(string method, object? parameters, CancellationToken cancellationToken)
    {
        var id = Interlocked.Increment(ref _nextId);
        // Continuations run asynchronously, so a caller resumed by the read loop cannot hold that
        // thread and delay the reading of later lines.
        var completion = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so even an immediate reply finds its entry.
        _pending[id] = completion;
        try
        {
            if (_process.HasExited) throw new RpcFailure("app_server_exited", method);
            // Missing parameters are sent as an empty object under the "params" key.
            await SendAsync(new { jsonrpc = "2.0", id, method, @params = parameters ?? new { } }, cancellationToken);
            // A timeout is turned into RpcFailure "timeout", while cancellation propagates as
            // OperationCanceledException.
            return await completion.Task.WaitAsync(RequestTimeout, cancellationToken);
        }
        catch (TimeoutException) { throw new RpcFailure("timeout", method); }
        finally { _pending.TryRemove(id, out _); }
    }

    private async Task SendAsync(object message, CancellationToken cancellationToken)
    {
        // The default serializer output has no line breaks, which keeps each message on exactly
        // one line.
        var line = JsonSerializer.Serialize(message);
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            // A write to a closed pipe throws IOException, which is reported as app_server_exited.
            await _process.StandardInput.WriteLineAsync(line.AsMemory(), cancellationToken);
            await _process.StandardInput.FlushAsync(cancellationToken);
        }
        catch (IOException exception) { throw new RpcFailure("app_server_exited", exception.Message); }
        finally { _writeLock.Release(); }
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            // Ends when stdout reaches end of stream and ReadLineAsync returns null.
            while (await _process.StandardOutput.ReadLineAsync() is { } line)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                JsonElement message;
                // Lines that are not valid JSON are skipped.
                try { message = JsonDocument.Parse(line).RootElement; }
                catch (JsonException) { continue; }
                // A numeric id without a method marks a response. A message that has both id and
                // method falls through to the notification branch.
                if (message.TryGetProperty("id", out var idValue) && idValue.TryGetInt64(out var id) && !message.TryGetProperty("method", out _))
                {
                    // An id that is not pending, because it was answered, timed out or cancelled,
                    // is ignored.
                    if (!_pending.TryGetValue(id, out var completion)) continue;
                    // The detail is "code message", with 0 when the code is absent. For example
                    // {"code":-32601,"message":"Method not found"} gives "-32601 Method not
                    // found".
                    if (message.TryGetProperty("error", out var error))
                        completion.TrySetException(new RpcFailure("rpc_error", (UsageParser.Integer(error, "code") ?? 0) + " " + UsageParser.Text(error, "message")));
                    else completion.TrySetResult(UsageParser.Child(message, "result"));
                }
                else if (UsageParser.Text(message, "method") is { } method)
                    NotificationReceived?.Invoke(method, UsageParser.Child(message, "params"));
            }
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException) { }
        // Runs once the stream ends or an I/O or disposal exception is caught, so no caller waits
        // for the full timeout after the process is gone.
        foreach (var completion in _pending.Values) completion.TrySetException(new RpcFailure("app_server_exited"));
    }

    public async ValueTask DisposeAsync()
    {
        // Closing stdin lets the server see end of input. A stream that is already closed is
        // ignored.
        try { _process.StandardInput.Close(); } catch (Exception exception) when (exception is IOException or InvalidOperationException) { }
        try
        {
            // The child gets two seconds to exit before it and its child processes are killed.
            if (!_process.WaitForExit(2_000)) _process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException) { }
        // Waits at most five seconds for the read loop. The continuation swallows timeout or fault
        // so that disposal always goes on.
        await _readLoop.WaitAsync(TimeSpan.FromSeconds(5)).ContinueWith(_ => { });
        _process.Dispose();
        _writeLock.Dispose();
    }
}
