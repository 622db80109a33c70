/*
 * Builds the main window's error banner, dashboard page and per-bucket quota cards as WPF element
 * trees, reading from `_service.State` and `_service.Settings`. `RenderError` shows the banner and
 * rebuilds its content only when there is an error or a degraded or offline connection.
 * `BuildDashboard` stacks several parts in order: an account disclosure, four descriptor cards,
 * quota buckets sorted by pressure, and a coverage disclosure. Bucket cards are produced by
 * `BuildBucket`. The `_sanitized` flag replaces raw error details and limit identifiers with
 * generic text. `BuildDashboard` also stores the displayed previous-day key in
 * `_displayedDailyActivityDateKey`.
 */
using Microsoft.Win32;
using Normetix.AiUsage.Core;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using MediaColor = System.Windows.Media.Color;

namespace Normetix.AiUsage.App;

/// <summary>
/// Main window. The view is built programmatically.
/// </summary>
public sealed partial class MainWindow : Window, IDisposable
{
    // ---------- Error banner --------------------------------------------

    private void RenderError()
    {
        var state = _service.State;
        // Either condition alone shows the banner, so an `Offline` connection with no `Error`
        // still shows it, using the fallback message below.
        _errorBanner.Visibility = state.Error is not null ||
            state.Connection is ConnectionState.Degraded or ConnectionState.Offline ? Visibility.Visible : Visibility.Collapsed;
        // When hidden, the old `Child` stays attached but invisible. Content is rebuilt only on
        // visible passes.
        if (_errorBanner.Visibility != Visibility.Visible) return;

        var panel = new StackPanel { FlowDirection = FlowDirection.RightToLeft };
        // Message priority: sanitized mode always uses fixed generic text; otherwise the error's
        // own message is used, and for the connection-only case a stale-data notice.
        panel.Children.Add(Text(_sanitized
            ? "تازه\u200Cسازی کامل نشده؛ وضعیت آخرین داده را بررسی کنید."
            : state.Error?.Message ?? "ارتباط زنده برقرار نیست؛ دادهٔ ذخیره\u200Cشده قدیمی است."
            , 13, true, false));
        // Stage, code and corrective action appear only when an error object exists and sanitizing
        // is off.
        if (!_sanitized && state.Error is { } error)
        {
            panel.Children.Add(Text("مرحلهٔ ناموفق", 11, false, true));
            panel.Children.Add(Technical($"{error.Stage} / {error.Code}", 11, false));
            panel.Children.Add(Text(error.CorrectiveAction, 12, false, false));
        }
        // The error's own `LastSuccess` wins; the state-level value is used only when there is no
        // error or it carries none. Either may be null when passed to `DateText`.
        var lastSuccess = state.Error?.LastSuccess ?? state.LastSuccess;
        // The wording depends only on whether a cached snapshot exists, not on its age.
        panel.Children.Add(Text(state.Snapshot is null
            ? "دادهٔ ذخیره\u200Cشده\u200Cای برای نمایش موجود نیست."
            : "دادهٔ ذخیره\u200Cشده نمایش داده می\u200Cشود؛ این داده زنده نیست.", 11, false, false));
        panel.Children.Add(Text("آخرین دریافت موفق", 11, false, true));
        panel.Children.Add(Technical(DateText(lastSuccess), 11, false));
        var buttons = new WrapPanel();
        // Retry awaits `RefreshAsync` inside an async lambda, so the button handler does not block
        // the UI thread.
        buttons.Children.Add(Button("تلاش دوباره", async () => await RefreshAsync(), "تلاش دوباره برای دریافت داده"));
        buttons.Children.Add(Button("کپی گزارش عیب\u200Cیابی", CopyDiagnostics, "کپی گزارش پاک\u200Cسازی\u200Cشدهٔ عیب\u200Cیابی"));
        panel.Children.Add(buttons);
        // Assigning `Child` replaces the previous panel, so repeated calls do not accumulate
        // elements.
        _errorBanner.Child = panel;
    }

    // ---------- Dashboard -----------------------------------------------

