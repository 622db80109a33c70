/*
 * Builds the technical comparison section of the main window and the UsageComparison it displays.
 * BuildCurrentComparison reads the _comparison* selection fields shared with the rest of the class
 * and the snapshot for the selected bucket and window. It resolves an interval and measures three
 * metrics over that same interval against enabled limit rules: quota points from rate-limit
 * history, tokens from the activity counter, and API-equivalent USD priced from recent token
 * events. The Build* rendering methods only read the finished comparison and turn it into stacked
 * panels, bars and rows.
 */
using Normetix.AiUsage.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Normetix.AiUsage.App;

public sealed partial class MainWindow : Window, IDisposable
{
  /// <summary>
  /// The order of Add calls sets the vertical order on screen, so controls appear above the plan
  /// summary, bars, table, timing and coverage.
  /// </summary>
  private UIElement BuildTechnicalComparisonDetails(UsageComparison comparison, PlanPeriod? plan)
  {
    StackPanel stack = new();
    stack.Children.Add(BuildComparisonControls());
    stack.Children.Add(BuildActivePlanSummary(plan));
    stack.Children.Add(BuildComparisonBars(comparison));
    stack.Children.Add(BuildComparisonTable(comparison));
    stack.Children.Add(BuildPeriodTiming(comparison));
    stack.Children.Add(BuildCoverageSummary(comparison));
    return stack;
  }
  /// <summary>
  /// Yields at most two summaries per bucket, in snapshot order with primary before secondary. A
  /// bucket with neither window yields nothing.
  /// </summary>
  private IEnumerable<QuotaWindowSummary> QuotaWindowSummaries(AccountSnapshot snapshot)
  {
    foreach (RateBucket bucket in snapshot.Buckets)
    {
      if (bucket.Primary != null) yield return QuotaWindowSummary.From(bucket.LimitId, "primary", "اصلی", bucket.Primary);
      if (bucket.Secondary != null) yield return QuotaWindowSummary.From(bucket.LimitId, "secondary", "دوم", bucket.Secondary);
    }
  }
  /// <summary>
  /// History is matched ordinally on the snapshot's account key, the row's bucket and its window
  /// kind, then forecast at the current UTC time. If there is no snapshot, the key compared is
  /// null, so only entries with a null AccountKey match.
  /// </summary>
  private decimal? RiskWindowRate(QuotaWindowSummary row)
  {
    return (decimal?)UsageMath.BuildForecast(_service.State.History.Where(item =>
      string.Equals(item.AccountKey, _service.State.Snapshot?.Account.AccountKey, StringComparison.Ordinal)
      && string.Equals(item.LimitId, row.Bucket, StringComparison.Ordinal)
      && string.Equals(item.WindowKind, row.WindowKind, StringComparison.Ordinal)),
      DateTimeOffset.UtcNow).PercentPerHour;
  }
  /// <summary>
  /// The general branch gives 2880 → "2d", 120 → "2h" and 90 → "90m". A null, zero or negative
  /// duration falls back to the caller's label.
  /// </summary>
  private static string WindowLabel(LimitWindow window, string fallback)
  {
    if (window.WindowDurationMins == 300) return "5h";
    if (window.WindowDurationMins == 10_080) return "7d";
    if (window.WindowDurationMins is long minutes && minutes > 0)
    {
      if (minutes % 1_440 == 0) return $"{minutes / 1_440}d";
      if (minutes % 60 == 0) return $"{minutes / 60}h";
      return $"{minutes}m";
    }
    return fallback;
  }
  private UsageComparison BuildCurrentComparison(AccountSnapshot snapshot)
  {
    // An id matching no bucket leaves both bucket and window null. Quota then ends up with no
    // observed points and a Missing origin.
    var selectedBucket = snapshot.Buckets.FirstOrDefault(item => item.LimitId == _comparisonBucketId);
    // Any kind other than "secondary", including null, selects the primary window.
    var selectedWindow = _comparisonWindowKind == "secondary"
      ? selectedBucket?.Secondary
      : selectedBucket?.Primary;
    // Drafts that TryTehranDate cannot parse become null instead of failing. A recurrence length
    // of zero or less means no recurrence, and positive values are hours.
    var selection = new UsageIntervalSelection
    {
      Kind = _comparisonInterval,
      Length = _comparisonRollingLength,
      CustomStartUtc = TryTehranDate(_comparisonCustomStartDraft, out var customStart) ? customStart : null,
      CustomEndUtc = TryTehranDate(_comparisonCustomEndDraft, out var customEnd) ? customEnd : null,
      RecurrenceAnchorUtc = TryTehranDate(_comparisonRecurrenceAnchorDraft, out var recurrenceAnchor) ? recurrenceAnchor : null,
      RecurrenceLength = _comparisonRecurrenceLength > 0 ? TimeSpan.FromHours(_comparisonRecurrenceLength) : null,
      QuotaBucketId = selectedBucket?.LimitId,
      QuotaWindowKind = _comparisonWindowKind,
      TimeZoneId = "Asia/Tehran"
    };
    var resolved = UsagePolicyMath.ResolveInterval(
      selection, DateTimeOffset.UtcNow, _service.State.ActivePlanPeriod, selectedWindow);
    // When the interval cannot be resolved, only identity, the official percent, a quality note,
    // receipt time and coverage are filled. The three measurements keep their defaults.
    if (resolved.Label == "unavailable")
    {
      return new UsageComparison
      {
        Interval = resolved,
        QuotaBucketId = selectedBucket?.LimitId,
        QuotaWindowKind = _comparisonWindowKind,
        OfficialCurrentPercent = (decimal?)selectedWindow?.UsedPercent,
        DataQuality = "داده کافی نیست",
        LastReceivedAtUtc = snapshot.CollectedAt,
        Coverage = _service.State.EnforcementCoverage
      };
    }
    // Without a bucket, the tuple (null, false) means no used points and incomplete coverage.
    var quotaObserved = selectedBucket == null
      ? (null, false)
      : UsagePolicyMath.ObservedQuotaPoints(
          _service.State.History, snapshot.Account.AccountKey, selectedBucket.LimitId,
          _comparisonWindowKind, resolved.StartUtc, resolved.EndUtc);
    // The origin is "Incomplete" when history does not cover the interval boundaries. The note
    // says zero is not assumed for the uncovered part.
    var quotaOrigin = quotaObserved.UsedPoints is decimal
      ? new DataOrigin
      {
        Kind = quotaObserved.CompleteBoundaryCoverage ? "Calculated from official snapshots" : "Incomplete",
        Source = "account/rateLimits/read snapshots",
        CollectedAt = snapshot.CollectedAt,
        Formula = "sum nonnegative used-percent deltas independently within each official reset segment",
        Note = quotaObserved.CompleteBoundaryCoverage ? null : "بخشی از بازه پیش از نخستین نمونهٔ محلی قرار دارد؛ مقدار صفر فرض نشده است."
      }
      : DataOrigin.Missing("window_observations", "برای مرزهای بازهٔ انتخابی سابقهٔ سهمیه کافی نیست.");
    var tokenObserved = UsagePolicyMath.CounterChange(
      _service.State.ActivityHistory, snapshot.Account.AccountKey, resolved.StartUtc, resolved.EndUtc);
    // Only enabled rules count. The quota limit is scoped to the selected bucket and window, while
    // token and cost limits pass null for both.
    var rules = _service.State.LimitRules.Where(rule => rule.Enabled).ToArray();
    var quotaLimit = RuleLimit(rules, UsageMetricKind.QuotaPercentagePointsConsumed, selectedBucket?.LimitId, _comparisonWindowKind, selection);
    var tokenLimit = RuleLimit(rules, UsageMetricKind.TotalTokens, null, null, selection);
    var costLimit = RuleLimit(rules, UsageMetricKind.ApiEquivalentUsd, null, null, selection);
    var quotaPoints = UsageComparisonCalculator.Measure(
      UsageMetricKind.QuotaPercentagePointsConsumed, quotaObserved.UsedPoints, quotaLimit, "pp",
      quotaObserved.CompleteBoundaryCoverage, quotaOrigin, resolved);
    MetricMeasurement tokenMeasure;
    // Both bounds are needed. The reported value exists only for an exact count, but Remaining and
    // utilization always use the maximum. Example: limit 1000 and max 1200 give Remaining 0 and
    // 120%. A zero limit gives Remaining 0 and no utilization.
    if (tokenObserved.Delta is { } tokenMin && tokenObserved.MaximumDelta is { } tokenMax)
    {
      decimal? tokenUsed = tokenObserved.Exact ? tokenMin : null;
      tokenMeasure = UsageComparisonCalculator.Measure(
        UsageMetricKind.TotalTokens, tokenUsed, tokenLimit, "tokens", tokenObserved.Exact,
        tokenObserved.Origin, resolved) with
      {
        Minimum = tokenMin,
        Maximum = tokenMax,
        Remaining = tokenLimit is { } allowed ? Math.Max(0m, allowed - tokenMax) : null,
        NormalizedUtilizationPercent = tokenLimit is > 0 ? tokenMax / tokenLimit.Value * 100m : null
      };
    }
    else
      tokenMeasure = new MetricMeasurement
      {
        Metric = UsageMetricKind.TotalTokens,
        Unit = "tokens",
        Origin = tokenObserved.Origin
      };
    // Events are kept for the snapshot's account within the half-open range [StartUtc, EndUtc).
    var events = _service.State.RecentTokenEvents.Where(item =>
      item.AccountKey == snapshot.Account.AccountKey
      && item.TimestampUtc >= resolved.StartUtc
      && item.TimestampUtc < resolved.EndUtc).ToArray();
    // No events gives Unavailable, all exact gives Exact, and any estimated event makes the mode
    // mixed. Only an Exact result from PriceEvents is passed to Measure as exact.
    var mode = events.Length == 0 ? CostCalculationMode.Unavailable
      : events.All(item => item.Exact) ? CostCalculationMode.Exact : CostCalculationMode.MixedExactAndEstimated;
    var cost = UsageComparisonCalculator.PriceEvents(events, _service.State.PricingProfiles, mode);
    var costMeasure = UsageComparisonCalculator.Measure(
      UsageMetricKind.ApiEquivalentUsd, cost.ApiEquivalentCost, costLimit, "USD",
      cost.Mode == CostCalculationMode.Exact, cost.Origin, resolved);
    // The span runs from the interval start to the forecast end and exists only when that end lies
    // after the start.
    var forecastSpan = resolved.ForecastEndUtc is { } forecast && forecast > resolved.StartUtc
      ? forecast - resolved.StartUtc : (TimeSpan?)null;
    // Elapsed share of the span, clamped to 0–1. Example: a 10 h span with 2.5 h elapsed gives
    // 0.25. A 40 pp limit then expects 10 pp by now, and 14 pp used gives a trend difference of
    // +4.
    var intervalFraction = forecastSpan is { TotalSeconds: > 0 } span
      ? Math.Clamp((decimal)resolved.Elapsed.TotalSeconds / (decimal)span.TotalSeconds, 0m, 1m) : (decimal?)null;
    // RemainingTime is set only when the forecast end lies beyond the interval end. DataQuality
    // reports complete only when quota coverage, the token count and the cost mode are all exact.
    return new UsageComparison
    {
      Interval = resolved,
      QuotaBucketId = selectedBucket?.LimitId,
      QuotaWindowKind = _comparisonWindowKind,
      OfficialCurrentPercent = (decimal?)selectedWindow?.UsedPercent,
      QuotaPoints = quotaPoints,
      Tokens = tokenMeasure,
      ApiEquivalentUsd = costMeasure,
      ExpectedUsageByNow = quotaLimit is { } limitValue && intervalFraction is { } fraction
        ? limitValue * fraction : null,
      SafeTrendDifference = quotaPoints.Value is { } used && quotaLimit is not null && intervalFraction is { } intervalFractionValue
        ? used - quotaLimit.Value * intervalFractionValue : null,
      RemainingTime = resolved.ForecastEndUtc is { } forecastEnd
        && forecastEnd > resolved.EndUtc
        ? forecastEnd - resolved.EndUtc : null,
      DataQuality = quotaObserved.CompleteBoundaryCoverage && tokenObserved.Exact && cost.Mode == CostCalculationMode.Exact
        ? "کامل برای رکوردهای موجود" : "ناقص؛ منشأ هر ردیف را بررسی کنید",
      LastReceivedAtUtc = snapshot.CollectedAt,
      Coverage = _service.State.EnforcementCoverage
    };
  }

