using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Normetix.AiUsage.Core;

/// <summary>Stores durable guarded-runner metadata with no prompt, path, output, or command text.</summary>
public sealed partial class UsageStore
{
    /// <summary>
    /// Records a pre-execution handoff or an updated terminal accounting result.
    /// </summary>
    /// <param name="job">Sanitized job metadata.</param>
    /// <exception cref="ArgumentNullException">The job is null.</exception>
    public void SaveManagedJob(ManagedJob job)
    {
        // A null job is rejected before any protection or database work starts.
        ArgumentNullException.ThrowIfNull(job);
        // Only the protected copy is written; the caller's instance is never the persisted value.
        var clean = ProtectManagedJob(job);
        // update: true makes this an upsert, so a later terminal result for the same ID replaces
        // every indexed column and the payload.
        Write(connection => PersistManagedJob(
            connection,
            transaction: null,
            clean,
            update: true));
    }

    /// <summary>Loads one guarded runner record, or returns null for an unknown opaque ID.</summary>
    /// <exception cref="ArgumentNullException">The ID is null.</exception>
    /// <exception cref="ArgumentException">The ID is unsafe for durable metadata.</exception>
    /// <exception cref="InvalidDataException">An unreadable or tampered value is present.</exception>
    public ManagedJob? LoadManagedJob(string id)
    {
        ValidateLocalId(id);
        return Read(connection =>
        {
            var payload = Scalar(
                connection,
                null,
                "SELECT payload FROM managed_jobs WHERE id=$id;",
                ("$id", id)) as string;
            // A missing row gives null rather than an exception; only a stored payload is
            // deserialized.
            return payload is null ? null : Deserialize<ManagedJob>(payload);
        });
    }

    /// <summary>
    /// Atomically changes a registered job to Starting and records its start time. Exactly one
    /// caller can win a registered-to-starting transition; losers and terminal jobs are left intact.
    /// </summary>
    /// <returns>The claimed job, or null when the job is unknown or not Registered.</returns>
    /// <exception cref="ArgumentException">The ID is unsafe for durable metadata.</exception>
    public ManagedJob? TryClaimManagedJob(string id)
    {
        ValidateLocalId(id);
        return Read(connection =>
        {
            // The status read and the conditional update share one transaction, so the status that
            // was checked is the status that gets replaced.
            using var transaction = connection.BeginTransaction();
            var payload = Scalar(
                connection,
                transaction,
                "SELECT payload FROM managed_jobs WHERE id=$id AND status=$registered;",
                ("$id", id),
                ("$registered", (int)ManagedJobStatus.Registered)) as string;
            // Unknown, already claimed and terminal jobs all end here. Committing the read-only
            // transaction changes nothing.
            if (payload is null)
            {
                transaction.Commit();
                return null;
            }

            var claimed = ProtectManagedJob(Deserialize<ManagedJob>(payload) with
            {
                Status = ManagedJobStatus.Starting,
                StartedAtUtc = Clock().ToUniversalTime()
            });
            // The with-expression above has just set StartedAtUtc, so null here means protection
            // dropped it. Failing stops a Starting row being stored with no start column.
            var requiredStart = claimed.StartedAtUtc ??
                throw new InvalidDataException("The atomic job claim lost its start timestamp.");
            // Include the existing status in the update predicate as a final compare-and-swap guard.
            var changed = Execute(
                connection,
                transaction,
                """
                UPDATE managed_jobs SET status=$starting,started_at_ticks=$started,payload=$payload
                WHERE id=$id AND status=$registered;
                """,
                ("$starting", (int)ManagedJobStatus.Starting),
                ("$started", requiredStart.UtcTicks),
                ("$payload", Serialize(claimed)),
                ("$id", id),
                ("$registered", (int)ManagedJobStatus.Registered));
            // Zero rows means the status changed after the select. Rolling back leaves no partial
            // claim behind.
            if (changed != 1)
            {
                transaction.Rollback();
                return null;
            }

            transaction.Commit();
            return claimed;
        });
    }

    /// <summary>Loads one account's managed-job metadata by registration time.</summary>
    /// <exception cref="ArgumentNullException">The account key is null.</exception>
    /// <exception cref="ArgumentException">The account key is not a supported Core account key.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The row limit is out of range.</exception>
    /// <exception cref="InvalidDataException">An unreadable or tampered value is present.</exception>
    public IReadOnlyList<ManagedJob> LoadManagedJobs(string accountKey, int maxRows = 5_000)
    {
        ValidateAccountKey(accountKey);
        ValidateLimit(maxRows);
        return LoadAccountPayloads<ManagedJob>(
            "managed_jobs",
            "registered_at_ticks",
            accountKey,
            maxRows);
    }
}
