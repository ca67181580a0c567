namespace MelreVo;

internal static partial class StoreShiftController
{
    /// <summary>
    /// Shows the store shift overlay for an open or a close, filled from the current status. A
    /// required open is remembered so that declining it is reported as still required.
    /// </summary>
    internal static void OpenStoreShiftOverlay(this MainWindow __mainWindow, bool closing, bool required)
    {
        __mainWindow.CloseWorkspacePanelsForModal();
        __mainWindow.storeShiftClosing = closing;
        __mainWindow.storeShiftOpenRequired = required && !closing;
        __mainWindow.StoreShiftScreen.Open(closing, __mainWindow.currentStoreShiftStatus);
        __mainWindow.showStoreShiftOverlay = true;
        RefreshStoreShiftOverlay(__mainWindow);
        __mainWindow.FocusOpenedOverlay(__mainWindow.StoreShiftOverlayRoot);
    }
}
