/*
 * Code-behind for a XAML user control whose Host dependency property holds a MainWindow, so markup
 * can bind or assign the owning window.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

public partial class ModernInvoiceIdentityStripView : UserControl
{
    public static readonly DependencyProperty HostProperty =
        DependencyProperty.Register(nameof(Host), typeof(MainWindow), typeof(ModernInvoiceIdentityStripView));

    public ModernInvoiceIdentityStripView()
    {
        InitializeComponent();
    }

    public MainWindow? Host
    {
        get => (MainWindow?)GetValue(HostProperty);
        set => SetValue(HostProperty, value);
    }
}
