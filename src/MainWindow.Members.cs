using System.Windows.Threading;

namespace MelreVo;

/// <summary>
/// Window members that the controllers call on MainWindow: static helpers that live on a
/// controller are reached through one-line forwarders, and the state and overlay members are
/// written from their callers.
/// </summary>
public partial class MainWindow
{
    #region Helpers reached as MainWindow members
    /// <summary>
    /// Returns the first value that is not null or blank, or "" when there is none.
    /// </summary>
    internal static string FirstNonBlank(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";

    internal static Brush BrushFrom(string hex) => ResponsiveHelpersController.BrushFrom(hex);
    internal static string BayQueueDisplayText(string value) => AutoDataCustomerBayController.BayQueueDisplayText(value);
    internal static void AddReportTable(FlowDocument document, string title, string subtitle, IReadOnlyList<string> columns, IReadOnlyList<string[]> rows, IReadOnlyList<double>? columnWeights = null)
        => ManagementReportingController.AddReportTable(document, title, subtitle, columns, rows, columnWeights);
    internal static string NormalizeServiceCategory(string category) => ServiceNavigationController.NormalizeServiceCategory(category);
    internal static string ChildTelemetryAction(string telemetryPrefix, string? childAction) => BootstrapController.ChildTelemetryAction(telemetryPrefix, childAction);
    internal static bool TryReadNonNegativeDecimal(string value, out decimal result) => InvoiceLineCreationController.TryReadNonNegativeDecimal(value, out result);
    internal static bool TryReadPositiveDecimal(string value, out decimal result) => InvoiceLineCreationController.TryReadPositiveDecimal(value, out result);
    internal static string NormalizeReceiptFinePrint(string value) => ReceiptDocumentsController.NormalizeReceiptFinePrint(value);
    internal static string NormalizeReceiptSocialUrl(string value) => ReceiptDocumentsController.NormalizeReceiptSocialUrl(value);
    internal static Brush AutoDataPreviewModeBackground(bool selected) => AutoDataPreviewController.AutoDataPreviewModeBackground(selected);
    internal static Brush AutoDataPreviewModeForeground(bool selected) => AutoDataPreviewController.AutoDataPreviewModeForeground(selected);
    internal static Brush AutoDataPreviewModeBorderBrush(bool selected) => AutoDataPreviewController.AutoDataPreviewModeBorderBrush(selected);
    internal static string NormalizeStickerDateStrategy(string value) => StickerPrintingController.NormalizeStickerDateStrategy(value);
    internal static string FormatProfileNumber(double value) => PrinterSettingsController.FormatProfileNumber(value);
    internal static bool TryParseProfileNumber(string? value, out double number) => PrinterSettingsController.TryParseProfileNumber(value, out number);
    internal static IReadOnlyList<string> DetectPrinterNames() => PrinterSettingsController.DetectPrinterNames();
    internal static TimeZoneInfo ResolveStoreTimeZone(string? timezone) => UpdateRewardsPreferencesController.ResolveStoreTimeZone(timezone);
    internal static string PrinterKindTitle(string kind) => FirstDeviceSetupController.PrinterKindTitle(kind);
    internal static bool IsVisualAncestor(DependencyObject ancestor, DependencyObject child) => KeyboardFocusController.IsVisualAncestor(ancestor, child);
    internal static string FormatReportMinutes(decimal minutes) => ToolsManagementController.FormatReportMinutes(minutes);
    internal static string ReportRangeLabel(string range) => ToolsManagementController.ReportRangeLabel(range);
    internal static string FormatF1VehicleLabel(string? value, string fallback) => WindowEventsController.FormatF1VehicleLabel(value, fallback);
    internal static string FormatF1Duration(decimal minutes) => WindowEventsController.FormatF1Duration(minutes);
    internal static string FormatClosedOrderTimePrimary(string? value) => VehicleNotesTimingController.FormatClosedOrderTimePrimary(value);
    internal static string FormatClosedOrderTimeSecondary(string? value) => VehicleNotesTimingController.FormatClosedOrderTimeSecondary(value);
    internal static IReadOnlyList<PaymentMethodSummary> DefaultPaymentMethods() => AuthenticatedWorkspaceController.DefaultPaymentMethods();
    internal static string VehicleInsightsContextFingerprint(VehicleInsightsSnapshot snapshot, int vehicleId, int? orderId) => OneScreenVehicleHistoryController.VehicleInsightsContextFingerprint(snapshot, vehicleId, orderId);
    internal static Brush CreateWorkspaceBackgroundBrush(string? preset) => SettingsWorkspaceController.CreateWorkspaceBackgroundBrush(preset);
    internal static IReadOnlyList<string> ReceiptCardPaymentDetails(IEnumerable<PaymentLineResult>? payments) => PrintingController.ReceiptCardPaymentDetails(payments);
    internal static IReadOnlyList<ActionCard> NormalizeRootServiceCards(IReadOnlyList<ActionCard> cards) => ServiceNavigationController.NormalizeRootServiceCards(cards);
    internal static string NormalizePricingModeForSave(string? promptMode, bool isOil) => CatalogAdministrationController.NormalizePricingModeForSave(promptMode, isOil);
    internal static string NormalizeOneScreenDriveType(params string?[] values) => OneScreenVehicleIdentityController.NormalizeOneScreenDriveType(values);
    internal static void ClearAutoDataPreviewBayState(AutoDataPreviewBayState state) => AutoDataCustomerBayController.ClearAutoDataPreviewBayState(state);
    internal static OneScreenCustomerVehicleChoice BuildOneScreenCustomerVehicleChoice(VehicleSummary vehicle) => OneScreenCustomerFleetController.BuildOneScreenCustomerVehicleChoice(vehicle);

    /// <summary>
    /// The first non-blank line of a note, cut to 80 characters, for a note card subtitle.
    /// </summary>
    internal static string NotePreview(string? note)
    {
        var line = (note ?? "").Split('\n').Select(value => value.Trim()).FirstOrDefault(value => value.Length > 0) ?? "";
        return line.Length <= 80 ? line : line[..79] + "…";
    }

    /// <summary>
    /// A blank full-page report document headed by the business name and the report title.
    /// </summary>
    internal static FlowDocument NewA4Document(string businessName, string title, string paperFormat)
    {
        var document = PrintLayoutProfile.CreateFullPageDocument(paperFormat);
        document.FontSize = 11;
        document.Foreground = BrushFrom("#0F172A");
        document.Blocks.Add(new Paragraph(new Run(businessName)) { FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0) });
        document.Blocks.Add(new Paragraph(new Run(title)) { FontSize = 16, FontWeight = FontWeights.Bold, Foreground = BrushFrom("#0F766E"), Margin = new Thickness(0, 2, 0, 12) });
        return document;
    }

