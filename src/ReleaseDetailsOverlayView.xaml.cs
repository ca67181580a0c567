/*
 * Overlay control that passes its close and copy clicks to its host as CloseRequested and
 * CopyRequested, forwarding the original routed event args.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

public partial class ReleaseDetailsOverlayView : UserControl
{
    public event EventHandler<RoutedEventArgs>? CloseRequested;
    public event EventHandler<RoutedEventArgs>? CopyRequested;

    public ReleaseDetailsOverlayView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The control itself becomes the sender, not the clicked button.
    /// </summary>
    private void ReleaseDetailsClose_Click(object sender, RoutedEventArgs e) =>
        CloseRequested?.Invoke(this, e);

    private void ReleaseDetailsCopy_Click(object sender, RoutedEventArgs e) =>
        CopyRequested?.Invoke(this, e);
}
