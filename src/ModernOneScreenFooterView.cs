/*
 * Footer user control whose shift-summary and version-details buttons forward clicks to static
 * controller handlers, passing along the MainWindow taken from DataContext.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

public partial class ModernOneScreenFooterView : UserControl
{
    public ModernOneScreenFooterView()
    {
        InitializeComponent();
    }

    private void ShiftSummary_Click(object sender, RoutedEventArgs e)
    {
        // When DataContext is not a MainWindow, for example while it is still null, the click is
        // ignored.
        if (DataContext is MainWindow mainWindow)
        {
            WindowEventsController.ShiftSummary_Click(mainWindow, sender, e);
        }
    }

    private void VersionDetails_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindow mainWindow)
        {
            BootstrapController.VersionDetails_Click(mainWindow, sender, e);
        }
    }
}
