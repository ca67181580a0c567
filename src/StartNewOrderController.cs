/*
 * Starts a new order, in one of two ways. In one-screen mode it builds a local draft that
 * MaterializeOneScreenDraftOrderAsync later saves to the server; otherwise it clears the workspace
 * and reloads the open-orders list. Resets and async work are coordinated through counters on
 * MainWindow: ResetActiveWorkflowState and BeginActiveOrderWorkspaceTransition increment
 * oneScreenDraftGeneration, activeOrderWorkspaceGeneration and related request generations, and
 * long-running methods compare a captured value after each await to drop stale results. A saved
 * order holding nothing but automatic shop-fee lines counts as empty and is deleted on the server,
 * either awaited or on a background task.
 */
namespace MelreVo;

internal static class StartNewOrderController
{
    /// <summary>
    /// Synchronous entry point: it starts ShowStartNewOverlayAsync and returns without awaiting the
    /// Task, so the caller continues as soon as the async method reaches its first incomplete
    /// await.
    /// </summary>
    internal static void ShowStartNewOverlay( this MainWindow __mainWindow )
    {
        ShowStartNewOverlayAsync( __mainWindow );
    }

    /// <summary>
    /// Chooses between starting fresh right away and asking the user first. It only asks, by
    /// showing the overlay, when a live order would otherwise be left behind.
    /// </summary>
    internal static async Task ShowStartNewOverlayAsync( this MainWindow __mainWindow )
    {
        // In one-screen mode on the "open" screen there is no active order to protect, so a new
        // draft starts directly.
        if ( ( __mainWindow.oneScreenOrderEnabled && __mainWindow.currentScreen == "open" ) )
        {
            await __mainWindow.StartOneScreenOrderAsync();
        }
        else
        {
            // Starts fresh without asking when the active order is a quote, has no positive id, is
            // closed, or the payment-complete screen is showing. For example, a null activeOrderId
            // gives GetValueOrDefault() 0, which is <= 0, so this branch is taken.
            if ( ( ( ( __mainWindow.activeOrderIsQuote || ( __mainWindow.activeOrderId.GetValueOrDefault() <= 0 ) ) || __mainWindow.activeOrderClosed )
                        || ( __mainWindow.currentScreen == "payment-complete" ) ) )
            {
                if ( __mainWindow.oneScreenOrderEnabled )
                {
                    await __mainWindow.StartOneScreenOrderAsync();
                }
                else
                {
                    // Runs before the reset because it reads activeOrderId and the current
                    // selection, and the reset clears both.
                    await StartNewOrderController.TryDiscardEmptyOneScreenDraftOrderAsync( __mainWindow, "start-new" );

                    ResetActiveWorkflowState( __mainWindow, true );
                    await OpenOrdersController.LoadOpenOrdersAsync( __mainWindow );
                }
            }
            else
            {
                // Sets the overlay flag, then raises change notifications for each listed property
                // so WPF bindings re-query their getters and the screen redraws with the overlay.
                __mainWindow.showStartNewOverlay = true;
                __mainWindow.OnPropertyChanged( "StartNewOverlayVisibility" );
                __mainWindow.OnPropertyChanged( "TaskPanelVisibility" );
                __mainWindow.OnPropertyChanged( "OneScreenCustomerOverlayVisibility" );
                __mainWindow.OnPropertyChanged( "OneScreenCustomerSearchVisibility" );
                __mainWindow.OnPropertyChanged( "OneScreenCustomerAddVisibility" );
                __mainWindow.OnPropertyChanged( "OneScreenVehicleOverlayVisibility" );
                __mainWindow.OnPropertyChanged( "OneScreenOdometerOverlayVisibility" );
                __mainWindow.OnPropertyChanged( "OneScreenOdometerHistoryOverlayVisibility" );
                __mainWindow.OnPropertyChanged( "OneScreenSaleDetailsOverlayVisibility" );
                __mainWindow.OnPropertyChanged( "OneScreenVehicleSearchVisibility" );
                __mainWindow.OnPropertyChanged( "OneScreenVehicleManualVisibility" );
                __mainWindow.OnPropertyChanged( "OneScreenVehicleActionsVisibility" );
                __mainWindow.OnPropertyChanged( "OneScreenLastVisitText" );
                __mainWindow.OnPropertyChanged( "OneScreenLastOilText" );
                __mainWindow.OnPropertyChanged( "OneScreenLastFilterText" );
                __mainWindow.OnPropertyChanged( "OneScreenPreviousOdometersText" );
                __mainWindow.OnPropertyChanged( "OneScreenOdometerHistoryActionVisibility" );
                __mainWindow.OnPropertyChanged( "OneScreenLastServiceVisibility" );
                __mainWindow.OnPropertyChanged( "OneScreenReuseVisibility" );
            }
        }
    }

