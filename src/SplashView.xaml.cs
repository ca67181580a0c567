/*
 * Splash screen control whose layout comes entirely from its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

public partial class SplashView : UserControl
{
    public SplashView()
    {
        InitializeComponent();
    }
}
