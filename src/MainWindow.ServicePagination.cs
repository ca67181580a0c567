/*
 * Provides the paging commands and labels for the services screen. The commands pass moves and
 * bounds checks to ServicePaginationController, and the labels read servicePageIndex and the
 * rendered page layout.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace MelreVo;

public partial class MainWindow
{
    /// <summary>
    /// Each command is created on first access and then cached. The offset is -1 for back and +1
    /// for forward, and CanExecute asks the controller with the same offset.
    /// </summary>
    public ICommand ServicePreviousPageCommand => servicePreviousPageCommand ??= new RelayCommand(
        _ => Host.TrackUiAction("services-page-prev", () => ServicePaginationController.NavigateServicePage(Host, -1)),
        _ => ServicePaginationController.CanNavigateServicePage(Host, -1));

    public ICommand ServiceNextPageCommand => serviceNextPageCommand ??= new RelayCommand(
        _ => Host.TrackUiAction("services-page-next", () => ServicePaginationController.NavigateServicePage(Host, 1)),
        _ => ServicePaginationController.CanNavigateServicePage(Host, 1));

    public Visibility ServicePaginationVisibility => currentScreen == "services" && (renderedServicePageLayout?.RequiresPagination ?? false)
        ? Visibility.Visible
        : Visibility.Collapsed;

    public string ServicePaginationPageText
    {
        get
        {
            var layout = renderedServicePageLayout;
            if (layout == null)
            {
                // Until a layout has been rendered, the label reports a single page.
                return "PAGE 1 OF 1";
            }

            return $"PAGE {servicePageIndex + 1} OF {layout.TotalPages}";
        }
    }

    public string ServicePaginationRangeText
    {
        get
        {
            var layout = renderedServicePageLayout;
            if (layout == null || serviceSelectionCards.Count == 0)
            {
                return "No services";
            }

            // For example, with PageSize 12, page index 1 and 30 cards, first is 13 and last is
            // min(30, 24) = 24, giving "Services 13–24 of 30". At index 2, last clamps to 30.
            var first = servicePageIndex * layout.PageSize + 1;
            var last = Math.Min(serviceSelectionCards.Count, first + layout.PageSize - 1);
            return $"Services {first}–{last} of {serviceSelectionCards.Count}";
        }
    }
}
