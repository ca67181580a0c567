using System.Windows.Controls;

namespace MelreVo;

public partial class SyncStatusView : UserControl
{
    /// <summary>
    /// Cards come from the DataContext through the XAML binding.
    /// </summary>
    public SyncStatusView()
    {
        InitializeComponent();
    }
}