    internal void TrackUiAction(string action, Action work) => BootstrapController.TrackUiAction(this, action, work);
    internal Task TrackUiActionAsync(string action, Func<Task> work) => BootstrapController.TrackUiActionAsync(this, action, work);
    internal string CardTelemetryAction(object? parameter) => BootstrapController.CardTelemetryAction(this, parameter);
    internal Task SubmitEodReadoutPrintAsync() => ManagementReportingController.PrintCompletedShiftEodReportAsync(this);
    #endregion

    #region State read and written by the controllers
    internal string DefaultStateCode => settings.DefaultStateCode;
    internal bool IsHistoricalInvoicePrint => historicalVisitPrintContext is not null;
    internal readonly OpenOrderVehicleDetailsCache openOrderVehicleDetails = new();
    internal readonly VehicleDiagramRequestGuard specDiagramRequestGuard = new();
    internal OilChoiceOption? selectedOilChoice;
    internal bool customerSelectionKeptVehicle;
    internal string customerSelectionResultMessage = "";
    internal string orderDiscountCouponCode = "";
    internal ShellLayoutRefreshKey? lastShellLayoutRefreshKey;
    internal long shellRefreshTraceStartedAt;
    internal int shellRefreshNotificationsAttempted;
    internal int shellRefreshNotificationsEmitted;
    internal int shellRefreshLayoutsCalculated;
    internal int shellRefreshLayoutsSkipped;
    internal bool visiblePriceCardRefreshPending;
    internal bool visiblePriceCardRefreshRunning;
    internal bool oneScreenPlateSaveInProgress;
    internal long oilResetRequestGeneration;
    internal bool showStoreShiftEodPrintPrompt;
    internal bool showPrinterStatusOverlay;
    internal DispatcherTimer stationBroadcastTimer = null!;
    internal DispatcherTimer stationBroadcastDeferredTimer = null!;
    internal bool stationBroadcastPollRunning;
    internal StationBroadcastMessage? pendingStationBroadcast;
    internal long stationBroadcastSessionLastSeenId;
    internal bool showStationBroadcastOverlay;
    internal WebView2? stationBroadcastBrowser;
    /// <summary>
    /// The broadcast card's readable text, shown when the HTML view cannot render, and the panel
    /// that hosts the HTML view.
    /// </summary>
    internal TextBlock StationBroadcastFallbackText = new() { TextWrapping = TextWrapping.Wrap };
    internal Grid StationBroadcastHtmlHost = new();
    internal Border StationBroadcastOverlayRoot = new();
    internal string businessDisplayTitle = "PitPro POS";
    private string printerStatusTitle = "";
    private string printerStatusMessage = "";
    /// <summary>
    /// The More Services panel is not part of this window, so the clock-in prompt never opens its
    /// attendance view.
    /// </summary>
    internal bool showMoreServices;
    /// <summary>
    /// The setup steps that KeyboardRoutingController runs are turned away while the window is busy.
    /// </summary>
    internal bool _operationInProgress => isBusy;

