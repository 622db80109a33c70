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
    private void UpdateChatRows()
    {
        if (_chatGrid is null) return;
        var visibleThreads = CurrentThreads();
        var byIdForRows = visibleThreads.ToDictionary(t => t.Id, StringComparer.Ordinal);
        var matches = visibleThreads.Where(ThreadMatchesFilter).Select(t => t.Id).ToHashSet(StringComparer.Ordinal);
        var included = new HashSet<string>(matches, StringComparer.Ordinal);
        foreach (var id in matches)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var current = byIdForRows[id];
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
        var childGroups = visibleThreads
            .Where(t => included.Contains(t.Id) && t.ParentId is not null)
            .GroupBy(t => t.ParentId!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
        void Add(ThreadInfo thread, int depth)
        {
            if (!added.Add(thread.Id)) return;
            var relationType = byIdForRows.TryGetValue(thread.ParentId ?? "", out var p) && p.ChatCategory == chat_category.account_title_generation
                ? "account_title_generation"
                : "context_root";
            var generatedRole = thread.Origin.ReadbackTurnNumber;
            if (thread.ParentId is null && relationType == "context_root") generatedRole = 0;
            else if (thread.ParentId is { } rootId && relationType == "account_title_generation" && byIdForRows.TryGetValue(rootId, out var rootParent) && rootParent.Origin.ReadbackTurnNumber is { } rootRole) generatedRole = rootRole + 1;
            else if (thread.ParentId is { } parentId && byIdForRows.TryGetValue(parentId, out var parent) && parent.Origin.ReadbackTurnNumber is { } parentRole) generatedRole = parentRole + 1;
            var role = generatedRole;
            string directRole;
            if (thread.ParentId is null && relationType == "context_root")
            {
                directRole = "context_root";
            }
            else if (thread.ParentId is { } directParentId
                     && byIdForRows.TryGetValue(directParentId, out var directParent)
                     && directParent.Origin.ReadbackTurnNumber is 0)
            {
                directRole = "first_user_turn";
            }
            else if (thread.Origin.ReadbackTurnNumber is { } exactTurn)
            {
                directRole = exactTurn == 0 ? "context_root" : exactTurn == 1 ? "first_user_turn" : $"user_turn_{exactTurn}";
            }
            else
            {
                directRole = "unavailable";
            }
            var typedRole = new TypedValue(directRole, StatusKind.Neutral);
            var kind = thread.ChordKey switch
            {
                { Length: > 0 } chordKey when childGroups.TryGetValue(thread.ParentId ?? "", out var chordSiblings)
                                              && chordSiblings.Where(t => t.ChordKey == chordKey).Take(2).Count() > 1 => ChatTreeKind.Chord,
                _ when thread.ParentId is not null && byIdForRows.ContainsKey(thread.ParentId) => ChatTreeKind.Child,
                _ => ChatTreeKind.Root
            };
            rows.Add(new ChatRow
            {
                ApplyRequest = new ModelApplyRequest(
                    thread.Id,
                    thread.Model ?? "",
                    thread.Model is null || thread.Model.Equals("unknown", StringComparison.OrdinalIgnoreCase)
                        ? null
                        : thread.Model,
                    string.IsNullOrWhiteSpace(thread.ReasoningEffort)
                        ? null
                        : thread.ReasoningEffort,
                    thread.ProposedModel ?? "",
                    thread.RecommendedIntelligenceTier ?? "",
                    MapTier(thread.RecommendedCostTier),
                    thread.RecommendedReasoningEffort ?? "high"),
                LoadThreadDetailsCommand = new AppCommand(() => SelectThreadAsync(thread.Id))
                {
                    CanExecute = !_modelApplyRunning
                },
                ApplyModelRecommendationCommand = new AppCommand(ApplyModelRecommendationAsync)
                {
                    CanExecute = !_modelApplyRunning
                        && thread.ReadbackClosed == true
                        && thread.ActiveBusinessState == "false"
                        && !string.IsNullOrWhiteSpace(thread.Origin.RecordId)
                        && thread.DateBasis == "local_persisted_rollout_receipt"
                        && thread.Origin.Kind == "Exact local record"
                        && thread.Origin.CollectedAt.HasValue
                        && thread.Origin.Confidence == "exact"
                        && thread.ContextStateAuthentic == "true",
                    LoadingText = null
                },
                ThreadId = thread.Id,
                TreeKind = kind,
                TreeBranchGeometry = kind is ChatTreeKind.Child or ChatTreeKind.Chord
                    ? thread.DirectUserTurns is > 0
                        ? $"نوبت {thread.DirectUserTurns:N0}"
                        : thread.TreeSequence.HasValue ? $"توالی {thread.TreeSequence:N0}" : "ترتیب ناموجود"
                    : "",
                BranchDepth = depth,
                ChatCategory = ChatCaption(thread.ChatCategory),
                GeneratedChatRole = new TypedValue(
                    thread.ChatCategory == chat_category.context_root ? 0.ToString("N0", CultureInfo.InvariantCulture)
                    : role.HasValue ? role.Value.ToString("N0", CultureInfo.InvariantCulture) : "unknown",
                    role.HasValue || thread.ChatCategory == chat_category.context_root ? StatusKind.Neutral : StatusKind.Info),
                DirectChatRole = typedRole,
                RelationType = relationType,
                ActiveWriterAt = thread.LastContextAt ?? thread.UpdatedAt,
                Title = SingleLinePreview(thread.Title),
                Subagent = new TypedValue(thread.Subagent.Kind switch
                    {
                        SubagentKind.Subagent when string.IsNullOrWhiteSpace(thread.Subagent.AgentName) => SubagentBadge,
                        SubagentKind.Subagent => thread.Subagent.AgentName,
                        SubagentKind.Related => "Related",
                        _ => "—"
                    }, thread.Subagent.Kind == SubagentKind.Subagent ? StatusKind.Warning : StatusKind.Neutral),
                CreatedAt = FormatLocal(thread.Origin.KnownCreatedAt ?? thread.CreatedAt),
                UpdatedAt = FormatLocal(thread.UpdatedAt),
                Tokens = TypedNumber(thread.TokensUsed),
                Tokens72 = ClosedRootHandoff72Label(thread),
                Tokens72Value = ClosedRootHandoff72Value(thread),
                TokensCumulative = TypedNumber(thread.CumulativeTokens),
                Model = new TypedValue(thread.Model is null ? "unknown" : ModelApplication.IntelligenceName(thread.Model), thread.Model is null ? StatusKind.Unknown : StatusKind.Neutral),
                ModelEvidence = thread.Model is null ? "" : ModelApplication.IntelligenceEvidenceLabel(ModelApplication.IntelligenceEvidence(thread.Model, thread.Origin.Kind)),
                ModelSource = $"{thread.Origin.Kind}؛ اعتماد: {ModelConfidenceLabel(thread.Origin.Confidence)}",
                ModelApplyText = thread.ModelApplyText,
                ModelApplyBrush = new ColorBrush(thread.ModelApplyKind),
                Effort = new TypedValue(EffortLabel(thread.ReasoningEffort), thread.ReasoningEffort is null ? StatusKind.Unknown : StatusKind.Neutral),
                Coverage = new TypedValue(CoverageLabel(thread.Coverage), thread.Coverage == "Complete" ? StatusKind.Verified : StatusKind.Warning),
                Freshness = new TypedValue(FreshnessLabel(thread.ActiveContext.State), thread.ActiveContext.State == "fresh" ? StatusKind.Verified : StatusKind.Warning),
                ActiveWriter = new TypedValue(ActiveWriterLabel(thread.ActiveBusinessState), thread.ActiveBusinessState == "true" ? StatusKind.Warning : thread.ActiveBusinessState == "false" && thread.ReadbackClosed == true ? StatusKind.Verified : StatusKind.Unknown)
            });
            if (thread.ParentId is not null && childGroups.TryGetValue(thread.ParentId, out var siblings))
            {
                foreach (var sibling in siblings.Where(t => string.Equals(t.ChordKey, thread.ChordKey, StringComparison.Ordinal))
                                                 .OrderBy(SiblingSequence)
                                                 .Take(20))
                    Add(sibling, depth + 1);
            }
        }

        IEnumerable<ThreadInfo> OrderForDisplay(IEnumerable<ThreadInfo> threads)
        {
            if (_chatSort == "tokens72")
            {
                // Exact-primary sort: rows without a typed closed 72 value are placed
                // below ranked values rather than being implicitly compared as a
                // numeric sentinel or inferred from an incomplete tree.
                return threads
                    .OrderByDescending(t => ClosedRootHandoff72Value(t).HasValue)
                    .ThenByDescending(t => ClosedRootHandoff72Value(t));
            }
            return threads;
        }

        foreach (var root in OrderForDisplay(visibleThreads.Where(t => included.Contains(t.Id)
                                                                       && (t.ParentId is null || !byIdForRows.ContainsKey(t.ParentId)))))
        {
            Add(root, 0);
        }

        foreach (var remaining in OrderForDisplay(visibleThreads.Where(t => included.Contains(t.Id) && !added.Contains(t.Id))))
        {
            Add(remaining, 0);
        }

        if (_chatSort == "tokens72")
            rows = rows.OrderByDescending(row => row.Tokens72Value.HasValue).ThenByDescending(row => row.Tokens72Value).ToList();
        _chatGrid.ItemsSource = rows;
        _chatRecommendationTargets = rows
            .Where(row => row.ApplyRequest.CanApplyRecommendation)
            .Select(row => row.ApplyRequest)
            .GroupBy(request => request.ThreadId, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
        if (_bulkRecommendationButton is not null)
        {
            _bulkRecommendationButton.Content = F(_modelApplyRunning ? "توقف اعمال" : "اعمال همه");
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
        if (_selectedThreadId is not null)
            _chatGrid.SelectedItem = rows.FirstOrDefault(row => string.Equals(row.ThreadId, _selectedThreadId, StringComparison.Ordinal));
    }

    private async void ChatRecommendationButtonClicked(object? sender, RoutedEventArgs args)
    {
        await ConfirmBulkModelApplyAsync();
    }

    private async Task ConfirmBulkModelApplyAsync()
    {
        if (_modelApplyRunning)
        {
            _modelApply?.Cancel();
            _operationNotice = "درخواست توقف اعمال پیشنهادها ارسال شد؛ آزادسازی امن گفت‌وگوی جاری در حال انجام است.";
            UpdateClock();
            return;
        }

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

        var ok = MessageBox.Show(this,
            F($"آیا پیشنهاد مدل برای {requests.Length:N0} گفت‌وگوی مطابق فیلتر اعمال شود؟")
            + "\n\n"
            + F("این تغییر فقط مدل و سطح پردازش نوبت‌های بعدی را تنظیم می‌کند. هیچ نوبتی اجرا نمی‌شود و خود این عملیات هیچ توکنی مصرف نمی‌کند. ریشه‌های زمینه، پیشنهادهای ناموجود و تنظیم‌های از قبل اعمال‌شده کنار گذاشته می‌شوند."),
            F("تأیید اعمال همهٔ پیشنهادهای مدل"), MessageBoxButton.YesNo,
            MessageBoxImage.Question, MessageBoxResult.No, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
        if (ok == MessageBoxResult.Yes)
            await ApplyModelRecommendationsAsync(requests);
    }

    private async Task ApplyModelRecommendationsAsync(IReadOnlyCollection<ModelApplyRequest> requested)
    {
        if (_modelApplyRunning || requested.Count == 0)
            return;

        var eligible = _chatRecommendationTargets.ToDictionary(request =>
            request.ThreadId, StringComparer.Ordinal);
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
            InvalidateAppliedThreadCache(targets);
            var refreshFailed = false;
            var refreshStartedAt = DateTimeOffset.UtcNow;
            try
            {
                await _service.RefreshAsync(cancellation.Token);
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
            if (ReferenceEquals(_modelApply, cancellation)) _modelApply = null;
            cancellation.Dispose();
            if (!_closed) RenderState();
        }
    }

    private void InvalidateAppliedThreadCache(IEnumerable<ModelApplyRequest> requests)
    {
        var ids = requests.Select(request => request.ThreadId).ToHashSet(StringComparer.Ordinal);
        foreach (var id in ids)
            _loadedThreads.Remove(id);
        if (_threadDetails is not null && ids.Contains(_threadDetails.Thread.Id))
            _threadDetails = null;
    }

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

    private async Task SelectThreadAsync(string id)
    {
        if (_selectedThreadId == id)
        {
            if (_threadDetails?.Thread.Id == id)
            {
                if (_threadDetailsHost is not null) _threadDetailsHost.Content = BuildThreadDetails(_threadDetails);
                return;
            }
        }

        if (_loadingThreadId == id && _threadRead?.IsCancellationRequested == false)
            return;

        _selectedThreadId = id;
        _loadingThreadId = id;
        _threadRead?.Cancel();
        _threadRead?.Dispose();
        _threadRead = new CancellationTokenSource();
        var token = _threadRead.Token;
        if (_threadDetailsHost is not null) _threadDetailsHost.Content = Notice("در حال خواندن فرادادهٔ گفت‌وگو؛ محتوای پیام‌ها نگهداری نمی‌شود.");
        try
        {
            var details = await _service.LoadThreadAsync(id, token);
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
            if (token.IsCancellationRequested) return;
            if (_threadDetailsHost is not null)
            {
                var error = new StackPanel();
                error.Children.Add(Text("جزئیات گفت‌وگو دریافت نشد. اتصال و دسترسی به رکورد را بررسی کنید؛ خطا به معنی مصرف صفر نیست.", 13));
                error.Children.Add(Button("تلاش دوباره برای جزئیات", async () =>
                {
                    _threadDetails = null;
                    await SelectThreadAsync(id);
                }));
                error.Children.Add(Button("کپی گزارش عیب‌یابی", CopyDiagnostics));
                _threadDetailsHost.Content = Surface(error, 18);
            }
        }
        finally
        {
            if (_loadingThreadId == id)
                _loadingThreadId = null;
        }
    }
}
