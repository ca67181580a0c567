/*
 * Computed display properties that turn the window's selection state (vehicle, customer, fleet
 * account), current screen name and overlay flags into strings, Visibility values and layout sizes
 * for bindings. The getters store nothing and recompute on every read, so a bound element sees a
 * new value only when a PropertyChanged notification is raised for that name; the two
 * fitment-state methods here raise such notifications for two sale properties. One chain drives
 * most of the layout: ModernOneScreenServiceContextActive feeds
 * PolishedOneScreenWorkspaceVisibility, which either hides each Legacy* element or swaps in fixed
 * modern header, footer and border sizes. The vehicle insights drawer shows a cached snapshot only
 * while that snapshot's recorded vehicle and order ids still match the current ones. Odometer
 * input is passed through a digits-only policy before it is stored and used to refresh the
 * timeline.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace MelreVo;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Attached versus walk-in is decided by HasSelectedCustomer rather than a plain null check on
    /// selectedCustomer.
    /// </summary>
    public string OneScreenSaleCustomerState =>
        HasSelectedCustomer(selectedCustomer) ? "CUSTOMER ATTACHED" : "WALK-IN CUSTOMER";

    /// <summary>
    /// Three cases: no vehicle gives an empty string, a vehicle with a blank last visit gives "No
    /// completed visit found", and otherwise the stored visit text is shown.
    /// </summary>
    public string OneScreenLastVisitText =>
        selectedVehicle is null
            ? ""
            : string.IsNullOrWhiteSpace(oneScreenLastVisit)
                ? "No completed visit found"
                : oneScreenLastVisit;

    public string OneScreenLastOilText =>
        oneScreenLastOil is not null ? oneScreenLastOil.Item : "Not available";

    public string OneScreenLastFilterText =>
        oneScreenLastFilter is not null ? oneScreenLastFilter.Item : "Not available";

    public string OneScreenPreviousOdometersText => oneScreenPreviousOdometers;

    public Visibility OneScreenOdometerHistoryOverlayVisibility =>
        showOneScreenOdometerHistoryOverlay ? Visibility.Visible : Visibility.Collapsed;

    public Visibility OneScreenSaleDetailsOverlayVisibility =>
        showOneScreenSaleDetailsOverlay ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The action appears only when there are two or more previous odometer rows; zero or one row
    /// hides it.
    /// </summary>
    public Visibility OneScreenOdometerHistoryActionVisibility =>
        OneScreenPreviousOdometerRows.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

    public string OneScreenOdometerHistoryTitle =>
        selectedVehicle?.DisplayName ?? "Vehicle mileage history";

    /// <summary>
    /// Exactly one row uses the singular form; any other count uses N0 grouping in the current
    /// culture, e.g. 1250 gives "1,250 previous readings" under en-US, and 0 gives "0 previous
    /// readings".
    /// </summary>
    public string OneScreenOdometerHistoryCountText =>
        OneScreenPreviousOdometerRows.Count == 1
            ? "1 previous reading"
            : $"{OneScreenPreviousOdometerRows.Count:N0} previous readings";

    /// <summary>
    /// Reuse needs a saved vehicle (Id above zero) and at least one of the last oil or last filter
    /// records. A vehicle with Id 0 or no prior records gives false, and OneScreenReuseVisibility
    /// follows this value.
    /// </summary>
    public bool OneScreenCanReuseLastService =>
        selectedVehicle is { Id: > 0 } && (oneScreenLastOil is not null || oneScreenLastFilter is not null);

    public Visibility OneScreenLastServiceVisibility =>
        selectedVehicle is null ? Visibility.Collapsed : Visibility.Visible;

    public Visibility OneScreenReuseVisibility =>
        OneScreenCanReuseLastService ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The user's open flag alone is not enough: if the context has moved to another vehicle or
    /// order, the drawer hides even though the flag is still set.
    /// </summary>
    public bool IsVehicleInsightsDrawerOpen =>
        showVehicleInsightsDrawer && HasCurrentVehicleInsightsContext;

    /// <summary>
    /// All five checks must pass: the snapshot has content, the screen is "services", the order
    /// banner is visible, and the selected vehicle and active order ids equal the ids the snapshot
    /// was captured for. Selecting a different vehicle breaks the id match and hides the drawer
    /// without clearing the snapshot.
    /// </summary>
    internal bool HasCurrentVehicleInsightsContext =>
        vehicleInsightsSnapshot?.HasContent == true
        && currentScreen == "services"
        && OneScreenOrderBannerVisibility == Visibility.Visible
        && selectedVehicle?.Id == vehicleInsightsVehicleId
        && activeOrderId == vehicleInsightsOrderId;

    public Visibility VehicleInsightsDrawerVisibility =>
        IsVehicleInsightsDrawerOpen ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Reopening is offered only while the drawer is closed, the context is current, and the
    /// fingerprint of the current snapshot with its vehicle and order ids equals the fingerprint
    /// recorded on dismissal. A snapshot with a different fingerprint fails that comparison, so the
    /// reopen control stays hidden for it.
    /// </summary>
    public bool CanReopenVehicleInsights =>
        !showVehicleInsightsDrawer
        && HasCurrentVehicleInsightsContext
        && vehicleInsightsSnapshot is not null
        && dismissedVehicleInsightsFingerprint ==
           MainWindow.VehicleInsightsContextFingerprint(vehicleInsightsSnapshot, vehicleInsightsVehicleId, vehicleInsightsOrderId);

    public Visibility VehicleInsightsReopenVisibility =>
        CanReopenVehicleInsights ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// With a non-empty recommendation list the badge shows the count in invariant culture, e.g. 3
    /// gives "3". With no snapshot or no recommendations it shows "!".
    /// </summary>
    public string VehicleInsightsReopenBadgeText =>
        vehicleInsightsSnapshot?.Recommendations is { Count: > 0 } recommendations
            ? recommendations.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : "!";

    public string VehicleInsightsVisitText =>
        vehicleInsightsSnapshot?.VisitDate ?? "Previous visit";

    public IReadOnlyList<OrderRecommendationResult> VehicleInsightsRecommendations =>
        vehicleInsightsSnapshot?.Recommendations ?? Array.Empty<OrderRecommendationResult>();

    public Visibility VehicleInsightsRecommendationsVisibility =>
        vehicleInsightsSnapshot?.HasRecommendations == true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The singular form is used only for exactly one recommendation; with no snapshot the count
    /// falls back to 0, giving "0 recommendations".
    /// </summary>
    public string VehicleInsightsRecommendationCountText =>
        vehicleInsightsSnapshot?.Recommendations is { Count: 1 }
            ? "1 recommendation"
            : $"{vehicleInsightsSnapshot?.Recommendations.Count ?? 0:N0} recommendations";

    public string VehicleInsightsPrivateComments => vehicleInsightsSnapshot?.PrivateComments ?? "";

    public Visibility VehicleInsightsPrivateCommentsVisibility =>
        vehicleInsightsSnapshot?.HasPrivateComments == true ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Decides whether the stored fitment state belongs to the currently selected vehicle. Saved
    /// vehicles are compared by Id; when neither side has a positive Id, the trimmed VIN is
    /// compared case-insensitively.
    /// </summary>
    internal bool SelectedVehicleFitmentStateMatches()
    {
        if (selectedVehicle is null)
        {
            return false;
        }

        // If either side has a positive Id, matching is by Id only, and both must be positive and
        // equal. For example, selected Id 42 against stored Id 0 gives false, so state recorded
        // without an Id does not match a vehicle that has one.
        if (selectedVehicle.Id > 0 || oneScreenVehicleFitmentStateVehicleId > 0)
        {
            return selectedVehicle.Id > 0
                   && selectedVehicle.Id == oneScreenVehicleFitmentStateVehicleId;
        }

        // An empty VIN after trimming never matches, so two vehicles with blank VINs never share
        // state. Trimming here matches the trimmed VIN stored by SetOneScreenVehicleFitmentState.
        var vin = selectedVehicle.Vin.Trim();
        return vin.Length > 0
               && string.Equals(
                   vin,
                   oneScreenVehicleFitmentStateVin,
                   StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Ready also requires a positive Id, so an unsaved vehicle matched only by VIN is never
    /// reported ready, while IsSelectedVehicleFitmentUnavailable below can still return true for
    /// it.
    /// </summary>
    internal bool IsSelectedVehicleFitmentReady() =>
        selectedVehicle?.Id > 0
        && SelectedVehicleFitmentStateMatches()
        && oneScreenVehicleFitmentState == MainWindow.OneScreenVehicleFitmentState.Ready;

    internal bool IsSelectedVehicleFitmentUnavailable() =>
        SelectedVehicleFitmentStateMatches()
        && oneScreenVehicleFitmentState == MainWindow.OneScreenVehicleFitmentState.Unavailable;

    /// <summary>
    /// Stores the state together with the identity of the vehicle it belongs to. A null vehicle
    /// stores Id 0 and an empty VIN, which SelectedVehicleFitmentStateMatches never matches. It
    /// then notifies the two sale properties that depend on this state.
    /// </summary>
    internal void SetOneScreenVehicleFitmentState(
        MainWindow.OneScreenVehicleFitmentState state,
        VehicleSummary? vehicle)
    {
        oneScreenVehicleFitmentState = state;
        oneScreenVehicleFitmentStateVehicleId = vehicle?.Id ?? 0;
        oneScreenVehicleFitmentStateVin = vehicle?.Vin.Trim() ?? "";
        OnPropertyChanged(nameof(OneScreenSaleSummary));
        OnPropertyChanged(nameof(OneScreenSaleVehicleState));
    }

    /// <summary>
    /// Returns the state to None and clears the identity so that no vehicle matches, raising the
    /// same two notifications as the setter.
    /// </summary>
    internal void ResetOneScreenVehicleFitmentState()
    {
        oneScreenVehicleFitmentState = MainWindow.OneScreenVehicleFitmentState.None;
        oneScreenVehicleFitmentStateVehicleId = 0;
        oneScreenVehicleFitmentStateVin = "";
        OnPropertyChanged(nameof(OneScreenSaleSummary));
        OnPropertyChanged(nameof(OneScreenSaleVehicleState));
    }

    public string InvoiceContextVehicle => selectedVehicle?.DisplayName ?? "";

    /// <summary>
    /// Precedence is fleet account name, then the customer's display name, then the vehicle's
    /// customer name, then "Not selected"; the chosen value is uppercased. CustomerInfoName reuses
    /// this result.
    /// </summary>
    public string InvoiceContextCustomer =>
        OrderInputPolicy.Uppercase(
            MainWindow.FirstNonBlank(selectedFleetAccount?.Name, selectedCustomer?.DisplayName,
                selectedVehicle?.CustomerName, "Not selected"));

    public string InvoiceContextSummary =>
        InvoicePresentationPolicy.InvoiceProfileSummary(InvoiceContextVehicle, InvoiceContextCustomer);

    public Visibility CustomerInfoVisibility =>
        showCustomerInfoOverlay ? Visibility.Visible : Visibility.Collapsed;

    public string CustomerInfoName => InvoiceContextCustomer;

    /// <summary>
    /// Prefers the dedicated Phone field, then part 0 of the Contact string, then the placeholder.
    /// The email property below follows the same order using part 1.
    /// </summary>
    public string CustomerInfoPhone => MainWindow.FirstNonBlank(
        selectedCustomer?.Phone,
        ProductNavigationPolicy.ContactPart(selectedCustomer?.Contact ?? "", 0),
        "Not provided");

    public string CustomerInfoEmail => MainWindow.FirstNonBlank(
        selectedCustomer?.Email,
        ProductNavigationPolicy.ContactPart(selectedCustomer?.Contact ?? "", 1),
        "Not provided");

    public string CustomerInfoAddress
    {
        get
        {
            // Without a selected customer the placeholder is returned directly, and the address
            // parts are not joined.
            if (selectedCustomer is null)
            {
                return "Not provided";
            }

            var joined = ProductNavigationPolicy.CompactJoin(
                selectedCustomer.Address,
                selectedCustomer.City,
                selectedCustomer.State,
                selectedCustomer.PostalCode);
            // If the joined address is blank, FirstNonBlank falls through to the placeholder.
            return MainWindow.FirstNonBlank(joined, "Not provided");
        }
    }

    /// <summary>
    /// Rebuilt on every read. Because &amp;&amp; binds tighter than ||, the loading argument is
    /// true when invoice specs are being fetched, or when the matching vehicle's fitment state is
    /// Loading. The last argument is the first normal-weather viscosity, or null when the list is
    /// empty.
    /// </summary>
    InvoiceOilSpecDisplay CurrentInvoiceOilSpecDisplay =>
        InvoiceOilSpecPresentation.Build(
            InvoiceLines,
            selectedViscosity,
            matchedOilViscosities,
            selectedQuarts,
            isInvoiceOilSpecsFetching || SelectedVehicleFitmentStateMatches()
            && oneScreenVehicleFitmentState == MainWindow.OneScreenVehicleFitmentState.Loading,
            ServiceNavigationController.NormalOilWeatherViscosities(matchedOilViscosities)
                .FirstOrDefault());

    public string InvoiceViscosityText => CurrentInvoiceOilSpecDisplay.ViscosityText;

    public string InvoiceQuartsText => CurrentInvoiceOilSpecDisplay.QuartsText;

    /// <summary>
    /// The nullable flag has three states: true or false when it is known whether the capacity
    /// includes the filter, and null when this is unknown.
    /// </summary>
    public string InvoiceCapacityLabel => selectedOilCapacityIncludesFilter switch
    {
        true => "OIL + FILTER",
        false => "OIL ONLY",
        null => "OIL CAPACITY"
    };

    /// <summary>
    /// The 0.# format drops a trailing zero: 0.5 gives "+0.5 qt" and 1.0 gives "+1 qt". With 4.5
    /// quarts without the filter, the text becomes "+0.5 qt · 4.5 qt without filter". An allowance
    /// of 0 still produces text, but the visibility below keeps it hidden.
    /// </summary>
    public string InvoiceFilterAllowanceText => selectedOilFilterAllowanceQuarts is not null
        ? $"+{selectedOilFilterAllowanceQuarts:0.#} qt"
          + (selectedOilCapacityWithoutFilterQuarts.HasValue
              ? $" · {selectedOilCapacityWithoutFilterQuarts:0.#} qt without filter"
              : "")
        : "";

    public Visibility InvoiceFilterAllowanceVisibility =>
        selectedOilFilterAllowanceQuarts is > 0 ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// While filters are being fetched, a generic label and "Fetching..." replace the presentation
    /// policy's output.
    /// </summary>
    public string InvoicePreferredOilFilterLabel =>
        isPreferredOilFilterFetching
            ? "OIL FILTERS"
            : PreferredOilFilterPresentation.Label(selectedPreferredOilFilters);

    public string InvoicePreferredOilFilterText =>
        isPreferredOilFilterFetching
            ? "Fetching..."
            : PreferredOilFilterPresentation.Title(selectedPreferredOilFilters);

    /// <summary>
    /// The whole &amp;&amp; chain is the condition: the invoice must be shown, a vehicle must be
    /// selected, and either a fetch is running or at least one preferred filter exists.
    /// </summary>
    public Visibility InvoicePreferredOilFilterVisibility =>
        showInvoice && selectedVehicle is not null &&
        (isPreferredOilFilterFetching || selectedPreferredOilFilters.Count > 0)
            ? Visibility.Visible
            : Visibility.Collapsed;

    public string InvoiceOilSpecText => $"{InvoiceViscosityText} · {InvoiceQuartsText}";

    public Visibility InvoiceOilSpecVisibility =>
        showInvoice && selectedVehicle is not null ? Visibility.Visible : Visibility.Collapsed;

    public string InvoiceContextDetail
    {
        get
        {
            if (selectedVehicle is null)
            {
                return "";
            }

            var plate = string.IsNullOrWhiteSpace(selectedVehicle.Plate) ? "" : $"Plate {selectedVehicle.Plate}";
            var vin = string.IsNullOrWhiteSpace(selectedVehicle.Vin) ? "" : $"VIN {selectedVehicle.Vin}";
            return ProductNavigationPolicy.CompactJoin(plate, vin);
        }
    }

    public Visibility DejavooBatchVisibility =>
        currentScreen == "dejavoo-open-batch"
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility DejavooBatchEmptyVisibility =>
        DejavooBatchRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility DejavooBatchStatusVisibility =>
        string.IsNullOrWhiteSpace(dejavooBatchStatusText) ? Visibility.Collapsed : Visibility.Visible;

    public string DejavooBatchTotalText => dejavooBatchTotalText;

    public string DejavooBatchTransactionCountText => dejavooBatchTransactionCountText;

    public string DejavooBatchTerminalCountText => dejavooBatchTerminalCountText;

    public string DejavooBatchRefreshedText => dejavooBatchRefreshedText;

    public string DejavooBatchStatusText => dejavooBatchStatusText;

    public string DejavooBatchEmptyTitle => dejavooBatchEmptyTitle;

    public string DejavooBatchEmptyMessage => dejavooBatchEmptyMessage;

    public Visibility ManufacturerRecommendationsBadgeVisibility =>
        selectedVehicle is { Id: > 0 }
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility ManufacturerRecommendationsOverlayVisibility =>
        showManufacturerRecommendations
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// The status line and the list are mutually exclusive, switching on whether any
    /// recommendations are loaded.
    /// </summary>
    public Visibility ManufacturerRecommendationsStatusVisibility =>
        ManufacturerRecommendations.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility ManufacturerRecommendationsListVisibility =>
        ManufacturerRecommendations.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;

    public string ManufacturerRecommendationsBadgeText =>
        ManufacturerRecommendations.Count > 0
            ? $"OEM SERVICE · {ManufacturerRecommendations.Count}"
            : "OEM SERVICE";

    public string ManufacturerRecommendationsVehicleText =>
        selectedVehicle?.DisplayName ?? "Selected vehicle";

    /// <summary>
    /// While loading, the loading message takes the place of the stored status text.
    /// </summary>
    public string ManufacturerRecommendationsStatusText =>
        isManufacturerRecommendationsLoading
            ? "Loading manufacturer recommendations…"
            : manufacturerRecommendationsStatus;

    /// <summary>
    /// With no recommendations the summary reuses the status text, so it also shows the loading
    /// message during a load.
    /// </summary>
    public string ManufacturerRecommendationsSummaryText =>
        ManufacturerRecommendations.Count == 0
            ? ManufacturerRecommendationsStatusText
            : ManufacturerRecommendations.Count == 1
                ? "1 exact manufacturer maintenance recommendation"
                : $"{ManufacturerRecommendations.Count:N0} exact manufacturer maintenance recommendations";

    /// <summary>
    /// The previous and next buttons move the timeline by -1 and +1 pages through
    /// OdometerTimelineController.
    /// </summary>
    internal void OneScreenOdometerPreviousPage_Click(object sender, RoutedEventArgs e) =>
        OdometerTimelineController.ChangeOdometerTimelinePage(Host, -1);

    internal void OneScreenOdometerNextPage_Click(object sender, RoutedEventArgs e) =>
        OdometerTimelineController.ChangeOdometerTimelinePage(Host, 1);

    public string OneScreenOdometerText
    {
        get => oneScreenOdometerText;
        set
        {
            // Input goes through OrderInputPolicy.DigitsOnly before it is stored, so the backing
            // field holds only the sanitized form.
            var next = OrderInputPolicy.DigitsOnly(value);
            // When Set reports no change, the timeline is not refreshed, so repeating the same
            // value does no extra work.
            if (!Set(ref oneScreenOdometerText, next))
            {
                return;
            }

            OdometerTimelineController.RefreshOdometerTimeline(Host);
        }
    }

    public string OdometerTimelineHeading => odometerTimelineView.Heading;

    public string OdometerTimelineSummary => odometerTimelineView.Summary;

    public string OdometerTimelinePrevious => odometerTimelineView.Previous;

    public string OdometerTimelineCurrent => odometerTimelineView.Current;

    public string OdometerTimelineNext => odometerTimelineView.Next;

    public IReadOnlyList<OdometerTimelineCard> OdometerTimelineCards => odometerTimelinePage.Cards;

    public string OdometerTimelinePageCaption => odometerTimelinePage.Caption;

    public bool OdometerTimelineCanPageBack => odometerTimelinePage.HasPrevious;

    public bool OdometerTimelineCanPageForward => odometerTimelinePage.HasNext;

    /// <summary>
    /// The pager is hidden when there are zero or one pages.
    /// </summary>
    public Visibility OdometerTimelinePagerVisibility =>
        odometerTimelinePage.Count <= 1 ? Visibility.Collapsed : Visibility.Visible;

    public Visibility OdometerTimelineEmptyVisibility =>
        odometerTimelineView.Cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    public Visibility OdometerTimelineCardsVisibility =>
        odometerTimelineView.Cards.Count > 0
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility OdometerTimelineFeatureVisibility =>
        odometerTimelineFeatureEnabled
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// This is the exact inverse of OdometerTimelineFeatureVisibility, so the timeline and its
    /// fallback are never shown together.
    /// </summary>
    public Visibility OdometerTimelineFallbackVisibility =>
        odometerTimelineFeatureEnabled
            ? Visibility.Collapsed
            : Visibility.Visible;

    /// <summary>
    /// Every condition must hold: the layout setting passes the policy, one-screen ordering is on,
    /// the order is not closed, an active order or draft exists, and the screen is supported. If
    /// any fails, all properties derived from it fall back to the legacy layout.
    /// </summary>
    public bool ModernOneScreenServiceContextActive =>
        PolishedOneScreenLayoutPolicy.IsEnabled(settings.UseModernOneScreenLayout)
        && oneScreenOrderEnabled
        && !activeOrderClosed
        && HasActiveOrderOrOneScreenDraft()
        && ModernOneScreenNavigationPolicy.IsSupportedScreen(currentScreen);

    public Visibility PolishedOneScreenWorkspaceVisibility =>
        ModernOneScreenServiceContextActive
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility ModernOneScreenShellVisibility =>
        PolishedOneScreenWorkspaceVisibility;

    /// <summary>
    /// The Legacy* properties collapse whenever the modern workspace is visible and otherwise pass
    /// through their own visibility, so legacy and modern chrome are never shown together.
    /// </summary>
    public Visibility LegacyShellHeaderVisibility =>
        PolishedOneScreenWorkspaceVisibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

    public Visibility LegacyHeaderOperationsStripVisibility =>
        PolishedOneScreenWorkspaceVisibility == Visibility.Visible ? Visibility.Collapsed : HeaderOperationsStripVisibility;

    public Visibility LegacyFullFooterVisibility =>
        PolishedOneScreenWorkspaceVisibility == Visibility.Visible ? Visibility.Collapsed : FullFooterVisibility;

    public Visibility LegacyCompactFooterVisibility =>
        PolishedOneScreenWorkspaceVisibility == Visibility.Visible ? Visibility.Collapsed : CompactFooterVisibility;

    /// <summary>
    /// The modern layout uses a fixed 77-unit header and a fixed 38-unit footer, both in
    /// device-independent pixels; otherwise the legacy heights apply.
    /// </summary>
    public GridLength ActiveShellHeaderHeight =>
        PolishedOneScreenWorkspaceVisibility == Visibility.Visible
            ? new GridLength(77)
            : ShellHeaderHeight;

    public GridLength ActiveShellFooterHeight =>
        PolishedOneScreenWorkspaceVisibility == Visibility.Visible
            ? new GridLength(38)
            : ShellFooterHeight;

    public Thickness ActiveInteractionMargin =>
        PolishedOneScreenWorkspaceVisibility == Visibility.Visible
            ? new Thickness(0)
            : InteractionMargin;

    /// <summary>
    /// The legacy workspace is drawn with a 28 corner radius and a 2 border; the modern workspace
    /// has neither.
    /// </summary>
    public CornerRadius ActiveWorkspaceCornerRadius =>
        PolishedOneScreenWorkspaceVisibility != Visibility.Visible ? new CornerRadius(28) : new CornerRadius(0);

    public Thickness ActiveWorkspaceBorderThickness =>
        PolishedOneScreenWorkspaceVisibility != Visibility.Visible ? new Thickness(2) : new Thickness(0);

    public Visibility LegacyOneScreenOrderBannerVisibility =>
        PolishedOneScreenWorkspaceVisibility == Visibility.Visible
            ? Visibility.Collapsed
            : OneScreenOrderBannerVisibility;

    public Visibility LegacyInvoiceVisibility =>
        PolishedOneScreenWorkspaceVisibility == Visibility.Visible
            ? Visibility.Collapsed
            : InvoiceVisibility;

    public Visibility LegacyCardsVisibility =>
        PolishedOneScreenWorkspaceVisibility == Visibility.Visible
            ? Visibility.Collapsed
            : CardsVisibility;

    /// <summary>
    /// The "sync-status" screen forces the card scroll viewer to be visible and hit-testable,
    /// whatever CardsVisibility and CardsHitTestEnabled say.
    /// </summary>
    public Visibility CardScrollViewerVisibility =>
        currentScreen == "sync-status"
            ? Visibility.Visible
            : CardsVisibility;

    public bool CardScrollViewerHitTestEnabled =>
        currentScreen == "sync-status" || CardsHitTestEnabled;

    public Visibility LegacyVehicleInsightsReopenVisibility =>
        PolishedOneScreenWorkspaceVisibility == Visibility.Visible
            ? Visibility.Collapsed
            : VehicleInsightsReopenVisibility;

    public bool LegacyIsVehicleInsightsDrawerOpen =>
        PolishedOneScreenWorkspaceVisibility != Visibility.Visible && IsVehicleInsightsDrawerOpen;

    /// <summary>
    /// Both the trigger and the panel below require the modern workspace and the "services" screen.
    /// The trigger follows CanReopenVehicleInsights, which requires the drawer flag to be off, and
    /// the panel follows IsVehicleInsightsDrawerOpen, which requires it to be on, so they are never
    /// visible together.
    /// </summary>
    public Visibility ModernVehicleHighlightsTriggerVisibility =>
        PolishedOneScreenWorkspaceVisibility != Visibility.Visible
        || currentScreen != "services"
        || !CanReopenVehicleInsights
            ? Visibility.Collapsed
            : Visibility.Visible;

    public Visibility ModernVehicleHighlightsPanelVisibility =>
        PolishedOneScreenWorkspaceVisibility != Visibility.Visible
        || currentScreen != "services"
        || !IsVehicleInsightsDrawerOpen
            ? Visibility.Collapsed
            : Visibility.Visible;

    public Visibility ModernVehicleHighlightsDetailVisibility =>
        VehicleInsightsRecommendationsVisibility == Visibility.Visible
        || VehicleInsightsPrivateCommentsVisibility == Visibility.Visible
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// A closed order shows "Closed" even if it is a quote.
    /// </summary>
    public string PolishedInvoiceStatusText =>
        activeOrderClosed ? "Closed" : activeOrderIsQuote ? "Quote" : "Draft invoice";

    /// <summary>
    /// The "C" format uses the current culture's currency symbol and formatting.
    /// </summary>
    public string PolishedInvoiceTaxText =>
        orderTaxAmount.ToString("C");

    public string PolishedInvoiceItemCountText =>
        InvoiceLines.Count == 1
            ? "1 item"
            : $"{InvoiceLines.Count} items";

    public string PolishedServiceReadinessText =>
        selectedVehicle is null
            ? "Select a vehicle"
            : "Ready for services";

    public Visibility InputVisibility
    {
        get
        {
            // With one-screen ordering on, the "open" screen hides the generic input even when
            // showInput is set.
            if (oneScreenOrderEnabled && currentScreen == "open")
            {
                return Visibility.Collapsed;
            }

            return showInput ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    public Visibility VehicleLookupInputVisibility =>
        showInput && currentScreen is "vehicle-lookup" or "open"
            ? Visibility.Visible
            : Visibility.Collapsed;

    public Visibility ProductSearchInputVisibility =>
        showInput && ProductPageController.IsProductPageSearchScreen(Host)
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Standard input appears only when input is shown and neither the vehicle lookup screens nor a
    /// product search screen is active.
    /// </summary>
    public Visibility StandardInputVisibility =>
        showInput && currentScreen is not ("vehicle-lookup" or "open") && !ProductPageController.IsProductPageSearchScreen(Host)
            ? Visibility.Visible
            : Visibility.Collapsed;

    public string ProductSearchLabel =>
        $"Search {productPageHeader} items";

    public string ProductSearchResultText
    {
        get
        {
            var total = ProductPageController.ProductPageSearchTotalCount(Host);
            var filtered = ProductPageController.ProductPageSearchFilteredCount(Host);
            // Without a search term this shows the total with plural handling, e.g. "1 item" or
            // "12 items". With a term it shows "3 of 12 items", and this form has no singular.
            return string.IsNullOrWhiteSpace(ProductPageSearchText)
                ? $"{total} item{(total == 1 ? "" : "s")}"
                : $"{filtered} of {total} items";
        }
    }

    /// <summary>
    /// Unlisted screen names fall through to the generic "Enter Value" prompt.
    /// </summary>
    public string InputLabel => currentScreen switch
    {
        "quick-odometer" or "vehicle-odometer" => "Enter Odometer",
        "quick-quarts" => "Enter Required Quarts",
        "vehicle-lookup" or "new-vehicle" or "open" => "Plate or VIN",
        "vehicle-vin-required" => "Enter VIN",
        "manual-vehicle-make" => "Filter makes",
        "manual-vehicle-model" => "Filter models",
        "manual-vehicle-year" => "Filter years",
        "manual-vehicle-engine" => "Filter engines",
        "customer-search" => "Name, Phone, or Email",
        "pricing-products" => "Filter parts in this brand",
        "preferred-brands" or "oil-preferred-brands" or "first-setup-preferred-brands" => "Filter available brands",
        "oil-pricing-target" => "Filter brands or service tiers",
        "fleet-search" => "Fleet name, phone, or account",
        "parts-lookup" => "Part number, VIN, or plate",
        "reprint-search" => "Invoice, customer, or vehicle",
        "quotes" => "Plate, VIN, customer, or quote number",
        "obd2-lookup" or "obd2-detail" => "Diagnostic code",
        _ => "Enter Value",
    };

    public Visibility InvoiceVisibility => showInvoice ? Visibility.Visible : Visibility.Collapsed;

    internal bool IsInvoiceReadOnlyScreen()
    {
        return currentScreen is "reprint-detail"
            or "customer-order-history-detail"
            or "closed-order-view";
    }

    public Visibility InvoiceReadOnlyVisibility =>
        IsInvoiceReadOnlyScreen() ? Visibility.Visible : Visibility.Collapsed;

    internal bool IsQuoteEditingScreen()
    {
        return activeOrderIsQuote && currentScreen == "services";
    }

    /// <summary>
    /// Editing is blocked on read-only screens and for closed orders. Quotes are editable only on
    /// the "services" screen, so a quote on "quotes" gives false, while an open non-quote order on
    /// any screen that is not read-only gives true.
    /// </summary>
    internal bool CanEditActiveInvoice()
    {
        return !IsInvoiceReadOnlyScreen()
            && !activeOrderClosed
            && (!activeOrderIsQuote || IsQuoteEditingScreen());
    }
}
