using System.Windows.Controls;

namespace MelreVo;

public partial class StoreShiftOverlayView : UserControl
{
    public StoreShiftOverlayView()
    {
        // Loads the markup, which holds only the named root border.
        InitializeComponent();
    }
}