    /// <summary>
    /// Hides the overlay and touches no other state. Both the keep and delete actions call this
    /// first.
    /// </summary>
    internal static void CloseStartNewOverlay( this MainWindow __mainWindow )
    {
        __mainWindow.showStartNewOverlay = false;
        __mainWindow.OnPropertyChanged( "StartNewOverlayVisibility" );
    }

    /// <summary>
    /// Leaves the current open order on the server. In one-screen mode the new draft's own reset
    /// clears the workspace; otherwise only an empty draft or empty fee-only order is discarded
    /// before the list reloads.
    /// </summary>
    internal static async Task StartNewKeepAsync( this MainWindow __mainWindow )
    {
        StartNewOrderController.CloseStartNewOverlay( __mainWindow );
        if ( __mainWindow.oneScreenOrderEnabled )
        {
            await __mainWindow.StartOneScreenOrderAsync();
        }
        else
        {
            await StartNewOrderController.TryDiscardEmptyOneScreenDraftOrderAsync( __mainWindow, "start-new keep current" );
            await OpenOrdersController.LoadOpenOrdersAsync( __mainWindow );
        }
    }

    internal static async Task StartNewDeleteAsync( this MainWindow __mainWindow )
    {
        CloseStartNewOverlay( __mainWindow );
        // The id is captured before ResetActiveWorkflowState runs, because the reset sets
        // activeOrderId to null.
        int orderId = ( __mainWindow.activeOrderId ?? 0 );
        // Only a saved, still-open order is deleted. A null or non-positive id, or a closed order,
        // skips straight to the reset.
        if ( ( ( orderId > 0 ) && !__mainWindow.activeOrderClosed ) )
        {
            await LoginStartupController.WithBusyAsync( __mainWindow, "Deleting current open order", async () =>
            {
                OrderCreateResult deleteResponse = await __mainWindow.api.DeleteOpenOrderAsync( orderId, __mainWindow.lifetime.Token );
                // Shows the server's message when it has one, and a default text when the message
                // is null or whitespace.
                __mainWindow.FooterRight = (
                    string.IsNullOrWhiteSpace( deleteResponse.Message ) ? "Open order deleted." : deleteResponse.Message);
            },
                    false, false, false );
        }

        // Runs whether or not a delete was attempted, so the workspace is always cleared before
        // the next order starts.
        ResetActiveWorkflowState( __mainWindow, true );
        if ( __mainWindow.oneScreenOrderEnabled )
        {
            await __mainWindow.StartOneScreenOrderAsync();
        }
        else
        {
            await OpenOrdersController.LoadOpenOrdersAsync( __mainWindow );
        }
    }

    /// <summary>
    /// Creates a one-screen draft that exists only in memory, seeded with the default shop-fee
    /// line. Nothing is written to the server until MaterializeOneScreenDraftOrderAsync runs.
    /// </summary>
    internal static async Task StartOneScreenOrderAsync( this MainWindow __mainWindow )
    {
        // Captured before the reset, since the reset clears the activeOrderId and selection that
        // IsPersistedEmptyAutomaticFeeOnlyOrder checks.
        int? emptyDraftOrderId = CapturePersistedEmptyAutomaticFeeOnlyOrderId( __mainWindow );
        ResetActiveWorkflowState( __mainWindow, true );
        __mainWindow.oneScreenDraftOrderActive = true;
        __mainWindow.oneScreenDraftUserTouched = false;
        // The reset has already incremented this counter; incrementing again gives this draft its
        // own value, which is passed to the fee refresh queued at the end.
        long draftGeneration = Interlocked.Increment(
            ref __mainWindow.oneScreenDraftGeneration );
        __mainWindow.activeOrderId = null;
        VehicleNotesTimingController.ClearActiveOrderOpenedAt( __mainWindow );
        __mainWindow.activeOrderNumber = "Draft";
        __mainWindow.activeOrderClosed = false;
        __mainWindow.activeOrderIsQuote = false;
        __mainWindow.activeOrderSummary = null;
        __mainWindow.isQuickSaleFlow = false;
        // This is only the starting value. Materialization recomputes it from whether a customer
        // is selected.
        __mainWindow.isWalkInCustomer = true;
        PaymentEntryController.ClearOrderDiscount( __mainWindow );
        InvoiceLineCreationController.AddDefaultShopServiceFeeDraftLine( __mainWindow );
        __mainWindow.FooterRight = "New order draft ready. It will be saved after the first real action.";
        await ServiceNavigationController.ShowServiceSelectionAsync( __mainWindow );
        // The old empty order is deleted in the background after the service screen is shown. The
        // background handler resets only if activeOrderId still equals that old id, and here it is
        // already null, so the new draft is not cleared.
        QueueDiscardEmptyOneScreenOrderInBackground( __mainWindow, emptyDraftOrderId, "starting one-screen draft" );
        InvoiceLineCreationController.QueueConfiguredShopServiceFeeRefreshForDraft( __mainWindow, draftGeneration );
    }

