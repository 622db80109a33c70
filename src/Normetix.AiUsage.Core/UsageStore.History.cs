/*
 * Reads and writes per-account usage history in SQLite: snapshots, limit-window observations,
 * activity totals, the thread and schedule catalog, per-thread token counters, plan periods and
 * token events. Every query goes through the shared Read or Write helpers, and multi-statement
 * writes run in an explicit transaction that commits only at the end. Several loaders use one
 * pattern: an inner query takes the newest N rows, and the outer query puts them back in
 * oldest-first order. Payloads are stored as serialized JSON. Snapshot rows also carry a stored
 * hash, which is checked again on every read.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Normetix.AiUsage.Core;

public sealed partial class UsageStore
{
    /// <summary>
    /// Returns snapshots newest-first, at most 2000 of them, with the since bound inclusive on UTC
    /// ticks, so the caller's offset does not matter.
    /// </summary>
    public IReadOnlyList<AccountSnapshot> LoadRecentSnapshots(string accountKey, DateTimeOffset since)
    {
        ValidateAccountKey(accountKey);
        return Read(connection =>
        {
            using var command = Command(connection, null, "SELECT payload,payload_sha256 FROM snapshots WHERE account_key=$account AND collected_at_ticks>=$since ORDER BY collected_at_ticks DESC LIMIT 2000;", ("$account", accountKey), ("$since", since.UtcTicks));
            using var reader = command.ExecuteReader(); var result = new List<AccountSnapshot>();
            // The hash check happens before deserializing. A single mismatching row throws and
            // fails the whole call instead of being skipped.
            while (reader.Read()) { var payload = reader.GetString(0); if (PayloadHash(payload) != reader.GetString(1)) throw new InvalidDataException("Snapshot checksum mismatch."); result.Add(Deserialize<AccountSnapshot>(payload)); }
            return result;
        });
    }
    /// <summary>
    /// The inner query picks the newest maxRows rows by time, using id to break ties; the outer
    /// query returns them ascending. Example: with 5 stored rows and maxRows 3, rows 3, 4 and 5
    /// come back in that order. Nullable columns map to null.
    /// </summary>
    private IReadOnlyList<WindowObservation> LoadWindowHistory(string accountKey, int maxRows)
    {
        ValidateAccountKey(accountKey); ValidateLimit(maxRows);
        return Read(connection =>
        {
            using var command = Command(connection, null, "SELECT account_key,observed_at_ticks,limit_id,window_kind,used_percent,window_duration_minutes,resets_at FROM (SELECT * FROM window_observations WHERE account_key=$account ORDER BY observed_at_ticks DESC,id DESC LIMIT $limit) ORDER BY observed_at_ticks,id;", ("$account", accountKey), ("$limit", maxRows));
            using var reader = command.ExecuteReader(); var result = new List<WindowObservation>();
            while (reader.Read()) result.Add(new WindowObservation { AccountKey = reader.GetString(0), At = FromTicks(reader.GetInt64(1)), LimitId = reader.GetString(2), WindowKind = reader.GetString(3), UsedPercent = reader.IsDBNull(4) ? null : reader.GetDouble(4), WindowDurationMins = reader.IsDBNull(5) ? null : reader.GetInt64(5), ResetsAt = reader.IsDBNull(6) ? null : reader.GetInt64(6) });
            return result;
        });
    }

    /// <summary>
    /// Uses the same newest-N, then ascending pattern over snapshots. Each row's hash is verified
    /// before its payload is used.
    /// </summary>
    public IReadOnlyList<ActivityObservation> LoadActivityHistory(string accountKey, int maxRows = 2_000)
    {
        ValidateAccountKey(accountKey);
        ValidateLimit(maxRows);
        return Read(connection =>
        {
            using var command = Command(
                connection, null,
                "SELECT payload,payload_sha256 FROM " +
                "(SELECT id,collected_at_ticks,payload,payload_sha256 FROM snapshots WHERE account_key=$account ORDER BY collected_at_ticks DESC,id DESC LIMIT $limit) " +
                "ORDER BY collected_at_ticks,id;",
                ("$account", accountKey), ("$limit", maxRows));
            using var reader = command.ExecuteReader();
            var result = new List<ActivityObservation>();
            while (reader.Read())
            {
                var payload = reader.GetString(0);
                // An ordinal comparison of the recomputed hash against the stored hash. Any
                // difference aborts the entire load.
                if (!string.Equals(PayloadHash(payload), reader.GetString(1), StringComparison.Ordinal))
                    throw new InvalidDataException(
                        "Local activity snapshot integrity validation failed; no replacement value was invented.");
                var snapshot = Deserialize<AccountSnapshot>(payload);
                // The account key comes from the deserialized payload, not from the query
                // parameter.
                result.Add(new ActivityObservation
                {
                    AccountKey = snapshot.Account.AccountKey,
                    At = snapshot.CollectedAt,
                    LifetimeTokens = snapshot.Activity.LifetimeTokens,
                    Origin = snapshot.Activity.Origin
                });
            }

            return result;
        });
    }

    /// <summary>
    /// Replaces the account's whole thread and schedule catalog. The current catalog is loaded
    /// first so that ConversationIdentity.Recover receives the cached entry with the same id, or
    /// null when there is none. That read happens before, and outside, the write transaction.
    /// </summary>
    public void SaveCatalog(string accountKey, IReadOnlyList<ThreadInfo> threads, IReadOnlyList<ScheduleInfo> schedules)
    {
        ValidateAccountKey(accountKey); ArgumentNullException.ThrowIfNull(threads); ArgumentNullException.ThrowIfNull(schedules);
        var cachedTitles = LoadCatalog(accountKey).Threads.ToDictionary(x => x.Id, StringComparer.Ordinal);
        // Ids are grouped after protection, and the last occurrence in input order wins. Example:
        // two incoming threads with id "a" leave only the later one.
        var cleanThreads = threads.Select(x => ConversationIdentity.Recover(x, cachedTitles.GetValueOrDefault(x.Id))).Select(ProtectThread).GroupBy(x => x.Id, StringComparer.Ordinal).Select(x => x.Last()).ToArray();
        var cleanSchedules = schedules.Select(ProtectSchedule).GroupBy(x => x.Id, StringComparer.Ordinal).Select(x => x.Last()).ToArray();
        // All ids are validated before anything is written, so a bad id throws and leaves the
        // stored catalog unchanged.
        foreach (var id in cleanThreads.Select(x => x.Id).Concat(cleanSchedules.Select(x => x.Id))) ValidateLocalId(id);
        Write(connection =>
        {
            using var transaction = connection.BeginTransaction();
            // One timestamp is shared by every thread observation recorded in this save.
            var observedAt = Clock();
            // Delete-then-insert inside one transaction. Passing empty lists therefore clears the
            // catalog. If any step throws, the transaction is disposed without a commit and the
            // old rows stay.
            Execute(connection, transaction, "DELETE FROM threads WHERE account_key=$account; DELETE FROM schedules WHERE account_key=$account;", ("$account", accountKey));
            foreach (var thread in cleanThreads)
            {
                Execute(connection, transaction, "INSERT INTO threads(account_key,thread_id,payload) VALUES($account,$id,$payload);", ("$account", accountKey), ("$id", thread.Id), ("$payload", JsonSerializer.Serialize(thread, ProductInfo.Json)));
                // Each stored thread also gets an observation row written inside the same
                // transaction.
                SaveThreadObservation(connection, transaction, accountKey, thread, observedAt);
            }

            foreach (var schedule in cleanSchedules)
                Execute(connection, transaction, "INSERT INTO schedules(account_key,schedule_id,payload) VALUES($account,$id,$payload);", ("$account", accountKey), ("$id", schedule.Id), ("$payload", JsonSerializer.Serialize(schedule, ProductInfo.Json)));
            transaction.Commit();
        });
    }

    public LocalCatalogResult LoadCatalog(string accountKey)
    {
        ValidateAccountKey(accountKey);
        return Read(connection =>
        {
            // A deferred transaction makes both SELECTs read one consistent database state.
            // Without it, a concurrent SaveCatalog could leave threads and schedules from
            // different saves.
            using var transaction = connection.BeginTransaction(deferred: true);
            var threads = ReadPayloads<ThreadInfo>(connection, transaction, "SELECT payload FROM threads WHERE account_key=$account ORDER BY thread_id;", accountKey);
            var schedules = ReadPayloads<ScheduleInfo>(connection, transaction, "SELECT payload FROM schedules WHERE account_key=$account ORDER BY schedule_id;", accountKey);
            transaction.Commit();
            return new LocalCatalogResult { Threads = threads, Schedules = schedules };
        });
    }

    /// <summary>
    /// Covers the full time range with a smaller default row cap than the interval method.
    /// </summary>
    public IReadOnlyList<LocalTokenObservation> LoadTokenHistory(string accountKey, int maxRows = 20_000)
        => LoadTokenHistoryInterval(accountKey, DateTimeOffset.MinValue, DateTimeOffset.MaxValue, maxRows);

    // Root-thread counter rows from thread_observations, each with the time of the preceding row of its thread.
    public IReadOnlyList<LocalTokenObservation> LoadTokenHistoryInterval(string accountKey, DateTimeOffset startUtc, DateTimeOffset endUtc, int maxRows = 200_000)
    {
        ValidateAccountKey(accountKey); ValidateLimit(maxRows);
        // Both bounds are normalized to UTC, and the comparisons use UTC ticks. Both ends are
        // inclusive, so start equal to end is allowed.
        var start = startUtc.ToUniversalTime(); var end = endUtc.ToUniversalTime();
        if (end < start) throw new ArgumentException("The local token-history interval is reversed.");
        return Read(connection =>
        {
            // LAG runs in the inner query over all of the account's rows before the time filter.
            // The first row inside the interval therefore still gets its predecessor. Example:
            // thread rows at 10, 20 and 30 with start 25 return the row at 30 with PreviousAt 20.
            // A thread's first-ever row gets null.
            using var command = Command(connection, null,
                "SELECT account_key,thread_id,observed_at_ticks,previous_at_ticks,total_tokens,observed_delta,attribution_eligible,origin FROM (" +
                "SELECT *,LAG(observed_at_ticks) OVER (PARTITION BY thread_id ORDER BY observed_at_ticks,id) AS previous_at_ticks FROM thread_observations WHERE account_key=$account) " +
                "WHERE observed_at_ticks>=$start AND observed_at_ticks<=$end ORDER BY observed_at_ticks DESC,id DESC LIMIT $limit;",
                ("$account", accountKey), ("$start", start.UtcTicks), ("$end", end.UtcTicks), ("$limit", maxRows));
            using var reader = command.ExecuteReader();
            var result = new List<LocalTokenObservation>();
            while (reader.Read())
                result.Add(new LocalTokenObservation
                {
                    AccountKey = reader.GetString(0), ThreadId = reader.GetString(1), At = FromTicks(reader.GetInt64(2)),
                    PreviousAt = reader.IsDBNull(3) ? null : FromTicks(reader.GetInt64(3)), TotalTokens = reader.IsDBNull(4) ? null : reader.GetInt64(4),
                    ObservedDelta = reader.IsDBNull(5) ? null : reader.GetInt64(5), AttributionEligible = reader.GetInt64(6) == 1, Origin = Deserialize<DataOrigin>(reader.GetString(7))
                });
            // The query returns the newest rows (capped by LIMIT) newest-first. Reversing makes
            // the result ascending.
            result.Reverse();
            return result;
        });
    }

    /// <summary>
    /// Finds the latest time among eligible rows that have a non-null delta and the given origin
    /// kind, where the same thread's previous row lies within the window. Example: with a 10-minute
    /// window, a prior row at 12:00 lets a row at 12:08 count, but not one at 12:15. Rows with no
    /// earlier row get NULL from the subquery and are excluded.
    /// </summary>
    public DateTimeOffset? LatestCountableTokenEnd(string accountKey, TimeSpan window)
    {
        ValidateAccountKey(accountKey);
        if (window <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(window));
        return Read(connection =>
        {
            // Only strictly earlier rows count as the previous row, so a row with an identical
            // tick is never its own predecessor.
            var value = Scalar(connection, null, @"SELECT MAX(r.observed_at_ticks) FROM thread_observations r
WHERE r.account_key=$account AND r.attribution_eligible=1 AND r.observed_delta IS NOT NULL
  AND json_extract(r.origin,'$.kind')=$kind
  AND (SELECT MAX(p.observed_at_ticks) FROM thread_observations p
       WHERE p.account_key=r.account_key AND p.thread_id=r.thread_id
         AND p.observed_at_ticks<r.observed_at_ticks)>=r.observed_at_ticks-$window;", ("$account", accountKey), ("$kind", "Calculated from official snapshots"), ("$window", window.Ticks));
            // MAX over no matching rows yields NULL, which becomes a null result.
            return value is DBNull or null ? default(DateTimeOffset?) : FromTicks(Convert.ToInt64(value, CultureInfo.InvariantCulture));
        });
    }

    public void SavePlanPeriod(PlanPeriod period)
    {
        ArgumentNullException.ThrowIfNull(period);
        ValidateAccountKey(period.AccountKey); ValidateLocalId(period.Id);
        // Start and confirmation must be set. An end, when present, must be strictly after the
        // start.
        if (period.StartUtc == default || period.ConfirmationTimestampUtc == default || (period.EndUtc is { } end && end <= period.StartUtc))
            throw new ArgumentException("A plan period requires ordered UTC boundaries.", nameof(period));
        // A close time equal to the start is allowed.
        if (period.ClosedAtUtc is { } closed && closed < period.StartUtc)
            throw new ArgumentException("A plan period cannot close before it starts.", nameof(period));
        // The property patterns let null decimals pass; only negative values are rejected.
        if (period.PlanMultiplier is < 0m || period.SubscriptionPrice is < 0m)
            throw new ArgumentOutOfRangeException(nameof(period), "Plan decimals must be nonnegative.");
        // Activity is judged against the clock at save time. Only an active period closes its
        // predecessors.
        var clean = ProtectPlanPeriod(period); var active = clean.IsActiveAt(Clock());
        Write(connection =>
        {
            using var transaction = connection.BeginTransaction();
            // Closing previous periods and the upsert share one transaction, so a failure in
            // either one rolls both back.
            if (active) ClosePreviousActivePlanPeriods(connection, transaction, clean);
            // Upserts by id. An existing id has every column overwritten, including account_key
            // and is_active.
            Execute(connection, transaction, @"INSERT INTO plan_periods(id,account_key,start_at_ticks,end_at_ticks,confirmation_at_ticks,closed_at_ticks,is_active,plan_multiplier_text,subscription_price_text,payload)
VALUES($id,$account,$start,$end,$confirmed,$closed,$active,$multiplier,$price,$payload)
ON CONFLICT(id) DO UPDATE SET account_key=excluded.account_key,start_at_ticks=excluded.start_at_ticks,end_at_ticks=excluded.end_at_ticks,
    confirmation_at_ticks=excluded.confirmation_at_ticks,closed_at_ticks=excluded.closed_at_ticks,is_active=excluded.is_active,
    plan_multiplier_text=excluded.plan_multiplier_text,subscription_price_text=excluded.subscription_price_text,payload=excluded.payload;",
                ("$id", clean.Id), ("$account", clean.AccountKey), ("$start", clean.StartUtc.UtcTicks), ("$end", Ticks(clean.EndUtc)), ("$confirmed", clean.ConfirmationTimestampUtc.UtcTicks),
                ("$closed", Ticks(clean.ClosedAtUtc)), ("$active", active ? 1 : 0), ("$multiplier", DecimalText(clean.PlanMultiplier)), ("$price", DecimalText(clean.SubscriptionPrice)), ("$payload", Serialize(clean)));
            transaction.Commit();
        });
    }

    /// <summary>
    /// Collects all other active periods of the account into a list first, so the reader is closed
    /// before the updates run. An incoming period that starts at or before any of them throws.
    /// Example: an old period starting in January and an incoming one starting in March give the
    /// old period an end and close time in March.
    /// </summary>
    private static void ClosePreviousActivePlanPeriods(SqliteConnection connection, SqliteTransaction transaction, PlanPeriod incoming)
    {
        IReadOnlyList<PlanPeriod> previous;
        using (var select = Command(connection, transaction, "SELECT payload FROM plan_periods WHERE account_key=$account AND id<>$id AND is_active=1 ORDER BY start_at_ticks,id;", ("$account", incoming.AccountKey), ("$id", incoming.Id)))
        using (var reader = select.ExecuteReader())
        {
            var list = new List<PlanPeriod>();
            while (reader.Read()) list.Add(Deserialize<PlanPeriod>(reader.GetString(0)));
            previous = list;
        }

        foreach (var old in previous)
        {
            if (incoming.StartUtc <= old.StartUtc)
                throw new InvalidOperationException("A replacement active plan must start after the currently active plan; edit the earlier record explicitly instead.");
            var closed = old with
            {
                EndUtc = incoming.StartUtc,
                ClosedAtUtc = incoming.StartUtc,
                Origin = ProtectOrigin(old.Origin) with { Note = Metadata(string.Join(" ", new[] { old.Origin.Note, "Closed at the explicitly confirmed start of the succeeding plan period; no quota reset was used or inferred." }.Where(value => !string.IsNullOrWhiteSpace(value))), 4096) }
            };
            // The is_active=1 condition makes the update touch only a row that is still active.
            Execute(connection, transaction, "UPDATE plan_periods SET end_at_ticks=$end,closed_at_ticks=$closed,is_active=0,payload=$payload WHERE id=$id AND is_active=1;", ("$end", closed.EndUtc!.Value.UtcTicks), ("$closed", closed.ClosedAtUtc!.Value.UtcTicks), ("$payload", Serialize(closed)), ("$id", closed.Id));
        }
    }

    public IReadOnlyList<PlanPeriod> LoadPlanPeriods(string accountKey, int maxRows = 1_000)
    {
        // Validates, then delegates to the shared account loader keyed on start_at_ticks.
        ValidateAccountKey(accountKey); ValidateLimit(maxRows);
        return LoadAccountPayloads<PlanPeriod>("plan_periods", "start_at_ticks", accountKey, maxRows);
    }
    public PlanPeriod? LoadActivePlanPeriod(string accountKey, DateTimeOffset? atUtc = null)
    {
        // A null time uses the store clock. The time counts as active when it is at or after the
        // start and strictly before any end or close time.
        ValidateAccountKey(accountKey); var at = (atUtc ?? Clock()).ToUniversalTime();
        return Read(connection =>
        {
            // When periods overlap, the later start wins, then the later confirmation, then the
            // larger id.
            using var command = Command(connection, null, "SELECT payload FROM plan_periods\nWHERE account_key=$account AND start_at_ticks<=$at AND (end_at_ticks IS NULL OR end_at_ticks>$at)\n    AND (closed_at_ticks IS NULL OR closed_at_ticks>$at)\nORDER BY start_at_ticks DESC,confirmation_at_ticks DESC,id DESC LIMIT 1;", ("$account", accountKey), ("$at", at.UtcTicks));
            return command.ExecuteScalar() is string payload ? Deserialize<PlanPeriod>(payload) : null;
        });
    }

    /// <summary>
    /// Deletes by id alone, whatever the account. Returns true only if a row was removed, with the
    /// result passed out through the captured local.
    /// </summary>
    public bool DeletePlanPeriod(string id)
    {
        ValidateLocalId(id); var changed = false;
        Write(connection => { changed = Execute(connection, null, "DELETE FROM plan_periods WHERE id=$id;", ("$id", id)) > 0; });
        return changed;
    }

    /// <summary>
    /// Inserts a new event or merges it into an existing row with the same id. Returns false when
    /// the merge changes nothing.
    /// </summary>
    public bool SaveTokenEvent(TokenUsageEvent usage)
    {
        ArgumentNullException.ThrowIfNull(usage); ValidateAccountKey(usage.AccountKey);
        var clean = ProtectTokenEvent(usage); var changed = false;
        Write(connection =>
        {
            using var transaction = connection.BeginTransaction();
            if (Scalar(connection, transaction, "SELECT payload FROM token_events WHERE event_id=$id;", ("$id", clean.EventId)) is string existingPayload)
            {
                var existing = Deserialize<TokenUsageEvent>(existingPayload);
                // Account, managed job, thread and turn must all match the stored event. Otherwise
                // the id is being reused for a different turn, and the call throws.
                if (!string.Equals(existing.AccountKey, clean.AccountKey, StringComparison.Ordinal) || !string.Equals(existing.ManagedJobId, clean.ManagedJobId, StringComparison.Ordinal) || !string.Equals(existing.ThreadId, clean.ThreadId, StringComparison.Ordinal) || !string.Equals(existing.TurnId, clean.TurnId, StringComparison.Ordinal))
                    throw new InvalidDataException("A token event id cannot be reused for another owned turn.");
                // Tool counts are merged per key by taking the maximum. Example: stored {search:2}
                // and incoming {search:1, run:3} give {search:2, run:3}.
                var tools = existing.ToolUsage.Concat(clean.ToolUsage).GroupBy(pair => pair.Key, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.Max(pair => pair.Value), StringComparer.Ordinal);
                // The first timestamp and the first known model, tier and context class are kept.
                // Counts go through MaximumKnown, and Exact stays true only if both events were
                // exact.
                var merged = clean with { TimestampUtc = existing.TimestampUtc, Model = existing.Model ?? clean.Model, ServiceTier = existing.ServiceTier ?? clean.ServiceTier, ContextClass = existing.ContextClass ?? clean.ContextClass, InputTokens = MaximumKnown(existing.InputTokens, clean.InputTokens), CachedInputTokens = MaximumKnown(existing.CachedInputTokens, clean.CachedInputTokens), CacheWriteTokens = MaximumKnown(existing.CacheWriteTokens, clean.CacheWriteTokens), OutputTokens = MaximumKnown(existing.OutputTokens, clean.OutputTokens), ReasoningTokens = MaximumKnown(existing.ReasoningTokens, clean.ReasoningTokens), TotalTokens = MaximumKnown(existing.TotalTokens, clean.TotalTokens), ToolUsage = tools, Exact = existing.Exact && clean.Exact };
                // Compares the serialized forms. When the merge changes nothing, it commits
                // without writing, and changed stays false.
                if (string.Equals(Serialize(existing), Serialize(merged), StringComparison.Ordinal)) { transaction.Commit(); return; }
                clean = merged;
            }
            // The conflict update leaves the ownership columns alone, since the check above has
            // already shown they are equal.
            Execute(connection, transaction, @"INSERT INTO token_events(event_id,account_key,managed_job_id,thread_id,turn_id,timestamp_ticks,input_tokens,cached_input_tokens,
    cache_write_tokens,output_tokens,reasoning_tokens,total_tokens,managed,exact,payload)
VALUES($id,$account,$job,$thread,$turn,$at,$input,$cached,$write,$output,$reasoning,$total,$managed,$exact,$payload)
ON CONFLICT(event_id) DO UPDATE SET timestamp_ticks=excluded.timestamp_ticks,input_tokens=excluded.input_tokens,
    cached_input_tokens=excluded.cached_input_tokens,cache_write_tokens=excluded.cache_write_tokens,
    output_tokens=excluded.output_tokens,reasoning_tokens=excluded.reasoning_tokens,total_tokens=excluded.total_tokens,
    managed=excluded.managed,exact=excluded.exact,payload=excluded.payload;",
                ("$id", clean.EventId), ("$account", clean.AccountKey), ("$job", clean.ManagedJobId), ("$thread", clean.ThreadId), ("$turn", clean.TurnId), ("$at", clean.TimestampUtc.UtcTicks), ("$input", clean.InputTokens), ("$cached", clean.CachedInputTokens), ("$write", clean.CacheWriteTokens), ("$output", clean.OutputTokens), ("$reasoning", clean.ReasoningTokens), ("$total", clean.TotalTokens), ("$managed", clean.Managed ? 1 : 0), ("$exact", clean.Exact ? 1 : 0), ("$payload", Serialize(clean)));
            transaction.Commit(); changed = true;
        }); return changed;
    }
    public IReadOnlyList<TokenUsageEvent> LoadTokenEvents(string accountKey, DateTimeOffset? startUtc = null, DateTimeOffset? endUtc = null, int maxRows = 20_000)
    {
        ValidateAccountKey(accountKey); ValidateLimit(maxRows);
        // Missing bounds widen to the full range. The start is inclusive but the end is exclusive,
        // unlike LoadTokenHistoryInterval.
        var start = (startUtc ?? DateTimeOffset.MinValue).ToUniversalTime(); var end = (endUtc ?? DateTimeOffset.MaxValue).ToUniversalTime();
        if (end < start) throw new ArgumentException("The token-event interval is reversed.");
        return Read(connection =>
        {
            // Takes the newest maxRows events, using event_id to break ties, then returns them
            // oldest-first.
            using var command = Command(connection, null, "SELECT payload FROM (SELECT event_id,timestamp_ticks,payload FROM token_events\nWHERE account_key=$account AND timestamp_ticks>=$start AND timestamp_ticks<$end\nORDER BY timestamp_ticks DESC,event_id DESC LIMIT $limit) ORDER BY timestamp_ticks,event_id;", ("$account", accountKey), ("$start", start.UtcTicks), ("$end", end.UtcTicks), ("$limit", maxRows));
            return ReadPayloads<TokenUsageEvent>(command);
        });
    }

}
