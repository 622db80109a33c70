/*
 * Builds the table side of the right-to-left main window: check boxes, filter combo boxes, data
 * grids with theme-bound colours and a sorting hook, text columns with per-cell tooltips, and the
 * recommendation template column. It also holds small formatters that turn counts, timestamps,
 * durations and status, effort or reason codes into display text, falling back to a shared "not
 * available" text when a value is missing. Most user-visible strings pass through F, so they start
 * with exactly one right-to-left mark. When a grid is bound to chat rows, clicking a header does
 * not sort in the grid; it stores a key in _chatSort and calls UpdateChatRows.
 */
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using Normetix.AiUsage.Core;
using Normetix.AiUsage.Infrastructure;
using TextBox = System.Windows.Controls.TextBox;

namespace Normetix.AiUsage.App;

public sealed partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// The same F-prefixed label serves as both the visible content and the automation name, so
    /// screen readers announce exactly what is shown.
    /// </summary>
    private static CheckBox Check(string label, bool value)
    {
        var control = new CheckBox { Content = F(label), IsChecked = value, FlowDirection = FlowDirection.RightToLeft };
        AutomationProperties.SetName(control, F(label));
        return control;
    }
    private static ComboBox FilterCombo(IEnumerable<string> values, string? selected, Action<string?> change, double width, bool includeAll = true)
    {
        // Blank entries are dropped, duplicates removed and the rest ordered with ordinal
        // comparison; each option uses the raw string as both key and display, so ["b", "a", "b",
        // " "] yields a, b.
        var options = values.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal)
            .OrderBy(x => x, StringComparer.Ordinal).Select(x => new Option(x, x, true)).ToList();
        // The "all" entry has an empty key, which the handler below reports as null, meaning no
        // filter; a null selection becomes the empty string and so selects this entry.
        if (includeAll) options.Insert(0, new Option(string.Empty, "همه", false));
        var combo = OptionsCombo(options, selected ?? string.Empty, width);
        // The handler is attached after OptionsCombo has already set SelectedItem, so building the
        // combo does not invoke change; only later user or code selections do.
        combo.SelectionChanged += (_, _) => change(((Option?)combo.SelectedItem)?.Key is { Length: > 0 } value ? value : null);
        return combo;
    }
    private static ComboBox OptionsCombo(IEnumerable<Option> options, string selected, double width)
    {
        // The options are materialized once, so ItemsSource and the SelectedItem lookup use the
        // same instances; WPF only highlights a SelectedItem that is one of the listed items.
        var values = options.ToArray();
        // If no key equals selected, the first option is chosen; with no options at all
        // SelectedItem stays null.
        var combo = new ComboBox { Width = width, ItemsSource = values, DisplayMemberPath = nameof(Option.Display),
            FlowDirection = FlowDirection.RightToLeft,
            SelectedItem = values.FirstOrDefault(item => item.Key == selected) ?? values.FirstOrDefault() };
        AutomationProperties.SetName(combo, F("انتخاب مقدار فیلتر"));
        return combo;
    }
    // Bulk + per-row recommendation cell. The bulk button sits above the
    // column title inside the header; each row shows the recommended model,
    // the reasoning effort and an apply button. The model TextBlock forces
    // `LeftToRight` locally so model names render in their natural reading
    // order even inside the RTL-flowing row.
    private DataGridTemplateColumn BuildRecommendationColumn()
    {
        // Header: bulk button stacked above the column title.
        var header = new StackPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinWidth = 95,
            Margin = new Thickness(2, 3, 2, 3),
        };
        // The bulk button is stored in a field rather than a local, so it stays reachable after
        // this method returns and its enabled state can be changed later.
        _bulkRecommendationButton = Button("اعمال همه", () => ConfirmBulkModelApplyAsync(),
            "اعمال همهٔ پیشنهادهای قابل‌اعتمادِ مطابق فیلتر");
        _bulkRecommendationButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        _bulkRecommendationButton.Margin = new Thickness(0, 0, 0, 5);
        // Start disabled.
        _bulkRecommendationButton.IsEnabled = false;
        header.Children.Add(_bulkRecommendationButton);
        var headerTitle = Text("مدل پیشنهادی", 11, muted: true);
        headerTitle.HorizontalAlignment = HorizontalAlignment.Center;
        header.Children.Add(headerTitle);

        // The factory describes one cell, and every row gets its own instance. The compact setting
        // is read only once, when the column is built: compact gives a margin of (7,1,7,1),
        // otherwise (7,5,7,6).
        var template = new FrameworkElementFactory(typeof(StackPanel));
        // Vertical padding shrinks in Compact mode.
        template.SetValue(FrameworkElement.MarginProperty,
            new Thickness(7, _service.Settings.CompactTableRows ? 1 : 5, 7, _service.Settings.CompactTableRows ? 1 : 6));
        template.SetValue(FrameworkElement.FlowDirectionProperty, FlowDirection.RightToLeft);
        // Per-cell tooltip with the recommendation details.
        template.SetBinding(ToolTipProperty, new Binding(nameof(ChatRow.RecommendationTooltip)));

        var modelText = new FrameworkElementFactory(typeof(TextBlock));
        modelText.SetBinding(TextBlock.TextProperty, new Binding(nameof(ChatRow.RecommendedModel)));
        modelText.SetValue(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight);
        modelText.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Right);
        modelText.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        modelText.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        modelText.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        modelText.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 2));
        template.AppendChild(modelText);

        // Second line: the reasoning effort just above the button (so the
        // user sees what setting the button will apply), in the row's
        // right-to-left flow.
        var effortDetail = new FrameworkElementFactory(typeof(TextBlock));
        // The second line shows the row's RecommendedEffort text as it is bound, under the model
        // name.
        effortDetail.SetBinding(TextBlock.TextProperty, new Binding(nameof(ChatRow.RecommendedEffort)));
        effortDetail.SetValue(FrameworkElement.FlowDirectionProperty, FlowDirection.RightToLeft);
        effortDetail.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Left);
        effortDetail.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        effortDetail.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 5));
        template.AppendChild(effortDetail);

        // The per-row button takes its caption, enabled state, tooltip and automation name from
        // the bound ChatRow, so each row reflects its own CanAct and RecommendationAction.
        var button = new FrameworkElementFactory(typeof(Button));
        button.SetBinding(ContentControl.ContentProperty, new Binding(nameof(ChatRow.RecommendationAction)));
        button.SetBinding(IsEnabledProperty, new Binding(nameof(ChatRow.CanAct)));
        // Tag carries the row's ThreadId, the only per-row identifier placed on the button.
        button.SetBinding(TagProperty, new Binding(nameof(ChatRow.ThreadId)));
        button.SetBinding(ToolTipProperty, new Binding(nameof(ChatRow.RecommendationTooltip)));
        button.SetBinding(AutomationProperties.NameProperty, new Binding(nameof(ChatRow.RecommendationAccessibleName)));
        button.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        button.SetValue(FrameworkElement.MinHeightProperty, 28.0);
        button.SetValue(FrameworkElement.FlowDirectionProperty, FlowDirection.RightToLeft);
        template.AppendChild(button);

        // CanUserSort is false, so the Sorting handler in Table never receives this column, since
        // it has no SortMemberPath to map.
        var column = new DataGridTemplateColumn
        {
            Header = header,
            CellTemplate = new DataTemplate(typeof(ChatRow)) { VisualTree = template },
            Width = 215,
            MinWidth = 95,
            CanUserSort = false,
            CanUserReorder = true,
        };
        return column;
    }
    private DataGrid Table(string name, double height)
    {
        // FontSize is clamped to 11–16, so a stored setting of 20 renders at 16 and 9 renders at
        // 11.
        var grid = new DataGrid
        {
            AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, CanUserDeleteRows = false,
            CanUserReorderColumns = true, CanUserSortColumns = true, SelectionMode = DataGridSelectionMode.Single,
            SelectionUnit = DataGridSelectionUnit.FullRow, HeadersVisibility = DataGridHeadersVisibility.Column,
            RowHeaderWidth = 0, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            Height = height, MinHeight = 160, Margin = new(0, 6, 0, 6),
            FontSize = Math.Clamp(_service.Settings.TableFontSize, 11, 16),
            FlowDirection = FlowDirection.RightToLeft,
            EnableRowVirtualization = true, EnableColumnVirtualization = true, BorderThickness = new(1),
            RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.Collapsed,
        };
        // Inner-grid backgrounds bind to the same theme resources the window uses, so a runtime
        // theme switch repaints the cell wall in lockstep with the surrounding chrome.
        grid.SetResourceReference(Control.BackgroundProperty, "SurfaceBrush");
        grid.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        grid.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");
        grid.SetResourceReference(DataGrid.HorizontalGridLinesBrushProperty, "BorderBrush");
        ScrollViewer.SetHorizontalScrollBarVisibility(grid, ScrollBarVisibility.Auto);
        ScrollViewer.SetVerticalScrollBarVisibility(grid, ScrollBarVisibility.Auto);
        AutomationProperties.SetName(grid, F(name));
        // The row style is based on the implicit DataGridRow style found in resources, so the
        // themed look is kept while the row tooltip is added; FindResource throws if that style is
        // absent.
        var rowStyle = new Style(typeof(DataGridRow), (Style)FindResource(typeof(DataGridRow)));
        rowStyle.Setters.Add(new Setter(ToolTipProperty, new Binding(nameof(Row.Tooltip))));
        grid.RowStyle = rowStyle;
        // Hover tooltips follow the ShowHoverDetails setting as read at construction time.
        ToolTipService.SetIsEnabled(grid, _service.Settings.ShowHoverDetails);
        grid.Sorting += (_, args) =>
        {
            // Only grids bound to a ChatRow list take over sorting; for other grids Handled stays
            // false and the DataGrid's built-in sort runs.
            if (grid.ItemsSource is not IReadOnlyList<ChatRow>)
                return;
            args.Handled = true;
            // The clicked column's SortMemberPath is mapped to a sort key; any other path,
            // including an empty one, falls back to "updated", and UpdateChatRows rebuilds the
            // rows using _chatSort.
            _chatSort = args.Column.SortMemberPath switch { nameof(ChatRow.Tokens72) => "tokens72", nameof(ChatRow.Tokens) => "tokens", nameof(ChatRow.Title) => "title", _ => "updated" };
            UpdateChatRows();
        };
        return grid;
    }
    /// <summary>
    /// A technical column is laid out left-to-right and right-aligned, so identifiers and numbers
    /// read naturally inside the right-to-left grid.
    /// </summary>
    private static void AddColumn(DataGrid grid, string title, string property, double width, bool technical = false, bool hierarchy = false)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(MarginProperty, new Thickness(9, 4, 9, 4)));
        style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, technical ? TextAlignment.Right : TextAlignment.Left));
        style.Setters.Add(new Setter(FlowDirectionProperty, technical ? FlowDirection.LeftToRight : FlowDirection.RightToLeft));
        // The tooltip converter receives both the cell value and a tooltip text; the Tokens column
        // pairs with ChatRow.TokenTooltip, and every other column pairs with the row's general
        // Tooltip.
        var tooltip = new MultiBinding { Converter = new CellTooltipConverter(property) };
        tooltip.Bindings.Add(new Binding(property));
        tooltip.Bindings.Add(new Binding(property == nameof(Row.Tokens) ? nameof(ChatRow.TokenTooltip) : nameof(Row.Tooltip)));
        style.Setters.Add(new Setter(ToolTipProperty, tooltip));
        if (hierarchy)
        {
            // For hierarchy columns, the row's Indent and Weight bindings set the margin and
            // boldness, so nested rows appear indented and parent rows can stand out.
            style.Setters.Add(new Setter(MarginProperty, new Binding(nameof(ThreadRow.Indent))));
            style.Setters.Add(new Setter(TextBlock.FontWeightProperty, new Binding(nameof(ThreadRow.Weight))));
        }

        // A null cell value shows the "not available" text through TargetNullValue, and
        // SortMemberPath equals the bound property, which is what the Sorting switch in Table
        // matches on.
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = F(title), Binding = new Binding(property) { TargetNullValue = F("در دسترس نیست") },
            Width = width, MinWidth = 65, SortMemberPath = property, ElementStyle = style
        });
    }
    /// <summary>
    /// The message box is right-aligned with RTL reading, and both the text and the title get the
    /// right-to-left mark from F.
    /// </summary>
    private void ShowMessage(string text, string title, MessageBoxImage image = MessageBoxImage.Information) =>
        MessageBox.Show(this, F(text), F(title), MessageBoxButton.OK, image,
            MessageBoxResult.OK, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
    private static string F(string text) => "\u200F" + text.TrimStart('\u200F');
    /// <summary>
    /// An unavailable value returns null; an inexact value shows a range such as "1,200 - 1,500",
    /// and an exact value shows a single number.
    /// </summary>
    private static string? RollingTokenDisplay(RollingTokenActivity value) =>
        !value.IsAvailable ? null : !value.IsExact ? $"{Number(value.MinimumTokens)} - {Number(value.MaximumTokens)}" : Number(value.ExactTokens);

    /// <summary>
    /// The time is converted to the local zone and shown as a 24-hour time, so 21:05 local prints
    /// "21:05".
    /// </summary>
    private static string LocalClock(DateTimeOffset value) =>
        TimeZoneInfo.ConvertTime(value, TimeZoneInfo.Local).ToString("HH:mm", CultureInfo.InvariantCulture);
    /// <summary>
    /// N0 with the invariant culture groups thousands with commas and drops decimals: 1234567 gives
    /// "1,234,567", and null stays null.
    /// </summary>
    private static string? Number(long? value) => value?.ToString("N0", CultureInfo.InvariantCulture);
    /// <summary>
    /// With 0.## the value 12.345 becomes "12.35%" and 50 becomes "50%"; null interpolates as empty
    /// on both sides, so the result is "".
    /// </summary>
    private static string Percent(double? value) => $"{value?.ToString("0.##", CultureInfo.InvariantCulture)}{(value is null ? null : "%")}";
    /// <summary>
    /// The em dash is treated as missing too, because DateText returns it for a null date.
    /// </summary>
    private static string Known(string value) => string.IsNullOrWhiteSpace(value) || value == "—" ? F("در دسترس نیست") : value;
    /// <summary>
    /// Two spaces separate the date from the time in local time, as in "2024-01-02  08:09:10", and
    /// null gives "—".
    /// </summary>
    private static string DateText(DateTimeOffset? value) => value?.ToLocalTime().ToString("yyyy-MM-dd  HH:mm:ss", CultureInfo.InvariantCulture) ?? "—";
    private static string? UnixDate(long? timestamp)
    {
        if (timestamp is null) return null;
        try
        {
            // FromUnixTimeSeconds throws ArgumentOutOfRangeException for seconds outside the
            // DateTimeOffset range; that case is caught below and reported as null, like a missing
            // timestamp.
            return DateText(DateTimeOffset.FromUnixTimeSeconds(timestamp.Value));
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
    /// <summary>
    /// The largest whole unit wins: 2880 gives "2 d", 120 gives "2 h" and 90 gives "90 min"; 0
    /// counts as whole days and gives "0 d".
    /// </summary>
    private static string DurationMinutes(long minutes) => minutes % 1_440 == 0
        ? $"{minutes / 1_440} d" : minutes % 60 == 0 ? $"{minutes / 60} h" : $"{minutes} min";
    /// <summary>
    /// Null, negative or too-large values show the not-available text. Otherwise the format is
    /// days.hh:mm:ss, so 90061000 ms gives "1.01:01:01".
    /// </summary>
    private static string Duration(long? milliseconds) => milliseconds is null or < 0 || milliseconds > TimeSpan.MaxValue.TotalMilliseconds
        ? F("در دسترس نیست") : TimeSpan.FromMilliseconds(milliseconds.Value).ToString(@"d\.hh\:mm\:ss", CultureInfo.InvariantCulture);
    /// <summary>
    /// Any state not listed, such as the initial one, falls to the "connecting" label.
    /// </summary>
    private static string ConnectionLabel(ConnectionState state) => F(state switch
    {
        ConnectionState.Live => "زنده و متصل", ConnectionState.Degraded => "دادهٔ قدیمی",
        ConnectionState.Offline => "خطای ارتباط", ConnectionState.Paused => "پایش متوقف",
        _ => "در حال اتصال"
    });
    /// <summary>
    /// Status codes are lowercased invariantly, so "Completed" and "COMPLETED" match; any unlisted
    /// code shows a generic "other status, details at the source" label.
    /// </summary>
    private static string StatusText(string status) => F(status.ToLowerInvariant() switch
    {
        "active" or "enabled" => "فعال", "paused" => "متوقف",
        "success" or "completed" or "succeeded" or "complete" => "تکمیل‌شده",
        "running" or "inprogress" or "in_progress" => "در حال اجرا",
        "idle" => "آماده", "notloaded" or "not_loaded" => "بارگذاری نشده",
        "failed" or "error" => "ناموفق", "cancelled" or "canceled" or "interrupted" => "قطع‌شده",
        "archived" => "بایگانی‌شده", "queued" or "pending" => "در صف",
        "unknown" => "نامشخص", _ => "وضعیت دیگر؛ جزئیات در منشأ"
    });
    /// <summary>
    /// A null or unknown effort falls to the default arm, a generic "reported processing level"
    /// label, so an unknown effort still shows text.
    /// </summary>
    private static string RecommendationEffort(string? effort) => F(effort?.ToLowerInvariant() switch
    {
        "none" => "بدون استدلال", "minimal" => "حداقل", "low" => "کم", "medium" => "متوسط (نرمال)",
        "high" => "زیاد", "xhigh" => "بسیار زیاد", "max" => "حداکثر", "ultra" => "فوق‌سنگین",
        _ => "سطح پردازش گزارش‌شده"
    });
    /// <summary>
    /// Reason codes are matched exactly and case-sensitively, unlike status and effort; an
    /// unrecognized code shows the generic "not enough evidence for a reliable recommendation"
    /// text.
    /// </summary>
    private static string RecommendationReason(string reason) => F(reason switch
    {
        "archived_thread" => "گفت‌وگوی بایگانی‌شده برای تغییر خودکار تنظیم نوبت بعدی واجد شرایط نیست.",
        "internal_or_subagent_thread" => "گفت‌وگوی داخلی یا زیرعامل برای پیشنهاد قابل‌اعمال کنار گذاشته شده است.",
        "thread_source_unknown" => "منبع رسمی گفتگو آن را به‌عنوان گفت‌وگوی کاربر طبقه‌بندی نکرده و متن پیام برای جبران خوانده نمی‌شود.",
        "non_user_thread_source" => "منبع رسمی، این رکورد را گفت‌وگوی کاربر طبقه‌بندی نمی‌کند.",
        "active_thread" => "تا پایان پردازش فعال، پیشنهاد قابل‌اعمال ارائه نمی‌شود.",
        "insufficient_turn_history" => "برای پیشنهاد قابل‌اعتماد دست‌کم دو نوبت متمایز لازم است.",
        "invalid_aggregate" => "یکی از مقادیر تجمیعیِ بدون محتوا معتبر نیست.",
        "conflicting_turn_aggregates" => "شمارنده‌های تجمیعی نوبت‌ها با یکدیگر سازگار نیستند.",
        "aggregate_coverage_missing" => "فقط شمار نوبت‌ها برای تعیین حداقل سطح پردازش کافی نیست.",
        "model_catalog_unavailable" => "فهرست زندهٔ قابلیت مدل‌ها در دسترس نیست.",
        "compatible_catalog_model_unavailable" => "مدل قابل‌انتخاب و سازگار با سطح لازم در فهرست زنده موجود نیست.",
        "non_content_aggregate_estimate" => "پیشنهاد برآوردی از فراداده و مقادیر تجمیعیِ بدون محتوای پیام ساخته شده است.",
        _ => "شواهد کافی برای پیشنهاد قابل‌اعتماد در دسترس نیست."
    });
}
