/*
 * Builds the WPF elements for the main window's usage-limits page and its comparison panels from
 * the service state and a usage comparison. The policy status card derives guard status from
 * enabled hard-stop rules, active latches and active overrides. The page stack adds preset and
 * create-rule buttons, an optional rule editor, the rule list and a collapsible managed-run test
 * panel. The comparison builders lay out one metric per seven-column row, plus timing, rate,
 * forecast and data-coverage panels. Each builder creates a fresh element tree, so a flag change
 * only appears after the page is rendered again.
 */
using System;
using System.Linq;

namespace Normetix.AiUsage.App;

public sealed partial class MainWindow
{
    /// <summary>
    /// Returns one measurement as a row of label/value cells inside a muted surface, with the
    /// caller's title and used text in the first cell.
    /// </summary>
    private System.Windows.UIElement ComparisonMetricRow(string title, AiUsage.Core.MetricMeasurement measurement, string used)
    {
        var grid = new System.Windows.Controls.Grid { FlowDirection = System.Windows.FlowDirection.LeftToRight, Margin = new System.Windows.Thickness(0, 5, 0, 7) };
        // Seven star columns, the last weighted 1.2 so the title cell is slightly wider. The grid
        // is forced left-to-right so a column index fixes screen position: column 6 is rightmost
        // and column 0 is leftmost.
        for (var i = 0; i < 7; i++) grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = i == 6 ? new System.Windows.GridLength(1.2, System.Windows.GridUnitType.Star) : new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        AddComparisonCell(grid, 6, title, used);
        AddComparisonCell(grid, 5, "حد انتخاب\u200Cشده", DecimalText(measurement.ConfiguredLimit, measurement.Unit));
        AddComparisonCell(grid, 4, "باقی\u200Cمانده", DecimalText(measurement.Remaining, measurement.Unit));
        // Utilization is always suffixed with "%" whatever the metric's unit, while the rate below
        // appends "/h" to the unit.
        AddComparisonCell(grid, 3, "بهره\u200Cبرداری", DecimalText(measurement.NormalizedUtilizationPercent, "%"));
        AddComparisonCell(grid, 2, "نرخ مصرف", DecimalText(measurement.CurrentRatePerHour, measurement.Unit + "/h"));
        AddComparisonCell(grid, 1, "پیش\u200Cبینی پایان دوره", DecimalText(measurement.ForecastAtPeriodEnd, measurement.Unit));
        // No Grid.SetColumn call is made for this panel, so it takes the default column 0, the
        // leftmost slot that the cells above leave free.
        var source = new System.Windows.Controls.StackPanel { FlowDirection = System.Windows.FlowDirection.RightToLeft, Margin = new System.Windows.Thickness(4) };
        source.Children.Add(Text("منشأ", 10, false, true));
        source.Children.Add(Origin(CurrentOrigin(measurement.Origin)));
        grid.Children.Add(source);
        // The margin is set on the returned wrapper, not the grid, so it spaces the rows from each
        // other.
        var metric = MutedSurface(grid);
        metric.Margin = new System.Windows.Thickness(0, 4, 0, 4);
        return metric;
    }

    /// <summary>
    /// Each cell is a right-to-left stack with a small label over a value of size 11. The column
    /// must be 0–6 to fall inside the grid's definitions.
    /// </summary>
    private static void AddComparisonCell(System.Windows.Controls.Grid grid, int column, string label, string value)
    {
        var cell = new System.Windows.Controls.StackPanel { FlowDirection = System.Windows.FlowDirection.RightToLeft, Margin = new System.Windows.Thickness(4) };
        cell.Children.Add(Text(label, 10, false, true));
        cell.Children.Add(Technical(value, 11, true));
        System.Windows.Controls.Grid.SetColumn(cell, column);
        grid.Children.Add(cell);
    }

