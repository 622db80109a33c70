/*
 * Renders the dashboard or history page of this window to a PNG and checks the result. The root
 * panel is taken out of the window, given a fixed width and a height taken from its content,
 * hosted in an offscreen HwndSource and rendered into a bitmap. Before the PNG is written, the
 * geometry and pixels are checked. The finally block puts the root back into the window with its
 * original layout, inherited values and render mode, and re-renders the page. The assertion
 * methods compare what the visual tree shows with the service state: the product label, bucket IDs
 * and the two token-activity cards. Every public entry must run on the UI thread while the window
 * is loaded, visible and holding a snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Normetix.AiUsage.Core;
using Normetix.AiUsage.Infrastructure;

namespace Normetix.AiUsage.App;

public sealed partial class MainWindow : Window, IDisposable
{
    public void SaveSanitizedDashboard(string pngPath, double scale = 1d, bool history = false)
    {
        // Every step below changes the live visual tree, so a call from any thread other than the
        // window's dispatcher throws here before anything changes.
        Dispatcher.VerifyAccess();
        // The range patterns are false for NaN, so NaN needs its own check. The scale multiplies
        // both pixel size and DPI: at 2.0, a root 1024 DIPs wide becomes a 2048-pixel bitmap at
        // 192 DPI.
        if (scale is < 0.5d or > 3.0d || double.IsNaN(scale) || double.IsInfinity(scale))
        {
            throw new ArgumentOutOfRangeException(nameof(scale));
        }

        // The capture width is taken from the root's live ActualWidth, which exists only after
        // real layout in a shown window.
        if (!IsLoaded || !IsVisible)
        {
            throw new InvalidOperationException("The real native window must be loaded and visible before capture.");
        }

        if (_service.State.Snapshot is null)
        {
            throw new InvalidOperationException("No real account snapshot is available for a dashboard capture.");
        }

        // Establish genuine native layout before the detached capture measurement.
        Navigate(history ? Page.History : Page.Dashboard);
        // Forces synchronous measure and arrange, so the navigated page's elements exist in the
        // visual tree before the data check walks it.
        UpdateLayout();
        if (!history)
        {
            // The data check looks for dashboard elements such as bucket selectors, so it runs
            // only for the dashboard page.
            AssertNativeDashboardData();
        }

        // Detaching and reattaching works by setting Content to null and later back to _root,
        // which is only correct if _root is the current content.
        if (!ReferenceEquals(Content, _root))
        {
            throw new InvalidOperationException("The native dashboard root is not owned by this window.");
        }

        // Raised for the whole capture and cleared in finally, before the page is rendered again.
        _sanitized = true;

        // These layout values are changed while the root is detached, and finally writes each one
        // back.
        var originalWidth = _root.Width;
        var originalHeight = _root.Height;
        var originalMargin = _root.Margin;
        var originalVAlignment = _root.VerticalAlignment;
        var originalHAlignment = _root.HorizontalAlignment;
        var originalClip = _root.Clip;
        var originalClipToBounds = _root.ClipToBounds;
        var originalBackground = _root.Background;

        // Once detached, the root no longer inherits these values from the window and would fall
        // back to defaults. Each entry keeps both the local value, which is restored afterwards,
        // and the effective value, which is pinned during the capture.
        DependencyProperty[] inheritedProperties =
        [
            TextElement.FontFamilyProperty,
            TextElement.FontSizeProperty,
            TextElement.ForegroundProperty,
            FrameworkElement.LanguageProperty,
            FrameworkElement.UseLayoutRoundingProperty,
            UIElement.SnapsToDevicePixelsProperty
        ];
        (DependencyProperty Property, object Local, object Effective)[] originalInheritedValues =
        [
            .. inheritedProperties.Select(property => (property, _root.ReadLocalValue(property), _root.GetValue(property)))
        ];

        // These flags tell finally which steps were reached, so it only undoes what actually
        // happened.
        var resourceScopeAttached = false;
        var rootAttachedToCaptureTree = false;
        var originalRenderMode = RenderOptions.ProcessRenderMode;
        Border? offscreenBorder = null;
        HwndSource? offscreenSource = null;
        // Holds the last stage entered. On failure it is written to the JSON report, which shows
        // where the capture stopped.
        var captureStage = "prepare_sanitized_native_view";
        try
        {
            // The canvas must be a solid brush with brush opacity 1 and colour alpha 255. Its
            // colour also fills the offscreen surface, and the later pixel check rejects alpha
            // below 250.
            if (originalBackground is not SolidColorBrush canvasBrush || originalBackground.Opacity != 1
                || canvasBrush.Color.A != byte.MaxValue)
            {
                throw new InvalidOperationException("The native dashboard canvas is not an opaque theme brush.");
            }

            // Render in software while the capture is taken.
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;

            // Another Navigate can queue a reentrant UI-error render after this
            // method's own first navigation. Re-establish the native dashboard
            // immediately before measuring so capture cannot validate a stale or
            // empty local ScrollViewer.
            Navigate(history ? Page.History : Page.Dashboard);
            RenderError();
            UpdateLayout();

            // Capture at the live root's laid-out width and, below, choose a
            // height from native layout.
            if (_root.ActualWidth <= 0 || _root.ActualHeight <= 0)
            {
                throw new InvalidOperationException("Native dashboard has no laid-out area.");
            }

            // Rounded up, so the width in pixels is whole: an ActualWidth of 1023.4 becomes 1024.
            var captureWidth = Math.Ceiling(_root.ActualWidth);
            // The visible height is the smallest height the capture can have, and it is the height
            // limit used when measuring the history page.
            var visibleHeight = _root.ActualHeight;
            // Null when the page host holds something other than a ScrollViewer; the scroll steps
            // and the extent check are then skipped.
            var liveScrollViewer = _pageHost.Content as ScrollViewer;
            liveScrollViewer?.ScrollToTop();
            UpdateLayout();

            captureStage = "preserve_resources";

            // Detaching the root removes its ancestor resource scope. Preserve live
            // brushes and dynamic themed resources in the temporary capture scope.
            _root.Resources.MergedDictionaries.Add(Resources);
            // Merging the window's dictionary into the root lets dynamic resource lookups still
            // resolve after the root leaves the window.
            resourceScopeAttached = true;

            // Preserve every live inherited rendering value while detached.
            foreach (var inherited in originalInheritedValues)
            {
                // Pins each effective value as a local value. Finally replaces it with the saved
                // local value, or clears it if none was set.
                _root.SetValue(inherited.Property, inherited.Effective);
            }

            // Keep the live canvas brush as a local value while detached.
            _root.Background = originalBackground;

            captureStage = "detach_native_root";
            // Removes the root from the window's visual tree. From this point on, finally must put
            // it back.
            Content = null;

            // Set as soon as the root is detached, so a failure at any later stage still returns
            // the root to the window.
            rootAttachedToCaptureTree = true;
            UpdateLayout();
            // A remaining parent would still clip or offset the root, and the geometry checks
            // would then measure the wrong thing.
            if (VisualTreeHelper.GetParent(_root) is not null)
            {
                throw new InvalidOperationException("The native capture root still has a clipping ancestor.");
            }

            captureStage = "measure_detached_native_root";

            // Overflow must remain visible: clear offsets and clipping, fix the
            // width and let the height follow the content.
            _root.Margin = default;
            _root.Width = captureWidth;
            // NaN means automatic height, so the measure pass below can report the full content
            // height.
            _root.Height = double.NaN;
            _root.HorizontalAlignment = HorizontalAlignment.Left;
            _root.VerticalAlignment = VerticalAlignment.Top;
            _root.Clip = null;
            _root.ClipToBounds = false;
            if (liveScrollViewer is not null)
            {
                // The extent check further down confirms that no content is still hidden below the
                // viewer's viewport.
                liveScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }

            // Put the detached root into a neutral capture surface.
            offscreenBorder = new Border
            {
                Child = _root,
                Width = captureWidth,
                Background = originalBackground,
                FlowDirection = FlowDirection.LeftToRight,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                UseLayoutRounding = true,
                SnapsToDevicePixels = true,
            };

            // Use the complete native layout height as the capture height.
            _root.InvalidateMeasure();
            // The dashboard is measured with unlimited height, so DesiredSize reports all of its
            // content. The history page is limited to the height that was visible.
            offscreenBorder.Measure(new Size(
                captureWidth,
                history ? visibleHeight : double.PositiveInfinity));
            // For example, with a visible height of 700 and a desired height of 1530.2, the result
            // is Ceiling(1532.2) = 1533. The visible height is the smallest value this can
            // produce.
            var captureHeight = Math.Ceiling(Math.Max(
                visibleHeight,
                offscreenBorder.DesiredSize.Height + 2));
            _root.Height = captureHeight;
            offscreenBorder.Height = captureHeight;

            // Host the capture surface in an offscreen presentation source owned
            // by this UI thread.
            captureStage = "attach_offscreen_presentation_source";
            // The window gets exactly the capture size and sits at a far negative position. The
            // checked casts throw on overflow, and that failure is logged as a generic capture
            // exception.
            offscreenSource = new HwndSource(new HwndSourceParameters("NormetixNativeCapture")
            {
                Width = checked((int)Math.Ceiling(captureWidth)),
                Height = checked((int)Math.Ceiling(captureHeight)),
                PositionX = -32000,
                PositionY = -32000,
                WindowStyle = unchecked((int)0x90000000),
                ExtendedWindowStyle = 0x00000080,
                UsesPerPixelOpacity = false
            });
            // The composition background uses the canvas colour, so any area the border does not
            // cover is still opaque.
            offscreenSource.CompositionTarget.BackgroundColor = canvasBrush.Color;
            offscreenSource.RootVisual = offscreenBorder;
            // The final size is applied explicitly, so the border's arrangement no longer depends
            // on the HwndSource layout pass.
            offscreenBorder.Measure(new Size(captureWidth, captureHeight));
            offscreenBorder.Arrange(new Rect(0, 0, captureWidth, captureHeight));
            offscreenBorder.UpdateLayout();

            // Drain render updates queued by the attachment above.
            Dispatcher.Invoke(static () => { }, DispatcherPriority.Render);

            // Resets the viewer to its top after the new layout, so the bitmap starts at the
            // beginning of the content.
            liveScrollViewer?.ScrollToTop();
            offscreenBorder.UpdateLayout();

            captureStage = "validate_detached_geometry";
            // The root must sit at (0,0) inside the border and keep the capture width within 0.1
            // DIP, otherwise the bitmap would be shifted or cropped.
            var offset = VisualTreeHelper.GetOffset(_root);
            var rootArea = _root.RenderSize;
            if (Math.Abs(rootArea.Width - captureWidth) > 0.1 ||
                Math.Abs(offset.X) > 0.1 || Math.Abs(offset.Y) > 0.1)
            {
                throw new InvalidOperationException("The native capture root has an unexpected width or render offset.");
            }

            // An extent taller than the viewport by more than 2 DIPs means some content would only
            // be reachable by scrolling and would be missing from the image.
            if (liveScrollViewer is not null && liveScrollViewer.ExtentHeight > liveScrollViewer.ViewportHeight + 2)
            {
                throw new InvalidOperationException("Full native dashboard capture would omit vertically scrolled content.");
            }

            // Collects text rectangles in root coordinates together with their text colours;
            // ValidateCapturePixels later looks for that colour inside each rectangle.
            var inkRegions = new List<(Rect Bounds, Color Color)>();
            // Bucket cards are found by a RateBucket in their Tag. Each one must lie inside the
            // capture, with 1 DIP of tolerance on every side.
            foreach (var bucket in VisualChildren<Border>(_root).Where(border => border.Tag is RateBucket))
            {
                var bounds = bucket.TransformToAncestor(_root).TransformBounds(new Rect(bucket.RenderSize));
                if (bounds.Left < -1 || bounds.Right > captureWidth + 1 ||
                    bounds.Top < -1 || bounds.Bottom > captureHeight + 1)
                {
                    throw new InvalidOperationException("A real rate bucket is outside the native capture bounds.");
                }

                // The bucket heading is the first large text in the bucket; its
                // rasterized ink verifies the capture.
                if (VisualChildren<TextBlock>(bucket).FirstOrDefault(item => item.FontSize >= 15) is not { } heading
                    || heading.Foreground is not SolidColorBrush headingBrush)
                {
                    throw new InvalidOperationException("A native bucket title cannot be validated in the capture.");
                }

                // Bounds are kept in DIPs; ValidateCapturePixels multiplies them by the scale.
                inkRegions.Add((heading.TransformToAncestor(_root).TransformBounds(new Rect(heading.RenderSize)), headingBrush.Color));
            }

            // The footer is added only when its foreground is a solid brush. With any other brush
            // the footer is not checked at all.
            if (_footer.Foreground is SolidColorBrush footerBrush)
            {
                inkRegions.Add((_footer.TransformToAncestor(_root).TransformBounds(
                    new Rect(_footer.RenderSize)), footerBrush.Color));
            }

            captureStage = "validate_control_bounds";
            AssertControlsFitHorizontally();

            // Pixel sizes round up after scaling: 1024×1533 at 1.5 gives 1536×2300, about 3.5
            // million pixels. The long multiplication keeps the 80-million limit check from
            // overflowing.
            var pixelWidth = checked((int)Math.Ceiling(captureWidth * scale));
            var pixelHeight = checked((int)Math.Ceiling(captureHeight * scale));
            if ((long)pixelWidth * pixelHeight > 80_000_000)
            {
                throw new InvalidOperationException("The native full-page capture exceeds the safe bitmap size.");
            }

            // DPI is scaled together with the pixel size, so the DIP-based layout fills the larger
            // bitmap exactly.
            var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96 * scale, 96 * scale, PixelFormats.Pbgra32);
            captureStage = "render_detached_native_root";
            bitmap.Render(offscreenBorder);

            // Prove the captured bitmap has kept the native canvas and rendered
            // readable native text. A stale or partially isolated resource scope
            // can otherwise produce a mostly transparent or text-free PNG.
            captureStage = "validate_capture_pixels";
            ValidateCapturePixels(bitmap, pixelWidth, pixelHeight, scale, inkRegions);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            captureStage = "save_validated_png";
            // FileMode.Create overwrites any existing file, and the target directory is created
            // first if it is missing.
            var absolute = Path.GetFullPath(pngPath);
            Directory.CreateDirectory(Path.GetDirectoryName(absolute)!);
            using var stream = new FileStream(absolute, FileMode.Create, FileAccess.Write, FileShare.Read);
            encoder.Save(stream);
        }
        catch (Exception failure)
        {
            // Persist a content-free failure code beside the requested artifact.
            try
            {
                // The mapping matches exact message text, so if a message above changes without a
                // matching change here, that failure falls back to native_capture_exception.
                var code = failure.Message switch
                {
                    "The native capture root still has a clipping ancestor." => "ancestor_still_attached",
                    "The native capture root has an unexpected width or render offset." => "width_or_offset_mismatch",
                    "The native dashboard canvas is not an opaque theme brush." => "opaque_canvas_unavailable",
                    "Full native dashboard capture would omit vertically scrolled content." => "vertical_extent_clipped",
                    "A real rate bucket is outside the native capture bounds." => "bucket_bounds_clipped",
                    "A native bucket title cannot be validated in the capture." => "bucket_heading_unavailable",
                    "The native full-page capture exceeds the safe bitmap size." => "bitmap_size_limit",
                    "Native capture pixel dimensions do not match the requested logical size." => "pixel_dimensions_mismatch",
                    "Native capture has transparent/clipped regions; pixel opacity validation failed." => "transparent_pixels",
                    "A native bucket heading or bottom footer did not rasterize inside the full capture." => "missing_text_pixels",
                    _ => "native_capture_exception"
                };
                // The report holds only the stage, the reason code, the exception type, root
                // geometry and pixel counts; no text from the dashboard is written.
                var detail = new
                {
                    Product = ProductInfo.Name,
                    Version = ProductInfo.Version,
                    Success = false,
                    Stage = captureStage,
                    Reason = code,
                    Exception = failure.GetType().Name,
                    RootWidth = _root.RenderSize.Width,
                    RootHeight = _root.RenderSize.Height,
                    RootOffsetX = VisualTreeHelper.GetOffset(_root).X,
                    RootOffsetY = VisualTreeHelper.GetOffset(_root).Y,
                    RootStillParented = VisualTreeHelper.GetParent(_root) is not null,
                    Scale = scale,
                    TransparentPixels = failure.Data.Contains("TransparentPixels") ? failure.Data["TransparentPixels"] : null,
                    ExaminedPixels = failure.Data.Contains("ExaminedPixels") ? failure.Data["ExaminedPixels"] : null,
                    TransparentBounds = failure.Data.Contains("TransparentBounds") ? failure.Data["TransparentBounds"] : null,
                };
                // The report goes next to the requested file: out/dash.png gives
                // out/dash.png.capture-failure.json.
                File.WriteAllText(Path.GetFullPath(pngPath) + ".capture-failure.json",
                    System.Text.Json.JsonSerializer.Serialize(detail, ProductInfo.Json));
            }
            catch
            {
                // Preserve the original native-capture exception.
            }

            // Rethrows the original exception with its stack intact, after the report has been
            // attempted.
            throw;
        }
        finally
        {
            // The root visual is released and the source disposed, and then the root is taken out
            // of the border. The root must have no parent before it can become the window's
            // Content again.
            if (offscreenSource is not null)
            {
                offscreenSource.RootVisual = null;
                offscreenSource.Dispose();
            }

            if (offscreenBorder is not null)
            {
                offscreenBorder.Child = null;
            }

            // Runs even when preparation failed early, so the process-wide render mode always
            // returns to its previous value.
            RenderOptions.ProcessRenderMode = originalRenderMode;
            _root.Width = originalWidth;
            _root.Height = originalHeight;
            _root.Margin = originalMargin;
            _root.VerticalAlignment = originalVAlignment;
            _root.HorizontalAlignment = originalHAlignment;
            _root.Clip = originalClip;
            _root.ClipToBounds = originalClipToBounds;
            if (resourceScopeAttached)
            {
                _root.Resources.MergedDictionaries.Remove(Resources);
            }

            // Restore the live window's resource-provided canvas brush.
            _root.SetResourceReference(Panel.BackgroundProperty, "CanvasBrush");

            foreach (var inherited in originalInheritedValues)
            {
                // A property that had no local value before the capture is cleared, so inheritance
                // from the window takes over again instead of a frozen copy.
                if (inherited.Local == DependencyProperty.UnsetValue)
                {
                    _root.ClearValue(inherited.Property);
                }
                else
                {
                    _root.SetValue(inherited.Property, inherited.Local);
                }
            }

            // The root is reattached only if it was detached; otherwise it is still the window's
            // content.
            if (rootAttachedToCaptureTree)
            {
                Content = _root;
            }

            // The flag is cleared before the page and error areas are rendered again, so they
            // render for live use.
            _sanitized = false;
            RenderError();
            RenderPage();
            UpdateLayout();
        }
    }

    /// <summary>
    /// Throws unless the bitmap has the expected size, is almost fully opaque, and shows enough
    /// pixels of each text colour inside each ink region.
    /// </summary>
    private static void ValidateCapturePixels(
        BitmapSource image,
        int expectedWidth,
        int expectedHeight,
        double scale,
        IReadOnlyList<(Rect Bounds, Color Color)> inkRegions)
    {
        if (image.PixelWidth != expectedWidth || image.PixelHeight != expectedHeight)
        {
            throw new InvalidOperationException("Native capture pixel dimensions do not match the requested logical size.");
        }

        // Pbgra32 uses 4 bytes per pixel in blue, green, red, alpha order, so alpha sits at offset
        // 3.
        var stride = checked(expectedWidth * 4);
        var pixels = new byte[checked(stride * expectedHeight)];
        image.CopyPixels(pixels, stride, 0);

        long transparentSamples = 0;
        long sampled = 0;
        var left = expectedWidth;
        var top = expectedHeight;
        var right = -1;
        var bottom = -1;
        // Skips a 2-pixel border on every side. A 100×50 image examines 96×46 = 4416 pixels.
        for (var y = 2; y < expectedHeight - 2; y++)
        {
            for (var x = 2; x < expectedWidth - 2; x++)
            {
                sampled++;
                var alpha = pixels[y * stride + x * 4 + 3];
                if (alpha < 250)
                {
                    transparentSamples++;
                    left = Math.Min(left, x);
                    top = Math.Min(top, y);
                    right = Math.Max(right, x);
                    bottom = Math.Max(bottom, y);
                }
            }
        }

        // More than 0.1% transparent pixels fails. Integer division turns 4416 into a limit of 4,
        // so 5 such pixels fail. A bitmap 4 pixels or smaller in either dimension examines nothing
        // and also fails.
        if (sampled == 0 || transparentSamples > sampled / 1000)
        {
            var exception = new InvalidOperationException("Native capture has transparent/clipped regions; pixel opacity validation failed.");
            exception.Data["TransparentPixels"] = transparentSamples;
            exception.Data["ExaminedPixels"] = sampled;
            if (right >= left && bottom >= top)
            {
                // The bounds are recorded only when at least one transparent pixel was found.
                exception.Data["TransparentBounds"] = $"{left},{top},{right},{bottom}";
            }
            throw exception;
        }

        foreach (var region in inkRegions)
        {
            // Region bounds are scaled into pixels and clamped to the image. Each region keeps at
            // least one column and one row even when it collapses or lies outside the image.
            var regionLeft = Math.Clamp((int)Math.Floor(region.Bounds.Left * scale), 0, expectedWidth - 1);
            var regionRight = Math.Clamp((int)Math.Ceiling(region.Bounds.Right * scale), regionLeft + 1, expectedWidth);
            var regionTop = Math.Clamp((int)Math.Floor(region.Bounds.Top * scale), 0, expectedHeight - 1);
            var regionBottom = Math.Clamp((int)Math.Ceiling(region.Bounds.Bottom * scale), regionTop + 1, expectedHeight);
            var colorInk = 0;
            for (var y = regionTop; y < regionBottom; y++)
            {
                for (var x = regionLeft; x < regionRight; x++)
                {
                    var index = y * stride + x * 4;
                    // A pixel counts as ink when it is opaque and each channel is within 64 of the
                    // text colour. Blue is compared first because of the BGRA byte order.
                    if (pixels[index + 3] >= 250 &&
                        Math.Abs(pixels[index] - region.Color.B) < 65 &&
                        Math.Abs(pixels[index + 1] - region.Color.G) < 65 &&
                        Math.Abs(pixels[index + 2] - region.Color.R) < 65)
                    {
                        colorInk++;
                    }
                }
            }

            // Fewer than 12 matching pixels means the text was not drawn in its expected place.
            if (colorInk < 12)
            {
                throw new InvalidOperationException("A native bucket heading or bottom footer did not rasterize inside the full capture.");
            }
        }
    }

    private void AssertNativeDashboardData()
    {
        // The window and the root must both flow left to right, so that the geometry and bounds
        // checks are not mirrored.
        if (FlowDirection != FlowDirection.LeftToRight ||
            _root.FlowDirection != FlowDirection.LeftToRight)
        {
            throw new InvalidOperationException("The native capture root has an inherited RTL mirror risk.");
        }

        // Maps two points one DIP apart. If x = 1 does not land to the right of x = 0, the root is
        // mirrored.
        var rootToWindow = _root.TransformToAncestor(this);
        if (!rootToWindow.TryTransform(new Point(0, 0), out var rootOrigin) ||
            !rootToWindow.TryTransform(new Point(1, 0), out var rootRight) ||
            rootRight.X <= rootOrigin.X)
        {
            throw new InvalidOperationException("Native root horizontal orientation is mirrored.");
        }

        // Exact ordinal matching of whole TextBlock texts, so a label that is embedded in longer
        // text does not count.
        var visualText = VisualChildren<TextBlock>(_root).Select(t => t.Text)
            .ToHashSet(StringComparer.Ordinal);
        if (!visualText.Contains(ProductInfo.Name))
        {
            throw new InvalidOperationException("The real product label is missing from the visual tree.");
        }

        // Bucket IDs can also appear as items of a selector ComboBox rather than as visible text.
        var selectorIds = VisualChildren<ComboBox>(_root)
            .SelectMany(combo => combo.Items.OfType<RateBucket>()).Select(bucket => bucket.LimitId)
            .ToHashSet(StringComparer.Ordinal);

        var snapshot = _service.State.Snapshot;
        // Every bucket in the snapshot must appear either as text or as a selector item; an empty
        // snapshot list passes.
        foreach (var bucket in snapshot?.Buckets ?? Array.Empty<RateBucket>())
        {
            if (!visualText.Contains(bucket.LimitId) && !selectorIds.Contains(bucket.LimitId))
            {
                throw new InvalidOperationException("A returned bucket ID is absent from the native dashboard selector.");
            }
        }
    }

    private void AssertPreviousDayTokenActivity()
    {
        // The expected row comes from the snapshot's daily usage, the current UTC time and the
        // local time zone, so it follows the machine's local day boundary.
        var expected = UsageMath.PreviousLocalDayActivity(_service.State.Snapshot?.DailyUsage, DateTimeOffset.UtcNow, TimeZoneInfo.Local);
        // SingleOrDefault also throws when more than one card carries the tag, so the tag must be
        // unique.
        var activityCard = VisualChildren<Border>(_root)
            .SingleOrDefault(border => Equals(border.Tag, "previous-day-token-activity"))
            ?? throw new InvalidOperationException("The previous-day token activity card is missing from the native dashboard.");
        // Removes a leading right-to-left mark (U+200F) before comparing, so the RTL marker does
        // not affect the match.
        var visualText = VisualChildren<TextBlock>(activityCard).Select(text => text.Text.TrimStart('\u200F'))
            .ToHashSet(StringComparer.Ordinal);
        // When the token count cannot be formatted, the fixed unavailable text is expected
        // instead.
        var expectedValue = Number(expected.Tokens) ?? "در دسترس نیست";
        // The expected label, date key and value must be present, and the second label text listed
        // here must be absent from the card.
        if (!visualText.Contains("فعالیت توکنی دیروز") || visualText.Contains("فعالیت توکنی امروز") ||
            !visualText.Contains(expected.Key) || !visualText.Contains(expectedValue))
        {
            throw new InvalidOperationException("The native previous-day label, date or token value does not match the exact official daily row.");
        }
    }

    private void AssertRolling12HourTokenActivity()
    {
        var activity = _service.State.CountableRolling12HourActivity;
        var activityCard = VisualChildren<Border>(_root).SingleOrDefault(border => Equals(border.Tag, "rolling-12-hour-token-activity"))
            ?? throw new InvalidOperationException("The rolling twelve-hour token activity card is missing from the native dashboard.");
        var visualText = VisualChildren<TextBlock>(activityCard).Select(block => block.Text.TrimStart('\u200F'))
            .ToHashSet(StringComparer.Ordinal);
        var expectedValue = RollingTokenDisplay(activity) ?? "در دسترس نیست";
        // The value element is either a TextBlock itself or a container holding exactly one
        // TextBlock; Single throws for any other count.
        var valueElement = VisualChildren<FrameworkElement>(activityCard).SingleOrDefault(element => Equals(element.Tag, "rolling-12-hour-token-value"))
            ?? throw new InvalidOperationException("The rolling token value element is missing from the native dashboard.");
        var nativeValue = (valueElement as TextBlock)?.Text.TrimStart('\u200F')
            ?? VisualChildren<TextBlock>(valueElement).Single().Text.TrimStart('\u200F');
        if (!visualText.Contains("فعالیت توکنی قابل\u200Cشمارش در ۱۲ ساعت اخیر") || nativeValue != expectedValue)
        {
            throw new InvalidOperationException("The native rolling token value does not match the countable local-counter result.");
        }

        // The title must begin with the RTL mark and flow right to left; trimming is used only to
        // find it.
        var title = VisualChildren<TextBlock>(activityCard).Single(block => block.Text.TrimStart('\u200F') == "فعالیت توکنی قابل\u200Cشمارش در ۱۲ ساعت اخیر");
        if (!title.Text.StartsWith('\u200F') || title.FlowDirection != FlowDirection.RightToLeft)
        {
            throw new InvalidOperationException("The native rolling token title lost its Persian RTL direction.");
        }

        if (activity.EndAt is { } end)
        {
            // && binds tighter than ||. The check fails when neither end-time phrase is present,
            // or when the formatted local end time is missing.
            if (!visualText.Any(line => line.Contains("پایان آخرین ساعت کامل", StringComparison.Ordinal)) &&
                !visualText.Any(line => line.Contains("بازهٔ رسمی کل حساب؛ پایان آخرین مشاهدهٔ رسمی", StringComparison.Ordinal)) ||
                !visualText.Contains(LocalClock(end)))
            {
                throw new InvalidOperationException("The native rolling token card does not show its exact local end time.");
            }

            // Exactly one TextBlock must hold the end time, and it must stay left to right.
            var endElement = VisualChildren<TextBlock>(activityCard).Single(block => block.Text == LocalClock(end));
            if (endElement.FlowDirection != FlowDirection.LeftToRight)
            {
                throw new InvalidOperationException("The rolling token end time lost its technical LTR direction.");
            }
        }
        else if (!visualText.Contains("زمان پایان بازه در دسترس نیست"))
        {
            throw new InvalidOperationException("The unavailable rolling token card invented an end time.");
        }
    }
}
