/*
 * Builds a borderless, transparent floating window that previews a caller-supplied FlowDocument in
 * a scroll viewer, with a draggable title area, zoom controls, a print button and a round close
 * button. The constructor assembles the visual tree in code: a header grid and the bordered viewer
 * sit in a dock panel, inside a rounded card with a drop shadow. Zoom state lives only on the
 * viewer. The header buttons, the keyboard shortcuts and the fit-to-width after loading all read
 * or write viewer.Zoom, and the zoom label and button enablement follow it through bindings.
 * Printing is delegated to the action passed in.
 */
namespace MelreVo;

using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

/// <summary>
/// A compact floating preview window for the close-window vehicle history report.
/// It sits above POS without taking over the whole shop screen.
/// </summary>
public sealed class VehicleHistoryReportWindow : Window
{
    /// <summary>
    /// Takes the document to show and a print callback; the window never prints by itself, as the
    /// Print Report button only invokes print. Both are captured by the lambdas wired up below.
    /// </summary>
    public VehicleHistoryReportWindow(FlowDocument document, Action print)
    {
        Title = "Vehicle Service History";
        // Caps the size at 1320 by 900 but keeps a 16-pixel gap on each side of the work area; for
        // example, a 1280-wide work area gives 1280 − 32 = 1248.
        Width = Math.Min(1320, SystemParameters.WorkArea.Width - 32);
        Height = Math.Min(900, SystemParameters.WorkArea.Height - 32);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        // WPF only allows AllowsTransparency with WindowStyle.None. Together with the transparent
        // background, this lets the rounded card and its shadow show whatever is behind the
        // window. It also removes the system title bar, which is why the header supplies its own
        // drag area and close button.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        FontFamily = new FontFamily("Segoe UI");

        var shell = new DockPanel
        {
            Margin = new Thickness(24),
        };

        var header = new Grid
        {
            Margin = new Thickness(0, 0, 0, 12),
        };
        // Column 0 takes all remaining width for the title; columns 1 to 3 size to the zoom
        // controls, the print button and the close button, in that order.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var titleStack = new StackPanel();
        titleStack.Children.Add(Text("VEHICLE HISTORY · PRINTABLE REPORT", 14, true, new SolidColorBrush(Color.FromRgb(13, 148, 136))));
        titleStack.Children.Add(Text("Vehicle service history", 32, true, new SolidColorBrush(Color.FromRgb(15, 23, 42))));
        // With no system title bar, this title block is the only place where the window can be
        // grabbed and moved.
        var dragSurface = new Grid { Cursor = Cursors.SizeAll };
        dragSurface.Children.Add(titleStack);
        dragSurface.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws unless the left mouse button is down, so the button state is checked
            // first.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        };
        header.Children.Add(dragSurface);

        // Opens at 140% and steps by 15 between 70% and 220%; the viewer's own toolbar is hidden
        // because the header provides the zoom controls.
        var viewer = new FlowDocumentScrollViewer
        {
            Document = document,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = Brushes.White,
            Zoom = 140,
            MinZoom = 70,
            MaxZoom = 220,
            ZoomIncrement = 15,
            IsToolBarVisible = false,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // Fixed automation ids let UI automation find the preview and the buttons without relying
        // on their visible text.
        AutomationProperties.SetAutomationId(viewer, "PitPro.VehicleHistoryReport.Preview");

        var zoomControls = ZoomControls(viewer, document);
        Grid.SetColumn(zoomControls, 1);
        header.Children.Add(zoomControls);

        var print_btn = Button("Print Report", new SolidColorBrush(Color.FromRgb(201, 24, 32)), Brushes.White);
        print_btn.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(print_btn, 2);
        AutomationProperties.SetAutomationId(print_btn, "PitPro.VehicleHistoryReport.Print");
        print_btn.Click += (_, _) => print();
        header.Children.Add(print_btn);

        // A 52 by 52 button with corner radius 26, half its size, renders as a circle; the
        // template assigned here replaces the radius-17 one that Button gives it.
        var close_btn = Button("×", new SolidColorBrush(Color.FromRgb(254, 242, 242)), new SolidColorBrush(Color.FromRgb(153, 27, 27)));
        close_btn.Width = 52;
        close_btn.MinWidth = 52;
        close_btn.Height = 52;
        close_btn.MinHeight = 52;
        close_btn.Padding = new Thickness(0, -4, 0, 0);
        close_btn.FontSize = 28;
        close_btn.BorderBrush = new SolidColorBrush(Color.FromRgb(252, 165, 165));
        close_btn.Template = RoundedButtonTemplate(26);
        // Escape is also caught directly in the PreviewKeyDown handler below, which closes the
        // window and marks the key handled.
        close_btn.IsCancel = true;
        close_btn.Margin = new Thickness(10, 0, 0, 0);
        Grid.SetColumn(close_btn, 3);
        close_btn.Click += (_, _) => Close();
        header.Children.Add(close_btn);

        DockPanel.SetDock(header, Dock.Top);
        shell.Children.Add(header);

        var paperShadow = new Border
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(8),
            Child = viewer,
        };
        // As the last child of the DockPanel, the paper border fills the space left under the
        // docked header, because LastChildFill defaults to true.
        shell.Children.Add(paperShadow);

        // The outer card gives the window its visible rounded edge and shadow; its 12-pixel margin
        // leaves room inside the transparent window bounds for the blurred shadow to draw.
        var card = new Border
        {
            Margin = new Thickness(12),
            Padding = new Thickness(4),
            CornerRadius = new CornerRadius(28),
            BorderBrush = new SolidColorBrush(Color.FromRgb(94, 234, 212)),
            BorderThickness = new Thickness(3),
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Color.FromRgb(15, 23, 42),
                BlurRadius = 26,
                ShadowDepth = 7,
                Opacity = 0.30,
            },
            Child = shell,
        };
        Content = card;

