/*
 * Code-behind that only loads the control's XAML-defined layout.
 */
using System.Windows.Controls;

namespace MelreVo;

public partial class OpenOrdersStrip : UserControl
{
    public OpenOrdersStrip() => InitializeComponent();
}
