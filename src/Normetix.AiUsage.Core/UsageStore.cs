/*
 * Keeps a local SQLite history in a single usage.db file under a data directory: monitor settings,
 * account snapshots with their per-window observations, and the schema 3 planning, pricing, limit,
 * job, event and coverage tables. Initialize opens the file. A read-only store only validates it.
 * A writable store checks version and ownership, and brings an older schema up to version 3 in one
 * transaction, copying an existing file beforehand and trying to restore that copy if anything
 * fails. Every instance for the same path locks one shared object, so initialization and migration
 * run one at a time within the process. Each snapshot is stored as JSON next to its hash, and the
 * hash is compared again when the latest snapshot is read back.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace Normetix.AiUsage.Core;

/// <summary>Single-file SQLite history with additive migrations and authenticated snapshot payloads.</summary>
public sealed partial class UsageStore
{
    /// <summary>
    /// One lock object per database path, shared by every instance in the process. The comparer
    /// ignores case, so a store built for C:\Data and one built for c:\data lock the same object.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> Gates =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Absolute form of the constructor argument. usage.db is created in it and it is created on
    /// demand by a writable Initialize.
    /// </summary>
    private readonly string _dataDirectory;
    /// <summary>
    /// The shared per-path lock from Gates. Initialize holds it for its whole run, including the
    /// backup restore on failure.
    /// </summary>
    private readonly object _gate;
    /// <summary>
    /// Set only after validation, or migration and validation, succeed, and read only under _gate.
    /// A later Initialize call then just checks that the file still exists.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// When true, Initialize validates the file only: it creates no directory, takes no lease and
    /// never migrates.
    /// </summary>
    private readonly bool _readOnly;
    /// <summary>
    /// Highest step that Initialize applies. A file at a higher version is refused untouched, and a
    /// read-only store requires exactly this value.
    /// </summary>
    internal const int CurrentSchemaVersion = 3;
    private const int ApplicationId = 0x53414955;

    /// <summary>
    /// Version 1 base tables. The UNIQUE(account_key,collected_at_ticks) constraint on snapshots is
    /// the conflict target of SaveSnapshot's upsert. UNIQUE(snapshot_id,limit_id,window_kind) on
    /// window_observations is why SaveSnapshot deletes a snapshot's windows before re-adding them.
    /// </summary>
    private const string SchemaV1 = """
        CREATE TABLE settings(id INTEGER PRIMARY KEY CHECK(id=1),payload TEXT NOT NULL,saved_at_ticks INTEGER NOT NULL);
        CREATE TABLE snapshots(id INTEGER PRIMARY KEY,account_key TEXT NOT NULL,collected_at_ticks INTEGER NOT NULL,payload TEXT NOT NULL,UNIQUE(account_key,collected_at_ticks));
        CREATE TABLE window_observations(id INTEGER PRIMARY KEY,snapshot_id INTEGER NOT NULL REFERENCES snapshots(id) ON DELETE CASCADE,account_key TEXT NOT NULL,observed_at_ticks INTEGER NOT NULL,limit_id TEXT NOT NULL,window_kind TEXT NOT NULL CHECK(window_kind IN ('primary','secondary')),used_percent REAL,window_duration_minutes INTEGER,resets_at INTEGER,UNIQUE(snapshot_id,limit_id,window_kind));
        CREATE INDEX ix_windows_account_time ON window_observations(account_key,observed_at_ticks);
        CREATE INDEX ix_snapshots_account_time ON snapshots(account_key,collected_at_ticks);
        CREATE TABLE threads(account_key TEXT NOT NULL,thread_id TEXT NOT NULL,payload TEXT NOT NULL,PRIMARY KEY(account_key,thread_id));
        CREATE TABLE schedules(account_key TEXT NOT NULL,schedule_id TEXT NOT NULL,payload TEXT NOT NULL,PRIMARY KEY(account_key,schedule_id));
        """;

    /// <summary>
    /// Always usage.db inside the resolved data directory. It is also the key into Gates.
    /// </summary>
    public string DatabasePath { get; }
    /// <summary>
    /// Set only when an existing, non-empty file was copied before a migration. It stays null when
    /// the file was new or already current.
    /// </summary>
    public string? LastMigrationBackupPath { get; private set; }
    /// <summary>
    /// Written only on the failure path of a migration that had a backup. It holds whether
    /// TryRestoreBackup reported success.
    /// </summary>
    public bool LastMigrationRestored { get; private set; }
    /// <summary>
    /// Called after each migration step with the step number, inside the open transaction. An
    /// exception it throws aborts the migration before Commit, and the catch block then attempts
    /// the restore.
    /// </summary>
    internal Action<int, SqliteConnection, SqliteTransaction?>? MigrationTestHook { get; set; }
    /// <summary>
    /// Source of the UtcTicks stored in settings.saved_at_ticks and
    /// schema_migrations.applied_at_ticks.
    /// </summary>
    internal Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;
    internal int BusyTimeoutSeconds { get; set; } = 5;

    static UsageStore()
    {
        // SQLitePCL needs its native provider registered before the first SqliteConnection opens.
        // A static constructor runs this once, before any member of the type is first used.
        Batteries_V2.Init();
    }

    /// <summary>
    /// Version 2 additions. payload_sha256 gets DEFAULT '' so existing snapshot rows satisfy NOT
    /// NULL until the migration fills in their real hashes.
    /// </summary>
    private const string SchemaV2 = """
        ALTER TABLE snapshots ADD COLUMN payload_sha256 TEXT NOT NULL DEFAULT '';
        CREATE TABLE schema_migrations(version INTEGER PRIMARY KEY,applied_at_ticks INTEGER NOT NULL,product_version TEXT NOT NULL);
        CREATE TABLE thread_observations(id INTEGER PRIMARY KEY,account_key TEXT NOT NULL,thread_id TEXT NOT NULL,observed_at_ticks INTEGER NOT NULL,total_tokens INTEGER,observed_delta INTEGER CHECK(observed_delta>=0),attribution_eligible INTEGER NOT NULL CHECK(attribution_eligible IN (0,1)),origin TEXT NOT NULL,UNIQUE(account_key,thread_id,observed_at_ticks));
        CREATE INDEX ix_thread_observations_account_time ON thread_observations(account_key,observed_at_ticks);
        CREATE INDEX ix_thread_observations_thread_time ON thread_observations(account_key,thread_id,observed_at_ticks);
        """;

    /// <summary>Adds additive schema 3 tables without reinterpreting existing snapshots/deltas.</summary>
    private const string SchemaV3 = """
        CREATE TABLE IF NOT EXISTS plan_periods(
            id TEXT PRIMARY KEY,account_key TEXT NOT NULL,start_at_ticks INTEGER NOT NULL CHECK(typeof(start_at_ticks)='integer'),
            end_at_ticks INTEGER CHECK(end_at_ticks IS NULL OR typeof(end_at_ticks)='integer'),
            confirmation_at_ticks INTEGER NOT NULL CHECK(typeof(confirmation_at_ticks)='integer'),
            closed_at_ticks INTEGER CHECK(closed_at_ticks IS NULL OR typeof(closed_at_ticks)='integer'),
            is_active INTEGER NOT NULL CHECK(is_active IN (0,1)),
            plan_multiplier_text TEXT CHECK(plan_multiplier_text IS NULL OR typeof(plan_multiplier_text)='text'),
            subscription_price_text TEXT CHECK(subscription_price_text IS NULL OR typeof(subscription_price_text)='text'),
            payload TEXT NOT NULL CHECK(json_valid(payload)),CHECK(end_at_ticks IS NULL OR end_at_ticks>start_at_ticks),
            CHECK(closed_at_ticks IS NULL OR closed_at_ticks>=start_at_ticks));
        CREATE UNIQUE INDEX IF NOT EXISTS ux_plan_periods_one_active ON plan_periods(account_key) WHERE is_active=1;
        CREATE INDEX IF NOT EXISTS ix_plan_periods_account_time ON plan_periods(account_key,start_at_ticks);

        CREATE TABLE IF NOT EXISTS pricing_profiles(
            id TEXT PRIMARY KEY,model TEXT NOT NULL,service_tier TEXT NOT NULL,context_class TEXT NOT NULL,
            effective_at_ticks INTEGER NOT NULL CHECK(typeof(effective_at_ticks)='integer'),
            expires_at_ticks INTEGER CHECK(expires_at_ticks IS NULL OR typeof(expires_at_ticks)='integer'),
            input_rate_text TEXT NOT NULL CHECK(typeof(input_rate_text)='text'),cached_input_rate_text TEXT NOT NULL CHECK(typeof(cached_input_rate_text)='text'),
            cache_write_rate_text TEXT NOT NULL CHECK(typeof(cache_write_rate_text)='text'),output_rate_text TEXT NOT NULL CHECK(typeof(output_rate_text)='text'),
            long_input_rate_text TEXT NOT NULL CHECK(typeof(long_input_rate_text)='text'),long_cached_input_rate_text TEXT NOT NULL CHECK(typeof(long_cached_input_rate_text)='text'),
            long_cache_write_rate_text TEXT NOT NULL CHECK(typeof(long_cache_write_rate_text)='text'),long_output_rate_text TEXT NOT NULL CHECK(typeof(long_output_rate_text)='text'),
            tool_rates_json TEXT NOT NULL CHECK(json_valid(tool_rates_json)),payload TEXT NOT NULL CHECK(json_valid(payload)),
            CHECK(expires_at_ticks IS NULL OR expires_at_ticks>effective_at_ticks));
        CREATE INDEX IF NOT EXISTS ix_pricing_model_effective ON pricing_profiles(model,service_tier,context_class,effective_at_ticks);

        CREATE TABLE IF NOT EXISTS limit_rules(
            id TEXT PRIMARY KEY,account_key TEXT NOT NULL,enabled INTEGER NOT NULL CHECK(enabled IN (0,1)),metric INTEGER NOT NULL,
            threshold_text TEXT NOT NULL CHECK(typeof(threshold_text)='text'),preflight_reserve_text TEXT NOT NULL CHECK(typeof(preflight_reserve_text)='text'),
            maximum_output_allowance_text TEXT CHECK(maximum_output_allowance_text IS NULL OR typeof(maximum_output_allowance_text)='text'),
            minimum_remaining_budget_text TEXT NOT NULL CHECK(typeof(minimum_remaining_budget_text)='text'),
            maximum_possible_overshoot_text TEXT CHECK(maximum_possible_overshoot_text IS NULL OR typeof(maximum_possible_overshoot_text)='text'),
            priority INTEGER NOT NULL,group_id TEXT NOT NULL,group_mode INTEGER NOT NULL,payload TEXT NOT NULL CHECK(json_valid(payload)));
        CREATE INDEX IF NOT EXISTS ix_limit_rules_account_priority ON limit_rules(account_key,enabled,priority);

        CREATE TABLE IF NOT EXISTS managed_jobs(
            id TEXT PRIMARY KEY,account_key TEXT NOT NULL,status INTEGER NOT NULL CHECK(status BETWEEN 0 AND 6),
            registered_at_ticks INTEGER NOT NULL CHECK(typeof(registered_at_ticks)='integer'),
            started_at_ticks INTEGER CHECK(started_at_ticks IS NULL OR typeof(started_at_ticks)='integer'),
            finished_at_ticks INTEGER CHECK(finished_at_ticks IS NULL OR typeof(finished_at_ticks)='integer'),
            thread_id TEXT,turn_id TEXT,reserved_amount_text TEXT NOT NULL CHECK(typeof(reserved_amount_text)='text'),reserved_metric INTEGER,
            payload TEXT NOT NULL CHECK(json_valid(payload)),CHECK(started_at_ticks IS NULL OR started_at_ticks>=registered_at_ticks),
            CHECK(finished_at_ticks IS NULL OR finished_at_ticks>=COALESCE(started_at_ticks,registered_at_ticks)));
        CREATE INDEX IF NOT EXISTS ix_managed_jobs_account_status ON managed_jobs(account_key,status,registered_at_ticks);
        CREATE UNIQUE INDEX IF NOT EXISTS ux_managed_jobs_owned_turn ON managed_jobs(thread_id,turn_id) WHERE thread_id IS NOT NULL AND turn_id IS NOT NULL;

        CREATE TABLE IF NOT EXISTS token_events(
            event_id TEXT PRIMARY KEY,account_key TEXT NOT NULL,managed_job_id TEXT REFERENCES managed_jobs(id),thread_id TEXT,turn_id TEXT,
            timestamp_ticks INTEGER NOT NULL CHECK(typeof(timestamp_ticks)='integer'),input_tokens INTEGER CHECK(input_tokens IS NULL OR input_tokens>=0),
            cached_input_tokens INTEGER CHECK(cached_input_tokens IS NULL OR cached_input_tokens>=0),cache_write_tokens INTEGER CHECK(cache_write_tokens IS NULL OR cache_write_tokens>=0),
            output_tokens INTEGER CHECK(output_tokens IS NULL OR output_tokens>=0),reasoning_tokens INTEGER CHECK(reasoning_tokens IS NULL OR reasoning_tokens>=0),
            total_tokens INTEGER CHECK(total_tokens IS NULL OR total_tokens>=0),managed INTEGER NOT NULL CHECK(managed IN (0,1)),exact INTEGER NOT NULL CHECK(exact IN (0,1)),
            payload TEXT NOT NULL CHECK(json_valid(payload)),CHECK(cached_input_tokens IS NULL OR input_tokens IS NULL OR cached_input_tokens<=input_tokens),
            CHECK(reasoning_tokens IS NULL OR output_tokens IS NULL OR reasoning_tokens<=output_tokens),
            CHECK(total_tokens IS NULL OR input_tokens IS NULL OR output_tokens IS NULL OR total_tokens>=input_tokens+output_tokens),
            CHECK(exact=0 OR (managed=1 AND managed_job_id IS NOT NULL)));
        CREATE INDEX IF NOT EXISTS ix_token_events_account_time ON token_events(account_key,timestamp_ticks);
        CREATE INDEX IF NOT EXISTS ix_token_events_job_time ON token_events(managed_job_id,timestamp_ticks);

        CREATE TABLE IF NOT EXISTS cost_events(
            id TEXT PRIMARY KEY,account_key TEXT NOT NULL,token_event_id TEXT REFERENCES token_events(event_id),pricing_profile_id TEXT REFERENCES pricing_profiles(id),
            timestamp_ticks INTEGER NOT NULL CHECK(typeof(timestamp_ticks)='integer'),metric INTEGER NOT NULL,
            amount_text TEXT CHECK(amount_text IS NULL OR typeof(amount_text)='text'),currency TEXT NOT NULL,
            input_cost_text TEXT CHECK(input_cost_text IS NULL OR typeof(input_cost_text)='text'),
            cached_input_cost_text TEXT CHECK(cached_input_cost_text IS NULL OR typeof(cached_input_cost_text)='text'),
            cache_write_cost_text TEXT CHECK(cache_write_cost_text IS NULL OR typeof(cache_write_cost_text)='text'),
            output_cost_text TEXT CHECK(output_cost_text IS NULL OR typeof(output_cost_text)='text'),
            tool_cost_text TEXT CHECK(tool_cost_text IS NULL OR typeof(tool_cost_text)='text'),
            api_equivalent_cost_text TEXT CHECK(api_equivalent_cost_text IS NULL OR typeof(api_equivalent_cost_text)='text'),
            payload TEXT NOT NULL CHECK(json_valid(payload)));
        CREATE INDEX IF NOT EXISTS ix_cost_events_account_time ON cost_events(account_key,timestamp_ticks);

        CREATE TABLE IF NOT EXISTS limit_events(
            id TEXT PRIMARY KEY,account_key TEXT NOT NULL,rule_id TEXT NOT NULL REFERENCES limit_rules(id),managed_job_id TEXT REFERENCES managed_jobs(id),
            timestamp_ticks INTEGER NOT NULL CHECK(typeof(timestamp_ticks)='integer'),decision INTEGER NOT NULL,action INTEGER NOT NULL,metric INTEGER NOT NULL,
            metric_value_text TEXT CHECK(metric_value_text IS NULL OR typeof(metric_value_text)='text'),
            threshold_text TEXT CHECK(threshold_text IS NULL OR typeof(threshold_text)='text'),payload TEXT NOT NULL CHECK(json_valid(payload)));
        CREATE INDEX IF NOT EXISTS ix_limit_events_account_time ON limit_events(account_key,timestamp_ticks);

        CREATE TABLE IF NOT EXISTS policy_latches(
            id TEXT PRIMARY KEY,account_key TEXT NOT NULL,rule_id TEXT NOT NULL REFERENCES limit_rules(id),interval_key TEXT NOT NULL,
            reached_at_ticks INTEGER NOT NULL CHECK(typeof(reached_at_ticks)='integer'),
            release_at_ticks INTEGER CHECK(release_at_ticks IS NULL OR typeof(release_at_ticks)='integer'),metric INTEGER NOT NULL,
            metric_value_text TEXT NOT NULL CHECK(typeof(metric_value_text)='text'),threshold_text TEXT NOT NULL CHECK(typeof(threshold_text)='text'),
            active INTEGER NOT NULL CHECK(active IN (0,1)),payload TEXT NOT NULL CHECK(json_valid(payload)),
            UNIQUE(account_key,rule_id,interval_key),CHECK(release_at_ticks IS NULL OR release_at_ticks>reached_at_ticks));
        CREATE UNIQUE INDEX IF NOT EXISTS ux_policy_latches_active ON policy_latches(account_key,rule_id) WHERE active=1;
        CREATE INDEX IF NOT EXISTS ix_policy_latches_account_release ON policy_latches(account_key,active,release_at_ticks);

        CREATE TABLE IF NOT EXISTS usage_overrides(
            id TEXT PRIMARY KEY,account_key TEXT NOT NULL,rule_id TEXT NOT NULL REFERENCES limit_rules(id),
            start_at_ticks INTEGER NOT NULL CHECK(typeof(start_at_ticks)='integer'),
            expires_at_ticks INTEGER CHECK(expires_at_ticks IS NULL OR typeof(expires_at_ticks)='integer'),
            remaining_tasks INTEGER CHECK(remaining_tasks IS NULL OR remaining_tasks>=0),active INTEGER NOT NULL CHECK(active IN (0,1)),
            payload TEXT NOT NULL CHECK(json_valid(payload)),CHECK(expires_at_ticks IS NULL OR expires_at_ticks>start_at_ticks));
        CREATE INDEX IF NOT EXISTS ix_usage_overrides_account_rule ON usage_overrides(account_key,rule_id,active,start_at_ticks);

        CREATE TABLE IF NOT EXISTS data_gaps(
            id TEXT PRIMARY KEY,account_key TEXT NOT NULL,metric INTEGER,start_at_ticks INTEGER NOT NULL CHECK(typeof(start_at_ticks)='integer'),
            end_at_ticks INTEGER NOT NULL CHECK(typeof(end_at_ticks)='integer'),
            resolved_at_ticks INTEGER CHECK(resolved_at_ticks IS NULL OR typeof(resolved_at_ticks)='integer'),
            payload TEXT NOT NULL CHECK(json_valid(payload)),CHECK(end_at_ticks>=start_at_ticks),
            CHECK(resolved_at_ticks IS NULL OR resolved_at_ticks>=end_at_ticks));
        CREATE INDEX IF NOT EXISTS ix_data_gaps_account_time ON data_gaps(account_key,start_at_ticks,end_at_ticks);

        CREATE TABLE IF NOT EXISTS source_coverage(
            id TEXT PRIMARY KEY,account_key TEXT NOT NULL,execution_source TEXT NOT NULL,coverage INTEGER NOT NULL,
            observed_at_ticks INTEGER NOT NULL CHECK(typeof(observed_at_ticks)='integer'),
            valid_through_ticks INTEGER CHECK(valid_through_ticks IS NULL OR typeof(valid_through_ticks)='integer'),
            payload TEXT NOT NULL CHECK(json_valid(payload)),CHECK(valid_through_ticks IS NULL OR valid_through_ticks>observed_at_ticks));
        CREATE INDEX IF NOT EXISTS ix_source_coverage_account_time ON source_coverage(account_key,execution_source,observed_at_ticks);
        """;

    /// <summary>
    /// Only resolves paths and picks the lock. Nothing touches the disk until Initialize.
    /// </summary>
    public UsageStore(string dataDirectory, bool readOnly = false)
    {
        // Null, empty or whitespace-only input throws before any path handling.
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDirectory);
        _readOnly = readOnly;
        _dataDirectory = Path.GetFullPath(dataDirectory);
        // The check runs on the resolved full path. Any path beginning with two backslashes is
        // refused, for example \\host\share\data, including a relative input that resolves to one.
        if (_dataDirectory.StartsWith(@"\\", StringComparison.Ordinal)) throw new ArgumentException("Runtime history must use a local directory, not a network share.", nameof(dataDirectory));
        DatabasePath = Path.Combine(_dataDirectory, "usage.db");
        // GetOrAdd hands back the existing lock when another instance has already registered the
        // same path, so both instances serialize on one object.
        _gate = Gates.GetOrAdd(DatabasePath, _ => new object());
    }

    /// <summary>
    /// The whole body runs under the per-path lock. On a writable store the order is: lease, probe,
    /// backup, one migration transaction, then validation on a fresh connection.
    /// </summary>
    public void Initialize()
    {
        lock (_gate)
        {
            // A repeat call does not rebuild a database that was deleted after a successful
            // Initialize. It throws IOException instead.
            if (_initialized)
            {
                if (!File.Exists(DatabasePath)) throw new IOException("The local history database is missing; initialization was not repeated silently.");
                return;
            }
            // Read-only stores accept only the current version. For example, a file at version 2
            // throws InvalidDataException here rather than being upgraded.
            if (_readOnly)
            {
                using var connection = OpenConnection(readOnly: true);
                var version = Convert.ToInt32(Scalar(connection, null, "PRAGMA user_version;"), CultureInfo.InvariantCulture);
                var application = Convert.ToInt32(Scalar(connection, null, "PRAGMA application_id;"), CultureInfo.InvariantCulture);
                if (version != CurrentSchemaVersion) throw new InvalidDataException("Read-only cache requires the current schema; no migration was attempted.");
                ValidateOwnership(connection, version, application);
                ValidateIntegrity(connection);
                ValidateSchema(connection);
                _initialized = true;
                return;
            }
            // Runs before any change on disk, including creating the directory.
            BeforeWrite?.Invoke();
            Directory.CreateDirectory(_dataDirectory);
            // Disposed when the lock block ends, so the lease covers the probe, the backup, the
            // migration and any restore.
            using var writerLease = AcquireLease();
            // A missing file or a zero-byte file counts as new. No backup is taken for it, and a
            // failure then rethrows the original exception.
            bool existed = File.Exists(DatabasePath) && new FileInfo(DatabasePath).Length > 0;
            int probeVersion;
            using (var probe = OpenConnection(true))
            {
                // A brand-new file reports user_version 0, which later selects all three migration
                // steps.
                probeVersion = Convert.ToInt32(Scalar(probe, null, "PRAGMA user_version;"), CultureInfo.InvariantCulture);
                int application = Convert.ToInt32(Scalar(probe, null, "PRAGMA application_id;"), CultureInfo.InvariantCulture);
                // A newer version is rejected before ownership, integrity or WAL are touched, so
                // the file stays unchanged.
                if (probeVersion > CurrentSchemaVersion) throw new InvalidDataException("This local database requires a newer product version; it has not been changed.");
                ValidateOwnership(probe, probeVersion, application);
                ValidateIntegrity(probe);
                // Already current: WAL is enabled and the schema checked on the probe connection,
                // then Initialize returns with no backup and no transaction.
                if (probeVersion == CurrentSchemaVersion)
                {
                    EnableWal(probe);
                    ValidateSchema(probe);
                    _initialized = true;
                    return;
                }
                // For an older schema, this runs on the probe before the probe closes and before
                // CreateMigrationBackup copies the file.
                Checkpoint(probe);
            }
            string? backup = null;
            // The backup is named after the probed version, and the same version is passed to
            // TryRestoreBackup on failure.
            if (existed)
            {
                backup = CreateMigrationBackup(probeVersion);
                LastMigrationBackupPath = backup;
            }
            try
            {
                using (var connection = OpenConnection(true))
                {
                    EnableWal(connection);
                    using var transaction = connection.BeginTransaction();
                    // Fixed at the probed value, and each step runs when the version is below its
                    // number. A file at version 1 runs steps 2 and 3. A new file runs steps 1, 2
                    // and 3.
                    int version = probeVersion;
                    // Step 1 creates the base tables and sets the version to 1. It adds no
                    // schema_migrations row, because that table only appears in step 2.
                    if (version < 1) { Execute(connection, transaction, SchemaV1); Execute(connection, transaction, "PRAGMA user_version = 1;"); MigrationTestHook?.Invoke(1, connection, transaction); }
                    // Step 2 reads every snapshot id and payload into memory and disposes the
                    // reader before issuing any UPDATE, so the table is not modified while it is
                    // being read. Each row gets PayloadHash of its payload, which is what
                    // LoadLatestSnapshot later compares. The step then sets the version and
                    // application_id and records version 2 in schema_migrations.
                    if (version < 2) { Execute(connection, transaction, SchemaV2); var rows=new List<(long Id,string Payload)>(); using(var read=Command(connection,transaction,"SELECT id,payload FROM snapshots;")){using var reader=read.ExecuteReader(); while(reader.Read()) rows.Add((reader.GetInt64(0),reader.GetString(1)));} foreach(var row in rows) Execute(connection,transaction,"UPDATE snapshots SET payload_sha256=$hash WHERE id=$id;",("$hash",PayloadHash(row.Payload)),("$id",row.Id)); Execute(connection,transaction,"PRAGMA user_version = 2;"); Execute(connection,transaction,"PRAGMA application_id = "+ApplicationId.ToString(CultureInfo.InvariantCulture)+";"); Execute(connection,transaction,"INSERT INTO schema_migrations(version,applied_at_ticks,product_version) VALUES(2,$at,$version);",("$at",Clock().UtcTicks),("$version",ProductInfo.Version)); MigrationTestHook?.Invoke(2, connection, transaction); }
                    // Step 3 must run SchemaV3 before RecordV2DataGaps, because the data_gaps
                    // table is created by SchemaV3. Starting from 0, schema_migrations ends with
                    // rows for versions 2 and 3.
                    if (version < 3) { Execute(connection, transaction, SchemaV3); RecordV2DataGaps(connection, transaction); Execute(connection, transaction, "PRAGMA user_version = 3;"); Execute(connection, transaction, "INSERT INTO schema_migrations(version,applied_at_ticks,product_version) VALUES(3,$at,$version);",("$at",Clock().UtcTicks),("$version",ProductInfo.Version)); MigrationTestHook?.Invoke(3, connection, transaction); }
                    // Validation runs before Commit, so a schema or integrity failure is rolled
                    // back together with the migration.
                    ValidateSchema(connection, transaction); ValidateIntegrity(connection, transaction);
                    transaction.Commit(); Checkpoint(connection);
                }
                // Checks the committed file again on a fresh connection, outside the transaction.
                // A failure here still reaches the restore path.
                using (var final = OpenConnection(false)) { ValidateSchema(final); ValidateIntegrity(final); }
                // Set only after the final validation passes, so a failed attempt is retried by
                // the next Initialize call.
                _initialized = true;
            }
            catch
            {
                // When a backup exists, the restore result is recorded and the failure is reported
                // as UsageStoreMigrationException carrying the backup path and the restore flag.
                if (backup is not null)
                {
                    bool restored = TryRestoreBackup(backup, probeVersion);
                    LastMigrationRestored = restored;
                    throw new UsageStoreMigrationException(backup, restored);
                }
                // A file that was new has no backup. The bare throw keeps the original exception
                // and stack trace.
                throw;
            }
        }
    }

    /// <summary>
    /// Read returns the lambda's result. The payload column is NOT NULL, so a null after the
    /// as-cast means no settings row yet, and defaults are returned.
    /// </summary>
    public MonitorSettings LoadSettings() => Read(connection =>
    {
        var raw = Scalar(connection, null, "SELECT payload FROM settings WHERE id=1;") as string;
        return raw is null ? new MonitorSettings() : Deserialize<MonitorSettings>(raw);
    });

    /// <summary>
    /// Validates the input, stores a trimmed copy as one JSON row, and stamps it with Clock.
    /// </summary>
    public void SaveSettings(MonitorSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Inclusive range: 1 and 1440 are accepted, while 0 or 1441 throw.
        if (settings.RefreshMinutes is < 1 or > 1440) throw new ArgumentOutOfRangeException(nameof(settings), "Refresh interval must be from one minute to one day.");
        // Account keys are optional. Each is validated only when present.
        if (settings.ExpectedAccountKey is not null)
            ValidateAccountKey(settings.ExpectedAccountKey);
        if (settings.SubscriptionRenewalAccountKey is not null)
            ValidateAccountKey(settings.SubscriptionRenewalAccountKey);
        // The with expression builds a new record, so the caller's settings object is not altered.
        // Only the two tier fields pass through Metadata, with limits of 80 and 40.
        var clean = settings with
        {
            UserTier = Metadata(settings.UserTier, 80),
            UserTierPurchaseDate = Metadata(settings.UserTierPurchaseDate, 40)
        };
        // The settings table holds at most the single row id=1, enforced by CHECK(id=1), so every
        // save overwrites it along with its timestamp.
        Write(connection => Execute(connection, null, """
            INSERT INTO settings(id,payload,saved_at_ticks) VALUES(1,$payload,$at)
            ON CONFLICT(id) DO UPDATE SET payload=excluded.payload,saved_at_ticks=excluded.saved_at_ticks;
            """, ("$payload", JsonSerializer.Serialize(clean, ProductInfo.Json)), ("$at", Clock().UtcTicks)));
    }

    /// <summary>
    /// Writes at most one snapshot row per account and collection time, and rebuilds its window
    /// rows only when the stored payload changes.
    /// </summary>
    public void SaveSnapshot(AccountSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ValidateAccountKey(snapshot.Account.AccountKey);
        // The payload is serialized once and hashed from that exact string, so the stored hash
        // always matches the stored text.
        var clean = ProtectSnapshot(snapshot);
        var payload = JsonSerializer.Serialize(clean, ProductInfo.Json);
        var hash = PayloadHash(payload);
        Write(connection =>
        {
            using var transaction = connection.BeginTransaction();
            // The conditional upsert leaves an identical snapshot untouched. Saving the same
            // snapshot twice makes the second call report 0 rows, so its windows are not
            // rewritten.
            var rows = Execute(connection, transaction, "INSERT INTO snapshots(account_key,collected_at_ticks,payload,payload_sha256) VALUES($account,$at,$payload,$hash) ON CONFLICT(account_key,collected_at_ticks) DO UPDATE SET payload=excluded.payload,payload_sha256=excluded.payload_sha256 WHERE snapshots.payload_sha256<>excluded.payload_sha256;",
                ("$account", clean.Account.AccountKey), ("$at", clean.CollectedAt.UtcTicks), ("$payload", payload), ("$hash", hash));
            if (rows > 0)
            {
                // The id is looked up by the unique key, which covers both a fresh insert and an
                // update of an existing row.
                var id = Convert.ToInt64(Scalar(connection, transaction, "SELECT id FROM snapshots WHERE account_key=$account AND collected_at_ticks=$at;", ("$account", clean.Account.AccountKey), ("$at", clean.CollectedAt.UtcTicks)), CultureInfo.InvariantCulture);
                // Clears the previous window rows so a replaced payload leaves no stale
                // observations and does not break the uniqueness rule on snapshot_id, limit_id and
                // window_kind.
                Execute(connection, transaction, "DELETE FROM window_observations WHERE snapshot_id=$id;", ("$id", id));
                // Each bucket contributes one primary and one secondary window, tagged with the
                // two kinds the table's CHECK allows.
                foreach (var bucket in clean.Buckets)
                {
                    SaveWindow(connection, transaction, id, clean, bucket.LimitId, "primary", bucket.Primary);
                    SaveWindow(connection, transaction, id, clean, bucket.LimitId, "secondary", bucket.Secondary);
                }
            }
            // Commits even when nothing changed, which simply ends the empty transaction.
            transaction.Commit();
        });
    }

    /// <summary>
    /// With no key, returns the newest snapshot across all accounts. Returns null when no row
    /// matches.
    /// </summary>
    public AccountSnapshot? LoadLatestSnapshot(string? accountKey = null)
    {
        if (accountKey is not null) ValidateAccountKey(accountKey);
        return Read(connection =>
        {
            // Ties on collection time are broken by the higher id, so exactly one row is chosen.
            using var command = Command(connection, null, accountKey is null
                ? "SELECT payload,payload_sha256 FROM snapshots ORDER BY collected_at_ticks DESC,id DESC LIMIT 1;"
                : "SELECT payload,payload_sha256 FROM snapshots WHERE account_key=$account ORDER BY collected_at_ticks DESC,id DESC LIMIT 1;",
                ("$account", accountKey));
            using var reader = command.ExecuteReader();
            if (!reader.Read()) return null;
            var payload = reader.GetString(0);
            // A hash mismatch throws InvalidDataException instead of returning a substitute. An
            // empty hash left from the column default would also fail here.
            if (!string.Equals(PayloadHash(payload), reader.GetString(1), StringComparison.Ordinal))
                throw new InvalidDataException("Local snapshot integrity validation failed; no replacement value was invented.");
            return Deserialize<AccountSnapshot>(payload);
        });
    }

    /// <summary>
    /// Defaults to at most 20000 rows and passes both arguments straight to LoadWindowHistory.
    /// </summary>
    public IReadOnlyList<WindowObservation> LoadHistory(string accountKey, int maxRows = 20000) => LoadWindowHistory(accountKey, maxRows);
}
