/*
 * Records a server rejection of a queued open-invoice snapshot command and, when the local order
 * still matches that snapshot, marks the order as held. Under the gate and inside one SQLite
 * transaction, it reads and decrypts the pending or failed outbox entry and checks its JSON
 * fields. It then loads the matching unsynced offline order, sets the outbox row to 'sent', and
 * writes the hold marker only when the fingerprints agree. A false result means nothing was
 * committed, and true means the transaction committed.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    public async Task<bool> HoldRejectedInvoiceSnapshotAsync(
        string queueKey,
        string reason,
        CancellationToken cancellationToken)
    {
        // Concurrent callers on the same gate are serialised, and the finally block releases the
        // gate on every exit path, including exceptions and early returns.
        await gate.WaitAsync(cancellationToken, nameof(HoldRejectedInvoiceSnapshotAsync));
        try
        {
            await using var connection = OpenConnection();
            // The lookups and updates share this transaction, so an early return disposes it
            // uncommitted and leaves both tables as they were.
            await using var transaction = connection.BeginTransaction();
            await using var lookup = connection.CreateCommand();
            lookup.Transaction = transaction;
            // Only the idempotent snapshot command type still in pending or failed state
            // qualifies, and aggregate_id supplies the server order id matched later.
            lookup.CommandText = """
            SELECT encrypted_payload, aggregate_id FROM outbox_commands
            WHERE idempotency_key=$key AND command_type='sync_open_invoice_snapshot_idempotent'
            AND status IN ('pending','failed') LIMIT 1
            """;
            lookup.Parameters.AddWithValue("$key", queueKey);
            string? encrypted = null;
            string? serverOrderId = null;
            await using (var reader = await lookup.ExecuteReaderAsync(cancellationToken))
            {
                if (await reader.ReadAsync(cancellationToken))
                {
                    encrypted = Unprotect(reader.GetString(0));
                    serverOrderId = reader.GetString(1);
                }
            }
            // When no qualifying row exists, the method has nothing to acknowledge or hold.
            if (encrypted is null) return false;

            using var payloadDocument = JsonDocument.Parse(encrypted);
            // All five properties must be JSON strings, the local key must be non-blank, and the
            // timestamp must parse under the invariant culture; the parsed timestamp itself is
            // discarded.
            if (!(payloadDocument.RootElement.TryGetProperty("clientLocalOrderKey", out var localElement) &&
                payloadDocument.RootElement.TryGetProperty("clientShadowUpdatedUtc", out var timestampElement) &&
                payloadDocument.RootElement.TryGetProperty("clientShadowFingerprint", out var fingerprintElement) &&
                payloadDocument.RootElement.TryGetProperty("clientBackendGeneration", out var generationElement) &&
                payloadDocument.RootElement.TryGetProperty("clientHoldScope", out var holdScopeElement) &&
                localElement.ValueKind == JsonValueKind.String &&
                timestampElement.ValueKind == JsonValueKind.String &&
                fingerprintElement.ValueKind == JsonValueKind.String &&
                generationElement.ValueKind == JsonValueKind.String &&
                holdScopeElement.ValueKind == JsonValueKind.String &&
                !string.IsNullOrWhiteSpace(localElement.GetString()) &&
                DateTimeOffset.TryParse(
                    timestampElement.GetString(),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out _)))
            {
                return false;
            }
            string localOrderKey = localElement.GetString()!;
            string shadowFingerprint = fingerprintElement.GetString() ?? "";
            string abandonmentBackendGeneration = generationElement.GetString() ?? "";
            string holdScope = holdScopeElement.GetString() ?? "";
            // The fingerprint, backend generation and hold scope must each be exactly 64
            // hexadecimal characters, in either letter case, or the command is left untouched.
            if (shadowFingerprint.Length != 64 ||
                shadowFingerprint.Any(ch => !Uri.IsHexDigit(ch)) ||
                abandonmentBackendGeneration.Length != 64 ||
                abandonmentBackendGeneration.Any(ch => !Uri.IsHexDigit(ch)) ||
                holdScope.Length != 64 ||
                holdScope.Any(ch => !Uri.IsHexDigit(ch)))
            {
                return false;
            }

            await using var confirm = connection.CreateCommand();
            confirm.Transaction = transaction;
            confirm.CommandText = """
            SELECT encrypted_json FROM offline_orders
            WHERE local_order_key=$local AND server_order_id=$server AND synced_utc IS NULL LIMIT 1
            """;
            confirm.Parameters.AddWithValue("$local", localOrderKey);
            // NumberStyles.None rejects signs and whitespace, so an id such as "-5" or " 12"
            // becomes 0 and matches only an order stored with id 0.
            confirm.Parameters.AddWithValue("$server", int.TryParse(serverOrderId, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var sid) ? sid : 0);
            var encryptedOrder = await confirm.ExecuteScalarAsync(cancellationToken);
            // currentOrder stays null when no unsynced order matches both keys.
            var currentOrder = encryptedOrder is null ? null : DeserializeOfflineOrder(Unprotect(encryptedOrder.ToString() ?? ""));

            await using var acknowledge = connection.CreateCommand();
            acknowledge.Transaction = transaction;
            var now = UtcNow();
            acknowledge.CommandText = """
            UPDATE outbox_commands SET status='sent', sent_utc=$now, updated_utc=$now,
            last_error='Server durably rejected this exact snapshot.'
            WHERE idempotency_key=$key AND status IN ('pending','failed')
            """;
            acknowledge.Parameters.AddWithValue("$key", queueKey);
            acknowledge.Parameters.AddWithValue("$now", now);
            // Exactly one outbox row must change; any other count returns false and the
            // transaction rolls back.
            if (await acknowledge.ExecuteNonQueryAsync(cancellationToken) != 1) return false;
            // A missing order yields an empty fingerprint, which can never equal the validated
            // 64-character one, so the acknowledgement still commits but no hold is written.
            var currentFingerprint = currentOrder is null ? "" : OfflineShadowSnapshotFingerprint.Compute(currentOrder);
            var expectedAbandonment = string.Equals(currentFingerprint, shadowFingerprint, StringComparison.Ordinal);
            if (expectedAbandonment)
            {
                await using var mark = connection.CreateCommand();
                mark.Transaction = transaction;
                mark.CommandText = "UPDATE offline_orders SET last_error=$reason WHERE local_order_key=$local AND synced_utc IS NULL";
                mark.Parameters.AddWithValue("$local", localOrderKey);
                // The marker has the form snapshot_hold:fingerprint:v2:scope:generation:reason,
                // and a 450-character reason keeps only its first 300 characters.
                mark.Parameters.AddWithValue("$reason", "snapshot_hold:" + shadowFingerprint + ":v2:" + holdScope + ":" + abandonmentBackendGeneration + ":" + (reason.Length > 300 ? reason[..300] : reason));
                await mark.ExecuteNonQueryAsync(cancellationToken);
            }
            // The acknowledgement and any hold marker become durable together.
            await transaction.CommitAsync(cancellationToken);
            return true;
        }
        finally { gate.Release(); }
    }
}
