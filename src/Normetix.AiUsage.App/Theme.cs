/*
 * Builds a light or dark look for a WPF element tree at run time. Apply turns a fixed table of
 * color tokens into frozen brushes and stores them in the target's resources. It then registers
 * implicit styles for buttons, text boxes, combo boxes, check boxes and data grid parts, and these
 * styles read the brushes through dynamic resource references keyed by name. Calling Apply again
 * with the other mode replaces the brushes and styles under the same keys, so elements already
 * shown pick up the new look.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Normetix.AiUsage.App;

/// <summary>
/// Holds no state; everything Apply produces lives in the target's resource dictionary.
/// </summary>
public static class Theme
{
    /// <summary>
    /// Writes the target's resources and resource references, so it must run on the target's UI
    /// thread. Entries under the same keys are overwritten, so the last call decides the mode.
    /// </summary>
    public static void Apply(FrameworkElement target, bool dark)
    {
        // Each token maps a resource key to an #RRGGBB color, with one value per mode. For
        // example, with dark true CanvasBrush becomes #0D1627, otherwise #F2F5FB.
        var tokens = new Dictionary<string,string>
        {
            ["CanvasBrush"] = dark ? "#0D1627" : "#F2F5FB",
            ["SurfaceBrush"] = dark ? "#162238" : "#FFFFFF",
            ["MutedSurfaceBrush"] = dark ? "#1C2C44" : "#EDF2F9",
            ["TextBrush"] = dark ? "#F0F5FF" : "#152A45",
            ["MutedBrush"] = dark ? "#AEBDD2" : "#536981",
            ["BorderBrush"] = dark ? "#354761" : "#D8E1ED",
            ["AccentBrush"] = dark ? "#75ADFC" : "#195CC6",
            ["AccentSoftBrush"] = dark ? "#213A5E" : "#E8F0FF",
            ["SuccessBrush"] = dark ? "#76DDBB" : "#127456",
            ["WarningBrush"] = dark ? "#FFCF81" : "#916213",
            ["DangerBrush"] = dark ? "#FFA3A4" : "#AD303B",
            ["ErrorSurfaceBrush"] = dark ? "#40262F" : "#FFF0F0"
        };
        foreach (var pair in tokens)
        {
            // ColorConverter parses the hex string into a Color. A malformed value would throw
            // here, before the styles below are built.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(pair.Value));
            // Freezing makes the brush read-only, so WPF can share it without change tracking.
            brush.Freeze();
            // Assigning through the indexer replaces a brush from an earlier call instead of
            // throwing on a duplicate key, which is what lets dynamic references switch modes.
            target.Resources[pair.Key] = brush;
        }

        var buttonStyle = new Style(typeof(Button));
        // Ref defers the brush lookup until the style is applied, and the lookup repeats whenever
        // the key's value changes.
        buttonStyle.Setters.Add(new Setter(Control.BackgroundProperty, Ref("SurfaceBrush")));
        buttonStyle.Setters.Add(new Setter(Control.ForegroundProperty, Ref("TextBrush")));
        buttonStyle.Setters.Add(new Setter(Control.BorderBrushProperty, Ref("BorderBrush")));
        buttonStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        buttonStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(14,8,14,8)));
        buttonStyle.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 36.0));
        buttonStyle.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        buttonStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4)));
        buttonStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        buttonStyle.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        buttonStyle.Setters.Add(new Setter(FrameworkElement.CursorProperty, System.Windows.Input.Cursors.Hand));
        // This template replaces the default button chrome with a rounded Border. The Border takes
        // background, border and padding from the button through template bindings.
        var button = new ControlTemplate(typeof(Button));
        // The hover and focus trigger setters below target the name ButtonBorder, so both places
        // must change together.
        var border = new FrameworkElementFactory(typeof(Border), "ButtonBorder");
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // Lets an underscore in button text mark an access key.
        content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        border.AppendChild(content);
        button.VisualTree = border;
        // Later triggers win on conflicting setters. When a button is both hovered and focused,
        // the focus trigger decides the border brush and gives the 2-pixel border.
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, Ref("AccentSoftBrush"), "ButtonBorder"));
        hover.Setters.Add(new Setter(Border.BorderBrushProperty, Ref("AccentBrush"), "ButtonBorder"));
        button.Triggers.Add(hover);
        var focus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BorderBrushProperty, Ref("AccentBrush"), "ButtonBorder"));
        focus.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(2), "ButtonBorder"));
        button.Triggers.Add(focus);
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        // This setter has no target name, so it sets the opacity of the button itself and dims all
        // of its content.
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5));
        button.Triggers.Add(disabled);
        buttonStyle.Setters.Add(new Setter(Control.TemplateProperty, button));
        // Keying the style by Type makes it the implicit style for Buttons under target that set
        // no Style of their own.
        target.Resources[typeof(Button)] = buttonStyle;

        var textStyle = new Style(typeof(TextBox));
        textStyle.Setters.Add(new Setter(Control.BackgroundProperty, Ref("SurfaceBrush")));
        textStyle.Setters.Add(new Setter(Control.ForegroundProperty, Ref("TextBrush")));
        textStyle.Setters.Add(new Setter(Control.BorderBrushProperty, Ref("BorderBrush")));
        textStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(9,6,9,6)));
        textStyle.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 34.0));
        textStyle.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        // The caret follows the text color so it stays visible in both modes.
        textStyle.Setters.Add(new Setter(TextBoxBase.CaretBrushProperty, Ref("TextBrush")));
        target.Resources[typeof(TextBox)] = textStyle;

        var comboStyle = new Style(typeof(ComboBox));
        comboStyle.Setters.Add(new Setter(Control.BackgroundProperty, Ref("MutedSurfaceBrush")));
        comboStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
        comboStyle.Setters.Add(new Setter(Control.BorderBrushProperty, Ref("BorderBrush")));
        comboStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(7,5,7,5)));
        comboStyle.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 34.0));
        comboStyle.Setters.Add(new Setter(Control.FontSizeProperty, 13.0));
        var comboItem = new Style(typeof(ComboBoxItem));
        comboItem.Setters.Add(new Setter(Control.BackgroundProperty, Ref("SurfaceBrush")));
        comboItem.Setters.Add(new Setter(Control.ForegroundProperty, Ref("TextBrush")));
        comboItem.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8,6,8,6)));
        // IsHighlighted follows the item under the mouse or the keyboard cursor in the open
        // drop-down.
        var comboHighlight = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
        comboHighlight.Setters.Add(new Setter(Control.BackgroundProperty, Ref("AccentSoftBrush")));
        comboItem.Triggers.Add(comboHighlight);
        // The item style travels inside the combo style, so items get it only in combo boxes that
        // use this style.
        comboStyle.Setters.Add(new Setter(ItemsControl.ItemContainerStyleProperty, comboItem));
        target.Resources[typeof(ComboBox)] = comboStyle;

        var checkStyle = new Style(typeof(CheckBox));
        checkStyle.Setters.Add(new Setter(Control.ForegroundProperty, Ref("TextBrush")));
        checkStyle.Setters.Add(new Setter(Control.FontSizeProperty, 14.0));
        checkStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8,2,8,2)));
        checkStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4,8,4,8)));
        target.Resources[typeof(CheckBox)] = checkStyle;

        var headerStyle = new Style(typeof(DataGridColumnHeader));
        headerStyle.Setters.Add(new Setter(Control.BackgroundProperty, Ref("MutedSurfaceBrush")));
        headerStyle.Setters.Add(new Setter(Control.ForegroundProperty, Ref("TextBrush")));
        headerStyle.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
        headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10,9,10,9)));
        // A bottom-only border draws a single rule under the header row.
        headerStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0,0,0,1)));
        headerStyle.Setters.Add(new Setter(Control.BorderBrushProperty, Ref("BorderBrush")));
        headerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
        // WPF mirrors layout under right-to-left flow, so the Left content alignment above is
        // applied in mirrored terms.
        headerStyle.Setters.Add(new Setter(FrameworkElement.FlowDirectionProperty, FlowDirection.RightToLeft));
        headerStyle.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Left));
        target.Resources[typeof(DataGridColumnHeader)] = headerStyle;

        var rowStyle = new Style(typeof(DataGridRow));
        rowStyle.Setters.Add(new Setter(Control.BackgroundProperty, Ref("SurfaceBrush")));
        rowStyle.Setters.Add(new Setter(Control.ForegroundProperty, Ref("TextBrush")));
        rowStyle.Setters.Add(new Setter(FrameworkElement.MinHeightProperty, 39.0));
        // Selected rows switch to the soft accent background and keep the normal text brush.
        var rowSelected = new Trigger { Property = DataGridRow.IsSelectedProperty, Value = true };
        rowSelected.Setters.Add(new Setter(Control.BackgroundProperty, Ref("AccentSoftBrush")));
        rowSelected.Setters.Add(new Setter(Control.ForegroundProperty, Ref("TextBrush")));
        rowStyle.Triggers.Add(rowSelected);
        target.Resources[typeof(DataGridRow)] = rowStyle;
        var cellStyle = new Style(typeof(DataGridCell));
        // Cells have no border by default. The focus trigger below adds a 1-pixel accent border
        // only while keyboard focus is inside the cell.
        cellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        cellStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(7)));
        cellStyle.Setters.Add(new Setter(Control.ForegroundProperty, Ref("TextBrush")));
        var cellSelected = new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true };
        cellSelected.Setters.Add(new Setter(Control.BackgroundProperty, Ref("AccentSoftBrush")));
        cellSelected.Setters.Add(new Setter(Control.ForegroundProperty, Ref("TextBrush")));
        cellStyle.Triggers.Add(cellSelected);
        // IsKeyboardFocusWithin stays true while a control inside the cell has focus, so the
        // outline remains during editing.
        var cellFocus = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
        cellFocus.Setters.Add(new Setter(Control.BorderBrushProperty, Ref("AccentBrush")));
        cellFocus.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        cellStyle.Triggers.Add(cellFocus);
        target.Resources[typeof(DataGridCell)] = cellStyle;

        // A resource reference, rather than the brush itself, keeps the target's background
        // tracking CanvasBrush across later Apply calls.
        target.SetResourceReference(Control.BackgroundProperty, "CanvasBrush");
        // Foreground exists only on Control, so a plain FrameworkElement target gets just the
        // background.
        if (target is Control control) control.SetResourceReference(Control.ForegroundProperty, "TextBrush");
    }

    /// <summary>
    /// Each call creates a fresh DynamicResourceExtension, and WPF looks up the key in the
    /// element's resource tree when the style is applied.
    /// </summary>
    private static DynamicResourceExtension Ref(string key) => new(key);
}
