/*
 * Turns the limit-rule editor's text drafts into a saved LimitRule and walks WPF visual trees.
 * SaveRuleAsync checks the drafts in stages and returns after the first failing stage with a
 * warning dialog. It then builds the rule's period, copies any stored rule being edited, and hands
 * the result to the service. Only after the save completes are the editor drafts cleared and the
 * page re-rendered. Descendants is a standalone, lazily evaluated search of the visual tree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Normetix.AiUsage.Core;
using WinForms = System.Windows.Forms;
using Normetix.AiUsage.Infrastructure;

namespace Normetix.AiUsage.App;

public sealed partial class MainWindow : Window, IDisposable
{
    private enum Page { Dashboard, Comparison, Limits, Chats, Schedules, History, Settings, About }
    /// <summary>
    /// Reads every _rule…Draft field and _editingRuleId. When _editingRuleId is null a new rule
    /// gets a fresh id; otherwise the stored rule with that id is replaced.
    /// </summary>
    private async Task SaveRuleAsync()
    {
        // The threshold is parsed with the invariant culture, so the decimal separator is always a
        // period whatever the user's locale. Zero and negative thresholds are rejected along with
        // unparsable text.
        if (string.IsNullOrWhiteSpace(_ruleNameDraft) || !decimal.TryParse(_ruleThresholdDraft, NumberStyles.Number, CultureInfo.InvariantCulture, out var threshold) || threshold <= 0)
        {
            ShowMessage("نام قاعده و حد مثبت با قالب عددی معتبر لازم است.", "قاعده ثبت نشد", MessageBoxImage.Warning);
            return;
        }

        // The checks short-circuit at the first failure, and the method returns before any out
        // value is used. Priority is the only guard field that is already numeric, so it only
        // needs a sign check.
        if (!TryNonnegativeDecimal(_rulePreflightReserveDraft, out var preflight) ||
            !TryNonnegativeDecimal(_ruleMinimumRemainingDraft, out var minimumRemaining) ||
            !TryPositiveDecimal(_ruleSamplingSecondsDraft, out var samplingSeconds) ||
            !TryNonnegativeDecimal(_ruleLatencySecondsDraft, out var latencySeconds) ||
            !TryOptionalNonnegativeDecimal(_ruleMaximumOvershootDraft, out var maximumOvershoot) ||
            !TryWarningThresholds(_ruleWarningThresholdsDraft, out var warningThresholds) ||
            _rulePriorityDraft < 0)
        {
            ShowMessage("مقادیر محافظ باید نامنفی باشند، فاصلهٔ نمونه\u200Cبرداری باید مثبت باشد و آستانه\u200Cهای هشدار باید درصدهای معتبر تا صد باشند.", "قاعده ثبت نشد", MessageBoxImage.Warning);
            return;
        }
        // These five metrics read a quota bucket, so they need a bucket id. The same list is
        // repeated in the QuotaBucketId assignment below, and the two lists must match.
        if ((_ruleMetricDraft is UsageMetricKind.OfficialUsedPercent or UsageMetricKind.QuotaPercentagePointsConsumed or UsageMetricKind.ChatGptCredits or UsageMetricKind.RecentBurnRate or UsageMetricKind.ForecastAtPeriodEnd) && string.IsNullOrWhiteSpace(_ruleBucketIdDraft))
        {
            ShowMessage("برای قاعدهٔ سهمیه باید یک سبد رسمی انتخاب شود.", "قاعده ثبت نشد", MessageBoxImage.Warning);
            return;
        }

        // These four values stay null for every period kind except the two custom ones, so a rule
        // with another period carries no custom dates.
        DateTimeOffset? startUtc = null, endUtc = null, anchorUtc = null;
        TimeSpan? recurrenceLength = null;
        if (_rulePeriodDraft == UsageIntervalKind.CustomFixed)
        {
            // The end must be strictly later than the start, so a zero-length fixed period is
            // refused.
            if (!TryTehranDate(_ruleCustomStartDraft, out var start) || !TryTehranDate(_ruleCustomEndDraft, out var end) || end <= start)
            {
                ShowMessage("شروع و پایان معتبر برای بازهٔ ثابت لازم است و پایان باید پس از شروع باشد.", "قاعده ثبت نشد", MessageBoxImage.Warning);
                return;
            }
            startUtc = start; endUtc = end;
        }
        else if (_rulePeriodDraft == UsageIntervalKind.CustomRecurring)
        {
            // Hours must lie in the range (0, 87840]. The value is converted to a TimeSpan, so 1.5
            // becomes 90 minutes.
            if (!TryTehranDate(_ruleRecurrenceAnchorDraft, out var anchor) || !decimal.TryParse(_ruleRecurrenceHoursDraft, NumberStyles.Number, CultureInfo.InvariantCulture, out var hours) || hours <= 0 || hours > 87840)
            {
                ShowMessage("لنگر زمانی معتبر و طول مثبت برای بازهٔ تکرارشونده لازم است.", "قاعده ثبت نشد", MessageBoxImage.Warning);
                return;
            }
            anchorUtc = anchor;
            recurrenceLength = TimeSpan.FromHours((double)hours);
        }

        // The stored rule supplies the fields the editor does not expose: covered sources,
        // override policy and output allowance.
        var existing = _service.State.LimitRules.FirstOrDefault(item => item.Id == _editingRuleId);
        var period = new UsageIntervalSelection
        {
            Kind = _rulePeriodDraft,
            Length = _ruleLengthDraft,
            TimeZoneId = _ruleTimeZoneDraft,
            QuotaBucketId = _ruleBucketIdDraft,
            QuotaWindowKind = _ruleQuotaWindowDraft,
            CustomStartUtc = startUtc,
            CustomEndUtc = endUtc,
            RecurrenceAnchorUtc = anchorUtc,
            RecurrenceLength = recurrenceLength
        };
        // The with expression copies the stored rule, so any property not listed keeps its stored
        // value. A new rule starts from default LimitRule values and gets a 32-hex-digit id.
        // AccountKey falls back from the live snapshot to the stored rule and then to an empty
        // string.
        var rule = (existing ?? new LimitRule()) with
        {
            Id = _editingRuleId ?? Guid.NewGuid().ToString("N"),
            AccountKey = _service.State.Snapshot?.Account.AccountKey ?? existing?.AccountKey ?? "",
            RuleName = _ruleNameDraft.Trim(),
            Enabled = _ruleEnabledDraft,
            Metric = _ruleMetricDraft,
            QuotaBucketId = _ruleMetricDraft is UsageMetricKind.OfficialUsedPercent or UsageMetricKind.QuotaPercentagePointsConsumed or UsageMetricKind.ChatGptCredits or UsageMetricKind.RecentBurnRate or UsageMetricKind.ForecastAtPeriodEnd ? _ruleBucketIdDraft : null,
            QuotaWindowKind = _ruleQuotaWindowDraft,
            Threshold = threshold,
            Period = period,
            TimeZoneId = _ruleTimeZoneDraft,
            WarningThresholdPercents = warningThresholds,
            EnforcementAction = _ruleActionDraft,
            CurrentTurnBehaviour = _ruleCurrentTurnDraft,
            CoveredExecutionSources = existing?.CoveredExecutionSources ?? new[] { "normetix-managed" },
            ResetBehaviour = _ruleResetDraft,
            TemporaryOverridePolicy = existing?.TemporaryOverridePolicy ?? "explicit_confirmation_and_audit",
            Priority = _rulePriorityDraft,
            Notes = _ruleNotesDraft.Trim(),
            GroupId = _ruleGroupDraft,
            GroupMode = _ruleGroupModeDraft,
            PreflightReserve = preflight,
            MinimumRemainingBudget = minimumRemaining,
            SamplingInterval = TimeSpan.FromSeconds((double)samplingSeconds),
            EnforcementLatency = TimeSpan.FromSeconds((double)latencySeconds),
            MaximumOutputAllowance = existing?.MaximumOutputAllowance,
            MaximumPossibleOvershoot = maximumOvershoot,
            AllowEstimatedHardStop = _ruleAllowEstimatedHardStopDraft,
            Origin = DataOrigin.UserConfigured("Normetix AI Usage policy editor", DateTimeOffset.UtcNow)
        };
        // If saving throws, the lines below are skipped, so the drafts and the open editor are
        // left as they were.
        await _service.SaveLimitRuleAsync(rule);
        // Only the name, threshold, notes and group drafts are reset. The other drafts keep their
        // values for the next rule.
        _ruleNameDraft = _ruleThresholdDraft = _ruleNotesDraft = _ruleGroupDraft = "";
        _editingRuleId = null;
        _showRuleEditor = false;
        ShowMessage("محدودیت ذخیره شد و پیش از هر پردازش مدیریت\u200Cشده ارزیابی می\u200Cشود.", "محدودیت ذخیره شد", MessageBoxImage.Information);
        RenderPage();
    }
    /// <summary>
    /// Does a recursive, depth-first walk of the visual tree. Each matching child is yielded before
    /// its own descendants. The parent itself is never yielded, and nothing is walked until the
    /// result is enumerated.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject parent) where T : DependencyObject { var count = VisualTreeHelper.GetChildrenCount(parent); for (var index = 0; index < count; index++) { var child = VisualTreeHelper.GetChild(parent, index); if (child is T typed) yield return typed; foreach (var nested in Descendants<T>(child)) yield return nested; } }
}
