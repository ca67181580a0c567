namespace MelreVo;

/// <summary>
/// Immutable settings record: change a value with a "with" expression, which copies every other
/// setting unchanged. Parameters without defaults must be supplied by every caller, so any new
/// setting needs a default to keep existing constructions compiling. Sticker sizes and offsets are
/// in inches; by the defaults a 2.375 inch pitch less a 0.125 inch gap leaves 2.25 inches per
/// sticker. The nullable override flags use null to mean no override was set, distinct from an
/// explicit false. CashDrawer and BarcodeScanner default to null. RememberMe defaults to false, so
/// the workstation account is not kept for automatic sign-in unless the settings file asks.
/// </summary>
public sealed record AppSettings(
    string BaseUrl,
    string ApiPath,
    string UpdateManifestUrl,
    bool UseMockDataWhenApiFails,
    string StationName,
    string StoreName,
    string InvoicePrinterName,
    string ReceiptPrinterName,
    string StickerPrinterName,
    string ReportPrinterName,
    string CashDrawerPrinterName,
    string ElmDeviceMode,
    string ElmDeviceAddress,
    string SettingsPin,
    int DefaultPaymentTerminalId = 0,
    string DefaultStateCode = "MI",
    bool AutoPrintReceipt = true,
    string InvoicePaperFormat = "Automatic",
    string ReceiptPaperFormat = "Automatic",
    // v226: Brother P900W Continuous Pitch DK Label + Tire Sticker Setup controls.
    double StickerWidthInches = 1.5,
    double StickerPitchInches = 2.375,
    double StickerGapInches = 0.125,
    double StickerContentTopInches = 0.95,
    double StickerOffsetXInches = 0.08,
    double StickerOffsetYInches = 0,
    bool StickerPreprinted = true,
    double StickerMarginRightInches = 0.08,
    double StickerMarginBottomInches = 0.08,
    double StickerMarginLeftInches = 0.10,
    // v288: Automatic sticker printing/reprinting is controlled from Printer Settings.
    bool AutoPrintSticker = false,
    bool StickerUpsideDown = false,
    string StickerContentTemplate = "",
    double StickerFontSizePoints = 8.5,
    bool StickerBold = false,
    bool PromptForVehicleOnQuickSale = false,
    // v319: print tire stickers when an invoice is submitted before payment choice.
    bool StickerIntervalBeforePayment = true,
    // v326: replace side-by-side Cancel/Review with one stacked Clear Invoice button.
    bool UseClearInvoiceButton = false,
    // v327: workspace background style for the POS.
    string WorkspaceBackgroundPreset = "soft-white",
    // v340: Supervisor deployment preview overrides.
    bool? DeploymentPreviewOneScreenOrderOverride = null,
    bool? DeploymentPreviewAutoPrintReceiptOverride = null,
    bool? DeploymentPreviewAutoPrintStickerOverride = null,
    bool ThirdPartyTermsAccepted = false,
    // v608: supervisor-owned local safeguards and barcode hardware settings.
    CashDrawerSettings? CashDrawer = null,
    BarcodeScannerSettings? BarcodeScanner = null,
    bool? OfflineOneScreenOrderOverride = null,
    bool UseModernOneScreenLayout = false,
    bool EnableOfflineTerminalPayment = false,
    bool EnableGiftCardPayment = false,
    string GraphicsRenderingMode = "automatic",
    bool EnableOrderTeamAssignment = true,
    bool RememberMe = false
);
