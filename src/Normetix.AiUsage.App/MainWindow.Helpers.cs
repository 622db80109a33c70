/*
 * Nested helper classes for MainWindow that hold dialog controls, grids and filter inputs as
 * public fields, so event handlers and LINQ predicates can be plain instance methods.
 * HorizonPresetDialog rebuilds a budget draft from the selected bucket and the reserve text
 * whenever either changes, and ActivateAsync saves that draft's rules and reserve through the
 * owner's service. The two grid layout classes split the available width between columns by weight
 * on load and on resize, and SecondaryTableCheck throws when a table overflows its viewport or
 * does not fill the height. PlanPeriodEditor checks its text fields in order and saves a
 * PlanPeriod only when every check passes. Every helper reaches into the owner window's private
 * service and fields, and its fields must be assigned before any of its methods run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Normetix.AiUsage.Core;

namespace Normetix.AiUsage.App;

public sealed partial class MainWindow : Window, IDisposable
{
    private sealed partial class HorizonPresetDialog
    {
        /// <summary>
        /// draft is null whenever the last Refresh failed validation or threw, and ActivateAsync
        /// treats null as nothing to save; activating blocks a second activation while saves are
        /// still awaited.
        /// </summary>
        public MainWindow owner; public AccountSnapshot? snapshot; public int hours; public (RateBucket bucket, string kind, LimitWindow window)[] candidates; public ComboBox select; public TextBox reserve; public StackPanel details; public TextBlock feedback; public Window dialog; public HorizonBudget? draft; public bool activating;
        internal void Refresh()
        {
            // The draft and the details panel are cleared first, so an early return or caught
            // exception below leaves no stale budget on screen or in draft.
            draft = null;
            details.Children.Clear();
            // The reserve is parsed with the invariant culture and must lie in the half-open range
            // [0, 100): 0 and 99.9 are accepted, while 100 or text that does not parse shows the
            // range message and stops.
            if (!decimal.TryParse(reserve.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var safetyReserve)
                || safetyReserve < 0
                || safetyReserve >= 100)
            {
                details.Children.Add(Text("ذخیرهٔ ایمنی باید بین صفر و کمتر از صد باشد."));
                return;
            }
            // A selection must exist here; SelectedIndex of -1 would throw
            // IndexOutOfRangeException, which the catch below does not handle.
            var selected = candidates[select.SelectedIndex];
            try
            {
                // The budget is built from the snapshot's collection time and the current time,
                // the horizon in hours, the reserve and the service's token-rate estimate for the
                // same limit and kind; the InvalidOperationException caught below is what is
                // reported as quota data no longer being fresh.
                draft = SafeHorizonBudget.Create(snapshot!.Account.AccountKey, selected.bucket.LimitId, selected.kind, selected.window, snapshot.CollectedAt, DateTimeOffset.UtcNow, hours, safetyReserve, owner._service.EstimateQuotaTokenRate(selected.bucket.LimitId, selected.kind));
                details.Children.Add(Text($"سهمیهٔ باقی‌مانده: {draft.RemainingPoints:0.##}٪", 13));
                details.Children.Add(Text($"بودجهٔ امن: {draft.AllowedPoints:0.##} واحد درصد", 15, bold: true));
                details.Children.Add(Text("پایان محدودیت؛ حداکثر تا بازنشانی"));
                details.Children.Add(Technical(draft.EndsAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm"), 13));
                // Countdown returns a nullable value; if it is null, .Value throws
                // InvalidOperationException, which falls into the same stale-data catch.
                details.Children.Add(Text("زمان تا بازنشانی: " + ShortDuration(UsageMath.Countdown(selected.window.ResetsAt, DateTimeOffset.UtcNow)!.Value)));
                var estimate = draft.Estimate;
                // Without an estimate no token budget is shown, only a muted note that the
                // recorded history cannot compute a valid one.
                if (estimate is not null)
                {
                    details.Children.Add(Text($"بودجهٔ توکنی برآوردی: {draft.EstimatedTokens:N0} توکن", 13, bold: true));
                    details.Children.Add(Technical($"{estimate.TokensPerPoint:0.##} tokens/pp; n={estimate.Samples}; {estimate.Quality}", 11));
                    details.Children.Add(Technical($"{estimate.Start.LocalDateTime:MM-dd HH:mm} — {estimate.End.LocalDateTime:MM-dd HH:mm}", 11));
                }
                else
                {
                    details.Children.Add(Text("بودجهٔ توکنی قابل محاسبهٔ معتبر نیست؛ سابقهٔ موجود انتساب کامل به همین سبد را ثابت نمی‌کند.", muted: true));
                }
                details.Children.Add(Text("مبنا: سهمیهٔ رسمی. فقط جلوگیری از شروع پردازش مدیریت‌شده؛ پردازش جاری و پایش ادامه می‌یابند."));
            }
            catch (InvalidOperationException)
            {
                details.Children.Add(Text("دادهٔ سهمیه دیگر تازه نیست؛ پنجره را ببندید و تازه‌سازی کنید."));
            }
        }

        internal void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            Refresh();
        }

        internal void OnReserveChanged(object sender, TextChangedEventArgs e)
        {
            Refresh();
        }

        internal async Task ActivateAsync()
        {
            // Guard against overlapping activations, for example a second click while the saves
            // below are still awaited.
            if (activating)
            {
                return;
            }
            // Refresh runs again so the save uses the current selection and reserve text rather
            // than a draft built earlier.
            Refresh();
            if (draft is null)
            {
                return;
            }
            // If the service's current snapshot belongs to another account, or there is none,
            // nothing is saved and the user is asked to reopen the dialog.
            if (owner._service.State.Snapshot?.Account.AccountKey != snapshot!.Account.AccountKey)
            {
                feedback.Text = F("حساب تغییر کرده است؛ این پنجره را دوباره باز کنید.");
                return;
            }
            activating = true;
            feedback.Text = F("در حال ذخیره و تأیید پشتیبان شبکه…");
            try
            {
                // Saves run in order: main rule, then the optional token rule, then settings with
                // the reserve. A failure partway leaves the earlier saves in place, which is why
                // the error text asks the user to check the stored rules.
                await owner._service.SaveLimitRuleAsync(draft.Rule);
                var token = draft.TokenRule;
                if (token is not null)
                {
                    await owner._service.SaveLimitRuleAsync(token);
                }
                await owner._service.SaveSettingsAsync(owner._service.Settings with { HorizonSafetyReservePercent = draft.SafetyReserve });
                // The dialog closes and the page re-renders only after all saves succeed; on
                // failure the dialog stays open with feedback.
                dialog.Close();
                owner.RenderPage();
            }
            catch (Exception)
            {
                feedback.Text = F("فعال‌سازی کامل نشد؛ وضعیت قواعد ذخیره‌شده را بررسی کنید.");
            }
            finally
            {
                // Cleared in finally so the user can retry after a failure.
                activating = false;
            }
        }
    }
    /// <summary>
    /// Rewrites the nearest-reset line and the data-health line from the owner's service state on
    /// each Update call with the supplied time.
    /// </summary>
    private sealed class ResetHealthTicker
    {
        public (string metricName, string bucketKind, LimitWindow window)[] resets;
        public TextBlock reset;
        public MainWindow owner;
        public TextBlock health;
        public RollingTokenActivity rolling;
        internal void Update(DateTimeOffset now)
        {
            // Only resets whose countdown is strictly positive count; the earliest ResetsAt wins.
            // With none left, FirstOrDefault yields a default tuple whose window is null, which
            // the next line checks.
            var nearest = resets.Where(x => UsageMath.Countdown(x.window.ResetsAt, now) is { TotalSeconds: > 0 })
                .OrderBy(x => x.window.ResetsAt).FirstOrDefault();
            // When the owner is in sanitized mode the metric name is replaced with the literal
            // "quota".
            reset.Text = nearest.window is null ? F("نزدیک‌ترین بازنشانی: در دسترس نیست") : F($"نزدیک‌ترین بازنشانی: ") + (owner._sanitized ? "quota" : nearest.metricName) + F($" / {nearest.bucketKind}؛ ") + ShortDuration(UsageMath.Countdown(nearest.window.ResetsAt, now)!.Value);
            var last = owner._service.State.LastSuccess;
            // Health text is assembled from the last successful fetch time and its age (or a
            // not-available note when null), then paused, live or not-live connection state, then
            // whether the rolling twelve-hour activity is available; its origin goes into the
            // tooltip.
            health.Text = F("سلامت داده‌ها: آخرین دریافت موفق ") + DateText(last) + F("؛ عمر داده: " + (last is { } value ? ShortDuration(now - value) : "ناموجود") + (owner._service.Settings.Paused ? "؛ پایش متوقف" : owner._service.State.Connection == ConnectionState.Live ? "؛ اتصال زنده" : "؛ اتصال غیرزنده") + (!rolling.IsAvailable ? "؛ دوازده‌ساعته: افزایش قابل‌انتساب معتبر ثبت نشده" : "؛ دوازده‌ساعته تا آخرین بازهٔ قابل‌شمارش"));
            health.ToolTip = owner.OriginTooltip(rolling.Origin);
            var durable = owner._service.State.StorageHealth;
            // Storage status is appended only when reported; any status other than "connected" is
            // shown as disconnected with writing stopped.
            if (durable is not null)
            {
                health.Text += F(durable.Status == "connected" ? "؛ دادهٔ پایدار: متصل" : "؛ دادهٔ پایدار: قطع؛ نوشتن متوقف");
            }
        }
    }
    private sealed class UpcomingResetFilter
    {
        public DateTimeOffset now;
        /// <summary>
        /// Same rule as the ticker: a countdown of exactly zero, a negative one or a null one is
        /// not upcoming.
        /// </summary>
        internal bool IsUpcoming((string metricName, string bucketKind, LimitWindow window) x)
        {
            return UsageMath.Countdown(x.window.ResetsAt, now) is { TotalSeconds: > 0 };
        }
    }
    private sealed class ChatGridLayout
    {
        public DataGrid grid;
        public Dictionary<int, double> weights;
        public MainWindow owner;
        /// <summary>
        /// Weights are keyed by column index, so columns missing from the dictionary keep their
        /// width. Usable width is the grid width less the scroll bar and 6 pixels, at least 1; with
        /// 606 usable and weights {0:2, 1:1} the columns get 404 and 202. Flooring keeps the sum at
        /// or below the usable width.
        /// </summary>
        internal void ResizeColumns()
        {
            // Before layout ActualWidth is 0, so the resize waits for Loaded or SizeChanged.
            if (grid.ActualWidth <= 0)
                return;
            var usable = Math.Max(1, grid.ActualWidth - SystemParameters.VerticalScrollBarWidth - 6);
            foreach (var item in weights)
            {
                var width = Math.Floor(usable * item.Value / weights.Values.Sum());
                grid.Columns[item.Key].Width = new DataGridLength(width);
            }
        }

        internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ResizeColumns();
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            ResizeColumns();
        }

        internal async void OnCellMouseDown(object sender, MouseButtonEventArgs args)
        {
            // The click source is usually an element inside the cell, so the walk climbs the
            // visual tree until it reaches a DataGridCell or runs out of parents.
            var parent = args.OriginalSource as DependencyObject;
            while (parent is not null && parent is not DataGridCell)
            {
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }
            // Only first-column cells bound to a ChatRow open the conversation; the press is
            // marked handled before the details are awaited.
            if (parent is DataGridCell c && c.Column == grid.Columns[0] && c.DataContext is ChatRow row)
            {
                args.Handled = true;
                await owner.OpenConversationDetailsAsync(row.Thread.Id);
            }
        }
    }
    private sealed class WeightedGridLayout
    {
        public DataGrid grid;
        public double[] weights;
        /// <summary>
        /// Unlike ChatGridLayout, every column is sized, so weights needs at least as many entries
        /// as the grid has columns. With 306 usable and weights [1, 2] the widths are 102 and 204.
        /// </summary>
        internal void ResizeColumns()
        {
            if (grid.ActualWidth <= 0)
                return;
            var usable = Math.Max(1, grid.ActualWidth - SystemParameters.VerticalScrollBarWidth - 6);
            for (var i = 0; i < grid.Columns.Count; i++)
                grid.Columns[i].Width = Math.Floor(usable * weights[i] / weights.Sum());
        }

        internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ResizeColumns();
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            ResizeColumns();
        }
    }
    private sealed class SecondaryTableCheck
    {
        public MainWindow owner;
        public DataGrid table;
        public Func<DataGridCell, bool> isFirstColumn;
        /// <summary>
        /// Forces a layout pass, then accepts only a column total between 40 pixels under and 1
        /// pixel over the table width, no horizontally scrollable inner ScrollViewer, an unset
        /// (NaN) Height and a page host that is not itself a ScrollViewer. Any other result throws
        /// InvalidOperationException.
        /// </summary>
        internal void Verify()
        {
            owner.UpdateLayout();
            var sum = table.Columns.Sum(c => c.ActualWidth);
            if (sum > table.ActualWidth + 1 || sum < table.ActualWidth - 40
                || VisualChildren<System.Windows.Controls.ScrollViewer>(table).Any(s => s.ScrollableWidth > 1))
                throw new InvalidOperationException("A responsive secondary table does not fit its viewport.");
            if (!double.IsNaN(table.Height) || owner._pageHost.Content is System.Windows.Controls.ScrollViewer)
                throw new InvalidOperationException("The secondary table does not fill available height.");
        }

        internal bool IsFirstColumn(DataGridCell c)
        {
            return c.Column == table.Columns[0];
        }
    }
    private sealed class ComparisonFilter
    {
        public MainWindow owner;
        public AccountSnapshot snapshot;
        public ResolvedUsageInterval resolved;
        internal bool IsComparisonBucket(RateBucket item)
        {
            return item.LimitId == owner._comparisonBucketId;
        }

        /// <summary>
        /// An event matches when it has the snapshot's account and falls in the half-open interval:
        /// StartUtc inclusive, EndUtc exclusive.
        /// </summary>
        internal bool IsInInterval(TokenUsageEvent item)
        {
            return item.AccountKey == snapshot.Account.AccountKey && item.TimestampUtc >= resolved.StartUtc && item.TimestampUtc < resolved.EndUtc;
        }
    }
    private sealed class RuleStatusFilter
    {
        public DateTimeOffset now;
        public HashSet<string> activeOverrides;
        public MainWindow owner;
        public AccountSnapshot snapshot;
        internal bool IsActiveOverride(UsageOverride item)
        {
            return item.IsActive(now);
        }

        internal bool IsLatchHolding(PolicyLatch latch)
        {
            // A latch still holds when active and either has no release time or the release time
            // is still ahead of now.
            return latch.Active && (latch.ReleaseAtUtc is null || now < latch.ReleaseAtUtc);
        }

        internal bool IsNotOverridden(PolicyLatch latch)
        {
            // Overrides are matched to latches by rule id, so any active override for a rule hides
            // its latch.
            return !activeOverrides.Contains(latch.RuleId);
        }

        internal (LimitRule Rule, MetricMeasurement Measurement) Measure(LimitRule rule)
        {
            // The measurement uses only the snapshot; both optional arguments are passed as null.
            return (rule, owner._service.MeasureRule(rule, snapshot, null, null));
        }
    }
    private sealed class PlanPeriodEditor
    {
        public TextBox start;
        public TextBox end;
        public MainWindow owner;
        public TextBox name;
        public TextBox tier;
        public TextBox currency;
        public TextBox source;
        public TextBox multiplier;
        public TextBox price;
        public PlanPeriod? current;
        public Window dialog;
        internal async Task SaveAsync()
        {
            // Start must parse and a non-blank end must parse too; a blank end means an open-ended
            // period.
            if (!TryTehranDate(start.Text, out var periodStart) || (!string.IsNullOrWhiteSpace(end.Text) && !TryTehranDate(end.Text, out _)))
            {
                owner.ShowMessage("تاریخ شروع یا پایان معتبر نیست.", "دوره ذخیره نشد", MessageBoxImage.Warning);
                return;
            }
            DateTimeOffset? periodEnd = null;
            if (!string.IsNullOrWhiteSpace(end.Text))
            {
                // The result is ignored because the end text was already validated above.
                TryTehranDate(end.Text, out var ended);
                periodEnd = ended;
            }
            // The end must be strictly later than the start; an equal instant is rejected.
            if (periodEnd is { } bounded && bounded <= periodStart)
            {
                owner.ShowMessage("پایان دوره باید پس از شروع باشد.", "دوره ذخیره نشد", MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(tier.Text) || string.IsNullOrWhiteSpace(currency.Text) || string.IsNullOrWhiteSpace(source.Text))
            {
                owner.ShowMessage("نام، سطح، واحد پول و منبع طرح لازم است.", "دوره ذخیره نشد", MessageBoxImage.Warning);
                return;
            }
            decimal? parsedMultiplier = null;
            if (!string.IsNullOrWhiteSpace(multiplier.Text))
            {
                // Multiplier is optional; when given it must be greater than zero, so 0 is
                // rejected.
                if (!decimal.TryParse(multiplier.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value) || value <= 0)
                {
                    owner.ShowMessage("ضریب طرح باید یک عدد مثبت باشد.", "دوره ذخیره نشد", MessageBoxImage.Warning);
                    return;
                }
                parsedMultiplier = value;
            }
            decimal? parsedPrice = null;
            if (!string.IsNullOrWhiteSpace(price.Text))
            {
                // Price is optional and may be zero, but not negative.
                if (!decimal.TryParse(price.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value) || value < 0)
                {
                    owner.ShowMessage("مبلغ اشتراک باید یک عدد نامنفی باشد.", "دوره ذخیره نشد", MessageBoxImage.Warning);
                    return;
                }
                parsedPrice = value;
            }
            // Currency is trimmed and upper-cased before checking, so " usd " becomes "USD"; it
            // must be 3 to 8 characters, all letters by char.IsLetter.
            var billingCurrency = currency.Text.Trim().ToUpperInvariant();
            if (billingCurrency.Length is < 3 or > 8 || billingCurrency.Any(character => !char.IsLetter(character)))
            {
                owner.ShowMessage("واحد پول باید یک کد حرفی معتبر باشد.", "دوره ذخیره نشد", MessageBoxImage.Warning);
                return;
            }
            // Editing keeps the existing Id while a new period gets a fresh GUID; the account key
            // is empty when the service has no snapshot.
            var planPeriod = new PlanPeriod
            {
                Id = current?.Id ?? Guid.NewGuid().ToString("N"),
                AccountKey = owner._service.State.Snapshot?.Account.AccountKey ?? "",
                PlanName = name.Text.Trim(),
                PlanTier = tier.Text.Trim(),
                PlanMultiplier = parsedMultiplier,
                StartUtc = periodStart,
                EndUtc = periodEnd,
                SubscriptionPrice = parsedPrice,
                BillingCurrency = billingCurrency,
                PlanSource = source.Text.Trim(),
                ConfirmationTimestampUtc = DateTimeOffset.UtcNow,
                Origin = DataOrigin.UserConfigured("user-confirmed plan period", DateTimeOffset.UtcNow, "Renewal was not inferred from quota reset timestamps."),
            };
            // The dialog result, close and page re-render follow only after the save finishes.
            await owner._service.SavePlanPeriodAsync(planPeriod);
            dialog.DialogResult = true;
            dialog.Close();
            owner.RenderPage();
        }

        internal void Cancel()
        {
            dialog.Close();
        }
    }
    private sealed partial class cf
    {
        public MainWindow owner;
        public AccountSnapshot? snapshot;
        public RateBucket bucket;
        public string kind;
    }
}
