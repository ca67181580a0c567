/*
 * Extension methods on MainWindow that fill the spec card's fluid rows and preferred-brand part
 * fitment groups for the selected vehicle. Each fitment load cancels the previous one, is tied to
 * the window lifetime, and is served from a cache keyed by vehicle and fleet when possible. After
 * the fetch awaits, results are shown only if the card, vehicle, order, fleet and context
 * generation all still match. Clearing the cache also cancels any load in flight.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelreVo;

internal static class SpecFitmentsController
{
    internal static void RefreshSpecFitmentFluidRows(this MainWindow __mainWindow)
    {
        __mainWindow.SpecFitmentFluidRows.Clear();
        // Without a "spec-fluids" section the collection stays empty after the clear above.
        if (!__mainWindow.currentSpecSections.TryGetValue("spec-fluids", out var rows))
        {
            return;
        }

        foreach (var row in SpecFitmentPresentation.BuildFluidRows(rows))
        {
            __mainWindow.SpecFitmentFluidRows.Add(row);
        }
    }

    internal static async Task LoadSpecFitmentsAsync(this MainWindow __mainWindow)
    {
        // Cancelling the prior load makes its IsCurrent check fail, so it never overwrites newer
        // results.
        __mainWindow.specFitmentCancellation?.Cancel();
        // Linking to the window lifetime token also cancels the fetch when the window shuts down.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(__mainWindow.lifetime.Token);

        try
        {
            __mainWindow.specFitmentCancellation = cancellation;
            var vehicle = __mainWindow.selectedVehicle;
            var orderId = __mainWindow.activeOrderId;
            var fleetId = __mainWindow.selectedFleetAccount?.Id;
            long generation = 0;

            // The local function reads generation when called, so it sees the value captured below
            // rather than the initial 0.
            bool IsCurrent()
                => !cancellation.IsCancellationRequested
                && __mainWindow.activeSpecCardId == "spec-fitments"
                && __mainWindow.customerVehicleContextGuard.IsCurrent(generation)
                && VehicleCatalogPreview.MatchesSelection(vehicle, __mainWindow.selectedVehicle)
                && __mainWindow.activeOrderId == orderId
                && __mainWindow.selectedFleetAccount?.Id == fleetId;

            if (vehicle is null || !VehicleCatalogPreview.CanOpen(vehicle))
            {
                __mainWindow.SpecFitmentGroups.Clear();
                __mainWindow.SpecContentSubtitle = "Choose the vehicle details to see its matching parts.";
                __mainWindow.specFitmentCancellation = null;
                return;
            }

            var vehicleId = vehicle.Id;
            generation = __mainWindow.customerVehicleContextGuard.Capture();
            // Ids of 0 or below never use the cache; a hit is shown at once with no fetch or
            // loading message.
            if (vehicleId > 0 && __mainWindow.currentSpecFitmentCache.TryGet(vehicleId, fleetId, out var currentProducts))
            {
                PresentSpecFitments(__mainWindow, currentProducts, vehicleId, orderId, fleetId);
                __mainWindow.specFitmentCancellation = null;
                return;
            }

            __mainWindow.SpecFitmentGroups.Clear();
            __mainWindow.SpecContentSubtitle = "Loading matching part numbers for this store’s preferred brands…";

            try
            {
                // The pricing fleet is set before the request so prices match the captured fleet.
                __mainWindow.api.SetPricingFleetAccount(fleetId);
                var products = await __mainWindow.api.GetSpecFitmentProductsAsync(vehicleId, cancellation.Token, vehicle);
                // A stale result is dropped without being cached or shown.
                if (!IsCurrent())
                {
                    return;
                }

                if (vehicleId > 0)
                {
                    __mainWindow.currentSpecFitmentCache.Store(vehicleId, fleetId, products);
                }

                PresentSpecFitments(__mainWindow, products, vehicleId, orderId, fleetId);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Only cancellation through this load's own token is swallowed silently; any other
                // failure is logged and, if still current, offers a retry hint.
                if (IsCurrent())
                {
                    __mainWindow.SpecContentSubtitle = "Fitments unavailable. Select Part Fitments to retry.";
                }
                FileLogger.Warning($"Vehicle specs fitments could not be loaded. {ex.Message}");
            }
            finally
            {
                // A newer load may already own the field, so it is cleared only if it still holds
                // this token source.
                if (ReferenceEquals(__mainWindow.specFitmentCancellation, cancellation))
                {
                    __mainWindow.specFitmentCancellation = null;
                }
            }
        }
        finally
        {
            cancellation.Dispose();
        }
    }

    internal static void PresentSpecFitments(this MainWindow __mainWindow, IReadOnlyList<ProductSummary> products, int vehicleId, int? orderId, int? fleetId)
    {
        __mainWindow.SpecFitmentGroups.Clear();
        foreach (var group in SpecFitmentPresentation.Build(products))
        {
            __mainWindow.SpecFitmentGroups.Add(group);
        }

        // An empty result still gets a subtitle, pointing the user to the fluid rows.
        __mainWindow.SpecContentSubtitle = __mainWindow.SpecFitmentGroups.Count == 0
            ? "Fluid specifications are shown below. No verified preferred-brand part numbers matched this vehicle."
            : "Fluid specifications and preferred-brand part numbers for this vehicle. Verify the part before service.";
    }

    internal static void ClearSpecFitmentCache(this MainWindow __mainWindow)
    {
        // Cancelling first keeps an in-flight load from storing into the cache just emptied.
        __mainWindow.specFitmentCancellation?.Cancel();
        __mainWindow.currentSpecFitmentCache.Clear();
    }
}
