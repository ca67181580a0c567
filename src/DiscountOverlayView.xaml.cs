using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

/// <summary>
/// Binds to the window's discount properties; its buttons hand over to the window's discount
/// handlers and do nothing when the view is not hosted in MainWindow.
/// </summary>
public partial class DiscountOverlayView : UserControl
{
    public DiscountOverlayView()
    {
        InitializeComponent();
    }

    private void DiscountSubmit_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow window) InvoiceMutationsController.DiscountSubmit_Click(window, sender, e);
    }

    private void DiscountCancel_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow window) InvoiceMutationsController.DiscountCancel_Click(window, sender, e);
    }
}
