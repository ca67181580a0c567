/*
 * Moves one offline order from 'synced_open' to 'synced', but only when the stored row's decrypted
 * JSON exactly matches a fresh web-default serialization of the caller's payload. The lookup and
 * update share one SQLite transaction and run while the store's gate is held.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    public async Task<bool> RetireSyncedOpenShadowAsync(OfflineOrderPayload expected, CancellationToken cancellationToken)
    {
        // Only payloads with a negative local id and a positive origin server id qualify; the row
        // id is the absolute value, so -7 looks up row 7.
        if (expected.LocalOrderId >= 0 || expected.OriginServerOrderId is not > 0) return false;
        await gate.WaitAsync(cancellationToken, nameof(RetireSyncedOpenShadowAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            await using var find = connection.CreateCommand();
            find.Transaction = transaction;
            find.CommandText = "SELECT encrypted_json FROM offline_orders WHERE id = $id AND status = 'synced_open' AND synced_utc IS NOT NULL AND server_order_id = $serverId LIMIT 1";
            find.Parameters.AddWithValue("$id", Math.Abs(expected.LocalOrderId));
            find.Parameters.AddWithValue("$serverId", expected.OriginServerOrderId.Value);
            // Ordinal comparison of the whole JSON text means any differing field returns false
            // with nothing committed.
            if (await find.ExecuteScalarAsync(cancellationToken) is not { } encrypted || !string.Equals(Unprotect(encrypted.ToString() ?? ""), JsonSerializer.Serialize(expected, new JsonSerializerOptions(JsonSerializerDefaults.Web)), StringComparison.Ordinal)) return false;
            await using var update = connection.CreateCommand();
            update.Transaction = transaction;
            update.CommandText = "UPDATE offline_orders SET status = 'synced', updated_utc = $now WHERE id = $id AND status = 'synced_open' AND synced_utc IS NOT NULL";
            update.Parameters.AddWithValue("$now", UtcNow());
            update.Parameters.AddWithValue("$id", Math.Abs(expected.LocalOrderId));
            // Unless exactly one row changed, it returns without committing.
            if (await update.ExecuteNonQueryAsync(cancellationToken) != 1) return false;
            await transaction.CommitAsync(cancellationToken);
            return true;
        }
        finally
        {
            // Releasing in finally frees the gate on early returns and exceptions alike.
            gate.Release();
        }
    }
}
