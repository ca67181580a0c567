/*
 * Extension methods on MainWindow that show the cached logo at startup and later reconcile it with
 * the server, pushing the result into the window, its icon and the status screen.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Media;

namespace MelreVo;

/// <summary>
/// Applies the cached per-business logo to the main window, its icon and the status screen,
/// and reconciles it with the server in the background.
/// </summary>
internal static class BusinessBrandingController
{
    /// <summary>
    /// Any failure falls back to a null image, which shows the default logo.
    /// </summary>
    internal static void ApplyCachedBusinessBranding(this MainWindow mainWindow)
    {
        try
        {
            SetBusinessBrandingImage(mainWindow, BusinessBrandingCache.TryLoad()?.Image);
        }
        catch (Exception ex)
        {
            FileLogger.Warning("Business branding cache could not be applied: " + ex.Message);
            SetBusinessBrandingImage(mainWindow, null);
        }
    }

    internal static async Task RefreshBusinessBrandingAsync(this MainWindow mainWindow, BusinessBrandingState? suppliedState = null)
    {
        // Without an authenticated online API nothing is fetched and the current logo stays.
        if (mainWindow.api is null || !mainWindow.api.IsAuthenticated || mainWindow.api.IsOfflineMode)
        {
            return;
        }
        try
        {
            // A caller that already holds the state can pass it in, which saves a second request.
            var state = suppliedState ?? await mainWindow.api.GetBusinessBrandingAsync(mainWindow.lifetime.Token);
            var branding = await BusinessBrandingCache.ReconcileAsync(
                state, mainWindow.settings.BaseUrl, mainWindow.lifetime.Token);
            // Reconcile may resume off the UI thread, so the update is marshalled; the image
            // arrives frozen and can cross threads.
            await mainWindow.Dispatcher.InvokeAsync(() => SetBusinessBrandingImage(mainWindow, branding?.Image));
        }
        catch (OperationCanceledException) when (mainWindow.lifetime.IsCancellationRequested)
        {
            // The window lifetime cancelled the background refresh.
        }
        catch (Exception ex)
        {
            // On failure the logo already shown is kept.
            FileLogger.Warning("Business branding refresh failed without interrupting the workstation: " + ex.Message);
        }
    }

    /// <summary>
    /// Raises change notifications for all three properties so bindings re-read them; a null image
    /// clears the logo and the icon.
    /// </summary>
    private static void SetBusinessBrandingImage(this MainWindow mainWindow, ImageSource? image)
    {
        mainWindow.businessLogoSource = image;
        mainWindow.ApplicationStatusScreen.SetBusinessLogo(image);
        mainWindow.Icon = image;
        mainWindow.OnPropertyChanged(nameof(MainWindow.BusinessLogoSource));
        mainWindow.OnPropertyChanged(nameof(MainWindow.BusinessLogoVisibility));
        mainWindow.OnPropertyChanged(nameof(MainWindow.DefaultLogoVisibility));
    }
}
