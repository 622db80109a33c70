using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Normetix.AiUsage.Core;

namespace Normetix.AiUsage.App;

// Row types the tables bind to. Every shown value is text; a missing value stays null and the
// column shows "not available" instead of zero.
public sealed partial class MainWindow
{
    private abstract class Row
    {
        protected Row(DataOrigin origin)
        {
            Provenance = origin.PersianLabel;
            // When a note is present, it goes on its own line below the label and the source.
            Tooltip = F(origin.PersianLabel + " — " + origin.Source + (origin.Note is null ? "" : "\n" + origin.Note));
        }

        public string? Tokens { get; init; }
        public string Provenance { get; }
        public string Tooltip { get; }
    }

    private class ThreadRow(ThreadInfo thread, int depth, DataOrigin origin) : Row(origin)
    {
        public ThreadInfo Thread { get; } = thread;
        /// <summary>
        /// The left margin grows by 18 for each nesting level: depth 0 gives 9 and depth 2 gives
        /// 45.
        /// </summary>
        public Thickness Indent { get; } = new(9 + depth * 18, 4, 9, 4);
        public FontWeight Weight { get; } = depth == 0 ? FontWeights.SemiBold : FontWeights.Normal;
    }

    private sealed class ChatRow : ThreadRow
    {
        public ChatRow(ThreadInfo thread, ModelRecommendation recommendation, string? recommendedModelDisplay, int depth, bool contextOnly, bool applyRunning, DataOrigin origin)
            : base(thread, depth, origin)
        {
            Recommendation = recommendation;
            RecommendedModelDisplay = recommendedModelDisplay;
            ContextOnly = contextOnly;
            Tokens = Number(thread.Tokens?.Total);
            // The comparison ignores case, and two nulls count as equal. So a recommendation with
            // no model or effort matches a thread that has none.
            var changes = !string.Equals(recommendation.Model, thread.Model, StringComparison.OrdinalIgnoreCase) || !string.Equals(recommendation.ReasoningEffort, thread.ReasoningEffort, StringComparison.OrdinalIgnoreCase);
            // Apply needs an available recommendation that changes the model or the effort. Review
            // is offered only when apply is not, the recommendation is unavailable, and the thread
            // is neither archived nor internal auto-review. The two never hold together.
            CanApply = recommendation.IsAvailable && !contextOnly && changes;
            CanReview = !CanApply && !contextOnly && !recommendation.IsAvailable && !thread.IsArchived && !thread.IsInternalAutoReview;
            // A running apply turns off every row's action but keeps CanApply and CanReview, so
            // the action label stays the same.
            CanAct = !applyRunning && (CanApply || CanReview);
        }

        public ModelRecommendation Recommendation { get; }
        public string? RecommendedModelDisplay { get; }
        public bool ContextOnly { get; }
        public bool CanApply { get; }
        public bool CanReview { get; }
        public bool CanAct { get; }
        public long? Tokens72Value { get; init; }
        public string ThreadId => Thread.Id;
        public string Title => Thread.Title;
        public string? Tokens72 => Number(Tokens72Value);
        public string? Model => Thread.Model is null ? null : Thread.Model + (Thread.ReasoningEffort is null ? "" : " / " + Thread.ReasoningEffort);
        public string Updated => DateText(Thread.UpdatedAt);
        public string Status => StatusText(Thread.IsArchived ? "archived" : Thread.Status);
        public string? Project => Thread.Project;
        public string Source => Thread.Source;
        public string TokenTooltip => Thread.Tokens is { } tokens ? F(tokens.Origin.PersianLabel + (tokens.MayIncludeInheritedHistory ? " — ممکن است سابقهٔ به‌ارث‌رسیده را شامل شود." : "")) : F("در دسترس نیست");
        public string RecommendedModel => RecommendedModelDisplay ?? Recommendation.Model ?? F("پیشنهادی نیست");
        public string RecommendedEffort => Recommendation.ReasoningEffort is null ? "" : RecommendationEffort(Recommendation.ReasoningEffort);
        public string RecommendationAction => CanApply ? F("اعمال") : CanReview ? F("بررسی دوباره") : F("بدون تغییر");
        public string RecommendationTooltip => RecommendationReason(Recommendation.ReasonCode);
        public string RecommendationAccessibleName => F(RecommendationAction + " — " + Title);
    }