    /// <summary>
    /// Saves the local draft as a server order, attaches customer, vehicle and fleet context,
    /// uploads pending lines and loads totals. Returns true only when a persisted order context
    /// results; stale or failed runs return false.
    /// </summary>
    internal static async Task<bool> MaterializeOneScreenDraftOrderAsync( this MainWindow __mainWindow, string reason, int? odometerOverride = null )
    {
        // When there is no local draft, or a save is already running, no new order is created and
        // the current persisted state is reported. The flag is set before the first await, so a
        // second call made on the UI thread while the first is pending returns here.
        if ( ( !__mainWindow.IsOneScreenDraftOrderActive() || __mainWindow.oneScreenDraftMaterializing ) )
        {
            return __mainWindow.HasPersistedOrderContext();
        }

        __mainWindow.oneScreenDraftMaterializing = true;
        try
        {
            // The snapshots taken here are compared after each await, to detect a reset, a context
            // change or a different selection made while the request was in flight.
            long materializationGeneration = Interlocked.Read( in __mainWindow.oneScreenDraftGeneration );
            long materializationVehicleContext = __mainWindow.customerVehicleContextGuard.Capture();
            int materializingVehicleId = ( __mainWindow.selectedVehicle?.Id ?? 0 );
            int materializingCustomerId = (MainWindow.HasServerCustomer( __mainWindow.selectedCustomer )
                        ? __mainWindow.selectedCustomer.Id
                        : 0);
            // Odometer precedence: override, then the vehicle's odometer, then workflowOdometer,
            // then 0. Example: override null, no vehicle, workflowOdometer 45000 gives 45000.
            int odometer = ( odometerOverride ?? (__mainWindow.selectedVehicle?.Odometer
                        ?? (__mainWindow.workflowOdometer ?? 0)));
            int? materializingCustomerWorkspaceId = (MainWindow.HasSelectedCustomer( __mainWindow.selectedCustomer )
                        ? __mainWindow.selectedCustomer.Id
                        : null);
            int? materializingCustomerServerId = (MainWindow.HasServerCustomer( __mainWindow.selectedCustomer )
                        ? __mainWindow.selectedCustomer.Id
                        : null);
            VehicleSummary materializingVehicle = __mainWindow.selectedVehicle;
            OrderCreateResult response;
            // A vehicle with a positive id starts a vehicle order; otherwise, including a vehicle
            // with id 0 or below, a quick order is created from the selected customer and fleet.
            if ( ( ( materializingVehicle != null ) && ( materializingVehicle.Id > 0 ) ) )
            {
                // Walk-in exactly when HasSelectedCustomer gave no workspace id.
                __mainWindow.isWalkInCustomer = !materializingCustomerWorkspaceId.HasValue;
                response = await __mainWindow.api.StartOrderAsync(
                    materializingVehicle.Id,
                    materializingCustomerWorkspaceId,
                    odometer,
                    __mainWindow.isWalkInCustomer,
                    __mainWindow.selectedFleetAccount?.Id,
                    __mainWindow.lifetime.Token
                ).ConfigureAwait( true );
            }
            else
            {
                __mainWindow.isWalkInCustomer = !materializingCustomerWorkspaceId.HasValue;
                response = await __mainWindow.api.CreateQuickOrderAsync(
                    odometer,
                    __mainWindow.lifetime.Token,
                    __mainWindow.selectedCustomer,
                    __mainWindow.selectedFleetAccount
                ).ConfigureAwait( true );
            }

            // Drops the response if, during the create call, the draft generation moved, the
            // context guard moved, or the vehicle id or server customer id differs from the
            // snapshot. Either id is compared as 0 when absent.
            if ( ( materializationGeneration != Interlocked.Read( in __mainWindow.oneScreenDraftGeneration )
                        || !__mainWindow.customerVehicleContextGuard.IsCurrent( materializationVehicleContext ) )
                        || ( materializingVehicleId != ( __mainWindow.selectedVehicle?.Id ?? 0 ) )
                        || ( materializingCustomerId != (MainWindow.HasServerCustomer( __mainWindow.selectedCustomer )
                                ? __mainWindow.selectedCustomer.Id
                                : 0) ) )
            {
                // The returned order id is only logged; it is not adopted as the active order.
                FileLogger.Warning(
                    $"Ignored stale one-screen order materialization response. Reason={reason}; ReturnedOrderId={response.OrderId}; CapturedVehicleId={materializingVehicleId}; CurrentVehicleId={__mainWindow.selectedVehicle?.Id ?? 0}" );
                __mainWindow.FooterRight = "The customer or vehicle changed while the order was saving. Review the current selection and try again.";
                return false;
            }

            // An id of 0 means no saved order; the exception is caught below, so it becomes a
            // footer message and a false result.
            if ( ( response.OrderId == 0 ) )
            {
                throw new InvalidOperationException( "The server did not return a saved order id for the draft." );
            }

            __mainWindow.activeOrderId = response.OrderId;
            // The display number built from the invoice and order numbers is passed with the
            // current activeOrderNumber, normally "Draft", as the other candidate for
            // FirstNonBlank.
            __mainWindow.activeOrderNumber = MainWindow.FirstNonBlank(
                InvoiceIdentityPresentation.DisplayNumber(
                    response.InvoiceNumber,
                    response.OrderNumber
                ),
                __mainWindow.activeOrderNumber
            );
            __mainWindow.activeOrderClosed = false;
            __mainWindow.activeOrderIsQuote = false;
            VehicleNotesTimingController.SetActiveOrderOpenedAt( __mainWindow, response.OrderId, response.OpenedAt, true );
            __mainWindow.oneScreenDraftOrderActive = false;
            // Built from the current selection using positional arguments. Without a vehicle the
            // vehicle label is "Quick Sale"; without a customer the customer label is "Walk-In" or
            // "Quick Sale", depending on isWalkInCustomer.
            __mainWindow.activeOrderSummary = new OpenOrderSummary(
                response.OrderId,
                __mainWindow.activeOrderNumber,
                (__mainWindow.selectedVehicle?.DisplayName ?? "Quick Sale"),
                (__mainWindow.selectedCustomer?.DisplayName
                        ?? (__mainWindow.isWalkInCustomer ? "Walk-In" : "Quick Sale")),
                "",
                response.Total,
                __mainWindow.selectedVehicle?.Id,
                __mainWindow.selectedVehicle?.Plate ?? "",
                __mainWindow.selectedVehicle?.Vin ?? "",
                (__mainWindow.selectedVehicle == null),
                odometer,
                __mainWindow.isWalkInCustomer,
                "open",
                __mainWindow.selectedFleetAccount?.Id,
                __mainWindow.selectedFleetAccount?.Name ?? "",
                (OrderIdentitySummary)null,
                response.OpenedAt,
                ""
            );
            OpenOrderRibbonController.UpsertOpenOrderNavigatorEntry(
                __mainWindow,
                __mainWindow.activeOrderSummary
            );
            // Context is attached only when there is something to attach: a server customer, a
            // vehicle with positive id, or a fleet account with positive id. The pattern also
            // binds the positive order id to orderId.
            if ( ( __mainWindow.activeOrderId is > 0 and int orderId )
                && ( materializingCustomerServerId.HasValue
                    || ( __mainWindow.selectedVehicle?.Id is > 0 )
                    || ( __mainWindow.selectedFleetAccount is { Id: > 0 } ) ) )
            {
                // True when the vehicle has a positive id but a CustomerId of 0 or below while a
                // server customer is selected. In that case the vehicle's CustomerId is passed as
                // the last argument.
                bool materializingVehicleIsDraftOnly = (__mainWindow.selectedVehicle is { Id: > 0 }
                            && (__mainWindow.selectedVehicle.CustomerId <= 0)
                            && materializingCustomerServerId.HasValue);
                int? materializingFleetId = __mainWindow.selectedFleetAccount?.Id;
                await __mainWindow.customerVehicleCoordinator.AttachOrderContextAsync(
                    orderId,
                    materializingCustomerServerId,
                    __mainWindow.selectedVehicle?.Id,
                    odometer,
                    materializingVehicleIsDraftOnly,
                    materializingFleetId,
                    __mainWindow.selectedFleetAccount?.ClientKey ?? "",
                    materializingFleetId is > 0,
                    false,
                    (materializingVehicleIsDraftOnly
                            ? __mainWindow.selectedVehicle.CustomerId
                            : null)
                ).ConfigureAwait( true );
            }

            // Rechecked after each later await. This check also requires activeOrderId to still
            // equal the returned id, because a reset or order switch replaces it.
            if ( ( materializationGeneration != Interlocked.Read( in __mainWindow.oneScreenDraftGeneration )
                        || !__mainWindow.customerVehicleContextGuard.IsCurrent( materializationVehicleContext ) )
                        || ( __mainWindow.activeOrderId != response.OrderId ) )
            {
                FileLogger.Warning(
                    $"Stopped stale one-screen order materialization after context attach. Reason={reason}; ReturnedOrderId={response.OrderId}" );
                return false;
            }

            // Uploads lines added while the draft was local, such as the default fee line, now
            // that there is a server order to add them to.
            await StartNewOrderController.SyncPendingDraftInvoiceLinesAsync( __mainWindow ).ConfigureAwait( true );
            if ( ( materializationGeneration != Interlocked.Read( in __mainWindow.oneScreenDraftGeneration )
                        || !__mainWindow.customerVehicleContextGuard.IsCurrent( materializationVehicleContext ) )
                        || ( __mainWindow.activeOrderId != response.OrderId ) )
            {
                FileLogger.Warning(
                    $"Stopped stale one-screen order materialization after invoice sync. Reason={reason}; ReturnedOrderId={response.OrderId}" );
                return false;
            }

            bool totalsLoaded = await PaymentInvoiceAuthorityController.LoadOrderTotalsAsync( __mainWindow, response.OrderId, null, false ).ConfigureAwait( true );
            if ( ( materializationGeneration != Interlocked.Read( in __mainWindow.oneScreenDraftGeneration )
                        || !__mainWindow.customerVehicleContextGuard.IsCurrent( materializationVehicleContext ) )
                        || ( __mainWindow.activeOrderId != response.OrderId ) )
            {
                FileLogger.Warning(
                    $"Stopped stale one-screen order materialization after totals refresh. Reason={reason}; ReturnedOrderId={response.OrderId}" );
                return false;
            }

            // Every post-await check passed, so the order is adopted. The refreshes below update
            // the invoice number, money bindings, shell and order navigator.
            FileLogger.Info( $"One-screen draft materialized as order {__mainWindow.activeOrderId.Value} while {reason}." );
            __mainWindow.OnPropertyChanged( "InvoiceNumber" );
            InvoiceMutationsController.RefreshMoneyBindings( __mainWindow );
            ShellPresentationController.RefreshShell( __mainWindow, false );
            // The navigator refresh is started without awaiting its Task.
            OpenOrderRibbonController.RefreshOpenOrderNavigatorAsync( __mainWindow, true );
            return __mainWindow.HasPersistedOrderContext();
        }
        catch ( Exception ex )
        {
            // Any exception, including the zero-id case and API failures, ends here. The failure
            // is shown in the footer and the method returns false.
            FileLogger.Error( $"One-screen draft materialization failed while {reason}.", ex );
            __mainWindow.FooterRight = $"Could not save the draft order: {ex.Message}";
            return false;
        }
        finally
        {
            // Cleared on every exit path so a later call is not stuck at the early guard.
            __mainWindow.oneScreenDraftMaterializing = false;
        }
    }

