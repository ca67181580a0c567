/*
 * Exposes the main window's form fields, overlay switches and their derived labels, colors and
 * visibilities as bindable properties. Some properties pass reads and writes straight to the
 * screen objects (LoginScreen, SecurityScreen, CustomerFormScreen, VehicleFormScreen) and keep no
 * copy of their own. Most of the others wrap a private field through Set, after the value has been
 * filtered by an OrderInputPolicy helper. The derived properties are recomputed on every read, but
 * bindings see a new value only when something raises OnPropertyChanged for them. Setters such as
 * LoginInProgress, VehicleLookupOdometerText and CreateCustomServiceEntryIsParent do this, using
 * Set's boolean result to skip work when nothing changed.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace MelreVo;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// The overlay as a whole follows showScannedVinWorkflowOverlay, while the progress and error
    /// parts below depend only on scannedVinWorkflowError.
    /// </summary>
    public Visibility ScannedVinWorkflowOverlayVisibility =>
        showScannedVinWorkflowOverlay ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Progress and error visibility are exact opposites, so inside the overlay exactly one of the
    /// two panels shows at any time.
    /// </summary>
    public Visibility ScannedVinWorkflowProgressVisibility =>
        scannedVinWorkflowError ? Visibility.Collapsed : Visibility.Visible;

    public Visibility ScannedVinWorkflowErrorVisibility =>
        scannedVinWorkflowError ? Visibility.Visible : Visibility.Collapsed;

    public string ScannedVinWorkflowVin => scannedVinWorkflowVin;
    public string ScannedVinWorkflowMessage => scannedVinWorkflowMessage;

    public Visibility InvalidBarcodeScanOverlayVisibility =>
        showInvalidBarcodeScanOverlay ? Visibility.Visible : Visibility.Collapsed;

    public string InvalidBarcodeScannedValue => invalidBarcodeScannedValue;

    public Visibility VehicleFitmentLoadingOverlayVisibility =>
        showVehicleFitmentLoadingOverlay ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Login fields pass reads and writes straight to LoginScreen, so these properties always
    /// reflect the screen's current values.
    /// </summary>
    public string UsernameText
    {
        get => LoginScreen.Username;
        set => LoginScreen.Username = value;
    }

    public string PasswordText
    {
        get => LoginScreen.Password;
        set => LoginScreen.Password = value;
    }

    public string LoginFeedbackMessage
    {
        get => LoginScreen.FeedbackMessage;
        set => LoginScreen.FeedbackMessage = value;
    }

    /// <summary>
    /// The feedback title, icon and brushes are read-only values produced by LoginScreen. The
    /// colors arrive as strings, not as Brush objects like the price prompt buttons further down.
    /// </summary>
    public Visibility LoginFeedbackVisibility => LoginScreen.FeedbackVisibility;

    public bool LoginFeedbackIsNotice
    {
        get => LoginScreen.FeedbackIsNotice;
        set => LoginScreen.FeedbackIsNotice = value;
    }

    public string LoginFeedbackTitle => LoginScreen.FeedbackTitle;
    public string LoginFeedbackIcon => LoginScreen.FeedbackIcon;
    public string LoginFeedbackBorderBrush => LoginScreen.FeedbackBorderBrush;
    public string LoginFeedbackBackground => LoginScreen.FeedbackBackground;
    public string LoginFeedbackIconBackground => LoginScreen.FeedbackIconBackground;
    public string LoginFeedbackTitleBrush => LoginScreen.FeedbackTitleBrush;
    public string LoginFeedbackMessageBrush => LoginScreen.FeedbackMessageBrush;

    /// <summary>
    /// The setter returns early when the value is unchanged. On a real change it raises
    /// notifications for LoginControlsEnabled and LoginButtonText, whose values depend on the
    /// in-progress state.
    /// </summary>
    public bool LoginInProgress
    {
        get => LoginScreen.IsInProgress;
        internal set
        {
            if (LoginScreen.IsInProgress == value) return;
            LoginScreen.IsInProgress = value;
            OnPropertyChanged(nameof(LoginControlsEnabled));
            OnPropertyChanged(nameof(LoginButtonText));
        }
    }

    public bool LoginControlsEnabled => LoginScreen.ControlsEnabled;

    /// <summary>
    /// The change-password fields are backed by SecurityScreen's CurrentSecret, NewSecret and
    /// ConfirmSecret.
    /// </summary>
    public string CurrentPasswordText
    {
        get => SecurityScreen.CurrentSecret;
        set => SecurityScreen.CurrentSecret = value;
    }

    public string NewPasswordText
    {
        get => SecurityScreen.NewSecret;
        set => SecurityScreen.NewSecret = value;
    }

    public string ConfirmPasswordText
    {
        get => SecurityScreen.ConfirmSecret;
        set => SecurityScreen.ConfirmSecret = value;
    }

    /// <summary>
    /// The setter stores at most the first four characters of OrderInputPolicy.DigitsOnly's result.
    /// For example, a filtered result of "12345" is stored as "1234".
    /// </summary>
    public string SettingsPinEntryText
    {
        get => settingsPinEntryText;
        set
        {
            var digits = OrderInputPolicy.DigitsOnly(value);
            Set(ref settingsPinEntryText, digits.Length <= 4 ? digits : digits[..4]);
        }
    }

    public string SettingsPinMessage
    {
        get => settingsPinMessage;
        set => Set(ref settingsPinMessage, value);
    }

    /// <summary>
    /// A null value becomes "" and longer text is cut to its first 160 characters before Set runs.
    /// For example, a 200-character reason keeps only characters 0 to 159.
    /// </summary>
    public string CashDrawerReasonText
    {
        get => cashDrawerReasonText;
        set
        {
            var text = value ?? "";
            Set(ref cashDrawerReasonText, text.Length <= 160 ? text : text[..160]);
        }
    }

    /// <summary>
    /// The reason box shows only when settingsPinPurpose is "cash_drawer". Code that changes the
    /// purpose must raise notifications for this property and the PIN labels below, because they do
    /// not notify themselves.
    /// </summary>
    public Visibility CashDrawerReasonVisibility =>
        settingsPinPurpose == "cash_drawer" ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// "cash_drawer" and "invoice_price_override" get their own eyebrow text. Any other purpose,
    /// including null, falls through to the station-settings text.
    /// </summary>
    public string SettingsPinEyebrow => settingsPinPurpose switch
    {
        "cash_drawer" => "CASH DRAWER",
        "invoice_price_override" => "INVOICE PRICE OVERRIDE",
        _ => "STATION SETTINGS"
    };

    /// <summary>
    /// Only the cash drawer purpose gets the "required" wording, so an invoice price override uses
    /// the generic title.
    /// </summary>
    public string SettingsPinTitle => settingsPinPurpose == "cash_drawer"
        ? "Manager PIN Required"
        : "Enter Manager PIN";

    /// <summary>
    /// The submitting state wins over the purpose, so "Checking..." shows for every purpose while a
    /// check is running.
    /// </summary>
    public string SettingsPinSubmitText => settingsPinSubmitting
        ? "Checking..."
        : settingsPinPurpose == "cash_drawer" ? "Verify & Open" : "Unlock";

    /// <summary>
    /// Customer fields are stored on CustomerFormScreen; this class keeps no copy.
    /// </summary>
    public string CustomerFirstName
    {
        get => CustomerFormScreen.FirstName;
        set => CustomerFormScreen.FirstName = value;
    }

    public string CustomerLastName
    {
        get => CustomerFormScreen.LastName;
        set => CustomerFormScreen.LastName = value;
    }

    public string CustomerEmail
    {
        get => CustomerFormScreen.Email;
        set => CustomerFormScreen.Email = value;
    }

    public string CustomerAddress
    {
        get => CustomerFormScreen.Address;
        set => CustomerFormScreen.Address = value;
    }

    public string CustomerCity
    {
        get => CustomerFormScreen.City;
        set => CustomerFormScreen.City = value;
    }

    public IReadOnlyList<string> StateOptions => VehicleIdentityPolicy.UsStateCodes;

    /// <summary>
    /// This is the one customer field written through a method instead of a property, and it also
    /// hands over Host.DefaultStateCode.
    /// </summary>
    public string CustomerState
    {
        get => CustomerFormScreen.State;
        set => CustomerFormScreen.SetState(value, Host.DefaultStateCode);
    }

    public string CustomerPostalCode
    {
        get => CustomerFormScreen.PostalCode;
        set => CustomerFormScreen.PostalCode = value;
    }

    public bool CustomerAutoEmailReceipt
    {
        get => CustomerFormScreen.AutoEmailReceipt;
        set => CustomerFormScreen.AutoEmailReceipt = value;
    }

    /// <summary>
    /// These vehicle form values live on VehicleFormScreen. They are separate from
    /// VehicleLookupOdometerText below, which is kept in a local field.
    /// </summary>
    public string NewVehicleLookupText
    {
        get => VehicleFormScreen.Lookup;
        set => VehicleFormScreen.Lookup = value;
    }

    public string NewVehicleOdometerText
    {
        get => VehicleFormScreen.Odometer;
        set => VehicleFormScreen.Odometer = value;
    }

    /// <summary>
    /// The setter stores the DigitsOnly-filtered text. Only when that changes the stored value does
    /// it refresh the four odometer styling properties that derive from
    /// VehicleLookupOdometerInvalid.
    /// </summary>
    public string VehicleLookupOdometerText
    {
        get => vehicleLookupOdometerText;
        set
        {
            if (!Set(ref vehicleLookupOdometerText, OrderInputPolicy.DigitsOnly(value))) return;
            OnPropertyChanged(nameof(VehicleLookupOdometerBackground));
            OnPropertyChanged(nameof(VehicleLookupOdometerForeground));
            OnPropertyChanged(nameof(VehicleLookupOdometerBorderBrush));
            OnPropertyChanged(nameof(VehicleLookupOdometerErrorVisibility));
        }
    }

    /// <summary>
    /// The odometer box is visible on the "open" screen, and on the "vehicle-lookup" screen when
    /// vehicleLookupSource is "start" or "full-service". Any other source, or any other screen,
    /// collapses it.
    /// </summary>
    public Visibility VehicleLookupOdometerVisibility =>
        currentScreen == "open"
        || (currentScreen == "vehicle-lookup"
            && (vehicleLookupSource is "start" or "full-service"))
            ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The plate only counts as invalid after a validation attempt, so a blank plate is not painted
    /// red before the user has tried to submit.
    /// </summary>
    internal bool VehicleLookupPlateInvalid =>
        vehicleLookupValidationAttempted && string.IsNullOrWhiteSpace(InputText);

    /// <summary>
    /// This always returns false, so the odometer colors always take their normal values and the
    /// odometer error text stays collapsed.
    /// </summary>
    internal bool VehicleLookupOdometerInvalid => false;

    /// <summary>
    /// An invalid plate gets a solid dark-red fill with white text; otherwise the box is white with
    /// dark text and a light border.
    /// </summary>
    public string VehicleLookupPlateBackground => VehicleLookupPlateInvalid ? "#B91C1C" : "#FFFFFF";
    public string VehicleLookupPlateForeground => VehicleLookupPlateInvalid ? "#FFFFFF" : "#111827";
    public string VehicleLookupPlateBorderBrush => VehicleLookupPlateInvalid ? "#7F1D1D" : "#D4DAE4";

    /// <summary>
    /// Each odometer color pairs an invalid value with a normal value, and the choice goes through
    /// VehicleLookupOdometerInvalid.
    /// </summary>
    public string VehicleLookupOdometerBackground => VehicleLookupOdometerInvalid ? "#FFF1F2" : "#FFFFFF";
    public string VehicleLookupOdometerForeground => VehicleLookupOdometerInvalid ? "#9F1239" : "#111827";
    public string VehicleLookupOdometerBorderBrush => VehicleLookupOdometerInvalid ? "#FB7185" : "#D4DAE4";

    public Visibility VehicleLookupOdometerErrorVisibility =>
        VehicleLookupOdometerInvalid ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The cash entry fields are stored exactly as given. Unlike the invoice and price fields, they
    /// have no input filter.
    /// </summary>
    public string CashAmountText
    {
        get => cashAmountText;
        set => Set(ref cashAmountText, value);
    }

    public string CashCategoryText
    {
        get => cashCategoryText;
        set => Set(ref cashCategoryText, value);
    }

    public string CashReferenceText
    {
        get => cashReferenceText;
        set => Set(ref cashReferenceText, value);
    }

    public string CashNotesText
    {
        get => cashNotesText;
        set => Set(ref cashNotesText, value);
    }

    /// <summary>
    /// The setter is internal, so bindings can read the error, but only code inside the assembly
    /// can set it.
    /// </summary>
    public string CashEntryError
    {
        get => cashEntryError;
        internal set => Set(ref cashEntryError, value);
    }

    /// <summary>
    /// Fleet names go through OrderInputPolicy.Uppercase before they are stored, so the field
    /// always holds the uppercased form.
    /// </summary>
    public string FleetNameText
    {
        get => fleetNameText;
        set => Set(ref fleetNameText, OrderInputPolicy.Uppercase(value));
    }

    public string FleetContactText
    {
        get => fleetContactText;
        set => Set(ref fleetContactText, value);
    }

    public string FleetSearchOverlayText
    {
        get => fleetSearchOverlayText;
        set => Set(ref fleetSearchOverlayText, value);
    }

    /// <summary>
    /// Each invoice line edit amount is filtered with DecimalOnly. Unlike the price prompt fields,
    /// no recalculation runs here.
    /// </summary>
    public string InvoiceEditPriceText
    {
        get => invoiceEditPriceText;
        set => Set(ref invoiceEditPriceText, OrderInputPolicy.DecimalOnly(value));
    }

    public string InvoiceEditQtyText
    {
        get => invoiceEditQtyText;
        set => Set(ref invoiceEditQtyText, OrderInputPolicy.DecimalOnly(value));
    }

    public string InvoiceEditBaseQtyText
    {
        get => invoiceEditBaseQtyText;
        set => Set(ref invoiceEditBaseQtyText, OrderInputPolicy.DecimalOnly(value));
    }

    public string InvoiceEditBasePriceText
    {
        get => invoiceEditBasePriceText;
        set => Set(ref invoiceEditBasePriceText, OrderInputPolicy.DecimalOnly(value));
    }

    public string InvoiceEditExtraPriceText
    {
        get => invoiceEditExtraPriceText;
        set => Set(ref invoiceEditExtraPriceText, OrderInputPolicy.DecimalOnly(value));
    }

    public bool InvoiceEditTaxable
    {
        get => invoiceEditTaxable;
        set => Set(ref invoiceEditTaxable, value);
    }

    public string PricePromptTitle { get => pricePromptTitle; set => Set(ref pricePromptTitle, value); }
    public string PricePromptSubtitle { get => pricePromptSubtitle; set => Set(ref pricePromptSubtitle, value); }
    public string PricePromptProductText { get => pricePromptProductText; set => Set(ref pricePromptProductText, value); }
    /// <summary>
    /// The five price prompt amount setters share one pattern. They filter with DecimalOnly, and
    /// only if the stored value changed do they ask InvoiceLineCreationController to refresh the
    /// prompt's calculated fields, so an unchanged value triggers no recalculation.
    /// </summary>
    public string PricePromptQtyText
    {
        get => pricePromptQtyText;
        set { if (Set(ref pricePromptQtyText, OrderInputPolicy.DecimalOnly(value))) InvoiceLineCreationController.RefreshPricePromptCalculatedFields(Host); }
    }
    public string PricePromptPriceText
    {
        get => pricePromptPriceText;
        set { if (Set(ref pricePromptPriceText, OrderInputPolicy.DecimalOnly(value))) InvoiceLineCreationController.RefreshPricePromptCalculatedFields(Host); }
    }
    public string PricePromptBaseQtyText
    {
        get => pricePromptBaseQtyText;
        set { if (Set(ref pricePromptBaseQtyText, OrderInputPolicy.DecimalOnly(value))) InvoiceLineCreationController.RefreshPricePromptCalculatedFields(Host); }
    }
    public string PricePromptBasePriceText
    {
        get => pricePromptBasePriceText;
        set { if (Set(ref pricePromptBasePriceText, OrderInputPolicy.DecimalOnly(value))) InvoiceLineCreationController.RefreshPricePromptCalculatedFields(Host); }
    }
    public string PricePromptExtraPriceText
    {
        get => pricePromptExtraPriceText;
        set { if (Set(ref pricePromptExtraPriceText, OrderInputPolicy.DecimalOnly(value))) InvoiceLineCreationController.RefreshPricePromptCalculatedFields(Host); }
    }
    /// <summary>
    /// Stock quantity uses SignedDecimalOnly instead of DecimalOnly. It does not trigger the
    /// calculation refresh that the amount fields use.
    /// </summary>
    public string PricePromptStockQuantityText
    {
        get => pricePromptStockQuantityText;
        set => Set(ref pricePromptStockQuantityText, OrderInputPolicy.SignedDecimalOnly(value));
    }
    public bool PricePromptTaxable { get => pricePromptTaxable; set => Set(ref pricePromptTaxable, value); }
    public bool PricePromptActive { get => pricePromptActive; set => Set(ref pricePromptActive, value); }
    public bool PricePromptPriceLocked { get => pricePromptPriceLocked; set => Set(ref pricePromptPriceLocked, value); }
    /// <summary>
    /// This is constant false, so the quantity field is never reported as read-only.
    /// </summary>
    public bool PricePromptQuantityReadOnly => false;
    /// <summary>
    /// Precedence for the eyebrow: stock-only mode first, then prompts that do not manage stock get
    /// "PRICE REQUIRED", and everything else gets the combined pricing-and-stock heading.
    /// </summary>
    public string PricePromptEyebrow => pricePromptStockOnly
        ? "OIL PACKAGE STOCK"
        : !pricePromptManagesStock ? "PRICE REQUIRED" : "PRODUCT PRICING & STOCK";
    public string PricePromptActionText { get => pricePromptActionText; set => Set(ref pricePromptActionText, value); }

    /// <summary>
    /// A non-null pricePromptSource is what marks the prompt as open; clearing the source hides the
    /// whole prompt.
    /// </summary>
    public Visibility PricePromptVisibility => pricePromptSource is null ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// The oil section needs an oil product outside stock-only mode.
    /// </summary>
    public Visibility PricePromptOilVisibility => pricePromptIsOil && !pricePromptStockOnly ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PricePromptPricingVisibility => pricePromptStockOnly ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// The active toggle appears only for management pricing of an oil product that does not manage
    /// stock; all three conditions must hold.
    /// </summary>
    public Visibility PricePromptActiveVisibility => pricePromptIsManagementPricing && pricePromptIsOil && !pricePromptManagesStock ? Visibility.Visible : Visibility.Collapsed;
    public Visibility PricePromptStockVisibility => pricePromptManagesStock ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The stock lock shows when stock is managed alongside pricing, but not in stock-only mode.
    /// </summary>
    public Visibility PricePromptStockLockVisibility => pricePromptManagesStock && !pricePromptStockOnly ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Stock-only mode, where the pricing section is collapsed, makes the stock field span two
    /// columns instead of one.
    /// </summary>
    public int PricePromptStockColumnSpan => pricePromptStockOnly ? 2 : 1;
    /// <summary>
    /// The metric (base plus extra) fields show only for oil outside stock-only mode while the mode
    /// is "metric".
    /// </summary>
    public Visibility PricePromptMetricVisibility => pricePromptIsOil && !pricePromptStockOnly && pricePromptMode == "metric" ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Stock-only mode always hides the straight price fields. Otherwise a non-oil product always
    /// shows them whatever the mode. An oil product shows them only when the mode is exactly
    /// "straight", so an oil prompt in "metric" mode hides them.
    /// </summary>
    public Visibility PricePromptStraightVisibility => pricePromptStockOnly || (pricePromptIsOil && pricePromptMode != "straight") ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Four labels cover the two flags. For example, management pricing of an oil product reads
    /// "Preview Quarts", and a non-oil sale reads "Quantity".
    /// </summary>
    public string PricePromptQtyLabel => pricePromptIsManagementPricing
        ? pricePromptIsOil ? "Preview Quarts" : "Sale Quantity Preview"
        : pricePromptIsOil ? "Quarts Installed" : "Quantity";
    /// <summary>
    /// Oil always uses the per-quart label. Other products mention $0 only when
    /// pricePromptAllowsZero is set.
    /// </summary>
    public string PricePromptPriceLabel => pricePromptIsOil ? "Straight Price Per Qt" : (pricePromptAllowsZero ? "Unit Price ($0 allowed)" : "Unit Price");
    /// <summary>
    /// The "(selected)" suffix marks the current mode. A mode that is neither "metric" nor
    /// "straight" leaves both buttons unmarked.
    /// </summary>
    public string PricePromptMetricButtonText => pricePromptMode == "metric" ? "Base + Extra (selected)" : "Base + Extra";
    public string PricePromptStraightButtonText => pricePromptMode == "straight" ? "Straight Per Qt (selected)" : "Straight Per Qt";
    /// <summary>
    /// The selected mode's button uses the shared green brush. The unselected colors are built with
    /// BrushFrom on every read.
    /// </summary>
    public Brush PricePromptMetricButtonBackground => pricePromptMode == "metric" ? green : MainWindow.BrushFrom("#F8FAFC");
    public Brush PricePromptStraightButtonBackground => pricePromptMode == "straight" ? green : MainWindow.BrushFrom("#F8FAFC");
    public Brush PricePromptMetricButtonForeground => pricePromptMode == "metric" ? Brushes.White : MainWindow.BrushFrom("#0F172A");
    public Brush PricePromptStraightButtonForeground => pricePromptMode == "straight" ? Brushes.White : MainWindow.BrushFrom("#0F172A");
    public Brush PricePromptMetricButtonBorder => pricePromptMode == "metric" ? green : MainWindow.BrushFrom("#CBD5E1");
    public Brush PricePromptStraightButtonBorder => pricePromptMode == "straight" ? green : MainWindow.BrushFrom("#CBD5E1");
    /// <summary>
    /// This text is computed by the controller on every read, so its value is current whenever the
    /// property is re-read.
    /// </summary>
    public string PricePromptCalculationText => InvoiceLineCreationController.BuildPricePromptCalculationText(Host);
    public string CustomInvoiceItemNameText { get => customInvoiceItemNameText; set => Set(ref customInvoiceItemNameText, value); }
    /// <summary>
    /// A changed quantity or price raises CustomInvoiceItemTotalText, because the total is computed
    /// from both fields.
    /// </summary>
    public string CustomInvoiceItemQuantityText
    {
        get => customInvoiceItemQuantityText;
        set { if (Set(ref customInvoiceItemQuantityText, OrderInputPolicy.DecimalOnly(value))) OnPropertyChanged(nameof(CustomInvoiceItemTotalText)); }
    }
    public string CustomInvoiceItemPriceText
    {
        get => customInvoiceItemPriceText;
        set { if (Set(ref customInvoiceItemPriceText, OrderInputPolicy.DecimalOnly(value))) OnPropertyChanged(nameof(CustomInvoiceItemTotalText)); }
    }
    public string CustomInvoiceItemMessage { get => customInvoiceItemMessage; set => Set(ref customInvoiceItemMessage, value); }
    /// <summary>
    /// A blank or whitespace context shows "Current service" instead.
    /// </summary>
    public string CustomInvoiceItemContext => string.IsNullOrWhiteSpace(customInvoiceItemContext) ? "Current service" : customInvoiceItemContext;
    /// <summary>
    /// If either TryRead call returns false, that factor becomes 0 and the total shows zero
    /// currency rather than an error. When the fields read as 2 and 12.50, the product 25.00 is
    /// formatted with the current culture's currency format.
    /// </summary>
    public string CustomInvoiceItemTotalText
    {
        get
        {
            decimal quantity = MainWindow.TryReadPositiveDecimal(CustomInvoiceItemQuantityText, out var parsedQuantity)
                ? parsedQuantity
                : 0m;
            decimal unitPrice = MainWindow.TryReadNonNegativeDecimal(CustomInvoiceItemPriceText, out var parsedUnitPrice)
                ? parsedUnitPrice
                : 0m;
            return (quantity * unitPrice).ToString("C");
        }
    }
    public Visibility CustomInvoiceItemVisibility => showCustomInvoiceItemOverlay ? Visibility.Visible : Visibility.Collapsed;
    public Visibility InvoiceActionsVisibility => showInvoiceActionsOverlay ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Exactly one line uses the singular form; zero lines reads "0 invoice items".
    /// </summary>
    public string InvoiceActionsItemCountText => InvoiceLines.Count == 1 ? "1 invoice item" : $"{InvoiceLines.Count} invoice items";
    /// <summary>
    /// An empty invoice does not count as all untaxable. With no lines, the bulk action therefore
    /// offers "Make All Untaxable".
    /// </summary>
    public bool InvoiceItemsAreAllUntaxable => InvoiceLines.Count > 0 && InvoiceLines.All(line => !line.Taxable);
    public string InvoiceTaxBulkTitle => InvoiceItemsAreAllUntaxable ? "Make all items taxable" : "Make all items untaxable";
    public string InvoiceTaxBulkDescription => InvoiceItemsAreAllUntaxable
        ? "Restores sales tax eligibility to every current invoice line."
        : "Keeps every item and price, then removes sales tax from all current lines.";
    public string InvoiceTaxBulkButtonText => InvoiceItemsAreAllUntaxable ? "Make All Taxable" : "Make All Untaxable";
    public string CreateProductPartNumberText
    {
        get => createProductPartNumberText;
        set => Set(ref createProductPartNumberText, value);
    }

    public string CreateProductDescriptionText
    {
        get => createProductDescriptionText;
        set => Set(ref createProductDescriptionText, value);
    }

    /// <summary>
    /// The price is filtered with DecimalOnly. The part number and description are stored as given.
    /// </summary>
    public string CreateProductPriceText
    {
        get => createProductPriceText;
        set => Set(ref createProductPriceText, OrderInputPolicy.DecimalOnly(value));
    }

    public string CreateProductMessage
    {
        get => createProductMessage;
        set => Set(ref createProductMessage, value);
    }

    public PreferredBrandOption CreateProductBrandSelection
    {
        get => createProductBrandSelection;
        set => Set(ref createProductBrandSelection, value);
    }

    /// <summary>
    /// Submission is allowed only while no create request is in flight, and the button text
    /// switches to "Creating…" for that time.
    /// </summary>
    public bool CreateProductCanSubmit => !createProductSubmitting;
    public string CreateProductSubmitText => createProductSubmitting ? "Creating…" : "Create & Submit for Review";
    /// <summary>
    /// Blank values are dropped before joining with " · ". For example, a category and a brand with
    /// no viscosity give "category · brand", and all three blank give "".
    /// </summary>
    public string CreateProductContextText => string.Join(" · ", new[]
        {
            pricingSelectedCategoryName,
            pricingSelectedViscosity,
            pricingSelectedBrand
        }.Where(value => !string.IsNullOrWhiteSpace(value)));
    public Visibility CreateProductVisibility =>
        showCreateProductOverlay ? Visibility.Visible : Visibility.Collapsed;

    public Visibility CreateCustomServiceEntryVisibility =>
        showCreateCustomServiceEntryOverlay ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The setter does nothing more if the value is unchanged. Marking an entry as a parent clears
    /// the price through its property setter. The help message changes to match the type, and the
    /// five type-dependent properties are notified. Switching back to a priced item does not
    /// restore a cleared price.
    /// </summary>
    public bool CreateCustomServiceEntryIsParent
    {
        get => createCustomServiceEntryIsParent;
        set
        {
            if (!Set(ref createCustomServiceEntryIsParent, value)) return;
            if (value) CreateCustomServiceEntryPriceText = "";
            CreateCustomServiceEntryMessage = value
                ? "Parent categories organize more categories or items. Price is disabled."
                : "Keep Name blank when the employee should enter a custom description at checkout.";
            OnPropertyChanged(nameof(CreateCustomServiceEntryPriceEnabled));
            OnPropertyChanged(nameof(CreateCustomServiceEntryPriceVisibility));
            OnPropertyChanged(nameof(CreateCustomServiceEntryTypeLabel));
            OnPropertyChanged(nameof(CreateCustomServiceEntryTypeDescription));
            OnPropertyChanged(nameof(CreateCustomServiceEntryTypeIcon));
        }
    }

    public bool CreateCustomServiceEntryPriceEnabled => !CreateCustomServiceEntryIsParent;
    /// <summary>
    /// While the price book editor is active, the type cannot be changed and a summary replaces the
    /// selector.
    /// </summary>
    public bool CreateCustomServiceEntryTypeEnabled => !priceBookEditorActive;
    public Visibility CreateCustomServiceEntryTypeSelectorVisibility =>
        priceBookEditorActive ? Visibility.Collapsed : Visibility.Visible;
    public Visibility CreateCustomServiceEntryTypeSummaryVisibility =>
        priceBookEditorActive ? Visibility.Visible : Visibility.Collapsed;

    public Visibility CreateCustomServiceEntryPriceVisibility =>
        CreateCustomServiceEntryIsParent ? Visibility.Collapsed : Visibility.Visible;

    public string CreateCustomServiceEntryTypeLabel =>
        CreateCustomServiceEntryIsParent ? "Category" : "Priced item";

    public string CreateCustomServiceEntryTypeDescription => CreateCustomServiceEntryIsParent
        ? "Organizes subcategories and priced items. Categories do not have a selling price."
        : "A selectable service-menu item with its own selling price.";

    public string CreateCustomServiceEntryTypeIcon =>
        CreateCustomServiceEntryIsParent ? "\uE8B7" : "\uE8D4";
    /// <summary>
    /// The icon row appears only in the price book editor. Its glyph and name both come from
    /// PriceBookIconCatalog.Resolve, called with the editor's icon key and its own parent flag
    /// rather than CreateCustomServiceEntryIsParent.
    /// </summary>
    public Visibility CreateCustomServiceEntryIconVisibility =>
        priceBookEditorActive ? Visibility.Visible : Visibility.Collapsed;
    public string CreateCustomServiceEntryIconGlyph =>
        PriceBookIconCatalog.Resolve(priceBookEditorIconKey, priceBookEditorIsParent).Glyph;
    public string CreateCustomServiceEntryIconName =>
        PriceBookIconCatalog.Resolve(priceBookEditorIconKey, priceBookEditorIsParent).Name;

    public string CreateCustomServiceEntryNameText
    {
        get => createCustomServiceEntryNameText;
        set => Set(ref createCustomServiceEntryNameText, value);
    }

    /// <summary>
    /// Entry prices are filtered with DecimalOnly, like the other price inputs.
    /// </summary>
    public string CreateCustomServiceEntryPriceText
    {
        get => createCustomServiceEntryPriceText;
        set => Set(ref createCustomServiceEntryPriceText, OrderInputPolicy.DecimalOnly(value));
    }

    public string CreateCustomServiceEntryMessage
    {
        get => createCustomServiceEntryMessage;
        set => Set(ref createCustomServiceEntryMessage, value);
    }

    /// <summary>
    /// In the price book editor the editor's context is used. Otherwise productPageHeader is used,
    /// falling back to "Current category" when it is blank.
    /// </summary>
    public string CreateCustomServiceEntryContext =>
        priceBookEditorActive
            ? priceBookEditorContext
            : string.IsNullOrWhiteSpace(productPageHeader)
                ? "Current category"
                : productPageHeader;
}
