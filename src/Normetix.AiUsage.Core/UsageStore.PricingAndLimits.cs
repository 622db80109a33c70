/*
 * Validates and stores pricing profiles, cost events, limit rules and limit events in SQLite, each
 * as a serialized payload alongside columns that mirror its key fields and decimal values written
 * as text through DecimalText. Pricing profiles and limit rules are upserts keyed by ID that
 * replace every stored column, while cost and limit events are insert-only and a repeated ID
 * leaves the first row untouched and reports false. Each save checks IDs, account keys, timestamps
 * and sign rules on the caller's object before protecting it, so invalid input throws before any
 * write. The time-ordered loaders select the newest rows under the limit in a subquery and then
 * re-sort them ascending.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Normetix.AiUsage.Core;

/// <summary>Stores immutable metadata retention, pricing, limit, and policy events.</summary>
public sealed partial class UsageStore
{
    /// <summary>Creates or replaces one pricing profile snapshot.</summary>
    /// <param name="profile">A nonnegative decimal pricing snapshot.</param>
    /// <exception cref="ArgumentNullException">The profile is null.</exception>
    public void SavePricingProfile(PricingProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The profile ID is validated before any other field so a malformed ID fails first.
        ValidateLocalId(profile.Id);
        // A default effective time is rejected, and an expiry must fall strictly after the
        // effective time; an expiry equal to the effective time counts as unordered and throws.
        if (profile.EffectiveAtUtc == default ||
            (profile.ExpiresAtUtc is { } expires && expires <= profile.EffectiveAtUtc))
        {
            throw new ArgumentException(
                "A pricing profile requires ordered effective boundaries.",
                nameof(profile));
        }

        // Every decimal returned by PricingDecimals is checked, and a single negative value
        // rejects the whole profile; zero rates are allowed.
        if (PricingDecimals(profile).Any(static value => value < 0m))
        {
            throw new ArgumentOutOfRangeException(
                nameof(profile),
                "Pricing rates must be nonnegative.");
        }

        // Validation uses the caller's profile, and only the protected copy is written, so the
        // stored columns and payload come from the same object.
        var clean = ProtectPricingProfile(profile);
        Write(connection =>
        {
            // On an existing ID every column, including model, tier and both rate sets, is
            // overwritten with the new values, so a re-save fully replaces the previous snapshot
            // rather than merging with it.
            Execute(
                connection,
                null,
                """
                INSERT INTO pricing_profiles(id,model,service_tier,context_class,effective_at_ticks,expires_at_ticks,input_rate_text,cached_input_rate_text,
                    cache_write_rate_text,output_rate_text,long_input_rate_text,long_cached_input_rate_text,long_cache_write_rate_text,long_output_rate_text,tool_rates_json,payload)
                VALUES($id,$model,$tier,$context,$effective,$expires,$input,$cached,$write,$output,$longInput,$longCached,$longWrite,$longOutput,$tools,$payload)
                ON CONFLICT(id) DO UPDATE SET model=excluded.model,service_tier=excluded.service_tier,context_class=excluded.context_class,
                    effective_at_ticks=excluded.effective_at_ticks,expires_at_ticks=excluded.expires_at_ticks,input_rate_text=excluded.input_rate_text,
                    cached_input_rate_text=excluded.cached_input_rate_text,cache_write_rate_text=excluded.cache_write_rate_text,
                    output_rate_text=excluded.output_rate_text,long_input_rate_text=excluded.long_input_rate_text,
                    long_cached_input_rate_text=excluded.long_cached_input_rate_text,long_cache_write_rate_text=excluded.long_cache_write_rate_text,
                    long_output_rate_text=excluded.long_output_rate_text,tool_rates_json=excluded.tool_rates_json,payload=excluded.payload;
                """,
                ("$id", clean.Id),
                ("$model", clean.Model),
                ("$tier", clean.ServiceTier),
                ("$context", clean.ContextClass),
                ("$effective", clean.EffectiveAtUtc.UtcTicks),
                ("$expires", Ticks(clean.ExpiresAtUtc)),
                ("$input", DecimalText(clean.InputRatePerMillion)),
                ("$cached", DecimalText(clean.CachedInputRatePerMillion)),
                ("$write", DecimalText(clean.CacheWriteRatePerMillion)),
                ("$output", DecimalText(clean.OutputRatePerMillion)),
                ("$longInput", DecimalText(clean.LongContextInputRatePerMillion)),
                ("$longCached", DecimalText(clean.LongContextCachedInputRatePerMillion)),
                ("$longWrite", DecimalText(clean.LongContextCacheWriteRatePerMillion)),
                ("$longOutput", DecimalText(clean.LongContextOutputRatePerMillion)),
                ("$tools", Serialize(clean.ToolRates)),
                ("$payload", Serialize(clean)));
        });
    }

    /// <summary>Loads pricing snapshots in effective order, optionally only for one model.</summary>
    public IReadOnlyList<PricingProfile> LoadPricingProfiles(
        string? model = null,
        int maxRows = 1000)
    {
        ValidateLimit(maxRows);
        // A null model leaves the parameter null so the query's IS NULL branch disables the
        // filter; a given model is passed through Metadata with 128 before comparison.
        var safeModel = model is null ? null : Metadata(model, 128);
        return Read(connection =>
        {
            using var command = Command(
                connection,
                null,
                """
                SELECT payload FROM (SELECT id,effective_at_ticks,payload FROM pricing_profiles
                WHERE $model IS NULL OR model=$model ORDER BY effective_at_ticks DESC,id DESC LIMIT $limit)
                ORDER BY effective_at_ticks,id;
                """,
                ("$model", safeModel),
                ("$limit", maxRows));
            return ReadPayloads<PricingProfile>(command);
        });
    }

    /// <summary>Deletes one pricing snapshot. Returns false when it did not exist.</summary>
    public bool DeletePricingProfile(string id)
    {
        ValidateLocalId(id);
        var changed = false;
        // Execute returns the affected row count, so the result is true only when a row was
        // actually deleted.
        Write(connection =>
            changed = Execute(
                connection,
                null,
                "DELETE FROM pricing_profiles WHERE id=$id;",
                ("$id", id)) > 0);
        return changed;
    }

    /// <summary>Saves one preallocated cost event. A duplicate ID leaves the original unchanged.</summary>
    public bool SaveCostEvent(UsageCostEvent cost)
    {
        ArgumentNullException.ThrowIfNull(cost);
        ValidateAccountKey(cost.AccountKey);
        ValidateLocalId(cost.Id);
        // A default timestamp or a negative amount throws; a zero amount is accepted.
        if (cost.TimestampUtc == default || cost.Amount < 0m)
        {
            throw new ArgumentException(
                "A cost event requires a timestamp and a nonnegative amount.",
                nameof(cost));
        }

        var clean = ProtectCostEvent(cost);
        var inserted = false;
        Write(connection =>
        {
            // ON CONFLICT DO NOTHING affects no rows for an existing ID, so Execute returns 0 and
            // the result is false even when the new event differs from the stored one.
            inserted = Execute(
                connection,
                null,
                """
                INSERT INTO cost_events(id,account_key,token_event_id,pricing_profile_id,timestamp_ticks,metric,amount_text,currency,input_cost_text,
                    cached_input_cost_text,cache_write_cost_text,output_cost_text,tool_cost_text,api_equivalent_cost_text,payload)
                VALUES($id,$account,$token,$pricing,$at,$metric,$amount,$currency,$input,$cached,$write,$output,$tool,$api,$payload) ON CONFLICT(id) DO NOTHING;
                """,
                ("$id", clean.Id),
                ("$account", clean.AccountKey),
                ("$token", clean.TokenEventId),
                ("$pricing", clean.PricingProfileId),
                ("$at", clean.TimestampUtc.UtcTicks),
                ("$metric", (int)clean.Metric),
                ("$amount", DecimalText(clean.Amount)),
                ("$currency", clean.Currency),
                ("$input", DecimalText(clean.Breakdown.InputCost)),
                ("$cached", DecimalText(clean.Breakdown.CachedInputCost)),
                ("$write", DecimalText(clean.Breakdown.CacheWriteCost)),
                ("$output", DecimalText(clean.Breakdown.OutputCost)),
                ("$tool", DecimalText(clean.Breakdown.ToolCost)),
                ("$api", DecimalText(clean.Breakdown.ApiEquivalentCost)),
                ("$payload", Serialize(clean))) > 0;
        });
        return inserted;
    }

    /// <summary>Loads one account's cost events by event time.</summary>
    public IReadOnlyList<UsageCostEvent> LoadCostEvents(
        string accountKey,
        DateTimeOffset? startUtc = null,
        DateTimeOffset? endUtc = null,
        int maxRows = 20_000)
    {
        ValidateAccountKey(accountKey);
        ValidateLimit(maxRows);
        // Missing bounds widen to the full DateTimeOffset range, so omitting both loads the newest
        // events up to the limit.
        var start = (startUtc ?? DateTimeOffset.MinValue).ToUniversalTime();
        var end = (endUtc ?? DateTimeOffset.MaxValue).ToUniversalTime();
        // Equal bounds pass this check but return nothing, because the query keeps timestamps at
        // or after start and strictly before end.
        if (end < start)
        {
            throw new ArgumentException("The cost-event interval is reversed.");
        }

        return Read(connection =>
        {
            using var command = Command(
                connection,
                null,
                """
                SELECT payload FROM (SELECT id,timestamp_ticks,payload FROM cost_events
                WHERE account_key=$account AND timestamp_ticks>=$start AND timestamp_ticks<$end
                ORDER BY timestamp_ticks DESC,id DESC LIMIT $limit) ORDER BY timestamp_ticks,id;
                """,
                ("$account", accountKey),
                ("$start", start.UtcTicks),
                ("$end", end.UtcTicks),
                ("$limit", maxRows));
            return ReadPayloads<UsageCostEvent>(command);
        });
    }

    /// <summary>Creates or edits one deterministic limit rule.</summary>
    public void SaveLimitRule(LimitRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ValidateAccountKey(rule.AccountKey);
        ValidateLocalId(rule.Id);
        // The threshold must be strictly positive while the reserve, output allowance, remaining
        // budget and overshoot may be zero but not negative.
        if (rule.Threshold <= 0m ||
            rule.PreflightReserve < 0m ||
            rule.MaximumOutputAllowance < 0m ||
            rule.MinimumRemainingBudget < 0m ||
            rule.MaximumPossibleOvershoot < 0m)
        {
            throw new ArgumentOutOfRangeException(
                nameof(rule),
                "Policy thresholds and reserves must be nonnegative and the threshold must be positive.");
        }

        var clean = ProtectLimitRule(rule);
        // The upsert also rewrites account_key, so saving an existing rule ID under another
        // account moves that rule to the new account.
        Write(connection =>
            Execute(
                connection,
                null,
                """
                INSERT INTO limit_rules(id,account_key,enabled,metric,threshold_text,preflight_reserve_text,maximum_output_allowance_text,
                    minimum_remaining_budget_text,maximum_possible_overshoot_text,priority,group_id,group_mode,payload)
                VALUES($id,$account,$enabled,$metric,$threshold,$reserve,$maxOutput,$minimum,$overshoot,$priority,$group,$mode,$payload)
                ON CONFLICT(id) DO UPDATE SET account_key=excluded.account_key,enabled=excluded.enabled,metric=excluded.metric,
                    threshold_text=excluded.threshold_text,preflight_reserve_text=excluded.preflight_reserve_text,
                    maximum_output_allowance_text=excluded.maximum_output_allowance_text,minimum_remaining_budget_text=excluded.minimum_remaining_budget_text,
                    maximum_possible_overshoot_text=excluded.maximum_possible_overshoot_text,priority=excluded.priority,
                    group_id=excluded.group_id,group_mode=excluded.group_mode,payload=excluded.payload;
                """,
                ("$id", clean.Id),
                ("$account", clean.AccountKey),
                ("$enabled", clean.Enabled ? 1 : 0),
                ("$metric", (int)clean.Metric),
                ("$threshold", DecimalText(clean.Threshold)),
                ("$priority", clean.Priority),
                ("$reserve", DecimalText(clean.PreflightReserve)),
                ("$maxOutput", DecimalText(clean.MaximumOutputAllowance)),
                ("$minimum", DecimalText(clean.MinimumRemainingBudget)),
                ("$overshoot", DecimalText(clean.MaximumPossibleOvershoot)),
                ("$group", clean.GroupId),
                ("$mode", (int)clean.GroupMode),
                ("$payload", Serialize(clean))));
    }

    /// <summary>Loads enabled or complete deterministic limit rules.</summary>
    public IReadOnlyList<LimitRule> LoadLimitRules(
        string accountKey,
        bool enabledOnly = false,
        int maxRows = 1000)
    {
        ValidateAccountKey(accountKey);
        ValidateLimit(maxRows);
        return Read(connection =>
        {
            using var command = Command(
                connection,
                null,
                """
                SELECT payload FROM limit_rules WHERE account_key=$account AND ($enabled=0 OR enabled=1)
                ORDER BY priority,id LIMIT $limit;
                """,
                ("$account", accountKey),
                ("$enabled", enabledOnly ? 1 : 0),
                ("$limit", maxRows));
            return ReadPayloads<LimitRule>(command);
        });
    }

    /// <summary>Deletes one limit rule. Returns false when it did not exist.</summary>
    public bool DeleteLimitRule(string id)
    {
        ValidateLocalId(id);
        var changed = false;
        // True only when a rule with this ID existed and its row was removed.
        Write(connection =>
            changed = Execute(
                connection,
                null,
                "DELETE FROM limit_rules WHERE id=$id;",
                ("$id", id)) > 0);
        return changed;
    }

    /// <summary>Records one immutable dry-run/enforcement policy event. A duplicate ID no-ops.</summary>
    public bool SaveLimitEvent(UsageLimitEvent policyEvent)
    {
        ArgumentNullException.ThrowIfNull(policyEvent);
        ValidateAccountKey(policyEvent.AccountKey);
        ValidateLocalId(policyEvent.Id);
        // The rule ID must pass the same local ID check as the event ID before the event can be
        // stored.
        ValidateLocalId(policyEvent.RuleId);
        // A default timestamp or a negative metric value or threshold throws; zero values are
        // accepted.
        if (policyEvent.TimestampUtc == default ||
            policyEvent.MetricValue < 0m ||
            policyEvent.Threshold < 0m)
        {
            throw new ArgumentException(
                "A limit event contains an invalid time or decimal value.",
                nameof(policyEvent));
        }

        var clean = ProtectLimitEvent(policyEvent);
        var inserted = false;
        Write(connection =>
        {
            // As with cost events, a repeated ID inserts nothing and the method returns false,
            // leaving the stored event as first written.
            inserted = Execute(
                connection,
                null,
                """
                INSERT INTO limit_events(id,account_key,rule_id,managed_job_id,timestamp_ticks,decision,action,metric,metric_value_text,threshold_text,payload)
                VALUES($id,$account,$rule,$job,$at,$decision,$action,$metric,$value,$threshold,$payload) ON CONFLICT(id) DO NOTHING;
                """,
                ("$id", clean.Id),
                ("$account", clean.AccountKey),
                ("$rule", clean.RuleId),
                ("$job", clean.ManagedJobId),
                ("$at", clean.TimestampUtc.UtcTicks),
                ("$decision", (int)clean.Decision),
                ("$action", (int)clean.Action),
                ("$metric", (int)clean.Metric),
                ("$value", DecimalText(clean.MetricValue)),
                ("$threshold", DecimalText(clean.Threshold)),
                ("$payload", Serialize(clean))) > 0;
        });
        return inserted;
    }

    /// <summary>Loads one account's policy events by decision time.</summary>
    public IReadOnlyList<UsageLimitEvent> LoadLimitEvents(string accountKey, int maxRows = 20_000)
    {
        ValidateAccountKey(accountKey);
        ValidateLimit(maxRows);
        // The table and ordering column are passed to LoadAccountPayloads, so policy events are
        // ordered by their timestamp_ticks column.
        return LoadAccountPayloads<UsageLimitEvent>(
            "limit_events",
            "timestamp_ticks",
            accountKey,
            maxRows);
    }
}
