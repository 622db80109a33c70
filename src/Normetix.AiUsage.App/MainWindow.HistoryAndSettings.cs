/*
 * Builds the History and Settings pages of the main window; `RenderPage` rebuilds them on each
 * change. The history page draws one chart for a chosen bucket from the stored observations of the
 * current snapshot's account. It groups those observations into hourly or daily table rows and
 * lists the snapshot's daily token activity in a separate collapsible section. Fields such as
 * `_dailyHistory`, `_historyBucket`, `_historyChartExpanded` and `_settingsDraft` carry the user's
 * choices across rebuilds. The settings page fills its controls from a draft. Its save action
 * checks the input, saves a new settings record and then reapplies theme, startup and models.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Normetix.AiUsage.App.Assets;
using Normetix.AiUsage.Core;

namespace Normetix.AiUsage.App;

public sealed partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Returns the page through `FillTablePage` with the quota table, or an empty placeholder
    /// table, and the daily-activity disclosure.
    /// </summary>
    private UIElement BuildHistory()
    {
        var page = PageStack("تاریخچه و گزارش", "درصد سهمیه فقط از مشاهدات رسمی ذخیره‌شده؛ فعالیت توکنی در جدولی مستقل.");
        var actions = new WrapPanel();
        actions.Children.Add(Button("خروجی سی‌اس‌وی", async () => await ExportAsync("csv"), "ذخیرهٔ گزارش پاک‌سازی‌شده به قالب سی‌اس‌وی"));
        actions.Children.Add(Button("خروجی جی‌سان", async () => await ExportAsync("json"), "ذخیرهٔ گزارش پاک‌سازی‌شده به قالب جی‌سان"));
        actions.Children.Add(Button("پاک‌کردن تاریخچهٔ محلی…", async () => await ConfirmDeleteHistoryAsync(), "حذف فقط تاریخچهٔ برنامه پس از تأیید صریح"));
        page.Children.Add(actions);
        var filters = new WrapPanel { Margin = new Thickness(0, 8, 0, 10) };
        var period = OptionsCombo([new("hour", "ساعتی", false), new("day", "روزانه", false)], _dailyHistory ? "day" : "hour", 140);
        // The grouping key and the heading both depend on `_dailyHistory`, so a new period
        // rebuilds the whole page rather than refreshing one control.
        period.SelectionChanged += (_, _) => { _dailyHistory = ((Option?)period.SelectedItem)?.Key == "day"; RenderPage(); };
        filters.Children.Add(Field("گروه‌بندی مشاهدات", period));
        // The bucket list joins the ids in stored history with those in the current snapshot, so a
        // bucket can be chosen before its first stored observation. Ordinal distinct and sorting
        // keep the list order stable between rebuilds.
        var available = _service.State.History.Select(h => h.LimitId)
            .Concat(_service.State.Snapshot?.Buckets.Select(b => b.LimitId) ?? [])
            .Distinct(StringComparer.Ordinal)
            .OrderBy(x => x)
            .ToArray();
        // `??=` picks the first bucket only on the first build and keeps the user's choice after
        // that. If no ids exist, it stays null and the chart receives no observations.
        _historyBucket ??= available.FirstOrDefault();
        // If the combo clears its value, the selection falls back to the first available bucket
        // instead of null.
        filters.Children.Add(Field("سبد نمودار", FilterCombo(available, _historyBucket, value => { _historyBucket = value ?? available.FirstOrDefault(); RenderPage(); }, 235, false)));
        page.Children.Add(filters);
        var snapshotAccount = _service.State.Snapshot?.Account.AccountKey;
        // With no snapshot, `snapshotAccount` is null and the history of every account is
        // included. Otherwise only the current account's observations count.
        var allObservations = _service.State.History.Where(h => snapshotAccount is null || h.AccountKey == snapshotAccount)
            .OrderBy(h => h.At)
            .ToArray();
        // Only the chart is limited to the selected bucket; the table below groups
        // `allObservations` across all buckets.
        var observations = allObservations.Where(h => h.LimitId == _historyBucket).ToArray();
        var historyChart = new UsageTrendChart(
            observations,
            (Brush)FindResource("AccentBrush"),
            (Brush)FindResource("SuccessBrush"),
            (Brush)FindResource("MutedBrush"),
            (Brush)FindResource("BorderBrush"))
        {
            Height = 160,
            Margin = new Thickness(0, 4, 0, 0),
            FlowDirection = FlowDirection.LeftToRight,
            Tag = "history-trend-chart",
            ToolTip = OriginTooltip(new DataOrigin
            {
                Kind = allObservations.Length == 0 ? "Unavailable" : "Calculated from official snapshots",
                Source = "local SQLite: official account/rateLimits/read snapshots",
                CollectedAt = allObservations.LastOrDefault()?.At,
                Formula = "plot recorded usedPercent against collection time; no interpolation across reset cycles"
            })
        };
        AutomationProperties.SetName(historyChart, F("نمودار درصد مصرف؛ همین داده‌ها در جدول بعدی برای دسترس‌پذیری موجودند"));
        var chartContent = new StackPanel();
        chartContent.Children.Add(Text("خط پیوسته: پنجرهٔ اصلی؛ خط‌چین: پنجرهٔ دوم. تغییر موعد بازنشانی، خط را قطع می‌کند.", 11));
        chartContent.Children.Add(historyChart);
        chartContent.Children.Add(Origin(new DataOrigin
        {
            Kind = allObservations.Length == 0 ? "Unavailable" : "Calculated from official snapshots",
            Source = "local SQLite: official rate-limit snapshots",
            CollectedAt = allObservations.LastOrDefault()?.At,
            Formula = "unmodified observations, grouped by window and reset identity"
        }));
        // The setting seeds the expanded state only once. After that, the Expanded and Collapsed
        // handlers keep it, so rebuilding the page, for example after a period change, does not
        // reopen or collapse the chart.
        _historyChartExpanded ??= _service.Settings.ExpandHistoryChart;
        var chartExpander = new Expander
        {
            Header = Text("نمودار درصد مصرف؛ باز و بسته کردن", 12, true, false),
            Content = Surface(chartContent, 8),
            IsExpanded = _historyChartExpanded.Value
        };
        chartExpander.Expanded += (_, _) => _historyChartExpanded = true;
        chartExpander.Collapsed += (_, _) => _historyChartExpanded = false;
        page.Children.Add(chartExpander);
        page.Children.Add(Heading(_dailyHistory ? "مشاهدات روزانهٔ سهمیه" : "مشاهدات ساعتی سهمیه", 18));
        page.Children.Add(Text("تغییر مشاهده‌شده، فقط اختلاف دو نمونهٔ هم‌پنجره و هم‌چرخه است؛ مصرف بین نمونه‌های گم‌شده یا پس از بازنشانی را بازسازی نمی‌کند.", 12));
        DataGrid? historyTable = null;
        if (allObservations.Length == 0)
            page.Children.Add(Notice("هنوز مشاهده‌ای در تاریخچهٔ محلی ذخیره نشده است."));
        else
        {
            // Grouping on `ResetsAt` as well as the local period keeps reset cycles apart.
            // Observations at 10:05 and 10:40 with the same limit, window and reset form one 10:00
            // row with two samples; if the reset time changes at 10:20, they form two 10:00 rows.
            // Both period formats sort as text in date order, so the descending sort puts the
            // newest period first.
            var rows = allObservations
                .GroupBy(h => (h.LimitId, h.WindowKind, h.ResetsAt, Period: h.At.ToLocalTime().ToString(_dailyHistory ? "yyyy-MM-dd" : "yyyy-MM-dd HH:00", CultureInfo.InvariantCulture)))
                .Select(group => new HistoryRow(group.Key.Period, group.Key.LimitId, group.Key.WindowKind, group.OrderBy(h => h.At).ToArray()))
                .OrderByDescending(row => row.Period)
                .ThenBy(row => row.Bucket)
                .ToArray();
            var table = Table("مشاهدات ساعتی یا روزانهٔ درصد سهمیه، مستقل از توکن", 285);
            AddColumn(table, "بازهٔ محلی", nameof(HistoryRow.Period), 170);
            AddColumn(table, "سبد", nameof(HistoryRow.Bucket), 180);
            AddColumn(table, "پنجره", nameof(HistoryRow.Window), 110, false);
            AddColumn(table, "نمونه‌ها", nameof(HistoryRow.Count), 90);
            AddColumn(table, "آغاز مشاهده", nameof(HistoryRow.First), 120);
            AddColumn(table, "پایان مشاهده", nameof(HistoryRow.Last), 120);
            AddColumn(table, "تغییر مشاهده‌شده", nameof(HistoryRow.Change), 150);
            AddColumn(table, "منشأ", nameof(HistoryRow.Provenance), 170, technical: false);
            table.ItemsSource = rows;
            // Eight weights are given, one for each of the eight columns added above.
            ConfigureResponsiveTable(table, 1.7, 1.7, .8, .7, 1, 1, 1.3, 1.2);
            table.Tag = "responsive-quota-history";
            historyTable = table;
        }
        var daily = new StackPanel();
        daily.Children.Add(Text("این اعداد فعالیت توکنی حساب‌اند؛ سهمیهٔ ماهانه یا ظرفیت تضمین‌شدهٔ توکن نیستند. نبود روز در پاسخ، صفر تلقی نمی‌شود.", 12));
        // Null when there is no snapshot; this is treated the same as an empty list.
        var dailyRows = _service.State.Snapshot?.DailyUsage;
        // Without a snapshot, the origin is marked missing for the usage endpoint, and every daily
        // row then reports that origin.
        var activityOrigin = _service.State.Snapshot?.Activity.Origin ?? DataOrigin.Missing("account/usage/read");
        if (dailyRows is null || dailyRows.Count == 0)
        {
            daily.Children.Add(Notice("سطر روزانهٔ رسمی در پاسخ فعلی در دسترس نیست."));
            daily.Children.Add(Origin(DataOrigin.Missing("account/usage/read.dailyUsage")));
        }
        else
        {
            var table = Table("فعالیت توکنی روزانه از منبع رسمی", 230);
            AddColumn(table, "تاریخ بازگشتی منبع", nameof(DailyRow.Date), 200);
            AddColumn(table, "فعالیت توکنی", nameof(DailyRow.Tokens), 220);
            AddColumn(table, "منشأ", nameof(DailyRow.Provenance), 230, technical: false);
            // Rows are listed newest start date first, each paired with the activity origin passed
            // through `CurrentOrigin`.
            table.ItemsSource = dailyRows.OrderByDescending(d => d.StartDate).Select(d => new DailyRow(d, CurrentOrigin(activityOrigin))).ToArray();
            ConfigureResponsiveTable(table, 1, 1.2, 1);
            daily.Children.Add(table);
        }
        daily.Children.Add(Text("تفکیک عددی کل حساب به گفت‌وگو و زمان‌بندی قابل‌اعتماد نیست؛ گستره و تاریخچهٔ ارث‌برده متفاوت‌اند.", 11));
        var dailyExpander = Disclosure("daily-history", Text("فعالیت توکنی روزانهٔ رسمی و پوشش داده‌ها", 12, false, false), daily);
        // When there are no observations, an empty titled table is passed so that `FillTablePage`
        // always receives a `DataGrid`.
        return FillTablePage(page, historyTable ?? Table("مشاهدات سهمیه؛ هنوز داده‌ای نیست", 285), dailyExpander);
    }

    private UIElement BuildSettings()
    {
        // The draft is taken from the saved settings only when none exists. The reload button sets
        // it back to null, which makes the next build take it again.
        _settingsDraft ??= _service.Settings;
        var settings = _settingsDraft;
        var root = PageStack("تنظیمات پایش", "تنظیمات متعلق به این برنامه‌اند؛ پیکربندی کدکس یا زمان‌بندی‌های حساب تغییر نمی‌کند.");
        var content = new StackPanel();
        content.Children.Add(Heading("دریافت و اعلان", 18));
        TextBox refresh = new() { Text = settings.RefreshMinutes.ToString(CultureInfo.InvariantCulture), Width = 150, FlowDirection = FlowDirection.LeftToRight, HorizontalAlignment = HorizontalAlignment.Right };
        AutomationProperties.SetName(refresh, F("فاصلهٔ دریافت داده به دقیقه؛ پیش‌فرض پنج دقیقه"));
        refresh.TextChanged += (_, _) => MarkSettingsDirty();
        content.Children.Add(Field("فاصلهٔ تازه‌سازی؛ دقیقه", refresh));
        content.Children.Add(Text("فاصلهٔ پیش‌فرض پنج دقیقه است. اعلان‌های رویدادیِ پشتیبانی‌شده دریافت می‌شوند؛ خطای شبکه باعث فاصله‌گذاری افزایشی میان تلاش‌ها می‌شود.", 12));
        CheckBox alert50 = Check("هشدار عبور از پنجاه درصد", settings.Alert50), alert75 = Check("هشدار عبور از هفتاد و پنج درصد", settings.Alert75), alert90 = Check("هشدار عبور از نود درصد", settings.Alert90);
        content.Children.Add(alert50);
        content.Children.Add(alert75);
        content.Children.Add(alert90);
        content.Children.Add(Text("هشدار تکراریِ همان آستانه و چرخهٔ بازنشانی سرکوب می‌شود. هشدار از درصد رسمی ساخته می‌شود، نه از حدس توکن.", 12));
        content.Children.Add(Heading("پنجره و اجرا", 18));
        CheckBox dark = Check("ظاهر تیره", settings.DarkMode), tray = Check("پنهان‌شدن در ناحیهٔ اعلان با بستن یا کوچک‌کردن پنجره", settings.MinimizeToTray), startup = Check("اجرای اختیاری با ورود همین کاربر به ویندوز", settings.StartWithWindows), paused = Check("توقف موقت پایش برنامه", settings.Paused);
        content.Children.Add(dark);
        content.Children.Add(tray);
        content.Children.Add(startup);
        content.Children.Add(paused);
        content.Children.Add(Text("اجرای خودکار از محل نصب همین برنامه انجام می‌شود؛ توقف پایش، کارهای زمان‌بندی‌شدهٔ حساب را متوقف نمی‌کند.", 12));
        content.Children.Add(Heading("خوانایی و نمایش", 18));
        // The combo offers 11 to 16. A stored size outside that range is shown clamped, so 20
        // appears as 16 and 9 as 11.
        ComboBox tableFont = new() { ItemsSource = Enumerable.Range(11, 6), SelectedItem = Math.Clamp(settings.TableFontSize, 11, 16), Width = 120, FlowDirection = FlowDirection.LeftToRight };
        tableFont.SelectionChanged += (_, _) => MarkSettingsDirty();
        content.Children.Add(Field("اندازهٔ نوشتهٔ جدول‌ها", tableFont));
        CheckBox compactRows = Check("ردیف‌های فشرده‌تر؛ متن همچنان چندخطی می‌شود", settings.CompactTableRows), chartExpanded = Check("نمودار تاریخچه در ورود به صفحه باز باشد", settings.ExpandHistoryChart), hoverDetails = Check("نمایش توضیحات و منشأ داده هنگام مکث", settings.ShowHoverDetails);
        content.Children.Add(compactRows);
        content.Children.Add(chartExpanded);
        content.Children.Add(hoverDetails);
        // All ten check boxes mark the page dirty on both check and uncheck, so any toggle counts
        // as an edit.
        foreach (var check in new[] { alert50, alert75, alert90, dark, tray, startup, paused, compactRows, chartExpanded, hoverDetails })
        {
            check.Checked += (_, _) => MarkSettingsDirty();
            check.Unchecked += (_, _) => MarkSettingsDirty();
        }
        var actions = new WrapPanel { Margin = new Thickness(0, 15, 0, 0) };
        actions.Children.Add(Button("ذخیرهٔ تنظیمات", async () =>
        {
            try
            {
                // Only whole minutes from 1 to 60 are accepted after trimming, so " 5 " gives 5
                // while "0", "61" or "5.5" show a warning and return before anything is saved.
                if (!int.TryParse(refresh.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int minutes) || minutes < 1 || minutes > 60) { ShowMessage("فاصلهٔ تازه‌سازی باید عدد صحیح بین یک و شصت دقیقه باشد.", "ورودی نامعتبر", MessageBoxImage.Warning); return; }
                // The update starts from the currently saved settings with `with`, so properties
                // this page does not edit keep their values. If no integer is selected, the table
                // font falls back to 12.
                var update = _service.Settings with { RefreshMinutes = minutes, Alert50 = alert50.IsChecked == true, Alert75 = alert75.IsChecked == true, Alert90 = alert90.IsChecked == true, DarkMode = dark.IsChecked == true, MinimizeToTray = tray.IsChecked == true, StartWithWindows = startup.IsChecked == true, Paused = paused.IsChecked == true, TableFontSize = tableFont.SelectedItem is int f ? f : 12, CompactTableRows = compactRows.IsChecked == true, ExpandHistoryChart = chartExpanded.IsChecked == true, ShowHoverDetails = hoverDetails.IsChecked == true };
                await _service.SaveSettingsAsync(update);
                // The dirty flag, draft and chart state are updated only after the save returns,
                // so a failed save leaves the unsaved edits marked.
                _settingsDirty = false;
                _operationNotice = "تنظیمات ذخیره شد.";
                // Taking the draft and chart state from the service means the next build shows the
                // settings as saved.
                _settingsDraft = _service.Settings;
                _historyChartExpanded = _service.Settings.ExpandHistoryChart;
                // Theme, startup, model refresh and milestone alerts run only after a successful
                // save. An exception from any of them still reaches the general handler below.
                ApplyTheme();
                ApplyStartup();
                await _service.RefreshModelsAsync();
                RecordMilestoneAlerts(_service.State.Snapshot);
            }
            catch (Exception ex) when (ex is FormatException or ArgumentOutOfRangeException) { MessageBox.Show(this, "دورهٔ تازه‌سازی باید عددی باشد؛ اندازهٔ نوشتهٔ جدول باید میان ۱۱ تا ۱۶ باشد.", "تنظیمات پایش", MessageBoxButton.OK, MessageBoxImage.Warning); }
            catch (Exception ex) { MessageBox.Show(this, SafeMessage(ex, "ذخیرهٔ تنظیمات انجام نشد. پیکربندی حساب تغییر نکرد."), "تنظیمات پایش", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }));
        // Reload drops the draft and the dirty flag without saving, and rebuilds the page so that
        // the draft is taken again from the saved settings.
        actions.Children.Add(Button("بازخوانی تنظیمات ذخیره‌شده", () => { _settingsDraft = null; _settingsDirty = false; RenderPage(); }));
        content.Children.Add(actions);
        root.Children.Add(Surface(content, 18));
        return root;
    }
}
