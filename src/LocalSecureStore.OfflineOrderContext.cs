/*
 * Rewrites the customer, vehicle, odometer and fleet-account context of a locally stored offline
 * order, then saves it and returns a summary. It holds the store's gate throughout and loads the
 * saved payload. It may replace the fleet fields from the local fleet table and resolves the
 * chosen customer and profile. It builds a new payload with a record copy, records shadow
 * evidence, and may swap a negative vehicle id for a resolved one before saving.
 */
using Microsoft.Data.Sqlite;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    /// <summary>
    /// Null or 0 for customerId or vehicleId leaves the saved value in place. Fleet fields change
    /// only when updateFleetAccount is true, and clearVehicle wins over vehicleId and odometer.
    /// </summary>
    private async Task<OrderCreateResult> AttachOfflineOrderContextAsync(
        int orderId,
        bool updateFleetAccount,
        int? fleetAccountId,
        string fleetAccountClientKey,
        int? customerId,
        bool clearVehicle,
        int? vehicleId,
        int? odometer,
        VehicleCreationIntentScope? vehicleScope,
        CancellationToken cancellationToken)
    {
        // All reads and the final save happen while the gate is held, and the finally block
        // releases it even when the order is missing or a query throws.
        await gate.WaitAsync(cancellationToken, nameof(AttachOfflineOrderContextAsync)).ConfigureAwait(false);
        try
        {
            await using var connection = OpenConnection();
            // A missing payload throws, so nothing is written for an unknown order.
            var payload = await LoadOfflineOrderPayloadAsync(connection, orderId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The order was not found.");
            // Start from the saved fleet values so they survive unchanged when updateFleetAccount
            // is false.
            var fleetClientKey = payload.FleetAccountClientKey;
            var fleetName = payload.FleetAccountName;
            var fleetDollarDiscount = payload.FleetDiscountAmount;
            var fleetPercentageDiscount = payload.FleetDiscountPercent;
            var fleetTaxExempt = payload.FleetTaxExempt;

            if (updateFleetAccount)
            {
                // A nonzero id selects an account; null or 0 clears every fleet field in the else
                // branch.
                if (fleetAccountId is not (null or 0))
                {
                    await using var fleetCommand = connection.CreateCommand();
                    fleetCommand.CommandText = """
SELECT local_id, client_key, server_id, name, contact, customer_id, balance, pending_sync, profile_json
  FROM local_fleet_accounts
 WHERE server_id = $accountId OR local_id = $localId
 LIMIT 1
""";
                    fleetCommand.Parameters.AddWithValue("$accountId", fleetAccountId.Value);
                    // A negative id is also tried as a local id, so -7 matches local_id 7. A
                    // positive id passes -1 here, so its match relies on server_id.
                    fleetCommand.Parameters.AddWithValue("$localId", fleetAccountId.Value < 0 ? -fleetAccountId.Value : -1);
                    FleetAccountSummary? selectedFleetAccount = null;
                    await using (var fleetReader = await fleetCommand.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                    {
                        selectedFleetAccount = await fleetReader.ReadAsync(cancellationToken).ConfigureAwait(false) ? ReadFleetAccount(fleetReader) : null;
                    }
                    // With no matching row, the caller's client key is kept, the name is blanked
                    // and the discounts fall to zero.
                    fleetClientKey = selectedFleetAccount?.ClientKey ?? fleetAccountClientKey;
                    fleetName = selectedFleetAccount?.Name ?? "";
                    // Dollar discounts are floored at 0 and percentages clamped to 0..100, so a
                    // stored 120 becomes 100.
                    fleetDollarDiscount = Math.Max(0m, selectedFleetAccount?.Profile?.DollarDiscount ?? 0m);
                    fleetPercentageDiscount = Math.Clamp(selectedFleetAccount?.Profile?.PercentageDiscount ?? 0m, 0m, 100m);
                    fleetTaxExempt = selectedFleetAccount?.Profile?.TaxExempt ?? false;
                }
                else
                {
                    fleetClientKey = "";
                    fleetName = "";
                    fleetDollarDiscount = 0m;
                    fleetPercentageDiscount = 0m;
                    fleetTaxExempt = false;
                }
            }

            // Counts as a change only when a nonzero id differs from the saved one; re-selecting
            // the same customer keeps the saved name and profile.
            var appliedCustomerChanged = customerId is not (null or 0)
                && customerId != payload.CustomerId;
            var appliedCustomer = customerId is not (null or 0)
                ? await ReadCustomerByIdAsync(connection, customerId.Value, cancellationToken).ConfigureAwait(false)
                : null;
            // A negative (local) customer id reloads its profile. Otherwise a changed customer
            // drops the profile and an unchanged one keeps it.
            var appliedCustomerProfile = customerId is < 0
                ? await ReadCustomerProfileAsync(connection, customerId.Value, cancellationToken).ConfigureAwait(false)
                : appliedCustomerChanged
                    ? null
                    : payload.CustomerProfile;

            // Do not preserve a stale walk-in flag after the cashier chooses a
            // customer. Saving with is_walk_in=1 while also attaching a
            // CustomerID makes the local row ambiguous.
            payload = payload with
            {
                CustomerId = customerId is null or 0 ? payload.CustomerId : customerId.Value,
                Customer = appliedCustomer?.DisplayName ?? (appliedCustomerChanged ? "Customer" : payload.Customer),
                VehicleId = clearVehicle ? null : vehicleId ?? payload.VehicleId,
                Vehicle = clearVehicle ? "Quick Sale" : payload.Vehicle,
                Plate = clearVehicle ? "" : payload.Plate,
                Vin = clearVehicle ? "" : payload.Vin,
                Odometer = clearVehicle ? null : odometer ?? payload.Odometer,
                IsWalkIn = customerId is null or 0 && payload.IsWalkIn,
                FleetAccountId = updateFleetAccount ? fleetAccountId : payload.FleetAccountId,
                FleetAccountClientKey = fleetClientKey,
                FleetAccountName = fleetName,
                FleetDiscountAmount = fleetDollarDiscount,
                FleetDiscountPercent = fleetPercentageDiscount,
                FleetTaxExempt = fleetTaxExempt,
                CustomerProfile = appliedCustomerProfile,
                ShadowContextTouched = payload.OriginServerOrderId is > 0 || payload.ShadowContextTouched,
                UpdatedUtc = DateTimeOffset.UtcNow
            };
            payload = OfflineShadowEvidencePolicy.Touch(payload, "context");
            // Only a negative vehicle id with a scope is resolved, and the resolved value replaces
            // the id before saving.
            if (payload.VehicleId is < 0 && vehicleScope is not null)
            {
                payload = payload with
                {
                    VehicleId = await ResolveAcknowledgedVehicleForContextAsync(
                        connection,
                        payload,
                        payload.VehicleId.Value,
                        vehicleScope,
                        cancellationToken).ConfigureAwait(false)
                };
            }
            // The save is keyed by the absolute order id, so -12 and 12 both write order 12, while
            // the load above used orderId as passed.
            await SaveOfflineOrderPayloadAsync(connection, Math.Abs(orderId), payload, cancellationToken).ConfigureAwait(false);

            // Only the local id, order number, recomputed total and the "Order updated." message
            // carry data; the remaining fields are empty, null or false.
            return new OrderCreateResult(
                payload.LocalOrderId,
                payload.OrderNumber,
                OfflineOrderTotal(payload),
                null,
                "Order updated.",
                "",
                null,
                "",
                false,
                null,
                false,
                false);
        }
        finally { gate.Release(); }
    }
}
