using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

public partial class ModernOpenOrdersSidebarView : UserControl
{
    /// <summary>
    /// Code-behind for a XAML user control whose Host dependency property holds a MainWindow, which
    /// markup can bind to give it the owning window.
    /// </summary>
    public static readonly DependencyProperty HostProperty =
        DependencyProperty.Register(nameof(Host), typeof(MainWindow), typeof(ModernOpenOrdersSidebarView));

    public ModernOpenOrdersSidebarView()
    {
        InitializeComponent();
    }

    public MainWindow? Host
    {
        get => (MainWindow?)GetValue(HostProperty);
        set => SetValue(HostProperty, value);
    }
}
