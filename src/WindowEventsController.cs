/*
 * Extends MainWindow with its load and key handlers, the test for whether a modal overlay is open,
 * and the F1 Today-at-a-Glance card. On load it attaches the environment switch, may wait briefly,
 * asks for startup access and refreshes configuration, then starts update checks. Key handling
 * runs one fixed chain of branches, and several of them consult IsModalOverlayActive; that check's
 * three layers let callers leave out the environment switch or the discount overlay. The F1 card
 * keeps its state in MainWindow fields (shown, loading, in flight, last summary) and raises change
 * notices after every change so the bound texts re-read that state.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace MelreVo;

internal static class WindowEventsController
{
    /// <summary>
    /// This is async void because WPF event handlers return void, so an exception thrown after an
    /// await is not observed by any caller.
    /// </summary>
    internal static async void Window_Loaded(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        // Runs first, before any await, so the environment switch is in place while the splash
        // delay and startup access are still pending.
        EnvironmentSwitchCoordinator.Attach(__mainWindow);

        __mainWindow.telemetryMonitor.ReportMainWindowLoaded();
        __mainWindow.InitializeConfiguredBarcodeScanner();

        if (__mainWindow.showSplash)
        {
            // Waits 50 ms under UI automation tests and 120 ms otherwise. The empty ContinueWith
            // turns a cancellation by the window's lifetime token into a normal completion instead
            // of an exception.
            await Task.Delay(App.IsUiAutomationTest
                ? TimeSpan.FromMilliseconds(50)
                : TimeSpan.FromMilliseconds(120), __mainWindow.lifetime.Token).ContinueWith(_ => { });

            // Runs only when the API is unauthenticated. The call is awaited, so the config
            // refresh below begins only after it finishes.
            if (!__mainWindow.api.IsAuthenticated)
            {
                await StartupAccessController.ShowStartupAccessAsync(__mainWindow);
            }

            if (App.AllowsPublicConfigRefresh)
            {
                // This call is not awaited, so the handler goes on to the update checks without
                // waiting for it.
                UpdateRewardsPreferencesController.RefreshPublicNativeConfigAsync(__mainWindow);
            }
        }

        if (App.AllowsNativeUpdates)
        {
            // This block sits outside the splash branch, so update checks start on every load when
            // native updates are allowed. The first check is silent, and neither it nor the
            // backend version refresh is awaited.
            __mainWindow.updateTimer.Start();
            UpdateRewardsPreferencesController.CheckForUpdateAsync(__mainWindow, silent: true);
            __mainWindow.RefreshBackendVersionAsync();
        }
    }

    internal static void Window_KeyDown(this MainWindow __mainWindow, object sender, KeyEventArgs e)
    {
        // While the environment switch screen shows, every key is marked handled here, so none of
        // the branches below run.
        if (__mainWindow.EnvironmentSwitchScreen.IsVisible)
        {
            e.Handled = true;
            return;
        }

        // The branches form one else-if chain, so a key runs at most one of them. Escape and Enter
        // are tested before the payment branches, which therefore never receive them.
        if (e.Key == Key.Escape)
        {
            NavigationController.NavigateBack(__mainWindow);
        }
        // Enter in the vehicle or customer dialog's search box runs that search rather than the
        // dialog's first button.
        else if (e.Key == Key.Enter && __mainWindow.IsOneScreenVehicleSearchInputFocused())
        {
            __mainWindow.SearchOneScreenVehicleFromEnter();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && __mainWindow.IsOneScreenCustomerSearchInputFocused())
        {
            __mainWindow.OneScreenCustomerSearch_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // Handled takes ActivateFocusedStep's result; when that result is false, Enter keeps
            // routing.
            e.Handled = __mainWindow.ActivateFocusedStep();
        }
        // Tab and Shift+Tab cycle through the targets of the open overlay, or of the workspace when
        // none is open. There Shift+Tab from the first target (or from outside the workspace, as
        // in the header) is left to WPF, so the header's buttons stay reachable. The AutoData
        // preview, drawn over the workspace, leaves Tab to WPF, which cycles through its own
        // fields; the first Tab from outside it enters it. Its targets stay out of Enter's reach,
        // so Enter in its fields does not press its Back.
        else if (e.Key == Key.Tab)
        {
            // Only Shift reverses the direction; other modifiers are ignored.
            var forward = !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
            if (__mainWindow.showAutoDataOneScreenPreview && !__mainWindow.IsModalOverlayActive())
            {
                e.Handled = !__mainWindow.AutoDataPreviewRoot.IsKeyboardFocusWithin
                    && __mainWindow.AutoDataPreviewRoot.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            }
            else if (forward || __mainWindow.IsModalOverlayActive() || !__mainWindow.IsAtFirstKeyboardTarget())
            {
                // The payment-pos screen counts as a modal overlay, so on that screen Shift+Tab is
                // always taken here, even at the first target.
                __mainWindow.MoveKeyboardFocus(forward);
                e.Handled = true;
            }
        }
        // On the payment screen the digits, the decimal point and Backspace enter the amount,
        // unless a text box has the focus and takes them itself.
        else if (__mainWindow.currentScreen == "payment-pos" && !KeyboardFocusController.IsTextEntryFocused())
        {
            // Keys that TryHandlePaymentKey does not consume stay unhandled and keep routing.
            e.Handled = __mainWindow.TryHandlePaymentKey(e.Key);
        }
        // The AutoData preview's payment pad takes the digits, Backspace and Delete the same way,
        // also from its entry, which only shows what the pad's keys enter.
        else if (__mainWindow.showAutoDataPaymentOverlay && (__mainWindow.AutoDataPaymentOverlayRoot.IsKeyboardFocusWithin || !KeyboardFocusController.IsTextEntryFocused()))
        {
            e.Handled = __mainWindow.TryHandleAutoDataPreviewPaymentKey(e.Key);
        }
    }

    /// <summary>
    /// PageDown and PageUp press the Next and Previous pager buttons. They are taken on the way
    /// down, before the card scroll viewer pages with them, while a card, a one-line search box or
    /// nothing has the focus; with no pager button they are left to that control, a list or a
    /// multi-line box keeps them, and the environment switch screen lets none through.
    /// </summary>
    internal static bool TryHandlePageKey(this MainWindow __mainWindow, KeyEventArgs e)
    {
        // Every early false leaves e.Handled as it was. A null focused element counts as nothing
        // focused, and a TextBox passes only when AcceptsReturn is false.
        if (e.Key is not (Key.PageDown or Key.PageUp) || __mainWindow.EnvironmentSwitchScreen.IsVisible
            || Keyboard.FocusedElement is not (null or ButtonBase or ScrollViewer or Window or TextBox { AcceptsReturn: false }))
        {
            return false;
        }
        // The assignment sets e.Handled and returns the same value, so when there is no pager
        // button the key is neither handled nor reported as taken.
        return e.Handled = __mainWindow.TryActivateNavigationShortcut(e.Key == Key.PageDown);
    }

    internal static bool IsOneScreenVehicleSearchInputFocused(this MainWindow __mainWindow)
    {
        // A null search box, or focus on something that is not a DependencyObject, counts as not
        // focused.
        if (Keyboard.FocusedElement is not DependencyObject focused || __mainWindow.OneScreenVehicleSearchBox == null)
        {
            return false;
        }

        // Focus counts when it is on the box itself or on any element the box contains in its
        // visual tree.
        return ReferenceEquals(focused, __mainWindow.OneScreenVehicleSearchBox) ||
               MainWindow.IsVisualAncestor(__mainWindow.OneScreenVehicleSearchBox, focused);
    }

    internal static bool IsOneScreenCustomerSearchInputFocused(this MainWindow __mainWindow)
    {
        if (Keyboard.FocusedElement is not DependencyObject focused || __mainWindow.OneScreenCustomerSearchBox == null)
        {
            return false;
        }

        return ReferenceEquals(focused, __mainWindow.OneScreenCustomerSearchBox) ||
               MainWindow.IsVisualAncestor(__mainWindow.OneScreenCustomerSearchBox, focused);
    }

    internal static bool IsModalOverlayActive(this MainWindow __mainWindow)
    {
        // This is the full test. The two narrower variants below leave out the environment switch
        // and then the discount overlay, for callers that must not count those.
        return __mainWindow.EnvironmentSwitchScreen.IsVisible ||
               __mainWindow.IsModalOverlayActiveExcludingEnvironmentSwitch();
    }

    internal static bool IsModalOverlayActiveExcludingEnvironmentSwitch(this MainWindow __mainWindow)
    {
        return __mainWindow.IsModalOverlayActiveExcludingDiscount() ||
               __mainWindow.showDiscountOverlay;
    }

    internal static bool IsModalOverlayActiveExcludingDiscount(this MainWindow __mainWindow)
    {
        // True when any flag, busy state or visible screen below is set. A non-null choice or
        // prompt source counts as an open prompt, and the payment-pos screen counts as well.
        return __mainWindow.isBusy ||
               __mainWindow.scannedVinWorkflowRunning ||
               __mainWindow.showScannedVinWorkflowOverlay ||
               __mainWindow.WorkforceScreen.EditorOpen ||
               __mainWindow.showVehicleFitmentLoadingOverlay ||
               __mainWindow.showF1ServiceSummary ||
               __mainWindow.showCashForm ||
               __mainWindow.showRewardOverlay ||
               __mainWindow.showRewardStatementPrompt ||
               __mainWindow.showRemoteScreenshotConsent ||
               __mainWindow.showOpenOrderActionOverlay ||
               __mainWindow.showStartNewOverlay ||
               __mainWindow.showOneScreenCustomerOverlay ||
               __mainWindow.showOneScreenFleetOverlay ||
               __mainWindow.showOneScreenCustomerVehicleOverlay ||
               __mainWindow.showOneScreenVehicleOverlay ||
               __mainWindow.showOneScreenStyleOverlay ||
               __mainWindow.showOneScreenOdometerHistoryOverlay ||
               __mainWindow.showOneScreenSaleDetailsOverlay ||
               __mainWindow.showAutoDataVehicleFinderOverlay ||
               __mainWindow.showAutoDataCustomerOverlay ||
               __mainWindow.showAutoDataTechOverlay ||
               __mainWindow.showAutoDataEnhancedServicesOverlay ||
               __mainWindow.showAutoDataLineOverlay ||
               __mainWindow.showAutoDataPaymentOverlay ||
               __mainWindow.showOneScreenOdometerOverlay ||
               __mainWindow.showOneScreenPlateOverlay ||
               __mainWindow.showOneScreenVinOverlay ||
               __mainWindow.showQuickSaleVehicleOverlay ||
               __mainWindow.showUpdateReadyOverlay ||
               __mainWindow.showUpdateStatusOverlay ||
               __mainWindow.ReleaseInformationScreen.IsVisible ||
               __mainWindow.showReportCustomRange ||
               __mainWindow.showReportCostSettings ||
               __mainWindow.showOrderAdjustment ||
               __mainWindow.showCustomerInfoOverlay ||
               __mainWindow.OrderPhotosScreen.OverlayVisibility == Visibility.Visible ||
               __mainWindow.showStickerIntervalOverlay ||
               __mainWindow.showPrintProfileOverlay ||
               __mainWindow.showStaffSwitchOverlay ||
               __mainWindow.showEnhancedStickerDesignerOverlay ||
               __mainWindow.showFirstSetupTechOverlay ||
               __mainWindow.showLoginBlockOverlay ||
               __mainWindow.showInvoiceActionsOverlay ||
               __mainWindow.showServiceCategorySettingsOverlay ||
               __mainWindow.duplicateChoiceSource != null ||
               __mainWindow.driveChoiceSource != null ||
               __mainWindow.manualOilCapacitySource != null ||
               __mainWindow.requiredDriveChoiceSource != null ||
               __mainWindow.requiredEngineChoiceSource != null ||
               __mainWindow.showStoreShiftOverlay ||
               __mainWindow.showStoreShiftEodPrintPrompt ||
               __mainWindow.showTimeClockPromptOverlay ||
               __mainWindow.showEodOpenOrdersOverlay ||
               __mainWindow.showOrderStaffOverlay ||
               __mainWindow.showSettingsPinOverlay ||
               __mainWindow.showCustomStickerOverlay ||
               __mainWindow.pricePromptSource != null ||
               __mainWindow.showCustomInvoiceItemOverlay ||
               __mainWindow.showCreateCustomServiceEntryOverlay ||
               __mainWindow.showCreateProductOverlay ||
               __mainWindow.showInvoiceEdit ||
               __mainWindow.showPaidReceiptNotes ||
               __mainWindow.showReceiptEmail ||
               __mainWindow.showReceiptEmailResult ||
               __mainWindow.showOilReset ||
               __mainWindow.showManufacturerRecommendations ||
               __mainWindow.showFleetSearchOverlay ||
               __mainWindow.showFleetPaymentOverlay ||
               __mainWindow.showManualCardBrandOverlay ||
               __mainWindow.showTerminalSelectionOverlay ||
               __mainWindow.showTerminalProcessingOverlay ||
               __mainWindow.showPrintProcessingOverlay ||
               __mainWindow.showPrintErrorOverlay ||
               __mainWindow.showPrinterStatusOverlay ||
               __mainWindow.showNotesOverlay ||
               __mainWindow.showFeedback ||
               __mainWindow.showSyncConflict ||
               __mainWindow.showStationBroadcastOverlay ||
               __mainWindow.SpecDetailVisibility == Visibility.Visible ||
               __mainWindow.currentScreen == "payment-pos";
    }

    /// <summary>
    /// Toggles the POS Day Summary as an independent Today-at-a-Glance card.
    /// </summary>
    internal static async Task ToggleF1DailySummaryAsync(this MainWindow __mainWindow)
    {
        // Without permission the card is closed rather than left as it is, which also stops its
        // timer and resets its flags.
        if (!__mainWindow.CanViewF1DailySummary)
        {
            CloseF1ServiceSummary(__mainWindow);
            return;
        }

        // A second toggle closes the card.
        if (__mainWindow.showF1ServiceSummary)
        {
            CloseF1ServiceSummary(__mainWindow);
            return;
        }

        // The flag is set and the bindings refreshed before the first load so the card appears at
        // once. The timer starts before the awaited fetch.
        __mainWindow.showF1ServiceSummary = true;
        RefreshF1ServiceSummaryBindings(__mainWindow);
        __mainWindow.f1DailySummaryRefreshTimer?.Start();
        await RefreshF1DailySummaryAsync(__mainWindow, showLoading: true);
    }

    /// <summary>
    /// Refreshes only Today summary metrics while F1 is open.
    /// </summary>
    internal static async Task RefreshF1DailySummaryAsync(this MainWindow __mainWindow, bool showLoading)
    {
        // Does nothing when the card is closed, the API is missing or unauthenticated, or a
        // refresh is already marked in flight.
        if (!__mainWindow.showF1ServiceSummary || __mainWindow.api == null || !__mainWindow.api.IsAuthenticated || __mainWindow.f1DailySummaryRefreshInFlight)
        {
            return;
        }

        __mainWindow.f1DailySummaryRefreshInFlight = true;

        // Only calls with showLoading set show the loading state; calls with it false update
        // without it.
        if (showLoading)
        {
            __mainWindow.f1DailySummaryLoading = true;
            RefreshF1ServiceSummaryBindings(__mainWindow);
        }

        try
        {
            // If the fetch throws, the previous summary and update time stay, because these
            // assignments are skipped.
            __mainWindow.f1DailySummary = await __mainWindow.api.GetShiftSummaryAsync(__mainWindow.lifetime.Token, "today");
            __mainWindow.F1TransactionBreakdownScreen.RefreshIfOpen(__mainWindow.f1DailySummary);
            __mainWindow.f1DailySummaryUpdatedAt = DateTime.Now;
        }
        catch (OperationCanceledException) when (__mainWindow.lifetime.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            FileLogger.Warning("F1 daily summary refresh failed: " + ex.Message);
        }
        finally
        {
            // Runs whether the fetch succeeded, failed or was cancelled, so the in-flight flag
            // cannot stay set. Loading is cleared only by the call that set it.
            __mainWindow.f1DailySummaryRefreshInFlight = false;

            if (showLoading)
            {
                __mainWindow.f1DailySummaryLoading = false;
            }

            RefreshF1ServiceSummaryBindings(__mainWindow);
        }
    }

    internal static void CloseF1ServiceSummary(this MainWindow __mainWindow)
    {
        // Stops the timer and clears the loading and in-flight flags as well, so the next open
        // starts from a clean state. The last summary is kept.
        __mainWindow.f1DailySummaryRefreshTimer?.Stop();
        __mainWindow.F1TransactionBreakdownScreen.Close();
        __mainWindow.showF1ServiceSummary = false;
        __mainWindow.f1DailySummaryLoading = false;
        __mainWindow.f1DailySummaryRefreshInFlight = false;
        RefreshF1ServiceSummaryBindings(__mainWindow);
    }

    internal static string FormatF1VehicleLabel(string? value, string fallback)
    {
        // Null, empty or blank input gives the fallback; anything else gives the trimmed text,
        // e.g. "  Civic " gives "Civic".
        var cleaned = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? fallback : cleaned;
    }

    internal static string FormatF1Duration(decimal minutes)
    {
        // Zero or negative minutes show as "0 min". Under an hour at most one decimal is shown,
        // e.g. 45.5 gives "45.5 min".
        if (minutes <= 0)
        {
            return "0 min";
        }

        if (minutes < 60)
        {
            return $"{minutes:0.#} min";
        }

        // Shows whole hours plus the rest, with the minutes formatted without decimals. For
        // example, 150 gives "2h 30m", 120 gives "2h" and 90.4 gives "1h 30m".
        var hours = decimal.Floor(minutes / 60m);
        var remainingMinutes = minutes - (hours * 60m);
        return remainingMinutes > 0
            ? $"{hours:0}h {remainingMinutes:0}m"
            : $"{hours:0}h";
    }

    internal static async void ShiftSummary_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        // Records the click as user activity, then opens or closes the card through the same
        // toggle.
        __mainWindow.RecordUserActivity();
        await __mainWindow.ToggleF1DailySummaryAsync();
    }

    internal static void F1ServiceSummaryClose_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        __mainWindow.CloseF1ServiceSummary();
    }

    internal static void F1SalesBreakdown_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        F1TransactionBreakdownController.ShowSales(__mainWindow);
    }

    internal static void F1TotalTransactionsBreakdown_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        F1TransactionBreakdownController.ShowTotalTransactions(__mainWindow);
    }

    internal static void F1TransactionBreakdownClose_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        F1TransactionBreakdownController.CloseTransactionBreakdown(__mainWindow);
    }

    internal static void F1ServiceSummaryPrint_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        __mainWindow.RecordUserActivity();
        // Printing needs a loaded summary. Until a fetch has stored one, the click only shows a
        // hint in the footer.
        if (!__mainWindow.CanViewF1DailySummary || __mainWindow.f1DailySummary == null)
        {
            __mainWindow.FooterRight = "Today's statistics are still loading. Try Print again in a moment.";
            return;
        }

        ManagementReportingController.PrintShiftSummaryReport(
            __mainWindow,
            __mainWindow.f1DailySummary,
            "Today at a Glance",
            "Today",
            "Today's Store Statistics");
    }

    /// <summary>
    /// Raises a change notice for each F1 property so the bindings re-read them after the flags or
    /// the summary change. A property missing from this list would keep showing its old value.
    /// </summary>
    internal static void RefreshF1ServiceSummaryBindings(this MainWindow __mainWindow)
    {
        __mainWindow.OnPropertyChanged(nameof(MainWindow.CanViewF1DailySummary));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.F1SummaryAccessVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.F1ServiceSummaryVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.F1DayStoreText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.F1DayStatusText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.F1DrawerCashText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.F1ServedVehiclesText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.F1OilChangesText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.F1OpenOrdersText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.F1SalesTotalText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.F1TotalTransactionsText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.F1AverageTicketText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.F1AverageCheckInCheckoutText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.F1LastCheckedOutVehicleText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.F1CurrentInServiceVehicleText));
    }
}
