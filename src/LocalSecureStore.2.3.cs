/*
 * Reads from and writes to a local SQLite store whose stored payloads pass through Protect and
 * Unprotect. The two methods that query the database directly wait on the shared gate first and
 * release it in a finally block, so their queries and writes do not overlap. One scans a scope's
 * decrypted offline snapshot for other saved vehicles with the same plate and state. Another maps
 * a stored offline order's items into invoice lines. A third returns the device identity from a
 * single-row registration table, and generates and saves a new one when the row is missing or
 * invalid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    /// <summary>
    /// Returns vehicles other than targetVehicleId that share the plate and state, sorted by Id.
    /// </summary>
    public async Task<IReadOnlyList<VehicleSummary>> FindSavedVehiclePlateConflictsAsync(string scopeKey, int targetVehicleId, string plate, string state, CancellationToken cancellationToken = default)
    {
        scopeKey = NormalizeScopeKey(scopeKey);
        // Stored plates are only trimmed, but the comparison ignores case, so " abc123 " here
        // still matches a stored "ABC123".
        plate = plate.Trim().ToUpperInvariant();
        // Stored vehicle states go through the same normalization with the same "MI" default, so
        // both sides of the comparison follow one rule.
        state = VehicleIdentityPolicy.NormalizeUsState(state, "MI");
        // Blank input or a non-positive target id returns an empty result without taking the gate
        // or opening a connection.
        if (scopeKey.Length == 0 || targetVehicleId <= 0 || plate.Length == 0 || state.Length == 0)
        {
            return Array.Empty<VehicleSummary>();
        }

        await gate.WaitAsync(cancellationToken, "FindSavedVehiclePlateConflictsAsync");
        try
        {
            await using SqliteConnection connection = OpenConnection();
            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "SELECT encrypted_json FROM offline_snapshots WHERE scope_key = $scopeKey";
            command.Parameters.AddWithValue("$scopeKey", scopeKey);
            object value = await command.ExecuteScalarAsync(cancellationToken);
            // No snapshot row for this scope means there is nothing to conflict with.
            if (value == null)
            {
                return Array.Empty<VehicleSummary>();
            }

            JsonSerializerOptions options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            NativeSyncSnapshot snapshot = JsonSerializer.Deserialize<NativeSyncSnapshot>(Unprotect(value.ToString() ?? ""), options);
            // If deserialization yields null, conflicts stays null and the method returns an empty
            // array.
            VehicleSummary[] conflicts = snapshot?.Vehicles
                .Where(vehicle => vehicle.Id != targetVehicleId
                    && string.Equals((vehicle.Plate ?? "").Trim(), plate, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(VehicleIdentityPolicy.NormalizeUsState(vehicle.State, "MI"), state, StringComparison.OrdinalIgnoreCase))
                .OrderBy(vehicle => vehicle.Id)
                .ToArray();
            return conflicts ?? Array.Empty<VehicleSummary>();
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<IReadOnlyList<InvoiceLine>> LoadOfflineOrderLinesAsync(int orderId, CancellationToken cancellationToken = default)
    {
        OfflineOrderPayload order = await LoadOfflineOrderAsync(orderId, cancellationToken);
        // Each item's LocalItemId goes into ServerItemId and its Price into UnitPrice, and the
        // other fields copy across by name. A missing order yields an empty list.
        InvoiceLine[] lines = order?.Items
            .Select(item => new InvoiceLine
            {
                ServerItemId = item.LocalItemId,
                Category = item.Category,
                Name = item.Name,
                ReceiptLabel = item.ReceiptLabel,
                Quantity = item.Quantity,
                UnitPrice = item.Price,
                Taxable = item.Taxable,
                QuantityLocked = item.QuantityLocked,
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
            })
            .ToArray();
        return lines ?? Array.Empty<InvoiceLine>();
    }

    public async Task<DeviceIdentity> GetOrCreateDeviceIdentityAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken, "GetOrCreateDeviceIdentityAsync");
        try
        {
            await using SqliteConnection connection = OpenConnection();
            await using SqliteCommand command = connection.CreateCommand();
            // Registration lives in the single row with id 1.
            command.CommandText = "SELECT device_id, encrypted_device_secret FROM device_registration WHERE id = 1 LIMIT 1";
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
            if (await reader.ReadAsync(cancellationToken))
            {
                string deviceId = reader.GetString(0);
                string secret = Unprotect(reader.GetString(1));
                // A stored identity is reused only when device_id parses as a GUID and the
                // decrypted secret is at least 32 characters. Anything else falls through to
                // regeneration.
                if (Guid.TryParse(deviceId, out _) && secret.Length >= 32)
                {
                    return new DeviceIdentity(deviceId, secret);
                }
            }

            // Closes the reader before the insert runs on the same connection.
            await reader.DisposeAsync();
            // The secret is 32 random bytes written as 64 lowercase hex characters, so it passes
            // the length check on later reads.
            DeviceIdentity identity = new DeviceIdentity(Guid.NewGuid().ToString("D"), Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant());
            await using SqliteCommand insert = connection.CreateCommand();
            // Upserts row 1. Replacing an existing row also resets the registration flags, ids,
            // names, generation and offline validity to empty defaults.
            insert.CommandText = "INSERT INTO device_registration (id, device_id, encrypted_device_secret, updated_utc)\nVALUES (1, $deviceId, $secret, $updatedUtc)\nON CONFLICT(id) DO UPDATE SET device_id = excluded.device_id, encrypted_device_secret = excluded.encrypted_device_secret,\n    is_registered = 0, registration_exempt = 0, first_setup_pending = 0, business_id = 0, location_id = 0, business_name = '', location_name = '',\n    registration_generation = 0, offline_valid_until = '', updated_utc = excluded.updated_utc";
            insert.Parameters.AddWithValue("$deviceId", identity.DeviceId);
            // Only the protected form of the secret is stored, while the caller receives the plain
            // value.
            insert.Parameters.AddWithValue("$secret", Protect(identity.DeviceSecret));
            insert.Parameters.AddWithValue("$updatedUtc", UtcNow());
            await insert.ExecuteNonQueryAsync(cancellationToken);
            return identity;
        }
        finally
        {
            gate.Release();
        }
    }
}
