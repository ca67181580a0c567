using System.Windows.Controls;

namespace MelreVo;

public partial class StoreShiftOverlayView : UserControl
{
    public StoreShiftOverlayView()
    {
        // Loads the markup: the shift form in the named root border and the end-of-day print prompt.
        InitializeComponent();
    }
}
