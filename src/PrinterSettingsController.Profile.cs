/*
 * Fills the print profile overlay's text fields and flags from this PC's settings and the
 * normalized sticker media profile, then opens or closes that overlay and the enhanced sticker
 * designer. The overlay visibility flags are plain fields, so every change to them is followed by
 * NotifyPrintProfileChanged; without it the bound views would not react. Closing the profile
 * overlay also closes the designer, so the designer is never left open once the profile is gone.
 */
namespace MelreVo;

internal static partial class PrinterSettingsController
{
    /// <summary>
    /// Opens the print profile overlay in "documents" or "sticker" mode, filled from this PC's saved
    /// settings. Save and Cancel go back to returnScreen.
    /// </summary>
    internal static void ShowPrintProfile(this MainWindow __mainWindow, string mode, string returnScreen)
    {
        // Kept on the window rather than passed along, because the overlay's later Save and Cancel
        // actions read the mode and return screen from there.
        __mainWindow.printProfileMode = mode;
        __mainWindow.printProfileReturnScreen = returnScreen;
        __mainWindow.InvoicePaperFormatText = __mainWindow.settings.InvoicePaperFormat;
        __mainWindow.ReceiptPaperFormatText = __mainWindow.settings.ReceiptPaperFormat;
        // The text fields show the normalized saved profile, the same values TrySavePrintProfile
        // writes back after a save.
        var profile = CurrentStickerMediaProfile(__mainWindow);
        __mainWindow.StickerWidthText = FormatProfileNumber(profile.WidthInches);
        __mainWindow.StickerPitchText = FormatProfileNumber(profile.PitchInches);
        __mainWindow.StickerHeightText = FormatProfileNumber(profile.LabelHeightInches);
        __mainWindow.StickerGapText = FormatProfileNumber(profile.GapInches);
        __mainWindow.StickerContentTopText = FormatProfileNumber(profile.ContentTopInches);
        __mainWindow.StickerMarginRightText = FormatProfileNumber(profile.ContentRightInches);
        __mainWindow.StickerMarginBottomText = FormatProfileNumber(profile.ContentBottomInches);
        __mainWindow.StickerMarginLeftText = FormatProfileNumber(profile.ContentLeftInches);
        __mainWindow.StickerOffsetXText = FormatProfileNumber(profile.OffsetXInches);
        __mainWindow.StickerOffsetYText = FormatProfileNumber(profile.OffsetYInches);
        // Font size and bold come straight from the settings, not from the media profile like the
        // other sticker values.
        __mainWindow.StickerFontSizeText = FormatProfileNumber(__mainWindow.settings.StickerFontSizePoints);
        __mainWindow.StickerPreprinted = profile.Preprinted;
        __mainWindow.StickerUpsideDown = profile.UpsideDown;
        __mainWindow.StickerBold = __mainWindow.settings.StickerBold;
        // A message left from an earlier visit is cleared, so a reopened overlay starts without a
        // stale result.
        __mainWindow.PrintProfileMessage = "";
        __mainWindow.showPrintProfileOverlay = true;
        // Raised once, after every field is set, so the overlay becomes visible with all of its
        // values already filled in.
        NotifyPrintProfileChanged(__mainWindow);
    }

    internal static void ClosePrintProfileOverlay(this MainWindow __mainWindow)
    {
        __mainWindow.showPrintProfileOverlay = false;
        // The designer flag is cleared as well, so reopening the profile later never finds the
        // designer already showing.
        __mainWindow.showEnhancedStickerDesignerOverlay = false;
        NotifyPrintProfileChanged(__mainWindow);
    }

    internal static void OpenEnhancedStickerDesigner(this MainWindow __mainWindow)
    {
        __mainWindow.showEnhancedStickerDesignerOverlay = true;
        NotifyPrintProfileChanged(__mainWindow);
        // The preview is rebuilt after the designer flag is set and announced, so it reflects the
        // profile values currently in the fields.
        __mainWindow.RefreshEnhancedStickerPreviewContent();
    }

    internal static void CloseEnhancedStickerDesigner(this MainWindow __mainWindow)
    {
        __mainWindow.showEnhancedStickerDesignerOverlay = false;
        NotifyPrintProfileChanged(__mainWindow);
    }
}
