/*
 * Reads and deletes local SQLite state used to reconcile vehicle and order data. The three
 * database methods each wait on the shared gate, open their own connection and release the gate in
 * finally, so they never overlap with other gated store calls. Discarding a vehicle creation
 * intent first checks the stored intent inside a transaction, then deletes it only if it is still
 * unacknowledged and matches. Plate conflicts are found by decrypting the scope's saved snapshot
 * and filtering its vehicles in memory. Order lines are mapped from a stored offline order's
 * items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    public async Task<bool> DiscardRejectedVehicleCreationAsync(
        VehicleCreationIntentScope scope,
        string operationKey,
        string orderKey,
        string expectedRequestJson,
        CancellationToken cancellationToken = default)
    {
        var scopeHash = VehicleIntentScopeHash(scope);
        await gate.WaitAsync(cancellationToken, "DiscardRejectedVehicleCreationAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            var intent = await ReadVehicleIntentAsync(connection, transaction, scopeHash, operationKey, cancellationToken);
            // A missing intent, a different order key, a changed prepared request or an
            // acknowledged vehicle id means the row is not the rejected request the caller holds,
            // so it is kept.
            if (intent is null
                || intent.OrderKey != orderKey
                || intent.PreparedRequestJson != expectedRequestJson
                || intent.AcknowledgedVehicleId.HasValue)
            {
                // The transaction is disposed uncommitted here, but nothing has been written by
                // this point.
                return false;
            }

            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The delete repeats the checks in SQL, matching the hash of the expected JSON against
            // prepared_hash and requiring a null acknowledgement. It removes only the row
            // validated above.
            command.CommandText = "DELETE FROM vehicle_creation_intents WHERE scope_hash = $scope AND operation_key = $key AND prepared_hash = $prepared AND acknowledged_vehicle_id IS NULL";
            command.Parameters.AddWithValue("$scope", scopeHash);
            command.Parameters.AddWithValue("$key", operationKey);
            command.Parameters.AddWithValue("$prepared", VehicleIntentHash(expectedRequestJson));
            // The result is true only when exactly one row was deleted. The commit runs either
            // way.
            var removed = await command.ExecuteNonQueryAsync(cancellationToken) == 1;
            await transaction.CommitAsync(cancellationToken);
            return removed;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<int?> FindAuthoritativeLocalOrderIdAsync(
        int serverOrderId,
        VehicleCreationIntentScope scope,
        CancellationToken cancellationToken = default)
    {
        // Zero and negative server ids return null without touching the database.
        if (serverOrderId <= 0)
        {
            return null;
        }

        var scopeHash = VehicleIntentScopeHash(scope);
        await gate.WaitAsync(cancellationToken, "FindAuthoritativeLocalOrderIdAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            // Local order ids are stored negated: a local_order_id of -7 joins offline_orders row
            // 7. That row's local_order_key must also match, so a mapping whose order row is gone
            // or has another key yields nothing. The negative value is what gets returned.
            command.CommandText = "SELECT m.local_order_id FROM local_authoritative_order_maps m\nJOIN offline_orders o ON o.id = -m.local_order_id AND o.local_order_key = m.local_order_key\nWHERE m.scope_hash=$scope AND m.server_order_id=$server\nLIMIT 1";
            command.Parameters.AddWithValue("$scope", scopeHash);
            command.Parameters.AddWithValue("$server", serverOrderId);
            var value = await command.ExecuteScalarAsync(cancellationToken);
            return value is null || value is DBNull ? null : Convert.ToInt32(value);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<IReadOnlyList<VehicleSummary>> FindSavedVehiclePlateConflictsAsync(
        string scopeKey,
        int targetVehicleId,
        string plate,
        string state,
        CancellationToken cancellationToken = default)
    {
        scopeKey = NormalizeScopeKey(scopeKey);
        // The plate and state are normalized here the same way each saved vehicle is normalized in
        // the filter below.
        plate = plate.Trim().ToUpperInvariant();
        state = VehicleIdentityPolicy.NormalizeUsState(state, "MI");
        // Any input that is empty after normalization, or a non-positive target id, gives an empty
        // list.
        if (scopeKey.Length == 0 || targetVehicleId <= 0 || plate.Length == 0 || state.Length == 0)
        {
            return Array.Empty<VehicleSummary>();
        }

        await gate.WaitAsync(cancellationToken, "FindSavedVehiclePlateConflictsAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT encrypted_json FROM offline_snapshots WHERE scope_key = $scopeKey";
            command.Parameters.AddWithValue("$scopeKey", scopeKey);
            var encrypted = await command.ExecuteScalarAsync(cancellationToken);
            // A scope with no saved snapshot has no conflicts.
            if (encrypted is null)
            {
                return Array.Empty<VehicleSummary>();
            }

            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            // Web defaults match property names case-insensitively when reading the decrypted
            // snapshot JSON.
            var snapshot = JsonSerializer.Deserialize<NativeSyncSnapshot>(Unprotect(encrypted.ToString() ?? ""), options);
            // The target vehicle is excluded, so only other vehicles with the same plate and state
            // count. The results are ordered by id. A null snapshot gives an empty list.
            return snapshot?.Vehicles
                .Where(vehicle => vehicle.Id != targetVehicleId
                    && string.Equals((vehicle.Plate ?? "").Trim(), plate, StringComparison.OrdinalIgnoreCase)
                    && VehicleIdentityPolicy.NormalizeUsState(vehicle.PlateState, "MI") == state)
                .OrderBy(vehicle => vehicle.Id)
                .ToArray() ?? Array.Empty<VehicleSummary>();
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<IReadOnlyList<InvoiceLine>> LoadOfflineOrderLinesAsync(int orderId, CancellationToken cancellationToken = default)
    {
        // A missing offline order yields an empty list.
        var payload = await LoadOfflineOrderAsync(orderId, cancellationToken);
        return payload?.Items.Select(item => new InvoiceLine
        {
            Key = string.IsNullOrWhiteSpace(item.ClientMutationId) ? Guid.NewGuid().ToString("N") : item.ClientMutationId,
            ServerItemId = item.LocalItemId,
            Category = item.Category,
            Name = item.Name,
            ReceiptLabel = item.ReceiptLabel,
            Quantity = item.Quantity,
            UnitPrice = item.Price,
            Taxable = item.Taxable,
            QuantityLocked = item.QuantityLocked,
            PriceLocked = item.PriceLocked,
            PricingMode = item.PricingMode,
            PricingDetail = item.PricingDetail,
            ProductReference = item.ProductReference,
            StockItemId = item.StockItemId,
            PricingBrand = item.PricingBrand,
            OilType = item.OilType,
            Viscosity = item.Viscosity,
            BaseQuarts = item.BaseQuarts,
            BasePrice = item.BasePrice,
            ExtraQuartPrice = item.ExtraQuartPrice
        }).ToArray() ?? Array.Empty<InvoiceLine>();
    }
}
