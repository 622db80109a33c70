/*
 * Measures how fast a quota window is being used up, in percentage points per minute, from the
 * latest two observation times of one account's quota window. Every data problem yields a record
 * with empty values and a missing origin carrying a note, instead of an exception. A call succeeds
 * only if the readings are for the same account and window, are fresh, are suitably spaced and
 * show usage that has not decreased. The file also holds a durable storage health record and an IO
 * exception that carries a failure code, operation and native error code.
 */
namespace Normetix.AiUsage.Core;

/// <summary>
/// A rate measured from two different observations. The source is already aggregated; nothing here
/// reconstructs hidden model usage or probes the account by guessing model identifiers.
/// </summary>
public sealed record CurrentConsumption
{
    /// <summary>
    /// The only exception thrown here is for maximumAge outside (0, 15 minutes]. The live check
    /// runs first, so a non-live call returns Missing even when maximumAge is invalid.
    /// </summary>
    public static CurrentConsumption Measure(
        IEnumerable<WindowObservation> observations, DateTimeOffset now,
        TimeSpan maximumAge, bool live = true)
    {
        if (!live) return Missing("‏پایش زنده نیست؛ مقدار قبلی مصرف اکنون محسوب نمی‌شود.");
        if (maximumAge <= TimeSpan.Zero || maximumAge > TimeSpan.FromMinutes(15))
            throw new ArgumentOutOfRangeException(nameof(maximumAge));
        // Sorting by time makes values[^1] the latest observation and keeps groups in time order.
        var values = observations.OrderBy(x => x.At).ToArray();
        if (values.Length < 2) return Missing("‏برای سنجش مصرف اکنون، دو دریافت تازه لازم است.");
        var end = values[^1];
        // Every observation must share the latest one's account, limit and window kind, and a
        // blank account or limit is rejected.
        if (string.IsNullOrWhiteSpace(end.AccountKey) || string.IsNullOrWhiteSpace(end.LimitId) ||
            values.Any(x => x.AccountKey != end.AccountKey || x.LimitId != end.LimitId ||
                x.WindowKind != end.WindowKind))
            return Missing("‏حساب‌ها و پنجره‌های سهمیهٔ متفاوت قابل ترکیب نیستند.");
        // Observations with the same timestamp are grouped. Within each of the last two groups
        // they must agree on usage, reset time and window length, so taking the last item of the
        // earlier group is unambiguous.
        var groups = values.GroupBy(x => x.At).ToArray();
        if (groups.Length < 2) return Missing("‏دو زمان دریافت متفاوت لازم است.");
        var pair = groups.TakeLast(2).ToArray();
        if (pair.Any(g => g.Select(x => (x.UsedPercent, x.ResetsAt, x.WindowDurationMins)).Distinct().Count() != 1))
            return Missing("‏دریافت‌های هم‌زمان متعارض هستند.");
        var start = pair[0].Last();
        var duration = end.At - start.At;
        // The latest reading must not be in the future and must be no older than maximumAge.
        if (end.At > now || now - end.At > maximumAge)
            return Missing("‏دادهٔ تازه در دسترس نیست؛ منتظر تازه‌سازی بمانید.");
        if (duration < TimeSpan.FromSeconds(10) || duration > TimeSpan.FromMinutes(15))
            return Missing("‏فاصلهٔ دو دریافت برای سنجش مصرف اکنون مناسب نیست.");
        // The time left plus the time since start must fit in the window length plus one minute.
        // For a 300-minute window with 290 minutes left, a start 5 minutes ago gives 295 ≤ 301 and
        // passes. A start 15 minutes ago gives 305 and fails, because start predates this window.
        if (end.ResetsAt is not { } resetAt || start.ResetsAt != resetAt ||
            end.WindowDurationMins is not > 0 || start.WindowDurationMins != end.WindowDurationMins ||
            UsageMath.Countdown(resetAt, now) is not { } remaining || remaining <= TimeSpan.Zero ||
            (remaining + (now - start.At)).TotalMinutes > end.WindowDurationMins.Value + 1)
            return Missing("‏پنجره بازنشانی یا تغییر کرده است؛ دو دریافت معتبر جدید لازم است.");
        // For example, usage moving from 40 to 43 over 2 minutes gives 1.5 points per minute.
        if (start.UsedPercent is not { } from || end.UsedPercent is not { } to ||
            !double.IsFinite(from) || !double.IsFinite(to) || from < 0 || to > 100 || to < from)
            return Missing("‏مقدار مصرف ناقص یا اصلاح شده است؛ نرخ ساخته نمی‌شود.");
        // Quota percentage points per minute.  It is deliberately not labelled as
        // model tokens or cost, because a percentage window has no fixed token size.
        return new CurrentConsumption
        {
            PointsPerMinute = (to - from) / duration.TotalMinutes,
            StartAt = start.At, EndAt = end.At,
            Origin = new DataOrigin
            {
                Kind = "Estimated",
                Source = $"account/rateLimits/read; latest two observations of one quota window",
                CollectedAt = end.At,
                Formula = "quota percentage points/minute = (latest usedPercent - previous usedPercent) / elapsed minutes",
                Note = "‏میانگین آخرین دو دریافت است، نه سنجش لحظه‌ای واقعی. نبود تغییر قابل‌مشاهده به معنی مصرف صفر نیست؛ منبع ممکن است با تأخیر یا دقت محدود به‌روز شود. این مقدار توکن یا هزینه نیست."
            }
        };
    }

    /// <summary>
    /// Null unless Measure passes every check.
    /// </summary>
    public double? PointsPerMinute { get; init; }
    public DateTimeOffset? StartAt { get; init; }
    public DateTimeOffset? EndAt { get; init; }
    public DataOrigin Origin { get; init; } = DataOrigin.Missing("account/rateLimits/read");

    internal static CurrentConsumption Missing(string note) => new()
    {
        Origin = DataOrigin.Missing("account/rateLimits/read; latest two observations of one quota window", note)
    };
}

/// <summary>
/// A snapshot of storage status, where the failure fields mirror those of DurableStorageException.
/// </summary>
public sealed record DurableStorageHealth(
    string DurablePath, string CachePath, string Status, DateTimeOffset? LastBackup,
    string? Detail = null, string? FailureCode = null, string? Operation = null,
    int? NativeErrorCode = null);
/// <summary>
/// The message is fixed, and callers tell failures apart by FailureCode and Operation.
/// </summary>
public sealed class DurableStorageException : IOException
{
    internal DurableStorageException(string failureCode, string operation, int? nativeErrorCode = null)
        : base("Durable storage is unavailable for writes.")
    {
        FailureCode = failureCode;
        Operation = operation;
        NativeErrorCode = nativeErrorCode;
    }

    public string FailureCode { get; }
    public string Operation { get; }
    public int? NativeErrorCode { get; }
}
