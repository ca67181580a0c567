/*
 * Code-behind for a XAML user control exposing a Host dependency property typed as MainWindow,
 * which markup can bind to supply the owning window.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

public partial class ModernInvoiceOilGuideView : UserControl
{
    public static readonly DependencyProperty HostProperty =
        DependencyProperty.Register(nameof(Host), typeof(MainWindow), typeof(ModernInvoiceOilGuideView));

    public ModernInvoiceOilGuideView()
    {
        InitializeComponent();
    }

    public MainWindow? Host
    {
        get => (MainWindow?)GetValue(HostProperty);
        set => SetValue(HostProperty, value);
    }
}