    public string BusinessDisplayTitle => businessDisplayTitle;
    public bool OilNormalWeatherSelected => !oilExtremeWeatherSelected;
    public bool OilExtremeWeatherSelected => oilExtremeWeatherSelected;
    /// <summary>
    /// The weather toggle is shown on the viscosity screen only when the spec has more than one
    /// viscosity, the same rule as the extreme-weather command.
    /// </summary>
    public Visibility OilWeatherToggleVisibility => currentScreen == "oil-viscosity" && ServiceNavigationController.NormalizedOilSpecViscosities(this).Count > 1
        ? Visibility.Visible
        : Visibility.Collapsed;
    public string OilWeatherHint => oilExtremeWeatherSelected
        ? $"Extreme weather: {this.OilWeatherExtremeViscosityText()}"
        : $"Normal weather: {this.OilWeatherNormalViscosityText()}";
    public Visibility StoreShiftEodPrintPromptVisibility => showStoreShiftEodPrintPrompt ? Visibility.Visible : Visibility.Collapsed;
    public Visibility StationBroadcastOverlayVisibility => showStationBroadcastOverlay ? Visibility.Visible : Visibility.Collapsed;
    public string StationBroadcastTitle => pendingStationBroadcast?.Title ?? "";
    public string StationBroadcastCloseText => StationBroadcastAppearance.CloseCaption(pendingStationBroadcast?.CloseLabel);
    public Visibility PrinterStatusOverlayVisibility => showPrinterStatusOverlay ? Visibility.Visible : Visibility.Collapsed;
    public string PrinterStatusTitle
    {
        get => printerStatusTitle;
        internal set => Set(ref printerStatusTitle, value);
    }
    public string PrinterStatusMessage
    {
        get => printerStatusMessage;
        internal set => Set(ref printerStatusMessage, value);
    }
    public ICommand StoreShiftEodPrintYesCommand { get; internal set; } = null!;
    public ICommand StoreShiftEodPrintNoCommand { get; internal set; } = null!;

    /// <summary>
    /// Blinking marks a signed-in workstation that is offline with no background recovery left to
    /// try, the same state the status chip shows in orange.
    /// </summary>
    internal bool IsOfflineStatusBlinking => api?.IsAuthenticated == true
        && api.ConnectionState == NativeConnectionState.Offline
        && !api.CanAttemptBackgroundRecovery;
    #endregion

    #region Overlays opened and closed by the payment, sticker and report flows
    internal void ShowManualCardBrandOverlay()
    {
        ManualCardBrandCards.Clear();
        foreach (var card in manualCardBrandWorkflow.BuildCards(green, blue))
        {
            ManualCardBrandCards.Add(card);
        }

        showManualCardBrandOverlay = true;
        OnPropertyChanged(nameof(ManualCardBrandOverlayVisibility));
    }

    internal void CloseManualCardBrandOverlay()
    {
        showManualCardBrandOverlay = false;
        OnPropertyChanged(nameof(ManualCardBrandOverlayVisibility));
    }

    internal void CloseTerminalProcessingOverlay()
    {
        showTerminalProcessingOverlay = false;
        this.StopTerminalPaymentCountdown();
        OnPropertyChanged(nameof(TerminalProcessingOverlayVisibility));
    }

