/*
 * Turns per-thread token counter observations into usage figures, and only when every observation
 * carries the same non-blank account key. CountableThreads sums deltas that were already computed,
 * within a trailing window. CompleteHours walks back over whole clock hours in a given time zone
 * and asks RollingThreads for each hour's per-thread growth. Summarize then folds those hours into
 * one RollingTokenActivity. RollingThreads reports a thread only when its readings bracket the
 * interval and are consistent, non-decreasing and at most 30 minutes apart. ConversationIdentity
 * picks a display title from the current record, a cached record with the same id, or a label
 * built from project, creation time and id.
 */
namespace Normetix.AiUsage.Core;

public static class ReadableUsage
{
    public static IReadOnlyDictionary<string, long>
        CountableThreads(
            IEnumerable<LocalTokenObservation> observations,
            DateTimeOffset now,
            TimeSpan window) {
        // The rows are materialized once, so SingleAccount and the filter enumerate the same data.
        var rows = observations.ToArray();
        // Empty input, a blank key or mixed account keys give an empty result rather than a
        // partial sum.
        if (!SingleAccount(rows)) return new Dictionary<string, long>();
        // Both the reading and its previous reading must fall inside the window, so a delta that
        // began before the window is dropped. A thread is dropped entirely if two rows at the same
        // instant carry different deltas. Equal duplicates count once: two rows at one instant,
        // each with delta 40, add 40, not 80.
        return rows.Where(x => x.At <= now &&
                x.At > now - window &&
                x.PreviousAt is { } previous &&
                previous >= now - window && previous < x.At
                && x.AttributionEligible &&
                x.ObservedDelta >= 0 &&
                x.Origin.Kind == "Calculated from official snapshots")
                           .GroupBy(x => x.ThreadId)
                           .Where(
                               g => g.GroupBy(x => x.At).All(
                                   at => at.Select(x => x.ObservedDelta)
                                                .Distinct()
                                                .Count() == 1))
                           .ToDictionary(
                               g => g.Key,
                               g => g.DistinctBy(x => x.At)
                                        .Sum(x => x.ObservedDelta!.Value));
    }
    public static IReadOnlyList<ReadableHour>
        CompleteHours(
            IEnumerable<LocalTokenObservation> observations,
            DateTimeOffset now, TimeZoneInfo zone,
            int requestedHours = 12) {
        // Accepts from 1 to 168 hours.
        if (requestedHours is < 1 or > 168) throw
                new ArgumentOutOfRangeException(nameof(requestedHours));
        // Readings after now are ignored, so the earliest reading and the account check only see
        // past data.
        var rows = observations.Where(x => x.At <= now).ToArray();
        if (!SingleAccount(rows))
            return Array.Empty<ReadableHour>();
        var localNow = TimeZoneInfo.ConvertTime(now, zone);
        // Truncates to the start of the current local hour, so the unfinished hour is never
        // reported. With now at 14:37 local, the first hour tried is 13:00–14:00.
        var end = new DateTimeOffset(
            localNow.Year, localNow.Month, localNow.Day,
            localNow.Hour, 0, 0, localNow.Offset);
        var result = new List<ReadableHour>();
        // Min cannot throw here, because SingleAccount already rejected an empty set.
        var earliest = rows.Min(x => x.At);
        // The walk stops once an hour would end at or before the earliest reading. Hours without a
        // provable delta are skipped and do not count toward requestedHours, so results can reach
        // further back than that many clock hours.
        for (var hourEnd = end;
             hourEnd > earliest && result.Count < requestedHours; hourEnd = hourEnd.AddHours(-1))
        {
            var start = hourEnd.AddHours(-1);
            var threadDeltas = RollingThreads(rows, start, hourEnd);
            if (threadDeltas.Count > 0) { result.Add(new ReadableHour(start, hourEnd, threadDeltas)); }
        }
        // Hours are collected newest first and returned oldest first; Summarize relies on this
        // order for hours[0] and hours[^1].
        return result.OrderBy(x => x.Start).ToArray();
    }
    public static IReadOnlyDictionary<string, long>
        RollingThreads(
            IEnumerable<LocalTokenObservation> observations,
            DateTimeOffset start,
            DateTimeOffset end) {
        // An empty or reversed interval is rejected before any data is read.
        if (end <= start) throw new ArgumentException("Ordered boundaries required.");
        var rows = observations.ToArray();
        var result = new Dictionary<string, long>(StringComparer.Ordinal);
        if (!SingleAccount(rows)) return result;
        foreach (var group in rows.GroupBy(x => x.ThreadId,
                     StringComparer.Ordinal))
        {
            var sorted = group.OrderBy(x => x.At).ToArray();
            // A thread is skipped when two readings at the same instant disagree on total or
            // eligibility.
            if (sorted.GroupBy(x => x.At).Any(
                    g => g.Select(x => new
                          {
                              x.TotalTokens,
                              x.AttributionEligible
                          })
                           .Distinct()
                           .Count() > 1)) { continue; }
            // A reading exactly on a boundary can serve as the bracketing reading before start or
            // after end.
            var before = sorted.LastOrDefault(x => x.At <= start);
            var after = sorted.FirstOrDefault(x => x.At >= end);
            if (before is null ||
                after is null) { continue; }
            var span = sorted
                           .Where(x => x.At >= before.At && x.At <= after.At)
                           .ToArray();
            // The thread is skipped if any reading in the bracket is ineligible, missing or
            // negative, if the counter ever decreases, or if two consecutive readings are more
            // than 30 minutes apart.
            if (span.Any(
                    x => !x.AttributionEligible ||
                         x.TotalTokens is null ||
                         x.TotalTokens < 0) ||
                span.Zip(span.Skip(1)).Any(
                    pair =>
                        pair.Second.TotalTokens <
                        pair.First.TotalTokens ||
                        (pair.Second.At - pair.First.At) >
                            TimeSpan.FromMinutes(30))) { continue; }
            // Returns an exact reading at the boundary if one exists. Otherwise it infers a value
            // only when the neighbouring readings are equal: 100 at 9:55 and 100 at 10:10 give 100
            // at 10:00, while 100 and 120 give null, and the thread is then left out.
            long? TokensAt(DateTimeOffset boundary)
            {
                var atOrBefore = span.LastOrDefault(x => x.At <= boundary);
                var atOrAfter = span.FirstOrDefault(x => x.At >= boundary);
                if (atOrBefore?.At == boundary) { return atOrBefore.TotalTokens; }
                if (atOrAfter?.At == boundary) { return atOrAfter.TotalTokens; }
                return atOrBefore is not null &&
                       atOrAfter is not null && atOrBefore.TotalTokens ==
                                                atOrAfter.TotalTokens
                           ? atOrBefore.TotalTokens
                           : null;
            }
            var startTokens = TokensAt(start);
            var endTokens = TokensAt(end);
            // A zero delta is still recorded, which separates a quiet thread from an unprovable
            // one.
            if (startTokens is not null && endTokens is not null &&
                endTokens >=
                startTokens) result[group.Key] = endTokens.Value - startTokens.Value;
        }
        return result;
    }
    static bool SingleAccount(LocalTokenObservation[] rows) => rows.Length > 0 &&
       rows.All(x => !string.IsNullOrWhiteSpace(x.AccountKey)) &&
       rows.Select(x => x.AccountKey!).Distinct(StringComparer.Ordinal).Count() ==
           1;
    public static RollingTokenActivity Summarize(
        IReadOnlyList<ReadableHour> hours) {
        // No hours gives a missing origin instead of a zero total.
        if (hours.Count == 0) return new RollingTokenActivity {
            Origin = DataOrigin.Missing(
                                   "Local counter history; proven hourly boundaries; local attributable coverage only",
                                   "\u200Fهنوز ساعت کاملی با مرزهای قابل\u200Cاثبات ثبت نشده است؛ ساعت ناقص و دادهٔ مفقود صفر نیست.")};
        // Summing into BigInteger lets a total above long.MaxValue be detected and reported as
        // missing instead of wrapping.
        var total = hours.SelectMany(h => h.Threads.Values).Aggregate(
            System.Numerics.BigInteger.Zero,
            (sum, value) => sum + value);
        if (total > long.MaxValue) return new RollingTokenActivity {
            Origin =
                DataOrigin.Missing("Local counter history; proven hourly boundaries; local attributable coverage only",
                                   "\u200Fجمع از دامنهٔ عددی معتبر بیشتر است.")};
        // Minimum and maximum are equal because every included hour has proven boundaries. Both
        // BoundaryAt and StartBeforeAt take the first hour's start.
        return new RollingTokenActivity {
            ReadableHours = hours.Count,
            BoundaryAt = hours[0].Start,
            EndAt = hours[^1].End,
            StartBeforeAt = hours[0].Start,
            StartAfterAt = hours[0].End,
            MinimumTokens = (long)total,
            MaximumTokens = (long)total,
            ThreadDeltas = hours.SelectMany(h => h.Threads)
                                .GroupBy(x => x.Key)
                                .ToDictionary(g => g.Key, g => g.Sum(x => x.Value)), Origin = DataOrigin.Local(
                "Local counter history; proven hourly boundaries; local attributable coverage only",
                                                        hours[^1].End,
                "\u200Fجمع ساعت\u200Cهای کامل قابل\u200Cشمارش در پوشش محلی؛ ساعت\u200Cهای مفقود کنار گذاشته شده\u200Cاند، نه صفر. مصرف کل حساب یا پوشش همهٔ گفت\u200Cوگوها نیست.")};
    }
}