    private System.Windows.UIElement BuildPeriodTiming(AiUsage.Core.UsageComparison comparison)
    {
        var timing = new System.Windows.Controls.WrapPanel();
        timing.Children.Add(InfoField("زمان سپری\u200Cشده از دوره", FormatTime(comparison.Interval.Elapsed), 180));
        // When the comparison has no remaining time, null is passed to InfoField instead of a
        // formatted duration.
        timing.Children.Add(InfoField("زمان باقی\u200Cمانده", comparison.RemainingTime is { } remaining ? FormatTime(remaining) : null, 180));
        timing.Children.Add(InfoField("شروع بازه", DateText(comparison.Interval.StartUtc), 190));
        timing.Children.Add(InfoField("پایان محاسبه", DateText(comparison.Interval.EndUtc), 190));
        timing.Children.Add(InfoField("زمان بازنشانی یا پایان پیش\u200Cبینی", DateText(comparison.Interval.ForecastEndUtc), 210));
        // Expected, actual and difference values are shown in "pp"; the rate fields use "pp/h".
        timing.Children.Add(InfoField("مصرف مورد انتظار تا این لحظه", DecimalText(comparison.ExpectedUsageByNow, "pp"), 190));
        timing.Children.Add(InfoField("مصرف واقعی", DecimalText(comparison.QuotaPoints.Value, "pp"), 150));
        timing.Children.Add(InfoField("اختلاف با روند ایمن", DecimalText(comparison.SafeTrendDifference, "pp"), 170));
        timing.Children.Add(InfoField("نرخ مصرف فعلی", DecimalText(comparison.QuotaPoints.CurrentRatePerHour, "pp/h"), 165));
        timing.Children.Add(InfoField("نرخ مجاز تا پایان دوره", AllowedRate(comparison.QuotaPoints), 180));
        timing.Children.Add(InfoField("پیش\u200Cبینی مصرف در پایان دوره", DecimalText(comparison.QuotaPoints.ForecastAtPeriodEnd, "pp"), 200));
        timing.Children.Add(InfoField("آخرین زمان دریافت", DateText(comparison.LastReceivedAtUtc), 190));
        var shell = new System.Windows.Controls.StackPanel();
        shell.Children.Add(Text("زمان، نرخ و پیش\u200Cبینی", 17, true));
        shell.Children.Add(timing);
        shell.Children.Add(Text("نمای انتخاب\u200Cشدهٔ نمودار", 11, false, true));
        // Shows the chart mode held in _comparisonChartMode at build time, so changing the mode
        // needs a rebuild to update this text.
        shell.Children.Add(Text(ChartModeLabel(_comparisonChartMode), 13, true));
        return Surface(shell, 18);
    }

    private System.Windows.UIElement BuildCoverageSummary(AiUsage.Core.UsageComparison comparison)
    {
        var stack = new System.Windows.Controls.StackPanel();
        stack.Children.Add(Text("کیفیت و پوشش داده", 17, true));
        stack.Children.Add(Text(comparison.DataQuality, 13, true));
        stack.Children.Add(Text("پوشش توقف", 12, true));
        stack.Children.Add(Text(CoverageLabel(comparison.Coverage), 13, true));
        stack.Children.Add(Text("توقف فقط برای پردازش\u200Cهای مدیریت\u200Cشدهٔ این برنامه فعال است. فعالیت وب، موبایل، رایانهٔ دیگر و مشتری\u200Cهای شخص ثالث متوقف نمی\u200Cشود.", 11, false, true));
        // The extra warning line is added only for UnknownActivity coverage.
        if (comparison.Coverage is AiUsage.Core.EnforcementCoverageKind.UnknownActivity) stack.Children.Add(Text("▲ فعالیت خارج از پوشش شناسایی شد یا انتساب کامل نیست.", 12, true));
        return Surface(stack, 18);
    }

    private System.Windows.UIElement BuildUsageLimits()
    {
        var stack = PageStack("محدودیت\u200Cها و توقف پردازش", "مدیریت سادهٔ محافظ مصرف؛ جزئیات فنی فقط در بخش\u200Cهای پیشرفته نمایش داده می\u200Cشود.");
        stack.Children.Add(BuildPolicyStatusCard());
        var actions = new System.Windows.Controls.WrapPanel();
        actions.Children.Add(Button("محدودیت 12 ساعت", () => ShowHorizonPreset(12)));
        actions.Children.Add(Button("محدودیت 24 ساعت", () => ShowHorizonPreset(24)));
        // The draft is reset before the flag is set, so the editor opens empty; RenderPage then
        // rebuilds the page with the editor included.
        actions.Children.Add(Button("+ ایجاد محدودیت", () => { ResetRuleDraft(); _showRuleEditor = true; RenderPage(); }, "فرم سادهٔ ایجاد محدودیت را باز می\u200Cکند"));
        stack.Children.Add(actions);
        if (_showRuleEditor) stack.Children.Add(BuildRuleEditor());
        stack.Children.Add(BuildRuleList());
        stack.Children.Add(Disclosure("usage-guard-test-tool", Text("آزمایش محافظ مصرف", 12), BuildManagedRunPanel()));
        return stack;
    }

