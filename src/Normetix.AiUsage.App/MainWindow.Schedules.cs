/*
 * Builds three read-only WPF views for the main window: a detail panel for one conversation
 * thread, a page listing scheduled tasks, and a detail panel for one schedule with its run
 * history. Each method assembles a StackPanel from shared builders such as Heading, Text,
 * InfoField, Metric, Table and AddColumn, then wraps it with Surface or FillTablePage. Every
 * displayed origin is passed through CurrentOrigin before it reaches a view. The schedule list
 * reads _service.State.Schedules and records the double-clicked schedule in _selectedScheduleId,
 * so the same row is selected again when the page is rebuilt.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Normetix.AiUsage.Core;

namespace Normetix.AiUsage.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Lays out a thread's identity fields, token counters and turn table in a fixed order.
    /// ParentId is always shown, but ForkedFromId is added only when it is non-null.
    /// </summary>
    private UIElement BuildThreadDetails(ThreadDetails details)
    {
        var thread = details.Thread;
        var stack = new StackPanel();
        stack.Children.Add(Heading("جزئیات رکورد انتخاب‌شده"));
        stack.Children.Add(Text(thread.Title, 15, true));
        stack.Children.Add(Origin(CurrentOrigin(thread.Origin)));
        var info = new WrapPanel();
        info.Children.Add(InfoField("شناسهٔ گفت‌وگو", thread.Id, 330));
        info.Children.Add(InfoField("مدل", thread.Model, 170));
        info.Children.Add(InfoField("تلاش استدلال", thread.ReasoningEffort, 150));
        info.Children.Add(InfoField("تاریخ ایجاد", DateText(thread.CreatedAt), 220));
        info.Children.Add(InfoField("آخرین تغییر", DateText(thread.UpdatedAt), 220));
        info.Children.Add(InfoField("منبع", thread.Source, 180));
        info.Children.Add(InfoField("تعداد نوبت‌ها", Number(thread.TurnCount), 170));
        info.Children.Add(InfoField("شناسهٔ والد", thread.ParentId, 330));
        if (thread.ForkedFromId is not null) info.Children.Add(InfoField("منشأ انشعاب", thread.ForkedFromId, 330));
        stack.Children.Add(info);
        stack.Children.Add(Text("پروژه یا پوشهٔ کاری", 11, false, true));
        stack.Children.Add(Selectable(thread.Project));
        stack.Children.Add(Text("شمارنده‌های همین رکورد؛ ورودی نهان‌شده زیرمجموعهٔ ورودی است.", 12, true));
        // When Tokens is null, a Missing origin naming the expected sources stands in, so each
        // token metric still gets provenance. TokenValueOrigin then receives each individual
        // value, which may itself be null.
        var tokenOrigin = thread.Tokens?.Origin ?? DataOrigin.Missing("thread/read + local token_usage");
        var tokens = new WrapPanel();
        tokens.Children.Add(Metric("توکن ورودی", Number(thread.Tokens?.Input), TokenValueOrigin(thread.Tokens?.Input, tokenOrigin), null, 176));
        tokens.Children.Add(Metric("ورودی نهان‌شده", Number(thread.Tokens?.CachedInput), TokenValueOrigin(thread.Tokens?.CachedInput, tokenOrigin), null, 176));
        tokens.Children.Add(Metric("توکن خروجی", Number(thread.Tokens?.Output), TokenValueOrigin(thread.Tokens?.Output, tokenOrigin), null, 176));
        tokens.Children.Add(Metric("خروجی استدلال", Number(thread.Tokens?.ReasoningOutput), TokenValueOrigin(thread.Tokens?.ReasoningOutput, tokenOrigin), null, 176));
        tokens.Children.Add(Metric("توکن کل رکورد", Number(thread.Tokens?.Total), TokenValueOrigin(thread.Tokens?.Total, tokenOrigin), null, 176));
        stack.Children.Add(tokens);
        // The `is true` pattern treats a null Tokens or a null flag as false, so the
        // inherited-history warning appears only when the flag is explicitly set.
        if (thread.Tokens?.MayIncludeInheritedHistory is true) stack.Children.Add(Notice("این شمارنده ممکن است شامل تاریخچهٔ به‌ارث‌رسیده باشد. آن را با والد یا زیرعامل‌ها جمع نکنید."));
        if (!string.IsNullOrWhiteSpace(details.Note)) stack.Children.Add(Text(details.Note, 12, false, true));
        stack.Children.Add(Heading("نوبت‌های قابل‌دسترسی", 16));
        // With no turns, an explanatory line replaces the table, so the page never shows an empty
        // table that could be read as a count of zero.
        if (details.Turns.Count == 0)
            stack.Children.Add(Text("سطر نوبت قابل‌نمایشی دریافت نشده است؛ شمارندهٔ نوبت‌ها صفر فرض نمی‌شود.", 12, false, true));
        else
        {
            var table = Table("نوبت‌های گفت‌وگو بدون محتوای پیام", 210);
            AddColumn(table, "شناسهٔ نوبت", "Id", 260, true);
            AddColumn(table, "وضعیت", "Status", 110);
            AddColumn(table, "شروع", "Started", 175, true);
            AddColumn(table, "مدت", "Duration", 120, true);
            AddColumn(table, "توکن کل", "Tokens", 140, true);
            AddColumn(table, "منشأ", "Provenance", 155);
            // Each row's provenance prefers the turn's token origin and falls back to the turn's
            // own origin when Tokens is null.
            table.ItemsSource = details.Turns.Select(t => new TurnRow(t, CurrentOrigin(t.Tokens?.Origin ?? t.Origin))).ToArray();
            stack.Children.Add(table);
        }
        // HasMoreTurns marks the table as a partial list, so the row count must not be read as the
        // total number of turns.
        if (details.HasMoreTurns) stack.Children.Add(Text("این فهرست بخشی از نوبت‌های قابل‌دسترسی است؛ تعداد سطرهای نمایش داده‌شده تعداد کل نیست.", 11, false, true));
        return Surface(stack, 18);
    }

    /// <summary>
    /// Builds the schedule list page from the current service state, deduplicated by Id.
    /// </summary>
    private UIElement BuildSchedules()
    {
        var schedules = PageStack("کارهای زمان‌بندی‌شده", "تعریف‌ها و اجراهای واقعی، فقط خواندنی؛ پیوند اجرا تنها با شناسهٔ پایدار پذیرفته می‌شود.");
        schedules.Children.Add(Notice("مصرفِ ارائه‌نشده توسط منبع، در دسترس نیست؛ از تشابه عنوان یا تغییر درصد سهمیه، مصرف اجرا استنتاج نمی‌شود."));
        // Distinct uses ordinal comparison, so Ids differing only in case, such as "a" and "A",
        // count as two definitions.
        schedules.Children.Add(Text($"تعریف‌های یکتای قابل‌دسترسی: {_service.State.Schedules.Select(s => s.Id).Distinct(StringComparer.Ordinal).Count():N0}", 12, false, true));
        // Keeps the first entry for each Id in state order. For example, [A, B, A'] with A'
        // sharing A's Id becomes [A, B], and A' is dropped.
        var distinct = _service.State.Schedules.GroupBy(s => s.Id, StringComparer.Ordinal).Select(g => g.First()).ToArray();
        // Returns early with only a notice, so neither the table nor FillTablePage is used when
        // there are no schedules.
        if (distinct.Length == 0) { schedules.Children.Add(Notice("تعریف زمان‌بندی قابل‌تأییدی دریافت نشده است. این وضعیت وجود نداشتن زمان‌بندی در کل حساب را اثبات نمی‌کند.")); return schedules; }
        var table = Table("فهرست خواندنیِ کارهای زمان‌بندی‌شده", 295);
        AddColumn(table, "عنوان", "Title", 310);
        AddColumn(table, "وضعیت", "Status", 110);
        AddColumn(table, "اجرای قبلی", "Previous", 170, true);
        AddColumn(table, "اجرای بعدی", "Next", 170, true);
        AddColumn(table, "قاعدهٔ تکرار", "Recurrence", 300, true);
        AddColumn(table, "منشأ", "Provenance", 150);
        AddColumn(table, "مقصد", "Destination", 150, true);
        var rows = distinct.Select(s => new ScheduleRow(s, CurrentOrigin(s.Origin))).ToArray();
        table.ItemsSource = rows;
        // Supplies seven weights, one per column in AddColumn order. Adding or removing a column
        // requires changing this array to match.
        ConfigureResponsiveTable(table, [3.2, 1.0, 1.6, 1.6, 2.0, 1.1, 1.0]);
        // The Id is stored before the window opens, so a later rebuild of this page reselects the
        // same schedule.
        OnTitleDoubleClick(table, item => { if (item is ScheduleRow row) { _selectedScheduleId = row.Schedule.Id; ShowScheduleWindow(row.Schedule); } });
        schedules.Children.Add(Text("دابل‌کلیک روی عنوان، جزئیات را در پنجرهٔ جدا باز می‌کند؛ انتخاب سطر چیزی را اجرا نمی‌کند.", 11, false, true));
        // rows cannot be empty here because of the early return, so First() will not throw. If the
        // remembered Id is gone, the first row is selected.
        table.SelectedItem = rows.FirstOrDefault(s => s.Schedule.Id == _selectedScheduleId) ?? rows.First();
        table.Tag = "responsive-schedules";
        return FillTablePage(schedules, table, null);
    }

    /// <summary>
    /// Shows one schedule's stored fields, two token summary metrics and a table of all its runs.
    /// </summary>
    private UIElement BuildScheduleDetails(ScheduleInfo schedule)
    {
        var stack = new StackPanel();
        stack.Children.Add(Heading("جزئیات و تاریخچهٔ اجرای کار"));
        stack.Children.Add(Text(schedule.Title, 15, true));
        stack.Children.Add(Origin(CurrentOrigin(schedule.Origin)));
        var info = new WrapPanel();
        info.Children.Add(InfoField("شناسهٔ کار", schedule.Id, 330));
        info.Children.Add(InfoField("مدل", schedule.Model, 200));
        info.Children.Add(InfoField("مقصد", schedule.Destination, 230));
        stack.Children.Add(info);
        stack.Children.Add(Text("پروژه", 11, false, true));
        stack.Children.Add(Selectable(schedule.Project));
        stack.Children.Add(Text("قاعدهٔ تکرار ذخیره‌شده", 11, false, true));
        stack.Children.Add(Selectable(schedule.Recurrence));
        if (!string.IsNullOrWhiteSpace(schedule.CoverageNote)) stack.Children.Add(Text(schedule.CoverageNote, 12, false, true));
        // Runs without a StartedAt are left out of the chronological series and both summary
        // metrics, but they still appear in the run table.
        var chronological = schedule.Runs.Where(r => r.StartedAt is not null).OrderBy(r => r.StartedAt).ToArray();
        var tokenSeries = chronological.Where(r => r.Tokens?.Total is not null).ToArray();
        var summary = new WrapPanel();
        // Confidence is the number of runs with both a start time and a total, divided by all
        // runs. For example, 3 such runs out of 5 give 0.6.
        var averageOrigin = tokenSeries.Length != 0
            ? new DataOrigin { Kind = "Estimated", Source = "verified schedule/run identifiers + observed token counters", CollectedAt = schedule.Origin.CollectedAt, Formula = "sum(observed run total tokens) / count(runs with a token counter)", Confidence = (double)tokenSeries.Length / Math.Max(1, schedule.Runs.Count), Note = "\u200Fمیانگین نمونهٔ دارای شمارنده است؛ پوشش کامل مصرف زمان‌بندی یا نبود تاریخچهٔ ارث‌برده تضمین نمی‌شود." }
            : DataOrigin.Missing("schedule run records", "\u200Fمصرف از منبع رسمی در دسترس نیست.");
        // Averages only runs that have a counter and formats the result with invariant-culture
        // group separators. The value is null when there is no such run.
        summary.Children.Add(Metric("میانگین توکن اجراهای دارای داده", tokenSeries.Length == 0 ? null : tokenSeries.Average(r => r.Tokens!.Total!.Value).ToString("N0", System.Globalization.CultureInfo.InvariantCulture), CurrentOrigin(averageOrigin), "مخرج: فقط اجراهای دارای شمارنده", 234));
        // Subtracts the second-to-last total from the last, in start-time order. For example,
        // totals of 1200 and then 900 give "-300". The format adds an explicit sign and prints "0"
        // when the totals are equal.
        var latestDelta = tokenSeries.Length >= 2 ? (tokenSeries[^1].Tokens!.Total!.Value - tokenSeries[^2].Tokens!.Total!.Value).ToString("+0;-0;0", System.Globalization.CultureInfo.InvariantCulture) : null;
        // The `with` expression copies averageOrigin, keeping its kind, source, timestamp and
        // confidence, and replaces only the formula and note.
        var deltaOrigin = tokenSeries.Length >= 2 ? (averageOrigin with { Formula = "last observed run total - previous observed run total", Note = "\u200Fتغییر توکن میان دو اجرای اخیرِ دارای داده؛ نه پیش‌بینی مصرف کل زمان‌بندی." }) : DataOrigin.Missing("verified schedule/run identifiers", "\u200Fحداقل دو اجرای دارای شمارنده لازم است.");
        summary.Children.Add(Metric("تغییر توکن دو اجرای قابل‌مقایسه", latestDelta, CurrentOrigin(deltaOrigin), "واحد: توکن؛ مستقل از درصد سهمیه", 234));
        stack.Children.Add(summary);
        // When no run has a counter, a Persian message and an English technical line both state
        // that usage is unavailable.
        if (tokenSeries.Length == 0)
        {
            stack.Children.Add(Text("مصرف از منبع رسمی در دسترس نیست.", 13, true));
            stack.Children.Add(Technical("Usage unavailable from the official source", 11, false));
        }
        // The run table lists every run in stored order, including runs without a start time or
        // counter. Only a completely empty run list replaces the table with a message.
        if (schedule.Runs.Count == 0) stack.Children.Add(Text("اجرای دارای پیوند قابل‌تأیید دریافت نشده است.", 12, false, true));
        else
        {
            var table = Table("اجراهای دارای پیوند پایدار به کار زمان‌بندی‌شده", 240);
            AddColumn(table, "شناسهٔ اجرا", "Id", 270, true);
            AddColumn(table, "نتیجه", "Status", 125);
            AddColumn(table, "شروع", "Started", 170, true);
            AddColumn(table, "مدت", "Duration", 120, true);
            AddColumn(table, "مدل", "Model", 140, true);
            AddColumn(table, "توکن کل", "Tokens", 140, true);
            AddColumn(table, "منشأ", "Provenance", 150);
            table.ItemsSource = schedule.Runs.Select(CreateRunRow).ToArray();
            ConfigureResponsiveTable(table, [2.0, 1.0, 1.5, 1.0, 1.3, 1.2, 1.0]);
            stack.Children.Add(table);
        }
        return Surface(stack, 18);
    }
}
