/*
 * Shows a vehicle diagram image with an optional circular magnifying lens that a button toggles
 * and that follows the pointer. The control keeps the image, a lens ellipse painted by an
 * ImageBrush over the same source, and the toggle button in one Grid. On each mouse move it asks
 * VehicleDiagramLensPolicy which part of the bitmap to enlarge and where to place the lens.
 * VehicleDiagramRequestGuard lets callers drop results from diagram requests that are no longer
 * current. VehicleDiagramSafetyPolicy replaces images whose titles are on a fixed withdrawn list
 * with no diagram.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace MelreVo;

public sealed class VehicleDiagramMagnifier : Grid
{
    /// <summary>
    /// Any change to Source is routed through UpdateSource, so a new image always resets the lens
    /// state.
    /// </summary>
    public static readonly DependencyProperty SourceProperty = DependencyProperty.Register(
        nameof(Source), typeof(ImageSource), typeof(VehicleDiagramMagnifier),
        new PropertyMetadata(null, (target, args) => ((VehicleDiagramMagnifier)target).UpdateSource((ImageSource?)args.NewValue)));
    public ImageSource? Source { get => (ImageSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }

    /// <summary>
    /// With a render scale of 0.5, the lens shows 220 / (0.5 × 2.5) = 176 source units across,
    /// enlarged to 220 device-independent pixels.
    /// </summary>
    private const double LensDiameter = 220;
    private const double Magnification = 2.5;
    private readonly Image image;
    private readonly Canvas overlay;
    private readonly Ellipse lens;
    private readonly ImageBrush lensBrush;
    private readonly Button toggle;
    /// <summary>
    /// Can be true only while Source is a BitmapSource; SetMagnifying enforces this.
    /// </summary>
    private bool enabled;

    public VehicleDiagramMagnifier()
    {
        // Uniform stretch centers the image with letterbox bars. TryCalculate uses that same
        // uniform, centered layout to map pointer positions back to image coordinates.
        image = new Image { Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, SnapsToDevicePixels = true };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        Children.Add(image);
        // Absolute viewbox units let the brush take sourceRect from TryCalculate, which is in the
        // image's Width/Height units. Fill stretches that region over the whole lens.
        lensBrush = new ImageBrush { Stretch = Stretch.Fill, ViewboxUnits = BrushMappingMode.Absolute, AlignmentX = AlignmentX.Center, AlignmentY = AlignmentY.Center };
        lens = new Ellipse { Width = LensDiameter, Height = LensDiameter, Fill = lensBrush, Stroke = new SolidColorBrush(Color.FromRgb(10, 148, 136)), StrokeThickness = 4, Visibility = Visibility.Collapsed,
            Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 4, Opacity = 0.35 } };
        // Not hit-testable, so mouse moves and clicks pass through the lens to the Grid and the
        // button. ClipToBounds keeps the lens inside the control.
        overlay = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
        overlay.Children.Add(lens);
        Children.Add(overlay);
        toggle = new Button { Content = "Inspect with lens", HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12), Padding = new Thickness(12, 7, 12, 7), FontSize = 12, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromRgb(10, 148, 136)), BorderBrush = Brushes.White, BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
            Visibility = Visibility.Collapsed, ToolTip = "Move the pointer over the map to enlarge details. Click again to close the lens." };
        toggle.Click += (_, _) => SetMagnifying(!enabled);
        Children.Add(toggle);
        MouseMove += (_, args) => UpdateLens(args.GetPosition(this));
        // The lens hides when the pointer leaves but stays enabled, so it reappears on the next
        // move.
        MouseLeave += (_, _) => lens.Visibility = Visibility.Collapsed;
        // Unloading turns magnification off so the control does not come back with a crosshair
        // cursor and an active lens.
        Unloaded += (_, _) => SetMagnifying(false);
        // Escape closes the lens only while it is enabled. It marks the key handled so the key
        // does not go on to other handlers.
        PreviewKeyDown += (_, args) => { if (enabled && args.Key == Key.Escape) { SetMagnifying(false); args.Handled = true; } };
    }

    private void UpdateSource(ImageSource? source)
    {
        image.Source = source;
        lensBrush.ImageSource = source;
        // The toggle is offered only for bitmap sources, the same condition that SetMagnifying and
        // UpdateLens check.
        toggle.Visibility = source is BitmapSource ? Visibility.Visible : Visibility.Collapsed;
        // Every source change turns magnification off, so a lens set up for the previous image is
        // not reused.
        SetMagnifying(false);
    }

    private void SetMagnifying(bool value)
    {
        // A request to enable is silently refused when there is no bitmap.
        enabled = value && Source is BitmapSource;
        toggle.Content = enabled ? "Close lens" : "Inspect with lens";
        // The lens stays hidden until the next mouse move positions it.
        lens.Visibility = Visibility.Collapsed;
        Cursor = enabled ? Cursors.Cross : Cursors.Arrow;
    }

    private void UpdateLens(Point pointer)
    {
        // Nothing is shown while disabled, without a bitmap, or before layout gives the control a
        // size.
        if (!enabled || Source is not BitmapSource source || ActualWidth <= 0 || ActualHeight <= 0)
        {
            lens.Visibility = Visibility.Collapsed;
            return;
        }
        // A false result, such as a pointer over the letterbox bars, hides the lens instead of
        // showing a stale region.
        if (!VehicleDiagramLensPolicy.TryCalculate(new Size(source.Width, source.Height), new Size(ActualWidth, ActualHeight),
            pointer, LensDiameter, Magnification, out var sourceRect, out var lensPosition))
        {
            lens.Visibility = Visibility.Collapsed;
            return;
        }
        lensBrush.Viewbox = sourceRect;
        Canvas.SetLeft(lens, lensPosition.X);
        Canvas.SetTop(lens, lensPosition.Y);
        lens.Visibility = Visibility.Visible;
    }
}

public static class VehicleDiagramLensPolicy
{
    /// <summary>
    /// Maps the pointer to a square region of the image and places the lens above and to the right
    /// of it. Example: a 1000×500 image in an 800×600 viewport gives scale 0.8, 800×400 rendered,
    /// left 0 and top 100. A pointer at (400,300) gives a 110-unit region centered on (500,250),
    /// clamped to (445,195), and a lens at (422,58).
    /// </summary>
    public static bool TryCalculate(Size image, Size viewport, Point pointer, double diameter, double zoom, out Rect sourceRect, out Point lensPosition)
    {
        sourceRect = Rect.Empty; lensPosition = default;
        // Invalid sizes and any zoom at or below 1 are rejected.
        if (image.Width <= 0 || image.Height <= 0 || viewport.Width <= 0 || viewport.Height <= 0 || diameter <= 0 || zoom <= 1)
            return false;
        var scale = Math.Min(viewport.Width / image.Width, viewport.Height / image.Height);
        var rendered = new Size(image.Width * scale, image.Height * scale);
        var left = (viewport.Width - rendered.Width) / 2;
        var top = (viewport.Height - rendered.Height) / 2;
        // A pointer in the letterbox bars is outside the image and returns false.
        if (pointer.X < left || pointer.X > left + rendered.Width || pointer.Y < top || pointer.Y > top + rendered.Height)
            return false;
        var width = Math.Min(image.Width, diameter / (scale * zoom));
        var height = Math.Min(image.Height, diameter / (scale * zoom));
        var sourceX = (pointer.X - left) / scale;
        var sourceY = (pointer.Y - top) / scale;
        // Width and height never exceed the image size, so each clamp maximum is at least 0 and
        // the region stays inside the image.
        sourceRect = new Rect(Math.Clamp(sourceX - width / 2, 0, image.Width - width),
            Math.Clamp(sourceY - height / 2, 0, image.Height - height), width, height);
        // The lens sits 22 units right of the pointer and 22 units above it, so it does not cover
        // the point being inspected. Math.Max(0, ...) keeps the clamp range valid when the
        // viewport is smaller than the lens.
        lensPosition = new Point(Math.Clamp(pointer.X + 22, 0, Math.Max(0, viewport.Width - diameter)),
            Math.Clamp(pointer.Y - diameter - 22, 0, Math.Max(0, viewport.Height - diameter)));
        return true;
    }
}

/// <summary>Cancels callbacks from completed diagram requests before they may
/// update, clear, invalidate, or claim failure for a newly selected vehicle.</summary>
public sealed class VehicleDiagramRequestGuard
{
    /// <summary>
    /// Bumped atomically. A request token counts as current only while no later Begin or Invalidate
    /// has run.
    /// </summary>
    private long generation;

    /// <summary>
    /// Returns the new generation as the token for the request that is starting.
    /// </summary>
    public long Begin() => Interlocked.Increment(ref generation);
    /// <summary>
    /// Makes every outstanding token stale without starting a request.
    /// </summary>
    public void Invalidate() => Interlocked.Increment(ref generation);
    /// <summary>
    /// The token must match, the vehicle must be the same instance as the selection, and the
    /// section names must match ordinally (two nulls count as equal).
    /// </summary>
    public bool IsCurrent(long request, object? vehicle, object? selectedVehicle, string? section, string? selectedSection)
        => request == Interlocked.Read(ref generation) && ReferenceEquals(vehicle, selectedVehicle) &&
           string.Equals(section, selectedSection, StringComparison.Ordinal);
}

/// <summary>Replaces a withdrawn service-map image with no diagram rather
/// than displaying information whose current source is contradictory or unverified.</summary>
public static class VehicleDiagramSafetyPolicy
{
    /// <summary>Images withdrawn from the vehicle view.</summary>
    private static readonly HashSet<string> WithdrawnTitles = new(StringComparer.OrdinalIgnoreCase)
    {
        "pitpro-acura-rdx-2007-k23a1-owner-geometry-service-map-v1.png",
        "pitpro-acura-rdx-2008-k23a1-owner-geometry-service-map-v1.png",
        "pitpro-acura-rdx-2009-k23a1-owner-geometry-service-map-v1.png",
        "pitpro-acura-rdx-2013-j35z2-owner-geometry-service-map-v1.png",
        "pitpro-acura-rdx-2020-k20c4-owner-geometry-service-map-v1.png",
        "pitpro-acura-rdx-2020-k20c4-owner-geometry-chassis-map-v1.png",
        "pitpro-acura-rdx-2021-k20c4-owner-geometry-service-map-v1.png",
        "pitpro-acura-rdx-2021-k20c4-owner-geometry-chassis-map-v1.png",
        "pitpro-acura-rdx-2022-k20c4-owner-geometry-service-map-v1.png",
        "pitpro-acura-rdx-2022-k20c4-owner-geometry-chassis-map-v1.png",
        "pitpro-acura-mdx-2019-jna2-owner-geometry-service-map-v1.png",
        "pitpro-acura-mdx-2022-j35y5-owner-geometry-service-map-v1.png",
        "pitpro-acura-mdx-row121-2009-j37a1-chassis-map-v1.png",
        "pitpro-acura-mdx-2005-j35a5-owner-geometry-chassis-map-v1.png",
        "pitpro-acura-mdx-2005-j35a5-owner-geometry-service-map-v1.png",
        "pitpro-acura-mdx-2006-j35a5-owner-geometry-chassis-map-v1.png",
        "pitpro-acura-mdx-2006-j35a5-owner-geometry-service-map-v1.png",
        "pitpro-acura-mdx-2016-j35y5-owner-geometry-service-map-v1.png",
        "pitpro-acura-mdx-2003-j35a5-owner-geometry-chassis-map-v1.png",
        "pitpro-acura-mdx-2017-jna2-owner-geometry-service-map-v1.png",
        "pitpro-acura-mdx-2001-j35a3-owner-geometry-service-map-v1.png",
        "pitpro-acura-mdx-2002-j35a3-owner-geometry-service-map-v1.png",
        "pitpro-acura-mdx-2004-j35a5-owner-geometry-service-map-v1.png",
        "pitpro-acura-mdx-2007-j37a1-independent-service-map-v2.png",
        "pitpro-acura-mdx-2011-2013-j37a1-independent-service-map-v2.png",
        "pitpro-acura-tsx-2009-2014-k24z3-independent-service-map-v2.png",
        "pitpro-acura-rl-2009-2012-j37a2-independent-service-map-v2.png",
        "pitpro-acura-mdx-sport-hybrid-2020-jna2-owner-geometry-service-map-v1.png",
        "pitpro-acura-integra-2025-k20c8-owner-geometry-service-map-v1.png",
        "pitpro-acura-ilx-hybrid-2013-2014-lea2-component-highlight-service-map-v4.png",
        "pitpro-acura-nsx-2017-jnc1-owner-geometry-service-map-v1.png",
        "pitpro-acura-nsx-1996-c30a1-owner-geometry-service-map-v1.png",
        "pitpro-acura-nsx-1998-c30a1-owner-geometry-service-map-v1.png",
        "pitpro-acura-nsx-1999-c30a1-owner-geometry-service-map-v1.png",
        "pitpro-acura-nsx-2001-c30a1-owner-geometry-service-map-v1.png",
        "pitpro-acura-nsx-2000-c30a1-owner-geometry-service-map-v1.png",
        "pitpro-acura-nsx-1997-c32b1-owner-geometry-service-map-v1.png",
        "pitpro-acura-nsx-1998-c32b1-owner-geometry-service-map-v1.png",
        "pitpro-acura-nsx-1999-c32b1-owner-geometry-service-map-v1.png",
        "pitpro-acura-nsx-2000-c32b1-owner-geometry-service-map-v1.png",
        "pitpro-acura-nsx-2001-c32b1-owner-geometry-service-map-v1.png",
        "pitpro-acura-nsx-2002-c32b1-owner-geometry-service-map-v1.png",
        "pitpro-acura-nsx-2003-c32b1-owner-geometry-service-map-v1.png",
        "pitpro-acura-nsx-2004-c32b1-owner-geometry-service-map-v1.png",
        "pitpro-acura-nsx-2005-c32b1-owner-geometry-service-map-v1.png",
        "pitpro-acura-nsx-2018-jnc1-owner-geometry-service-map-v1.png",
        "pitpro-acura-nsx-2019-jnc1-owner-geometry-service-map-v1.png",
        "pitpro-acura-nsx-2020-jnc1-owner-geometry-service-map-v1.png",
        "pitpro-acura-nsx-2021-jnc1-owner-geometry-service-map-v1.png",
        "pitpro-acura-nsx-2022-jnc1-owner-geometry-service-map-v1.png",
        "pitpro-chevrolet-hhr-2006-2.2l-2.4l-service-map-v2.png",
        "pitpro-chevrolet-camaro-2018-lgx-service-map-v3.png",
        "pitpro-chevrolet-impala-2014-2.4l-luk-hybrid-service-map-v1.png",
        "pitpro-chevrolet-cobalt-2009-22l-service-map-v1.png",
        "pitpro-chevrolet-classic-2004-l61-service-map-v1.png",
        "pitpro-chevrolet-corvette-2022-lt2-service-map-v4.png",
        "pitpro-buick-century-2005-lg8-service-map-v1.png",
        "pitpro-buick-century-2004-lg8-service-map-v1.png",
        "pitpro-buick-century-2003-lg8-service-map-v1.png",
        "pitpro-buick-lesabre-2004-2005-l36-owner-geometry-service-map-v2.png",
        "pitpro-buick-enclave-2018-w-owner-geometry-service-map-v1.png",
        "pitpro-chrysler-pacifica-2024-3.6l-eh3-hybrid-service-map-v2.png",
        "pitpro-cadillac-escalade-2015-l86-service-map-v2.png",
        "pitpro-cadillac-escalade-esv-2024-lm2-service-map-v1.png",
        "pitpro-cadillac-xt5-2024-3.6l-lgx-service-map-v2.png",
        "pitpro-cadillac-xts-2013-3.6l-lfx-service-map-v1.png",
        "pitpro-cadillac-fleetwood-1996-5.7l-service-map-v2.png",
        "pitpro-bmw-330i-2002-m54-service-map-v1.png",
        "pitpro-bmw-330i-2003-m54-service-map-v1.png",
        "pitpro-bmw-330i-2004-m54-service-map-v1.png",
        "pitpro-chrysler-sebring-2008-3-5l-row4317-service-map-v1.png",
        "pitpro-chrysler-sebring-2005-2.7l-eer-service-map-v1.png",
        "pitpro-chrysler-sebring-sedan-2007-3.5l-service-map-v1.png",
        "pitpro-acura-ilx-2013-2015-r20a5-owner-geometry-service-map-v15.png",
        "pitpro-chrysler-town-country-2011-2016-3.6l-erb-service-map-v1.png",
        "pitpro-chevrolet-cruze-limited-2016-luv-14l-row4937-service-map-v1.png",
        "pitpro-chevrolet-cruze-limited-2016-lwe-18l-row4938-service-map-v1.png",
        "pitpro-chevrolet-cruze-limited-2016-luw-18l-row4939-service-map-v1.png"
    };

    /// <summary>
    /// Null or blank titles are never withdrawn. Other titles are trimmed and matched
    /// case-insensitively.
    /// </summary>
    public static bool IsWithdrawn(string? title)
        => !string.IsNullOrWhiteSpace(title) && WithdrawnTitles.Contains(title.Trim());

    /// <summary>
    /// Null passes through as null, and a withdrawn diagram becomes null. Any other diagram is
    /// returned as the same instance.
    /// </summary>
    public static DiagramImageResult? Allow(DiagramImageResult? diagram)
        => diagram is not null && IsWithdrawn(diagram.Title) ? null : diagram;
}
