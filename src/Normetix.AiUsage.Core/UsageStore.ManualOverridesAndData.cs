/*
 * Persists rollover policy latches, timed usage overrides and data gaps in SQLite, and performs
 * the atomic registration that ties a guarded job to them. Registration runs in one transaction:
 * it first releases expired policy state for the account, then compares the current active latch,
 * override and concurrent-job counts with the counts the job recorded when it was evaluated, and
 * rolls back on any mismatch. An enforced Immediate job must also fit its reservation under every
 * remaining allowance it was given before matching overrides are consumed and the new latches,
 * overrides and job row are written. Loaders filter by account, cap rows with a limit and take
 * Active from the stored column rather than the payload.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Normetix.AiUsage.Core;

/// <summary>Stores rollover latches, explicit overrides, and explicit usage-data gaps.</summary>
public sealed partial class UsageStore
{
    /// <summary>
    /// Atomically registers an Immediate job and every active latch/explicit override it must display.
    /// If the input changes between the Engine's evaluation and this write, or a concurrent enforcing
    /// Immediate job reserved the same window first, no partial metadata is persisted.
    /// </summary>
    public ManagedJobRegistrationResult TryRegisterManagedJob(
        ManagedJob job,
        IReadOnlyCollection<PolicyLatch>? newLatches = null,
        IReadOnlyCollection<UsageOverride>? newOverrides = null,
        IReadOnlyDictionary<string, decimal>? atomicRemainingAllowances = null)
    {
        ArgumentNullException.ThrowIfNull(job);
        var clean = ProtectManagedJob(job);
        // Only a job in the Registered status can be pre-registered; any other status is rejected
        // before a connection is used.
        if (clean.Status != ManagedJobStatus.Registered)
        {
            throw new ArgumentException(
                "A guarded job must be pre-registered before it starts.",
                nameof(job));
        }

        // Null collections become empty ones so the insert loops below need no null checks.
        newLatches ??= [];
        newOverrides ??= [];
        return Read(connection =>
        {
            using var transaction = connection.BeginTransaction();
            // One timestamp is read here and reused for expiry release, override counting and
            // override consumption, so all three see the same instant.
            var at = Clock().ToUniversalTime();
            // Expired latches and overrides are released first so they are neither counted in the
            // comparison below nor consumed later in this call.
            ReleaseExpiredPolicyState(connection, transaction, clean.AccountKey, at);
            // Each count must equal the snapshot stored on the job; for example a job evaluated
            // with 2 active latches conflicts if a latch was added or released since, and nothing
            // is written.
            if (ActivePolicyLatchCount(connection, transaction, clean.AccountKey) !=
                clean.ActiveLatchesAtRegistration ||
                ActiveUsageOverrideCount(connection, transaction, clean.AccountKey, clean.Interface, at) !=
                    clean.ActiveOverridesAtRegistration ||
                ImmediateJobCountInSameWindow(connection, transaction, clean) !=
                    clean.ConcurrentImmediateJobsAtRegistration)
            {
                transaction.Rollback();
                return ManagedJobRegistrationResult.Conflict;
            }

            // A guarded Immediate job must atomically recheck the same global preflight predicate
            // and reserve it before another concurrent sibling can see the model as allowed. This
            // is deliberately done in the same immediate transaction as the registration insert.
            if (clean.Enforcement == PolicyEnforcement.Enforce &&
                clean.Concurrency == ManagedJobConcurrency.Immediate &&
                !ReserveImmediateJobCapacity(connection, transaction, clean, atomicRemainingAllowances ?? new Dictionary<string, decimal>(StringComparer.Ordinal)))
            {
                transaction.Rollback();
                return ManagedJobRegistrationResult.Blocked;
            }

            // Every override active for the job's interface is consumed, meaning the same
            // overrides that were counted above; this runs before the new overrides are inserted,
            // so those are not consumed by this call.
            foreach (var active in ReadActiveOverrides(connection, transaction, clean.AccountKey, at).Where(item => item.Interface == clean.Interface))
                ConsumeOverride(connection, transaction, active);

            foreach (var latch in newLatches)
            {
                // A null element throws while the transaction is uncommitted, so disposing it
                // drops any latch rows already inserted by this loop.
                _ = latch ?? throw new ArgumentException(
                    "A registered latch cannot be null.",
                    nameof(newLatches));
                var safe = ProtectPolicyLatch(latch);
                // Latches are accepted only for the job's own account, compared after
                // ProtectPolicyLatch so the check uses the stored form.
                if (safe.AccountKey != clean.AccountKey)
                {
                    throw new ArgumentException(
                        "An atomic registration latch does not belong to the job account.",
                        nameof(newLatches));
                }

                InsertPolicyLatch(connection, transaction, safe);
            }

            foreach (var usageOverride in newOverrides)
            {
                _ = usageOverride ?? throw new ArgumentException(
                    "A registered override cannot be null.",
                    nameof(newOverrides));
                var safe = ProtectUsageOverride(usageOverride);
                // Each new override must match the job's account, its interface and its ID, so an
                // override can only be attached to the job being registered.
                if (safe.AccountKey != clean.AccountKey ||
                    safe.Interface != clean.Interface ||
                    safe.ManagedJobId != clean.Id)
                {
                    throw new ArgumentException(
                        "An atomic registration override is not for the job and interface.",
                        nameof(newOverrides));
                }

                // update: false is passed here, unlike SaveUsageOverride, so these rows go through
                // the insert path of PersistUsageOverride.
                PersistUsageOverride(
                    connection,
                    transaction,
                    safe,
                    update: false);
            }

            // The job row is written last, after all checks and related rows, so a job only
            // becomes visible together with its latches and overrides when the commit succeeds.
            PersistManagedJob(
                connection,
                transaction,
                clean,
                update: false);
            transaction.Commit();
            return ManagedJobRegistrationResult.Registered;
        });
    }


    /// <summary>
    /// Counts only rows whose active column is 1 for the account, with no rule or time filter.
    /// </summary>
    private static int ActivePolicyLatchCount(SqliteConnection connection, SqliteTransaction transaction, string accountKey)
        => Convert.ToInt32(Scalar(connection, transaction, "SELECT COUNT(*) FROM policy_latches WHERE account_key=$account AND active=1;", ("$account", accountKey)));

    /// <summary>
    /// Reuses ReadActiveOverrides and counts those for one interface, matching the set that
    /// registration later consumes.
    /// </summary>
    private static int ActiveUsageOverrideCount(SqliteConnection connection, SqliteTransaction transaction, string accountKey, string executionInterface, DateTimeOffset atUtc)
        => ReadActiveOverrides(connection, transaction, accountKey, atUtc).Count(item => item.Interface == executionInterface);

    /// <summary>
    /// Counts the account's other jobs, excluding the given ID, whose status is Registered,
    /// Starting or Running; this is the value compared with ConcurrentImmediateJobsAtRegistration.
    /// </summary>
    private static int ImmediateJobCountInSameWindow(SqliteConnection connection, SqliteTransaction transaction, ManagedJob job)
        => Convert.ToInt32(Scalar(connection, transaction,
            "SELECT COUNT(*) FROM managed_jobs WHERE account_key=$account AND id<>$id AND status IN ($registered,$starting,$running);",
            ("$account", job.AccountKey), ("$id", job.Id), ("$registered", (int)ManagedJobStatus.Registered),
            ("$starting", (int)ManagedJobStatus.Starting), ("$running", (int)ManagedJobStatus.Running)));

    // Every remaining allowance seen by the evaluation must still cover the active reservations plus this one.
    private static bool ReserveImmediateJobCapacity(SqliteConnection connection, SqliteTransaction transaction, ManagedJob job, IReadOnlyDictionary<string, decimal> atomicRemainingAllowances)
    {
        // The total is the active reservation already recorded for the job's metric plus this
        // job's amount; for example 30 reserved plus 20 requested gives 50.
        var reserved = ReadActiveReservation(connection, transaction, job.AccountKey, job.ReservedMetric) + job.ReservedAmount;
        // The total must not exceed any supplied remaining allowance: with 50 reserved and
        // allowances of 60 and 45, the 45 fails and the job is Blocked; an exact match such as 50
        // passes.
        return atomicRemainingAllowances.Values.All(remaining => reserved <= remaining);
    }

    /// <summary>Creates or refreshes a rollover policy latch.</summary>
    public bool LatchPolicy(PolicyLatch latch)
    {
        ArgumentNullException.ThrowIfNull(latch);
        var clean = ProtectPolicyLatch(latch);
        // Captured by the Write callback, so the result is only meaningful after Write returns.
        var inserted = false;
        Write(connection =>
        {
            using var transaction = connection.BeginTransaction();
            // Expired state is released before inserting, in the same transaction, so the insert
            // sees the account's current latches.
            ReleaseExpiredPolicyState(
                connection,
                transaction,
                clean.AccountKey,
                Clock().ToUniversalTime());
            inserted = InsertPolicyLatch(connection, transaction, clean);
            transaction.Commit();
        });
        return inserted;
    }

    /// <summary>
    /// Releases one rule in an account. Each identity receives a monotonically increasing
    /// release time strictly greater than its reach time, even when the manual timestamp
    /// was an imprecise historical local value; already released rows are left intact.
    /// </summary>
    public int ReleasePolicyLatch(string accountKey, string ruleId, DateTimeOffset releasedAtUtc)
    {
        ValidateAccountKey(accountKey);
        ValidateLocalId(ruleId);
        // The release time is normalized to UTC once and then compared with each latch's reach
        // time.
        var releasedAt = releasedAtUtc.ToUniversalTime();
        var changed = 0;
        Write(connection =>
        {
            using var transaction = connection.BeginTransaction();
            using var select = Command(
                connection,
                transaction,
                """
                SELECT id,payload FROM policy_latches
                WHERE account_key=$account AND rule_id=$rule AND active=1
                ORDER BY reached_at_ticks,id;
                """,
                ("$account", accountKey),
                ("$rule", ruleId));
            // All matching rows are buffered and the reader is disposed before any update runs, so
            // updates are issued only after reading finishes.
            var rows = new List<(string Id, PolicyLatch Latch)>();
            using (var reader = select.ExecuteReader())
            {
                while (reader.Read())
                {
                    rows.Add((reader.GetString(0), Deserialize<PolicyLatch>(reader.GetString(1))));
                }
            }

            foreach (var row in rows)
            {
                // A release time at or before the reach time is moved to one tick after it; for
                // example a latch reached at 10:00:00 released with 09:59 gets 10:00:00 plus one
                // tick, keeping release strictly after reach.
                var requiredRelease = releasedAt > row.Latch.ReachedAtUtc
                    ? releasedAt
                    : row.Latch.ReachedAtUtc.AddTicks(1);
                var released = row.Latch with
                {
                    Active = false,
                    ReleaseAtUtc = requiredRelease
                };
                // The update repeats active=1, so a row released by another writer in between
                // updates nothing and adds 0 to the returned count.
                changed += Execute(
                    connection,
                    transaction,
                    """
                    UPDATE policy_latches SET active=0,release_at_ticks=$release,payload=$payload
                    WHERE id=$id AND active=1;
                    """,
                    ("$release", requiredRelease.UtcTicks),
                    ("$payload", Serialize(released)),
                    ("$id", row.Id));
            }

            transaction.Commit();
        });
        return changed;
    }

    /// <summary>Loads an account's latch state.</summary>
    public IReadOnlyList<PolicyLatch> LoadPolicyLatches(
        string accountKey,
        bool activeOnly = false,
        int maxRows = 5_000)
    {
        ValidateAccountKey(accountKey);
        ValidateLimit(maxRows);
        return Read(connection =>
        {
            using var command = Command(
                connection,
                null,
                """
                SELECT payload,active FROM policy_latches WHERE account_key=$account AND ($active=0 OR active=1)
                ORDER BY reached_at_ticks DESC,id DESC LIMIT $limit;
                """,
                ("$account", accountKey),
                ("$active", activeOnly ? 1 : 0),
                ("$limit", maxRows));
            using var reader = command.ExecuteReader();
            var result = new List<PolicyLatch>();
            while (reader.Read())
            {
                // The active column overrides the payload's Active flag so the returned value
                // always reflects the stored column.
                result.Add(Deserialize<PolicyLatch>(reader.GetString(0)) with
                {
                    Active = reader.GetInt64(1) == 1
                });
            }

            return result;
        });
    }

    /// <summary>Creates or extends one explicit timed decision override.</summary>
    public void SaveUsageOverride(UsageOverride usageOverride)
    {
        ArgumentNullException.ThrowIfNull(usageOverride);
        var clean = ProtectUsageOverride(usageOverride);
        Write(connection => PersistUsageOverride(
            connection,
            transaction: null,
            clean,
            update: true));
    }

    /// <summary>
    /// Loads all overrides for an account and optionally filters to currently valid ones.
    /// </summary>
    public IReadOnlyList<UsageOverride> LoadUsageOverrides(
        string accountKey,
        bool activeOnly = false,
        DateTimeOffset? atUtc = null,
        int maxRows = 5_000)
    {
        ValidateAccountKey(accountKey);
        ValidateLimit(maxRows);
        // A null time falls back to the store clock; the result decides which overrides still
        // count as active.
        var at = (atUtc ?? Clock()).ToUniversalTime();
        return Read(connection =>
        {
            using var command = Command(
                connection,
                null,
                """
                SELECT payload,active FROM usage_overrides
                WHERE account_key=$account AND ($active=0 OR (active=1 AND (expires_at_ticks IS NULL OR expires_at_ticks>$at)))
                ORDER BY start_at_ticks DESC,id DESC LIMIT $limit;
                """,
                ("$account", accountKey),
                ("$active", activeOnly ? 1 : 0),
                ("$at", at.UtcTicks),
                ("$limit", maxRows));
            using var reader = command.ExecuteReader();
            var result = new List<UsageOverride>();
            while (reader.Read())
            {
                result.Add(Deserialize<UsageOverride>(reader.GetString(0)) with
                {
                    Active = reader.GetInt64(1) == 1
                });
            }

            return result;
        });
    }

    /// <summary>
    /// Marks all rollover latches activated for a captured quota reset which has arrived.
    /// Sliding latches release when their recorded valid interval has passed.
    /// </summary>
    public PolicyStateReleaseResult ReleasePolicyStateAtReset(string accountKey, DateTimeOffset atUtc)
    {
        ValidateAccountKey(accountKey);
        // Starts as a default result and is replaced by the release outcome inside the write
        // callback.
        var result = new PolicyStateReleaseResult();
        Write(connection =>
        {
            using var transaction = connection.BeginTransaction();
            // Uses the caller's time rather than the clock, so a reset can be applied for any
            // instant the caller supplies.
            result = ReleaseExpiredPolicyState(
                connection,
                transaction,
                accountKey,
                atUtc.ToUniversalTime());
            transaction.Commit();
        });
        return result;
    }

    /// <summary>Records one explicit unmetered interval. A duplicate ID is idempotent.</summary>
    public void SaveDataGap(UsageDataGap gap)
    {
        ArgumentNullException.ThrowIfNull(gap);
        var clean = ProtectDataGap(gap);
        // Runs without an explicit transaction because only a single persistence call is made.
        Write(connection => PersistDataGap(connection, null, clean));
    }

    /// <summary>Loads an account's data gaps, newest first, optionally only unresolved ones.</summary>
    public IReadOnlyList<UsageDataGap> LoadDataGaps(
        string accountKey,
        bool unresolvedOnly = false,
        int maxRows = 5_000)
    {
        ValidateAccountKey(accountKey);
        ValidateLimit(maxRows);
        return Read(connection =>
        {
            using var command = Command(
                connection,
                null,
                """
                SELECT payload FROM data_gaps WHERE account_key=$account AND ($unresolved=0 OR resolved_at_ticks IS NULL)
                ORDER BY start_at_ticks DESC,id DESC LIMIT $limit;
                """,
                ("$account", accountKey),
                ("$unresolved", unresolvedOnly ? 1 : 0),
                ("$limit", maxRows));
            return ReadPayloads<UsageDataGap>(command);
        });
    }
}