  /// <summary>
  /// With no plan, a notice and a Missing origin replace the fields. The editor button is added in
  /// both cases and receives the plan, which may be null.
  /// </summary>
  private UIElement BuildActivePlanSummary(PlanPeriod? plan)
  {
    StackPanel stack = new();
    stack.Children.Add(Text("دوره فعال اشتراک", 16, true));
    if (plan == null)
    {
      stack.Children.Add(Text(
        "تاریخ رسمی دوره یا مقدار تأییدشدهٔ کاربر در دسترس نیست؛ تاریخ بازنشانی سهمیه به‌عنوان تمدید اشتراک استفاده نمی‌شود.",
        12));
      stack.Children.Add(Origin(DataOrigin.Missing("plan_periods")));
    }
    else
    {
      WrapPanel row = new();
      row.Children.Add(InfoField("نام طرح", plan.PlanName, 150));
      // Tier and multiplier (multiplier formatted with invariant culture) are joined with " / ",
      // skipping null or blank parts.
      row.Children.Add(InfoField("سطح و ضریب", string.Join(" / ", new[] { plan.PlanTier, plan.PlanMultiplier?.ToString(System.Globalization.CultureInfo.InvariantCulture) }.Where(value => !string.IsNullOrWhiteSpace(value))), 170));
      row.Children.Add(InfoField("شروع دوره", DateText(plan.StartUtc), 190));
      row.Children.Add(InfoField("پایان یا تمدید", DateText(plan.EndUtc), 190));
      // Price shows two decimals followed by the currency. With no price, InfoField receives null.
      row.Children.Add(InfoField("مبلغ اشتراک", plan.SubscriptionPrice is { } amount ? $"{amount:0.00} {plan.BillingCurrency}" : null, 150));
      row.Children.Add(InfoField("منبع طرح", plan.PlanSource, 220));
      stack.Children.Add(row);
      stack.Children.Add(Origin(CurrentOrigin(plan.Origin)));
    }
    stack.Children.Add(Button(
      "ثبت یا اصلاح دورهٔ تأییدشده",
      () => BuildPlanEditorDialog(plan),
      "ثبت دورهٔ اشتراک بدون استنتاج از بازنشانی سهمیه"));
    return Surface(stack, 18);
  }

