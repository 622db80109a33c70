/*
 * Turns stored usage observations into figures for display, ranging from remaining percentages and
 * rolling token windows to reset countdowns, exhaustion forecasts, thread roots and model
 * recommendations, plus helpers for retry backoff, version ordering and file hashes. Every method
 * is static, and the only shared state is the compiled version pattern. For rolling windows,
 * BuildBestAvailableRollingTokenActivity first asks BuildCountableRollingTokenActivity for a local
 * delta sum and falls back to BuildRollingTokenActivity, which brackets official lifetime
 * counters. When a figure cannot be proven, the result carries a Missing origin and a note instead
 * of a zero or an interpolated value.
 */
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Normetix.AiUsage.Core;

public static class UsageMath
{
    /// <summary>
    /// Source label placed on every origin that BuildRollingTokenActivity returns, whether the
    /// result is missing, stale or calculated.
    /// </summary>
    private const string RollingActivitySource = "Local official snapshot history: account/usage/read.summary.lifetimeTokens";
    /// <summary>
    /// Accepts exactly three dot-separated decimal parts with no leading zeros except a lone 0. For
    /// example, "1.10.0" matches, while "01.2.3" and "1.2" do not. The 100 ms timeout bounds the
    /// time spent on any single match.
    /// </summary>
    private static readonly Regex VersionPattern = new(
        @"^(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100)
    );

    public static double? Remaining(double? usedPercent)
    {
        // Null, NaN or infinite input gives null. Otherwise the result is floored at zero: 37.5
        // used gives 62.5 and 130 used gives 0. The value is not capped at 100, so a negative used
        // value yields more than 100.
        return usedPercent is { } used && double.IsFinite(used) ? Math.Max(0, 100 - used) : null;
    }

