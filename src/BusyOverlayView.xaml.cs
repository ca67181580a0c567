/*
 * Code-behind whose constructor only loads the control's XAML content.
 */
using System.Windows.Controls;

namespace MelreVo;

public partial class BusyOverlayView : UserControl
{
    public BusyOverlayView() => InitializeComponent();
}
