/*
 * Builds the usage-comparison page and its selector controls, and holds two verification helpers:
 * one saves a rendered element as a PNG file, the other checks display settings against an
 * isolated data directory. BuildUsageComparison reads the service's current snapshot, corrects the
 * selected bucket id, then stacks a decision summary, a per-bucket quota table, metric cards and a
 * collapsible technical-details section. The comparison controls store each choice in window
 * fields such as _comparisonInterval and _comparisonBucketId and call RenderPage, so the page is
 * rebuilt from those fields. The settings check saves test preferences, inspects visible tables on
 * three pages, reloads settings from disk, and restores the saved settings in a finally block.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Normetix.AiUsage.Core;

namespace Normetix.AiUsage.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Paints the element through a VisualBrush into a DrawingVisual the size of its ActualWidth
    /// and ActualHeight. It renders that into a 96 DPI Pbgra32 bitmap and writes it as a
    /// single-frame PNG to path. Pixel sizes are rounded up, so an element 100.4 by 50 units
    /// becomes a 101 by 50 bitmap.
    /// </summary>
    private static void CaptureNativeElement(FrameworkElement element, string path)
    {
        var visual = new DrawingVisual();
        var brush = new VisualBrush(element) { Stretch = Stretch.Fill };
        if (element.FlowDirection == FlowDirection.RightToLeft)
        {
            // For right-to-left elements the brush is mirrored horizontally about its centre: a
            // scale of -1 around the relative point 0.5, 0.5.
            brush.RelativeTransform = new ScaleTransform(-1, 1, 0.5, 0.5);
        }
        // The drawing context must be closed, which ends the using block, before bitmap.Render,
        // because a DrawingVisual's content is only committed when its context closes.
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(brush, null, new Rect(0, 0, element.ActualWidth, element.ActualHeight));
        }
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(element.ActualWidth),
            (int)Math.Ceiling(element.ActualHeight),
            96,
            96,
            PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create replaces any existing file at path.
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Refuses to run unless the service's data directory resolves to a path under
    /// DefaultDataDirectory/verification/, compared without regard to case. The trailing separator
    /// keeps a sibling such as "verification2" from matching the prefix.
    /// </summary>
    private async Task VerifyDisplaySettingsAsync(List<string> results)
    {
        var verificationRoot = System.IO.Path.Combine(ProductInfo.DefaultDataDirectory, "verification") + System.IO.Path.DirectorySeparatorChar;
        if (!System.IO.Path.GetFullPath(_service.DataDirectory).StartsWith(verificationRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Display-setting write tests require an isolated verification database.");
        }
        var saved = _service.Settings;
        try
        {
            // Applies the extreme combination under test: font size 16, compact rows, chart
            // collapsed and hover details off. It is written through the service so the UI and the
            // store both receive it.
            await _service.SaveSettingsAsync(saved with { TableFontSize = 16, CompactTableRows = true, ExpandHistoryChart = false, ShowHoverDetails = false });
            // Clears the window's own chart-expansion state so that it cannot override the saved
            // preference in the chart-visibility check below.
            _historyChartExpanded = null;
            foreach (var page in new[] { Page.Chats, Page.Schedules, Page.History })
            {
                Navigate(page);
                // Forces measure and arrange after navigation so that ActualWidth, IsVisible and
                // ScrollableWidth reflect the new page.
                UpdateLayout();
                foreach (var table in VisualChildren<DataGrid>(_root).Where(grid => grid.IsVisible))
                {
                    // A visible grid fails if its font is not 16, if its visible columns are wider
                    // in total than the grid by more than 1 unit, or if any inner ScrollViewer can
                    // scroll horizontally by more than 1 unit. For example, columns of 400 and 300
                    // in a 698-wide grid fail, because 700 is greater than 699.
                    if (table.FontSize != 16
                        || table.Columns.Where(column => column.Visibility == Visibility.Visible).Sum(column => column.ActualWidth) > table.ActualWidth + 1
                        || VisualChildren<ScrollViewer>(table).Any(scroll => scroll.ScrollableWidth > 1))
                    {
                        throw new InvalidOperationException("Largest table font does not fit the viewport.");
                    }
                }
            }
            // History is the last page navigated, so any visible element tagged
            // "history-trend-chart" at this point means the collapsed setting was ignored.
            if (VisualChildren<FrameworkElement>(_root).Any(element => object.Equals(element.Tag, "history-trend-chart") && element.IsVisible))
            {
                throw new InvalidOperationException("The saved collapsed-chart preference was not applied.");
            }
            // Reads settings through a fresh UsageStore rather than the service's in-memory copy,
            // so this check proves the values reached storage.
            var persisted = new UsageStore(_service.DataDirectory, false).LoadSettings();
            if (persisted.TableFontSize != 16 || !persisted.CompactTableRows || persisted.ExpandHistoryChart || persisted.ShowHoverDetails)
            {
                throw new InvalidOperationException("Display preferences did not persist.");
            }
            results.Add("PASS native-display-settings: largest font fits responsive tables; compact rows and hover preference persist; history chart starts collapsed when configured; original isolated settings restored");
        }
        finally
        {
            // Runs even when a check above throws: the original settings are saved back and the
            // chart state and settings draft are cleared, and the exception still propagates
            // afterwards.
            await _service.SaveSettingsAsync(saved);
            _historyChartExpanded = null;
            _settingsDraft = null;
        }
    }

    private UIElement BuildUsageComparison()
    {
        var page = PageStack("مقایسه مصرف", "خلاصهٔ تصمیم، سپس ردیف‌های مستقل هر سبد؛ مقدارهای ناموجود صفر فرض نمی‌شوند.");
        var state = _service.State;
        var snapshot = state.Snapshot;
        // Without a snapshot the page shows only a notice and none of the comparison sections.
        if (snapshot is null)
        {
            page.Children.Add(Notice("هنوز نمونهٔ رسمی حساب دریافت نشده است؛ مقدارهای ناموجود صفر فرض نمی‌شوند."));
            return page;
        }
        // Falls back to the first bucket's LimitId when the selected id is not in the snapshot.
        // With no buckets, All returns true and FirstOrDefault yields null, so the selection
        // becomes null.
        if (snapshot.Buckets.All(bucket => bucket.LimitId != _comparisonBucketId)) _comparisonBucketId = snapshot.Buckets.FirstOrDefault()?.LimitId;
        var comparison = BuildCurrentComparison(snapshot);
        page.Children.Add(BuildComparisonDecisionSummary(snapshot, comparison));
        page.Children.Add(BuildQuotaWindowBreakdown(snapshot));
        page.Children.Add(BuildComparisonMetricCards(comparison, state.ActivePlanPeriod));
        page.Children.Add(Disclosure(
            "comparison-technical-details",
            Text("جزئیات فنی و منبع داده", 12, false, false),
            BuildTechnicalComparisonDetails(comparison, state.ActivePlanPeriod)));
        // Applied once to the whole page after every section has been added.
        CompactTypography(page);
        return page;
    }
    private UIElement BuildComparisonControls()
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 3, 0, 8) };
        var interval = OptionsCombo(IntervalOptions(), _comparisonInterval.ToString(), 230);
        interval.SelectionChanged += (_, _) =>
        {
            // An option key that does not parse as a UsageIntervalKind leaves the interval
            // unchanged and skips the re-render.
            if (((Option?)interval.SelectedItem)?.Key is string text && Enum.TryParse(text, out UsageIntervalKind parsed))
            {
                _comparisonInterval = parsed;
                RenderPage();
            }
        };
        panel.Children.Add(Field("بازه", interval));
        // A bucket with a blank LimitName is labelled by its LimitId, and the third Option
        // argument records that the name was blank.
        var buckets = (_service.State.Snapshot?.Buckets ?? Array.Empty<RateBucket>()).Select(bucket =>
            new Option(bucket.LimitId, string.IsNullOrWhiteSpace(bucket.LimitName) ? bucket.LimitId : bucket.LimitName, string.IsNullOrWhiteSpace(bucket.LimitName))).ToArray();
        // Same reconciliation as the page builder: an unknown or null selection moves to the first
        // bucket, or to null when there are none.
        if (_comparisonBucketId is null || buckets.All(option => option.Key != _comparisonBucketId))
        {
            _comparisonBucketId = buckets.FirstOrDefault()?.Key;
        }
        var bucketCombo = OptionsCombo(buckets, _comparisonBucketId ?? "", 225);
        bucketCombo.SelectionChanged += (_, _) =>
        {
            _comparisonBucketId = ((Option?)bucketCombo.SelectedItem)?.Key;
            RenderPage();
        };
        panel.Children.Add(Field("سبد", bucketCombo));
        var windowCombo = OptionsCombo(
            [new Option("primary", "پنجرهٔ اصلی"), new Option("secondary", "پنجرهٔ دوم")],
            _comparisonWindowKind,
            150);
        windowCombo.SelectionChanged += (_, _) =>
        {
            // A cleared selection falls back to "primary"; the chart selector below falls back to
            // "cumulative" in the same way.
            _comparisonWindowKind = ((Option?)windowCombo.SelectedItem)?.Key ?? "primary";
            RenderPage();
        };
        panel.Children.Add(Field("پنجره", windowCombo));
        var chart = OptionsCombo(
            [
                new Option("cumulative", "مصرف تجمعی"), new Option("hourly", "نرخ مصرف ساعتی"),
                new Option("daily", "مصرف روزانه"), new Option("used-limit", "مصرف در برابر حد"),
                new Option("forecast", "پیش‌بینی")
            ],
            _comparisonChartMode,
            180);
        chart.SelectionChanged += (_, _) =>
        {
            _comparisonChartMode = ((Option?)chart.SelectedItem)?.Key ?? "cumulative";
            RenderPage();
        };
        panel.Children.Add(Field("نمای نمودار", chart));
        if (_comparisonInterval is UsageIntervalKind.RollingHours or UsageIntervalKind.RollingDays)
        {
            var length = new TextBox { Text = _comparisonRollingLength.ToString(System.Globalization.CultureInfo.InvariantCulture), Width = 90, FlowDirection = FlowDirection.LeftToRight };
            length.LostKeyboardFocus += (_, _) =>
            {
                // Only integers from 1 to 3,660 are accepted. Any other input keeps the previous
                // length, and the re-render rebuilds the box from _comparisonRollingLength, so it
                // shows the last accepted value again.
                if (int.TryParse(length.Text, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed) && parsed is > 0 and <= 3_660)
                {
                    _comparisonRollingLength = parsed;
                }
                RenderPage();
            };
            panel.Children.Add(Field("طول بازه", length));
        }
        else if (_comparisonInterval == UsageIntervalKind.CustomFixed)
        {
            var customStart = TechnicalTextBox(_comparisonCustomStartDraft, 175);
            var customEnd = TechnicalTextBox(_comparisonCustomEndDraft, 175);
            customStart.LostKeyboardFocus += (_, _) =>
            {
                // Custom start and end are stored as trimmed draft text; nothing here checks that
                // they form valid dates.
                _comparisonCustomStartDraft = customStart.Text.Trim();
                RenderPage();
            };
            customEnd.LostKeyboardFocus += (_, _) =>
            {
                _comparisonCustomEndDraft = customEnd.Text.Trim();
                RenderPage();
            };
            panel.Children.Add(Field("شروع", customStart));
            panel.Children.Add(Field("پایان", customEnd));
        }
        else if (_comparisonInterval == UsageIntervalKind.CustomRecurring)
        {
            var anchor = TechnicalTextBox(_comparisonRecurrenceAnchorDraft, 175);
            var recurringLength = TechnicalTextBox(_comparisonRecurrenceLength.ToString(System.Globalization.CultureInfo.InvariantCulture), 95);
            anchor.LostKeyboardFocus += (_, _) =>
            {
                _comparisonRecurrenceAnchorDraft = anchor.Text.Trim();
                RenderPage();
            };
            recurringLength.LostKeyboardFocus += (_, _) =>
            {
                // The recurring length accepts integers from 1 to 87,840 and otherwise keeps the
                // previous value, as the rolling length does.
                if (int.TryParse(recurringLength.Text, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var parsed) && parsed is > 0 and <= 87_840)
                {
                    _comparisonRecurrenceLength = parsed;
                }
                RenderPage();
            };
            panel.Children.Add(Field("لنگر", anchor));
            panel.Children.Add(Field("طول ساعت", recurringLength));
        }
        return panel;
    }
    private UIElement BuildComparisonDecisionSummary(AccountSnapshot snapshot, UsageComparison comparison)
    {
        var rows = QuotaWindowSummaries(snapshot).ToArray();
        // The riskiest window is the row with the highest UsedPercent. Ties go to the earliest
        // reset, and rows with no reset sort last through MaxValue. Rows without a UsedPercent are
        // never chosen.
        var mostRisky = rows.Where(row => row.UsedPercent is not null)
            .OrderByDescending(row => row.UsedPercent)
            .ThenBy(row => row.ResetUtc ?? DateTimeOffset.MaxValue)
            .FirstOrDefault();
        // The nearest reset is taken across all rows, so it may belong to a different bucket than
        // the riskiest window.
        var next = rows.Where(row => row.ResetUtc is not null)
            .OrderBy(row => row.ResetUtc)
            .FirstOrDefault();
        decimal? currentRate = mostRisky is not null ? RiskWindowRate(mostRisky) : null;
        double? safeRate = null;
        var forecast = "در دسترس نیست";
        var until = "در دسترس نیست";
        var action = "دادهٔ کافی برای تصمیم خودکار وجود ندارد.";
        // Example: 70% used with the reset 10 h away leaves 30 points, so the safe rate is 3 pp/h.
        // At a current rate of 5 pp/h the quota runs out in 6 h, 4 h before the reset, and the
        // advice is to cut use by (1 - 3/5) × 100 = 40%. At 2 pp/h it would take 15 h, which is
        // after the reset.
        if (mostRisky?.UsedPercent is { } used && mostRisky.ResetUtc is { } reset)
        {
            var remaining = Math.Max(0, 100 - used);
            // A reset already in the past gives 0 hours, so the safe rate stays null and the
            // reduction branch below cannot be taken.
            var hoursUntilReset = Math.Max((reset - DateTimeOffset.UtcNow).TotalHours, 0);
            safeRate = hoursUntilReset > 0 ? remaining / hoursUntilReset : null;
            if (currentRate is > 0)
            {
                var hoursToZero = remaining / (double)currentRate;
                var zeroAt = DateTimeOffset.UtcNow.AddHours(hoursToZero);
                forecast = DateText(zeroAt);
                until = FormatTime(reset - zeroAt);
                if (zeroAt < reset && safeRate is >= 0)
                {
                    var save = currentRate.Value <= 0 ? 0 :
                        Math.Clamp((1 - ((double)safeRate / (double)currentRate.Value)) * 100, 0, 100);
                    action = $"مصرف را حدود {save:0}% کاهش دهید.";
                }
                else
                {
                    action = "با روند فعلی، اتمام پیش از بازنشانی دیده نمی‌شود.";
                }
            }
        }
        // An exhausted window overrides any advice and forecast computed above; the
        // time-until-reset text is left as it was.
        if (mostRisky?.RemainingPercent is <= 0)
        {
            action = "سهمیهٔ این پنجره تمام شده است؛ تا بازنشانی آن صبر کنید.";
            forecast = "سهمیه تمام شده است";
        }
        var panel = new StackPanel();
        panel.Children.Add(Text("وضعیت مصرف", 18, true, false));
        var metrics = new WrapPanel();
        metrics.Children.Add(InfoField("پرریسک‌ترین پنجره", mostRisky is null ? null : $"{mostRisky.Bucket} — {mostRisky.Window}", 230));
        metrics.Children.Add(InfoField("مصرف فعلی", mostRisky?.UsedPercent is { } u ? $"{u:0.##}%" : null, 125));
        metrics.Children.Add(InfoField("باقی‌مانده", mostRisky?.RemainingPercent is { } left ? $"{left:0.##}%" : null, 125));
        metrics.Children.Add(InfoField("نزدیک‌ترین بازنشانی", next is null ? null : $"{next.Bucket} — {DateText(next.ResetUtc)}", 250));
        metrics.Children.Add(InfoField("نرخ فعلی", DecimalText(currentRate, "pp/h"), 130));
        metrics.Children.Add(InfoField("نرخ ایمن", safeRate is null ? null : $"{safeRate.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} pp/h", 130));
        metrics.Children.Add(InfoField("زمان احتمالی اتمام", forecast, 190));
        metrics.Children.Add(InfoField("فاصله اتمام تا بازنشانی", until, 190));
        panel.Children.Add(metrics);
        panel.Children.Add(Text("اقدام پیشنهادی", 11, false, true));
        panel.Children.Add(Text(action, 13, true, false));
        return Surface(panel, 13);
    }

    /// <summary>
    /// The six column weights below match the six columns in the order they are added.
    /// </summary>
    private UIElement BuildQuotaWindowBreakdown(AccountSnapshot snapshot)
    {
        var table = Table("ردیف مستقل سبدها", 320);
        AddColumn(table, "سبد", "Bucket", 190, true, false);
        AddColumn(table, "پنجره", "Window", 90, true, false);
        AddColumn(table, "مصرف", "Used", 100, true, false);
        AddColumn(table, "باقی‌مانده", "Remaining", 110, true, false);
        AddColumn(table, "بازنشانی", "Reset", 185, true, false);
        AddColumn(table, "وضعیت", "Status", 105, false, false);
        // Each summary row is wrapped in QuotaWindowDisplayRow, whose property names are the
        // column bindings: Bucket, Window, Used, Remaining, Reset and Status.
        table.ItemsSource = QuotaWindowSummaries(snapshot).Select(row => new QuotaWindowDisplayRow(row)).ToArray();
        ConfigureResponsiveTable(table, [1.8, .8, .8, .9, 1.6, .9]);
        var panel = new StackPanel();
        panel.Children.Add(Text("بررسی مستقل سهمیه‌ها", 17, true, false));
        panel.Children.Add(Text("هر سبد و پنجره جداگانه ارزیابی می‌شود؛ جمع واحدهای درصد، درصد یک سهمیهٔ واحد نیست.", 11, false, true));
        panel.Children.Add(table);
        return Surface(panel, 13);
    }
    private UIElement BuildComparisonMetricCards(UsageComparison comparison, PlanPeriod? plan)
    {
        var panel = new WrapPanel();
        panel.Children.Add(Metric("سهمیه", MetricUsed(comparison.QuotaPoints), CurrentOrigin(comparison.QuotaPoints.Origin),
            comparison.QuotaPoints.Value is { } points
                ? $"مصرف انباشتهٔ پنجرهٔ انتخابی: {points:0.##} pp؛ درصد یک سهمیهٔ واحد نیست."
                : "مقدار ناموجود صفر نیست", 250));
        // Token text comes from the exact Value, then the Maximum, then the snapshot's lifetime
        // total. Numbers use invariant grouping, so 1234567 becomes "1,234,567".
        var tokens = comparison.Tokens.Value?.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
            ?? comparison.Tokens.Maximum?.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        if (tokens is null && _service.State.Snapshot?.Activity.LifetimeTokens is { } lifetimeTokens)
        {
            tokens = lifetimeTokens.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
        }
        var tokenStatus = comparison.Tokens.Exact ? "انتساب به بازه تأیید شده است." :
            tokens is null ? "دادهٔ قابل اتکا برای این بازه نیست." :
            "توکن ثبت شده؛ انتساب کامل به این بازه تأیید نشده است.";
        // When only the lifetime total supplied the number, the status is replaced to say it
        // covers the whole account life and is not confirmed for the selected interval.
        if (tokens is not null && comparison.Tokens.Value is null && comparison.Tokens.Maximum is null)
        {
            tokenStatus = "توکن تمام‌مدت حساب ثبت شده؛ انتساب به بازهٔ انتخابی تأیید نشده است.";
        }
        panel.Children.Add(Metric("توکن", tokens, CurrentOrigin(comparison.Tokens.Origin), tokenStatus, 250));
        var costs = new StackPanel();
        costs.Children.Add(Text("هزینه", 12, true, false));
        // The subscription price uses two decimals followed by the plan's billing currency, for
        // example "20.00" and the currency code. Without a plan or price it shows the unavailable
        // text.
        costs.Children.Add(Text($"اشتراک: {(plan?.SubscriptionPrice is { } price ? $"{price:0.00} {plan.BillingCurrency}" : "در دسترس نیست")}", 12, false, false));
        costs.Children.Add(Text("هزینه واقعی API: در دسترس نیست", 12, false, false));
        costs.Children.Add(Text("هزینه معادل API: " + DecimalText(comparison.ApiEquivalentUsd.Value, "USD"), 12, false, false));
        panel.Children.Add(Surface(costs, 12));
        return panel;
    }

}
