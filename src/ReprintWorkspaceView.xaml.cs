/*
 * Code-behind for a WPF user control whose constructor does nothing except load its XAML-defined
 * content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfColor = System.Windows.Media.Color;
using WpfDragEventArgs = System.Windows.DragEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfTextCompositionEventArgs = System.Windows.Input.TextCompositionEventArgs;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfDataFormats = System.Windows.DataFormats;


namespace MelreVo;

public partial class ReprintWorkspaceView : UserControl
{
    public ReprintWorkspaceView()
    {
        // InitializeComponent loads the markup and connects its named elements, so code that uses
        // those elements must run after this call.
        InitializeComponent();
    }
}