    /// <summary>
    /// Uploads every invoice line that has no server item id yet. It returns at once when no
    /// persisted order context exists.
    /// </summary>
    internal static async Task SyncPendingDraftInvoiceLinesAsync( this MainWindow __mainWindow )
    {
        if ( !__mainWindow.HasPersistedOrderContext() )
        {
            return;
        }

        // A line is pending when ServerItemId is null or <= 0. ToArray takes a snapshot, so the
        // loop covers a fixed set even if InvoiceLines changes during the awaits.
        InvoiceLine[] pendingLines = __mainWindow.InvoiceLines
                .Where( line => ( line.ServerItemId.GetValueOrDefault() <= 0 ) )
                .ToArray();
        foreach ( InvoiceLine line in pendingLines )
        {
            // Lines are synced one at a time. Each gets a fresh totals-invalidation generation
            // before its add call, and that value is passed along with the line.
            long invoiceMutationGeneration = PaymentInvoiceAuthorityController.InvalidateInvoiceTotalsForMutation( __mainWindow );
            await InvoiceMutationsController.SyncInvoiceLineAddAsync( __mainWindow, line, invoiceMutationGeneration ).ConfigureAwait( true );
        }
    }

    /// <summary>
    /// Returns the active order id only when that order is a persisted empty fee-only order;
    /// otherwise it returns null.
    /// </summary>
    internal static int? CapturePersistedEmptyAutomaticFeeOnlyOrderId( this MainWindow __mainWindow )
    {
        if ( !__mainWindow.IsPersistedEmptyAutomaticFeeOnlyOrder() )
        {
            return null;
        }

        return __mainWindow.activeOrderId;
    }

