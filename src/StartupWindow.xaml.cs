/*
 * Startup progress window: shows the cached business title and logo when present and exposes
 * SetStage so the loader can report a step, its detail and a percentage.
 */
using System.Windows;

namespace MelreVo;

public partial class StartupWindow : Window
{
    public StartupWindow()
    {
        InitializeComponent();
        StartupBusinessTitle.Text = BusinessDisplayTitleCache.TryLoad(null)?.Title ?? "PitPro POS";
        try
        {
            // Show the last owner-approved brand immediately. Never-loaded/default devices remain PitPro.
            var branding = BusinessBrandingCache.TryLoad();
            // With no cached branding the default branding elements keep their visibility; a load
            // failure is logged and leaves the defaults in place as well.
            if (branding != null)
            {
                StartupBusinessLogo.Source = branding.Image;
                StartupBusinessBranding.Visibility = Visibility.Visible;
                StartupDefaultBranding.Visibility = Visibility.Collapsed;
                Icon = branding.Image;
            }
        }
        catch (Exception ex)
        {
            FileLogger.Warning($"Startup business branding was skipped safely: {ex.Message}");
        }
    }

    public void SetStage(string title, string detail, int percent)
    {
        // Blank title or detail falls back to fixed text; the percent is clamped, so 150 shows as
        // 100 and -5 as 0.
        StageTitle.Text = string.IsNullOrWhiteSpace(title) ? "Starting PitPro POS" : title.Trim();
        StageDetail.Text = string.IsNullOrWhiteSpace(detail) ? "Preparing the protected workstation." : detail.Trim();
        StartupProgress.Value = Math.Clamp(percent, 0, 100);
    }
}
