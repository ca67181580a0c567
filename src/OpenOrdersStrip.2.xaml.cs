/*
 * Code-behind for a user control that only loads its XAML markup when constructed.
 */
using System.Windows.Controls;

namespace MelreVo;

public partial class OpenOrdersStrip : UserControl
{
    public OpenOrdersStrip()
    {
        InitializeComponent();
    }
}
