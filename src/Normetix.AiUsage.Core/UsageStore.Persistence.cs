/*
 * Stores per-account usage records in SQLite. Each table row keeps a few indexed columns for
 * filtering plus a JSON payload of the full record. Public methods run through Write or Read: they
 * invoke the BeforeWrite hook, call Initialize, take the in-process _gate lock, take a lock-file
 * lease for read-write stores, and open a fresh non-pooled connection for each operation. The
 * private static helpers take a caller's connection and transaction so several steps can commit
 * together: job reservations, policy latches, overrides and their expiry. Migration support
 * records gaps for schema-v2 history, checkpoints the WAL, and makes, verifies and restores
 * backups.
 */
using Microsoft.Data.Sqlite;
using System.Data;
using System.Globalization;
using System.Text.Json;

namespace Normetix.AiUsage.Core;
public sealed partial class UsageStore
{
    /// <summary>
    /// Returns true only when a gap with this id existed and was rewritten. The resolution time
    /// goes into both the resolved_at_ticks column and the JSON payload, so filtering and loading
    /// stay consistent.
    /// </summary>
    public bool ResolveDataGap(string id, DateTimeOffset resolvedAtUtc)
    {
        // Write runs the lambda synchronously, so the captured flag is already set by the time it
        // is returned.
        ValidateLocalId(id); var changed = false;
        Write(connection => {
            // The transaction keeps another writer from replacing the gap payload between the read and the update.
            using var transaction = connection.BeginTransaction();
            var payload = Scalar(connection, transaction, "SELECT payload FROM data_gaps WHERE id=$id;", ("$id", id)) as string;
            // An unknown id changes nothing and the method returns false.
            if (payload is null) { transaction.Commit(); return; }
            // The with-expression builds a copy. ToUniversalTime stores an offset-free instant in
            // the payload; for example 10:00+02:00 becomes 08:00+00:00 with identical UtcTicks.
            var gap = Deserialize<UsageDataGap>(payload) with { ResolvedAtUtc = resolvedAtUtc.ToUniversalTime() };
            // The null-forgiving operator holds because ResolvedAtUtc was assigned on the previous
            // statement.
            Execute(connection, transaction, "UPDATE data_gaps SET resolved_at_ticks=$at,payload=$payload WHERE id=$id;",
                ("$at", gap.ResolvedAtUtc!.Value.UtcTicks), ("$payload", Serialize(gap)), ("$id", id));
            transaction.Commit(); changed = true;
        });
        return changed;
    }
    /// <summary>
    /// Upserts by id as a single statement without a transaction. A conflicting row has every
    /// column and its payload replaced.
    /// </summary>
    public void SaveSourceCoverage(UsageSourceCoverage coverage)
    {
        ArgumentNullException.ThrowIfNull(coverage);
        // The copy returned by ProtectSourceCoverage, not the caller's object, supplies both the
        // columns and the serialized payload.
        var clean = ProtectSourceCoverage(coverage);
        Write(connection => Execute(connection, null,
            "INSERT INTO source_coverage(id,account_key,execution_source,coverage,observed_at_ticks,valid_through_ticks,payload)\n" +
            "VALUES($id,$account,$source,$coverage,$observed,$through,$payload)\n" +
            "ON CONFLICT(id) DO UPDATE SET account_key=excluded.account_key,execution_source=excluded.execution_source,coverage=excluded.coverage,\n" +
            "    observed_at_ticks=excluded.observed_at_ticks,valid_through_ticks=excluded.valid_through_ticks,payload=excluded.payload;",
            ("$id", clean.Id), ("$account", clean.AccountKey), ("$source", clean.ExecutionSource), ("$coverage", (int)clean.Coverage),
            ("$observed", clean.ObservedAtUtc.UtcTicks), ("$through", Ticks(clean.ValidThroughUtc)), ("$payload", Serialize(clean))));
    }
    // Newest-first coverage history.
    public IReadOnlyList<UsageSourceCoverage> LoadSourceCoverage(string accountKey, int maxRows = 5_000)
    {
        // Both arguments are validated before any connection or lease is taken.
        ValidateAccountKey(accountKey); ValidateLimit(maxRows);
        // Rows come newest-first by observed_at_ticks, capped at maxRows.
        return LoadAccountPayloads<UsageSourceCoverage>("source_coverage", "observed_at_ticks", accountKey, maxRows);
    }
    public void DeleteHistory(string accountKey)
    {
        // All six account-scoped tables are cleared in one transaction, so a failure part-way
        // rolls back every delete. Managed jobs, limit rules, latches and overrides are not
        // touched here.
        ValidateAccountKey(accountKey);
        Write(connection => {
            using var transaction = connection.BeginTransaction();
            Execute(connection, transaction,
                "DELETE FROM snapshots WHERE account_key=$account; DELETE FROM threads WHERE account_key=$account; " +
                "DELETE FROM schedules WHERE account_key=$account; DELETE FROM thread_observations WHERE account_key=$account; " +
                "DELETE FROM source_coverage WHERE account_key=$account; DELETE FROM data_gaps WHERE account_key=$account;", ("$account", accountKey));
            transaction.Commit();
            // The checkpoint runs after the commit, so if it throws IOException because another
            // connection is busy, the deletion has still been committed.
            Checkpoint(connection);
        });
    }
    /// <summary>
    /// Ties on the order column fall back to id DESC, which keeps paging with LIMIT deterministic.
    /// </summary>
    private IReadOnlyList<T> LoadAccountPayloads<T>(string table, string orderColumn, string accountKey, int maxRows)
        // Table and ordering identifiers are internal constants; account and limit values remain bound parameters.
        => Read(connection => { using var command = Command(connection, null,
                $"SELECT payload FROM {table} WHERE account_key=$account ORDER BY {orderColumn} DESC,id DESC LIMIT $limit;",
                ("$account", accountKey), ("$limit", maxRows)); return ReadPayloads<T>(command); });

