/*
 * Supplies the main window's bindable state for several areas: one-screen vehicle search and the
 * customer vehicle picker, order photo panels, the odometer modal, sticker and print profile
 * settings, the F1 daily summary, and the vehicle confirm form. Most members turn private state
 * fields into text or a WPF Visibility. Setters clean their input through OrderInputPolicy or
 * PrintLayoutProfile before storing it, and some then pass the change on to a controller: a
 * debounced customer vehicle search, a sticker preview refresh, or an update of vehicle action
 * state. Computed properties have no backing field, so a bound view updates them only when some
 * code raises their name, as the lookup-text setter does for the no-results state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelreVo;

#nullable disable

public partial class MainWindow
{
    /// <summary>
    /// Unlike most setters below, this one passes the property name to Set explicitly.
    /// </summary>
    public string OneScreenManualDecodeMessage
    {
        get => oneScreenManualDecodeMessage;
        set => Set(ref oneScreenManualDecodeMessage, value, nameof(OneScreenManualDecodeMessage));
    }

    /// <summary>
    /// Drives the vehicle search area — hidden while manual vehicle entry
    /// mode is active.
    /// </summary>
    public System.Windows.Visibility OneScreenVehicleSearchVisibility => oneScreenVehicleManualMode
        ? System.Windows.Visibility.Collapsed
        : System.Windows.Visibility.Visible;

    /// <summary>
    /// Read-only here; the field it reports is set elsewhere.
    /// OneScreenVehicleSearchSpinnerVisibility and OneScreenVehicleNoResultsVisibility also read
    /// that field.
    /// </summary>
    public bool OneScreenVehicleSearchInProgress => oneScreenVehicleSearchInProgress;

    public System.Windows.Visibility OneScreenVehicleSearchSpinnerVisibility => oneScreenVehicleSearchInProgress
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    /// <summary>
    /// All three conditions must hold: a search has completed, none is running, and the result list
    /// is empty. Before the first search, or while one is running, the empty state stays hidden
    /// even though the list has no rows.
    /// </summary>
    public System.Windows.Visibility OneScreenVehicleNoResultsVisibility =>
        oneScreenVehicleSearchCompleted && !oneScreenVehicleSearchInProgress && OneScreenVehicleResults.Count == 0
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

    public string OneScreenVehicleNoResultsMessage
    {
        get
        {
            // A blank or whitespace-only last search gives the generic prompt. Otherwise the text
            // is quoted back, so a search for "ABC123" shows that plate in the message.
            if (!string.IsNullOrWhiteSpace(oneScreenVehicleLastSearchText))
            {
                return $"No saved vehicle matched “{oneScreenVehicleLastSearchText}”. Check the VIN or plate, or choose Make / Model.";
            }

            return "Check the VIN or plate, or choose Make / Model to identify the vehicle manually.";
        }
    }

    public System.Windows.Visibility OneScreenVehicleManualVisibility => oneScreenVehicleManualMode
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    /// <summary>
    /// This depends only on whether a vehicle is selected. It does not check which screen or mode
    /// is active.
    /// </summary>
    public System.Windows.Visibility OneScreenVehicleActionsVisibility => selectedVehicle is not null
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    /// <summary>
    /// Visible only on the order builder while there's an active order id.
    /// </summary>
    public System.Windows.Visibility OneScreenOrderImagesRowVisibility
    {
        get
        {
            // activeOrderId is nullable, so the "is > 0" pattern rejects both null and
            // non-positive ids. Only a real order on the order builder shows the row.
            var isOrderBuilderScreen = oneScreenOrderEnabled && activeOrderId is > 0;
            return isOrderBuilderScreen
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }
    }

    public string OrderImagesSummaryText
    {
        get
        {
            // The loading text appears only when the photo screen is loading the same order that
            // is active. A load still running for an earlier order falls through to the count or
            // "No photos".
            if (OrderPhotosScreen.Loading && activeOrderId is > 0 && OrderPhotosScreen.OrderId == activeOrderId.Value)
            {
                return "Loading...";
            }
            // The count is fetched twice, once for the test and once for the text. A count of 1
            // gives "1 photo", and 3 gives "3 photos".
            if (activeOrderId is > 0 && OrderPhotosScreen.OrderId == activeOrderId.Value && OrderPhotosController.CountReadyOrderPhotos(Host) > 0)
            {
                var count = OrderPhotosController.CountReadyOrderPhotos(Host);
                return $"{count} photo{(count == 1 ? "" : "s")}";
            }
            return "No photos";
        }
    }

    /// <summary>
    /// Visible only when photos have been loaded for the active order.
    /// </summary>
    public System.Windows.Visibility OrderImagesLinkVisibility => OrderPhotosController.HasLoadedOrderPhotosForActiveOrder(Host)
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    /// <summary>
    /// Always collapsed.
    /// </summary>
    public System.Windows.Visibility OrderPhotosPanelVisibility => System.Windows.Visibility.Collapsed;

    /// <summary>
    /// True only on screens where photos belong: read-only customer history
    /// details and the closed-order view, while photos are loading, tiles are
    /// available, or the lookup confirmed an empty set.
    /// </summary>
    public System.Windows.Visibility OrderHistoryInlinePhotosVisibility
    {
        get
        {
            // The same three screen names appear in OrderPhotosEmptyVisibility. Both lists must
            // change together, or the empty state could show on a screen where the inline block is
            // hidden.
            var isHistoryDetailScreen = currentScreen is "reprint-detail"
                or "customer-order-history-detail"
                or "closed-order-view";
            // Any one of the three conditions is enough. Whenever OrderPhotosEmptyVisibility is
            // Visible, this is Visible too, because its empty-lookup test is one of these
            // conditions.
            bool show = isHistoryDetailScreen
                && (OrderPhotosScreen.Loading
                    || OrderPhotoTiles.Count > 0
                    || OrderPhotosController.HasEmptyOrderPhotoLookupForActiveOrder(Host));
            return show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
    }

    public System.Windows.Visibility OrderPhotosLoadingVisibility => OrderPhotosScreen.LoadingVisibility;

    public System.Windows.Visibility OrderPhotosEmptyVisibility
    {
        get
        {
            // The empty lookup is checked against the active order through the controller, not
            // against OrderPhotosScreen.OrderId.
            bool hasEmptyLookup = OrderPhotosController.HasEmptyOrderPhotoLookupForActiveOrder(Host);
            // The inline history surface falls back to its own friendly empty state
            // when lookup succeeds with nothing on file and no tiles to show.
            var isHistoryDetailScreen = currentScreen is "reprint-detail"
                or "customer-order-history-detail"
                or "closed-order-view";
            // This is the narrow case of the inline block: not loading, no tiles, and a confirmed
            // empty lookup. While a load is running the loading indicator takes precedence.
            bool show = isHistoryDetailScreen
                && !OrderPhotosScreen.Loading
                && OrderPhotoTiles.Count == 0
                && hasEmptyLookup;
            return show ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
    }

    /// <summary>
    /// This and the next few members pass values straight through from OrderPhotosScreen and do not
    /// change them.
    /// </summary>
    public string OrderPhotosStatusText => OrderPhotosScreen.StatusText;

    public System.Windows.Visibility OrderPhotosStatusVisibility => OrderPhotosScreen.StatusVisibility;

    public System.Windows.Visibility OrderPhotoOverlayVisibility => OrderPhotosScreen.OverlayVisibility;

    public System.Windows.Media.ImageSource SelectedOrderPhotoImage => OrderPhotosScreen.SelectedImage;

    public string SelectedOrderPhotoTitle => OrderPhotosScreen.SelectedTitle;

    // The odometer modal is shared between the new-order flow (record current
    // mileage) and the edit flow (update recorded mileage); the edit-only flag
    // selects the edit wording.
    public string OneScreenOdometerEyebrow => oneScreenOdometerEditOnly
        ? "VEHICLE MILEAGE"
        : "CURRENT ODOMETER";

    /// <summary>
    /// Same edit-only flag as the eyebrow above. Title, cancel and primary texts all switch
    /// together.
    /// </summary>
    public string OneScreenOdometerTitle => oneScreenOdometerEditOnly
        ? "Update odometer"
        : "Record current mileage";

    public string OneScreenOdometerCancelText => oneScreenOdometerEditOnly ? "Cancel" : "Back";

    public string OneScreenOdometerPrimaryText => oneScreenOdometerEditOnly ? "Save Mileage" : "Continue";

    /// <summary>
    /// Filtered + sorted view over <see cref="OneScreenCustomerVehicleChoices"/>.
    /// </summary>
    public System.ComponentModel.ICollectionView OneScreenCustomerVehicleChoicesView { get; internal set; }

    /// <summary>
    /// Filter box bound from OneScreenVehiclePickerStep. Setter schedules the
    /// debounced customer vehicle search whenever the text changes.
    /// </summary>
    public string OneScreenCustomerVehicleFilterText
    {
        // A null value is stored as "", so changing null to "" or back does not count as a change
        // and does not schedule another search.
        get => oneScreenCustomerVehicleFilterText;
        set
        {
            if (Set(ref oneScreenCustomerVehicleFilterText, value ?? ""))
            {
                // The search is scheduled only when Set reports a change. Setting the same text
                // again does not queue a new search.
                OneScreenCustomerFleetController.ScheduleOneScreenCustomerVehicleSearch(Host);
            }
        }
    }

    /// <summary>
    /// Shown when filter text is set and the loaded view has no rows.
    /// </summary>
    public System.Windows.Visibility OneScreenCustomerVehicleFilterEmptyVisibility =>
        !oneScreenCustomerVehicleLoading
        && OneScreenCustomerVehicleChoicesView.IsEmpty
        && !string.IsNullOrWhiteSpace(oneScreenCustomerVehicleFilterText)
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

    /// <summary>
    /// Shares its condition with OneScreenCustomerVehicleCanViewMore, so the button's visibility
    /// and its enabled state agree. The two must be changed together.
    /// </summary>
    public System.Windows.Visibility OneScreenCustomerVehicleViewMoreVisibility =>
        !oneScreenCustomerVehicleLoading && oneScreenCustomerVehicleHasMore
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

    public bool OneScreenCustomerVehicleCanViewMore =>
        !oneScreenCustomerVehicleLoading && oneScreenCustomerVehicleHasMore;

    public string OneScreenCustomerVehicleFilterStatusText
    {
        get
        {
            // While a load runs, the status shows "Searching..." if there is filter text and
            // "Loading..." if there is none.
            if (oneScreenCustomerVehicleLoading)
            {
                return !string.IsNullOrWhiteSpace(oneScreenCustomerVehicleFilterText)
                    ? "Searching..."
                    : "Loading...";
            }

            // The "+" suffix marks that more rows exist beyond those loaded.
            var moreSuffix = oneScreenCustomerVehicleHasMore ? "+" : "";
            // Counts the rows that pass the view's filter by enumerating the view, so the number
            // reflects filtering and not the size of the source collection.
            var resultCount = OneScreenCustomerVehicleChoicesView.Cast<object>().Count();

            if (!string.IsNullOrWhiteSpace(oneScreenCustomerVehicleFilterText))
            {
                // Filtered example: 12 visible rows with more available gives "12+ matches"; one
                // row with no more gives "1 match". N0 adds culture group separators, so 1250
                // reads "1,250" under en-US.
                return $"{resultCount:N0}{moreSuffix} match{(resultCount == 1 ? "" : "es")}";
            }

            // With no filter, the total comes from the underlying OneScreenCustomerVehicleChoices
            // collection, not from the view count computed above.
            return $"Showing {OneScreenCustomerVehicleChoices.Count:N0}{moreSuffix}";
        }
    }

    public VehicleSummary OneScreenVehicleSelection
    {
        get => oneScreenVehicleSelection;
        set
        {
            if (Set(ref oneScreenVehicleSelection, value))
            {
                // OneScreenVehicleCanUseSelection depends on the selection, so it is raised only
                // when Set reports a real change.
                OnPropertyChanged(nameof(OneScreenVehicleCanUseSelection));
            }
        }
    }

    public OneScreenCustomerVehicleChoice OneScreenCustomerVehicleSelection
    {
        get => oneScreenCustomerVehicleSelection;
        set => Set(ref oneScreenCustomerVehicleSelection, value);
    }

    public VehicleCatalogOption OneScreenVehicleMake
    {
        get => oneScreenVehicleMake;
        set => Set(ref oneScreenVehicleMake, value);
    }

    public VehicleCatalogOption OneScreenVehicleModel
    {
        get => oneScreenVehicleModel;
        set => Set(ref oneScreenVehicleModel, value);
    }

    public VehicleCatalogOption OneScreenVehicleYear
    {
        get => oneScreenVehicleYear;
        set => Set(ref oneScreenVehicleYear, value);
    }

    public VehicleCatalogOption OneScreenVehicleEngine
    {
        get => oneScreenVehicleEngine;
        set => Set(ref oneScreenVehicleEngine, value);
    }

    public VehicleCatalogOption OneScreenVehicleDrive
    {
        get => oneScreenVehicleDrive;
        set => Set(ref oneScreenVehicleDrive, value);
    }

    public System.Windows.Visibility TaskPanelVisibility
    {
        get
        {
            if (showAutoDataOneScreenPreview)
            {
                return System.Windows.Visibility.Collapsed;
            }
            // The "or" here is a pattern combinator on currentScreen. This reads as enabled &&
            // (screen is "services" or "open"); it is not (enabled && services) || open.
            if (oneScreenOrderEnabled && currentScreen is "services" or "open")
            {
                return System.Windows.Visibility.Collapsed;
            }
            return System.Windows.Visibility.Visible;
        }
    }

    public string QuickSaleVehicleLookupText
    {
        get => quickSaleVehicleLookupText;
        set
        {
            // The plate is normalized before comparison, so typing text that normalizes to the
            // current value returns early and keeps the current results.
            var normalized = OrderInputPolicy.NormalizePlate(value);
            if (!Set(ref quickSaleVehicleLookupText, normalized))
            {
                return;
            }

            // Any change to the search text invalidates the prior result set
            // (otherwise the empty-state would lie about a still-displayed
            // search).
            oneScreenVehicleSearchCompleted = false;
            // These flags are plain fields with no notification of their own, which is why
            // OneScreenVehicleNoResultsVisibility is raised by hand below.
            oneScreenVehicleSearchFailed = false;
            // Results and selection are cleared only while the vehicle overlay is showing.
            // Assigning null goes through OneScreenVehicleSelection's setter, which also refreshes
            // OneScreenVehicleCanUseSelection.
            if (showOneScreenVehicleOverlay)
            {
                OneScreenVehicleSelection = null;
                OneScreenVehicleResults.Clear();
            }
            OnPropertyChanged(nameof(OneScreenVehicleNoResultsVisibility));

            // Re-evaluate the visible primary button. Only fires when the
            // typed text actually changed.
            VehicleFinderGuardController.NotifyOneScreenVehicleActionStateChanged(Host);
        }
    }

    public string QuickSaleVehicleLookupMessage
    {
        get => quickSaleVehicleLookupMessage;
        set => Set(ref quickSaleVehicleLookupMessage, value);
    }

    public System.Windows.Visibility StickerIntervalOverlayVisibility => showStickerIntervalOverlay
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    public System.Windows.Visibility StickerCustomMilesVisibility => showStickerCustomMiles
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    public System.Windows.Visibility CustomStickerOverlayVisibility => showCustomStickerOverlay
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    public string CustomStickerNextMileageText
    {
        get => customStickerNextMileageText;
        // Non-digits are stripped before storing, so the stored value holds only digits. The year
        // and custom-miles setters below do the same.
        set => Set(ref customStickerNextMileageText, OrderInputPolicy.DigitsOnly(value));
    }

    public string CustomStickerDueDateText
    {
        get => customStickerDueDateText;
        set => Set(ref customStickerDueDateText, value);
    }

    public string CustomStickerOilText
    {
        get => customStickerOilText;
        set => Set(ref customStickerOilText, value);
    }

    public string CustomStickerFilterText
    {
        get => customStickerFilterText;
        set => Set(ref customStickerFilterText, value);
    }

    public string CustomStickerYearText
    {
        get => customStickerYearText;
        set => Set(ref customStickerYearText, OrderInputPolicy.DigitsOnly(value));
    }

    public string CustomStickerMakeText
    {
        get => customStickerMakeText;
        set => Set(ref customStickerMakeText, value);
    }

    public string CustomStickerModelText
    {
        get => customStickerModelText;
        set => Set(ref customStickerModelText, value);
    }

    public string CustomStickerEngineText
    {
        get => customStickerEngineText;
        set => Set(ref customStickerEngineText, value);
    }

    public string CustomStickerPlateText
    {
        get => customStickerPlateText;
        // Uses the same plate normalization as QuickSaleVehicleLookupText, so both plate entries
        // store text in one form.
        set => Set(ref customStickerPlateText, OrderInputPolicy.NormalizePlate(value));
    }

    public string CustomStickerMessage
    {
        get => customStickerMessage;
        set => Set(ref customStickerMessage, value);
    }

    public System.Windows.Visibility PrintProfileOverlayVisibility => showPrintProfileOverlay
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    public System.Windows.Visibility EnhancedStickerDesignerOverlayVisibility => showEnhancedStickerDesignerOverlay
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    /// <summary>
    /// Each panel needs an exact mode string. A mode that is neither "documents" nor "sticker"
    /// hides both panels, while the eyebrow, title and subtitle below still show the document
    /// wording, because they only test for "sticker".
    /// </summary>
    public System.Windows.Visibility PrintDocumentProfileVisibility => printProfileMode is "documents"
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    public System.Windows.Visibility PrintStickerProfileVisibility => printProfileMode is "sticker"
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    public string PrintProfileEyebrow => printProfileMode == "sticker" ? "STICKER MEDIA" : "DOCUMENT PAPER";

    public string PrintProfileTitle => printProfileMode == "sticker"
        ? "Store sticker print studio"
        : "Receipt and invoice layouts";

    public string PrintProfileSubtitle => printProfileMode == "sticker"
        ? "The label design is shared by this store. Printer feed corrections remain local to this workstation."
        : "Automatic uses the selected Windows queue. Override it when a queue exposes the wrong paper size.";

    /// <summary>
    /// Paper choices come from the layout profile's list. The two paper setters below pass values
    /// through that profile's NormalizePaperFormat before storing.
    /// </summary>
    public IReadOnlyList<string> PrintPaperOptions => PrintLayoutProfile.PaperFormats;

    public string InvoicePaperFormatText
    {
        get => invoicePaperFormatText;
        set => Set(ref invoicePaperFormatText, PrintLayoutProfile.NormalizePaperFormat(value));
    }

    public string ReceiptPaperFormatText
    {
        get => receiptPaperFormatText;
        set => Set(ref receiptPaperFormatText, PrintLayoutProfile.NormalizePaperFormat(value));
    }

    public string StickerWidthText
    {
        get => stickerWidthText;
        set
        {
            // Width, height, gap, content top, the three margins, font size, bold, preprinted and
            // upside-down all refresh the sticker preview when they change.
            if (Set(ref stickerWidthText, OrderInputPolicy.DecimalOnly(value)))
            {
                PrinterSettingsController.NotifyStickerPreviewChanged(Host);
            }
        }
    }

    public string StickerPitchText
    {
        get => stickerPitchText;
        // Pitch is kept as a decimal string, but this setter does not call
        // NotifyStickerPreviewChanged.
        set => Set(ref stickerPitchText, OrderInputPolicy.DecimalOnly(value));
    }

    public string StickerHeightText
    {
        get => stickerHeightText;
        set
        {
            if (Set(ref stickerHeightText, OrderInputPolicy.DecimalOnly(value)))
            {
                PrinterSettingsController.NotifyStickerPreviewChanged(Host);
            }
        }
    }

    public string StickerGapText
    {
        get => stickerGapText;
        set
        {
            if (Set(ref stickerGapText, OrderInputPolicy.DecimalOnly(value)))
            {
                PrinterSettingsController.NotifyStickerPreviewChanged(Host);
            }
        }
    }

    public string StickerContentTopText
    {
        get => stickerContentTopText;
        set
        {
            if (Set(ref stickerContentTopText, OrderInputPolicy.DecimalOnly(value)))
            {
                PrinterSettingsController.NotifyStickerPreviewChanged(Host);
            }
        }
    }

    public string StickerMarginRightText
    {
        get => stickerMarginRightText;
        set
        {
            if (Set(ref stickerMarginRightText, OrderInputPolicy.DecimalOnly(value)))
            {
                PrinterSettingsController.NotifyStickerPreviewChanged(Host);
            }
        }
    }

    public string StickerMarginBottomText
    {
        get => stickerMarginBottomText;
        set
        {
            if (Set(ref stickerMarginBottomText, OrderInputPolicy.DecimalOnly(value)))
            {
                PrinterSettingsController.NotifyStickerPreviewChanged(Host);
            }
        }
    }

    public string StickerMarginLeftText
    {
        get => stickerMarginLeftText;
        set
        {
            if (Set(ref stickerMarginLeftText, OrderInputPolicy.DecimalOnly(value)))
            {
                PrinterSettingsController.NotifyStickerPreviewChanged(Host);
            }
        }
    }

    public string StickerOffsetXText
    {
        get => stickerOffsetXText;
        // SignedDecimalOnly keeps a sign, so offsets can shift the print left or up. The margin
        // fields above use DecimalOnly instead. Neither offset refreshes the preview here.
        set => Set(ref stickerOffsetXText, OrderInputPolicy.SignedDecimalOnly(value));
    }

    public string StickerOffsetYText
    {
        get => stickerOffsetYText;
        set => Set(ref stickerOffsetYText, OrderInputPolicy.SignedDecimalOnly(value));
    }

    public string StickerFontSizeText
    {
        get => stickerFontSizeText;
        set
        {
            if (Set(ref stickerFontSizeText, OrderInputPolicy.DecimalOnly(value)))
            {
                PrinterSettingsController.NotifyStickerPreviewChanged(Host);
            }
        }
    }

    public string StickerSectionFontSizeText
    {
        get => stickerSectionFontSizeText;
        // Section font size and cut characters are stored without a preview refresh, unlike the
        // main font size.
        set => Set(ref stickerSectionFontSizeText, OrderInputPolicy.DecimalOnly(value));
    }

    public string StickerCutCharactersText
    {
        get => stickerCutCharactersText;
        set => Set(ref stickerCutCharactersText, OrderInputPolicy.DecimalOnly(value));
    }

    public string StickerLayoutMessage
    {
        get => stickerLayoutMessage;
        internal set => Set(ref stickerLayoutMessage, value);
    }

    /// <summary>
    /// When true the content block is wrapped in <c>[fit]...[/fit]</c> so it shrinks
    /// to fit the remaining space below the header at print time. When false, the
    /// markers are stripped from the stored template so the content always prints
    /// at a fixed size. Toggling this on preserves the existing inner content.
    /// </summary>
    public bool StickerAllowAutoFit
    {
        get
        {
            // Auto-fit counts as on only when the whole template starts with "[fit]" and ends with
            // "[/fit]" (case ignored). A marker in the middle does not count.
            var template = StickerContentTemplate;
            return template.StartsWith("[fit]", StringComparison.OrdinalIgnoreCase)
                && template.EndsWith("[/fit]", StringComparison.OrdinalIgnoreCase);
        }
        set
        {
            // If the stored template is blank, the getter returns the built-in default, so turning
            // auto-fit on from a blank setting wraps and stores that default.
            var current = StickerContentTemplate;
            // Returning when the requested state already holds keeps the setter from wrapping the
            // template twice, or from cutting five characters off text that has no "[fit]" prefix.
            if (value == StickerAllowAutoFit)
            {
                return;
            }

            string next;
            if (!value)
            {
                // Drops the five-character "[fit]" prefix and then removes every "[/fit]" in the
                // rest, including any inside the content. Example: "[fit]A[/fit]" becomes
                // "A[/fit]" and then "A".
                next = current[5..].Replace("[/fit]", "", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                next = "[fit]" + current + "[/fit]";
            }

            // Storing the template raises StickerAllowAutoFit itself, so the OnPropertyChanged
            // call after it raises that name a second time.
            StickerContentTemplate = next;
            OnPropertyChanged(nameof(StickerAllowAutoFit));
        }
    }

    public string StickerContentTemplate
    {
        // A blank or whitespace setting falls back to the built-in six-line layout. Storing ""
        // therefore makes the getter return that default again.
        get => string.IsNullOrWhiteSpace(settings.StickerContentTemplate)
            ? "MILEAGE  {{next_mileage}}\nDATE      {{next_date}}\nOIL       {{oil}}\nFILTER    {{filter}}\n{{vehicle}}\nPLATE {{plate}}"
            : settings.StickerContentTemplate;
        set
        {
            var template = value ?? "";
            // Compares against the raw stored value, not the getter's default. Assigning the
            // default text while the setting is blank still counts as a change and stores it.
            if (settings.StickerContentTemplate == template)
            {
                return;
            }

            // The template lives in the settings record, not in a field. The whole record is
            // replaced with a copy that has the new template.
            settings = settings with { StickerContentTemplate = template };
            OnPropertyChanged(nameof(StickerContentTemplate));
            // StickerAllowAutoFit is computed from the template, so it must be raised along with
            // it.
            OnPropertyChanged(nameof(StickerAllowAutoFit));
            PrinterSettingsController.NotifyStickerPreviewChanged(Host);
        }
    }

    public bool StickerBold
    {
        get => stickerBold;
        set
        {
            if (Set(ref stickerBold, value))
            {
                PrinterSettingsController.NotifyStickerPreviewChanged(Host);
            }
        }
    }

    public bool StickerPreprinted
    {
        get => stickerPreprinted;
        set
        {
            if (Set(ref stickerPreprinted, value))
            {
                PrinterSettingsController.NotifyStickerPreviewChanged(Host);
            }
        }
    }

    public bool StickerUpsideDown
    {
        get => stickerUpsideDown;
        set
        {
            if (Set(ref stickerUpsideDown, value))
            {
                PrinterSettingsController.NotifyStickerPreviewChanged(Host);
            }
        }
    }

    /// <summary>
    /// The preview turns 180 degrees when upside-down printing is on, matching the stored flag.
    /// </summary>
    public double StickerPreviewRotationAngle => StickerUpsideDown ? 180 : 0;

    // Preview dimensions and margins come from the shared sticker preview metrics.
    public double StickerPreviewWidth => PrinterSettingsController.StickerPreviewMetrics(Host).Width;

    /// <summary>
    /// Each dimension calls StickerPreviewMetrics on its own, so the metrics are computed again for
    /// every read.
    /// </summary>
    public double StickerPreviewHeight => PrinterSettingsController.StickerPreviewMetrics(Host).Height;

    public System.Windows.Thickness StickerPreviewContentMargin => PrinterSettingsController.StickerPreviewMetrics(Host).Margin;

    public System.Windows.Visibility StickerPreviewPreprintVisibility => StickerPreprinted
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    public double StickerPreviewFontSize
    {
        get
        {
            // If the font size text does not parse, the preview uses 8.5. The result is then
            // clamped: "30" previews at 24, "3" at 5, and "abc" at 8.5.
            var fontSizeDots = MainWindow.TryParseProfileNumber(StickerFontSizeText, out var parsedFont)
                ? parsedFont
                : 8.5;
            return Math.Clamp(fontSizeDots, 5, 24);
        }
    }

    public System.Windows.FontWeight StickerPreviewFontWeight => StickerBold
        ? System.Windows.FontWeights.Bold
        : System.Windows.FontWeights.SemiBold;

    public string PrintProfileMessage
    {
        get => printProfileMessage;
        set => Set(ref printProfileMessage, value);
    }

    /// <summary>
    /// Sticker mode shows one capability line. Any other mode shows two lines, one for the invoice
    /// queue and one for the receipt queue.
    /// </summary>
    public string PrintProfileDetectedPrinter => printProfileMode == "sticker"
        ? PrinterSettingsController.DescribePrinterCapabilities(Host, "sticker")
        : "Invoice: " + PrinterSettingsController.DescribePrinterCapabilities(Host, "invoice")
            + "\nReceipt: " + PrinterSettingsController.DescribePrinterCapabilities(Host, "receipt");

    public string StickerCustomMilesText
    {
        get => stickerCustomMilesText;
        set => Set(ref stickerCustomMilesText, OrderInputPolicy.DigitsOnly(value));
    }

    public string StickerCustomViscosityText
    {
        get => stickerCustomViscosityText;
        // Null becomes "", and the value is trimmed and uppercased, so " 5w-30 " is stored as
        // "5W-30".
        set => Set(ref stickerCustomViscosityText, (value ?? "").Trim().ToUpperInvariant());
    }

    public System.Windows.Visibility BusyVisibility => ApplicationStatusScreen.BusyVisibility;

    /// <summary>
    /// True only for roles allowed to open the F1 Daily Summary modal
    /// (Admin / Owner).
    /// </summary>
    public bool CanViewF1DailySummary => currentUserRole is "admin" or "owner";

    /// <summary>
    /// Collapses the entire Service/Software summary block for users who may
    /// not view the F1 daily summary.
    /// </summary>
    public System.Windows.Visibility F1SummaryAccessVisibility => CanViewF1DailySummary
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    /// <summary>
    /// Collapses the inline business-day summary on the one-screen software page
    /// when it has been hidden. Still gated by the Admin/Owner role above.
    /// </summary>
    public System.Windows.Visibility F1ServiceSummaryVisibility => CanViewF1DailySummary && showF1ServiceSummary
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    public string F1DayStoreText => string.IsNullOrWhiteSpace(settings.StoreName)
        ? "Today at this store"
        : settings.StoreName;

    /// <summary>
    /// Loading takes priority over the timestamp. After a refresh, the "t" format shows the update
    /// time in the current culture's short time pattern.
    /// </summary>
    public string F1DayStatusText => f1DailySummaryLoading
        ? "Refreshing today's business-day totals…"
        : f1DailySummaryUpdatedAt.HasValue
            ? $"Today · updated {f1DailySummaryUpdatedAt.Value:t}"
            : "Today's business-day totals";

    /// <summary>
    /// Each F1 figure shows "—" until a summary is loaded. Currency values use the current
    /// culture's "C" format.
    /// </summary>
    public string F1DrawerCashText => f1DailySummary?.DrawerCash.ToString("C") ?? "—";

    public string F1ServedVehiclesText => f1DailySummary?.ServedVehicles.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) ?? "—";

    public string F1OilChangesText => f1DailySummary?.OilChanges.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) ?? "—";

    public string F1OpenOrdersText => f1DailySummary?.OpenOrders.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) ?? "—";

    public string F1SalesTotalText => f1DailySummary?.SalesTotal.ToString("C") ?? "—";

    public string F1TotalTransactionsText => f1DailySummary?.TotalTransactions.ToString("C") ?? "—";

    /// <summary>
    /// The invoice-based average is used when it is positive. Otherwise it falls back to the
    /// general average: an invoice average of 0 with an average ticket of 42.5 shows 42.5 as
    /// currency.
    /// </summary>
    public string F1AverageTicketText => f1DailySummary is null
        ? "—"
        : (f1DailySummary.AverageInvoiceTicket > 0m
            ? f1DailySummary.AverageInvoiceTicket
            : f1DailySummary.AverageTicket).ToString("C");

    /// <summary>
    /// Uses the same fallback rule as the average ticket: check-in-to-checkout minutes if positive,
    /// otherwise average service minutes, both formatted by FormatF1Duration.
    /// </summary>
    public string F1AverageCheckInCheckoutText => f1DailySummary is null
        ? "—"
        : MainWindow.FormatF1Duration(f1DailySummary.AverageCheckInCheckoutMinutes > 0m
            ? f1DailySummary.AverageCheckInCheckoutMinutes
            : f1DailySummary.AverageServiceMinutes);

    /// <summary>
    /// A null summary or null vehicle is passed to FormatF1VehicleLabel together with the fallback
    /// text to show.
    /// </summary>
    public string F1LastCheckedOutVehicleText => MainWindow.FormatF1VehicleLabel(
        f1DailySummary?.LastCheckedOutVehicle,
        "None checked out yet");

    public string F1CurrentInServiceVehicleText => MainWindow.FormatF1VehicleLabel(
        f1DailySummary?.CurrentInServiceVehicle,
        "No vehicle in service");

    // Nothing sets the show flags true, so the screens that fill these forms show them too.
    public System.Windows.Visibility CustomerFormVisibility => showCustomerForm || currentScreen is "customer-add" or "customer-review"
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    /// <summary>
    /// Shown by the flag or by the "new-vehicle" screen. The conditional operator binds last, so
    /// the whole || expression is the condition.
    /// </summary>
    public System.Windows.Visibility VehicleFormVisibility => showVehicleForm || currentScreen == "new-vehicle"
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    public System.Windows.Visibility VehicleConfirmVisibility => currentScreen == "vehicle-confirm"
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    /// <summary>
    /// Gives "" when no vehicle is selected or the vehicle has no VIN, so the bound text never
    /// receives null from here.
    /// </summary>
    public string ConfirmVehicleVinText => selectedVehicle?.Vin ?? "";

    public string ConfirmVehicleVinEntry
    {
        get => VehicleFormScreen.ConfirmationVin;
        // Passes straight through to the form screen's ConfirmationVin and raises no notification
        // here.
        set => VehicleFormScreen.ConfirmationVin = value;
    }

    /// <summary>
    /// The VIN can be entered only on the confirm screen, for a selected vehicle that has no VIN
    /// but does have year, make, model and engine. Lacking any one of these, the field stays
    /// locked.
    /// </summary>
    public bool ConfirmVehicleVinEditable =>
        currentScreen == "vehicle-confirm"
        && selectedVehicle is not null
        && string.IsNullOrWhiteSpace(selectedVehicle.Vin)
        && !string.IsNullOrWhiteSpace(selectedVehicle.Year)
        && !string.IsNullOrWhiteSpace(selectedVehicle.Make)
        && !string.IsNullOrWhiteSpace(selectedVehicle.Model)
        && !string.IsNullOrWhiteSpace(selectedVehicle.Engine);

    /// <summary>
    /// The exact inverse of ConfirmVehicleVinEditable, so this is Visible on every screen other
    /// than vehicle-confirm as well.
    /// </summary>
    public System.Windows.Visibility ConfirmVehicleVinLockedVisibility =>
        ConfirmVehicleVinEditable
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
}
