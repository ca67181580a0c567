/*
 * Extension methods on MainWindow that drive oil-change sticker printing. They show or hide the
 * custom sticker action, fill and print the custom sticker form, and let the user pick a mileage
 * interval either before payment or after a paid order. They also print stickers, remember which
 * orders already have one, and build the WPF FixedDocument for a single label. UI commands such as
 * SelectStickerInterval and PrintCustomSticker set flags on the window and then reach
 * PrintAndTrackSticker or PrintDocument, and both of those print a page from NewStickerDocument.
 * Shared state lives on the window: pendingStickerMiles, the overlay flags,
 * resumePaidFollowUpAfterSticker, selectingStickerIntervalBeforePayment and stickerPrintStates,
 * which is keyed by order id.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace MelreVo;

internal static partial class StickerPrintingController
{
    /// <summary>
    /// Live preview changes visibility only in this window, offline mode refuses the change, and in
    /// every other case the server's reply decides the final state.
    /// </summary>
    internal static async Task ToggleCustomStickerVisibilityAsync(this MainWindow __mainWindow)
    {
        // The target state is computed once before any await, so it reflects what was showing when
        // the user clicked.
        bool requested = !__mainWindow.showCustomSticker;
        if (App.IsProductionLivePreview)
        {
            __mainWindow.ApplyCustomStickerVisibility(requested);
            __mainWindow.FooterRight = requested
                ? "LIVE test only: Print Custom Sticker is visible locally."
                : "LIVE test only: Print Custom Sticker is hidden locally.";
            SettingsWorkspaceController.ShowPrinterAutomation(__mainWindow);
            return;
        }
        // No API call is made offline. The forced refresh redraws the shell so the message shows
        // while visibility stays as it was.
        if (__mainWindow.api.IsOfflineMode)
        {
            __mainWindow.FooterRight = "Connect to SyviDex POS to change the custom sticker visibility.";
            __mainWindow.RefreshShell(force: true);
            return;
        }

        // result stays null unless the lambda finishes its assignment. In that case the shell is
        // only refreshed and visibility is left unchanged.
        AutoPrintReceiptResult? result = null;
        await __mainWindow.WithBusyAsync(
            requested ? "Showing Print Custom Sticker" : "Hiding Print Custom Sticker",
            async () => result = await __mainWindow.api.SetCustomStickerVisibilityAsync(requested, __mainWindow.lifetime.Token));

        if (result is null)
        {
            __mainWindow.RefreshShell(force: true);
            return;
        }

        // The server's Enabled value is applied rather than the requested one, so the window
        // matches what the server stored.
        __mainWindow.ApplyCustomStickerVisibility(result.Enabled);
        __mainWindow.FooterRight = result.Message;
        SettingsWorkspaceController.ShowPrinterAutomation(__mainWindow);
    }

    internal static void ApplyCustomStickerVisibility(this MainWindow __mainWindow, bool enabled)
    {
        __mainWindow.showCustomSticker = enabled;
        // Hiding the action also closes an open custom sticker form, so the form cannot stay on
        // screen after its action is gone.
        if (!enabled && __mainWindow.showCustomStickerOverlay)
            __mainWindow.CloseCustomStickerOverlay();
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CustomStickerActionVisibility));
        __mainWindow.RefreshHeaderOperationsState();
    }

    internal static void PrintCustomSticker(this MainWindow __mainWindow)
    {
        // NumberStyles.None accepts only digits, so "12,500", " 12500" and "-5" all fail. "0"
        // parses but fails the greater-than-zero check.
        if (!long.TryParse(__mainWindow.CustomStickerNextMileageText, NumberStyles.None, CultureInfo.InvariantCulture, out var miles) || miles <= 0)
        {
            __mainWindow.CustomStickerMessage = "Enter a valid next-service mileage greater than zero.";
            return;
        }
        // The current culture is tried first, then invariant. Under a day-first culture
        // "10/26/2026" fails the first parse and is then read as October 26 by the invariant one.
        if (!DateTime.TryParse(__mainWindow.CustomStickerDueDateText, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out var dueDate)
            && !DateTime.TryParse(__mainWindow.CustomStickerDueDateText, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dueDate))
        {
            __mainWindow.CustomStickerMessage = "Enter a valid next-service date, such as 10/26/2026.";
            return;
        }

        string year = __mainWindow.CustomStickerYearText.Trim();
        string make = __mainWindow.CustomStickerMakeText.Trim();
        string model = __mainWindow.CustomStickerModelText.Trim();
        string engine = __mainWindow.CustomStickerEngineText.Trim();
        // Only non-blank parts are joined. For example, year "2019", make "Ford", a blank model
        // and engine "2.0L" give "2019 Ford 2.0L".
        string vehicle = string.Join(" ", new[] { year, make, model, engine }.Where(value => !string.IsNullOrWhiteSpace(value)));
        // Mileage gets culture group separators (12500 becomes "12,500" under en-US). The date is
        // always MM/dd/yyyy. Oil and filter pass a default label to FirstNonBlank as the fallback.
        var content = new CustomStickerContent(
            miles.ToString("N0", CultureInfo.CurrentCulture),
            dueDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
            MainWindow.FirstNonBlank(__mainWindow.CustomStickerOilText, "Oil service"),
            MainWindow.FirstNonBlank(__mainWindow.CustomStickerFilterText, "Oil filter"),
            vehicle,
            __mainWindow.CustomStickerPlateText.Trim(),
            year,
            make,
            model,
            engine);
        // The interval is 0 because the custom content supplies the mileage and date text that
        // NewStickerDocument would otherwise compute.
        var document = __mainWindow.NewStickerDocument(0, customContent: content);
        __mainWindow.PrintDocument(
            document,
            "SyviDex POS Custom Service Sticker",
            "sticker",
            mediaProfile: PrinterSettingsController.CurrentStickerMediaProfile(__mainWindow));
        // FooterRight is read after PrintDocument returns, so the form shows whatever status text
        // the print call left there.
        __mainWindow.CustomStickerMessage = $"{__mainWindow.FooterRight} Edit any field and print another sticker if needed.";
    }

    /// <summary>
    /// Options are collected in this order: current grade, oil-like invoice lines, the window's
    /// selected type and viscosity, viscosity products, then oil-type products. The first option
    /// collected becomes the selection.
    /// </summary>
    internal static void PopulateCustomStickerOilOptions(this MainWindow __mainWindow, string? oilLineName)
    {
        var options = new List<string>();
        // Add trims the value, skips empty results and de-duplicates case-insensitively while
        // keeping the first spelling. If "Mobil 5W30" is already listed, "mobil 5w30" is dropped.
        void Add(string? value)
        {
            string trimmed = (value ?? "").Trim();
            if (trimmed.Length > 0 && !options.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                options.Add(trimmed);
        }

        string selected = __mainWindow.CurrentStickerOilGrade(oilLineName);
        Add(selected);
        // A line qualifies if it has a viscosity or contains "oil" anywhere in its category or
        // name, so "Oil filter" qualifies too. If such a line has no brand, type or viscosity, the
        // join is empty and Add skips it.
        foreach (var line in __mainWindow.InvoiceLines.Where(line =>
            !string.IsNullOrWhiteSpace(line.Viscosity)
            || line.Category.Contains("oil", StringComparison.OrdinalIgnoreCase)
            || line.Name.Contains("oil", StringComparison.OrdinalIgnoreCase)))
        {
            Add(string.Join(" ", new[]
            {
                MainWindow.FirstNonBlank(line.PricingBrand, line.OilType),
                line.Viscosity,
            }.Where(value => !string.IsNullOrWhiteSpace(value))));
        }
        Add(string.Join(" ", new[] { __mainWindow.selectedOilType, __mainWindow.selectedViscosity }.Where(value => !string.IsNullOrWhiteSpace(value))));
        foreach (var product in __mainWindow.oilViscosityProducts)
        {
            Add(string.Join(" ", new[]
            {
                MainWindow.FirstNonBlank(product.Brand, product.OilType, product.Name),
                product.Viscosity,
            }.Where(value => !string.IsNullOrWhiteSpace(value))));
        }
        foreach (var product in __mainWindow.oilTypeProducts)
        {
            Add(string.Join(" ", new[]
            {
                MainWindow.FirstNonBlank(product.Brand, product.OilType, product.Name),
                product.Viscosity,
            }.Where(value => !string.IsNullOrWhiteSpace(value))));
        }

        // The bound collection is cleared and refilled in place. The selected text becomes "" when
        // no option was found.
        __mainWindow.CustomStickerOilOptions.Clear();
        foreach (string option in options)
            __mainWindow.CustomStickerOilOptions.Add(option);
        __mainWindow.CustomStickerOilText = options.FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Opens the interval choice. A mandatory choice comes from the paid-order follow-up, which
    /// continues once the sticker is printed or the choice is cancelled.
    /// </summary>
    internal static void ShowStickerIntervalOverlay(this MainWindow __mainWindow, bool mandatory = false)
    {
        // The mandatory flag is stored so that closing or printing later knows whether to resume
        // the paid-order follow-up. Any custom-miles entry left from an earlier opening is reset.
        __mainWindow.resumePaidFollowUpAfterSticker = mandatory;
        __mainWindow.showStickerCustomMiles = false;
        __mainWindow.StickerCustomMilesText = "";
        __mainWindow.showStickerIntervalOverlay = true;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.StickerCustomMilesVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.StickerIntervalOverlayVisibility));
    }

    /// <summary>
    /// With restorePayment a cancelled choice hands control back to the payment flow that opened
    /// it: a waiting paid-order follow-up finishes instead of stopping at the sticker.
    /// </summary>
    internal static void CloseStickerIntervalOverlay(this MainWindow __mainWindow, bool restorePayment)
    {
        // The flag is read before the fields are cleared, because the follow-up decision at the
        // end needs its old value.
        bool resumeFollowUp = __mainWindow.resumePaidFollowUpAfterSticker;
        __mainWindow.showStickerIntervalOverlay = false;
        __mainWindow.showStickerCustomMiles = false;
        __mainWindow.selectingStickerIntervalBeforePayment = false;
        __mainWindow.resumePaidFollowUpAfterSticker = false;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.StickerCustomMilesVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.StickerIntervalOverlayVisibility));
        // The follow-up resumes only when the caller asks for it and the overlay was opened as
        // mandatory. PrintStickerWithSelectedInterval passes false and finishes the follow-up
        // itself.
        if (restorePayment && resumeFollowUp)
            __mainWindow.FinishPaidOrderFollowUp();
    }

    /// <summary>
    /// Opens the custom sticker form filled from the selected vehicle, with the next service one
    /// default interval ahead.
    /// </summary>
    internal static void ShowCustomStickerOverlay(this MainWindow __mainWindow)
    {
        // With no selected vehicle, every vehicle field starts blank.
        var vehicle = __mainWindow.selectedVehicle;
        __mainWindow.CustomStickerYearText = vehicle?.Year ?? "";
        __mainWindow.CustomStickerMakeText = vehicle?.Make ?? "";
        __mainWindow.CustomStickerModelText = vehicle?.Model ?? "";
        __mainWindow.CustomStickerEngineText = vehicle?.Engine ?? "";
        __mainWindow.CustomStickerPlateText = vehicle?.Plate ?? "";
        // Next mileage is odometer plus the pending interval, e.g. 42000 + 5000 gives "47000". It
        // is blank when the odometer is missing or 0. The plain invariant digits pass the
        // NumberStyles.None parse in PrintCustomSticker.
        __mainWindow.CustomStickerNextMileageText = vehicle?.Odometer is > 0
            ? (vehicle.Odometer.Value + __mainWindow.pendingStickerMiles).ToString(CultureInfo.InvariantCulture)
            : "";
        // No configured months are passed, so the date follows the window's date strategy or the
        // mileage table. Under "auto", 5000 miles gives today plus 5 months.
        __mainWindow.CustomStickerDueDateText = DateTime.Today.AddMonths(__mainWindow.StickerDateMonths(__mainWindow.pendingStickerMiles)).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        // Passing null means the grade comes from the invoice oil line or the window's selections.
        __mainWindow.PopulateCustomStickerOilOptions(null);
        __mainWindow.CustomStickerMessage = "";
        __mainWindow.showCustomStickerOverlay = true;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CustomStickerOverlayVisibility));
        __mainWindow.FocusOpenedOverlay(__mainWindow.CustomStickerOverlayRoot);
    }

    internal static void CloseCustomStickerOverlay(this MainWindow __mainWindow)
    {
        __mainWindow.showCustomStickerOverlay = false;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CustomStickerOverlayVisibility));
    }

    /// <summary>
    /// "custom" opens the miles box, "4000" and "5000" map directly, and every other value,
    /// including null, means 3000.
    /// </summary>
    internal static void SelectStickerInterval(this MainWindow __mainWindow, object? parameter)
    {
        string selected = Convert.ToString(parameter, CultureInfo.InvariantCulture) ?? "";
        if (string.Equals(selected, "custom", StringComparison.OrdinalIgnoreCase))
        {
            __mainWindow.showStickerCustomMiles = true;
            __mainWindow.StickerCustomMilesText = "";
            __mainWindow.StickerCustomViscosityText = MainWindow.FirstNonBlank(__mainWindow.StickerCustomViscosityText, __mainWindow.CurrentStickerOilGrade());
            __mainWindow.OnPropertyChanged(nameof(MainWindow.StickerCustomMilesVisibility));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.StickerCustomViscosityText));
            // Focus is deferred to Background priority so the box, just made visible through
            // binding, is in the layout when focus is requested.
            __mainWindow.Dispatcher.BeginInvoke(() =>
            {
                __mainWindow.StickerCustomMilesBox?.Focus();
                Keyboard.Focus(__mainWindow.StickerCustomMilesBox);
            }, System.Windows.Threading.DispatcherPriority.Background);
            return;
        }

        __mainWindow.pendingStickerMiles = selected switch
        {
            "4000" => 4000,
            "5000" => 5000,
            _ => 3000,
        };
        // Before payment, choosing records that this order (id 0 when none is active) has an
        // interval. The overlay then closes without resuming a follow-up, and payment starts.
        if (__mainWindow.selectingStickerIntervalBeforePayment)
        {
            __mainWindow.stickerIntervalChosenForCurrentOrder = true;
            __mainWindow.stickerIntervalChosenOrderId = __mainWindow.activeOrderId ?? 0;
            __mainWindow.selectingStickerIntervalBeforePayment = false;
            __mainWindow.CloseStickerIntervalOverlay(restorePayment: false);
            __mainWindow.BeginPaymentAsync();
            return;
        }
        __mainWindow.PrintStickerWithSelectedInterval();
    }

    /// <summary>
    /// Custom miles, when shown, replace the pending interval. The method then either hands off to
    /// payment or prints now.
    /// </summary>
    internal static void PrintStickerWithSelectedInterval(this MainWindow __mainWindow)
    {
        if (__mainWindow.showStickerCustomMiles)
        {
            // NumberStyles.Integer allows surrounding spaces and a sign, but zero and negative
            // values are rejected and "5,000" fails. The overlay stays open so the value can be
            // corrected.
            if (!int.TryParse(__mainWindow.StickerCustomMilesText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int customMiles) || customMiles <= 0)
            {
                __mainWindow.FooterRight = "Enter custom sticker miles.";
                return;
            }
            __mainWindow.pendingStickerMiles = customMiles;
        }
        if (__mainWindow.selectingStickerIntervalBeforePayment)
        {
            __mainWindow.stickerIntervalChosenForCurrentOrder = true;
            __mainWindow.stickerIntervalChosenOrderId = __mainWindow.activeOrderId ?? 0;
            __mainWindow.selectingStickerIntervalBeforePayment = false;
            __mainWindow.CloseStickerIntervalOverlay(restorePayment: false);
            __mainWindow.BeginPaymentAsync();
            return;
        }
        // Read before CloseStickerIntervalOverlay clears resumePaidFollowUpAfterSticker.
        bool continueAfterSticker = __mainWindow.resumePaidFollowUpAfterSticker;
        __mainWindow.CloseStickerIntervalOverlay(restorePayment: false);
        // The policy may resolve months for the invoice's oil type. If it doesn't, months stays
        // null and StickerDateMonths later falls back to the strategy or the mileage table.
        var interval = StickerOilIntervalPolicy.Resolve(__mainWindow.stickerOilIntervals, __mainWindow.InvoiceLines);
        int? months = interval.Resolved ? interval.Months : null;
        __mainWindow.pendingStickerMonthsOverride = months;
        if (months is not null)
            FileLogger.Info($"Manual sticker date is using the configured oil interval. OilType={interval.OilType}; Miles={__mainWindow.pendingStickerMiles}; Months={months.Value}");
        else
            FileLogger.Info($"Manual sticker date is using the legacy date fallback. Miles={__mainWindow.pendingStickerMiles}; Reason={interval.Reason}");
        // On the follow-up path the retry loop prefixes the source, for example
        // "automatic_manual_fallback". On the other path the sticker is printed once.
        if (continueAfterSticker)
            __mainWindow.PrintAutomaticStickerWithRetry(__mainWindow.pendingStickerMiles, months, months is null ? "manual_fallback" : "manual_fallback_configured_date");
        else
            __mainWindow.PrintAndTrackSticker(__mainWindow.pendingStickerMiles, months, months is null ? "manual" : "manual_configured_date");
        // The follow-up finishes whether the print succeeded or the retry was declined.
        if (continueAfterSticker)
            __mainWindow.FinishPaidOrderFollowUp();
    }

    /// <summary>
    /// The order id is the active order, else the last closed one, else 0. The fingerprint is
    /// captured before printing. A failed print is logged and returns false without recording
    /// anything.
    /// </summary>
    internal static bool PrintAndTrackSticker(this MainWindow __mainWindow, int miles, int? months, string source)
    {
        int orderId = __mainWindow.activeOrderId ?? __mainWindow.lastClosedOrderId ?? 0;
        string fingerprint = __mainWindow.CurrentStickerFingerprint(orderId);
        bool printed = __mainWindow.PrintDocument(__mainWindow.NewStickerDocument(miles, serviceIntervalMonths: months), "Oil Change Sticker", "sticker", mediaProfile: PrinterSettingsController.CurrentStickerMediaProfile(__mainWindow));
        if (!printed)
        {
            FileLogger.Warning($"Sticker print submission failed. Order={FileLogger.SafeIdentifier(orderId.ToString(CultureInfo.InvariantCulture))}; Source={source}; Miles={miles}; Months={months?.ToString(CultureInfo.InvariantCulture) ?? "manual"}");
            return false;
        }
        // Order 0 is never recorded, so ConfirmAutomaticStickerPrint never prompts for it. The
        // stored months are the given months or StickerDateMonths(miles); for example, 4000 miles
        // under "auto" stores 4.
        if (orderId > 0)
            __mainWindow.stickerPrintStates[orderId] = new StickerPrintState(fingerprint, DateTimeOffset.UtcNow, miles, months ?? __mainWindow.StickerDateMonths(miles), source);
        FileLogger.Info($"Sticker print tracked. Order={FileLogger.SafeIdentifier(orderId.ToString(CultureInfo.InvariantCulture))}; Source={source}; Miles={miles}; Months={months?.ToString(CultureInfo.InvariantCulture) ?? "manual"}");
        return true;
    }

    internal static string CurrentStickerFingerprint(this MainWindow __mainWindow, int orderId)
    {
        return StickerOilIntervalPolicy.Fingerprint(
            orderId,
            __mainWindow.selectedVehicle?.Id ?? 0,
            __mainWindow.selectedVehicle?.Odometer,
            __mainWindow.InvoiceLines);
    }

    /// <summary>
    /// Returns true, meaning print, unless this order's recorded print has a source equal to
    /// "manual" ignoring case. Sources such as "manual_configured_date" and the automatic ones
    /// never prompt. The print counts as outdated when the vehicle, odometer or invoice lines now
    /// give a different fingerprint.
    /// </summary>
    internal static bool ConfirmAutomaticStickerPrint(this MainWindow __mainWindow, int orderId)
    {
        if (!__mainWindow.stickerPrintStates.TryGetValue(orderId, out var previous) || !string.Equals(previous.Source, "manual", StringComparison.OrdinalIgnoreCase))
            return true;

        bool outdated = !string.Equals(previous.Fingerprint, __mainWindow.CurrentStickerFingerprint(orderId), StringComparison.Ordinal);
        StickerPrintDecision decision = StickerPrintDecisionWindow.AskReprint(__mainWindow, outdated);
        FileLogger.Info($"Sticker duplicate decision. Order={FileLogger.SafeIdentifier(orderId.ToString(CultureInfo.InvariantCulture))}; Outdated={outdated}; Decision={decision}");
        return decision == StickerPrintDecision.Print;
    }

    /// <summary>
    /// The loop repeats with no limit until a print succeeds or the user picks anything other than
    /// Print. The log line uses lastClosedOrderId, while PrintAndTrackSticker prefers
    /// activeOrderId.
    /// </summary>
    internal static bool PrintAutomaticStickerWithRetry(this MainWindow __mainWindow, int miles, int? months, string source)
    {
        while (!__mainWindow.PrintAndTrackSticker(miles, months, "automatic_" + source))
        {
            StickerPrintDecision retry = StickerPrintDecisionWindow.AskRetry(__mainWindow);
            FileLogger.Info($"Sticker print failure decision. Order={FileLogger.SafeIdentifier((__mainWindow.lastClosedOrderId ?? 0).ToString(CultureInfo.InvariantCulture))}; Decision={retry}");
            if (retry != StickerPrintDecision.Print)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Builds a one-page document sized from the media profile at 96 pixels per inch. Sample data,
    /// custom content or the selected vehicle and invoice supply the values, in that order of
    /// precedence per field.
    /// </summary>
    internal static FixedDocument NewStickerDocument(this MainWindow __mainWindow, int serviceIntervalMiles, bool useSampleData = false, CustomStickerContent? customContent = null, StickerMediaProfile? previewProfile = null, double? previewFontSize = null, bool? previewBold = null, int? serviceIntervalMonths = null)
    {
        var profile = previewProfile ?? PrinterSettingsController.CurrentStickerMediaProfile(__mainWindow);
        // For example, a 2 in by 2.5 in label gives a 192 by 240 pixel page.
        double widthPixels = profile.WidthInches * 96, heightPixels = profile.LabelHeightInches * 96;
        var document = new FixedDocument();
        var page = new FixedPage { Width = widthPixels, Height = heightPixels, Background = Brushes.Transparent };
        // The whole page is rotated 180 degrees about its centre for labels that feed upside down.
        if (profile.UpsideDown) { page.RenderTransformOrigin = new Point(0.5, 0.5); page.RenderTransform = new RotateTransform(180); }
        var pageContent = new PageContent(); ((System.Windows.Markup.IAddChild)pageContent).AddChild(page); document.Pages.Add(pageContent);
        // The filter is the first line whose name contains "filter" but neither "air" nor "cabin",
        // matched case-insensitively.
        string? selectedOilAuto = OilServicePolicy.StickerOilLineName(__mainWindow.InvoiceLines); var filter = __mainWindow.InvoiceLines.FirstOrDefault(line => line.Name.Contains("filter", StringComparison.OrdinalIgnoreCase) && !line.Name.Contains("air", StringComparison.OrdinalIgnoreCase) && !line.Name.Contains("cabin", StringComparison.OrdinalIgnoreCase));
        int currentMileage = __mainWindow.selectedVehicle?.Odometer ?? 0;
        // Custom text wins, then sample text. An unknown odometer prints an underscore blank;
        // otherwise 42,000 + 3000 gives "45,000".
        string miles = customContent?.NextMileage ?? (useSampleData ? "128,567" : currentMileage <= 0 ? "________" : (currentMileage + serviceIntervalMiles).ToString("N0", CultureInfo.CurrentCulture));
        // Sample data uses today plus 3 months. Otherwise StickerDateMonths picks the months, with
        // configured months taking priority.
        string date = customContent?.NextDate ?? (useSampleData ? DateTime.Today.AddMonths(3).ToString("MM/dd/yyyy") : DateTime.Today.AddMonths(__mainWindow.StickerDateMonths(serviceIntervalMiles, serviceIntervalMonths)).ToString("MM/dd/yyyy"));
        string oil = __mainWindow.CurrentStickerOilGrade(selectedOilAuto);
        // A value typed in the custom viscosity box takes precedence over the invoice grade and
        // the window's selections.
        string plainOil = MainWindow.FirstNonBlank(__mainWindow.StickerCustomViscosityText, oil, __mainWindow.selectedViscosity, __mainWindow.selectedOilType, "Oil service");
        var mappedOil = customContent?.Oil ?? (useSampleData ? "FSYN 0W20" : plainOil);
        var mappedFilter = customContent?.Filter ?? (useSampleData ? "Oil filter" : filter?.DisplayName ?? "Oil filter");
        var vehicle = customContent is not null ? customContent.Vehicle : (useSampleData ? "2023 MERCEDES-BENZ GLE450" : __mainWindow.selectedVehicle?.DisplayName ?? "");
        var plate = customContent is not null ? customContent.Plate : (useSampleData ? "TEST 1234" : MainWindow.FirstNonBlank(__mainWindow.selectedVehicle?.Plate, __mainWindow.selectedVehicle?.Vin));
        string vin = useSampleData ? "4JGFB5KB7PA123456" : __mainWindow.selectedVehicle?.Vin ?? "";
        // Keeps the last 8 characters of a longer VIN; shorter values are kept whole.
        string vinShort = vin.Length > 8 ? vin[^8..] : vin;
        // A year of two or more characters keeps its last two, so "2019" becomes "19".
        string shortYear = useSampleData ? "20" : __mainWindow.selectedVehicle?.Year is { Length: >= 2 } vehicleYear ? vehicleYear[^2..] : __mainWindow.selectedVehicle?.Year ?? "";
        string compactVehicle = useSampleData ? "20 BLAZER" : StickerDocumentElements.ShortStickerValue(string.Join(" ", new[] { shortYear, __mainWindow.selectedVehicle?.Model ?? "" }.Where(value => !string.IsNullOrWhiteSpace(value))), 22);
        string year = customContent?.Year ?? (useSampleData ? "2023" : __mainWindow.selectedVehicle?.Year ?? "");
        string make = customContent?.Make ?? (useSampleData ? "MERCEDES-BENZ" : __mainWindow.selectedVehicle?.Make ?? "");
        string model = customContent?.Model ?? (useSampleData ? "GLE450" : __mainWindow.selectedVehicle?.Model ?? "");
        string engine = customContent?.Engine ?? (useSampleData ? "3.0L 6-cylinder" : __mainWindow.selectedVehicle?.Engine ?? "");
        // Left is the content margin plus offset in pixels, clamped between 2 and the page width
        // minus 50 (never below 2). Content width is at least 48. Example: 192 px wide, 0.15 in
        // left (14.4 px) and 0.1 in right (9.6 px) gives 168 px.
        double left = Math.Clamp((profile.ContentLeftInches + profile.OffsetXInches) * 96, 2, Math.Max(2, widthPixels - 50)), right = profile.ContentRightInches * 96, contentWidth = Math.Max(48, widthPixels - left - right);
        // The vertical values follow the same rule, with a 45-pixel reserve and a 44-pixel minimum
        // height.
        double top = Math.Clamp((profile.ContentTopInches + profile.OffsetYInches) * 96, 2, Math.Max(2, heightPixels - 45)), bottom = profile.ContentBottomInches * 96, contentHeight = Math.Max(44, heightPixels - top - bottom);
        var copy = new StackPanel { Width = contentWidth };
        // Preprinted stock already carries a header, so the business name and "RETURN FOR SERVICE"
        // lines are skipped.
        if (!profile.Preprinted)
        {
            StickerDocumentElements.AddStickerCopyLine(copy, ReceiptDocumentsController.PrintBusinessName(__mainWindow).ToUpperInvariant(), 10, FontWeights.Bold, TextAlignment.Center, 2);
            StickerDocumentElements.AddStickerCopyLine(copy, "RETURN FOR SERVICE", 9, FontWeights.Bold, TextAlignment.Center, 5);
        }
        // Token names match case-insensitively. The barcode token prefers the short VIN over the
        // plate.
        var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["next_mileage"] = miles, ["next_date"] = date, ["oil"] = mappedOil, ["filter"] = mappedFilter, ["vehicle"] = vehicle, ["year"] = year, ["make"] = make, ["model"] = model, ["engine"] = engine, ["plate"] = plate, ["vin"] = vin, ["vin_short"] = vinShort, ["vehicle_compact"] = compactVehicle,
            ["current_mileage"] = useSampleData ? "123,567" : currentMileage > 0 ? currentMileage.ToString("N0", CultureInfo.CurrentCulture) : "", ["business"] = ReceiptDocumentsController.PrintBusinessName(__mainWindow), ["location"] = __mainWindow.settings.StoreName, ["barcode"] = MainWindow.FirstNonBlank(vinShort, plate)
        };
        // The built-in layout is used when the setting is blank or whitespace.
        string template = string.IsNullOrWhiteSpace(__mainWindow.settings.StickerContentTemplate)
            ? "MILEAGE  {{next_mileage}}\nDATE      {{next_date}}\nOIL       {{oil}}\nFILTER    {{filter}}\n{{vehicle}}\nPLATE {{plate}}"
            : __mainWindow.settings.StickerContentTemplate;
        // A template wrapped in [fit] and [/fit] is scaled to the label. The slice drops the 5-
        // and 6-character markers, so "[fit]OIL {{oil}}[/fit]" becomes "OIL {{oil}}".
        bool fitToContent = template.StartsWith("[fit]", StringComparison.OrdinalIgnoreCase)
            && template.EndsWith("[/fit]", StringComparison.OrdinalIgnoreCase);
        if (fitToContent)
        {
            string inner = template;
            inner = inner[5..^6];
            template = inner;
        }
        string rendered = StickerDocumentElements.RenderStickerTemplate(template, tokens);
        // The font size is kept between 5 and 24 points. Preview arguments override the saved size
        // and bold setting.
        double configuredFontSize = Math.Clamp(previewFontSize ?? __mainWindow.settings.StickerFontSizePoints, 5, 24);
        StickerDocumentElements.AddFormattedStickerCopyLine(
            copy,
            rendered,
            configuredFontSize,
            previewBold ?? __mainWindow.settings.StickerBold,
            2);
        // Overflow on width is flagged only when the needed width exceeds the content width by
        // more than half a pixel.
        double requiredWidth = StickerRequiredWidth(copy, contentWidth);
        bool widthOverflow = requiredWidth > contentWidth + .5;
        // In fit mode the panel is widened to the width it needs, so the Viewbox can scale the
        // whole text down instead of wrapping it.
        if (fitToContent)
            copy.Width = requiredWidth;
        copy.Measure(new Size(copy.Width, double.PositiveInfinity));
        bool overflowed = widthOverflow || !StickerTemplatePolicy.Fits(
            copy.DesiredSize.Width,
            copy.DesiredSize.Height,
            contentWidth,
            contentHeight);
        // The overflow tag is set only outside fit mode, because fit mode scales the content into
        // the box.
        page.Tag = overflowed && !fitToContent ? "sticker-overflow" : null;
        if (fitToContent)
        {
            // DownOnly makes the Viewbox shrink oversized content but never enlarge small content.
            var fitted = new Viewbox
            {
                Width = contentWidth,
                Height = contentHeight,
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Child = copy,
            };
            FixedPage.SetLeft(fitted, left);
            FixedPage.SetTop(fitted, top);
            page.Children.Add(fitted);
        }
        else
        {
            // Outside fit mode, anything beyond the content box is cut off by the clipping canvas.
            var clipped = new Canvas
            {
                Width = contentWidth,
                Height = contentHeight,
                ClipToBounds = true
            };
            clipped.Children.Add(copy);
            FixedPage.SetLeft(clipped, left);
            FixedPage.SetTop(clipped, top);
            page.Children.Add(clipped);
        }
        return document;
    }

    /// <summary>
    /// Estimates the width the copy needs and never returns less than the given width. Grid cells
    /// are measured without limits and doubled. Only NoWrap text blocks are measured, so wrapping
    /// text adds nothing. A canvas contributes its set Width.
    /// </summary>
    internal static double StickerRequiredWidth(Panel copy, double width)
    {
        double required = width;
        foreach (UIElement child in copy.Children)
        {
            if (child is Grid grid)
            {
                foreach (UIElement cell in grid.Children)
                {
                    cell.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    required = Math.Max(required, cell.DesiredSize.Width * 2);
                }
                continue;
            }

            if (child is TextBlock text && text.TextWrapping == TextWrapping.NoWrap)
            {
                text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                required = Math.Max(required, text.DesiredSize.Width);
            }
            else if (child is Canvas bitmap)
            {
                required = Math.Max(required, bitmap.Width);
            }
        }

        return required;
    }

    /// <summary>
    /// Below 4000 miles gives 3 months, 4000 to 4999 gives 4, and 5000 or more gives 5. For
    /// example, a custom 7500 gives 5.
    /// </summary>
    internal static int StickerIntervalMonths(int serviceIntervalMiles) => serviceIntervalMiles switch
    {
        < 4000 => 3,
        < 5000 => 4,
        _ => 5
    };

    /// <summary>
    /// Only "3", "6" and "9" are kept; every other value becomes "auto".
    /// </summary>
    internal static string NormalizeStickerDateStrategy(string value) => value is "3" or "6" or "9" ? value : "auto";

    internal static int StickerDateMonths(this MainWindow __mainWindow, int serviceIntervalMiles, int? configuredMonths = null)
    {
        // Configured months from 1 to 12 win, so 0 or 13 are ignored and the window's strategy
        // decides instead.
        if (configuredMonths is >= 1 and <= 12) return configuredMonths.Value;
        return __mainWindow.stickerDateStrategy switch
        {
            "3" => 3,
            "6" => 6,
            "9" => 9,
            _ => StickerIntervalMonths(serviceIntervalMiles)
        };
    }

    internal static string CurrentStickerOilGrade(this MainWindow __mainWindow, string? oilLineName = null)
    {
        // An oil line found on the invoice is used first. Otherwise the given line name is
        // combined with the window's viscosity, oil type and mappings.
        var oilLine = OilServicePolicy.StickerOilLine(__mainWindow.InvoiceLines);
        return oilLine is not null
            ? OilServicePolicy.CompactStickerOilGrade(oilLine, __mainWindow.selectedViscosity, __mainWindow.selectedOilType, __mainWindow.stickerOilMappings)
            : OilServicePolicy.CompactStickerOilGrade(oilLineName, __mainWindow.selectedViscosity, __mainWindow.selectedOilType, (string?)null, __mainWindow.stickerOilMappings);
    }
}
