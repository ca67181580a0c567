/*
 * Code-behind for the vehicle confirmation view; it only loads its markup.
 */
using System.Windows.Controls;

namespace MelreVo;

public partial class VehicleConfirmationView : UserControl
{
    public VehicleConfirmationView()
    {
        InitializeComponent();
    }
}
