/*
 * Runs the first-device-setup wizard and two related device pickers on the main window. Each Show
 * method rewrites the window's shared screen state: current screen key, header texts, column count
 * and card list. It then calls RefreshShell(true), and every card carries an id string and, where
 * needed, a payload. The header labels number the steps, with printers first, then drawer,
 * sticker, optional terminal and team. The total is 6 or 7 depending on whether the store has
 * active terminals. A detected drawer waits in firstSetupDrawerCandidate until the operator
 * confirms it, and only then is it written to settings. Technicians are created through an overlay
 * whose fields are reset and re-announced to bindings by the helpers near the end.
 */
namespace MelreVo;

/// <summary>
/// Every member is a static extension method on MainWindow, so this class holds no state of its
/// own; all reads and writes go to the window's fields.
/// </summary>
internal static class FirstDeviceSetupController {
    /// <summary>
    /// Step 1 of the wizard. It offers one card per printer kind plus a card to move on to drawer
    /// detection.
    /// </summary>
    internal static void ShowFirstSetupPrinters(this MainWindow __mainWindow) {
        __mainWindow.currentScreen = "first-setup-printers";
        // Resets any return target left behind by an earlier ShowPrinterPicker call, so this
        // wizard screen starts without one.
        __mainWindow.printerSelectionReturnScreen = "";
        // The denominator comes from FirstSetupStepTotal, so it reads "1 of 7" when the store has
        // active terminals and "1 of 6" otherwise.
        __mainWindow.HeaderEyebrow = $"Device setup - 1 of {__mainWindow.FirstSetupStepTotal()}";
        __mainWindow.HeaderTitle = "Assign Printers";
        __mainWindow.ScreenTitle = "Choose this station's printers";
        __mainWindow.ScreenSubtitle = "Set invoice, receipt, and End of Day output now. Windows Default is valid and can be changed later in Settings.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        // Cleared before adding so the list holds only this screen's cards, in the order added.
        __mainWindow.Cards.Clear();
        // The kind strings "invoice", "receipt" and "report" are the same keys that
        // PrinterKindIcon and PrinterKindTitle switch on; any other string falls to the invoice
        // entry in those helpers.
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "first-setup-printer-invoice", "Invoice Printer", __mainWindow.PrinterSelectionSubtitle("invoice", "invoice printer"), "Invoice", __mainWindow.red, PrinterKindIcon("invoice")));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "first-setup-printer-receipt", "Receipt Printer", __mainWindow.PrinterSelectionSubtitle("receipt", "receipt printer"), "Receipt", __mainWindow.green, PrinterKindIcon("receipt")));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "first-setup-printer-report", "EOD / Report Printer", __mainWindow.PrinterSelectionSubtitle("report", "report printer"), "EOD", __mainWindow.blue, PrinterKindIcon("report")));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "first-setup-printers-next", "Next: Detect Drawer", "Printer assignments are saved on this PC. Continue to optional automatic cash-drawer detection.", "Next", __mainWindow.purple, "\uE72A"));
        // Called last, after every field and card for this screen has been set.
        __mainWindow.RefreshShell(true);
    }

    /// <summary>
    /// Step 2. It offers detect, skip and manual choices, plus a status card that shows the last
    /// detection or confirmation message.
    /// </summary>
    internal static void ShowFirstSetupDrawer(this MainWindow __mainWindow) {
        __mainWindow.currentScreen = "first-setup-drawer";
        __mainWindow.HeaderEyebrow = $"Device setup - 2 of {__mainWindow.FirstSetupStepTotal()}";
        __mainWindow.HeaderTitle = "Detect Drawer";
        __mainWindow.ScreenTitle = "Detect and verify this workstation's cash drawer";
        __mainWindow.ScreenSubtitle = "PitPro checks APG 554A USB hardware first, then registered OPOS devices. It sends one open command and saves only after you confirm the correct drawer opened.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "first-setup-drawer-detect", "Detect Drawer", "Find one supported drawer, send one controlled open command, and ask you to confirm the result.", "Detect", __mainWindow.green, "\uE8C7"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "first-setup-drawer-skip", "Skip Drawer Setup", "Continue without changing cash-drawer settings. You can configure it later in Settings.", "Optional", __mainWindow.slate, "\uE73E"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "first-setup-drawer-manual", "Choose Manually", "Use printer, OPOS, APG USB, or serial settings when automatic detection is unavailable or ambiguous.", "Advanced", __mainWindow.blue, "\uE713"));
        // The null-conditional compared with true treats a null CashDrawer the same as a disabled
        // one. Both show "Not configured" in orange; only a non-null drawer with Enabled set shows
        // "Configured" in green.
        __mainWindow.Cards.Add(ProductPageController.InfoCard(__mainWindow, "first-setup-drawer-status", "Detection Status", __mainWindow.firstSetupDrawerMessage, __mainWindow.settings.CashDrawer?.Enabled == true ? "Configured" : "Not configured", __mainWindow.settings.CashDrawer?.Enabled == true ? __mainWindow.green : __mainWindow.orange, "\uE946"));
        __mainWindow.RefreshShell(true);
    }

    /// <summary>
    /// Finds exactly one drawer and sends it one open command. On success it shows the confirmation
    /// screen; on any failure it returns to the drawer screen. Nothing is saved here: the candidate
    /// is kept in firstSetupDrawerCandidate for ConfirmFirstSetupDrawer to save.
    /// </summary>
    internal static async Task DetectFirstSetupDrawerAsync(this MainWindow __mainWindow) {
        // Cleared first so a candidate from an earlier run cannot survive a failed run and be
        // confirmed later.
        __mainWindow.firstSetupDrawerCandidate = null;
        CashDrawerDiscovery? discovery = null;
        CashDrawerResult? result = null;
        // These locals are captured by the lambda and read after it, so the code below can tell
        // whether the lambda reached its last statement.
        bool testCommandSent = false;
        // All detection and testing happens inside this busy wrapper. The code after it never
        // relies on an exception reaching this method; it checks testCommandSent and result
        // instead.
        await __mainWindow.WithBusyAsync("Detecting cash drawer", async () => {
            // An already enabled drawer becomes the candidate directly, and discovery is skipped.
            if (__mainWindow.settings.CashDrawer?.Enabled == true) {
                // The requested test command is sent after these branches so first
                // setup exercises the already configured drawer exactly once.
                __mainWindow.firstSetupDrawerCandidate = __mainWindow.settings.CashDrawer;
            } else {
                // Discovery gets a fixed settings record. The USB candidate built below differs
                // from it only in its driver string.
                discovery = await __mainWindow.cashDrawerService.DiscoverAsync(
                    new CashDrawerSettings(
                        true, true, "epson-escpos-pin2",
                        "", "", "", 9600,
                        8, "None", "One", "None",
                        "", 100, 500, 3000),
                    __mainWindow.lifetime.Token);
                // A null device list is treated as empty. The USB list is checked before the
                // logical device names. With 0 USB devices and 1 logical name, the logical name
                // wins. With 0 USB devices and 2 names, it throws. With 2 USB devices, it throws
                // before the names are looked at.
                IReadOnlyList<string> apgUsb = discovery.ApgUsb554ADevices ?? [];
                // Exactly one USB device gives a candidate that carries the USB driver string and
                // no device name.
                if (apgUsb.Count == 1) {
                    __mainWindow.firstSetupDrawerCandidate = new CashDrawerSettings(
                        true, true, "apg-usbpro-554a-hid",
                        "", "", "", 9600,
                        8, "None", "One", "None",
                        "", 100, 500, 3000);
                } else if (apgUsb.Count > 1) {
                    // Throwing leaves testCommandSent false and the candidate null, so the failure
                    // path below runs and no open command is sent.
                    throw new InvalidOperationException("More than one APG USBPro 554A was detected. Choose the drawer manually.");
                } else if (discovery.OposLogicalDeviceNames.Count == 1) {
                    // The single registered logical name becomes the candidate's fifth argument.
                    // The driver string is picked by a case-insensitive substring test on that
                    // name: a name containing the checked tag gets the specific driver, and any
                    // other name gets "generic-opos".
                    string logicalName = discovery.OposLogicalDeviceNames[0];
                    __mainWindow.firstSetupDrawerCandidate = new CashDrawerSettings(
                        true, true,
                        logicalName.Contains("APG", StringComparison.OrdinalIgnoreCase) ? "apg-usbpro-554a-opos" : "generic-opos",
                        "", logicalName, "", 9600,
                        8, "None", "One", "None",
                        "", 100, 500, 3000);
                } else if (discovery.OposLogicalDeviceNames.Count > 1) {
                    throw new InvalidOperationException("More than one OPOS cash drawer is registered. Choose the drawer manually.");
                } else {
                    // Reached only when both lists are empty. The message offers manual choice or
                    // skip because this step is optional.
                    throw new InvalidOperationException("No automatically identifiable APG USB or OPOS drawer was found. Choose manually or skip this optional step.");
                }
            }
            // The null-forgiving operator holds here: the enabled branch set the candidate from a
            // non-null CashDrawer, and every other branch either set it or threw.
            result = await __mainWindow.cashDrawerService.OpenAsync(__mainWindow.firstSetupDrawerCandidate!, __mainWindow.lifetime.Token);
            // The test passes when either the command was sent or the status is OpenConfirmed. For
            // example, CommandSent false with status OpenConfirmed passes, but CommandSent false
            // with any other status throws the result's message. A null result throws the fallback
            // text.
            if (result is null || (!result.CommandSent && result.Status != CashDrawerStatus.OpenConfirmed)) throw new InvalidOperationException(result?.Message ?? "The detected drawer could not be tested.");
            // Set only as the lambda's final statement, so it is true only when discovery and the
            // open test both succeeded.
            testCommandSent = true;
        });
        // result is checked too because result.Message is used below. The candidate is cleared so
        // the confirmation handler finds nothing to save.
        if (!testCommandSent || __mainWindow.firstSetupDrawerCandidate is null || result is null) {
            __mainWindow.firstSetupDrawerCandidate = null;
            // The failure text shown on the drawer screen is whatever FooterRight holds after the
            // busy wrapper returns.
            __mainWindow.firstSetupDrawerMessage = __mainWindow.FooterRight;
            __mainWindow.ShowFirstSetupDrawer();
            return;
        }
        // The candidate stays set on this path, so ConfirmFirstSetupDrawer can save it.
        __mainWindow.ShowFirstSetupDrawerConfirmation(result.Message);
    }

    /// <summary>
    /// Still numbered as step 2. It asks whether the drawer opened and shows the test message
    /// without saving anything.
    /// </summary>
    internal static void ShowFirstSetupDrawerConfirmation(this MainWindow __mainWindow, string message) {
        __mainWindow.currentScreen = "first-setup-drawer-confirm";
        __mainWindow.HeaderEyebrow = $"Device setup - 2 of {__mainWindow.FirstSetupStepTotal()}";
        __mainWindow.HeaderTitle = "Confirm Drawer";
        __mainWindow.ScreenTitle = "Did the correct cash drawer open?";
        __mainWindow.ScreenSubtitle = "PitPro will save and enable this drawer only after your confirmation.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "first-setup-drawer-confirm-yes", "Yes, Drawer Opened", "Save this detected drawer for cash payments, Pay In, and Pay Out on this workstation.", "Confirm", __mainWindow.green, "\uE73E"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "first-setup-drawer-confirm-no", "No, It Did Not Open", "Do not save the detected configuration. Return to detection and manual options.", "Do not save", __mainWindow.red, "\uE711"));
        // Reuses the drawer screen's skip id, so skipping from either screen shares one id.
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "first-setup-drawer-skip", "Skip Drawer Setup", "Do not save the detected configuration. Continue setup without a drawer.", "Optional", __mainWindow.slate, "\uE73E"));
        __mainWindow.Cards.Add(ProductPageController.InfoCard(__mainWindow, "first-setup-drawer-test-result", "Test Result", message, "Awaiting confirmation", __mainWindow.blue, "\uE946"));
        __mainWindow.RefreshShell(true);
    }

    /// <summary>
    /// Saves the pending candidate as the station's drawer and moves on to sticker calibration. A
    /// null candidate, such as after a failed detection or a second confirm, returns to the drawer
    /// screen with an explanation instead.
    /// </summary>
    internal static void ConfirmFirstSetupDrawer(this MainWindow __mainWindow) {
        if (__mainWindow.firstSetupDrawerCandidate is null) {
            __mainWindow.firstSetupDrawerMessage = "No detected drawer is waiting for confirmation. Detect again or choose manually.";
            __mainWindow.ShowFirstSetupDrawer();
            return;
        }
        // The with-expression builds a new settings record with only CashDrawer replaced. It is
        // assigned before Save so the saved record includes the drawer.
        __mainWindow.settings = __mainWindow.settings with { CashDrawer = __mainWindow.firstSetupDrawerCandidate };
        AppSettingsLoader.Save(__mainWindow.settings);
        __mainWindow.firstSetupDrawerMessage = "Cash drawer detected, opened, confirmed, and saved for this workstation.";
        // Cleared after saving, so a repeated confirm hits the null guard above rather than saving
        // again.
        __mainWindow.firstSetupDrawerCandidate = null;
        __mainWindow.FooterRight = __mainWindow.firstSetupDrawerMessage;
        __mainWindow.ShowFirstSetupStickerCalibration();
    }

    /// <summary>
    /// Step 3. It shows the sticker printer choice, a link to the design studio and a summary of
    /// the current label profile.
    /// </summary>
    internal static void ShowFirstSetupStickerCalibration(this MainWindow __mainWindow) {
        __mainWindow.currentScreen = "first-setup-sticker";
        __mainWindow.printerSelectionReturnScreen = "";

        // Read once and used for the width, height, gap and stock-type text in the profile card
        // below.
        var profile = __mainWindow.CurrentStickerMediaProfile();
        __mainWindow.HeaderEyebrow = $"Device setup - 3 of {__mainWindow.FirstSetupStepTotal()}";
        __mainWindow.HeaderTitle = "Sticker Calibration";
        __mainWindow.ScreenTitle = "Fit oil-service stickers to this store's label stock";
        __mainWindow.ScreenSubtitle = "Assign the sticker printer, review the physical label size and safe margins, then save or test-print the design before continuing.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "first-setup-sticker-printer", "Sticker Printer", __mainWindow.PrinterSelectionSubtitle("sticker", "sticker printer"), "Printer", __mainWindow.red, PrinterKindIcon("sticker")));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "first-setup-sticker-calibrate", "Review & Calibrate", "Open the visual sticker studio to adjust size, gap, margins, preprinted header, and workstation feed alignment.", "Design", __mainWindow.green, "\uE790"));
        // Preprinted chooses between the "preprinted stock" and "blank stock" wording; the three
        // numbers go through FormatProfileNumber.
        __mainWindow.Cards.Add(ProductPageController.InfoCard(__mainWindow, "first-setup-sticker-profile", "Current Label Profile", $"{MainWindow.FormatProfileNumber(profile.WidthInches)} in W x {MainWindow.FormatProfileNumber(profile.LabelHeightInches)} in H - {MainWindow.FormatProfileNumber(profile.GapInches)} in gap - {(profile.Preprinted ? "preprinted stock" : "blank stock")}", "Store", __mainWindow.blue, "\uE946"));
        // The next-card wording depends on whether a terminal step follows, using the same test as
        // the step total.
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "first-setup-sticker-next", "Use This Design & Continue", __mainWindow.FirstSetupHasStoreTerminals() ? "Continue to choose this workstation's preferred card terminal." : "The current store design and this PC's printer alignment remain editable later in Settings.", "Next", __mainWindow.purple, "\uE72A"));
        __mainWindow.RefreshShell(true);
    }


    /// <summary>
    /// The extra step is the terminal step. Without active terminals the labels run printers 1,
    /// drawer 2, sticker 3, team 4, complete 6 of 6. With terminals the terminal takes 4, team
    /// becomes 5, and complete reads 7 of 7.
    /// </summary>
    internal static int FirstSetupStepTotal(this MainWindow __mainWindow) => __mainWindow.FirstSetupHasStoreTerminals() ? 7 : 6;

    /// <summary>
    /// True when the active terminal list has at least one entry. It is re-evaluated on every call,
    /// so labels follow the current list.
    /// </summary>
    internal static bool FirstSetupHasStoreTerminals(this MainWindow __mainWindow) => __mainWindow.ActiveValorTerminals().Count > 0;

    /// <summary>
    /// Optional step 4, shown when the store has active terminals. The first card clears the
    /// station default; one card follows per active terminal.
    /// </summary>
    internal static void ShowFirstSetupTerminal(this MainWindow __mainWindow) {
        __mainWindow.currentScreen = "first-setup-terminal";
        __mainWindow.HeaderEyebrow = $"Device setup - 4 of {__mainWindow.FirstSetupStepTotal()}";
        __mainWindow.HeaderTitle = "Card Terminal";
        __mainWindow.ScreenTitle = "Choose this workstation's preferred terminal";
        __mainWindow.ScreenSubtitle = "This step appears because enabled terminals are assigned to this store. You can choose one now or require staff to choose during each card checkout.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        __mainWindow.Cards.Add(ProductPageController.MenuCard(
            __mainWindow, "first-setup-terminal-clear", "Ask at Checkout",
            "Do not save a preferred terminal on this workstation. When multiple terminals are available, card checkout will ask which one to use.",
            "No default", __mainWindow.slate, "\uE711"));
        // Every terminal card shares one id and carries the terminal object as its payload, so
        // only the payload tells the cards apart.
        foreach (var terminal in __mainWindow.ActiveValorTerminals()) __mainWindow.Cards.Add(new ActionCard {
            Id = "first-setup-terminal-select", Title = terminal.Name,
            Subtitle = ProductNavigationPolicy.CompactJoin(terminal.RuntimeIdentifier, terminal.Environment),
            Meta = PaymentMethodPresentation.TerminalStatusLabel(terminal), Icon = "\uE8C7",
            Accent = __mainWindow.settings.DefaultPaymentTerminalId == terminal.Id ? __mainWindow.green : terminal.IsOnline ? __mainWindow.blue : __mainWindow.orange,
            IsSelected = __mainWindow.settings.DefaultPaymentTerminalId == terminal.Id, Payload = terminal
        });
        __mainWindow.RefreshShell(true);
    }

    /// <summary>
    /// Team step. It lists the technicians created so far and offers add and continue cards.
    /// </summary>
    internal static void ShowFirstSetupTechs(this MainWindow __mainWindow) {
        __mainWindow.currentScreen = "first-setup-techs";
        // The step number shifts with the terminal step: "5 of 7" with terminals, "4 of 6"
        // without.
        __mainWindow.HeaderEyebrow = $"Device setup - {(__mainWindow.FirstSetupHasStoreTerminals() ? 5 : 4)} of {__mainWindow.FirstSetupStepTotal()}";
        __mainWindow.HeaderTitle = "Store Team";
        __mainWindow.ScreenTitle = "Optional technician accounts";
        __mainWindow.ScreenSubtitle = "Add one or more technicians now, or finish setup without adding anyone. Usernames are generated by PitPro POS and PINs must be unique at this location.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "first-setup-tech-add", "Add Technician", "Create a store technician with a six-digit username and four-digit PIN.", "Optional", __mainWindow.green, "\uE710"));
        // One card per created technician, showing the PIN kept in memory. The list grows across
        // overlay sessions until FinishFirstDeviceSetupAsync clears it.
        foreach (var created in __mainWindow.firstSetupCreatedTechs) __mainWindow.Cards.Add(ProductPageController.MenuCard(
            __mainWindow, "first-setup-tech-created", created.Account.Name,
            "Username " + created.Account.Username + " · PIN " + created.Pin, "Created", __mainWindow.blue, "\uE77B"));
        // With zero technicians the finish card reads as a skip; otherwise it reports the count,
        // for example "2 technician account(s) created."
        __mainWindow.Cards.Add(ProductPageController.MenuCard(
            __mainWindow, "first-setup-tech-finish",
            __mainWindow.firstSetupCreatedTechs.Count == 0 ? "Skip Team Setup" : "Continue",
            __mainWindow.firstSetupCreatedTechs.Count == 0
                ? "Technicians can be added later. Continue to choose this store's preferred product brands."
                : $"{__mainWindow.firstSetupCreatedTechs.Count} technician account(s) created. Continue to preferred brands.",
            "Next", __mainWindow.purple, "\uE73E"));
        __mainWindow.RefreshShell(true);
    }

    /// <summary>
    /// Final summary screen. The eyebrow uses the total for both numbers, so it reads "6 of 6" or
    /// "7 of 7".
    /// </summary>
    internal static void ShowFirstSetupComplete(this MainWindow __mainWindow) {
        __mainWindow.currentScreen = "first-setup-complete";
        __mainWindow.HeaderEyebrow = $"Device setup - {__mainWindow.FirstSetupStepTotal()} of {__mainWindow.FirstSetupStepTotal()}";
        __mainWindow.HeaderTitle = "All Caught Up";
        __mainWindow.ScreenTitle = "This workstation is ready";
        __mainWindow.ScreenSubtitle = "Registration, printers, optional cash drawer, sticker calibration, store team, and preferred product brands are ready.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        __mainWindow.Cards.Add(ProductPageController.InfoCard(__mainWindow, "first-setup-printers-ready", "Printers Ready", "Invoice, receipt, EOD, and sticker printer choices are saved locally for this PC.", "Complete", __mainWindow.green, "\uE946"));
        // Uses the same Enabled test as the drawer screen: a null or disabled drawer is reported
        // as skipped.
        __mainWindow.Cards.Add(ProductPageController.InfoCard(
            __mainWindow, "first-setup-drawer-ready", "Cash Drawer",
            __mainWindow.settings.CashDrawer?.Enabled == true ? "A detected and operator-confirmed cash drawer is enabled for this workstation." : "Drawer setup was skipped. Payment remains available and a drawer can be configured later.",
            __mainWindow.settings.CashDrawer?.Enabled == true ? "Ready" : "Skipped", __mainWindow.settings.CashDrawer?.Enabled == true ? __mainWindow.green : __mainWindow.slate, "\uE946"));
        __mainWindow.Cards.Add(ProductPageController.InfoCard(__mainWindow, "first-setup-sticker-ready", "Sticker Design Ready", "The store label design and this PC's feed alignment are ready and remain editable in Settings.", "Complete", __mainWindow.purple, "\uE946"));
        // The terminal card appears only when the terminal step was part of this run.
        if (__mainWindow.FirstSetupHasStoreTerminals()) __mainWindow.Cards.Add(ProductPageController.InfoCard(
            __mainWindow, "first-setup-terminal-ready", "Card Terminal Ready", __mainWindow.CurrentStationTerminalLabel(),
            __mainWindow.settings.DefaultPaymentTerminalId > 0 ? "Preferred" : "Ask at checkout", __mainWindow.red, "\uE946"));
        __mainWindow.Cards.Add(ProductPageController.InfoCard(
            __mainWindow, "first-setup-team-ready", "Store Team Ready",
            __mainWindow.firstSetupCreatedTechs.Count == 0 ? "No technicians were added during setup." : $"{__mainWindow.firstSetupCreatedTechs.Count} technician account(s) created.",
            "Complete", __mainWindow.blue, "\uE946"));
        // A count of zero reads as showing all brands rather than as an error.
        __mainWindow.Cards.Add(ProductPageController.InfoCard(
            __mainWindow, "first-setup-brands-ready", "Preferred Brands Ready",
            __mainWindow.firstSetupPreferredBrandCount == 0 ? "All available brands will be shown for this store." : $"{__mainWindow.firstSetupPreferredBrandCount} preferred brand(s) will be prioritized for this store.",
            "Complete", __mainWindow.green, "\uE946"));
        __mainWindow.Cards.Add(ProductPageController.InfoCard(__mainWindow, "first-setup-help", "Change Anything Later", "Printer, sticker, and preferred-brand controls remain available in Settings. Technician accounts remain available to the owner.", "Flexible", __mainWindow.slate, "\uE946"));
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "first-setup-complete-continue", "Continue to PitPro POS", "Open the normal workstation and begin serving customers.", "Start", __mainWindow.red, "\uE768"));
        __mainWindow.RefreshShell(true);
    }

    /// <summary>
    /// Resets the overlay to an empty form. firstSetupTechCreated is set false so the primary
    /// action creates a technician rather than starting a new form.
    /// </summary>
    internal static void OpenFirstSetupTechOverlay(this MainWindow __mainWindow) {
        __mainWindow.firstSetupTechCreated = false;
        __mainWindow.FirstSetupTechNameText = "";
        __mainWindow.FirstSetupTechPinText = "";
        __mainWindow.FirstSetupTechCredentials = "";
        __mainWindow.FirstSetupTechMessage = "Create a technician with a system-generated six-digit username and a location-unique four-digit PIN.";
        __mainWindow.showFirstSetupTechOverlay = true;
        // Required after the field changes so the bound overlay properties are re-read.
        __mainWindow.RefreshFirstSetupTechOverlay();
    }


    /// <summary>
    /// The overlay's primary button. After a successful create the same button starts a fresh form;
    /// otherwise it validates the input and calls the API.
    /// </summary>
    internal static async Task FirstSetupTechPrimaryAsync(this MainWindow __mainWindow) {
        // In the created state this just reopens a blank form for the next technician.
        if (__mainWindow.firstSetupTechCreated) { __mainWindow.OpenFirstSetupTechOverlay(); return; }
        string name = __mainWindow.FirstSetupTechNameText.Trim();
        string pin = __mainWindow.FirstSetupTechPinText.Trim();
        if (name == "") { __mainWindow.FirstSetupTechMessage = "Enter the technician's name."; return; }
        // After trimming, the PIN must be exactly four characters and each must satisfy
        // char.IsDigit. For example, "0042" passes, while "12a4" and "123" set the message and
        // return without calling the API.
        if (pin.Length != 4 || pin.Any(ch => !char.IsDigit(ch))) { __mainWindow.FirstSetupTechMessage = "Enter exactly four digits for the technician PIN."; return; }
        FirstSetupTechResult? result = null;
        await __mainWindow.WithBusyAsync("Creating technician", async () => {
            var created = await __mainWindow.api.CreateFirstSetupTechAsync(name, pin, __mainWindow.lifetime.Token);
            // A failed API result raises with the server's message before result is assigned, so
            // the check below covers it as well as an exception thrown by the call itself.
            if (!created.Ok) throw new InvalidOperationException(created.Message);
            // Assigned only after the Ok check, so a non-null result always means a successful
            // create.
            result = created;
        });
        // Any failure leaves result null and shows the footer text in the overlay; the form keeps
        // its entries.
        if (result is null) {
            __mainWindow.FirstSetupTechMessage = __mainWindow.FooterRight;
            return;
        }
        // The PIN is stored next to the API result because the team screen and credential text
        // display it.
        __mainWindow.firstSetupCreatedTechs.Add(new FirstSetupCreatedTech(result, pin));
        __mainWindow.firstSetupTechCreated = true;
        __mainWindow.FirstSetupTechMessage = result.Message;
        // The credential block combines server-returned fields with the locally entered PIN, one
        // item per line.
        __mainWindow.FirstSetupTechCredentials = $"Name: {result.Name}\nUsername: {result.Username}\nTemporary password: {result.TemporaryPassword}\nStore PIN: {pin}";
        __mainWindow.RefreshFirstSetupTechOverlay();
    }

    /// <summary>
    /// Closes the overlay and clears its fields. It then re-renders the team screen so any
    /// technician created during the session appears as a card.
    /// </summary>
    internal static void FirstSetupTechSecondary(this MainWindow __mainWindow) {
        __mainWindow.showFirstSetupTechOverlay = false;
        __mainWindow.firstSetupTechCreated = false;
        __mainWindow.FirstSetupTechNameText = "";
        __mainWindow.FirstSetupTechPinText = "";
        __mainWindow.FirstSetupTechCredentials = "";
        __mainWindow.RefreshFirstSetupTechOverlay();
        __mainWindow.ShowFirstSetupTechs();
    }


    /// <summary>
    /// Raises a change for each overlay-bound property by name. Every path that edits overlay
    /// fields calls this so bindings pick up the new values.
    /// </summary>
    internal static void RefreshFirstSetupTechOverlay(this MainWindow __mainWindow) {
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.FirstSetupTechOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.FirstSetupTechFormVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.FirstSetupTechCreatedVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.FirstSetupTechPrimaryText));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.FirstSetupTechSecondaryText));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.FirstSetupTechMessage));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.FirstSetupTechCredentials));
    }

    /// <summary>
    /// Marks setup complete in the local store, clears wizard state and hands over to normal
    /// authenticated startup.
    /// </summary>
    internal static async Task FinishFirstDeviceSetupAsync(this MainWindow __mainWindow) {
        // Runs first, so if it throws, the rest of this method is skipped and the in-memory team
        // list and return screens stay as they were.
        await __mainWindow.localStore.CompleteFirstDeviceSetupAsync(__mainWindow.lifetime.Token);
        // Drops the in-memory list, including the PINs it holds, once setup is recorded.
        __mainWindow.firstSetupCreatedTechs.Clear();
        __mainWindow.printerSelectionReturnScreen = "";
        // From here on, print-profile screens return to settings rather than to a wizard step.
        __mainWindow.printProfileReturnScreen = "settings";
        __mainWindow.FooterRight = "Workstation setup complete.";
        await __mainWindow.ContinueAuthenticatedStartupAsync();
    }

    /// <summary>
    /// Lists printers for one kind. The first entry is a "Windows Default" card whose selection
    /// carries an empty printer name; one card follows per detected printer. returnScreen is stored
    /// so the chosen card's handler can know where to go back.
    /// </summary>
    internal static void ShowPrinterPicker(this MainWindow __mainWindow, string kind, string returnScreen = "") {
        __mainWindow.printerSelectionReturnScreen = returnScreen;
        __mainWindow.currentScreen = "settings-printers";
        __mainWindow.HeaderEyebrow = "Devices";
        __mainWindow.HeaderTitle = PrinterKindTitle(kind);
        __mainWindow.ScreenTitle = "Select printer";
        __mainWindow.ScreenSubtitle = PrinterKindSubtitle(kind);
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        __mainWindow.Cards.Add(new ActionCard {
            Id = "printer-select",
            Title = "Windows Default",
            Subtitle = "Use whatever printer is selected as default on this PC.",
            Meta = "Default",
            Icon = PrinterKindIcon(kind),
            Accent = __mainWindow.slate,
            Payload = new DeviceSelection(kind, "")
        });
        // A detected printer matches the current choice by case-insensitive name comparison, so
        // "Office" and "OFFICE" count as the same selection.
        foreach (var printer in MainWindow.DetectPrinterNames()) {
            __mainWindow.Cards.Add(new ActionCard {
                Id = "printer-select",
                Title = printer,
                Subtitle = "Detected Windows printer.",
                Meta = string.Equals(printer, __mainWindow.SelectedPrinterForKind(kind), StringComparison.OrdinalIgnoreCase) ? "Selected" : "Printer",
                Icon = PrinterKindIcon(kind),
                Accent = string.Equals(printer, __mainWindow.SelectedPrinterForKind(kind), StringComparison.OrdinalIgnoreCase) ? __mainWindow.green : __mainWindow.blue,
                Payload = new DeviceSelection(kind, printer)
            });
        }
        // A count of one means only the default card was added, so no printer was detected.
        if (__mainWindow.Cards.Count == 1) __mainWindow.Cards.Add(ProductPageController.InfoCard(__mainWindow, "printer-empty", "No printers detected", "Install the printer in Windows first, then return here.", "Windows", __mainWindow.orange, "\uE946"));
        __mainWindow.RefreshShell(true);
    }


    /// <summary>
    /// Builds the station's terminal text from the saved default id and the active list. Id 5 in
    /// the list gives its name plus "preferred". Id 5 missing from the list gives the
    /// no-longer-available text. Id 0 gives text for 0, 1 or N active terminals, for example "Ask
    /// at checkout / 3 terminals available".
    /// </summary>
    internal static string CurrentStationTerminalLabel(this MainWindow __mainWindow) {
        var active = __mainWindow.ActiveValorTerminals();
        // A non-positive id means no default is saved, so the lookup is skipped.
        var preferred = __mainWindow.settings.DefaultPaymentTerminalId > 0
            ? active.FirstOrDefault(row => row.Id == __mainWindow.settings.DefaultPaymentTerminalId)
            : null;
        if (preferred is not null) return preferred.Name + " / preferred on this workstation";
        if (__mainWindow.settings.DefaultPaymentTerminalId > 0) return "Saved terminal is no longer available for this store";
        return active.Count switch {
            0 => "No active terminals assigned to this store",
            1 => active[0].Name + " / only store terminal",
            _ => $"Ask at checkout / {active.Count} terminals available"
        };
    }

    /// <summary>
    /// The settings-side terminal picker. It reloads payment setup before building cards, then
    /// lists the store's terminals whose IsActive is true.
    /// </summary>
    internal static async Task ShowCardTerminalPickerAsync(this MainWindow __mainWindow) {
        await __mainWindow.LoadPaymentSetupAsync();
        __mainWindow.currentScreen = "settings-terminals";
        __mainWindow.HeaderEyebrow = "Devices";
        __mainWindow.HeaderTitle = "Card Terminal";
        __mainWindow.ScreenTitle = "This station's card terminal";
        __mainWindow.ScreenSubtitle = "Choose the Dejavoo terminal this workstation should use first. Leave unset to choose at checkout.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = false;
        __mainWindow.CardColumns = 2;
        __mainWindow.Cards.Clear();
        __mainWindow.Cards.Add(ProductPageController.MenuCard(__mainWindow, "terminal-clear", "Ask at Checkout", "No workstation default. If the store has multiple terminals, the tech will choose one during card payment.", "Store default", __mainWindow.slate, "\uE711"));
        // Uses different card ids from the wizard's terminal screen, so choices made here and
        // there can be told apart by id.
        foreach (var terminal in __mainWindow.storeValorTerminals.Where(row => row.IsActive)) {
            __mainWindow.Cards.Add(new ActionCard {
                Id = "terminal-select", Title = terminal.Name,
                Subtitle = ProductNavigationPolicy.CompactJoin(terminal.RuntimeIdentifier, terminal.Environment),
                Meta = PaymentMethodPresentation.TerminalStatusLabel(terminal), Icon = "\uE8C7",
                Accent = __mainWindow.settings.DefaultPaymentTerminalId == terminal.Id ? __mainWindow.green : terminal.IsOnline ? __mainWindow.blue : __mainWindow.orange,
                IsSelected = __mainWindow.settings.DefaultPaymentTerminalId == terminal.Id, Payload = terminal
            });
        }
        // A count of one means only the clear card exists, so no active terminal was found.
        if (__mainWindow.Cards.Count == 1) __mainWindow.Cards.Add(ProductPageController.InfoCard(
            __mainWindow, "terminal-empty", "No active terminals",
            "Ask onboarding or siteadmin to assign and enable terminal hardware for this store.", "Store", __mainWindow.orange, "\uE946"));
        __mainWindow.RefreshShell(true);
    }


    /// <summary>
    /// Any unrecognised kind, including "invoice", falls to the invoice entry in all three helpers.
    /// </summary>
    internal static string PrinterKindTitle(string kind) => kind switch {
        "receipt" => "Receipt Printer", "sticker" => "Sticker Printer", "report" => "EOD / Report Printer", "drawer" => "Cash Drawer", _ => "Invoice Printer"
    };

    internal static string PrinterKindSubtitle(string kind) => kind switch {
        "receipt" => "Choose the receipt printer used after payment. Paper layout is configured separately.",
        "sticker" => "Choose the printer used for oil change stickers.",
        "report" => "Choose the printer used for End of Day and diagnostic reports.",
        "drawer" => "Choose the printer profile that will trigger the cash drawer.",
        _ => "Choose the printer used for customer invoices. Paper layout is configured separately."
    };

    /// <summary>
    /// The receipt and drawer kinds share the same icon glyph.
    /// </summary>
    internal static string PrinterKindIcon(string kind) => kind switch {
        "receipt" => "\uE8C7", "sticker" => "\uE8A5", "report" => "\uE9F9", "drawer" => "\uE8C7", _ => "\uE749"
    };
}