    private UIElement BuildDashboard()
    {
        // The casts below assume `PageStack` puts a `TextBlock` title at index 0 and a subtitle at
        // index 1. Any other layout throws `InvalidCastException`.
        var page = PageStack("نمای کلی مصرف", "اشتراک حساب، سهمیه\u200Cهای رسمی و فعالیت توکنی؛ هر کدام با واحد و منبع مستقل.");
        ((TextBlock)page.Children[0]).FontSize = 22;
        ((FrameworkElement)page.Children[0]).Margin = new Thickness(0, 0, 0, 3);
        ((FrameworkElement)page.Children[1]).Margin = new Thickness(0, 0, 0, 4);
        var snapshot = _service.State.Snapshot;
        // Without a snapshot only a notice is returned. No cards are built and
        // `_displayedDailyActivityDateKey` keeps its earlier value.
        if (snapshot is null)
        {
            page.Children.Add(Notice("هنوز دادهٔ تأییدشده\u200Cای دریافت نشده است. پس از دریافت موفق از حساب جاری، کارت\u200Cها اینجا ظاهر می\u200Cشوند."));
            return page;
        }

        // Account and option truth stay together but secondary; the quota surface is the page.
        var identityGrid = new Grid { FlowDirection = FlowDirection.LeftToRight };
        // The grid runs `LeftToRight`, so the account panel placed in column 1 sits on the right.
        // The option panel, left in column 0, sits on the left.
        identityGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        identityGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var accountPanel = new StackPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Margin = new Thickness(8, 0, 0, 0)
        };
        accountPanel.Children.Add(Text("حساب متصل", 11, false, true));
        accountPanel.Children.Add(Technical(snapshot.Account.MaskedEmail, 17, true));
        accountPanel.Children.Add(Text("طرح گزارش\u200Cشده توسط منبع رسمی", 12, false, false));
        accountPanel.Children.Add(Value(snapshot.Account.PlanType, 21));
        accountPanel.Children.Add(Origin(CurrentOrigin(snapshot.Account.Origin)));
        Grid.SetColumn(accountPanel, 1);
        identityGrid.Children.Add(accountPanel);
        var optionPanel = new StackPanel { FlowDirection = FlowDirection.RightToLeft, Margin = new Thickness(0, 0, 10, 0) };
        optionPanel.Children.Add(Text("سطح اعلام\u200Cشده توسط شما", 11, false, true));
        // The tier and purchase date come from local settings, not the snapshot, which is why the
        // origin below is a local record.
        optionPanel.Children.Add(Value(_service.Settings.UserTier, 18));
        optionPanel.Children.Add(Text("اطلاعات ارائه\u200Cشده توسط کاربر؛ تأیید مستقل سطح خرید نیست.", 11, false, true));
        optionPanel.Children.Add(Text("تاریخ خرید اعلام\u200Cشده", 11, false, true));
        optionPanel.Children.Add(Technical(_service.Settings.UserTierPurchaseDate, 12, false));
        optionPanel.Children.Add(Text("نام طرح رسمی بدون تغییر نمایش داده می\u200Cشود.", 11, false, true));
        optionPanel.Children.Add(Origin(new DataOrigin
        {
            Kind = "Exact local record",
            Source = "local settings: user-provided tier and purchase date",
            Note = "\u200Fاعلام کاربر است، نه تأیید رسمی سطح خرید. زمان ثبت اولیه در دسترس نیست."
        }));
        identityGrid.Children.Add(optionPanel);
        var identity = new StackPanel { Orientation = Orientation.Horizontal };
        identity.Children.Add(Text("حساب و اشتراک", 12, true, false));
        // A one-line summary joins masked email, official plan and user tier with pipes. It serves
        // as the collapsed header of the disclosure.
        var identityDetail = Technical(
            $"{snapshot.Account.MaskedEmail}  |  {snapshot.Account.PlanType}  |  {_service.Settings.UserTier}", 12, false);
        identityDetail.Margin = new Thickness(12, 3, 12, 3);
        identity.Children.Add(identityDetail);
        page.Children.Add(Disclosure("dashboard-account", BuildSubscriptionAdvice(snapshot, identity), identityGrid));

