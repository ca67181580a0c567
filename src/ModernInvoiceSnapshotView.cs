/*
 * Code-behind for a XAML user control whose Host dependency property stores a MainWindow, so
 * markup can bind or assign the owning window.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

public partial class ModernInvoiceSnapshotView : UserControl
{
    public static readonly DependencyProperty HostProperty =
        DependencyProperty.Register(nameof(Host), typeof(MainWindow), typeof(ModernInvoiceSnapshotView));

    public ModernInvoiceSnapshotView()
    {
        InitializeComponent();
    }

    public MainWindow? Host
    {
        get => (MainWindow?)GetValue(HostProperty);
        set => SetValue(HostProperty, value);
    }
}
