/*
 * Extension methods on the main window that load, count, open and close the photos of the active
 * order. Loading has two stages: the photo list is fetched and turned into tiles, then each tile's
 * image bytes are fetched in a task that is not awaited. The generation returned by
 * OrderPhotosScreen.BeginLoad guards every later write, so results whose generation IsCurrent
 * rejects are dropped. State changes are followed by NotifyOrderPhotoBindings so bound properties
 * and command availability refresh.
 */
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace MelreVo;

internal static class OrderPhotosController
{
    /// <summary>
    /// A tile counts as ready only once its image is set; tiles that are still loading or failed
    /// are left out.
    /// </summary>
    internal static int CountReadyOrderPhotos(this MainWindow __mainWindow)
    {
        var readyCount = 0;
        foreach (var tile in __mainWindow.OrderPhotoTiles)
        {
            if (tile.Image != null)
            {
                readyCount++;
            }
        }

        return readyCount;
    }

    internal static bool HasLoadedOrderPhotosForActiveOrder(this MainWindow __mainWindow)
    {
        // True only when the screen state belongs to the active order and at least one image has
        // finished loading.
        return __mainWindow.activeOrderId is > 0
            && __mainWindow.OrderPhotosScreen.OrderId == __mainWindow.activeOrderId.Value
            && __mainWindow.CountReadyOrderPhotos() > 0;
    }

    internal static bool HasEmptyOrderPhotoLookupForActiveOrder(this MainWindow __mainWindow)
    {
        return __mainWindow.activeOrderId is > 0
            && __mainWindow.OrderPhotosScreen.OrderId == __mainWindow.activeOrderId.Value
            && __mainWindow.OrderPhotosScreen.LookupReturnedEmpty;
    }

    internal static void EnsureOrderPhotosForActiveOrder(this MainWindow __mainWindow)
    {
        // With no active order (null or not positive), any shown photos are cleared.
        if (__mainWindow.activeOrderId is not > 0)
        {
            __mainWindow.ClearOrderPhotos();
            return;
        }

        // Skips reloading when the state already belongs to this order and is loading, has tiles
        // or shows status text, so repeated calls don't start duplicate fetches; a lookup that
        // left status text is not retried here.
        if (__mainWindow.OrderPhotosScreen.OrderId == __mainWindow.activeOrderId.Value
            && (__mainWindow.OrderPhotosScreen.Loading
                || __mainWindow.OrderPhotoTiles.Count > 0
                || !string.IsNullOrWhiteSpace(__mainWindow.OrderPhotosScreen.StatusText)))
        {
            return;
        }

        // Not awaited; failures are caught and logged inside LoadOrderPhotosAsync.
        _ = __mainWindow.LoadOrderPhotosAsync(__mainWindow.activeOrderId.Value);
    }

    internal static async Task LoadOrderPhotosAsync(this MainWindow __mainWindow, int orderId)
    {
        if (__mainWindow.api == null || orderId <= 0)
        {
            return;
        }

        var generation = __mainWindow.OrderPhotosScreen.BeginLoad(orderId);
        __mainWindow.NotifyOrderPhotoBindings();
        try
        {
            var photos = await __mainWindow.api.GetOrderPhotosAsync(orderId, __mainWindow.lifetime.Token);
            // A newer load may have started during the await, and its tiles must not be mixed with
            // these.
            if (!__mainWindow.OrderPhotosScreen.IsCurrent(generation))
            {
                return;
            }

            foreach (var photo in photos)
            {
                var tile = new OrderPhotoTile(photo);
                // Tiles appear at once, before their images; each image loads separately and
                // updates only its own tile.
                __mainWindow.OrderPhotoTiles.Add(tile);
                _ = __mainWindow.LoadOrderPhotoImageAsync(tile, generation);
            }

            // Only the empty case is completed explicitly with emptyResult; a non-empty list is
            // left to Finish in the finally block.
            if (photos.Count == 0)
            {
                __mainWindow.OrderPhotosScreen.Complete(generation, emptyResult: true);
            }
        }
        catch (Exception ex)
        {
            FileLogger.Warning($"Order photos could not be loaded for order {orderId}: {ex.Message}");
            // Any failure, including cancellation through the lifetime token, is logged and marks
            // this generation as failed.
            __mainWindow.OrderPhotosScreen.Fail(generation);
        }
        finally
        {
            // Finish and the notification run after success, an empty result or a failure alike,
            // but only while this load is still current.
            if (__mainWindow.OrderPhotosScreen.IsCurrent(generation))
            {
                __mainWindow.OrderPhotosScreen.Finish(generation);
                __mainWindow.NotifyOrderPhotoBindings();
            }
        }
    }

