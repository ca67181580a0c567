/*
 * Holds the bindable state for order adjustments, the vehicle spec viewer, the OBD2 form and the
 * responsive shell layout. Settable properties store into a backing field through Set, which
 * raises a change notice only when the value differs. Computed Visibility properties are derived
 * from flags such as showSpecHistory, specImageSource, currentScreen and compactHeader, so they
 * refresh only when a notice for their own name is raised. The SpecImageSource setter does this
 * for the three visibilities that read the image. The two history filter setters first normalize
 * their input, then run VehicleSpecsController steps in order.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace MelreVo;

public partial class MainWindow
{
    public string OrderAdjustmentSubmitText
    {
        get => orderAdjustmentSubmitText;
        set => Set(ref orderAdjustmentSubmitText, value);
    }

    public string OrderAdjustmentOriginalPaymentText
    {
        get => orderAdjustmentOriginalPaymentText;
        set => Set(ref orderAdjustmentOriginalPaymentText, value);
    }

    public string OrderAdjustmentPaymentMethodText
    {
        get => orderAdjustmentPaymentMethodText;
        set => Set(ref orderAdjustmentPaymentMethodText, value);
    }

    public string OrderAdjustmentTaxText
    {
        get => orderAdjustmentTaxText;
        set => Set(ref orderAdjustmentTaxText, value);
    }

    /// <summary>
    /// The image panel shows only outside history mode, and only when an image is set.
    /// </summary>
    public Visibility SpecImageVisibility => showSpecHistory || specImageSource == null
        ? Visibility.Collapsed
        : Visibility.Visible;

    /// <summary>
    /// Rows and plain text share the same preconditions: the fitments card is not active, history
    /// is off and there is no image. Rows need at least one SpecDetailRows entry, while text
    /// (below) needs none. So at most one of the two panels shows, and with the fitments card
    /// active both are collapsed.
    /// </summary>
    public Visibility SpecRowsVisibility => activeSpecCardId != "spec-fitments" && !showSpecHistory && specImageSource == null && SpecDetailRows.Count > 0
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility SpecTextVisibility => activeSpecCardId != "spec-fitments" && !showSpecHistory && specImageSource == null && SpecDetailRows.Count == 0
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility SpecDetailLoadingVisibility => isSpecDetailLoading
        ? Visibility.Visible
        : Visibility.Collapsed;

    public ImageSource? SpecImageSource
    {
        get => specImageSource;
        set
        {
            // All three visibilities read specImageSource, so they are notified only when Set
            // reports a real change.
            if (Set(ref specImageSource, value))
            {
                OnPropertyChanged(nameof(SpecImageVisibility));
                OnPropertyChanged(nameof(SpecRowsVisibility));
                OnPropertyChanged(nameof(SpecTextVisibility));
            }
        }
    }

    /// <summary>
    /// The detail area stays collapsed while SpecHeaderTitle is null, empty or whitespace.
    /// </summary>
    public Visibility SpecDetailVisibility => string.IsNullOrWhiteSpace(SpecHeaderTitle)
        ? Visibility.Collapsed
        : Visibility.Visible;

    public Visibility SpecCardsVisibility => showSpecCards
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility SpecHistoryVisibility => showSpecHistory
        ? Visibility.Visible
        : Visibility.Collapsed;

    public string SpecHistoryModeTitle => specHistoryModeTitle;

    public string SpecHistoryModeSubtitle => specHistoryModeSubtitle;

    /// <summary>
    /// showSpecHistoryLineRows switches history between the orders list and the line list. The back
    /// button goes with the line view, and the toolbar goes with the orders view.
    /// </summary>
    public Visibility SpecHistoryOrdersVisibility => showSpecHistory && !showSpecHistoryLineRows
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility SpecHistoryLinesVisibility => showSpecHistory && showSpecHistoryLineRows
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility SpecHistoryBackVisibility => showSpecHistory && showSpecHistoryLineRows
        ? Visibility.Visible
        : Visibility.Collapsed;

    public Visibility SpecHistoryOrderToolbarVisibility => showSpecHistory && !showSpecHistoryLineRows
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// The filter panel also needs showSpecHistoryFilterPanel, and it only appears in the orders
    /// view.
    /// </summary>
    public Visibility SpecHistoryFilterPanelVisibility => showSpecHistory && !showSpecHistoryLineRows && showSpecHistoryFilterPanel
        ? Visibility.Visible
        : Visibility.Collapsed;

    public string SelectedSpecHistoryFilterCategory
    {
        get => selectedSpecHistoryFilterCategory;
        set
        {
            // Blank input becomes "All categories"; anything else is trimmed. The comparison
            // ignores case, so setting "BRAKES" after "Brakes" is treated as no change: nothing is
            // rebuilt, and the earlier casing is kept.
            var normalized = string.IsNullOrWhiteSpace(value) ? "All categories" : value.Trim();
            if (string.Equals(selectedSpecHistoryFilterCategory, normalized, StringComparison.OrdinalIgnoreCase))
                return;

            selectedSpecHistoryFilterCategory = normalized;
            // A category change rebuilds the item choices first, then applies the filter and
            // refreshes the view. The item setter below skips the rebuild because it leaves the
            // category as it is.
            VehicleSpecsController.RebuildSpecHistoryFilterItems(Host);
            VehicleSpecsController.ApplySpecHistoryFilter(Host);
            VehicleSpecsController.RefreshSpecHistoryPresentation(Host);
        }
    }

    public string SelectedSpecHistoryFilterItem
    {
        get => selectedSpecHistoryFilterItem;
        set
        {
            // Normalized the same way as the category, with "All items" as the blank default.
            var normalized = string.IsNullOrWhiteSpace(value) ? "All items" : value.Trim();
            if (string.Equals(selectedSpecHistoryFilterItem, normalized, StringComparison.OrdinalIgnoreCase))
                return;

            selectedSpecHistoryFilterItem = normalized;
            VehicleSpecsController.ApplySpecHistoryFilter(Host);
            VehicleSpecsController.RefreshSpecHistoryPresentation(Host);
        }
    }

    /// <summary>
    /// This is the inverse of SpecHistoryVisibility, so detail content and history never show
    /// together.
    /// </summary>
    public Visibility SpecDetailContentVisibility => showSpecHistory
        ? Visibility.Collapsed
        : Visibility.Visible;

    public System.Collections.ObjectModel.ObservableCollection<ActionCard> CurrentSpecCards => currentSpecCards;

    public string SpecHeaderTitle
    {
        get => specHeaderTitle;
        set => Set(ref specHeaderTitle, value);
    }

    public string SpecHeaderSubtitle
    {
        get => specHeaderSubtitle;
        set => Set(ref specHeaderSubtitle, value);
    }

    public string SpecModalEyebrow
    {
        get => specModalEyebrow;
        set => Set(ref specModalEyebrow, value);
    }

    public string SpecModalTitle
    {
        get => specModalTitle;
        set => Set(ref specModalTitle, value);
    }

    public string SpecModalSubtitle
    {
        get => specModalSubtitle;
        set => Set(ref specModalSubtitle, value);
    }

    public string SpecContentEyebrow
    {
        get => specContentEyebrow;
        set => Set(ref specContentEyebrow, value);
    }

    public string SpecContentTitle
    {
        get => specContentTitle;
        set => Set(ref specContentTitle, value);
    }

    public string SpecContentSubtitle
    {
        get => specContentSubtitle;
        set => Set(ref specContentSubtitle, value);
    }

    public string SpecDetailTitle
    {
        get => specDetailTitle;
        set => Set(ref specDetailTitle, value);
    }

    public string SpecDetailSubtitle
    {
        get => specDetailSubtitle;
        set => Set(ref specDetailSubtitle, value);
    }

    /// <summary>
    /// The OBD2 form needs both the "obd2-detail" screen and a non-null result; either one missing
    /// collapses it.
    /// </summary>
    public Visibility Obd2FormVisibility => currentScreen == "obd2-detail" && currentObd2Result != null
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// The OBD2 text values read through from ToolsScreen on every get, and they raise no notices
    /// of their own here.
    /// </summary>
    public string Obd2CodeText => ToolsScreen.CodeText;

    public string Obd2SystemText => ToolsScreen.SystemText;

    public string Obd2TitleText => ToolsScreen.TitleText;

    public string Obd2DescriptionText => ToolsScreen.DescriptionText;

    public string Obd2EstimateText => ToolsScreen.EstimateText;

    public string Obd2CausesText => ToolsScreen.CausesText;

    public string Obd2SymptomsText => ToolsScreen.SymptomsText;

    public string Obd2RelatedText => ToolsScreen.RelatedText;

    public GridLength ShellHeaderHeight
    {
        get => shellHeaderHeight;
        set => Set(ref shellHeaderHeight, value);
    }

    public GridLength ShellFooterHeight
    {
        get => shellFooterHeight;
        set => Set(ref shellFooterHeight, value);
    }

    public Thickness ShellHeaderMargin
    {
        get => shellHeaderMargin;
        set => Set(ref shellHeaderMargin, value);
    }

    public Thickness ShellContentMargin
    {
        get => shellContentMargin;
        set => Set(ref shellContentMargin, value);
    }

    public Thickness ShellFooterMargin
    {
        get => shellFooterMargin;
        set => Set(ref shellFooterMargin, value);
    }

    public Thickness InteractionMargin
    {
        get => interactionMargin;
        set => Set(ref interactionMargin, value);
    }

    public Thickness MainContentMargin
    {
        get => mainContentMargin;
        set => Set(ref mainContentMargin, value);
    }

    public Thickness TaskPanelPadding
    {
        get => taskPanelPadding;
        set => Set(ref taskPanelPadding, value);
    }

    public double ConfirmationPanelMaxHeight
    {
        get => confirmationPanelMaxHeight;
        set => Set(ref confirmationPanelMaxHeight, value);
    }

    public double OverlayMaxHeight
    {
        get => overlayMaxHeight;
        set => Set(ref overlayMaxHeight, value);
    }

    public double PaymentOverlayWidth
    {
        get => paymentOverlayWidth;
        set => Set(ref paymentOverlayWidth, value);
    }

    /// <summary>
    /// The full and compact header navigation are complements on compactHeader, so exactly one of
    /// them is visible.
    /// </summary>
    public Visibility FullHeaderNavigationVisibility => compactHeader ? Visibility.Collapsed : Visibility.Visible;

    public Visibility CompactHeaderNavigationVisibility => compactHeader ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The header center needs the full header. It is also hidden on the "services" screen while
    /// one-screen ordering is enabled.
    /// </summary>
    public Visibility HeaderCenterVisibility => !compactHeader && (!oneScreenOrderEnabled || currentScreen != "services")
        ? Visibility.Visible
        : Visibility.Collapsed;

    /// <summary>
    /// The footer variants follow the same complementary rule on compactFooter.
    /// </summary>
    public Visibility FullFooterVisibility => compactFooter ? Visibility.Collapsed : Visibility.Visible;

    public Visibility CompactFooterVisibility => compactFooter ? Visibility.Visible : Visibility.Collapsed;

    public double ShellTitleFontSize
    {
        get => shellTitleFontSize;
        set => Set(ref shellTitleFontSize, value);
    }

    public double HeaderTitleFontSize
    {
        get => headerTitleFontSize;
        set => Set(ref headerTitleFontSize, value);
    }

    public double SectionTitleFontSize
    {
        get => sectionTitleFontSize;
        set => Set(ref sectionTitleFontSize, value);
    }

    public double BodyFontSize
    {
        get => bodyFontSize;
        set => Set(ref bodyFontSize, value);
    }

    public double SmallFontSize
    {
        get => smallFontSize;
        set => Set(ref smallFontSize, value);
    }

    public double LabelFontSize
    {
        get => labelFontSize;
        set => Set(ref labelFontSize, value);
    }

    public double InputFontSize
    {
        get => inputFontSize;
        set => Set(ref inputFontSize, value);
    }

    public double CardTitleFontSize
    {
        get => cardTitleFontSize;
        set => Set(ref cardTitleFontSize, value);
    }

    public double CardSubtitleFontSize
    {
        get => cardSubtitleFontSize;
        set => Set(ref cardSubtitleFontSize, value);
    }

    public double CardMetaFontSize
    {
        get => cardMetaFontSize;
        set => Set(ref cardMetaFontSize, value);
    }

    public double CardIconFontSize
    {
        get => cardIconFontSize;
        set => Set(ref cardIconFontSize, value);
    }

    public double CardIconBoxSize
    {
        get => cardIconBoxSize;
        set => Set(ref cardIconBoxSize, value);
    }

    public double CardLineHeight
    {
        get => cardLineHeight;
        set => Set(ref cardLineHeight, value);
    }

    public double CardTitleMaxHeight
    {
        get => cardTitleMaxHeight;
        set => Set(ref cardTitleMaxHeight, value);
    }

    public double CardSubtitleMaxHeight
    {
        get => cardSubtitleMaxHeight;
        set => Set(ref cardSubtitleMaxHeight, value);
    }

    public double CardIconColumnWidth
    {
        get => cardIconColumnWidth;
        set => Set(ref cardIconColumnWidth, value);
    }

    /// <summary>
    /// This GridLength is stored apart from CardIconColumnWidth, so setting one leaves the other
    /// unchanged.
    /// </summary>
    public GridLength CardIconColumnGridLength
    {
        get => cardIconColumnGridLength;
        set => Set(ref cardIconColumnGridLength, value);
    }

    public double CardTextWidth
    {
        get => cardTextWidth;
        set => Set(ref cardTextWidth, value);
    }

    public double CardWidth
    {
        get => cardWidth;
        set => Set(ref cardWidth, value);
    }

    public double CardHeight
    {
        get => cardHeight;
        set => Set(ref cardHeight, value);
    }

    public double ButtonHeight
    {
        get => buttonHeight;
        set => Set(ref buttonHeight, value);
    }

    public double InputHeight
    {
        get => inputHeight;
        set => Set(ref inputHeight, value);
    }

    public double VehicleLookupStateWidth
    {
        get => vehicleLookupStateWidth;
        set => Set(ref vehicleLookupStateWidth, value);
    }

    public double VehicleLookupOdometerWidth
    {
        get => vehicleLookupOdometerWidth;
        set => Set(ref vehicleLookupOdometerWidth, value);
    }

    public double VehicleLookupActionWidth
    {
        get => vehicleLookupActionWidth;
        set => Set(ref vehicleLookupActionWidth, value);
    }

    public double LoginPanelWidth
    {
        get => loginPanelWidth;
        set => Set(ref loginPanelWidth, value);
    }

    public Thickness CardMargin
    {
        get => cardMargin;
        set => Set(ref cardMargin, value);
    }

    public Thickness CardPadding
    {
        get => cardPadding;
        set => Set(ref cardPadding, value);
    }

    /// <summary>
    /// Card meta visibility is a stored value set from outside, not derived from other flags.
    /// </summary>
    public Visibility CardMetaVisibility
    {
        get => cardMetaVisibility;
        set => Set(ref cardMetaVisibility, value);
    }
}
