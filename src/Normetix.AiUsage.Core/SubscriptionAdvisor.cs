/*
 * Derives a renewal date and a usage-based plan recommendation from a recorded plan period, stored
 * window observations and the current rate-limit buckets. Renewal tries a user-entered date first,
 * then the period end, then a monthly estimate from the period start, with each date taken in the
 * caller's zone. Recommend keeps the account's rows within the period and groups each window
 * kind's rows into reset cycles through ReadCycle. It takes the highest peak or projected
 * end-of-cycle usage as demand and picks the smallest tier that keeps scaled demand at or below 80
 * percent. Each early exit keeps the current plan and gives a rationale for the check that failed.
 */
namespace Normetix.AiUsage.Core;

public static class SubscriptionAdvisor
{
    public const string CapacitySource = "https://learn.chatgpt.com/docs/pricing";
    public static readonly DateOnly CapacityVerifiedDate = new(2026, 9, 9);
    /// <summary>
    /// Multipliers give capacity relative to the first tier. The ascending order matters because
    /// Recommend takes the first tier that fits and falls back to the last.
    /// </summary>
    private static readonly (string Tier, double Multiplier)[] Tiers = [("Plus", 1), ("Pro 5x", 5), ("Pro 20x", 20)];
    /// <summary>
    /// Fresh accepts a timestamp only if it is not after now and at most this old.
    /// </summary>
    private static readonly TimeSpan Freshness = TimeSpan.FromMinutes(30);