    internal static async Task LoadOrderPhotoImageAsync(this MainWindow __mainWindow, OrderPhotoTile tile, long generation)
    {
        if (__mainWindow.api == null)
        {
            return;
        }

        try
        {
            // The image is decoded and frozen before marshalling, and tile changes go through
            // Dispatcher.InvokeAsync so they land on the UI thread whichever thread resumes here.
            var bytes = await __mainWindow.api.GetOrderPhotoImageAsync(tile.Id, __mainWindow.lifetime.Token);
            var image = CreateBitmapImage(bytes);
            await __mainWindow.Dispatcher.InvokeAsync(() =>
            {
                if (!__mainWindow.OrderPhotosScreen.IsCurrent(generation))
                {
                    return;
                }

                tile.Image = image;
                tile.IsLoading = false;
                __mainWindow.NotifyOrderPhotoBindings();
            });
        }
        catch (Exception ex)
        {
            // A failed image marks only its own tile as errored; the other tiles and the list are
            // unaffected.
            FileLogger.Warning($"Order photo {tile.Id} thumbnail could not be loaded: {ex.Message}");
            await __mainWindow.Dispatcher.InvokeAsync(() =>
            {
                if (!__mainWindow.OrderPhotosScreen.IsCurrent(generation))
                {
                    return;
                }

                tile.HasError = true;
                tile.IsLoading = false;
                __mainWindow.NotifyOrderPhotoBindings();
            });
        }
    }

    /// <summary>
    /// OnLoad makes EndInit read the whole stream, so the image stays valid after the using block
    /// disposes the MemoryStream; Freeze lets the bitmap be passed to the UI thread.
    /// </summary>
    internal static BitmapImage CreateBitmapImage(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    internal static void ClearOrderPhotos(this MainWindow __mainWindow)
    {
        __mainWindow.OrderPhotosScreen.Reset();
        __mainWindow.NotifyOrderPhotoBindings();
    }

    internal static void OpenOrderPhoto(this MainWindow __mainWindow, object? parameter)
    {
        // Only tiles with a loaded image open the overlay; any other parameter is ignored.
        if (parameter is not OrderPhotoTile tile
            || tile.Image == null)
        {
            return;
        }

        __mainWindow.OrderPhotosScreen.Open(tile);
        __mainWindow.NotifyOrderPhotoBindings();
    }

    internal static void OpenFirstOrderPhoto(this MainWindow __mainWindow)
    {
        // Opens the first ready tile in list order and does nothing if no tile is ready.
        foreach (var tile in __mainWindow.OrderPhotoTiles)
        {
            if (tile.Image != null)
            {
                __mainWindow.OpenOrderPhoto(tile);
                return;
            }
        }
    }

    internal static void CloseOrderPhotoOverlay(this MainWindow __mainWindow)
    {
        // Refreshes only the three overlay bindings, not the full set that
        // NotifyOrderPhotoBindings raises.
        __mainWindow.OrderPhotosScreen.CloseOverlay();
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OrderPhotoOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.SelectedOrderPhotoImage));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.SelectedOrderPhotoTitle));
    }

    internal static void NotifyOrderPhotoBindings(this MainWindow __mainWindow)
    {
        // Raises change notifications for every photo-related property, then asks the two commands
        // to re-evaluate CanExecute, but only when they are RelayCommand instances.
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OrderPhotoTiles));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OrderPhotosPanelVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OrderHistoryInlinePhotosVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OrderPhotosLoadingVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OrderPhotosEmptyVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OrderPhotosStatusText));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OrderPhotosStatusVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OrderImagesSummaryText));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OrderImagesLinkVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenOrderImagesRowVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OrderPhotoOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.SelectedOrderPhotoImage));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.SelectedOrderPhotoTitle));
        (__mainWindow.ViewOrderImagesCommand as RelayCommand)?.RaiseCanExecuteChanged();
        (__mainWindow.OrderPhotoCommand as RelayCommand)?.RaiseCanExecuteChanged();
    }
}
