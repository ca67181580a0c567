/*
 * Extension methods on MainWindow fill its bound fluid rows, fitment groups and subtitle for the
 * selected vehicle. LoadSpecFitmentsAsync cancels any earlier load and serves a cache hit keyed by
 * vehicle and fleet directly. On a miss it fetches, caches and presents the products through
 * PresentSpecFitments. specFitmentCancellation is shared state holding the in-flight load's token
 * source, which ClearSpecFitmentCache cancels before emptying the cache.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace MelreVo;

internal static class SpecFitmentsController
{
    internal static void RefreshSpecFitmentFluidRows(this MainWindow __mainWindow) {
        __mainWindow.SpecFitmentFluidRows.Clear();
        // Without a "spec-fluids" section the list is left empty by the clear above.
        if (!__mainWindow.currentSpecSections.TryGetValue("spec-fluids", out var rows)) {
            return;
        }
        foreach (var row in SpecFitmentPresentation.BuildFluidRows(rows)) {
            __mainWindow.SpecFitmentFluidRows.Add(row);
        }
    }

    internal static async Task LoadSpecFitmentsAsync(this MainWindow __mainWindow) {
        // Cancelling the previous load first keeps an older fetch from presenting its results over
        // this one.
        __mainWindow.specFitmentCancellation?.Cancel();
        // Linking to the window lifetime means shutting the window also cancels the fetch.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(__mainWindow.lifetime.Token);
        __mainWindow.specFitmentCancellation = cts;
        var vehicleId = __mainWindow.selectedVehicle?.Id ?? 0;
        var orderId = __mainWindow.activeOrderId;
        var fleetId = __mainWindow.selectedFleetAccount?.Id;
        if (vehicleId <= 0) {
            __mainWindow.SpecFitmentGroups.Clear();
            __mainWindow.SpecContentSubtitle = "Select a saved vehicle to see its matching parts.";
            __mainWindow.specFitmentCancellation = null;
            return;
        }
        if (__mainWindow.currentSpecFitmentCache.TryGet(vehicleId, fleetId, out var cached)) {
            __mainWindow.PresentSpecFitments(cached, vehicleId, orderId, fleetId);
            __mainWindow.specFitmentCancellation = null;
            return;
        }
        __mainWindow.SpecFitmentGroups.Clear();
        __mainWindow.SpecContentSubtitle = "Loading matching part numbers for this store’s preferred brands…";
        try {
            // The fleet account, possibly null, is set on the client before the request is made.
            __mainWindow.api.SetPricingFleetAccount(fleetId);
            var products = await __mainWindow.api.GetSpecFitmentProductsAsync(vehicleId, cts.Token);
            // If the card, vehicle, order or fleet changed during the await, the result is dropped
            // without caching or presenting.
            if (cts.IsCancellationRequested || __mainWindow.activeSpecCardId != "spec-fitments" ||
                __mainWindow.selectedVehicle?.Id != vehicleId || __mainWindow.activeOrderId != orderId ||
                __mainWindow.selectedFleetAccount?.Id != fleetId) {
                return;
            }
            __mainWindow.currentSpecFitmentCache.Store(vehicleId, fleetId, products);
            __mainWindow.PresentSpecFitments(products, vehicleId, orderId, fleetId);
        } catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        catch (Exception ex) { __mainWindow.SpecContentSubtitle = $"Fitments unavailable: {ex.Message} Select Part Fitments to retry."; }
        finally {
            // A newer load may already own the field, so it is cleared only while it still holds
            // this source.
            if (ReferenceEquals(__mainWindow.specFitmentCancellation, cts)) {
                __mainWindow.specFitmentCancellation = null;
            }
        }
    }

    internal static void PresentSpecFitments(this MainWindow __mainWindow,
        IReadOnlyList<ProductSummary> products,
        int vehicleId, int? orderId, int? fleetId) {
        __mainWindow.SpecFitmentGroups.Clear();
        foreach (var group in SpecFitmentPresentation.Build(products)) {
            __mainWindow.SpecFitmentGroups.Add(group);
        }
        // An empty build result still leaves fluid specifications visible, so the subtitle says
        // so.
        __mainWindow.SpecContentSubtitle = __mainWindow.SpecFitmentGroups.Count == 0
            ? "Fluid specifications are shown below. No verified preferred-brand part numbers matched this vehicle."
            : "Fluid specifications and preferred-brand part numbers for this vehicle. Verify the part before service.";
    }

    internal static void ClearSpecFitmentCache(this MainWindow __mainWindow) {
        // After cancellation an in-flight load returns at its post-await check instead of caching.
        __mainWindow.specFitmentCancellation?.Cancel();
        __mainWindow.currentSpecFitmentCache.Clear();
    }

}
