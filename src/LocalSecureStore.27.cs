/*
 * Two members of the store's partial class. The first reloads a saved offline order, rewrites its
 * customer, vehicle and fleet-discount fields, and saves it back. The second writes an encrypted
 * response into the SQLite response_cache table with an expiry time. Both wait on the shared gate
 * before opening a connection and release it in finally.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using MelreVo.AddressIntegrity;
using MelreVo.BusinessPosture;
using MelreVo.BusinessPosture.Cloud;
using MelreVo.BusinessPosture.CloudCommerce;
using MelreVo.BusinessPosture.CloudQuarantine;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    /// <summary>
    /// Returns the order's local id, order number and recomputed total. Throws
    /// InvalidOperationException when no offline payload loads for orderId. The fleet fields start
    /// from the payload's current values and are replaced only when updateFleetAccount is true.
    /// </summary>
    public async Task<OrderCreateResult> AttachOfflineOrderContextAsync(
        int orderId,
        bool updateFleetAccount,
        int? fleetAccountId,
        int? customerId,
        bool clearVehicle,
        int? vehicleId,
        int? odometer,
        CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken, "AttachOfflineOrderContextAsync");
        try
        {
            await using var connection = OpenConnection();
            var payload = await LoadOfflineOrderPayloadAsync(connection, orderId, cancellationToken)
                ?? throw new InvalidOperationException("Offline order was not found.");
            var fleetClientKey = payload.FleetAccountClientKey;
            var fleetName = payload.FleetAccountName;
            var fleetAmount = payload.FleetDiscountAmount;
            var fleetPercent = payload.FleetDiscountPercent;
            var fleetTaxExempt = payload.FleetTaxExempt;

            if (updateFleetAccount)
            {
                // Both positive server ids and negative local ids take this branch; null or 0
                // falls to the else branch, which clears the fleet context.
                if (fleetAccountId is not null and not 0)
                {
                    await using var groupCommand = connection.CreateCommand();
                    groupCommand.CommandText = """
SELECT local_id, client_key, server_id, name, contact, customer_id, balance, pending_sync, profile_json
  FROM local_fleet_accounts
 WHERE server_id = $accountId OR local_id = $localId
 LIMIT 1
""";
                    groupCommand.Parameters.AddWithValue("$accountId", fleetAccountId.Value);
                    // A negative id is looked up as a local id, so -7 matches local_id 7. A
                    // non-negative id passes -1 as $localId and is matched through server_id.
                    groupCommand.Parameters.AddWithValue("$localId", fleetAccountId.Value < 0 ? -fleetAccountId.Value : -1);
                    await using var groupReader = await groupCommand.ExecuteReaderAsync(cancellationToken);
                    var account = await groupReader.ReadAsync(cancellationToken) ? ReadFleetAccount(groupReader) : null;
                    // When no row is found, account is null and every fleet field falls back to
                    // empty, zero or false, the same result as clearing.
                    fleetClientKey = account?.ClientKey ?? "";
                    fleetName = account?.Name ?? "";
                    // Discounts are clamped: the dollar amount is at least 0, and the percentage
                    // stays within 0–100, so 150 becomes 100 and -5 becomes 0.
                    fleetAmount = Math.Max(0m, account?.Profile?.DollarDiscount ?? 0m);
                    fleetPercent = Math.Min(100m, Math.Max(0m, account?.Profile?.PercentageDiscount ?? 0m));
                    fleetTaxExempt = account?.Profile?.TaxExempt == true;
                }
                else
                {
                    fleetClientKey = "";
                    fleetName = "";
                    fleetAmount = 0m;
                    fleetPercent = 0m;
                    fleetTaxExempt = false;
                }
            }

            // clearVehicle wins over vehicleId and odometer, turning the order into "Quick Sale"
            // with a blank plate and VIN. Otherwise null arguments keep the payload's values. A
            // positive customerId marks the order as not walk-in. FleetAccountId is stored as
            // passed, including 0 or a negative local id.
            payload = payload with
            {
                CustomerId = customerId ?? payload.CustomerId,
                VehicleId = clearVehicle ? null : vehicleId ?? payload.VehicleId,
                Vehicle = clearVehicle ? "Quick Sale" : payload.Vehicle,
                Plate = clearVehicle ? "" : payload.Plate,
                Vin = clearVehicle ? "" : payload.Vin,
                Odometer = clearVehicle ? null : odometer ?? payload.Odometer,
                IsWalkIn = customerId is > 0 ? false : payload.IsWalkIn,
                FleetAccountId = updateFleetAccount ? fleetAccountId : payload.FleetAccountId,
                FleetAccountClientKey = fleetClientKey,
                FleetAccountName = fleetName,
                FleetDiscountAmount = fleetAmount,
                FleetDiscountPercent = fleetPercent,
                FleetTaxExempt = fleetTaxExempt,
                UpdatedUtc = DateTimeOffset.UtcNow
            };
            // The payload is saved under the absolute value of orderId, so an orderId of -12 is
            // written with key 12.
            await SaveOfflineOrderPayloadAsync(connection, Math.Abs(orderId), payload, cancellationToken);
            return new OrderCreateResult(
                payload.LocalOrderId,
                payload.OrderNumber,
                OfflineOrderTotal(payload),
                null,
                "Offline order context updated.",
                "",
                null,
                "",
                false,
                null);
        }
        finally
        {
            // Releasing in finally keeps the gate from staying held when the not-found exception
            // or a database error is thrown.
            gate.Release();
        }
    }

    /// <summary>
    /// Returns true only when an entry is inserted or overwritten. It returns false for
    /// non-cacheable actions, stale vehicle decodes, and unchanged content. The expiry is the
    /// creation time plus ttl.
    /// </summary>
    public async Task<bool> CacheResponseAsync(string action, string? profileKey, string json, TimeSpan ttl, long? expectedIdentityRevision = null, CancellationToken cancellationToken = default)
    {
        if (!IsCacheableAction(action))
        {
            return false;
        }

        var createdUtc = DateTimeOffset.UtcNow;
        var cacheKey = CacheKey(action, profileKey);
        await gate.WaitAsync(cancellationToken, "CacheResponseAsync");
        try
        {
            // A decode_vehicle response produced for an older identity revision is discarded. When
            // expectedIdentityRevision is null, no revision check is made.
            if (action.StartsWith("decode_vehicle", StringComparison.OrdinalIgnoreCase)
                && expectedIdentityRevision is { } expectedVehicleRevision
                && expectedVehicleRevision != VehicleIdentityRevision)
            {
                return false;
            }

            await using var connection = OpenConnection();
            await using var selectCommand = connection.CreateCommand();
            selectCommand.CommandText = "SELECT encrypted_json FROM response_cache WHERE cache_key = $key";
            selectCommand.Parameters.AddWithValue("$key", cacheKey);
            // Only product actions read the stored entry; for any other action, null is what
            // SameContent compares with the new json.
            var existing = NativeProductRefreshPolicy.IsProductAction(action)
                ? await selectCommand.ExecuteScalarAsync(cancellationToken) as string
                : null;
            if (NativeProductRefreshPolicy.SameContent(
                existing is null ? null : Unprotect(existing),
                json))
            {
                // For unchanged content, only created_utc and expires_utc are refreshed, the
                // stored ciphertext is kept, and the call still reports false.
                await using var touch = connection.CreateCommand();
                touch.CommandText = "UPDATE response_cache SET created_utc = $created, expires_utc = $expires WHERE cache_key = $key";
                touch.Parameters.AddWithValue("$created", createdUtc.ToString("O", CultureInfo.InvariantCulture));
                touch.Parameters.AddWithValue("$expires", createdUtc.Add(ttl).ToString("O", CultureInfo.InvariantCulture));
                touch.Parameters.AddWithValue("$key", cacheKey);
                await touch.ExecuteNonQueryAsync(cancellationToken);
                return false;
            }

            await using var command = connection.CreateCommand();
            // This upsert is keyed on cache_key, so an existing row has its profile, action,
            // payload and both timestamps replaced.
            command.CommandText = """
INSERT INTO response_cache (cache_key, profile_key, action, encrypted_json, created_utc, expires_utc)
VALUES ($cacheKey, $profileKey, $action, $json, $createdUtc, $expiresUtc)
ON CONFLICT(cache_key) DO UPDATE SET
    profile_key = excluded.profile_key,
    action = excluded.action,
    encrypted_json = excluded.encrypted_json,
    created_utc = excluded.created_utc,
    expires_utc = excluded.expires_utc
""";
            command.Parameters.AddWithValue("$cacheKey", cacheKey);
            command.Parameters.AddWithValue("$profileKey", profileKey);
            command.Parameters.AddWithValue("$action", action);
            // The JSON is stored in protected form; the comparison above reads it back through
            // Unprotect.
            command.Parameters.AddWithValue("$json", Protect(json));
            // Timestamps are written as round-trip "O" strings with the invariant culture.
            command.Parameters.AddWithValue("$createdUtc", createdUtc.ToString("O", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$expiresUtc", createdUtc.Add(ttl).ToString("O", CultureInfo.InvariantCulture));
            await command.ExecuteNonQueryAsync(cancellationToken);
            return true;
        }
        finally
        {
            gate.Release();
        }
    }
}
