/*
 * Extension methods on the main window that page the services screen one step back or forward and
 * refresh its pagination bindings. A move passes only when the screen is "services" and the
 * rendered layout needs pagination. It then shifts the page index, records which button gets
 * focus, and re-renders the page.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Policy;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace MelreVo
{
    internal static class ServicePaginationController
    {
        internal static bool CanNavigateServicePage(this MainWindow window, int direction)
        {
            if (window.currentScreen != "services" || window.renderedServicePageLayout is not { RequiresPagination: true } layout) return false;
            // Only the sign of direction counts: with 3 pages on page 0, +4 targets page 1
            // (allowed) and -1 targets page -1 (refused).
            int targetPage = window.servicePageIndex + Math.Sign(direction);
            return targetPage >= 0 && targetPage < layout.TotalPages;
        }

        internal static void NavigateServicePage(this MainWindow window, int direction)
        {
            if (!CanNavigateServicePage(window, direction)) return;
            window.servicePageIndex += Math.Sign(direction);
            // A negative direction marks the previous-page button for focus after the re-render;
            // any other value marks the next-page button.
            window.pendingFocusId = direction < 0 ? "services-page-prev" : "services-page-next";
            ServiceNavigationController.RenderServiceSelectionPage(window, true);
        }

        internal static void RefreshServicePaginationBindings(this MainWindow window)
        {
            window.OnPropertyChanged(nameof(MainWindow.ServicePaginationVisibility));
            window.OnPropertyChanged(nameof(MainWindow.ServicePaginationPageText));
            window.OnPropertyChanged(nameof(MainWindow.ServicePaginationRangeText));
            // The null-conditional calls skip a command that has not been created.
            window.servicePreviousPageCommand?.RaiseCanExecuteChanged();
            window.serviceNextPageCommand?.RaiseCanExecuteChanged();
        }
    }
}
