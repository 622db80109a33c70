/*
 * Builds the custom quota card, the five-hour placeholder card and the picker that fills the
 * custom slot, and checks their layout. OfficialQuotaWindowChoices turns each rate bucket's
 * primary and secondary windows into sorted choices. QuotaChoiceCombo and BuildQuotaEditor turn
 * those choices into a combo box with an apply button. ApplyCustomQuotaWindowAsync saves the
 * chosen key into settings and re-renders the page. VerifyReadableChatsAsync and
 * AssertMainFiveHourCard inspect the live visual tree and throw InvalidOperationException when an
 * expectation fails; the first also resizes the window for a while and restores it in finally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Normetix.AiUsage.Core;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ComboBox = System.Windows.Controls.ComboBox;
using Control = System.Windows.Controls.Control;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridCell = System.Windows.Controls.DataGridCell;
using ListBox = System.Windows.Controls.ListBox;
using ListViewItem = System.Windows.Controls.ListViewItem;
using Label = System.Windows.Controls.Label;
using Binding = System.Windows.Data.Binding;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using ProgressBar = System.Windows.Controls.ProgressBar;
using FlowDirection = System.Windows.FlowDirection;
using System.Threading.Tasks;
namespace Normetix.AiUsage.App;
public sealed partial class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Resizes the window to at most 1280×900, clamped to the work area, and checks that selecting
    /// the first chat row does not open details. It masks the first-column text and saves a
    /// mirrored PNG of the grid into directory. It then checks that details open in a separate
    /// themed window and that the details host is released once that window closes. First throws if
    /// the grid has no rows.
    /// </summary>
    private async Task VerifyReadableChatsAsync(string directory)
    {
        NavigateToChats();
        double oldWidth = Width, oldHeight = Height;
        try
        {
            Width = Math.Min(1280, SystemParameters.WorkArea.Width);
            Height = Math.Min(900, SystemParameters.WorkArea.Height);
            UpdateLayout();
            NavigateToChats();
            DataGrid grid = _chatGrid!;
            ChatRow first = grid.Items.OfType<ChatRow>().First();
            grid.SelectedItem = first;
            if (_conversationWindow is not null || _threadDetailsHost is not null)
                throw new InvalidOperationException("A single selection unexpectedly opened details.");
            // Only TextBlocks inside first-column cells are overwritten, with a fixed string
            // passed through F, so the captured image never shows real titles.
            foreach (var cell in VisualChildren<DataGridCell>(grid).Where(c => c.Column == grid.Columns[0]))
                foreach (var text in VisualChildren<TextBlock>(cell))
                    text.Text = F("عنوان گفت‌وگوی محلی؛ برای حفظ حریم خصوصی در تصویر آزمون پوشانده شده است");
            grid.UpdateLayout();
            var drawing = new DrawingVisual();
            using (var context = drawing.RenderOpen())
                context.DrawRectangle(new VisualBrush(grid) { Stretch = Stretch.Fill, RelativeTransform = new ScaleTransform(-1,1,.5,.5) }, null,
                    new Rect(0, 0, grid.ActualWidth, grid.ActualHeight));
            // Ceiling rounds fractional sizes up, and at 96 DPI one pixel equals one
            // device-independent unit, so a grid 812.4 wide gives an 813-pixel-wide bitmap.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(grid.ActualWidth), (int)Math.Ceiling(grid.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(drawing);
            var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(bitmap));
            using (var output = File.Create(Path.Combine(directory, "chats-readable.png"))) png.Save(output);
            await OpenConversationDetailsAsync(first.Thread.Id);
            // Details count as separate only if the owned window is visible, the host has content
            // and the host is not parented to _pageHost, which would mean it is inline in the
            // page.
            if (_conversationWindow?.IsVisible != true || _threadDetailsHost?.Content is null || _threadDetailsHost.Parent == _pageHost)
                throw new InvalidOperationException("The separate owned conversation details window did not open.");
            if (((Control)_conversationWindow).Background is not SolidColorBrush || _conversationWindow.FindResource("TextBrush") is not SolidColorBrush)
                throw new InvalidOperationException("Conversation details did not inherit the active theme.");
            _conversationWindow.Close();
            // Closing the conversation window is expected to have cleared _threadDetailsHost.
            if (_threadDetailsHost is not null) throw new InvalidOperationException("Closed details host was retained.");
        }
        finally
        {
            // Closes again here so that a throw between opening and the normal close does not
            // leave details open; the saved size is then restored and the page rebuilt.
            _conversationWindow?.Close();
            Width = oldWidth; Height = oldHeight; RenderPage(); UpdateLayout();
        }
    }
    /// <summary>
    /// Each bucket adds up to two choices. The choices are sorted by LimitId ordinally, then by
    /// duration: 300 minutes first, 10,080 second, and any other or null duration last. Kind breaks
    /// ties, so "primary" comes before "secondary". For example, bucket "codex" with a weekly
    /// primary and a 5h secondary yields the secondary choice first. Throws on null buckets.
    /// </summary>
    private static IReadOnlyList<OfficialQuotaWindowChoice> OfficialQuotaWindowChoices(IEnumerable<RateBucket> buckets)
    {
        ArgumentNullException.ThrowIfNull(buckets);
        var output = new List<OfficialQuotaWindowChoice>();
        foreach (RateBucket bucket in buckets)
        {
            if (bucket.Primary is not null) output.Add(new(bucket, bucket.Primary, "primary"));
            if (bucket.Secondary is not null) output.Add(new(bucket, bucket.Secondary, "secondary"));
        }
        return output.OrderBy(choice => choice.Bucket.LimitId, StringComparer.Ordinal)
            .ThenBy(choice => choice.Window.WindowDurationMins switch
            {
                300 => 0,
                10_080 => 1,
                _ => 2,
            })
            .ThenBy(choice => choice.Kind, StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// 300 minutes is five hours and 10,080 is 7×24×60, a week; any other duration, including null,
    /// gets the generic title.
    /// </summary>
    private static string QuotaWindowTitle(LimitWindow window) => window.WindowDurationMins switch
    {
        300 => "سهمیه 5h", 10_080 => "سهمیه هفتگی", _ => "پنجرهٔ رسمی",
    };
    private string ChoiceLabel(OfficialQuotaWindowChoice choice)
    {
        // The model name falls back from the window to the bucket, and then to a shared "unknown"
        // label.
        string model = choice.Window.ModelIdentity?.Name ?? choice.Bucket.ModelIdentity?.Name ?? F("مدل نامشخص / مشترک");
        string duration = choice.Window.WindowDurationMins is { } minutes ? DurationMinutes(minutes) : "—";
        // When _sanitized is set, the limit id is replaced by the literal "quota", giving labels
        // like "model / quota / title (duration)".
        return $"{model} / {(_sanitized ? "quota" : choice.Bucket.LimitId)} / {F(QuotaWindowTitle(choice.Window))} ({duration})";
    }
    private ComboBox QuotaChoiceCombo(IReadOnlyList<OfficialQuotaWindowChoice> choices, string? selectedKey)
    {
        var combo = new ComboBox { Width = 235, FlowDirection = FlowDirection.RightToLeft };
        combo.ItemsSource = choices.Select(choice => new Option(choice.Key, ChoiceLabel(choice), true)).ToArray();
        combo.DisplayMemberPath = nameof(Option.Display);
        combo.SelectedValuePath = nameof(Option.Key);
        // Keeps selectedKey only when some choice has that key; otherwise the first choice is
        // preselected, or none when the list is empty.
        combo.SelectedValue = choices.Any(choice => choice.Key == selectedKey) ? selectedKey : choices.FirstOrDefault()?.Key;
        AutomationProperties.SetName(combo, F("انتخاب پنجرهٔ رسمی برای کارت سفارشی"));
        return combo;
    }
    private async Task ApplyCustomQuotaWindowAsync(ComboBox combo)
    {
        // Does nothing when there is no selection or the key is blank, so settings are never saved
        // with an empty key.
        if (combo.SelectedValue is not string key || string.IsNullOrWhiteSpace(key)) return;
        // The with-expression copies the settings, changing only CustomQuotaWindowKey. Awaiting
        // the save before RenderPage lets the rebuilt page read the saved key.
        await _service.SaveSettingsAsync(_service.Settings with { CustomQuotaWindowKey = key });
        _operationNotice = "کارت سفارشی سهمیه از پنجرهٔ رسمی انتخاب‌شده ساخته شد.";
        RenderPage();
    }
    /// <summary>
    /// Shows the selected window through BuildCompactWindow with the same bucket, window and kind.
    /// A collapsible editor below it starts on the selected key.
    /// </summary>
    private UIElement BuildCustomQuotaWindowCard(OfficialQuotaWindowChoice selected,
        IReadOnlyList<OfficialQuotaWindowChoice> choices, AccountSnapshot snapshot)
    {
        var stack = new StackPanel { FlowDirection = FlowDirection.RightToLeft };
        stack.Children.Add(Text("کارت سفارشی؛ از همان منبع رسمی پنجرهٔ انتخاب‌شده", 10, false, true));
        stack.Children.Add(BuildCompactWindow(selected.Bucket, selected.Window, selected.Kind,
            QuotaWindowTitle(selected.Window), snapshot));
        stack.Children.Add(Disclosure("custom-quota-picker", Text("ویرایش کارت سفارشی", 10, false, true),
            BuildQuotaEditor(choices, selected.Key, "تغییر پنجره")));
        stack.Children.Add(Text("این کارت سهمیهٔ جدید نمی‌سازد؛ فقط یکی از پنجره‌های رسمی گزارش‌شده را در این جایگاه نمایش می‌دهد.", 10, false, true));
        CompactTypography(stack);
        return stack;
    }

    private UIElement BuildQuotaEditor(IReadOnlyList<OfficialQuotaWindowChoice> choices,
        string? selectedKey, string buttonText)
    {
        var row = new WrapPanel { FlowDirection = FlowDirection.RightToLeft, Margin = new Thickness(0, 6, 0, 0) };
        // With no choices, the row holds only an explanatory message and offers no combo box or
        // apply button.
        if (choices.Count == 0)
        {
            row.Children.Add(Text("پنجرهٔ رسمی قابل انتخاب در این دریافت وجود ندارد.", 11, false, true));
            return row;
        }
        var combo = QuotaChoiceCombo(choices, selectedKey);
        combo.Margin = new Thickness(4, 0, 0, 4);
        row.Children.Add(combo);
        // The lambda captures this combo, so the button applies whatever is selected at click
        // time.
        var apply = Button(buttonText, async () => await ApplyCustomQuotaWindowAsync(combo), "اعمال پنجرهٔ رسمی انتخاب‌شده روی کارت سفارشی");
        apply.Margin = new Thickness(4, 0, 0, 4);
        row.Children.Add(apply);
        return row;
    }

    private UIElement BuildRequestedFiveHourCard(RateBucket bucket,
        IReadOnlyList<OfficialQuotaWindowChoice> choices)
    {
        // This card is a placeholder only: it deliberately reads no percentage,
        // reset, timestamp or progress from the source-backed snapshot.
        var stack = new StackPanel { FlowDirection = FlowDirection.RightToLeft };
        stack.Children.Add(CompactPair(Text("سهمیه 5h", 13, true, false), Technical("5 h", 11)));
        // Forced LeftToRight so that the remaining value sits in column 0 on the left and the used
        // value in column 1, even inside the right-to-left stack.
        var split = new Grid { FlowDirection = FlowDirection.LeftToRight };
        split.ColumnDefinitions.Add(new ColumnDefinition());
        split.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var item in new[] { (Name: "باقی‌مانده", Column: 0), (Name: "مصرف‌شده", Column: 1) })
        {
            var part = new StackPanel { FlowDirection = FlowDirection.RightToLeft };
            part.Children.Add(Text(item.Name, 10, false, true));
            part.Children.Add(Technical("—", 23, true));
            Grid.SetColumn(part, item.Column);
            split.Children.Add(part);
        }
        stack.Children.Add(split);
        stack.Children.Add(Text("در منبع رسمی گزارش نشده", 12, true, false));
        stack.Children.Add(Text("منبع رسمی این حساب، برای سبد اصلی پنجرهٔ پنج‌ساعته برنگردانده است.", 11, false, true));
        stack.Children.Add(CompactPair(Text("تا بازنشانی", 11, false, true), Technical("—", 12)));
        stack.Children.Add(Text("با دریافت دادهٔ رسمی، این کارت خودکار تکمیل می‌شود.", 10, false, true));
        stack.Children.Add(Disclosure("requested-five-hour-picker", Text("انتخاب پنجرهٔ رسمی دیگر", 10, false, true),
            BuildQuotaEditor(choices, _service.Settings.CustomQuotaWindowKey, "اعمال")));
        stack.Children.Add(Text("انتخاب فقط از پنجره‌هایی است که منبع رسمی همین الان گزارش کرده است.", 10, false, true));
        var card = MutedSurface(stack);
        card.Padding = new Thickness(10, 7, 10, 7);
        // The Tag marks the card as the placeholder. AssertMainFiveHourCard locates cards by Uid
        // instead.
        card.Tag = "requested-five-hour-window";
        // The origin is reported as Missing, keyed by "account/rateLimits/read:" plus the bucket's
        // LimitId, so the tooltip names where the absent data was sought.
        card.ToolTip = OriginTooltip(DataOrigin.Missing("account/rateLimits/read:" + bucket.LimitId,
            F("این کارت فقط محل نمایش پنجرهٔ درخواستی است؛ درصد، مدل یا زمان بازنشانی از سبد دیگری گرفته نمی‌شود.")));
        CompactTypography(card);
        return card;
    }
    /// <summary>
    /// Checks the cards in the single UniformGrid tagged "all-quota-cards"; Single throws unless
    /// exactly one exists, and Cast throws if any child is not a Border. The method returns early
    /// without checking when there is no "codex" bucket or it has no weekly window.
    /// </summary>
    private void AssertMainFiveHourCard()
    {
        AccountSnapshot? snapshot = _service.State.Snapshot;
        if (snapshot is null) throw new InvalidOperationException("Snapshot missing.");
        var outer = VisualChildren<UniformGrid>(_root).Single(x =>
            Equals(x.Tag, "all-quota-cards"));
        var cards = outer.Children.Cast<Border>().ToArray();
        RateBucket? codex = snapshot.Buckets.SingleOrDefault(x => x.LimitId == "codex");
        if (codex is null) return;
        var windows = new[] { (Kind: "primary", Window: codex.Primary), (Kind: "secondary", Window: codex.Secondary) };
        var weekly = windows.FirstOrDefault(x => x.Window?.WindowDurationMins == 10_080);
        if (weekly.Window is null) return;
        var five = windows.FirstOrDefault(x => x.Window?.WindowDurationMins == 300);
        // Cards are found by Uid "quota-card/codex/<kind>". When no real five-hour window exists,
        // the expected card is the "requested-5h" placeholder.
        int weeklyIndex = Array.FindIndex(cards, x => x.Uid == "quota-card/codex/" + weekly.Kind);
        string fiveKind = five.Window is null ? "requested-5h" : five.Kind;
        int fiveIndex = Array.FindIndex(cards, x => x.Uid == "quota-card/codex/" + fiveKind);
        // The five-hour card must come right after the weekly card and be visible; for example,
        // weekly at index 2 requires the five-hour card at index 3.
        if (weeklyIndex < 0 || fiveIndex != weeklyIndex + 1 || !cards[fiveIndex].IsVisible)
            throw new InvalidOperationException("Main weekly and five-hour quota cards are not adjacent and visible.");
        // A real five-hour window must not also have a placeholder card.
        if (five.Window is not null)
        {
            if (outer.Children.Cast<Border>().Any(x => x.Uid == "quota-card/codex/requested-5h"))
                throw new InvalidOperationException("A real five-hour source has a duplicate placeholder.");
            return;
        }
        var empty = cards[fiveIndex];
        // Leading U+200F right-to-left marks are stripped so the exact-match checks below compare
        // plain text.
        string[] text = VisualChildren<TextBlock>(empty).Select(x => x.Text.TrimStart('\u200F')).ToArray();
        // The placeholder must show "5 h", the not-reported text and a dash. It must show no
        // percentage, no progress bar and no block tagged as a current consumption value.
        if (!text.Contains("5 h") || !text.Contains("در منبع رسمی گزارش نشده")
            || !text.Contains("—") || text.Any(x => x.Contains('%'))
            || VisualChildren<ProgressBar>(empty).Any()
            || VisualChildren<TextBlock>(empty).Any(x => Equals(x.Tag, "current-consumption-value")))
            throw new InvalidOperationException("Missing five-hour quota must show explicit absence, not invented metrics.");
        // Bounds are taken relative to the outer grid. Tops within 2 units count as the same row.
        Rect weeklyBounds = cards[weeklyIndex].TransformToAncestor(outer).TransformBounds(new Rect(cards[weeklyIndex].RenderSize));
        Rect fiveBounds = empty.TransformToAncestor(outer).TransformBounds(new Rect(empty.RenderSize));
        if (Math.Abs(weeklyBounds.Top - fiveBounds.Top) > 2)
            throw new InvalidOperationException("Main quota cards must share the same row.");
    }
}