        // Four equal columns hold the rolling, daily, lifetime and reset-credit cards in that
        // order. The negative side margins cancel the 3px card margins set in the loop below.
        var descriptors = new UniformGrid { Columns = 4, Margin = new Thickness(-3, 3, -3, 3) };
        var rolling = _service.State.CountableRolling12HourActivity;
        // The figure is treated as the account-wide counter only when it is available, has no
        // per-thread deltas, and its origin source mentions `lifetimeTokens` (case-insensitive).
        bool rollingIsAccountCounter = rolling.IsAvailable && rolling.ThreadDeltas.Count == 0 && rolling.Origin.Source.Contains("lifetimeTokens", StringComparison.OrdinalIgnoreCase);
        // The quality label picks one of three cases: account counter, exact sum of local deltas,
        // or lower-to-upper bound. When unavailable, it uses the origin note or a fallback.
        string rollingQuality = rolling.IsAvailable
            ? rollingIsAccountCounter
                ? "واحد: توکن؛ شمارندهٔ رسمی کل حساب؛ تفکیک گفت\u200Cوگو ندارد"
                : rolling.IsExact
                    ? "واحد: توکن؛ جمع تغییرات محلی قابل\u200Cانتساب؛ مستقل از مقدار دیروز"
                    : "واحد: توکن؛ کران پایین تا بالا؛ بدون استفاده از مقدار دیروز"
            : rolling.Origin.Note ?? "\u200Fسابقهٔ رسمی کافی نیست؛ مقدار صفر فرض نمی\u200Cشود.";
        var rollingMetric = Metric("فعالیت توکنی قابل\u200Cشمارش در ۱۲ ساعت اخیر", RollingTokenDisplay(rolling),
            CurrentOrigin(rolling.Origin), rollingQuality, 234);
        // This assumes `Metric` returns a `Border` wrapping a `StackPanel` with the value at index
        // 1. The tag is set before the inserts, so it stays on the value even after it shifts to
        // index 4.
        var rollingPanel = (StackPanel)rollingMetric.Child;
        ((FrameworkElement)rollingPanel.Children[1]).Tag = "rolling-12-hour-token-value";
        // With an end time, three lines are inserted above the value and a range appended.
        // `AddTicks(-1)` makes an exclusive end such as 14:00 display as 13:59. A null
        // `BoundaryAt` formats as empty text.
        if (rolling.EndAt is { } interval)
        {
            rollingPanel.Children.Insert(1, Text(rollingIsAccountCounter
                ? "بازهٔ رسمی کل حساب؛ پایان آخرین مشاهدهٔ رسمی"
                : $"ساعت\u200Cهای قابل\u200Cشمارش: {rolling.ReadableHours} از ۱۲؛ پایان آخرین ساعت کامل", 10, false, true));
            rollingPanel.Children.Insert(2, Technical(LocalClock(interval), 11, false));
            rollingPanel.Children.Insert(3, Technical(interval.LocalDateTime.ToString("yyyy-MM-dd"), 11, false));
            rollingPanel.Children.Add(Text(rollingIsAccountCounter
                ? "بازهٔ محاسبه؛ کیفیت: شمارندهٔ رسمی حساب"
                : "بازهٔ محاسبه؛ کیفیت: پوشش محلی قابل\u200Cاثبات", 10, false, true));
            rollingPanel.Children.Add(Technical(
                $"{rolling.BoundaryAt?.LocalDateTime:MM-dd HH:mm} — {interval.AddTicks(-1).LocalDateTime:MM-dd HH:mm}",
                10, false));
        }
        else
        {
            // Without an end time only one caption is inserted, so the value sits at index 2.
            rollingPanel.Children.Insert(1, Text("زمان پایان بازه در دسترس نیست", 10, false, true));
            rollingPanel.Children.Add(Text("ساعت\u200Cهای قابل\u200Cشمارش: صفر از ۱۲؛ کیفیت: دادهٔ کافی نیست", 10, false, true));
        }
        rollingMetric.Tag = "rolling-12-hour-token-activity";
        descriptors.Children.Add(rollingMetric);
        // "Yesterday" is computed from the current UTC instant converted with the local Windows
        // time zone. The returned date key is also kept in a field.
        var (dailyDate, dailyValue) = UsageMath.PreviousLocalDayActivity(snapshot.DailyUsage, DateTimeOffset.UtcNow, TimeZoneInfo.Local);
        _displayedDailyActivityDateKey = dailyDate;
        var dailyOrigin = CurrentOrigin(UsageMath.DailyActivityOrigin(snapshot, dailyValue));
        var dailyMetric = Metric("فعالیت توکنی دیروز", Number(dailyValue), dailyOrigin,
            "واحد: توکن؛ روز قبل بر اساس زمان محلی ویندوز", 234);
        ((StackPanel)dailyMetric.Child).Children.Insert(1, Technical(dailyDate, 11, false));
        dailyMetric.Tag = "previous-day-token-activity";
        descriptors.Children.Add(dailyMetric);
        descriptors.Children.Add(Metric("فعالیت توکنی تمام\u200Cمدت", Number(snapshot.Activity.LifetimeTokens), ValueOrigin(snapshot.Activity.LifetimeTokens, snapshot.Activity.Origin), "گسترهٔ فعالیت حساب؛ مستقل از درصد سهمیه", 234));
        // The reset-credit origin is marked missing when the count is null. Otherwise it is
        // official, timestamped with the snapshot's `CollectedAt`.
        descriptors.Children.Add(Metric("اعتبار بازنشانی باقی\u200Cمانده", Number(snapshot.AvailableResetCredits), snapshot.AvailableResetCredits is null ? DataOrigin.Missing("account/rateLimits/read", null) : CurrentOrigin(DataOrigin.Official("account/rateLimits/read", snapshot.CollectedAt)), "فقط نمایش؛ هیچ اعتباری مصرف نمی\u200Cشود", 234));
        // Every descriptor must be a `Border`; any other child type throws `InvalidCastException`
        // here.
        foreach (Border descriptor in descriptors.Children)
        {
            // A `NaN` width overrides the 234 passed to `Metric`, letting the `UniformGrid` size
            // each card to its column.
            descriptor.Width = double.NaN;
            descriptor.Padding = new Thickness(9);
            descriptor.Margin = new Thickness(3);
            var stack = (StackPanel)descriptor.Child;
            foreach (TextBlock text in stack.Children.OfType<TextBlock>())
            {
                // Size-10 captions are hidden unless their text contains the interval or end-time
                // wording, so the rolling card keeps its timing lines while other fine print
                // disappears.
                if (text.FontSize == 10 && !text.Text.Contains("بازهٔ") && !text.Text.Contains("زمان پایان")) text.Visibility = Visibility.Collapsed;
                if (text.FontSize == 25) text.FontSize = 21;
            }
            // Viewbox-wrapped values are clamped to 35px high so all four cards line up.
            foreach (Viewbox inlineValue in stack.Children.OfType<Viewbox>())
                inlineValue.Height = 35;
            CompactTypography(descriptor);
        }
        page.Children.Add(descriptors);
        page.Children.Add(Heading("پنجره\u200Cهای سهمیهٔ حساب", 16));
        if (snapshot.Buckets.Count == 0)
            page.Children.Add(Notice("منبع رسمی در این دریافت، سبد سهمیه\u200Cای برنگردانده است."));
        // Buckets are ordered by the higher used percentage of their two windows, descending. A
        // missing window counts as negative infinity, so buckets with no windows sort last. Ties
        // favour buckets with more windows. For example, A (80, none) scores 80 and B (40, 90)
        // scores 90, so B comes first.
        var displayedBuckets = snapshot.Buckets.OrderByDescending(b => Math.Max(b.Primary?.UsedPercent ?? double.NegativeInfinity, b.Secondary?.UsedPercent ?? double.NegativeInfinity)).ThenByDescending(b => (b.Primary is null ? 0 : 1) + (b.Secondary is null ? 0 : 1)).ToArray();
        if (displayedBuckets.Length > 0)
        {
            page.Children.Add(BuildAllQuotaWindows(displayedBuckets, snapshot));
            // Insights are built only when at least one bucket exists, and they receive the same
            // sorted order.
            page.Children.Add(BuildDashboardInsights(displayedBuckets, snapshot, rolling));
        }

