/*
 * Header user control whose logo minimizes the containing window when it is double-clicked with
 * the left button.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MelreVo;

public partial class ModernOneScreenHeaderView : UserControl
{
    public ModernOneScreenHeaderView()
    {
        InitializeComponent();
    }

    private void HeaderLogo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A ClickCount of 2 means only the second press of a double-click acts, and single clicks
        // stay unhandled.
        if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
        {
            Window? window = Window.GetWindow(this);
            if (window is not null)
            {
                window.WindowState = WindowState.Minimized;
                e.Handled = true;
            }
        }
    }
}
