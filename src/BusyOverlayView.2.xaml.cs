/*
 * Code-behind for a user control that only loads its markup content.
 */
using System.Windows.Controls;

namespace MelreVo;

public partial class BusyOverlayView : UserControl
{
    public BusyOverlayView()
    {
        InitializeComponent();
    }
}