    public static (string Key, long? Tokens) PreviousLocalDayActivity(
        IEnumerable<DailyTokenBucket> dailyUsage,
        DateTimeOffset now,
        TimeZoneInfo timeZone
    )
    {
        ArgumentNullException.ThrowIfNull(timeZone);
        // The date is taken after converting into the given zone, so the key names the day before
        // the local calendar date rather than the UTC one.
        var yesterday = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, timeZone).DateTime).AddDays(-1);
        var key = yesterday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        long? tokens = null;
        if (dailyUsage is not null)
            foreach (var bucket in dailyUsage)
            {
                // The key is compared ordinally, so StartDate must be exactly yyyy-MM-dd. A later
                // matching bucket overwrites an earlier one, and if that last match holds a
                // negative count, the result is null rather than the earlier value.
                if (bucket is null || !string.Equals(bucket.StartDate, key, StringComparison.Ordinal))
                    continue;
                tokens = bucket.Tokens is >= 0 ? bucket.Tokens : null;
            }
        return (key, tokens);
    }

    public static DataOrigin DailyActivityOrigin(AccountSnapshot snapshot, long? tokens)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // A null or negative token count means the bucket was absent or invalid, so no official or
        // stale timing is attached to it.
        if (tokens is null or < 0)
            return DataOrigin.Missing("account/usage/read.dailyUsageBuckets");
        // A stale snapshot keeps its own stale kind and timing and only swaps the source, so the
        // daily figure is never shown as fresher than the snapshot it came from.
        return snapshot.Activity.Origin.Kind == "Stale"
            ? snapshot.Activity.Origin with { Source = "account/usage/read.dailyUsageBuckets" }
            : DataOrigin.Official("account/usage/read.dailyUsageBuckets", snapshot.CollectedAt);
    }

    public static RollingTokenActivity BuildRollingTokenActivity(
        IEnumerable<ActivityObservation> observations,
        TimeSpan window
    )
    {
        ArgumentNullException.ThrowIfNull(observations);
        // The window must be positive and at most 365 days. The other two rolling-window builders
        // enforce the same range.
        if (window <= TimeSpan.Zero || window > TimeSpan.FromDays(365))
            throw new ArgumentOutOfRangeException(nameof(window));

        // Builds a result with no token numbers, keeping the window and, when known, the boundary
        // and end so the display can still show which span was attempted.
        RollingTokenActivity Missing(string note, DateTimeOffset? boundary = null, DateTimeOffset? end = null) =>
            new() {
                Window = window,
                BoundaryAt = boundary,
                EndAt = end,
                Origin = DataOrigin.Missing(RollingActivitySource, note),
            };

        var ordered = observations.OrderBy(static x => x.At).ToArray();
        if (ordered.Length == 0)
            return Missing("\u200Fسابقهٔ رسمی برای محاسبهٔ بازهٔ دوازده‌ساعته موجود نیست؛ مقدار صفر فرض نمی‌شود.");
        // Counters from different accounts cannot be subtracted. Any blank key, or more than one
        // distinct key, rejects the whole history.
        if (ordered.Any(static x => string.IsNullOrWhiteSpace(x.AccountKey)) ||
            ordered.Select(static x => x.AccountKey).Distinct(StringComparer.Ordinal).Skip(1).Any())
            return Missing("\u200Fمشاهدات حساب‌های متفاوت یا بدون شناسهٔ محلی را نمی‌توان با هم محاسبه کرد.");

        var latest = ordered[^1].At;
        // Live rate-limit readings may legitimately have the same source observation
        // time, so identical rows would otherwise consume both sides of the
        // boundary.  Collapse duplicates only after proving they describe the same
        // official counter; conflicting duplicate instants are rejected.
        var groups = ordered
            .Where(static x => x.Origin.Kind == "Official live" &&
                               x.LifetimeTokens is >= 0)
            .GroupBy(static x => x.At)
            .ToArray();
        // If two official rows share one instant but report different counters, the whole result
        // is rejected rather than guessing which one is right.
        if (groups.Any(static group =>
            group.Select(static x => x.LifetimeTokens).Distinct().Skip(1).Any()))
            return Missing("\u200Fدو مقدار رسمی متعارض با زمان یکسان ثبت شده است؛ هیچ عددی ساخته نمی‌شود.");
        // Within each instant every row has the same counter, so taking the last row affects only
        // the other fields. Non-live and negative rows were already excluded.
        var samples = groups
            .Select(static group => group.Last())
            .OrderBy(static x => x.At)
            .ToArray();
        if (samples.Length == 0)
            return Missing("\u200Fشمارندهٔ رسمی تمام‌مدت در سابقه موجود نیست؛ مقدار صفر فرض نمی‌شود.");

        // Scans adjacent pairs and fails on the first decrease. Samples were already filtered to
        // non-null counters, so the null guards never skip a pair here.
        static bool IsMonotonic(ActivityObservation[] sequence)
        {
            for (var i = 1; i < sequence.Length; i++)
            {
                var previous = sequence[i - 1].LifetimeTokens;
                var current = sequence[i].LifetimeTokens;
                if (current < previous && current is not null && previous is not null) return false;
            }
            return true;
        }

        ActivityObservation? end = null, before = null, after = null;
        ActivityObservation[] bracket = [];
        // These hold the chosen bracket. They stay null or empty when no end sample yields a
        // usable, non-decreasing bracket.
        var boundary = DateTimeOffset.MinValue;

        // Prefer the freshest window with a proven start/end transition. This
        // avoids discarding a complete transition because of an older flat span.
        // The requested duration remains exact; startup/after-outage coverage is
        // disclosed via the counter timestamps rather than extrapolated.
        for (var endIndex = samples.Length - 1; endIndex >= 0; endIndex--)
        {
            var candidateEnd = samples[endIndex];
            DateTimeOffset candidateBoundary;
            // Subtracting the window from a timestamp near DateTimeOffset.MinValue throws, and
            // such an end is skipped rather than failing the whole call.
            try { candidateBoundary = candidateEnd.At - window; }
            catch (ArgumentOutOfRangeException) { continue; }

            // before is the newest sample at or before the boundary and after is the oldest sample
            // at or after it, up to the end. A sample exactly on the boundary fills both roles,
            // which makes the result exact.
            var candidateBefore = samples.LastOrDefault(x => x.At <= candidateBoundary);
            var candidateAfter = samples.FirstOrDefault(x => x.At >= candidateBoundary && x.At <= candidateEnd.At);
            if (candidateBefore is null || candidateAfter is null) continue;

            // Include less recent official rows while scanning backward. A first
            // decrease is the server's chronological counter reset; activity across
            // that reset cannot be added to the post-reset counter value.
            var candidateBracket = samples.Where(x => x.At >= candidateBefore.At && x.At <= candidateEnd.At).ToArray();
            // If the counter decreases anywhere from before to the end, that end is abandoned and
            // the loop tries the next older one.
            if (!IsMonotonic(candidateBracket)) continue;

            end = candidateEnd;
            before = candidateBefore;
            after = candidateAfter;
            bracket = candidateBracket;
            boundary = candidateBoundary;
            break;
        }

        // This is reached when no end has a sample at or before its boundary, for example when the
        // stored history is shorter than the window, or when every bracket contains a decrease.
        if (end is null || before is null || after is null || bracket.Length == 0)
        {
            var last = samples[^1];
            DateTimeOffset? fallbackBoundary = null;
            try { fallbackBoundary = last.At - window; }
            catch (ArgumentOutOfRangeException) { }
            return Missing(
                "\u200Fهیچ پنجرهٔ دوازده‌ساعتهٔ رسمی با پوشش دو سوی مرز در سابقهٔ ذخیره‌شده پیدا نشد؛ مقدار صفر فرض نمی‌شود.",
                fallbackBoundary,
                last.At
            );
        }

        // Example with a 12-hour window: official samples at 06:00=1500, 13:00=2000 and 20:00=2600
        // give end 20:00 and boundary 08:00, so before is 06:00 and after is 13:00. That yields
        // minimum 600 and maximum 1100.
        var minimum = end.LifetimeTokens!.Value - after.LifetimeTokens!.Value;
        var maximum = end.LifetimeTokens!.Value - before.LifetimeTokens!.Value;
        if (minimum < 0 || maximum < minimum)
            return Missing("\u200Fترتیب شمارنده‌های رسمی برای این بازه معتبر نیست؛ هیچ عددی ساخته نمی‌شود.", boundary, end.At);

        // The bounds are equal only when the counters on both sides of the boundary match, which
        // always holds when one sample sits exactly on the boundary.
        var exact = minimum == maximum;
        // The result is stale when the chosen end is older than the newest observation of any kind
        // or the newest official sample, meaning the backward scan had to skip fresher ends.
        var stale = latest > end.At || samples[^1].At > end.At;
        var note = exact
            ? "\u200Fشمارنده‌های رسمی دو سوی مرز دقیق بازه برابرند؛ در نتیجه اختلاف نمایش‌داده‌شده دقیق است."
            : "\u200Fفعالیت میان دو مشاهدهٔ دو سوی مرز دقیق معلوم نیست؛ کران پایین و بالای قابل‌اثبات نمایش داده می‌شود و میان‌یابی انجام نشده است.";
        if (stale)
            note += " \u200Fپنجرهٔ جدیدتری با پوشش کامل دوازده‌ساعته پیدا نشد؛ زمان پایان نمایش‌داده‌شده ملاک است.";

        return new RollingTokenActivity {
            Window = window,
            BoundaryAt = boundary,
            StartBeforeAt = before.At,
            StartAfterAt = after.At,
            EndAt = end.At,
            MinimumTokens = minimum,
            MaximumTokens = maximum,
            Origin = new DataOrigin {
                Kind = stale ? "Stale" : "Calculated from official snapshots",
                Source = RollingActivitySource,
                CollectedAt = end.At,
                Formula = exact
                    ? "latest lifetimeTokens - unchanged official counter bracketing (latest timestamp - requested window)"
                    : "minimum = latest - first official counter at/after boundary; maximum = latest - last official counter at/before boundary",
                Note = note,
            },
        };
    }

    /// <summary>
    /// Sum local root-thread counter changes whose previous and current
    /// observations both lie inside the window ending at the latest observation.
    /// </summary>
    public static RollingTokenActivity BuildCountableRollingTokenActivity(
        IEnumerable<LocalTokenObservation> observations,
        TimeSpan window)
    {
        // Uses the same window range as the official builder, so callers can pass one window to
        // both.
        ArgumentNullException.ThrowIfNull(observations);
        if (window <= TimeSpan.Zero || window > TimeSpan.FromDays(365))
            throw new ArgumentOutOfRangeException(nameof(window));

        RollingTokenActivity Missing(
            string note,
            DateTimeOffset? boundary = null,
            DateTimeOffset? end = null) =>
            new() {
                Window = window,
                BoundaryAt = boundary,
                EndAt = end,
                Origin = DataOrigin.Missing(
                    "Local root-thread token counter deltas from Codex state history", note),
            };

        // The newest observation of any kind fixes the window end, even if that row itself cannot
        // be counted.
        var ordered = observations.OrderBy(static row => row.At).ToArray();
        if (ordered.Length == 0)
            return Missing("\u200Fدر بازهٔ اخیر هنوز تغییر شمارندهٔ محلی قابل‌انتساب ثبت نشده است؛ مقدار دیروز جایگزین نمی‌شود.");
        // Deltas from different accounts, or from rows with no account key, are never summed
        // together.
        if (ordered.Any(static row => string.IsNullOrWhiteSpace(row.AccountKey)) ||
            ordered.Select(static row => row.AccountKey).Distinct(StringComparer.Ordinal).Skip(1).Any())
            return Missing("\u200Fمشاهدات حساب‌های مختلف یا بدون شناسهٔ محلی با هم جمع نمی‌شوند.");

        var endAt = ordered[^1].At;
        DateTimeOffset boundaryAt;
        // Subtraction near DateTimeOffset.MinValue throws. That case returns the end time with no
        // boundary.
        try { boundaryAt = endAt - window; }
        catch (ArgumentOutOfRangeException)
        {
            return Missing("\u200Fمرز زمانی بازه خارج از دامنهٔ معتبر است؛ هیچ مقدار جایگزینی ساخته نمی‌شود.", null, endAt);
        }
        // A delta counts only if both of its observations lie in the window. With end 20:00 and a
        // 12-hour window, a row at 10:00 whose previous observation was 09:00 counts, while a row
        // at 09:00 whose previous observation was 07:30 straddles 08:00 and is left out entirely.
        var candidates = ordered.Where(row =>
            row.At > boundaryAt &&
            row.At <= endAt &&
            row.PreviousAt is { } previous &&
            previous >= boundaryAt &&
            previous < row.At &&
            row.AttributionEligible &&
            row.ObservedDelta is >= 0 &&
            row.Origin.Kind == "Calculated from official snapshots").ToArray();
        if (candidates.Length == 0)
            return Missing(
                "\u200Fهیچ تغییر شمارنده‌ای با هر دو سرِ مشاهده در این ۱۲ ساعت قابل انتساب نیست؛ مقدار دیروز یا صفر جایگزین نمی‌شود.",
                boundaryAt,
                endAt);

        // Sums in BigInteger so that many large deltas cannot wrap around before being checked
        // against the long range.
        var total = candidates.Aggregate(BigInteger.Zero,
            static (sum, row) => sum + row.ObservedDelta!.Value);
        if (total > long.MaxValue)
            return Missing(
                "\u200Fجمع تغییرات قابل‌شمارش از دامنهٔ عددی پشتیبانی‌شده بیشتر است؛ عدد ناقص نمایش داده نمی‌شود.",
                boundaryAt,
                endAt);
        var amount = (long)total;

        // Minimum and maximum are equal because every counted delta lies fully inside the window.
        // Each per-thread sum is a subset of the non-negative total, so it cannot exceed the long
        // range checked above.
        return new RollingTokenActivity {
            Window = window,
            BoundaryAt = boundaryAt,
            StartBeforeAt = candidates.Min(static row => row.PreviousAt),
            StartAfterAt = candidates.Min(static row => row.At),
            EndAt = endAt,
            MinimumTokens = amount,
            MaximumTokens = amount,
            ThreadDeltas = candidates
                .GroupBy(static row => row.ThreadId, StringComparer.Ordinal)
                .ToDictionary(static group => group.Key, static group => group.Sum(static row => row.ObservedDelta!.Value), StringComparer.Ordinal),
            Origin = DataOrigin.Local(
                    "Local root-thread token counter deltas from Codex state history", endAt,
                    "\u200Fجمع دقیق تغییرات شمارندهٔ ریشه‌ای است که هر دو مشاهدهٔ آن‌ها داخل بازه قرار دارد؛ مصرف وب، موبایل، میزبان دیگر، زیرعامل، فورک و بخش عبوری از مرز در آن افزوده نشده است.") with {
                    Formula = "sum observed_delta where previous_at >= latest_observation_at - requested_window and current_at <= latest_observation_at",
                },
        };
    }

    /// <summary>Select the best evidence source without blending proxy and terminal values.</summary>
    public static RollingTokenActivity BuildBestAvailableRollingTokenActivity(
        IEnumerable<LocalTokenObservation> localObservations,
        IEnumerable<ActivityObservation> officialObservations,
        TimeSpan window)
    {
        ArgumentNullException.ThrowIfNull(localObservations);
        ArgumentNullException.ThrowIfNull(officialObservations);
        if (window <= TimeSpan.Zero || window > TimeSpan.FromDays(365))
            throw new ArgumentOutOfRangeException(nameof(window));

        // Evaluate the local history on the horizon of its latest attributable
        // change; fall back to the official lifetime counter only when no local
        // range is available.
        var orderedLocal = localObservations.OrderBy(static row => row.At).ToArray();
        // Finds the time of the latest row that would pass the countable filter on its own
        // horizon. The list is sorted, so the last match is the newest one. A null result means no
        // local row is attributable at all.
        var localEnd = orderedLocal
            .Where(row =>
                row.PreviousAt is { } previous &&
                previous >= row.At - window &&
                previous < row.At &&
                row.AttributionEligible &&
                row.ObservedDelta is >= 0 &&
                row.Origin.Kind == "Calculated from official snapshots")
            .Select(static row => (DateTimeOffset?)row.At)
            .LastOrDefault();
        // Trimming to that horizon keeps newer rows that cannot be counted from pushing the window
        // end past every countable change, which would otherwise leave nothing to sum.
        var selectedLocal = localEnd is { } selectedEnd
            ? BuildCountableRollingTokenActivity(
                orderedLocal.Where(row => row.At >= selectedEnd - window && row.At <= selectedEnd),
                window)
            : BuildCountableRollingTokenActivity(orderedLocal, window);
        if (selectedLocal.IsAvailable)
            return selectedLocal;
        // Official counters are used only when the local sum is unavailable. If both fail, the
        // local missing result and its note are returned.
        var official = BuildRollingTokenActivity(officialObservations, window);
        return official.IsAvailable ? official : selectedLocal;
    }

    /// <summary>
    /// Null input gives null. A reset in the past gives zero. Seconds outside the range
    /// DateTimeOffset can represent make FromUnixTimeSeconds throw, and that case is reported as
    /// unknown.
    /// </summary>
    public static TimeSpan? Countdown(long? resetsAt, DateTimeOffset now)
    {
        if (resetsAt is not { } seconds) return null;
        try
        {
            var remaining = DateTimeOffset.FromUnixTimeSeconds(seconds) - now;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>
    /// Fits a straight line to used percent over time within the latest reset window, then projects
    /// remaining capacity and exhaustion time up to the reset. Any doubt about the data produces a
    /// missing or stale origin instead of numbers.
    /// </summary>
    public static Forecast BuildForecast(IEnumerable<WindowObservation> observations, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(observations);
        var ordered = observations.OrderBy(x => x.At).ToArray();
        // This counts raw rows. Duplicates at the same instant are collapsed later and checked
        // against the same limit of three.
        if (ordered.Length < 3) return Missing("At least three distinct observations are required.");

        var latest = ordered[^1];
        if (string.IsNullOrWhiteSpace(latest.AccountKey) || string.IsNullOrWhiteSpace(latest.LimitId) ||
            ordered.Any(x => x.AccountKey != latest.AccountKey || x.LimitId != latest.LimitId || x.WindowKind != latest.WindowKind))
            return Missing("Observations from different accounts, buckets or windows cannot be combined.");
        if (ordered.Any(x => x.At > now)) return Missing("Future-dated observations cannot be used.");
        // This needs the latest reset time to parse and still lie in the future relative to now.
        if (latest.ResetsAt is not { } resetSeconds || Countdown(resetSeconds, now) is not { } until || until <= TimeSpan.Zero)
            return Missing("The reset time is unknown or this window has already reset.");
        // A stale result carries only an origin, with no rate or projection, once the newest
        // reading is more than 30 minutes old.
        if (now - latest.At > TimeSpan.FromMinutes(30))
            return new Forecast { Origin = new DataOrigin { Kind = "Stale", Source = "Local official-snapshot history",
                CollectedAt = latest.At, Note = "The newest observation is more than thirty minutes old." } };

        // Walks back from the newest row over the contiguous run that shares its reset time, so
        // readings from an earlier reset window are never mixed in.
        var begin = ordered.Length - 1;
        while (begin > 0 && ordered[begin - 1].ResetsAt == resetSeconds) begin--;
        var window = ordered[begin..];
        if (window.Any(x => x.UsedPercent is not { } used || !double.IsFinite(used) || used < 0 || used > 100))
            return Missing("Unknown or invalid usage observations cannot be estimated.");
        if (window.Any(x => x.WindowDurationMins != latest.WindowDurationMins)) return Missing("Window-duration changes cannot be combined.");
        if (window.GroupBy(x => x.At).Any(group => group.Select(x => x.UsedPercent).Distinct().Count() > 1))
            return Missing("Conflicting observations at the same timestamp require reconciliation.");

        // Conflicting same-instant readings were rejected above, so keeping the last row of each
        // instant loses no usage value.
        var samples = window.GroupBy(x => x.At).Select(group => group.Last()).ToArray();
        if (samples.Length < 3 || latest.At - samples[0].At < TimeSpan.FromMinutes(10))
            return Missing("At least three same-reset samples spanning ten minutes are required.");
        // Readings must never decrease. A drop would mean the line is fitted across a reset or a
        // correction.
        for (var i = 1; i < samples.Length; i++)
            if (samples[i].UsedPercent < samples[i - 1].UsedPercent)
                return Missing("A decreasing usage reading may indicate a reset or correction; no forecast is produced.");

        var resetAt = DateTimeOffset.FromUnixTimeSeconds(resetSeconds);
        if (samples.Any(x => x.At >= resetAt)) return Missing("Observations cannot cross their reset boundary.");
        // Each sample must lie within the stated duration before the reset, with one minute of
        // slack. For example, a 300-minute window rejects a sample taken 302 minutes before the
        // reset.
        if (latest.WindowDurationMins is { } minutes && (minutes <= 0 || samples.Any(x => (resetAt - x.At).TotalMinutes > minutes + 1)))
            return Missing("Observations fall outside the stated window duration.");

        // Ordinary least squares in percent-hours; consecutive decreases were rejected above.
        var x = samples.Select(item => (item.At - samples[0].At).TotalHours).ToArray();
        var y = samples.Select(item => item.UsedPercent!.Value).ToArray();
        // Worked example: samples at 0, 0.25 and 0.5 hours reading 20%, 25% and 30% give variance
        // 0.125 and covariance 2.5. The fitted rate is therefore 20 percent per hour.
        var meanX = x.Average(); var meanY = y.Average();
        var variance = x.Sum(value => (value - meanX) * (value - meanX));
        var covariance = x.Select((value, index) => (value - meanX) * (y[index] - meanY)).Sum();
        if (variance <= 0) return Missing("Insufficient time separation.");
        var rate = covariance / variance;
        if (!double.IsFinite(rate) || rate < 0) return Missing("The observed rate is not valid.");

        // Heuristic display confidence only: not a probability of being correct.
        var yVariance = y.Sum(value => (value - meanY) * (value - meanY));
        // This is the squared correlation of time and usage, clamped to 0..1. Flat usage counts as
        // a perfect fit. The earlier example gives 6.25 / (0.125 × 50) = 1.
        var fit = yVariance <= double.Epsilon ? 1 : Math.Clamp(covariance * covariance / (variance * yVariance), 0, 1);
        var coverage = (latest.At - samples[0].At).TotalMinutes;
        // The score scales with the fit, with sample count up to six and with coverage up to 30
        // minutes, and is clamped to 0.1..0.9. The example's three samples over 30 minutes give 1
        // × 0.5 × 1 = 0.5.
        var confidence = Math.Clamp(fit * Math.Min(1, samples.Length / 6.0) * Math.Min(1, coverage / 30), 0.1, 0.9);

        // All derived displays use the same latest reading; otherwise ordinary
        // observations made moments apart can invert exhaustion before reset.
        var remainingNow = Remaining(latest.UsedPercent)!.Value;
        // With 70% remaining, 20 percent per hour and 2 hours until reset, 30% is left unused at
        // the reset.
        var unusedAtReset = Math.Clamp(remainingNow - rate * (resetAt - latest.At).TotalHours, 0, 100);
        DateTimeOffset? exhaustedAt = null;
        // Exhaustion is set only if it falls at or before the reset. In the example, 70 / 20 = 3.5
        // hours is beyond the 2 hours left, so it stays null.
        if (remainingNow <= 0) exhaustedAt = latest.At;
        else if (rate > 0 && remainingNow / rate is { } hours && double.IsFinite(hours) && hours <= (resetAt - latest.At).TotalHours)
            exhaustedAt = latest.At.AddHours(hours);

        return new Forecast {
            PercentPerHour = rate,
            ExhaustedAt = exhaustedAt,
            UnusedAtReset = unusedAtReset,
            Origin = new DataOrigin {
                Kind = "Estimated", Source = "Local official-snapshot history; one unchanged reset window",
                CollectedAt = latest.At,
                Formula = "percent/hour = covariance(elapsed hours, used percent) / variance(elapsed hours); unused at reset = max(0, remaining - rate * hours until reset)",
                Confidence = confidence,
                Note = $"Estimated from {samples.Length.ToString(CultureInfo.InvariantCulture)} observations. Confidence is a heuristic fit/coverage score, not a probability. No conversion to tokens, messages or credits.",
            },
        };

        static Forecast Missing(string reason) => new() {
            Origin = DataOrigin.Missing("Local official-snapshot history", reason),
        };
    }

    /// <summary>
    /// Follows ParentId links upward until it reaches a thread with no parent, a parent id missing
    /// from byId, or a repeat. A missing parent's id is itself returned as the root.
    /// </summary>
    public static string FindRootId(ThreadInfo thread, IReadOnlyDictionary<string, ThreadInfo> byId)
    {
        ArgumentNullException.ThrowIfNull(thread);
        ArgumentNullException.ThrowIfNull(byId);
        var indexById = new Dictionary<string, int>(StringComparer.Ordinal);
        var path = new List<string>();
        var current = thread;
        while (true)
        {
            // A cycle has no true root; use the smallest identifier in the cycle.
            if (indexById.TryGetValue(current.Id, out var cycleStart))
                return path.Skip(cycleStart)
                    .OrderBy(static id => id, StringComparer.Ordinal)
                    .First();

            // The position is recorded before appending, so a later repeat can slice the path from
            // where the cycle began. For a→b→c→b, the cycle is b,c and the result is "b".
            indexById[current.Id] = path.Count;
            path.Add(current.Id);
            if (string.IsNullOrWhiteSpace(current.ParentId))
                return current.Id;
            if (!byId.TryGetValue(current.ParentId, out var parent))
                return current.ParentId;
            current = parent;
        }
    }

    public static ModelRecommendation RecommendMinimumModel(
        ThreadInfo thread,
        IReadOnlyList<ModelCatalogEntry> catalog,
        bool modalityKnownTextOnly = false,
        DateTimeOffset? evaluatedAt = null)
    {
        ArgumentNullException.ThrowIfNull(thread);
        ArgumentNullException.ThrowIfNull(catalog);
        // Every refusal carries a state, a reason code and a note. The state separates a permanent
        // exclusion ("unavailable") from a lack of data ("insufficient_evidence").
        ModelRecommendation Unavailable(string state, string reason, string note) => new() {
            State = state,
            ReasonCode = reason,
            Origin = DataOrigin.Missing("Local non-content thread aggregates and live model catalog", note),
        };
        if (thread.IsArchived) return Unavailable("unavailable", "archived_thread", "Archived conversations are not eligible for an automatic model change.");
        // Child threads, internal review threads and subagent threads are excluded before any
        // other evidence is examined.
        if (thread.IsInternalAutoReview || !string.IsNullOrWhiteSpace(thread.ParentId) ||
            (thread.Source?.StartsWith("subAgent", StringComparison.OrdinalIgnoreCase) ?? false) ||
            (thread.Model?.Contains("auto-review", StringComparison.OrdinalIgnoreCase) ?? false))
            return Unavailable("unavailable", "internal_or_subagent_thread", "Internal and subagent conversations are excluded from user-facing model recommendations.");
        if (string.IsNullOrWhiteSpace(thread.ThreadSource))
            return Unavailable("insufficient_evidence", "thread_source_unknown", "The protocol did not classify this conversation as a user thread; message content is not inspected to fill the gap.");
        if (!string.Equals(thread.ThreadSource, "user", StringComparison.Ordinal))
            return Unavailable("unavailable", "non_user_thread_source", "The protocol classifies this as a non-user thread source.");
        // Hyphens and spaces are normalised first, so "in-progress" and "In Progress" both count
        // as active.
        if (IsActiveStatus(thread.Status))
            return Unavailable("unavailable", "active_thread", "A model recommendation is not applied while a conversation is actively processing.");
        if (thread.TurnCount is not { } turns || turns < 2)
            return Unavailable("insufficient_evidence", "insufficient_turn_history", "At least two distinct local turns are required before making a recommendation.");

        var outcomes = new long?[] {
            thread.CompletedTurnCount, thread.FailedTurnCount, thread.InterruptedTurnCount,
        };
        // A null aggregate is treated as unknown, but a negative one invalidates the whole
        // recommendation.
        if (outcomes.Any(static value => value is < 0) ||
            thread.AverageTurnDurationMs is < 0 ||
            thread.Tokens?.Total is < 0)
            return Unavailable("insufficient_evidence", "invalid_aggregate", "One or more non-content aggregates is outside its valid range.");
        // Unknown outcome counts add nothing here. Known counts that add up to more than the turn
        // count are treated as contradictory.
        var knownOutcomes = outcomes.Where(static value => value is not null).Sum(static value => value!.Value);
        if (knownOutcomes > turns)
            return Unavailable("insufficient_evidence", "conflicting_turn_aggregates", "Turn outcome aggregates exceed the distinct local turn count.");

        var hasTokens = thread.Tokens?.Total is not null and not < 0;
        var hasDuration = thread.AverageTurnDurationMs is not null and not < 0;
        var hasOutcomes = outcomes.Any(static value => value is not null);
        if (!hasTokens && !hasDuration && !hasOutcomes)
            return Unavailable("insufficient_evidence", "aggregate_coverage_missing", "Turn count alone is not enough to estimate the minimum processing tier.");

        if (catalog.Count == 0)
            return Unavailable("unavailable", "model_catalog_unavailable", "No live model capability catalog is available.");

        // A model counts as retiring when its retirement date falls within the next seven days.
        var now = evaluatedAt ?? DateTimeOffset.UtcNow;
        // An epoch that DateTimeOffset cannot represent is treated as retiring, so such a model is
        // never picked without following an upgrade.
        bool RetiresAtOrBefore(long? retirementAt, DateTimeOffset cutoff) {
            if (retirementAt is not { } epoch) return false;
            try { return DateTimeOffset.FromUnixTimeSeconds(epoch) <= cutoff; }
            catch (ArgumentOutOfRangeException) { return true; }
        }
        var retirementCutoff = now.AddDays(7);

        var evidence = new List<string>();
        // Each band adds 0 to 3 points and records evidence. For example, 10 turns add 1
        // (routine), 100,000 tokens add 2 (extended) and a 30-second average duration adds 0.
        var score = ComplexityBand(turns, 4, 12, 30, evidence, "turn_count");
        if (thread.Tokens?.Total is { } tokens)
            score += ComplexityBand(tokens, 16_000, 64_000, 250_000, evidence, "token_total");
        if (thread.AverageTurnDurationMs is { } averageDuration)
            score += ComplexityBand(averageDuration, 45_000, 180_000, 900_000, evidence, "average_duration");
        if (hasOutcomes)
        {
            // With no known outcomes, dividing by 1 avoids division by zero. Three or more adverse
            // turns, or a rate of at least 20%, add 3 points; any adverse turn adds 2; none adds
            // 0.
            var adverseOutcomes = thread.FailedTurnCount.GetValueOrDefault() + thread.InterruptedTurnCount.GetValueOrDefault();
            var outcomeBasis = Math.Max(1, knownOutcomes);
            var adverseRate = (double)adverseOutcomes / outcomeBasis;
            var pressure = adverseOutcomes >= 3 || adverseRate >= 0.2 ? 3 :
                adverseOutcomes > 0 ? 2 : 0;
            score += pressure;
            evidence.Add(pressure switch {
                0 => "turn_outcomes:stable",
                2 => "turn_outcomes:some_adverse",
                _ => "turn_outcomes:repeated_adverse",
            });
        }
        if (EffortRank(thread.ReasoningEffort) >= EffortRank("high"))
        {
            score++;
            evidence.Add("current_effort:high_or_above");
        }

        // Continuing the example, 1 failed turn out of 10 known outcomes adds 2 points, for a
        // total of 5. That maps to tier 2 with a medium effort floor.
        var (desiredMinimum, desiredEffort) = score switch {
            <= 1 => (0, "low"),
            <= 4 => (1, "medium"),
            <= 7 => (2, "medium"),
            _ => (3, "high"),
        };
        // Candidate models for each tier in fallback order. A retiring model
        // follows its catalog-supplied upgrade; an unusable candidate falls
        // through to the next one.
        string[] floorModels = desiredMinimum switch {
            0 => ["gpt-5.4-mini", "gpt-5.6-luna", "gpt-5.6-terra", "gpt-5.6-sol", "gpt-5.5"],
            1 => ["gpt-5.6-luna", "gpt-5.6-terra", "gpt-5.6-sol", "gpt-5.5"],
            2 => ["gpt-5.6-terra", "gpt-5.6-sol", "gpt-5.5"],
            _ => ["gpt-5.6-sol", "gpt-5.5"],
        };
        // Each tier's list also holds every higher tier's candidates, so a missing or incompatible
        // model falls back upward and never to a cheaper tier.
        foreach (var floor in floorModels.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var modelId = floor;
            var followedUpgrade = false;
            var seenModelIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var chainRejected = false;
            var entries = Array.Empty<ModelCatalogEntry>();
            // Resolves at most eight links. A candidate is rejected if a link repeats, has no
            // catalog entry, or names zero or several successors, and also if the eighth link
            // still leads to another upgrade.
            for (var chainStep = 0; chainStep < 8; chainStep++)
            {
                // A repeated identifier means the upgrade chain loops.
                if (!seenModelIds.Add(modelId)) { chainRejected = true; break; }
                entries = catalog.Where(entry => string.Equals(entry.Id, modelId, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (entries.Length == 0) { chainRejected = true; break; }
                // The loop stops here once none of the matching entries retires within seven days,
                // and those entries become the resolved model.
                if (!entries.Any(entry => RetiresAtOrBefore(entry.RetirementAt, retirementCutoff))) break;
                var upgrades = entries.Select(static entry => entry.UpgradeModel)
                    .Where(static upgrade => !string.IsNullOrWhiteSpace(upgrade))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // Conflicting evidence is not safer than an absent successor.
                if (upgrades.Length != 1) { chainRejected = true; break; }
                modelId = upgrades[0];
                followedUpgrade = true;
                if (chainStep == 7) chainRejected = true;
            }
            if (chainRejected || entries.Length == 0) continue;

            // Continue from the resolved successor. A retiring selected model
            // does not keep the modality or visibility of its target/fallback.
            if (entries.Any(entry => (!modalityKnownTextOnly && !entry.SupportsImages) ||
                !entry.SupportsText || !entry.IsVisible))
                continue;

            // Every matching catalog entry must support the effort; `ultra` is
            // never recommended.
            var supportedEfforts = (entries[0].SupportedReasoningEfforts ?? [])
                .Where(effort => entries.Skip(1).All(entry =>
                    (entry.SupportedReasoningEfforts ?? []).Contains(effort, StringComparer.OrdinalIgnoreCase)))
                .Where(static effort => !string.Equals(effort, "ultra", StringComparison.OrdinalIgnoreCase))
                .Select(static effort => new { Value = effort, Rank = EffortRank(effort) })
                .Where(effort => effort.Rank >= EffortRank(desiredEffort))
                .OrderBy(static effort => effort.Rank)
                .ThenBy(static effort => effort.Value, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // Effort names outside the known list rank -1 and fall below every tier floor, so an
            // entry list with only such names skips this model.
            if (supportedEfforts.Length == 0) continue;

            var confidenceSignals = 1 + (hasTokens ? 1 : 0) + (hasDuration ? 1 : 0) + (hasOutcomes ? 1 : 0);
            // One base signal plus one for each known aggregate, with turns counting up to ten.
            // Four signals and 10 turns give 0.42 + 0.32 + 0.10 = 0.84, which stays inside the
            // 0.50..0.85 clamp.
            var confidence = Math.Clamp(0.42 + confidenceSignals * 0.08 + Math.Min(turns, 10) * 0.01, 0.50, 0.85);
            return new ModelRecommendation {
                State = "available",
                ReasonCode = "non_content_aggregate_estimate",
                Model = entries[0].Id,
                ReasoningEffort = supportedEfforts[0].Value,
                Confidence = confidence,
                Evidence = evidence.Concat(followedUpgrade ? new[] { "catalog_upgrade:followed" } : Array.Empty<string>()).Concat(new[] { "recommended_tier:" + desiredMinimum switch {
                    0 => "simple", 1 => "routine", 2 => "balanced", _ => "complex",
                } }).ToArray(),
                Origin = new DataOrigin {
                    Kind = "Estimated",
                    Source = "Local non-content thread aggregates and live model catalog",
                    Formula = "tier score = bounded bands for distinct turns, total tokens, average turn duration and adverse outcomes; follow a catalog upgrade when its source retires within seven days; choose the first visible modality-compatible non-retiring catalog model and the lowest supported non-ultra effort at or above the tier floor",
                    Confidence = confidence,
                    Note = "The score is a conservative heuristic, not an analysis of prompts or responses and not a guarantee that a lower model will reproduce earlier results.",
                },
            };
        }

        return Unavailable(
            "unavailable",
            "compatible_catalog_model_unavailable",
            modalityKnownTextOnly
                ? "No visible text-capable catalog model supports the required non-ultra reasoning effort."
                : "No visible multimodal catalog model supports the required non-ultra reasoning effort; modality was not inferred from private content.");
    }

    /// <summary>
    /// Upper bounds are inclusive. With bounds 4, 12 and 30, a value of 4 scores 0, 5 scores 1, 30
    /// scores 2 and 31 scores 3.
    /// </summary>
    private static int ComplexityBand(
        long value,
        long simpleMaximum,
        long routineMaximum,
        long balancedMaximum,
        ICollection<string> evidence,
        string name)
    {
        var (points, band) = value <= simpleMaximum ? (0, "small")
            : value <= routineMaximum ? (1, "routine")
            : value <= balancedMaximum ? (2, "extended")
            : (3, "large");
        evidence.Add($"{name}:{band}");
        return points;
    }

    private static bool IsActiveStatus(string? status)
    {
        if (string.IsNullOrWhiteSpace(status)) return false;
        // Hyphens and spaces are mapped to underscores so that differently formatted status
        // spellings compare equal.
        var normalized = status.Replace('-', '_').Replace(' ', '_');
        return normalized.Equals("active", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("running", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("processing", StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals("in_progress", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Input is trimmed and lowercased. "normal" and "medium" share a rank, and null or unknown
    /// names rank -1, below "none".
    /// </summary>
    private static int EffortRank(string? effort) => effort?.Trim().ToLowerInvariant() switch {
        "none" => 0,
        "minimal" => 1,
        "low" => 2,
        "normal" or "medium" => 3,
        "high" => 4,
        "xhigh" => 5,
        "max" => 6,
        "ultra" => 7,
        _ => -1,
    };

    /// <summary>
    /// Failures up to 1 give the base delay, after which it doubles per extra failure and is capped
    /// at 60 minutes. With base 5, failure 3 gives 20 minutes and failure 5 gives 60 instead of 80.
    /// </summary>
    public static TimeSpan Backoff(int failures, int baseMinutes = 5)
    {
        if (baseMinutes <= 0) throw new ArgumentOutOfRangeException(nameof(baseMinutes));
        var exponent = failures <= 1 ? 0 : Math.Min(failures - 1, 10);
        return TimeSpan.FromMinutes(Math.Min(60, baseMinutes * Math.Pow(2, exponent)));
    }

    /// <summary>
    /// The length cap is checked before the regex runs. Null returns false rather than throwing.
    /// </summary>
    public static bool IsSemanticVersion(string version) =>
        version is not null && version.Length <= 128 && VersionPattern.IsMatch(version);

    public static int CompareVersions(string left, string right)
    {
        if (!IsSemanticVersion(left) || !IsSemanticVersion(right))
            throw new FormatException("Versions must use Major.Minor.Patch without leading zeroes.");
        var a = left.Split('.'); var b = right.Split('.');
        for (var i = 0; i < 3; i++)
        {
            // Components are compared as numbers, so "1.10.0" sorts after "1.9.0". BigInteger lets
            // any component allowed by the 128-character limit be parsed without overflow.
            var comparison = BigInteger.Parse(a[i], CultureInfo.InvariantCulture)
                .CompareTo(BigInteger.Parse(b[i], CultureInfo.InvariantCulture));
            if (comparison != 0) return comparison;
        }
        return 0;
    }

    public static string ArchiveDirectoryName(string version, DateTimeOffset at)
    {
        if (!IsSemanticVersion(version)) throw new FormatException("A valid previous product version is required.");
        // The timestamp uses the clock time in at's own offset, formatted invariantly with a
        // 24-hour clock.
        return $"{ProductInfo.BaseName}_v{version}_{at.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)}";
    }

    public static string FileSha256(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The digest is read from the whole file and written as 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    public static bool VerifySha256(string path, string expectedHash)
    {
        // A malformed expected value returns false before the file is opened. FromHexString
        // accepts upper or lower case.
        if (expectedHash is null || expectedHash.Length != 64 || expectedHash.Any(static c => !Uri.IsHexDigit(c))) return false;
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // FixedTimeEquals takes the same time whichever byte differs.
        return CryptographicOperations.FixedTimeEquals(SHA256.HashData(stream), Convert.FromHexString(expectedHash));
    }
}
