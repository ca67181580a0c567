/*
 * Attaches a newly selected, not yet synced vehicle to an open offline order and records the
 * matching vehicle creation intent in the same SQLite transaction. Callers are serialized through
 * a shared gate. The intent row's rowid, negated, becomes the vehicle's local id. A repeated call
 * with the same operation key re-persists the stored intent or returns its saved draft. Otherwise
 * it inserts a new intent and stamps the order payload with the draft vehicle.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    public async Task<OfflineVehicleOrderDraft> AttachOfflineVehicleDraftAsync(
        int localOrderId, VehicleSummary vehicle, VehicleCreationIntentScope scope,
        CancellationToken cancellationToken, string operationKey, string customerReference)
    {
        // The order id must be negative and the vehicle must have Id 0 with a display name;
        // anything else is rejected before any lock or database work.
        if (localOrderId >= 0 || vehicle.Id != 0 || string.IsNullOrWhiteSpace(vehicle.DisplayName))
            throw new ArgumentException("A saved local order and a new selected vehicle are required.");
        var scopeHash = VehicleIntentScopeHash(scope);
        // The gate is released in the finally block, so every exit path, including a throw, frees
        // it for the next caller.
        await gate.WaitAsync(cancellationToken, nameof(AttachOfflineVehicleDraftAsync));
        try
        {
            await using var connection = OpenConnection();
            // Every write below happens inside this transaction, so a throw before a commit leaves
            // neither the intent nor the order payload changed.
            await using var transaction = connection.BeginTransaction();
            var before = await LoadOfflineOrderPayloadAsync(connection, localOrderId, cancellationToken, transaction);
            if (before is null) throw new InvalidOperationException("The local order was not found.");
            if (!string.Equals(before.Status, "open", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The order is no longer open.");
            // The key prefers the server id: an origin server order 42 gives "server:42",
            // otherwise "local:" followed by the local order key.
            var orderKey = before.OriginServerOrderId is > 0
                ? "server:" + before.OriginServerOrderId.Value.ToString(CultureInfo.InvariantCulture)
                : "local:" + before.LocalOrderKey;
            ValidateVehicleIntentIdentity(operationKey, orderKey, customerReference);
            // The customer check runs inside the transaction, before any write, so a changed
            // customer stops the attach with nothing saved.
            if (!await OfflineVehicleCustomerMatchesAsync(
                    connection, before, customerReference, cancellationToken))
                throw new InvalidOperationException(
                    "The selected customer changed before the vehicle was saved.");
            // The intent is looked up by scope hash and operation key, the same pair that the
            // UPDATE and INSERT statements below filter on.
            var existing = await ReadVehicleIntentAsync(
                connection, transaction, scopeHash, operationKey, cancellationToken);
            if (existing is not null)
            {
                // When the stored intent belongs to this order and matches the vehicle and
                // customer, it is rewritten with a draft that reuses its existing rowid rather
                // than creating a second intent.
                if (existing.OrderKey == orderKey &&
                    OnlineVehicleIntentMatches(existing, vehicle, customerReference))
                {
                    await using var remain = connection.CreateCommand();
                    remain.Transaction = transaction;
                    remain.CommandText = "SELECT rowid FROM vehicle_creation_intents WHERE scope_hash=$scope AND operation_key=$key";
                    remain.Parameters.AddWithValue("$scope", scopeHash);
                    remain.Parameters.AddWithValue("$key", operationKey);
                    var existingId64 = Convert.ToInt64(
                        await remain.ExecuteScalarAsync(cancellationToken),
                        CultureInfo.InvariantCulture);
                    // The rowid must fit a positive int so that negating it gives a valid negative
                    // local id, for example rowid 7 gives vehicle id -7.
                    if (existingId64 <= 0 || existingId64 > int.MaxValue)
                        throw new InvalidOperationException("No local vehicle identity is available.");
                    var remained = new OfflineVehicleOrderDraft(-(int)existingId64, vehicle);
                    var remainedDraft = JsonSerializer.Serialize(remained);
                    var remainedIntent = existing with { DraftJson = remainedDraft };
                    await using var persist = connection.CreateCommand();
                    persist.Transaction = transaction;
                    // The prepared_hash condition makes this update apply only while the stored
                    // prepared request is unchanged, so a concurrent change yields zero rows and
                    // the throw below.
                    persist.CommandText = "UPDATE vehicle_creation_intents SET draft_hash=$draft, encrypted_json=$json, "
                        + "updated_utc=$now WHERE scope_hash=$scope AND operation_key=$key AND prepared_hash=$prepared";
                    persist.Parameters.AddWithValue(
                        "$draft", VehicleIntentHash(JsonSerializer.Serialize(
                            new { orderKey, customerReference, DraftJson = remainedDraft })));
                    persist.Parameters.AddWithValue("$json", Protect(JsonSerializer.Serialize(remainedIntent)));
                    persist.Parameters.AddWithValue("$now", UtcNow());
                    persist.Parameters.AddWithValue("$scope", scopeHash);
                    persist.Parameters.AddWithValue("$key", operationKey);
                    persist.Parameters.AddWithValue(
                        "$prepared", VehicleIntentHash(existing.PreparedRequestJson));
                    if (await persist.ExecuteNonQueryAsync(cancellationToken) != 1)
                        throw new InvalidOperationException("The vehicle request changed while it was being saved.");
                    // This path always sets the shadow context flag, whereas the new-intent path
                    // below keeps the prior flag unless the order has a server origin.
                    var remainedPayload = before with
                    {
                        Kind = "work_order", VehicleId = remained.LocalVehicleId, Vehicle = vehicle.DisplayName,
                        Plate = vehicle.Plate, Vin = vehicle.Vin, Odometer = vehicle.Odometer ?? before.Odometer,
                        ShadowContextTouched = true,
                        UpdatedUtc = DateTimeOffset.UtcNow
                    };
                    remainedPayload = OfflineShadowEvidencePolicy.Touch(remainedPayload, "context");
                    // Loading used the signed order id, while saving uses its absolute value.
                    await SaveOfflineOrderPayloadAsync(connection, Math.Abs(localOrderId), remainedPayload, cancellationToken, transaction);
                    await transaction.CommitAsync(cancellationToken);
                    return remained;
                }
                // The non-matching case writes nothing; it only returns the saved draft when every
                // identity part agrees.
                var exactDraft = JsonSerializer.Deserialize<OfflineVehicleOrderDraft>(existing.DraftJson)
                    ?? throw new InvalidOperationException("The saved vehicle draft is invalid.");
                // The final check also requires the order to already carry the draft's vehicle id,
                // so an order pointing at another vehicle is refused.
                if (existing.OrderKey != orderKey || existing.CustomerReference != customerReference ||
                    exactDraft.Vehicle != vehicle ||
                    before.VehicleId != exactDraft.LocalVehicleId)
                    throw new InvalidOperationException("The vehicle operation no longer matches this order.");
                await transaction.CommitAsync(cancellationToken);
                return exactDraft;
            }
            // The intent is inserted with an empty draft hash and a protected "{}" placeholder
            // first, because the draft's local id comes from the rowid that only exists after the
            // insert.
            await using var insert = connection.CreateCommand();
            insert.Transaction = transaction;
            insert.CommandText = "INSERT INTO vehicle_creation_intents (scope_hash, operation_key, order_hash, "
                + "draft_hash, encrypted_json, created_utc, updated_utc) VALUES ($scope, $key, $order, '', $json, $now, $now); "
                + "SELECT last_insert_rowid();";
            insert.Parameters.AddWithValue("$scope", scopeHash);
            insert.Parameters.AddWithValue("$key", operationKey);
            // The order hash is derived from both the scope hash and the order key, so the same
            // order key under another scope hashes differently.
            insert.Parameters.AddWithValue("$order", VehicleIntentOrderHash(scopeHash, orderKey));
            insert.Parameters.AddWithValue("$json", Protect("{}"));
            insert.Parameters.AddWithValue("$now", UtcNow());
            var id64 = Convert.ToInt64(await insert.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
            if (id64 <= 0 || id64 > int.MaxValue)
                throw new InvalidOperationException("No local vehicle identity is available.");
            // The returned draft carries the negated rowid, and the same value is written into the
            // order payload below.
            var draft = new OfflineVehicleOrderDraft(-(int)id64, vehicle);
            var draftJson = JsonSerializer.Serialize(draft);
            var intent = new VehicleCreationIntent(operationKey, orderKey, customerReference, draftJson);
            await using var update = connection.CreateCommand();
            update.Transaction = transaction;
            // This fills in the placeholder row with the real draft hash and encrypted intent;
            // affecting any count other than one row aborts before the order is touched.
            update.CommandText = "UPDATE vehicle_creation_intents SET draft_hash = $draft, encrypted_json = $json "
                + "WHERE scope_hash = $scope AND operation_key = $key";
            // The draft hash covers the order key, customer reference and draft JSON together,
            // matching how the reuse path above hashes its rewritten draft.
            update.Parameters.AddWithValue(
                "$draft", VehicleIntentHash(JsonSerializer.Serialize(
                    new { orderKey, customerReference, DraftJson = draftJson })));
            update.Parameters.AddWithValue("$json", Protect(JsonSerializer.Serialize(intent)));
            update.Parameters.AddWithValue("$scope", scopeHash);
            update.Parameters.AddWithValue("$key", operationKey);
            if (await update.ExecuteNonQueryAsync(cancellationToken) != 1)
                throw new InvalidOperationException("The vehicle draft could not be saved.");
            var payload = before with
            {
                Kind = "work_order", VehicleId = draft.LocalVehicleId, Vehicle = vehicle.DisplayName,
                Plate = vehicle.Plate, Vin = vehicle.Vin, Odometer = vehicle.Odometer ?? before.Odometer,
                // A ghost must remain attributable to the exact queued/acknowledged
                // unsent creation operation. The vehicle update only landed the
                // draft; clearing the proof here would make the ghost's empty
                // create a destructive replacement when the parent later syncs.
                ShadowContextTouched = before.OriginServerOrderId is > 0 || before.ShadowContextTouched,
                UpdatedUtc = DateTimeOffset.UtcNow
            };
            // The evidence touch runs after the record copy, so it sees the new vehicle fields.
            payload = OfflineShadowEvidencePolicy.Touch(payload, "context");
            await SaveOfflineOrderPayloadAsync(connection, Math.Abs(localOrderId), payload, cancellationToken, transaction);
            // The commit comes last, after both the intent and the order payload are written, so
            // they are stored together or not at all.
            await transaction.CommitAsync(cancellationToken);
            return draft;
        }
        finally { gate.Release(); }
    }
}
