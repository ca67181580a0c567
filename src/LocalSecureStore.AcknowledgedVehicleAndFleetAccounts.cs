/*
 * Reconciles offline data in the store's SQLite database with acknowledgements from the server.
 * One path points a negative-ID offline order at a server vehicle ID, but only after the stored
 * vehicle-creation intent matches the request, order key, draft and customer. The other path
 * applies a server batch of fleet-account deletions and upserts. The public method takes the
 * shared gate and opens its own transaction. The unguarded method takes neither, so its caller
 * must hold the gate and pass in the transaction.
 */
using Microsoft.Data.Sqlite;

using System;

using System.Collections.Generic;

using System.Data;

using System.Diagnostics.CodeAnalysis;


using System.Linq;


using System.Net.Http;

using System.Net.Http.Json;

using System.Printing;

using System.Runtime.CompilerServices;


using System.Security.Cryptography;


using System.Text.Json;

using System.Text.Json.Serialization;

using System.Threading;

using System.Threading.Tasks;

using System.Windows;

using System.Windows.Controls;



using System.Windows.Threading;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    public async Task<bool> ApplyAcknowledgedOfflineVehicleAsync(int localOrderId, int serverVehicleId, VehicleCreationIntentScope scope, string operationKey, string expectedRequestJson, CancellationToken cancellationToken = default)
    {
        // Offline orders carry negative local IDs and server vehicles positive ones, so -7 with 42
        // passes while 7 or 0 throws.
        if (localOrderId >= 0 || serverVehicleId <= 0) throw new ArgumentException("Valid local order and server vehicle IDs are required.");
        string scopeHash = VehicleIntentScopeHash(scope);
        // The gate is taken before the connection opens and is released in the finally block, even
        // on early returns.
        await gate.WaitAsync(cancellationToken, nameof(ApplyAcknowledgedOfflineVehicleAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            var localOrder = await LoadOfflineOrderPayloadAsync(connection, localOrderId, cancellationToken, transaction);
            var intent = await ReadVehicleIntentAsync(connection, transaction, scopeHash, operationKey, cancellationToken);
            // Any mismatch returns false before the commit, so no change is kept and the caller
            // can tell a stale or foreign acknowledgement apart.
            if (localOrder is null || intent is null || intent.PreparedRequestJson != expectedRequestJson || intent.AcknowledgedVehicleId != serverVehicleId)
            {
                return false;
            }

            // An order that came from server order 15 expects the key "server:15"; otherwise the
            // key is "local:" plus the local order key. Invariant culture keeps the digits
            // independent of locale.
            string expectedClientKey = localOrder.OriginServerOrderId is > 0 ? "server:" + localOrder.OriginServerOrderId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "local:" + localOrder.LocalOrderKey;
            var draft = JsonSerializer.Deserialize<OfflineVehicleOrderDraft>(intent.DraftJson);
            if (intent.OrderKey != expectedClientKey || draft is null || localOrder.VehicleId != draft.LocalVehicleId || !await OfflineVehicleCustomerMatchesAsync(connection, localOrder, intent.CustomerReference, cancellationToken))
            {
                return false;
            }

            // The payload is stored under the absolute ID, so order -7 is written to key 7, and
            // only VehicleId and UpdatedUtc change.
            await SaveOfflineOrderPayloadAsync(connection, Math.Abs(localOrderId), localOrder with { VehicleId = serverVehicleId, UpdatedUtc = DateTimeOffset.UtcNow }, cancellationToken, transaction);
            await transaction.CommitAsync(cancellationToken);
            return true;
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task ReplaceFleetAccountsUnguardedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        IReadOnlyList<long> deletedIds,
        IReadOnlyList<FleetAccountSummary> upserts,
        CancellationToken cancellationToken)
    {
        foreach (long deletedId in deletedIds)
        {
            // The checked cast throws OverflowException for IDs outside the int range, which stops
            // the loop partway through the batch.
            int id = checked((int)deletedId);
            await using var delete = connection.CreateCommand();
            delete.Transaction = transaction;
            // Rows still marked pending_sync = 1 keep their unsynced local edits and are not
            // deleted.
            delete.CommandText = "DELETE FROM local_fleet_accounts WHERE server_id = $accountId AND pending_sync = 0";
            delete.Parameters.AddWithValue("$accountId", id);
            await delete.ExecuteNonQueryAsync(cancellationToken);
        }

        // Accounts without a positive server ID are ignored.
        foreach (var account in upserts.Where(row => row.Id > 0))
        {
            // A blank client key falls back to a derived one, e.g. ID 42 gives "server-42".
            string clientKey = string.IsNullOrWhiteSpace(account.ClientKey) ? "server-" + account.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) : account.ClientKey.Trim();
            await using var pendingCheck = connection.CreateCommand();
            pendingCheck.Transaction = transaction;
            pendingCheck.CommandText = """
SELECT 1
  FROM local_fleet_accounts
 WHERE server_id = $serverId
   AND client_key <> $clientKey
   AND pending_sync = 1
 LIMIT 1
""";
            pendingCheck.Parameters.AddWithValue("$serverId", account.Id);
            pendingCheck.Parameters.AddWithValue("$clientKey", clientKey);
            // If a row under a different key already holds unsynced changes for this server ID,
            // the whole account is skipped so those changes are not shadowed.
            if (await pendingCheck.ExecuteScalarAsync(cancellationToken) is not null) continue;

            await using var removeDuplicate = connection.CreateCommand();
            removeDuplicate.Transaction = transaction;
            // Synced rows under other keys are removed so that each server ID maps to a single
            // client key.
            removeDuplicate.CommandText = """
DELETE FROM local_fleet_accounts
 WHERE server_id = $serverId
   AND client_key <> $clientKey
   AND pending_sync = 0
""";
            removeDuplicate.Parameters.AddWithValue("$serverId", account.Id);
            removeDuplicate.Parameters.AddWithValue("$clientKey", clientKey);
            await removeDuplicate.ExecuteNonQueryAsync(cancellationToken);

            await using var upsert = connection.CreateCommand();
            upsert.Transaction = transaction;
            // On a conflict the existing row is updated in place, marked synced and its error
            // cleared; created_utc is left out of the update, so the original value stays.
            upsert.CommandText = """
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
            upsert.Parameters.AddWithValue("$clientKey", clientKey);
            upsert.Parameters.AddWithValue("$serverId", account.Id);
            // Names are stored trimmed and upper-cased, while contacts are only trimmed.
            upsert.Parameters.AddWithValue("$name", account.Name.Trim().ToUpperInvariant());
            upsert.Parameters.AddWithValue("$contact", account.Contact.Trim());
            upsert.Parameters.AddWithValue("$customerId", account.CustomerId);
            upsert.Parameters.AddWithValue("$balance", account.Balance);
            // When no profile is supplied, a default one is built from the account's name and
            // contact.
            upsert.Parameters.AddWithValue("$profileJson", JsonSerializer.Serialize(account.Profile ?? new FleetAccountProfile(
                "", account.Name, "", "", "", "", "", "", account.Contact, "", "", "",
                false, 0m, 0m, false, false,
                "", "", "", "", "", "", "", "", "",
                false, false, "none", 0m, "",
                false, false, false, false, false, false, false, false, false)));
            upsert.Parameters.AddWithValue("$createdUtc", UtcNow());
            upsert.Parameters.AddWithValue("$updatedUtc", UtcNow());
            await upsert.ExecuteNonQueryAsync(cancellationToken);
        }
    }
}
