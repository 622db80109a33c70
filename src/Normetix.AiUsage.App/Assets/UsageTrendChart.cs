using System.Windows;
using System.Windows.Media;
using Normetix.AiUsage.Core;

namespace Normetix.AiUsage.App.Assets;

/// <summary>
/// Used percent over time for the history page: the primary window as a solid line, the secondary
/// as a dashed line; a line breaks where the window's reset changes.
/// </summary>
public sealed class UsageTrendChart(IReadOnlyList<WindowObservation> observations, Brush primary, Brush secondary, Brush muted, Brush grid) : FrameworkElement
{
    protected override void OnRender(DrawingContext context)
    {
        var width = ActualWidth; var height = ActualHeight;
        if (width <= 0 || height <= 0) return;
        var gridPen = new Pen(grid, 1);
        for (var level = 0; level <= 4; level++) context.DrawLine(gridPen, new Point(0, height * level / 4), new Point(width, height * level / 4));
        // Observations without a used percent are dropped. If none remain, only a muted baseline
        // is drawn.
        var points = observations.Where(item => item.UsedPercent is not null).OrderBy(item => item.At).ToArray();
        if (points.Length == 0)
        {
            context.DrawLine(new Pen(muted, 1), new Point(0, height - 1), new Point(width, height - 1));
            return;
        }
        // The span is at least one second, so a single point or identical timestamps cannot divide
        // by zero. For example, times 0 s and 3600 s map to x = 0 and x = width.
        var start = points[0].At; var span = Math.Max(1, (points[^1].At - start).TotalSeconds);
        // The percent is clamped to 0–100 and inverted because y grows downward. For example, 25%
        // on a 200-unit-high chart gives y = 150.
        Point At(WindowObservation item) => new(width * (item.At - start).TotalSeconds / span, height * (1 - Math.Clamp(item.UsedPercent!.Value, 0, 100) / 100));
        foreach (var series in points.GroupBy(item => (item.LimitId, item.WindowKind)))
        {
            var pen = new Pen(series.Key.WindowKind == "secondary" ? secondary : primary, 2);
            if (series.Key.WindowKind == "secondary") pen.DashStyle = DashStyles.Dash;
            var ordered = series.ToArray();
            // Only consecutive points with equal ResetsAt are joined, so the line breaks at a
            // reset. A series with a single point draws nothing.
            for (var index = 1; index < ordered.Length; index++)
                if (ordered[index].ResetsAt == ordered[index - 1].ResetsAt) context.DrawLine(pen, At(ordered[index - 1]), At(ordered[index]));
        }
    }
}
