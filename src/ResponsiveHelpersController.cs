/*
 * Extension methods on MainWindow that size the responsive shell and control its property-change
 * notifications. The layout methods read the window size, falling back to defaults before the
 * first layout pass. They ask ResponsiveLayoutPolicy for the invoice rail width, right margin,
 * compact mode and card column count, then write the results into grid columns and bound
 * properties. The notification methods route OnPropertyChanged through shellPropertyChangeTracker.
 * BeginShellRefreshDiff opens a session keyed on the selected vehicle, OnPropertyChanged asks the
 * tracker whether to emit each change while the session is active, and EndShellRefreshDiff closes
 * it. ScopedRefreshController records traces and counts along the way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace MelreVo;

internal static class ResponsiveHelpersController
{
    /// <summary>
    /// Returns a usable size even before WPF has measured the window, so callers never divide by or
    /// compare against zero.
    /// </summary>
    internal static (double Width, double Height) CurrentViewportSize(this MainWindow __mainWindow)
    {
        // ActualWidth is 0 until layout runs, so the declared Width is used next, but only if it
        // is finite and positive, because Width is NaN when sized automatically. Otherwise 1600 is
        // used, and height falls back to 900 in the same way.
        double width = __mainWindow.ActualWidth > 0 ? __mainWindow.ActualWidth : (!double.IsNaN(__mainWindow.Width) && !double.IsInfinity(__mainWindow.Width) && __mainWindow.Width > 0 ? __mainWindow.Width : 1600);
        double height = __mainWindow.ActualHeight > 0 ? __mainWindow.ActualHeight : (!double.IsNaN(__mainWindow.Height) && !double.IsInfinity(__mainWindow.Height) && __mainWindow.Height > 0 ? __mainWindow.Height : 900);
        return (width, height);
    }

        internal static void ApplyOneScreenResponsiveShellLayout(this MainWindow __mainWindow, double width)
        {
            // The rail width, the right margin and the compact flag all come from the same four
            // inputs, so they stay consistent for a given width.
            double invoiceRailWidth = ResponsiveLayoutPolicy.InvoiceRailWidth(__mainWindow.oneScreenOrderEnabled, __mainWindow.currentScreen, __mainWindow.showInvoice, width);
            if (__mainWindow.InvoiceRailColumn is not null)
                __mainWindow.InvoiceRailColumn.Width = new GridLength(invoiceRailWidth);
            __mainWindow.MainContentMargin = new Thickness(0, 0, ResponsiveLayoutPolicy.MainContentRightMargin(__mainWindow.oneScreenOrderEnabled, __mainWindow.currentScreen, __mainWindow.showInvoice, width), 0);

            bool compact = ResponsiveLayoutPolicy.ShouldCompactOneScreenContext(__mainWindow.oneScreenOrderEnabled, __mainWindow.currentScreen, __mainWindow.showInvoice, width);
            // The five dependent properties are announced only when the compact flag actually
            // flips, so repeated resizes within one mode raise no binding churn.
            if (__mainWindow.compactOneScreenContextLayout != compact)
            {
                __mainWindow.compactOneScreenContextLayout = compact;
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenSaleContextRow));
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenSaleContextColumn));
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenSaleContextColumnSpan));
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenExpandedSaleContextVisibility));
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCompactInvoiceSaleVisibility));
            }

            // In compact mode both expanded sale columns collapse to zero width; otherwise each
            // takes a 1.08 star share of the remaining grid space.
            var expandedWidth = compact ? new GridLength(0) : new GridLength(1.08, GridUnitType.Star);
            // A column is skipped when it is null, so this can run before the named grid columns
            // exist.
            if (__mainWindow.StickyOneScreenSaleColumn is not null) __mainWindow.StickyOneScreenSaleColumn.Width = expandedWidth;
            if (__mainWindow.BodyOneScreenSaleColumn is not null) __mainWindow.BodyOneScreenSaleColumn.Width = expandedWidth;
	}

        /// <summary>
        /// Estimates the width left for cards but prefers the measured width of CardItemsControl
        /// once it exceeds the minimum card width.
        /// </summary>
        internal static double ResolveMainCardAreaWidth(this MainWindow __mainWindow, double width, ResponsiveShellLayout responsive)
        {
            // For example, with a width of 1600, outer margin 24, padding 12, and an invoice rail
            // of 380 plus a right margin of 16, this gives 1600 − 48 − 24 − 396 − 26 = 1106. The
            // result never drops below MinimumCardWidth.
            double availableWidth = Math.Max(responsive.MinimumCardWidth, width
                - responsive.OuterHorizontalMargin * 2
                - responsive.InteractionPadding * 2
                - (__mainWindow.showInvoice
                    ? ResponsiveLayoutPolicy.InvoiceRailWidth(__mainWindow.oneScreenOrderEnabled, __mainWindow.currentScreen, __mainWindow.showInvoice, width)
                      + ResponsiveLayoutPolicy.MainContentRightMargin(__mainWindow.oneScreenOrderEnabled, __mainWindow.currentScreen, __mainWindow.showInvoice, width)
                    : 0)
                - 26);

            double measuredWidth = __mainWindow.CardItemsControl?.ActualWidth ?? 0;
            return measuredWidth > responsive.MinimumCardWidth ? __mainWindow.CardItemsControl.ActualWidth : availableWidth;
        }

        internal static int ResolveResponsiveCardColumns(
            this MainWindow __mainWindow,
            int desiredColumns,
            int itemCount,
            double width,
            ResponsiveShellLayout responsive,
            bool preservePaginationCapacity = false
        )
        {
            // A desired count of zero or less becomes 1. The "menu" screen is forced to 2 columns
            // only at 900 or wider and otherwise keeps the requested count. The "open" screen
            // ignores the request: it uses 2 columns at 980 or wider, else 1.
            desiredColumns = Math.Max(1, desiredColumns);
            if (__mainWindow.currentScreen == "menu" && width >= 900)
                desiredColumns = 2;
            else if (__mainWindow.currentScreen == "open")
                desiredColumns = width >= 980 ? 2 : 1;

            var availableWidth = ResolveMainCardAreaWidth(__mainWindow, width, responsive);

            // The pagination variant ignores itemCount, so a page keeps room for a full row even
            // when fewer items are shown.
            if (preservePaginationCapacity)
                return ResponsiveLayoutPolicy.ResponsivePaginationColumns(desiredColumns, availableWidth, responsive.MinimumCardWidth, __mainWindow.CardMargin.Left);

            return ResponsiveLayoutPolicy.ResponsiveCardColumns(desiredColumns, itemCount, availableWidth, responsive.MinimumCardWidth, __mainWindow.CardMargin.Left);
        }

        /// <summary>
        /// Returns false and raises nothing when the default comparer finds the values equal.
        /// Otherwise it stores the value and notifies under the caller's member name.
        /// </summary>
        internal static bool Set<T>(this MainWindow __mainWindow, ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            __mainWindow.OnPropertyChanged(propertyName);
            return true;
        }

        internal static void OnPropertyChanged(this MainWindow __mainWindow, [CallerMemberName] string? propertyName = null)
        {
            // While a diff session is active, each attempt is counted, the tracker may suppress
            // the change, and only changes that pass are counted as emitted. Outside a session
            // every change is raised.
            if (__mainWindow.shellPropertyChangeTracker.IsActive)
            {
                ScopedRefreshController.RecordShellRefreshNotificationAttempt(__mainWindow);
                if (!__mainWindow.shellPropertyChangeTracker.ShouldEmit(__mainWindow, propertyName))
                    return;
                ScopedRefreshController.RecordShellRefreshNotificationEmitted(__mainWindow);
            }
            __mainWindow.RaisePropertyChangedCore(propertyName);
        }

        internal static void BeginShellRefreshDiff(this MainWindow __mainWindow)
        {
            var vehicle = __mainWindow.selectedVehicle;
            // The key joins id, VIN, plate, year, make and model with "|". Text parts are trimmed
            // and upper-cased and numbers are formatted invariantly, so a differently cased plate
            // still yields the same key. With no selected vehicle the key is "none".
            string vehicleKey = vehicle is not null
                ? string.Join("|",
                    vehicle.Id.ToString(CultureInfo.InvariantCulture),
                    vehicle.Vin.Trim().ToUpperInvariant(),
                    vehicle.Plate.Trim().ToUpperInvariant(),
                    vehicle.Year.ToString(CultureInfo.InvariantCulture),
                    vehicle.Make.Trim().ToUpperInvariant(),
                    vehicle.Model.Trim().ToUpperInvariant())
                : "none";
            // A trace starts only when the tracker reports that it began a session;
            // EndShellRefreshDiff finishes the trace under the same condition.
            if (__mainWindow.shellPropertyChangeTracker.Begin(vehicleKey))
                ScopedRefreshController.BeginShellRefreshTrace(__mainWindow);
        }

        internal static void EndShellRefreshDiff(this MainWindow __mainWindow)
        {
            if (__mainWindow.shellPropertyChangeTracker.End())
                ScopedRefreshController.FinishShellRefreshTrace(__mainWindow);
        }

        /// <summary>
        /// Discards the tracker's stored snapshot, so the next diff has nothing earlier to compare
        /// against.
        /// </summary>
        internal static void InvalidateShellRefreshSnapshot(this MainWindow __mainWindow)
        {
            __mainWindow.shellPropertyChangeTracker.Invalidate();
        }

        /// <summary>
        /// Parses any string that BrushConverter accepts, such as "#FF0000", into a brush.
        /// </summary>
        internal static Brush BrushFrom(string hex) => (Brush)new BrushConverter().ConvertFromString(hex);

	}
