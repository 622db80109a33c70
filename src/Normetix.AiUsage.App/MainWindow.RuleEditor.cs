/*
 * Builds and drives the main window's limit-rule editor form. The form is built entirely from the
 * private _rule…Draft fields: each control starts with its draft's current value, and its change
 * handler writes the edited value back to that draft. Because of this, redrawing the page keeps
 * what the user has entered. Presets, ResetRuleDraft and LoadRuleDraft fill the same drafts from
 * fixed values, from defaults or from an existing LimitRule. A null _editingRuleId means a new
 * rule is being created rather than an existing one edited.
 */
using System.Windows;
using System.Windows.Controls;
using Normetix.AiUsage.Core;
using Normetix.AiUsage.Infrastructure;

namespace Normetix.AiUsage.App;

public sealed partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Builds the editor as a main row of basic fields plus a collapsible advanced panel. Which
    /// fields appear depends on the current metric and period drafts. For that reason, only the
    /// handlers that change those drafts (metric, period and action) call RenderPage; plain text
    /// boxes just store their text.
    /// </summary>
    private UIElement BuildRuleEditor()
    {
        // The heading and, further down, the save button label both switch between create and edit
        // wording based on _editingRuleId.
        var stack = new StackPanel(); stack.Children.Add(Text(_editingRuleId is null ? "ایجاد محدودیت" : "ویرایش محدودیت", 17, true, false)); stack.Children.Add(BuildRulePresetBar());
        var row = new WrapPanel();
        var name = new TextBox { Text = _ruleNameDraft, Width = 230, FlowDirection = FlowDirection.RightToLeft }; name.TextChanged += (_, _) => _ruleNameDraft = name.Text; row.Children.Add(Field("نام محدودیت", name));
        // Choosing ForecastAtPeriodEnd also forces the period draft to CurrentOfficialWindow
        // before the redraw, so the forecast metric is always paired with the official window. A
        // key that does not parse as a UsageMetricKind changes nothing and skips the redraw.
        var metric = OptionsCombo(SimpleMetricOptions(), _ruleMetricDraft.ToString(), 220); metric.SelectionChanged += (_, _) => { if (Enum.TryParse<UsageMetricKind>(((Option?)metric.SelectedItem)?.Key, out var parsedMetric)) { _ruleMetricDraft = parsedMetric; if (parsedMetric == UsageMetricKind.ForecastAtPeriodEnd) _rulePeriodDraft = UsageIntervalKind.CurrentOfficialWindow; RenderPage(); } }; row.Children.Add(Field("چه چیزی محدود شود؟", metric));
        // Bucket and quota-window pickers are shown only for these five metrics; for any other
        // metric the bucket and window drafts keep their values but have no control.
        if (_ruleMetricDraft is UsageMetricKind.OfficialUsedPercent or UsageMetricKind.QuotaPercentagePointsConsumed or UsageMetricKind.ChatGptCredits or UsageMetricKind.RecentBurnRate or UsageMetricKind.ForecastAtPeriodEnd)
        {
            // Lists buckets from the current snapshot, or none when there is no snapshot. Each
            // option's label is the limit name, falling back to the limit id when the name is
            // blank or whitespace.
            var buckets = (_service.State.Snapshot?.Buckets ?? []).Select(id => new Option(id.LimitId, string.IsNullOrWhiteSpace(id.LimitName) ? id.LimitId : id.LimitName, string.IsNullOrWhiteSpace(id.LimitName))).ToArray();
            // Keeps the bucket draft pointing at a listed bucket. If it is null or no longer
            // present, the comparison bucket is used when listed, otherwise the first bucket. For
            // example, with buckets a and b, draft "x" and comparison "b", the draft becomes "b";
            // with no buckets it becomes null.
            if (_ruleBucketIdDraft is null || buckets.All(option => option.Key != _ruleBucketIdDraft)) _ruleBucketIdDraft = _comparisonBucketId is not null && buckets.Any(option => option.Key == _comparisonBucketId) ? _comparisonBucketId : buckets.FirstOrDefault()?.Key;
            var bucket = OptionsCombo(buckets, _ruleBucketIdDraft ?? "", 220); bucket.SelectionChanged += (_, _) => _ruleBucketIdDraft = ((Option?)bucket.SelectedItem)?.Key; row.Children.Add(Field("سبد", bucket));
            var quotaWindow = OptionsCombo([new Option("primary", "پنجرهٔ اصلی"), new Option("secondary", "پنجرهٔ دوم")], _ruleQuotaWindowDraft, 150);
            // A cleared selection falls back to "primary" rather than leaving the window draft
            // null.
            quotaWindow.SelectionChanged += (_, _) => _ruleQuotaWindowDraft = ((Option?)quotaWindow.SelectedItem)?.Key ?? "primary";
            row.Children.Add(Field("پنجره", quotaWindow));
        }
        // The threshold is stored as raw text and is not validated here. The label shows the unit
        // of the selected metric, which is why a metric change redraws the form.
        var threshold = new TextBox { Text = _ruleThresholdDraft, Width = 130, FlowDirection = FlowDirection.LeftToRight }; threshold.TextChanged += (_, _) => _ruleThresholdDraft = threshold.Text; row.Children.Add(Field($"حد ({MetricUnit(_ruleMetricDraft)})", threshold));
        var period = OptionsCombo(SimplePolicyPeriodOptions(), _rulePeriodDraft.ToString(), 190); period.SelectionChanged += (_, _) => { if (Enum.TryParse<UsageIntervalKind>(((Option?)period.SelectedItem)?.Key, out var intervalKind)) { _rulePeriodDraft = intervalKind; RenderPage(); } }; row.Children.Add(Field("بازه", period));
        // A length field appears only for rolling periods, and its label asks for hours or days to
        // match the selected kind.
        if (_rulePeriodDraft is UsageIntervalKind.RollingHours or UsageIntervalKind.RollingDays)
        {
            // The length draft changes only when the text parses to a positive integer. Typing
            // "0", "-3" or letters leaves the previous value in place.
            var length = new TextBox { Text = _ruleLengthDraft.ToString(global::System.Globalization.CultureInfo.InvariantCulture), Width = 90, FlowDirection = FlowDirection.LeftToRight }; length.TextChanged += (_, _) => { if (int.TryParse(length.Text, out var value) && value > 0) _ruleLengthDraft = value; }; row.Children.Add(Field(_rulePeriodDraft == UsageIntervalKind.RollingHours ? "چند ساعت؟" : "چند روز؟", length));
        }
        var action = OptionsCombo(ActionOptions(), _ruleActionDraft.ToString(), 260);
        action.SelectionChanged += (_, _) =>
        {
            if (!Enum.TryParse<LimitAction>(((Option?)action.SelectedItem)?.Key, out var parsedAction)) return;
            _ruleActionDraft = parsedAction;
            // Derives the current-turn behaviour from the action. GracefullyStopCurrentManagedWork
            // gives "graceful"; the two interrupting actions give "interrupt"; every other action
            // gives "continue". The same mapping is repeated in ApplyRulePreset, so the two must
            // be kept in step.
            _ruleCurrentTurnDraft = parsedAction == LimitAction.GracefullyStopCurrentManagedWork ? "graceful" : parsedAction is LimitAction.ImmediatelyInterruptCurrentManagedTurn or LimitAction.BlockNewWorkAndInterruptCurrentWork ? "interrupt" : "continue";
            RenderPage();
        };
        row.Children.Add(Field("بعد از رسیدن به حد", action)); stack.Children.Add(row);

        var advanced = new StackPanel();
        var enabled = Check("قاعده فعال باشد", _ruleEnabledDraft); enabled.Checked += (_, _) => _ruleEnabledDraft = true; enabled.Unchecked += (_, _) => _ruleEnabledDraft = false;
        var policyRow = new WrapPanel(); policyRow.Children.Add(Field("وضعیت", enabled));
        // A cleared time-zone selection falls back to "Asia/Tehran", the same default
        // ResetRuleDraft uses.
        var timeZone = OptionsCombo(TimeZoneOptions(), _ruleTimeZoneDraft, 190); timeZone.SelectionChanged += (_, _) => _ruleTimeZoneDraft = ((Option?)timeZone.SelectedItem)?.Key ?? "Asia/Tehran"; policyRow.Children.Add(Field("منطقهٔ زمانی", timeZone));
        var warnings = TechnicalTextBox(_ruleWarningThresholdsDraft, 125); warnings.TextChanged += (_, _) => _ruleWarningThresholdsDraft = warnings.Text; policyRow.Children.Add(Field("هشدارها", warnings));
        // This combo is disabled, so it only displays the value derived from the action; the user
        // changes it by picking a different action.
        var currentTurn = OptionsCombo([new Option("continue", "ادامهٔ نوبت جاری"), new Option("graceful", "توقف آرام نوبت جاری"), new Option("interrupt", "قطع فوری نوبت جاری")], _ruleCurrentTurnDraft, 210); currentTurn.IsEnabled = false; policyRow.Children.Add(Field("نوبت جاری", currentTurn));
        var groupMode = OptionsCombo([new Option("Any", "رسیدن هر قاعده"), new Option("All", "رسیدن همهٔ گروه")], _ruleGroupModeDraft.ToString(), 180); groupMode.SelectionChanged += (_, _) => { if (Enum.TryParse<PolicyGroupMode>(((Option?)groupMode.SelectedItem)?.Key, out var parsedGroupMode)) _ruleGroupModeDraft = parsedGroupMode; }; policyRow.Children.Add(Field("منطق گروه", groupMode));
        // The group id is trimmed on every keystroke, so leading and trailing spaces never reach
        // the draft.
        var group = new TextBox { Text = _ruleGroupDraft, Width = 150, FlowDirection = FlowDirection.LeftToRight }; group.TextChanged += (_, _) => _ruleGroupDraft = group.Text.Trim(); policyRow.Children.Add(Field("شناسه گروه", group));
        // Priority is parsed with the invariant culture. Input that is not a whole number, such as
        // "1.5" or an empty box, leaves the last valid priority.
        var priority = TechnicalTextBox(_rulePriorityDraft.ToString(global::System.Globalization.CultureInfo.InvariantCulture), 95); priority.TextChanged += (_, _) => { if (int.TryParse(priority.Text, global::System.Globalization.NumberStyles.Integer, global::System.Globalization.CultureInfo.InvariantCulture, out var value)) _rulePriorityDraft = value; }; policyRow.Children.Add(Field("اولویت", priority));
        // The reserve, remaining-budget, sampling, latency and overshoot fields all store raw text
        // with no parsing at this point.
        var reserve = TechnicalTextBox(_rulePreflightReserveDraft, 115); reserve.TextChanged += (_, _) => _rulePreflightReserveDraft = reserve.Text; policyRow.Children.Add(Field("رزرو پیش از اجرا", reserve));
        var remaining = TechnicalTextBox(_ruleMinimumRemainingDraft, 115); remaining.TextChanged += (_, _) => _ruleMinimumRemainingDraft = remaining.Text; policyRow.Children.Add(Field("بودجهٔ باقی‌مانده", remaining));
        var sampling = TechnicalTextBox(_ruleSamplingSecondsDraft, 100); sampling.TextChanged += (_, _) => _ruleSamplingSecondsDraft = sampling.Text; policyRow.Children.Add(Field("نمونه‌برداری", sampling));
        var latency = TechnicalTextBox(_ruleLatencySecondsDraft, 100); latency.TextChanged += (_, _) => _ruleLatencySecondsDraft = latency.Text; policyRow.Children.Add(Field("تأخیر اجرا", latency));
        var overshoot = TechnicalTextBox(_ruleMaximumOvershootDraft, 130); overshoot.TextChanged += (_, _) => _ruleMaximumOvershootDraft = overshoot.Text; policyRow.Children.Add(Field("اضافه‌مصرف", overshoot));
        var estimated = Check("توقف سخت با برآورد محافظه‌کارانه", _ruleAllowEstimatedHardStopDraft); estimated.Checked += (_, _) => _ruleAllowEstimatedHardStopDraft = true; estimated.Unchecked += (_, _) => _ruleAllowEstimatedHardStopDraft = false; policyRow.Children.Add(Field("برآورد", estimated));
        // Fixed start/end boxes appear only for CustomFixed, and anchor/recurrence boxes only for
        // CustomRecurring; the drafts of whichever pair is hidden are left as they are.
        if (_rulePeriodDraft == UsageIntervalKind.CustomFixed)
        {
            var customStart = TechnicalTextBox(_ruleCustomStartDraft, 175);
            var customEnd = TechnicalTextBox(_ruleCustomEndDraft, 175);
            customStart.TextChanged += (_, _) => _ruleCustomStartDraft = customStart.Text;
            customEnd.TextChanged += (_, _) => _ruleCustomEndDraft = customEnd.Text;
            policyRow.Children.Add(Field("شروع ثابت", customStart));
            policyRow.Children.Add(Field("پایان ثابت", customEnd));
        }
        else if (_rulePeriodDraft == UsageIntervalKind.CustomRecurring)
        {
            var anchor = TechnicalTextBox(_ruleRecurrenceAnchorDraft, 175);
            var recurrenceHours = TechnicalTextBox(_ruleRecurrenceHoursDraft, 105);
            anchor.TextChanged += (_, _) => _ruleRecurrenceAnchorDraft = anchor.Text;
            recurrenceHours.TextChanged += (_, _) => _ruleRecurrenceHoursDraft = recurrenceHours.Text;
            policyRow.Children.Add(Field("لنگر", anchor));
            policyRow.Children.Add(Field("طول تکرار", recurrenceHours));
        }
        var notes = new TextBox { Text = _ruleNotesDraft, Width = 280, Height = 60, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, FlowDirection = FlowDirection.RightToLeft }; notes.TextChanged += (_, _) => _ruleNotesDraft = notes.Text; policyRow.Children.Add(Field("یادداشت", notes));
        advanced.Children.Add(policyRow); advanced.Children.Add(Text("منبع قابل‌کنترل: فقط پردازش مدیریت‌شدهٔ برنامه؛ بازنشانی در مرز معتبر بازه انجام می‌شود.", 11, false, true));
        // The advanced panel sits inside a disclosure identified by the key
        // "advanced-policy-settings".
        stack.Children.Add(Disclosure("advanced-policy-settings", Text("تنظیمات پیشرفته"), advanced));
        // Closing the form hides it and clears _editingRuleId without resetting the other drafts,
        // so they still hold the last values when the editor is opened again.
        var actions = new WrapPanel(); actions.Children.Add(Button(_editingRuleId is null ? "ایجاد محدودیت" : "ذخیره تغییرات", SaveRuleAsync, "ذخیرهٔ محدودیت")); actions.Children.Add(Button("بستن فرم", () => { _showRuleEditor = false; _editingRuleId = null; RenderPage(); })); stack.Children.Add(actions);
        return Surface(stack);
    }

    /// <summary>
    /// Each preset button calls ApplyRulePreset with its own key.
    /// </summary>
    private UIElement BuildRulePresetBar()
    {
        var presets = new WrapPanel();
        presets.Children.Add(Button("مصرف متعادل", () => ApplyRulePreset("balanced")));
        presets.Children.Add(Button("جلوگیری از اتمام زودهنگام", () => ApplyRulePreset("forecast")));
        presets.Children.Add(Button("سقف توکن روزانه", () => ApplyRulePreset("daily-tokens")));
        presets.Children.Add(Button("سقف هزینه", () => ApplyRulePreset("cost")));
        presets.Children.Add(Button("فقط هشدار", () => ApplyRulePreset("warning")));
        return presets;
    }

    /// <summary>
    /// Overwrites only the name, metric, threshold, period and action drafts, plus the estimated
    /// hard-stop flag for "forecast"; all other drafts keep their earlier values. It also opens the
    /// editor and enables the rule.
    /// </summary>
    private void ApplyRulePreset(string preset)
    {
        _showRuleEditor = true;
        _ruleEnabledDraft = true;
        switch (preset)
        {
            case "forecast":
                _ruleNameDraft = "جلوگیری از اتمام زودهنگام";
                _ruleMetricDraft = UsageMetricKind.ForecastAtPeriodEnd;
                _ruleThresholdDraft = "100";
                _rulePeriodDraft = UsageIntervalKind.CurrentOfficialWindow;
                _ruleActionDraft = LimitAction.WarningOnly;
                _ruleAllowEstimatedHardStopDraft = false;
                break;
            case "daily-tokens":
                _ruleNameDraft = "سقف توکن روزانه"; _ruleMetricDraft = UsageMetricKind.TotalTokens; _ruleThresholdDraft = "75000000"; _rulePeriodDraft = UsageIntervalKind.Today; _ruleActionDraft = LimitAction.BlockNewManagedProcessing; break;
            case "cost":
                _ruleNameDraft = "سقف هزینه"; _ruleMetricDraft = UsageMetricKind.ApiEquivalentUsd; _ruleThresholdDraft = "10"; _rulePeriodDraft = UsageIntervalKind.Today; _ruleActionDraft = LimitAction.WarningOnly; break;
            case "warning":
                _ruleNameDraft = "هشدار مصرف"; _ruleMetricDraft = UsageMetricKind.OfficialUsedPercent; _ruleThresholdDraft = "75"; _rulePeriodDraft = UsageIntervalKind.CurrentOfficialWindow; _ruleActionDraft = LimitAction.WarningOnly; break;
            // Any key not matched above, including "balanced", gets the balanced preset: 75
            // percent of the official window, blocking new managed processing.
            default:
                _ruleNameDraft = "مصرف متعادل"; _ruleMetricDraft = UsageMetricKind.OfficialUsedPercent; _ruleThresholdDraft = "75"; _rulePeriodDraft = UsageIntervalKind.CurrentOfficialWindow; _ruleActionDraft = LimitAction.BlockNewManagedProcessing; break;
        }
        // Recomputes the current-turn draft from the preset's action with the same mapping as the
        // action combo handler in BuildRuleEditor.
        _ruleCurrentTurnDraft = _ruleActionDraft == LimitAction.GracefullyStopCurrentManagedWork ? "graceful" : _ruleActionDraft is LimitAction.ImmediatelyInterruptCurrentManagedTurn or LimitAction.BlockNewWorkAndInterruptCurrentWork ? "interrupt" : "continue";
        // Redraws so the editor shows the preset values.
        RenderPage();
    }

    /// <summary>
    /// Restores every draft to its new-rule default and clears _editingRuleId. The default is a
    /// 24-hour rolling token limit that blocks new managed processing, with warnings at "75,90". It
    /// neither shows the editor nor redraws the page.
    /// </summary>
    private void ResetRuleDraft()
    {
        _editingRuleId = null;
        _ruleNameDraft = ""; _ruleThresholdDraft = ""; _ruleMetricDraft = UsageMetricKind.TotalTokens;
        _rulePeriodDraft = UsageIntervalKind.RollingHours; _ruleLengthDraft = 24;
        _ruleActionDraft = LimitAction.BlockNewManagedProcessing; _ruleGroupModeDraft = PolicyGroupMode.Any; _ruleGroupDraft = ""; _ruleNotesDraft = ""; _ruleEnabledDraft = true; _ruleCurrentTurnDraft = "continue"; _ruleWarningThresholdsDraft = "75,90"; _rulePreflightReserveDraft = "1"; _ruleMinimumRemainingDraft = "1"; _ruleSamplingSecondsDraft = "2"; _ruleLatencySecondsDraft = "3"; _ruleMaximumOvershootDraft = ""; _ruleAllowEstimatedHardStopDraft = false;
        // The custom start, end, anchor and recurrence drafts are set to null, so those text boxes
        // start empty.
        _rulePriorityDraft = 0; _ruleBucketIdDraft = null; _ruleQuotaWindowDraft = "primary"; _ruleTimeZoneDraft = "Asia/Tehran"; _ruleResetDraft = "automatic_at_interval_reset"; _ruleCustomStartDraft = _ruleCustomEndDraft = _ruleRecurrenceAnchorDraft = _ruleRecurrenceHoursDraft = null;
    }

    /// <summary>
    /// Copies an existing rule into the drafts for editing, setting _editingRuleId so saving edits
    /// that rule, then shows the editor and redraws. Numbers are written as invariant-culture text
    /// so they read back the same way in any locale.
    /// </summary>
    private void LoadRuleDraft(LimitRule rule)
    {
        _editingRuleId = rule.Id; _showRuleEditor = true; _ruleNameDraft = rule.RuleName;
        _ruleThresholdDraft = rule.Threshold.ToString(global::System.Globalization.CultureInfo.InvariantCulture); _ruleMetricDraft = rule.Metric; _rulePeriodDraft = rule.Period.Kind; _ruleLengthDraft = rule.Period.Length;
        _ruleActionDraft = rule.EnforcementAction; _ruleGroupModeDraft = rule.GroupMode; _ruleGroupDraft = rule.GroupId; _ruleNotesDraft = rule.Notes; _ruleEnabledDraft = rule.Enabled;
        _ruleBucketIdDraft = rule.QuotaBucketId; _ruleQuotaWindowDraft = rule.QuotaWindowKind; _ruleTimeZoneDraft = rule.TimeZoneId; _ruleResetDraft = rule.ResetBehaviour;
        _ruleCustomStartDraft = TehranDate(rule.Period.CustomStartUtc); _ruleCustomEndDraft = TehranDate(rule.Period.CustomEndUtc);
        // A missing recurrence length shows as 24 hours. A 90-minute recurrence is shown as "1.5".
        _ruleRecurrenceAnchorDraft = TehranDate(rule.Period.RecurrenceAnchorUtc); _ruleRecurrenceHoursDraft = (rule.Period.RecurrenceLength ?? TimeSpan.FromHours(24)).TotalHours.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
        // Warning percents are joined with commas to at most two decimals, so 75 and 90.5 become
        // "75,90.5". Sampling and latency seconds use up to three decimals.
        _ruleWarningThresholdsDraft = string.Join(",", rule.WarningThresholdPercents.Select(value => value.ToString("0.##", global::System.Globalization.CultureInfo.InvariantCulture))); _ruleCurrentTurnDraft = rule.CurrentTurnBehaviour;
        // A null maximum overshoot becomes an empty string, which matches the empty default set by
        // ResetRuleDraft.
        _rulePriorityDraft = rule.Priority; _rulePreflightReserveDraft = rule.PreflightReserve.ToString(global::System.Globalization.CultureInfo.InvariantCulture); _ruleMinimumRemainingDraft = rule.MinimumRemainingBudget.ToString(global::System.Globalization.CultureInfo.InvariantCulture); _ruleSamplingSecondsDraft = rule.SamplingInterval.TotalSeconds.ToString("0.###", global::System.Globalization.CultureInfo.InvariantCulture); _ruleLatencySecondsDraft = rule.EnforcementLatency.TotalSeconds.ToString("0.###", global::System.Globalization.CultureInfo.InvariantCulture); _ruleMaximumOvershootDraft = rule.MaximumPossibleOvershoot?.ToString(global::System.Globalization.CultureInfo.InvariantCulture) ?? ""; _ruleAllowEstimatedHardStopDraft = rule.AllowEstimatedHardStop;
        RenderPage();
    }
}
