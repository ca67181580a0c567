/*
 * Builds the startup window and, when a cached business logo loads, shows it as both the logo and
 * the window icon in place of the default branding; any exception there is logged and the default
 * branding stays. SetStage falls back to fixed texts for blank input, trims the rest, and clamps
 * progress to 0 to 100, so 130 shows 100.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

// Branded startup screen shown while the application starts.
public partial class StartupWindow : Window
{
    public StartupWindow()
    {
        InitializeComponent();
        try
        {
            CachedBusinessBranding? branding = BusinessBrandingCache.TryLoad();
            if (branding is not null)
            {
                StartupBusinessLogo.Source = branding.Image;
                StartupBusinessBranding.Visibility = Visibility.Visible;
                StartupDefaultBranding.Visibility = Visibility.Collapsed;
                Icon = branding.Image;
            }
        }
        catch (Exception ex)
        {
            FileLogger.Warning("Startup business branding was skipped safely: " + ex.Message);
        }
    }

    // Shows the current startup step and its progress.
    public void SetStage(string title, string detail, int percent)
    {
        StageTitle.Text = string.IsNullOrWhiteSpace(title) ? "Starting SyviDex POS" : title.Trim();
        StageDetail.Text = string.IsNullOrWhiteSpace(detail) ? "Preparing the protected workstation." : detail.Trim();
        StartupProgress.Value = Math.Clamp(percent, 0, 100);
    }
}