        var breakdown = new StackPanel();
        breakdown.Children.Add(Text("فعالیت بدون انتساب / خارج از پوشش محلی", 15, true, false));
        breakdown.Children.Add(Text("مقدار قابل\u200Cاعتماد در دسترس نیست. فعالیت وب، موبایل و گفت\u200Cوگوهای خارج از این رایانه ممکن است در جمع حساب باشد؛ تفریق شمارنده\u200Cهای محلی از سهمیه یا فعالیت حساب معتبر نیست.", 12, false, true));
        // This origin is explicitly missing because local and account counters cannot be
        // subtracted to get unattributed usage.
        breakdown.Children.Add(Origin(DataOrigin.Missing("account/usage/read + thread/list", "\u200Fگستره\u200Cها و تاریخچه\u200Cهای ارث\u200Cبرده قابل جمع یا تفریق مستقیم نیستند.")));
        breakdown.Children.Add(Text(_service.State.ThreadCoverageComplete ?
            "فهرست گفت\u200Cوگوهای قابل\u200Cدسترسی دریافت شده؛ پوشش وب و موبایل همچنان تضمین\u200Cشده نیست."
            : "پوشش گفت\u200Cوگوها محدود به رکوردهای قابل\u200Cدسترسی است و کامل بودن آن تأیید نشده است.", 12, false, false));
        page.Children.Add(Disclosure("dashboard-coverage", Text("پوشش داده\u200Cها و محدودیت اندازه\u200Cگیری", 12, false, false), breakdown));
        return page;
    }


    /// <summary>
    /// Renders one bucket as a surface tagged with the bucket itself. In sanitized mode the limit
    /// name and id are replaced by a generic heading.
    /// </summary>
    private UIElement BuildBucket(RateBucket bucket, AccountSnapshot snapshot)
    {
        var panel = new StackPanel();
        panel.Children.Add(_sanitized
            ? Text("سبد سهمیهٔ گزارش\u200Cشده", 16, true, false)
            : Technical(bucket.LimitName ?? bucket.LimitId, 17, true));
        if (!_sanitized) panel.Children.Add(Technical(bucket.LimitId, 11, false));
        panel.Children.Add(Origin(CurrentOrigin(bucket.Origin)));
        var grid = new Grid
        {
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new Thickness(0, 10, 0, 9)
        };
        // The columns are star, a 12px gap, then star. Primary goes in column 2 and secondary
        // stays in column 0, so in the left-to-right grid primary appears on the right.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var first = BuildWindow(bucket, bucket.Primary, "primary", "پنجرهٔ اصلی", snapshot);
        Grid.SetColumn(first, 2);
        grid.Children.Add(first);
        grid.Children.Add(BuildWindow(bucket, bucket.Secondary, "secondary", "پنجرهٔ دوم", snapshot));
        panel.Children.Add(grid);

        var credits = new StackPanel();
        credits.Children.Add(Text("اعتبار تکمیلی این سبد", 12, true, false));
        // Balance is null with no credits object, the literal `"Unlimited"` when the unlimited
        // flag is true, and otherwise the raw `Balance`, which may itself be null.
        var balance = bucket.Credits is null ? null : bucket.Credits.Unlimited == true ? "Unlimited" : bucket.Credits.Balance;
        credits.Children.Add(Value(balance, 18));
        if (bucket.Credits is not null)
        {
            // `HasCredits` is tri-state: true, false and null each produce a distinct sentence.
            credits.Children.Add(Text(bucket.Credits.HasCredits is { } hasCredits
                ? hasCredits
                    ? "وجود اعتبار: منبع رسمی تأیید کرده است."
                    : "وجود اعتبار: منبع رسمی اعلام کرده اعتباری موجود نیست."
                : "وجود اعتبار: در دسترس نیست.", 11, false, true));
            // The unlimited note is added only for an explicit true, not for null.
            if (bucket.Credits.Unlimited == true)
                credits.Children.Add(Text("اعتبار نامحدود به معنی نامحدود بودن تمام پنجره\u200Cهای سهمیه نیست.", 11, false, true));
        }
        // The origin is missing whenever the balance is null, including when a credits object
        // exists but carries no balance and is not unlimited.
        credits.Children.Add(Origin(balance is null
            ? DataOrigin.Missing("account/rateLimits/read.credits", null)
            : CurrentOrigin(bucket.Origin)));
        panel.Children.Add(credits);
        var surface = Surface(panel, 18);
        // The tag holds the `RateBucket` instance itself, not an identifier string.
        surface.Tag = bucket;
        surface.Margin = new Thickness(0, 7, 0, 10);
        return surface;
    }
}
