/*
 * Code-behind for a settings control that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace MelreVo;

public partial class SettingsWorkspaceView : UserControl
{
    public SettingsWorkspaceView()
    {
        InitializeComponent();
    }
}
