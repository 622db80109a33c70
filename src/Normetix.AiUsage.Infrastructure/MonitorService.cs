/*
 * Runs the usage monitor. The constructor prepares the data folder, salt, optional replica and
 * store, and restores the last cached snapshot marked stale; StartAsync publishes that state,
 * refreshes once unless paused, then starts a background loop. Each refresh is serialized by
 * _refreshLock and walks a fixed sequence of app-server calls, then reads the account a second
 * time and checks an account epoch under _identityGate before anything is stored. Successes and
 * failures both end as a new MonitorState built with `with` and handed to Publish. Failures go
 * through SetError, count toward a backoff delay, and drop the app-server client so the next
 * attempt starts a new one.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Normetix.AiUsage.Core;

namespace Normetix.AiUsage.Infrastructure;

/// <summary>The monitor's centre: store, settings, app-server connection, refresh loop and published state.</summary>
public sealed partial class MonitorService : IMonitorService, IAsyncDisposable
{
    /// <summary>
    /// Length of the rolling activity window; LoadCountableRolling12HourActivity reads twice this
    /// span of token history, so 24 hours of rows for a 12-hour window.
    /// </summary>
    private static readonly TimeSpan RollingWindow = TimeSpan.FromHours(12);
    private readonly UsageStore _store;
    /// <summary>
    /// Random hex value kept in account-salt.dat and passed to every account parse, so the same
    /// value is used across restarts for as long as that file survives.
    /// </summary>
    private readonly string _salt;
    /// <summary>
    /// Null when the replica failed to open in the constructor; every use checks for null first.
    /// </summary>
    private readonly DurableReplica? _replica;
    private readonly Func<CancellationToken, Task<bool>> _deploymentShareProbe;
    /// <summary>
    /// Single-holder lock taken by RefreshAsync, RefreshModelsAsync and DeleteHistoryAsync, so the
    /// app-server client and the store writes are never driven by two of them at once.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// Guards _accountKey and _accountEpoch updates, and keeps the epoch check and the store writes
    /// in RefreshAsync together.
    /// </summary>
    private readonly object _identityGate = new();
    /// <summary>
    /// Cancelled once, by DisposeAsync; that ends LoopAsync and cancels any refresh that is
    /// running.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly RuntimeLog _log;
    /// <summary>
    /// Replaced and cancelled by SaveSettingsAsync to cut the loop's current wait short; the loop
    /// links to whichever instance is current when its wait begins.
    /// </summary>
    private CancellationTokenSource _wake = new();
    private AppServerClient? _rpc;
    private MonitorState _state = new();
    private MonitorSettings _settings;
    private Task? _loop;
    private string? _accountKey;
    /// <summary>
    /// Goes up whenever a different account key is seen; a refresh captures it early and refuses to
    /// store if it has moved since.
    /// </summary>
    private long _accountEpoch;
    /// <summary>
    /// Count of consecutive failed refreshes; above zero it makes the loop use UsageMath.Backoff,
    /// and a success resets it. Cancellation does not count.
    /// </summary>
    private int _failures;

    /// <summary>
    /// Production entry: the deployment-share probe checks on each refresh that the file at
    /// ProductInfo.FinalPath exists.
    /// </summary>
    public MonitorService(string dataDirectory)
        : this(dataDirectory, _ => Task.FromResult(File.Exists(ProductInfo.FinalPath)), DurableReplica.DefaultRoot)
    {
    }

    /// <summary>
    /// Order matters: the data folder must exist before the log, salt file and store are created in
    /// it. A replica that throws while opening is logged and disposed, and the service carries on
    /// with _replica left null.
    /// </summary>
    internal MonitorService(string dataDirectory, Func<CancellationToken, Task<bool>> deploymentShareProbe, string replicaRoot)
    {
        DataDirectory = Path.GetFullPath(dataDirectory);
        Directory.CreateDirectory(DataDirectory);
        _deploymentShareProbe = deploymentShareProbe;
        _log = new RuntimeLog(Path.Combine(DataDirectory, "monitor.log"));
        _salt = LoadOrCreateSalt(Path.Combine(DataDirectory, "account-salt.dat"));
        var replica = new DurableReplica(DataDirectory, replicaRoot);
        try { replica.Open(); _replica = replica; }
        catch (DurableStorageException exception) { _log.Write("replica_unavailable", exception.FailureCode); replica.Dispose(); }
        _store = new UsageStore(DataDirectory);
        _store.Initialize();
        // The official rate card's profile is seeded once, verified as of the card's own date, not the time of seeding.
        var seededPricing = InitialPricingProfiles.Gpt56SolStandard(new DateTimeOffset(2026, 8, 31, 0, 0, 0, TimeSpan.FromHours(3.5)));
        // Saves the seeded profile only when no profile with its Id exists for that model, so
        // restarts do not add duplicates.
        if (_store.LoadPricingProfiles(seededPricing.Model).All(profile => profile.Id != seededPricing.Id)) _store.SavePricingProfile(seededPricing);
        _settings = _store.LoadSettings();
        // Loads the last stored snapshot, together with the expected-account setting, so the UI
        // has data before any app-server call.
        var cached = _store.LoadLatestSnapshot(_settings.ExpectedAccountKey);
        _state = new MonitorState { StorageHealth = replica.Health, Connection = _settings.Paused ? ConnectionState.Paused : ConnectionState.Connecting };
        if (cached is not null)
        {
            // Seeding _accountKey from the cache means a first live read of another account raises
            // the epoch in ObserveAccount.
            _accountKey = cached.Account.AccountKey;
            var catalog = _store.LoadCatalog(cached.Account.AccountKey);
            // The cached snapshot comes from disk, so its origins are marked stale until a live
            // refresh replaces it.
            _state = WithPolicyState(WithHistory(_state with { Snapshot = MarkStale(cached), Threads = catalog.Threads, Schedules = catalog.Schedules, LastSuccess = cached.CollectedAt }, cached.Account.AccountKey), cached.Account.AccountKey);
        }
    }

    /// <summary>
    /// Volatile reads pair with the volatile writes in Publish and SaveSettingsAsync, so other
    /// threads see the latest whole state or settings object.
    /// </summary>
    public MonitorState State => Volatile.Read(ref _state);
    public MonitorSettings Settings => Volatile.Read(ref _settings);
    public string DataDirectory { get; }
    public event EventHandler<MonitorState>? StateChanged;
    public event EventHandler<MonitorAlert>? AlertRaised;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Publishes the constructor's cached state first so listeners get something before the
        // first refresh finishes.
        Publish(State);
        if (!Settings.Paused) await RefreshAsync(cancellationToken);
        // The first refresh is awaited before the loop starts; ??= keeps a second StartAsync call
        // from starting a second loop.
        _loop ??= Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            // With no failures the wait is RefreshMinutes; after failures UsageMath.Backoff
            // lengthens it, for example to 20 minutes after three failures when called with its
            // default interval.
            var delay = _failures > 0 ? UsageMath.Backoff(_failures, Settings.RefreshMinutes) : TimeSpan.FromMinutes(Settings.RefreshMinutes);
            Publish(State with { NextRefresh = DateTimeOffset.UtcNow + delay });
            // Either token ends the wait: _stop means shut down, _wake means the settings changed
            // and the wait should restart.
            using (var wait = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, _wake.Token))
            {
                // A wake-up cancellation is swallowed and the loop goes straight on to the refresh
                // step; only a _stop cancellation returns.
                try { await Task.Delay(delay, wait.Token); }
                catch (OperationCanceledException) when (!_stop.IsCancellationRequested) { }
                catch (OperationCanceledException) { return; }
            }
            // While paused the loop keeps cycling, republishing the paused state each interval
            // instead of contacting the app server.
            if (Settings.Paused) Publish(State with { Connection = ConnectionState.Paused, NextRefresh = null });
            else await RefreshAsync(_stop.Token);
        }
    }

    /// <summary>Reads account, quota, usage, chats and models once; a failure is recorded in State, not thrown.</summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // Linked so that both the caller's token and DisposeAsync cancel the refresh.
        using var refreshCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stop.Token);
        // Waiting happens before the try, so a cancellation here propagates without releasing a
        // lock it never took.
        await _refreshLock.WaitAsync(refreshCts.Token);
        // Holds the name of the step in progress; SetError reports it as the failing stage.
        var stage = "deployment_share";
        try
        {
            Publish(State with { IsRefreshing = true });
            // A false probe becomes RpcFailure "deployment_share_unavailable", which SetError
            // shows as offline.
            if (!await _deploymentShareProbe(refreshCts.Token)) throw new RpcFailure("deployment_share_unavailable");
            stage = "connect";
            await EnsureRpcAsync(refreshCts.Token);
            stage = "account/read";
            // One timestamp is shared by every parser in this refresh, so the snapshot, buckets
            // and threads carry the same collection time.
            var at = DateTimeOffset.UtcNow;
            var account = UsageParser.Account(await _rpc!.CallAsync("account/read", new { refreshToken = false }, refreshCts.Token), _salt, at);
            // An account other than the configured one fails before ObserveAccount runs, so the
            // epoch is not changed.
            AssertExpectedAccount(account.AccountKey);
            var epoch = ObserveAccount(account.AccountKey);
            stage = "account/rateLimits/read";
            var limits = await _rpc.CallAsync("account/rateLimits/read", null, refreshCts.Token);
            stage = "account/usage/read";
            var usage = await _rpc.CallAsync("account/usage/read", new { }, refreshCts.Token);
            stage = "thread/list";
            var threads = new List<ThreadInfo>();
            // Active chats first, then archived ones; each pass stops at a null nextCursor or
            // after 50 pages of 200, so at most 10,000 chats per pass.
            foreach (var archived in new[] { false, true })
            {
                string? cursor = null;
                for (var page = 0; page < 50; page++)
                {
                    var list = await _rpc.CallAsync("thread/list", new { archived, cursor, limit = 200, useStateDbOnly = true }, refreshCts.Token);
                    threads.AddRange(UsageParser.Threads(list, archived, at));
                    if ((cursor = UsageParser.Text(list, "nextCursor")) is null) break;
                }
            }
            stage = "model/list";
            var (catalog, catalogOrigin) = await ReadModelsAsync(refreshCts.Token);
            stage = "local_catalog";
            var local = await new LocalCatalogReader().ReadAsync(CodexHome(), threads, refreshCts.Token);
            var snapshot = new AccountSnapshot
            {
                CollectedAt = at, Account = account, Buckets = UsageParser.Buckets(limits, at), AvailableResetCredits = UsageParser.ResetCredits(limits),
                Activity = UsageParser.Activity(usage, at), DailyUsage = UsageParser.Daily(usage) ?? [], CodexVersion = _rpc.UserAgent
            };
            // Reads the account again after all the slow calls; a different key here raises the
            // epoch and aborts before anything is saved.
            stage = "account_recheck";
            await VerifyAccountAsync(account.AccountKey, epoch, refreshCts.Token);
            stage = "store";
            // The epoch check and all store writes happen under one lock, so an account change
            // recorded by ObserveAccount cannot fall between the check and the saves.
            lock (_identityGate)
            {
                AssertAccountEpoch(epoch);
                _store.SaveSnapshot(snapshot);
                _store.SaveCatalog(account.AccountKey, local.Threads, local.Schedules);
                // Every managed run goes through this program, so its token ledger is complete from the first live scan on.
                if (!_store.LoadSourceCoverage(account.AccountKey).Any(item => item.ExecutionSource == "normetix-managed"))
                    _store.SaveSourceCoverage(new UsageSourceCoverage { AccountKey = account.AccountKey, ExecutionSource = "normetix-managed", Coverage = EnforcementCoverageKind.FullForManagedProcessing, ObservedAtUtc = at, Note = "Managed runs are started, metered and interrupted by this program.", Origin = DataOrigin.Local("managed runner", at) });
                // Publishes the catalog as the store holds it after saving, not the raw local
                // read.
                var saved = _store.LoadCatalog(account.AccountKey);
                Publish(WithPolicyState(WithHistory(State with
                {
                    Snapshot = snapshot, Threads = saved.Threads, Schedules = saved.Schedules, ModelCatalog = catalog, ModelCatalogOrigin = catalogOrigin,
                    CoverageNotes = local.Notes, ThreadCoverageComplete = true, Connection = ConnectionState.Live, Error = null, LastSuccess = at,
                    CodexPath = _rpc.CodexPath, CodexVersion = _rpc.UserAgent, IsRefreshing = false, StorageHealth = BackupReplica(),
                    LastSuccessfulScanAt = at, LastFreshness = ProductionFreshness.Fresh, LastFreshnessReason = null
                }, account.AccountKey), account.AccountKey));
            }
            _failures = 0;
            _log.Write("refreshed", snapshot.Buckets.Count + " buckets, " + local.Threads.Count + " threads");
        }
        catch (OperationCanceledException) when (refreshCts.IsCancellationRequested)
        {
            Publish(State with { IsRefreshing = false });
            if (cancellationToken.IsCancellationRequested) throw;
        }
        catch (Exception exception)
        {
            // Any other exception, including a cancellation not triggered by refreshCts, counts
            // toward backoff and is published as an error.
            _failures++;
            SetError(exception, stage);
            // Dropping the client means the next EnsureRpcAsync starts a new app-server process.
            await ResetRpcAsync();
        }
        finally
        {
            // The status file is written after every outcome; an IOException here is ignored so
            // the lock below is still released.
            try { WriteRuntimeStatus(); } catch (IOException) { }
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Reloads only the model list, using the caller's token alone; errors are reported under stage
    /// "model/list" but leave _failures unchanged.
    /// </summary>
    public async Task RefreshModelsAsync(CancellationToken cancellationToken = default)
    {
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            await EnsureRpcAsync(cancellationToken);
            var (catalog, origin) = await ReadModelsAsync(cancellationToken);
            Publish(State with { ModelCatalog = catalog, ModelCatalogOrigin = origin });
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            SetError(exception, "model/list");
            await ResetRpcAsync();
        }
        finally { _refreshLock.Release(); }
    }

    /// <summary>
    /// Follows nextCursor for up to 20 pages; the origin is stamped once, after the last page has
    /// been read.
    /// </summary>
    private async Task<(IReadOnlyList<ModelCatalogEntry>, DataOrigin)> ReadModelsAsync(CancellationToken cancellationToken)
    {
        var models = new List<ModelCatalogEntry>();
        string? cursor = null;
        for (var page = 0; page < 20; page++)
        {
            var payload = await _rpc!.CallAsync("model/list", new { cursor, includeHidden = true }, cancellationToken);
            models.AddRange(UsageParser.Models(payload));
            if ((cursor = UsageParser.Text(payload, "nextCursor")) is null) break;
        }
        return (models, DataOrigin.Official("model/list", DateTimeOffset.UtcNow));
    }

    public async Task SaveSettingsAsync(MonitorSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        cancellationToken.ThrowIfCancellationRequested();
        // Settings are persisted before the in-memory copy changes, so a failed save leaves the
        // running settings as they were.
        await Task.Run(() => _store.SaveSettings(settings), cancellationToken);
        // Computed from the old settings before the swap: true only for a change from paused to
        // running.
        var resumed = Settings.Paused && !settings.Paused;
        Volatile.Write(ref _settings, settings);
        if (settings.Paused) Publish(State with { Connection = ConnectionState.Paused, NextRefresh = null });
        _log.Write("settings_saved", "refresh=" + settings.RefreshMinutes + " paused=" + settings.Paused);
        // Swaps in a new wake source and cancels the old one, so the loop ends its current wait
        // and recomputes the delay from the new RefreshMinutes.
        Interlocked.Exchange(ref _wake, new CancellationTokenSource()).Cancel();
        // Only refreshes once StartAsync has started the loop; the loop, woken above, also
        // refreshes, and _refreshLock runs the two one after the other.
        if (resumed && _loop is not null) await RefreshAsync(cancellationToken);
    }

    public async Task DeleteHistoryAsync(CancellationToken cancellationToken = default)
    {
        // The account comes from the published snapshot; with no snapshot the call throws
        // InvalidOperationException.
        var account = State.Snapshot?.Account.AccountKey ?? throw new InvalidOperationException("\u200Fحسابی برای حذف سابقه مشخص نیست.");
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            // Runs under _refreshLock so no refresh writes this account's data while it is being
            // deleted.
            _store.DeleteHistory(account);
            Publish(WithHistory(State with { Threads = [], Schedules = [] }, account));
            _log.Write("history_deleted", "local");
        }
        finally { _refreshLock.Release(); }
    }

    public EmpiricalTokenRate? EstimateQuotaTokenRate(string bucketId, string windowKind)
    {
        if (State.Snapshot is not { } snapshot) return null;
        var account = snapshot.Account.AccountKey;
        // "secondary" selects the secondary window; any other windowKind selects the primary one.
        var window = snapshot.Buckets.FirstOrDefault(bucket => bucket.LimitId == bucketId) is { } bucket
            ? windowKind == "secondary" ? bucket.Secondary : bucket.Primary : null;
        if (window?.ResetsAt is not long reset || window.WindowDurationMins is not > 0) return null;
        // Start of the current window: a reset time R with a 300-minute window gives R minus 5
        // hours, and snapshots and token events are loaded from there.
        var since = DateTimeOffset.FromUnixTimeSeconds(reset).AddMinutes(-window.WindowDurationMins.Value);
        var pairs = SafeHorizonBudget.PairSnapshots(_store.LoadRecentSnapshots(account, since), _store.LoadTokenEvents(account, since), account, bucketId, windowKind);
        return SafeHorizonBudget.Estimate(pairs, account, bucketId, windowKind, reset, DateTimeOffset.UtcNow);
    }

    public string Diagnostics()
    {
        // One State read keeps all the state fields in the report consistent with each other.
        var state = State;
        return JsonSerializer.Serialize(new
        {
            product = ProductInfo.Name, version = ProductInfo.Version, connection = state.Connection.ToString(), state.IsRefreshing, state.LastSuccess, state.NextRefresh,
            error = state.Error is null ? null : new { state.Error.Code, state.Error.Stage, state.Error.ShowingCache },
            codexPath = state.CodexPath, codexVersion = state.CodexVersion, storage = state.StorageHealth.Status, storageFailure = state.StorageHealth.FailureCode,
            snapshotCollectedAt = state.Snapshot?.CollectedAt, bucketCount = state.Snapshot?.Buckets.Count, threadCount = state.Threads.Count,
            scheduleCount = state.Schedules.Count, historyRows = state.History.Count, modelCount = state.ModelCatalog.Count, state.ThreadCoverageComplete,
            coverageNotes = state.CoverageNotes.Count, settings = new { Settings.RefreshMinutes, Settings.Paused, expectedAccountConfigured = Settings.ExpectedAccountKey is not null },
            failures = _failures
        }, ProductInfo.Json);
    }

    /// <summary>
    /// Marks the report stale whenever the connection is anything other than Live.
    /// </summary>
    public static object RollingActivityReport(RollingTokenActivity activity, ConnectionState connection) => new
    {
        available = activity.IsAvailable, exact = activity.IsExact, activity.MinimumTokens, activity.MaximumTokens, exactTokens = activity.ExactTokens,
        windowHours = activity.Window.TotalHours, activity.BoundaryAt, activity.StartBeforeAt, activity.StartAfterAt, activity.EndAt,
        threads = activity.ThreadDeltas.Count, origin = activity.Origin.Kind, source = activity.Origin.Source, stale = connection != ConnectionState.Live
    };

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once, because _stop is already cancelled.
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        // ContinueWith waits for the loop to finish whatever way it ends, so a fault in the loop
        // does not stop disposal.
        if (_loop is not null) await _loop.ContinueWith(_ => { });
        await ResetRpcAsync();
        _replica?.Dispose();
        _log.Write("stopped", "");
    }

    private void Publish(MonitorState state)
    {
        // The state is stored before the event fires, so a handler that reads State sees the same
        // object; handlers run synchronously on the publishing thread.
        Volatile.Write(ref _state, state);
        StateChanged?.Invoke(this, state);
    }

    private MonitorState WithHistory(MonitorState state, string account)
    {
        var now = DateTimeOffset.UtcNow;
        // Counts a row only if its delta is positive and its previous point is also inside 72
        // hours. For example, deltas of 100 and 50 on one thread, with previous points 10 h and 80
        // h ago, sum to 100.
        var conversations = _store.LoadTokenHistoryInterval(account, now.AddHours(-72), now)
            .Where(row => row.ObservedDelta is > 0 && row.PreviousAt >= now.AddHours(-72))
            .GroupBy(row => row.ThreadId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Sum(row => row.ObservedDelta!.Value), StringComparer.Ordinal);
        return state with
        {
            History = _store.LoadHistory(account), ActivityHistory = _store.LoadActivityHistory(account),
            ConversationTokens72Hours = conversations, CountableRolling12HourActivity = LoadCountableRolling12HourActivity(account)
        };
    }

    private RollingTokenActivity LoadCountableRolling12HourActivity(string account)
        => UsageMath.BuildCountableRollingTokenActivity(_store.LoadTokenHistoryInterval(account, DateTimeOffset.UtcNow - 2 * RollingWindow, DateTimeOffset.UtcNow), RollingWindow);

    private DurableStorageHealth BackupReplica()
    {
        // Without a connected replica the current storage health is kept; a failed backup is
        // logged, and the health read afterwards is returned.
        if (_replica is null || _replica.Health.Status != "connected") return State.StorageHealth;
        try { _replica.Backup(); }
        catch (DurableStorageException exception) { _log.Write("replica_backup_failed", exception.FailureCode); }
        return _replica.Health;
    }

    private void SetError(Exception exception, string stage)
    {
        // Maps exception types to codes, for example TimeoutException to "timeout", which then
        // gets the default MonitorError message and action.
        var code = exception switch { RpcFailure failure => failure.Code, TimeoutException => "timeout", IOException => "io", _ => "unexpected" };
        var (message, action) = code switch
        {
            "deployment_share_unavailable" => ("\u200Fمسیر استقرار برنامه در شبکه در دسترس نیست.", "\u200Fبه شبکهٔ سازمان وصل شوید و دوباره تلاش کنید."),
            "codex_not_found" or "app_server_unavailable" or "app_server_exited" => ("\u200Fفرمان codex پیدا نشد یا اجرا نشد.", "\u200FCodex را نصب کنید و مطمئن شوید در PATH است."),
            "authentication" or "account_identity_unavailable" => ("\u200Fحساب ChatGPT در Codex وارد نشده است.", "\u200Fفرمان codex login را اجرا کنید و دوباره تلاش کنید."),
            "unexpected_account" or "account_changed" => ("\u200Fحساب واردشده با حساب مورد انتظار یکی نیست.", "\u200Fبا حساب درست وارد شوید یا حساب مورد انتظار را در تنظیمات پاک کنید."),
            _ => (new MonitorError().Message, new MonitorError().CorrectiveAction)
        };
        var state = State;
        // Missing codex, a dead app server or an unreachable share count as offline; any other
        // code is degraded.
        var offline = code is "codex_not_found" or "app_server_unavailable" or "app_server_exited" or "deployment_share_unavailable";
        _log.Write("refresh_failed", stage + " " + code);
        Publish(state with
        {
            Error = new MonitorError { Code = code, Stage = stage, Message = message, CorrectiveAction = action, ShowingCache = state.Snapshot is not null, LastSuccess = state.LastSuccess },
            Connection = offline ? ConnectionState.Offline : ConnectionState.Degraded,
            Snapshot = state.Snapshot is null ? null : MarkStale(state.Snapshot), IsRefreshing = false
        });
    }

    private static AccountSnapshot MarkStale(AccountSnapshot snapshot)
    {
        // Unavailable origins stay as they are; every other origin on the account, the buckets and
        // the activity becomes "Stale".
        static DataOrigin Stale(DataOrigin origin) => origin.Kind == "Unavailable" ? origin : origin with { Kind = "Stale" };
        return snapshot with
        {
            Account = snapshot.Account with { Origin = Stale(snapshot.Account.Origin) },
            Buckets = snapshot.Buckets.Select(bucket => bucket with { Origin = Stale(bucket.Origin) }).ToArray(),
            Activity = snapshot.Activity with { Origin = Stale(snapshot.Activity.Origin) }
        };
    }

    private async Task EnsureRpcAsync(CancellationToken cancellationToken)
    {
        // Reuses a client whose process is still running; otherwise disposes any old one and
        // starts a new one.
        if (_rpc is { HasExited: false }) return;
        await ResetRpcAsync();
        _rpc = await AppServerClient.StartAsync(cancellationToken);
    }

    private async Task ResetRpcAsync()
    {
        // Interlocked.Exchange hands a given client to only one caller, so two resets cannot both
        // dispose it.
        var client = Interlocked.Exchange(ref _rpc, null);
        if (client is not null) await client.DisposeAsync();
    }

    private void AssertExpectedAccount(string accountKey)
    {
        // Checked only when an expected account is configured, with an ordinal, case-sensitive
        // comparison.
        if (Settings.ExpectedAccountKey is { } expected && !string.Equals(expected, accountKey, StringComparison.Ordinal))
            throw new RpcFailure("unexpected_account");
    }

    private long ObserveAccount(string accountKey)
    {
        lock (_identityGate)
        {
            // The first observation, when _accountKey is null, does not raise the epoch. Account A
            // and then B takes it from 0 to 1, so a refresh that captured 0 fails at
            // AssertAccountEpoch.
            if (_accountKey is not null && _accountKey != accountKey) Interlocked.Increment(ref _accountEpoch);
            _accountKey = accountKey;
            return Volatile.Read(ref _accountEpoch);
        }
    }

    private async Task VerifyAccountAsync(string accountKey, long epoch, CancellationToken cancellationToken)
    {
        var again = UsageParser.Account(await _rpc!.CallAsync("account/read", new { refreshToken = false }, cancellationToken), _salt, DateTimeOffset.UtcNow);
        if (again.AccountKey != accountKey)
        {
            Interlocked.Increment(ref _accountEpoch);
            throw new RpcFailure("account_changed");
        }
        AssertAccountEpoch(epoch);
    }

    private void AssertAccountEpoch(long epoch)
    {
        if (Volatile.Read(ref _accountEpoch) != epoch) throw new RpcFailure("account_changed");
    }

    private static bool IsIdentityFailure(RpcFailure failure)
        => failure.Code is "authentication" or "account_identity_unavailable" or "unexpected_account" or "account_changed";

    private static string CodexHome()
        => Environment.GetEnvironmentVariable("CODEX_HOME") is { Length: > 0 } home ? home : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");

    private static string LoadOrCreateSalt(string path)
    {
        // Trim lets a salt file with a trailing newline still give the same value.
        if (File.Exists(path)) return File.ReadAllText(path).Trim();
        // 32 random bytes become 64 lowercase hex characters.
        var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        File.WriteAllText(path, salt);
        return salt;
    }

    private void WriteRuntimeStatus()
    {
        var state = State;
        var path = Path.Combine(DataDirectory, "runtime-status.json");
        // Writes to a temporary file and then moves it over the target, so readers never see a
        // half-written status file.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(new { connection = state.Connection.ToString(), state.LastSuccess, state.NextRefresh, error = state.Error?.Code, stage = state.Error?.Stage, updatedAt = DateTimeOffset.UtcNow }, ProductInfo.Json));
        File.Move(path + ".tmp", path, true);
    }

    /// <summary>
    /// Appends one CSV line: values are formatted with the invariant culture, null becomes empty,
    /// and a value containing a comma, quote or line break is quoted with its quotes doubled, so
    /// a"b,c becomes "a""b,c".
    /// </summary>
    private static void Row(object?[] values, StringBuilder csv)
        => csv.AppendLine(string.Join(",", values.Select(value => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) is { } text
            ? text.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text : "")));
}

/// <summary>Append-only local event log; details pass through the same redaction as stored text.</summary>
internal sealed class RuntimeLog(string path)
{
    /// <summary>
    /// Serializes appends from the loop, refresh and caller threads so log lines do not interleave.
    /// </summary>
    private readonly object _gate = new();

    public void Write(string name, string detail)
    {
        lock (_gate)
        {
            // Timestamps use the round-trip "o" format; a failed append is dropped silently.
            try { File.AppendAllText(path, DateTimeOffset.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture) + " " + name + " " + Privacy.RedactSecretsAndEmails(detail) + Environment.NewLine); }
            catch (IOException) { }
        }
    }
}