  /// <summary>
  /// Each bar uses its own measurement's normalized percent, so the three are not scaled against
  /// each other. The Tag string labels the panel.
  /// </summary>
  private UIElement BuildComparisonBars(UsageComparison comparison)
  {
    StackPanel stack = new();
    stack.Children.Add(Text("مصرف نسبت به حد انتخاب‌شده", 17, true));
    stack.Children.Add(Text(
      "این سه درصد صرفاً نرمال‌سازی دیداری‌اند و به معنی درصد رسمی یک سهمیهٔ ماهانه نیستند.",
      11, false, true));
    stack.Children.Add(Text(
      "مصرف انباشتهٔ پنجرهٔ انتخابی: " + MetricUsed(comparison.QuotaPoints) + "؛ واحد pp، مستقل از درصد فعلی سهمیه",
      12));
    stack.Children.Add(ComparisonBar("سهمیه", comparison.QuotaPoints));
    stack.Children.Add(ComparisonBar("تعداد توکن", comparison.Tokens));
    stack.Children.Add(ComparisonBar("هزینه دلاری", comparison.ApiEquivalentUsd));
    stack.Tag = "three-independent-comparison-bars";
    return Surface(stack, 18);
  }
  private UIElement ComparisonBar(string title, MetricMeasurement measurement)
  {
    // The grid is left-to-right with a star column for the bar and a fixed 150 px label column.
    // The inner stacks switch back to right-to-left for their text.
    Grid grid = new()
    { FlowDirection = FlowDirection.LeftToRight, Margin = new Thickness(0, 7, 0, 7) };
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });

    StackPanel visualStack = new()
    { FlowDirection = FlowDirection.RightToLeft };
    // The value is clamped to 0–100, so 130% draws a full bar. A null percent hides the bar.
    ProgressBar bar = new()
    {
      Minimum = 0,
      Maximum = 100,
      Value = (double)Math.Clamp(measurement.NormalizedUtilizationPercent ?? 0m, 0m, 100m),
      Height = 9,
      FlowDirection = FlowDirection.LeftToRight,
      Visibility = measurement.NormalizedUtilizationPercent is null ? Visibility.Collapsed : Visibility.Visible
    };
    // Bar colour is danger at 100 or more, warning at 90 or more, and accent otherwise, including
    // when there is no data.
    bar.SetResourceReference(
      Control.ForegroundProperty,
      measurement.NormalizedUtilizationPercent is >= 100
        ? "DangerBrush"
        : measurement.NormalizedUtilizationPercent is >= 90
          ? "WarningBrush"
          : "AccentBrush");
    bar.SetResourceReference(Control.BackgroundProperty, "BorderBrush");
    AutomationProperties.SetName(
      bar,
      F(title + "؛ مصرف نسبت به حد انتخاب‌شده"));
    visualStack.Children.Add(bar);
    // The state text has thresholds at 100, 90 and 75, plus a separate text for no data. Its
    // colour switches to warning from 75, so 80% shows an accent bar with warning-coloured text.
    TextBlock state = Text(
      measurement.NormalizedUtilizationPercent is { } normalizedState ? normalizedState >= 100
        ? "■ پردازش متوقف شده است"
        : normalizedState >= 90 ? "▲ نزدیک توقف"
          : normalizedState >= 75 ? "◆ در آستانه حد" : "● ایمن" : "◇ داده کافی نیست",
      11,
      true);
    state.SetResourceReference(
      TextBlock.ForegroundProperty,
      measurement.NormalizedUtilizationPercent is >= 100
        ? "DangerBrush"
        : measurement.NormalizedUtilizationPercent is >= 75
          ? "WarningBrush"
          : measurement.NormalizedUtilizationPercent is not null
            ? "SuccessBrush" : "MutedBrush");
    visualStack.Children.Add(state);
    grid.Children.Add(visualStack);
    StackPanel labels = new() { FlowDirection = FlowDirection.RightToLeft };
    labels.Children.Add(Text(title, 12, true));
    // Invariant formatting with up to two decimals, e.g. 87.456 → "87.46%". No value shows a dash.
    labels.Children.Add(Technical(measurement.NormalizedUtilizationPercent is { } value ? value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%" : "—", 12, false));
    Grid.SetColumn(labels, 1);
    grid.Children.Add(labels);
    return grid;
  }

  private UIElement BuildComparisonTable(UsageComparison comparison)
  {
    StackPanel stack = new();
    stack.Children.Add(Text("ردیف‌های قابل مقایسه در همان بازه", 17, true));
    // The quota row puts the official current percent before the accumulated pp value when a
    // percent is present.
    stack.Children.Add(ComparisonMetricRow(
      "سهمیه رسمی",
      comparison.QuotaPoints,
      comparison.OfficialCurrentPercent is { } officialPercent
        ? $"{officialPercent:0.##}% رسمی؛ {MetricUsed(comparison.QuotaPoints)}"
        : MetricUsed(comparison.QuotaPoints)));
    stack.Children.Add(ComparisonMetricRow(
      "توکن",
      comparison.Tokens,
      MetricUsed(comparison.Tokens)));
    stack.Children.Add(ComparisonMetricRow(
      "هزینه معادل رابط برنامه‌نویسی",
      comparison.ApiEquivalentUsd,
      MetricUsed(comparison.ApiEquivalentUsd)));
    // The real API cost row is always shown as unavailable with a Missing origin, independent of
    // the comparison.
    stack.Children.Add(Text("هزینه واقعی رابط برنامه‌نویسی", 12, true));
    stack.Children.Add(Text(
      "در دسترس نیست؛ منبع رسمی صورتحساب یا رکورد دقیق درخواست مستقل دریافت نشده است. این مقدار با مبلغ اشتراک و هزینهٔ معادل یکی نیست.",
      11,
      false,
      true));
    stack.Children.Add(Origin(DataOrigin.Missing("official API billing source")));
    return Surface(stack, 18);
  }
}
