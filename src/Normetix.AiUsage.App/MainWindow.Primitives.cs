/*
 * Builds the window's themed WPF building blocks and checks their rendered layout. Text, value,
 * surface, card and provenance-badge factories take brushes from theme resource keys, mostly
 * through SetResourceReference, and set right-to-left flow for Persian labels and left-to-right
 * flow for technical values. Provenance records pass through CurrentOrigin before display, which
 * marks them as stale while the service connection is not live. The two Assert methods walk the
 * realized visual tree under _root with VisualChildren, so they only give meaningful results after
 * layout has run. Button factories wrap every click so that failures appear as a warning message
 * rather than an unhandled exception.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Normetix.AiUsage.Infrastructure;
using Normetix.AiUsage.Core;
using WinForms = System.Windows.Forms;
using Drawing = System.Drawing;
using ApplicationException = System.ApplicationException;

namespace Normetix.AiUsage.App;

/// <summary>Native WPF monitor shell.</summary>
public sealed partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Throws on the first violation it finds. Every table header must be right-to-left with Left
    /// content alignment, which a right-to-left flow shows at the visual right edge. Every visible,
    /// laid-out interactive control outside a DataGrid must then fit within _root's width, with 3
    /// pixels of tolerance on each side.
    /// </summary>
    private void AssertControlsFitHorizontally()
    {
        foreach (DataGridColumnHeader header in VisualChildren<DataGridColumnHeader>(_root))
            if (header.FlowDirection != FlowDirection.RightToLeft || header.HorizontalContentAlignment != HorizontalAlignment.Left)
                throw new InvalidOperationException("A Persian table header is not RTL and right aligned.");
        var controls = VisualChildren<Control>(_root).Where(value => value is System.Windows.Controls.Button or TextBox or ComboBox or DatePicker or CheckBox or DataGrid).ToArray();
        foreach (var control in controls)
        {
            // Collapsed or hidden controls, and controls that have not been measured yet, have no
            // meaningful bounds, so they are skipped.
            if (control.Visibility != Visibility.Visible || control.ActualWidth <= 0) continue;
            DependencyObject? parent = VisualTreeHelper.GetParent(control);
            bool insideTable = false;
            // Climbs from the control toward _root looking for any DataGrid ancestor. A DataGrid
            // itself is still checked, because only its ancestors are tested here.
            while (parent is not null && !ReferenceEquals(parent, _root))
            {
                if (parent is DataGrid) insideTable = true;
                parent = VisualTreeHelper.GetParent(parent);
            }
            if (insideTable) continue; // Table content is intentionally wide and contained in its horizontal scroller.
            // Maps the control's own rectangle into _root coordinates. For example, with _root 800
            // wide, a right edge of 802 passes and 804 throws.
            var bounds = control.TransformToAncestor(_root).TransformBounds(new Rect(control.RenderSize));
            if (bounds.Left < -3 || bounds.Right > _root.ActualWidth + 3)
                throw new InvalidOperationException($"Native {_page} control {control.GetType().Name} exceeds horizontal window bounds.");
        }
    }

    /// <summary>
    /// Verifies the chat grid's recommendation column and its header layout, the eligibility rules
    /// on the bound rows, and one rendered cell. SingleOrDefault also throws if two columns match,
    /// so every column lookup here requires exactly one match.
    /// </summary>
    private void AssertChatRecommendationColumn()
    {
        var grid = _chatGrid ?? throw new InvalidOperationException("The native chat grid is missing.");
        // A header may be a TextBlock or a plain string. A leading U+200F right-to-left mark is
        // stripped before comparing, so marked and unmarked labels both match.
        var model = grid.Columns.SingleOrDefault(column => ((column.Header as TextBlock)?.Text ?? column.Header as string)?.TrimStart('\u200F') == "مدل")
            ?? throw new InvalidOperationException("The current-model column is missing from the native chat grid.");
        var recommendationColumn = grid.Columns.OfType<DataGridTemplateColumn>()
            .SingleOrDefault(column => column.Header is StackPanel header && VisualChildren<TextBlock>(header).Any(block => block.Text.TrimStart('\u200F') == "مدل پیشنهادی"))
            ?? throw new InvalidOperationException("The model-recommendation template column is missing from the native chat grid.");
        // If the current-model column is at index 3, the recommendation column must be at index 4.
        // A missing column has already thrown above.
        if (grid.Columns.IndexOf(recommendationColumn) != grid.Columns.IndexOf(model) + 1)
            throw new InvalidOperationException("The model-recommendation column does not immediately follow the current-model column.");
        // The Apply control is the first line of the vertical header.
        var header = recommendationColumn.Header as StackPanel;
        if (header is null) throw new InvalidOperationException("The model-recommendation header is not a vertical stack.");
        var children = header.Children.Cast<UIElement>().ToArray();
        // The header needs at least two children. The first must be the exact shared bulk button
        // instance, and some later TextBlock must carry the recommendation label.
        if (header.Orientation != Orientation.Vertical || children.Length < 2 || children[0] is not Button button || !ReferenceEquals(button, _bulkRecommendationButton)
            || children.Skip(1).OfType<TextBlock>().All(block => block.Text.TrimStart('\u200F') != "مدل پیشنهادی"))
            throw new InvalidOperationException("The bulk Apply button is not directly inside the recommendation header above its label.");
        if (string.IsNullOrWhiteSpace(AutomationProperties.GetName(button))) throw new InvalidOperationException("The bulk model-recommendation button has no accessible name.");
        // OfType filters out anything in Items that is not a ChatRow before the row rules are
        // checked.
        var rows = grid.Items.Cast<object>().OfType<ChatRow>().ToArray();
        if (rows.Length == 0) throw new InvalidOperationException("The native chat recommendation test requires a real row.");
        // Context-only rows must never be applicable, and every non-applicable row needs a tooltip
        // explaining why.
        if (rows.Any(row => row.ContextOnly && row.CanApply)) throw new InvalidOperationException("A context-only parent row was made eligible for model recommendation Apply.");
        if (rows.Any(row => !row.CanApply && string.IsNullOrWhiteSpace(row.RecommendationTooltip))) throw new InvalidOperationException("A disabled model recommendation has no explanatory tooltip.");
        // Prefers a row that is not context-only, and falls back to the first row when all of them
        // are context-only.
        ChatRow target = rows.FirstOrDefault(row => !row.ContextOnly) ?? rows[0];
        // The grid virtualizes rows, so a container exists only once its item has been scrolled
        // into view and layout has run. The column overload also brings the recommendation cell
        // into horizontal view.
        grid.ScrollIntoView(target, recommendationColumn);
        grid.UpdateLayout();
        var container = grid.ItemContainerGenerator.ContainerFromItem(target) as DataGridRow;
        if (container is null)
        {
            // Retries with the row-only overload when the column-targeted scroll did not produce a
            // container.
            grid.ScrollIntoView(target);
            grid.UpdateLayout();
            container = grid.ItemContainerGenerator.ContainerFromItem(target) as DataGridRow;
        }
        if (container is null) throw new InvalidOperationException("The native chat row was not materialized for the recommendation cell test.");
        // Applying the template and updating layout ensures that the row's cell presenter and
        // cells exist before they are searched.
        container.ApplyTemplate();
        grid.UpdateLayout();
        var cell = VisualChildren<DataGridCell>(container).SingleOrDefault(candidate => ReferenceEquals(candidate.Column, recommendationColumn)) ?? throw new InvalidOperationException("The model-recommendation cell did not render in the native chat row.");
        var cellText = VisualChildren<TextBlock>(cell).Select(block => block.Text).ToArray();
        var rowButton = VisualChildren<Button>(cell).SingleOrDefault() ?? throw new InvalidOperationException("The per-row model-recommendation Apply button did not render.");
        // The model and effort must each appear as the exact text of some TextBlock in the cell,
        // using an ordinal comparison. The button's content must match the row's action text.
        if (!cellText.Contains(target.RecommendedModel, StringComparer.Ordinal) || !cellText.Contains(target.RecommendedEffort, StringComparer.Ordinal) || rowButton.Content?.ToString() != target.RecommendationAction)
            throw new InvalidOperationException("The model, effort or action state did not render in the recommendation cell.");
        // Enablement is compared with CanAct, not with CanApply, and the row button must also have
        // both a tooltip and an accessible name.
        if (rowButton.IsEnabled != target.CanAct || string.IsNullOrWhiteSpace(rowButton.ToolTip?.ToString()) || string.IsNullOrWhiteSpace(AutomationProperties.GetName(rowButton)))
            throw new InvalidOperationException("The per-row recommendation action does not match its eligibility or explanatory state.");
    }

    /// <summary>
    /// Lazily yields every descendant of type T in depth-first pre-order, excluding the parent
    /// itself. Each level adds a nested iterator, so deep trees cost more per item, and the tree
    /// should not change while it is being enumerated.
    /// </summary>
    private static IEnumerable<T> VisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int index = 0; index < count; index++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, index);
            if (child is T typed) yield return typed;
            foreach (T item in VisualChildren<T>(child)) yield return item;
        }
    }

    /// <summary>
    /// While the connection is not live, any origin other than Unavailable is relabelled Stale. The
    /// former kind and note move into the note: Kind "Live" with note "x" becomes Kind "Stale" with
    /// a note made of the stale warning, then "Original provenance: Live", then "x", one per line.
    /// </summary>
    private DataOrigin CurrentOrigin(DataOrigin origin)
    {
        if (origin.Kind == "Unavailable" || _service.State.Connection == ConnectionState.Live) return origin;
        // OriginTooltip recognises the "Original provenance:" prefix and renders that line as
        // technical text.
        return origin with { Kind = "Stale", Note = F("این داده از آخرین دریافت باقی مانده و زنده نیست.") + "\nOriginal provenance: " + origin.Kind + (origin.Note is null ? "" : "\n" + origin.Note) };
    }

    /// <summary>
    /// A null value gets a Missing origin whose note says the absent value is not treated as zero.
    /// A value of 0 is present and keeps its origin, which is then passed through the stale check.
    /// </summary>
    private DataOrigin ValueOrigin(long? value, DataOrigin origin) =>
        value is null ? DataOrigin.Missing(origin.Source, "\u200Fمقدار در پاسخ موجود نیست؛ صفر فرض نمی\u200Cشود.") : CurrentOrigin(origin);

    /// <summary>
    /// Currently identical to ValueOrigin.
    /// </summary>
    private DataOrigin TokenValueOrigin(long? value, DataOrigin origin) => ValueOrigin(value, origin);


    /// <summary>
    /// Builds a focusable provenance badge whose colour depends on the origin kind: warning for
    /// Stale, muted for Unavailable and accent otherwise. The same tooltip instance serves hover,
    /// click and keyboard use.
    /// </summary>
    private FrameworkElement Origin(DataOrigin origin)
    {
        var label = Text(origin.PersianLabel, 10, muted: false);
        var badge = new Border { Child = label, CornerRadius = new CornerRadius(5), Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 2, 0, 2), HorizontalAlignment = HorizontalAlignment.Left, Focusable = true, Cursor = System.Windows.Input.Cursors.Help, FlowDirection = FlowDirection.RightToLeft };
        badge.SetResourceReference(Border.BackgroundProperty, "AccentSoftBrush");
        label.SetResourceReference(TextBlock.ForegroundProperty, origin.Kind == "Stale" ? "WarningBrush" : origin.Kind == "Unavailable" ? "MutedBrush" : "AccentBrush");
        var tooltip = OriginTooltip(origin);
        badge.ToolTip = tooltip;
        ToolTipService.SetInitialShowDelay(badge, 200);
        ToolTipService.SetShowDuration(badge, 30_000);
        AutomationProperties.SetName(badge, origin.PersianLabel);
        AutomationProperties.SetHelpText(badge, OriginPlainText(origin));
        // A tooltip opened through IsOpen needs an explicit PlacementTarget to position itself
        // next to the badge.
        badge.MouseLeftButtonUp += (_, _) => { tooltip.PlacementTarget = badge; tooltip.IsOpen = true; };
        // Space or Enter toggles the tooltip and marks the key as handled. Escape only closes it.
        badge.KeyDown += (_, e) =>
        {
            if (e.Key is System.Windows.Input.Key.Space or System.Windows.Input.Key.Enter)
            {
                tooltip.PlacementTarget = badge;
                tooltip.IsOpen = !tooltip.IsOpen;
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape) tooltip.IsOpen = false;
        };
        // Losing focus or the mouse pointer closes a tooltip that was opened manually, so it does
        // not stay open after the user moves away.
        badge.LostKeyboardFocus += (_, _) => tooltip.IsOpen = false;
        badge.MouseLeave += (_, _) => tooltip.IsOpen = false;
        return badge;
    }

    /// <summary>
    /// Lays out label and value pairs: Persian labels via Text, and raw values via Technical so
    /// that identifiers keep left-to-right order. A blank source shows "Unavailable".
    /// </summary>
    private ToolTip OriginTooltip(DataOrigin origin)
    {
        var panel = new StackPanel { MaxWidth = 510, FlowDirection = FlowDirection.RightToLeft };
        panel.Children.Add(Text("منشأ دقیق داده", 12, true)); 
        panel.Children.Add(Technical(origin.Kind, 12, true));
        panel.Children.Add(Text("منبع", 11, false, true));
        panel.Children.Add(Technical(string.IsNullOrWhiteSpace(origin.Source) ? "Unavailable" : origin.Source, 11));
        panel.Children.Add(Text("زمان گردآوری؛ زمان محلی ویندوز", 11, false, true));
        panel.Children.Add(Technical(DateText(origin.CollectedAt), 11));
        panel.Children.Add(Text("فرمول", 11, false, true));
        panel.Children.Add(origin.Formula is null ? Text("محاسبه\u200Cای اعمال نشده یا فرمول در دسترس نیست.", 11, muted: false) : Technical(origin.Formula, 11));
        panel.Children.Add(Text("سطح اطمینان برآورد", 11, false, true));
        // Invariant P1 formatting turns 0.875 into "87.5 %".
        panel.Children.Add(origin.Confidence is null ? Text("برای این مقدار، برآورد اطمینان ارائه نشده است.", 11, muted: false) : Technical(origin.Confidence.Value.ToString("P1", System.Globalization.CultureInfo.InvariantCulture), 11));
        // Each line of the note gets its own block, and only the provenance line added by
        // CurrentOrigin is shown as technical text.
        if (!string.IsNullOrWhiteSpace(origin.Note)) foreach (var item in origin.Note.Split('\n')) panel.Children.Add(item.StartsWith("Original provenance:", StringComparison.Ordinal) ? Technical(item, 11) : Text(item, 11, muted: false));
        // FindResource resolves the brushes once, at creation time, and throws if a key is
        // missing. SetResourceReference elsewhere instead tracks later resource changes.
        return new ToolTip { Content = panel, Padding = new Thickness(13), Background = (Brush)FindResource("SurfaceBrush"), Foreground = (Brush)FindResource("TextBrush"), BorderBrush = (Brush)FindResource("BorderBrush"), BorderThickness = new Thickness(1), FlowDirection = FlowDirection.RightToLeft };
    }

    /// <summary>
    /// Produces the badge's screen-reader help text with the same fields as the tooltip. The Where
    /// clause drops an empty kind or a null note instead of leaving blank lines.
    /// </summary>
    private static string OriginPlainText(DataOrigin origin) => string.Join("\n", new[]
    {
        origin.Kind, "Source: " + (string.IsNullOrWhiteSpace(origin.Source) ? "Unavailable" : origin.Source), "Collected: " + DateText(origin.CollectedAt),
        "Formula: " + (origin.Formula ?? "Not applicable / unavailable"), "Confidence: " + (origin.Confidence?.ToString("P1", System.Globalization.CultureInfo.InvariantCulture) ?? "Not estimated"), origin.Note
    }.Where(value => !string.IsNullOrEmpty(value)));

    /// <summary>
    /// Builds a fixed-width card containing the title, the value, an optional note and a provenance
    /// badge. The card gets its own tooltip instance, separate from the badge's, so both can exist
    /// on screen.
    /// </summary>
    private Border Metric(string title, string value, DataOrigin origin, string? note = null, double width = 234)
    {
        var panel = new StackPanel { FlowDirection = FlowDirection.RightToLeft };
        panel.Children.Add(Text(title, 12, true));
        panel.Children.Add(Value(value, 25));
        if (!string.IsNullOrEmpty(note)) panel.Children.Add(Text(note, 10, muted: true));
        panel.Children.Add(Origin(origin));
        var result = Surface(panel, 10); result.Width = width; result.Margin = new Thickness(4, 3, 4, 3);
        result.ToolTip = OriginTooltip(origin);
        return result;
    }

    /// <summary>
    /// Base card: rounded, bordered and padded. Its background and border follow the theme keys.
    /// </summary>
    private Border Surface(UIElement child, double padding = 18)
    {
        var border = new Border { Child = child, Padding = new Thickness(padding), CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), Margin = new Thickness(0, 4, 0, 7), FlowDirection = FlowDirection.RightToLeft };
        border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush"); border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush"); return border;
    }
    /// <summary>
    /// Reuses Surface, then removes the border and margin and switches to the muted background.
    /// </summary>
    private Border MutedSurface(UIElement child)
    {
        var border = Surface(child, 13); border.SetResourceReference(Border.BackgroundProperty, "MutedSurfaceBrush"); border.BorderThickness = new Thickness(0); border.Margin = new Thickness(0); return border;
    }
    /// <summary>
    /// A muted card with muted text, used for informational messages.
    /// </summary>
    private Border Notice(string message)
    {
        var text = Text(message, 12); text.SetResourceReference(TextBlock.ForegroundProperty, "MutedBrush");
        var border = Surface(text, 13); border.SetResourceReference(Border.BackgroundProperty, "MutedSurfaceBrush"); return border;
    }
    private static StackPanel PageStack(string title, string subtitle)
    {
        var panel = new StackPanel { FlowDirection = FlowDirection.RightToLeft };
        panel.Children.Add(Heading(title, 26));
        var subtitleText = Text(subtitle, 12, muted: true); subtitleText.Margin = new Thickness(0, 1, 0, 13); panel.Children.Add(subtitleText);
        return panel;
    }
    private static TextBlock Heading(string text, double size = 20) { var block = Text(text, size, true); block.Margin = new Thickness(0, 12, 0, 7); return block; }
    /// <summary>
    /// Persian text block. Left alignment under right-to-left flow places the text at the visual
    /// right. Line height scales with size, so size 12 gives 19.8.
    /// </summary>
    private static TextBlock Text(string text, double size = 13, bool bold = false, bool muted = false)
    {
        var block = new TextBlock { Text = F(text), FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, FlowDirection = FlowDirection.RightToLeft, TextAlignment = TextAlignment.Left, Margin = new Thickness(0, 3, 0, 3), LineHeight = size * 1.65 };
        block.SetResourceReference(TextBlock.ForegroundProperty, muted ? "MutedBrush" : "TextBrush");
        return block;
    }
    /// <summary>
    /// The string is used exactly as given, in left-to-right flow with en-US language. Right
    /// alignment keeps it against the same visual edge as the Persian labels.
    /// </summary>
    private static TextBlock Technical(string text, double size = 13, bool bold = false)
    {
        var block = new TextBlock { Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, FlowDirection = FlowDirection.LeftToRight, TextAlignment = TextAlignment.Right, Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US"), Margin = new Thickness(0, 3, 0, 3) };
        block.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        return block;
    }
    /// <summary>
    /// Blank values and "—" become a muted "not available" label, capped at size 13.
    /// </summary>
    private static FrameworkElement Value(string value, double size = 22)
    {
        if (string.IsNullOrWhiteSpace(value) || value == "—") return Text("در دسترس نیست", Math.Min(size, 13), muted: true);
        // Large technical tokens do not wrap; they shrink to fit their card instead.
        var block = Technical(value, size, true);
        // At size 18 or below, the value wraps normally. Above that, it is kept on one line and
        // shrunk only downward inside a Viewbox whose height is size × 1.65, so size 25 gives a
        // height of 41.25.
        if (size <= 18) return block;
        block.TextWrapping = TextWrapping.NoWrap;
        return new Viewbox { Child = block, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Height = size * 1.65, HorizontalAlignment = HorizontalAlignment.Stretch, FlowDirection = FlowDirection.LeftToRight };
    }
    /// <summary>
    /// Shows a technical value in a read-only TextBox so it can be selected and copied. A blank
    /// value falls back to a muted label instead.
    /// </summary>
    private static UIElement Selectable(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return Text("در دسترس نیست", 12, muted: true);
        var box = new TextBox { Text = value, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FlowDirection = FlowDirection.LeftToRight, HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 3, 0, 10), Language = System.Windows.Markup.XmlLanguage.GetLanguage("en-US") };
        AutomationProperties.SetName(box, F("مقدار فنیِ فقط\u200Cخواندنی؛ قابل انتخاب و کپی"));
        return box;
    }
    /// <summary>
    /// Puts a muted label above any control.
    /// </summary>
    private static StackPanel Field(string label, FrameworkElement control) { var panel = new StackPanel { Margin = new Thickness(5, 4, 5, 5), FlowDirection = FlowDirection.RightToLeft }; panel.Children.Add(Text(label, 11, muted: true)); panel.Children.Add(control); return panel; }
    /// <summary>
    /// Fixed-width label and value pair whose value is shown at size 13, so it always wraps rather
    /// than scaling.
    /// </summary>
    private static StackPanel InfoField(string title, string value, double width)
    {
        var panel = new StackPanel { Width = width, Margin = new Thickness(5, 5, 5, 5), FlowDirection = FlowDirection.RightToLeft }; panel.Children.Add(Text(title, 11, muted: true)); panel.Children.Add(Value(value, 13)); return panel;
    }
    /// <summary>
    /// Every exception from the synchronous action is caught and replaced with a generic warning
    /// dialog. The exception's details are not shown.
    /// </summary>
    private Button Button(string text, Action action, string? accessibleName = null)
    {
        var button = new Button { Content = F(text), FlowDirection = FlowDirection.RightToLeft };
        AutomationProperties.SetName(button, F(accessibleName ?? text));
        button.Click += (_, _) =>
        {
            try
            {
                action();
            }
            catch
            {
                ShowMessage("انجام این کار ممکن نشد. وضعیت اتصال و مجوز دسترسی محلی را بررسی کنید و گزارش عیب\u200Cیابی را کپی کنید.", "عملیات انجام نشد", MessageBoxImage.Warning);
            }
        };
        return button;
    }

    /// <summary>
    /// The button is disabled while the task runs, which blocks repeated clicks from starting
    /// overlapping runs. Cancellation ends silently, and any other failure shows the warning
    /// dialog.
    /// </summary>
    private Button Button(string text, Func<System.Threading.Tasks.Task> action, string? accessibleName = null)
    {
        var result = new Button { Content = F(text), FlowDirection = FlowDirection.RightToLeft };
        AutomationProperties.SetName(result, F(accessibleName ?? text));
        result.Click += async (_, _) =>
        {
            result.IsEnabled = false;
            try
            {
                await action();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is not reported as a failure.
            }
            catch
            {
                ShowMessage("انجام این کار ممکن نشد. وضعیت اتصال و مجوز دسترسی محلی را بررسی کنید؛ سپس دوباره تلاش کنید یا گزارش عیب\u200Cیابی را کپی کنید.", "عملیات انجام نشد", MessageBoxImage.Warning);
            }
            finally { if (!_closed) result.IsEnabled = true; }
        };
        return result;
    }
}