    /// <summary>
    /// Opens the fleet account search over the payment screen; a picked account becomes the tender.
    /// </summary>
    internal void ShowFleetSearchOverlay()
    {
        selectFleetForPayment = true;
        FleetSearchOverlayText = "";
        FleetOverlayCards.Clear();
        showFleetSearchOverlay = true;
        OnPropertyChanged(nameof(FleetSearchOverlayVisibility));
    }

    internal void CloseFleetSearchOverlay()
    {
        selectFleetForPayment = false;
        showFleetSearchOverlay = false;
        OnPropertyChanged(nameof(FleetSearchOverlayVisibility));
    }

    /// <summary>
    /// Lists the accounts matching the overlay text as "fleet-account" cards, which the card
    /// router applies as the payment's fleet account.
    /// </summary>
    private async Task SearchFleetOverlayAsync()
    {
        var accounts = await api.SearchFleetAccountsAsync(FleetSearchOverlayText.Trim(), lifetime.Token);
        FleetOverlayCards.Clear();
        foreach (var account in accounts)
        {
            FleetOverlayCards.Add(new ActionCard
            {
                Id = "fleet-account",
                Title = account.Name,
                Subtitle = account.Contact,
                Meta = account.Balance > 0m ? account.Balance.ToString("C", CultureInfo.CurrentCulture) : "SELECT",
                Icon = "\uE806",
                Accent = blue,
                Payload = account
            });
        }

        FooterRight = accounts.Count == 0 ? "No fleet account matches that search." : $"{accounts.Count} fleet account(s) found.";
    }

    internal void CloseFleetAccountPayment()
    {
        showFleetPaymentOverlay = false;
        selectedFleetPaymentOrders = Array.Empty<OrderSummary>();
        FleetPaymentScreen.Reset();
        OnPropertyChanged(nameof(FleetPaymentVisibility));
    }

    internal void ShowStoreShiftEodPrintPrompt()
    {
        showStoreShiftEodPrintPrompt = true;
        OnPropertyChanged(nameof(StoreShiftEodPrintPromptVisibility));
    }

    internal void CloseReportCustomRange()
    {
        showReportCustomRange = false;
        OnPropertyChanged(nameof(ReportCustomRangeVisibility));
    }

    /// <summary>
    /// Loads the manager report for the custom dates entered in the range overlay.
    /// </summary>
    private async Task ApplyReportCustomRangeAsync()
    {
        CloseReportCustomRange();
        await this.LoadManagerReportRangeAsync("custom", ReportCustomFromDate, ReportCustomToDate);
    }
    #endregion

    #region Click handlers of the code-built shell
    internal void BarcodeScannerOverlayClose_Click(object sender, RoutedEventArgs e)
        => BarcodeScannerController.CloseOverlay(this, showInvalidBarcodeScanOverlay ? "invalid-barcode" : "vehicle-detection");
    internal void OpenPriceBookIconPicker_Click(object sender, RoutedEventArgs e) => this.OpenPriceBookIconPicker();
    internal async void SyncConflictDiscard_Click(object sender, RoutedEventArgs e) => await this.ResolveSelectedSyncConflictAsync("discard");
    internal async void SyncConflictRetry_Click(object sender, RoutedEventArgs e) => await this.ResolveSelectedSyncConflictAsync("retry");
    #endregion

    #region Barcode scanner, reached through BarcodeScannerController
    internal void InitializeConfiguredBarcodeScanner() => BarcodeScannerController.InitializeConfiguredScanner(this);
    internal void ShowBarcodeScannerSettings() => BarcodeScannerController.ShowSettings(this);
    internal void BeginBarcodeScannerTest(BarcodeScannerDeviceInfo device) => BarcodeScannerController.BeginTest(this, device);
    internal void CancelBarcodeScannerTest() => BarcodeScannerController.CancelTest(this);
    internal void DisableBarcodeScanner() => BarcodeScannerController.Disable(this);
    internal void DisposeBarcodeScanner() => BarcodeScannerController.Dispose(this);
    #endregion

    #region Members written from the controllers that call them
    /// <summary>
    /// A response still belongs to the current context when the order, the customer/vehicle
    /// generation and the selected vehicle are all unchanged since it was requested.
    /// </summary>
    private bool OrderContextMatches(int? orderId, long customerVehicleGeneration, int vehicleId)
        => customerVehicleContextGuard.IsCurrent(customerVehicleGeneration)
            && activeOrderId == orderId
            && selectedVehicle?.Id == vehicleId;

