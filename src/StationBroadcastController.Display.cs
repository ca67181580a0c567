using System.Windows;

namespace MelreVo;

static partial class StationBroadcastController
{
    /// <summary>
    /// Shows the fetched message once nothing else owns the screen. While the window is busy or a
    /// modal overlay is open the deferred timer retries, so the message never covers work in
    /// progress; once shown, the deferred retries stop.
    /// </summary>
    internal static void TryShowPendingStationBroadcast(this MainWindow window)
    {
        var message = window.pendingStationBroadcast;
        if (message == null || window.showStationBroadcastOverlay)
        {
            window.stationBroadcastDeferredTimer.Stop();
            return;
        }

        if (window.isBusy || window.IsModalOverlayActive())
        {
            window.stationBroadcastDeferredTimer.Start();
            return;
        }

        window.stationBroadcastDeferredTimer.Stop();
        window.StationBroadcastFallbackText.Text = PlainText(message.Html);
        window.StationBroadcastFallbackText.Visibility = Visibility.Visible;
        window.showStationBroadcastOverlay = true;
        window.OnPropertyChanged(nameof(MainWindow.StationBroadcastTitle));
        window.OnPropertyChanged(nameof(MainWindow.StationBroadcastCloseText));
        window.OnPropertyChanged(nameof(MainWindow.StationBroadcastOverlayVisibility));
        _ = window.RenderStationBroadcastHtmlAsync(message);
    }
}
