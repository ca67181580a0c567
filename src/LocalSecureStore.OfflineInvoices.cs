/*
 * Keeps the offline side of the local SQLite store: it picks cached API responses to refresh,
 * mirrors server fleet accounts into a local table without overwriting unsynced local edits, and
 * edits or closes offline invoices. Both public methods hold the shared gate for their whole body,
 * open their own connection, load the order payload, change it, save it back under the absolute
 * order id and record a sync event so a later replay can send the change to the server. The static
 * helpers take a connection or transaction from their caller and commit nothing themselves.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    /// <summary>
    /// Returns at most limit distinct (action, profile key) pairs from response_cache, newest
    /// first, each of which should be refetched for the device profile of normalizedBaseUrl; a
    /// limit of zero or less returns an empty array because the read loop stops before its first
    /// row.
    /// </summary>
    private async Task<CachedResponseRefreshTarget[]> ReadCachedResponseRefreshTargetsAsync(
        SqliteConnection connection,
        string normalizedBaseUrl,
        int limit,
        CancellationToken cancellationToken)
    {
        // Only actions whose cache area is in this set count as refresh targets.
        HashSet<string> expandedAreas = ["dispatch", "intake", "invoices", "inventory", "timeclock"];
        // Shared filter appended to the WHERE clause: instr finds the seven-character token
        // "error" with its quotes, and the +8 offset skips that token and one more character, so
        // the four characters that follow must read null; rows whose error code contains 401, 403,
        // unauth or forbidden in any letter case are left out as well.
        var unsafeWhereSql = """
            AND substr(
                    response_json,
                    instr(response_json, '"error"') + 8,
                    4
                ) = 'null'
            AND LOWER(COALESCE(json_extract(response_json, '$.error.code'), '')) NOT IN ('401', '403')
            AND LOWER(COALESCE(json_extract(response_json, '$.error.code'), '')) NOT LIKE '%unauth%'
            AND LOWER(COALESCE(json_extract(response_json, '$.error.code'), '')) NOT LIKE '%forbidden%'
            """;

        var targets = new List<CachedResponseRefreshTarget>();
        // Holds profile::action keys so the same action under the same profile is added once, even
        // when the cache has several rows for it.
        var seen = new HashSet<string>();
        async Task AddMatchingAsync(string whereSql, string profileValue)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = $"""
                SELECT action, profile_key
                  FROM response_cache
                 WHERE {whereSql}
                 ORDER BY created_utc DESC
                 LIMIT $scanLimit
                """;
            command.Parameters.AddWithValue("$profileValue", profileValue);
            command.Parameters.AddWithValue("$scanLimit", Math.Max(limit * 4, limit));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (targets.Count < limit && await reader.ReadAsync(cancellationToken))
            {
                var action = reader.GetString(0);
                var effectiveProfileKey = reader.GetString(1);
                var area = CacheAreaForAction(action);
                if (area.Length == 0 || !expandedAreas.Contains(area)) continue;
                var key = effectiveProfileKey + "::" + action;
                if (seen.Add(key)) targets.Add(new CachedResponseRefreshTarget(action, effectiveProfileKey));
            }
        }

        if (expandedAreas.Contains("timeclock"))
        {
            // Matches drivers_getall actions in any case whose request mentions tech_required or
            // task_status; a null request_json is treated as empty and so never matches.
            var timeclockWhereSql = """
                instr(LOWER(action), 'drivers_getall') > 0
                AND (instr(COALESCE(request_json, ''), 'tech_required') > 0 OR instr(COALESCE(request_json, ''), 'task_status') > 0)
                """ + unsafeWhereSql;
            await using var command = connection.CreateCommand();
            command.CommandText = $"""
                SELECT action, profile_key
                  FROM response_cache
                 WHERE profile_key = $profileValue
                   AND {timeclockWhereSql}
                 ORDER BY created_utc DESC
                 LIMIT $scanLimit
                """;
            // Only rows stored under the device profile key for this base URL are read.
            command.Parameters.AddWithValue("$profileValue", DeviceApiProfileKey(normalizedBaseUrl));
            // Reads four times as many rows as needed, so duplicates that get skipped can still
            // fill the limit: limit 25 scans 100 rows. If limit * 4 wraps negative for a very
            // large limit, Math.Max falls back to limit itself.
            command.Parameters.AddWithValue("$scanLimit", Math.Max(limit * 4, limit));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // Stops reading as soon as the limit is reached, even if rows remain in the scan
            // window.
            while (targets.Count < limit && await reader.ReadAsync(cancellationToken))
            {
                // The action is trimmed before the dedupe key is built, so actions that differ
                // only by surrounding whitespace collapse into one target.
                var action = reader.GetString(0).Trim();
                var effectiveProfileKey = reader.GetString(1);
                var key = effectiveProfileKey + "::" + action;
                if (seen.Add(key)) targets.Add(new CachedResponseRefreshTarget(action, effectiveProfileKey));
            }
        }

        return [.. targets];
    }

    /// <summary>
    /// Builds a predicate that finds a different, already saved vehicle with the same plate and
    /// state. Only the vehicle side is trimmed and normalized, with a missing state defaulting to
    /// MI, so callers must pass plate already trimmed and state already normalized. Vehicles with
    /// an id of zero or less never match.
    /// </summary>
    private static Func<VehicleSummary, bool> OtherVehicleWithPlate(int targetVehicleId, string plate, string state) =>
        vehicle => vehicle.Id > 0
            && vehicle.Id != targetVehicleId
            && string.Equals(vehicle.Plate?.Trim(), plate, StringComparison.OrdinalIgnoreCase)
            && string.Equals(VehicleIdentityPolicy.NormalizeUsState(vehicle.PlateState, "MI"), state, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Applies a server delta of fleet accounts inside the caller's transaction: deletions first,
    /// then upserts. Rows still marked pending_sync = 1 are never deleted or overwritten here, so
    /// local edits that have not synced survive the refresh.
    /// </summary>
    private static async Task ReplaceFleetAccountsAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<FleetAccountSummary> upserts,
        IReadOnlyList<long> deletedIds,
        CancellationToken cancellationToken = default)
    {
        foreach (var id in deletedIds)
        {
            // A server id outside the int range throws OverflowException, which aborts the rest of
            // the delta inside the open transaction.
            var serverId = checked((int)id);
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "DELETE FROM local_fleet_accounts WHERE server_id = $accountId AND pending_sync = 0";
            command.Parameters.AddWithValue("$accountId", serverId);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // Rows without a positive server id are skipped.
        foreach (var row in upserts.Where(row => row.Id > 0))
        {
            // A blank client key falls back to a stable server-based key, for example id 42 gives
            // "server-42", so repeated refreshes upsert the same row.
            var clientKey = string.IsNullOrWhiteSpace(row.ClientKey)
                ? "server-" + row.Id.ToString(CultureInfo.InvariantCulture)
                : row.ClientKey.Trim();
            await using (var pending = connection.CreateCommand())
            {
                pending.Transaction = transaction;
                pending.CommandText = """
                    SELECT 1
                      FROM local_fleet_accounts
                     WHERE server_id = $serverId
                       AND client_key <> $clientKey
                       AND pending_sync = 1
                     LIMIT 1
                    """;
                pending.Parameters.AddWithValue("$serverId", row.Id);
                pending.Parameters.AddWithValue("$clientKey", clientKey);
                // Another row for this server id holds a pending local edit under a different
                // client key, so the server copy is skipped entirely rather than stored as a
                // second row beside that edit.
                if (await pending.ExecuteScalarAsync(cancellationToken) != null)
                {
                    continue;
                }
            }
            // Removes synced rows for this server id that sit under another client key, so after
            // the upsert one synced row per server id remains.
            await using (var cleanup = connection.CreateCommand())
            {
                cleanup.Transaction = transaction;
                cleanup.CommandText = """
                    DELETE FROM local_fleet_accounts
                     WHERE server_id = $serverId
                       AND client_key <> $clientKey
                       AND pending_sync = 0
                    """;
                cleanup.Parameters.AddWithValue("$serverId", row.Id);
                cleanup.Parameters.AddWithValue("$clientKey", clientKey);
                await cleanup.ExecuteNonQueryAsync(cancellationToken);
            }
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Upserts on client_key and marks the row as synced with no error; created_utc is left
            // out of the update list, so an existing row keeps its first creation time.
            command.CommandText = """
                INSERT INTO local_fleet_accounts (
                    client_key, server_id, name, contact, customer_id, balance,
                    profile_json, pending_sync, last_error, created_utc, updated_utc
                )
                VALUES ($clientKey, $serverId, $name, $contact, $customerId, $balance,
                        $profileJson, 0, '', $createdUtc, $updatedUtc)
                ON CONFLICT(client_key) DO UPDATE SET
                    server_id = excluded.server_id,
                    name = excluded.name,
                    contact = excluded.contact,
                    customer_id = excluded.customer_id,
                    balance = excluded.balance,
                    profile_json = excluded.profile_json,
                    pending_sync = 0,
                    last_error = '',
                    updated_utc = excluded.updated_utc
                """;
            command.Parameters.AddWithValue("$clientKey", clientKey);
            command.Parameters.AddWithValue("$serverId", row.Id);
            // Names are stored trimmed and upper-cased in invariant culture.
            command.Parameters.AddWithValue("$name", row.Name.Trim().ToUpperInvariant());
            command.Parameters.AddWithValue("$contact", row.Contact.Trim());
            command.Parameters.AddWithValue("$customerId", row.CustomerId);
            command.Parameters.AddWithValue("$balance", row.Balance);
            // When the server sends no profile, a minimal one is built from the name and contact
            // so profile_json is never empty.
            command.Parameters.AddWithValue("$profileJson", JsonSerializer.Serialize(row.Profile ?? new FleetAccountProfile(string.Empty, row.Name, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, row.Contact, string.Empty, string.Empty, string.Empty)));
            command.Parameters.AddWithValue("$createdUtc", UtcNow());
            command.Parameters.AddWithValue("$updatedUtc", UtcNow());
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Sets or clears the fleet account and vehicle on an open offline invoice. Vehicle data is
    /// copied in only when both vehicleId and odometer are positive and clearVehicle is false;
    /// otherwise the vehicle fields stay as they were.
    /// </summary>
    public async Task<OrderCreateResult> ApplyOfflineInvoiceAccountAssignmentAsync(
        int orderId,
        bool updateFleetAccount,
        int? fleetAccountId,
        int? customerId,
        bool clearVehicle,
        int? vehicleId,
        int? odometer,
        CancellationToken cancellationToken = default)
    {
        // The gate serializes every store operation that takes it, so the load-change-save below
        // cannot interleave with another write to the same payload.
        await gate.WaitAsync(cancellationToken, nameof(ApplyOfflineInvoiceAccountAssignmentAsync));
        try
        {
            await using var connection = OpenConnection();
            var order = await LoadOfflineOrderPayloadAsync(connection, orderId, cancellationToken)
                ?? throw new InvalidOperationException("Offline order was not found.");
            // Closed invoices are refused before anything is changed or saved.
            if (string.Equals(order.Status, "closed", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Closed offline invoices are read-only.");
            if (updateFleetAccount)
            {
                if (fleetAccountId.GetValueOrDefault() <= 0)
                    throw new InvalidOperationException("Fleet account is required.");
                await using var command = connection.CreateCommand();
                // The account must already be in the local cache; there is no server call here.
                command.CommandText = "SELECT name, contact, customer_id, profile_json FROM local_fleet_accounts WHERE server_id = $serverId LIMIT 1";
                command.Parameters.AddWithValue("$serverId", fleetAccountId.Value);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                if (!await reader.ReadAsync(cancellationToken))
                    throw new InvalidOperationException("Fleet account is not cached locally.");
                var accountName = reader.GetString(0);
                var phone = reader.GetString(1);
                var linkedCustomerId = reader.IsDBNull(2) ? (int?)null : reader.GetInt32(2);
                order.FleetAccountId = fleetAccountId;
                order.FleetAccountName = accountName;
                order.ManualFleetName = accountName;
                // The raw profile_json text of the cached account is copied into the manual fleet
                // notes.
                order.ManualFleetNotes = reader.IsDBNull(3) ? "" : reader.GetString(3);
                order.AttentionPhone = phone;
                order.AttentionBullet = BuildAttentionBullet(accountName, phone, "Billing", order.VehicleDisplayName, order.VehiclePlate, order.VehicleInk);
                // An explicit customerId wins over the account's linked customer: customerId null
                // with linked id 7 gives 7, while customerId 3 with linked id 7 gives 3. With
                // neither, only a blank customer name is filled from the account name.
                if (customerId is > 0 || linkedCustomerId is > 0)
                {
                    order.CustomerMode = "existing";
                    order = order with { CustomerId = customerId is > 0 ? customerId : linkedCustomerId };
                }
                else if (string.IsNullOrWhiteSpace(order.CustomerName))
                    order.CustomerName = accountName;
                // On Roadside orders assigned to a vendor for billing, the assignment label
                // follows the new account name.
                if (string.Equals(order.Channel, "Roadside", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(order.JacksAssignedType, "vendor", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(order.JacksAssignedDestination, "billing", StringComparison.OrdinalIgnoreCase))
                    order.JacksAssignedLabel = accountName;
            }
            else
            {
                order.FleetAccountId = null;
                order.FleetAccountName = "";
                order.ManualFleetName = "";
                order.ManualFleetNotes = "";
                // Removing the account also drops a Roadside billing assignment, since that
                // assignment pointed at the account being removed.
                if (string.Equals(order.Channel, "Roadside", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(order.JacksAssignedDestination, "billing", StringComparison.OrdinalIgnoreCase))
                {
                    order.JacksAssignedType = "";
                    order.JacksAssignedDestination = "";
                    order.JacksAssignedLabel = "";
                }
            }

            if (clearVehicle)
            {
                order.VehicleId = null;
                order.VehicleDisplayName = "";
                order.VehiclePlate = "";
                order.VehiclePlateState = "";
                order.VehicleLicense = "";
                order.VehicleVin = "";
                order.VehicleInk = "";
                order.VinToCreate = "";
                order.TimeTaken = "";
                // When a bullet longer than ten characters exists, it is rebuilt without vehicle
                // details, reusing as its label the text from the second character up to the first
                // hyphen of the old bullet.
                if (order.AttentionBullet is { Length: > 10 })
                    order.AttentionBullet = BuildAttentionBullet(order.FleetAccountName, order.AttentionPhone, order.AttentionBullet[1..].Split('-', 2)[0], "", "", "");
            }
            else if (vehicleId is > 0 && odometer is > 0)
            {
                await using var command = connection.CreateCommand();
                // Like the account, the vehicle must already be cached locally, or the call throws
                // and nothing is saved.
                command.CommandText = "SELECT display_name, plate, plate_state, license_number, vin, ink, odometer FROM local_vehicles WHERE server_id = $serverId LIMIT 1";
                command.Parameters.AddWithValue("$serverId", vehicleId.Value);
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                if (!await reader.ReadAsync(cancellationToken))
                    throw new InvalidOperationException("Vehicle is not cached locally.");
                order.VehicleId = vehicleId;
                order.VehicleDisplayName = reader.IsDBNull(0) ? "" : reader.GetString(0);
                order.VehiclePlate = reader.IsDBNull(1) ? "" : reader.GetString(1);
                order.VehiclePlateState = reader.IsDBNull(2) ? "" : reader.GetString(2);
                order.VehicleLicense = reader.IsDBNull(3) ? "" : reader.GetString(3);
                order.VehicleVin = reader.IsDBNull(4) ? "" : reader.GetString(4);
                order.VehicleInk = reader.IsDBNull(5) ? "" : reader.GetString(5);
                order.VinToCreate = "";
                // The odometer is stored in TimeTaken as an invariant-culture string, for example
                // 123456 becomes "123456".
                order.TimeTaken = odometer.Value.ToString(CultureInfo.InvariantCulture);
            }
            order.UpdatedUtc = DateTimeOffset.UtcNow;
            // Saved under the absolute id, so a negative id such as -12 writes to row 12.
            await SaveOfflineOrderPayloadAsync(connection, Math.Abs(orderId), order, cancellationToken);
            // The sync event names the order only by its local key; the replay reads the saved
            // payload for the details.
            await RecordSyncEventAsync(connection, "offline_invoice_account_assignment", new { local_order_key = order.LocalOrderKey }, cancellationToken);
            // Success carries the recalculated offline total and no server order id.
            return new OrderCreateResult(order.LocalOrderId, order.OrderNumber, OfflineOrderTotal(order), null, "Invoice updated.", "", null, "", false, null);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Closes an open local order with its payment lines and staff; the replay sends the closed
    /// order to the server with these lines.
    /// </summary>
    public async Task<PaymentResult> CloseOfflineOrderAsync(
        int orderId,
        IReadOnlyList<PaymentLineRequest> payments,
        OrderStaffAssignment? staff,
        CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken, nameof(CloseOfflineOrderAsync));
        try
        {
            await using var connection = OpenConnection();
            var order = await LoadOfflineOrderPayloadAsync(connection, orderId, cancellationToken)
                ?? throw new InvalidOperationException("Offline order was not found.");
            // Any status other than open, in any letter case, is refused, so closing the same
            // order twice fails the second time.
            if (!string.Equals(order.Status, "open", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The order is no longer open.");
            var now = DateTimeOffset.UtcNow;
            // The first payment line supplies the order-level method and reference, which stay
            // empty when payments is empty; a null staff assignment, or a null field inside it,
            // keeps the order's existing cashier and pit staff.
            var closed = order with
            {
                Status = "closed",
                PaymentMethod = payments.FirstOrDefault()?.PaymentMethod ?? "",
                PaymentReference = payments.FirstOrDefault()?.Reference ?? "",
                PaymentLines = payments.ToArray(),
                CashierUserId = staff?.CashierUserId ?? order.CashierUserId,
                CashierName = staff?.CashierName ?? order.CashierName,
                PitUserId = staff?.PitUserId ?? order.PitUserId,
                PitName = staff?.PitName ?? order.PitName,
                ClosedAtUtc = now,
                UpdatedUtc = now
            };
            await SaveOfflineOrderPayloadAsync(connection, Math.Abs(orderId), closed, cancellationToken);
            await RecordSyncEventAsync(connection, "offline_order_closed", new { closed.LocalOrderKey }, cancellationToken);
            // The result reports success once the sale is saved locally; the server sees it only
            // after the recorded event is replayed.
            return new PaymentResult(true, "Sale saved on this workstation. It syncs when the server is back.", OfflineOrderTotal(closed), closed.PaymentMethod, closed.PaymentReference, ClosedAtUtc: now);
        }
        finally
        {
            gate.Release();
        }
    }
}
