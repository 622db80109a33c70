/*
 * Builds and saves the modal dialog in which the user confirms a subscription plan period, and
 * holds the static helpers the window uses to label and format usage data. The dialog fills its
 * fields from an existing `PlanPeriod`, or from `_service.State.Snapshot` and `_service.Settings`
 * when creating a new one. The save handler validates each field, builds a new `PlanPeriod`,
 * awaits `_service.SavePlanPeriodAsync`, closes the dialog and calls `RenderPage`. The other
 * helpers pick a limit rule's threshold, compare interval selections, turn measurements and times
 * into text, and map enum values and option keys to Persian labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Normetix.AiUsage.Core;

namespace Normetix.AiUsage.App;

public sealed partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Passing null opens the dialog for a new period: the name comes from the snapshot's account
    /// plan type, the tier from settings, and the start from the settings' purchase date text as it
    /// stands. Passing a period fills every field from that period.
    /// </summary>
    private void BuildPlanEditorDialog(PlanPeriod? current)
    {
        // The panel reads right to left, while the numeric, date and code fields below are set to
        // LeftToRight so digits and codes display in their natural order.
        StackPanel panel = new() { Margin = new Thickness(16), FlowDirection = System.Windows.FlowDirection.RightToLeft };
        TextBox name = new() { Text = current?.PlanName ?? _service.State.Snapshot?.Account.PlanType ?? "", Width = 310 };
        TextBox tier = new() { Text = current?.PlanTier ?? _service.Settings.UserTier, Width = 310 };
        // The multiplier and price are shown in invariant culture, which is the same culture the
        // save handler uses to parse them, so an unchanged value parses back to the same number.
        TextBox multiplier = new() { Text = current?.PlanMultiplier?.ToString(global::System.Globalization.CultureInfo.InvariantCulture) ?? "", Width = 150, FlowDirection = System.Windows.FlowDirection.LeftToRight };
        TextBox start = new() { Text = current == null ? _service.Settings.UserTierPurchaseDate : TehranDate(current.StartUtc), Width = 190, FlowDirection = System.Windows.FlowDirection.LeftToRight };
        TextBox end = new() { Text = current?.EndUtc == null ? "" : TehranDate(current.EndUtc.Value), Width = 190, FlowDirection = System.Windows.FlowDirection.LeftToRight };
        TextBox price = new() { Text = current?.SubscriptionPrice?.ToString(global::System.Globalization.CultureInfo.InvariantCulture) ?? "", Width = 150, FlowDirection = System.Windows.FlowDirection.LeftToRight };
        TextBox currency = new() { Text = current?.BillingCurrency ?? "USD", Width = 100, FlowDirection = System.Windows.FlowDirection.LeftToRight };
        TextBox source = new() { Text = current?.PlanSource ?? "user-confirmed", Width = 310, FlowDirection = System.Windows.FlowDirection.LeftToRight };
        panel.Children.Add(Field("نام طرح", name));
        panel.Children.Add(Field("سطح طرح", tier));
        panel.Children.Add(Field("ضریب طرح", multiplier));
        panel.Children.Add(Field("شروع دوره؛ سال-ماه-روز به وقت تهران", start));
        panel.Children.Add(Field("پایان یا تمدید؛ اختیاری و بدون استنتاج", end));
        panel.Children.Add(Field("مبلغ اشتراک؛ اختیاری", price));
        panel.Children.Add(Field("واحد پول", currency));
        panel.Children.Add(Field("منبع طرح", source));
        // The confirmation time is for display only; the saved record always takes a fresh
        // `DateTimeOffset.UtcNow`.
        panel.Children.Add(InfoField("زمان تأیید", DateText(current?.ConfirmationTimestampUtc ?? DateTimeOffset.UtcNow), 260));
        panel.Children.Add(Text("این ثبت، تأیید کاربر است. پایان دوره از زمان بازنشانی سهمیه استخراج نمی‌شود.", 11, muted: true));
        // The panel sits inside a ScrollViewer so every field stays reachable at the fixed height
        // of 650, and the dialog takes its font from this window.
        Window dialog = new() { Owner = this, Title = F("ثبت دورهٔ اشتراک"), Width = 430, Height = 650, WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner, Content = new System.Windows.Controls.ScrollViewer { Content = panel }, FlowDirection = System.Windows.FlowDirection.RightToLeft, FontFamily = FontFamily, FontSize = FontSize };
        Theme.Apply(dialog, _dark);
        System.Windows.Controls.WrapPanel buttons = new();
        // Checks run in this order: dates, end after start, required text fields, multiplier,
        // price, currency. Each failure shows a warning and returns, leaving the dialog open with
        // the user's input intact.
        buttons.Children.Add(Button("ذخیره", async () =>
        {
            // A non-empty end date is already proven parseable here, so the later second parse of
            // it cannot fail.
            if (!TryTehranDate(start.Text, out DateTimeOffset periodStart) || (!string.IsNullOrWhiteSpace(end.Text) && !TryTehranDate(end.Text, out DateTimeOffset _))) { ShowMessage("تاریخ شروع یا پایان معتبر نیست.", "دوره ذخیره نشد", System.Windows.MessageBoxImage.Warning); return; }
            DateTimeOffset? periodEnd = null;
            if (!string.IsNullOrWhiteSpace(end.Text)) { TryTehranDate(end.Text, out DateTimeOffset value); periodEnd = value; }
            // An end equal to the start is rejected as well, so a period always has a positive
            // length.
            if (periodEnd is not null && periodEnd <= periodStart) { ShowMessage("پایان دوره باید پس از شروع باشد.", "دوره ذخیره نشد", System.Windows.MessageBoxImage.Warning); return; }
            if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(tier.Text) || string.IsNullOrWhiteSpace(currency.Text) || string.IsNullOrWhiteSpace(source.Text)) { ShowMessage("نام، سطح، واحد پول و منبع طرح لازم است.", "دوره ذخیره نشد", System.Windows.MessageBoxImage.Warning); return; }
            decimal? multiplierValue = null;
            // The multiplier must be strictly positive: "1.5" is accepted and "0" is rejected. An
            // empty field saves null.
            if (!string.IsNullOrWhiteSpace(multiplier.Text)) { if (!decimal.TryParse(multiplier.Text, global::System.Globalization.NumberStyles.Number, global::System.Globalization.CultureInfo.InvariantCulture, out decimal parsed) || parsed <= 0m) { ShowMessage("ضریب طرح باید یک عدد مثبت باشد.", "دوره ذخیره نشد", System.Windows.MessageBoxImage.Warning); return; } multiplierValue = parsed; }
            decimal? priceValue = null;
            // The price may be zero but not negative. An empty field saves null.
            if (!string.IsNullOrWhiteSpace(price.Text)) { if (!decimal.TryParse(price.Text, global::System.Globalization.NumberStyles.Number, global::System.Globalization.CultureInfo.InvariantCulture, out decimal parsed) || parsed < 0m) { ShowMessage("مبلغ اشتراک باید یک عدد نامنفی باشد.", "دوره ذخیره نشد", System.Windows.MessageBoxImage.Warning); return; } priceValue = parsed; }
            string normalizedCurrency = currency.Text.Trim().ToUpperInvariant();
            // After trimming and upper-casing, " usd" becomes "USD" and passes. "US1" fails the
            // letters-only check, and "EU" fails the length range of 3 to 8.
            if (normalizedCurrency.Length is < 3 or > 8 || normalizedCurrency.Any(character => !char.IsLetter(character))) { ShowMessage("واحد پول باید یک کد حرفی معتبر باشد.", "دوره ذخیره نشد", System.Windows.MessageBoxImage.Warning); return; }
            // Editing keeps the existing Id; a new period gets a Guid in "N" format, which is 32
            // hex digits with no hyphens. AccountKey is an empty string when there is no snapshot.
            PlanPeriod stored = new() { Id = current?.Id ?? Guid.NewGuid().ToString("N"), AccountKey = _service.State.Snapshot?.Account.AccountKey ?? "", PlanName = name.Text.Trim(), PlanTier = tier.Text.Trim(), PlanMultiplier = multiplierValue, StartUtc = periodStart, EndUtc = periodEnd, SubscriptionPrice = priceValue, BillingCurrency = normalizedCurrency, PlanSource = source.Text.Trim(), ConfirmationTimestampUtc = DateTimeOffset.UtcNow, Origin = DataOrigin.UserConfigured("user-confirmed plan period", DateTimeOffset.UtcNow, "Renewal was not inferred from quota reset timestamps.") };
            await _service.SavePlanPeriodAsync(stored);
            // The dialog closes and the page re-renders only after the save has completed.
            dialog.DialogResult = true; dialog.Close(); RenderPage();
        }));
        // Cancel closes without setting DialogResult, and nothing is saved.
        buttons.Children.Add(Button("انصراف", () => { dialog.Close(); }));
        panel.Children.Add(buttons);
        dialog.ShowDialog();
    }

    /// <summary>
    /// A null bucketId or windowKind matches any rule. Among the matches, the lowest Priority wins.
    /// Casting to `decimal?` makes the result null when no rule matches, instead of 0.
    /// </summary>
    private static decimal? RuleLimit(IEnumerable<LimitRule> rules, UsageMetricKind metric, string? bucketId, string? windowKind, UsageIntervalSelection selectedInterval)
    {
        return rules
            .Where(r => r.Metric == metric
                && (bucketId == null || r.QuotaBucketId == bucketId)
                && (windowKind == null || r.QuotaWindowKind == windowKind)
                && SameInterval(r.Period, selectedInterval))
            .OrderBy(r => r.Priority)
            .Select(r => (decimal?)r.Threshold)
            .FirstOrDefault();
    }

    /// <summary>
    /// Two selections are equal when their Kind matches and the fields that kind uses match. Length
    /// is compared only for the rolling kinds. Custom ranges and anchors are compared in UTC, so
    /// the same instant written with different offsets is equal. Kinds such as Today are equal on
    /// Kind alone.
    /// </summary>
    private static bool SameInterval(UsageIntervalSelection left, UsageIntervalSelection right)
    {
        if (left.Kind != right.Kind) return false;
        if ((left.Kind is UsageIntervalKind.RollingHours or UsageIntervalKind.RollingDays)
            && left.Length != right.Length) return false;
        if (left.Kind == UsageIntervalKind.CustomFixed
            && (left.CustomStartUtc?.ToUniversalTime() != right.CustomStartUtc?.ToUniversalTime()
                || left.CustomEndUtc?.ToUniversalTime() != right.CustomEndUtc?.ToUniversalTime()))
            return false;
        if (left.Kind == UsageIntervalKind.CustomRecurring
            && (left.RecurrenceAnchorUtc?.ToUniversalTime() != right.RecurrenceAnchorUtc?.ToUniversalTime()
                || left.RecurrenceLength != right.RecurrenceLength))
            return false;
        return true;
    }

    /// <summary>
    /// An exact value is shown first. Failing that, a min–max range shown as "1,000–2,000 tokens"
    /// is used, and a dash when neither is available.
    /// </summary>
    private static string MetricUsed(MetricMeasurement metric)
        => metric.Value is not null ? DecimalText(metric.Value.Value, metric.Unit)
            : metric.Minimum is not null && metric.Maximum is not null
                ? $"{metric.Minimum.Value.ToString("N0", global::System.Globalization.CultureInfo.InvariantCulture)}–{metric.Maximum.Value.ToString("N0", global::System.Globalization.CultureInfo.InvariantCulture)} {metric.Unit}"
                : "—";

    /// <summary>
    /// Token units use grouped whole numbers, so 1234567 becomes "1,234,567 tokens". Other units
    /// keep up to four decimals, so 1.23456 becomes "1.2346". A blank unit adds no suffix.
    /// </summary>
    private static string DecimalText(decimal? value, string unit)
        => value is null ? "—" : value.Value.ToString(unit is "tokens" or "tokens/h" ? "N0" : "0.####", global::System.Globalization.CultureInfo.InvariantCulture) + (string.IsNullOrWhiteSpace(unit) ? "" : " " + unit);

    /// <summary>
    /// Negative spans show a dash. One day, 2 h 3 min 4 s shows as "1.02:03:04".
    /// </summary>
    private static string FormatTime(TimeSpan value) => value < TimeSpan.Zero ? "—" : value.ToString(@"d\.hh\:mm\:ss", global::System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Scales the current hourly rate by limit ÷ forecast, giving the rate that would land exactly
    /// on the limit. With rate 100, limit 500 and forecast 1000, the result is 50 per hour. It
    /// returns null when any input is missing or the forecast is ≤ 0, which avoids dividing by
    /// zero. Appending "/h" turns "tokens" into "tokens/h", which DecimalText then formats as
    /// grouped whole numbers.
    /// </summary>
    private static string? AllowedRate(MetricMeasurement metric)
    {
        if (metric.ConfiguredLimit is not decimal limit || metric.ForecastAtPeriodEnd is not decimal projected || projected <= 0 || metric.CurrentRatePerHour is not decimal rate)
            return null;
        return DecimalText(rate * limit / projected, metric.Unit + "/h");
    }
    /// <summary>
    /// Any unrecognised mode falls back to the cumulative-usage label.
    /// </summary>
    private static string ChartModeLabel(string mode) => mode switch { "hourly" => "نرخ مصرف ساعتی", "daily" => "مصرف روزانه", "used-limit" => "مصرف در برابر حد", "forecast" => "پیش‌بینی تا پایان دوره", _ => "مصرف تجمعی" };

    /// <summary>
    /// Each key is spelled as a `UsageMetricKind` member name. This simple list is a subset of the
    /// fuller list in `MetricOptions`.
    /// </summary>
    private static IReadOnlyList<Option> SimpleMetricOptions() => [
        new("OfficialUsedPercent", "سهمیه"), new("TotalTokens", "مجموع توکن"), new("InputTokens", "توکن ورودی"),
        new("OutputTokens", "توکن خروجی"), new("ApiEquivalentUsd", "هزینه معادل API"), new("ActualApiSpendUsd", "هزینه واقعی API"),
        new("RecentBurnRate", "نرخ مصرف"), new("ForecastAtPeriodEnd", "پیش‌بینی اتمام")];
    private static IReadOnlyList<Option> SimplePolicyPeriodOptions() => [new("Today", "روزانه"), new("Last7Days", "هفتگی"), new("CurrentOfficialWindow", "پنجره رسمی"), new("CurrentActivePlanPeriod", "دوره اشتراک"), new("RollingHours", "N ساعت اخیر"), new("RollingDays", "N روز اخیر")];
    /// <summary>
    /// Metrics without a Persian label fall back to their enum name.
    /// </summary>
    private static string MetricLabel(UsageMetricKind metric) => metric switch
    {
        UsageMetricKind.OfficialUsedPercent => "سهمیه", UsageMetricKind.QuotaPercentagePointsConsumed => "مصرف تجمیعی سبدها",
        UsageMetricKind.TotalTokens => "مجموع توکن", UsageMetricKind.InputTokens => "توکن ورودی",
        UsageMetricKind.CachedInputTokens => "توکن کش‌شده", UsageMetricKind.OutputTokens => "توکن خروجی",
        UsageMetricKind.ActualApiSpendUsd => "هزینه واقعی API", UsageMetricKind.ApiEquivalentUsd => "هزینه معادل API",
        UsageMetricKind.ChatGptCredits => "اعتبار", UsageMetricKind.RecentBurnRate => "نرخ مصرف",
        UsageMetricKind.ForecastAtPeriodEnd => "پیش‌بینی اتمام", _ => metric.ToString()
    };
    /// <summary>
    /// Every kind not listed, such as CustomFixed or CustomRecurring, gets the "custom" label.
    /// </summary>
    private static string PeriodLabel(UsageIntervalKind period) => period switch
    {
        UsageIntervalKind.Today => "روزانه", UsageIntervalKind.Last7Days => "هفتگی", UsageIntervalKind.CurrentOfficialWindow => "پنجره رسمی",
        UsageIntervalKind.CurrentActivePlanPeriod => "دوره اشتراک", UsageIntervalKind.RollingHours => "N ساعت اخیر",
        UsageIntervalKind.RollingDays => "N روز اخیر", UsageIntervalKind.CurrentRollingFiveHours => "پنج‌ساعته",
        UsageIntervalKind.Last24Hours => "۲۴ ساعت اخیر", _ => "سفارشی"
    };
    /// <summary>
    /// Shows "unavailable" when there is no snapshot or the measurement has no value. A value that
    /// is not exact gets the estimated / partial-coverage note.
    /// </summary>
    private string RuleCurrentUsageLabel(LimitRule rule)
    {
        if (_service.State.Snapshot is not { } snapshot) return "در دسترس نیست";
        MetricMeasurement measurement = _service.MeasureRule(rule, snapshot);
        return measurement.Value is decimal value
            ? DecimalText(value, measurement.Unit) + (measurement.Exact ? "" : "؛ برآوردی / پوشش ناقص")
            : "در دسترس نیست";
    }
    /// <summary>
    /// Any coverage kind not listed is labelled monitoring-only.
    /// </summary>
    private static string CoverageLabel(EnforcementCoverageKind coverage) => coverage switch
    {
        EnforcementCoverageKind.FullForManagedProcessing => "کامل برای پردازش مدیریت‌شده",
        EnforcementCoverageKind.PartialForApplicationRequests => "جزئی", EnforcementCoverageKind.UnknownActivity => "فعالیت خارج از پوشش شناسایی شد",
        EnforcementCoverageKind.NoControllableProcessingSource => "منبع پردازشی قابل‌کنترل وجود ندارد", _ => "فقط پایش"
    };
    /// <summary>
    /// The default branch labels the remaining action, which blocks new work and interrupts current
    /// work.
    /// </summary>
    private static string ActionLabel(LimitAction action) => action switch
    {
        LimitAction.WarningOnly => "فقط هشدار", LimitAction.BlockNewManagedProcessing => "جلوگیری از پردازش جدید",
        LimitAction.PauseManagedQueue => "توقف صف مدیریت‌شده",
        LimitAction.GracefullyStopCurrentManagedWork => "توقف آرام پردازش جاری",
        LimitAction.ImmediatelyInterruptCurrentManagedTurn => "قطع فوری نوبت مدیریت‌شدهٔ جاری",
        _ => "جلوگیری از پردازش جدید و قطع پردازش جاری"
    };

    /// <summary>
    /// No is the default button, and the result is true only when the user picks Yes. The RTL
    /// options make the box read right to left.
    /// </summary>
    private bool Confirm(string text, string title) => MessageBox.Show(this, F(text), F(title), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) == MessageBoxResult.Yes;
    /// <summary>
    /// Keys are spelled as `UsageIntervalKind` member names. This list includes the custom kinds
    /// that the simple period options leave out.
    /// </summary>
    private static IReadOnlyList<Option> IntervalOptions() => new Option[]
    {
        new("Today", "امروز"), new("CurrentRollingFiveHours", "پنجرهٔ پنج‌ساعتهٔ جاری"), new("CurrentOfficialWindow", "پنجرهٔ رسمی سهمیهٔ جاری"), new("Last24Hours", "بیست‌وچهار ساعت اخیر"), new("Last7Days", "هفت روز اخیر"), new("CurrentActivePlanPeriod", "دورهٔ فعال اشتراک"), new("RollingHours", "بازهٔ لغزان ساعتی"), new("RollingDays", "بازهٔ لغزان روزانه"), new("CustomFixed", "شروع و پایان سفارشی"), new("CustomRecurring", "بازهٔ تکرارشوندهٔ سفارشی")
    };
    private static IReadOnlyList<Option> PolicyPeriodOptions() => new Option[]
    {
        new("Today", "روز تقویمی"), new("RollingHours", "چند ساعت لغزان"), new("RollingDays", "چند روز لغزان"), new("CurrentRollingFiveHours", "پنجرهٔ پنج‌ساعته"), new("CurrentOfficialWindow", "پنجرهٔ رسمی سهمیه"), new("CurrentActivePlanPeriod", "دورهٔ فعال اشتراک"), new("CustomFixed", "بازهٔ ثابت سفارشی"), new("CustomRecurring", "بازهٔ تکرارشوندهٔ سفارشی")
    };
    private static IReadOnlyList<Option> MetricOptions() => new Option[]
    {
        new("OfficialUsedPercent", "درصد مصرف رسمی"), new("QuotaPercentagePointsConsumed", "واحد درصد مصرف‌شده"), new("TotalTokens", "مجموع توکن"), new("InputTokens", "توکن ورودی"), new("CachedInputTokens", "توکن کش‌شده"), new("OutputTokens", "توکن خروجی"), new("ActualApiSpendUsd", "هزینه واقعی رابط برنامه‌نویسی"), new("ApiEquivalentUsd", "هزینه معادل رابط برنامه‌نویسی"), new("ChatGptCredits", "اعتبار رسمی چت‌جی‌پی‌تی"), new("RecentBurnRate", "نرخ مصرف اخیر"), new("ForecastAtPeriodEnd", "پیش‌بینی پایان دوره")
    };
    private static IReadOnlyList<Option> ActionOptions() => new Option[]
    {
        new("WarningOnly", "فقط هشدار"), new("BlockNewManagedProcessing", "جلوگیری از پردازش جدید"), new("PauseManagedQueue", "توقف صف مدیریت‌شده"), new("GracefullyStopCurrentManagedWork", "توقف آرام پردازش جاری"), new("ImmediatelyInterruptCurrentManagedTurn", "قطع فوری نوبت جاری"), new("BlockNewWorkAndInterruptCurrentWork", "جلوگیری از کار جدید و قطع کار جاری")
    };
    /// <summary>
    /// Tehran and UTC are always offered. The local zone is added only when its Id is not already
    /// one of those two keys, so no key appears twice.
    /// </summary>
    private static IReadOnlyList<Option> TimeZoneOptions()
    {
        List<Option> items = [new("Asia/Tehran", "تهران"), new("UTC", "زمان هماهنگ جهانی")];
        if (!items.Any(option => option.Key == TimeZoneInfo.Local.Id)) items.Add(new(TimeZoneInfo.Local.Id, "منطقهٔ زمانی ویندوز"));
        return items;
    }
}