    /// <summary>
    /// Deletes an order off the UI thread, so the caller does not wait on the server. It does
    /// nothing when the id is null or &lt;= 0, or when no API client exists.
    /// </summary>
    internal static void QueueDiscardEmptyOneScreenOrderInBackground( this MainWindow __mainWindow, int? orderId, string reason )
    {
        if ( ( !orderId.HasValue || ( orderId.GetValueOrDefault() <= 0 ) ) || (__mainWindow.api == null) )
        {
            return;
        }

        // The client reference is captured before Task.Run, so the background work uses the client
        // that was set when it was queued.
        ITechApiClient client = __mainWindow.api;
        _ = Task.Run( async () =>
        {
            try
            {
                using CancellationTokenSource cleanupTimeout = CancellationTokenSource.CreateLinkedTokenSource( __mainWindow.lifetime.Token );
                // The linked token is cancelled when the window lifetime token cancels or after 8
                // seconds, whichever comes first.
                cleanupTimeout.CancelAfter( TimeSpan.FromSeconds( 8 ) );
                OrderCreateResult result = await client.DeleteOpenOrderAsync( orderId.Value, cleanupTimeout.Token ).ConfigureAwait( false );
                FileLogger.Info( $"Discarded empty one-screen order {orderId.Value} during {reason} in background." );
                // Back on the UI thread at Background priority, state is reset only if the window
                // still shows the deleted order. A newer order or draft is left alone.
                await __mainWindow.Dispatcher.InvokeAsync( () =>
                {
                    if ( __mainWindow.activeOrderId.GetValueOrDefault() == orderId.Value )
                    {
                        __mainWindow.FooterRight = (
                                    string.IsNullOrWhiteSpace( result.Message ) ? "Empty draft order discarded." : result.Message);
                        ResetActiveWorkflowState( __mainWindow, true );
                        ShellPresentationController.RefreshShell( __mainWindow, false );
                    }
                }, System.Windows.Threading.DispatcherPriority.Background );
            }
            catch ( Exception ex )
            {
                // Failures, including timeout cancellation, are only logged, and UI state stays as
                // it is.
                FileLogger.Warning(
                        $"Could not discard empty one-screen order {orderId.Value} during {reason}: {ex.Message}" );
            }
        } );
    }

