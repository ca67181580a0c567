/*
 * Marks a locally journaled shift as synced once the server has acknowledged it. The stored entry
 * must still decode to exactly the acknowledged value, and an optional server shift id is recorded
 * against it. All steps run under the store's gate and inside one SQLite transaction, so a
 * rejection or exception commits nothing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    public async Task<bool> AcknowledgeLocalShiftEventAsync(
        VehicleCreationIntentScope scope,
        LocalStoreShiftEntry acknowledged,
        long? projectedServerShiftId = null,
        CancellationToken cancellationToken = default)
    {
        var scopeHash = VehicleIntentScopeHash(scope);
        // The gate is acquired after hashing the scope and is always released in the finally
        // block, even on early return or throw.
        await gate.WaitAsync(cancellationToken, nameof(AcknowledgeLocalShiftEventAsync));
        try
        {
            await using SqliteConnection connection = OpenConnection();
            await using SqliteTransaction transaction = connection.BeginTransaction();
            await using SqliteCommand select = connection.CreateCommand();
            select.Transaction = transaction;
            select.CommandText = "SELECT encrypted_json FROM local_store_shift_journal WHERE scope_hash=$scope AND shift_key=$key";
            select.Parameters.AddWithValue("$scope", scopeHash);
            select.Parameters.AddWithValue("$key", acknowledged.LocalKey);
            // The comparison uses serialized JSON, so any differing field, including Revision,
            // rejects the acknowledgment. Returning here disposes the transaction uncommitted,
            // which rolls it back.
            if (await select.ExecuteScalarAsync(cancellationToken) is not string storedProtected ||
                JsonSerializer.Serialize(DecodeLocalShift(storedProtected)) != JsonSerializer.Serialize(acknowledged))
            {
                return false;
            }
            // Null, zero and negative ids skip the mapping step entirely.
            if (projectedServerShiftId is > 0)
            {
                await using SqliteCommand insert = connection.CreateCommand();
                insert.Transaction = transaction;
                // An existing mapping is kept rather than overwritten, so the read-back below
                // detects conflicts. For example, if the map holds 7 and this call passes 9, 7 is
                // read back and the method throws.
                insert.CommandText = "INSERT OR IGNORE INTO local_shift_projection_map(scope_hash,shift_key,server_shift_id) VALUES($scope,$key,$server)";
                insert.Parameters.AddWithValue("$scope", scopeHash);
                insert.Parameters.AddWithValue("$key", acknowledged.LocalKey);
                insert.Parameters.AddWithValue("$server", projectedServerShiftId.Value);
                await insert.ExecuteNonQueryAsync(cancellationToken);
                await using SqliteCommand verify = connection.CreateCommand();
                verify.Transaction = transaction;
                verify.CommandText = "SELECT server_shift_id FROM local_shift_projection_map WHERE scope_hash=$scope AND shift_key=$key";
                verify.Parameters.AddWithValue("$scope", scopeHash);
                verify.Parameters.AddWithValue("$key", acknowledged.LocalKey);
                if (Convert.ToInt64(await verify.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture) != projectedServerShiftId.Value)
                {
                    throw new InvalidDataException("The saved shift projection changed its server identity.");
                }
            }
            await using SqliteCommand journal = connection.CreateCommand();
            journal.Transaction = transaction;
            // The update only moves synced_revision forward. If it is 3, acknowledging revision 5
            // updates one row and returns true. Repeating revision 5 updates none and returns
            // false, though any new mapping still commits.
            journal.CommandText = "UPDATE local_store_shift_journal SET synced_revision=$revision WHERE scope_hash=$scope AND shift_key=$key AND synced_revision<$revision";
            journal.Parameters.AddWithValue("$revision", acknowledged.Revision);
            journal.Parameters.AddWithValue("$scope", scopeHash);
            journal.Parameters.AddWithValue("$key", acknowledged.LocalKey);
            int rows = await journal.ExecuteNonQueryAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return rows == 1;
        }
        finally
        {
            gate.Release();
        }
    }
}
