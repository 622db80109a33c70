/*
 * Checks that a SQLite file belongs to this store and has the expected shape, and supplies the
 * command, JSON, hashing and normalization helpers that the rest of UsageStore relies on.
 * Ownership is judged from the application id and user_version. Integrity is judged by quick_check
 * and foreign_key_check. Schema validation layers table, JSON-payload, snapshot-checksum and
 * decimal-text checks by version. Command, Execute and Scalar share one way of attaching an
 * optional transaction and binding null as SQL NULL. The Protect methods redact and truncate free
 * text, move times to UTC, drop negative quantities and, for token events, downgrade unsupported
 * exact claims and derive a stable id.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Normetix.AiUsage.Core;

public sealed partial class UsageStore
{
    /// <summary>
    /// An owner of 0 or ApplicationId passes. At version 0 the file must have no user tables, so
    /// only an empty file is adopted. At any positive version all five base tables must exist; the
    /// names are distinct, so the count is exactly 5 only when none is missing.
    /// </summary>
    private static void ValidateOwnership(SqliteConnection connection, int version, int owner)
    {
        if (owner is not (0 or ApplicationId)) throw new InvalidDataException("The database belongs to another application; it was not changed.");
        // The NOT LIKE filter skips SQLite's internal tables such as sqlite_sequence, so they do
        // not count as user tables.
        var tables = Convert.ToInt64(Scalar(connection, null, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%';")!, CultureInfo.InvariantCulture);
        if (version == 0 && tables != 0) throw new InvalidDataException("An unrecognized local database was found; it was not changed.");
        if (version > 0 && Convert.ToInt64(Scalar(connection, null, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('settings','snapshots','window_observations','threads','schedules');")!, CultureInfo.InvariantCulture) != 5) throw new InvalidDataException("The local database schema is not recognized; it was not changed.");
    }

    /// <summary>
    /// Scalar returns the first column of the first row. quick_check yields the single text "ok"
    /// only when no problem is found, so any other value fails. foreign_key_check returns one row
    /// per violation, so reading even one row fails the check.
    /// </summary>
    private static void ValidateIntegrity(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        if (!string.Equals(Scalar(connection, transaction, "PRAGMA quick_check;") as string, "ok", StringComparison.Ordinal)) throw new InvalidDataException("Local database integrity validation failed.");
        using var foreign = Command(connection, transaction, "PRAGMA foreign_key_check;");
        using var rows = foreign.ExecuteReader();
        if (rows.Read()) throw new InvalidDataException("Local database relationship validation failed.");
    }

    /// <summary>
    /// Accepts only a database already at CurrentSchemaVersion. It then runs the layered
    /// per-version checks, confirms each v3 table by name, requires the version-3 row in
    /// schema_migrations, and finally checks the decimal text columns.
    /// </summary>
    private static void ValidateSchema(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        var version = Convert.ToInt32(Scalar(connection, transaction, "PRAGMA user_version;")!, CultureInfo.InvariantCulture);
        if (version != CurrentSchemaVersion) throw new InvalidDataException("The migrated local database version is not correct.");
        ValidateSchemaForVersion(connection, transaction, version);
        foreach (var table in new[] { "plan_periods", "token_events", "pricing_profiles", "cost_events", "limit_rules", "limit_events", "managed_jobs", "policy_latches", "usage_overrides", "data_gaps", "source_coverage" })
        {
            // The table name is bound as a parameter here because it is compared as a value;
            // elsewhere names are interpolated from fixed literal arrays.
            if (Convert.ToInt64(Scalar(connection, transaction, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$table;", ("$table", table))!, CultureInfo.InvariantCulture) != 1) throw new InvalidDataException("A required v3 local database table is missing.");
        }
        if (Convert.ToInt64(Scalar(connection, transaction, "SELECT COUNT(*) FROM schema_migrations WHERE version=3;")!, CultureInfo.InvariantCulture) != 1) throw new InvalidDataException("The v3 migration audit row is missing.");
        ValidateDecimalColumns(connection, transaction);
    }

    /// <summary>
    /// The checks accumulate by version: v1 payload JSON always, the v2 tables and snapshot
    /// checksums from 2, and the v3 payload and tool-rate JSON from 3. Table names come only from
    /// the literal arrays, never from input.
    /// </summary>
    private static void ValidateSchemaForVersion(SqliteConnection connection, SqliteTransaction? transaction, int version)
    {
        foreach (var table in new[] { "settings", "snapshots", "threads", "schedules" })
        {
            if (Convert.ToInt64(Scalar(connection, transaction, $"SELECT COUNT(*) FROM {table} WHERE NOT json_valid(payload);")!, CultureInfo.InvariantCulture) != 0) throw new InvalidDataException("A local database record failed typed-payload validation.");
        }
        // Both v2 tables must be present, so the count must be exactly 2.
        if (version >= 2 && Convert.ToInt64(Scalar(connection, transaction, "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name IN ('schema_migrations','thread_observations');")!, CultureInfo.InvariantCulture) != 2) throw new InvalidDataException("The schema-v2 local tables are incomplete.");
        if (version >= 3)
        {
            foreach (var table in new[] { "plan_periods", "token_events", "pricing_profiles", "cost_events", "limit_rules", "limit_events", "managed_jobs", "policy_latches", "usage_overrides", "data_gaps", "source_coverage" })
            {
                if (Convert.ToInt64(Scalar(connection, transaction, $"SELECT COUNT(*) FROM {table} WHERE NOT json_valid(payload);")!, CultureInfo.InvariantCulture) != 0) throw new InvalidDataException("A v3 local database record failed JSON validation.");
            }
            if (Convert.ToInt64(Scalar(connection, transaction, "SELECT COUNT(*) FROM pricing_profiles WHERE NOT json_valid(tool_rates_json);")!, CultureInfo.InvariantCulture) != 0) throw new InvalidDataException("A pricing tool-rate record failed JSON validation.");
        }
        if (version >= 2)
        {
            // Each snapshot's payload is rehashed with PayloadHash and compared ordinally, so a
            // stored hash must be the same lowercase hex text to match.
            using var command = Command(connection, transaction, "SELECT payload,payload_sha256 FROM snapshots;");
            using var reader = command.ExecuteReader();
            while (reader.Read()) if (!string.Equals(PayloadHash(reader.GetString(0)), reader.GetString(1), StringComparison.Ordinal)) throw new InvalidDataException("A local snapshot checksum did not validate.");
        }
    }

    /// <summary>
    /// Each listed column must hold text rather than a REAL or INTEGER value. That text must parse
    /// under invariant NumberStyles.Number and must not be negative. For example, "12.5" passes,
    /// "-1" fails, and "1e3" fails because Number allows no exponent. NULLs are skipped by the
    /// query.
    /// </summary>
    private static void ValidateDecimalColumns(SqliteConnection connection, SqliteTransaction? transaction)
    {
        foreach (var (table, column) in new[] { ("plan_periods", "plan_multiplier_text"), ("plan_periods", "subscription_price_text"), ("pricing_profiles", "input_rate_text"), ("pricing_profiles", "cached_input_rate_text"), ("pricing_profiles", "cache_write_rate_text"), ("pricing_profiles", "output_rate_text"), ("pricing_profiles", "long_input_rate_text"), ("pricing_profiles", "long_cached_input_rate_text"), ("pricing_profiles", "long_cache_write_rate_text"), ("pricing_profiles", "long_output_rate_text"), ("cost_events", "amount_text"), ("cost_events", "input_cost_text"), ("cost_events", "cached_input_cost_text"), ("cost_events", "cache_write_cost_text"), ("cost_events", "output_cost_text"), ("cost_events", "tool_cost_text"), ("cost_events", "api_equivalent_cost_text"), ("limit_rules", "threshold_text"), ("limit_rules", "preflight_reserve_text"), ("limit_rules", "maximum_output_allowance_text"), ("limit_rules", "minimum_remaining_budget_text"), ("limit_rules", "maximum_possible_overshoot_text"), ("limit_events", "metric_value_text"), ("limit_events", "threshold_text"), ("managed_jobs", "reserved_amount_text"), ("policy_latches", "metric_value_text"), ("policy_latches", "threshold_text") })
        {
            using var command = Command(connection, transaction, $"SELECT {column} FROM {table} WHERE {column} IS NOT NULL;");
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // GetFieldType reports the type of the value in the current row, so a number
                // stored without text affinity fails even if its value would be valid.
                if (reader.GetFieldType(0) != typeof(string) || !decimal.TryParse(reader.GetString(0), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) || parsed < 0) throw new InvalidDataException("A persisted decimal is not canonical nonnegative invariant text.");
            }
        }
    }

    /// <summary>
    /// The caller owns and disposes the returned command. A null parameter value is replaced with
    /// DBNull.Value so it binds as SQL NULL.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection connection, SqliteTransaction? transaction, string sql,
        params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        foreach (var parameter in parameters) command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
        return command;
    }

    /// <summary>
    /// Returns the number of rows affected as reported by ExecuteNonQuery.
    /// </summary>
    private static int Execute(SqliteConnection connection, SqliteTransaction? transaction, string sql,
        params (string Name, object? Value)[] parameters)
    {
        using var command = Command(connection, transaction, sql, parameters);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns null when the query yields no row. The callers above use COUNT queries, which always
    /// return one row, and convert the boxed Int64 through Convert.
    /// </summary>
    private static object? Scalar(SqliteConnection connection, SqliteTransaction? transaction, string sql,
        params (string Name, object? Value)[] parameters)
    {
        using var command = Command(connection, transaction, sql, parameters);
        return command.ExecuteScalar();
    }

    /// <summary>
    /// A JSON literal null yields a null object and is rejected as empty. Malformed JSON is
    /// rethrown as InvalidDataException, so corrupt rows surface as one exception type.
    /// </summary>
    private static T Deserialize<T>(string payload)
    {
        try { return JsonSerializer.Deserialize<T>(payload, ProductInfo.Json) ?? throw new InvalidDataException("A local record is empty."); }
        catch (JsonException) { throw new InvalidDataException("A local typed record could not be read; no value was invented."); }
    }

    private static string Serialize<T>(T value) => JsonSerializer.Serialize(value, ProductInfo.Json);

    /// <summary>
    /// Reads column 0 of every row. The first unreadable payload throws, so no partial list is
    /// returned.
    /// </summary>
    private static IReadOnlyList<T> ReadPayloads<T>(SqliteCommand command)
    {
        using var reader = command.ExecuteReader();
        var values = new List<T>();
        while (reader.Read()) values.Add(Deserialize<T>(reader.GetString(0)));
        return values;
    }

    /// <summary>
    /// The SQL must reference $account, which is bound to accountKey. Otherwise this behaves like
    /// the overload above.
    /// </summary>
    private static IReadOnlyList<T> ReadPayloads<T>(SqliteConnection connection, SqliteTransaction? transaction, string sql, string accountKey)
    {
        using var command = Command(connection, transaction, sql, ("$account", accountKey));
        using var reader = command.ExecuteReader();
        var values = new List<T>();
        while (reader.Read()) values.Add(Deserialize<T>(reader.GetString(0)));
        return values;
    }

    /// <summary>
    /// Hashes the UTF-8 bytes with SHA-256 and returns 64 lowercase hex characters. The snapshot
    /// checksum check compares against exactly this form.
    /// </summary>
    private static string PayloadHash(string payload) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();

    /// <summary>
    /// Fields are joined with newlines and null becomes "&lt;null&gt;", so null and empty differ.
    /// For example, ("a", null, "") hashes the text "a\n&lt;null&gt;\n".
    /// </summary>
    private static string StableId(params string?[] fields) => PayloadHash(string.Join('\n', fields.Select(static value => value ?? "<null>")));

    /// <summary>
    /// Ticks are read as UTC, matching Ticks below, which stores UtcTicks. A null input stays null.
    /// </summary>
    private static DateTimeOffset FromTicks(long ticks) => new(ticks, TimeSpan.Zero);

    private static long? Ticks(DateTimeOffset? value) => value?.ToUniversalTime().UtcTicks;

    /// <summary>
    /// G29 with the invariant culture drops trailing zeros and always uses a dot, so 1.500m is
    /// written as "1.5".
    /// </summary>
    private static string DecimalText(decimal value) => value.ToString("G29", CultureInfo.InvariantCulture);

    private static string? DecimalText(decimal? value) => value?.ToString("G29", CultureInfo.InvariantCulture);

    /// <summary>
    /// Unlike the TryParse in validation, this throws on text that does not parse.
    /// </summary>
    private static decimal ParseDecimal(string value) => decimal.Parse(value, NumberStyles.Number, CultureInfo.InvariantCulture);

    /// <summary>
    /// Requires exactly 64 hex digits of either case, the length of a SHA-256 hex digest such as
    /// PayloadHash produces. Null also fails.
    /// </summary>
    private static void ValidateAccountKey(string value)
    {
        if (value is null || value.Length != 64 || value.Any(static c => !Uri.IsHexDigit(c))) throw new ArgumentException("A salted, opaque account key is required; raw account identifiers are not accepted.", nameof(value));
    }

    /// <summary>
    /// An id must be 1 to 512 characters, not all whitespace, with no control characters and no
    /// '@'. Any value containing '@', such as an email address, is refused.
    /// </summary>
    private static void ValidateLocalId(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 512 || value.Contains('@') || value.Any(char.IsControl)) throw new ArgumentException("A valid local metadata identifier is required.", nameof(value));
    }

    /// <summary>
    /// The range is inclusive, so 0 and 200000 are both accepted.
    /// </summary>
    private static void ValidateLimit(int value) { if (value is < 0 or > 200_000) throw new ArgumentOutOfRangeException(nameof(value)); }

    /// <summary>
    /// Redaction runs before truncation, so the limit counts redacted characters. Output can exceed
    /// the limit by the 12-character suffix: with a limit of 16, a 20-character redacted text
    /// becomes 16 characters plus " [truncated]", which is 28 characters.
    /// </summary>
    private static string Metadata(string value, int limit = 4096)
    {
        var redacted = Privacy.RedactSecretsAndEmails(value);
        return redacted.Length <= limit ? redacted : redacted[..limit] + " [truncated]";
    }

    private static string? OptionalMetadata(string? value, int limit = 4096) => value is null ? null : Metadata(value, limit);

    /// <summary>
    /// Source is always redacted, while a null Note or Formula stays null.
    /// </summary>
    private static DataOrigin ProtectOrigin(DataOrigin origin) => origin with { Source = Metadata(origin.Source), Note = OptionalMetadata(origin.Note), Formula = OptionalMetadata(origin.Formula) };

    private static string? OptionalLocalId(string? value) { if (value is null) return null; ValidateLocalId(value); return value; }

    /// <summary>
    /// Both null and negative values become null. For example, -5 gives null and 0 stays 0.
    /// </summary>
    private static decimal? NonNegative(decimal? value) => value is >= 0 ? value : null;

    /// <summary>
    /// Yields the eight fixed rates first and then every tool rate, lazily, in dictionary
    /// enumeration order.
    /// </summary>
    private static IEnumerable<decimal> PricingDecimals(PricingProfile profile)
    {
        yield return profile.InputRatePerMillion;
        yield return profile.CachedInputRatePerMillion;
        yield return profile.CacheWriteRatePerMillion;
        yield return profile.OutputRatePerMillion;
        yield return profile.LongContextInputRatePerMillion;
        yield return profile.LongContextCachedInputRatePerMillion;
        yield return profile.LongContextCacheWriteRatePerMillion;
        yield return profile.LongContextOutputRatePerMillion;
        foreach (var value in profile.ToolRates.Values) yield return value;
    }

    /// <summary>
    /// Currency is truncated to 16 characters before upper-casing. All timestamps are converted to
    /// a zero offset, and nullable end and close times stay null.
    /// </summary>
    private static PlanPeriod ProtectPlanPeriod(PlanPeriod period) => period with
    {
        PlanName = Metadata(period.PlanName, 256),
        PlanTier = Metadata(period.PlanTier, 128),
        BillingCurrency = Metadata(period.BillingCurrency, 16).ToUpperInvariant(),
        PlanSource = Metadata(period.PlanSource, 1024),
        StartUtc = period.StartUtc.ToUniversalTime(),
        EndUtc = period.EndUtc?.ToUniversalTime(),
        ConfirmationTimestampUtc = period.ConfirmationTimestampUtc.ToUniversalTime(),
        ClosedAtUtc = period.ClosedAtUtc?.ToUniversalTime(),
        Origin = ProtectOrigin(period.Origin)
    };

    /// <summary>
    /// Tool rates below zero are dropped. Keys are redacted and cut to 128 characters, so distinct
    /// keys can merge; when they do, the last one in enumeration order keeps its rate.
    /// </summary>
    private static PricingProfile ProtectPricingProfile(PricingProfile profile) => profile with
    {
        ProfileName = Metadata(profile.ProfileName, 256),
        Model = Metadata(profile.Model, 128),
        ServiceTier = Metadata(profile.ServiceTier, 80),
        ContextClass = Metadata(profile.ContextClass, 80),
        ToolRates = profile.ToolRates.Where(static item => item.Value >= 0).Select(static item => new KeyValuePair<string, decimal>(Metadata(item.Key, 128), item.Value))
            .GroupBy(static item => item.Key, StringComparer.Ordinal).ToDictionary(static group => group.Key, static group => group.Last().Value, StringComparer.Ordinal),
        EffectiveAtUtc = profile.EffectiveAtUtc.ToUniversalTime(),
        ExpiresAtUtc = profile.ExpiresAtUtc?.ToUniversalTime(),
        SourceUrl = Metadata(profile.SourceUrl, 2048),
        LastVerifiedAtUtc = profile.LastVerifiedAtUtc.ToUniversalTime()
    };

    /// <summary>
    /// Requires a nonzero timestamp and valid optional ids, otherwise it throws. Negative counts
    /// become null. Managed holds only with a job id. Exact needs the claim, managed ownership, all
    /// six counts, cached ≤ input, reasoning ≤ output and total ≥ input + output. For example,
    /// input 100, cached 40, output 50, reasoning 10 and total 150 stays exact, while a total of
    /// 140 does not. CacheWrite must be present but is not compared.
    /// </summary>
    private static TokenUsageEvent ProtectTokenEvent(TokenUsageEvent usage)
    {
        if (usage.TimestampUtc == default) throw new ArgumentException("A token event requires a receipt timestamp.", nameof(usage));
        var jobId = OptionalLocalId(usage.ManagedJobId);
        var threadId = OptionalLocalId(usage.ThreadId);
        var turnId = OptionalLocalId(usage.TurnId);
        var input = NonNegative(usage.InputTokens);
        var cached = NonNegative(usage.CachedInputTokens);
        var cacheWrite = NonNegative(usage.CacheWriteTokens);
        var output = NonNegative(usage.OutputTokens);
        var reasoning = NonNegative(usage.ReasoningTokens);
        var total = NonNegative(usage.TotalTokens);
        var managedOwned = usage.Managed && jobId is not null;
        var categoriesValid = input is not null && cached is not null && cacheWrite is not null && output is not null && reasoning is not null && total is not null
                              && cached <= input && reasoning <= output && total >= input + output;
        var exact = usage.Exact && managedOwned && categoriesValid;
        var origin = ProtectOrigin(usage.Origin);
        // An unsupported exact claim is downgraded rather than rejected: the event is kept, with
        // its origin marked Incomplete and the reason recorded in Note.
        if (usage.Exact && !exact) origin = origin with { Kind = "Incomplete", Note = "Exact attribution was rejected because managed ownership or complete consistent token categories were unavailable." };
        // Same rule as tool rates: negative counts are dropped and the last duplicate after key
        // truncation wins.
        var toolUsage = usage.ToolUsage.Where(static item => item.Value >= 0).Select(static item => new KeyValuePair<string, long>(Metadata(item.Key, 128), item.Value))
            .GroupBy(static item => item.Key, StringComparer.Ordinal).ToDictionary(static group => group.Key, static group => group.Last().Value, StringComparer.Ordinal);
        var protectedUsage = usage with
        {
            ManagedJobId = jobId,
            ThreadId = threadId,
            TurnId = turnId,
            TimestampUtc = usage.TimestampUtc.ToUniversalTime(),
            Model = OptionalMetadata(usage.Model, 128),
            ServiceTier = OptionalMetadata(usage.ServiceTier, 80),
            ContextClass = OptionalMetadata(usage.ContextClass, 80),
            InputTokens = input,
            CachedInputTokens = cached,
            CacheWriteTokens = cacheWrite,
            OutputTokens = output,
            ReasoningTokens = reasoning,
            TotalTokens = total,
            ToolUsage = toolUsage,
            SourceHost = Metadata(usage.SourceHost, 256),
            Managed = managedOwned,
            Exact = exact,
            Origin = origin
        };
        // A caller-supplied id is kept unchanged. A blank one is derived from the protected
        // fields, so it reflects redacted and truncated text. TimestampUtc is not among those
        // fields, so events matching in every listed field share an id.
        var eventId = usage.EventId;
        if (string.IsNullOrWhiteSpace(eventId))
        {
            // Tool usage is sorted by key ordinally before joining, so dictionary order cannot
            // change the derived id.
            eventId = StableId("token-event-v1", protectedUsage.AccountKey, protectedUsage.ManagedJobId, protectedUsage.ThreadId, protectedUsage.TurnId, protectedUsage.InputTokens?.ToString(CultureInfo.InvariantCulture), protectedUsage.CachedInputTokens?.ToString(CultureInfo.InvariantCulture), protectedUsage.CacheWriteTokens?.ToString(CultureInfo.InvariantCulture), protectedUsage.OutputTokens?.ToString(CultureInfo.InvariantCulture), protectedUsage.ReasoningTokens?.ToString(CultureInfo.InvariantCulture), protectedUsage.TotalTokens?.ToString(CultureInfo.InvariantCulture), protectedUsage.Model, protectedUsage.ServiceTier, protectedUsage.SourceHost,
                string.Join(";", toolUsage.OrderBy(static item => item.Key, StringComparer.Ordinal).Select(static item => item.Key + "=" + item.Value.ToString(CultureInfo.InvariantCulture))));
        }
        // A derived id is 64 hex characters and always passes. A caller id may still throw here.
        ValidateLocalId(eventId);
        return protectedUsage with { EventId = eventId };
    }
}
