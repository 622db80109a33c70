using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Normetix.AiUsage.Core;
using Normetix.AiUsage.Infrastructure;

namespace Normetix.AiUsage.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Invariant culture, so a dot is always the decimal separator. Negative values are rejected
    /// and zero is accepted.
    /// </summary>
    private static bool TryNonnegativeDecimal(string? text, out decimal value)
        => decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value) && value >= 0;

    /// <summary>
    /// Same parsing as above, but zero is also rejected.
    /// </summary>
    private static bool TryPositiveDecimal(string? text, out decimal value)
        => decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value) && value > 0;

    /// <summary>
    /// Blank text means no value and still succeeds with null. Only non-blank text that fails to
    /// parse or is negative returns false.
    /// </summary>
    private static bool TryOptionalNonnegativeDecimal(string? text, out decimal? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (!TryNonnegativeDecimal(text, out var parsed)) return false;
        value = parsed;
        return true;
    }

    /// <summary>
    /// Parses a comma-separated list of percentages, each above 0 and at most 100. One bad entry
    /// fails the whole list and leaves it empty. Blank input succeeds with no thresholds, and "90,
    /// 50,,90" yields [50, 90].
    /// </summary>
    private static bool TryWarningThresholds(string? text, out IReadOnlyList<decimal> values)
    {
        values = [];
        var parsed = new List<decimal>();
        foreach (var part in (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!decimal.TryParse(part, NumberStyles.Number, CultureInfo.InvariantCulture, out var percent) || percent <= 0 || percent > 100) return false;
            parsed.Add(percent);
        }
        values = parsed.Distinct().Order().ToArray();
        return true;
    }

    private MetricMeasurement MeasurementFor(AccountSnapshot snapshot, LimitRule rule) => _service.MeasureRule(rule, snapshot);

    private UIElement BuildRuleList()
    {
        var stack = new StackPanel();
        stack.Children.Add(Text("محدودیت\u200Cهای ثبت\u200Cشده", 17, true));
        var state = _service.State;
        if (state.LimitRules.Count == 0)
        {
            stack.Children.Add(Text("هنوز محدودیتی ثبت نشده است؛ تا آن زمان فقط پایش انجام می\u200Cشود.", 12, muted: true));
            return Surface(stack, 13);
        }
        var now = DateTimeOffset.UtcNow;
        // Lower priority values are listed first; ties are sorted by name in the current culture.
        foreach (var rule in state.LimitRules.OrderBy(item => item.Priority).ThenBy(item => item.RuleName, StringComparer.CurrentCulture))
        {
            // A latch counts only while it is active and before its release time. A null release
            // time keeps it latched.
            var latched = state.PolicyLatches.Any(latch => latch.RuleId == rule.Id && latch.Active && (latch.ReleaseAtUtc is null || now < latch.ReleaseAtUtc));
            var activeOverride = state.UsageOverrides.FirstOrDefault(item => item.RuleId == rule.Id && item.Active && item.IsActive(now));
            var card = new StackPanel();
            card.Children.Add(Text(string.IsNullOrWhiteSpace(rule.RuleName) ? MetricLabel(rule.Metric) : rule.RuleName, 14, true));
            var fields = new WrapPanel();
            fields.Children.Add(InfoField("معیار", MetricLabel(rule.Metric), 150));
            fields.Children.Add(InfoField("حد", rule.Threshold.ToString("0.##", CultureInfo.InvariantCulture) + " " + MetricUnit(rule.Metric), 150));
            fields.Children.Add(InfoField("مصرف فعلی", RuleCurrentUsageLabel(rule), 210));
            fields.Children.Add(InfoField("بازه", PeriodLabel(rule.Period.Kind), 130));
            fields.Children.Add(InfoField("بعد از رسیدن به حد", ActionLabel(rule.EnforcementAction), 230));
            // Precedence is disabled first, then an active override, then latched.
            fields.Children.Add(InfoField("وضعیت", !rule.Enabled ? "غیرفعال" : activeOverride is not null ? "استثنای موقت فعال" : latched ? "به حد رسیده" : "فعال", 140));
            if (activeOverride is not null)
                fields.Children.Add(InfoField("پایان استثنا", activeOverride.ExpiresAtUtc is { } expires ? DateText(expires) : "پس از یک پردازش مدیریت\u200Cشده", 190));
            card.Children.Add(fields);
            var actions = new WrapPanel();
            actions.Children.Add(Button("ویرایش", () => LoadRuleDraft(rule)));
            // Override buttons appear only for enabled hard-stop rules that have no override in
            // force.
            if (rule.Enabled && rule.IsHardStop && activeOverride is null)
            {
                actions.Children.Add(Button("استثنای 15 دقیقه", () => CreateRuleOverrideAsync(rule, TimeSpan.FromMinutes(15), false, "به مدت 15 دقیقه")));
                actions.Children.Add(Button("استثنای 30 دقیقه", () => CreateRuleOverrideAsync(rule, TimeSpan.FromMinutes(30), false, "به مدت 30 دقیقه")));
                actions.Children.Add(Button("استثنای 60 دقیقه", () => CreateRuleOverrideAsync(rule, TimeSpan.FromMinutes(60), false, "به مدت 60 دقیقه")));
                actions.Children.Add(Button("استثنا برای یک پردازش", () => CreateRuleOverrideAsync(rule, null, true, "فقط برای یک پردازش مدیریت\u200Cشده")));
                // The until-reset override is not offered for the rolling and trailing period
                // kinds listed here.
                if (rule.Period.Kind is not (UsageIntervalKind.CurrentRollingFiveHours or UsageIntervalKind.Last24Hours or UsageIntervalKind.Last7Days or UsageIntervalKind.RollingHours or UsageIntervalKind.RollingDays))
                    actions.Children.Add(Button("استثنا تا بازنشانی", () => CreateRuleOverrideAsync(rule, null, false, "تا بازنشانی بازهٔ این قاعده")));
            }
            card.Children.Add(actions);
            var surface = MutedSurface(card);
            surface.Margin = new Thickness(0, 4, 0, 4);
            stack.Children.Add(surface);
        }
        return Surface(stack, 13);
    }

    /// <summary>
    /// Asks for confirmation first. Only InvalidOperationException is turned into a message; other
    /// exceptions propagate and skip the re-render.
    /// </summary>
    private async Task CreateRuleOverrideAsync(LimitRule rule, TimeSpan? duration, bool oneManagedTask, string scope)
    {
        if (!Confirm($"محافظ «{rule.RuleName}» {scope} نادیده گرفته می\u200Cشود و این استثنا ثبت و ممیزی می\u200Cشود. ادامه می\u200Cدهید؟", "تأیید استثنای موقت")) return;
        try
        {
            var created = await _service.CreateOverrideAsync(rule.Id, duration, oneManagedTask, null, CancellationToken.None);
            ShowMessage(created.ExpiresAtUtc is { } expires ? "استثنای موقت تا " + DateText(expires) + " فعال است." : "استثنای موقت برای یک پردازش مدیریت\u200Cشده فعال است.", "استثنا ثبت شد");
        }
        catch (InvalidOperationException)
        {
            ShowMessage("برای این قاعده اکنون استثنا ممکن نیست؛ زمان بازنشانی معتبر یا دادهٔ زندهٔ حساب در دسترس نیست.", "استثنا ثبت نشد", MessageBoxImage.Warning);
        }
        RenderPage();
    }

    private UIElement BuildManagedRunPanel()
    {
        var stack = new StackPanel();
        stack.Children.Add(Text("یک درخواست کوتاه به\u200Cصورت پردازش مدیریت\u200Cشده اجرا می\u200Cشود تا قواعد پیش از شروع و در طول اجرا ارزیابی شوند؛ این اجرا توکن مصرف می\u200Cکند.", 11, muted: true));
        var models = _service.State.ModelCatalog.Where(item => item.IsVisible).Select(item => new Option(item.Id, item.DisplayName ?? item.Id, true)).ToArray();
        // Keeps the drafted model only while it is still a visible catalog entry. Otherwise it
        // falls back to the first visible entry, or to null when there is none.
        if (_managedModelDraft is null || models.All(item => item.Key != _managedModelDraft)) _managedModelDraft = models.FirstOrDefault()?.Key;
        // Falls back to low, medium and high when the model lists no efforts or is not in the
        // catalog.
        var efforts = _service.State.ModelCatalog.FirstOrDefault(item => item.Id == _managedModelDraft)?.SupportedReasoningEfforts is { Count: > 0 } supported ? supported : ["low", "medium", "high"];
        // Prefers low when it is available; otherwise uses the first supported effort.
        if (_managedEffortDraft is null || !efforts.Contains(_managedEffortDraft)) _managedEffortDraft = efforts.Contains("low") ? "low" : efforts[0];
        var row = new WrapPanel();
        var prompt = new TextBox { Text = _managedPromptDraft ?? "", Width = 420, Height = 70, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FlowDirection = FlowDirection.RightToLeft, IsEnabled = !_managedRunRunning };
        prompt.TextChanged += (_, _) => _managedPromptDraft = prompt.Text;
        row.Children.Add(Field("متن درخواست", prompt));
        var model = OptionsCombo(models, _managedModelDraft ?? "", 220);
        model.IsEnabled = !_managedRunRunning;
        // Re-renders on a model change so the effort list is rebuilt for the new model.
        model.SelectionChanged += (_, _) => { _managedModelDraft = ((Option?)model.SelectedItem)?.Key; RenderPage(); };
        row.Children.Add(Field("مدل", model));
        var effort = OptionsCombo(efforts.Select(item => new Option(item, item, true)), _managedEffortDraft, 140);
        effort.IsEnabled = !_managedRunRunning;
        effort.SelectionChanged += (_, _) => _managedEffortDraft = ((Option?)effort.SelectedItem)?.Key ?? "low";
        row.Children.Add(Field("تلاش استدلال", effort));
        stack.Children.Add(row);
        if (models.Length == 0) stack.Children.Add(Text("فهرست مدل\u200Cها هنوز دریافت نشده است؛ ابتدا تازه\u200Cسازی کنید.", 11, muted: true));
        var actions = new WrapPanel();
        var run = Button(_managedRunRunning ? "در حال اجرا…" : "اجرای مدیریت\u200Cشده", RunManagedJobAsync);
        // Requires that no run is in progress, that at least one model exists and that an
        // activatable managed process is available.
        run.IsEnabled = !_managedRunRunning && models.Length > 0 && _service.HasActivatableManagedProcess;
        actions.Children.Add(run);
        var cancel = Button("لغو اجرا", () => _managedRunCancellation?.Cancel());
        cancel.IsEnabled = _managedRunRunning;
        actions.Children.Add(cancel);
        stack.Children.Add(actions);
        if (!_service.HasActivatableManagedProcess) stack.Children.Add(Text("فرایند قابل\u200Cاجرای Codex پیدا نشد؛ اجرای مدیریت\u200Cشده ممکن نیست.", 11, muted: true));
        return stack;
    }

    private async Task RunManagedJobAsync()
    {
        // Stops a second start while a run is in flight.
        if (_managedRunRunning) return;
        if (string.IsNullOrWhiteSpace(_managedPromptDraft) || string.IsNullOrWhiteSpace(_managedModelDraft))
        {
            ShowMessage("متن درخواست و مدل لازم است.", "اجرا آغاز نشد", MessageBoxImage.Warning);
            return;
        }
        // The flag and token source are set and the page is re-rendered before awaiting, so inputs
        // are disabled and Cancel is live during the run.
        _managedRunRunning = true;
        _managedRunCancellation = new CancellationTokenSource();
        RenderPage();
        try
        {
            var job = await _service.RunManagedAsync(new ManagedRunRequest { Prompt = _managedPromptDraft.Trim(), Model = _managedModelDraft, ReasoningEffort = _managedEffortDraft ?? "low", EphemeralThread = true }, _managedRunCancellation.Token);
            // TrimStart removes any leading right-to-left mark from the status text before it is
            // embedded in the sentence.
            ShowMessage("وضعیت پردازش: " + StatusText(job.Status.ToString()).TrimStart('\u200F') + "؛ دلیل پایان: " + (job.FinalReason ?? "—"), "اجرای مدیریت\u200Cشده پایان یافت", job.Status == ManagedJobStatus.Completed ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (ManagedExecutionFailure failure)
        {
            ShowMessage(failure.Category switch
            {
                "policy_blocked" => "محافظ مصرف شروع این پردازش را متوقف کرد؛ یکی از قواعد به حد رسیده است.",
                "policy_data_insufficient" => "محافظ مصرف شروع این پردازش را متوقف کرد؛ برای بازهٔ یک قاعدهٔ توقف سخت دادهٔ دقیق کافی نیست.",
                _ => "اجرای مدیریت\u200Cشده انجام نشد: " + failure.Category
            }, "اجرا انجام نشد", MessageBoxImage.Warning);
        }
        catch (OperationCanceledException)
        {
            ShowMessage("اجرا به درخواست شما لغو شد.", "اجرا لغو شد");
        }
        finally
        {
            // The field is cleared before disposing, so the Cancel button's handler sees null
            // instead of a disposed source. Nothing is rendered once the window is closed.
            var cancellation = _managedRunCancellation;
            _managedRunCancellation = null;
            cancellation?.Dispose();
            _managedRunRunning = false;
            if (!_closed) RenderPage();
        }
    }
}
