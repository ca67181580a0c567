/*
 * Runs the vehicle-identity part of a one-screen order on the main window. It opens the vehicle
 * finder, edits a vehicle's plate, state and fleet identifier, moves a VIN or a manual identity
 * onto the open order, and asks for odometer, oil capacity and drive type. It also resets fitment
 * state after the vehicle changes. Every method is an extension on MainWindow: it changes the
 * window's fields, raises property-change notifications so the bound overlays refresh, and calls
 * the api, coordinators or other controllers. Async saves record the order id, vehicle id or
 * workspace generation before each await and compare them afterwards, dropping results once the
 * user has moved on. Prompts that callers await are completed through TaskCompletionSource fields
 * stored on the window.
 */
using System.IO;
using System.ComponentModel;
using System.Text.Json;
using System.Net.Http;
using System.Threading;
using System.Threading.Channels;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WPoint = System.Windows.Point;
using WDragDropEffects = System.Windows.DragDropEffects;
using WDragEventArgs = System.Windows.DragEventArgs;
using WMouseEventArgs = System.Windows.Input.MouseEventArgs;
using WVisibility = System.Windows.Visibility;
using WDataObject = System.Windows.DataObject;
using WDataFormats = System.Windows.DataFormats;
using WMessageBox = System.Windows.MessageBox;
using WMessageBoxButton = System.Windows.MessageBoxButton;
using WMessageBoxImage = System.Windows.MessageBoxImage;
using WMessageBoxResult = System.Windows.MessageBoxResult;

namespace MelreVo;

/// <summary>
/// Static holder for MainWindow extension methods; it keeps no state of its own, and every field it
/// reads or writes belongs to the window passed in.
/// </summary>
internal static class OneScreenVehicleIdentityController
{
    /// <summary>
    /// With the one-screen order flow off, this action falls back to the fitment specs of the
    /// selected vehicle, and does nothing when no vehicle is selected. With the flow on, it always
    /// opens the vehicle finder overlay.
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

