/*
 * Builds the quota and conversation parts of the main window: a dialog for starting a timed limit
 * from one official quota window, a grid of quota cards, live pace and exhaustion texts, a
 * dashboard summary, the conversation table layout and a separate details window. The quota and
 * dashboard builders register closures in _insightTicks; each closure takes the current time and
 * rewrites its own text blocks. BuildAllQuotaWindows clears _insightTicks and
 * _currentConsumptionViews before building, so every rebuild starts with no callbacks left over
 * from the previous cards. One conversation details window is kept in _conversationWindow and
 * reused until it is closed.
 */
using Microsoft.Win32;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Normetix.AiUsage.App.Assets;
using Normetix.AiUsage.Core;
using Normetix.AiUsage.Infrastructure;

namespace Normetix.AiUsage.App;

public sealed partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Lets the user pick one official quota window to set up a limit of the given number of hours;
    /// it works only on a snapshot from a live connection, otherwise it shows a message and
    /// returns.
    /// </summary>
    private void ShowHorizonPreset(int hours)
    {
        MonitorState state = _service.State;
        AccountSnapshot snapshot = state.Snapshot;
        if (snapshot is null || state.Connection != ConnectionState.Live)
        {
            ShowMessage("ابتدا دریافت سهمیهٔ رسمی را تازه‌سازی کنید.", "سهمیهٔ تازه لازم است", MessageBoxImage.Information);
            return;
        }
        (RateBucket Bucket, string Kind, LimitWindow Window)[] candidates = snapshot.Buckets
            .SelectMany(bucket => new[] { (Bucket: bucket, Kind: "primary", Window: bucket.Primary), (Bucket: bucket, Kind: "secondary", Window: bucket.Secondary) })
            .Where(x => x.Window?.RemainingPercent is not null
                && x.Window.ResetsAt is { } reset
                && UsageMath.Countdown(reset, DateTimeOffset.UtcNow) is { } remaining
                && remaining > TimeSpan.Zero)
            .ToArray();
        // Each bucket offers its primary and secondary window, and only those with a remaining
        // percent and a reset still in the future are kept; for example, a bucket whose primary
        // resets in two hours and which has no secondary gives one candidate.
        if (candidates.Length == 0)
        {
            ShowMessage("سهمیه با زمان بازنشانی معتبر موجود نیست.", "امکان فعال‌سازی نیست", MessageBoxImage.Information);
            return;
        }
        Window dialog = new()
        {
            Owner = this,
            Title = F($"محدودیت {hours} ساعته"),
            Width = 520,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FlowDirection = FlowDirection.RightToLeft,
            ResizeMode = ResizeMode.NoResize
        };
        // A new Window does not share the owner's resources, so they are merged in here so that
        // CanvasBrush and the other resource references resolve in the dialog.
        dialog.Resources.MergedDictionaries.Add(Resources);
        dialog.SetResourceReference(BackgroundProperty, "CanvasBrush");

        StackPanel panel = new() { Margin = new Thickness(18) };
        // The combo items are built in the same order as candidates, so SelectedIndex is also the
        // candidate index; index 0 is always valid because an empty list returned above.
        ComboBox select = new() { ItemsSource = candidates.Select(x => x.Bucket.LimitId + " / " + x.Kind).ToArray(), SelectedIndex = 0, FlowDirection = FlowDirection.LeftToRight };
        TextBox reserve = new() { Text = _service.Settings.HorizonSafetyReservePercent.ToString(CultureInfo.InvariantCulture), Width = 90, FlowDirection = FlowDirection.LeftToRight };
        StackPanel details = new();
        TextBlock feedback = Text("", 12);
        panel.Children.Add(Text("سبد و پنجرهٔ سهمیهٔ رسمی", 13, true));
        panel.Children.Add(select);
        panel.Children.Add(Field("ذخیرهٔ ایمنی؛ درصد", reserve));
        panel.Children.Add(details);
        // HorizonPresetDialog holds the controls and the snapshot, so Refresh and ActivateAsync
        // read the current selection and reserve text from them.
        HorizonPresetDialog horizon = new() { owner = this, hours = hours, snapshot = snapshot, candidates = candidates, select = select, reserve = reserve, details = details, feedback = feedback, dialog = dialog };
        void Refresh() => horizon.Refresh();
        select.SelectionChanged += (_, _) => Refresh();
        reserve.TextChanged += (_, _) => Refresh();
        panel.Children.Add(Button("فعال‌سازی", horizon.ActivateAsync));
        panel.Children.Add(feedback);
        dialog.Content = panel;
        // Fills the details for the default selection before the modal dialog opens; ShowDialog
        // blocks until it is closed.
        Refresh();
        dialog.ShowDialog();
    }

    private UIElement BuildAllQuotaWindows(RateBucket[] buckets, AccountSnapshot snapshot)
    {
        _currentConsumptionViews.Clear();
        _insightTicks.Clear();
        IReadOnlyList<QuotaCardSlot> cards = QuotaCardLayout.Build(buckets);
        IReadOnlyList<OfficialQuotaWindowChoice> choices = OfficialQuotaWindowChoices(buckets);
        // Uses one column per card, between 1 and 4: no cards still gives one column and six cards
        // give four.
        UniformGrid grid = new()
        {
            Columns = Math.Min(4, Math.Max(1, cards.Count)),
            Tag = "all-quota-cards"
        };
        foreach (QuotaCardSlot slot in cards)
        {
            Grid cell = new();
            cell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            cell.RowDefinitions.Add(new RowDefinition());
            // Only a placeholder slot with no window and kind "requested-5h" can show a
            // user-chosen window, matched by exact ordinal key against the saved setting; with no
            // match it stays null.
            OfficialQuotaWindowChoice selectedChoice = slot.Window is null && slot.Kind == "requested-5h"
                ? choices.FirstOrDefault(choice => string.Equals(choice.Key, _service.Settings.CustomQuotaWindowKey, StringComparison.Ordinal))
                : null;
            RateBucket cardBucket = selectedChoice?.Bucket ?? slot.Bucket;
            LimitWindow cardWindow = selectedChoice?.Window ?? slot.Window;
            // The window's model identity wins over the bucket's, and without a window there is no
            // identity, so the label falls back to the unknown text.
            QuotaModelIdentity identity = cardWindow is not null ? cardWindow.ModelIdentity ?? cardBucket.ModelIdentity : null;
            TextBlock model = identity?.Name is not null ? Technical(identity.Name, 11, true) : Text("نامشخص", 11, true);
            model.ToolTip = identity is null
                ? F("منبع رسمی مدل این سبد یا پنجره را مشخص نکرده است.")
                : F("فیلد منبع رسمی: ") + identity.SourceField;
            WrapPanel quotaIdentity = new() { FlowDirection = FlowDirection.RightToLeft };
            // In sanitized mode the limit id is replaced by the fixed word quota.
            foreach (TextBlock label in new[] {
                Text("مدل:", 11), model, Text("؛ سبد:", 11),
                Technical(_sanitized ? "quota" : cardBucket.LimitId, 11) })
            {
                label.Margin = new Thickness(2, 0, 2, 0);
                label.LineHeight = 14;
                quotaIdentity.Children.Add(label);
            }
            cell.Children.Add(quotaIdentity);
            // A slot with its own window gets a compact card, a placeholder with no saved choice
            // gets the requested five-hour card, and a placeholder with a matching choice gets the
            // custom window card.
            UIElement quotaCard = slot.Window is not null
                ? BuildCompactWindow(slot.Bucket, slot.Window, slot.Kind, QuotaWindowTitle(slot.Window), snapshot)
                : selectedChoice is null
                    ? BuildRequestedFiveHourCard(slot.Bucket, choices)
                    : BuildCustomQuotaWindowCard(selectedChoice, choices, snapshot);
            // At four columns the cards are tightened: less padding and thinner expander margins,
            // applied only when the card is a Border whose child is a Panel.
            bool twoColumnQuotaPanel = grid.Columns == 4;
            if (twoColumnQuotaPanel && quotaCard is Border designSurface)
            {
                designSurface.Padding = new Thickness(8, 3, 8, 3);
                if (designSurface.Child is Panel content)
                    foreach (Expander expander in content.Children.OfType<Expander>())
                        expander.Margin = new Thickness(0, 1, 0, 1);
            }
            // Row 0 holds the model and bucket label, so the card goes below it.
            Grid.SetRow(quotaCard, 1);
            cell.Children.Add(quotaCard);
            Border surface = Surface(cell, twoColumnQuotaPanel ? 4 : 5);
            surface.Margin = new Thickness(twoColumnQuotaPanel ? 2 : 3);
            // The Uid is built from the slot's own bucket, for example quota-card/L1/primary, or
            // for a custom choice with key a|b, quota-card/L1/custom-a-b.
            surface.Tag = cardBucket;
            surface.Uid = selectedChoice is null
                ? "quota-card/" + slot.Bucket.LimitId + "/" + slot.Kind
                : "quota-card/" + slot.Bucket.LimitId + "/custom-" + selectedChoice.Key.Replace('|', '-');
            grid.Children.Add(surface);
        }

        StackPanel column = new();
        column.Children.Add(grid);
        TextBlock caution = Text("سبد مصرف لزوماً معادل مدل نیست؛ ممکن است چند مدل از یک سبد مشترک استفاده کنند.", 11, false, true);
        caution.Margin = new Thickness(0);
        caution.LineHeight = 14;
        column.Children.Add(caution);
        return column;
    }

    private void AddQuotaInsights(StackPanel panel, LimitWindow window, WindowObservation[] history)
    {
        TextBlock sustainable = Text("", 11);
        TextBlock exhaustion = Text("", 11, false, true);
        panel.Children.Add(sustainable);
        panel.Children.Add(exhaustion);
        // The closure keeps this window and its history and recomputes everything from the time it
        // is given, so the texts can change between refreshes.
        _insightTicks.Add(now =>
        {
            MonitorState state = _service.State;
            // The freshness limit is one minute more than the refresh interval, held to 2–15
            // minutes: 5 gives 6, 30 gives 15 and 0 gives 2.
            TimeSpan pace = TimeSpan.FromMinutes(Math.Clamp(_service.Settings.RefreshMinutes + 1, 2, 15));
            // A reading counts as current only when live, not paused and the last success is not
            // in the future and no older than that limit.
            bool observationCurrent = state.Connection == ConnectionState.Live && !_service.Settings.Paused
                && state.LastSuccess is { } success && now >= success && now - success <= pace;
            TimeSpan? remaining = UsageMath.Countdown(window.ResetsAt, now);
            double? budget = QuotaBudget.SustainablePointsPerMinute(window.RemainingPercent, remaining, observationCurrent);
            double? current = CurrentConsumption.Measure(history, now, pace, observationCurrent).PointsPerMinute;
            // With both rates known, a rate above the budget says higher, exactly zero says no
            // visible change, anything else says within range; if either is missing, no comparison
            // is shown.
            string comparison = current is { } actual && budget is { } limit
                ? actual > limit ? "؛ اکنون بالاتر" : actual == 0 ? "؛ اکنون بدون تغییر قابل‌مشاهده" : "؛ اکنون در محدوده"
                : "؛ مقایسه ناموجود";
            // The budget is shown with up to four decimals in invariant format, or a dash when it
            // is missing.
            sustainable.Text = F("سرعت پایدار: " + (budget?.ToString("0.####", CultureInfo.InvariantCulture) ?? "—") + comparison);
            sustainable.ToolTip = F("واحد درصد سهمیه در دقیقه؛ ماندهٔ سهمیه تقسیم بر دقیقه‌های باقی‌مانده تا بازنشانی. مقایسه با میانگین دو دریافت تازه است؛ تضمین ظرفیت نیست.");
            Forecast forecast = UsageMath.BuildForecast(history, now);
            // A stale reading or a missing hourly rate gives the not-enough-data text; no
            // exhaustion time, or one not after now, means no exhaustion before reset; otherwise
            // the gap is shown with ShortDuration.
            exhaustion.Text = F(!observationCurrent || forecast.PercentPerHour is null
                ? "زمان تا اتمام: دادهٔ کافی نیست"
                : forecast.ExhaustedAt is not { } exhausted || exhausted <= now
                    ? "اتمام پیش از بازنشانی پیش‌بینی نمی‌شود"
                    : "زمان تا اتمام ≈ " + ShortDuration(exhausted - now));
            exhaustion.ToolTip = OriginTooltip(forecast.Origin);
        });
    }

    /// <summary>
    /// Builds the dashboard card: the reset line and health line are updated by a
    /// ResetHealthTicker, and the rolling activity lists the busiest conversations.
    /// </summary>
    private UIElement BuildDashboardInsights(RateBucket[] buckets, AccountSnapshot snapshot, RollingTokenActivity rolling)
    {
        StackPanel panel = new();
        TextBlock reset = Text("", 12);
        panel.Children.Add(reset);
        TextBlock health = Text("", 10, false, true);
        (string Limit, string Kind, LimitWindow Window)[] resets = buckets.SelectMany(bucket => new[] { (Limit: bucket.LimitId, Kind: "primary", Window: bucket.Primary), (Limit: bucket.LimitId, Kind: "secondary", Window: bucket.Secondary) })
            .Where(x => x.Window?.ResetsAt is not null).ToArray();
        // The health block is created early so the ticker can hold it, but it is added last, below
        // the conversation list.
        _insightTicks.Add(new ResetHealthTicker { resets = resets, reset = reset, health = health, owner = this, rolling = rolling }.Update);
        StackPanel threads = new();
        threads.Children.Add(Text("گفت‌وگوهای پرمصرف اخیر؛ فقط افزایش قابل‌انتساب در پوشش محلی", 11, true));
        if (rolling.BoundaryAt is { } from && rolling.EndAt is { } until) threads.Children.Add(Technical(DateText(from) + " – " + DateText(until), 10));
        Dictionary<string, string> titles = CurrentThreads().ToDictionary(thread => thread.Id, thread => thread.Title ?? "بدون عنوان");
        // Shows at most three conversations with a positive delta, largest first; in sanitized
        // mode titles are replaced by a generic word.
        foreach (KeyValuePair<string, long> top in rolling.ThreadDeltas.Where(item => item.Value > 0).OrderByDescending(item => item.Value).Take(3))
            threads.Children.Add(Text((_sanitized ? "گفت‌وگو" : titles.GetValueOrDefault(top.Key) ?? "گفت‌وگوی بدون عنوان") + " — " + top.Value.ToString("N0", CultureInfo.InvariantCulture), 11));
        // With no positive delta the explanation depends on IsAvailable: whether the twelve-hour
        // total came from the account-wide counter or no attributable increase was recorded.
        if (!rolling.ThreadDeltas.Any(item => item.Value > 0)) threads.Children.Add(Text(rolling.IsAvailable ? "تفکیک گفت‌وگو برای این بازه در دسترس نیست؛ مقدار دوازده‌ساعته از شمارندهٔ رسمی کل حساب آمده است." : "افزایش مثبت قابل‌انتساب ثبت نشده؛ شمارندهٔ کل رکورد جایگزین آن نمی‌شود.", 11, false, true));
        panel.Children.Add(threads);
        panel.Children.Add(health);
        CompactTypography(panel);
        return Surface(panel, 8);
    }

    /// <summary>
    /// Truncates to the two largest units: 1 day 3 h 20 min gives days and hours, 90 minutes gives
    /// 1 hour and 30 minutes, 45.9 minutes gives 45, and any negative value gives 0 minutes.
    /// </summary>
    private static string ShortDuration(TimeSpan value) => value < TimeSpan.Zero ? "0 دقیقه" : value.TotalDays >= 1
        ? $"{(int)value.TotalDays} روز و {value.Hours} ساعت"
        : value.TotalHours >= 1 ? $"{(int)value.TotalHours} ساعت و {value.Minutes} دقیقه"
            : $"{(int)value.TotalMinutes} دقیقه";

    /// <summary>
    /// Expects at least ten columns: 7–9 are hidden and 0–6 get star weights, so the table fills
    /// its width without horizontal scrolling.
    /// </summary>
    private void ConfigureReadableChatGrid(System.Windows.Controls.DataGrid grid)
    {
        grid.Height = double.NaN; grid.VerticalAlignment = VerticalAlignment.Stretch;
        // Conversation names and status are the task’s primary content. Keep the
        // table inside its own area instead of allowing rounded columns to create
        // an accidental horizontal slider and crop labels on narrower windows.
        grid.CanUserResizeColumns = false; grid.EnableColumnVirtualization = false;
        ScrollViewer.SetHorizontalScrollBarVisibility(grid, ScrollBarVisibility.Disabled);
        foreach (int c in new[] { 7, 8, 9 }) grid.Columns[c].Visibility = Visibility.Collapsed;
        Dictionary<int, double> weights = new() { [0] = 2.6, [1] = 1.15, [2] = 1.3, [3] = 1.2, [4] = 1.6, [5] = 1.15, [6] = 0.9 };
        foreach (KeyValuePair<int, double> item in weights)
        {
            DataGridColumn column = grid.Columns[item.Key];
            column.Width = new DataGridLength(item.Value, DataGridLengthUnitType.Star);
            // Reserve useful width, but still allow star columns to share a very
            // small window.
            column.MinWidth = item.Key == 4 ? 100 : 45;
            if (column is DataGridTextColumn textColumn)
            {
                Style style = new(typeof(TextBlock), textColumn.ElementStyle);
                // Use every row’s natural height and wrap long text inside its own
                // cell; do not inherit the table’s fixed-height trimming policy.
                style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
                style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.None));
                // The title column stays on one line and ends in an ellipsis; the other text
                // columns wrap and get vertical padding that depends on the compact-rows setting.
                if (item.Key == 0)
                {
                    style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.NoWrap));
                    style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
                }
                else style.Setters.Add(new Setter(MarginProperty, new Thickness(5, _service.Settings.CompactTableRows ? 2 : 6, 5, _service.Settings.CompactTableRows ? 2 : 6)));
                textColumn.ElementStyle = style;
                column.Header = Text(column.Header?.ToString() ?? "", 11, true);
            }
        }
        // On every resize the title column's star weight is recomputed against the sum of the
        // visible other weights (7.3 when all are shown): at 1200 px, 960/1200×7.3 = 5.84 is
        // capped at 7.3−1.5 = 5.8; at 2400 px it is 2.92.
        grid.SizeChanged += (_, _) =>
        {
            if (grid.ActualWidth <= 0) return;
            double total = weights.Where(item => item.Key != 0).Where(item => grid.Columns[item.Key].Visibility == Visibility.Visible).Sum(item => item.Value);
            DataGridColumn column = grid.Columns[0];
            // The lower bound turns the column's MinWidth in pixels into the same star units, so a
            // narrow window does not push the title below 45 px.
            double minimum = column.MinWidth / grid.ActualWidth * total;
            column.Width = new DataGridLength(Math.Clamp(960 / grid.ActualWidth * total, minimum, total - 1.5), DataGridLengthUnitType.Star);
        };
        // Visual arrangement only; single click still belongs to DataGrid selection.
        grid.Loaded += (_, _) => grid.RowHeight = double.NaN;
        // Walks up from the clicked element to its row, and only rows bound to a ChatRow open
        // details, so double-clicks on headers or empty space do nothing.
        grid.MouseDoubleClick += async (_, e) =>
        {
            DataGridRow row = e.OriginalSource is DependencyObject s ? FindParent<DataGridRow>(s) : null;
            if (row?.Item is ChatRow chat) await OpenConversationDetailsAsync(chat.ThreadId);
        };
        AutomationProperties.SetName(grid, F("گفت‌وگوها؛ دابل‌کلیک روی عنوان برای جزئیات در پنجرهٔ جدا"));
    }


    /// <summary>
    /// Creates the details window on first use and afterwards only brings it to the front before
    /// loading the thread.
    /// </summary>
    private async Task OpenConversationDetailsAsync(string id)
    {
        if (_conversationWindow is null)
        {
            _threadDetailsHost = new ContentControl { Margin = new Thickness(14), HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
            _conversationWindow = new Window
            {
                Owner = this,
                Title = F("جزئیات گفت‌وگو"),
                Width = Math.Min(1000, SystemParameters.WorkArea.Width - 40),
                Height = Math.Min(800, SystemParameters.WorkArea.Height - 40),
                MinWidth = 600,
                MinHeight = 400,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                FlowDirection = FlowDirection.RightToLeft,
                Content = new ScrollViewer
                {
                    Content = _threadDetailsHost,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
                }
            };
            _conversationWindow.Resources.MergedDictionaries.Add(Resources);
            AttachHoverPreference(_conversationWindow);
            _conversationWindow.SetResourceReference(BackgroundProperty, "CanvasBrush");
            _conversationWindow.SetResourceReference(ForegroundProperty, "TextBrush");
            // Closing cancels any running thread read and clears both fields, so the next call
            // builds a fresh window instead of using a closed one.
            _conversationWindow.Closed += (_, _) => { _threadRead?.Cancel(); _conversationWindow = null; _threadDetailsHost = null; };
            _conversationWindow.Show();
        }
        // Activate brings an already open window to the front before the selected thread is loaded
        // into it.
        _conversationWindow.Activate();
        await SelectThreadAsync(id);
    }
}
