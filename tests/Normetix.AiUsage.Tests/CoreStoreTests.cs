/*
 * Round-trips UsageStore and DurableReplica in throwaway directories. CoreTempDir gives each test
 * its own folder. CoreFixtures supplies a hashed account key, a start time, a one-bucket snapshot,
 * and raw SQL for planting foreign databases. The store test moves an injected clock forward
 * between calls to produce time-dependent results such as token deltas and job start times. The
 * replica tests first seed a local store and back it up to a network folder through SeedAndBackUp,
 * then tamper with that backup or compete for it.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Normetix.AiUsage.Core;
using static Normetix.AiUsage.Core.UsageMetricKind;

namespace Normetix.AiUsage.Tests;

/// <summary>
/// The Guid in the folder name keeps concurrent tests apart. Dispose removes the tree recursively
/// and swallows IO and access errors rather than failing the test.
/// </summary>
internal sealed class CoreTempDir : IDisposable
{
    public string Root { get; } = Directory.CreateDirectory(
        Path.Combine(Path.GetTempPath(), "normetix-core-" + Guid.NewGuid().ToString("N"))).FullName;

    public string Sub(string name) => Path.Combine(Root, name);

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

internal static class CoreFixtures
{
    /// <summary>
    /// Hashed through Privacy.AccountKey with a salt. The store refuses a raw address as a key but
    /// accepts this value.
    /// </summary>
    public static readonly string Key = Privacy.AccountKey("a@b.c", "salt");
    public static readonly DateTimeOffset T0 = new(2026, 9, 10, 8, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Builds one codex bucket with the primary at the given percent over 300 minutes and the
    /// secondary at 7. Both windows become history rows when the snapshot is saved.
    /// </summary>
    public static AccountSnapshot Snapshot(DateTimeOffset at, double primaryUsed) => new()
    {
        CollectedAt = at,
        Account = new AccountInfo { AccountKey = Key, MaskedEmail = "a@b.c" },
        Buckets = [new RateBucket { LimitId = "codex", Primary = new LimitWindow { UsedPercent = primaryUsed, WindowDurationMins = 300 }, Secondary = new LimitWindow { UsedPercent = 7 } }]
    };

    public static void RunSql(string path, string sql)
    {
        // Pooling is off, so disposing the connection closes the file. The tests can then compare
        // its bytes and delete the directory.
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }
}

public class CoreStoreTests
{
    private static readonly string Key = CoreFixtures.Key;

    [Fact]
    public void Store_keeps_snapshots_history_tokens_policy_state_and_jobs()
    {
        using var temp = new CoreTempDir();
        var now = CoreFixtures.T0;
        // The clock closure reads the local now, so reassigning now below moves the store's time
        // without building a new store.
        var store = new UsageStore(temp.Root) { Clock = () => now };
        store.Initialize();

        store.SaveSnapshot(CoreFixtures.Snapshot(now, 42.5));
        var latest = store.LoadLatestSnapshot(Key)!;
        // The email, saved unmasked, comes back masked, and the primary value survives the round
        // trip.
        Assert.Equal((now, 42.5, "a***@b.c"), (latest.CollectedAt, latest.Buckets.Single().Primary!.UsedPercent!.Value, latest.Account.MaskedEmail));
        // Each window of the bucket becomes its own history row.
        Assert.Equal([("codex", "primary", 42.5), ("codex", "secondary", 7d)], store.LoadHistory(Key).Select(x => (x.LimitId, x.WindowKind, x.UsedPercent!.Value)));

        // Root-thread counters give a delta once two eligible observations exist; forks never do.
        ThreadInfo Thread(string id, long total, string? fork = null) => new()
        {
            Id = id, ForkedFromId = fork,
            Tokens = new TokenTotals { Total = total, Origin = DataOrigin.Official("thread/read", now) }
        };
        store.SaveCatalog(Key, [Thread("root", 1000), Thread("fork", 50, "root")], []);
        now = now.AddMinutes(5);
        // The second catalog, saved five minutes later, gives root a delta of 1600 − 1000 = 600.
        // The first observation has no predecessor and so no delta.
        store.SaveCatalog(Key, [Thread("root", 1600), Thread("fork", 90, "root")], []);
        var tokens = store.LoadTokenHistory(Key);
        var root = tokens.Where(x => x.ThreadId == "root").ToArray();
        Assert.Equal([null, 600L], root.Select(x => x.ObservedDelta));
        // The delta keeps the earlier observation time and is labelled as calculated rather than
        // official.
        Assert.Equal((CoreFixtures.T0, "Calculated from official snapshots"), (root[1].PreviousAt!.Value, root[1].Origin.Kind));
        Assert.All(tokens.Where(x => x.ThreadId == "fork"), x => Assert.Null(x.ObservedDelta));

        store.SaveLimitRule(new LimitRule { Id = "rule-1", AccountKey = Key, Metric = TotalTokens, Threshold = 5000m, EnforcementAction = LimitAction.PauseManagedQueue });
        Assert.Equal(5000m, Assert.Single(store.LoadLimitRules(Key)).Threshold);

        var latch = new PolicyLatch { RuleId = "rule-1", AccountKey = Key, ReachedAtUtc = now, Metric = TotalTokens, MetricValue = 5100m, Threshold = 5000m, StopReason = "threshold_reached" };
        // A second latch for the same rule is refused while the first is active, even with a later
        // reached time.
        Assert.True(store.LatchPolicy(latch));
        Assert.False(store.LatchPolicy(latch with { ReachedAtUtc = now.AddMinutes(1) }));
        // Release reports one row changed. The latch is kept but marked inactive, so it disappears
        // only from the active-only query.
        Assert.Equal(1, store.ReleasePolicyLatch(Key, "rule-1", now.AddMinutes(2)));
        Assert.Empty(store.LoadPolicyLatches(Key, activeOnly: true));
        Assert.False(Assert.Single(store.LoadPolicyLatches(Key)).Active);

        var job = new ManagedJob { Id = "job-1", AccountKey = Key, RegisteredAtUtc = now, Model = "gpt-5.6-sol", ReservedAmount = 100m, ReservedMetric = TotalTokens };
        var allowance = new Dictionary<string, decimal> { ["rule-1"] = 150m };
        // The allowance of 150 for rule-1 covers the 100 reserved, so registration is accepted.
        Assert.True(store.TryRegisterManagedJob(job, atomicRemainingAllowances: allowance).Accepted);
        // A second job registered without an allowance gets the Conflict reason. With an allowance
        // and a concurrency count of 1, it gets Blocked instead.
        Assert.Equal(ManagedJobRegistrationResult.Conflict.Reason, store.TryRegisterManagedJob(job with { Id = "job-2" }).Reason);
        Assert.Equal(ManagedJobRegistrationResult.Blocked.Reason,
            store.TryRegisterManagedJob(job with { Id = "job-2", ConcurrentImmediateJobsAtRegistration = 1 }, atomicRemainingAllowances: allowance).Reason);
        now = now.AddMinutes(1);
        // Claiming moves the job to Starting, stamped with the advanced clock. A second claim of
        // the same job returns null, and the stored job stays Starting.
        var claimed = store.TryClaimManagedJob("job-1")!;
        Assert.Equal((ManagedJobStatus.Starting, now), (claimed.Status, claimed.StartedAtUtc!.Value));
        Assert.Null(store.TryClaimManagedJob("job-1"));
        Assert.Equal(ManagedJobStatus.Starting, Assert.Single(store.LoadManagedJobs(Key)).Status);

        // DeleteHistory empties the snapshots, window history and token history for the key.
        store.DeleteHistory(Key);
        Assert.Null(store.LoadLatestSnapshot(Key));
        Assert.Empty(store.LoadHistory(Key));
        Assert.Empty(store.LoadTokenHistory(Key));

        // As MonitorService.CreateOverrideAsync makes them: no ManagedJobId; one-task ones never expire.
        store.SaveUsageOverride(new UsageOverride { Id = "ov-1", AccountKey = Key, RuleId = "rule-1", StartUtc = now, ExpiresAtUtc = now.AddHours(1) });
        // This override expires an hour after now, so it is active at 30 minutes and gone at two
        // hours.
        Assert.Equal("ov-1", Assert.Single(store.LoadUsageOverrides(Key, activeOnly: true, atUtc: now.AddMinutes(30))).Id);
        Assert.Empty(store.LoadUsageOverrides(Key, activeOnly: true, atUtc: now.AddHours(2)));
        // A task-count override with no expiry is still active at two hours.
        store.SaveUsageOverride(new UsageOverride { Id = "ov-task", AccountKey = Key, RuleId = "rule-1", StartUtc = now, RemainingManagedTasks = 1 });
        Assert.Equal("ov-task", Assert.Single(store.LoadUsageOverrides(Key, activeOnly: true, atUtc: now.AddHours(2))).Id);
    }

    [Fact]
    public void Store_refuses_foreign_or_newer_databases_and_leaves_them_unchanged()
    {
        using var temp = new CoreTempDir();
        // Three foreign databases: one with an unrelated table, one with a different
        // application_id, and one with a user_version of 4.
        string[] cases = ["CREATE TABLE notes(body TEXT); INSERT INTO notes VALUES('x');", "PRAGMA application_id=42;", "PRAGMA user_version=4;"];
        for (var i = 0; i < cases.Length; i++)
        {
            var dir = Directory.CreateDirectory(temp.Sub("db" + i)).FullName;
            var path = Path.Combine(dir, "usage.db");
            CoreFixtures.RunSql(path, cases[i]);
            var before = File.ReadAllBytes(path);
            // Initialize throws InvalidDataException, and the next assertion requires the file to
            // be left byte-for-byte as it was.
            Assert.Throws<InvalidDataException>(() => new UsageStore(dir).Initialize());
            Assert.Equal(before, File.ReadAllBytes(path));
        }
    }

    [Fact]
    public void Store_rejects_raw_account_identifiers_and_reversed_periods()
    {
        using var temp = new CoreTempDir();
        var store = new UsageStore(temp.Root);
        var t = CoreFixtures.T0;
        // An account key that is a raw address is refused before anything is written.
        Assert.Throws<ArgumentException>(() => store.SaveSnapshot(CoreFixtures.Snapshot(t, 1) with { Account = new AccountInfo { AccountKey = "a@b.c" } }));
        // Replacing the first two characters of a valid key with zz breaks its format, so the load
        // is refused.
        Assert.Throws<ArgumentException>(() => store.LoadHistory("zz" + Key[2..]));
        // A period that ends before it starts is rejected, and the empty load that follows
        // confirms nothing was stored.
        Assert.Throws<ArgumentException>(() => store.SavePlanPeriod(new PlanPeriod { AccountKey = Key, StartUtc = t, EndUtc = t.AddDays(-1), ConfirmationTimestampUtc = t }));
        Assert.Empty(store.LoadPlanPeriods(Key));
    }

    [Fact]
    public void Replica_backs_up_and_restores_the_local_history()
    {
        using var temp = new CoreTempDir();
        var (_, network) = SeedAndBackUp(temp);
        var restored = temp.Sub("restored");
        // A snapshot that fails its integrity check leaves nothing in place, so the good one restores later.
        var current = Path.Combine(network, "current.json");
        var manifest = File.ReadAllText(current);
        // The backed-up database is found by name anywhere under the network folder.
        var db = Directory.GetFiles(network, "usage.db", SearchOption.AllDirectories).Single();
        var good = File.ReadAllBytes(db);
        var junk = Enumerable.Repeat((byte)7, 4096).ToArray();
        // The database is overwritten with 4096 junk bytes and the manifest's SHA-256 is rewritten
        // to match them. The hash check therefore passes, and the failure has to come from the
        // content.
        File.WriteAllBytes(db, junk);
        File.WriteAllText(current, manifest.Replace(Convert.ToHexString(SHA256.HashData(good)), Convert.ToHexString(SHA256.HashData(junk))));
        using (var replica = new DurableReplica(restored, network))
        {
            // Opening fails with database_invalid. The good bytes and manifest are then put back,
            // and the same replica opens and reports a backup.
            Assert.Equal("database_invalid", Assert.Throws<DurableStorageException>(() => replica.Open()).FailureCode);
            File.WriteAllBytes(db, good);
            File.WriteAllText(current, manifest);
            replica.Open();
            Assert.Equal(("connected", true), (replica.Health.Status, replica.Health.LastBackup.HasValue));
        }

        // A fresh store on the restored folder reads the seeded snapshot at 33.
        var copy = new UsageStore(restored).LoadLatestSnapshot(Key)!;
        Assert.Equal((CoreFixtures.T0, 33.0), (copy.CollectedAt, copy.Buckets.Single().Primary!.UsedPercent!.Value));
    }

    [Fact]
    public void Replica_refuses_a_stale_generation_or_foreign_owner_without_publishing()
    {
        using var temp = new CoreTempDir();
        var (local, network) = SeedAndBackUp(temp);
        // After another folder opens the same backup, the original local folder is treated as a
        // stale generation.
        using (var newer = new DurableReplica(temp.Sub("restored"), network)) newer.Open();
        var manifest = File.ReadAllText(Path.Combine(network, "current.json"));

        using (var stale = new DurableReplica(local, network))
        {
            // The stale replica fails with generation_conflict and drops to read-only, and
            // GuardWrite then throws.
            Assert.Equal("generation_conflict", Assert.Throws<DurableStorageException>(() => stale.Open()).FailureCode);
            Assert.Equal("read-only", stale.Health.Status);
            Assert.Throws<DurableStorageException>(() => stale.GuardWrite());
        }

        var foreign = temp.Sub("foreign");
        // A separately initialized store does not own the backup, so its open is refused with
        // owner_conflict.
        new UsageStore(foreign).Initialize();
        using (var other = new DurableReplica(foreign, network))
            Assert.Equal("owner_conflict", Assert.Throws<DurableStorageException>(() => other.Open()).FailureCode);
        // None of the refused opens rewrote current.json.
        Assert.Equal(manifest, File.ReadAllText(Path.Combine(network, "current.json")));
    }

    /// <summary>
    /// Writes a snapshot at 33 into a local store, opens a replica against a fresh network folder
    /// whose backup the other tests restore from, and returns both paths. The replica is disposed
    /// on return.
    /// </summary>
    private static (string Local, string Network) SeedAndBackUp(CoreTempDir temp)
    {
        var local = temp.Sub("local");
        var network = Directory.CreateDirectory(temp.Sub("network")).FullName;
        new UsageStore(local).SaveSnapshot(CoreFixtures.Snapshot(CoreFixtures.T0, 33.0));
        using var replica = new DurableReplica(local, network);
        replica.Open();
        Assert.Equal("connected", replica.Health.Status);
        return (local, network);
    }
}
