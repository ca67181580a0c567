/*
 * Extension methods on MainWindow push the business title and logo into the window, its status
 * screen and its icon. ApplyCachedBusinessBranding uses only the disk caches.
 * RefreshBusinessBrandingAsync fetches state from the API, or takes supplied state, and sets the
 * title, saves it and reconciles the logo. It marshals each UI change through the Dispatcher and
 * logs failures instead of throwing.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Media;

namespace MelreVo;

internal static class BusinessBrandingController
{
    internal static void ApplyCachedBusinessBranding(this MainWindow mainWindow)
    {
        try
        {
            // A missing title cache becomes the default title through EffectiveTitle in
            // SetBusinessDisplayTitle.
            mainWindow.SetBusinessDisplayTitle(BusinessDisplayTitleCache.TryLoad(null)?.Title);
            mainWindow.SetBusinessBrandingImage(BusinessBrandingCache.TryLoad()?.Image);
        }
        catch (Exception exception)
        {
            // If either step throws, both are reset, showing the default title and no logo.
            FileLogger.Warning($"Business branding cache could not be applied: {exception.Message}");
            mainWindow.SetBusinessDisplayTitle(null);
            mainWindow.SetBusinessBrandingImage(null);
        }
    }

    internal static async Task RefreshBusinessBrandingAsync(
        this MainWindow mainWindow,
        BusinessBrandingState? suppliedState = null)
    {
        // Without an authenticated online API nothing changes and the current branding stays.
        if (mainWindow.api is null
            || !mainWindow.api.IsAuthenticated
            || mainWindow.api.IsOfflineMode)
        {
            return;
        }

        try
        {
            // Supplied state skips the API request.
            var state = suppliedState
                ?? await mainWindow.api.GetBusinessBrandingAsync(mainWindow.lifetime.Token);
            // The title is updated only for a positive id; ReconcileAsync still runs, and for
            // other ids it just returns the cached logo.
            if (state.BusinessId > 0)
            {
                var title = BusinessDisplayTitleCache.EffectiveTitle(state.DisplayTitle);
                await mainWindow.Dispatcher.InvokeAsync(
                    () => mainWindow.SetBusinessDisplayTitle(title));
                try
                {
                    // A separate try keeps a failed title save from stopping the logo update.
                    BusinessDisplayTitleCache.Save(state.BusinessId, state.Revision, title);
                }
                catch (Exception exception)
                {
                    FileLogger.Warning($"Business title cache could not be saved: {exception.Message}");
                }
            }
            // On an exception here the image is not reset, so the previously shown logo remains.
            var cached = await BusinessBrandingCache.ReconcileAsync(
                state,
                mainWindow.settings.BaseUrl,
                mainWindow.lifetime.Token);
            await mainWindow.Dispatcher.InvokeAsync(
                () => mainWindow.SetBusinessBrandingImage(cached?.Image));
        }
        catch (OperationCanceledException) when (mainWindow.lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            FileLogger.Warning(
                $"Business branding refresh failed without interrupting the workstation: {ex.Message}");
        }
    }

    private static void SetBusinessDisplayTitle(this MainWindow mainWindow, string? title)
    {
        mainWindow.businessDisplayTitle = BusinessDisplayTitleCache.EffectiveTitle(title);
        mainWindow.ApplicationStatusScreen.SetBusinessDisplayTitle(mainWindow.businessDisplayTitle);
        mainWindow.OnPropertyChanged(nameof(MainWindow.BusinessDisplayTitle));
    }

    private static void SetBusinessBrandingImage(this MainWindow mainWindow, ImageSource? image)
    {
        mainWindow.businessLogoSource = image;
        mainWindow.ApplicationStatusScreen.SetBusinessLogo(image);
        // The logo doubles as the window icon; null clears it.
        mainWindow.Icon = image;
        mainWindow.OnPropertyChanged(nameof(MainWindow.BusinessLogoSource));
        // Both visibility properties are raised so bindings can switch between the business logo
        // and the default logo.
        mainWindow.OnPropertyChanged(nameof(MainWindow.BusinessLogoVisibility));
        mainWindow.OnPropertyChanged(nameof(MainWindow.DefaultLogoVisibility));
    }
}
