/*
 * Builds the dashboard's compact quota cards and keeps their live figures current.
 * BuildCompactBucket gives each rate bucket a title, two window panels and a credit disclosure.
 * BuildCompactWindow registers each panel's reset label in _countdowns and its consumption labels,
 * with a snapshot of up to 100 history observations, in _currentConsumptionViews.
 * UpdateCurrentConsumption later walks those lists on each call while the dashboard page is
 * current and rewrites the rate text. Expanders record their open state in
 * _expandedDashboardSections by key, so cards rebuilt with the same keys reopen the sections the
 * user had open.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Normetix.AiUsage.Core;
using Normetix.AiUsage.Infrastructure;
using WinForms = System.Windows.Forms;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;

namespace Normetix.AiUsage.App;

public sealed partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Callbacks run in list order with the time passed to UpdateCurrentConsumption, and only while
    /// the dashboard page is current.
    /// </summary>
    private readonly List<Action<DateTimeOffset>> _insightTicks = [];
    /// <summary>
    /// Keys of open expanders. Disclosure reads this set for the initial state, and its handlers
    /// add or remove the key. Two expanders given the same key therefore share one remembered
    /// state.
    /// </summary>
    private readonly HashSet<string> _expandedDashboardSections = [];
    /// <summary>
    /// One entry per non-null window panel: the rate label, its note label, and the observations
    /// captured when the panel was built. UpdateCurrentConsumption never replaces the array, so
    /// newer history reaches a view only when the panel is rebuilt.
    /// </summary>
    private readonly List<(TextBlock Value, TextBlock Note, WindowObservation[] Observations)> _currentConsumptionViews = [];
    private readonly IMonitorService _service;
    private readonly Grid _root;
    private readonly ContentControl _pageHost;
    private readonly Border _errorBanner;
    private readonly StackPanel _navigation;
    private readonly TextBlock _connection;
    private readonly TextBlock _lastSuccess;
    private readonly TextBlock _footer;
    private readonly Button _refresh;
    private readonly Button _pause;
    private readonly Button _theme;
    private readonly TrayController _tray;
    private readonly DispatcherTimer _clock;
    /// <summary>
    /// Reset labels paired with their Unix reset time. BuildCompactWindow adds each one with a
    /// placeholder text.
    /// </summary>
    private readonly List<(TextBlock Text, long? ResetsAt)> _countdowns;
    private readonly Dictionary<string, ThreadInfo> _loadedThreads;
    private Page _page;
    private bool _exitRequested;
    private bool _closed;
    /// <summary>
    /// When set, the bucket title becomes a generic label and the raw LimitId row is left out of
    /// the credit details.
    /// </summary>
    private bool _sanitized;
    private bool _selfTesting;
    private bool _dark;
    private string? _operationNotice;
    private string? _chatSearch;
    private string? _projectFilter;
    private string? _modelFilter;
    private string? _sourceFilter;
    private string? _originFilter;
    private DateTime? _fromDate;
    private DateTime? _toDate;
    private string? _chatSort;
    private string? _selectedThreadId;
    private string? _loadingThreadId;
    private AccountSnapshot? _displayedSnapshot;
    private string? _displayedDailyActivityDateKey;
    private string? _selectedScheduleId;
    private string? _historyBucket;
    private bool _dailyHistory;
    private DataGrid? _chatGrid;
    private ContentControl? _threadDetailsHost;
    private TextBlock? _chatCount;
    private Button? _bulkRecommendationButton;
    private IReadOnlyList<ModelApplyRequest>? _chatRecommendationTargets;
    private bool _modelApplyRunning;
    private ThreadDetails? _threadDetails;
    private CancellationTokenSource? _threadRead;
    private CancellationTokenSource? _modelApply;
    private MonitorSettings? _settingsDraft;
    private bool _settingsDirty;
    private Window? _conversationWindow;
    private Window? _scheduleWindow;
    private bool? _historyChartExpanded;
    private bool _hoverEventsAttached;
    private UsageIntervalKind _comparisonInterval;
    private string? _comparisonBucketId;
    private string? _comparisonWindowKind;
    private string? _comparisonChartMode;
    private int _comparisonRollingLength;
    private string? _comparisonCustomStartDraft;
    private string? _comparisonCustomEndDraft;
    private string? _comparisonRecurrenceAnchorDraft;
    private int _comparisonRecurrenceLength;
    private string? _ruleNameDraft;
    private string? _ruleThresholdDraft;
    private UsageMetricKind _ruleMetricDraft;
    private UsageIntervalKind _rulePeriodDraft;
    private int _ruleLengthDraft;
    private LimitAction _ruleActionDraft;
    private PolicyGroupMode _ruleGroupModeDraft;
    private string? _ruleGroupDraft;
    private string? _ruleNotesDraft;
    private bool _ruleEnabledDraft;
    private string? _ruleBucketIdDraft;
    private string? _ruleQuotaWindowDraft;
    private string? _ruleTimeZoneDraft;
    private string? _ruleWarningThresholdsDraft;
    private string? _ruleCurrentTurnDraft;
    private string? _ruleResetDraft;
    private int _rulePriorityDraft;
    private string? _rulePreflightReserveDraft;
    private string? _ruleMinimumRemainingDraft;
    private string? _ruleSamplingSecondsDraft;
    private string? _ruleLatencySecondsDraft;
    private string? _ruleMaximumOvershootDraft;
    private bool _ruleAllowEstimatedHardStopDraft;
    private string? _editingRuleId;
    private bool _showRuleEditor;
    private string? _ruleCustomStartDraft;
    private string? _ruleCustomEndDraft;
    private string? _ruleRecurrenceAnchorDraft;
    private string? _ruleRecurrenceHoursDraft;
    private string? _managedPromptDraft;
    private string? _managedModelDraft;
    private string? _managedEffortDraft;
    private bool _managedRunRunning;
    private CancellationTokenSource? _managedRunCancellation;

    public event EventHandler? ExitRequested;

    /// <summary>
    /// True only when the window is shown, is not minimized, has the dashboard page selected and
    /// the service already holds a snapshot.
    /// </summary>
    public bool IsDashboardVisible =>
        IsVisible && WindowState != WindowState.Minimized && _page == Page.Dashboard && _service.State.Snapshot != null;

    /// <summary>
    /// Wraps content in a right-to-left expander whose initial IsExpanded comes from the remembered
    /// key set. Its Expanded and Collapsed handlers keep that set in sync with the expander.
    /// </summary>
    private Expander Disclosure(string key, UIElement header, UIElement content)
    {
        var expander = new Expander
        {
            Header = header,
            Content = content,
            IsExpanded = _expandedDashboardSections.Contains(key),
            FlowDirection = FlowDirection.RightToLeft,
            Margin = new Thickness(0, 3, 0, 3),
            Padding = new Thickness(4),
        };
        // A resource reference rather than a fixed brush, so the foreground follows whatever
        // "TextBrush" currently resolves to.
        expander.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        expander.Expanded += (_, _) => _expandedDashboardSections.Add(key);
        expander.Collapsed += (_, _) => _expandedDashboardSections.Remove(key);
        return expander;
    }

    private UIElement BuildCompactBucket(RateBucket bucket, AccountSnapshot snapshot)
    {
        var stack = new StackPanel();
        var title = new DockPanel { LastChildFill = true };
        var indicator = Origin(CurrentOrigin(bucket.Origin));
        DockPanel.SetDock(indicator, Dock.Left);
        title.Children.Add(indicator);
        title.Children.Add(_sanitized ? Text("سبد سهمیهٔ گزارش‌شده", 13, true) : Technical(bucket.LimitName ?? bucket.LimitId, 14, true));
        stack.Children.Add(title);
        // The grid is forced left-to-right, so the secondary panel, which has no SetColumn and
        // stays in column 0, sits on the left. The primary panel sits on the right, in column 2,
        // past an 8-pixel gutter column.
        var pair = new Grid { FlowDirection = FlowDirection.LeftToRight, Margin = new Thickness(0, 3, 0, 0) };
        pair.ColumnDefinitions.Add(new ColumnDefinition());
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        pair.ColumnDefinitions.Add(new ColumnDefinition());
        pair.Children.Add(BuildCompactWindow(bucket, bucket.Secondary, "secondary", "پنجرهٔ دوم", snapshot));
        var primary = BuildCompactWindow(bucket, bucket.Primary, "primary", "پنجرهٔ اصلی", snapshot);
        Grid.SetColumn(primary, 2);
        pair.Children.Add(primary);
        stack.Children.Add(pair);
        var creditStack = new StackPanel();
        if (!_sanitized)
            creditStack.Children.Add(Technical(bucket.LimitId, 11));
        creditStack.Children.Add(Text("اعتبار تکمیلی این سبد", 12));
        // Shows "Unlimited" when the flag is true, otherwise the balance, which may be null.
        creditStack.Children.Add(Value(bucket.Credits?.Unlimited == true ? "Unlimited" : bucket.Credits?.Balance, 14));
        // The origin is marked Missing with the credits path only when there is no balance and the
        // bucket is not unlimited. Otherwise it uses the bucket's own origin.
        creditStack.Children.Add(Origin(bucket.Credits?.Balance == null && bucket.Credits?.Unlimited != true ? DataOrigin.Missing("account/rateLimits/read.credits") : CurrentOrigin(bucket.Origin)));
        stack.Children.Add(Disclosure($"credits-{bucket.LimitId}", Text("اطلاعات تکمیلی سبد", 11, false, true), creditStack));
        var surface = Surface(stack, 10);
        surface.Tag = bucket;
        return surface;
    }

    private UIElement BuildCompactWindow(RateBucket bucket, LimitWindow? window, string kind, string title, AccountSnapshot snapshot)
    {
        var panel = new StackPanel { FlowDirection = FlowDirection.RightToLeft };
        var duration = Technical(window?.WindowDurationMins is { } mins ? DurationMinutes(mins) : "—", 11, false);
        panel.Children.Add(CompactPair(Text(title, 13, true), duration));
        // A null window returns a muted placeholder early and registers no countdown or
        // consumption view, so the tick updater never touches it.
        if (window is null)
        {
            panel.Children.Add(Text("این پنجره در منبع موجود نیست.", 12, false, true));
            return MutedSurface(panel);
        }
        var origin = CurrentOrigin(bucket.Origin);
        var numbers = new Grid { FlowDirection = FlowDirection.LeftToRight };
        numbers.ColumnDefinitions.Add(new ColumnDefinition());
        numbers.ColumnDefinitions.Add(new ColumnDefinition());
        // The remaining figure gets its own calculated origin carrying the bucket's collection
        // time. The origin records the formula max(0, 100 - usedPercent), under which a used value
        // of 112 would give 0.
        numbers.Children.Add(CaptionedValue("باقی‌مانده", Percent(window.RemainingPercent), CurrentOrigin(new DataOrigin
        {
            Kind = "Calculated from official snapshots",
            Source = "account/rateLimits/read",
            CollectedAt = bucket.Origin.CollectedAt,
            Formula = "remainingPercent = max(0, 100 - usedPercent)",
        })));
        var used = CaptionedValue("مصرف‌شده", Percent(window.UsedPercent), origin);
        Grid.SetColumn(used, 1);
        numbers.Children.Add(used);
        panel.Children.Add(numbers);
        // The value is clamped to 0–100, so a reading of 120 fills the bar. A null reading becomes
        // 0 but also collapses the bar.
        var progress = new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = Math.Clamp(window.UsedPercent ?? 0, 0, 100),
            Height = 6,
            Margin = new Thickness(0, 3, 0, 6),
            FlowDirection = FlowDirection.LeftToRight,
            Visibility = window.UsedPercent is null ? Visibility.Collapsed : Visibility.Visible,
        };
        // At 90 or more the bar uses the danger brush, at 75 or more the warning brush, and
        // otherwise the accent brush. A null percent fails both comparisons and falls to accent,
        // so 80 gives warning.
        progress.SetResourceReference(Control.ForegroundProperty, window.UsedPercent >= 90 ? "DangerBrush" : window.UsedPercent >= 75 ? "WarningBrush" : "AccentBrush");
        progress.SetResourceReference(Control.BackgroundProperty, "BorderBrush");
        AutomationProperties.SetName(progress, F("درصد مصرف گزارش‌شده"));
        panel.Children.Add(progress);
        // Starts as a placeholder with the absolute reset date as tooltip, and is registered with
        // its ResetsAt for countdown updates.
        var reset = Technical("—", 12, true);
        reset.ToolTip = UnixDate(window.ResetsAt);
        _countdowns.Add((reset, window.ResetsAt));
        panel.Children.Add(CompactPair(Text("تا بازنشانی", 11, false, true), reset));
        // The rate label and its note start as placeholders, and the note starts collapsed.
        // UpdateCurrentConsumption fills in both texts.
        var current = Technical("—", 17, true);
        current.Tag = "current-consumption-value";
        panel.Children.Add(CompactPair(Text("مصرف اکنون", 12, true), current));
        panel.Children.Add(Text("واحد درصد سهمیه در دقیقه؛ برآورد اخیر", 10, false, true));
        var currentNote = Text("منتظر دو دریافت تازه", 10, false, true);
        panel.Children.Add(currentNote);
        currentNote.Visibility = Visibility.Collapsed;
        // Keeps only history for this bucket and this window kind. It orders the entries oldest
        // first, then keeps the last 100, so the newest 100 remain in chronological order.
        var observations = _service.State.History
            .Where(h => h.LimitId == bucket.LimitId && h.WindowKind == kind)
            .OrderBy(h => h.At)
            .TakeLast(100)
            .ToArray();
        _currentConsumptionViews.Add((current, currentNote, observations));
        AddQuotaInsights(panel, window, observations);
        var details = new StackPanel();
        details.Children.Add(Text("بازنشانی؛ زمان محلی ویندوز", 11, false, true));
        details.Children.Add(Value(UnixDate(window.ResetsAt), 12));
        details.Children.Add(Origin(origin));
        // The forecast is computed once, against the build-time UTC clock, and is not recalculated
        // by the tick updater.
        var forecast = UsageMath.BuildForecast(observations, DateTimeOffset.UtcNow);
        details.Children.Add(Text("روند مصرف بلندمدت؛ واحد درصد در ساعت", 11, false, false));
        details.Children.Add(Value(forecast.PercentPerHour?.ToString("0.###", CultureInfo.InvariantCulture), 13));
        details.Children.Add(Text("زمان برآوردی اتمام سهمیه", 11, false, false));
        details.Children.Add(forecast.ExhaustedAt is { } exhaustion ? Technical(DateText(exhaustion), 12) : Text("اتمام پیش از بازنشانی برآورد نشده است.", 11, false, false));
        details.Children.Add(Text("سهم استفاده‌نشدهٔ برآوردی در بازنشانی", 11, false, false));
        details.Children.Add(Value(Percent(forecast.UnusedAtReset), 13));
        details.Children.Add(Origin(CurrentOrigin(forecast.Origin)));
        details.Children.Add(Text("مصرف اکنون میانگین دو دریافت اخیر است؛ نرخ واقعی ثانیه‌به‌ثانیه و تعداد توکن از این منبع قابل استخراج نیست. عدم تغییر قابل‌مشاهده به معنی مصرف صفر نیست.", 11, false, true));
        // The key joins LimitId and kind, so the primary and secondary detail sections of one
        // bucket remember their state separately.
        panel.Children.Add(Disclosure("window-" + bucket.LimitId + "-" + kind, Text("جزئیات و پیش‌بینی", 11, false, true), details));
        var compact = MutedSurface(panel);
        compact.Tag = "compact-quota-window";
        compact.Padding = new Thickness(10, 7, 10, 7);
        // Runs after the whole panel is built, so it also reaches text inside the collapsed
        // details expander, whose content is in the logical tree.
        CompactTypography(compact);
        return compact;
    }

    /// <summary>
    /// The value goes in the star-sized column 0, aligned left; the label goes in the auto-sized
    /// column 1 on the right. Both the value's alignment and its margin are overwritten.
    /// </summary>
    private static Grid CompactPair(UIElement label, FrameworkElement value)
    {
        var grid = new Grid { FlowDirection = FlowDirection.LeftToRight };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        value.HorizontalAlignment = HorizontalAlignment.Left;
        value.Margin = new Thickness(0, 2, 12, 2);
        grid.Children.Add(value);
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        return grid;
    }

    /// <summary>
    /// Recursively walks logical children. It gives every TextBlock 1-pixel top and bottom margins,
    /// keeps its side margins, and sets line height to 1.35 times its font size, so 12 becomes
    /// 16.2. Non-DependencyObject children, such as plain strings, are skipped.
    /// </summary>
    private static void CompactTypography(DependencyObject root)
    {
        if (root is TextBlock text)
        {
            text.Margin = new Thickness(text.Margin.Left, 1, text.Margin.Right, 1);
            text.LineHeight = text.FontSize * 1.35;
        }
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            CompactTypography(child);
    }

    private void UpdateCurrentConsumption(DateTimeOffset now)
    {
        // Off the dashboard, neither the insight callbacks nor the consumption views are updated.
        if (_page != Page.Dashboard)
            return;
        foreach (var tick in _insightTicks)
            tick(now);
        // The freshness limit is one minute more than the refresh interval, clamped to 2–15
        // minutes. A 5-minute refresh gives 6, 0 gives 2, and 30 gives 15.
        var freshAfter = TimeSpan.FromMinutes(Math.Clamp(_service.Settings.RefreshMinutes + 1, 2, 15));
        foreach (var view in _currentConsumptionViews)
        {
            // The measurement is told the feed is live only when the connection is Live and
            // monitoring is not paused.
            var measurement = CurrentConsumption.Measure(view.Observations, now, freshAfter, _service.State.Connection == ConnectionState.Live && !_service.Settings.Paused);
            // A positive rate is shown as a left-to-right number at 17 points. Zero and
            // unavailable results are shown as right-to-left text at 11 points.
            view.Value.FlowDirection = measurement.PointsPerMinute is > 0 ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
            view.Value.FontSize = measurement.PointsPerMinute is > 0 ? 17 : 11;
            // A positive rate is printed with up to four decimals, so 0.12345 becomes "0.1235".
            // Exactly 0 gets the no-visible-change text. Null or negative values fall to the
            // unavailable text.
            view.Value.Text = measurement.PointsPerMinute switch
            {
                > 0 and var rate => rate.ToString("0.####", CultureInfo.InvariantCulture),
                0 => F("تغییر قابل‌مشاهده ندارد"),
                _ => F("در دسترس نیست"),
            };
            view.Value.ToolTip = OriginTooltip(measurement.Origin);
            // When both ends of the measured span are known, the note gives a label and the local
            // start–end times on a second line. Otherwise it shows the origin's note, or the
            // waiting text if that note is null.
            view.Note.Text = measurement.StartAt is { } startedAt && measurement.EndAt is { } endedAt
                ? F("میانگین بازهٔ ثبت‌شده؛ زمان محلی") + "\n" + LocalClock(startedAt) + " – " + LocalClock(endedAt)
                : measurement.Origin.Note ?? F("منتظر دو دریافت تازه");
        }
    }
}