    private sealed class HistoryRow(string period, string limitId, string windowKind, WindowObservation[] observations)
        : Row(new DataOrigin { Kind = "Calculated from official snapshots", Source = "account/rateLimits/read", CollectedAt = observations.LastOrDefault()?.At })
    {
        public string Period { get; } = period;
        public string Bucket { get; } = limitId;
        public string Window { get; } = windowKind;
        public int Count { get; } = observations.Length;
        public string First { get; } = Percent(observations.FirstOrDefault()?.UsedPercent);
        public string Last { get; } = Percent(observations.LastOrDefault()?.UsedPercent);
        // This is the percentage-point difference between the last and first observation, e.g. 40
        // then 55 gives 15. Fewer than two observations show a dash, and a null percent at either
        // end yields null.
        public string Change { get; } = observations.Length < 2 ? "—" : Percent(observations[^1].UsedPercent - observations[0].UsedPercent);
    }

    private sealed class DailyRow(DailyTokenBucket day, DataOrigin origin) : Row(origin)
    {
        public string Date { get; } = day.StartDate;
        /// <summary>
        /// This hides the base Tokens. The base value is never set for this row type, and the same
        /// holds for TurnRow and RunRow.
        /// </summary>
        public new string? Tokens { get; } = Number(day.Tokens);
    }

    private sealed class ScheduleRow(ScheduleInfo schedule, DataOrigin origin) : Row(origin)
    {
        public ScheduleInfo Schedule { get; } = schedule;
        public string Title => Schedule.Title;
        public string Status => StatusText(Schedule.Status);
        public string Previous => DateText(Schedule.PreviousRun);
        public string Next => DateText(Schedule.NextRun);
        public string? Recurrence => Schedule.Recurrence;
        public string? Destination => Schedule.Destination;
    }

    private sealed class TurnRow(TurnInfo turn, DataOrigin origin) : Row(origin)
    {
        public string Id { get; } = turn.Id;
        public string Status { get; } = StatusText(turn.Status);
        public string Started { get; } = DateText(turn.StartedAt);
        public string Duration { get; } = MainWindow.Duration(turn.DurationMs);
        public new string? Tokens { get; } = Number(turn.Tokens?.Total);
    }

    private sealed class RunRow(ScheduleRun run, DataOrigin origin) : Row(origin)
    {
        public string Id { get; } = run.Id;
        public string Status { get; } = StatusText(run.Status);
        public string Started { get; } = DateText(run.StartedAt);
        public string Duration { get; } = MainWindow.Duration(run.DurationMs);
        public string? Model { get; } = run.Model;
        public new string? Tokens { get; } = Number(run.Tokens?.Total);
    }

    /// <summary>
    /// Provenance comes from the token data when it is present, and otherwise from the run itself.
    /// </summary>
    private RunRow CreateRunRow(ScheduleRun run) => new(run, CurrentOrigin(run.Tokens?.Origin ?? run.Origin));

    /// <summary>Cell tooltip: the cell's own text when it is cut off, then the row's provenance.</summary>
    private sealed class CellTooltipConverter(string property) : IMultiValueConverter
    {
        public object? Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
        {
            var text = values.ElementAtOrDefault(0) as string;
            var detail = values.ElementAtOrDefault(1) as string;
            // Blank text falls back to the detail, then to the property name. ElementAtOrDefault
            // copes with fewer than two bound values.
            return string.IsNullOrWhiteSpace(text) ? detail ?? property : detail is null ? text : text + "\n" + detail;
        }

        public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