        // The viewer physically flows the document by this zoom factor at
        // every width. Apply the fit after layout so the opening document is
        // already at the full paper width instead of showing a zoomed-out page.
        Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(() => ApplyFitToWidth(viewer, document)), DispatcherPriority.Loaded);

        // The tunnelling preview event lets these shortcuts work while the viewer or a button has
        // focus. Marking a key handled keeps bubbling KeyDown handlers, including the viewer's,
        // from acting on it as well.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
            else if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 &&
                     (e.Key == Key.OemPlus || e.Key == Key.Add))
            {
                // The modifier test only checks the Control flag, so Ctrl+Shift+Plus also counts;
                // both the main-keyboard and numpad keys are accepted.
                e.Handled = true;
                // IncreaseZoom and DecreaseZoom step by ZoomIncrement (15) and stay within MinZoom
                // and MaxZoom.
                viewer.IncreaseZoom();
            }
            else if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 &&
                     (e.Key == Key.OemMinus || e.Key == Key.Subtract))
            {
                e.Handled = true;
                viewer.DecreaseZoom();
            }
            else if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 &&
                     (e.Key == Key.D0 || e.Key == Key.NumPad0))
            {
                // Restore the normal fit-to-width setting rather than 100%.
                e.Handled = true;
                ApplyFitToWidth(viewer, document);
            }
        };
    }

    /// <summary>
    /// Builds the row of minus, percentage label, plus and Fit width. The label text and the
    /// enabled state of minus and plus are bound to the viewer, so they update however the zoom
    /// changes: these buttons, the keyboard shortcuts or a fit.
    /// </summary>
    private static FrameworkElement ZoomControls(
        FlowDocumentScrollViewer viewer,
        FlowDocument document)
    {
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var minus = ZoomButton("−", "PitPro.VehicleHistoryReport.ZoomOut",
                               "Zoom out");
        // A fixed 58-pixel width keeps the neighbouring buttons from shifting as the label changes
        // between, say, 70% and 220%.
        var zoomText = new TextBlock
        {
            Width = 58,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
        };
        var plus = ZoomButton("+", "PitPro.VehicleHistoryReport.ZoomIn",
                              "Zoom in");
        var fit = ZoomButton("Fit width", "PitPro.VehicleHistoryReport.FitWidth",
                             "Fit report to available width", width: 92);

        // The {0:0} format rounds to a whole number, so a fitted zoom of 137.6 reads 138%.
        zoomText.SetBinding(TextBlock.TextProperty,
                            new System.Windows.Data.Binding("Zoom")
                            {
                                Source = viewer,
                                StringFormat = "{0:0}%",
                            });
        // CanDecreaseZoom turns false once Zoom reaches MinZoom, which disables minus at 70%; plus
        // is disabled the same way at 220%.
        minus.SetBinding(UIElement.IsEnabledProperty,
                         new System.Windows.Data.Binding("CanDecreaseZoom") { Source = viewer });
        plus.SetBinding(UIElement.IsEnabledProperty,
                        new System.Windows.Data.Binding("CanIncreaseZoom") { Source = viewer });

        minus.Click += (_, _) => viewer.DecreaseZoom();
        plus.Click += (_, _) => viewer.IncreaseZoom();
        fit.Click += (_, _) => ApplyFitToWidth(viewer, document);

        stack.Children.Add(minus);
        stack.Children.Add(zoomText);
        stack.Children.Add(plus);
        stack.Children.Add(fit);
        return stack;
    }

    /// <summary>
    /// Buttons are 42-pixel squares by default, and Fit width passes 92 to make room for its label.
    /// HelpText gives automation clients a description beyond the symbol shown.
    /// </summary>
    private static Button ZoomButton(
        string content,
        string automationId,
        string helpText,
        double width = 42)
    {
        var button = new Button
        {
            Content = content,
            Width = width,
            Height = 42,
            Margin = new Thickness(4, 0, 0, 0),
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Background = Brushes.White,
            Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            FocusVisualStyle = null,
            Template = RoundedButtonTemplate(radius: 13),
        };
        AutomationProperties.SetAutomationId(button, automationId);
        AutomationProperties.SetHelpText(button, helpText);
        return button;
    }

    /// <summary>
    /// Shared by the Fit width button, Ctrl+0 and the post-load call, so all three produce the same
    /// zoom from the viewer's rendered width and the document's page width. ActualWidth stays 0
    /// until the viewer has been laid out.
    /// </summary>
    private static void ApplyFitToWidth(
        FlowDocumentScrollViewer viewer,
        FlowDocument document)
    {
        viewer.Zoom = DocumentPreviewZoomPolicy.FitWidthPercent(
            viewer.ActualWidth,
            document.PageWidth);
    }

    private static TextBlock Text(string value, double size, bool bold, Brush foreground)
    {
        return new TextBlock
        {
            Text = value,
            FontSize = size,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
            Foreground = foreground,
        };
    }

    /// <summary>
    /// Shared styling for the large header buttons. Callers change sizes or the template
    /// afterwards, as the close button does.
    /// </summary>
    private static Button Button(string content, Brush background, Brush foreground)
    {
        return new Button
        {
            Content = content,
            MinWidth = 150,
            MinHeight = 50,
            Padding = new Thickness(18, 10, 18, 10),
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Background = background,
            Foreground = foreground,
            BorderBrush = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            FocusVisualStyle = null,
            Template = RoundedButtonTemplate(radius: 17),
        };
    }

    // WPF's stock Button chrome is visually rigid. Provide a small template
    // with genuinely rounded corners while retaining the native button
    // semantics, hit testing and keyboard behavior.
    private static ControlTemplate RoundedButtonTemplate(double radius)
    {
        // The Border takes its background, border brush and thickness from the button itself
        // through TemplatedParent bindings, so per-button settings such as the print button's
        // background still apply.
        var root = new FrameworkElementFactory(typeof(Border));
        root.SetValue(Border.CornerRadiusProperty,
                      new CornerRadius(radius));
        root.SetBinding(Border.BackgroundProperty,
                        new System.Windows.Data.Binding("Background")
                        {
                            RelativeSource = new System.Windows.Data.RelativeSource(
                                System.Windows.Data.RelativeSourceMode.TemplatedParent),
                        });
        root.SetBinding(Border.BorderBrushProperty,
                        new System.Windows.Data.Binding("BorderBrush")
                        {
                            RelativeSource = new System.Windows.Data.RelativeSource(
                                System.Windows.Data.RelativeSourceMode.TemplatedParent),
                        });
        root.SetBinding(Border.BorderThicknessProperty,
                        new System.Windows.Data.Binding("BorderThickness")
                        {
                            RelativeSource = new System.Windows.Data.RelativeSource(
                                System.Windows.Data.RelativeSourceMode.TemplatedParent),
                        });

        // The template has no triggers, so the button looks the same when hovered or pressed.
        // Click, IsDefault and IsCancel behaviour still come from Button itself.
        var content = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        content.SetBinding(System.Windows.Controls.ContentPresenter.ContentProperty,
                           new System.Windows.Data.Binding("Content")
                           {
                               RelativeSource = new System.Windows.Data.RelativeSource(
                                   System.Windows.Data.RelativeSourceMode.TemplatedParent),
                           });
        root.AppendChild(content);

        // A new template is built for each call, so each radius gets its own instance, which any
        // Button can use.
        return new ControlTemplate(typeof(Button)) { VisualTree = root };
    }
}