    private System.Windows.UIElement BuildProcessingState() => BuildPolicyStatusCard();

    private System.Windows.UIElement BuildPolicyStatusCard()
    {
        var state = _service.State;
        var now = DateTimeOffset.UtcNow;
        // Rule ids with an override active now, compared ordinally, so ids differing only in case
        // stay distinct.
        var activeOverrides = state.UsageOverrides
            .Where(item => item.IsActive(now))
            .Select(item => item.RuleId)
            .ToHashSet(StringComparer.Ordinal);
        // A latch counts only if it is Active, has no release time or one still in the future, and
        // its rule has no active override. A latch released one minute ago is dropped.
        var activeLatches = state.PolicyLatches
            .Where(item => item.Active && (item.ReleaseAtUtc is null || now < item.ReleaseAtUtc) && !activeOverrides.Contains(item.RuleId))
            .ToArray();
        // Latches block only while the service reports a managed process that could be activated.
        var hasBlockingLatch = activeLatches.Length > 0 && _service.HasActivatableManagedProcess;
        // Only enabled hard-stop rules count toward the active-rule figure.
        var ruleCount = state.LimitRules.Count(item => item.Enabled && item.IsHardStop);
        var snapshot = state.Snapshot;
        // Picks the enabled hard-stop rule whose measurement has the highest normalized
        // utilization, skipping null utilization. With 80% and 95% the 95% rule wins; on a tie,
        // OrderByDescending keeps list order, so the earlier rule wins. With no snapshot the
        // result is null.
        var nearest = snapshot is null ? null : state.LimitRules
            .Where(item => item.Enabled && item.IsHardStop)
            .Select(item => new { Rule = item, Measurement = MeasurementFor(snapshot, item) })
            .Where(item => item.Measurement.NormalizedUtilizationPercent is not null)
            .OrderByDescending(item => item.Measurement.NormalizedUtilizationPercent)
            .Select(item => item.Rule)
            .FirstOrDefault();
        // Precedence: a blocking latch or paused queue gives the stopped label; otherwise any
        // active latch gives the restricted label; otherwise one or more rules gives the safe
        // label; otherwise the monitoring-only label. For example, a latch with no activatable
        // managed process and an unpaused queue gives the restricted label.
        var status = hasBlockingLatch || state.ManagedQueuePaused ? "شروع پردازش جدید متوقف است" : activeLatches.Length > 0 ? "محدودشده" : ruleCount > 0 ? "امن" : "فقط پایش";
        var stack = new System.Windows.Controls.StackPanel();
        stack.Children.Add(Text("محافظ مصرف", 18, true));
        var fields = new System.Windows.Controls.WrapPanel();
        fields.Children.Add(InfoField("محافظ مصرف", ruleCount > 0 ? "فعال" : "غیرفعال", 130));
        fields.Children.Add(InfoField("وضعیت", status, 130));
        fields.Children.Add(InfoField("پوشش", CoverageLabel(state.EnforcementCoverage), 230));
        fields.Children.Add(InfoField("قواعد فعال", ruleCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture), 110));
        // The threshold uses up to two decimals, so 12.5 shows as "12.5" and 12 as "12". Null is
        // passed when no nearest rule exists.
        fields.Children.Add(InfoField("نزدیک\u200Cترین حد", nearest is null ? null : $"{MetricLabel(nearest.Metric)} — {nearest.Threshold:0.##} {MetricUnit(nearest.Metric)}", 240));
        stack.Children.Add(fields);
        // The coverage note is added for every coverage kind except MonitoringOnly.
        if (state.EnforcementCoverage != AiUsage.Core.EnforcementCoverageKind.MonitoringOnly) stack.Children.Add(Text("پوشش توقف فقط برای پردازش\u200Cهای مدیریت\u200Cشده قطعی است؛ فعالیت بیرون از برنامه فقط پایش می\u200Cشود.", 11, false, true));
        return Surface(stack, 13);
    }
}
