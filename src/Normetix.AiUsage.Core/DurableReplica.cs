/*
 * Keeps a local SQLite usage database mirrored to a network folder as hash-verified snapshots,
 * with an exclusively opened lock file on the share acting as a writer lease. Open takes the
 * lease, then checks the local copy against the published current.json manifest by owner and
 * generation, restores the local files from the published snapshot, or creates a fresh owner
 * identity, and usually finishes with a backup. Backup writes a new snapshot locally and on the
 * share, verifies its hashes, publishes it by renaming a flushed pending manifest over
 * current.json, and prunes older snapshots. Every failure passes through Fail, which marks Health
 * read-only and drops the lease until a later Open succeeds.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Normetix.AiUsage.Core;

public sealed class DurableReplica : IDisposable
{
    public const string DefaultRoot = @"\\storage.example\Shared\AI\Ai_Usage";

    /// <summary>
    /// Guards every field and Health; the methods nest their locks (Backup into BackupCore into
    /// GuardWrite), which works because Monitor locks are re-entrant.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _local;
    private readonly string _network;
    private FileStream? _lease;
    /// <summary>
    /// Set only by Fail and cleared only by a successful Open; while set, GuardWrite refuses
    /// writes.
    /// </summary>
    private bool _failed;
    private bool _disposed;

    public DurableReplica(string local, string network)
    {
        _local = Path.GetFullPath(local);
        _network = Path.GetFullPath(network);
        // Positional arguments are network root, local root, status, then last backup, failure
        // code, operation, native code and detail, all empty until a connection or failure fills
        // them.
        Health = new(_network, _local, "disconnected", null, null, null, null, null);
    }

    public DurableStorageHealth Health { get; private set; }

    public void Open(bool backupExistingDatabase = true)
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // An already healthy replica only re-probes the lease; otherwise any stale handle is
            // dropped before retrying.
            if (!_failed && _lease is not null) { GuardWrite(); return; }
            ReleaseLease();
            // Tracks the current step so Fail can report where opening stopped.
            var operation = "destination";
            try
            {
                if (!Directory.Exists(_network)) throw new DurableStorageException("destination_unavailable", operation);
                operation = "lease";
                // FileShare.None makes this open fail while another process holds the file, which
                // is how a second writer is kept out.
                _lease = new(Path.Combine(_network, "writer.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.WriteThrough);
                operation = "local_directory";
                Directory.CreateDirectory(_local);
                var manifestPath = Path.Combine(_network, "current.json");
                var ownerPath = Path.Combine(_local, "replica-owner.txt");
                var generationPath = Path.Combine(_local, "replica-generation.txt");
                if (File.Exists(manifestPath))
                {
                    operation = "manifest";
                    var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifestPath)) ?? throw new DurableStorageException("manifest_invalid", operation);
                    var databaseExists = File.Exists(Path.Combine(_local, "usage.db"));
                    // Hash checks are skipped only when a local database exists and no backup is
                    // requested; the owner and generation checks below still run.
                    if (!databaseExists || backupExistingDatabase) Verify(manifest);
                    if (databaseExists)
                    {
                        operation = "identity";
                        // A local database whose owner or generation receipt differs from the
                        // manifest is never overwritten; opening stops so the two histories can be
                        // reconciled.
                        if (!File.Exists(ownerPath) || File.ReadAllText(ownerPath) != manifest.Owner) throw new DurableStorageException("owner_conflict", operation);
                        operation = "receipt";
                        if (!File.Exists(generationPath) || File.ReadAllText(generationPath) != manifest.Generation) throw new DurableStorageException("generation_conflict", operation);
                    }
                    else
                    {
                        operation = "restore";
                        var restored = new List<string>();
                        try
                        {
                            // Copies with overwrite disabled, so an existing local file makes the
                            // restore throw instead of being replaced.
                            foreach (var name in manifest.Hashes.Keys) { File.Copy(Path.Combine(_network, manifest.Generation, name), Path.Combine(_local, name), false); restored.Add(Path.Combine(_local, name)); }
                            ValidateDatabase(Path.Combine(_local, "usage.db"));
                            File.WriteAllText(ownerPath, manifest.Owner);
                            File.WriteAllText(generationPath, manifest.Generation);
                        }
                        catch
                        {
                            // A failed restore leaves no copied file behind, so the next open restores again.
                            foreach (var path in restored) File.Delete(path);
                            throw;
                        }
                    }
                    Health = Health with { LastBackup = manifest.At };
                }
                else
                {
                    operation = "manifest";
                    // Snapshot folders without a manifest mean published history exists but cannot
                    // be identified, so a fresh start is refused.
                    if (Directory.EnumerateDirectories(_network, "snapshot-*").Any()) throw new DurableStorageException("manifest_missing", operation);
                    operation = "identity";
                    // A new owner id is written only if none exists, so later backups keep the
                    // same identity.
                    if (!File.Exists(ownerPath)) File.WriteAllText(ownerPath, Guid.NewGuid().ToString("N"));
                }
                _failed = false;
                GuardWrite();
                // Passing false opens without taking a new backup, as well as without the hash
                // check above.
                if (backupExistingDatabase && File.Exists(Path.Combine(_local, "usage.db"))) Backup();
                Health = new(_network, _local, "connected", Health.LastBackup, null, null, null, null);
            }
            catch (Exception ex) { throw Fail(ex, operation, operation == "lease" ? "lease_unavailable" : "open_failed"); }
        }
    }

    public void GuardWrite()
    {
        lock (_gate)
        {
            if (_failed || _lease is null) throw new DurableStorageException(Health.FailureCode ?? "not_connected", Health.Operation ?? "lease_probe", Health.NativeErrorCode);
            try
            {
                _lease.Position = 0;
                _lease.WriteByte(1);
                _lease.Flush(true);
            }
            catch (Exception ex) { throw Fail(ex, "lease_probe", "lease_lost"); }
        }
    }

    public void Backup()
    {
        lock (_gate)
        {
            try
            {
                BackupCore();
            }
            catch (Exception ex) { throw Fail(ex, "backup", "backup_failed"); }
        }
    }

    private void BackupCore()
    {
        lock (_gate)
        {
            GuardWrite();
            var live = Path.Combine(_local, "usage.db");
            if (!File.Exists(live)) return;
            // The UTC timestamp prefix makes ordinal name order match creation order to the
            // second; the GUID keeps names unique within a second.
            var generation = "snapshot-" + DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N");
            var localSnapshot = Path.Combine(_local, "replica-backups", generation);
            Directory.CreateDirectory(localSnapshot);
            using (var source = Connection(live, SqliteOpenMode.ReadOnly))
            using (var destination = Connection(Path.Combine(localSnapshot, "usage.db"), SqliteOpenMode.ReadWriteCreate))
            {
                // Uses SQLite's online backup, so the live database can stay open while it is
                // copied.
                source.BackupDatabase(destination);
                using var command = destination.CreateCommand();
                // Truncating the WAL and switching to DELETE journaling leaves the snapshot as one
                // self-contained usage.db file to hash and copy.
                command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE); PRAGMA journal_mode=DELETE;";
                command.ExecuteNonQuery();
            }
            ValidateDatabase(Path.Combine(localSnapshot, "usage.db"));
            foreach (var name in new[] { "account-salt.dat", "alert-ledger.json" }) if (File.Exists(Path.Combine(_local, name))) File.Copy(Path.Combine(_local, name), Path.Combine(localSnapshot, name));
            // The snapshot folder is new, so it holds only usage.db and the optional side files;
            // file names map to uppercase hex SHA-256.
            var hashes = Directory.GetFiles(localSnapshot).ToDictionary(x => Path.GetFileName(x), Hash, StringComparer.Ordinal);
            var snapshot = Path.Combine(_network, generation);
            Directory.CreateDirectory(snapshot);
            foreach (var name in hashes.Keys) File.Copy(Path.Combine(localSnapshot, name), Path.Combine(snapshot, name), false);
            var manifest = new Manifest(generation, DateTimeOffset.UtcNow, File.ReadAllText(Path.Combine(_local, "replica-owner.txt")), hashes);
            // Verify hashes the copies on the share, not the local ones, so a bad network copy
            // stops the backup before anything is published.
            Verify(manifest);
            var pending = Path.Combine(_network, generation + ".json.pending");
            File.WriteAllText(Path.Combine(snapshot, "manifest.json"), JsonSerializer.Serialize(manifest));
            File.WriteAllText(Path.Combine(localSnapshot, "manifest.json"), JsonSerializer.Serialize(manifest));
            File.WriteAllText(pending, JsonSerializer.Serialize(manifest));
            // Flush(true) forces the pending manifest to disk before it is renamed into place.
            using (var flush = new FileStream(pending, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) flush.Flush(true);
            // Re-probes the lease right before publishing, so a writer that lost the lease cannot
            // replace current.json.
            GuardWrite();
            File.Move(pending, Path.Combine(_network, "current.json"), true);
            var published = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(Path.Combine(_network, "current.json")));
            // Reading back confirms that this generation, not another writer's, is what got
            // published.
            if (published?.Generation != generation) throw new IOException("Published replica identity differs.");
            // The local receipt is written only after publishing succeeds; it is what Open later
            // compares with the manifest.
            File.WriteAllText(Path.Combine(_local, "replica-generation.txt"), generation);
            Health = new(_network, _local, "connected", manifest.At, null, null, null, null);
            PruneOwnSnapshots(_network, generation);
            PruneOwnSnapshots(Path.Combine(_local, "replica-backups"), generation);
        }
    }

    private static void PruneOwnSnapshots(string root, string currentGeneration)
    {
        try
        {
            var candidates = Directory.EnumerateDirectories(root, "snapshot-*").Order(StringComparer.Ordinal).ToArray();
            // Keeps the oldest snapshot and the two newest; with five snapshots s1..s5, Skip(1)
            // drops s1 and Take(5 - 3 = 2) gives s2 and s3 as candidates, while three or fewer
            // give none.
            foreach (var candidate in candidates.Skip(1).Take(Math.Max(0, candidates.Length - 3)))
            {
                // Each check below skips a folder rather than deleting anything it cannot fully
                // account for.
                if (Path.GetFileName(candidate) == currentGeneration) continue;
                var manifestPath = Path.Combine(candidate, "manifest.json");
                if (!File.Exists(manifestPath)) continue;
                var manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(manifestPath));
                if (manifest is null || manifest.Generation != Path.GetFileName(candidate)) continue;
                if (manifest.Hashes.Keys.Any(x => x is not ("usage.db" or "account-salt.dat" or "alert-ledger.json"))) continue;
                if (Directory.GetDirectories(candidate).Length != 0) continue;
                var files = Directory.GetFiles(candidate);
                if (files.Any(x => Path.GetFileName(x) != "manifest.json" && !manifest.Hashes.ContainsKey(Path.GetFileName(x)))) continue;
                // Deletes only when every listed file still matches its recorded hash.
                if (manifest.Hashes.Any(x => Hash(Path.Combine(candidate, x.Key)) != x.Value)) continue;
                foreach (var file in files) File.Delete(file);
                Directory.Delete(candidate);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void Verify(Manifest manifest)
    {
        // A generation must be a bare snapshot-* folder name with no path parts, the owner must be
        // set, and only the three known files may be listed, with usage.db required.
        if (string.IsNullOrWhiteSpace(manifest.Generation) || !manifest.Generation.StartsWith("snapshot-", StringComparison.Ordinal)
            || Path.GetFileName(manifest.Generation) != manifest.Generation
            || string.IsNullOrWhiteSpace(manifest.Owner) || manifest.Hashes is null || !manifest.Hashes.ContainsKey("usage.db")
            || manifest.Hashes.Keys.Any(x => x is not ("usage.db" or "account-salt.dat" or "alert-ledger.json")))
            throw new DurableStorageException("manifest_invalid", "manifest");
        // Each file is hashed from the generation folder on the share and compared as an exact
        // string.
        foreach (var file in manifest.Hashes)
            if (Hash(Path.Combine(_network, manifest.Generation, file.Key)) != file.Value) throw new DurableStorageException("snapshot_invalid", "verify_snapshot");
    }

    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static SqliteConnection Connection(string path, SqliteOpenMode mode)
    {
        // Pooling is off, so disposing a connection closes the file instead of keeping it in a
        // pool.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    private static void ValidateDatabase(string path)
    {
        using var connection = Connection(path, SqliteOpenMode.ReadOnly);
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA integrity_check";
        // integrity_check returns the single row "ok" for a sound database; anything else becomes
        // InvalidDataException, which Fail reports as database_invalid.
        if (!string.Equals(command.ExecuteScalar()?.ToString(), "ok", StringComparison.Ordinal)) throw new InvalidDataException("Replica database integrity check failed.");
    }

    private DurableStorageException Fail(Exception error, string operation, string fallbackCode)
    {
        // An existing DurableStorageException keeps its own code; other errors map by type and
        // fall back to the caller's code. The native code keeps the low 16 bits of HResult, so
        // 0x80070020 gives 0x20.
        var failure = error as DurableStorageException ?? new DurableStorageException(error switch
        {
            UnauthorizedAccessException => "access_denied",
            JsonException => "manifest_invalid",
            InvalidDataException or SqliteException => "database_invalid",
            _ => fallbackCode
        }, operation, error.HResult & 0xffff);
        _failed = true;
        Health = Health with
        {
            Status = "read-only",
            FailureCode = failure.FailureCode,
            Operation = failure.Operation,
            NativeErrorCode = failure.NativeErrorCode,
            Detail = failure.FailureCode switch
            {
                "owner_conflict" or "generation_conflict" => "‏نسخهٔ محلی با سابقهٔ اصلی تطابق ندارد؛ داده‌ای جایگزین نشد و تطبیق ایمن لازم است.",
                "manifest_invalid" or "manifest_missing" or "snapshot_invalid" or "database_invalid" => "‏اعتبارسنجی سابقه یا پشتیبان موفق نبود؛ نوشتن متوقف است و داده‌ها باید بررسی شوند.",
                "lease_unavailable" => "‏دسترسی انحصاری به محل داده برقرار نشد؛ ممکن است نویسندهٔ دیگری فعال باشد. تازه‌سازی دوباره تلاش می‌کند.",
                "access_denied" => "‏دسترسی لازم به فایل‌های داده برقرار نیست؛ مجوز پوشه را بررسی و تازه‌سازی کنید.",
                _ => "‏اتصال امن ذخیره‌سازی برقرار نیست؛ نوشتن متوقف است. پس از رفع مشکل، تازه‌سازی اتصال را دوباره بررسی می‌کند."
            }
        };
        // The lease is released on every failure, so the next Open starts from a clean state.
        ReleaseLease();
        return failure;
    }

    private void ReleaseLease()
    {
        // The field is cleared before Dispose, so it ends up null even if disposing throws.
        var lease = _lease;
        _lease = null;
        try { lease?.Dispose(); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        // After this, Open throws ObjectDisposedException and GuardWrite refuses writes because
        // the lease is gone.
        lock (_gate) { _disposed = true; ReleaseLease(); }
    }

    /// <summary>
    /// Serialized as current.json and as each snapshot's manifest.json; Hashes maps each file name
    /// to its hex SHA-256.
    /// </summary>
    private sealed record Manifest(string Generation, DateTimeOffset At, string Owner, Dictionary<string, string> Hashes);
}