    /// <summary>
    /// Product fitment is looked up for the selected vehicle once it is saved; an unsaved vehicle
    /// gets the unfitted list.
    /// </summary>
    internal int? ProductFitmentVehicleId() => selectedVehicle is { Id: > 0 } vehicle ? vehicle.Id : null;

    internal bool CanEditOneScreenVehicleIdentity() => selectedVehicle is { Id: > 0 } && CanEditOneScreenOrderContext();

    public bool OneScreenPlateCanEdit => !oneScreenPlateSaveInProgress;

    internal Task<bool> AttachOneScreenVehicleAsync(int odometer, long fitmentLoadingGeneration, bool replacingVehicle, bool allowRequiredAction)
        => CompleteOneScreenVehicleSelectionAsync(allowRequiredAction, fitmentLoadingGeneration, odometer, replacingVehicle);

    internal Task LoadSpecFitmentsIntoModalAsync() => this.LoadSpecFitmentsAsync();

    /// <summary>
    /// Discount and coupon are taken off the post-tax subtotal, each as dollars or a percentage.
    /// </summary>
    internal decimal AutoDataPreviewDiscountAmount => AutoDataPreviewPolicy.CalculateAfterTaxAdjustment(autoDataPreviewDiscountText, autoDataPreviewDiscountMode, AutoDataPreviewPostTaxSubtotal);
    internal decimal AutoDataPreviewCouponAmount => AutoDataPreviewPolicy.CalculateAfterTaxAdjustment(autoDataPreviewCouponText, autoDataPreviewCouponMode, AutoDataPreviewPostTaxSubtotal);

    internal void AddAutoDataPreviewInvoiceLine(string product, string quantity, string type, string part, decimal price)
    {
        var line = new AutoDataPreviewInvoiceLine
        {
            LineNumber = AutoDataPreviewInvoiceLines.Count + 1,
            Product = product,
            Quantity = quantity,
            Type = type,
            Part = part,
            Price = price,
            UnitPrice = AutoDataPreviewLinePolicy.CalculateAutoDataPreviewUnitPrice(quantity, price)
        };
        line.PropertyChanged += this.AutoDataPreviewInvoiceLineChanged;
        AutoDataPreviewInvoiceLines.Add(line);
        AutoDataPreviewController.RefreshAutoDataPreviewTotalBindings(this);
    }

    internal void DeleteAutoDataPreviewInvoiceLine(AutoDataPreviewInvoiceLine line)
    {
        if (ReferenceEquals(autoDataPreviewSelectedLine, line))
        {
            this.SelectAutoDataPreviewInvoiceLine(null);
        }

        line.PropertyChanged -= this.AutoDataPreviewInvoiceLineChanged;
        AutoDataPreviewInvoiceLines.Remove(line);
        this.RenumberAutoDataPreviewInvoiceLines();
        AutoDataPreviewController.RefreshAutoDataPreviewTotalBindings(this);
        AutoDataCustomerBayController.SaveCurrentAutoDataPreviewBayState(this);
    }

    /// <summary>
    /// Removes the preview lines that depend on the vehicle: "oil" is the oil package line,
    /// "oil_extra" the extra-quart line and "oil_filter" the oil filter line.
    /// </summary>
    internal void RemoveAutoDataPreviewVehicleDependentLines(params string[] categories)
    {
        bool IsExtraOil(AutoDataPreviewInvoiceLine line) => line.Product.StartsWith("Extra Oil", StringComparison.OrdinalIgnoreCase);
        bool Matches(AutoDataPreviewInvoiceLine line, string category) => category switch
        {
            "oil" => string.Equals(line.Type, "Oil", StringComparison.OrdinalIgnoreCase) && !IsExtraOil(line),
            "oil_extra" => IsExtraOil(line),
            "oil_filter" => string.Equals(line.Type, "Filter", StringComparison.OrdinalIgnoreCase)
                && line.Product.Contains("Oil Filter", StringComparison.OrdinalIgnoreCase),
            _ => false
        };

        foreach (var line in AutoDataPreviewInvoiceLines.Where(line => categories.Any(category => Matches(line, category))).ToArray())
        {
            DeleteAutoDataPreviewInvoiceLine(line);
        }
    }

    internal void SetPricePromptMode(string mode)
    {
        pricePromptMode = mode;
        this.RefreshPricePromptCalculatedFields();
        this.RefreshPricePromptBindings();
    }

