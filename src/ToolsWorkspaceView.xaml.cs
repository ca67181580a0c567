/*
 * Code-behind for the tools workspace control; it only loads the XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

public partial class ToolsWorkspaceView : UserControl
{
    public ToolsWorkspaceView()
    {
        InitializeComponent();
    }
}
