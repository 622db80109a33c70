/*
 * Builds two parts of the main window: a card for one rate-limit window of a bucket, and the chats
 * page with its filters and grid. Every value shown carries a DataOrigin, rendered through Origin
 * or OriginTooltip, so each number says where it came from. BuildWindow reads the window's
 * percentages and reset time. It also reads the matching history from _service.State, which feeds
 * a forecast. BuildChats wires each filter control to a field (_chatSearch, _projectFilter and so
 * on) and calls UpdateChatRows after every change. CurrentThreads supplies the deduplicated thread
 * list behind the filter choices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Normetix.AiUsage.Core;
using WPF = System.Windows.Controls;

namespace Normetix.AiUsage.App;

public partial class MainWindow
{
    /// <summary>
    /// Returns a muted card. The kind argument names the window both in Missing source paths and in
    /// the history filter. When window is null, the card holds only the title, a notice and a
    /// Missing origin.
    /// </summary>
    private UIElement BuildWindow(RateBucket bucket, LimitWindow? window, string kind, string title, AccountSnapshot snapshot)
    {
        var stack = new WPF.StackPanel { FlowDirection = System.Windows.FlowDirection.RightToLeft };
        stack.Children.Add(Text(title, 14, true));
        // One origin, observed, is shared by the whole card: a Missing entry keyed by kind when
        // the window is absent, otherwise the bucket's current origin.
        var observed = window is null
            ? DataOrigin.Missing("account/rateLimits/read." + kind)
            : CurrentOrigin(bucket.Origin);
        if (window is null)
        {
            stack.Children.Add(Text("این پنجره در پاسخ منبع رسمی موجود نیست.", 12, false, true));
            stack.Children.Add(Origin(observed));
            return MutedSurface(stack);
        }

        // The grid runs left-to-right, so leftValue placed in column 1 shows on the right and
        // rightValue, left in column 0, shows on the left.
        var values = new WPF.Grid { FlowDirection = System.Windows.FlowDirection.LeftToRight, Margin = new(0, 4, 0, 4) };
        values.ColumnDefinitions.Add(new WPF.ColumnDefinition());
        values.ColumnDefinitions.Add(new WPF.ColumnDefinition());
        var leftValue = new WPF.StackPanel { FlowDirection = System.Windows.FlowDirection.RightToLeft };
        leftValue.Children.Add(Text("مصرف‌شده", 11, false, true));
        leftValue.Children.Add(Value(Percent(window.UsedPercent), 29));
        // The used value falls back to a more specific Missing source ending in ".usedPercent"
        // when only that field is absent. Otherwise it reuses the card's observed origin.
        leftValue.Children.Add(Origin(window.UsedPercent is null
            ? DataOrigin.Missing("account/rateLimits/read." + kind + ".usedPercent")
            : observed));
        WPF.Grid.SetColumn(leftValue, 1);
        values.Children.Add(leftValue);

        var rightValue = new WPF.StackPanel { FlowDirection = System.Windows.FlowDirection.RightToLeft };
        rightValue.Children.Add(Text("باقی‌مانده", 11, false, true));
        rightValue.Children.Add(Value(Percent(window.RemainingPercent), 25));
        // This origin documents how the remaining share relates to usage, for example used 30
        // gives 70. The value itself comes from window.RemainingPercent and is not computed here.
        var remainingOrigin = new DataOrigin
        {
            Kind = "Calculated from official snapshots",
            Source = "account/rateLimits/read",
            CollectedAt = bucket.Origin.CollectedAt,
            Formula = "remainingPercent = max(0, 100 - usedPercent)",
        };
        rightValue.Children.Add(Origin(window.RemainingPercent is null
            ? DataOrigin.Missing("account/rateLimits/read")
            : CurrentOrigin(remainingOrigin)));
        values.Children.Add(rightValue);
        stack.Children.Add(values);
        // The bar value is clamped to 0–100, so a reported 120 draws full. A null becomes 0, but
        // the bar is then collapsed.
        var usageBar = new WPF.ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = Math.Clamp(window.UsedPercent ?? 0, 0, 100),
            Height = 7,
            Margin = new(0, 4, 0, 12),
            FlowDirection = System.Windows.FlowDirection.LeftToRight,
            Visibility = window.UsedPercent is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible,
        };
        // The colour bands are 90 and above for danger and 75 and above for warning; 80 gives
        // WarningBrush. A null percent fails both comparisons and gets AccentBrush. Resource
        // references let theme changes restyle the bar.
        usageBar.SetResourceReference(WPF.Control.ForegroundProperty,
            window.UsedPercent >= 90 ? "DangerBrush" : window.UsedPercent >= 75 ? "WarningBrush" : "AccentBrush");
        usageBar.SetResourceReference(WPF.Control.BackgroundProperty, "BorderBrush");
        System.Windows.Automation.AutomationProperties.SetName(usageBar, F("درصد مصرف گزارش‌شده"));
        usageBar.ToolTip = OriginTooltip(observed);
        stack.Children.Add(usageBar);
        stack.Children.Add(Text("طول پنجره", 11, false, true));
        stack.Children.Add(Value(window.WindowDurationMins is { } d ? DurationMinutes(d) : null, 12));
        stack.Children.Add(Text("بازنشانی؛ زمان محلی ویندوز", 11, false, true));
        stack.Children.Add(Value(UnixDate(window.ResetsAt), 12));
        stack.Children.Add(Text("زمان باقی‌مانده تا موعد بازنشانی", 11, false, true));
        // The countdown starts as a dash. Its pairing with ResetsAt in _countdowns keeps the
        // target time next to the text element that shows it.
        var countdown = Technical("—", 16, true);
        countdown.ToolTip = OriginTooltip(CurrentOrigin(new DataOrigin
        {
            Kind = "Calculated from official snapshots",
            Source = "account/rateLimits/read + local clock",
            CollectedAt = bucket.Origin.CollectedAt,
            Formula = "max(0, resetsAt - now)",
        }));
        _countdowns.Add((countdown, window.ResetsAt));
        stack.Children.Add(countdown);
        stack.Children.Add(Origin(observed));

        // History is narrowed to the same account key, limit id and window kind, so each card
        // forecasts only its own series, measured against the current UTC time.
        var forecast = UsageMath.BuildForecast(_service.State.History.Where(h =>
            h.AccountKey == snapshot.Account.AccountKey
            && h.LimitId == bucket.LimitId && h.WindowKind == kind), DateTimeOffset.UtcNow);
        stack.Children.Add(new WPF.Border { Height = 1, Background = (System.Windows.Media.Brush)FindResource("BorderBrush"), Margin = new(0, 10, 0, 8) });
        stack.Children.Add(Text("روند مصرف اخیر", 12, true));
        // The rate is formatted with the invariant culture and up to three decimals, so 1.23456
        // shows as "1.235 pp/h" whatever the Windows locale.
        stack.Children.Add(forecast.PercentPerHour is { } rate
            ? Technical(rate.ToString("0.###", CultureInfo.InvariantCulture) + " pp/h", 15, true)
            : Text("برای برآورد هنوز تاریخچهٔ کافی وجود ندارد.", 11, false, true));
        // Exhaustion time and unused share appear only when a rate could be estimated. The
        // forecast origin below is shown in both cases.
        if (forecast.PercentPerHour is not null)
        {
            stack.Children.Add(Text("واحد: واحد درصد در ساعت؛ نه توکن", 11, false, true));
            stack.Children.Add(Text("زمان برآوردی اتمام سهمیه", 11, false, true));
            stack.Children.Add(forecast.ExhaustedAt is { } exhausted
                ? Technical(DateText(exhausted), 12, false)
                : Text("اتمام پیش از بازنشانی برآورد نشده است.", 11, false, false));
            stack.Children.Add(Text("سهم استفاده‌نشدهٔ برآوردی در بازنشانی", 11, false, true));
            stack.Children.Add(Value(Percent(forecast.UnusedAtReset), 15));
        }
        stack.Children.Add(Origin(CurrentOrigin(forecast.Origin)));
        var surface = MutedSurface(stack);
        // Stretch vertically so sibling cards finish on the same horizontal line.
        surface.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
        return surface;
    }

    /// <summary>
    /// Returns a two-row grid. The page header and filters sit in an auto-height row above the chat
    /// grid, which takes the remaining height.
    /// </summary>
    private UIElement BuildChats()
    {
        var page = PageStack("گفت‌وگوهای قابل‌دسترسی",
            "فراداده، شمارنده‌ها و پیشنهاد پردازش؛ محتوای پیام‌ها یا دستورها خوانده و نمایش داده نمی‌شود.");
        page.Children.Add(Text("توکن ۷۲ ساعت: فقط افزایش‌های قابل‌انتساب با هر دو مشاهده داخل بازهٔ شناور؛ پوشش محلی ممکن است ناقص باشد.", 11, false, true));
        page.Children.Add(Text("دابل‌کلیک روی عنوان: جزئیات در پنجرهٔ جدا. شمارنده‌ها مستقل‌اند؛ اعمال پیشنهاد فقط تنظیم نوبت بعدی است و پردازشی اجرا نمی‌کند.", 11, false, true));
        var search = new WPF.TextBox { Text = _chatSearch, Width = 235, FlowDirection = System.Windows.FlowDirection.RightToLeft };
        System.Windows.Automation.AutomationProperties.SetName(search, F("جست‌وجوی عنوان، شناسه یا پروژهٔ گفت‌وگو"));
        // Each keystroke stores the text and refilters the rows at once.
        search.TextChanged += (_, _) => { _chatSearch = search.Text; UpdateChatRows(); };
        var filters = new WPF.WrapPanel { Margin = new(0, 8, 0, 4) };
        filters.Children.Add(Field("جست‌وجو", search));
        // Filter choices are taken from the threads present when the page is built. Threads that
        // arrive later are listed only after the page is rebuilt.
        var allThreads = CurrentThreads();
        filters.Children.Add(Field("پروژه", FilterCombo(allThreads.Select(t => t.Project), _projectFilter, value => { _projectFilter = value; UpdateChatRows(); }, 175, true)));
        filters.Children.Add(Field("مدل", FilterCombo(allThreads.Select(t => t.Model), _modelFilter, value => { _modelFilter = value; UpdateChatRows(); }, 140, true)));
        filters.Children.Add(Field("منبع", FilterCombo(allThreads.Select(t => t.Source), _sourceFilter, value => { _sourceFilter = value; UpdateChatRows(); }, 140, true)));
        // The origin filter matches on the Kind of each thread's current origin, not on the raw
        // stored origin.
        var allOrigins = allThreads.Select(t => CurrentOrigin(t.Origin).Kind);
        filters.Children.Add(Field("منشأ داده", FilterCombo(allOrigins, _originFilter, value => { _originFilter = value; UpdateChatRows(); }, 170, true)));
        // Both pickers use the en-US language, so dates are entered and shown as Gregorian dates
        // regardless of system culture.
        var from = new WPF.DatePicker { SelectedDate = _fromDate, Width = 145, FlowDirection = System.Windows.FlowDirection.LeftToRight, Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US") };
        var until = new WPF.DatePicker { SelectedDate = _toDate, Width = 145, FlowDirection = System.Windows.FlowDirection.LeftToRight, Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US") };
        System.Windows.Automation.AutomationProperties.SetName(from, F("از تاریخ میلادی؛ بر اساس آخرین تغییر"));
        System.Windows.Automation.AutomationProperties.SetName(until, F("تا تاریخ میلادی؛ بر اساس آخرین تغییر"));
        from.SelectedDateChanged += (_, _) => { _fromDate = from.SelectedDate; UpdateChatRows(); };
        until.SelectedDateChanged += (_, _) => { _toDate = until.SelectedDate; UpdateChatRows(); };
        filters.Children.Add(Field("از تاریخ تغییر؛ میلادی", from));
        filters.Children.Add(Field("تا تاریخ تغییر؛ میلادی", until));
        var sort = OptionsCombo(new Option[] {
            new("tokens72", "بیشترین توکن ۷۲ ساعت"), new("updated", "آخرین تغییر", false),
            new("created", "تاریخ ایجاد"), new("tokens", "بیشترین توکن ثبت‌شده"), new("title", "عنوان"),
        }, _chatSort, 180);
        // An empty selection falls back to sorting by "updated".
        sort.SelectionChanged += (_, _) => { _chatSort = (sort.SelectedItem as Option)?.Key ?? "updated"; UpdateChatRows(); };
        filters.Children.Add(Field("مرتب‌سازی گروه‌ها", sort));
        var clear = Button("پاک‌کردن فیلترها", () =>
        {
            // The fields are reset and then the whole page is rebuilt, because the controls were
            // initialised from these fields and would otherwise keep showing old values. The sort
            // order is not reset.
            _chatSearch = ""; _projectFilter = _modelFilter = _sourceFilter = _originFilter = null; _fromDate = _toDate = null;
            RenderPage();
        });
        clear.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
        filters.Children.Add(clear);
        page.Children.Add(Disclosure("chat-filters", Text("جست‌وجو و فیلترها", 12), filters));
        _chatCount = Text("در حال آماده‌سازی فهرست", 12, false, true);
        page.Children.Add(_chatCount);

        _chatGrid = Table("فهرست گفت‌وگوها؛ انتخاب هر سطر جزئیات خواندنی را بارگذاری می‌کند", 340);
        AddColumn(_chatGrid, "گفت‌وگو و سلسله‌مراتب", "Title", 300, false, true);
        AddColumn(_chatGrid, "توکن ۷۲ ساعت اخیر", "Tokens72", 120, true);
        AddColumn(_chatGrid, "توکن کل رکورد", "Tokens", 145, true);
        AddColumn(_chatGrid, "مدل", "Model", 140, true);
        _chatGrid.Columns.Add(BuildRecommendationColumn());
        // A single handler on the grid catches Click events bubbling up from any button inside its
        // cells.
        _chatGrid.AddHandler(WPF.Primitives.ButtonBase.ClickEvent, new System.Windows.RoutedEventHandler(RunModelButtonAsync));
        // The grid is disabled while a model apply is running, which blocks further button clicks
        // in it.
        _chatGrid.IsEnabled = !_modelApplyRunning;
        AddColumn(_chatGrid, "آخرین تغییر", "Updated", 170, true);
        AddColumn(_chatGrid, "وضعیت", "Status", 110, false);
        AddColumn(_chatGrid, "منشأ", "Provenance", 150, false);
        AddColumn(_chatGrid, "پروژه", "Project", 220, true);
        AddColumn(_chatGrid, "منبع", "Source", 140, true);
        ConfigureReadableChatGrid(_chatGrid);
        var layout = new System.Windows.Controls.Grid();
        layout.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        layout.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
        layout.Children.Add(page);
        WPF.Grid.SetRow(_chatGrid, 1);
        layout.Children.Add(_chatGrid);
        // The rows are filled once, after the grid, its columns and _chatCount exist.
        UpdateChatRows();
        return layout;
    }

    /// <summary>
    /// Drops threads with a null or empty Id and groups the rest by Id, ordinal and case-sensitive.
    /// For each Id the entry in _loadedThreads wins; otherwise the most recently updated copy is
    /// kept. Two copies of "a" updated at t1 &lt; t2, with nothing loaded, yield the t2 copy. The
    /// result is an array snapshot.
    /// </summary>
    private IReadOnlyList<ThreadInfo> CurrentThreads()
        => _service.State.Threads
            .Where(t => !string.IsNullOrEmpty(t.Id))
            .GroupBy(t => t.Id, StringComparer.Ordinal)
            .Select(g => _loadedThreads.GetValueOrDefault(g.Key)
                ?? g.OrderByDescending(t => t.UpdatedAt).First())
            .ToArray();
}
