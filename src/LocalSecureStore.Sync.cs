/*
 * Keeps the local SQLite record of offline orders, queued outbox commands and sync conflicts in
 * step with what the backend confirms, and also holds per-scope customer and vehicle snapshots,
 * fleet accounts, oil pricing settings and an in-memory cache of vehicle specs. Each gated method
 * waits on the shared gate, opens its own connection, runs its statements (inside one transaction
 * when several rows must change together) and releases the gate in a finally block. What replays
 * is decided by row state: the replay loaders skip anything with an open sync_conflicts row, a
 * non-pending status or a 'snapshot_hold:' error. RecordSyncConflictAsync sets rows aside;
 * ResolveSyncConflictAsync and ReleaseHeldInvoiceSnapshotsForBackendAsync bring them back.
 * Payloads are written through Protect and read back through Unprotect.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    /// <summary>
    /// Marks an order as held: a hold is the last_error text starting with this prefix. The SQL
    /// filters spell it as the literal 'snapshot_hold:%', so both must stay identical.
    /// ReleaseHeldInvoiceSnapshotsForBackendAsync cuts exactly this many characters before
    /// splitting the rest.
    /// </summary>
    private const string SnapshotHoldPrefix = "snapshot_hold:";
    /// <summary>
    /// Written into last_error by MarkOfflineOrderSyncWaitingAsync. It does not start with the hold
    /// prefix, so the order stays in LoadPendingOfflineOrdersAsync and is tried again on the next
    /// pass.
    /// </summary>
    private const string WaitingForBackendError = "Waiting for a backend update before this order can sync.";

    /// <summary>
    /// Lives in memory only, keyed by vehicle id, and is never written to the database. It is a
    /// concurrent dictionary because TryGetVehicleSpecs and CacheVehicleSpecs use it without taking
    /// the gate.
    /// </summary>
    private readonly ConcurrentDictionary<int, VehicleSpecsResult> vehicleSpecs = new();

    /// <summary>
    /// Offline orders the server has not confirmed yet, oldest first: not synced, not held after a
    /// rejected snapshot and without an open conflict.
    /// </summary>
    public Task<IReadOnlyList<OfflineOrderPayload>> LoadPendingOfflineOrdersAsync(CancellationToken cancellationToken) =>
        LoadOfflineOrdersAsync("""
            SELECT o.encrypted_json FROM offline_orders o
             WHERE o.synced_utc IS NULL
               AND o.status IN ('open', 'closed', 'deleted')
               AND o.last_error NOT LIKE 'snapshot_hold:%'
               AND NOT EXISTS (SELECT 1 FROM sync_conflicts c
                                WHERE c.entity_type = 'offline_order' AND c.entity_key = o.local_order_key AND c.status = 'open')
             ORDER BY o.id
            """, nameof(LoadPendingOfflineOrdersAsync), cancellationToken);

    /// <summary>Every order the server has not confirmed yet, for the local side of the reports.</summary>
    public Task<IReadOnlyList<OfflineOrderPayload>> LoadLocalReportOrdersAsync(CancellationToken cancellationToken) =>
        LoadOfflineOrdersAsync(
            "SELECT encrypted_json FROM offline_orders WHERE synced_utc IS NULL ORDER BY id",
            nameof(LoadLocalReportOrdersAsync), cancellationToken);

    /// <summary>Local continuations of server orders that are still open on this workstation.</summary>
    public Task<IReadOnlyList<OfflineOrderPayload>> LoadOpenShadowOrdersAsync(CancellationToken cancellationToken) =>
        LoadOfflineOrdersAsync(
            "SELECT encrypted_json FROM offline_orders WHERE server_order_id > 0 AND status IN ('open', 'synced_open') ORDER BY id",
            nameof(LoadOpenShadowOrdersAsync), cancellationToken);

    /// <summary>
    /// Shared reader for the three order loaders. The query's first column must be encrypted_json.
    /// Rows come back in the query's order, and no matching rows gives an empty list. A single
    /// unreadable row throws InvalidDataException, so the whole load fails instead of silently
    /// dropping that order.
    /// </summary>
    private async Task<IReadOnlyList<OfflineOrderPayload>> LoadOfflineOrdersAsync(string sql, string operation, CancellationToken cancellationToken)
    {
        // The wait sits before the try, so a cancelled wait never reaches the finally and never
        // releases a slot it did not take. The same pattern repeats in every gated method below.
        await gate.WaitAsync(cancellationToken, operation);
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var orders = new List<OfflineOrderPayload>();
            while (await reader.ReadAsync(cancellationToken))
            {
                // DeserializeOfflineOrder can yield null, as the ?? shows. The row is unprotected
                // first, because the column holds Protect output, not plain JSON.
                orders.Add(DeserializeOfflineOrder(Unprotect(reader.GetString(0)))
                    ?? throw new InvalidDataException("A saved offline order could not be read."));
            }
            return orders;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Marks the order's row synced under the backend id. A continuation that is still open stays
    /// open locally as 'synced_open' until it is retired; everything else becomes 'synced'.
    /// Returns false when the row was already synced or is gone.
    /// </summary>
    public async Task<bool> MarkOfflineOrderSyncedAsync(
        OfflineOrderPayload order,
        int backendOrderId,
        CancellationToken cancellationToken,
        bool closedShadowMatched = false)
    {
        // Guarded before the gate is taken: a zero or negative id throws without touching the
        // database.
        if (backendOrderId <= 0)
        {
            throw new ArgumentException("A backend order is required.", nameof(backendOrderId));
        }
        // Example: an order continuing server order 57 (OriginServerOrderId 57) with status "open"
        // and closedShadowMatched false becomes 'synced_open'. LoadOpenShadowOrdersAsync still
        // returns it, because it selects 'open' and 'synced_open' rows with server_order_id > 0.
        // The same order with status "closed", or with closedShadowMatched true, or any order
        // without a positive origin, becomes 'synced'.
        var status = order.OriginServerOrderId is > 0 &&
            string.Equals(order.Status, "open", StringComparison.OrdinalIgnoreCase) &&
            !closedShadowMatched
                ? "synced_open"
                : "synced";
        await gate.WaitAsync(cancellationToken, nameof(MarkOfflineOrderSyncedAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            // Matching on both id and key, and only while synced_utc is NULL, makes a repeat call
            // change 0 rows and return false. Clearing last_error here also drops any snapshot
            // hold on the row.
            command.CommandText = """
                UPDATE offline_orders
                   SET status = $status, server_order_id = $server, synced_utc = $now, updated_utc = $now, last_error = ''
                 WHERE id = $id AND local_order_key = $key AND synced_utc IS NULL
                """;
            command.Parameters.AddWithValue("$status", status);
            command.Parameters.AddWithValue("$server", backendOrderId);
            command.Parameters.AddWithValue("$now", UtcNow());
            // Rows are looked up by the absolute value, so a payload carrying -12 updates row 12.
            command.Parameters.AddWithValue("$id", Math.Abs(order.LocalOrderId));
            command.Parameters.AddWithValue("$key", order.LocalOrderKey);
            // True only when exactly one row changed. An already-synced row, a missing row, or an
            // id whose key differs all give 0 and so false.
            return await command.ExecuteNonQueryAsync(cancellationToken) == 1;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Keeps the last sync error on the order (cut to 800 characters); a held order keeps its hold.</summary>
    public Task MarkOfflineOrderSyncFailedAsync(string localOrderKey, string error, CancellationToken cancellationToken) =>
        SetOfflineOrderErrorAsync(localOrderKey, error.Length > 800 ? error[..800] : error, nameof(MarkOfflineOrderSyncFailedAsync), cancellationToken);

    /// <summary>The order stays pending and is tried again once the backend supports it.</summary>
    public Task MarkOfflineOrderSyncWaitingAsync(string localOrderKey, CancellationToken cancellationToken) =>
        SetOfflineOrderErrorAsync(localOrderKey, WaitingForBackendError, nameof(MarkOfflineOrderSyncWaitingAsync), cancellationToken);

    /// <summary>
    /// Updates every unsynced row with this key, not a single id. Rows whose last_error starts with
    /// the hold prefix are skipped, so a failure or waiting message can never lift a hold. When
    /// nothing matches, the call changes nothing and reports nothing.
    /// </summary>
    private async Task SetOfflineOrderErrorAsync(string localOrderKey, string error, string operation, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken, operation);
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = """
                UPDATE offline_orders SET last_error = $error, updated_utc = $now
                 WHERE local_order_key = $key AND synced_utc IS NULL AND last_error NOT LIKE 'snapshot_hold:%'
                """;
            command.Parameters.AddWithValue("$error", error);
            command.Parameters.AddWithValue("$now", UtcNow());
            command.Parameters.AddWithValue("$key", localOrderKey);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Takes the backend's tax rate into a continuation saved without one and returns the stored
    /// copy.
    /// </summary>
    public async Task<OfflineOrderPayload> ConfirmOfflineShadowMetadataAsync(
        int localOrderId,
        int backendOrderId,
        OrderTotalsResult totals,
        CancellationToken cancellationToken)
    {
        // Reads and writes inside one transaction, so the payload written is the one that was
        // checked.
        await gate.WaitAsync(cancellationToken, nameof(ConfirmOfflineShadowMetadataAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            // A missing row throws before anything is written. The transaction is then disposed
            // without commit.
            var order = await LoadOfflineOrderPayloadAsync(connection, localOrderId, cancellationToken, transaction)
                ?? throw new InvalidOperationException("The offline order was not found.");
            // Both ids must agree. Example: row 12 whose OriginServerOrderId is 57, called with
            // backendOrderId 58, throws and nothing is written.
            if (order.LocalOrderId != localOrderId || order.OriginServerOrderId != backendOrderId)
            {
                throw new InvalidOperationException("The saved order does not continue this backend order.");
            }
            // An order that already has a tax rate is returned as stored and is not rewritten, so
            // a rate saved earlier is never replaced by a later totals result.
            if (order.TaxRate.HasValue)
            {
                return order;
            }
            // The with expression copies the stored order and replaces only TaxRate. The copy is
            // both written back and returned, so the caller gets exactly what was stored.
            var confirmed = order with { TaxRate = totals.TaxRate };
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = "UPDATE offline_orders SET encrypted_json = $payload, updated_utc = $now WHERE id = $id";
            command.Parameters.AddWithValue("$payload", Protect(JsonSerializer.Serialize(confirmed, OfflineOrderJson)));
            command.Parameters.AddWithValue("$now", UtcNow());
            // The absolute value again: the row id is positive even when the payload's id is
            // negative.
            command.Parameters.AddWithValue("$id", Math.Abs(localOrderId));
            await command.ExecuteNonQueryAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return confirmed;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Queued commands in replay order (oldest first), at most limit: pending or failed, and not
    /// set aside by an open conflict.
    /// </summary>
    public async Task<IReadOnlyList<LocalOutboxCommand>> LoadPendingOutboxCommandsAsync(int limit, CancellationToken cancellationToken)
    {
        // A zero or negative limit returns an empty list without taking the gate or opening a
        // connection.
        if (limit <= 0)
        {
            return [];
        }
        await gate.WaitAsync(cancellationToken, nameof(LoadPendingOutboxCommandsAsync));
        try
        {
            await using var connection = OpenConnection();
            return await ReadOutboxCommandsAsync(connection, limit, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>The queued commands of the order being checked out, in replay order.</summary>
    public async Task<IReadOnlyList<LocalOutboxCommand>> LoadCheckoutRelevantCommandsAsync(
        OfflineOrderPayload checkoutOrder,
        CancellationToken cancellationToken)
    {
        // Only continuations of a server order can have linked commands. A null, zero or negative
        // origin gives an empty list.
        if (checkoutOrder.OriginServerOrderId is not > 0)
        {
            return [];
        }
        var orderId = checkoutOrder.OriginServerOrderId.Value;
        await gate.WaitAsync(cancellationToken, nameof(LoadCheckoutRelevantCommandsAsync));
        try
        {
            await using var connection = OpenConnection();
            // Reads every replayable command by passing int.MaxValue as the limit, then filters in
            // memory. The payload is stored encrypted, so its order id is only readable after
            // Unprotect inside ReadOutboxCommandsAsync.
            var commands = await ReadOutboxCommandsAsync(connection, int.MaxValue, cancellationToken);
            // A command belongs to the order when its aggregate is "order" with the id as
            // invariant text (for order 57, "57"), or when OrderOutboxIdentityPolicy reads 57 from
            // its payload. The second test catches commands whose aggregate was never set to the
            // order. The result keeps replay order by id.
            return commands
                .Where(command =>
                    (command.AggregateType.Equals("order", StringComparison.OrdinalIgnoreCase) &&
                     command.AggregateId == orderId.ToString(CultureInfo.InvariantCulture)) ||
                    (OrderOutboxIdentityPolicy.TryRead(command.PayloadJson, out var payloadOrderId) && payloadOrderId == orderId))
                .ToArray();
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Takes no gate itself, so callers must already hold it. Only 'pending' and 'failed' rows are
    /// read; 'sent', 'discarded' and 'held_final' rows never come back. Any command with an open
    /// conflict keyed by its idempotency_key is skipped as well. ORDER BY id is the replay order,
    /// and LIMIT caps how many are read.
    /// </summary>
    private async Task<List<LocalOutboxCommand>> ReadOutboxCommandsAsync(SqliteConnection connection, int limit, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT o.id, o.idempotency_key, o.command_type, o.aggregate_type, o.aggregate_id, o.encrypted_payload,
                   o.status, o.retry_count, o.last_error, o.created_utc, o.updated_utc
              FROM outbox_commands o
             WHERE o.status IN ('pending', 'failed')
               AND NOT EXISTS (SELECT 1 FROM sync_conflicts c
                                WHERE c.entity_type = 'outbox_command' AND c.entity_key = o.idempotency_key AND c.status = 'open')
             ORDER BY o.id
             LIMIT $limit
            """;
        command.Parameters.AddWithValue("$limit", limit);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var commands = new List<LocalOutboxCommand>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // Column indexes follow the SELECT list: the payload at index 5 is unprotected, and
            // the two stored dates at indexes 9 and 10 go through ParseStoredDate.
            commands.Add(new LocalOutboxCommand(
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
                ParseStoredDate(reader.GetString(10))));
        }
        return commands;
    }

    /// <summary>
    /// Settles a command the server accepted, through the same guarded update as
    /// MarkVehiclePlateCommandSentAsync.
    /// </summary>
    public Task MarkOutboxCommandSentAsync(long outboxId, CancellationToken cancellationToken) =>
        SetOutboxCommandSentAsync(outboxId, nameof(MarkOutboxCommandSentAsync), cancellationToken);

    /// <summary>
    /// The plate change was applied by the server; the scope's saved vehicle already carries it, so
    /// only the command is settled.
    /// </summary>
    public Task MarkVehiclePlateCommandSentAsync(long outboxId, string scopeKey, CancellationToken cancellationToken) =>
        SetOutboxCommandSentAsync(outboxId, nameof(MarkVehiclePlateCommandSentAsync), cancellationToken);

    /// <summary>
    /// The status guard only matches 'pending' and 'failed', so a repeat call changes nothing and
    /// sent_utc keeps its first value. A discarded command is not revived.
    /// </summary>
    private async Task SetOutboxCommandSentAsync(long outboxId, string operation, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken, operation);
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = """
                UPDATE outbox_commands SET status = 'sent', sent_utc = $now, updated_utc = $now, last_error = ''
                 WHERE id = $id AND status IN ('pending', 'failed')
                """;
            command.Parameters.AddWithValue("$now", UtcNow());
            command.Parameters.AddWithValue("$id", outboxId);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Counts one more failed attempt and keeps the error (cut to 800 characters).</summary>
    public async Task MarkOutboxCommandFailedAsync(long outboxId, string error, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken, nameof(MarkOutboxCommandFailedAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            // Each call adds one to retry_count, and the status becomes 'failed'. Example: a
            // command at retry_count 2 that fails again moves to 3. ReadOutboxCommandsAsync still
            // returns 'failed' rows, so failures alone never stop replay; only a conflict or
            // another status does. Rows already 'sent' or 'discarded' are left untouched.
            command.CommandText = """
                UPDATE outbox_commands SET status = 'failed', retry_count = retry_count + 1, last_error = $error, updated_utc = $now
                 WHERE id = $id AND status IN ('pending', 'failed')
                """;
            // Keeps the first 800 characters, matching the cut used for order errors and conflict
            // messages.
            command.Parameters.AddWithValue("$error", error.Length > 800 ? error[..800] : error);
            command.Parameters.AddWithValue("$now", UtcNow());
            command.Parameters.AddWithValue("$id", outboxId);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Opens a conflict for the command or order, or refreshes the one already open for it. The
    /// entity is not replayed again until the conflict is resolved.
    /// </summary>
    public async Task RecordSyncConflictAsync(
        string entityType,
        string entityKey,
        string conflictCode,
        string message,
        string payloadJson,
        int attempts,
        CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken, nameof(RecordSyncConflictAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            // New rows always get status 'open'. Because of the unique key on (entity_type,
            // entity_key, status), each entity has at most one open conflict. A second call for
            // the same entity updates the code, message, payload, retry_count and updated_utc, but
            // keeps the row's id and created_utc. Resolved rows carry 'resolved:<id>', so they
            // never collide with a new open row.
            command.CommandText = """
                INSERT INTO sync_conflicts
                    (entity_type, entity_key, conflict_code, message, encrypted_payload, retry_count, status, created_utc, updated_utc)
                VALUES ($type, $key, $code, $message, $payload, $attempts, 'open', $now, $now)
                ON CONFLICT(entity_type, entity_key, status) DO UPDATE SET
                    conflict_code = excluded.conflict_code,
                    message = excluded.message,
                    encrypted_payload = excluded.encrypted_payload,
                    retry_count = excluded.retry_count,
                    updated_utc = excluded.updated_utc
                """;
            command.Parameters.AddWithValue("$type", entityType);
            command.Parameters.AddWithValue("$key", entityKey);
            command.Parameters.AddWithValue("$code", conflictCode);
            // The message is cut to 800 characters. A null payload is stored as Protect of an
            // empty string, because the column is NOT NULL.
            command.Parameters.AddWithValue("$message", message.Length > 800 ? message[..800] : message);
            command.Parameters.AddWithValue("$payload", Protect(payloadJson ?? ""));
            // The attempt count replaces the stored count rather than adding to it.
            command.Parameters.AddWithValue("$attempts", attempts);
            command.Parameters.AddWithValue("$now", UtcNow());
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Closes an open conflict. "discard" drops the queued command or the local order; any other
    /// resolution puts the entity back in the replay queue with a clean error.
    /// </summary>
    public async Task ResolveSyncConflictAsync(long conflictId, string resolution, string note, CancellationToken cancellationToken)
    {
        // Only "discard" (in any letter case) discards. Every other value, for example "keep", is
        // stored as "retry".
        var discard = string.Equals(resolution, "discard", StringComparison.OrdinalIgnoreCase);
        await gate.WaitAsync(cancellationToken, nameof(ResolveSyncConflictAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            string entityType;
            string entityKey;
            // The conflict is looked up first so its entity is known. A conflict that is missing
            // or no longer open throws before any write, and the uncommitted transaction leaves
            // everything unchanged.
            await using (var find = connection.CreateCommand())
            {
                find.Transaction = transaction;
                find.CommandText = "SELECT entity_type, entity_key FROM sync_conflicts WHERE id = $id AND status = 'open'";
                find.Parameters.AddWithValue("$id", conflictId);
                await using var reader = await find.ExecuteReaderAsync(cancellationToken);
                if (!await reader.ReadAsync(cancellationToken))
                {
                    throw new InvalidOperationException("Sync conflict was not found or was already resolved.");
                }
                entityType = reader.GetString(0);
                entityKey = reader.GetString(1);
            }
            await using (var resolve = connection.CreateCommand())
            {
                resolve.Transaction = transaction;
                // The status becomes 'resolved:' followed by the row id, for example
                // 'resolved:41'. This frees the entity's ('open') slot in the unique key, so a
                // later RecordSyncConflictAsync for the same entity inserts a fresh row instead of
                // reopening this one.
                resolve.CommandText = """
                    UPDATE sync_conflicts
                       SET status = 'resolved:' || id, resolution = $resolution, resolution_note = $note, resolved_utc = $now, updated_utc = $now
                     WHERE id = $id AND status = 'open'
                    """;
                resolve.Parameters.AddWithValue("$resolution", discard ? "discard" : "retry");
                // A null note is stored as an empty string, and surrounding spaces are trimmed.
                resolve.Parameters.AddWithValue("$note", (note ?? "").Trim());
                resolve.Parameters.AddWithValue("$now", UtcNow());
                resolve.Parameters.AddWithValue("$id", conflictId);
                await resolve.ExecuteNonQueryAsync(cancellationToken);
            }
            // Discarding a command sets it to 'discarded', which the replay filter excludes. A
            // retried command goes back to 'pending' with retry_count 0 and no error. A discarded
            // order gets synced_utc set, so every "synced_utc IS NULL" query drops it. A retried
            // order only has last_error cleared, which also lifts a snapshot hold if one was
            // stored. Any other entity type only has its conflict closed.
            var entitySql = (entityType, discard) switch
            {
                ("outbox_command", true) => "UPDATE outbox_commands SET status = 'discarded', updated_utc = $now WHERE idempotency_key = $key AND status IN ('pending', 'failed')",
                ("outbox_command", false) => "UPDATE outbox_commands SET status = 'pending', retry_count = 0, last_error = '', updated_utc = $now WHERE idempotency_key = $key AND status IN ('pending', 'failed')",
                ("offline_order", true) => "UPDATE offline_orders SET status = 'discarded', synced_utc = $now, updated_utc = $now WHERE local_order_key = $key AND synced_utc IS NULL",
                ("offline_order", false) => "UPDATE offline_orders SET last_error = '', updated_utc = $now WHERE local_order_key = $key AND synced_utc IS NULL",
                _ => null
            };
            if (entitySql is not null)
            {
                await using var entity = connection.CreateCommand();
                entity.Transaction = transaction;
                entity.CommandText = entitySql;
                entity.Parameters.AddWithValue("$now", UtcNow());
                entity.Parameters.AddWithValue("$key", entityKey);
                await entity.ExecuteNonQueryAsync(cancellationToken);
            }
            // One commit covers both the closed conflict and the entity change, so neither can
            // persist without the other.
            await transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Open order conflicts caused by a temporary condition (network, sign-in or a server error),
    /// which a later pass may retry on its own.
    /// </summary>
    public Task<IReadOnlyList<long>> LoadRetryableOfflineOrderConflictIdsAsync(CancellationToken cancellationToken) =>
        LoadConflictIdsAsync("""
            SELECT id FROM sync_conflicts
             WHERE entity_type = 'offline_order' AND status = 'open'
               AND (conflict_code IN ('network', 'unauthorized') OR conflict_code LIKE 'http_5%')
             ORDER BY id
            """, nameof(LoadRetryableOfflineOrderConflictIdsAsync), cancellationToken);

    /// <summary>
    /// Open conflicts of closed continuations still waiting for the backend to prove their sale.
    /// </summary>
    public Task<IReadOnlyList<long>> LoadClosedShadowProofRetryIdsAsync(CancellationToken cancellationToken) =>
        LoadConflictIdsAsync("""
            SELECT c.id FROM sync_conflicts c
              JOIN offline_orders o ON o.local_order_key = c.entity_key
             WHERE c.entity_type = 'offline_order' AND c.status = 'open'
               AND o.status = 'closed' AND o.server_order_id > 0 AND o.synced_utc IS NULL
             ORDER BY c.id
            """, nameof(LoadClosedShadowProofRetryIdsAsync), cancellationToken);

    /// <summary>
    /// Shared reader for the conflict id queries. It returns the first column in query order, or an
    /// empty list when nothing matches. For the retryable query, a code of 'http_503' matches LIKE
    /// 'http_5%' while 'http_409' does not.
    /// </summary>
    private async Task<IReadOnlyList<long>> LoadConflictIdsAsync(string sql, string operation, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken, operation);
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var ids = new List<long>();
            while (await reader.ReadAsync(cancellationToken))
            {
                ids.Add(reader.GetInt64(0));
            }
            return ids;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// True when at least one unsynced order carries a hold in last_error. Synced rows are ignored
    /// even if their last_error still starts with the prefix.
    /// </summary>
    public async Task<bool> HasHeldInvoiceSnapshotsAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken, nameof(HasHeldInvoiceSnapshotsAsync));
        try
        {
            await using var connection = OpenConnection();
            return await ScalarIntAsync(connection,
                "SELECT COUNT(*) FROM offline_orders WHERE synced_utc IS NULL AND last_error LIKE 'snapshot_hold:%'",
                cancellationToken) > 0;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Releases the orders held under this hold scope once the backend generation differs from the
    /// one that rejected their snapshot, so they replay again. Returns how many were released.
    /// </summary>
    public async Task<int> ReleaseHeldInvoiceSnapshotsForBackendAsync(string holdScope, string backendGeneration, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken, nameof(ReleaseHeldInvoiceSnapshotsForBackendAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            // All matches are collected before any update, so the reader is disposed before the
            // writes run.
            var release = new List<(long Id, string Hold)>();
            await using (var find = connection.CreateCommand())
            {
                find.Transaction = transaction;
                find.CommandText = "SELECT id, last_error FROM offline_orders WHERE synced_utc IS NULL AND last_error LIKE 'snapshot_hold:%'";
                await using var reader = await find.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    // "snapshot_hold:" fingerprint ":v2:" scope ":" generation ":" reason
                    var parts = reader.GetString(1)[SnapshotHoldPrefix.Length..].Split(':', 5);
                    // With holdScope "store-1" and backendGeneration "g8", the example row is
                    // released. With "g7" it stays held, because the generation that rejected it
                    // is still current. Holds with fewer than five parts, no "v2" marker, or
                    // another scope are never released here.
                    if (parts.Length == 5 && parts[1] == "v2" && parts[2] == holdScope && parts[3] != backendGeneration)
                    {
                        release.Add((reader.GetInt64(0), reader.GetString(1)));
                    }
                }
            }
            var released = 0;
            foreach (var (id, hold) in release)
            {
                await using var update = connection.CreateCommand();
                update.Transaction = transaction;
                // The row is cleared only if its last_error is still the exact hold text read
                // above. released counts the rows actually changed, not the matches found.
                update.CommandText = "UPDATE offline_orders SET last_error = '', updated_utc = $now WHERE id = $id AND last_error = $hold";
                update.Parameters.AddWithValue("$now", UtcNow());
                update.Parameters.AddWithValue("$id", id);
                update.Parameters.AddWithValue("$hold", hold);
                released += await update.ExecuteNonQueryAsync(cancellationToken);
            }
            await transaction.CommitAsync(cancellationToken);
            return released;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Older queued order-context commands did not carry their order as aggregate; this fills it in
    /// from the payload so a partial replay can hold the order's later commands behind them.
    /// </summary>
    public async Task ReindexLegacyOrderContextCommandsAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken, nameof(ReindexLegacyOrderContextCommandsAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            var reindex = new List<(long Id, int OrderId)>();
            await using (var find = connection.CreateCommand())
            {
                find.Transaction = transaction;
                // Also picks up 'held_final' commands, which the replay loader never returns, so
                // those are reindexed as well.
                find.CommandText = """
                    SELECT id, aggregate_type, aggregate_id, encrypted_payload FROM outbox_commands
                     WHERE command_type = 'attach_order_context' AND status IN ('pending', 'failed', 'held_final')
                     ORDER BY id
                    """;
                await using var reader = await find.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    // A command already counts as indexed when its aggregate is "order" and its
                    // aggregate_id parses with NumberStyles.None. So "57" passes, but "-3", " 57"
                    // and "" do not.
                    var indexed = reader.GetString(1).Equals("order", StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(reader.GetString(2), NumberStyles.None, CultureInfo.InvariantCulture, out _);
                    // Only a payload that yields a positive order id is rewritten. Commands whose
                    // payload gives no id keep their aggregate unchanged.
                    if (!indexed && OrderOutboxIdentityPolicy.TryRead(Unprotect(reader.GetString(3)), out var orderId) && orderId > 0)
                    {
                        reindex.Add((reader.GetInt64(0), orderId));
                    }
                }
            }
            // Each update sets aggregate 'order' with the id as invariant text. A second run then
            // finds these rows indexed and leaves them alone.
            foreach (var (id, orderId) in reindex)
            {
                await using var update = connection.CreateCommand();
                update.Transaction = transaction;
                update.CommandText = "UPDATE outbox_commands SET aggregate_type = 'order', aggregate_id = $order, updated_utc = $now WHERE id = $id";
                update.Parameters.AddWithValue("$order", orderId.ToString(CultureInfo.InvariantCulture));
                update.Parameters.AddWithValue("$now", UtcNow());
                update.Parameters.AddWithValue("$id", id);
                await update.ExecuteNonQueryAsync(cancellationToken);
            }
            await transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// After a closed continuation synced, settles the order's queued item commands that its
    /// invoice snapshot already carried. False, with nothing changed, when any queued command of
    /// the order is newer than the snapshot or cannot be proven.
    /// </summary>
    public async Task<bool> RetireConfirmedClosedShadowCommandsAsync(OfflineOrderPayload order, CancellationToken cancellationToken)
    {
        if (order.OriginServerOrderId is not > 0)
        {
            return false;
        }
        // The watermark comes from the shadow evidence's visible baseline and is 0 when the order
        // has no evidence.
        var watermark = order.ShadowEvidence?.VisibleBaseline.SnapshotOutboxWatermark ?? 0;
        await gate.WaitAsync(cancellationToken, nameof(RetireConfirmedClosedShadowCommandsAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            // Runs inside the transaction. When DrainAsync reports blocked, the method returns
            // false before any update, and the uncommitted transaction leaves every command as it
            // was.
            var (blocked, rows) = await DrainAsync(connection, transaction, order.OriginServerOrderId.Value, watermark, cancellationToken);
            if (blocked)
            {
                return false;
            }
            foreach (var (id, _) in rows)
            {
                await using var update = connection.CreateCommand();
                update.Transaction = transaction;
                // Uses the same status guard as a normal send, so only 'pending' and 'failed' rows
                // change. The last_error text records why the command counts as sent without being
                // replayed.
                update.CommandText = """
                    UPDATE outbox_commands SET status = 'sent', sent_utc = $now, updated_utc = $now,
                           last_error = 'Captured by the closed local invoice.'
                     WHERE id = $id AND status IN ('pending', 'failed')
                    """;
                update.Parameters.AddWithValue("$now", UtcNow());
                update.Parameters.AddWithValue("$id", id);
                await update.ExecuteNonQueryAsync(cancellationToken);
            }
            // Returns true after commit even when no rows needed settling.
            await transaction.CommitAsync(cancellationToken);
            return true;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>The saved customer and vehicle snapshot of one scope, or null before the first sync.</summary>
    public async Task<NativeSyncSnapshot?> LoadOfflineSnapshotAsync(string scopeKey, CancellationToken cancellationToken)
    {
        // A key that is empty after normalizing returns null without taking the gate.
        scopeKey = NormalizeScopeKey(scopeKey);
        if (scopeKey.Length == 0)
        {
            return null;
        }
        await gate.WaitAsync(cancellationToken, nameof(LoadOfflineSnapshotAsync));
        try
        {
            await using var connection = OpenConnection();
            // No transaction is needed for this single read.
            return await ReadSnapshotAsync(connection, null, scopeKey, cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Reads through the gated snapshot loader. Returns null when there is no snapshot, no customer
    /// list, or no customer with that id; otherwise it returns the first match.
    /// </summary>
    public async Task<CustomerSummary?> FindCustomerAsync(string scopeKey, int customerId, CancellationToken cancellationToken) =>
        (await LoadOfflineSnapshotAsync(scopeKey, cancellationToken))?.Customers?.FirstOrDefault(customer => customer.Id == customerId);

    /// <summary>
    /// Puts a vehicle saved on the server into the scope's snapshot and vehicle profiles, and
    /// moves the vehicle identity revision on.
    /// </summary>
    public async Task ApplySavedVehicleProfileAsync(string scopeKey, VehicleSummary vehicle, CancellationToken cancellationToken)
    {
        // With an empty scope or a non-positive vehicle id, the snapshot is skipped, but the
        // profile is still cached and the revision still moves on below.
        scopeKey = NormalizeScopeKey(scopeKey);
        if (scopeKey.Length > 0 && vehicle.Id > 0)
        {
            await gate.WaitAsync(cancellationToken, nameof(ApplySavedVehicleProfileAsync));
            try
            {
                await using var connection = OpenConnection();
                await using var transaction = connection.BeginTransaction();
                if (await ReadSnapshotAsync(connection, transaction, scopeKey, cancellationToken) is { } snapshot)
                {
                    // Any entry with the same id is removed, and the new copy is appended at the
                    // end. Example: vehicles with ids 3, 7 and 9, saving 7, become 3, 9 and 7.
                    // With no saved snapshot, nothing is written.
                    var vehicles = snapshot.Vehicles.Where(existing => existing.Id != vehicle.Id).Append(vehicle).ToArray();
                    await WriteSnapshotAsync(connection, transaction, scopeKey, snapshot with { Vehicles = vehicles }, cancellationToken);
                }
                await transaction.CommitAsync(cancellationToken);
            }
            finally
            {
                gate.Release();
            }
        }
        // Runs after the gate is released, outside the snapshot transaction.
        await CacheVehicleProfileAsync(vehicle, cancellationToken);
        // Interlocked keeps the increment atomic for readers that do not hold the gate.
        Interlocked.Increment(ref vehicleIdentityRevision);
    }

    /// <summary>
    /// The server created the customer saved here under this client key: every snapshot and every
    /// pending order that used the local customer now points at the server's customer.
    /// </summary>
    public async Task MarkLocalCustomerSyncedAsync(string clientKey, CustomerSummary customer, CancellationToken cancellationToken)
    {
        // Checked before the gate is taken: a blank key or a non-positive server id throws without
        // any write.
        if (string.IsNullOrWhiteSpace(clientKey) || customer.Id <= 0)
        {
            throw new ArgumentException("A local customer key and a server customer are required.");
        }
        await gate.WaitAsync(cancellationToken, nameof(MarkLocalCustomerSyncedAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            var localIds = new HashSet<int>();
            var scopes = new List<(string ScopeKey, NativeSyncSnapshot Snapshot)>();
            await using (var read = connection.CreateCommand())
            {
                read.Transaction = transaction;
                read.CommandText = "SELECT scope_key, encrypted_json FROM offline_snapshots";
                await using var reader = await read.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    // Snapshots that deserialize to null are skipped and left unchanged.
                    if (JsonSerializer.Deserialize<NativeSyncSnapshot>(Unprotect(reader.GetString(1)), OfflineOrderJson) is { } snapshot)
                    {
                        scopes.Add((reader.GetString(0), snapshot));
                    }
                }
            }
            // The single copy that replaces the local entries in every snapshot. It keeps the
            // local client key and is no longer pending.
            var synced = customer with { ClientKey = clientKey, PendingSync = false };
            foreach (var (scopeKey, snapshot) in scopes)
            {
                var local = snapshot.Customers.Where(existing => string.Equals(existing.ClientKey, clientKey, StringComparison.Ordinal)).ToArray();
                if (local.Length == 0)
                {
                    continue;
                }
                // Only negative ids are collected, since these mark customers that exist only
                // locally. They are used below to find the orders that referenced them.
                localIds.UnionWith(local.Where(existing => existing.Id < 0).Select(existing => existing.Id));
                // Example: customers (-4, key "k1"), (88, no key) and (20), with server customer
                // 88 arriving for "k1", become (20) and (88, key "k1"). Dropping any entry already
                // holding the server id prevents a duplicate of customer 88.
                var customers = snapshot.Customers
                    .Where(existing => !string.Equals(existing.ClientKey, clientKey, StringComparison.Ordinal) && existing.Id != customer.Id)
                    .Append(synced)
                    .ToArray();
                await WriteSnapshotAsync(connection, transaction, scopeKey, snapshot with { Customers = customers }, cancellationToken);
            }
            var pending = new List<(long Id, OfflineOrderPayload Order)>();
            await using (var orders = connection.CreateCommand())
            {
                orders.Transaction = transaction;
                orders.CommandText = "SELECT id, encrypted_json FROM offline_orders WHERE synced_utc IS NULL";
                await using var reader = await orders.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    // Only unsynced orders whose customer is negative and was found among those
                    // local ids are picked up. Their CustomerId, for example -4, is rewritten to
                    // 88 below.
                    if (DeserializeOfflineOrder(Unprotect(reader.GetString(1))) is { CustomerId: < 0 } order && localIds.Contains(order.CustomerId.Value))
                    {
                        pending.Add((reader.GetInt64(0), order));
                    }
                }
            }
            foreach (var (id, order) in pending)
            {
                await using var update = connection.CreateCommand();
                update.Transaction = transaction;
                update.CommandText = "UPDATE offline_orders SET encrypted_json = $payload, updated_utc = $now WHERE id = $id";
                update.Parameters.AddWithValue("$payload", Protect(JsonSerializer.Serialize(order with { CustomerId = customer.Id }, OfflineOrderJson)));
                update.Parameters.AddWithValue("$now", UtcNow());
                update.Parameters.AddWithValue("$id", id);
                await update.ExecuteNonQueryAsync(cancellationToken);
            }
            // Snapshots and orders change in one commit, so no order can point at a customer id
            // that the snapshots no longer hold.
            await transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Stores the server's copy of fleet accounts, keyed by client key.</summary>
    public async Task UpsertFleetAccountsAsync(IReadOnlyList<FleetAccountSummary> accounts, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken, nameof(UpsertFleetAccountsAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            // Called with the transaction opened here, and only while the gate is held.
            await ReplaceFleetAccountsUnguardedAsync(connection, transaction, [], accounts, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// The server created the fleet account saved here under this client key; the local row takes
    /// its server id and details and is no longer pending.
    /// </summary>
    public async Task MarkLocalFleetAccountSyncedAsync(string clientKey, FleetAccountSummary account, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(clientKey) || account.Id <= 0)
        {
            throw new ArgumentException("A local fleet account key and a server account are required.");
        }
        // The client key is trimmed and the write goes through UpsertFleetAccountsAsync, which
        // takes the gate. This method does not take the gate itself.
        await UpsertFleetAccountsAsync([account with { ClientKey = clientKey.Trim() }], cancellationToken);
    }

    public async Task<OilPricingAdminSettings?> LoadOilPricingSettingsAsync(string scopeKey, CancellationToken cancellationToken)
    {
        // A missing or blank stored value gives null. Anything else is deserialized with the same
        // options used to write it.
        var saved = await LoadPreferenceAsync(OilPricingPreferenceKey(scopeKey), cancellationToken);
        return string.IsNullOrWhiteSpace(saved) ? null : JsonSerializer.Deserialize<OilPricingAdminSettings>(saved, OfflineOrderJson);
    }

    public Task SaveOilPricingSettingsAsync(string scopeKey, OilPricingAdminSettings settings, CancellationToken cancellationToken) =>
        SavePreferenceAsync(OilPricingPreferenceKey(scopeKey), JsonSerializer.Serialize(settings, OfflineOrderJson), cancellationToken);

    /// <summary>
    /// Settings are stored per normalized scope key, so two keys that normalize alike share one
    /// setting.
    /// </summary>
    private static string OilPricingPreferenceKey(string scopeKey) => "oil-pricing:" + NormalizeScopeKey(scopeKey);

    /// <summary>Specs decoded during this run, kept in memory only.</summary>
    public VehicleSpecsResult? TryGetVehicleSpecs(int vehicleId) =>
        vehicleSpecs.TryGetValue(vehicleId, out var specs) ? specs : null;

    /// <summary>
    /// Ids of zero or below are ignored. A later call for the same id replaces the earlier specs.
    /// </summary>
    public void CacheVehicleSpecs(int vehicleId, VehicleSpecsResult specs)
    {
        if (vehicleId > 0)
        {
            vehicleSpecs[vehicleId] = specs;
        }
    }

    /// <summary>
    /// Takes no gate itself; callers hold it. The transaction may be null for a plain read. With no
    /// stored row the scalar is not a string, and the method returns null.
    /// </summary>
    private async Task<NativeSyncSnapshot?> ReadSnapshotAsync(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string scopeKey,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT encrypted_json FROM offline_snapshots WHERE scope_key = $scopeKey";
        command.Parameters.AddWithValue("$scopeKey", scopeKey);
        return await command.ExecuteScalarAsync(cancellationToken) is string encrypted
            ? JsonSerializer.Deserialize<NativeSyncSnapshot>(Unprotect(encrypted), OfflineOrderJson)
            : null;
    }

    private async Task WriteSnapshotAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string scopeKey,
        NativeSyncSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Inserts the scope's snapshot or replaces its whole JSON. The caller's transaction
        // decides when the write becomes visible.
        command.CommandText = """
            INSERT INTO offline_snapshots (scope_key, encrypted_json, updated_utc) VALUES ($scopeKey, $json, $now)
            ON CONFLICT(scope_key) DO UPDATE SET encrypted_json = excluded.encrypted_json, updated_utc = excluded.updated_utc
            """;
        command.Parameters.AddWithValue("$scopeKey", scopeKey);
        command.Parameters.AddWithValue("$json", Protect(JsonSerializer.Serialize(snapshot, OfflineOrderJson)));
        command.Parameters.AddWithValue("$now", UtcNow());
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
