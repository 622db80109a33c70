/*
 * Builds the chat grid as a filtered tree of the visible threads, runs the bulk apply of model
 * recommendations, and loads one thread's details. UpdateChatRows produces the rows and the
 * `_chatRecommendationTargets` list. ConfirmBulkModelApplyAsync turns that list into requests,
 * asks for confirmation and passes them to ApplyModelRecommendationsAsync. That method rechecks
 * each request against the current list, calls the service under the cancellation source held in
 * `_modelApply`, drops cached details for the touched threads, refreshes and reports.
 * SelectThreadAsync reads details under `_threadRead` into `_threadDetails` and `_loadedThreads`,
 * which the apply path clears for affected threads. `_modelApplyRunning` blocks a second
 * concurrent apply, and `_closed` stops UI work after the window has closed.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Normetix.AiUsage.Core;
using Normetix.AiUsage.Infrastructure;
using SystemColors = System.Windows.SystemColors;
using SystemFonts = System.Windows.SystemFonts;
using DataGrid = System.Windows.Controls.DataGrid;
using MessageBox = System.Windows.MessageBox;
using MessageBoxOptions = System.Windows.MessageBoxOptions;

namespace Normetix.AiUsage.App;

public sealed partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Rebuilds the grid rows and the apply targets from the current threads and filter. It is
    /// called again after loads and applies, so its output always reflects `_modelApplyRunning` and
    /// the cached 72-hour totals.
    /// </summary>
    private void UpdateChatRows()
    {
        // Without the grid there is nowhere to show rows, so no targets are recomputed either.
        if (_chatGrid is null) return;
        var visibleThreads = CurrentThreads();
        var byIdForRows = visibleThreads.ToDictionary(t => t.Id, StringComparer.Ordinal);
        // `matches` holds only filter hits, while `included` also gains their ancestors. Rows
        // whose id is not in `matches` are marked as context rows.
        var matches = visibleThreads.Where(ThreadMatchesFilter).Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        var included = new HashSet<string>(matches, StringComparer.Ordinal);
        foreach (var id in matches)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var current = byIdForRows[id];
            // Walks up the parent chain and adds every visible ancestor. For example, if C's
            // parent is B and B's parent is A, a match on C alone includes A and B. The `seen` set
            // ends the loop if parent links form a cycle, and a parent missing from the visible
            // set ends the walk.
            while (current.ParentId is { } parent
                   && byIdForRows.TryGetValue(parent, out var parentThread)
                   && seen.Add(parent))
            {
                included.Add(parent);
                current = parentThread;
            }
        }
        var rows = new List<ChatRow>();
        var added = new HashSet<string>(StringComparer.Ordinal);
        // Children of included threads grouped by parent id, so Add can recurse from any row
        // straight to its children.
        var childGroups = visibleThreads
            .Where(t => included.Contains(t.Id) && t.ParentId is not null)
            .GroupBy(t => t.ParentId!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
        // Depth-first insert of a thread followed by its sorted children. `added` stops a thread
        // reached twice, including through a cycle, from producing a second row. Depth is capped
        // at 12 so deep chains do not indent without bound.
        void Add(ThreadInfo thread, int depth)
        {
            if (!added.Add(thread.Id)) return;
            var recommendation = UsageMath.RecommendMinimumModel(thread, _service.State.ModelCatalog);
            var modelId = recommendation.Model;
            // The display name is looked up case-insensitively in the catalog; it stays null when
            // there is no recommended model or the catalog lacks it.
            var recommendedModelDisplay = modelId is null ? null : _service.State.ModelCatalog.FirstOrDefault(model => string.Equals(model.Id, modelId, StringComparison.OrdinalIgnoreCase))?.DisplayName;
            rows.Add(new ChatRow(thread, recommendation, recommendedModelDisplay, Math.Min(depth, 12), !matches.Contains(thread.Id), _modelApplyRunning, CurrentOrigin(thread.Origin)) { Tokens72Value = Tokens72Of(thread) });
            if (childGroups.TryGetValue(thread.Id, out var children))
            {
                foreach (var child in OrderForDisplay(children))
                    Add(child, depth + 1);
            }
        }

        // Orders siblings and roots by the selected sort key, and any unknown key falls back to
        // most recently updated first.
        IEnumerable<ThreadInfo> OrderForDisplay(IEnumerable<ThreadInfo> threads)
        {
            if (_chatSort == "tokens72")
            {
                // Exact-primary sort: rows without a typed closed 72 value are placed
                // below ranked values rather than being implicitly compared as a
                // numeric sentinel or inferred from an incomplete tree.
                return threads
                    .OrderByDescending(t => Tokens72Of(t).HasValue)
                    .ThenByDescending(t => Tokens72Of(t));
            }
            return _chatSort switch
            {
                "tokens" => threads.OrderByDescending(t => t.Tokens?.Total),
                "title" => threads.OrderBy(t => t.Title, StringComparer.CurrentCultureIgnoreCase),
                "created" => threads.OrderByDescending(t => t.CreatedAt),
                _ => threads.OrderByDescending(t => t.UpdatedAt)
            };
        }

        // Reads the cached 72-hour token total for a thread, giving null when the cache has no
        // entry rather than zero.
        long? Tokens72Of(ThreadInfo thread)
            => _service.State.ConversationTokens72Hours.TryGetValue(thread.Id, out var cached) ? cached : null;

        // Roots are included threads with no parent or whose parent is not visible. An orphaned
        // child therefore starts its own tree at depth 0.
        foreach (var root in OrderForDisplay(visibleThreads.Where(t => included.Contains(t.Id)
                                                                       && (t.ParentId is null || !byIdForRows.ContainsKey(t.ParentId)))))
        {
            Add(root, 0);
        }

        // Catches included threads never reached from a root, such as two threads that name each
        // other as parent. Each of these is added at depth 0.
        foreach (var remaining in OrderForDisplay(visibleThreads.Where(t => included.Contains(t.Id) && !added.Contains(t.Id))))
        {
            Add(remaining, 0);
        }

        // For the 72-hour sort, the whole flat list is re-sorted after the tree is built. Children
        // are then ordered by value rather than kept under their parents, and the stable sort
        // preserves tree order only among equal values.
        if (_chatSort == "tokens72")
            rows = rows.OrderByDescending(row => row.Tokens72Value.HasValue).ThenByDescending(row => row.Tokens72Value).ToList();
        _chatGrid.ItemsSource = rows;
        // Only applicable rows become targets, with one request per thread id. The confirmation
        // and apply paths read this array.
        _chatRecommendationTargets = rows
            .Where(row => row.CanApply)
            .Select(row => new ModelApplyRequest { ThreadId = row.ThreadId, ExpectedModel = row.Recommendation.Model!, ExpectedReasoningEffort = row.Recommendation.ReasoningEffort! })
            .GroupBy(request => request.ThreadId, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
        if (_bulkRecommendationButton is not null)
        {
            _bulkRecommendationButton.Content = F(_modelApplyRunning ? "توقف اعمال" : "اعمال همه");
            // The button stays enabled while an apply runs so it can act as the stop control.
            // Otherwise it is enabled only when there is something to apply.
            _bulkRecommendationButton.IsEnabled = _modelApplyRunning || _chatRecommendationTargets.Count > 0;
            AutomationProperties.SetName(_bulkRecommendationButton,
                F(_modelApplyRunning
                    ? "توقف امن اعمال پیشنهادهای باقی‌مانده"
                    : $"اعمال همهٔ پیشنهادهای قابل‌اعتمادِ مطابق فیلتر؛ تعداد {_chatRecommendationTargets.Count:N0}"));
            _bulkRecommendationButton.ToolTip = F(_modelApplyRunning
                ? "توقف پس از آزادسازی امن گفت‌وگوی در حال بررسی؛ تغییرهای تأییدشدهٔ قبلی باقی می‌مانند."
                : _chatRecommendationTargets.Count > 0
                    ? $"اعمال برای {_chatRecommendationTargets.Count:N0} گفت‌وگوی مطابق فیلتر؛ ریشه‌های زمینه و پیشنهادهای ناموجود کنار گذاشته می‌شوند."
                    : "پیشنهاد قابل‌اعتمادی برای اعمال در فهرست مطابق فیلتر وجود ندارد.");
        }
        if (_chatCount is not null)
            _chatCount.Text = F($"رکوردهای مطابق فیلتر: {matches.Count:N0}؛ سطرهای نمایشی همراه ریشه‌ها: {rows.Count:N0}؛ کل رکوردهای یکتا در پوشش: {visibleThreads.Count:N0}");
        // Restores the selection; it becomes null when the selected thread is no longer among the
        // rows.
        if (_selectedThreadId is not null)
            _chatGrid.SelectedItem = rows.FirstOrDefault(row => string.Equals(row.ThreadId, _selectedThreadId, StringComparison.Ordinal));
    }

    /// <summary>
    /// An async void event handler, so any exception escaping ConfirmBulkModelApplyAsync would
    /// surface on the dispatcher.
    /// </summary>
    private async void ChatRecommendationButtonClicked(object? sender, RoutedEventArgs args)
    {
        await ConfirmBulkModelApplyAsync();
    }

    private async Task ConfirmBulkModelApplyAsync()
    {
        // A click during a running apply only requests cancellation. The apply path's catch and
        // finally blocks then refresh and reset the state.
        if (_modelApplyRunning)
        {
            _modelApply?.Cancel();
            _operationNotice = "درخواست توقف اعمال پیشنهادها ارسال شد؛ آزادسازی امن گفت‌وگوی جاری در حال انجام است.";
            UpdateClock();
            return;
        }

        // Deduplicates by thread id again, taking the first request for each id, before the count
        // is shown to the user.
        var requests = _chatRecommendationTargets
            .GroupBy(request => request.ThreadId, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
        if (requests.Length == 0)
        {
            ShowMessage("پیشنهاد قابل‌اعتمادی برای اعمال در گفت‌وگوهای مطابق فیلتر وجود ندارد.",
                "موردی برای اعمال نیست", MessageBoxImage.Information);
            return;
        }

        // The dialog defaults to No and uses right-aligned RTL layout; anything other than Yes
        // abandons the apply.
        var ok = MessageBox.Show(this,
            F($"آیا پیشنهاد مدل برای {requests.Length:N0} گفت‌وگوی مطابق فیلتر اعمال شود؟")
            + "\n\n"
            + F("این تغییر فقط مدل و سطح پردازش نوبت‌های بعدی را تنظیم می‌کند. هیچ نوبتی اجرا نمی‌شود و خود این عملیات هیچ توکنی مصرف نمی‌کند. ریشه‌های زمینه، پیشنهادهای ناموجود و تنظیم‌های از قبل اعمال‌شده کنار گذاشته می‌شوند."),
            F("تأیید اعمال همهٔ پیشنهادهای مدل"), MessageBoxButton.YesNo,
            MessageBoxImage.Question, MessageBoxResult.No, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
        if (ok == MessageBoxResult.Yes)
            await ApplyModelRecommendationsAsync(requests);
    }

    /// <summary>
    /// Runs one bulk apply: it rechecks the requests, marks the apply as running, calls the
    /// service, then refreshes and verifies the readback.
    /// </summary>
    private async Task ApplyModelRecommendationsAsync(IReadOnlyCollection<ModelApplyRequest> requested)
    {
        if (_modelApplyRunning || requested.Count == 0)
            return;

        // ToDictionary would throw on a repeated thread id. UpdateChatRows already groups targets
        // by id, so each id appears once here.
        var eligible = _chatRecommendationTargets.ToDictionary(request =>
            request.ThreadId, StringComparer.Ordinal);
        // Keeps only requests whose model and reasoning effort still match the current target for
        // the thread. A recommendation that changed since confirmation is dropped rather than
        // applied.
        var targets = requested
            .Where(request => eligible.TryGetValue(request.ThreadId, out var current)
                && string.Equals(current.ExpectedModel, request.ExpectedModel, StringComparison.OrdinalIgnoreCase)
                && string.Equals(current.ExpectedReasoningEffort, request.ExpectedReasoningEffort, StringComparison.OrdinalIgnoreCase))
            .GroupBy(request => request.ThreadId, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
        if (targets.Length == 0)
        {
            ShowMessage("این پیشنهاد دیگر قابل اعمال نیست. فهرست را تازه‌سازی و وضعیت پیشنهاد را دوباره بررسی کنید.",
                "پیشنهاد تغییر کرده است", MessageBoxImage.Warning);
            return;
        }

        // The flag is set before UpdateChatRows so the button redraws as a stop control. Any
        // previous source is cancelled and disposed before the new one is stored.
        _modelApplyRunning = true;
        _modelApply?.Cancel();
        _modelApply?.Dispose();
        var cancellation = new CancellationTokenSource();
        _modelApply = cancellation;
        UpdateChatRows();
        _operationNotice = $"در حال اعمال امن پیشنهاد برای {targets.Length:N0} گفت‌وگو؛ امکان توقف از دکمهٔ بالای ستون وجود دارد.";
        UpdateClock();
        try
        {
            var result = await _service.ApplyModelRecommendationsAsync(targets, cancellation.Token);
            // Cached details for the touched threads are dropped before the refresh, so stale
            // model values are not shown afterwards.
            InvalidateAppliedThreadCache(targets);
            var refreshFailed = false;
            // The time is taken before the refresh, so the readback check only accepts records
            // collected by this refresh.
            var refreshStartedAt = DateTimeOffset.UtcNow;
            try
            {
                await _service.RefreshAsync(cancellation.Token);
                // A refresh that completes but leaves any target without fresh exact data still
                // counts as failed.
                refreshFailed = !HasFreshThreadModelReadback(targets, refreshStartedAt);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                refreshFailed = true;
            }
            catch
            {
                refreshFailed = true;
            }
            _operationNotice = result.AppliedCount > 0
                ? $"مدل پیشنهادی برای {result.AppliedCount:N0} گفت‌وگو اعمال شد؛ این تنظیم برای نوبت‌های بعدی است."
                : "هیچ تنظیم مدل جدیدی اعمال نشد؛ جزئیات نتیجه نمایش داده شد.";
            if (refreshFailed)
            {
                _operationNotice += " بازخوانی نهایی کامل نشد؛ وضعیت را تازه‌سازی کنید.";
            }
            ShowModelApplyResult(result);
        }
        catch (OperationCanceledException) when (!_closed)
        {
            InvalidateAppliedThreadCache(targets);
            var refreshFailed = false;
            var refreshStartedAt = DateTimeOffset.UtcNow;
            // The apply token is already cancelled, so the final refresh gets its own 30-second
            // limit.
            using var refreshCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            try
            {
                await _service.RefreshAsync(refreshCancellation.Token);
                refreshFailed = !HasFreshThreadModelReadback(targets, refreshStartedAt);
            }
            catch
            {
                refreshFailed = true;
            }
            _operationNotice = refreshFailed
                ? "اعمال پیشنهادهای مدل متوقف شد؛ بازخوانی نهایی کامل نشد و وضعیت ردیف‌های درگیر نامطمئن است."
                : "اعمال پیشنهادهای مدل متوقف شد؛ وضعیت ردیف‌های درگیر دوباره از منبع خوانده شد.";
            var refreshNotice = refreshFailed
                ? " بازخوانی نهایی کامل نشد؛ پیش از اعمال دوباره، فهرست را تازه‌سازی کنید."
                : " وضعیت ردیف‌های درگیر دوباره از منبع خوانده شد.";
            ShowMessage("عملیات متوقف شد. تغییرهایی که پیش از توقف با پاسخ منبع تأیید شده‌اند باقی می‌مانند؛ هیچ نوبتی اجرا نشده است." + refreshNotice,
                "اعمال پیشنهادها متوقف شد", MessageBoxImage.Warning);
        }
        catch
        {
            if (!_closed)
            {
                _operationNotice = "اعمال پیشنهاد مدل کامل نشد؛ تنظیم‌های تأییدنشده تغییرکرده فرض نمی‌شوند.";
                InvalidateAppliedThreadCache(targets);
                // This refresh has no token or time limit, and its failure is ignored.
                try { await _service.RefreshAsync(); }
                catch { /* Keep bounded offline state */ }
                ShowMessage(
                    "اعمال پیشنهاد مدل کامل نشد. تغییرهای تأییدشدهٔ ردیف‌های پیشین ممکن است باقی مانده باشند؛ وضعیت به‌صورت خواندنی بازبینی شد. هیچ خطای خام یا شناسه‌ای نمایش داده نمی‌شود.",
                    "اعمال مدل انجام نشد", MessageBoxImage.Warning);
            }
        }
        finally
        {
            _modelApplyRunning = false;
            // The field is cleared only if it still holds this run's source, so a newer source
            // stored there is not lost.
            if (ReferenceEquals(_modelApply, cancellation)) _modelApply = null;
            cancellation.Dispose();
            if (!_closed) RenderState();
        }
    }

    /// <summary>
    /// Removes cached loads for the given threads and clears the open details panel if it shows one
    /// of them. The next selection then reads the thread fresh.
    /// </summary>
    private void InvalidateAppliedThreadCache(IEnumerable<ModelApplyRequest> requests)
    {
        var ids = requests.Select(request => request.ThreadId).ToHashSet(StringComparer.Ordinal);
        foreach (var id in ids)
            _loadedThreads.Remove(id);
        if (_threadDetails is not null && ids.Contains(_threadDetails.Thread.Id))
            _threadDetails = null;
    }

    /// <summary>
    /// Succeeds only when coverage is complete and every target present in state is an exact local
    /// record collected at or after the refresh start. Targets absent from `state.Threads` do not
    /// cause a failure.
    /// </summary>
    private bool HasFreshThreadModelReadback(
        IEnumerable<ModelApplyRequest> requests,
        DateTimeOffset refreshStartedAt)
    {
        var state = _service.State;
        if (!state.ThreadCoverageComplete)
            return false;
        var ids = requests.Select(request => request.ThreadId).ToHashSet(StringComparer.Ordinal);
        return state.Threads
            .Where(thread => ids.Contains(thread.Id))
            .All(thread => thread.Origin.Kind == "Exact local record"
                           && thread.Origin.CollectedAt is { } collectedAt
                           && collectedAt >= refreshStartedAt);
    }

    private void ShowModelApplyResult(ModelApplyBatchResult result)
    {
        var writerNotice = result.ActiveWriterCount == 0
            ? "هیچ گفت‌وگویی به‌دلیل بازبودن در کدکس کنار گذاشته نشد."
            : $"تعداد {result.ActiveWriterCount:N0} گفت‌وگوی باز در کدکس بدون تغییر کنار گذاشته شد.";
        var identityNotice = result.IdentityChanged
            ? "هویت حساب هنگام عملیات تغییر کرد؛ ادامهٔ اعمال فوراً متوقف شد."
            : "هویت حساب پیش و پس از عملیات کنترل شد.";
        var recommendationState = ModelRecommendationDriftState(result.RecommendationChangedCount);
        var message =
            F($"درخواست‌شده: {result.RequestedCount:N0}") + "\n" +
            F($"اعمال‌شده: {result.AppliedCount:N0}") + "\n" +
            F($"کنارگذاشته‌شده یا بدون تغییر: {result.SkippedCount:N0}") + "\n" +
            F($"ناموفق: {result.FailedCount:N0}") + "\n\n" +
            F(writerNotice) + "\n" +
            F(recommendationState) + "\n" +
            F(identityNotice) + "\n" +
            F("این نتیجه شامل شناسهٔ گفت‌وگو یا متن خطای خام نیست. هیچ نوبتی اجرا و هیچ توکنی مصرف نشده است.");
        // A failed item or an identity change turns the dialog into a warning; skipped items alone
        // do not.
        var problem = result.FailedCount > 0 || result.IdentityChanged;
        ShowMessage(message, problem ? "اعمال مدل با نتیجهٔ ناقص" : "نتیجهٔ اعمال مدل پیشنهادی",
            problem ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    private static string ModelRecommendationDriftState(int recommendationChangedCount)
    {
        return recommendationChangedCount == 0
            ? "همهٔ پیشنهادهای بررسی‌شده با همان مدل، سطح و شرایط احرازی که تأیید کرده بودید تطبیق داشتند."
            : $"تعداد {recommendationChangedCount:N0} پیشنهاد به‌دلیل تغییر مدل، سطح یا شرایط احراز پس از تأیید، بدون اعمال کنار گذاشته شد.";
    }

    /// <summary>
    /// Loads details for a selected thread, ignoring reselection and duplicate in-flight loads, and
    /// discarding results that a later selection has superseded.
    /// </summary>
    private async Task SelectThreadAsync(string id)
    {
        // Reselecting a thread whose details are already loaded only rebuilds the panel, without
        // any read.
        if (_selectedThreadId == id)
        {
            if (_threadDetails?.Thread.Id == id)
            {
                if (_threadDetailsHost is not null) _threadDetailsHost.Content = BuildThreadDetails(_threadDetails);
                return;
            }
        }

        // A load already running for this id is left to finish rather than restarted.
        if (_loadingThreadId == id && _threadRead?.IsCancellationRequested == false)
            return;

        _selectedThreadId = id;
        _loadingThreadId = id;
        // Cancels the previous read so its result cannot overwrite this selection.
        _threadRead?.Cancel();
        _threadRead?.Dispose();
        _threadRead = new CancellationTokenSource();
        var token = _threadRead.Token;
        if (_threadDetailsHost is not null) _threadDetailsHost.Content = Notice("در حال خواندن فرادادهٔ گفت‌وگو؛ محتوای پیام‌ها نگهداری نمی‌شود.");
        try
        {
            var details = await _service.LoadThreadAsync(id, token);
            // The result is dropped if it was cancelled, the window closed, or the user moved to
            // another thread meanwhile.
            if (token.IsCancellationRequested || _closed || _selectedThreadId != id) return;
            _threadDetails = details;
            _loadedThreads[id] = details.Thread;
            if (_threadDetailsHost is not null) _threadDetailsHost.Content = BuildThreadDetails(details);
            UpdateChatRows();
        }
        catch (OperationCanceledException)
        {
            // A newer intentional selection supersedes this bounded metadata read.
        }
        catch
        {
            // A failure caused by cancellation leaves the panel to the newer selection.
            if (token.IsCancellationRequested) return;
            if (_threadDetailsHost is not null)
            {
                var error = new StackPanel();
                error.Children.Add(Text("جزئیات گفت‌وگو دریافت نشد. اتصال و دسترسی به رکورد را بررسی کنید؛ خطا به معنی مصرف صفر نیست.", 13));
                error.Children.Add(Button("تلاش دوباره برای جزئیات", async () =>
                {
                    // Clearing the details keeps the reselection shortcut above from returning
                    // before a fresh read is made.
                    _threadDetails = null;
                    await SelectThreadAsync(id);
                }));
                error.Children.Add(Button("کپی گزارش عیب‌یابی", CopyDiagnostics));
                _threadDetailsHost.Content = Surface(error, 18);
            }
        }
        finally
        {
            // Clears the loading marker only if it still names this id, since a newer selection
            // may have replaced it.
            if (_loadingThreadId == id)
                _loadingThreadId = null;
        }
    }
}
