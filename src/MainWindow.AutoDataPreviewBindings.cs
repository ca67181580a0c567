/*
 * Exposes the WPF binding surface of the main window for the auto-data preview screen and the
 * one-screen customer, fleet, vehicle, odometer, plate and VIN overlays. Most settable properties
 * store into a backing field through Set, sometimes after normalizing the input. When Set returns
 * true, some of them raise notifications for dependent display properties or call a controller
 * with Host. Read-only properties turn mode strings, flags and selected records into brushes,
 * Visibility values, labels and placeholder text. Fifteen bay texts pass through
 * BayQueueDisplayText, and one controller query decides whether 6 or 15 bays are counted, shown
 * and scrollable.
 */
using System;
using System.ComponentModel;
using System.Dynamic;
using System.Globalization;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace MelreVo;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Each mode brush passes one ordinal comparison of the mode string with exactly "$" or "%" to
    /// a shared helper. So a dollar/percent pair can never both be highlighted, and any other
    /// value, including null, leaves both unselected.
    /// </summary>
    public Brush AutoDataPreviewDiscountDollarForeground => MainWindow.AutoDataPreviewModeForeground(autoDataPreviewDiscountMode == "$");
    public Brush AutoDataPreviewDiscountDollarBorderBrush => MainWindow.AutoDataPreviewModeBorderBrush(autoDataPreviewDiscountMode == "$");
    public Brush AutoDataPreviewDiscountPercentBackground => MainWindow.AutoDataPreviewModeBackground(autoDataPreviewDiscountMode == "%");
    public Brush AutoDataPreviewDiscountPercentForeground => MainWindow.AutoDataPreviewModeForeground(autoDataPreviewDiscountMode == "%");
    public Brush AutoDataPreviewDiscountPercentBorderBrush => MainWindow.AutoDataPreviewModeBorderBrush(autoDataPreviewDiscountMode == "%");
    public Brush AutoDataPreviewCouponDollarBackground => MainWindow.AutoDataPreviewModeBackground(autoDataPreviewCouponMode == "$");
    public Brush AutoDataPreviewCouponDollarForeground => MainWindow.AutoDataPreviewModeForeground(autoDataPreviewCouponMode == "$");
    public Brush AutoDataPreviewCouponDollarBorderBrush => MainWindow.AutoDataPreviewModeBorderBrush(autoDataPreviewCouponMode == "$");
    public Brush AutoDataPreviewCouponPercentBackground => MainWindow.AutoDataPreviewModeBackground(autoDataPreviewCouponMode == "%");
    public Brush AutoDataPreviewCouponPercentForeground => MainWindow.AutoDataPreviewModeForeground(autoDataPreviewCouponMode == "%");
    public Brush AutoDataPreviewCouponPercentBorderBrush => MainWindow.AutoDataPreviewModeBorderBrush(autoDataPreviewCouponMode == "%");
    public string AutoDataPreviewLineOverlayTitle => autoDataPreviewSelectedLine is { } line ? $"Line {line.LineNumber}" : "Invoice line";
    public string AutoDataPreviewLineOverlayProduct => autoDataPreviewSelectedLine?.Product ?? "";

    public string AutoDataPreviewLineQuantityText
    {
        get => autoDataPreviewLineQuantityText;
        set => Set(ref autoDataPreviewLineQuantityText, value);
    }

    public string AutoDataPreviewLinePriceText
    {
        get => autoDataPreviewLinePriceText;
        set => Set(ref autoDataPreviewLinePriceText, value);
    }

    /// <summary>
    /// Comparing with true keeps a missing selected line from throwing and shows it as OFF.
    /// </summary>
    public string AutoDataPreviewLineTaxableText => autoDataPreviewSelectedLine?.Taxable == true ? "Taxable: ON" : "Taxable: OFF";

    public AutoDataPreviewServiceMenuOption AutoDataPreviewServiceMenuSelection
    {
        get => autoDataPreviewServiceMenuSelection;
        set
        {
            // Set runs first, so the field is updated even while suppression is on. Only the
            // controller call is skipped, which lets other code assign the selection without
            // triggering the service handler, and an unchanged value never reaches the handler.
            if (Set(ref autoDataPreviewServiceMenuSelection, value) && !suppressAutoDataPreviewServiceMenuSelection)
            {
                AutoDataServicesController.HandleAutoDataPreviewServiceSelection(Host, value);
            }
        }
    }

    /// <summary>
    /// The custom format uses the current culture, so "tt" gives that culture's AM/PM designator,
    /// or nothing where the culture has none. A store time of 15:07 renders as "3:07 PM" under
    /// en-US.
    /// </summary>
    public string AutoDataPreviewClockText => AutoDataPreviewController.AutoDataPreviewStoreNow(Host).ToString("h:mm tt", CultureInfo.CurrentCulture);
    /// <summary>
    /// In a custom format "/" is the culture's date separator, not a literal slash. Under en-US the
    /// date prints as 3/5/2024 without leading zeros, but a culture using "." prints 3.5.2024.
    /// </summary>
    public string AutoDataPreviewDateText => AutoDataPreviewController.AutoDataPreviewStoreNow(Host).ToString("M/d/yyyy", CultureInfo.CurrentCulture);

    /// <summary>
    /// A name that is null, empty or only whitespace shows the "Select customer" prompt instead of
    /// a blank label.
    /// </summary>
    public string AutoDataPreviewCustomerDisplayName => !string.IsNullOrWhiteSpace(AutoDataPreviewCustomerName) ? AutoDataPreviewCustomerName : "Select customer";

    public string AutoDataPreviewCustomerName
    {
        get => autoDataPreviewCustomerName;
        set
        {
            // The display name is derived from this field, so it is re-announced only when the
            // stored name actually changes.
            if (Set(ref autoDataPreviewCustomerName, value))
            {
                OnPropertyChanged(nameof(AutoDataPreviewCustomerDisplayName));
            }
        }
    }

    public string AutoDataPreviewAccountNumber
    {
        get => autoDataPreviewAccountNumber;
        set => Set(ref autoDataPreviewAccountNumber, value);
    }

    public string AutoDataPreviewVin
    {
        get => autoDataPreviewVin;
        // The value is uppercased before Set compares it. Typing "abc" over a stored "ABC" is
        // therefore seen as no change.
        set => Set(ref autoDataPreviewVin, OrderInputPolicy.Uppercase(value));
    }

    public string AutoDataPreviewStreet
    {
        get => autoDataPreviewStreet;
        set => Set(ref autoDataPreviewStreet, value);
    }

    public string AutoDataPreviewMileage
    {
        get => autoDataPreviewMileage;
        set => Set(ref autoDataPreviewMileage, value);
    }

    public string AutoDataPreviewCarId
    {
        get => autoDataPreviewCarId;
        set
        {
            // The ID is uppercased before comparison, and the derived display name is re-announced
            // only when the normalized value differs.
            if (Set(ref autoDataPreviewCarId, OrderInputPolicy.Uppercase(value)))
            {
                OnPropertyChanged(nameof(AutoDataPreviewCarIdDisplayName));
            }
        }
    }

    /// <summary>
    /// A blank or whitespace-only car ID shows the "Find vehicle" prompt.
    /// </summary>
    public string AutoDataPreviewCarIdDisplayName => !string.IsNullOrWhiteSpace(AutoDataPreviewCarId) ? AutoDataPreviewCarId : "Find vehicle";

    public string AutoDataPreviewZip
    {
        get => autoDataPreviewZip;
        set => Set(ref autoDataPreviewZip, value);
    }

    public string AutoDataPreviewInspect
    {
        get => autoDataPreviewInspect;
        set => Set(ref autoDataPreviewInspect, value);
    }

    public string AutoDataPreviewPlateNumber
    {
        get => autoDataPreviewPlateNumber;
        // Plate input goes through the shared plate normalizer, so the field only ever holds its
        // normalized form.
        set => Set(ref autoDataPreviewPlateNumber, OrderInputPolicy.NormalizePlate(value));
    }

    public string AutoDataPreviewLastOil
    {
        get => autoDataPreviewLastOil;
        set => Set(ref autoDataPreviewLastOil, value);
    }

    public string AutoDataPreviewPhone
    {
        get => autoDataPreviewPhone;
        set => Set(ref autoDataPreviewPhone, value);
    }

    public string AutoDataPreviewQuantity
    {
        get => autoDataPreviewQuantity;
        set => Set(ref autoDataPreviewQuantity, value);
    }

    public string AutoDataPreviewLastFilter
    {
        get => autoDataPreviewLastFilter;
        set => Set(ref autoDataPreviewLastFilter, value);
    }

    /// <summary>
    /// Both tech displays read their fields directly and treat whitespace-only names as not
    /// entered.
    /// </summary>
    public string AutoDataPreviewUpperTechDisplay => !string.IsNullOrWhiteSpace(autoDataPreviewUpperTechName) ? autoDataPreviewUpperTechName : "Not entered";
    public string AutoDataPreviewLowerTechDisplay => !string.IsNullOrWhiteSpace(autoDataPreviewLowerTechName) ? autoDataPreviewLowerTechName : "Not entered";

    public string AutoDataPreviewTechMessage
    {
        get => autoDataPreviewTechMessage;
        set => Set(ref autoDataPreviewTechMessage, value);
    }

    /// <summary>
    /// The denominator follows the same extra-bay query as the visibility and scroll bar below, so
    /// the count text, the extra rows and scrolling switch together. For example, "4 of 6 active"
    /// becomes "4 of 15 active" once extra bays are shown.
    /// </summary>
    public string AutoDataPreviewActiveBayText => $"{AutoDataCustomerBayController.AutoDataPreviewActiveBayCount(Host)} of {(AutoDataCustomerBayController.AutoDataPreviewShouldShowExtraBays(Host) ? 15 : 6)} active";
    public Visibility AutoDataPreviewExtraBayVisibility => AutoDataCustomerBayController.AutoDataPreviewShouldShowExtraBays(Host) ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Scrolling is disabled when only six bays show and set to Auto when fifteen can appear.
    /// </summary>
    public ScrollBarVisibility AutoDataPreviewBayQueueScrollBarVisibility => AutoDataCustomerBayController.AutoDataPreviewShouldShowExtraBays(Host) ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
    /// <summary>
    /// Each bay's display text is derived from its raw text by the shared static formatter, so raw
    /// text and displayed text can differ.
    /// </summary>
    public string AutoDataPreviewBay1DisplayText => MainWindow.BayQueueDisplayText(autoDataPreviewBay1Text);
    public string AutoDataPreviewBay2DisplayText => MainWindow.BayQueueDisplayText(autoDataPreviewBay2Text);
    public string AutoDataPreviewBay3DisplayText => MainWindow.BayQueueDisplayText(autoDataPreviewBay3Text);
    public string AutoDataPreviewBay4DisplayText => MainWindow.BayQueueDisplayText(autoDataPreviewBay4Text);
    public string AutoDataPreviewBay5DisplayText => MainWindow.BayQueueDisplayText(autoDataPreviewBay5Text);
    public string AutoDataPreviewBay6DisplayText => MainWindow.BayQueueDisplayText(autoDataPreviewBay6Text);
    public string AutoDataPreviewBay7DisplayText => MainWindow.BayQueueDisplayText(autoDataPreviewBay7Text);
    public string AutoDataPreviewBay8DisplayText => MainWindow.BayQueueDisplayText(autoDataPreviewBay8Text);
    public string AutoDataPreviewBay9DisplayText => MainWindow.BayQueueDisplayText(autoDataPreviewBay9Text);
    public string AutoDataPreviewBay10DisplayText => MainWindow.BayQueueDisplayText(autoDataPreviewBay10Text);
    public string AutoDataPreviewBay11DisplayText => MainWindow.BayQueueDisplayText(autoDataPreviewBay11Text);
    public string AutoDataPreviewBay12DisplayText => MainWindow.BayQueueDisplayText(autoDataPreviewBay12Text);
    public string AutoDataPreviewBay13DisplayText => MainWindow.BayQueueDisplayText(autoDataPreviewBay13Text);
    public string AutoDataPreviewBay14DisplayText => MainWindow.BayQueueDisplayText(autoDataPreviewBay14Text);
    public string AutoDataPreviewBay15DisplayText => MainWindow.BayQueueDisplayText(autoDataPreviewBay15Text);

    /// <summary>
    /// Every bay setter follows this pattern: on a real change it passes Host and the matching
    /// display property name to the bay controller, which handles the queue notifications instead
    /// of this setter.
    /// </summary>
    public string AutoDataPreviewBay1Text
    {
        get => autoDataPreviewBay1Text;
        set
        {
            if (Set(ref autoDataPreviewBay1Text, value))
            {
                AutoDataCustomerBayController.NotifyAutoDataPreviewBayQueueState(Host, nameof(AutoDataPreviewBay1DisplayText));
            }
        }
    }

    public string AutoDataPreviewBay2Text
    {
        get => autoDataPreviewBay2Text;
        set
        {
            if (Set(ref autoDataPreviewBay2Text, value))
            {
                AutoDataCustomerBayController.NotifyAutoDataPreviewBayQueueState(Host, nameof(AutoDataPreviewBay2DisplayText));
            }
        }
    }

    public string AutoDataPreviewBay3Text
    {
        get => autoDataPreviewBay3Text;
        set
        {
            if (Set(ref autoDataPreviewBay3Text, value))
            {
                AutoDataCustomerBayController.NotifyAutoDataPreviewBayQueueState(Host, nameof(AutoDataPreviewBay3DisplayText));
            }
        }
    }

    public string AutoDataPreviewBay4Text
    {
        get => autoDataPreviewBay4Text;
        set
        {
            if (Set(ref autoDataPreviewBay4Text, value))
            {
                AutoDataCustomerBayController.NotifyAutoDataPreviewBayQueueState(Host, nameof(AutoDataPreviewBay4DisplayText));
            }
        }
    }

    public string AutoDataPreviewBay5Text
    {
        get => autoDataPreviewBay5Text;
        set
        {
            if (Set(ref autoDataPreviewBay5Text, value))
            {
                AutoDataCustomerBayController.NotifyAutoDataPreviewBayQueueState(Host, nameof(AutoDataPreviewBay5DisplayText));
            }
        }
    }

    public string AutoDataPreviewBay6Text
    {
        get => autoDataPreviewBay6Text;
        set
        {
            if (Set(ref autoDataPreviewBay6Text, value))
            {
                AutoDataCustomerBayController.NotifyAutoDataPreviewBayQueueState(Host, nameof(AutoDataPreviewBay6DisplayText));
            }
        }
    }

    public string AutoDataPreviewBay7Text
    {
        get => autoDataPreviewBay7Text;
        set
        {
            if (Set(ref autoDataPreviewBay7Text, value))
            {
                AutoDataCustomerBayController.NotifyAutoDataPreviewBayQueueState(Host, nameof(AutoDataPreviewBay7DisplayText));
            }
        }
    }

    public string AutoDataPreviewBay8Text
    {
        get => autoDataPreviewBay8Text;
        set
        {
            if (Set(ref autoDataPreviewBay8Text, value))
            {
                AutoDataCustomerBayController.NotifyAutoDataPreviewBayQueueState(Host, nameof(AutoDataPreviewBay8DisplayText));
            }
        }
    }

    public string AutoDataPreviewBay9Text
    {
        get => autoDataPreviewBay9Text;
        set
        {
            if (Set(ref autoDataPreviewBay9Text, value))
            {
                AutoDataCustomerBayController.NotifyAutoDataPreviewBayQueueState(Host, nameof(AutoDataPreviewBay9DisplayText));
            }
        }
    }

    public string AutoDataPreviewBay10Text
    {
        get => autoDataPreviewBay10Text;
        set
        {
            if (Set(ref autoDataPreviewBay10Text, value))
            {
                AutoDataCustomerBayController.NotifyAutoDataPreviewBayQueueState(Host, nameof(AutoDataPreviewBay10DisplayText));
            }
        }
    }

    public string AutoDataPreviewBay11Text
    {
        get => autoDataPreviewBay11Text;
        set
        {
            if (Set(ref autoDataPreviewBay11Text, value))
            {
                AutoDataCustomerBayController.NotifyAutoDataPreviewBayQueueState(Host, nameof(AutoDataPreviewBay11DisplayText));
            }
        }
    }

    public string AutoDataPreviewBay12Text
    {
        get => autoDataPreviewBay12Text;
        set
        {
            if (Set(ref autoDataPreviewBay12Text, value))
            {
                AutoDataCustomerBayController.NotifyAutoDataPreviewBayQueueState(Host, nameof(AutoDataPreviewBay12DisplayText));
            }
        }
    }

    public string AutoDataPreviewBay13Text
    {
        get => autoDataPreviewBay13Text;
        set
        {
            if (Set(ref autoDataPreviewBay13Text, value))
            {
                AutoDataCustomerBayController.NotifyAutoDataPreviewBayQueueState(Host, nameof(AutoDataPreviewBay13DisplayText));
            }
        }
    }

    public string AutoDataPreviewBay14Text
    {
        get => autoDataPreviewBay14Text;
        set
        {
            if (Set(ref autoDataPreviewBay14Text, value))
            {
                AutoDataCustomerBayController.NotifyAutoDataPreviewBayQueueState(Host, nameof(AutoDataPreviewBay14DisplayText));
            }
        }
    }

    public string AutoDataPreviewBay15Text
    {
        get => autoDataPreviewBay15Text;
        set
        {
            if (Set(ref autoDataPreviewBay15Text, value))
            {
                // Bay 15 is one of the extra bays, counted and shown only when the controller
                // reports that extra bays should appear.
                AutoDataCustomerBayController.NotifyAutoDataPreviewBayQueueState(Host, nameof(AutoDataPreviewBay15DisplayText));
            }
        }
    }
    /// <summary>
    /// Search and form visibility are exact complements: add mode or edit mode shows the form and
    /// hides search.
    /// </summary>
    public Visibility OneScreenCustomerSearchVisibility => !oneScreenCustomerAddMode && !oneScreenCustomerEditMode ? Visibility.Visible : Visibility.Collapsed;
    public Visibility OneScreenCustomerAddVisibility => oneScreenCustomerAddMode || oneScreenCustomerEditMode ? Visibility.Visible : Visibility.Collapsed;
    public string OneScreenCustomerModalTitle => oneScreenCustomerEditMode ? "Review or replace customer" : "Find or add customer";
    public string OneScreenCustomerFormEyebrow => oneScreenCustomerEditMode ? "CURRENT CUSTOMER" : "NEW CUSTOMER";
    /// <summary>
    /// The label is chosen in priority order: edit mode first, then a running duplicate check, then
    /// whether the stored failed-check fingerprint equals the current form fingerprint (ordinal).
    /// For example, after a failed check the button offers manual continuation. Once the current
    /// fingerprint differs from the stored one, it returns to "Add and Select Customer".
    /// </summary>
    public string OneScreenCustomerFormPrimaryText => oneScreenCustomerEditMode
        ? "Save Customer Changes"
        : Host.oneScreenCustomerDuplicateCheckInProgress
            ? "Checking Existing Customers..."
            : string.Equals(
                Host.oneScreenCustomerDuplicateCheckFailedFingerprint,
                CustomerDuplicateGuardController.OneScreenCustomerCreationFingerprint(Host),
                StringComparison.Ordinal)
                ? "Continue Manually and Add Customer"
                : "Add and Select Customer";
    public string OneScreenCustomerFormBackText => oneScreenCustomerEditMode ? "Choose Different Customer" : "Back to Search";

    public string OneScreenCustomerSearchText
    {
        get => oneScreenCustomerSearchText;
        set
        {
            // Returning early on an unchanged value keeps a repeated assignment from resetting
            // search state or cancelling a running search.
            if (!Set(ref oneScreenCustomerSearchText, value)) return;
            // Clearing the completed and failed flags and the last searched text keeps the
            // no-results message and failure state of the old query from showing against the new
            // text.
            oneScreenCustomerSearchCompleted = false;
            Host.oneScreenCustomerSearchFailed = false;
            Host.oneScreenCustomerLastSearchText = "";
            if (oneScreenCustomerSearchInProgress)
            {
                // Interlocked bumps the generation counter, so a search started under the old text
                // carries a generation value that no longer matches. Its busy flag is dropped at
                // once, and the spinner is re-announced.
                Interlocked.Increment(ref oneScreenCustomerSearchGeneration);
                oneScreenCustomerSearchInProgress = false;
                OnPropertyChanged(nameof(OneScreenCustomerSearchInProgress));
                OnPropertyChanged(nameof(OneScreenCustomerSearchSpinnerVisibility));
            }
            // No-results visibility depends on the completed flag just cleared, so it is
            // re-announced even when no search was running.
            OnPropertyChanged(nameof(OneScreenCustomerNoResultsVisibility));
            CustomerDuplicateGuardController.NotifyOneScreenCustomerGuardStateChanged(Host);
        }
    }

    public bool OneScreenCustomerSearchInProgress => oneScreenCustomerSearchInProgress;
    public Visibility OneScreenCustomerSearchSpinnerVisibility => oneScreenCustomerSearchInProgress ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The message needs all three conditions, so it stays hidden before any search has finished
    /// and while a search is running, even if the result list is empty.
    /// </summary>
    public Visibility OneScreenCustomerNoResultsVisibility => oneScreenCustomerSearchCompleted
                                                              && !oneScreenCustomerSearchInProgress
                                                              && OneScreenCustomerResults.Count == 0
                                                              ? Visibility.Visible
                                                              : Visibility.Collapsed;

    public CustomerSummary? OneScreenCustomerSelection
    {
        get => oneScreenCustomerSelection;
        set
        {
            // The duplicate guard is told about selection changes only when Set returns true.
            if (Set(ref oneScreenCustomerSelection, value))
            {
                CustomerDuplicateGuardController.NotifyOneScreenCustomerGuardStateChanged(Host);
            }
        }
    }

    public string OneScreenNewCustomerFirstName
    {
        get => oneScreenNewCustomerFirstName;
        set
        {
            // Among the new-customer fields, only first name, last name and email notify the
            // duplicate guard. Address, city, state and postal code store without telling it.
            if (Set(ref oneScreenNewCustomerFirstName, value))
            {
                CustomerDuplicateGuardController.NotifyOneScreenCustomerGuardStateChanged(Host);
            }
        }
    }
    public string OneScreenNewCustomerLastName
    {
        get => oneScreenNewCustomerLastName;
        set
        {
            if (Set(ref oneScreenNewCustomerLastName, value))
            {
                CustomerDuplicateGuardController.NotifyOneScreenCustomerGuardStateChanged(Host);
            }
        }
    }
    public string OneScreenNewCustomerEmail
    {
        get => oneScreenNewCustomerEmail;
        set
        {
            if (Set(ref oneScreenNewCustomerEmail, value))
            {
                CustomerDuplicateGuardController.NotifyOneScreenCustomerGuardStateChanged(Host);
            }
        }
    }
    public string OneScreenNewCustomerAddress
    {
        get => oneScreenNewCustomerAddress;
        set => Set(ref oneScreenNewCustomerAddress, value);
    }

    public string OneScreenNewCustomerCity
    {
        get => oneScreenNewCustomerCity;
        set => Set(ref oneScreenNewCustomerCity, value);
    }

    public string OneScreenNewCustomerState
    {
        get => oneScreenNewCustomerState;
        // A null state becomes an empty string, and every value is uppercased with invariant
        // rules, so "ny" is stored as "NY" whatever the current culture.
        set => Set(ref oneScreenNewCustomerState, (value ?? "").ToUpperInvariant());
    }

    public string OneScreenNewCustomerPostalCode
    {
        get => oneScreenNewCustomerPostalCode;
        set => Set(ref oneScreenNewCustomerPostalCode, value);
    }

    public bool OneScreenNewCustomerAutoEmailReceipt
    {
        get => oneScreenNewCustomerAutoEmailReceipt;
        set => Set(ref oneScreenNewCustomerAutoEmailReceipt, value);
    }

    public Visibility OneScreenFleetOverlayVisibility => showOneScreenFleetOverlay ? Visibility.Visible : Visibility.Collapsed;
    public Visibility OneScreenFleetSearchVisibility => !oneScreenFleetFormMode ? Visibility.Visible : Visibility.Collapsed;
    public Visibility OneScreenFleetFormVisibility => oneScreenFleetFormMode ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Edit mode wins over form mode, so the title reads "Edit fleet account" even though the form
    /// is showing. Form mode alone gives "Add fleet account", and otherwise the search title shows.
    /// </summary>
    public string OneScreenFleetModalTitle => oneScreenFleetEditMode
        ? "Edit fleet account"
        : oneScreenFleetFormMode ? "Add fleet account" : "Find fleet account";
    public string OneScreenFleetFormPrimaryText => oneScreenFleetEditMode ? "Save Fleet Changes" : "Add and Select Fleet";

    public string OneScreenFleetSearchText
    {
        get => oneScreenFleetSearchText;
        set => Set(ref oneScreenFleetSearchText, value);
    }

    public FleetAccountSummary? OneScreenFleetSelection
    {
        get => oneScreenFleetSelection;
        set => Set(ref oneScreenFleetSelection, value);
    }

    /// <summary>
    /// The setter is internal, so bindings outside the assembly can read the form but only code in
    /// this assembly can replace it.
    /// </summary>
    public FleetAccountFormState OneScreenFleetForm
    {
        get => oneScreenFleetForm;
        internal set => Set(ref oneScreenFleetForm, value);
    }
    public Visibility OneScreenVehicleOverlayVisibility => showOneScreenVehicleOverlay ? Visibility.Visible : Visibility.Collapsed;
    public Visibility OneScreenOdometerOverlayVisibility => showOneScreenOdometerOverlay ? Visibility.Visible : Visibility.Collapsed;
    public Visibility OneScreenPlateOverlayVisibility => showOneScreenPlateOverlay ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// A non-blank continuation marks plate entry as required. That hides Cancel, collapses the
    /// actions to one column, and switches the eyebrow and title to the required wording.
    /// </summary>
    public bool OneScreenPlateCompletionRequired => !string.IsNullOrWhiteSpace(oneScreenPlateRequiredContinuation);
    public Visibility OneScreenPlateCancelVisibility => OneScreenPlateCompletionRequired ? Visibility.Collapsed : Visibility.Visible;
    public int OneScreenPlateActionColumns => OneScreenPlateCompletionRequired ? 1 : 2;
    public string OneScreenPlateEyebrow => OneScreenPlateCompletionRequired ? "VEHICLE IDENTITY REQUIRED" : "VEHICLE IDENTITY";
    public string OneScreenPlateTitle => OneScreenPlateCompletionRequired ? "Complete vehicle plate" : "Update license plate";
    public Visibility OneScreenVinOverlayVisibility => showOneScreenVinOverlay ? Visibility.Visible : Visibility.Collapsed;

    public string OneScreenOdometerMessage
    {
        get => oneScreenOdometerMessage;
        set => Set(ref oneScreenOdometerMessage, value);
    }

    /// <summary>
    /// The odometer prompt names the pending vehicle, while the plate and VIN prompts name the
    /// selected vehicle. Each falls back to "Selected vehicle" when its source is null.
    /// </summary>
    public string OneScreenOdometerVehicle => pendingOneScreenVehicle?.DisplayName ?? "Selected vehicle";

    public string OneScreenPlateText
    {
        get => oneScreenPlateText;
        set => Set(ref oneScreenPlateText, OrderInputPolicy.NormalizePlate(value));
    }

    public string OneScreenPlateStateText
    {
        get => oneScreenPlateStateText;
        // The state passes through the optional US-state normalizer before storing, so the field
        // holds only what that policy returns.
        set => Set(ref oneScreenPlateStateText, VehicleIdentityPolicy.NormalizeOptionalUsState(value));
    }

    /// <summary>
    /// The dealer plate option is always visible. Whether a dealer request sticks is decided by the
    /// normalizers on the setters below.
    /// </summary>
    public Visibility DealerPlateOptionVisibility => Visibility.Visible;

    public bool OneScreenPlateIsDealer
    {
        get => oneScreenPlateIsDealer;
        // The requested dealer flag is normalized before Set compares it, so asking for true can
        // leave the field false if the capability check says so.
        set => Set(ref oneScreenPlateIsDealer, DealerPlateCapability.NormalizeRequested(value));
    }

    public string OneScreenVehicleIdentifierText
    {
        get => oneScreenVehicleIdentifierText;
        // Only leading whitespace is removed, and null becomes an empty string. Trailing spaces
        // stay while the user is still typing.
        set => Set(ref oneScreenVehicleIdentifierText, (value ?? "").TrimStart());
    }

    /// <summary>
    /// With no selected vehicle, or a vehicle whose label is null, the field is labelled "Unit
    /// Number".
    /// </summary>
    public string OneScreenVehicleIdentifierLabel => selectedVehicle?.VehicleIdentifierLabel ?? "Unit Number";

    public string OneScreenPlateMessage
    {
        get => oneScreenPlateMessage;
        set => Set(ref oneScreenPlateMessage, value);
    }

    public string OneScreenPlateVehicle => selectedVehicle?.DisplayName ?? "Selected vehicle";

    public string OneScreenVinText
    {
        get => oneScreenVinText;
        set => Set(ref oneScreenVinText, OrderInputPolicy.NormalizeVin(value));
    }

    public string OneScreenVinMessage
    {
        get => oneScreenVinMessage;
        set => Set(ref oneScreenVinMessage, value);
    }

    public string OneScreenVinVehicle => selectedVehicle?.DisplayName ?? "Selected vehicle";
    /// <summary>
    /// The VIN action appears only for a selected vehicle whose Id is greater than zero and only
    /// while the order context is editable. The property pattern also treats a null vehicle as not
    /// eligible.
    /// </summary>
    public Visibility OneScreenVehicleVinActionVisibility => selectedVehicle is { Id: > 0 } && CanEditOneScreenOrderContext()
        ? Visibility.Visible
        : Visibility.Collapsed;

    public string OneScreenManualVinText
    {
        get => oneScreenManualVinText;
        // Manual VIN and plate entry use the same normalizers as the overlay fields, so both paths
        // store values in the same form.
        set => Set(ref oneScreenManualVinText, OrderInputPolicy.NormalizeVin(value));
    }
    public string OneScreenManualPlateText
    {
        get => oneScreenManualPlateText;
        set => Set(ref oneScreenManualPlateText, OrderInputPolicy.NormalizePlate(value));
    }

    public bool OneScreenManualPlateIsDealer
    {
        get => oneScreenManualPlateIsDealer;
        // The manual dealer flag passes through the same capability normalizer as the overlay
        // flag, so both entry paths follow one rule.
        set => Set(ref oneScreenManualPlateIsDealer, DealerPlateCapability.NormalizeRequested(value));
    }
}
