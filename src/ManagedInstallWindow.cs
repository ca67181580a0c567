/*
 * WPF window that shows the current install stage as text, updated through SetStage.
 */
using System.Windows;

namespace MelreVo;

public partial class ManagedInstallWindow : Window
{
    public ManagedInstallWindow()
    {
        InitializeComponent();
    }

    public void SetStage(string detail)
    {
        // Null or whitespace-only detail shows a default message; other text is trimmed first.
        InstallStage.Text = string.IsNullOrWhiteSpace(detail) ? "Preparing the managed PitPro POS workstation." : detail.Trim();
    }
}