    public static SubscriptionRenewal Renewal(
        DateOnly? userRenewalDate,
        PlanPeriod period,
        DateTimeOffset now,
        TimeZoneInfo zone)
    {
        // Today in the caller's zone, so IsPast and the monthly estimate follow the local calendar
        // day rather than the UTC one.
        var localToday = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime);
        if (userRenewalDate is { } userDate)
        {
            return new SubscriptionRenewal
            {
                Date = userDate,
                Source = "user",
                IsPast = userDate < localToday,
                Note = "‏تاریخ اعلام‌شده توسط شما؛ تأیید مستقل صورتحساب نیست."
            };
        }
        // With no period, a default start or a start after now, no date can be derived, so the
        // result carries only a note.
        if (period is null || period.StartUtc == default || period.StartUtc > now) return new SubscriptionRenewal { Note = "‏تاریخ تمدید در منبع موجود نیست؛ تاریخ دقیق را از صورتحساب ثبت کنید." };
        // An end that is not after the start is ignored and falls through to the closed check or
        // the monthly estimate.
        if (period.EndUtc is { } end && end > period.StartUtc)
        {
            var localEnd = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(end, zone).DateTime);
            return new SubscriptionRenewal { Date = localEnd, Source = "period", IsPast = localEnd < localToday, Note = "‏پایان دورهٔ ثبت‌شده؛ فقط در صورت تطابق با صورتحساب، تاریخ تمدید است." };
        }
        // A closed period without a usable end returns only a note instead of a monthly estimate.
        if (period.ClosedAtUtc is not null) return new SubscriptionRenewal { Note = "‏دورهٔ ثبت‌شده بسته شده است؛ تاریخ تمدید دورهٔ فعال مشخص نیست." };
        var localStart = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(period.StartUtc, zone).DateTime);
        // Whole calendar months from start to today, at least one. Example: start 10 Jan and today
        // 20 Mar give 2, so the candidate is 10 Mar. AddMonths clamps the day, so a start on 31
        // Jan gives the last day of February.
        var cycles = Math.Max(1, (localToday.Year - localStart.Year) * 12 + localToday.Month - localStart.Month);
        var candidate = localStart.AddMonths(cycles);
        // One more month always suffices: the first candidate lands in today's month, or in the
        // month after the start when both fall in the same month. A candidate equal to today is
        // kept. In the example, 10 Mar is before 20 Mar, so the result is 10 Apr.
        if (candidate < localToday) candidate = localStart.AddMonths(cycles + 1);
        return new SubscriptionRenewal
        {
            Date = candidate,
            Source = "monthly-estimate",
            Estimated = true,
            Note = "‏تخمین با فرض تمدید ماهانه از آغاز دوره؛ روز صورتحساب رسمی دریافت نشده است."
        };
    }

    public static SubscriptionPlanAdvice Recommend(
        PlanPeriod period,
        IEnumerable<WindowObservation> observations,
        IEnumerable<RateBucket> currentBuckets,
        DateTimeOffset now,
        TimeZoneInfo zone)
    {
        ArgumentNullException.ThrowIfNull(observations);
        ArgumentNullException.ThrowIfNull(currentBuckets);
        // Advice needs a started, active period tied to an account. Without one, nothing is
        // computed.
        if (period is null || period.StartUtc == default || string.IsNullOrWhiteSpace(period.AccountKey) || !period.IsActiveAt(now)) return new SubscriptionPlanAdvice { Rationale = "‏دورهٔ فعال و حساب مرتبط مشخص نیست؛ پیشنهاد مصرف‌محور قابل محاسبه نیست." };
        var tier = Tier(period.PlanTier);
        // A stored multiplier that disagrees with the parsed tier's multiplier is rejected rather
        // than mapped to a nearby tier.
        if (tier is null || period.PlanMultiplier is { } multiplier && multiplier != (decimal)tier.Value.Multiplier) return new SubscriptionPlanAdvice { Rationale = "‏نوع پلن ثبت‌شده با ظرفیت مقایسه‌پذیر تأیید نشده است؛ نگاشت حدسی انجام نمی‌شود." };
        // Each early return below keeps Plan as the current tier. Only the final return sets
        // Status to estimated.
        var advice = new SubscriptionPlanAdvice { Plan = tier.Value.Tier, Status = "keep-current" };
        // The capacity ratios lapse 90 days after CapacityVerifiedDate, judged by the UTC date of
        // now.
        if (DateOnly.FromDateTime(now.UtcDateTime) > CapacityVerifiedDate.AddDays(90)) return advice with { Rationale = "‏حفظ موقت پلن فعلی؛ نسبت ظرفیت پلن‌ها نیازمند تأیید دوباره از منبع رسمی است." };
        var buckets = currentBuckets.ToArray();
        // Exactly one fresh official-live main bucket is required. Having none or having
        // duplicates both stop the advice.
        var codex = buckets.Where(b => b.LimitId == "codex" && b.Origin.Kind == "Official live").ToArray();
        if (codex.Length != 1 || !Fresh(codex[0].Origin.CollectedAt, now)) return advice with { Rationale = "‏حفظ موقت پلن فعلی؛ سهمیهٔ اصلی رسمی و تازه در دست نیست." };
        var bucket = codex[0];
        // Sorting by time lets [^1] below mean the latest row and [0] the earliest.
        var rows = observations
            .Where(o => o.AccountKey == period.AccountKey && o.At >= period.StartUtc && o.At <= now)
            .OrderBy(o => o.At)
            .ToArray();
        var codexRows = rows.Where(o => o.LimitId == "codex").ToArray();
        if (codexRows.Length == 0 || !Fresh(codexRows[^1].At, now)) return advice with { Rationale = "‏حفظ موقت پلن فعلی؛ مشاهدهٔ تازه و قابل مقایسه در این دوره ثبت نشده است." };
        var kinds = new[] { (Kind: "primary", Window: bucket.Primary), (Kind: "secondary", Window: bucket.Secondary) }
            .Where(w => w.Window is not null).ToArray();
        var cycles = new List<Cycle>();
        var reliable = kinds.Length != 0;
        var materiallyInconsistent = false;
        var demand = 0d;
        var hasCredibleDemandSample = false;
        foreach (var (kind, window) in kinds)
        {
            var windowRows = codexRows.Where(r => r.WindowKind == kind).ToArray();
            // Any failure here drops the whole kind: no rows or stale rows, an invalid live
            // percent, a missing reset time, a duration outside 1 to 527040 minutes, or a latest
            // row whose reset time or duration differs from the live window.
            if (windowRows.Length == 0 || !Fresh(windowRows[^1].At, now) || window.UsedPercent is not { } usedPercent || !double.IsFinite(usedPercent) || usedPercent is < 0 or > 100 || window.ResetsAt is null || window.WindowDurationMins is not (> 0L and <= 527040L) || windowRows[^1].ResetsAt != window.ResetsAt || windowRows[^1].WindowDurationMins != window.WindowDurationMins) { reliable = false; materiallyInconsistent = true; continue; }
            // A latest percent that differs from the live bucket still lets the rows feed demand,
            // but it marks coverage unreliable.
            if (windowRows[^1].UsedPercent != usedPercent) { reliable = false; materiallyInconsistent = true; }
            if (windowRows.Any(r => r.WindowDurationMins != window.WindowDurationMins)) { reliable = false; materiallyInconsistent = true; }
            var segmentCycles = new List<Cycle>();
            // Rows sharing a ResetsAt form one reset cycle. A rejected cycle marks the data
            // inconsistent, but the other cycles still count.
            foreach (var cycleRows in windowRows.GroupBy(r => r.ResetsAt))
            {
                var cycle = ReadCycle(cycleRows.ToArray(), now);
                if (cycle is null) { materiallyInconsistent = true; reliable = false; continue; }
                segmentCycles.Add(cycle);
                cycles.Add(cycle);
                // Cycles that began before the period, or whose length differs from the live
                // window, add no demand but stay in the cycles list.
                if (cycle.End - cycle.Duration < period.StartUtc || cycle.Duration != TimeSpan.FromMinutes(window.WindowDurationMins.Value)) continue;
                // Three or more rows spanning at least 30 minutes make the cycle's observed peak a
                // credible demand sample.
                var credibleActivePartial = cycle.Rows.Length >= 3 && cycle.Span >= TimeSpan.FromMinutes(30);
                if (credibleActivePartial)
                {
                    demand = Math.Max(demand, cycle.Peak);
                }
                hasCredibleDemandSample |= credibleActivePartial;
                // A projection is made only for the running cycle that matches the live reset,
                // with at least four rows covering a quarter of its length, no oversized gap and a
                // fresh latest row.
                if (cycle.End > now && cycle.End.ToUnixTimeSeconds() == window.ResetsAt && cycle.Rows.Length >= 4 && cycle.Span >= TimeSpan.FromTicks(cycle.Duration.Ticks / 4) && !HasGap(cycle.Rows, GapLimit(cycle.Duration)) && cycle.Rows[^1].At is var lastAt && Fresh(lastAt, now) && cycle.Rows[^1].UsedPercent is { } usedNow && cycle.Rows[0].UsedPercent is { } usedStart)
                {
                    var spanHours = cycle.Span.TotalHours;
                    // Linear rate in percent per hour, extended to the reset time. Example: 10 to
                    // 40 percent over 3 hours is 10 per hour, and with 2 hours left cycleDemand is
                    // 60. Span is at least a quarter of a positive duration, so it is not zero.
                    var rate = (usedNow - usedStart) / spanHours;
                    var cycleDemand = usedNow + rate * (cycle.End - cycle.Rows[^1].At).TotalHours;
                    if (double.IsFinite(cycleDemand)) demand = Math.Max(demand, cycleDemand);
                }
            }
            // Whole cycles count only if they have ended, began inside the period, and ReadCycle
            // judged them to cover start to end.
            var count = segmentCycles.Count(c => c.End <= now && c.End - c.Duration >= period.StartUtc && c.CredibleWholeCycle);
            // Full coverage for a kind needs two whole cycles, rows spanning seven days that start
            // within 48 hours of the period start, rows on three local dates, and no gap above
            // GapLimit.
            reliable &= count >= 2 && windowRows[^1].At - windowRows[0].At >= TimeSpan.FromDays(7) && windowRows[0].At - period.StartUtc <= TimeSpan.FromHours(48) && windowRows.Select(r => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(r.At, zone).DateTime)).Distinct().Count() >= 3 && !HasGap(windowRows, GapLimit(TimeSpan.FromMinutes(window.WindowDurationMins.Value)));
        }
        if (cycles.Count == 0) return advice with { Rationale = "‏حفظ موقت پلن فعلی؛ دادهٔ سهمیه ناقص یا ناسازگار است." };
        var knownBucketIds = buckets.Select(b => b.LimitId).ToHashSet(StringComparer.Ordinal);
        // Rows for a limit id with no current bucket represent usage of unknown capacity.
        var unknownUsage = rows.Any(r => r.LimitId != "codex" && !knownBucketIds.Contains(r.LimitId));
        var requiresPro = false;
        // Every extra bucket marks usage as unknown unless it is fresh, official live, and names
        // the special model with a source field. Such a bucket instead sets requiresPro when any
        // use is seen in stored rows or live windows.
        foreach (var additive in buckets.Where(b => b.LimitId != "codex"))
        {
            var specialModel = new[] { additive.ModelIdentity, additive.Primary?.ModelIdentity, additive.Secondary?.ModelIdentity }
                .Where(i => i is not null).Any(i => !string.IsNullOrWhiteSpace(i!.SourceField) && string.Equals(i.Name, "gpt-5.3-codex-spark", StringComparison.OrdinalIgnoreCase));
            var used = rows.Any(r => r.LimitId == additive.LimitId && r.UsedPercent is { } percent && percent > 0 && percent <= 100)
                || additive.Primary?.UsedPercent is > 0 and <= 100
                || additive.Secondary?.UsedPercent is > 0 and <= 100;
            if (specialModel && additive.Origin.Kind == "Official live" && Fresh(additive.Origin.CollectedAt, now)) requiresPro |= used;
            else unknownUsage = true;
        }
        reliable &= !materiallyInconsistent && !unknownUsage;
        var observedDays = codexRows.Select(r => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(r.At, zone).DateTime)).Distinct().Count();
        // SampleCount counts rows after ReadCycle removed duplicate timestamps, so it can be lower
        // than the stored row count.
        advice = advice with
        {
            SampleCount = cycles.Sum(c => c.Rows.Length),
            CycleCount = cycles.Count,
            ObservedDays = observedDays,
            // A cycle that started before the selected plan period can contain usage that
            // this plan did not observe. Keep it out of the peak used for an upgrade.
            PeakPercent = cycles.Where(c => c.End - c.Duration >= period.StartUtc).Select(c => (double?)c.Peak).DefaultIfEmpty(null).Max()
        };
        advice = advice with
        {
            SufficientCoverage = reliable,
            Coverage = $"‏پوشش این دوره: {observedDays} روز مشاهده، {cycles.Count} چرخهٔ مستقل؛ نمونه‌های ثبت‌نشده بازسازی نمی‌شوند."
        };
        // Unless there is a credible demand sample or full coverage, demand is unsupported and the
        // current plan is kept.
        if (!hasCredibleDemandSample && !reliable) return advice with { Rationale = "‏حفظ موقت پلن فعلی؛ نمونه‌های مستقل کافی در چرخه‌های این دوره برای پیشنهاد مصرف‌محور موجود نیست." };
        // Demand is a percent of the current tier. Multiplying by the current multiplier and
        // dividing by the target's gives the percent on the target. Example: 90 on Plus is 90 on
        // Plus and 18 on Pro 5x, so Pro 5x is chosen. requiresPro raises the floor to 5. A default
        // tuple with a null Tier means no tier fitted, and the last tier is used.
        var candidate = Tiers.FirstOrDefault(t => t.Multiplier >= (requiresPro ? 5 : 1) && demand * tier.Value.Multiplier / t.Multiplier <= 80) is { Tier: not null } selected ? selected : Tiers[^1];
        // Only a downgrade needs full coverage. Keeping the tier or upgrading does not.
        if (candidate.Multiplier < tier.Value.Multiplier && !reliable) return advice with { Rationale = unknownUsage ? "‏حفظ موقت پلن فعلی؛ سبد جداگانهٔ دارای ظرفیت نامشخص مانع پیشنهاد کاهش پلن است." : "‏حفظ موقت پلن فعلی؛ پوشش پیوستهٔ کافی و پایان دست‌کم دو چرخه برای کاهش پلن ثبت نشده است." };
        // The in-period observed peak can veto a downgrade that demand allowed. The lowest tier
        // from the candidate up to, but not including, the current one that keeps the peak at or
        // below 80 percent is used instead.
        if (candidate.Multiplier < tier.Value.Multiplier && advice.PeakPercent is { } observedPeak && observedPeak * tier.Value.Multiplier / candidate.Multiplier > 80)
        {
            var safeDowngrade = Tiers.FirstOrDefault(t => t.Multiplier >= candidate.Multiplier && t.Multiplier < tier.Value.Multiplier && observedPeak * tier.Value.Multiplier / t.Multiplier <= 80) is { Tier: not null } safe ? safe : default;
            if (safeDowngrade.Tier is null) return advice with { Rationale = "‏حفظ موقت پلن فعلی؛ فشار مصرف مشاهده‌شده مانع کاهش پلن است، اما برای افزایش پلن نمونه‌های بیشتری لازم است." };
            candidate = safeDowngrade;
        }
        // An upgrade needs a credible demand sample. Full coverage alone is not enough.
        if (candidate.Multiplier > tier.Value.Multiplier && !hasCredibleDemandSample) return advice with { Rationale = "‏حفظ موقت پلن فعلی؛ نمونه‌های کافی برای تأیید فشار مصرف موجود نیست." };
        var rationale = "‏برآورد از بیشترین فشار هر پنجره و روند قابل‌اتکا، با هدف ۲۰٪ ظرفیت آزاد؛ درصد چرخه‌ها با هم جمع نشده‌اند.";
        if (!reliable) rationale += " پوشش دوره ناقص است و این پیشنهاد موقت است.";
        if (requiresPro) rationale += " استفادهٔ ثبت‌شده از مدل اختصاصی، حفظ دسترسی پلن پرو را نیز لازم می‌کند؛ ظرفیت آن سبد جداگانه مقیاس نشده است.";
        // This is true only when no tier met the target and the last tier was taken as the
        // fallback.
        if (demand * tier.Value.Multiplier / candidate.Multiplier > 80) rationale += " حتی بالاترین پلن مقایسه‌شده حاشیهٔ هدف را تضمین نمی‌کند.";
        rationale += " این پیشنهاد تضمین ظرفیت یا تغییر خودکار اشتراک نیست.";
        return advice with { Plan = candidate.Tier, Status = "estimated", Rationale = rationale };
    }

    /// <summary>
    /// Names match after trimming, removing spaces and lowercasing, so "Pro 5x" and "pro5x" are
    /// equal. Anything else, including null, gives null.
    /// </summary>
    private static (string Tier, double Multiplier)? Tier(string? value)
        => value?.Trim().Replace(" ", "", StringComparison.Ordinal).ToLowerInvariant() switch
        {
            "plus" => Tiers[0],
            "pro5x" => Tiers[1],
            "pro20x" => Tiers[2],
            _ => null
        };

    /// <summary>
    /// One reset cycle holds its rows de-duplicated by time and in time order, its reset time, its
    /// window length, its highest percent, and whether the rows cover the cycle from near its start
    /// to near its end.
    /// </summary>
    private sealed record Cycle(
        WindowObservation[] Rows,
        DateTimeOffset End,
        TimeSpan Duration,
        double Peak,
        bool CredibleWholeCycle)
    {
        /// <summary>
        /// Zero when the cycle has a single row.
        /// </summary>
        public TimeSpan Span => Rows[^1].At - Rows[0].At;
    }

    private static bool Fresh(DateTimeOffset? at, DateTimeOffset now)
        => at is not null && at <= now && now - at <= Freshness;

    /// <summary>
    /// The allowed gap is a quarter of the window, clamped to between 1 hour and 1 day. A
    /// 300-minute window gives 75 minutes, and a week gives 1 day.
    /// </summary>
    private static TimeSpan GapLimit(TimeSpan duration)
        => TimeSpan.FromMinutes(Math.Clamp(duration.TotalMinutes / 4, 60, 1440));

    /// <summary>
    /// Expects rows in time order. An empty or single-row array has no gap.
    /// </summary>
    private static bool HasGap(WindowObservation[] rows, TimeSpan maximum)
        => rows.Zip(rows.Skip(1), (a, b) => b.At - a.At).Any(gap => gap > maximum);

    private static Cycle? ReadCycle(WindowObservation[] rows, DateTimeOffset now)
    {
        // Rejects any row with a missing or invalid reset, duration or percent, and rejects rows
        // that mix durations.
        if (rows.Any(r => r.ResetsAt is null || r.WindowDurationMins is not (> 0L and <= 527040L) || r.UsedPercent is not { } used || !double.IsFinite(used) || used is < 0 or > 100) || rows.Select(r => r.WindowDurationMins).Distinct().Count() != 1) return null;
        DateTimeOffset end;
        // A reset time outside the range DateTimeOffset can hold throws here, and the cycle is
        // rejected.
        try { end = DateTimeOffset.FromUnixTimeSeconds(rows[0].ResetsAt!.Value); }
        catch (ArgumentOutOfRangeException) { return null; }
        var duration = TimeSpan.FromMinutes(rows[0].WindowDurationMins!.Value);
        DateTimeOffset start;
        try { start = end - duration; }
        catch (ArgumentOutOfRangeException) { return null; }
        // Every row must fall in the half-open window from start to end and not after now.
        if (rows.Any(r => r.At < start || r.At >= end || r.At > now)) return null;
        var groups = rows.GroupBy(r => r.At).ToArray();
        // Rows at the same timestamp must agree on the percent. Equal duplicates collapse to one
        // row below.
        if (groups.Any(g => g.Select(r => r.UsedPercent).Distinct().Count() > 1)) return null;
        var ordered = groups.Select(g => g.First()).OrderBy(r => r.At).ToArray();
        // Usage within one cycle may not fall over time, so any decrease rejects the cycle.
        if (ordered.Zip(ordered.Skip(1), (a, b) => b.UsedPercent < a.UsedPercent).Any(decreased => decreased)) return null;
        // A whole cycle needs three rows, the first within the first fifth and the last within the
        // final tenth, with no gap above GapLimit. For a 300-minute window, that means within 60
        // minutes of the start and 30 minutes of the end.
        var interior = ordered.Length >= 3 && ordered[0].At <= start + TimeSpan.FromTicks(duration.Ticks / 5) && ordered[^1].At >= end - TimeSpan.FromTicks(duration.Ticks / 10) && !HasGap(ordered, GapLimit(duration));
        return new Cycle(ordered, end, duration, ordered.Max(r => r.UsedPercent!.Value), interior);
    }
}