    /// <summary>
    /// Discards what a start-new action would leave behind, awaiting the server call. A local draft
    /// has nothing on the server, so it is only reset. A persisted empty fee-only order is deleted
    /// first; any other order is left alone.
    /// </summary>
    internal static async Task TryDiscardEmptyOneScreenDraftOrderAsync( this MainWindow __mainWindow, string reason )
    {
        if ( __mainWindow.IsOneScreenDraftOrderActive() )
        {
            ResetActiveWorkflowState( __mainWindow, true );
            __mainWindow.FooterRight = "";
            return;
        }

        if ( !__mainWindow.IsPersistedEmptyAutomaticFeeOnlyOrder() )
        {
            return;
        }

        // Value is present here because the check above requires activeOrderId to be greater than
        // 0.
        int orderId = __mainWindow.activeOrderId.Value;
        try
        {
            OrderCreateResult result = await __mainWindow.api.DeleteOpenOrderAsync( orderId, __mainWindow.lifetime.Token );
            FileLogger.Info( $"Discarded empty one-screen order {orderId} during {reason}." );
            __mainWindow.FooterRight = (
                string.IsNullOrWhiteSpace( result.Message ) ? "Empty draft order discarded." : result.Message);
            ResetActiveWorkflowState( __mainWindow, true );
            ShellPresentationController.RefreshShell( __mainWindow, false );
        }
        catch ( Exception ex )
        {
            // On failure the order and workspace stay as they were and only a warning is logged.
            FileLogger.Warning(
                    $"Could not discard empty one-screen order {orderId} during {reason}: {ex.Message}" );
        }
    }

    /// <summary>
    /// True for a saved, open, non-quote one-screen order with no vehicle, no server customer (null
    /// or Id &lt;= 0), no fleet, no vehicle id, plate or VIN in its summary, no discount, at least
    /// one line, and every line a shop service fee line without PersistEnteredPricing. Count &gt; 0
    /// matters because All is true for an empty list.
    /// </summary>
    internal static bool IsPersistedEmptyAutomaticFeeOnlyOrder( this MainWindow __mainWindow )
    {
        return (__mainWindow.oneScreenOrderEnabled
                    && __mainWindow.activeOrderId.GetValueOrDefault() is > 0
                    && !__mainWindow.activeOrderClosed
                    && !__mainWindow.activeOrderIsQuote
                    && __mainWindow.selectedVehicle == null
                    && ( __mainWindow.selectedCustomer == null || __mainWindow.selectedCustomer.Id <= 0 )
                    && __mainWindow.selectedFleetAccount == null
                    && !( __mainWindow.activeOrderSummary?.VehicleId > 0 )
                    && String.IsNullOrWhiteSpace( __mainWindow.activeOrderSummary?.Plate )
                    && String.IsNullOrWhiteSpace( __mainWindow.activeOrderSummary?.Vin )
                    && __mainWindow.orderDiscountAmount <= 0m
                    && __mainWindow.InvoiceLines.Count > 0
                    && __mainWindow.InvoiceLines.All( line => InvoiceLinePolicy.IsShopServiceFeeLine( line )
                            && !line.PersistEnteredPricing ) );
    }

    /// <summary>
    /// Starts a workspace transition. It clears product cache and oil recommendation state and
    /// increments the request generations, so results of requests started earlier can be told apart
    /// from newer ones. It also hides the fitment loading overlay. Returns the new workspace
    /// generation.
    /// </summary>
    internal static long BeginActiveOrderWorkspaceTransition( this MainWindow __mainWindow )
    {
        __mainWindow.prefetch?.ClearProductCache();
        VehicleSpecsController.ClearPreferredOilFilterRecommendation( __mainWindow );
        VehicleSpecsController.SetInvoiceOilSpecsFetching( __mainWindow, false );
        long generation = Interlocked.Increment( ref __mainWindow.activeOrderWorkspaceGeneration );
        __mainWindow.customerVehicleContextGuard.BeginTransition();
        Interlocked.Increment( ref __mainWindow.orderTotalsRequestGeneration );
        Interlocked.Increment( ref __mainWindow.vehicleOilSpecsRequestGeneration );
        Interlocked.Increment( ref __mainWindow.vehicleOilSpecsContextGeneration );
        __mainWindow.vehicleOilSpecsVehicleId = 0;
        __mainWindow.vehicleOilSpecsLoadingVehicleId = 0;
        __mainWindow.vehicleOilSpecsLoadTask = null;
        Interlocked.Increment( ref __mainWindow.vehicleFitmentLoadingGeneration );
        __mainWindow.showVehicleFitmentLoadingOverlay = false;
        __mainWindow.OnPropertyChanged( "VehicleFitmentLoadingOverlayVisibility" );
        return generation;
    }

