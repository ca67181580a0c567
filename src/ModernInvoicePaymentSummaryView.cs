/*
 * Code-behind for a XAML user control with a Host dependency property holding a MainWindow,
 * letting markup bind or set the window that owns it.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

public partial class ModernInvoicePaymentSummaryView : UserControl
{
    public static readonly DependencyProperty HostProperty =
        DependencyProperty.Register(nameof(Host), typeof(MainWindow), typeof(ModernInvoicePaymentSummaryView));

    public ModernInvoicePaymentSummaryView()
    {
        InitializeComponent();
    }

    public MainWindow? Host
    {
        get => (MainWindow?)GetValue(HostProperty);
        set => SetValue(HostProperty, value);
    }
}