    internal static Task OpenOneScreenVehicleFinderAsync(this MainWindow __mainWindow)
    {
        // Clearing the identity edit mode and source vehicle makes the finder a plain vehicle
        // search rather than the VIN or manual correction that the identity actions below set up.
        __mainWindow.oneScreenIdentityEditMode = "";
        __mainWindow.oneScreenIdentitySourceVehicle = null;
        __mainWindow.VehicleStateText = __mainWindow.DefaultStateCode;
        // The vehicle id from before the finder opened is captured only when the stored value is
        // not positive, so reopening the finder keeps the first remembered vehicle. It falls back
        // from the selected vehicle to the order summary's vehicle id, then to 0.
        if (__mainWindow.oneScreenVehicleIdBeforeFinder <= 0)
        {
            __mainWindow.oneScreenVehicleIdBeforeFinder = __mainWindow.selectedVehicle?.Id ?? __mainWindow.activeOrderSummary?.VehicleId ?? 0;
        }

        // Results, selection and the completed, failed and last-search fields are reset before the
        // notifications below fire, so the no-results message and visibility bindings read the
        // fresh empty state.
        __mainWindow.selectingOneScreenVehicle = true;
        __mainWindow.showOneScreenVehicleOverlay = true;
        __mainWindow.oneScreenVehicleManualMode = false;
        __mainWindow.OneScreenVehicleResults.Clear();
        __mainWindow.OneScreenVehicleSelection = null;
        __mainWindow.oneScreenVehicleSearchCompleted = false;
        __mainWindow.oneScreenVehicleSearchFailed = false;
        __mainWindow.oneScreenVehicleLastSearchText = "";
        __mainWindow.QuickSaleVehicleLookupText = "";
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleNoResultsVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleNoResultsMessage));
        VehicleFinderGuardController.NotifyOneScreenVehicleActionStateChanged(__mainWindow);
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleSearchVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleManualVisibility));
        __mainWindow.FooterRight = __mainWindow.externalPlateVinEnabled
            ? "Search an exact plate or VIN. External plate lookup is available if no saved match exists."
            : "Search an exact saved plate or VIN. External plate lookup is disabled for this store.";
        // A selected customer overrides the lookup hint set just above, so this text wins whenever
        // a customer is selected.
        if (__mainWindow.selectedCustomer is not null)
        {
            __mainWindow.FooterRight = "Customer stays selected. Search a VIN/plate or choose Make/Model for another vehicle.";
        }
        OneScreenCustomerFleetController.FocusOneScreenModalTextBox(__mainWindow, __mainWindow.OneScreenVehicleSearchBox);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The mileage action opens the odometer prompt in edit-only mode, which pre-fills the saved
    /// reading when it is positive and shows the correction message.
    /// </summary>
    internal static void OpenOneScreenVehicleMileageAction(this MainWindow __mainWindow)
    {
        if (__mainWindow.selectedVehicle is null)
        {
            __mainWindow.FooterRight = "Select a vehicle before updating its odometer.";
            return;
        }

        ShowOneScreenOdometerPrompt(__mainWindow, __mainWindow.selectedVehicle, true);
    }

    /// <summary>
    /// Needs a saved vehicle (Id above 0). The fleet identifier context is refreshed first, and the
    /// selection is checked again after that await because the user may have switched vehicles
    /// meanwhile.
    /// </summary>
    internal static async Task OpenOneScreenVehiclePlateActionAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.selectedVehicle is not { Id: > 0 } vehicle)
        {
            __mainWindow.FooterRight = "Select a saved vehicle before updating its plate.";
            return;
        }
        await __mainWindow.RefreshOneScreenFleetVehicleIdentifierContextAsync();
        // The refresh can replace selectedVehicle with a copy that carries new identifier fields,
        // so the editor below reads the field again instead of the pattern variable captured
        // above.
        if (__mainWindow.selectedVehicle is not { Id: > 0 }) return;

        // An empty continuation marks this as an optional edit rather than the required-completion
        // flow set up by RequireSavedVehiclePlateIdentity, so no follow-up action runs after the
        // save.
        __mainWindow.oneScreenPlateRequiredContinuation = "";
        __mainWindow.PopulateOneScreenPlateEditor(__mainWindow.selectedVehicle!);
        // The message is chosen after the refresh because the refresh can change whether the fleet
        // identifier is visible.
        __mainWindow.OneScreenPlateMessage = __mainWindow.OneScreenVehicleIdentifierVisibility == WVisibility.Visible ? "Update the plate and " + __mainWindow.selectedVehicle!.VehicleIdentifierLabel + " for this fleet vehicle. Both changes save together." : "Update the plate and state for this vehicle. The VIN, customer, and current invoice stay attached.";
        __mainWindow.showOneScreenPlateOverlay = true;
        __mainWindow.NotifyOneScreenPlateModeChanged();
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenPlateOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenPlateVehicle));
        // Focus is deferred to ContextIdle so the plate box in the just-shown overlay has been
        // laid out before it takes focus.
        __mainWindow.Dispatcher.BeginInvoke(() => __mainWindow.OneScreenPlateBox?.Focus(), DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Runs only when a vehicle, a fleet account and an active order all exist with positive ids;
    /// otherwise it returns without doing anything. It fetches the order identity and copies the
    /// identifier label and value into the selected vehicle.
    /// </summary>
    internal static async Task RefreshOneScreenFleetVehicleIdentifierContextAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.selectedVehicle is not { Id: > 0 } vehicle ||
            __mainWindow.selectedFleetAccount is not { Id: > 0 } fleetAccount ||
            __mainWindow.activeOrderId is not { } orderId || orderId <= 0)
        {
            return;
        }

        // The ids are copied before the await so that the check after it compares them with
        // whatever is selected once the call returns.
        var vehicleId = vehicle.Id;
        var fleetAccountId = fleetAccount.Id;
        try
        {
            var identity = await __mainWindow.api.GetOrderIdentityAsync(orderId, __mainWindow.lifetime.Token);
            // The result is discarded with a warning if the order, vehicle or fleet account
            // changed during the await, or if the server identity names a different order or
            // vehicle.
            if (__mainWindow.activeOrderId != orderId || __mainWindow.selectedVehicle?.Id != vehicleId ||
                __mainWindow.selectedFleetAccount?.Id != fleetAccountId || identity.OrderId != orderId || identity.VehicleId != vehicleId)
            {
                FileLogger.Warning($"Fleet vehicle identifier refresh ignored because the active order context changed. OrderId={orderId}; VehicleId={vehicleId}; FleetAccountId={fleetAccountId}.");
                return;
            }

            __mainWindow.selectedPrintIdentity = identity;
            // The order summary is replaced only when it describes the same order; the with
            // expression builds a new record with the new identity and plate.
            if (__mainWindow.activeOrderSummary is { Id: var summaryOrderId } && summaryOrderId == orderId)
            {
                __mainWindow.activeOrderSummary = __mainWindow.activeOrderSummary with
                {
                    Identity = identity,
                    Plate = identity.Plate
                };
            }

            // Built from the vehicle captured before the await, so only the identifier label and
            // value differ from that copy.
            __mainWindow.selectedVehicle = vehicle with
            {
                VehicleIdentifierLabel = identity.VehicleIdentifierLabel,
                VehicleIdentifierValue = identity.VehicleIdentifierValue
            };
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleIdentifierLabel));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleIdentifierVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleDetail));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            FileLogger.Warning($"Fleet vehicle identifier context could not be refreshed before plate edit. OrderId={orderId}; VehicleId={vehicleId}; FleetAccountId={fleetAccountId}; Reason={ex.Message}");
        }
    }

    /// <summary>
    /// Returns false with no side effects when the policy says the vehicle needs nothing. Otherwise
    /// it selects the vehicle, stores the continuation, opens the plate overlay in required mode
    /// and returns true so the caller stops; the continuation runs in
    /// ContinueAfterRequiredVehiclePlate after a successful save.
    /// </summary>
    internal static bool RequireSavedVehiclePlateIdentity(this MainWindow __mainWindow, VehicleSummary vehicle, string continuation)
    {
        if (!SavedVehiclePlateRequirement.NeedsCompletion(vehicle))
        {
            return false;
        }

        // The save handler reads selectedVehicle, so it must point at this vehicle before the
        // overlay opens.
        __mainWindow.selectedVehicle = vehicle;
        __mainWindow.oneScreenPlateRequiredContinuation = continuation;
        __mainWindow.PopulateOneScreenPlateEditor(vehicle);
        // A blank plate gets the plate-and-state message; a present plate means only the state is
        // missing.
        __mainWindow.OneScreenPlateMessage = string.IsNullOrWhiteSpace(vehicle.Plate) ? "Enter the vehicle's license plate and select its state before continuing. This saved identity will be used on the order and receipt." : "Select the license plate state before continuing. This saved identity will be used on the order and receipt.";
        __mainWindow.showOneScreenPlateOverlay = true;
        __mainWindow.NotifyOneScreenPlateModeChanged();
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenPlateOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenPlateVehicle));
        __mainWindow.Dispatcher.BeginInvoke(() => __mainWindow.OneScreenPlateBox?.Focus(), DispatcherPriority.ContextIdle);
        return true;
    }

    /// <summary>
    /// Both callers set oneScreenPlateRequiredContinuation before calling this. In required mode
    /// the state comes only from the vehicle, normalized and possibly blank, so the user must pick
    /// one. Otherwise it falls back through the vehicle's state, the location state, the current
    /// vehicle state text and finally "MI". Identifier text is filled only when a fleet account
    /// with a positive id is selected.
    /// </summary>
    internal static void PopulateOneScreenPlateEditor(this MainWindow __mainWindow, VehicleSummary vehicle)
    {
        __mainWindow.OneScreenPlateText = vehicle.Plate;
        __mainWindow.OneScreenPlateIsDealer = vehicle.IsDealerPlate;
        __mainWindow.OneScreenPlateStateText = __mainWindow.OneScreenPlateCompletionRequired ? VehicleIdentityPolicy.NormalizeOptionalUsState(vehicle.PlateState) : MainWindow.FirstNonBlank(vehicle.PlateState, __mainWindow.currentLocationState, __mainWindow.VehicleStateText, "MI");
        __mainWindow.OneScreenVehicleIdentifierText = __mainWindow.selectedFleetAccount is { Id: > 0 } ? vehicle.VehicleIdentifierValue : "";
    }

    /// <summary>
    /// Raises change notifications for the properties that differ between required and optional
    /// plate modes, so the cancel button, action column layout, eyebrow and title update together.
    /// </summary>
    internal static void NotifyOneScreenPlateModeChanged(this MainWindow __mainWindow)
    {
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenPlateCompletionRequired));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenPlateCancelVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenPlateActionColumns));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenPlateEyebrow));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenPlateTitle));
    }

    /// <summary>
    /// Only the "payment" continuation resumes anything; an empty or any other value does nothing
    /// after the plate is saved.
    /// </summary>
    internal static void ContinueAfterRequiredVehiclePlate(this MainWindow __mainWindow, VehicleSummary vehicle, string continuation)
    {
        if (continuation == "payment")
        {
            PaymentEntryController.BeginPaymentAsync(__mainWindow);
        }
    }

    /// <summary>
    /// Needs a saved vehicle with a non-blank identifier label. A null dialog result means the user
    /// cancelled, and nothing is saved.
    /// </summary>
    internal static async Task EditOneScreenVehicleIdentifierAsync(this MainWindow __mainWindow)
    {
        if (__mainWindow.selectedVehicle is not { Id: > 0 } vehicle || string.IsNullOrWhiteSpace(vehicle.VehicleIdentifierLabel)) return;
        var value = VehicleIdentifierDialog.Show(__mainWindow, vehicle.VehicleIdentifierLabel, vehicle.VehicleIdentifierValue);
        if (value is null) return;

        VehicleSummary? saved = null;
        // saved is assigned inside the busy lambda and read once WithBusyAsync returns; it stays
        // null if the call produced nothing.
        await LoginStartupController.WithBusyAsync(__mainWindow, "Saving vehicle identifier", async () =>
        {
            saved = await __mainWindow.api.UpdateVehicleIdentifierAsync(vehicle, __mainWindow.selectedFleetAccount!.Id, value, __mainWindow.lifetime.Token);
        });
        // The result is dropped if another vehicle was selected while the save ran.
        if (saved is null || __mainWindow.selectedVehicle?.Id != vehicle.Id) return;
        __mainWindow.selectedVehicle = saved;
        // The print identity gets the new label and value only when it refers to the saved
        // vehicle.
        if (__mainWindow.selectedPrintIdentity?.VehicleId == saved.Id)
        {
            __mainWindow.selectedPrintIdentity = __mainWindow.selectedPrintIdentity with
            {
                VehicleIdentifierLabel = saved.VehicleIdentifierLabel,
                VehicleIdentifierValue = saved.VehicleIdentifierValue
            };
        }

        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehiclePlateText));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleDetail));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleIdentifierVisibility));
        // An empty saved value is reported as a removal; for example, clearing the field shows
        // "<label> removed." and any other value shows "<label> saved.".
        __mainWindow.FooterRight = string.IsNullOrWhiteSpace(saved.VehicleIdentifierValue) ? saved.VehicleIdentifierLabel + " removed." : saved.VehicleIdentifierLabel + " saved.";
        __mainWindow.RefreshShell();
    }

    /// <summary>
    /// Ignored while a save is running. In required mode cancel refuses to close, resets the
    /// message and refocuses the plate box, because the vehicle cannot be used until its plate and
    /// state are saved.
    /// </summary>
    internal static void OneScreenPlateCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (__mainWindow.oneScreenPlateSaveInProgress) return;
        if (__mainWindow.OneScreenPlateCompletionRequired)
        {
            __mainWindow.OneScreenPlateMessage = "Plate and state are required before this saved vehicle can be selected.";
            __mainWindow.Dispatcher.BeginInvoke(() => __mainWindow.OneScreenPlateBox?.Focus(), DispatcherPriority.ContextIdle);
            return;
        }
        __mainWindow.showOneScreenPlateOverlay = false;
        __mainWindow.OneScreenPlateMessage = "";
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenPlateOverlayVisibility));
    }

    /// <summary>
    /// Event handler declared async void. It returns no task, so save failures are handled in its
    /// own catch blocks and the flag is reset in finally rather than left to a caller.
    /// </summary>
    internal static async void OneScreenPlateSave_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (__mainWindow.oneScreenPlateSaveInProgress || __mainWindow.selectedVehicle is not { Id: > 0 } vehicle)
        {
            // A click during a save is ignored silently; the message is shown only when no saved
            // vehicle is selected.
            if (!__mainWindow.oneScreenPlateSaveInProgress) __mainWindow.OneScreenPlateMessage = "The selected vehicle is no longer available.";
            return;
        }

        // The state picked in the combo box is preferred, and typed state text is used only when
        // nothing non-blank is selected; both pass through the same normalizer.
        var plate = OrderInputPolicy.NormalizePlate(__mainWindow.OneScreenPlateText);
        var selectedState = __mainWindow.OneScreenPlateStateBox?.SelectedItem as string;
        var state = VehicleIdentityPolicy.NormalizeOptionalUsState(string.IsNullOrWhiteSpace(selectedState) ? __mainWindow.OneScreenPlateStateText : selectedState);
        // Fleet account id is null unless positive. An identifier value is sent only for a fleet
        // vehicle that has an identifier label, and it is null otherwise.
        var fleetAccountId = __mainWindow.selectedFleetAccount?.Id is int id && id > 0 ? id : (int?)null;
        var supportsVehicleIdentifier = fleetAccountId is > 0
            && !string.IsNullOrWhiteSpace(__mainWindow.selectedVehicle!.VehicleIdentifierLabel);
        var identifierValue = supportsVehicleIdentifier ? __mainWindow.OneScreenVehicleIdentifierText.Trim() : null;
        if (string.IsNullOrWhiteSpace(plate))
        {
            __mainWindow.OneScreenPlateMessage = "License plate is required.";
            __mainWindow.Dispatcher.BeginInvoke(() => __mainWindow.OneScreenPlateBox?.Focus(), DispatcherPriority.ContextIdle);
            return;
        }
        // The state must be non-blank and appear in StateOptions compared case-insensitively; for
        // example "mi" passes when "MI" is listed.
        if (string.IsNullOrWhiteSpace(state) || !__mainWindow.StateOptions.Contains(state, StringComparer.OrdinalIgnoreCase))
        {
            __mainWindow.OneScreenPlateMessage = "Select a valid plate state.";
            return;
        }
        // The target vehicle, order id and workspace generation are taken before any await.
        // StillTargetsWorkspace compares them with the live window after each await, so a stale
        // result is never applied to another order or vehicle.
        var targetVehicle = __mainWindow.selectedVehicle;
        var orderId = __mainWindow.activeOrderId;
        var workspaceGeneration = Interlocked.Read(in __mainWindow.activeOrderWorkspaceGeneration);
        bool StillTargetsWorkspace() => targetVehicle is not null
            && StartNewOrderController.IsActiveOrderWorkspaceCurrent(__mainWindow, workspaceGeneration)
            && __mainWindow.activeOrderId == orderId
            && __mainWindow.selectedVehicle?.Id == targetVehicle.Id;
        // The in-progress flag blocks repeated saves and cancel, and it disables editing through
        // OneScreenPlateCanEdit; finally clears it on every exit path.
        __mainWindow.oneScreenPlateSaveInProgress = true;
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenPlateCanEdit));
        __mainWindow.OneScreenPlateMessage = "Saving plate...";
        try
        {
            VehicleSummary? saved = null;
            IReadOnlyList<int> confirmedVehicleIds = Array.Empty<int>();
            try
            {
                // The first attempt passes null for confirmed vehicle ids, so a plate already used
                // by another vehicle comes back as VehiclePlateReassignmentRequiredException
                // instead of being moved.
                await LoginStartupController.WithBusyAsync(__mainWindow,
                    "Updating vehicle plate",
                    async () => saved = await __mainWindow.customerVehicleCoordinator.UpdateVehiclePlateAsync(
                        targetVehicle, plate, state, null, fleetAccountId, identifierValue, __mainWindow.OneScreenPlateIsDealer));
            }
            catch (VehiclePlateReassignmentRequiredException reassignment)
            {
                // If the workspace moved on while the first save ran, the conflict is dropped
                // without asking the user.
                if (!StillTargetsWorkspace())
                {
                    return;
                }
                // A conflict that names no vehicles leaves nothing to confirm, so it is rethrown
                // to the outer catch.
                if (reassignment.ConflictingVehicleIds.Count == 0)
                {
                    throw;
                }
                // The plate overlay is hidden while the confirmation dialog shows and restored
                // after it closes, unless the workspace changed during the dialog.
                __mainWindow.showOneScreenPlateOverlay = false;
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenPlateOverlayVisibility));
                var confirm = await VehicleFitmentController.ShowDriveChoiceAsync(__mainWindow,
                    $"{state} {plate} is currently assigned to {reassignment.VehicleDescription} "
                    + $"in this business. Move it to {targetVehicle.DisplayName}? The previous vehicle's plate will be cleared. "
                    + "Both vehicles, VINs, customers and order history will be kept.",
                    "Move Plate", "Keep Existing",
                    "VEHICLE IDENTITY", "Reassign license plate?",
                    cancelLabel: "Cancel");
                if (!StillTargetsWorkspace())
                {
                    return;
                }
                __mainWindow.showOneScreenPlateOverlay = true;
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenPlateOverlayVisibility));
                // Only an explicit true moves the plate; "Keep Existing" or "Cancel" leaves the
                // plate unchanged and the overlay open with a message.
                if (confirm != true)
                {
                    __mainWindow.OneScreenPlateMessage = "Plate was not changed. Choose a different plate or confirm reassignment when saving.";
                    return;
                }
                // The retry passes exactly the vehicle ids the user confirmed. If the server now
                // sees a different conflict, a new reassignment exception reaches the outer catch.
                confirmedVehicleIds = reassignment.ConflictingVehicleIds;
                await LoginStartupController.WithBusyAsync(__mainWindow,
                    "Reassigning vehicle plate",
                    async () => saved = await __mainWindow.customerVehicleCoordinator.UpdateVehiclePlateAsync(
                        targetVehicle, plate, state, confirmedVehicleIds, fleetAccountId, identifierValue, __mainWindow.OneScreenPlateIsDealer));
            }
            // A null result or a stale workspace ends quietly, and finally still clears the
            // in-progress flag.
            if (saved is null || !StillTargetsWorkspace()) return;
            __mainWindow.selectedVehicle = saved;
            // The continuation is read and then cleared, which ends required mode before
            // NotifyOneScreenPlateModeChanged runs below; the saved value is run at the end.
            var continuation = __mainWindow.oneScreenPlateRequiredContinuation;
            __mainWindow.oneScreenPlateRequiredContinuation = "";
            // The reassigned ids (empty when there was no conflict) let VehiclePlateState.Apply
            // update the saved vehicle and any vehicle whose plate moved away, across the summary,
            // the print identity and the choice list.
            var reassigned = confirmedVehicleIds.ToArray();
            if (__mainWindow.activeOrderSummary is not null)
            {
                __mainWindow.activeOrderSummary = VehiclePlateState.Apply(__mainWindow.activeOrderSummary, saved, reassigned);
            }
            // The print identity is updated only when it belongs to the current active order.
            if (__mainWindow.selectedPrintIdentity is not null && __mainWindow.selectedPrintIdentity.OrderId == __mainWindow.activeOrderId)
            {
                __mainWindow.selectedPrintIdentity = VehiclePlateState.Apply(__mainWindow.selectedPrintIdentity, saved, reassigned);
            }

            // The selected vehicle id is stored before list entries are replaced, and the
            // selection is looked up again by that id afterwards; it becomes null if no entry has
            // that id.
            var previousVehicleSelectionId = __mainWindow.OneScreenCustomerVehicleSelection?.Vehicle.Id;
            for (var index = 0; index < __mainWindow.OneScreenCustomerVehicleChoices.Count; index++)
            {
                var choice = __mainWindow.OneScreenCustomerVehicleChoices[index];
                var updatedVehicle = VehiclePlateState.Apply(choice.Vehicle, saved, reassigned);
                // Only entries that Apply actually changed, by record inequality, are rebuilt, so
                // the other choices keep their existing objects.
                if (updatedVehicle != choice.Vehicle)
                {
                    __mainWindow.OneScreenCustomerVehicleChoices[index] = MainWindow.BuildOneScreenCustomerVehicleChoice(updatedVehicle);
                }
            }
            __mainWindow.OneScreenCustomerVehicleSelection = __mainWindow.OneScreenCustomerVehicleChoices.FirstOrDefault(choice =>
                choice.Vehicle.Id == previousVehicleSelectionId);
            // The saved state, not the typed one, becomes the current state text, so a
            // server-normalized value is shown.
            __mainWindow.VehicleStateText = saved.PlateState;
            __mainWindow.showOneScreenPlateOverlay = false;
            __mainWindow.OneScreenPlateMessage = "";
            __mainWindow.FooterRight = $"Vehicle plate updated to {state} {plate}.";
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenPlateOverlayVisibility));
            __mainWindow.NotifyOneScreenPlateModeChanged();
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehiclePlateText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleTitle));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleDetail));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.InvoiceContextVehicle));
            // The continuation runs only after the overlay is closed, required mode is cleared and
            // bindings are refreshed; a background sync is then started.
            __mainWindow.RefreshShell(true);
            __mainWindow.ContinueAfterRequiredVehiclePlate(saved, continuation);
            SyncOperationsController.RunBackgroundSyncAsync(__mainWindow, false);
        }
        catch (Exception ex)
        {
            // Every failure is logged, but the message is shown only if the same workspace is
            // still active. A reassignment exception here comes from the confirmed retry or from
            // the rethrow of a conflict that named no vehicles, and both get the same fixed
            // message.
            FileLogger.Error("One-screen vehicle plate update failed.", ex);
            if (!StillTargetsWorkspace())
            {
                return;
            }
            __mainWindow.OneScreenPlateMessage = ex is VehiclePlateReassignmentRequiredException
                ? "The plate assignment changed while you were confirming. Nothing was moved. Save again to review the current vehicle."
                : ex.Message;
            __mainWindow.Dispatcher.BeginInvoke(() => __mainWindow.OneScreenPlateBox?.Focus(), DispatcherPriority.ContextIdle);
        }
        finally
        {
            __mainWindow.oneScreenPlateSaveInProgress = false;
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenPlateCanEdit));
        }
    }


    /// <summary>
    /// Records "vin" edit mode and the source vehicle, resets the scanner buffer so earlier
    /// keystrokes do not join the new VIN, and pre-fills the current VIN selected in full so typing
    /// or scanning replaces it.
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
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVinOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVinVehicle));
        __mainWindow.Dispatcher.BeginInvoke(new Action(() =>
        {
            __mainWindow.OneScreenVinBox?.Focus();
            __mainWindow.OneScreenVinBox?.SelectAll();
        }), DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Does nothing but set a footer message unless a saved vehicle is selected and reporting is
    /// available for it. A null requestedEnabled flips the vehicle's current setting.
    /// </summary>
    internal static async Task UpdateVehicleCarfaxReportingAsync(this MainWindow __mainWindow, bool? requestedEnabled = null)
    {
        if (__mainWindow.selectedVehicle is not { Id: > 0 } vehicle || !vehicle.CarfaxMileageReportingAvailable)
        {
            __mainWindow.FooterRight = "CARFAX mileage reporting is not enabled for this store.";
            return;
        }

        var enable = requestedEnabled ?? !vehicle.CarfaxMileageReportingEnabled;
        // Enabling needs a VIN that passes LooksLikeVin. Otherwise the pending flag is set and the
        // VIN editor opens, and ReplaceOpenOrderVehicleIdentityAsync calls back with true after a
        // VIN change succeeds. The message set here replaces the one OpenOneScreenVehicleVinAction
        // just set.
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
            await LoginStartupController.WithBusyAsync(__mainWindow,
                enable ? "Enabling CARFAX reporting" : "Disabling CARFAX reporting",
                async () => saved = await __mainWindow.api.UpdateVehicleCarfaxReportingAsync(vehicle, enable, __mainWindow.lifetime.Token),
                blockingOverlay: true);
            // The result is dropped if the user selected a different vehicle during the call.
            if (saved is null || __mainWindow.selectedVehicle?.Id != vehicle.Id) return;

            __mainWindow.selectedVehicle = saved;
            // A successful update clears the pending enable-after-VIN flag, so it applies only
            // once.
            __mainWindow.carfaxMileageEnableAfterVin = false;
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCarfaxMileageReportingChecked));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCarfaxMileageReportingText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCarfaxMileageReportingBrush));
            __mainWindow.FooterRight = enable ? "CARFAX mileage reporting enabled for this vehicle at this store." : "CARFAX mileage reporting disabled for this vehicle at this store.";
            __mainWindow.RefreshShell();
        }
        catch (Exception ex)
        {
            FileLogger.Error("CARFAX vehicle mileage reporting update failed.", ex);
            // After a failure the checked state is notified again, so the bound control re-reads
            // its value from the unchanged vehicle.
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenCarfaxMileageReportingChecked));
            __mainWindow.FooterRight = ex.Message;
        }
    }

    /// <summary>
    /// Each text fragment is pushed with a TickCount64 timestamp. The scanner input returns a VIN
    /// only when it treats the buffered input as a complete scan, and the event is then marked
    /// handled so those characters are not typed into the focused box as well.
    /// </summary>
    internal static void OneScreenVinOverlay_PreviewTextInput(this MainWindow __mainWindow, object? sender, TextCompositionEventArgs e)
    {
        if (!__mainWindow.showOneScreenVinOverlay || __mainWindow.oneScreenVinIdentitySaveInProgress) return;
        var vin = __mainWindow.oneScreenVinScannerInput.PushText(e.Text, Environment.TickCount64);
        if (vin is null) return;
        __mainWindow.OneScreenVinText = vin;
        __mainWindow.OneScreenVinMessage = "VIN scanned. The scanner Enter key will decode it automatically, or select Decode & Continue.";
        e.Handled = true;
        __mainWindow.Dispatcher.BeginInvoke(new Action(() =>
        {
            __mainWindow.OneScreenVinBox?.Focus();
            __mainWindow.OneScreenVinBox?.SelectAll();
        }), DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Enter in the VIN overlay saves. The scanner buffer is reset first so partial input does not
    /// carry into the next scan.
    /// </summary>
    internal static void OneScreenVinOverlay_PreviewKeyDown(this MainWindow __mainWindow, object? sender, KeyEventArgs e)
    {
        if (!__mainWindow.showOneScreenVinOverlay || __mainWindow.oneScreenVinIdentitySaveInProgress || e.Key != Key.Enter) return;
        e.Handled = true;
        __mainWindow.oneScreenVinScannerInput.Reset();
        __mainWindow.OneScreenVinSave_Click(sender!, new RoutedEventArgs());
    }

    /// <summary>
    /// Cancel also clears the pending mileage-reporting enable, so a later unrelated VIN change
    /// does not switch reporting on.
    /// </summary>
    internal static void OneScreenVinCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (__mainWindow.oneScreenVinIdentitySaveInProgress) return;
        __mainWindow.oneScreenVinScannerInput.Reset();
        __mainWindow.showOneScreenVinOverlay = false;
        __mainWindow.carfaxMileageEnableAfterVin = false;
        __mainWindow.oneScreenIdentityEditMode = "";
        __mainWindow.oneScreenIdentitySourceVehicle = null;
        __mainWindow.OneScreenVinMessage = "";
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVinOverlayVisibility));
    }

    /// <summary>
    /// Validates, decodes, confirms drive type, asks for confirmation, then replaces the order's
    /// vehicle identity. After each await it checks that the same vehicle is still selected.
    /// </summary>
    internal static async void OneScreenVinSave_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        if (__mainWindow.oneScreenVinIdentitySaveInProgress) return;
        // A positive active order id is required because the replacement moves the open order to
        // the new vehicle.
        if (__mainWindow.selectedVehicle is not { Id: > 0 } sourceVehicle || __mainWindow.activeOrderId is not > 0)
        {
            __mainWindow.OneScreenVinMessage = "An online open order and saved vehicle are required to change VIN.";
            return;
        }

        // The VIN is normalized before the 17-character check so spacing or case from typing or
        // scanning does not fail the check.
        var vin = OrderInputPolicy.NormalizeVin(__mainWindow.OneScreenVinText);
        if (!ProductNavigationPolicy.LooksLikeVin(vin))
        {
            __mainWindow.OneScreenVinMessage = "Enter a valid 17-character VIN.";
            __mainWindow.Dispatcher.BeginInvoke(() => __mainWindow.OneScreenVinBox?.Focus(), DispatcherPriority.ContextIdle);
            return;
        }

        __mainWindow.oneScreenVinIdentitySaveInProgress = true;
        try
        {
            VehicleSummary? decoded = null;
            // The decode sends the source vehicle's plate along with the new VIN.
            await LoginStartupController.WithBusyAsync(__mainWindow,
                "Decoding vehicle VIN",
                async () => decoded = await __mainWindow.api.DecodeVehicleAsync(vin, sourceVehicle.Plate, __mainWindow.lifetime.Token),
                blockingOverlay: true);
            if (decoded is null || __mainWindow.selectedVehicle?.Id != sourceVehicle.Id) return;

            // The VIN overlay is hidden before drive resolution because that step can show its own
            // choice dialog. It is reopened with a message if resolution returns null or the
            // vehicle changed.
            __mainWindow.showOneScreenVinOverlay = false;
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVinOverlayVisibility));
            var reviewed = await __mainWindow.ResolveOneScreenVehicleDriveBeforeOdometerAsync(decoded);
            decoded = reviewed;
            if (decoded is null || __mainWindow.selectedVehicle?.Id != sourceVehicle.Id)
            {
                __mainWindow.showOneScreenVinOverlay = true;
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVinOverlayVisibility));
                __mainWindow.OneScreenVinMessage = "Nothing changed. Confirm the drivetrain before transferring this VIN.";
                return;
            }

            // "Confirm & Transfer" (true) proceeds. "Review VIN" or cancel reopens the VIN overlay
            // without saving anything.
            var confirm = await VehicleFitmentController.ShowDriveChoiceAsync(__mainWindow,
                VehicleIdentityTransferPrompt.Build(vin, decoded, sourceVehicle),
                "Confirm & Transfer", "Review VIN",
                "VEHICLE IDENTITY", "Use decoded vehicle?", cancelLabel: "Cancel");
            if (confirm != true || __mainWindow.selectedVehicle?.Id != sourceVehicle.Id)
            {
                __mainWindow.showOneScreenVinOverlay = true;
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVinOverlayVisibility));
                __mainWindow.OneScreenVinMessage = "Nothing changed. Review the VIN and decode it again when ready.";
                return;
            }

            // The replacement runs in "vin" mode and handles the failures of its own service
            // calls, reopening this overlay on error.
            await ReplaceOpenOrderVehicleIdentityAsync(__mainWindow, sourceVehicle, decoded, "vin");
        }
        catch (Exception ex)
        {
            FileLogger.Error("One-screen vehicle VIN update failed.", ex);
            __mainWindow.OneScreenVinMessage = ex.Message;
            __mainWindow.Dispatcher.BeginInvoke(() => __mainWindow.OneScreenVinBox?.Focus(), DispatcherPriority.ContextIdle);
        }
        finally
        {
            // The in-progress flag is cleared on every exit, including the early returns inside
            // the try.
            __mainWindow.oneScreenVinIdentitySaveInProgress = false;
        }
    }


    /// <summary>
    /// Async void action. It needs an open order and a saved vehicle. When the engine is blank it
    /// first tries to resolve it. If that resolved the engine, opened a review or left a dialog
    /// open, this action stops and the user continues there; other outcomes fall through to the
    /// manual editor.
    /// </summary>
    internal static async void OpenOneScreenVehicleIdentityAction(this MainWindow __mainWindow)
    {
        if (__mainWindow.selectedVehicle is not { Id: > 0 } sourceVehicle || __mainWindow.activeOrderId is not > 0)
        {
            __mainWindow.FooterRight = "An online open order and saved vehicle are required to change vehicle details.";
            return;
        }

        if (string.IsNullOrWhiteSpace(sourceVehicle.Engine))
        {
            var resolution = await VehicleFitmentController.TryResolveMissingSelectedVehicleEngineAsync(__mainWindow, sourceVehicle, __mainWindow.activeOrderId, true);
            if (resolution is MissingEngineResolutionOutcome.Resolved
                or MissingEngineResolutionOutcome.ReviewOpened
                or MissingEngineResolutionOutcome.DialogStillOpen)
            {
                return;
            }
        }

        // In "manual" mode the manual VIN field is emptied because the replacement carries no VIN.
        // Plate, state and dealer flag are copied from the source so they carry over.
        __mainWindow.oneScreenIdentityEditMode = "manual";
        __mainWindow.oneScreenIdentitySourceVehicle = sourceVehicle;
        __mainWindow.oneScreenVehicleManualMode = true;
        __mainWindow.showOneScreenVehicleOverlay = true;
        __mainWindow.OneScreenManualVinText = "";
        __mainWindow.OneScreenManualPlateText = sourceVehicle.Plate;
        __mainWindow.VehicleStateText = sourceVehicle.PlateState;
        __mainWindow.OneScreenManualPlateIsDealer = sourceVehicle.IsDealerPlate;
        __mainWindow.OneScreenManualDecodeMessage = "Choose the corrected year, make, model, and engine. The replacement vehicle will have no VIN because a manual identity cannot prove one. Closed history stays with the original vehicle.";
        // The catalog is cleared before PopulateOneScreenVehicleIdentityForEditAsync fills it for
        // the source vehicle.
        __mainWindow.ClearOneScreenVehicleCatalog();
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleSearchVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleManualVisibility));
        await __mainWindow.PopulateOneScreenVehicleIdentityForEditAsync(sourceVehicle);
    }

    /// <summary>
    /// Used by both the VIN and manual flows, with the mode passed to the api. On success it
    /// switches to the returned vehicle and closes both overlays. It then removes vehicle-dependent
    /// invoice lines, refreshes the print identity, restarts fitment loading and updates the
    /// bindings.
    /// </summary>
    internal static async Task ReplaceOpenOrderVehicleIdentityAsync(this MainWindow __mainWindow, VehicleSummary sourceVehicle, VehicleSummary replacement, string mode)
    {
        if (__mainWindow.activeOrderId is not > 0 || __mainWindow.selectedVehicle?.Id != sourceVehicle.Id)
        {
            __mainWindow.FooterRight = "The open order or selected vehicle changed. Reopen the editor and review it again.";
            return;
        }

        // The order id is fixed here so that the call and the cleanup target this order even if
        // the active order changes later.
        var orderId = __mainWindow.activeOrderId!.Value;
        VehicleSummary? saved = null;
        try
        {
            await LoginStartupController.WithBusyAsync(
                __mainWindow,
                "Changing vehicle identity",
                async () => saved = await __mainWindow.api.ReplaceOrderVehicleIdentityAsync(orderId, sourceVehicle, mode, replacement, __mainWindow.lifetime.Token),
                blockingOverlay: true);

            // If the order or selection changed during the server call, local state is left
            // untouched even though the call returned a vehicle.
            if (saved is null || __mainWindow.activeOrderId != orderId || __mainWindow.selectedVehicle?.Id != sourceVehicle.Id)
            {
                return;
            }

            __mainWindow.selectedVehicle = saved;
            __mainWindow.VehicleStateText = saved.PlateState;
            __mainWindow.showOneScreenVinOverlay = false;
            __mainWindow.showOneScreenVehicleOverlay = false;
            __mainWindow.oneScreenVehicleManualMode = false;
            __mainWindow.oneScreenIdentityEditMode = "";
            __mainWindow.oneScreenIdentitySourceVehicle = null;
            __mainWindow.pendingDecodedVehicle = null;

            // The returned count of failed deletes drives the footer; for example 2 failures gives
            // "Vehicle changed, but 2 old fitment line(s) could not be removed."
            var cleanupFailures = await RemoveVehicleDependentInvoiceLinesAfterVehicleChangeAsync(__mainWindow, orderId);
            // A failed print identity refresh does not undo the change; the identity is set to
            // null.
            try { __mainWindow.selectedPrintIdentity = await __mainWindow.api.GetOrderIdentityAsync(orderId, __mainWindow.lifetime.Token); }
            catch (Exception ex) { FileLogger.Warning("Vehicle identity changed, but print identity refresh failed: " + ex.Message); __mainWindow.selectedPrintIdentity = null; }
            // The lock generation is passed to RefreshOneScreenVehicleContextAfterOdometerAsync
            // along with the saved vehicle id, order and failure count.
            long generation = __mainWindow.BeginVehicleFitmentLoadingLock();
            __mainWindow.SetOneScreenVehicleFitmentState(MainWindow.OneScreenVehicleFitmentState.Loading, saved);

            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVinOverlayVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleOverlayVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleVinText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleVinReviewVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleVinReviewText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleVinReviewToolTip));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleVinActionVisibility));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleTitle));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleEngineText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehiclePlateText));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleDetail));
            __mainWindow.OnPropertyChanged(nameof(__mainWindow.InvoiceContextVehicle));
            __mainWindow.FooterRight = cleanupFailures > 0 ? $"Vehicle changed, but {cleanupFailures} old fitment line(s) could not be removed. Remove them before payment." : "Vehicle identity changed. The plate and open order moved; closed history remained on the original vehicle.";
            // A pending mileage-reporting enable is applied only when the new vehicle has a valid
            // VIN; UpdateVehicleCarfaxReportingAsync clears the flag when it succeeds.
            if (__mainWindow.carfaxMileageEnableAfterVin && ProductNavigationPolicy.LooksLikeVin(saved.Vin))
            {
                await __mainWindow.UpdateVehicleCarfaxReportingAsync(true);
            }
            __mainWindow.RefreshShell();
            __mainWindow.RefreshOneScreenVehicleContextAfterOdometerAsync(saved.Id, orderId, generation, cleanupFailures);
        }
        catch (Exception ex)
        {
            // In "vin" mode, compared case-insensitively, the VIN overlay is reopened with the
            // error; in manual mode the error appears only in the footer.
            FileLogger.Error("One-screen vehicle identity replacement failed.", ex);
            __mainWindow.FooterRight = "Vehicle was not changed: " + ex.Message;
            if (string.Equals(mode, "vin", StringComparison.OrdinalIgnoreCase))
            {
                __mainWindow.showOneScreenVinOverlay = true;
                __mainWindow.OneScreenVinMessage = ex.Message;
                __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVinOverlayVisibility));
            }
        }
    }

    /// <summary>
    /// Gate for an open, not closed order or one-screen draft whose saved vehicle has no positive
    /// odometer; a null reading counts as 0. It opens the required prompt and returns true so the
    /// caller stops, and returns false in every other case. "sticker" gets the sticker message and
    /// any other continuation the payment one.
    /// </summary>
    internal static bool RequireCurrentOdometerBeforeAction(this MainWindow __mainWindow, string continuation, bool resumePaidFollowUp = false)
    {
        if (!__mainWindow.activeOrderClosed && __mainWindow.HasActiveOrderOrOneScreenDraft() && __mainWindow.selectedVehicle is { Id: > 0 } vehicle && (vehicle.Odometer ?? 0) <= 0)
        {
            __mainWindow.FooterRight = continuation == "sticker"
                ? "Enter the current mileage before printing the sticker."
                : "Enter the current mileage before continuing to payment.";
            ShowOneScreenOdometerPrompt(__mainWindow, vehicle, true, continuation, resumePaidFollowUp);
            return true;
        }
        return false;
    }


    /// <summary>
    /// The odometer timeline feature flag decides which of the two odometer inputs takes focus.
    /// </summary>
    internal static void FocusActiveOneScreenOdometerInput(this MainWindow __mainWindow)
    {
        if (__mainWindow.odometerTimelineFeatureEnabled)
            __mainWindow.OneScreenOdometerBox?.Focus();
        else
            __mainWindow.OneScreenOdometerCompactBox?.Focus();
    }


    /// <summary>
    /// Stores the edit flag, continuation, paid follow-up flag, pending vehicle and previous
    /// reading on the window. The text is pre-filled only in edit mode with a positive reading,
    /// formatted invariantly so 45210 becomes "45210" with no separators.
    /// </summary>
    internal static void ShowOneScreenOdometerPrompt(this MainWindow __mainWindow, VehicleSummary vehicle, bool editOnly = false, string requiredContinuation = "", bool resumePaidFollowUp = false)
    {
        __mainWindow.oneScreenOdometerEditOnly = editOnly;
        __mainWindow.oneScreenOdometerRequiredContinuation = requiredContinuation;
        __mainWindow.oneScreenOdometerResumePaidFollowUp = resumePaidFollowUp;
        __mainWindow.pendingOneScreenVehicle = vehicle;
        __mainWindow.oneScreenSelectedPreviousOdometer = vehicle.Odometer;
        __mainWindow.OneScreenOdometerText = editOnly && vehicle.Odometer is > 0 ? vehicle.Odometer.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        // With no continuation, a vehicle without a positive reading gets the blank-saves-0 hint.
        // Edit mode shows the saved reading formatted N0, such as 45,210 in an en-US culture, and
        // otherwise it is shown as the previous reading. A continuation replaces all of these with
        // the sticker or payment requirement.
        __mainWindow.OneScreenOdometerMessage = string.IsNullOrWhiteSpace(requiredContinuation)
            ? (vehicle.Odometer is not > 0 ? "Enter the vehicle's current odometer. Blank saves 0 mi." : editOnly ? $"Saved odometer: {vehicle.Odometer.Value:N0} mi. Enter the corrected current mileage." : $"Previous odometer: {vehicle.Odometer.Value:N0} mi")
            : requiredContinuation == "sticker" ? "Current mileage is required before this sticker can be printed." : "Current mileage is required before payment can continue.";
        // The finder overlay is hidden because the odometer prompt takes its place, and the
        // timeline is started before the notifications so bound values read the new vehicle.
        __mainWindow.showOneScreenVehicleOverlay = false;
        __mainWindow.showOneScreenOdometerOverlay = true;
        OdometerTimelineController.StartOdometerTimeline(__mainWindow, vehicle);
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenVehicleOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenOdometerOverlayVisibility));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenOdometerVehicle));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenOdometerEyebrow));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenOdometerTitle));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenOdometerCancelText));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.OneScreenOdometerPrimaryText));
        __mainWindow.Dispatcher.BeginInvoke(new Action(() => FocusActiveOneScreenOdometerInput(__mainWindow)), DispatcherPriority.ContextIdle);
    }


    /// <summary>
    /// Returns the vehicle unchanged when one-screen ordering is off, the order context cannot be
    /// edited, drive type is already set, or any of year, make, model or engine is blank. Otherwise
    /// it loads the catalog's "drive" options for that vehicle.
    /// </summary>
    internal static async Task<VehicleSummary?> ResolveOneScreenVehicleDriveBeforeOdometerAsync(this MainWindow __mainWindow, VehicleSummary vehicle)
    {
        if (!__mainWindow.oneScreenOrderEnabled || !__mainWindow.CanEditOneScreenOrderContext()) return vehicle;
        if (!string.IsNullOrWhiteSpace(vehicle.DriveType)) return vehicle;
        if (string.IsNullOrWhiteSpace(vehicle.Year) || string.IsNullOrWhiteSpace(vehicle.Make) || string.IsNullOrWhiteSpace(vehicle.Model) || string.IsNullOrWhiteSpace(vehicle.Engine)) return vehicle;

        IReadOnlyList<VehicleCatalogOption> options = Array.Empty<VehicleCatalogOption>();
        // On a load failure, options stay empty, so after the footer note the vehicle is returned
        // unchanged.
        try { options = await __mainWindow.prefetch.GetVehicleCatalogOptionsAsync("drive", vehicle.Make, vehicle.Model, vehicle.Year, vehicle.Engine, __mainWindow.lifetime.Token); }
        catch (Exception ex)
        {
            FileLogger.Warning("One-screen drive choices could not be loaded before odometer: " + ex.Message);
            __mainWindow.FooterRight = "Drivetrain could not be verified, so PitPro continued without changing it.";
        }
        // Each option is normalized from DriveType, with Title as fallback; blanks are dropped and
        // duplicates removed case-insensitively. For example "4x4" and "Four Wheel Drive" both
        // become "4WD" and count once.
        var drives = options
            .Select(option => NormalizeOneScreenDriveType(option.DriveType, option.Title))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // No drives returns the vehicle unchanged and one drive is saved without asking. Several
        // drives need a choice; a blank choice returns null, which the VIN flow treats as a stop.
        if (drives.Count == 0) return vehicle;
        if (drives.Count == 1) return await __mainWindow.SaveOneScreenVehicleDriveAsync(vehicle, drives[0]);
        var selectedDrive = await VehicleFitmentController.ShowRequiredDriveChoiceAsync(__mainWindow, vehicle, drives);
        if (string.IsNullOrWhiteSpace(selectedDrive))
        {
            __mainWindow.FooterRight = "Choose drive type before continuing.";
            return null;
        }
        return await __mainWindow.SaveOneScreenVehicleDriveAsync(vehicle, selectedDrive);
    }


    /// <summary>
    /// While a prompt is pending, the same task is returned, so concurrent callers share one answer
    /// instead of opening a second prompt. RunContinuationsAsynchronously stops awaiting code from
    /// running inline inside TrySetResult during the button click.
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
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.ManualOilCapacityOverlayVisibility));
        __mainWindow.Dispatcher.BeginInvoke(new Action(() =>
        {
            __mainWindow.ManualOilCapacityBox?.Focus();
            Keyboard.Focus(__mainWindow.ManualOilCapacityBox);
        }), DispatcherPriority.ContextIdle);
        return __mainWindow.manualOilCapacitySource.Task;
    }

    /// <summary>
    /// An unparseable or out-of-range value keeps the overlay open with the message and the text
    /// selected for retyping.
    /// </summary>
    internal static void ManualOilCapacityContinue_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
    {
        var capacity = OilServicePolicy.ParseManualOilCapacity(__mainWindow.ManualOilCapacityText);
        if (capacity is null)
        {
            __mainWindow.ManualOilCapacityMessage = "Enter a valid total capacity from 0.1 to 30 quarts.";
            __mainWindow.ManualOilCapacityBox?.Focus();
            __mainWindow.ManualOilCapacityBox?.SelectAll();
            return;
        }
        __mainWindow.CompleteManualOilCapacity(capacity);
    }

    internal static void ManualOilCapacityCancel_Click(this MainWindow __mainWindow, object sender, RoutedEventArgs e)
        => __mainWindow.CompleteManualOilCapacity(null);

    /// <summary>
    /// The field is cleared before the notification and before the result is set, so the overlay
    /// hides and an awaiting caller can open a new prompt at once. A null source is skipped, and a
    /// repeated completion does nothing.
    /// </summary>
    internal static void CompleteManualOilCapacity(this MainWindow __mainWindow, decimal? capacity)
    {
        var source = __mainWindow.manualOilCapacitySource;
        __mainWindow.manualOilCapacitySource = null;
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.ManualOilCapacityOverlayVisibility));
        source?.TrySetResult(capacity);
    }

    /// <summary>
    /// Same hand-off as the oil prompt: it clears the source and comparison, hides the overlay,
    /// refreshes the comparison bindings, then completes the awaiting caller with true, false or
    /// null.
    /// </summary>
    internal static void CompleteDriveChoice(this MainWindow __mainWindow, bool? choice)
    {
        var source = __mainWindow.driveChoiceSource;
        __mainWindow.driveChoiceSource = null;
        __mainWindow.driveChoiceComparison = null;
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.DriveChoiceOverlayVisibility));
        VehicleFitmentController.NotifyDriveChoiceComparisonBindings(__mainWindow);
        source?.TrySetResult(choice);
    }


    /// <summary>
    /// A drive that normalizes to blank leaves the vehicle unchanged. An unsaved vehicle (Id 0 or
    /// less) gets the drive only in memory, while a saved one has its profile completed through the
    /// api.
    /// </summary>
    internal static async Task<VehicleSummary> SaveOneScreenVehicleDriveAsync(this MainWindow __mainWindow, VehicleSummary vehicle, string driveType)
    {
        var normalizedDrive = NormalizeOneScreenDriveType(driveType);
        if (normalizedDrive.Length == 0) return vehicle;
        var updated = vehicle with { DriveType = normalizedDrive };
        if (vehicle.Id <= 0) return updated;
        try
        {
            var profile = await __mainWindow.api.CompleteVehicleProfileAsync(vehicle, vehicle.Year, vehicle.Make, vehicle.Model, vehicle.Trim, vehicle.Engine, normalizedDrive, vehicle.Vin, __mainWindow.lifetime.Token);
            // Merge rules: odometer always comes from the local vehicle, customer id is kept
            // locally when positive, name, plate and state prefer the profile's non-blank values,
            // and drive is forced to the normalized value.
            var saved = profile with
            {
                Odometer = vehicle.Odometer,
                CustomerId = vehicle.CustomerId > 0 ? vehicle.CustomerId : profile.CustomerId,
                CustomerName = MainWindow.FirstNonBlank(profile.CustomerName, vehicle.CustomerName),
                Plate = MainWindow.FirstNonBlank(profile.Plate, vehicle.Plate),
                PlateState = MainWindow.FirstNonBlank(profile.PlateState, vehicle.PlateState),
                DriveType = normalizedDrive
            };
            __mainWindow.ApplySavedDriveToCustomerVehicleChoices(saved);
            return saved;
        }
        catch (Exception ex)
        {
            FileLogger.Warning($"One-screen drive selection could not be saved. VehicleId={vehicle.Id}; Drive={normalizedDrive}; Reason={ex.Message}");
            __mainWindow.FooterRight = "Drive selected for this order; profile save will retry during normal sync.";
            __mainWindow.ApplySavedDriveToCustomerVehicleChoices(updated);
            return updated;
        }
    }

    /// <summary>
    /// Only the first choice with a matching id is updated before the loop stops. The selection is
    /// replaced when it points at the same vehicle, so it stays the same record as the list entry.
    /// </summary>
    internal static void ApplySavedDriveToCustomerVehicleChoices(this MainWindow __mainWindow, VehicleSummary saved)
    {
        if (saved.Id <= 0) return;
        for (var index = 0; index < __mainWindow.OneScreenCustomerVehicleChoices.Count; index++)
        {
            var choice = __mainWindow.OneScreenCustomerVehicleChoices[index];
            if (choice.Vehicle.Id != saved.Id) continue;
            var updatedChoice = choice with { Vehicle = VehicleProfileState.Apply(choice.Vehicle, saved) };
            __mainWindow.OneScreenCustomerVehicleChoices[index] = updatedChoice;
            if (__mainWindow.OneScreenCustomerVehicleSelection?.Vehicle.Id == saved.Id)
            {
                __mainWindow.OneScreenCustomerVehicleSelection = updatedChoice;
            }
            break;
        }
    }

    /// <summary>
    /// Returns the result for the first non-blank value; later values are used only when earlier
    /// ones are null or blank. 4WD is checked first, so "AWD/4WD" gives "4WD". Unrecognized text is
    /// returned trimmed and uppercased, such as "part-time" to "PART-TIME", and all-blank input
    /// returns "".
    /// </summary>
    internal static string NormalizeOneScreenDriveType(params string?[] values)
    {
        foreach (var value in values)
        {
            var text = (value ?? "").Trim().ToUpperInvariant();
            if (text.Length == 0) continue;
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
    /// Only "4WD", in any case, is shown as "AWD / 4WD"; anything else, null included, is returned
    /// as it is.
    /// </summary>
    internal static string? DisplayOneScreenDriveType(string? driveType) => string.Equals(driveType, "4WD", StringComparison.OrdinalIgnoreCase) ? "AWD / 4WD" : driveType;

    /// <summary>
    /// The atomic increment gives this lock a new generation, so only a release carrying the latest
    /// value hides the overlay. Oil matches, products and the previous engine's oil selections are
    /// cleared.
    /// </summary>
    internal static long BeginVehicleFitmentLoadingLock(this MainWindow __mainWindow)
    {
        long generation = Interlocked.Increment(ref __mainWindow.vehicleFitmentLoadingGeneration);
        __mainWindow.InvalidateShellRefreshSnapshot();

        __mainWindow.matchedOilViscosities.Clear();
        __mainWindow.oilViscosityProducts.Clear();
        // Fitment changes must not retain the capacity selected for the previous engine.
        __mainWindow.selectedQuarts = 0m;
        __mainWindow.selectedOilCapacityFromVehicleCatalog = false;
        __mainWindow.selectedOilCapacityWithoutFilterQuarts = null;
        __mainWindow.selectedOilFilterAllowanceQuarts = null;
        __mainWindow.selectedOilCapacityIncludesFilter = null;
        // Fitment changes must not retain the previous viscosity.
        __mainWindow.selectedViscosity = "";
        // Bumping the oil-specs context generation and zeroing the cached and loading vehicle ids
        // and the load task reset oil-spec tracking for the new vehicle, and the invoice is marked
        // as fetching specs.
        Interlocked.Increment(ref __mainWindow.vehicleOilSpecsContextGeneration);
        __mainWindow.vehicleOilSpecsVehicleId = 0;
        __mainWindow.vehicleOilSpecsLoadingVehicleId = 0;
        __mainWindow.vehicleOilSpecsLoadTask = null;
        VehicleSpecsController.SetInvoiceOilSpecsFetching(__mainWindow, true);
        __mainWindow.oilExtremeWeatherSelected = false;
        __mainWindow.ResetOneScreenVehicleFitmentState();
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.InvoiceViscosityText));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.InvoiceQuartsText));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.InvoiceCapacityLabel));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.InvoiceFilterAllowanceText));
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.InvoiceFilterAllowanceVisibility));
        VehicleSpecsController.NotifyPreferredOilFilterBindings(__mainWindow);
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.InvoiceOilSpecText));
        // The overlay is shown and a 3-second release is started, so the overlay clears even if no
        // other release arrives; the generation is returned for that later release.
        __mainWindow.showVehicleFitmentLoadingOverlay = true;
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.VehicleFitmentLoadingOverlayVisibility));
        __mainWindow.ReleaseVehicleFitmentLoadingLockAfterTimeoutAsync(generation);
        return generation;
    }

    internal static async Task ReleaseVehicleFitmentLoadingLockAfterTimeoutAsync(this MainWindow __mainWindow, long generation)
    {
        // After 3000 ms this releases the overlay only if no newer lock has started since.
        await Task.Delay(3000);
        __mainWindow.ReleaseVehicleFitmentLoadingLock(generation);
    }

    internal static void ReleaseVehicleFitmentLoadingLock(this MainWindow __mainWindow, long generation)
    {
        // Generations of 0 or less, or any that are not the current one, are ignored. For example,
        // if lock 5 and then lock 6 begin, the timer for 5 sees 6 and leaves the overlay up.
        if (generation <= 0 || generation != Interlocked.Read(in __mainWindow.vehicleFitmentLoadingGeneration)) return;
        __mainWindow.showVehicleFitmentLoadingOverlay = false;
        __mainWindow.OnPropertyChanged(nameof(__mainWindow.VehicleFitmentLoadingOverlayVisibility));
    }

    internal static async Task<int> RemoveVehicleDependentInvoiceLinesAfterVehicleChangeAsync(this MainWindow __mainWindow, int orderId)
    {
        // A snapshot array of the lines is passed so removals through the callback do not change
        // the sequence being read. The predicate lets the coordinator stop once the order is no
        // longer active.
        var result = await __mainWindow.vehicleInvoiceCleanupCoordinator.RemoveAsync(
            orderId,
            __mainWindow.InvoiceLines.ToArray(),
            () => __mainWindow.activeOrderId == orderId,
            line => __mainWindow.InvoiceLines.Remove(line));
        // An aborted cleanup returns 0 and skips all resets below.
        if (result.Aborted) return 0;
        // Cached total, last oil and filter are cleared and the history generation is bumped,
        // since they described the previous vehicle's lines.
        __mainWindow.authoritativeOrderTotal = null;
        __mainWindow.oneScreenLastOil = null;
        __mainWindow.oneScreenLastFilter = null;
        Interlocked.Increment(ref __mainWindow.oneScreenHistoryRequestGeneration);
        InvoiceMutationsController.RefreshMoneyBindings(__mainWindow);
        // Totals are reloaded only when a line that had already been saved was deleted; the
        // failed-delete count is returned to the caller.
        if (result.DeletedPersistedLine)
        {
            await PaymentInvoiceAuthorityController.LoadOrderTotalsAsync(__mainWindow, orderId);
        }
        return result.FailedDeletes;
    }

}
