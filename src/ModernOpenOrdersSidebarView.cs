using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

public partial class ModernOpenOrdersSidebarView : UserControl
{
    public static readonly DependencyProperty HostProperty =
        DependencyProperty.Register(nameof(Host), typeof(PitPilotWindow), typeof(ModernOpenOrdersSidebarView));

    public ModernOpenOrdersSidebarView()
    {
        InitializeComponent();
    }

    public PitPilotWindow? Host
    {
        get => (PitPilotWindow?)GetValue(HostProperty);
        set => SetValue(HostProperty, value);
    }
}
