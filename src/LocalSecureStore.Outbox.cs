using System.Text.Json;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    /// <summary>
    /// Queues one command after every command already queued; the replay sends commands in this
    /// order. The payload is stored protected.
    /// </summary>
    public async Task EnqueueOutboxCommandAsync(
        string idempotencyKey,
        string commandType,
        string aggregateType,
        string aggregateId,
        string payloadJson,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(idempotencyKey) || string.IsNullOrWhiteSpace(commandType))
        {
            throw new ArgumentException("A queued command needs a request key and a command type.");
        }
        await gate.WaitAsync(cancellationToken, nameof(EnqueueOutboxCommandAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO outbox_commands
                    (idempotency_key, command_type, aggregate_type, aggregate_id, encrypted_payload, status, retry_count, last_error, created_utc, updated_utc)
                VALUES ($key, $type, $aggregateType, $aggregateId, $payload, 'pending', 0, '', $now, $now)
                """;
            command.Parameters.AddWithValue("$key", idempotencyKey.Trim());
            command.Parameters.AddWithValue("$type", commandType.Trim());
            command.Parameters.AddWithValue("$aggregateType", (aggregateType ?? "").Trim());
            command.Parameters.AddWithValue("$aggregateId", (aggregateId ?? "").Trim());
            command.Parameters.AddWithValue("$payload", Protect(payloadJson));
            command.Parameters.AddWithValue("$now", UtcNow());
            await command.ExecuteNonQueryAsync(cancellationToken);
            // The command's queue position is its write revision, which an offline copy's
            // watermark is compared with.
            await using var revision = connection.CreateCommand();
            revision.CommandText = "INSERT INTO outbox_write_revisions (outbox_id, revision) VALUES (last_insert_rowid(), last_insert_rowid())";
            await revision.ExecuteNonQueryAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// The highest write revision queued so far, 0 when nothing was queued: every queued command
    /// at or below it came before the capture.
    /// </summary>
    public async Task<long> CaptureOutboxWatermarkAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken, nameof(CaptureOutboxWatermarkAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT COALESCE(MAX(revision), 0) FROM outbox_write_revisions";
            return Convert.ToInt64(await command.ExecuteScalarAsync(cancellationToken), System.Globalization.CultureInfo.InvariantCulture);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Open conflicts, newest change first, with the start of their saved payload.</summary>
    public async Task<IReadOnlyList<SyncConflict>> LoadSyncConflictsAsync(CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken, nameof(LoadSyncConflictsAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT id, entity_type, entity_key, conflict_code, message, encrypted_payload, retry_count, created_utc, updated_utc
                  FROM sync_conflicts
                 WHERE status = 'open'
                 ORDER BY updated_utc DESC, id DESC
                """;
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var conflicts = new List<SyncConflict>();
            while (await reader.ReadAsync(cancellationToken))
            {
                var payload = Unprotect(reader.GetString(5));
                conflicts.Add(new SyncConflict(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    payload.Length > 240 ? payload[..240] + "…" : payload,
                    reader.GetInt32(6),
                    ParseStoredDate(reader.GetString(7)),
                    ParseStoredDate(reader.GetString(8))));
            }
            return conflicts;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Replaces the scope's snapshot with the server's. Customers saved here that the server does
    /// not know yet stay in it until their creation syncs.
    /// </summary>
    public async Task SaveOfflineSnapshotAsync(string scopeKey, NativeSyncSnapshot snapshot, CancellationToken cancellationToken)
    {
        scopeKey = NormalizeScopeKey(scopeKey);
        if (scopeKey.Length == 0)
        {
            throw new ArgumentException("A snapshot scope is required.", nameof(scopeKey));
        }
        await gate.WaitAsync(cancellationToken, nameof(SaveOfflineSnapshotAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            var previous = await ReadSnapshotAsync(connection, transaction, scopeKey, cancellationToken);
            var serverKeys = (snapshot.Customers ?? []).Select(customer => customer.ClientKey).Where(key => key.Length > 0).ToHashSet(StringComparer.Ordinal);
            var pendingLocal = (previous?.Customers ?? [])
                .Where(customer => customer.PendingSync && customer.Id < 0 && !serverKeys.Contains(customer.ClientKey))
                .ToArray();
            var merged = pendingLocal.Length == 0
                ? snapshot
                : snapshot with { Customers = (snapshot.Customers ?? []).Concat(pendingLocal).ToArray() };
            await WriteSnapshotAsync(connection, transaction, scopeKey, merged, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Adds a customer made while offline to the scope's snapshot under the next free negative id,
    /// marked as not yet confirmed by the server.
    /// </summary>
    public async Task<CustomerSummary> SaveOfflineCustomerAsync(
        string scopeKey,
        string clientKey,
        string firstName,
        string lastName,
        string phone,
        string email,
        string address,
        string city,
        string state,
        string postalCode,
        bool autoEmailReceipt,
        CancellationToken cancellationToken)
    {
        scopeKey = NormalizeScopeKey(scopeKey);
        if (scopeKey.Length == 0 || string.IsNullOrWhiteSpace(clientKey))
        {
            throw new ArgumentException("A snapshot scope and a customer key are required.");
        }
        await gate.WaitAsync(cancellationToken, nameof(SaveOfflineCustomerAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            var snapshot = await ReadSnapshotAsync(connection, transaction, scopeKey, cancellationToken)
                ?? new NativeSyncSnapshot([], [], []);
            var customers = snapshot.Customers ?? [];
            var existing = customers.FirstOrDefault(customer => string.Equals(customer.ClientKey, clientKey, StringComparison.Ordinal));
            if (existing is not null)
            {
                return existing;
            }
            var displayName = string.Join(" ", new[] { firstName, lastName }.Select(part => (part ?? "").Trim()).Where(part => part.Length > 0));
            var contact = string.IsNullOrWhiteSpace(phone) ? (email ?? "").Trim() : phone.Trim();
            var customer = new CustomerSummary(
                Math.Min(0, customers.Select(row => row.Id).DefaultIfEmpty(0).Min()) - 1,
                displayName,
                contact,
                "Saved on this workstation",
                (firstName ?? "").Trim(),
                (lastName ?? "").Trim(),
                (phone ?? "").Trim(),
                (email ?? "").Trim(),
                (address ?? "").Trim(),
                (city ?? "").Trim(),
                (state ?? "").Trim(),
                (postalCode ?? "").Trim(),
                clientKey.Trim(),
                PendingSync: true,
                AutoEmailReceipt: autoEmailReceipt);
            await WriteSnapshotAsync(connection, transaction, scopeKey, snapshot with { Customers = customers.Append(customer).ToArray() }, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return customer;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Saves a fleet account made or changed while offline under its client key, pending until
    /// the queued command syncs. An account the server already knows keeps its server id.
    /// </summary>
    public async Task<FleetAccountSummary> SaveLocalFleetAccountAsync(string clientKey, FleetAccountProfile profile, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(clientKey))
        {
            throw new ArgumentException("A fleet account key is required.", nameof(clientKey));
        }
        await gate.WaitAsync(cancellationToken, nameof(SaveLocalFleetAccountAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            await using (var upsert = connection.CreateCommand())
            {
                upsert.Transaction = transaction;
                upsert.CommandText = """
                    INSERT INTO local_fleet_accounts (client_key, name, contact, profile_json, pending_sync, last_error, created_utc, updated_utc)
                    VALUES ($clientKey, $name, $contact, $profileJson, 1, '', $now, $now)
                    ON CONFLICT(client_key) DO UPDATE SET
                        name = excluded.name,
                        contact = excluded.contact,
                        profile_json = excluded.profile_json,
                        pending_sync = 1,
                        updated_utc = excluded.updated_utc
                    """;
                upsert.Parameters.AddWithValue("$clientKey", clientKey.Trim());
                upsert.Parameters.AddWithValue("$name", (profile.CompanyName ?? "").Trim().ToUpperInvariant());
                upsert.Parameters.AddWithValue("$contact", (profile.Phone ?? "").Trim());
                upsert.Parameters.AddWithValue("$profileJson", JsonSerializer.Serialize(profile));
                upsert.Parameters.AddWithValue("$now", UtcNow());
                await upsert.ExecuteNonQueryAsync(cancellationToken);
            }
            FleetAccountSummary saved;
            await using (var read = connection.CreateCommand())
            {
                read.Transaction = transaction;
                read.CommandText = """
                    SELECT local_id, client_key, server_id, name, contact, customer_id, balance, pending_sync, profile_json
                      FROM local_fleet_accounts
                     WHERE client_key = $clientKey
                    """;
                read.Parameters.AddWithValue("$clientKey", clientKey.Trim());
                await using var reader = await read.ExecuteReaderAsync(cancellationToken);
                if (!await reader.ReadAsync(cancellationToken))
                {
                    throw new InvalidDataException("The fleet account could not be saved.");
                }
                saved = ReadFleetAccount(reader);
            }
            await transaction.CommitAsync(cancellationToken);
            return saved;
        }
        finally
        {
            gate.Release();
        }
    }
}
