/*
 * Code-behind that only loads the XAML for the update-ready overlay.
 */
using System.Windows.Controls;

namespace MelreVo;

/// <summary>Ready-to-install and preparation overlay.</summary>
public partial class UpdateReadyOverlayView : UserControl
{
    public UpdateReadyOverlayView()
    {
        InitializeComponent();
    }
}
