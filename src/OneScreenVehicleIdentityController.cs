/*
 * Handles the vehicle identity edits on the main window's one-screen order. It opens the vehicle
 * finder, edits the plate and state (with a fleet identifier), replaces the order's vehicle by VIN
 * or by manual year/make/model, toggles mileage reporting, asks for odometer, drive type and
 * manual oil capacity, and attaches the selected vehicle to the order. Every method is an
 * extension on MainWindow: it sets the window's fields and raises property-change notifications,
 * so bound overlays show, hide or refresh. Before awaiting, each async save captures the active
 * order id, the selected vehicle id and a workspace or context generation, and after the await it
 * drops the result if any of them moved. Overlay prompts return their answers through
 * TaskCompletionSource fields, and a generation counter ensures that only the newest fitment
 * loading overlay can be released.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.IO;
using System.Text.Json;
using System.Globalization;

namespace MelreVo;

/// <summary>
/// Keeps no state of its own; everything lives on the MainWindow receiver. Several methods read WPF
/// controls directly, such as the plate state combo box, so they expect to run on the window's
/// dispatcher thread.
/// </summary>
internal static class OneScreenVehicleIdentityController
{
    /// <summary>
    /// With one-screen ordering off, the vehicle button shows the fitment spec report for the
    /// selected vehicle, or does nothing if none is selected. With it on, the button opens the
    /// finder overlay.
    /// </summary>
    internal static async Task OpenInvoiceVehicleActionAsync(this MainWindow __mainWindow)
    {
        if (!__mainWindow.oneScreenOrderEnabled)
        {
            if (__mainWindow.selectedVehicle is not null)
            {
                await SelectedVehicleReportsController.ShowSelectedVehicleSpecsAsync(__mainWindow, "spec-fitments");
            }

            return;
        }

        await OpenOneScreenVehicleFinderAsync(__mainWindow);
    }

    /// <summary>
    /// Resets the finder to a blank search in search mode, not manual entry. No work is awaited, so
    /// it returns a completed task.
    /// </summary>
    internal static Task OpenOneScreenVehicleFinderAsync(this MainWindow __mainWindow)
    {
        // Clearing the edit mode and source vehicle means a vehicle picked from the finder is
        // treated as a new selection, not as a VIN or manual identity replacement.
        __mainWindow.oneScreenIdentityEditMode = "";
        __mainWindow.oneScreenIdentitySourceVehicle = null;
        __mainWindow.VehicleStateText = __mainWindow.DefaultStateCode;
        // The pre-finder vehicle id is recorded only when none is stored yet, so reopening the
        // finder keeps the first value. The fallbacks are the selected vehicle id, then the active
        // order summary's vehicle id, then 0.
        if (__mainWindow.oneScreenVehicleIdBeforeFinder <= 0)
        {
            __mainWindow.oneScreenVehicleIdBeforeFinder = __mainWindow.selectedVehicle?.Id ?? __mainWindow.activeOrderSummary?.VehicleId ?? 0;
        }

        __mainWindow.selectingOneScreenVehicle = true;
        __mainWindow.showOneScreenVehicleOverlay = true;
        __mainWindow.oneScreenVehicleManualMode = false;
        __mainWindow.OneScreenVehicleResults.Clear();
        __mainWindow.OneScreenVehicleSelection = null;
        __mainWindow.oneScreenVehicleSearchCompleted = false;
        __mainWindow.oneScreenVehicleSearchFailed = false;
        __mainWindow.oneScreenVehicleLastSearchText = "";
        __mainWindow.QuickSaleVehicleLookupText = "";
        // The fields above were set directly, so each derived binding property is re-announced to
        // make the overlay redraw.
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleNoResultsVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleNoResultsMessage));
        VehicleFinderGuardController.NotifyOneScreenVehicleActionStateChanged(__mainWindow);
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleSearchVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleManualVisibility));
        // The footer hint depends on whether external plate/VIN lookup is enabled. The customer
        // check below overrides it whenever a customer is already selected.
        __mainWindow.FooterRight = __mainWindow.externalPlateVinEnabled
            ? "Search an exact plate or VIN. External plate lookup is available if no saved match exists."
            : "Search an exact saved plate or VIN. External plate lookup is disabled for this store.";

        if (__mainWindow.selectedCustomer is not null)
        {
            __mainWindow.FooterRight = "Customer stays selected. Search a VIN/plate or choose Make/Model for another vehicle.";
        }

        OneScreenCustomerFleetController.FocusOneScreenModalTextBox(__mainWindow, __mainWindow.OneScreenVehicleSearchBox);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens the odometer prompt in edit-only mode with no continuation, so saving it does not
    /// resume payment or sticker printing.
    /// </summary>
    internal static void OpenOneScreenVehicleMileageAction(this MainWindow __mainWindow)
    {
        if (__mainWindow.selectedVehicle is null)
        {
            __mainWindow.FooterRight = "Select a vehicle before updating its odometer.";
            return;
        }

        ShowOneScreenOdometerPrompt(__mainWindow, __mainWindow.selectedVehicle, editOnly: true);
    }

    /// <summary>
    /// Plate editing needs a persisted vehicle (Id &gt; 0), because drafts have nothing on the
    /// server to update.
    /// </summary>
    internal static async Task OpenOneScreenVehiclePlateActionAsync(this MainWindow __mainWindow)
    {
        var vehicle = __mainWindow.selectedVehicle;
        if (vehicle is null || vehicle.Id <= 0)
        {
            __mainWindow.FooterRight = "Select a saved vehicle before updating its plate.";
            return;
        }

        // The refresh can replace selectedVehicle with a copy that carries a new fleet identifier
        // label and value, or the selection can change during the await. The vehicle is therefore
        // read again and checked before the editor is filled.
        await __mainWindow.RefreshOneScreenFleetVehicleIdentifierContextAsync();
        vehicle = __mainWindow.selectedVehicle;
        if (vehicle is null || vehicle.Id <= 0)
        {
            return;
        }

        // An empty continuation marks this as a voluntary edit, so a successful save does not go
        // on to payment the way a required plate completion does.
        __mainWindow.oneScreenPlateRequiredContinuation = "";
        __mainWindow.PopulateOneScreenPlateEditor(__mainWindow.selectedVehicle);
        // When the fleet identifier field is visible, the message says the plate and identifier
        // save together; otherwise it speaks of plate and state only.
        __mainWindow.OneScreenPlateMessage = __mainWindow.OneScreenVehicleIdentifierVisibility == Visibility.Visible
            ? $"Update the plate and {__mainWindow.selectedVehicle.VehicleIdentifierLabel} for this fleet vehicle. Both changes save together."
            : "Update the plate and state for this vehicle. The VIN, customer, and current invoice stay attached.";
        __mainWindow.showOneScreenPlateOverlay = true;
        __mainWindow.NotifyOneScreenPlateModeChanged();
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenPlateOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenPlateVehicle));
        // Focus is queued at Input priority so it runs after the bindings have made the overlay
        // and its text box visible.
        __mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Input, () => __mainWindow.OneScreenPlateBox?.Focus());
    }

    /// <summary>
    /// Fetches the order's identity from the server before a plate edit, so a fleet vehicle's
    /// identifier label and value are current. It needs a saved vehicle, a saved fleet account and
    /// a positive active order id; otherwise it returns without a request.
    /// </summary>
    internal static async Task RefreshOneScreenFleetVehicleIdentifierContextAsync(this MainWindow __mainWindow)
    {
        var vehicle = __mainWindow.selectedVehicle;
        var fleetAccount = __mainWindow.selectedFleetAccount;
        if (vehicle is null || vehicle.Id <= 0 || fleetAccount is null || fleetAccount.Id <= 0
            || __mainWindow.activeOrderId is not { } orderId || orderId <= 0)
        {
            return;
        }

        // The ids are copied before the await so the response can be checked against the context
        // that requested it.
        var vehicleId = vehicle.Id;
        var fleetAccountId = fleetAccount.Id;
        try
        {
            var identity = await __mainWindow.api.GetOrderIdentityAsync(orderId, __mainWindow.lifetime.Token);
            // The response is dropped if the order, vehicle or fleet account selection changed
            // while it was in flight, or if the server answered for a different order or vehicle.
            if (__mainWindow.activeOrderId != orderId
                || __mainWindow.selectedVehicle?.Id != vehicleId
                || __mainWindow.selectedFleetAccount?.Id != fleetAccountId
                || identity.OrderId != orderId
                || identity.VehicleId != vehicleId)
            {
                FileLogger.Warning($"Fleet vehicle identifier refresh ignored because the active order context changed. OrderId={orderId}; VehicleId={vehicleId}; FleetAccountId={fleetAccountId}.");
                return;
            }

            // The print identity, the order summary (only when it is for the same order) and the
            // selected vehicle all take the new identity, so receipts and the ribbon agree.
            __mainWindow.selectedPrintIdentity = identity;
            if (__mainWindow.activeOrderSummary?.Id == orderId)
            {
                __mainWindow.activeOrderSummary = __mainWindow.activeOrderSummary with
                {
                    Identity = identity,
                    Plate = identity.Plate,
                };
            }

            // Built from the vehicle captured before the await, with only the identifier label and
            // value replaced.
            __mainWindow.selectedVehicle = vehicle with
            {
                VehicleIdentifierLabel = identity.VehicleIdentifierLabel,
                VehicleIdentifierValue = identity.VehicleIdentifierValue,
            };
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleIdentifierLabel));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleIdentifierVisibility));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleDetail));
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Failures other than cancellation are only logged, so the plate editor still opens
            // with the vehicle's existing identifier values.
            FileLogger.Warning($"Fleet vehicle identifier context could not be refreshed before plate edit. OrderId={orderId}; VehicleId={vehicleId}; FleetAccountId={fleetAccountId}; Reason={exception.Message}");
        }
    }

    /// <summary>
    /// Returns false when the vehicle's saved plate identity is already complete. Otherwise it
    /// selects the vehicle, opens the plate overlay in required mode and returns true, so the
    /// caller stops and lets the plate save resume the stored continuation.
    /// </summary>
    internal static bool RequireSavedVehiclePlateIdentity(this MainWindow __mainWindow, VehicleSummary vehicle, string continuation)
    {
        if (!SavedVehiclePlateRequirement.NeedsCompletion(vehicle))
        {
            return false;
        }

        // Selecting the vehicle first makes the plate save target it, since the save handler reads
        // selectedVehicle.
        __mainWindow.selectedVehicle = vehicle;
        __mainWindow.oneScreenPlateRequiredContinuation = continuation;
        __mainWindow.PopulateOneScreenPlateEditor(vehicle);
        // A blank plate asks for plate and state; a plate that is present but needs completion
        // asks only for the state.
        __mainWindow.OneScreenPlateMessage = string.IsNullOrWhiteSpace(vehicle.Plate)
            ? "Enter the vehicle's license plate and select its state before continuing. This saved identity will be used on the order and receipt."
            : "Select the license plate state before continuing. This saved identity will be used on the order and receipt.";
        __mainWindow.showOneScreenPlateOverlay = true;
        __mainWindow.NotifyOneScreenPlateModeChanged();
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenPlateOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenPlateVehicle));
        __mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Input, () => __mainWindow.OneScreenPlateBox?.Focus());
        return true;
    }

    /// <summary>
    /// Fills the plate overlay's bound fields from a vehicle. It is called both for voluntary edits
    /// and for required completion.
    /// </summary>
    internal static void PopulateOneScreenPlateEditor(this MainWindow __mainWindow, VehicleSummary vehicle)
    {
        __mainWindow.OneScreenPlateText = vehicle.Plate;
        __mainWindow.OneScreenPlateIsDealer = vehicle.IsDealerPlate;
        // In required mode the state is only the vehicle's own normalized state, possibly empty,
        // so the user must choose one. Otherwise it falls back in order to the vehicle's state,
        // the location state, the current state text, then a literal default.
        __mainWindow.OneScreenPlateStateText = __mainWindow.OneScreenPlateCompletionRequired
            ? VehicleIdentityPolicy.NormalizeOptionalUsState(vehicle.PlateState)
            : MainWindow.FirstNonBlank(vehicle.PlateState, __mainWindow.currentLocationState, __mainWindow.VehicleStateText, "MI");
        // The identifier text is filled only when a fleet account with a positive id is selected;
        // otherwise it is blank.
        __mainWindow.OneScreenVehicleIdentifierText = __mainWindow.selectedFleetAccount is not null and { Id: > 0 }
            ? vehicle.VehicleIdentifierValue
            : "";
    }

    /// <summary>
    /// Re-announces the overlay properties that depend on whether plate completion is required:
    /// cancel visibility, button layout and headings.
    /// </summary>
    internal static void NotifyOneScreenPlateModeChanged(this MainWindow __mainWindow)
    {
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenPlateCompletionRequired));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenPlateCancelVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenPlateActionColumns));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenPlateEyebrow));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenPlateTitle));
    }

    /// <summary>
    /// Only the "payment" continuation resumes anything, by starting payment without awaiting it.
    /// An empty or any other value does nothing.
    /// </summary>
    internal static void ContinueAfterRequiredVehiclePlate(this MainWindow __mainWindow, VehicleSummary vehicle, string continuation)
    {
        if (continuation == "payment") _ = __mainWindow.BeginPaymentAsync();
    }

    /// <summary>
    /// Needs a saved vehicle that has an identifier label; vehicles without a label have no
    /// identifier to edit.
    /// </summary>
    internal static async Task EditOneScreenVehicleIdentifierAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.selectedVehicle is not { Id: > 0 } vehicle
            || string.IsNullOrWhiteSpace(vehicle.VehicleIdentifierLabel))
        {
            return;
        }

        // A null result means the dialog was cancelled. Any non-null value, including blank, is
        // sent to the server, and a blank saved value is reported as removed.
        var value = VehicleIdentifierDialog.Show(__mainWindow, vehicle.VehicleIdentifierLabel, vehicle.VehicleIdentifierValue);
        if (value is null)
        {
            return;
        }

        VehicleSummary? saved = null;
        await __mainWindow.WithBusyAsync("Saving vehicle identifier", async () =>
        {
            saved = await __mainWindow.api.UpdateVehicleIdentifierAsync(
                vehicle,
                __mainWindow.selectedFleetAccount!.Id,
                value,
                __mainWindow.lifetime.Token);
        }, showOverlay: false);

        // The result is dropped if nothing came back or the user selected another vehicle while
        // the save was running.
        if (saved is null || __mainWindow.selectedVehicle?.Id != vehicle.Id)
        {
            return;
        }

        __mainWindow.selectedVehicle = saved;
        // The print identity is patched only when it belongs to the same vehicle, so a receipt for
        // another vehicle is not changed.
        if (__mainWindow.selectedPrintIdentity is not null
            && __mainWindow.selectedPrintIdentity.VehicleId == saved.Id)
        {
            __mainWindow.selectedPrintIdentity = __mainWindow.selectedPrintIdentity with
            {
                VehicleIdentifierLabel = saved.VehicleIdentifierLabel,
                VehicleIdentifierValue = saved.VehicleIdentifierValue,
            };
        }

        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehiclePlateText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleDetail));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleIdentifierVisibility));
        __mainWindow.FooterRight = string.IsNullOrWhiteSpace(saved.VehicleIdentifierValue)
            ? $"{saved.VehicleIdentifierLabel} removed."
            : $"{saved.VehicleIdentifierLabel} saved.";
        __mainWindow.RefreshShell(focusActiveWorkflow: false);
    }

    /// <summary>
    /// Ignored while a save is running. In required mode the overlay refuses to close and refocuses
    /// the plate box, so the vehicle cannot be used without a plate and state.
    /// </summary>
    internal static void OneScreenPlateCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (__mainWindow.oneScreenPlateSaveInProgress)
        {
            return;
        }

        if (__mainWindow.OneScreenPlateCompletionRequired)
        {
            __mainWindow.OneScreenPlateMessage = "Plate and state are required before this saved vehicle can be selected.";
            __mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Input, () => __mainWindow.OneScreenPlateBox?.Focus());
            return;
        }

        __mainWindow.showOneScreenPlateOverlay = false;
        __mainWindow.OneScreenPlateMessage = "";
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenPlateOverlayVisibility));
    }

    /// <summary>
    /// An async void click handler, so every failure is caught inside. The in-progress flag blocks
    /// double submits from repeated clicks or Enter presses until the finally block clears it.
    /// </summary>
    internal static async void OneScreenPlateSave_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (__mainWindow.oneScreenPlateSaveInProgress)
        {
            return;
        }
        var targetVehicle = __mainWindow.selectedVehicle;
        if (targetVehicle is null || targetVehicle.Id <= 0)
        {
            __mainWindow.OneScreenPlateMessage = "The selected vehicle is no longer available.";
            return;
        }
        // The state prefers the combo box's selected item and falls back to the typed state text
        // when nothing is selected. Both are normalized through the same policy.
        var plate = OrderInputPolicy.NormalizePlate(__mainWindow.OneScreenPlateText);
        var selectedState = __mainWindow.OneScreenPlateStateBox?.SelectedItem as string;
        var state = VehicleIdentityPolicy.NormalizeOptionalUsState(string.IsNullOrWhiteSpace(selectedState)
            ? __mainWindow.OneScreenPlateStateText
            : selectedState);
        // The fleet account id is passed only when it is positive. The identifier is sent only for
        // a fleet vehicle that has an identifier label; otherwise null is passed.
        var fleetAccountId = __mainWindow.selectedFleetAccount?.Id is > 0 ? __mainWindow.selectedFleetAccount!.Id : (int?)null;
        var shouldPersistIdentifier = fleetAccountId is > 0
            && !string.IsNullOrWhiteSpace(__mainWindow.selectedVehicle!.VehicleIdentifierLabel);
        var identifierValue = shouldPersistIdentifier ? __mainWindow.OneScreenVehicleIdentifierText.Trim() : null;
        if (string.IsNullOrWhiteSpace(plate))
        {
            __mainWindow.OneScreenPlateMessage = "License plate is required.";
            __mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Input, () => __mainWindow.OneScreenPlateBox?.Focus());
            return;
        }

        // The normalized state must match one of StateOptions, compared case-insensitively, so
        // free text that normalizes to an unknown value is rejected.
        if (string.IsNullOrWhiteSpace(state) || !__mainWindow.StateOptions.Contains(state, StringComparer.OrdinalIgnoreCase))
        {
            __mainWindow.OneScreenPlateMessage = "Select a valid plate state.";
            return;
        }

        // The order id and workspace generation are captured before any await. Interlocked.Read
        // gives an atomic read of the 64-bit counter, which later checks compare to detect a
        // changed workspace.
        var orderId = __mainWindow.activeOrderId;
        var workspaceGeneration = Interlocked.Read(ref __mainWindow.activeOrderWorkspaceGeneration);
        // Raising OneScreenPlateCanEdit lets the bound editor disable its inputs while the save
        // runs.
        __mainWindow.oneScreenPlateSaveInProgress = true;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenPlateCanEdit));
        __mainWindow.OneScreenPlateMessage = "Saving plate...";
        try
        {
            VehicleSummary? saved = null;
            IReadOnlyList<int> confirmedVehicleIds = Array.Empty<int>();
            try
            {
                // rethrow: true lets VehiclePlateReassignmentRequiredException reach the catch
                // below instead of being swallowed by the busy wrapper.
                await __mainWindow.WithBusyAsync("Updating vehicle plate", async () =>
                {
                    saved = await __mainWindow.customerVehicleCoordinator.UpdateVehiclePlateAsync(
                        targetVehicle,
                        plate,
                        state,
                        fleetAccountId: fleetAccountId,
                        identifierValue: identifierValue,
                        isDealerPlate: __mainWindow.OneScreenPlateIsDealer);
                }, rethrow: true);
            }
            catch (VehiclePlateReassignmentRequiredException exception)
            {
                // If the workspace, order or selected vehicle changed during the call, the
                // conflict is dropped silently. The finally block still clears the in-progress
                // flag.
                if (!__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration)
                    || orderId != __mainWindow.activeOrderId
                    || !Equals(__mainWindow.selectedVehicle?.Id, targetVehicle.Id))
                {
                    return;
                }

                // A reassignment error that names no conflicting vehicles has nothing to confirm.
                // It is rethrown to the outer catch, which shows the assignment-changed message.
                if (exception.ConflictingVehicleIds.Count == 0)
                {
                    throw;
                }

                // The plate overlay is hidden so the confirmation dialog is on top. It is shown
                // again after the dialog unless the context changed.
                __mainWindow.showOneScreenPlateOverlay = false;
                __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenPlateOverlayVisibility));
                var replace = await VehicleFitmentController.ShowDriveChoiceAsync(
                    __mainWindow,
                    $"{state} {plate} is currently assigned to {exception.VehicleDescription} in this business. Move it to {targetVehicle.DisplayName}? The previous vehicle's plate will be cleared. Both vehicles, VINs, customers and order history will be kept.",
                    "Move Plate",
                    "Keep Existing",
                    title: "Reassign license plate?",
                    eyebrow: "VEHICLE IDENTITY");
                // Checked again after the dialog because the user may have switched orders or
                // vehicles while it was open.
                if (!__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration)
                    || orderId != __mainWindow.activeOrderId
                    || !Equals(__mainWindow.selectedVehicle?.Id, targetVehicle.Id))
                {
                    return;
                }

                __mainWindow.showOneScreenPlateOverlay = true;
                __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenPlateOverlayVisibility));
                // replace is nullable: only an explicit true moves the plate, while false or a
                // dismissed dialog keeps the existing assignment.
                if (replace != true)
                {
                    __mainWindow.OneScreenPlateMessage = "Plate was not changed. Choose a different plate or confirm reassignment when saving.";
                    return;
                }

                // The retry sends the confirmed conflicting ids. If the server still reports a
                // conflict, for example because the set changed meanwhile, the exception thrown
                // from this catch block goes to the outer catch.
                confirmedVehicleIds = exception.ConflictingVehicleIds;
                await __mainWindow.WithBusyAsync("Reassigning vehicle plate", async () =>
                {
                    saved = await __mainWindow.customerVehicleCoordinator.UpdateVehiclePlateAsync(
                        targetVehicle,
                        plate,
                        state,
                        confirmedVehicleIds,
                        fleetAccountId,
                        identifierValue,
                        __mainWindow.OneScreenPlateIsDealer);
                }, rethrow: true);
            }

            // A final currency check, so a save that lands after the user moved on does not
            // overwrite the new context.
            if (saved is null || orderId != __mainWindow.activeOrderId
                || !Equals(__mainWindow.selectedVehicle?.Id, targetVehicle.Id)
                || !__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration))
            {
                return;
            }

            __mainWindow.selectedVehicle = saved;
            // The continuation is read and cleared before anything else runs, so it fires at most
            // once even if a later step starts another plate prompt.
            var continuation = __mainWindow.oneScreenPlateRequiredContinuation;
            __mainWindow.oneScreenPlateRequiredContinuation = "";
            // affectedVehicleIds is empty unless a reassignment was confirmed. The same saved
            // vehicle and id list are applied to the order summary, print identity and every
            // customer vehicle choice so all views agree.
            var affectedVehicleIds = confirmedVehicleIds.ToArray();
            if (__mainWindow.activeOrderSummary is not null)
            {
                __mainWindow.activeOrderSummary = VehiclePlateState.Apply(__mainWindow.activeOrderSummary, saved, affectedVehicleIds);
            }

            // The print identity is patched only when it belongs to the active order.
            if (__mainWindow.selectedPrintIdentity is not null
                && __mainWindow.selectedPrintIdentity.OrderId == __mainWindow.activeOrderId)
            {
                __mainWindow.selectedPrintIdentity = VehiclePlateState.Apply(
                    __mainWindow.selectedPrintIdentity, saved, affectedVehicleIds);
            }

            // Replacing items in the bound collection can reset the selection, so the selected
            // vehicle id is remembered and the selection is restored by id after the loop.
            var selectedChoiceId = __mainWindow.OneScreenCustomerVehicleSelection?.Vehicle.Id;
            for (var index = 0; index < __mainWindow.OneScreenCustomerVehicleChoices.Count; index++)
            {
                var choice = __mainWindow.OneScreenCustomerVehicleChoices[index];
                var updatedVehicle = VehiclePlateState.Apply(choice.Vehicle, saved, affectedVehicleIds);
                // Only choices whose vehicle value actually changed are rebuilt, so unchanged rows
                // keep their existing instances.
                if (updatedVehicle != choice.Vehicle)
                {
                    __mainWindow.OneScreenCustomerVehicleChoices[index] = MainWindow.BuildOneScreenCustomerVehicleChoice(updatedVehicle);
                }
            }
            __mainWindow.OneScreenCustomerVehicleSelection = __mainWindow.OneScreenCustomerVehicleChoices
                .FirstOrDefault(choice => choice.Vehicle.Id == selectedChoiceId);
            __mainWindow.VehicleStateText = saved.PlateState;
            __mainWindow.showOneScreenPlateOverlay = false;
            __mainWindow.OneScreenPlateMessage = "";
            __mainWindow.FooterRight = $"Vehicle plate updated to {state} {plate}.";
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenPlateOverlayVisibility));
            __mainWindow.NotifyOneScreenPlateModeChanged();
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehiclePlateText));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleTitle));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleDetail));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceContextVehicle));
            __mainWindow.RefreshShell(focusActiveWorkflow: true);
            // Resumes the stored continuation, such as payment, only after the UI reflects the
            // saved plate. A background sync is then started without awaiting it.
            __mainWindow.ContinueAfterRequiredVehiclePlate(saved, continuation);
            _ = __mainWindow.RunBackgroundSyncAsync();
        }
        catch (Exception exception)
        {
            // Every failure is logged, but the message is shown only if the same order, vehicle
            // and workspace are still active.
            FileLogger.Error("One-screen vehicle plate update failed.", exception);
            if (orderId != __mainWindow.activeOrderId
                || !Equals(__mainWindow.selectedVehicle?.Id, targetVehicle.Id)
                || !__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration))
            {
                return;
            }
            // A reassignment exception that reaches this point means the confirmed conflict set no
            // longer matched the server, so the user is told nothing moved and asked to save
            // again.
            __mainWindow.OneScreenPlateMessage = exception is VehiclePlateReassignmentRequiredException
                ? "The plate assignment changed while you were confirming. Nothing was moved. Save again to review the current vehicle."
                : exception.Message;
            __mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Input, () => __mainWindow.OneScreenPlateBox?.Focus());
        }
        finally
        {
            __mainWindow.oneScreenPlateSaveInProgress = false;
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenPlateCanEdit));
        }
    }

    /// <summary>
    /// Opens the VIN overlay in "vin" mode with the current vehicle as the source. Resetting the
    /// scanner buffer keeps earlier keystrokes from merging with the new entry.
    /// </summary>
    internal static void OpenOneScreenVehicleVinAction(this MainWindow __mainWindow)
    {
        if (__mainWindow.selectedVehicle is not { Id: > 0 })
        {
            __mainWindow.FooterRight = "Select a saved vehicle before changing its VIN.";
            return;
        }

        __mainWindow.oneScreenIdentityEditMode = "vin";
        __mainWindow.oneScreenIdentitySourceVehicle = __mainWindow.selectedVehicle;
        __mainWindow.oneScreenVinScannerInput.Reset();
        __mainWindow.OneScreenVinText = __mainWindow.selectedVehicle.Vin;
        __mainWindow.OneScreenVinMessage = "Enter or scan the correct VIN. PitPro will decode it for review, then move the current plate and open order to that vehicle. Closed history stays with the original vehicle.";
        __mainWindow.showOneScreenVinOverlay = true;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVinOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVinVehicle));
        // The text is selected after focus so a typed or scanned VIN replaces the prefilled value
        // instead of appending to it.
        __mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            __mainWindow.OneScreenVinBox?.Focus();
            __mainWindow.OneScreenVinBox?.SelectAll();
        });
    }

    /// <summary>
    /// A null requestedEnabled toggles the vehicle's current setting; true or false sets it
    /// explicitly. Vehicles where reporting is unavailable only get a footer message.
    /// </summary>
    internal static async Task UpdateVehicleCarfaxReportingAsync(this MainWindow __mainWindow, bool? requestedEnabled = null)
    {
        if (__mainWindow.selectedVehicle is not { Id: > 0 } vehicle || !vehicle.CarfaxMileageReportingAvailable)
        {
            __mainWindow.FooterRight = "CARFAX mileage reporting is not enabled for this store.";
            return;
        }

        bool enable = requestedEnabled ?? !vehicle.CarfaxMileageReportingEnabled;
        // Enabling needs a valid VIN. The pending flag is set and the VIN editor opened, and the
        // message is assigned after opening because opening writes its own default. The flag is
        // consumed after a successful VIN transfer and cleared by cancel or a successful update.
        if (enable && !ProductNavigationPolicy.LooksLikeVin(vehicle.Vin))
        {
            __mainWindow.carfaxMileageEnableAfterVin = true;
            __mainWindow.OpenOneScreenVehicleVinAction();
            __mainWindow.OneScreenVinMessage = "A valid 17-character VIN is required. Enter or scan the VIN; CARFAX reporting will be enabled only after the VIN is saved successfully.";
            return;
        }

        try
        {
            VehicleSummary? saved = null;
            await __mainWindow.WithBusyAsync(enable ? "Enabling CARFAX reporting" : "Disabling CARFAX reporting",
                async () => saved = await __mainWindow.api.UpdateVehicleCarfaxReportingAsync(vehicle, enable, __mainWindow.lifetime.Token));
            // The result is dropped if nothing came back or the selection moved to another vehicle
            // during the call.
            if (saved is null || __mainWindow.selectedVehicle?.Id != vehicle.Id)
            {
                return;
            }

            __mainWindow.selectedVehicle = saved;
            __mainWindow.carfaxMileageEnableAfterVin = false;
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenCarfaxMileageReportingChecked));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenCarfaxMileageReportingText));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenCarfaxMileageReportingBrush));
            __mainWindow.FooterRight = enable
                ? "CARFAX mileage reporting enabled for this vehicle at this store."
                : "CARFAX mileage reporting disabled for this vehicle at this store.";
            __mainWindow.RefreshShell(focusActiveWorkflow: false);
        }
        catch (Exception exception)
        {
            FileLogger.Error("CARFAX vehicle mileage reporting update failed.", exception);
            // On failure the checked property is re-announced so a bound toggle reads the
            // unchanged stored value again and reverts.
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenCarfaxMileageReportingChecked));
            __mainWindow.FooterRight = exception.Message;
        }
    }

    /// <summary>
    /// Catches scanner input while the VIN overlay is open and idle. Each text chunk goes to the
    /// scanner buffer with a millisecond tick, and a non-null return is a completed scan that
    /// replaces the VIN box text.
    /// </summary>
    internal static void OneScreenVinOverlay_PreviewTextInput(
        this MainWindow __mainWindow,
        object sender,
        TextCompositionEventArgs e)
    {
        if (!__mainWindow.showOneScreenVinOverlay || __mainWindow.oneScreenVinIdentitySaveInProgress)
        {
            return;
        }

        var committed = __mainWindow.oneScreenVinScannerInput.PushText(e.Text, Environment.TickCount64);
        if (committed is null)
        {
            return;
        }

        __mainWindow.OneScreenVinText = committed;
        __mainWindow.OneScreenVinMessage = "VIN scanned. The scanner Enter key will decode it automatically, or select Decode & Continue.";
        // Marking the event handled stops the final chunk from also being typed into the focused
        // box, since the committed scan has already been written.
        e.Handled = true;
        __mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            __mainWindow.OneScreenVinBox?.Focus();
            __mainWindow.OneScreenVinBox?.SelectAll();
        });
    }

    /// <summary>
    /// Enter, from the keyboard or from a scanner suffix, submits the VIN. It is marked handled so
    /// it triggers no other default action, and the buffer is reset before the save starts.
    /// </summary>
    internal static void OneScreenVinOverlay_PreviewKeyDown(
        this MainWindow __mainWindow,
        object sender,
        KeyEventArgs e)
    {
        if (!__mainWindow.showOneScreenVinOverlay
            || __mainWindow.oneScreenVinIdentitySaveInProgress
            || e.Key != Key.Enter)
        {
            return;
        }

        e.Handled = true;
        __mainWindow.oneScreenVinScannerInput.Reset();
        __mainWindow.OneScreenVinSave_Click(sender, new RoutedEventArgs());
    }

    /// <summary>
    /// Cancelling also drops any pending request to enable mileage reporting after the VIN, so it
    /// cannot trigger on a later, unrelated VIN change.
    /// </summary>
    internal static void OneScreenVinCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (__mainWindow.oneScreenVinIdentitySaveInProgress)
        {
            return;
        }

        __mainWindow.oneScreenVinScannerInput.Reset();
        __mainWindow.showOneScreenVinOverlay = false;
        __mainWindow.carfaxMileageEnableAfterVin = false;
        __mainWindow.oneScreenIdentityEditMode = "";
        __mainWindow.oneScreenIdentitySourceVehicle = null;
        __mainWindow.OneScreenVinMessage = "";
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVinOverlayVisibility));
    }

    /// <summary>
    /// An async void click handler that decodes the VIN, confirms the drivetrain and the transfer,
    /// then moves the open order to the decoded vehicle. It needs a saved vehicle and a positive
    /// order id, because the transfer acts on the open order.
    /// </summary>
    internal static async void OneScreenVinSave_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (__mainWindow.oneScreenVinIdentitySaveInProgress)
        {
            return;
        }

        var sourceVehicle = __mainWindow.selectedVehicle;
        if (sourceVehicle is not { Id: > 0 } || __mainWindow.activeOrderId is not > 0)
        {
            __mainWindow.OneScreenVinMessage = "The VIN could not be changed for this order.";
            return;
        }

        // The VIN is normalized before the 17-character check, so the same rule that gates mileage
        // reporting applies here.
        var vin = OrderInputPolicy.NormalizeVin(__mainWindow.OneScreenVinText);
        if (!ProductNavigationPolicy.LooksLikeVin(vin))
        {
            __mainWindow.OneScreenVinMessage = "Enter a valid 17-character VIN.";
            __mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Input, () => __mainWindow.OneScreenVinBox?.Focus());
            return;
        }

        __mainWindow.oneScreenVinIdentitySaveInProgress = true;
        try
        {
            VehicleSummary? decoded = null;
            await __mainWindow.WithBusyAsync("Decoding vehicle VIN", async () =>
            {
                // The decode request includes the source vehicle's plate along with the VIN.
                decoded = await __mainWindow.api.DecodeVehicleAsync(vin, sourceVehicle.Plate, __mainWindow.lifetime.Token);
            });

            if (decoded is null || __mainWindow.selectedVehicle?.Id != sourceVehicle.Id)
            {
                return;
            }

            // The VIN overlay is hidden so a drive prompt can appear. Each back-out path below
            // shows it again with a message, and nothing is saved.
            __mainWindow.showOneScreenVinOverlay = false;
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVinOverlayVisibility));
            // Drive resolution returns null when several drivetrains exist and the user does not
            // choose one.
            decoded = await __mainWindow.ResolveOneScreenVehicleDriveBeforeOdometerAsync(decoded);
            if (decoded is null || __mainWindow.selectedVehicle?.Id != sourceVehicle.Id)
            {
                __mainWindow.showOneScreenVinOverlay = true;
                __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVinOverlayVisibility));
                __mainWindow.OneScreenVinMessage = "Nothing changed. Confirm the drivetrain before transferring this VIN.";
                return;
            }

            // confirmed is nullable; only an explicit true proceeds to the transfer.
            var confirmed = await VehicleFitmentController.ShowDriveChoiceAsync(
                __mainWindow,
                VehicleIdentityTransferPrompt.Build(vin, decoded, sourceVehicle),
                "Confirm & Transfer",
                "Review VIN",
                title: "Use decoded vehicle?",
                eyebrow: "VEHICLE IDENTITY");
            if (confirmed != true || __mainWindow.selectedVehicle?.Id != sourceVehicle.Id)
            {
                __mainWindow.showOneScreenVinOverlay = true;
                __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVinOverlayVisibility));
                __mainWindow.OneScreenVinMessage = "Nothing changed. Review the VIN and decode it again when ready.";
                return;
            }

            // Mode "vin" makes the replacement reopen the VIN overlay with the error if the server
            // call fails.
            await __mainWindow.ReplaceOpenOrderVehicleIdentityAsync(sourceVehicle, decoded, "vin");
        }
        catch (Exception exception)
        {
            FileLogger.Error("One-screen vehicle VIN update failed.", exception);
            __mainWindow.OneScreenVinMessage = exception.Message;
            __mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Input, () => __mainWindow.OneScreenVinBox?.Focus());
        }
        finally
        {
            __mainWindow.oneScreenVinIdentitySaveInProgress = false;
        }
    }

    /// <summary>
    /// An async void entry for manual identity correction. A vehicle with Id &lt;= 0 is treated as
    /// a draft that only needs an engine; a saved vehicle is replaced by a manually chosen
    /// year/make/model/engine.
    /// </summary>
    internal static async void OpenOneScreenVehicleIdentityAction(this MainWindow __mainWindow)
    {
        if (!__mainWindow.CanEditOneScreenVehicleIdentity() || __mainWindow.selectedVehicle is not { } sourceVehicle)
        {
            __mainWindow.FooterRight = "Vehicle details could not be changed for this order.";
            return;
        }

        var isDraft = sourceVehicle.Id <= 0;
        // For a saved vehicle without an engine, resolution is tried first. If it opened its own
        // editor, failed to update the open order, or found the order changed, this editor is not
        // opened; other outcomes continue.
        if (!isDraft && string.IsNullOrWhiteSpace(sourceVehicle.Engine))
        {
            var engineResolution = await __mainWindow.TryResolveMissingSelectedVehicleEngineAsync(sourceVehicle, __mainWindow.activeOrderId, startPendingOnly: true);
            if (engineResolution is MissingEngineResolutionOutcome.EditorOpened
                or MissingEngineResolutionOutcome.OpenOrderUpdateFailed
                or MissingEngineResolutionOutcome.ActiveOrderChanged)
            {
                return;
            }
        }

        __mainWindow.oneScreenIdentityEditMode = isDraft ? "draft" : "manual";
        __mainWindow.oneScreenIdentitySourceVehicle = sourceVehicle;
        __mainWindow.oneScreenVehicleManualMode = true;
        __mainWindow.showOneScreenVehicleOverlay = true;
        // A draft keeps its VIN. A manual replacement starts with a blank VIN because a manual
        // identity cannot prove one.
        __mainWindow.OneScreenManualVinText = isDraft ? sourceVehicle.Vin : "";
        __mainWindow.OneScreenManualPlateText = sourceVehicle.Plate;
        __mainWindow.VehicleStateText = sourceVehicle.PlateState;
        __mainWindow.OneScreenManualPlateIsDealer = sourceVehicle.IsDealerPlate;
        __mainWindow.OneScreenManualDecodeMessage = isDraft
            ? "Choose the correct engine for this vehicle."
            : "Choose the corrected year, make, model, and engine. The replacement vehicle will have no VIN because a manual identity cannot prove one. Closed history stays with the original vehicle.";
        // The catalog is cleared before the overlay is shown so no choices from an earlier vehicle
        // remain while the edit values load.
        __mainWindow.ClearOneScreenVehicleCatalog();
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleSearchVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleManualVisibility));

        await __mainWindow.PopulateOneScreenVehicleIdentityForEditAsync(sourceVehicle);
    }

    /// <summary>
    /// Asks the server to move the open order and plate from sourceVehicle to the replacement, then
    /// resets vehicle-dependent UI state, removes invoice lines tied to the old fitment and reloads
    /// fitment in the background. mode is "vin" or a manual mode.
    /// </summary>
    internal static async Task ReplaceOpenOrderVehicleIdentityAsync(
        this MainWindow __mainWindow,
        VehicleSummary sourceVehicle,
        VehicleSummary replacement,
        string mode)
    {
        // The source vehicle must still be selected and the order still open, because the request
        // names both.
        if (__mainWindow.activeOrderId is not > 0 || !Equals(__mainWindow.selectedVehicle?.Id, sourceVehicle.Id))
        {
            __mainWindow.FooterRight = "The open order or selected vehicle changed. Reopen the editor and review it again.";
            return;
        }

        var orderId = __mainWindow.activeOrderId.Value;
        var workspaceGeneration = Interlocked.Read(ref __mainWindow.activeOrderWorkspaceGeneration);
        VehicleSummary? saved = null;
        try
        {
            await __mainWindow.WithBusyAsync("Changing vehicle identity", async () =>
            {
                saved = await __mainWindow.api.ReplaceOrderVehicleIdentityAsync(orderId, sourceVehicle, mode, replacement, __mainWindow.lifetime.Token);
            });

            // After the server call, the local state is updated only if the workspace, order and
            // selected vehicle are all unchanged.
            if (saved is null || !__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration)
                || __mainWindow.activeOrderId != orderId
                || !Equals(__mainWindow.selectedVehicle?.Id, sourceVehicle.Id))
            {
                return;
            }

            __mainWindow.selectedVehicle = saved;
            __mainWindow.UpdateOpenOrderRibbonAfterVehicleIdentityEdit(orderId, saved);
            // The print identity is cleared here and fetched again below, so receipts never show
            // the old vehicle.
            __mainWindow.selectedPrintIdentity = null;
            __mainWindow.ClearOneScreenVehicleLastService();
            __mainWindow.ResetVehicleInsightsState(showPanel: false);
            __mainWindow.VehicleStateText = saved.PlateState;
            __mainWindow.showOneScreenVinOverlay = false;
            __mainWindow.showOneScreenVehicleOverlay = false;
            __mainWindow.oneScreenVehicleManualMode = false;
            __mainWindow.oneScreenIdentityEditMode = "";
            __mainWindow.oneScreenIdentitySourceVehicle = null;

            __mainWindow.pendingDecodedVehicle = null;
            // Returns the number of old fitment lines that could not be deleted, or 0 when cleanup
            // aborted.
            var cleanupFailures = await __mainWindow.RemoveVehicleDependentInvoiceLinesAfterVehicleChangeAsync(orderId);
            if (!__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration) || __mainWindow.activeOrderId != orderId)
            {
                return;
            }

            // Failing to refresh the print identity is only logged, because the identity change
            // itself has already succeeded.
            try
            {
                var identity = await __mainWindow.api.GetOrderIdentityAsync(orderId, __mainWindow.lifetime.Token);
                if (__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration) && __mainWindow.activeOrderId == orderId)
                {
                    __mainWindow.selectedPrintIdentity = identity;
                }
            }
            catch (Exception exception)
            {
                FileLogger.Warning($"Vehicle identity changed, but print identity refresh failed: {exception.Message}");
            }

            if (!__mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration) || __mainWindow.activeOrderId != orderId)
            {
                return;
            }

            // The loading lock starts before the fitment state is set to Loading. Its generation
            // goes to the background refresh, so only that refresh, or the lock's timeout, can
            // clear the overlay.
            var loadingGeneration = __mainWindow.BeginVehicleFitmentLoadingLock();
            __mainWindow.SetOneScreenVehicleFitmentState(MainWindow.OneScreenVehicleFitmentState.Loading, saved);
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVinOverlayVisibility));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleOverlayVisibility));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleVinText));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleVinReviewVisibility));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleVinReviewText));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleVinReviewToolTip));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleVinActionVisibility));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleTitle));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleEngineText));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehiclePlateText));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleDetail));
            __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceContextVehicle));
            // When deletions failed, the footer tells the user how many old fitment lines remain
            // so they are removed before payment.
            __mainWindow.FooterRight = cleanupFailures > 0
                ? $"Vehicle changed, but {cleanupFailures} old fitment line(s) could not be removed. Remove them before payment."
                : "Vehicle identity changed. The plate and open order moved; closed history remained on the original vehicle.";
            // Finishes a mileage-reporting enable that was waiting for a VIN, but only if the
            // saved vehicle now has a valid one.
            if (__mainWindow.carfaxMileageEnableAfterVin && ProductNavigationPolicy.LooksLikeVin(saved.Vin))
            {
                await __mainWindow.UpdateVehicleCarfaxReportingAsync(true);
            }
            __mainWindow.RefreshShell(focusActiveWorkflow: false);

            // The fitment, oil and history reload runs without awaiting, and it receives the
            // cleanup failure count so it keeps the warning footer.
            _ = __mainWindow.RefreshOneScreenVehicleContextAfterOdometerAsync(saved.Id, orderId, loadingGeneration, cleanupFailures);
        }
        catch (Exception exception)
        {
            FileLogger.Error("One-screen vehicle identity replacement failed.", exception);
            __mainWindow.FooterRight = "Vehicle was not changed: " + exception.Message;
            // In VIN mode the VIN overlay is shown again with the error so the user can retry.
            // Other modes report the error only in the footer.
            if (string.Equals(mode, "vin", StringComparison.OrdinalIgnoreCase))
            {
                __mainWindow.showOneScreenVinOverlay = true;
                __mainWindow.OneScreenVinMessage = exception.Message;
                __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVinOverlayVisibility));
            }
        }
    }

    /// <summary>
    /// Reloads oil specs, refreshes the visible oil selection, then loads last service, checking
    /// after each await that the same workspace, vehicle and order are current. A non-positive
    /// vehicle id just stops the oil spec fetching and releases the lock.
    /// </summary>
    internal static async Task RefreshOneScreenVehicleContextAfterOdometerAsync(
        this MainWindow __mainWindow,
        int vehicleId,
        int? orderId,
        long fitmentLoadingGeneration = 0,
        int vehicleLineCleanupFailures = 0)
    {
        if (vehicleId <= 0)
        {
            __mainWindow.SetInvoiceOilSpecsFetching(false);
            __mainWindow.ReleaseVehicleFitmentLoadingLock(fitmentLoadingGeneration);
            return;
        }

        var workspaceGeneration = Interlocked.Read(ref __mainWindow.activeOrderWorkspaceGeneration);
        try
        {
            // The loading lock generation is handed to the oil spec load. The three-second timeout
            // started by BeginVehicleFitmentLoadingLock also releases the overlay if no one else
            // does.
            await __mainWindow.LoadSelectedVehicleOilSpecsAsync(vehicleId, fitmentLoadingGeneration);
            if (!IsCurrentVehicleContextRefresh(__mainWindow, workspaceGeneration, vehicleId, orderId))
            {
                return;
            }

            await __mainWindow.RefreshVisibleOilSelectionAfterFitmentAsync(vehicleId);
            if (!IsCurrentVehicleContextRefresh(__mainWindow, workspaceGeneration, vehicleId, orderId))
            {
                return;
            }

            await __mainWindow.LoadOneScreenVehicleLastServiceAsync(vehicleId, showPanel: false);
            // The ready message is shown only when no old fitment lines failed to delete, so that
            // warning stays in the footer.
            if (IsCurrentVehicleContextRefresh(__mainWindow, workspaceGeneration, vehicleId, orderId)
                && vehicleLineCleanupFailures == 0)
            {
                __mainWindow.FooterRight = "Vehicle fitment and service history are ready.";
                __mainWindow.RefreshShell(focusActiveWorkflow: false);
            }
        }
        catch (Exception exception)
        {
            FileLogger.Warning("One-screen vehicle context background refresh failed: " + exception.Message);
            // On failure the fetching flag is cleared only for the current context, but the lock
            // is always offered for release, and the release ignores stale generations.
            if (IsCurrentVehicleContextRefresh(__mainWindow, workspaceGeneration, vehicleId, orderId))
            {
                __mainWindow.SetInvoiceOilSpecsFetching(false);
            }

            __mainWindow.ReleaseVehicleFitmentLoadingLock(fitmentLoadingGeneration);
        }
    }

    /// <summary>
    /// Returns true and opens a required odometer prompt only for an open order or draft with a
    /// saved vehicle whose odometer is null or not positive. For example a null odometer becomes 0
    /// and prompts, while 45000 returns false and the caller continues.
    /// </summary>
    internal static bool RequireCurrentOdometerBeforeAction(
        this MainWindow __mainWindow,
        string continuation,
        bool resumePaidFollowUp = false)
    {
        if (__mainWindow.activeOrderClosed
            || !__mainWindow.HasActiveOrderOrOneScreenDraft()
            || __mainWindow.selectedVehicle is not { Id: > 0 } vehicle
            || vehicle.Odometer.GetValueOrDefault() > 0)
        {
            return false;
        }

        // "sticker" gets the sticker message; any other continuation is treated as payment.
        __mainWindow.FooterRight = continuation == "sticker"
            ? "Enter the current mileage before printing the sticker."
            : "Enter the current mileage before continuing to payment.";
        ShowOneScreenOdometerPrompt(
            __mainWindow,
            vehicle,
            editOnly: true,
            requiredContinuation: continuation,
            resumePaidFollowUp: resumePaidFollowUp);
        return true;
    }

    /// <summary>
    /// Focuses the timeline input when that feature is on, otherwise the compact box, because only
    /// one of them is shown.
    /// </summary>
    internal static void FocusActiveOneScreenOdometerInput(this MainWindow __mainWindow)
    {
        if (__mainWindow.odometerTimelineFeatureEnabled)
        {
            __mainWindow.OneScreenOdometerBox?.Focus();
            return;
        }

        __mainWindow.OneScreenOdometerCompactBox?.Focus();
    }

    /// <summary>
    /// Stores the mode, continuation and resume flag on the window for the handler that completes
    /// the prompt, then swaps the vehicle overlay for the odometer overlay.
    /// </summary>
    internal static void ShowOneScreenOdometerPrompt(
        this MainWindow __mainWindow,
        VehicleSummary vehicle,
        bool editOnly = false,
        string requiredContinuation = "",
        bool resumePaidFollowUp = false)
    {
        __mainWindow.oneScreenOdometerEditOnly = editOnly;
        __mainWindow.oneScreenOdometerRequiredContinuation = requiredContinuation;
        __mainWindow.oneScreenOdometerResumePaidFollowUp = resumePaidFollowUp;
        __mainWindow.pendingOneScreenVehicle = vehicle;
        // Keeps the reading from before the prompt so it can be compared with the value the user
        // enters.
        __mainWindow.oneScreenSelectedPreviousOdometer = vehicle.Odometer;
        // Prefilled only in edit mode with a positive reading, formatted with the invariant
        // culture so it has no group separators: 45000 becomes "45000". Otherwise the box starts
        // blank.
        __mainWindow.OneScreenOdometerText = editOnly && (vehicle.Odometer ?? 0) > 0
            ? vehicle.Odometer!.Value.ToString(CultureInfo.InvariantCulture)
            : "";
        // Without a continuation the message depends on the reading: none or zero says blank saves
        // 0, and otherwise the N0-formatted value is shown for correction or reference. Any
        // continuation gives a required message for sticker or payment.
        __mainWindow.OneScreenOdometerMessage = string.IsNullOrWhiteSpace(requiredContinuation)
            ? (vehicle.Odometer ?? 0) <= 0
                ? "Enter the vehicle's current odometer. Blank saves 0 mi."
                : editOnly
                    ? $"Saved odometer: {vehicle.Odometer!.Value:N0} mi. Enter the corrected current mileage."
                    : $"Previous odometer: {vehicle.Odometer!.Value:N0} mi"
            : requiredContinuation == "sticker"
                ? "Current mileage is required before this sticker can be printed."
                : "Current mileage is required before payment can continue.";
        __mainWindow.showOneScreenVehicleOverlay = false;
        __mainWindow.showOneScreenOdometerOverlay = true;
        __mainWindow.StartOdometerTimeline(vehicle);
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenVehicleOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenOdometerOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenOdometerVehicle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenOdometerEyebrow));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenOdometerTitle));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenOdometerCancelText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.OneScreenOdometerPrimaryText));
        __mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Input, () => FocusActiveOneScreenOdometerInput(__mainWindow));
    }

    /// <summary>
    /// Returns the vehicle unchanged when one-screen context editing is off, the drive is already
    /// set, or year, make, model or engine is missing. It returns null only when several drives
    /// exist and the user declines to choose.
    /// </summary>
    internal static async Task<VehicleSummary?> ResolveOneScreenVehicleDriveBeforeOdometerAsync(this MainWindow __mainWindow, VehicleSummary vehicle)
    {
        if (!__mainWindow.oneScreenOrderEnabled || !__mainWindow.CanEditOneScreenOrderContext())
        {
            return vehicle;
        }

        if (!string.IsNullOrWhiteSpace(vehicle.DriveType))
        {
            return vehicle;
        }

        if (string.IsNullOrWhiteSpace(vehicle.Year) || string.IsNullOrWhiteSpace(vehicle.Make) ||
            string.IsNullOrWhiteSpace(vehicle.Model) || string.IsNullOrWhiteSpace(vehicle.Engine))
        {
            return vehicle;
        }

        IReadOnlyList<VehicleCatalogOption> options = Array.Empty<VehicleCatalogOption>();
        try
        {
            // On a catalog failure the options stay empty, so the code below returns the vehicle
            // unchanged after the footer warning.
            options = await __mainWindow.prefetch.GetVehicleCatalogOptionsAsync("drive", vehicle.Make, vehicle.Model, vehicle.Year, vehicle.Engine, __mainWindow.lifetime.Token);
        }
        catch (Exception exception)
        {
            FileLogger.Warning("One-screen drive choices could not be loaded before odometer: " + exception.Message);
            __mainWindow.FooterRight = "Drivetrain could not be verified, so PitPro continued without changing it.";
        }

        // Each option is normalized from its DriveType, or from its Title when DriveType is blank,
        // then deduplicated case-insensitively. Options reading "4x4" and "Four Wheel Drive" both
        // become "4WD" and count as one.
        var drives = options.Select(option => NormalizeOneScreenDriveType(option.DriveType, option.Title)).Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (drives.Count == 0)
        {
            return vehicle;
        }

        // A single drive is saved without prompting the user.
        if (drives.Count == 1)
        {
            return await SaveOneScreenVehicleDriveAsync(__mainWindow, vehicle, drives[0]);
        }

        var selectedDrive = await VehicleFitmentController.ShowRequiredDriveChoiceAsync(__mainWindow, vehicle, drives);
        if (string.IsNullOrWhiteSpace(selectedDrive))
        {
            __mainWindow.FooterRight = "Choose drive type before continuing.";
            return null;
        }

        return await SaveOneScreenVehicleDriveAsync(__mainWindow, vehicle, selectedDrive);
    }

    /// <summary>
    /// Only one prompt is open at a time: a second call while one is pending returns the same task.
    /// RunContinuationsAsynchronously keeps the awaiting code from running inline inside the click
    /// handler that completes it.
    /// </summary>
    internal static Task<decimal?> ShowManualOilCapacityPromptAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.manualOilCapacitySource is not null)
        {
            return __mainWindow.manualOilCapacitySource.Task;
        }

        __mainWindow.ManualOilCapacityText = "";
        __mainWindow.ManualOilCapacityMessage = "";
        __mainWindow.manualOilCapacitySource = new TaskCompletionSource<decimal?>(TaskCreationOptions.RunContinuationsAsynchronously);
        __mainWindow.OnPropertyChanged(nameof(MainWindow.ManualOilCapacityOverlayVisibility));
        // Keyboard.Focus is called too, so the box gets keyboard focus as well as logical focus.
        __mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            __mainWindow.ManualOilCapacityBox?.Focus();
            Keyboard.Focus(__mainWindow.ManualOilCapacityBox);
        });
        return __mainWindow.manualOilCapacitySource.Task;
    }

    internal static void ManualOilCapacityContinue_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        // A null parse result means the text was rejected; the overlay stays open with the text
        // selected for correction.
        var capacity = OilServicePolicy.ParseManualOilCapacity(__mainWindow.ManualOilCapacityText);
        if (capacity is null)
        {
            __mainWindow.ManualOilCapacityMessage = "Enter a valid total capacity from 0.1 to 100 quarts.";
            __mainWindow.ManualOilCapacityBox?.Focus();
            __mainWindow.ManualOilCapacityBox?.SelectAll();
            return;
        }

        __mainWindow.CompleteManualOilCapacity(capacity);
    }

    internal static void ManualOilCapacityCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
        => __mainWindow.CompleteManualOilCapacity(null);

    /// <summary>
    /// The field is cleared before the visibility notification so the binding sees no pending
    /// prompt and hides the overlay. TrySetResult ignores a second completion, and a null capacity
    /// means cancel.
    /// </summary>
    internal static void CompleteManualOilCapacity(this MainWindow __mainWindow, decimal? capacity)
    {
        var source = __mainWindow.manualOilCapacitySource;
        __mainWindow.manualOilCapacitySource = null;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.ManualOilCapacityOverlayVisibility));
        source?.TrySetResult(capacity);
    }

    /// <summary>
    /// Same pattern for the drive choice dialog: the source and comparison are cleared, bindings
    /// are refreshed, then the awaiting caller gets true, false or null.
    /// </summary>
    internal static void CompleteDriveChoice(this MainWindow __mainWindow, bool? choice)
    {
        var source = __mainWindow.driveChoiceSource;
        __mainWindow.driveChoiceSource = null;
        __mainWindow.driveChoiceComparison = null;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.DriveChoiceOverlayVisibility));
        VehicleFitmentController.NotifyDriveChoiceComparisonBindings(__mainWindow);
        source?.TrySetResult(choice);
    }

    /// <summary>
    /// A blank normalized drive leaves the vehicle unchanged. A draft (Id &lt;= 0) only gets an
    /// in-memory copy with the drive set, and a saved vehicle also has its profile completed on the
    /// server.
    /// </summary>
    internal static async Task<VehicleSummary?> SaveOneScreenVehicleDriveAsync(this MainWindow __mainWindow, VehicleSummary vehicle, string driveType)
    {
        var normalizedDrive = NormalizeOneScreenDriveType(driveType);
        if (normalizedDrive.Length == 0)
        {
            return vehicle;
        }

        var draftVehicle = vehicle with { DriveType = normalizedDrive };
        if (vehicle.Id <= 0)
        {
            return draftVehicle;
        }

        try
        {
            var resolvedVehicle = await __mainWindow.api.CompleteVehicleProfileAsync(
                vehicle,
                vehicle.Year,
                vehicle.Make,
                vehicle.Model,
                vehicle.Trim,
                vehicle.Engine,
                normalizedDrive,
                vehicle.Vin,
                __mainWindow.lifetime.Token);
            // Merges the server profile with local values: the local odometer is kept, the local
            // customer id wins when positive, and name, plate and state come from the server
            // unless blank.
            var saved = resolvedVehicle with
            {
                Odometer = vehicle.Odometer,
                CustomerId = vehicle.CustomerId > 0 ? vehicle.CustomerId : resolvedVehicle.CustomerId,
                CustomerName = MainWindow.FirstNonBlank(resolvedVehicle.CustomerName, vehicle.CustomerName),
                Plate = MainWindow.FirstNonBlank(resolvedVehicle.Plate, vehicle.Plate),
                PlateState = MainWindow.FirstNonBlank(resolvedVehicle.PlateState, vehicle.PlateState),
                DriveType = normalizedDrive,
            };
            __mainWindow.ApplySavedDriveToCustomerVehicleChoices(saved);
            return saved;
        }
        catch (Exception exception)
        {
            FileLogger.Warning($"One-screen drive selection could not be saved. VehicleId={vehicle.Id}; Drive={normalizedDrive}; Reason={exception.Message}");
            __mainWindow.FooterRight = "Drive selected for this order; the vehicle profile could not yet be confirmed.";
            __mainWindow.ApplySavedDriveToCustomerVehicleChoices(draftVehicle);
            return draftVehicle;
        }
    }

    /// <summary>
    /// Draft vehicles have no id to match, so they are skipped. Only the first choice with the same
    /// id is updated, along with the current selection if it points at that vehicle.
    /// </summary>
    internal static void ApplySavedDriveToCustomerVehicleChoices(this MainWindow __mainWindow, VehicleSummary saved)
    {
        if (saved.Id <= 0)
        {
            return;
        }

        for (var index = 0; index < __mainWindow.OneScreenCustomerVehicleChoices.Count; index++)
        {
            var choice = __mainWindow.OneScreenCustomerVehicleChoices[index];
            if (choice.Vehicle.Id != saved.Id)
            {
                continue;
            }

            var updatedChoice = choice with { Vehicle = VehicleProfileState.Apply(choice.Vehicle, saved) };
            __mainWindow.OneScreenCustomerVehicleChoices[index] = updatedChoice;
            if (__mainWindow.OneScreenCustomerVehicleSelection?.Vehicle.Id == saved.Id)
            {
                __mainWindow.OneScreenCustomerVehicleSelection = updatedChoice;
            }

            return;
        }
    }

    /// <summary>
    /// Only the first non-blank argument is examined. It is upper-cased and mapped to 4WD, AWD,
    /// FWD, RWD or 2WD in that order, otherwise returned as is. "4WD/AWD" gives "4WD", "2WD RWD"
    /// gives "RWD", and DriveType "XYZ" with Title "AWD" gives "XYZ".
    /// </summary>
    internal static string NormalizeOneScreenDriveType(params string?[] values)
    {
        foreach (var raw in values)
        {
            var text = (raw ?? "").Trim().ToUpperInvariant();
            if (text.Length == 0)
            {
                continue;
            }

            if (text.Contains("4WD") || text.Contains("4X4") || text.Contains("FOUR WHEEL")) return "4WD";
            if (text.Contains("AWD") || text.Contains("ALL WHEEL")) return "AWD";
            if (text.Contains("FWD") || text.Contains("FRONT WHEEL")) return "FWD";
            if (text.Contains("RWD") || text.Contains("REAR WHEEL")) return "RWD";
            if (text.Contains("2WD")) return "2WD";
            return text;
        }

        return "";
    }

    /// <summary>
    /// Only "4WD" is widened for display, to "AWD / 4WD"; every other value is shown unchanged.
    /// </summary>
    internal static string DisplayOneScreenDriveType(string driveType)
        => string.Equals(driveType, "4WD", StringComparison.OrdinalIgnoreCase) ? "AWD / 4WD" : driveType;

    /// <summary>
    /// Starts a new fitment loading period: it atomically bumps the lock generation, clears all oil
    /// selection state, bumps the oil spec context generation so loads tagged with the old value
    /// can be told apart, and shows the overlay. It returns the generation needed to release it.
    /// </summary>
    internal static long BeginVehicleFitmentLoadingLock(this MainWindow __mainWindow)
    {
        var generation = Interlocked.Increment(ref __mainWindow.vehicleFitmentLoadingGeneration);
        __mainWindow.InvalidateShellRefreshSnapshot();
        __mainWindow.matchedOilViscosities.Clear();
        __mainWindow.oilViscosityProducts.Clear();
        __mainWindow.selectedQuarts = 0;
        __mainWindow.selectedOilCapacityFromVehicleCatalog = false;
        __mainWindow.selectedOilCapacityWithoutFilterQuarts = null;
        __mainWindow.selectedOilFilterAllowanceQuarts = null;
        __mainWindow.selectedOilCapacityIncludesFilter = null;
        __mainWindow.selectedViscosity = "";
        Interlocked.Increment(ref __mainWindow.vehicleOilSpecsContextGeneration);
        __mainWindow.vehicleOilSpecsVehicleId = 0;
        __mainWindow.vehicleOilSpecsLoadingVehicleId = 0;
        __mainWindow.vehicleOilSpecsLoadTask = null;
        __mainWindow.SetInvoiceOilSpecsFetching(true);
        __mainWindow.oilExtremeWeatherSelected = false;
        __mainWindow.ResetOneScreenVehicleFitmentState();
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceViscosityText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceQuartsText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceCapacityLabel));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceFilterAllowanceText));
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceFilterAllowanceVisibility));
        __mainWindow.NotifyPreferredOilFilterBindings();
        __mainWindow.OnPropertyChanged(nameof(MainWindow.InvoiceOilSpecText));
        __mainWindow.showVehicleFitmentLoadingOverlay = true;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.VehicleFitmentLoadingOverlayVisibility));
        // A three-second timeout runs without awaiting as a fallback, so the overlay cannot stay
        // up if no loader releases it.
        _ = ReleaseVehicleFitmentLoadingLockAfterTimeoutAsync(__mainWindow, generation);
        return generation;
    }

    internal static async Task ReleaseVehicleFitmentLoadingLockAfterTimeoutAsync(
        this MainWindow __mainWindow,
        long generation)
    {
        // After the delay, the release is a no-op if a newer lock has started since.
        await Task.Delay(TimeSpan.FromSeconds(3));
        ReleaseVehicleFitmentLoadingLock(__mainWindow, generation);
    }

    internal static void ReleaseVehicleFitmentLoadingLock(this MainWindow __mainWindow, long generation)
    {
        // Generation 0, the default passed by callers without a lock, never releases. A stale
        // generation is ignored as well: if lock 5 is followed by lock 6, the timeout for 5 does
        // nothing.
        if (generation <= 0 || generation != Interlocked.Read(ref __mainWindow.vehicleFitmentLoadingGeneration))
        {
            return;
        }

        __mainWindow.showVehicleFitmentLoadingOverlay = false;
        __mainWindow.OnPropertyChanged(nameof(MainWindow.VehicleFitmentLoadingOverlayVisibility));
    }

    /// <summary>
    /// Removes invoice lines that depend on the old vehicle and returns how many deletions failed.
    /// A snapshot array is passed so lines can be removed from the live collection during the pass,
    /// and the callback stops work once the order is no longer active.
    /// </summary>
    internal static async Task<int> RemoveVehicleDependentInvoiceLinesAfterVehicleChangeAsync(this MainWindow __mainWindow, int orderId)
    {
        var result = await __mainWindow.vehicleInvoiceCleanupCoordinator.RemoveAsync(
            orderId,
            __mainWindow.InvoiceLines.ToArray(),
            isOrderStillActive: () => __mainWindow.activeOrderId == orderId,
            removeLocalLine: line => __mainWindow.InvoiceLines.Remove(line));
        // An aborted cleanup returns 0 and leaves the money and history caches untouched.
        if (result.Aborted)
        {
            return 0;
        }

        // The cached order total is cleared, and bumping the history request generation marks
        // in-flight history requests as outdated.
        __mainWindow.authoritativeOrderTotal = null;
        // Clear the history comparison snapshot along with the invoice money cache.
        __mainWindow.oneScreenLastOil = null;
        __mainWindow.oneScreenLastFilter = null;
        Interlocked.Increment(ref __mainWindow.oneScreenHistoryRequestGeneration);
        __mainWindow.RefreshMoneyBindings();
        // Totals are reloaded from the server only when a persisted line was deleted; purely local
        // removals rely on the money binding refresh.
        if (result.DeletedPersistedLine)
        {
            await __mainWindow.LoadOrderTotalsAsync(orderId);
        }

        return result.FailedDeletes;
    }

    /// <summary>
    /// Ends a vehicle save that could not be confirmed: fitment is marked unavailable for the
    /// current vehicle, oil fetching stops and the loading lock is released.
    /// </summary>
    internal static void EndUnconfirmedVehicleSave(this MainWindow __mainWindow, long fitmentLoadingGeneration)
    {
        __mainWindow.SetOneScreenVehicleFitmentState(
            MainWindow.OneScreenVehicleFitmentState.Unavailable,
            __mainWindow.selectedVehicle);
        __mainWindow.SetInvoiceOilSpecsFetching(false);
        __mainWindow.ReleaseVehicleFitmentLoadingLock(fitmentLoadingGeneration);
        __mainWindow.RefreshShell(focusActiveWorkflow: false);
    }

    /// <summary>
    /// Links the selected vehicle, odometer, customer and fleet account to the active order, and
    /// returns the number of failed line deletions when replacing a vehicle. Order id 0 or no
    /// selected vehicle returns 0. A negative order id takes its customer from the selection or the
    /// vehicle, while a positive one uses only a server customer.
    /// </summary>
    internal static async Task<int> AttachSelectedVehicleToCurrentOrderAsync(
        this MainWindow __mainWindow,
        int currentOdometer,
        bool replacingVehicle)
    {
        if (__mainWindow.activeOrderId is not { } orderId
            || orderId == 0
            || __mainWindow.selectedVehicle is not { } vehicle)
        {
            return 0;
        }

        var contextCustomerId = MainWindow.HasServerCustomer(__mainWindow.selectedCustomer)
            ? __mainWindow.selectedCustomer!.Id
            : (int?)null;
        var initialCustomerId = orderId < 0
            ? (__mainWindow.selectedCustomer?.Id ?? vehicle.CustomerId)
            : contextCustomerId;
        // The owner is verified only for a positive order id with a server customer.
        var verifyVehicleOwner = orderId > 0 && contextCustomerId.HasValue;
        var fleetAccountId = __mainWindow.selectedFleetAccount?.Id;
        // The guard generation is captured before the mirror await, so a context change during
        // either await stops the later steps.
        var generation = __mainWindow.customerVehicleContextGuard.Capture();
        await __mainWindow.CaptureVisibleOrderMirrorAsync(orderId, "attach_vehicle_context", new
        {
            customerId = initialCustomerId,
            vehicleId = vehicle.Id,
            odometer = currentOdometer,
            fleetAccountId,
        });
        if (!__mainWindow.IsCustomerVehicleContextCurrent(orderId, generation, vehicle.Id))
        {
            return 0;
        }

        // Because && binds tighter than ||, the owner is updated when the order id is positive and
        // the vehicle has no customer, or when verification applies. Order 12 with vehicle
        // customer 0 gives true, while a negative order id always gives false.
        await __mainWindow.customerVehicleCoordinator.AttachOrderContextAsync(
            orderId,
            initialCustomerId,
            vehicle.Id,
            currentOdometer,
            updateVehicleOwner: orderId > 0 && vehicle.CustomerId <= 0 || verifyVehicleOwner,
            fleetAccountId: fleetAccountId,
            fleetAccountClientKey: __mainWindow.selectedFleetAccount?.ClientKey ?? "",
            updateFleetAccount: orderId < 0 || fleetAccountId is > 0,
            expectedVehicleCustomerId: verifyVehicleOwner ? vehicle.CustomerId : null);
        // The visible order mirror is refreshed only after the server has confirmed the attach.
        await __mainWindow.RefreshVisibleOrderMirrorAfterConfirmedAsync(orderId);

        // Old fitment lines are removed only when a vehicle is being replaced and the context is
        // still current; otherwise 0 is returned.
        return replacingVehicle && __mainWindow.IsCustomerVehicleContextCurrent(orderId, generation, vehicle.Id)
            ? await __mainWindow.RemoveVehicleDependentInvoiceLinesAfterVehicleChangeAsync(orderId)
            : 0;
    }

    /// <summary>
    /// True only when the workspace generation, selected vehicle id and active order id all still
    /// match the values captured when the refresh started.
    /// </summary>
    private static bool IsCurrentVehicleContextRefresh(MainWindow mainWindow, long workspaceGeneration, int vehicleId, int? orderId)
        => mainWindow.IsActiveOrderWorkspaceCurrent(workspaceGeneration)
            && mainWindow.selectedVehicle?.Id == vehicleId
            && mainWindow.activeOrderId == orderId;

    /// <summary>
    /// Like the check above, but it uses the customer-vehicle context guard's generation instead of
    /// the workspace generation.
    /// </summary>
    private static bool IsCustomerVehicleContextCurrent(this MainWindow mainWindow, int orderId, long generation, int vehicleId)
        => mainWindow.customerVehicleContextGuard.IsCurrent(generation)
            && mainWindow.activeOrderId == orderId
            && mainWindow.selectedVehicle?.Id == vehicleId;
}
