/*
 * Builds the station settings screens and their sub-pages as card lists on the main window, and
 * applies the toggles those cards trigger. Each screen method sets the window's screen id and
 * header text, clears and refills Cards, then calls RefreshShell; the top settings page instead
 * copies its cards into settingsPageCards and shows them one page at a time, sized by the
 * estimated visible rows. Workstation-only options are flipped on the settings record with a
 * with-expression, saved through AppSettingsLoader, and the screen that owns them is redrawn.
 * Store-wide options are sent to the server when online, kept as a local override in live preview,
 * and refused or overridden locally when offline. The same class also runs the manager-PIN,
 * staff-switch and login-block overlays, where a request version counter makes a PIN answer that
 * arrives after the overlay was closed or reopened be ignored.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace MelreVo;

internal static class SettingsWorkspaceController
{
    /// <summary>
    /// Rebuilds the full station settings card list from the current window, settings and runtime
    /// state, then shows only its first page. Overlay flags are cleared first, and six overlay
    /// visibility properties are notified so their bindings hide them. Some cards are added only
    /// under a condition (role, sign-in, graphics mode, active terminals), so the number of cards,
    /// and with it the number of pages, differs between users and stations.
    /// </summary>
    internal static void ShowSettings(this MainWindow window)
    {
        window.showAutoDataOneScreenPreview = false;
        window.showAutoDataVehicleFinderOverlay = false;
        window.showAutoDataCustomerOverlay = false;
        window.showAutoDataTechOverlay = false;
        window.showAutoDataEnhancedServicesOverlay = false;
        window.showAutoDataLineOverlay = false;
        window.showAutoDataPaymentOverlay = false;
        window.showOneScreenStyleOverlay = false;
        window.OnPropertyChanged(nameof(window.AutoDataVehicleFinderOverlayVisibility));
        window.OnPropertyChanged(nameof(window.AutoDataCustomerOverlayVisibility));
        window.OnPropertyChanged(nameof(window.AutoDataTechOverlayVisibility));
        window.OnPropertyChanged(nameof(window.AutoDataEnhancedServicesOverlayVisibility));
        window.OnPropertyChanged(nameof(window.AutoDataLineOverlayVisibility));
        window.OnPropertyChanged(nameof(window.AutoDataPaymentOverlayVisibility));
        window.currentScreen = "settings"; window.HeaderEyebrow = "PitPro POS"; window.HeaderTitle = "Settings"; window.ScreenTitle = "Station settings";
        window.ScreenSubtitle = "Choose the backend host, station devices, printers, and scanner options.";
        window.showInput = false; window.showInvoice = false; window.CardColumns = 2; window.Cards.Clear();
        // Caption of the host card: live preview is tested first, then a production profile shows
        // "Production", and any other profile shows its environment name.
        window.Cards.Add(ProductPageController.InfoCard(window, "current-host", "Current Host", window.settings.BaseUrl, App.IsProductionLivePreview ? "LIVE Production · local settings sandbox" : App.RuntimeProfile.IsProduction ? "Production" : App.RuntimeProfile.EnvironmentName, window.blue, "\uE946"));
        // Conflicts take precedence over pending orders for the text, the badge and the colour.
        // With 2 conflicts it reads "2 conflict(s). " plus the last error, in red with "Needs
        // review"; with 0 conflicts and 3 pending it reads "3 order(s) pending. Oldest: …" in
        // orange; with neither it shows green "Clean".
        window.Cards.Add(ProductPageController.MenuCard(window, "sync-status", "Sync Queue", window.syncPendingSummary.ConflictOrders > 0 ? $"{window.syncPendingSummary.ConflictOrders} conflict(s). {window.syncPendingSummary.LastError}" : $"{window.syncPendingSummary.PendingOrders} order(s) pending. Oldest: {window.syncPendingSummary.OldestPendingText}.", window.syncPendingSummary.ConflictOrders > 0 ? "Needs review" : window.syncPendingSummary.PendingOrders > 0 ? "Sync needed" : "Clean", window.syncPendingSummary.ConflictOrders > 0 ? window.red : window.syncPendingSummary.PendingOrders > 0 ? window.orange : window.green, "\uE895"));
        window.Cards.Add(ProductPageController.InfoCard(window, "release-channel", "Release Channel", App.RuntimeProfile.IsProduction
            ? "The signed production endpoint is managed by deployment and cannot inherit Demo or staging configuration."
            : "This non-production channel is isolated from production settings, registration, data, and updates.", App.RuntimeProfile.EnvironmentName, window.green, "\uE946"));
        // The restore card appears only while software rendering is configured for this runtime
        // profile. RestoreAutomaticGraphicsMode checks the same condition again before acting.
        if (WpfGraphicsRecovery.IsSoftwareRenderingConfigured(App.RuntimeProfile))
        {
            window.Cards.Add(ProductPageController.MenuCard(window, "settings-graphics-automatic", "Safe Display Mode Active", "Windows graphics acceleration is bypassed on this workstation. Restore automatic graphics only after its display driver has been repaired.", "RESTORE AUTOMATIC", window.orange, "\uE7BA"));
        }
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-background", "Workspace Background", "Choose a calm preset or the fitted PitPro background image.", window.WorkspaceBackgroundPresetName, window.blue, "\uE790"));
        // The toggle is offered only to roles that ModernOneScreenAccessPolicy accepts.
        // ToggleModernOneScreenLayout repeats this check, so a stale card cannot change the
        // setting.
        if (window.CanConfigureModernOneScreenLayout())
        {
            window.Cards.Add(ProductPageController.SettingsToggleCard(window, "settings-modern-one-screen-layout", "Modern One-Screen Layout", window.settings.UseModernOneScreenLayout
                ? "Use the approved compact order identity, service table, paging, and invoice workspace on this workstation."
                : "Keep the current card-based one-screen layout. Turn this on to use the approved new workspace on this workstation.", window.settings.UseModernOneScreenLayout, window.settings.UseModernOneScreenLayout ? window.green : window.slate, "\uE8A5"));
        }
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-printers", "Printers", "Configure Receipt, Invoice, EOD, and Sticker output in one place, including safe test prints.", "4 outputs", window.blue, "\uE749"));
        // Each of the two optional tenders counts as 1 unless its setting is exactly false. Both
        // on gives "2 optional on" in purple; both off gives "Standard only" in slate.
        int enabledOptionalPaymentMethods = (window.settings.EnableOfflineTerminalPayment != false ? 1 : 0) + (window.settings.EnableGiftCardPayment != false ? 1 : 0);
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-payment-methods", "Payment Methods", "Choose which optional tenders are available on this workstation.", enabledOptionalPaymentMethods == 0 ? "Standard only" : $"{enabledOptionalPaymentMethods} optional on", enabledOptionalPaymentMethods == 0 ? window.slate : window.purple, "\uE8C7"));
        // Cards below this point, up to the cash drawer card, exist only while the API reports an
        // authenticated session.
        if (window.api.IsAuthenticated)
        {
            // The one-screen order and oil-selection cards change store-wide workflow, so only
            // users that IsPricingAdminUser accepts see them.
            if (MainMenuQuickSaleController.IsPricingAdminUser(window))
            {
	                // Description precedence is live preview, then offline, then online, and each
	                // branch is split again on the current one-screen flag. Offline wording says
	                // the store value reconciles later because the offline toggle only saves a
	                // local override.
	                string oneScreenDescription = App.IsProductionLivePreview
	                    ? window.oneScreenOrderEnabled ? "LIVE TEST ONLY: start directly in the all-services invoice. This does not change the Production store setting." : "LIVE TEST ONLY: use the established guided workflow. This does not change the Production store setting."
	                    : window.api.IsOfflineMode
	                        ? window.oneScreenOrderEnabled ? "Offline on this workstation: start directly in the all-services invoice. The store setting will reconcile after reconnecting." : "Offline on this workstation: use the established guided workflow. The store setting will reconcile after reconnecting."
	                        : window.oneScreenOrderEnabled ? "Start directly in the all-services invoice and attach the vehicle or customer from the top banner." : "Use the established guided vehicle, customer, oil, filter, and services workflow.";
	                // Badge text follows the same precedence as the description. For example,
	                // enabled while offline gives "ON · OFFLINE", and disabled in live preview
	                // gives "OFF · LOCAL TEST".
	                string oneScreenValue = App.IsProductionLivePreview
	                    ? window.oneScreenOrderEnabled ? "ON · LOCAL TEST" : "OFF · LOCAL TEST"
	                    : window.api.IsOfflineMode
	                        ? window.oneScreenOrderEnabled ? "ON · OFFLINE" : "OFF · OFFLINE"
	                        : window.oneScreenOrderEnabled ? "ON" : "OFF";
	                window.Cards.Add(ProductPageController.MenuCard(window, "settings-one-screen-order", "1 Screen Order", oneScreenDescription, oneScreenValue, window.oneScreenOrderEnabled ? window.green : window.slate, "\uE8A5"));
                // Description, badge and colour all come from the same UsesOilChoiceFirst test, so
                // the three always describe one ordering.
                window.Cards.Add(ProductPageController.MenuCard(
                    window,
                    "settings-oil-selection-sequence",
                    "Oil-Change Selection Order",
                    OilServicePolicy.UsesOilChoiceFirst(window.oilSelectionSequence)
                        ? "Start with the configured oil type or brand, then show compatible viscosities."
                        : "Start with vehicle-compatible viscosity, then show configured oil types and brands.",
                    OilServicePolicy.UsesOilChoiceFirst(window.oilSelectionSequence) ? "OIL CHOICE → VISCOSITY" : "VISCOSITY → OIL CHOICE",
                    OilServicePolicy.UsesOilChoiceFirst(window.oilSelectionSequence) ? window.orange : window.blue,
                    "\uE8EF"));
            }
            window.Cards.Add(ProductPageController.MenuCard(window, "settings-quick-sale-vehicle-prompt", "Quick Sale Vehicle Prompt", window.settings.PromptForVehicleOnQuickSale ? "Offer VIN or plate lookup before Quick Sale so vehicle oil specifications can be detected." : "Start Quick Sale immediately without asking for a vehicle.", window.settings.PromptForVehicleOnQuickSale ? "ON" : "OFF", window.settings.PromptForVehicleOnQuickSale ? window.green : window.slate, "\uE804"));
            window.Cards.Add(ProductPageController.MenuCard(window, "settings-invoice-secondary-action", "Invoice Button (F6)", window.settings.UseClearInvoiceButton
                ? "Show a confirmed Clear Invoice action beside Payment. Customer and vehicle stay attached."
                : "Keep Save Quote beside Payment so an open invoice can be stored for later.",
                window.settings.UseClearInvoiceButton ? "CLEAR INVOICE" : "SAVE QUOTE",
                window.settings.UseClearInvoiceButton ? window.red : window.slate,
                "\uE74D"));
        }
        // The property pattern treats a null CashDrawer the same as a disabled one, so a station
        // with no drawer section shows "Disabled".
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-printer-drawer", "Cash Drawer", window.settings.CashDrawer is { Enabled: true } ? "Configured on this PC · model, connection and Test Open. Payment is never blocked by the drawer." : "Optional · disabled on this PC. Set up a supported drawer and Test Open.", window.settings.CashDrawer is { Enabled: true } ? "Enabled" : "Disabled", window.purple, "\uE8C7"));
        // BarcodeScannerController supplies the description, badge and tone as a tuple, and only
        // the card id, title and glyph are fixed here.
        var scannerCard = BarcodeScannerController.SettingsCard(window);
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-barcode-scanner", "Barcode Scanner", scannerCard.description, scannerCard.meta, scannerCard.tone, "\uE8B7"));
        // The card terminal card appears only when the active terminal list for this window has at
        // least one entry.
        if (PaymentEntryController.ActiveValorTerminals(window).Count > 0)
        {
            window.Cards.Add(ProductPageController.MenuCard(window, "settings-card-terminal", "Card Terminal", FirstDeviceSetupController.CurrentStationTerminalLabel(window), "Dejavoo", window.red, "\uE8C7"));
        }
        // A blank or whitespace device mode shows the pairing prompt. Otherwise the mode and the
        // device address are joined by CompactJoin.
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-elm", "ELM Scanner", string.IsNullOrWhiteSpace(window.settings.ElmDeviceMode) ? "Pair or select OBD2 device mode." : ProductNavigationPolicy.CompactJoin(window.settings.ElmDeviceMode, window.settings.ElmDeviceAddress), "OBD2", window.purple, "\uE950"));
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-password", "Update Password", "Change this login password and refresh the local offline verifier.", "Security", window.red, "\uE72E"));
        // The role test is an exact "admin" match. This works for server roles in any case because
        // ApplySignedInUser stores the role trimmed and lower-cased. The user name falls back to
        // generic wording when blank.
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-pin", window.currentUserRole == "admin" ? "My Manager PIN" : "My Login PIN", $"Change the 4-digit PIN for {MainWindow.FirstNonBlank(window.currentUserName, "the currently logged-in user")}.", window.currentUserRole == "admin" ? "Manager PIN" : "Account PIN", window.blue, "\uE72E"));
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-check-update", "Check Update", "Look for a newer PitPro POS build.", "Version", window.blue, "\uE895"));
        // The built list is copied into settingsPageCards and the page index is reset to 0, so
        // every rebuild opens on page one. RenderSettingsPage then clears Cards and adds back only
        // the slice for that page.
        window.settingsPageCards.Clear(); window.settingsPageCards.AddRange(window.Cards); window.settingsPageIndex = 0; RenderSettingsPage(window);
        // Called without awaiting, so the sync card above shows the summary that was held when
        // this method ran.
        AuthenticatedWorkspaceController.RefreshSyncPendingSummaryAsync(window);
    }

    /// <summary>
    /// Sub-screen for the optional tenders and the team-assignment prompt. Each toggle card here
    /// calls back into one of the three toggle methods below, which save the setting and redraw
    /// this screen.
    /// </summary>
    internal static void ShowPaymentMethodSettings(this MainWindow window)
    {
        window.currentScreen = "settings-payment-methods";
        window.HeaderEyebrow = "Settings"; window.HeaderTitle = "Payment Methods"; window.ScreenTitle = "Optional payment methods";
        window.ScreenSubtitle = "Manager-controlled tenders are stored on this workstation and remain off by default.";
        window.showInput = false; window.showInvoice = false; window.CardColumns = 2; window.Cards.Clear();
        // The toggle state is read straight from settings, so after a toggle method saves and
        // calls back here, the card shows the new value.
        window.Cards.Add(ProductPageController.SettingsToggleCard(window, "settings-payment-offline-terminal", "Offline Terminal", "Record an externally approved card without contacting an integrated terminal. PitPro requires a card type and marks the tender as offline.", window.settings.EnableOfflineTerminalPayment, window.orange, "\uE8C7"));
        window.Cards.Add(ProductPageController.SettingsToggleCard(window, "settings-payment-gift-card", "Gift Card Payment", "Record a gift-card tender. This records payment only; it does not issue, validate, or check a gift-card balance.", window.settings.EnableGiftCardPayment, window.purple, "\uE7FF"));
        // The description follows the current flag, so the card explains what payment will do with
        // the setting as it stands now.
        window.Cards.Add(ProductPageController.SettingsToggleCard(window, "settings-payment-team-assignment", "Ask for Payment Team", window.settings.EnableOrderTeamAssignment
            ? "Show the cashier and PIT assignment step before payment when more than one active team member is available."
            : "Skip the team screen and record the signed-in active team member for both cashier and PIT.",
            window.settings.EnableOrderTeamAssignment,
            window.green,
            "\uE716"));
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-back", "Back to Settings", "Return to the station settings workspace.", "Settings", window.blue, "\uE72B"));
        // Set after the cards are built. ToggleOrderTeamAssignment replaces this text after
        // calling this method.
        window.FooterRight = "Payment methods and the optional team-assignment prompt are stored on this workstation.";
        ShellPresentationController.RefreshShell(window, true);
    }
    /// <summary>
    /// Offline-terminal and gift-card toggles are workstation-only: invert, save to local settings,
    /// redraw the payment methods screen.
    /// </summary>
    internal static void ToggleOfflineTerminalPayment(this MainWindow window) { window.settings = window.settings with {EnableOfflineTerminalPayment = !window.settings.EnableOfflineTerminalPayment}; AppSettingsLoader.Save(window.settings); ShowPaymentMethodSettings(window); }
    internal static void ToggleGiftCardPayment(this MainWindow window) { window.settings = window.settings with {EnableGiftCardPayment = !window.settings.EnableGiftCardPayment}; AppSettingsLoader.Save(window.settings); ShowPaymentMethodSettings(window); }
    /// <summary>
    /// The footer is written after ShowPaymentMethodSettings because that method sets its own
    /// footer text, and RefreshShell runs a second time so the toggle-specific message is the one
    /// that shows.
    /// </summary>
    internal static void ToggleOrderTeamAssignment(this MainWindow window) { window.settings = window.settings with {EnableOrderTeamAssignment = !window.settings.EnableOrderTeamAssignment}; AppSettingsLoader.Save(window.settings); ShowPaymentMethodSettings(window); window.FooterRight = window.settings.EnableOrderTeamAssignment ? "Payment will ask for the cashier and PIT team when a choice is available." : "Payment will skip the team screen and retain valid staff attribution."; ShellPresentationController.RefreshShell(window, true); }

    /// <summary>
    /// Printer hub with four navigation cards. Each card's id leads to one of the sub-screens
    /// below, all of which are built by PreparePrinterSubpage.
    /// </summary>
    internal static void ShowPrinterSettings(this MainWindow window)
    {
        window.currentScreen = "settings-printer-center";
        window.HeaderEyebrow = "Settings";
        window.HeaderTitle = "Printers";
        window.ScreenTitle = "Printer settings";
        window.ScreenSubtitle = "Assignments, tests, paper and sticker design, automatic printing, and custom output are organized by task.";
        window.showInput = false;
        window.showInvoice = false;
        window.CardColumns = 2;
        window.Cards.Clear();
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-printer-assignments", "Printer Assignments", "Choose the Receipt, Invoice, EOD/Report, and Sticker printer used by this workstation.", "4 printers", window.blue, "\uE749"));
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-printer-tests", "Test & Diagnose", "Print safe samples or read current Windows printer errors without changing business records.", "Verify", window.green, "\uE9D9"));
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-printer-design", "Paper & Sticker Design", "Set Receipt and Invoice paper, then design, align, and test the oil-change sticker.", "Layout", window.orange, "\uE8A5"));
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-printer-automation", "Automatic & Custom Printing", "Control automatic receipts and stickers, custom sticker visibility, and sticker mileage timing.", "Behavior", window.purple, "\uE823"));
        ShellPresentationController.RefreshShell(window, true);
    }

    internal static void ShowPrinterAssignments(this MainWindow window)
    {
        // Each subtitle comes from PrinterSettingsController keyed by the output kind ("receipt",
        // "invoice", "report", "sticker"), so every card shows the queue currently assigned to
        // that output.
        PreparePrinterSubpage(window, "settings-printer-assignments", "Printer Assignments", "Choose one Windows queue for each output. Windows Default remains valid.");
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-printer-receipt", "Receipt Printer", PrinterSettingsController.PrinterSelectionSubtitle(window, "receipt", "receipt printer"), "Receipt", window.green, "\uE8C7"));
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-printer-invoice", "Invoice Printer", PrinterSettingsController.PrinterSelectionSubtitle(window, "invoice", "invoice printer"), "Invoice", window.red, "\uE749"));
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-printer-report", "EOD / Report Printer", PrinterSettingsController.PrinterSelectionSubtitle(window, "report", "report printer"), "EOD", window.blue, "\uE9F9"));
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-printer-sticker", "Sticker Printer", PrinterSettingsController.PrinterSelectionSubtitle(window, "sticker", "sticker printer"), "Sticker", window.orange, "\uE8A5"));
        ShellPresentationController.RefreshShell(window, true);
    }

    internal static void ShowPrinterTests(this MainWindow window)
    {
        // Only the last card reads queue state. The three test cards each print a sample document.
        PreparePrinterSubpage(window, "settings-printer-tests", "Test & Diagnose", "Verify output with sample-only documents or read all four Windows queues without printing.");
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-printer-test-receipt", "Test Print Receipt", "Print a clearly marked sample receipt. No sale or payment is created.", "Test", window.green, "\uE749"));
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-printer-test-invoice", "Test Print Invoice", "Print a clearly marked sample invoice. No customer or order is created.", "Test", window.red, "\uE749"));
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-printer-test-eod", "Test Print EOD", "Print a sample End of Day layout without loading or closing a real shift.", "Test", window.blue, "\uE749"));
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-printer-errors", "Check Printer Errors", "Read Windows queue status for Receipt, Invoice, EOD, and Sticker without sending a print job.", "Diagnose", window.purple, "\uE9D9"));
        ShellPresentationController.RefreshShell(window, true);
    }

    internal static void ShowPrinterDesign(this MainWindow window)
    {
        // Paper formats pass through NormalizePaperFormat before display, so a missing or
        // unrecognised stored value is shown in its normalised form.
        PreparePrinterSubpage(window, "settings-printer-design", "Paper & Sticker Design", "Manage document paper and the shared sticker layout without changing printer assignments.");
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-document-layout", "Receipt & Invoice Paper", "Invoice: " + PrintLayoutProfile.NormalizePaperFormat(window.settings.InvoicePaperFormat) + " · Receipt: " + PrintLayoutProfile.NormalizePaperFormat(window.settings.ReceiptPaperFormat), "Paper", window.blue, "\uE749"));
        // The media profile is read before the role check but is used only on the admin branch.
        var stickerMedia = PrinterSettingsController.CurrentStickerMediaProfile(window);
        // Only users that IsAdminLikeUser accepts get the design card. Everyone else gets an info
        // card with a different id, so the design action cannot be opened from here.
        if (MainMenuQuickSaleController.IsAdminLikeUser(window))
        {
            // The "0.###" format drops trailing zeros. A 2 × 1.5 in label with a 0.125 in gap, not
            // preprinted, shows "2 × 1.5 in label · 0.125 in gap · blank".
            window.Cards.Add(ProductPageController.MenuCard(window, "settings-sticker-layout", "Sticker Design & Test", $"{stickerMedia.WidthInches:0.###} × {stickerMedia.LabelHeightInches:0.###} in label · {stickerMedia.GapInches:0.###} in gap · {(stickerMedia.Preprinted ? "preprinted" : "blank")}", "Design", window.orange, "\uE8A5"));
        }
        else
        {
            window.Cards.Add(ProductPageController.InfoCard(window, "settings-sticker-layout-protected", "Sticker Design & Test", "An owner, manager, or administrator can change the shared sticker design and run alignment tests.", "Protected", window.slate, "\uE72E"));
        }
        ShellPresentationController.RefreshShell(window, true);
    }

    internal static void ShowPrinterAutomation(this MainWindow window)
    {
        PreparePrinterSubpage(window, "settings-printer-automation", "Automatic & Custom Printing", "Control when PitPro prints automatically and which custom sticker actions staff can use.");
        // The automation cards show store printing policy, so a signed-out session gets a single
        // sign-in notice in their place.
        if (window.api.IsAuthenticated)
        {
            window.Cards.Add(ProductPageController.MenuCard(window, "settings-auto-print-receipt", "Auto-Print Receipt", window.settings.AutoPrintReceipt ? "Automatically print one receipt as soon as an order is paid." : "Do not print automatically. Staff can still use Print Receipt.", window.settings.AutoPrintReceipt ? "ON" : "OFF", window.settings.AutoPrintReceipt ? window.green : window.slate, "\uE8C7"));
            window.Cards.Add(ProductPageController.MenuCard(window, "settings-auto-print-sticker", "Auto-Print Oil Sticker", window.settings.AutoPrintSticker ? "After payment, ask for the service interval and print the sticker." : "Do not print stickers automatically. Staff can still use Print Sticker.", window.settings.AutoPrintSticker ? "ON" : "OFF", window.settings.AutoPrintSticker ? window.orange : window.slate, "\uE8A5"));
            window.Cards.Add(ProductPageController.MenuCard(window, "settings-show-custom-sticker", "Print Custom Sticker", window.showCustomSticker ? "Show the print-only custom service-sticker action in the header and Tools screen." : "Hide the print-only custom service-sticker action from staff.", window.showCustomSticker ? "SHOWN" : "HIDDEN", window.showCustomSticker ? window.blue : window.slate, "\uE8A5"));
            // This timing is a workstation setting, toggled locally by
            // ToggleStickerIntervalTiming, unlike the two auto-print cards above, which go to the
            // server when online.
            window.Cards.Add(ProductPageController.MenuCard(window, "settings-sticker-interval-timing", "Sticker Mileage Timing", window.settings.StickerIntervalBeforePayment ? "Choose 3,000, 4,000, 5,000, or custom mileage before payment is taken." : "Choose sticker mileage after payment is approved.", window.settings.StickerIntervalBeforePayment ? "BEFORE PAYMENT" : "AFTER PAYMENT", window.settings.StickerIntervalBeforePayment ? window.green : window.orange, "\uE823"));
        }
        else
        {
            window.Cards.Add(ProductPageController.InfoCard(window, "settings-printer-automation-login", "Sign in required", "Sign in to view or change store printing behavior.", "Protected", window.slate, "\uE72E"));
        }
        ShellPresentationController.RefreshShell(window, true);
    }

    /// <summary>
    /// Shared reset for every printer sub-screen. It sets the screen id, uses the same title for
    /// the header and the screen, and empties Cards so the caller can append its own cards before
    /// calling RefreshShell.
    /// </summary>
    internal static void PreparePrinterSubpage(this MainWindow window, string screen, string title, string subtitle)
    {
        window.currentScreen = screen;
        window.HeaderEyebrow = "Printers";
        window.HeaderTitle = title;
        window.ScreenTitle = title;
        window.ScreenSubtitle = subtitle;
        window.showInput = false;
        window.showInvoice = false;
        window.CardColumns = 2;
        window.Cards.Clear();
    }

    /// <summary>
    /// Reads the status of all Windows queues inside the busy wrapper, then builds one card per
    /// result, followed by refresh and back cards.
    /// </summary>
    internal static async Task ReadPrinterErrorsAsync(this MainWindow window)
    {
        // Starts as an empty list, so if the busy wrapper returns without assigning results, the
        // page still renders and shows the "unavailable" card.
        IReadOnlyList<PrinterQueueDiagnostic> diagnostics = Array.Empty<PrinterQueueDiagnostic>();
        await window.WithBusyAsync("Reading Windows printer status", async () => { diagnostics = await PrinterQueueDiagnostics.ReadAllAsync(window); });
        window.currentScreen = "settings-printer-diagnostics";
        window.HeaderEyebrow = "Printers";
        window.HeaderTitle = "Printer diagnostics";
        // Headline precedence is any error, then any busy queue, then none. One errored queue
        // among three idle ones still gives "Printer attention needed".
        window.ScreenTitle = diagnostics.Any(item => item.HasError) ? "Printer attention needed" : diagnostics.Any(item => item.IsBusy) ? "Printer queues are active" : "No printer errors found";
        window.ScreenSubtitle = "Live Windows queue status only. No test page was printed and no printer setting was changed.";
        window.showInput = false;
        window.showInvoice = false;
        window.CardColumns = 2;
        window.Cards.Clear();
        foreach (var diagnostic in diagnostics)
        {
            // Accent colour and glyph follow the same error-over-busy order as the headline, per
            // queue.
            var accent = diagnostic.HasError ? window.red : diagnostic.IsBusy ? window.orange : window.green;
            // A blank printer name means the output uses the Windows default queue, so that
            // wording is shown in its place.
            string printer = string.IsNullOrWhiteSpace(diagnostic.PrinterName) ? "Windows default printer" : diagnostic.PrinterName;
            // The card id is built from the diagnostic's Kind, so each output kind gets a distinct
            // id on this page.
            window.Cards.Add(ProductPageController.InfoCard(window, "printer-diagnostic-" + diagnostic.Kind, diagnostic.Label, printer + Environment.NewLine + diagnostic.Message, diagnostic.State, accent, diagnostic.HasError ? "\uEA39" : diagnostic.IsBusy ? "\uE895" : "\uE73E"));
        }
        // With no results, the only hint shown is a status card, and the refresh card below lets
        // the user retry.
        if (diagnostics.Count == 0)
        {
            window.Cards.Add(ProductPageController.InfoCard(window, "printer-diagnostic-empty", "Printer status unavailable", "Windows did not return printer status. Try again or inspect Printers & scanners in Windows Settings.", "Unavailable", window.orange, "\uE946"));
        }
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-printer-errors-refresh", "Read Printer Errors Again", "Refresh all four Windows printer queues.", "Refresh", window.blue, "\uE895"));
        window.Cards.Add(ProductPageController.MenuCard(window, "settings-printer-errors-back", "Back to Test & Diagnose", "Return to safe test prints and printer diagnostics.", "Back", window.slate, "\uE72B"));
        ShellPresentationController.RefreshShell(window, true);
    }
    /// <summary>
    /// Renders one page of settingsPageCards and adds previous and next pagination cards. It resets
    /// the header fields itself, so it can also be called on its own to change page.
    /// </summary>
    internal static void RenderSettingsPage(this MainWindow window)
    {
        window.currentScreen = "settings"; window.HeaderEyebrow = "PitPro POS"; window.HeaderTitle = "Settings"; window.ScreenTitle = "Station settings"; window.ScreenSubtitle = "Choose host, printers, scanner, sync, and station options."; window.showInput = false; window.showInvoice = false; window.CardColumns = 2; window.Cards.Clear();
        // The page count is at least 1 and the index is clamped into range. With 17 cards and a
        // page size of 8, the count is ceil(2.125) = 3 and index 5 is clamped to 2. An empty list
        // gives 1 page at index 0.
        int pageSize = SettingsPageSize(window), pageCount = Math.Max(1, (int)Math.Ceiling(window.settingsPageCards.Count / (double)pageSize)); window.settingsPageIndex = Math.Clamp(window.settingsPageIndex,0,pageCount-1);
        // Page 2 of the example above skips 16 cards and takes up to 8, so it shows only the last
        // card.
        foreach (var card in window.settingsPageCards.Skip(window.settingsPageIndex * pageSize).Take(pageSize)) window.Cards.Add(card);
        ProductPageController.AddPaginationCards(window, "settings-page-prev", "settings-page-next", window.settingsPageIndex, pageCount, "Settings", window.blue, window.blue);
        ShellPresentationController.RefreshShell(window, true);
    }
    /// <summary>
    /// Columns times estimated rows (at a 112 card height) minus one, each term at least 1. With 2
    /// columns and 5 estimated rows this gives 2 × 4 = 8. With 1 estimated row it gives max(1, 0) =
    /// 1 row, so 2 cards.
    /// </summary>
    internal static int SettingsPageSize(this MainWindow window) { int c=Math.Max(1,window.CardColumns),rows=Math.Max(1,ProductPageController.EstimateVisibleCardRows(window,112)-1); return Math.Max(c,c*rows); }

    /// <summary>
    /// Six preset cards in three columns. Each card's id is "background-" plus the preset id, and
    /// that preset id is what SetBackgroundPreset receives.
    /// </summary>
    internal static void ShowBackgroundPresets(this MainWindow window)
    {
        window.currentScreen = "settings-background";
        window.HeaderEyebrow = "PitPro POS"; window.HeaderTitle = "Appearance"; window.ScreenTitle = "Workspace background";
        window.ScreenSubtitle = "Choose a calm, low-contrast surface. The change applies only to this workstation.";
        window.showInput = false; window.showInvoice = false; window.CardColumns = 3; window.Cards.Clear();
        AddBackgroundPresetCard(window, "soft-white", "Soft White", "Clean pearl-white with a cool edge.", "#E2E8F0");
        AddBackgroundPresetCard(window, "cool-mist", "Cool Mist", "Soft blue-gray that reduces white glare.", "#BFD7EA");
        AddBackgroundPresetCard(window, "quiet-moss", "Quiet Moss", "Muted green-gray for a calm service bay.", "#BED8CB");
        AddBackgroundPresetCard(window, "calm-sky", "Calm Sky", "Airy blue with restrained saturation.", "#B9D8F2");
        AddBackgroundPresetCard(window, "warm-sand", "Warm Sand", "Warm neutral without yellow harshness.", "#E4D5C3");
        AddBackgroundPresetCard(window, "watermark", "PitPro Image", "Fitted background image with a light readability veil.", "#CBD5E1");
        ShellPresentationController.RefreshShell(window, true);
    }
    /// <summary>
    /// The preset id stored in settings is compared ordinally and case-sensitively. Only an exact
    /// match is marked SELECTED and gets the selected glyph.
    /// </summary>
    internal static void AddBackgroundPresetCard(this MainWindow window, string id, string title, string description, string accent)
    {
        bool selected = string.Equals(window.settings.WorkspaceBackgroundPreset, id, StringComparison.Ordinal);
        // The accent string is turned into a brush by MainWindow.BrushFrom. It only colours the
        // card, while the real surface comes from CreateWorkspaceBackgroundBrush.
        window.Cards.Add(ProductPageController.MenuCard(window, "background-" + id, title, description, selected ? "SELECTED" : "Preview", MainWindow.BrushFrom(accent), selected ? "\uE73E" : "\uE790"));
    }
    internal static void SetBackgroundPreset(this MainWindow window, string preset)
    {
        // The preset is normalised before saving, so the stored value is whatever
        // NormalizeBackgroundPreset returns for the input.
        string normalized = AppSettingsLoader.NormalizeBackgroundPreset(preset);
        window.settings = window.settings with { WorkspaceBackgroundPreset = normalized };
        AppSettingsLoader.Save(window.settings);
        // These three derived properties read the saved preset, so they are notified only after
        // settings has been replaced and saved.
        window.OnPropertyChanged(nameof(window.WorkspaceBackgroundBrush));
        window.OnPropertyChanged(nameof(window.WorkspaceBackgroundPresetName));
        window.OnPropertyChanged(nameof(window.WorkspaceWatermarkVisibility));
        window.FooterRight = window.WorkspaceBackgroundPresetName + " background applied.";
        // Redrawing the preset screen moves the SELECTED marker to the newly saved preset.
        ShowBackgroundPresets(window);
    }
    internal static void ToggleModernOneScreenLayout(this MainWindow window)
    {
        // A user whose role is not allowed gets a footer message and the settings screen again,
        // and the setting stays unchanged.
        if (!window.CanConfigureModernOneScreenLayout()) { window.FooterRight = "Owner or Administrator access is required to change the Modern One-Screen Layout."; ShowSettings(window); return; }
        bool enabled = !window.settings.UseModernOneScreenLayout;
        window.settings = window.settings with { UseModernOneScreenLayout = enabled };
        AppSettingsLoader.Save(window.settings);
        // Every shell binding below derives from UseModernOneScreenLayout, so each one is notified
        // to switch the header, footer, margins and one-screen panels between the modern and
        // legacy layouts without a restart.
        window.OnPropertyChanged(nameof(window.ModernOneScreenServiceContextActive));
        window.OnPropertyChanged(nameof(window.PolishedOneScreenWorkspaceVisibility));
        window.OnPropertyChanged(nameof(window.ModernOneScreenShellVisibility));
        window.OnPropertyChanged(nameof(window.LegacyShellHeaderVisibility));
        window.OnPropertyChanged(nameof(window.LegacyHeaderOperationsStripVisibility));
        window.OnPropertyChanged(nameof(window.LegacyFullFooterVisibility));
        window.OnPropertyChanged(nameof(window.LegacyCompactFooterVisibility));
        window.OnPropertyChanged(nameof(window.ActiveShellHeaderHeight));
        window.OnPropertyChanged(nameof(window.ActiveShellFooterHeight));
        window.OnPropertyChanged(nameof(window.ActiveInteractionMargin));
        window.OnPropertyChanged(nameof(window.ActiveWorkspaceCornerRadius));
        window.OnPropertyChanged(nameof(window.ActiveWorkspaceBorderThickness));
        window.OnPropertyChanged(nameof(window.LegacyOneScreenOrderBannerVisibility));
        window.OnPropertyChanged(nameof(window.LegacyCardsVisibility));
        window.OnPropertyChanged(nameof(window.LegacyInvoiceVisibility));
        window.OnPropertyChanged(nameof(window.LegacyVehicleInsightsReopenVisibility));
        window.OnPropertyChanged(nameof(window.LegacyIsVehicleInsightsDrawerOpen));
        window.OnPropertyChanged(nameof(window.ModernVehicleHighlightsTriggerVisibility));
        window.OnPropertyChanged(nameof(window.ModernVehicleHighlightsPanelVisibility));
        window.FooterRight = enabled ? "Modern One-Screen Layout enabled on this workstation." : "Current card-based One-Screen Layout restored on this workstation.";
        ShowSettings(window);
    }
    /// <summary>
    /// The single role check used by both ShowSettings and ToggleModernOneScreenLayout, so the card
    /// and the action agree.
    /// </summary>
    internal static bool CanConfigureModernOneScreenLayout(this MainWindow window) =>
        ModernOneScreenAccessPolicy.CanConfigure(window.currentUserRole);

    /// <summary>
    /// Builds the workspace surface brush for a preset. "watermark" gives the packaged image at 14%
    /// opacity, filling the area while centred. Each other known preset gives a two-colour diagonal
    /// gradient, and the default arm covers "soft-white" and any unmatched value.
    /// </summary>
    internal static Brush CreateWorkspaceBackgroundBrush(string? preset)
    {
        string normalized = AppSettingsLoader.NormalizeBackgroundPreset(preset);
        // If the packaged image cannot be loaded, the catch switches to the soft-white gradient,
        // so the caller always receives a brush.
        if (normalized == "watermark")
            try { return new ImageBrush(new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/PitProPOS-Watermark.jpg"))) { Stretch=Stretch.UniformToFill,AlignmentX=AlignmentX.Center,AlignmentY=AlignmentY.Center,TileMode=TileMode.None,Opacity=.14}; }
            catch { normalized = "soft-white"; }
        (string Top, string Bottom) = normalized switch
        {
            "cool-mist" => ("#F4F8FB", "#DCE8F0"),
            "quiet-moss" => ("#F4F8F5", "#DCE9E1"),
            "calm-sky" => ("#F3F8FD", "#DCEBFA"),
            "warm-sand" => ("#FAF8F4", "#EBE2D8"),
            _ => ("#FAFCFE", "#EAF1F7"),
        };
        // Start point (0,0) and end point (1,1) run the gradient from the top-left to the
        // bottom-right corner.
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(Top), 0));
        brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString(Bottom), 1));
        return brush;
    }

    /// <summary>
    /// Store-wide auto-print receipt toggle with three paths. Live preview saves local settings and
    /// a preview override. Offline is refused. Online asks the server and applies whatever value
    /// the server returns.
    /// </summary>
    internal static async Task ToggleAutoPrintReceiptAsync(this MainWindow window)
    {
        if (App.IsProductionLivePreview)
        {
            bool enabled = !window.settings.AutoPrintReceipt;
            // The preview override is saved next to the setting so that ApplySignedInUser keeps
            // the local value in preview instead of the store value from the login result.
            window.settings = window.settings with { AutoPrintReceipt = enabled, DeploymentPreviewAutoPrintReceiptOverride = enabled };
            AppSettingsLoader.Save(window.settings);
            window.FooterRight = enabled ? "LIVE test only: automatic receipts enabled locally." : "LIVE test only: automatic receipts disabled locally.";
            ShowPrinterAutomation(window);
            return;
        }
        // Offline refuses the change because the policy is store-wide and has no offline override,
        // unlike 1 Screen Order.
        if (window.api.IsOfflineMode) { window.FooterRight = "Connect to PitPro POS to change the store receipt-printing policy."; ShellPresentationController.RefreshShell(window, true); return; }
        // The result stays null unless the API call inside the busy wrapper completes and assigns
        // it. A null result means only the shell is refreshed and no setting changes.
        AutoPrintReceiptResult? result = null;
        bool requested = !window.settings.AutoPrintReceipt;
        await window.WithBusyAsync(requested ? "Turning automatic receipt printing on" : "Turning automatic receipt printing off", async () =>
        {
            result = await window.api.SetAutoPrintReceiptAsync(requested, window.lifetime.Token);
        });
        if (result is null) { ShellPresentationController.RefreshShell(window, true); return; }
        // The server's Enabled value is applied, not the requested one, so the screen shows what
        // the store actually holds.
        window.ApplyStoreReceiptPreference(result.Enabled);
        window.FooterRight = result.Message;
        ShowPrinterAutomation(window);
    }

    /// <summary>
    /// Toggles 1 Screen Order. Live preview and offline each save their own local override field,
    /// while online changes the store setting on the server. Each path ends by rebuilding the
    /// settings screen.
    /// </summary>
    internal static async Task ToggleOneScreenOrderAsync(this MainWindow window)
    {
        if (App.IsProductionLivePreview)
        {
            bool enabled = !window.oneScreenOrderEnabled;
            // Only the preview override is saved, not the store value. The window flag is set by
            // hand right after so that the rebuilt settings cards show the new state at once.
            window.settings = window.settings with { DeploymentPreviewOneScreenOrderOverride = enabled };
            AppSettingsLoader.Save(window.settings);
            window.oneScreenOrderEnabled = enabled;
            window.FooterRight = enabled
                ? "LIVE test only: 1 Screen Order enabled locally. Production was not changed."
                : "LIVE test only: standard order workflow restored locally. Production was not changed.";
            ShowSettings(window);
            return;
        }

        if (window.api.IsOfflineMode)
        {
            bool enabled = !window.oneScreenOrderEnabled;
            // Saved as a separate offline override, which matches the "reconcile after
            // reconnecting" wording on the settings card.
            window.settings = window.settings with { OfflineOneScreenOrderOverride = enabled };
            AppSettingsLoader.Save(window.settings);
            window.oneScreenOrderEnabled = enabled;
            window.FooterRight = enabled
                ? "1 Screen Order enabled locally while offline. The store setting will reconcile after reconnecting."
                : "Standard order workflow restored locally while offline. The store setting will reconcile after reconnecting.";
            ShowSettings(window);
            return;
        }

        // The response reuses the AutoPrintReceiptResult shape and carries Enabled and Message, as
        // the receipt toggle's does.
        AutoPrintReceiptResult? result = null;
        bool requested = !window.oneScreenOrderEnabled;
        await window.WithBusyAsync(requested
            ? "Enabling 1 Screen Order"
            : "Restoring standard order workflow", async () =>
        {
            result = await window.api.SetOneScreenOrderAsync(requested, window.lifetime.Token);
        });
        if (result is null) { ShellPresentationController.RefreshShell(window, true); return; }
        window.oneScreenOrderEnabled = result.Enabled;
        // The server's value is applied to the window flag and also cached through
        // CacheAuthoritativeOneScreenOrderPreference.
        window.CacheAuthoritativeOneScreenOrderPreference(result.Enabled);
        window.FooterRight = result.Message;
        ShowSettings(window);
    }

    /// <summary>
    /// Changes the store-wide oil selection order. In live preview the change stays on this
    /// workstation and is not saved; otherwise it works only online, with no local override.
    /// The request is always the opposite of the current normalized sequence.
    /// </summary>
    internal static async Task ToggleOilSelectionSequenceAsync(this MainWindow window)
    {
        if (App.IsProductionLivePreview)
        {
            // The next sequence is the opposite of the current normalised one and is itself
            // normalised, so a missing or unknown value is treated by UsesOilChoiceFirst before it
            // is flipped.
            window.oilSelectionSequence = OilServicePolicy.NormalizeOilSelectionSequence(
                OilServicePolicy.UsesOilChoiceFirst(window.oilSelectionSequence) ? "viscosity_first" : "oil_choice_first");
            // Both the preview path and the online path clear the prefetch product cache after the
            // sequence changes, so cached products are not reused across the change.
            window.prefetch.ClearProductCache();
            window.FooterRight = "LIVE test only: oil-selection order changed locally. Production was not changed.";
            ShowSettings(window);
            return;
        }

        // Offline refuses the change, since this setting has no local offline override.
        if (window.api.IsOfflineMode)
        {
            window.FooterRight = "Connect to PitPro POS to change the store oil-selection order.";
            ShellPresentationController.RefreshShell(window, true);
            return;
        }

        OilSelectionSequenceResult? result = null;
        // The requested value is worked out once, before the busy wrapper, so the busy text and
        // the request always name the same ordering.
        string requested = OilServicePolicy.UsesOilChoiceFirst(window.oilSelectionSequence)
            ? "viscosity_first"
            : "oil_choice_first";
        await window.WithBusyAsync(
            requested == "oil_choice_first"
                ? "Setting oil choice before viscosity"
                : "Setting viscosity before oil choice",
            async () =>
            {
                result = await window.api.SetOilSelectionSequenceAsync(
                    requested,
                    window.lifetime.Token).ConfigureAwait(true);
            });

        if (result is null)
        {
            ShellPresentationController.RefreshShell(window, true);
            return;
        }

        // The window takes the server's normalised answer, which may differ from the request.
        window.oilSelectionSequence = OilServicePolicy.NormalizeOilSelectionSequence(result.OilSelectionSequence);
        window.prefetch.ClearProductCache();
        // Store workflow settings are reloaded before the footer and the rebuilt screen are shown.
        await window.RefreshStoreWorkflowSettingsAsync();
        window.FooterRight = result.Message;
        ShowSettings(window);
    }

    /// <summary>
    /// Shows the one-screen style overlay. Focus is queued at Input priority because the button can
    /// take focus only after the visibility binding has made it visible.
    /// </summary>
    internal static void ShowOneScreenStyleOverlay(this MainWindow window)
    {
        window.showOneScreenStyleOverlay = true;
        window.OnPropertyChanged(nameof(window.OneScreenStyleOverlayVisibility));
        _ = window.Dispatcher.BeginInvoke(DispatcherPriority.Input, () => window.OneScreenStylePitProButton?.Focus());
    }

    internal static void CloseOneScreenStyleOverlay(this MainWindow window)
    {
        window.showOneScreenStyleOverlay = false;
        window.OnPropertyChanged(nameof(window.OneScreenStyleOverlayVisibility));
    }

    /// <summary>
    /// The overlay is closed before the toggle, so the busy state and the rebuilt settings screen
    /// are not covered by it.
    /// </summary>
    internal static async Task SelectPitProOneScreenStyleAsync(this MainWindow window)
    {
        window.CloseOneScreenStyleOverlay();
        await window.ToggleOneScreenOrderAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Workstation-only: inverts, saves and rebuilds settings. The footer is set before
    /// ShowSettings, which does not overwrite it.
    /// </summary>
    internal static void ToggleQuickSaleVehiclePrompt(this MainWindow window)
    {
        window.settings = window.settings with { PromptForVehicleOnQuickSale = !window.settings.PromptForVehicleOnQuickSale };
        AppSettingsLoader.Save(window.settings);
        window.FooterRight = window.settings.PromptForVehicleOnQuickSale ? "Quick Sale will offer optional VIN or plate lookup." : "Quick Sale will start immediately without vehicle lookup.";
        ShowSettings(window);
    }
    /// <summary>
    /// Workstation-only switch between Clear Invoice and Save Quote for the invoice's F6 button.
    /// </summary>
    internal static void ToggleInvoiceSecondaryAction(this MainWindow window)
    {
        window.settings = window.settings with { UseClearInvoiceButton = !window.settings.UseClearInvoiceButton };
        AppSettingsLoader.Save(window.settings);
        window.FooterRight = window.settings.UseClearInvoiceButton
            ? "The invoice F6 button will clear invoice lines after confirmation."
            : "The invoice F6 button will save the order as a quote.";
        // The invoice button's text, automation name and colours are derived from
        // UseClearInvoiceButton, and the quote command's can-execute state is re-evaluated, so an
        // invoice that is already open picks up the change.
        window.OnPropertyChanged(nameof(window.InvoiceQuoteActionText));
        window.OnPropertyChanged(nameof(window.InvoiceQuoteActionAutomationName));
        window.OnPropertyChanged(nameof(window.InvoiceQuoteActionBackground));
        window.OnPropertyChanged(nameof(window.InvoiceQuoteActionBorder));
        window.OnPropertyChanged(nameof(window.InvoiceQuoteActionForeground));
        (window.QuoteCommand as RelayCommand)?.RaiseCanExecuteChanged();
        ShowSettings(window);
    }

    /// <summary>
    /// Workstation-only sticker mileage timing. The printer automation screen is redrawn so its
    /// card shows BEFORE or AFTER PAYMENT.
    /// </summary>
    internal static void ToggleStickerIntervalTiming(this MainWindow window)
    {
        window.settings = window.settings with { StickerIntervalBeforePayment = !window.settings.StickerIntervalBeforePayment };
        AppSettingsLoader.Save(window.settings);
        window.FooterRight = window.settings.StickerIntervalBeforePayment ? "Sticker mileage will be selected before payment." : "Sticker mileage will be selected after payment.";
        ShowPrinterAutomation(window);
    }

    /// <summary>
    /// Same three paths as the receipt toggle: a local preview override, refusal when offline, and
    /// online the server's answer applied through ApplyStoreStickerPreference.
    /// </summary>
    internal static async Task ToggleAutoPrintStickerAsync(this MainWindow window)
    {
        if (App.IsProductionLivePreview)
        {
            bool enabled = !window.settings.AutoPrintSticker;
            window.settings = window.settings with { AutoPrintSticker = enabled, DeploymentPreviewAutoPrintStickerOverride = enabled };
            AppSettingsLoader.Save(window.settings);
            window.FooterRight = enabled ? "LIVE test only: automatic stickers enabled locally." : "LIVE test only: automatic stickers disabled locally.";
            ShowPrinterAutomation(window);
            return;
        }
        if (window.api.IsOfflineMode) { window.FooterRight = "Connect to PitPro POS to change the store sticker-printing policy."; ShellPresentationController.RefreshShell(window, true); return; }
        AutoPrintReceiptResult? result = null;
        bool requested = !window.settings.AutoPrintSticker;
        await window.WithBusyAsync(requested ? "Turning automatic sticker printing on" : "Turning automatic sticker printing off", async () =>
        {
            result = await window.api.SetAutoPrintStickerAsync(requested, window.lifetime.Token);
        });
        if (result is null) { ShellPresentationController.RefreshShell(window, true); return; }
        window.ApplyStoreStickerPreference(result.Enabled);
        window.FooterRight = result.Message;
        ShowPrinterAutomation(window);
    }
    /// <summary>
    /// Gate for entering settings: the user must be signed in, and then a manager PIN overlay opens
    /// with purpose "settings". The settings screen is shown only from SubmitManagerPinAsync after
    /// the PIN is verified.
    /// </summary>
    internal static void RequestSettingsAccess(this MainWindow window)
    {
        // The property pattern also fails when api is null, so that case gets the sign-in message
        // as well.
        if (window.api is not { IsAuthenticated: true })
        {
            window.FooterRight = "Sign in before opening protected station settings.";
            ShellPresentationController.RefreshShell(window, true);
            return;
        }
        window.ShowManagerPinOverlay("settings");
    }
    /// <summary>
    /// Leaves software rendering after a confirmation. It acts only from the settings screen while
    /// software rendering is configured, and otherwise reports that the mode is not active.
    /// </summary>
    internal static void RestoreAutomaticGraphicsMode(this MainWindow window)
    {
        if (!string.Equals(window.currentScreen, "settings", StringComparison.Ordinal) || !WpfGraphicsRecovery.IsSoftwareRenderingConfigured(App.RuntimeProfile))
        {
            window.FooterRight = "Safe Display Mode is not active on this workstation.";
            ShellPresentationController.RefreshShell(window, true);
            return;
        }
        // The dialog's default button is No, so only an explicit Yes continues. Any other answer
        // keeps the mode and updates the footer.
        if (MessageBox.Show(window,
                "PitPro will restart and try the normal Windows hardware-rendering path. Only continue after this workstation's graphics driver has been repaired. Orders and payments will not be changed.",
                "Restore automatic graphics mode?",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            window.FooterRight = "Safe Display Mode remains active.";
            ShellPresentationController.RefreshShell(window, true);
            return;
        }
        // The restore service lives on the App subclass. If the current application is not that
        // type, the mode is kept.
        if (Application.Current is not App app)
        {
            window.FooterRight = "PitPro could not access the workstation restart service. Safe Display Mode remains active.";
            ShellPresentationController.RefreshShell(window, true);
            return;
        }
        // Only a failed restore sets a footer here. On success this method adds no message.
        if (!app.TryRestoreAutomaticGraphicsMode())
        {
            window.FooterRight = "Automatic graphics mode could not be restored. Reopen PitPro or contact support.";
            ShellPresentationController.RefreshShell(window, true);
        }
    }

    /// <summary>
    /// Opens the shared manager-PIN overlay for one of three purposes, resets its fields and
    /// message, and then queues focus to the first field the user must fill.
    /// </summary>
    internal static void ShowManagerPinOverlay(this MainWindow window, string purpose)
    {
        // Raising the version makes any PIN check still in flight for an earlier request see a
        // mismatch in SubmitManagerPinAsync and drop its result.
        window.settingsPinRequestVersion++;
        // Unknown purposes fall back to "settings", so only "cash_drawer",
        // "invoice_price_override" and "settings" can reach the submit branches.
        window.settingsPinPurpose = purpose switch { "cash_drawer" => "cash_drawer", "invoice_price_override" => "invoice_price_override", _ => "settings" };
        // The edited line's key is captured only for a price override. SubmitManagerPinAsync
        // compares it again after verification to confirm the same line is still open.
        window.settingsPinInvoiceLineKey = window.settingsPinPurpose == "invoice_price_override" ? window.editingInvoiceLine?.Key : null;
        window.settingsPinSubmitting = false;
        window.SettingsPinEntryText = string.Empty;
        window.CashDrawerReasonText = string.Empty;
        // The message is chosen from the normalised purpose. Cash drawer asks for a reason first
        // because submission checks the reason before the PIN.
        window.SettingsPinMessage = window.settingsPinPurpose switch
        {
            "cash_drawer" => "Enter the reason, then enter a manager's 4-digit PIN to open the configured cash drawer.",
            "invoice_price_override" => "Enter a manager's 4-digit PIN to change this price on this invoice only.",
            _ => "Enter a manager's 4-digit PIN to open station settings.",
        };
        // The flag is set before the notifications below so that every dependent visibility
        // binding reads the new state, including the staff-switch and login-block overlays.
        window.showSettingsPinOverlay = true;
        window.OnPropertyChanged(nameof(window.SettingsPinOverlayVisibility));
        window.OnPropertyChanged(nameof(window.SettingsPinEntryText));
        window.OnPropertyChanged(nameof(window.SettingsPinMessage));
        window.OnPropertyChanged(nameof(window.SettingsPinEyebrow));
        window.OnPropertyChanged(nameof(window.SettingsPinTitle));
        window.OnPropertyChanged(nameof(window.SettingsPinSubmitText));
        window.OnPropertyChanged(nameof(window.CashDrawerReasonVisibility));
        window.OnPropertyChanged(nameof(window.StaffSwitchOverlayVisibility));
        window.OnPropertyChanged(nameof(window.StaffSwitchPinText));
        window.OnPropertyChanged(nameof(window.StaffSwitchMessage));
        window.OnPropertyChanged(nameof(window.LoginBlockOverlayVisibility));
        window.OnPropertyChanged(nameof(window.LoginBlockTitle));
        window.OnPropertyChanged(nameof(window.LoginBlockMessage));
        window.OnPropertyChanged(nameof(window.LoginBlockResolution));
        // Focus is queued at ContextIdle so the overlay has rendered first. Cash drawer requests
        // focus the reason box, and the others focus the PIN box.
        _ = window.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            if (window.settingsPinPurpose == "cash_drawer")
            {
                window.CashDrawerReasonTextBox?.Focus();
                Keyboard.Focus(window.CashDrawerReasonTextBox);
                return;
            }
            window.SettingsPinPasswordBox?.Focus();
            Keyboard.Focus(window.SettingsPinPasswordBox);
        });
    }

    internal static void CloseSettingsPinOverlay(this MainWindow window)
    {
        // Bumping the version here too means a PIN answer that arrives after the overlay closed
        // fails the version check and is ignored.
        window.settingsPinRequestVersion++;
        window.showSettingsPinOverlay = false;
        window.settingsPinSubmitting = false;
        window.settingsPinInvoiceLineKey = null;
        window.SettingsPinEntryText = string.Empty;
        window.CashDrawerReasonText = string.Empty;
        window.SettingsPinMessage = string.Empty;
        window.OnPropertyChanged(nameof(window.SettingsPinOverlayVisibility));
        window.OnPropertyChanged(nameof(window.SettingsPinEntryText));
        window.OnPropertyChanged(nameof(window.SettingsPinMessage));
        window.OnPropertyChanged(nameof(window.SettingsPinSubmitText));
        window.OnPropertyChanged(nameof(window.CashDrawerReasonVisibility));
    }

    /// <summary>
    /// Opens the staff PIN overlay. When requiredAfterLogin is true, the overlay cannot be
    /// dismissed without force until a PIN is accepted, and the message asks the user to identify
    /// themselves.
    /// </summary>
    internal static void ShowStaffSwitchOverlay(this MainWindow window, bool requiredAfterLogin = false)
    {
        window.staffSwitchRequiredAfterLogin = requiredAfterLogin;
        window.StaffSwitchPinText = string.Empty;
        window.StaffSwitchMessage = requiredAfterLogin
            ? "Enter your 4-digit staff PIN to identify who is using this workstation."
            : "Enter the 4-digit PIN for the staff member taking over this station.";
        window.showStaffSwitchOverlay = true;
        window.OnPropertyChanged(nameof(window.StaffSwitchOverlayVisibility));
        window.OnPropertyChanged(nameof(window.StaffSwitchPinText));
        window.OnPropertyChanged(nameof(window.StaffSwitchMessage));
        window.OnPropertyChanged(nameof(window.StaffSwitchCancelVisibility));
        window.OnPropertyChanged(nameof(window.StaffSwitchTitle));
        window.OnPropertyChanged(nameof(window.StaffSwitchSubmitText));
        // Focus is queued at ContextIdle so the password box is visible before it receives
        // keyboard focus.
        _ = window.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            window.StaffSwitchPinPasswordBox?.Focus();
            Keyboard.Focus(window.StaffSwitchPinPasswordBox);
        });
    }

    internal static void CloseStaffSwitchOverlay(this MainWindow window, bool force = false)
    {
        // While a PIN is required after login, an ordinary close only updates the message and
        // leaves the overlay open. SwitchStaffUserAsync passes force once a PIN is accepted.
        if (window.staffSwitchRequiredAfterLogin && !force)
        {
            window.StaffSwitchMessage = "A staff PIN is required before PitPro POS can open.";
            return;
        }
        window.showStaffSwitchOverlay = false;
        window.staffSwitchRequiredAfterLogin = false;
        window.StaffSwitchPinText = string.Empty;
        window.OnPropertyChanged(nameof(window.StaffSwitchOverlayVisibility));
        window.OnPropertyChanged(nameof(window.StaffSwitchPinText));
        window.OnPropertyChanged(nameof(window.StaffSwitchCancelVisibility));
        window.OnPropertyChanged(nameof(window.StaffSwitchTitle));
        window.OnPropertyChanged(nameof(window.StaffSwitchSubmitText));
    }

    internal static async Task SwitchStaffUserAsync(this MainWindow window)
    {
        // Only the length is checked here. Digit validation and PIN matching are left to the
        // server call.
        if (window.StaffSwitchPinText.Length != 4)
        {
            window.StaffSwitchMessage = "Enter exactly four digits.";
            return;
        }
        try
        {
            // Captured before the overlay closes, because CloseStaffSwitchOverlay clears
            // staffSwitchRequiredAfterLogin and the branches below need the original value.
            var completingLoginGate = window.staffSwitchRequiredAfterLogin;
            var result = await window.api.SwitchUserByPinAsync(window.StaffSwitchPinText, window.lifetime.Token);
            // A refused PIN comes back as Success false; its message shows in the overlay below.
            if (!result.Success)
                throw new InvalidOperationException(result.Message);
            // The user is applied before the overlay closes and before workflow reset, so the
            // screens that follow see the new role.
            window.ApplySignedInUser(result);
            window.FooterRight = result.Message;
            window.CloseStaffSwitchOverlay(force: true);
            // An ordinary switch resets the active workflow and shows home. A login gate skips
            // this and continues startup below.
            if (!completingLoginGate) window.ResetActiveWorkflowState(showHome: true);
            // Order of precedence after a switch: a required PIN change, then completing startup,
            // then the supervisor dashboard, then the main menu with a shift refresh and a
            // clock-in prompt.
            if (result.MustChangePin) { window.ShowStaffPinChange(required: true); return; }
            if (completingLoginGate) { await window.ContinueAuthenticatedStartupAsync(); return; }
            // The role comparison ignores case here.
            if (string.Equals(window.currentUserRole, "supervisor", StringComparison.OrdinalIgnoreCase)) { await window.OpenSupervisorDashboardAsync(); return; }
            MainMenuQuickSaleController.ShowMenu(window);
            AuthenticatedWorkspaceController.RefreshShiftSummaryAsync(window);
            await window.PromptClockInIfNeededAsync("Switch User completed.");
        }
        catch (Exception ex) { window.StaffSwitchMessage = ex.Message; }
    }

    /// <summary>
    /// Applies an accepted sign-in or PIN switch answer: the business name, the user's role, id,
    /// name and owner flag, the location profile, the store preferences and the station status.
    /// </summary>
    internal static void ApplySignedInUser(this MainWindow window, LoginResult result)
    {
        // A blank business name keeps the current one. Otherwise it is trimmed and upper-cased.
        window.currentBusinessName = string.IsNullOrWhiteSpace(result.BusinessName) ? window.currentBusinessName : OrderInputPolicy.Uppercase(result.BusinessName.Trim());
        // A blank role defaults to "tech", and other roles are trimmed and lower-cased, so later
        // role checks can compare exactly.
        window.currentUserRole = string.IsNullOrWhiteSpace(result.Role) ? "tech" : result.Role.Trim().ToLowerInvariant();
        window.currentUserId = result.UserId;
        window.currentUserName = result.UserName.Trim();
        window.currentUserIsMainOwner = result.IsMainOwner;
        window.ApplyLoginLocationProfile(result);
        // Store preferences are applied only online. Offline, the current local values stay in
        // place.
        if (!window.api.IsOfflineMode)
        {
            // In live preview, a saved preview override replaces the store value from the login
            // result. Without an override, or outside preview, the result's value is used.
            window.ApplyStoreReceiptPreference(App.IsProductionLivePreview && window.settings.DeploymentPreviewAutoPrintReceiptOverride is { } receiptPreviewOverride ? receiptPreviewOverride : result.AutoPrintReceipt);
            window.ApplyStoreWorkflowPreferences(result);
            window.ApplyStoreStickerPreference(App.IsProductionLivePreview && window.settings.DeploymentPreviewAutoPrintStickerOverride is { } stickerPreviewOverride ? stickerPreviewOverride : result.AutoPrintSticker);
        }
        // The station status shows the location and user names upper-cased and joined by " / ".
        window.StationStatus = OrderInputPolicy.Uppercase(result.LocationName) + " / " + OrderInputPolicy.Uppercase(result.UserName);
        window.FooterLeft = "Logged in as " + result.UserName;
    }

    /// <summary>
    /// Shows a blocking message with title, message and resolution text. The texts are set before
    /// the flag so the overlay shows them as soon as it becomes visible.
    /// </summary>
    internal static void ShowLoginBlockOverlay(this MainWindow window, string title, string message, string resolution)
    {
        window.LoginBlockTitle = title;
        window.LoginBlockMessage = message;
        window.LoginBlockResolution = resolution;
        window.showLoginBlockOverlay = true;
        window.OnPropertyChanged(nameof(window.LoginBlockOverlayVisibility));
    }

    internal static void CloseLoginBlockOverlay(this MainWindow window)
    {
        window.showLoginBlockOverlay = false;
        window.OnPropertyChanged(nameof(window.LoginBlockOverlayVisibility));
    }

    /// <summary>
    /// Checks the entered manager PIN with the server and runs the action for the overlay's
    /// purpose. The purpose, line key and request version are captured before the await, and a
    /// result that no longer matches the current overlay is dropped.
    /// </summary>
    internal static async Task SubmitManagerPinAsync(this MainWindow window)
    {
        // The re-entry guard stops double submission while a check is running and ignores a submit
        // arriving after the overlay closed.
        if (window.settingsPinSubmitting || !window.showSettingsPinOverlay)
        {
            return;
        }

        string purpose = window.settingsPinPurpose;
        string drawerReasonCode = string.Empty;
        string drawerReasonLabel = string.Empty;
        string drawerReasonNote = string.Empty;
        // The reason is checked for the cash drawer purpose only, and before the PIN, so a bad
        // reason is reported without a server call. The normalised code, label and note are sent
        // with the verification.
        if (purpose == "cash_drawer"
            && !CashDrawerReasonPolicy.TryNormalize(window.CashDrawerReasonText, out drawerReasonCode, out drawerReasonLabel, out drawerReasonNote, out var reasonError))
        {
            window.SettingsPinMessage = reasonError;
            return;
        }
        // The PIN is trimmed and must be exactly 4 characters. Digit checking is left to the
        // server.
        string entered = window.SettingsPinEntryText.Trim();
        if (entered.Length != 4)
        {
            window.SettingsPinMessage = "Manager PIN must be exactly 4 digits.";
            return;
        }
        // While the local drawer block is active, a cash drawer request stops here, before any
        // server call.
        if (purpose == "cash_drawer" && window.ManualCashDrawerAccessBlocked)
        {
            window.SettingsPinMessage = "Manual drawer access is temporarily blocked. Try again in 5 minutes.";
            return;
        }

        // Key and version are captured before the await, because the overlay may be closed or
        // reopened while verification runs.
        string? requestedInvoiceLineKey = window.settingsPinInvoiceLineKey;
        int requestVersion = window.settingsPinRequestVersion;
        // The submitting flag is set before the await, and the finally block clears it on every
        // path, including the stale-result return.
        window.settingsPinSubmitting = true;
        window.SettingsPinMessage = "Checking manager PIN...";
        window.OnPropertyChanged(nameof(window.SettingsPinSubmitText));
        try
        {
            var verification = await window.api.VerifyManagerPinAsync(
                entered,
                purpose,
                window.lifetime.Token,
                drawerReasonCode,
                drawerReasonNote);
            // A rejected PIN is thrown so the shared catch shows the message and, for cash drawer,
            // counts the failure.
            if (!verification.Ok)
            {
                throw new InvalidOperationException(verification.Message);
            }

            // Stale check: the overlay must still be open with the same purpose and version. If
            // not, the accepted PIN is not used and the overlay is left as it is.
            if (!window.showSettingsPinOverlay
                || !string.Equals(purpose, window.settingsPinPurpose, StringComparison.Ordinal)
                || requestVersion != window.settingsPinRequestVersion)
            {
                return;
            }

            // Closing the overlay bumps the version, so the checks above had to run before this
            // line.
            window.CloseSettingsPinOverlay();
            if (purpose == "cash_drawer")
            {
                // A successful manager check resets the failure counter and the block deadline
                // before the drawer opens.
                window.manualCashDrawerPinFailures = 0;
                window.manualCashDrawerBlockedUntil = DateTimeOffset.MinValue;
                await window.OpenCashDrawerAuthorizedAsync(drawerReasonCode, drawerReasonLabel, drawerReasonNote);
                return;
            }
            if (purpose == "invoice_price_override")
            {
                // The price override is granted only if the edit view is still open on a
                // price-locked line whose key equals the key captured when the overlay opened. Any
                // change since then gives a footer message and no unlock.
                if (!window.showInvoiceEdit
                    || window.editingInvoiceLine?.PriceLocked != true
                    || string.IsNullOrWhiteSpace(requestedInvoiceLineKey)
                    || !string.Equals(window.editingInvoiceLine.Key, requestedInvoiceLineKey, StringComparison.Ordinal))
                {
                    window.FooterRight = "The invoice item changed before manager authorization completed. Open it and try again.";
                    return;
                }

                // The authorization is stored on the window, and the price box's read-only state,
                // visuals and unlock command are refreshed from it.
                window.invoiceEditPriceOverrideAuthorized = true;
                window.OnPropertyChanged(nameof(window.InvoiceEditPriceReadOnly));
                window.OnPropertyChanged(nameof(window.InvoiceEditPriceLockVisibility));
                window.OnPropertyChanged(nameof(window.InvoiceEditPriceOverrideActiveVisibility));
                window.OnPropertyChanged(nameof(window.InvoiceEditPriceBackground));
                window.OnPropertyChanged(nameof(window.InvoiceEditPriceBorderBrush));
                window.RefreshInvoicePriceUnlockCommandState();
                // The log line records the manager id and the line key. A missing order or server
                // item id is written as 0 through GetValueOrDefault.
                FileLogger.Info($"Manager {verification.ManagerUserId} authorized one-time invoice price override. Order={window.activeOrderId.GetValueOrDefault()}; Line={window.editingInvoiceLine.ServerItemId.GetValueOrDefault()}; Key={window.editingInvoiceLine.Key}.");
                window.FooterRight = verification.ManagerName + " unlocked " + window.editingInvoiceLine.Name + " for this invoice edit only.";
                // Focus and select-all are queued at ContextIdle, so the price box has become
                // editable before the user types over the value.
                _ = window.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
                {
                    window.InvoiceEditPriceBox?.Focus();
                    Keyboard.Focus(window.InvoiceEditPriceBox);
                    window.InvoiceEditPriceBox?.SelectAll();
                });
                return;
            }

            // The settings purpose shows the settings screen first, then reloads payment setup
            // without awaiting it.
            window.ShowSettings();
            _ = window.RefreshPaymentSetupForSettingsAsync();
        }
        catch (OperationCanceledException) when (window.lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // The message from any failure, including a server rejection, is shown in the overlay,
            // which stays open for another try.
            window.SettingsPinMessage = ex.Message;
            if (purpose == "cash_drawer")
            {
                // Local lockout: the third failed drawer attempt in a row, or a server message
                // containing "temporarily blocked", sets a 5-minute block from now and resets the
                // counter. Failures 1 and 2 only show the message.
                window.manualCashDrawerPinFailures++;
                if (window.manualCashDrawerPinFailures >= 3 || ex.Message.Contains("temporarily blocked", StringComparison.OrdinalIgnoreCase))
                {
                    window.manualCashDrawerPinFailures = 0;
                    window.manualCashDrawerBlockedUntil = DateTimeOffset.UtcNow.AddMinutes(5);
                    window.SettingsPinMessage = "Too many incorrect attempts. Manual drawer access is blocked for 5 minutes.";
                    window.RefreshHeaderOperationsState();
                    // The release is started without awaiting and receives the exact deadline just
                    // set.
                    _ = window.ReleaseManualCashDrawerBlockAsync(window.manualCashDrawerBlockedUntil);
                }
            }
        }
        finally
        {
            window.settingsPinSubmitting = false;
            window.OnPropertyChanged(nameof(window.SettingsPinSubmitText));
        }
    }

    /// <summary>
    /// Reloads payment setup and then rebuilds settings only if the user is still on the settings
    /// screen, so someone who has navigated away is not pulled back.
    /// </summary>
    internal static async Task RefreshPaymentSetupForSettingsAsync(this MainWindow window)
    {
        await window.LoadPaymentSetupAsync();
        if (window.currentScreen == "settings")
            window.ShowSettings();
    }

    /// <summary>
    /// Opens the password form. The three password fields are cleared on every entry, so no earlier
    /// input stays on the screen.
    /// </summary>
    internal static void ShowPasswordSettings(this MainWindow window)
    {
        window.currentScreen = "password-update";
        window.HeaderEyebrow = "Security";
        window.HeaderTitle = "Update Password";
        window.ScreenTitle = "Change password";
        window.ScreenSubtitle = "Updates the online password, then refreshes the secured local login verifier.";
        window.CurrentPasswordText = string.Empty;
        window.NewPasswordText = string.Empty;
        window.ConfirmPasswordText = string.Empty;
        window.PrimaryButtonText = "Update Password";
        window.showInput = false;
        window.showInvoice = false;
        window.Cards.Clear();
        ShellPresentationController.RefreshShell(window, true);
    }
    /// <summary>
    /// When required is true, this is the first-sign-in PIN setup that a sign-in or
    /// SwitchStaffUserAsync opens when the server reports MustChangePin. The flag records that
    /// this setup must be completed.
    /// </summary>
    internal static void ShowStaffPinChange(this MainWindow window, bool required = false)
    {
        // The role check is an exact "admin" match against the lower-cased stored role. It picks
        // the manager-PIN or login-PIN wording.
        bool admin = window.currentUserRole == "admin";
        window.completingRequiredStaffPinChange = required;
        // Distinct screen ids separate the required first-sign-in setup from an ordinary PIN
        // change.
        window.currentScreen = required ? "staff-pin-required" : "staff-pin";
        window.HeaderEyebrow = required ? "First sign-in" : "Security";
        window.HeaderTitle = admin ? "Manager PIN" : "Login PIN";
        window.ScreenTitle = required ? (admin ? "Create your manager PIN" : "Create your login PIN") : (admin ? "Change your manager PIN" : "Change your login PIN");
        window.ScreenSubtitle = "Use exactly four digits. The same PIN cannot belong to another user at this location.";
        window.CurrentPasswordText = string.Empty; window.NewPasswordText = string.Empty; window.ConfirmPasswordText = string.Empty;
        window.showInput = false; window.showInvoice = false; window.Cards.Clear(); ShellPresentationController.RefreshShell(window, true);
    }
}
