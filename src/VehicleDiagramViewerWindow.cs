/*
 * Shows one image in a window with a toolbar for zooming, scrolling and closing. All zoom goes
 * through SetScale, which writes one shared ScaleTransform used as the image's LayoutTransform, so
 * the ScrollViewer's scroll extents grow and shrink with the zoom. The window starts in fit mode
 * and refits on load and on every resize. Any explicit zoom (the −, + or 100% buttons, or
 * Ctrl+wheel) clears fit mode until Fit is pressed again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace MelreVo;
public sealed class VehicleDiagramViewerWindow : Window
{
    /// <summary>
    /// Manual zoom may reach 20%–250%, but FitImage caps its own result at 1, so fitting never
    /// enlarges an image past its natural size.
    /// </summary>
    private const double MinimumScale = .20, MaximumScale = 2.50;
    private readonly Image diagramImage;
    private readonly ScrollViewer scrollViewer;
    private readonly ScaleTransform scaleTransform = new(1,1);
    private readonly TextBlock zoomLabel;
    /// <summary>
    /// While true, each window resize reruns FitImage; SetScale sets it false unless it is called
    /// from FitImage.
    /// </summary>
    private bool fitMode = true;
    public VehicleDiagramViewerWindow(ImageSource source, string title)
    {
        Title=string.IsNullOrWhiteSpace(title)?"Service Map":title;Width=Math.Min(SystemParameters.WorkArea.Width*.94,1680);Height=Math.Min(SystemParameters.WorkArea.Height*.92,1080);MinWidth=820;MinHeight=620;WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=new SolidColorBrush(Color.FromRgb(248,250,252));
        var root=new DockPanel();var toolbar=new Grid{Background=Brushes.White,Margin=new Thickness(0),Height=70};toolbar.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});toolbar.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        var titleStack=new StackPanel{Margin=new Thickness(22,10,16,8),VerticalAlignment=VerticalAlignment.Center};titleStack.Children.Add(new TextBlock{Text=Title,FontSize=22,FontWeight=FontWeights.Black,Foreground=new SolidColorBrush(Color.FromRgb(15,35,64))});titleStack.Children.Add(new TextBlock{Text="Use Fit for the complete map or 100% to inspect fine details.",FontSize=12,FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(Color.FromRgb(82,105,137))});toolbar.Children.Add(titleStack);
        var controls=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(8,10,16,10),VerticalAlignment=VerticalAlignment.Center};Grid.SetColumn(controls,1);
        controls.Children.Add(ToolbarButton("−",(_,_)=>ChangeScale(-.15),44));zoomLabel=new TextBlock{Width=62,TextAlignment=TextAlignment.Center,VerticalAlignment=VerticalAlignment.Center,FontSize=13,FontWeight=FontWeights.Bold,Foreground=new SolidColorBrush(Color.FromRgb(15,35,64))};controls.Children.Add(zoomLabel);controls.Children.Add(ToolbarButton("+",(_,_)=>ChangeScale(.15),44));controls.Children.Add(ToolbarButton("100%",(_,_)=>SetScale(1),72));controls.Children.Add(ToolbarButton("Fit",(_,_)=>FitImage(),62,true));controls.Children.Add(ToolbarButton("Close",(_,_)=>Close(),74));
        toolbar.Children.Add(controls);DockPanel.SetDock(toolbar,Dock.Top);root.Children.Add(toolbar);
        // With Stretch.None the image keeps its natural size times the scale. Nearest-neighbour
        // scaling and aliased edges keep enlarged pixels hard-edged instead of blurred.
        diagramImage=new Image{Source=source,Stretch=Stretch.None,HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top,SnapsToDevicePixels=true,LayoutTransform=scaleTransform,Margin=new Thickness(16)};RenderOptions.SetBitmapScalingMode(diagramImage,BitmapScalingMode.NearestNeighbor);RenderOptions.SetEdgeMode(diagramImage,EdgeMode.Aliased);
        scrollViewer=new ScrollViewer{Content=diagramImage,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Background=new SolidColorBrush(Color.FromRgb(238,243,248)),PanningMode=PanningMode.Both};
        scrollViewer.PreviewMouseWheel+=PreviewMouseWheelZoom;root.Children.Add(scrollViewer);Content=root;
        // Fitting waits for Loaded because the viewport size is zero before the first layout, and
        // FitImage returns early in that case.
        Loaded+=(_,_)=>FitImage();SizeChanged+=(_,_)=>{if(fitMode)FitImage();};PreviewKeyDown+=(_,args)=>{if(args.Key==Key.Escape){Close();args.Handled=true;}};
    }
    private Button ToolbarButton(string label,RoutedEventHandler click,double width,bool primary=false)
    {
        var button=new Button{Content=label,Width=width,Height=40,Margin=new Thickness(4,0,0,0),Padding=new Thickness(8,4,8,4),FontWeight=FontWeights.Bold,FontSize=13,Cursor=Cursors.Hand,Foreground=primary?Brushes.White:new SolidColorBrush(Color.FromRgb(15,35,64)),Background=primary?new SolidColorBrush(Color.FromRgb(10,148,136)):Brushes.White,BorderBrush=new SolidColorBrush(Color.FromRgb(194,209,225)),BorderThickness=new Thickness(1)};button.Click+=click;return button;
    }
    /// <summary>
    /// Without Ctrl the wheel scrolls as usual. Marking the event handled stops the ScrollViewer
    /// from also scrolling on a zoom step.
    /// </summary>
    private void PreviewMouseWheelZoom(object sender,MouseWheelEventArgs args){if((Keyboard.Modifiers&ModifierKeys.Control)==0)return;ChangeScale(args.Delta>0?.10:-.10);args.Handled=true;}
    private void FitImage()
    {
        // Only a BitmapSource is fitted; any other ImageSource leaves the scale unchanged.
        if(diagramImage.Source is not BitmapSource source||scrollViewer.ViewportWidth<=0||scrollViewer.ViewportHeight<=0)return;
        // 40 leaves room for the image's 16-unit margin on each side plus some slack. Example: a
        // 1200×800 viewport and a 2400×1000 image give 1160/2400≈0.483 and 760/1000=0.76; the
        // smaller value wins, so the scale is 48%.
        double availableWidth=Math.Max(1,scrollViewer.ViewportWidth-40),availableHeight=Math.Max(1,scrollViewer.ViewportHeight-40);
        double widthScale=availableWidth/Math.Max(1,source.Width),heightScale=availableHeight/Math.Max(1,source.Height);
        SetScale(Math.Clamp(Math.Min(widthScale,heightScale),MinimumScale,1),true);
    }
    /// <summary>
    /// Steps from the current scale, so 25% − 15% = 10% is clamped up to 20%, and fit mode is
    /// dropped.
    /// </summary>
    private void ChangeScale(double delta)=>SetScale(scaleTransform.ScaleX+delta);
    private void SetScale(double scale,bool keepFitMode=false)
    {
        // The label shows the clamped value rounded to whole percent, e.g. 0.483 shows as "48%".
        fitMode=keepFitMode;double clamped=Math.Clamp(scale,MinimumScale,MaximumScale);scaleTransform.ScaleX=clamped;scaleTransform.ScaleY=clamped;zoomLabel.Text=$"{Math.Round(clamped*100):0}%";
    }
}