public static class ConversationIdentity
{
    public static bool HasTitle(string? title) {
        if (string.IsNullOrWhiteSpace(title)) { return false; }
        // Leading right-to-left marks are stripped, so a marked placeholder is still treated as no
        // title.
        var normalized = title.Trim().TrimStart('\u200f');
        return normalized != "عنوان در دسترس نیست" &&
               normalized != "Untitled";
    }

    public static ThreadInfo
        Recover(ThreadInfo current, ThreadInfo? cached = null) {
        // The order of preference is the current title, then the cached title for the same id,
        // then a built label.
        if (HasTitle(current.Title))
            return current with {TitleQuality = current.TitleQuality ?? "official"};
        if (cached != null && cached.Id == current.Id &&
            HasTitle(cached.Title))
            return current with {
                Title = cached.Title,
                TitleQuality = cached.TitleQuality ?? "local"
            };
        // Takes the last path segment after trimming trailing separators, so "/work/app/" gives
        // "app".
        var project = current.Project?.TrimEnd('/',
                                     '\\')
            .Split('/',
                   '\\')
            .LastOrDefault();
        var shortId = current.Id.Length > 12 ? current.Id[..12] : current.Id;
        // Uses the machine's local time at minute precision.
        var createdAt = current.CreatedAt
                         ?.ToLocalTime()
                         .ToString("yyyy-MM-dd HH:mm");
        // Blank parts are left out of the em-dash join. The quality is "derived" only when a
        // project name was found.
        return current with {
            Title = string.Join(" — ", new[] { "Codex", project, createdAt, shortId }
                                           .Where(x => !string.IsNullOrWhiteSpace(x))),
            TitleQuality = string.IsNullOrWhiteSpace(project) ? "fallback"
                                                              : "derived"
        };
    }
}

public sealed record QuotaTokenPair(
    string AccountKey, string Bucket,
    string WindowKind, long Reset, DateTimeOffset Start,
    DateTimeOffset End, decimal Points, long Tokens, bool CompleteAttribution);
