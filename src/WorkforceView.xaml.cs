/*
 * WPF user control that loads its XAML and exposes the WorkforceEditorOverlayRoot element
 * internally as EditorOverlayRoot.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

public partial class WorkforceView : UserControl
{
    public WorkforceView()
    {
        InitializeComponent();
    }

    internal FrameworkElement EditorOverlayRoot => WorkforceEditorOverlayRoot;
}
