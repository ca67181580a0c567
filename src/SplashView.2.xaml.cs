/*
 * Code-behind for the splash view, which only loads its XAML.
 */
using System.Windows.Controls;

namespace MelreVo;

public partial class SplashView : UserControl
{
    public SplashView()
    {
        InitializeComponent();
    }
}
