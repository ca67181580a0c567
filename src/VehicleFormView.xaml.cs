/*
 * Code-behind for the vehicle form control; it only loads its XAML.
 */
using System.Windows.Controls;

namespace MelreVo;

public partial class VehicleFormView : UserControl
{
    public VehicleFormView()
    {
        InitializeComponent();
    }
}
