/*
 * Event handlers and render helpers for the main window's chat list, usage history, export and
 * settings controls. The chat renderer filters threads, walks each match up its parent chain so
 * its ancestors stay visible, and then emits rows depth-first under sorted roots. Any included
 * thread the root walk misses is appended flat. The per-row model button either re-checks a
 * recommendation through the service or applies a stored recommendation target. Settings edits
 * only set a dirty flag, and cancelling resets the draft from the service settings and rerenders.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Normetix.AiUsage.Core;

namespace Normetix.AiUsage.App;

public sealed partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Right-to-left block with a small caption above a large value; the tooltip describes where
    /// the value came from.
    /// </summary>
    private StackPanel Kpi(string caption, string value, DataOrigin provenance) => new() { FlowDirection = FlowDirection.RightToLeft, ToolTip = OriginTooltip(provenance), Children = { Text(caption, 10, false, true), Value(value, 23) } };
    /// <summary>
    /// An observation belongs to a series only when its account key, limit id and window kind all
    /// match.
    /// </summary>
    private bool AcceptsHistorySeries(WindowObservation h, AccountSnapshot snapshot, RateBucket bucket, string kind) => h.AccountKey == snapshot.Account.AccountKey && h.LimitId == bucket.LimitId && h.WindowKind == kind;

    void RenderChatsBase()
    {
        // When ids are duplicated, the first thread wins, so each parent lookup finds exactly one
        // entry.
        var dictionary = _service.State.Threads.GroupBy(t => t.Id).ToDictionary(x => x.Key, x => x.First());
        var included = new HashSet<string>(StringComparer.Ordinal);
        foreach (var thread in _service.State.Threads)
        {
            // Human labels are deliberately excluded: model names and percentages are derived at render
            // time, so "gpt 55" or "۶۶٪" must not turn every row into a coincidental substring match.
            bool text = string.IsNullOrWhiteSpace(_chatSearch) || new[] { thread.Title, thread.Id, thread.Project, thread.Model }.Any(x => x?.Contains(_chatSearch, StringComparison.OrdinalIgnoreCase) == true);
            // Date bounds compare local calendar dates. A thread with no UpdatedAt fails any
            // active bound, because a lifted comparison with null yields false.
            bool filters = text && (_projectFilter is null || thread.Project == _projectFilter) && (_modelFilter is null || thread.Model == _modelFilter) && (_sourceFilter is null || thread.Source == _sourceFilter) && (_originFilter is null || CurrentOrigin(thread.Origin).Kind == _originFilter) && (_fromDate is null || thread.UpdatedAt?.LocalDateTime.Date >= _fromDate.Value.Date) && (_toDate is null || thread.UpdatedAt?.LocalDateTime.Date <= _toDate.Value.Date);
            if (!filters) continue;
            var current = thread;
            // Adds the thread and then its ancestors. The loop stops at an unknown parent or at an
            // id already added, which also ends a loop in the parent links.
            while (current is not null && included.Add(current.Id))
                current = current.ParentId is not null && dictionary.TryGetValue(current.ParentId, out var parent) ? parent : null;
        }
        // Children are grouped only under a parent that exists; a thread pointing at an unknown
        // parent is treated as a root below.
        var childGroups = dictionary.Values.Where(t => t.ParentId is not null && dictionary.ContainsKey(t.ParentId)).GroupBy(t => t.ParentId!, StringComparer.Ordinal).ToDictionary(x => x.Key, x => x.ToArray(), StringComparer.Ordinal);
        // The "tokens72" sort puts threads with a cached 72-hour value first and then orders them
        // by that value. An unknown sort key falls back to newest update first.
        IEnumerable<ThreadInfo> Sort(IEnumerable<ThreadInfo> values) => _chatSort switch { "tokens" => values.OrderByDescending(t => t.Tokens?.Total), "tokens72" => values.OrderByDescending(t => _service.State.ConversationTokens72Hours.ContainsKey(t.Id)).ThenByDescending(t => _service.State.ConversationTokens72Hours.GetValueOrDefault(t.Id)), "title" => values.OrderBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase), "created" => values.OrderByDescending(t => t.CreatedAt), _ => values.OrderByDescending(t => t.UpdatedAt) };
        var added = new HashSet<string>(StringComparer.Ordinal);
        List<ChatRow> rows = [];
        // Ancestors kept only for context are not in this set, so their rows are flagged through
        // the !matches.Contains argument.
        var matches = new HashSet<string>(_service.State.Threads.Where(ThreadMatchesFilter).Select(t => t.Id), StringComparer.Ordinal);
        void Add(ThreadInfo thread, int depth)
        {
            // Skips threads the filter pass dropped and stops any thread from being emitted twice.
            if (!included.Contains(thread.Id) || !added.Add(thread.Id)) return;
            var recommendation = UsageMath.RecommendMinimumModel(thread, _service.State.ModelCatalog);
            var modelId = recommendation.Model;
            var recommendedModelDisplay = modelId is null ? null : _service.State.ModelCatalog.FirstOrDefault(model => string.Equals(model.Id, modelId, StringComparison.OrdinalIgnoreCase))?.DisplayName;
            // Indent depth is capped at 12.
            rows.Add(new ChatRow(thread, recommendation, recommendedModelDisplay, Math.Min(depth, 12), !matches.Contains(thread.Id), _modelApplyRunning, CurrentOrigin(thread.Origin)) { Tokens72Value = _service.State.ConversationTokens72Hours.TryGetValue(thread.Id, out var cached) ? cached : null });
            // Each child is emitted right after its parent, sorted by the same key as the roots.
            if (childGroups.TryGetValue(thread.Id, out var children)) foreach (var child in Sort(children)) Add(child, depth + 1);
        }
        var roots = dictionary.Values.Where(t => t.ParentId is null || !dictionary.ContainsKey(t.ParentId));
        foreach (var root in Sort(roots)) Add(root, 0);
        // Included threads the root walk never reached, such as ones in a parent loop, are added
        // at depth zero, newest first, with no recommended model name.
        foreach (var orphan in dictionary.Values.Where(t => included.Contains(t.Id) && !added.Contains(t.Id)).OrderByDescending(t => t.UpdatedAt))
            rows.Add(new ChatRow(orphan, UsageMath.RecommendMinimumModel(orphan, _service.State.ModelCatalog), null, 0, !matches.Contains(orphan.Id), _modelApplyRunning, CurrentOrigin(orphan.Origin)) { Tokens72Value = _service.State.ConversationTokens72Hours.TryGetValue(orphan.Id, out var cached) ? cached : null });
        _chatGrid!.ItemsSource = rows;
        // Restores the previous selection after the rows are replaced.
        if (rows.FirstOrDefault(r => r.Thread.Id == _selectedThreadId) is { } selectedRow) { _chatGrid.SelectedItem = selectedRow; _chatGrid.ScrollIntoView(selectedRow); }
    }
    async void RunModelButtonAsync(object sender, RoutedEventArgs args)
    {
        // The thread id travels in the button's Tag; a blank tag or another source is ignored.
        if (args.OriginalSource is not Button button || button.Tag is not string threadId || string.IsNullOrWhiteSpace(threadId)) return;
        args.Handled = true;
        // A reviewable row only re-checks its recommendation; other rows fall through to applying
        // a stored target.
        if (_chatGrid?.ItemsSource is IEnumerable<ChatRow> rows && rows.FirstOrDefault(item => item.ThreadId == threadId) is { CanReview: true })
        {
            // The flag is cleared in finally, and the rows are refreshed on both sides, so new
            // rows carry the running state for the whole check.
            _modelApplyRunning = true; UpdateChatRows();
            try
            {
                // Recommendations are computed against the catalog, so an empty catalog is
                // refreshed first.
                if (_service.State.ModelCatalog.Count == 0) await _service.RefreshAsync(CancellationToken.None);
                await _service.LoadThreadAsync(threadId, CancellationToken.None);
                _operationNotice = "پیشنهاد با فرادادهٔ رسمی دوباره بررسی شد؛ مدل گفت\u200Cوگو تغییر نکرد.";
            }
            catch
            {
                // Any exception ends here with the failure notice instead of escaping this async
                // void handler.
                _operationNotice = "بررسی کامل نشد؛ اتصال را بررسی کنید و دوباره تلاش کنید. مدل فعلی حفظ شد.";
            }
            finally { _modelApplyRunning = false; UpdateChatRows(); UpdateClock(); }
            // Keeps the review path from also applying a target.
            return;
        }
        var target = _chatRecommendationTargets.FirstOrDefault(item => item.ThreadId == threadId);
        // A thread with no stored target does nothing.
        if (target is not null) await ApplyModelRecommendationsAsync([target]);
    }

    /// <summary>
    /// Only the "day" key selects daily grouping; any other key, or no selection, means hourly.
    /// </summary>
    private void HistoryPeriodChanged(ComboBox period) { _dailyHistory = ((Option?)period.SelectedItem)?.Key == "day"; RenderPage(); }
    /// <summary>
    /// With no selection, falls back to the first available bucket, or to null if the list is
    /// empty.
    /// </summary>
    private void HistoryBucketChanged(string? value, string[] available) { _historyBucket = value ?? available.FirstOrDefault(); RenderPage(); }
    /// <summary>
    /// A null account disables account filtering.
    /// </summary>
    private static bool MatchesHistoryAccount(WindowObservation h, string? snapshotAccount) => snapshotAccount is null || h.AccountKey == snapshotAccount;
    private bool MatchesHistoryBucket(WindowObservation h) => h.LimitId == _historyBucket;
    /// <summary>
    /// Only the flag changes here; no rerender follows.
    /// </summary>
    private void ExpandHistoryChartClick(object sender, RoutedEventArgs e) => _historyChartExpanded = true;
    private void CollapseHistoryChartClick(object sender, RoutedEventArgs e) => _historyChartExpanded = false;
    /// <summary>
    /// The period is local time cut to the day or the hour, so in hourly mode 14:37 groups under
    /// 14:00 of that day. The invariant culture keeps the key format stable.
    /// </summary>
    private (string LimitId, string WindowKind, long? ResetsAt, string Period) HistoryGroupKey(WindowObservation h) =>
        (h.LimitId, h.WindowKind, h.ResetsAt, h.At.ToLocalTime().ToString(_dailyHistory ? "yyyy-MM-dd" : "yyyy-MM-dd HH:00", CultureInfo.InvariantCulture));
    private DailyRow ToDailyRow(DailyTokenBucket d, DataOrigin activityOrigin) => new(d, CurrentOrigin(activityOrigin));

    private Task ExportJsonButtonAsync(object sender, RoutedEventArgs e) => ExportAsync("json");
    private Task ExportCsvButtonAsync(object sender, RoutedEventArgs e) => ExportAsync("csv");
    private Task DeleteHistoryButtonAsync(object sender, RoutedEventArgs e) => ConfirmDeleteHistoryAsync();

    /// <summary>
    /// Every kind of settings edit just marks the draft dirty.
    /// </summary>
    private void SettingsTextChanged(object sender, TextChangedEventArgs e) => _settingsDirty = true;
    private void SettingsSelectionChanged(object sender, SelectionChangedEventArgs e) => _settingsDirty = true;
    private void SettingsChecked(object sender, RoutedEventArgs e) => _settingsDirty = true;
    private void SettingsUnchecked(object sender, RoutedEventArgs e) => _settingsDirty = true;

    /// <summary>
    /// Clears the dirty flag and rebuilds the page from the service's current settings.
    /// </summary>
    void CancelSettingsChanges() { _settingsDirty = false; _settingsDraft = _service.Settings; RenderPage(); }
}