    /// <summary>
    /// Payment needs an open store shift and a clocked-in cashier. A shift that must still be
    /// opened shows the Open Shift overlay and payment resumes once it is open; a cashier who is
    /// not clocked in gets the required clock-in prompt, and payment resumes after clocking in.
    /// A shift status that cannot be read requires the open, as at startup.
    /// </summary>
    internal async Task<bool> EnsurePaymentAttendanceReadyAsync()
    {
        StoreShiftStatus shift;
        try
        {
            shift = await api.GetPaymentShiftStatusAsync(lifetime.Token);
        }
        catch (Exception ex)
        {
            resumePaymentAfterStoreShiftOpen = true;
            StoreShiftController.OpenUnverifiedStoreShiftOverlay(this, "before payment", ex);
            return false;
        }

        currentStoreShiftStatus = shift;
        if (shift.RequiresOpen)
        {
            resumePaymentAfterStoreShiftOpen = true;
            StoreShiftController.OpenStoreShiftOverlay(this, closing: false, required: true);
            return false;
        }

        await this.PromptClockInIfNeededAsync("Clock in before taking payment.", required: true, resumePaymentAfterClockInRequest: true);
        return !showTimeClockPromptOverlay;
    }

    /// <summary>
    /// Ends a manual drawer lockout once its deadline passes, unless a newer lockout replaced it.
    /// </summary>
    internal async Task ReleaseManualCashDrawerBlockAsync(DateTimeOffset blockedUntil)
    {
        var wait = blockedUntil - DateTimeOffset.UtcNow;
        if (wait > TimeSpan.Zero)
        {
            try
            {
                await Task.Delay(wait, lifetime.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }

        if (manualCashDrawerBlockedUntil != blockedUntil)
        {
            return;
        }

        manualCashDrawerBlockedUntil = DateTimeOffset.MinValue;
        this.RefreshHeaderOperationsState();
    }

    internal void ClearManualVehicleSelection()
    {
        manualVehicleMake = "";
        manualVehicleModel = "";
        manualVehicleYear = "";
        manualVehicleTrim = "";
        manualVehicleEngine = "";
        manualVehicleCatalogOptions.Clear();
        manualVehicleCatalogStep = "";
        manualVehicleCatalogLoadError = "";
        manualVehicleCatalogPageIndex = 0;
    }

    /// <summary>
    /// Reloads the product or price cards on screen after a catalog change, so new prices show
    /// without leaving the screen.
    /// </summary>
    internal Task RefreshVisiblePriceCardsAsync() => currentScreen switch
    {
        "oil-viscosity" => this.LoadOilViscositiesAsync(),
        "oil-products" => this.LoadOilProductsAsync(selectedViscosity),
        "filter-products" => this.LoadFilterProductsAsync(),
        "service-products" => this.ShowServiceProductsAsync(new ActionCard { Id = productPageCategory, Title = productPageHeader }, preserveCustomNavigation: true, render: false),
        "services" => this.ShowServiceSelectionAsync(),
        _ => Task.CompletedTask
    };

    /// <summary>
    /// A blocking prompt hides the side panels of the selling view first, so nothing stays usable
    /// beneath it.
    /// </summary>
    internal void CloseWorkspacePanelsForModal()
    {
        this.CloseVehicleInsightsDrawer();
        this.CloseManufacturerRecommendations();
        this.CloseF1ServiceSummary();
    }

    internal void FocusTimeClockPromptYesButton()
        => Dispatcher.BeginInvoke(DispatcherPriority.Input, () => TimeClockPromptOverlayRoot.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)));

    /// <summary>
    /// The More Services actions; opening the time clock shows the time clock workspace.
    /// </summary>
    internal MoreServicesActions Services => new(this);

    internal sealed record MoreServicesActions(MainWindow Window)
    {
        internal Task OpenTimeClockAsync() => Window.ShowTimeClockAsync();
    }

    /// <summary>
    /// Runs one tracked setup step. restoreFooter puts back the footer message shown before the
    /// step.
    /// </summary>
    internal Task RunSetupStepAsync(string step, string detail, Action work, bool restoreFooter = true)
    {
        var footer = FooterRight;
        TrackUiAction(ChildTelemetryAction(step, detail), work);
        if (restoreFooter)
        {
            FooterRight = footer;
        }

        return Task.CompletedTask;
    }
    #endregion
}
