/*
 * Boots the desktop monitor. Main reads command-line flags and may run a storage-copy verification
 * and exit. Otherwise it uses SingleInstance so that later launches only signal the first process
 * to show, refresh or exit. The primary process builds a MonitorService and MainWindow in
 * StartAsync, routes the named-event callbacks through the dispatcher and starts monitoring. With
 * --verify-live it waits for a settled live state, captures a dashboard screenshot and
 * diagnostics, and writes a JSON report of its checks. ExitAsync is the shared shutdown path and
 * is guarded so repeated requests run it once.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Normetix.AiUsage.Core;
using Normetix.AiUsage.Infrastructure;

namespace Normetix.AiUsage.App;

public sealed class AppEntry : Application
{
    private MonitorService? _service;
    private MainWindow? _window;
    private SingleInstance? _instance;
    /// <summary>
    /// Path from --verify-live. When it is null no verification runs and WriteVerificationFailure
    /// does nothing.
    /// </summary>
    private string? _verificationOutput;
    private bool _uiTests;
    private bool _exitAfter;
    /// <summary>
    /// Set once by ExitAsync. It turns later exit requests into no-ops and ends the verification
    /// settle loop early.
    /// </summary>
    private bool _exiting;
    [DllImport("kernel32.dll")] private static extern nint GetConsoleWindow();
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int informationClass, out int information, int informationLength, out int returnLength);

    /// <summary>
    /// Returns 8 when verification arguments are missing or the data path is outside the
    /// verification folder, and 9 when the storage-copy check throws. Signal-only launches return
    /// 0; otherwise the result is the WPF exit code from Run.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        string? verificationData = Option(args, "--verification-data");
        string dataDirectory = ProductInfo.DefaultDataDirectory;
        if (verificationData is not null)
        {
            // The trailing separator means the prefix test only matches a real child folder.
            // Without it, a sibling such as ...\verification2 would also pass StartsWith.
            var verificationRoot = Path.GetFullPath(Path.Combine(ProductInfo.DefaultDataDirectory, "verification")) + Path.DirectorySeparatorChar;
            var requested = Path.GetFullPath(verificationData);
            if (!requested.StartsWith(verificationRoot, StringComparison.OrdinalIgnoreCase))
                return 8;
            dataDirectory = requested;
        }
        // Storage-copy verification runs before the single-instance mutex is taken, so it never
        // contends with a running instance. It needs --verification-data, --verification-network
        // and --verify-live to all be present.
        var storageVerification = Option(args, "--verify-storage-copy");
        if (storageVerification is not null)
        {
            var network = Option(args, "--verification-network");
            var outputArgument = Option(args, "--verify-live");
            if (verificationData is null || network is null || outputArgument is null)
                return 8;
            var outputPath = Path.GetFullPath(outputArgument);
            try
            {
                StorageMigrationVerification.Run(storageVerification, dataDirectory, network, outputPath);
                return 0;
            }
            catch (Exception exception)
            {
                // Even on failure a report is written: a JSON object with ok false plus the
                // exception type and message.
                File.WriteAllText(outputPath, System.Text.Json.JsonSerializer.Serialize(new { ok = false, error = exception.GetType().Name, message = exception.Message }));
                return 9;
            }
        }
        // The instance key depends on the data directory, so processes using different directories
        // run side by side. If no primary exists, a --shutdown or --refresh launch becomes primary
        // itself, sends nothing and returns 0.
        using var instance = new SingleInstance(dataDirectory);
        if (args.Contains("--shutdown", StringComparer.OrdinalIgnoreCase))
        {
            instance.SignalExit();
            return 0;
        }
        if (args.Contains("--refresh", StringComparer.OrdinalIgnoreCase))
        {
            instance.SignalRefresh();
            return 0;
        }
        if (!instance.IsPrimary)
        {
            instance.SignalShow();
            return 0;
        }
        // OnExplicitShutdown keeps Run alive while the window is hidden. Only Shutdown in
        // ExitAsync ends it.
        var app = new AppEntry { _instance = instance, _verificationOutput = Option(args, "--verify-live"), _uiTests = args.Contains("--ui-self-test"), _exitAfter = args.Contains("--exit-after-verification"), ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.Startup += async (_, _) => await app.StartAsync(dataDirectory, args.Contains("--minimized"));
        // Marking the exception handled keeps the dispatcher running after a UI fault. The user
        // sees an error box, and any verification output is overwritten with ui_exception.
        app.DispatcherUnhandledException += (_, e) =>
        {
            e.Handled = true;
            MessageBox.Show("\u200Fخطایی در نمایش برنامه رخ داد. گزارش عیب\u200Cیابی را بررسی و برنامه را دوباره اجرا کنید.", ProductInfo.Name, MessageBoxButton.OK, MessageBoxImage.Error);
            app.WriteVerificationFailure("ui_exception");
        };
        // The using declaration also disposes instance. The _disposed flag makes that second call
        // a no-op.
        try { return app.Run(); }
        finally { instance.Dispose(); }
    }
    /// <summary>
    /// Returns the argument after the first case-insensitive match of name, or null when the flag
    /// is absent or last. For args {"--verify-live"} the index is 0, and 0 + 1 &lt; 1 fails, so the
    /// result is null.
    /// </summary>
    private static string? Option(string[] args, string name)
    {
        int index = Array.FindIndex(args, argument => argument.Equals(name, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }

    private async Task StartAsync(string dataDirectory, bool minimized)
    {
        _service = new MonitorService(dataDirectory);
        _window = new MainWindow(_service);
        MainWindow = _window;
        _window.ExitRequested += async (_, _) => await ExitAsync();
        // SingleInstance invokes these callbacks on thread-pool threads, so each one is marshalled
        // to the dispatcher. They are assigned before Listen so that no auto-reset signal is
        // consumed while its callback is still null.
        _instance!.OnShow = () => Dispatcher.BeginInvoke(() => { if (_window is null) return; _window.Show(); _window.WindowState = WindowState.Normal; _window.Activate(); });
        _instance.OnExit = () => Dispatcher.BeginInvoke(async () => await ExitAsync());
        _instance.OnRefresh = () => Dispatcher.BeginInvoke(async () => { if (_service is not null) await _service.RefreshAsync(); });
        _instance.Listen();
        // PowerModeChanged is a static event, so ExitAsync removes this handler before the service
        // is disposed.
        SystemEvents.PowerModeChanged += PowerChanged;
        _window.Show();
        if (minimized) _window.Hide();
        await _service.StartAsync();
        if (_verificationOutput is not null)
        {
            // Verification first forces the window visible and normal, then waits for an idle
            // layout pass plus 500 ms, so later checks see a rendered window. The screenshot is
            // saved next to the output file.
            try { await Dispatcher.InvokeAsync(() => { _window.Show(); _window.WindowState = WindowState.Normal; _window.UpdateLayout(); }, DispatcherPriority.ApplicationIdle); await Task.Delay(500); string output = Path.GetFullPath(_verificationOutput); Directory.CreateDirectory(Path.GetDirectoryName(output)!); string screenshot = Path.Combine(Path.GetDirectoryName(output)!, "dashboard-live.png");
                var checks = new List<string>();
                bool uiTestsCompleted = false;
                // The self-test runs only if the window is on screen and a live account snapshot
                // already exists. Otherwise uiTestsCompleted stays false, which fails ok when
                // --ui-self-test was requested.
                if (_uiTests && IsNativeWindowVisible(_window) && HasLiveAccountSnapshot(_service.State))
                {
                    checks.AddRange(await _window.RunUiSelfTestAsync(Path.GetDirectoryName(output)!));
                    uiTestsCompleted = true;
                }
                // Native verification must not pass while the snapshot is still being replaced,
                // even if other account fields are populated.
                // Allow up to 90 seconds for a live first refresh, then require one unchanged state
                // across a 500 ms quiet period. The state object identifies a new MonitorState.
                // Bound the whole dispatcher-command-plus-quiet-period cycle. If the UI cannot
                // service the wait within the sampling deadline, end verification with false state.
                var settleTimer = System.Diagnostics.Stopwatch.StartNew();
                var settleLimit = TimeSpan.FromSeconds(90); var quietPeriod = TimeSpan.FromMilliseconds(500);
                MonitorState? candidate = null; TimeSpan candidateSince = TimeSpan.Zero; MonitorState? capturedState = null; System.Text.Json.JsonElement? capturedDiagnostics = null;
                while (!_exiting && settleTimer.Elapsed < settleLimit)
                {
                    // `candidate` is only a snapshot. The window can receive a new state or hide during
                    // this delay, so verification pixels are captured solely by the later recheck.
                    var observed = _service.State;
                    if (IsSettledLiveState(observed))
                    {
                        // A new state object restarts the quiet-period clock. For example, a state
                        // first seen at 3.2 s qualifies for capture once the loop sees that same
                        // object at 3.7 s or later.
                        if (!ReferenceEquals(candidate, observed))
                        {
                            candidate = observed;
                            candidateSince = settleTimer.Elapsed;
                        }
                        else if (settleTimer.Elapsed - candidateSince >= quietPeriod)
                        {
                            var remainingWait = settleLimit - settleTimer.Elapsed;
                            if (remainingWait <= TimeSpan.Zero)
                                break;
                            // The layout pass is bounded by the time left in the 90 s window. A
                            // blocked dispatcher therefore ends the loop instead of hanging
                            // verification.
                            try { await Dispatcher.InvokeAsync(_window.UpdateLayout, DispatcherPriority.ApplicationIdle).Task.WaitAsync(remainingWait); }
                            catch (TimeoutException) { break; }
                            var observedAfterWait = _service.State;
                            if (!ReferenceEquals(candidate, observedAfterWait) || !IsSettledLiveState(observedAfterWait))
                            { candidate = null; continue; }
                            if (!IsNativeWindowVisible(_window))
                                break;
                            // Pixels are saved only after the state is confirmed unchanged and the
                            // window is still visible. If visibility is lost, the loop ends with
                            // no captured state.
                            _window.SaveSanitizedDashboard(screenshot, 1);
                            var liveDiagnostics = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(_service.Diagnostics());
                            // Accept only the state still current after the diagnostics snapshot.
                            if (ReferenceEquals(observedAfterWait, _service.State) && IsSettledLiveState(observedAfterWait))
                            {
                                capturedState = observedAfterWait;
                                capturedDiagnostics = liveDiagnostics;
                                break;
                            }
                            candidate = null;
                        }
                    }
                    else candidate = null;
                    var remainingDelay = settleLimit - settleTimer.Elapsed;
                    if (remainingDelay <= TimeSpan.Zero)
                        break;
                    // Polls every 250 ms and shortens the last sleep so the loop never runs past
                    // the 90 s limit.
                    await Task.Delay(remainingDelay < TimeSpan.FromMilliseconds(250) ? remainingDelay : TimeSpan.FromMilliseconds(250));
                }
                var state = _service.State;
                bool settled = IsSettledLiveState(state);
                // Also requires that no newer state replaced the captured one between the loop and
                // this final read.
                bool capturedStable = capturedState is not null && ReferenceEquals(capturedState, state);
                bool visible = IsNativeWindowVisible(_window);
                bool account = HasLiveAccountSnapshot(state);
                bool noConsole = GetConsoleWindow() == IntPtr.Zero;
                bool? elevated = IsElevated();
                bool dashboard = _window.IsDashboardVisible;
                // elevated must be exactly false. An unknown result (null from a failed token
                // query) fails the run just as elevation does.
                bool ok = visible && account && settled && capturedStable && dashboard && noConsole && elevated == false && (!_uiTests || uiTestsCompleted);
                // When no stable capture happened, fresh diagnostics are read so the report still
                // includes them.
                var diagnosticsDocument = capturedStable && capturedDiagnostics.HasValue ? capturedDiagnostics.Value : System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(_service.Diagnostics());
                // The previous local day is computed from the snapshot's daily usage in the
                // machine's time zone. Null is passed when there is no snapshot.
                var (localDate, localTokens) = UsageMath.PreviousLocalDayActivity(state.Snapshot?.DailyUsage, DateTimeOffset.UtcNow, TimeZoneInfo.Local);
                var rolling = state.CountableRolling12HourActivity;
                var document = new { product = ProductInfo.Name, version = ProductInfo.Version, validatedAt = DateTimeOffset.UtcNow, ok, processPath = Environment.ProcessPath, processId = Environment.ProcessId, nativeWindowVisible = visible, dashboardVisible = dashboard, noConsole, elevated, accountSummaryPresent = account, lastSuccess = state.LastSuccess, connection = state.Connection.ToString(), state.IsRefreshing, quietStatePresent = settled, settledStatePresent = capturedStable,
                   settlingPeriodElapsed = capturedState is null && settleTimer.Elapsed >= settleLimit,
                   state.Snapshot?.CollectedAt, accountEmail = state.Snapshot?.Account.MaskedEmail, planType = state.Snapshot?.Account.PlanType, bucketCount = state.Snapshot?.Buckets.Count, databasePresent = File.Exists(Path.Combine(dataDirectory, "usage.db")),
                   dataDirectory, screenshot = capturedStable ? screenshot : null, uiTestsRequested = _uiTests, uiTestsCompleted,
                   previousLocalDay = new { date = localDate, tokens = localTokens, source = "account/usage/read.dailyUsageBuckets" },
                   rollingActivity = MonitorService.RollingActivityReport(rolling, state.Connection),
                   uiChecks = checks, diagnostics = diagnosticsDocument };
                // UTF8Encoding(false) writes the report without a byte-order mark.
                File.WriteAllText(output, System.Text.Json.JsonSerializer.Serialize(document, ProductInfo.Json), new UTF8Encoding(false));
            }
            catch (Exception failure) { WriteVerificationFailure("native_verification_failed", failure.GetType().Name, failure.Message); }
            // With --exit-after-verification the app exits here, even after a failure report.
            if (_exitAfter) await ExitAsync();
        }
    }

    /// <summary>
    /// A zero handle means the native window was never created, so IsVisible alone is not relied
    /// on.
    /// </summary>
    private static bool IsNativeWindowVisible(MainWindow window) =>
        window.IsVisible && window.WindowState != WindowState.Minimized && new System.Windows.Interop.WindowInteropHelper(window).Handle != IntPtr.Zero;
    /// <summary>
    /// Requires a Live connection and at least one bucket with a finite primary or secondary used
    /// percent. A missing snapshot yields null, and the == true comparison turns that into false.
    /// </summary>
    private static bool HasLiveAccountSnapshot(MonitorState state) =>
        state.Connection == ConnectionState.Live && state.Snapshot?.Buckets.Any(bucket =>
            (bucket.Primary?.UsedPercent is { } primaryPercent && double.IsFinite(primaryPercent)) ||
            (bucket.Secondary?.UsedPercent is { } secondaryPercent && double.IsFinite(secondaryPercent))) == true;
    /// <summary>
    /// A refresh in progress disqualifies the state even when its snapshot looks complete.
    /// </summary>
    private static bool IsSettledLiveState(MonitorState state) => !state.IsRefreshing && HasLiveAccountSnapshot(state);
    /// <summary>
    /// Overwrites the verification output with an ok false report. Write errors are swallowed so
    /// this failure path cannot throw again.
    /// </summary>
    private void WriteVerificationFailure(string code, string? detail = null, string? reason = null)
    {
        if (_verificationOutput is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_verificationOutput))!);
            File.WriteAllText(_verificationOutput, System.Text.Json.JsonSerializer.Serialize(new { product = ProductInfo.Name, version = ProductInfo.Version, ok = false, error = code, detail, reason, processId = Environment.ProcessId }, ProductInfo.Json), new UTF8Encoding(false));
        }
        catch { }
    }

    private void PowerChanged(object? sender, PowerModeChangedEventArgs e)
    {
        // On resume, refreshes only when settings exist and are not paused; a missing service or
        // settings counts as paused. Refresh errors are swallowed because nothing awaits this
        // callback.
        if (e.Mode == PowerModes.Resume && !(_service?.Settings?.Paused ?? true))
            Dispatcher.BeginInvoke(async () => { try { await _service!.RefreshAsync(); } catch { } });
    }

    private async Task ExitAsync()
    {
        // Steps run in this order: unhook the power event, dispose the service, dispose the window
        // if it is disposable, stop listening, then end the dispatcher loop.
        if (_exiting) return;
        _exiting = true;
        SystemEvents.PowerModeChanged -= PowerChanged;
        if (_service is not null) await _service.DisposeAsync();
        (_window as IDisposable)?.Dispose();
        _instance?.StopListening();
        Shutdown();
    }

    private static bool? IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Reads one int from the process token and treats nonzero as elevated. A failed call
        // returns null rather than a guess.
        return GetTokenInformation(identity.Token, 20, out int elevation, sizeof(int), out _)
            ? elevation != 0
            : null;
    }
}

/// <summary>
/// Coordinates processes across the session. A named mutex picks the primary process, and three
/// named auto-reset events let later processes ask it to show, exit or refresh. The primary sets
/// the On* callbacks and then calls Listen; each callback runs on a thread-pool thread on every
/// signal until StopListening or Dispose.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _show;
    private readonly EventWaitHandle _exit;
    private readonly EventWaitHandle _refresh;
    private RegisteredWaitHandle? _showWait;
    private RegisteredWaitHandle? _exitWait;
    private RegisteredWaitHandle? _refreshWait;
    private bool _disposed;
    public bool IsPrimary { get; }
    public Action? OnShow { get; set; }
    public Action? OnExit { get; set; }
    public Action? OnRefresh { get; set; }
    public SingleInstance(string dataDirectory)
    {
        using var identity = WindowsIdentity.GetCurrent();
        string sid = identity.User?.Value ?? Environment.UserName;
        // Combines the user's SID (or the user name when there is none) with the lowercased full
        // data path. It keeps the first 24 hex characters (12 bytes) of the SHA-256 digest, so
        // each user and directory pair gets its own objects.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sid + "|" + Path.GetFullPath(dataDirectory).ToLowerInvariant())))[..24];
        string prefix = @"Local\Normetix_AiUsage_" + hash;
        // Asking for initial ownership makes the first creator the owner. first is false when the
        // mutex already existed.
        _mutex = new Mutex(true, prefix, out bool first);
        IsPrimary = first;
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, prefix + "_show");
        _exit = new EventWaitHandle(false, EventResetMode.AutoReset, prefix + "_exit");
        _refresh = new EventWaitHandle(false, EventResetMode.AutoReset, prefix + "_refresh");
    }
    public void Listen()
    {
        // A timeout of -1 waits forever, and executeOnlyOnce false re-arms the wait after each
        // signal. Because the events are auto-reset, signals arriving close together may merge
        // into one callback.
        _showWait = ThreadPool.RegisterWaitForSingleObject(_show, (_, _) => OnShow?.Invoke(), null, -1, false);
        _exitWait = ThreadPool.RegisterWaitForSingleObject(_exit, (_, _) => OnExit?.Invoke(), null, -1, false);
        _refreshWait = ThreadPool.RegisterWaitForSingleObject(_refresh, (_, _) => OnRefresh?.Invoke(), null, -1, false);
    }
    /// <summary>
    /// Only secondary processes send signals. On the primary these methods do nothing.
    /// </summary>
    public void SignalShow() { if (!IsPrimary) _show.Set(); }
    public void SignalExit() { if (!IsPrimary) _exit.Set(); }
    public void SignalRefresh() { if (!IsPrimary) _refresh.Set(); }
    public void StopListening()
    {
        _showWait?.Unregister(null);
        _exitWait?.Unregister(null);
        _refreshWait?.Unregister(null);
    }
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        StopListening();
        _show.Dispose();
        _exit.Dispose();
        _refresh.Dispose();
        // ReleaseMutex throws ApplicationException when the calling thread does not own the mutex,
        // for example when Dispose runs on a different thread from the constructor. That exception
        // is ignored and the handle is still disposed.
        if (IsPrimary)
        {
            try { _mutex.ReleaseMutex(); }
            catch (ApplicationException) { }
        }
        _mutex.Dispose();
    }
}