    /// <summary>
    /// With update false, an existing id is left exactly as stored and the insert is skipped. With
    /// update true, every column and the payload are overwritten.
    /// </summary>
    private static void PersistManagedJob(SqliteConnection connection, SqliteTransaction transaction, ManagedJob job, bool update)
    {
        var conflict = update
            ? "ON CONFLICT(id) DO UPDATE SET account_key=excluded.account_key,status=excluded.status,registered_at_ticks=excluded.registered_at_ticks,started_at_ticks=excluded.started_at_ticks,finished_at_ticks=excluded.finished_at_ticks,thread_id=excluded.thread_id,turn_id=excluded.turn_id,reserved_amount_text=excluded.reserved_amount_text,reserved_metric=excluded.reserved_metric,payload=excluded.payload;"
            : "ON CONFLICT(id) DO NOTHING;";
        Execute(connection, transaction,
            "INSERT INTO managed_jobs(id,account_key,status,registered_at_ticks,started_at_ticks,finished_at_ticks,thread_id,turn_id,reserved_amount_text,reserved_metric,payload)\n" +
            "VALUES($id,$account,$status,$registered,$started,$finished,$thread,$turn,$reserved,$metric,$payload)" + conflict,
            ("$id", job.Id), ("$account", job.AccountKey), ("$status", (int)job.Status), ("$registered", job.RegisteredAtUtc.UtcTicks),
            ("$started", Ticks(job.StartedAtUtc)), ("$finished", Ticks(job.FinishedAtUtc)), ("$thread", job.ThreadId), ("$turn", job.TurnId),
            ("$reserved", DecimalText(job.ReservedAmount)), ("$metric", job.ReservedMetric is null ? null : (int)job.ReservedMetric.Value), ("$payload", Serialize(job)));
    }
    /// <summary>
    /// Sums the amounts held by the account's jobs that are still Registered, Starting or Running
    /// for one metric. A null metric returns 0 without querying.
    /// </summary>
    private static decimal ReadActiveReservation(SqliteConnection connection, SqliteTransaction transaction, string accountKey, UsageMetricKind? metric)
    {
        if (metric is null) return 0;
        // Amounts are stored as text and parsed back to decimal because SQLite has no decimal
        // type. For example, two running jobs reserving 1.5 and 2.25 give 3.75 exactly. Jobs with
        // a NULL reserved_metric never match the equality test.
        using var command = Command(connection, transaction,
            "SELECT reserved_amount_text FROM managed_jobs WHERE account_key=$account AND reserved_metric=$metric\n" +
            "    AND status IN ($registered,$starting,$running);",
            ("$account", accountKey), ("$metric", (int)metric.Value), ("$registered", (int)ManagedJobStatus.Registered),
            ("$starting", (int)ManagedJobStatus.Starting), ("$running", (int)ManagedJobStatus.Running));
        using var reader = command.ExecuteReader(); decimal total = 0;
        while (reader.Read()) total += ParseDecimal(reader.GetString(0));
        return total;
    }
    private static IReadOnlyList<LimitRule> ReadLimitRules(SqliteConnection connection, SqliteTransaction transaction, string accountKey)
    {
        // Ordering by priority and then id gives callers a stable evaluation order when priorities
        // tie.
        using var command = Command(connection, transaction, "SELECT payload FROM limit_rules WHERE account_key=$account ORDER BY priority,id;", ("$account", accountKey));
        return ReadPayloads<LimitRule>(command);
    }
    private static bool InsertPolicyLatch(SqliteConnection connection, SqliteTransaction transaction, PolicyLatch latch)
    {
        // If this account and rule already have an active latch, nothing is written and the result
        // is false.
        if (Scalar(connection, transaction, "SELECT 1 FROM policy_latches WHERE account_key=$account AND rule_id=$rule AND active=1 LIMIT 1;",
            ("$account", latch.AccountKey), ("$rule", latch.RuleId)) is not null) return false;
        // The id depends on the release time when there is one, otherwise on the reached time.
        // Re-raising the same rule for the same window therefore maps to the same row, while a
        // different window gets a new row.
        var timeline = latch.ReleaseAtUtc is { } releaseAt ? "release:" + releaseAt.UtcTicks.ToString(CultureInfo.InvariantCulture) : "open:" + latch.ReachedAtUtc.UtcTicks.ToString(CultureInfo.InvariantCulture);
        var id = StableId("latch", latch.AccountKey, latch.RuleId, timeline);
        // On an id conflict, the row is replaced only when the stored latch is inactive. Execute's
        // affected-row count is then zero for an active row, so the method returns false. It
        // returns true for a fresh insert or a revived inactive row.
        return Execute(connection, transaction,
            "INSERT INTO policy_latches(id,account_key,rule_id,interval_key,reached_at_ticks,release_at_ticks,metric,metric_value_text,threshold_text,active,payload)\n" +
            "VALUES($id,$account,$rule,$interval,$reached,$release,$metric,$value,$threshold,$active,$payload)\n" +
            "ON CONFLICT(id) DO UPDATE SET account_key=excluded.account_key,rule_id=excluded.rule_id,\n" +
            "    interval_key=excluded.interval_key,reached_at_ticks=excluded.reached_at_ticks,\n" +
            "    release_at_ticks=excluded.release_at_ticks,metric=excluded.metric,\n" +
            "    metric_value_text=excluded.metric_value_text,threshold_text=excluded.threshold_text,\n" +
            "    active=excluded.active,payload=excluded.payload WHERE policy_latches.active=0;",
            ("$id", id), ("$account", latch.AccountKey), ("$rule", latch.RuleId), ("$interval", timeline), ("$reached", latch.ReachedAtUtc.UtcTicks),
            ("$release", Ticks(latch.ReleaseAtUtc)), ("$metric", (int)latch.Metric), ("$value", DecimalText(latch.MetricValue)),
            ("$threshold", DecimalText(latch.Threshold)), ("$active", latch.Active ? 1 : 0), ("$payload", Serialize(latch))) > 0;
    }
    private static IReadOnlyList<PolicyLatch> ReadActiveLatches(SqliteConnection connection, SqliteTransaction transaction, string accountKey, DateTimeOffset atUtc)
    {
        // A latch stays in effect while its release time is strictly after atUtc. A release
        // exactly at atUtc counts as released, matching the <= test in ReleaseExpiredPolicyState.
        using var command = Command(connection, transaction,
            "SELECT payload FROM policy_latches WHERE account_key=$account AND active=1\n    AND (release_at_ticks IS NULL OR release_at_ticks>$at) ORDER BY reached_at_ticks,id;",
            ("$account", accountKey), ("$at", atUtc.UtcTicks));
        return ReadPayloads<PolicyLatch>(command);
    }
    private static void PersistUsageOverride(SqliteConnection connection, SqliteTransaction transaction, UsageOverride usageOverride, bool update)
    {
        // A null task budget means unlimited and is active. A budget of 0 or below is stored
        // inactive from the start.
        var active = usageOverride.RemainingManagedTasks is null or > 0;
        var conflict = update
            ? "ON CONFLICT(id) DO UPDATE SET account_key=excluded.account_key,rule_id=excluded.rule_id,start_at_ticks=excluded.start_at_ticks,expires_at_ticks=excluded.expires_at_ticks,remaining_tasks=excluded.remaining_tasks,active=excluded.active,payload=excluded.payload;"
            : "ON CONFLICT(id) DO NOTHING;";
        Execute(connection, transaction,
            "INSERT INTO usage_overrides(id,account_key,rule_id,start_at_ticks,expires_at_ticks,remaining_tasks,active,payload)\n" +
            "VALUES($id,$account,$rule,$start,$expires,$remaining,$active,$payload)" + conflict,
            ("$id", usageOverride.Id), ("$account", usageOverride.AccountKey), ("$rule", usageOverride.RuleId), ("$start", usageOverride.StartUtc.UtcTicks),
            ("$expires", Ticks(usageOverride.ExpiresAtUtc)), ("$remaining", usageOverride.RemainingManagedTasks), ("$active", active ? 1 : 0), ("$payload", Serialize(usageOverride)));
    }
    private static IReadOnlyList<UsageOverride> ReadActiveOverrides(SqliteConnection connection, SqliteTransaction transaction, string accountKey, DateTimeOffset atUtc)
    {
        // An override applies when start <= at < expires and a task budget remains. Exactly at
        // expiry it no longer applies.
        using var command = Command(connection, transaction,
            "SELECT payload,remaining_tasks FROM usage_overrides WHERE account_key=$account AND active=1 AND start_at_ticks<=$at\n    AND (expires_at_ticks IS NULL OR expires_at_ticks>$at) AND (remaining_tasks IS NULL OR remaining_tasks>0)\nORDER BY start_at_ticks,id;",
            ("$account", accountKey), ("$at", atUtc.UtcTicks));
        using var reader = command.ExecuteReader(); var values = new List<UsageOverride>();
        while (reader.Read())
            values.Add(Deserialize<UsageOverride>(reader.GetString(0)) with { RemainingManagedTasks = reader.IsDBNull(1) ? null : reader.GetInt32(1) });
        return values;
    }
    private static void ConsumeOverride(SqliteConnection connection, SqliteTransaction transaction, UsageOverride usageOverride)
    {
        // Unlimited overrides, with a null budget, are never decremented.
        if (usageOverride.RemainingManagedTasks is not { } previous) return;
        // Clamped at zero. For example, a previous value of 1 gives 0 and marks the row inactive,
        // so it drops out of ReadActiveOverrides.
        var remaining = Math.Max(0, previous - 1);
        var updated = usageOverride with { RemainingManagedTasks = remaining };
        // The remaining_tasks=$previous condition makes the decrement conditional. If the stored
        // count no longer equals the value that was read, no row matches and nothing is changed.
        Execute(connection, transaction, "UPDATE usage_overrides SET remaining_tasks=$remaining,active=$active,payload=$payload WHERE id=$id AND remaining_tasks=$previous;",
            ("$remaining", remaining), ("$active", remaining > 0 ? 1 : 0), ("$payload", Serialize(updated)), ("$id", usageOverride.Id), ("$previous", previous));
    }
    // Release is monotonic on the supplied UTC source: a future-dated latch remains closed, and an earlier
    // system clock never resurrects an already expired override.
    private static PolicyStateReleaseResult ReleaseExpiredPolicyState(SqliteConnection connection, SqliteTransaction transaction, string accountKey, DateTimeOffset atUtc)
    {
        // All ids and payloads are read, and the reader is disposed, before any UPDATE runs on the
        // same connection.
        var releasedLatches = new List<(string Id, PolicyLatch Latch)>();
        using (var command = Command(connection, transaction,
            "SELECT id,payload FROM policy_latches WHERE account_key=$account AND active=1\n    AND release_at_ticks IS NOT NULL AND release_at_ticks<=$at ORDER BY release_at_ticks,id;",
            ("$account", accountKey), ("$at", atUtc.UtcTicks)))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) releasedLatches.Add((reader.GetString(0), Deserialize<PolicyLatch>(reader.GetString(1))));
        var releasedCount = 0;
        foreach (var item in releasedLatches)
        {
            var updated = item.Latch with { Active = false };
            // The active=1 guard means only rows actually switched off are counted.
            releasedCount += Execute(connection, transaction, "UPDATE policy_latches SET active=0,payload=$payload WHERE id=$id AND active=1;",
                ("$payload", Serialize(updated)), ("$id", item.Id));
        }
        // Expired overrides are switched off through the active column alone; their payloads are
        // left unchanged.
        var expiredCount = Execute(connection, transaction,
            "UPDATE usage_overrides SET active=0 WHERE account_key=$account AND active=1 AND expires_at_ticks IS NOT NULL AND expires_at_ticks<=$at;",
            ("$account", accountKey), ("$at", atUtc.UtcTicks));
        return new PolicyStateReleaseResult { ReleasedLatches = releasedCount, ExpiredOverrides = expiredCount };
    }

    /// <summary>
    /// A full upsert: a gap with an existing id has every column and its payload replaced.
    /// </summary>
    private static void PersistDataGap(SqliteConnection connection, SqliteTransaction transaction, UsageDataGap gap)
        => Execute(connection, transaction,
            "INSERT INTO data_gaps(id,account_key,metric,start_at_ticks,end_at_ticks,resolved_at_ticks,payload)\n" +
            "VALUES($id,$account,$metric,$start,$end,$resolved,$payload)\n" +
            "ON CONFLICT(id) DO UPDATE SET account_key=excluded.account_key,metric=excluded.metric,start_at_ticks=excluded.start_at_ticks,\n    end_at_ticks=excluded.end_at_ticks,resolved_at_ticks=excluded.resolved_at_ticks,payload=excluded.payload;",
            ("$id", gap.Id), ("$account", gap.AccountKey), ("$metric", gap.Metric is null ? null : (int)gap.Metric.Value),
            ("$start", gap.StartUtc.UtcTicks), ("$end", gap.EndUtc.UtcTicks), ("$resolved", Ticks(gap.ResolvedAtUtc)), ("$payload", Serialize(gap)));
    /// <summary>
    /// For each account, the span from its earliest to its latest snapshot or thread observation is
    /// found. Two gaps, for TotalTokens and ApiEquivalentUsd, are written covering that span. Gaps
    /// are written within the caller's transaction.
    /// </summary>
    private void RecordV2DataGaps(SqliteConnection connection, SqliteTransaction transaction)
    {
        // Preserve only the observation interval that exists in schema v2. Replaying legacy aggregates as usage
        // events would invent token categories, model/tier attribution, prices and cost readiness.
        var accounts = new List<(string Account, long First, long Last)>();
        using (var command = Command(connection, transaction,
            "SELECT account_key,MIN(observed_at_ticks),MAX(observed_at_ticks) FROM (\n" +
            "    SELECT account_key,collected_at_ticks AS observed_at_ticks FROM snapshots\n" +
            "    UNION ALL SELECT account_key,observed_at_ticks FROM thread_observations)\nGROUP BY account_key;"))
        using (var reader = command.ExecuteReader())
            while (reader.Read()) accounts.Add((reader.GetString(0), reader.GetInt64(1), reader.GetInt64(2)));
        foreach (var account in accounts)
        {
            // An invalid stored account key throws here, and the exception propagates to the
            // caller while the caller's transaction is still open.
            ValidateAccountKey(account.Account);
            var start = FromTicks(account.First); var end = FromTicks(account.Last);
            foreach (var metric in new[] { UsageMetricKind.TotalTokens, UsageMetricKind.ApiEquivalentUsd })
                // Migration identity is stable per account and metric.
                PersistDataGap(connection, transaction, ProtectDataGap(new UsageDataGap
                {
                    Id = StableId("migration-v3-gap", account.Account, metric.ToString()), AccountKey = account.Account, Metric = metric,
                    StartUtc = start, EndUtc = end, Source = "schema-v2 aggregate history",
                    Reason = "Legacy snapshots and root-thread counters do not contain exact per-turn token categories, effective model/tier attribution, or versioned price evidence. No exact token or cost event was backfilled.",
                    Origin = DataOrigin.Incomplete("schema-v2 migration", Clock(), "The legacy rows remain available only through their original projections.")
                }));
        }
    }
    /// <summary>
    /// Read-only stores skip both the BeforeWrite hook and the lease and open a read-only
    /// connection. _gate serializes threads in this process; the lease serializes processes.
    /// </summary>
    private T Read<T>(Func<SqliteConnection, T> operation)
    {
        // For a Write, the hook runs twice: once here, before Initialize, and again inside the
        // lock with the lease held.
        if (!_readOnly) BeforeWrite?.Invoke();
        Initialize();
        lock (_gate)
        {
            // Serialize access across product instances.
            using var lease = _readOnly ? null : AcquireLease();
            // Using declarations dispose in reverse order, so the connection closes before the
            // lease file is released.
            using var connection = OpenConnection(readOnly: _readOnly);
            return operation(connection);
        }
    }
    /// <summary>Runs before a read-write store is accessed and before each write operation.</summary>
    public Action? BeforeWrite { get; set; }
    private void Write(Action<SqliteConnection> operation)
    {
        // A read-only store rejects writes before the hook, initialization or locking run.
        if (_readOnly) throw new IOException("The cached history is read-only.");
        Read(connection => { BeforeWrite?.Invoke(); operation(connection); return true; });
    }
    /// <summary>
    /// Opening the lock file with FileShare.None fails with IOException while another process holds
    /// it. The open is retried every 50 ms until BusyTimeoutSeconds have passed, after which the
    /// busy message is thrown. Other exception types propagate at once.
    /// </summary>
    private FileStream AcquireLease()
    {
        var deadline = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            try { return new FileStream(Path.Combine(_dataDirectory, "usage.store.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (deadline.Elapsed < TimeSpan.FromSeconds(BusyTimeoutSeconds)) { Thread.Sleep(50); }
            catch (IOException) { throw new IOException("Local history is busy in another process. Close the other product instance and retry."); }
        }
    }
    private SqliteConnection OpenConnection(bool create = false, string? path = null, bool readOnly = false)
    {
        // ReadOnly takes precedence over create. Pooling is off, so Dispose closes the database
        // file; backup and restore depend on that.
        var builder = new SqliteConnectionStringBuilder { DataSource = path ?? DatabasePath, Mode = readOnly ? SqliteOpenMode.ReadOnly : create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
            Pooling = false, Cache = SqliteCacheMode.Private, DefaultTimeout = BusyTimeoutSeconds };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
            Execute(connection, null, "PRAGMA foreign_keys=ON; PRAGMA busy_timeout=" + (BusyTimeoutSeconds * 1_000).ToString(CultureInfo.InvariantCulture) + "; PRAGMA temp_store=MEMORY; PRAGMA secure_delete=ON;");
            // Full synchronous mode is set only on writable connections.
            if (!readOnly) Execute(connection, null, "PRAGMA synchronous=FULL;");
        }
        catch { connection.Dispose(); throw; }
        return connection;
    }

    private static void EnableWal(SqliteConnection connection)
    {
        if (!string.Equals(Scalar(connection, null, "PRAGMA journal_mode=WAL;") as string, "wal", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Write-ahead logging could not be enabled for the local history database.");
    }
    private static void Checkpoint(SqliteConnection connection)
    {
        // The first column of the result row is SQLite's busy flag; zero means the checkpoint
        // completed.
        using var command = Command(connection, null, "PRAGMA wal_checkpoint(TRUNCATE);");
        using var reader = command.ExecuteReader();
        // A busy checkpoint can leave committed pages in the WAL; require the checkpoint to complete.
        if (!reader.Read() || reader.GetInt64(0) != 0)
            throw new IOException("Local database checkpoint is blocked by another connection; no migration was started.");
    }
    /// <summary>
    /// The backup name combines the old schema version, a clock timestamp down to 100-nanosecond
    /// ticks and a random GUID, so repeated migrations never overwrite each other.
    /// </summary>
    private string CreateMigrationBackup(int oldVersion)
    {
        var directory = Path.Combine(_dataDirectory, "migration-backups"); Directory.CreateDirectory(directory);
        var backup = Path.Combine(directory, "usage_v" + oldVersion.ToString(CultureInfo.InvariantCulture) + "_" + Clock().ToString("yyyyMMdd_HHmmss_fffffff", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N") + ".db");
        // Conventional (non-pooled) connections release their native pager handles at Dispose; no GC is needed before unlinking.
        using (var connection = OpenConnection()) { using var destination = OpenConnection(true, backup); connection.BackupDatabase(destination); }
        // The copy is reopened read-only and must pass integrity, user_version and schema checks
        // for oldVersion before its path is returned.
        using (var backupConnection = OpenConnection(path: backup, readOnly: true))
        {
            ValidateIntegrity(backupConnection);
            if (Convert.ToInt32(Scalar(backupConnection, null, "PRAGMA user_version;")!, CultureInfo.InvariantCulture) != oldVersion)
                throw new InvalidDataException("The migration backup schema could not be verified; no migration was started.");
            ValidateSchemaForVersion(backupConnection, null, oldVersion);
        }
        // The empty-file check runs after every connection to the backup has been disposed.
        if (new FileInfo(backup).Length == 0) throw new InvalidDataException("The migration backup is empty; no migration was started.");
        return backup;
    }
    // Restore from the verified old-version backup and validate the replaced database before reporting success.
    private bool TryRestoreBackup(string backup, int oldVersion)
    {
        try
        {
            using (var backupConnection = OpenConnection(path: backup, readOnly: true))
            using (var target = OpenConnection(create: true))
            {
                // The checkpoint forces the copied pages out of the WAL into the main file before
                // the target is validated. If the checkpoint is blocked, it throws and the restore
                // returns false.
                ValidateIntegrity(backupConnection); backupConnection.BackupDatabase(target); Checkpoint(target); ValidateIntegrity(target);
                if (Convert.ToInt32(Scalar(target, null, "PRAGMA user_version;")!, CultureInfo.InvariantCulture) != oldVersion)
                    return false;
                ValidateSchemaForVersion(target, null, oldVersion);
            }
            // A fresh connection re-validates the database file as it now stands on disk,
            // independent of the connection that wrote it.
            using var restored = OpenConnection();
            ValidateIntegrity(restored);
            if (Convert.ToInt32(Scalar(restored, null, "PRAGMA user_version;")!, CultureInfo.InvariantCulture) != oldVersion)
                return false;
            ValidateSchemaForVersion(restored, null, oldVersion);
            return true;
        }
        catch { return false; }
    }
}
