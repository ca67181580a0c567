/*
 * Code-behind for the update status overlay, which only loads its markup.
 */
using System.Windows.Controls;

namespace MelreVo;

public partial class UpdateStatusOverlayView : UserControl
{
    public UpdateStatusOverlayView()
    {
        InitializeComponent();
    }
}
