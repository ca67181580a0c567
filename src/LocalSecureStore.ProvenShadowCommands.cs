/*
 * Marks queued item edits for a server-origin order as already sent when a locally stored invoice
 * snapshot is shown to contain them. One call runs under the store's gate and inside a single
 * SQLite transaction: it confirms the submitted payload matches the stored one byte for byte as
 * JSON, refuses if any open attach-context command could touch the order, then collects pending or
 * failed add and update commands judged captured by ShadowCommandEquivalencePolicy. Each collected
 * command is set to sent and its open sync conflicts are superseded. Any early return leaves the
 * transaction uncommitted, so nothing is written.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    public async Task<int> MarkProvenShadowCommandsCapturedAsync(
        ServerProfile profile,
        OfflineOrderPayload submitted,
        CancellationToken cancellationToken)
    {
        // Only local copies of server orders qualify: a negative local id with a positive origin
        // id, for example -7 and 42, passes, while local id 5 or a missing origin id returns 0
        // without taking the gate.
        if (submitted.LocalOrderId >= 0 || submitted.OriginServerOrderId is not > 0)
        {
            return 0;
        }

        // Every exit after this point goes through the finally block, which releases the gate.
        await gate.WaitAsync(cancellationToken, "MarkProvenShadowCommandsCapturedAsync");
        try
        {
            await using var connection = OpenConnection();
            int queued = 0;
            await using var transaction = connection.BeginTransaction();
            var loaded = await LoadOfflineOrderPayloadAsync(connection, submitted.LocalOrderId, cancellationToken, transaction);
            var serializerOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            // Comparing the two Web-default JSON serializations treats the payloads as equal only
            // when every serialized property matches, so a snapshot edited since the caller read
            // it is rejected.
            if (loaded is null || JsonSerializer.Serialize(loaded, serializerOptions) != JsonSerializer.Serialize(submitted, serializerOptions))
            {
                return 0;
            }

            await using (var attachCommand = connection.CreateCommand())
            {
                attachCommand.Transaction = transaction;
                // Held-final rows are checked here as well as pending and failed ones, although
                // the item query below only looks at pending and failed.
                attachCommand.CommandText = "SELECT encrypted_payload FROM outbox_commands WHERE command_type = 'attach_order_context' AND status IN ('pending', 'failed', 'held_final')";
                await using var attachReader = await attachCommand.ExecuteReaderAsync(cancellationToken);
                while (await attachReader.ReadAsync(cancellationToken))
                {
                    try
                    {
                        // An attach command that cannot be read, or that names the same origin
                        // order, makes the order ambiguous, so the whole call gives up and returns
                        // 0.
                        if (!OrderOutboxIdentityPolicy.TryRead(
                                Unprotect(attachReader.GetString(0)),
                                out var originOrderId)
                            || originOrderId == submitted.OriginServerOrderId)
                        {
                            return 0;
                        }
                    }
                    catch (Exception exception) when (exception is CryptographicException or FormatException)
                    {
                        return 0;
                    }
                }
            }
            var reconciled = new List<(long CommandId, string IdempotencyKey)>();
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = @"SELECT commands.id, commands.idempotency_key, commands.command_type, commands.aggregate_type, commands.aggregate_id,
       commands.encrypted_payload, commands.status, commands.retry_count, commands.last_error, commands.created_utc, commands.updated_utc,
       revisions.revision
  FROM outbox_commands commands
LEFT JOIN outbox_write_revisions revisions ON revisions.outbox_id = commands.id
 WHERE commands.aggregate_type = 'order' AND commands.aggregate_id = $orderId
   AND commands.command_type IN ('add_item', 'update_item') AND commands.status IN ('pending', 'failed') ORDER BY commands.id";
                // The aggregate id is stored as text, so origin id 42 binds as the string "42"
                // with invariant formatting.
                command.Parameters.AddWithValue("$orderId", submitted.OriginServerOrderId.Value.ToString(CultureInfo.InvariantCulture));
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    try
                    {
                        var outboxCommand = new LocalOutboxCommand(
                            reader.GetInt64(0),
                            reader.GetString(1),
                            reader.GetString(2),
                            reader.GetString(3),
                            reader.GetString(4),
                            Unprotect(reader.GetString(5)),
                            reader.GetString(6),
                            reader.GetInt32(7),
                            reader.GetString(8),
                            ParseStoredDate(reader.GetString(9)),
                            ParseStoredDate(reader.GetString(10)));
                        // The LEFT JOIN yields null here when the command has no row in
                        // outbox_write_revisions.
                        long? revision = reader.IsDBNull(11) ? null : reader.GetInt64(11);
                        if (ShadowCommandEquivalencePolicy.IsCaptured(submitted, outboxCommand, revision))
                        {
                            reconciled.Add((outboxCommand.Id, outboxCommand.IdempotencyKey));
                        }
                    }
                    catch (Exception exception) when (exception is CryptographicException or FormatException) { }
                }
            }
            foreach (var item in reconciled)
            {
                await using (var update = connection.CreateCommand())
                {
                    update.Transaction = transaction;
                    // The status filter keeps this from overwriting a row whose status is no
                    // longer pending or failed.
                    update.CommandText = "UPDATE outbox_commands SET status = 'sent', sent_utc = $now, updated_utc = $now, last_error = 'Captured exactly by the local invoice snapshot.' WHERE id = $id AND status IN ('pending', 'failed')";
                    update.Parameters.AddWithValue("$now", UtcNow());
                    update.Parameters.AddWithValue("$id", item.CommandId);
                    await update.ExecuteNonQueryAsync(cancellationToken);
                    await using (var supersede = connection.CreateCommand())
                    {
                        supersede.Transaction = transaction;
                        // Appending the row's own id makes each resolved status distinct, and only
                        // open conflicts keyed by this command's idempotency key are touched.
                        supersede.CommandText = "UPDATE sync_conflicts SET status = 'resolved:' || id, resolution = 'superseded', resolution_note = 'Captured exactly by the local invoice snapshot.', resolved_utc = $now, updated_utc = $now WHERE entity_type = 'outbox_command' AND entity_key = $key AND status = 'open'";
                        supersede.Parameters.AddWithValue("$now", UtcNow());
                        supersede.Parameters.AddWithValue("$key", item.IdempotencyKey);
                        await supersede.ExecuteNonQueryAsync(cancellationToken);
                    }
                }
            }
            await transaction.CommitAsync(cancellationToken);
            // The count is the number of commands matched by the policy, not the number of rows
            // the updates actually changed.
            queued = reconciled.Count;
            return queued;
        }
        finally { gate.Release(); }
    }
}