    /// <summary>
    /// Example: a value captured as 7 stays current until the next transition moves the counter to
    /// 8, after which this returns false.
    /// </summary>
    internal static bool IsActiveOrderWorkspaceCurrent( this MainWindow __mainWindow, long generation )
    {
        return ( generation == Interlocked.Read( in __mainWindow.activeOrderWorkspaceGeneration ) );
    }

    /// <summary>
    /// Clears the payment, change and reprint data of the previous order so nothing from it carries
    /// into the next order's printouts.
    /// </summary>
    internal static void ClearPriorOrderPrintContext( this MainWindow __mainWindow )
    {
        __mainWindow.lastPaymentResult = null;
        __mainWindow.lastTendered = 0m;
        __mainWindow.lastChange = 0m;
        __mainWindow.selectedReprintOrder = null;
        __mainWindow.selectedReprintPayments = [

        ];
        __mainWindow.selectedPrintIdentity = null;
        __mainWindow.historicalVisitPrintContext = null;
        VehicleHistoryController.ClearVehicleOrderHistoryPrintContext( __mainWindow );
        __mainWindow.orderStaffWorkflow.ClearSelection();
    }

    /// <summary>
    /// Puts MainWindow back to a blank workspace: it starts a transition, closes every one-screen
    /// overlay and edit mode, empties result lists and clears selection, payment, oil, odometer and
    /// order state.
    /// </summary>
    internal static void ResetActiveWorkflowState( this MainWindow __mainWindow, bool clearInvoice = true, bool discardEmptyOneScreenDraft = false, bool showHome = false )
    {
        BeginActiveOrderWorkspaceTransition( __mainWindow );
        // Moving the draft generation makes any materialization still awaiting fail its next check
        // and return false without adopting its order.
        Interlocked.Increment( ref __mainWindow.oneScreenDraftGeneration );
        __mainWindow.oneScreenDraftOrderActive = false;
        __mainWindow.oneScreenDraftUserTouched = false;
        // Cleared here so a new draft can be materialized at once. A materialization still running
        // from the old draft also clears this flag in its finally block.
        __mainWindow.oneScreenDraftMaterializing = false;
        __mainWindow.isQuickSaleFlow = false;
        __mainWindow.isFullServiceFlow = false;
        __mainWindow.isWalkInCustomer = false;
        __mainWindow.selectingOneScreenCustomer = false;
        __mainWindow.selectingOneScreenVehicle = false;
        __mainWindow.showOpenOrderActionOverlay = false;
        __mainWindow.pendingOpenOrderAction = null;
        __mainWindow.showOneScreenCustomerOverlay = false;
        __mainWindow.showOneScreenFleetOverlay = false;
        __mainWindow.showOneScreenCustomerVehicleOverlay = false;
        __mainWindow.oneScreenCustomerVehicleSelectionRequired = false;
        __mainWindow.showOneScreenVehicleOverlay = false;
        __mainWindow.showOneScreenOdometerOverlay = false;
        __mainWindow.showOneScreenOdometerHistoryOverlay = false;
        __mainWindow.showOneScreenSaleDetailsOverlay = false;
        __mainWindow.showOneScreenPlateOverlay = false;
        __mainWindow.oneScreenPlateRequiredContinuation = "";
        __mainWindow.showOneScreenVinOverlay = false;
        __mainWindow.oneScreenOdometerEditOnly = false;
        __mainWindow.pendingOneScreenVehicle = null;
        __mainWindow.OneScreenVinText = "";
        __mainWindow.OneScreenVinMessage = "";
        __mainWindow.oneScreenCustomerAddMode = false;
        __mainWindow.oneScreenCustomerEditMode = false;
        __mainWindow.oneScreenVehicleManualMode = false;
        __mainWindow.oneScreenIdentityEditMode = "";
        __mainWindow.oneScreenIdentitySourceVehicle = null;
        __mainWindow.OneScreenManualVinText = "";
        __mainWindow.OneScreenManualPlateText = "";
        __mainWindow.OneScreenManualPlateIsDealer = false;
        __mainWindow.OneScreenManualDecodeMessage = "";
        OneScreenCustomerFleetController.PopulateOneScreenCustomerForm( __mainWindow, null );
        __mainWindow.OneScreenCustomerResults.Clear();
        __mainWindow.OneScreenCustomerVehicleChoices.Clear();
        __mainWindow.OneScreenCustomerVehicleSelection = null;
        __mainWindow.OneScreenPreviousOdometerRows.Clear();
        __mainWindow.OneScreenVehicleResults.Clear();
        __mainWindow.OneScreenVehicleMakes.Clear();
        __mainWindow.OneScreenVehicleModels.Clear();
        __mainWindow.OneScreenVehicleYears.Clear();
        __mainWindow.OneScreenVehicleEngines.Clear();
        // Lets one-screen history results still in flight be told apart from requests made after
        // this reset.
        Interlocked.Increment( ref __mainWindow.oneScreenHistoryRequestGeneration );
        __mainWindow.oneScreenLastVisit = "";
        __mainWindow.oneScreenPreviousOdometers = "";
        __mainWindow.oneScreenSelectedPreviousOdometer = null;
        __mainWindow.oneScreenLastOil = null;
        __mainWindow.oneScreenLastFilter = null;
        __mainWindow.pendingCustomerForSelectedVehicle = false;
        __mainWindow.customerVehicleLookupFromOpenOrders = false;
        __mainWindow.vehicleOdometerBackToCustomerConfirm = false;
        __mainWindow.pendingOpenOrderVehicle = null;
        __mainWindow.pendingDecodedVehicle = null;
        __mainWindow.oneScreenVehicleIdBeforeFinder = 0;
        __mainWindow.ClearManualVehicleSelection();
        __mainWindow.pendingCustomerId = null;
        __mainWindow.editingCustomerId = null;
        __mainWindow.customerEditReturnToVehicles = false;
        __mainWindow.selectedCustomer = null;
        __mainWindow.selectedFleetAccount = null;
        __mainWindow.selectFleetForPayment = false;
        __mainWindow.paymentEntry = "";
        __mainWindow.paymentSelectionOrderId = null;
        PaymentEntryController.ResetPaymentSelectionToDefault( __mainWindow );
        StartNewOrderController.ClearPriorOrderPrintContext( __mainWindow );
        __mainWindow.selectedVehicle = null;
        __mainWindow.selectedViscosity = "";
        // The oil type resets to "Conventional" rather than an empty string, unlike the viscosity
        // above.
        __mainWindow.selectedOilType = "Conventional";
        __mainWindow.bottledOilProductDrilldown = false;
        __mainWindow.selectedQuarts = 0m;
        __mainWindow.selectedOilCapacityFromVehicleCatalog = false;
        __mainWindow.selectedOilCapacityWithoutFilterQuarts = null;
        __mainWindow.selectedOilFilterAllowanceQuarts = null;
        __mainWindow.selectedOilCapacityIncludesFilter = null;
        __mainWindow.workflowOdometer = null;
        __mainWindow.VehicleLookupOdometerText = "";
        __mainWindow.vehicleLookupValidationAttempted = false;
        __mainWindow.activeOrderId = null;
        VehicleNotesTimingController.ClearActiveOrderOpenedAt( __mainWindow );
        // "Draft" is also the label that materialization passes to FirstNonBlank along with the
        // server's display number.
        __mainWindow.activeOrderNumber = "Draft";
        __mainWindow.activeOrderClosed = false;
        __mainWindow.activeOrderIsQuote = false;
        __mainWindow.activeOrderSummary = null;
        OneScreenVehicleHistoryController.ResetVehicleInsightsState( __mainWindow );
        __mainWindow.showPaidReceiptNotes = false;
        __mainWindow.PaidReceiptNotesText = "";
        __mainWindow.PaidPrivateCommentsText = "";
        __mainWindow.PaidReceiptNotesMessage = "";
        __mainWindow.PaidRecommendationFilterText = "";
        __mainWindow.PaidInspectionRows.Clear();
        __mainWindow.PaidRecommendationRows.Clear();
        __mainWindow.selectedOrderInspectionResults = [];
        __mainWindow.selectedOrderRecommendations = [];
        __mainWindow.selectedOrderPrivateComments = "";
        __mainWindow.paymentCloseoutPrepared = false;
        __mainWindow.paidOrderFollowUpCompleted = false;
        __mainWindow.paidOrderHasOilService = false;
        // When false, the invoice lines and the order discount are kept, and only the workflow and
        // selection state is reset. Discarding an empty one-screen draft drops its lines the same
        // way, since an unsaved draft has nothing on the server.
        if ( clearInvoice || discardEmptyOneScreenDraft )
        {
            __mainWindow.InvoiceLines.Clear();
            PaymentEntryController.ClearOrderDiscount( __mainWindow );
        }
        // showHome returns to the technician menu once the state is clear.
        if ( showHome )
        {
            MainMenuQuickSaleController.ShowTechnicianMenu( __mainWindow );
        }
    }
}
