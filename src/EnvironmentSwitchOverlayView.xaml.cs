using System.Windows.Controls;

namespace MelreVo;

/// <summary>
/// Binds to the window's EnvironmentSwitchWorkflow and covers the window while it is visible.
/// </summary>
public partial class EnvironmentSwitchOverlayView : UserControl
{
    public EnvironmentSwitchOverlayView()
    {
        InitializeComponent();
    }
}
