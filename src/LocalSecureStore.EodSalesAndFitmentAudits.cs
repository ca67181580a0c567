/*
 * Keeps end-of-day sale records and a fitment audit upload queue in local SQLite, storing each
 * record as JSON that passes through Protect before writing and Unprotect after reading. Each
 * public method awaits gate before opening a connection and releases it in a finally block, so the
 * gate is held for the whole database exchange. Terminal sale intents and completed sales are
 * keyed by a hash of the scope plus a hash of the order identity, and a second write for the same
 * key succeeds only if its JSON matches the stored JSON exactly. Fitment audits follow a fixed
 * cycle: enqueue as not ready, release by business date, fetch a ready batch, then either
 * acknowledge (delete) or record a failed upload (the row stays queued).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
namespace MelreVo;
public sealed partial class LocalSecureStore
{
    /// <summary>
    /// Decides whether a locally created cash sale qualifies for backfill, returning true only when
    /// every guard passes and the payment lines add up to the accounted total. The sale must match
    /// the given local ID and key, need a keyed start, have no server origin, and be closed. Its
    /// close time must be verified, fall no earlier than creation and no later than five minutes
    /// from now. Its tax rate must lie in 0..1, its surcharge must be zero, and its items and
    /// payment lines must both be non-empty.
    /// </summary>
    private static bool CanBackfillCashSale(OfflineOrderPayload sale, int localId, string localKey)
    {
        // In the payment-line test, && binds tighter than ||, so a line is rejected if its amount
        // is not positive, or if it has neither a terminal ID nor a terminal attempt ID and its
        // method type is not cash; a line carrying either ID passes whatever its method type.
        if (sale.LocalOrderId != localId ||
            !string.Equals(sale.LocalOrderKey, localKey, StringComparison.Ordinal) ||
            !sale.RequiresKeyedStart ||
            sale.OriginServerOrderId.HasValue ||
            !string.Equals(sale.Status, "closed", StringComparison.OrdinalIgnoreCase) ||
            !sale.ClosedAtUtc.HasValue ||
            sale.EodCloseTimeUnverified ||
            sale.ClosedAtUtc.Value < sale.CreatedUtc ||
            sale.ClosedAtUtc.Value > DateTimeOffset.UtcNow.AddMinutes(5) ||
            !sale.TaxRate.HasValue ||
            sale.TaxRate.Value < 0 || sale.TaxRate.Value > 1 ||
            sale.EodSurchargeAmount != 0 ||
            sale.Items is not { Count: > 0 } ||
            sale.Items.Any(item => item.Quantity <= 0 || item.Price < 0) ||
            sale.PaymentLines is not { Count: > 0 } paymentLines ||
            paymentLines.Any(line => line.Amount <= 0 ||
                (line.TerminalId is null or <= 0 && line.TerminalAttemptId is null or <= 0 &&
                    !string.Equals(line.MethodType, "cash", StringComparison.OrdinalIgnoreCase))) ||
            !string.Equals(sale.PaymentMethod, "cash", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        try
        {
            // Exact decimal equality is required: payments of 5.00 and 5.75 qualify only if the
            // calculated total is exactly 10.75. An overflow while summing or calculating is
            // treated as not qualifying rather than being thrown.
            return paymentLines.Sum(line => line.Amount) ==
                OfflineOrderAccounting.Calculate(sale).Total;
        }
        catch (OverflowException)
        {
            return false;
        }
    }
    /// <summary>
    /// Returns the pending intents whose payments contain no integrated terminal tender.
    /// </summary>
    public Task<IReadOnlyList<LocalEodTerminalIntent>> LoadPendingNonterminalEodIntentsAsync(
        VehicleCreationIntentScope scope, CancellationToken cancellationToken)
        => LoadPendingEodIntentsAsync(scope, false, cancellationToken);
    /// <summary>
    /// Returns the pending intents whose payments contain an integrated terminal tender.
    /// </summary>
    public Task<IReadOnlyList<LocalEodTerminalIntent>> LoadPendingTerminalEodIntentsAsync(
        VehicleCreationIntentScope scope, CancellationToken cancellationToken)
        => LoadPendingEodIntentsAsync(scope, true, cancellationToken);
    private async Task<IReadOnlyList<LocalEodTerminalIntent>> LoadPendingEodIntentsAsync(
        VehicleCreationIntentScope scope, bool integratedTerminal, CancellationToken cancellationToken)
    {
        var scopeHash = VehicleIntentScopeHash(scope);
        await gate.WaitAsync(cancellationToken, nameof(LoadPendingEodIntentsAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            // Ordering by creation time and then by order key gives a stable replay order even
            // when two intents share a timestamp.
            command.CommandText = "SELECT encrypted_json FROM local_eod_terminal_intents " +
                "WHERE scope_hash=$scope AND status='pending' ORDER BY created_utc,order_key";
            command.Parameters.AddWithValue("$scope", scopeHash);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var results = new List<LocalEodTerminalIntent>();
            while (await reader.ReadAsync(cancellationToken))
            {
                var json = Unprotect(reader.GetString(0));
                var intent = JsonSerializer.Deserialize<LocalEodTerminalIntent>(json);
                // Rows that fail to deserialize, lack a proof invoice snapshot, have no payments
                // or belong to the other tender class are skipped but stay pending in the table,
                // so the opposite loader or a later call can still see them.
                if (intent is not null && intent.ProofInvoiceSnapshot is not null && intent.Payments.Count > 0 &&
                    OfflineShadowReplayPolicy.HasIntegratedTerminalTender(intent.Payments) ==
                    integratedTerminal)
                {
                    results.Add(intent);
                }
            }
            return results;
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Stores a terminal-paid sale as a pending end-of-day intent, at most one per server order
    /// within a scope.
    /// </summary>
    public async Task StageTerminalEodSaleAsync(
        VehicleCreationIntentScope scope, LocalEodTerminalIntent intent, CancellationToken cancellationToken)
    {
        // Each payment needs a positive amount and must carry both a terminal ID and a terminal
        // attempt ID or neither; the != rejects a payment with only one of the two.
        if (intent.Invoice.OriginServerOrderId <= 0 ||
            intent.Invoice.TaxRate is null ||
            intent.Payments.Count == 0 ||
            intent.Payments.Any(p => p.Amount <= 0 || (p.TerminalId is null or <= 0
                != (p.TerminalAttemptId is null or <= 0))))
        {
            throw new InvalidOperationException("An exact invoice and valid payments are required for the local report.");
        }
        var scopeHash = VehicleIntentScopeHash(scope);
        // The key comes only from the server order ID, so a server order 42 always maps to the
        // hash of "server:42" within the scope, whatever else the intent holds.
        var orderKey = VehicleIntentHash("server:" + intent.Invoice.OriginServerOrderId.ToString(CultureInfo.InvariantCulture));
        var json = JsonSerializer.Serialize(intent);
        await gate.WaitAsync(cancellationToken, nameof(StageTerminalEodSaleAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            await using (var find = connection.CreateCommand())
            {
                find.Transaction = transaction;
                find.CommandText = "SELECT encrypted_json FROM local_eod_terminal_intents WHERE scope_hash=$scope AND order_key=$key";
                find.Parameters.AddWithValue("$scope", scopeHash);
                find.Parameters.AddWithValue("$key", orderKey);
                var existing = await find.ExecuteScalarAsync(cancellationToken);
                if (existing is not null)
                {
                    // Staging the same intent again is a no-op that commits the read-only
                    // transaction; any difference in the serialized JSON means a conflicting
                    // payment and throws, leaving the saved row unchanged.
                    if (Unprotect(Convert.ToString(existing, CultureInfo.InvariantCulture) ?? "") != json)
                    {
                        throw new InvalidOperationException("A different terminal payment is already saved for this order.");
                    }
                    await transaction.CommitAsync(cancellationToken);
                    return;
                }
            }
            await using (var insert = connection.CreateCommand())
            {
                insert.Transaction = transaction;
                insert.CommandText = "INSERT INTO local_eod_terminal_intents(scope_hash,order_key,encrypted_json,status,created_utc,updated_utc) " +
                    "VALUES($scope,$key,$payload,'pending',$now,$now)";
                insert.Parameters.AddWithValue("$scope", scopeHash);
                insert.Parameters.AddWithValue("$key", orderKey);
                insert.Parameters.AddWithValue("$payload", Protect(json));
                insert.Parameters.AddWithValue("$now", UtcNow());
                await insert.ExecuteNonQueryAsync(cancellationToken);
            }
            await transaction.CommitAsync(cancellationToken);
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Records a closed sale in the completed-sales ledger using the caller's connection and
    /// transaction; it takes no gate and commits nothing, so whether the row persists depends on
    /// the caller's transaction.
    /// </summary>
    private async Task SaveCompletedEodSaleAsync(
        SqliteConnection connection, SqliteTransaction transaction, VehicleCreationIntentScope scope,
        OfflineOrderPayload payload, CancellationToken cancellationToken)
    {
        if (!string.Equals(payload.Status, "closed", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Only completed sales can be recorded in the local ledger.");
        }
        var scopeHash = VehicleIntentScopeHash(scope);
        // A positive server order ID wins over the local key, so a sale with server ID 42 is keyed
        // as "server:42", while one without is keyed as "local:" plus its local order key.
        var identityHash = VehicleIntentHash(payload.OriginServerOrderId is > 0
            ? "server:" + payload.OriginServerOrderId.Value.ToString(CultureInfo.InvariantCulture)
            : "local:" + payload.LocalOrderKey);
        var json = JsonSerializer.Serialize(payload);
        await using (var find = connection.CreateCommand())
        {
            find.Transaction = transaction;
            find.CommandText = "SELECT encrypted_json FROM local_eod_sales WHERE scope_hash=$scope AND order_key=$key";
            find.Parameters.AddWithValue("$scope", scopeHash);
            find.Parameters.AddWithValue("$key", identityHash);
            var existing = await find.ExecuteScalarAsync(cancellationToken);
            if (existing is not null)
            {
                var saved = DeserializeOfflineOrder(Unprotect(Convert.ToString(
                    existing, CultureInfo.InvariantCulture) ?? ""));
                // The stored row is deserialized and serialized again before comparing, so both
                // sides pass through the same JSON shape; an unreadable row or any differing field
                // throws, and an exact match returns without writing.
                if (saved is null || JsonSerializer.Serialize(saved) != json)
                {
                    throw new InvalidOperationException("The completed local sale already has different saved details.");
                }
                return;
            }
        }
        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = "INSERT INTO local_eod_sales(scope_hash,order_key,encrypted_json,closed_utc) " +
            "VALUES($scope,$key,$payload,$closed)";
        insert.Parameters.AddWithValue("$scope", scopeHash);
        insert.Parameters.AddWithValue("$key", identityHash);
        insert.Parameters.AddWithValue("$payload", Protect(json));
        // The close time falls back to the last update time and is written in round-trip "O"
        // format; LoadCompletedEodSalesAsync sorts on this text.
        insert.Parameters.AddWithValue("$closed", (payload.ClosedAtUtc ?? payload.UpdatedUtc).ToString("O", CultureInfo.InvariantCulture));
        await insert.ExecuteNonQueryAsync(cancellationToken);
    }
    /// <summary>
    /// Returns every completed sale for the scope, ordered by stored close time and then by order
    /// key.
    /// </summary>
    public async Task<IReadOnlyList<OfflineOrderPayload>> LoadCompletedEodSalesAsync(
        VehicleCreationIntentScope scope, CancellationToken cancellationToken)
    {
        var scopeHash = VehicleIntentScopeHash(scope);
        await gate.WaitAsync(cancellationToken, nameof(LoadCompletedEodSalesAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            command.CommandText = "SELECT encrypted_json FROM local_eod_sales WHERE scope_hash=$scope ORDER BY closed_utc, order_key";
            command.Parameters.AddWithValue("$scope", scopeHash);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var result = new List<OfflineOrderPayload>();
            while (await reader.ReadAsync(cancellationToken))
            {
                // Unlike the intent loaders, which skip bad rows, an unreadable or non-closed row
                // here throws and aborts the whole load.
                var payload = DeserializeOfflineOrder(Unprotect(reader.GetString(0)))
                    ?? throw new InvalidDataException("A local completed sale could not be read.");
                if (!string.Equals(payload.Status, "closed", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("A local completed sale has an invalid status.");
                }
                result.Add(payload);
            }
            return result;
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Stores a row-independent audit without putting the VIN into a SQLite column.
    /// A retried transaction with the same event ID is intentionally idempotent.
    /// </summary>
    public async Task<bool> EnqueueFitmentAuditAsync(
        FitmentAuditSnapshot snapshot, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // The event ID is the conflict key for the queue, so it must parse as a GUID.
        if (!Guid.TryParse(snapshot.EventId, out _))
        {
            throw new ArgumentException("A stable fitment audit event ID is required.", nameof(snapshot));
        }
        var json = JsonSerializer.Serialize(snapshot, FitmentAuditJson);
        await gate.WaitAsync(cancellationToken, nameof(EnqueueFitmentAuditAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            // New rows start not ready for upload with zero retries; on a duplicate event ID the
            // existing row, including its ready flag and retry count, is left untouched.
            command.CommandText = """
                INSERT INTO fitment_audit_queue
                    (event_id, business_date, category_code, vehicle_id, ready_to_upload,
                     encrypted_payload, retry_count, last_error, created_utc, updated_utc)
                VALUES
                    ($eventId, $businessDate, $categoryCode, $vehicleId, 0,
                     $payload, 0, '', $now, $now)
                ON CONFLICT(event_id) DO NOTHING
                """;
            command.Parameters.AddWithValue("$eventId", snapshot.EventId);
            command.Parameters.AddWithValue("$businessDate", snapshot.BusinessDate);
            command.Parameters.AddWithValue("$categoryCode", snapshot.CategoryCode);
            command.Parameters.AddWithValue("$vehicleId", snapshot.VehicleId);
            command.Parameters.AddWithValue("$payload", Protect(json));
            command.Parameters.AddWithValue("$now", UtcNow());
            // SQLite reports zero changed rows when the conflict clause skips the insert, so the
            // result is true for a new audit and false for a repeat.
            return await command.ExecuteNonQueryAsync(cancellationToken) == 1;
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Makes queued audits up to and including the given business date eligible for upload.
    /// </summary>
    public async Task<int> ReleaseFitmentAuditsThroughDateAsync(
        DateOnly businessDate, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken, nameof(ReleaseFitmentAuditsThroughDateAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            // Only rows still marked not ready are updated, so calling again for the same date
            // returns 0 and leaves earlier timestamps alone.
            command.CommandText = """
                UPDATE fitment_audit_queue
                   SET ready_to_upload = 1,
                       updated_utc = $now
                 WHERE ready_to_upload = 0
                   AND business_date <= $businessDate
                """;
            // The bound is text in yyyy-MM-dd form, so the <= comparison follows calendar order
            // only for stored dates in that same form.
            command.Parameters.AddWithValue(
                "$businessDate", businessDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("$now", UtcNow());
            return await command.ExecuteNonQueryAsync(cancellationToken);
        }
        finally { gate.Release(); }
    }
    public async Task<IReadOnlyList<PendingFitmentAudit>> GetReadyFitmentAuditsAsync(
        int limit, CancellationToken cancellationToken)
    {
        // The batch size is forced into 1..100, so a request for 0 returns at most one row and a
        // request for 500 returns at most 100.
        limit = Math.Clamp(limit, 1, 100);
        await gate.WaitAsync(cancellationToken, nameof(GetReadyFitmentAuditsAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var command = connection.CreateCommand();
            // Oldest business dates go first, and within a date the earliest queued audits come
            // first.
            command.CommandText = """
                SELECT event_id, encrypted_payload
                  FROM fitment_audit_queue
                 WHERE ready_to_upload = 1
                 ORDER BY business_date, created_utc
                 LIMIT $limit
                """;
            command.Parameters.AddWithValue("$limit", limit);
            var rows = new List<PendingFitmentAudit>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var eventId = reader.GetString(0);
                var json = Unprotect(reader.GetString(1));
                // Rows whose JSON fails to decode are logged and kept, and rows whose embedded
                // event ID differs from the column are skipped without logging; both stay ready,
                // still count against the limit, and come back on every later fetch, so a batch
                // can hold fewer rows than requested.
                try
                {
                    var snapshot = JsonSerializer.Deserialize<FitmentAuditSnapshot>(json, FitmentAuditJson);
                    if (snapshot is not null &&
                        string.Equals(snapshot.EventId, eventId, StringComparison.OrdinalIgnoreCase))
                    {
                        rows.Add(new PendingFitmentAudit(eventId, snapshot));
                    }
                }
                catch (JsonException exception)
                {
                    FileLogger.Warning(
                        "Fitment audit record could not be decoded and was retained. " +
                        $"Event={FileLogger.SafeIdentifier(eventId)}; Reason={exception.Message}");
                }
            }
            return rows;
        }
        finally { gate.Release(); }
    }
    public async Task AcknowledgeFitmentAuditsAsync(
        IReadOnlyCollection<string> eventIds, CancellationToken cancellationToken)
    {
        // Only GUID-shaped IDs are used, duplicates are dropped ignoring case, and anything past
        // the first 100 is ignored, so the caller must call again for larger sets; an empty result
        // returns without taking the gate.
        var ids = eventIds.Where(id => Guid.TryParse(id, out _)).Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToArray();
        if (ids.Length == 0) return;
        await gate.WaitAsync(cancellationToken, nameof(AcknowledgeFitmentAuditsAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            foreach (var id in ids)
            {
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = "DELETE FROM fitment_audit_queue WHERE event_id = $eventId";
                command.Parameters.AddWithValue("$eventId", id);
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            // All deletes share one transaction, so an exception before this commit leaves every
            // listed audit queued.
            transaction.Commit();
        }
        finally { gate.Release(); }
    }
    public async Task MarkFitmentAuditUploadFailedAsync(
        IReadOnlyCollection<string> eventIds, string error, CancellationToken cancellationToken)
    {
        // Uses the same filtering as acknowledgement: GUIDs only, case-insensitive de-duplication,
        // at most 100 IDs.
        var ids = eventIds.Where(id => Guid.TryParse(id, out _)).Distinct(StringComparer.OrdinalIgnoreCase).Take(100).ToArray();
        if (ids.Length == 0) return;
        await gate.WaitAsync(cancellationToken, nameof(MarkFitmentAuditUploadFailedAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            foreach (var id in ids)
            {
                await using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // The row keeps its ready flag, so it is returned again by the next fetch; only
                // the retry count grows and the last error is overwritten.
                command.CommandText = """
                    UPDATE fitment_audit_queue
                       SET retry_count = retry_count + 1,
                           last_error = $error,
                           updated_utc = $now
                     WHERE event_id = $eventId
                    """;
                command.Parameters.AddWithValue("$eventId", id);
                // The error must not be null; longer messages keep only their first 800
                // characters, so a 1000-character message is stored as its first 800.
                command.Parameters.AddWithValue("$error", error.Length > 800 ? error[..800] : error);
                command.Parameters.AddWithValue("$now", UtcNow());
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            transaction.Commit();
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Builds a normalized vehicle profile key by trimming and upper-casing year, make, model, trim
    /// and engine, dropping empty parts and joining the rest with "|"; for example "2019", " honda
    /// ", "Civic", "" and "2.0L" give "2019|HONDA|CIVIC|2.0L". Any null part throws.
    /// </summary>
    public static string VehicleProfileKey(VehicleSummary vehicle) =>
        string.Join("|", new[] { vehicle.Year, vehicle.Make, vehicle.Model, vehicle.Trim, vehicle.Engine }
            .Select(part => part.Trim().ToUpperInvariant())
            .Where(part => part.Length > 0));
    /// <summary>
    /// Returns only the total from the shared offline order calculation.
    /// </summary>
    private static decimal OfflineOrderTotal(OfflineOrderPayload payload) =>
        OfflineOrderTotals(payload).Total;
    /// <summary>
    /// Delegates to OfflineOrderAccounting.Calculate, the calculation that CanBackfillCashSale also
    /// compares payments against.
    /// </summary>
    private static OrderTotalsResult OfflineOrderTotals(OfflineOrderPayload payload) =>
        OfflineOrderAccounting.Calculate(payload);
}
