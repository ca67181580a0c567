/*
 * Keeps per-store records on this workstation for three flows: closing the latest local shift,
 * recording card-terminal requests and their responses, and saving vehicle-creation drafts. Each
 * public method waits on the shared gate, opens its own connection, and in most cases works inside
 * a transaction that it commits only after every check passes. Records are filed under a scope
 * hash built from the environment URL, business and location. Terminal evidence must be staged,
 * with no observation, before ObserveTerminalPaymentEvidenceAsync can attach the terminal's
 * response. An approved observation whose attempt is missing from an order's payment lines blocks
 * further staging for that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Microsoft.Data.Sqlite;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    /// <summary>
    /// Marks the most recent shift for the scope as closed with the counted cash. A repeat call
    /// with the same amount on an already closed shift returns the saved entry, so a retried close
    /// is harmless.
    /// </summary>
    public async Task<LocalStoreShiftEntry> CloseLocalStoreShiftAsync(VehicleCreationIntentScope scope, decimal closingCash, int actorId, string actorName, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // The cash must lie between 0 and 1,000,000 and have at most two decimal places. For
        // example, 12.345 rounds to a different value and is rejected, while 12.30 passes.
        if (closingCash < 0 || closingCash > 1000000 || decimal.Round(closingCash, 2) != closingCash)
            throw new InvalidOperationException("Enter a valid counted cash amount.");
        var scopeHash = VehicleIntentScopeHash(scope);
        await gate.WaitAsync(cancellationToken, nameof(CloseLocalStoreShiftAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            // Only the latest shift row is considered. With no row at all there is nothing to
            // close, so the call fails.
            var current = await LatestLocalShiftAsync(connection, transaction, scopeHash, cancellationToken) ?? throw new InvalidOperationException("There is no saved store shift to close.");
            if (!current.Entry.Status.IsOpen)
            {
                // An already closed shift counts as success only when the stored closing cash
                // equals the new amount. Any other amount is an error, so a second close cannot
                // overwrite the first count.
                if (current.Entry.Status.ClosingCash == closingCash) return current.Entry;
                throw new InvalidOperationException("The most recent shift is already closed.");
            }
            var entry = current.Entry;
            // The status is rewritten so the shift reads closed and a new one may open. The
            // message notes that terminal settlement is still unconfirmed.
            var closedStatus = entry.Status with { IsOpen = false, IsClosed = true, CanOpen = true, RequiresOpen = false, ClosingCash = closingCash, ClosedBy = actorName, ClosedAt = now.ToString("O", CultureInfo.InvariantCulture), IsLocalJournal = true, Message = "Shift close saved. Any required card terminal settlement is not yet confirmed." };
            // Revision goes up by one on each successful close. ClosedUtc is stored in UTC while
            // ClosedAt keeps the caller's offset in round-trip format.
            var updated = entry with { Status = closedStatus, CloseActorId = actorId, ClosedUtc = now.ToUniversalTime(), Revision = entry.Revision + 1 };
            await using var update = connection.CreateCommand(); update.Transaction = transaction;
            // The state='open' guard makes the update touch nothing if another writer closed the
            // row after it was read.
            update.CommandText = "UPDATE local_store_shift_journal SET encrypted_json=$json,state='closed',updated_utc=$now WHERE id=$id AND state='open'";
            update.Parameters.AddWithValue("$json", Protect(JsonSerializer.Serialize(updated))); update.Parameters.AddWithValue("$now", UtcNow()); update.Parameters.AddWithValue("$id", current.RowId);
            // Any count other than one aborts before the commit, so the disposed transaction
            // discards the change.
            if (await update.ExecuteNonQueryAsync(cancellationToken) != 1) throw new InvalidOperationException("The shift changed while it was being closed.");
            await transaction.CommitAsync(cancellationToken);
            return updated;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Throws UnresolvedTerminalEvidenceException when any saved evidence for this scope and order
    /// holds an approved, Ok observation whose attempt id appears on none of the given payment
    /// lines. It returns quietly otherwise. The transaction may be null when the caller has none.
    /// </summary>
    private async Task EnsureNoUnacknowledgedTerminalEvidenceAsync(SqliteConnection connection, SqliteTransaction? transaction, string scopeHash, int orderId, IReadOnlyList<PaymentLineRequest> currentPayments, CancellationToken cancellationToken)
    {
        await using var earlier = connection.CreateCommand();
        earlier.Transaction = transaction;
        earlier.CommandText = "SELECT encrypted_json FROM local_terminal_payment_evidence WHERE scope_hash=$scope";
        earlier.Parameters.AddWithValue("$scope", scopeHash);
        await using var reader = await earlier.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            // Every row in the scope is read and decrypted, even those for other orders. One
            // unreadable row fails the whole check.
            var evidence = JsonSerializer.Deserialize<LocalTerminalPaymentEvidence>(Unprotect(reader.GetString(0))) ?? throw new InvalidDataException("A saved payment request could not be read.");
            // Status is trimmed and lowercased, so " Approved " matches. A missing status becomes
            // empty and the row is skipped.
            if (evidence.OrderId != orderId || (evidence.Observation?.Status?.Trim().ToLowerInvariant() ?? "") != "approved") continue;
            var approved = evidence.Observation;
            // For example, an approved attempt 42 against payment lines carrying only attempt 17
            // throws. A line with attempt 42 clears it. Attempt ids of zero or below never block.
            if (approved is not null && approved.Ok && approved.AttemptId > 0 && !currentPayments.Any(payment => payment.TerminalAttemptId == approved.AttemptId))
                throw new UnresolvedTerminalEvidenceException();
        }
    }
    /// <summary>
    /// Turns the exception-based check into a yes/no answer for callers. It runs without a
    /// transaction.
    /// </summary>
    public async Task<bool> HasUnacknowledgedTerminalEvidenceAsync(VehicleCreationIntentScope scope, int orderId, IReadOnlyList<PaymentLineRequest> currentPayments, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken, nameof(HasUnacknowledgedTerminalEvidenceAsync));
        try
        {
            await using var connection = OpenConnection();
            try { await EnsureNoUnacknowledgedTerminalEvidenceAsync(connection, null, VehicleIntentScopeHash(scope), orderId, currentPayments, cancellationToken); return false; }
            catch (UnresolvedTerminalEvidenceException) { return true; }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Records a card request as pending before it is sent to the terminal. Repeating the call with
    /// identical evidence is a no-op, while reusing its request key for different evidence is
    /// refused.
    /// </summary>
    public async Task StageTerminalPaymentEvidenceAsync(VehicleCreationIntentScope scope, LocalTerminalPaymentEvidence evidence, CancellationToken cancellationToken)
    {
        // Evidence must name a positive order, terminal and amount, carry a request key, and
        // belong to an invoice whose origin server order matches. It must also have no observation
        // yet, since responses are attached later by ObserveTerminalPaymentEvidenceAsync.
        if (evidence.OrderId <= 0 || evidence.TerminalId <= 0 || evidence.RequestedAmount <= 0 || string.IsNullOrWhiteSpace(evidence.RequestKey) || evidence.Observation is not null || evidence.Invoice.OriginServerOrderId != evidence.OrderId) throw new InvalidOperationException("Payment evidence is incomplete.");
        // The request key is stored only as its hash. The plain JSON is kept for comparing against
        // an existing row.
        var scopeHash = VehicleIntentScopeHash(scope); var keyHash = VehicleIntentHash(evidence.RequestKey); var json = JsonSerializer.Serialize(evidence);
        await gate.WaitAsync(cancellationToken, nameof(StageTerminalPaymentEvidenceAsync));
        try
        {
            await using var connection = OpenConnection(); await using var tx = connection.BeginTransaction();
            await using var find = connection.CreateCommand(); find.Transaction = tx; find.CommandText = "SELECT encrypted_json FROM local_terminal_payment_evidence WHERE scope_hash=$scope AND request_hash=$key"; find.Parameters.AddWithValue("$scope", scopeHash); find.Parameters.AddWithValue("$key", keyHash);
            if (await find.ExecuteScalarAsync(cancellationToken) is string encryptedExisting)
            {
                var existing = JsonSerializer.Deserialize<LocalTerminalPaymentEvidence>(Unprotect(encryptedExisting));
                // The stored copy is compared with its observation cleared, so a retry after a
                // response has been recorded still counts as the same request.
                if (existing is null || JsonSerializer.Serialize(existing with { Observation = null }) != json) throw new InvalidOperationException("The payment request identity is already in use.");
                await tx.CommitAsync(cancellationToken); return;
            }
            // New requests are refused while an earlier approval for the same order is missing
            // from EarlierPayments. The exception leaves the method uncommitted.
            await EnsureNoUnacknowledgedTerminalEvidenceAsync(connection, tx, scopeHash, evidence.OrderId, evidence.EarlierPayments, cancellationToken);
            // Completed sales are keyed by the hash of "server:" plus the order id, so order 57
            // looks up the hash of "server:57" within this scope.
            await using var completed = connection.CreateCommand(); completed.Transaction = tx; completed.CommandText = "SELECT 1 FROM local_eod_sales WHERE scope_hash=$scope AND order_key=$key LIMIT 1"; completed.Parameters.AddWithValue("$scope", scopeHash); completed.Parameters.AddWithValue("$key", VehicleIntentHash("server:" + evidence.OrderId.ToString(CultureInfo.InvariantCulture)));
            // A sale already closed for this invoice stops staging, so no second card request is
            // recorded.
            if (await completed.ExecuteScalarAsync(cancellationToken) is not null) throw new InvalidOperationException("This invoice is already closed on this workstation. No card request was sent.");
            await using var insert = connection.CreateCommand(); insert.Transaction = tx; insert.CommandText = "INSERT INTO local_terminal_payment_evidence(scope_hash,request_hash,encrypted_json,state,updated_utc) VALUES($scope,$key,$json,'pending',$now)"; insert.Parameters.AddWithValue("$scope", scopeHash); insert.Parameters.AddWithValue("$key", keyHash); insert.Parameters.AddWithValue("$json", Protect(json)); insert.Parameters.AddWithValue("$now", UtcNow());
            await insert.ExecuteNonQueryAsync(cancellationToken); await tx.CommitAsync(cancellationToken);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Attaches a terminal result to a staged request. After an approval is saved, later results
    /// cannot replace it.
    /// </summary>
    public async Task ObserveTerminalPaymentEvidenceAsync(VehicleCreationIntentScope scope, string requestKey, TerminalPaymentResult result, CancellationToken cancellationToken)
    {
        var scopeHash = VehicleIntentScopeHash(scope); var keyHash = VehicleIntentHash(requestKey);
        await gate.WaitAsync(cancellationToken, nameof(ObserveTerminalPaymentEvidenceAsync));
        try
        {
            await using var connection = OpenConnection(); await using var tx = connection.BeginTransaction();
            await using var find = connection.CreateCommand(); find.Transaction = tx;
            find.CommandText = "SELECT encrypted_json FROM local_terminal_payment_evidence WHERE scope_hash=$scope AND request_hash=$key";
            find.Parameters.AddWithValue("$scope", scopeHash); find.Parameters.AddWithValue("$key", keyHash);
            if (await find.ExecuteScalarAsync(cancellationToken) is not string encryptedEvidence) throw new InvalidOperationException("The local payment request was not saved.");
            var evidence = JsonSerializer.Deserialize<LocalTerminalPaymentEvidence>(Unprotect(encryptedEvidence)) ?? throw new InvalidDataException("The local payment request could not be read.");
            // The decrypted record must carry exactly the same request key. A result whose
            // TerminalId is zero or below skips the terminal comparison.
            if (!string.Equals(evidence.RequestKey, requestKey, StringComparison.Ordinal) || (result.TerminalId > 0 && result.TerminalId != evidence.TerminalId)) throw new InvalidDataException("The payment response does not match the saved request.");
            // The freeze depends on the saved status alone and not on Ok. Any later result is then
            // either rejected or ignored.
            if (evidence.Observation is { } existing && string.Equals(existing.Status, "approved", StringComparison.OrdinalIgnoreCase))
            {
                // A second approval must repeat the saved attempt id and amount. Non-approved
                // results are dropped, and the commit leaves the row unchanged.
                if (string.Equals(result.Status, "approved", StringComparison.OrdinalIgnoreCase) && (result.AttemptId != existing.AttemptId || result.Amount != existing.Amount)) throw new InvalidDataException("The saved terminal approval cannot be replaced.");
                await tx.CommitAsync(cancellationToken); return;
            }
            await using var update = connection.CreateCommand(); update.Transaction = tx;
            update.CommandText = "UPDATE local_terminal_payment_evidence SET encrypted_json=$json,state=$state,updated_utc=$now WHERE scope_hash=$scope AND request_hash=$key";
            update.Parameters.AddWithValue("$json", Protect(JsonSerializer.Serialize(evidence with { Observation = result })));
            // The row state becomes approved only when the status is approved and Ok is true.
            // Every other result is stored in the JSON but leaves the state at pending.
            update.Parameters.AddWithValue("$state", string.Equals(result.Status, "approved", StringComparison.OrdinalIgnoreCase) && result.Ok ? "approved" : "pending");
            update.Parameters.AddWithValue("$now", UtcNow()); update.Parameters.AddWithValue("$scope", scopeHash); update.Parameters.AddWithValue("$key", keyHash);
            await update.ExecuteNonQueryAsync(cancellationToken); await tx.CommitAsync(cancellationToken);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Returns all evidence for the scope, ordered by last update and then by request hash for a
    /// stable order. One unreadable row fails the whole load rather than returning a partial list.
    /// </summary>
    public async Task<IReadOnlyList<LocalTerminalPaymentEvidence>> LoadTerminalPaymentEvidenceAsync(VehicleCreationIntentScope scope, CancellationToken cancellationToken)
    {
        var scopeHash = VehicleIntentScopeHash(scope);
        await gate.WaitAsync(cancellationToken, nameof(LoadTerminalPaymentEvidenceAsync));
        try
        {
            await using var connection = OpenConnection(); await using var command = connection.CreateCommand();
            command.CommandText = "SELECT encrypted_json FROM local_terminal_payment_evidence WHERE scope_hash=$scope ORDER BY updated_utc,request_hash";
            command.Parameters.AddWithValue("$scope", scopeHash);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var result = new List<LocalTerminalPaymentEvidence>();
            while (await reader.ReadAsync(cancellationToken)) result.Add(JsonSerializer.Deserialize<LocalTerminalPaymentEvidence>(Unprotect(reader.GetString(0))) ?? throw new InvalidDataException("A saved terminal request could not be read."));
            return result;
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Produces the uppercase hex SHA-256 of the UTF-8 text, 64 characters long. It is used for
    /// scope, request, order and draft keys.
    /// </summary>
    private static string VehicleIntentHash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    private static string VehicleIntentScopeHash(VehicleCreationIntentScope scope)
    {
        // The scope needs positive business and location ids and an absolute http or https URL
        // with no user info, query or fragment. Anything else throws before any database work.
        if (scope is null || scope.BusinessId <= 0 || scope.LocationId <= 0 || !Uri.TryCreate(scope.BaseUrl?.Trim(), UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            throw new ArgumentException("A valid environment and store are required.");
        return VehicleIntentHash(JsonSerializer.Serialize(new { canonical = uri.AbsoluteUri.TrimEnd('/'), scope.BusinessId, scope.LocationId }));
    }
    private static void ValidateVehicleIntentIdentity(string operationKey, string orderKey, string customerReference)
    {
        // Operation keys must be 16–120 characters of letters, digits, '_' or '-'. Order keys must
        // be "server:" plus a positive number without a leading zero, or "local:LOCAL-" plus 1–150
        // such characters. Customer references must be "walkin", "server:" plus a number, or
        // "local:" plus 8–120 characters. Null fails like empty.
        if (!System.Text.RegularExpressions.Regex.IsMatch(operationKey ?? "", "^[A-Za-z0-9_-]{16,120}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant) || !System.Text.RegularExpressions.Regex.IsMatch(orderKey ?? "", "^(server:[1-9][0-9]*|local:LOCAL-[A-Za-z0-9_-]{1,150})$", System.Text.RegularExpressions.RegexOptions.CultureInvariant) || !System.Text.RegularExpressions.Regex.IsMatch(customerReference ?? "", "^(walkin|server:[1-9][0-9]*|local:[A-Za-z0-9_-]{8,120})$", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            throw new ArgumentException("A stable operation, order, and customer identity are required.");
    }
    /// <summary>
    /// Requires non-blank JSON of at most 100,000 characters whose root is an object. Malformed
    /// JSON throws from JsonDocument.Parse.
    /// </summary>
    private static void ValidateVehicleIntentJson(string json) { if (string.IsNullOrWhiteSpace(json) || json.Length > 100000) throw new ArgumentException("A vehicle request is required."); using var document = JsonDocument.Parse(json); if (document.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("The vehicle request must be an object."); }
    /// <summary>
    /// Checks that a prepared request still carries the intent's operation key and that its walk-in
    /// flag and customer id agree with both the intent's customer reference and the resolved
    /// customer id.
    /// </summary>
    private static void ValidatePreparedVehicleRequest(VehicleCreationIntent intent, string requestJson, int resolvedCustomerId)
    {
        ValidateVehicleIntentJson(requestJson);
        using var document = JsonDocument.Parse(requestJson);
        var root = document.RootElement;
        if (!root.TryGetProperty("operationKey", out var operation) || operation.ValueKind != JsonValueKind.String || operation.GetString() != intent.OperationKey) throw new ArgumentException("The request must retain its exact operation identity.");
        var requestWalkIn = root.TryGetProperty("isWalkIn", out var walkIn) && walkIn.ValueKind == JsonValueKind.True;
        // The customer id counts only when it is a JSON number that fits in an int. Anything else
        // reads as 0.
        var requestCustomer = root.TryGetProperty("customerId", out var customer) && customer.ValueKind == JsonValueKind.Number && customer.TryGetInt32(out var parsedCustomer) ? parsedCustomer : 0;
        if (intent.CustomerReference == "walkin")
        {
            // A walk-in needs isWalkIn set to JSON true and no customer id on either side.
            if (!requestWalkIn || resolvedCustomerId != 0 || requestCustomer != 0) throw new ArgumentException("Walk-in identity does not match the request.");
        }
        else
        {
            if (requestWalkIn || resolvedCustomerId <= 0 || requestCustomer != resolvedCustomerId) throw new ArgumentException("The saved customer mapping does not match the request.");
            // Characters from index 7 on follow "server:". For example, "server:42" passes only
            // when the resolved customer is 42. Local references skip this numeric check.
            if (intent.CustomerReference.StartsWith("server:", StringComparison.Ordinal) && (!int.TryParse(intent.CustomerReference.AsSpan(7), NumberStyles.None, CultureInfo.InvariantCulture, out var referenced) || referenced != resolvedCustomerId)) throw new ArgumentException("The selected customer does not match the request.");
        }
    }
    /// <summary>
    /// The scope hash is joined to the order key with '|', so the same order key in another store
    /// hashes differently.
    /// </summary>
    private static string VehicleIntentOrderHash(string scopeHash, string orderKey) => VehicleIntentHash(scopeHash + "|" + orderKey);
    private async Task<VehicleCreationIntent?> ReadVehicleIntentAsync(SqliteConnection connection, SqliteTransaction transaction, string scopeHash, string operationKey, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand(); command.Transaction = transaction;
        command.CommandText = "SELECT encrypted_json FROM vehicle_creation_intents WHERE scope_hash = $scope AND operation_key = $key LIMIT 1";
        command.Parameters.AddWithValue("$scope", scopeHash); command.Parameters.AddWithValue("$key", operationKey);
        // Returns null when no row exists. Otherwise the single matching row is decrypted and
        // deserialized.
        var value = await command.ExecuteScalarAsync(cancellationToken); return value is null ? null : JsonSerializer.Deserialize<VehicleCreationIntent>(Unprotect(value.ToString() ?? ""));
    }

    /// <summary>
    /// Saves a new draft under its operation key, or returns the stored draft when the same
    /// operation was already saved with identical content.
    /// </summary>
    public async Task<VehicleCreationIntent> SaveVehicleCreationDraftAsync(VehicleCreationIntentScope scope, VehicleCreationIntent intent, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(intent);
        var scopeHash = VehicleIntentScopeHash(scope);
        ValidateVehicleIntentIdentity(intent.OperationKey, intent.OrderKey, intent.CustomerReference);
        ValidateVehicleIntentJson(intent.DraftJson);
        // A new draft must not yet carry a prepared request or an acknowledged vehicle id.
        if (intent.PreparedRequestJson is not null || intent.AcknowledgedVehicleId is not null) throw new ArgumentException("A new draft cannot be pre-acknowledged or prepared.");
        var orderHash = VehicleIntentOrderHash(scopeHash, intent.OrderKey);
        // Only the draft fields are hashed into draft_hash. The conflict check further down
        // compares the fields themselves.
        var draftHash = VehicleIntentHash(JsonSerializer.Serialize(new { intent.OrderKey, intent.CustomerReference, intent.DraftJson }));
        await gate.WaitAsync(cancellationToken, nameof(SaveVehicleCreationDraftAsync));
        try
        {
            await using var connection = OpenConnection(); await using var transaction = connection.BeginTransaction();
            await using var insert = connection.CreateCommand(); insert.Transaction = transaction;
            // If a conflicting row makes the insert a no-op, the read-back below sees the earlier
            // draft instead of this one.
            insert.CommandText = "INSERT OR IGNORE INTO vehicle_creation_intents (scope_hash, operation_key, order_hash, draft_hash, encrypted_json, created_utc, updated_utc) VALUES ($scope, $key, $order, $draft, $json, $now, $now)";
            insert.Parameters.AddWithValue("$scope", scopeHash); insert.Parameters.AddWithValue("$key", intent.OperationKey); insert.Parameters.AddWithValue("$order", orderHash); insert.Parameters.AddWithValue("$draft", draftHash); insert.Parameters.AddWithValue("$json", Protect(JsonSerializer.Serialize(intent))); insert.Parameters.AddWithValue("$now", UtcNow());
            await insert.ExecuteNonQueryAsync(cancellationToken);
            var saved = await ReadVehicleIntentAsync(connection, transaction, scopeHash, intent.OperationKey, cancellationToken) ?? throw new InvalidDataException("The vehicle draft could not be saved.");
            // The same operation key with a different order, customer or draft is refused, and
            // nothing is committed.
            if (saved.OrderKey != intent.OrderKey || saved.CustomerReference != intent.CustomerReference || saved.DraftJson != intent.DraftJson) throw new InvalidOperationException("This operation is already associated with another vehicle draft.");
            await transaction.CommitAsync(cancellationToken); return saved;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Lists the drafts for one order in creation order, with the operation key breaking ties.
    /// </summary>
    public async Task<IReadOnlyList<VehicleCreationIntent>> LoadVehicleCreationDraftsAsync(VehicleCreationIntentScope scope, string orderKey, CancellationToken cancellationToken)
    {
        var scopeHash = VehicleIntentScopeHash(scope);
        // Only null or empty order keys are rejected here. Other keys are not checked against the
        // identity pattern.
        if (string.IsNullOrEmpty(orderKey)) throw new ArgumentException("An order identity is required.");
        var orderHash = VehicleIntentOrderHash(scopeHash, orderKey);
        await gate.WaitAsync(cancellationToken, nameof(LoadVehicleCreationDraftsAsync));
        try
        {
            await using var connection = OpenConnection(); await using var command = connection.CreateCommand();
            command.CommandText = "SELECT encrypted_json FROM vehicle_creation_intents WHERE scope_hash = $scope AND order_hash = $order ORDER BY created_utc, operation_key";
            command.Parameters.AddWithValue("$scope", scopeHash); command.Parameters.AddWithValue("$order", orderHash);
            var results = new List<VehicleCreationIntent>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                var intent = JsonSerializer.Deserialize<VehicleCreationIntent>(Unprotect(reader.GetString(0))) ?? throw new InvalidDataException("The vehicle draft is invalid.");
                // The order column holds only a hash, so each decrypted draft is checked against
                // the requested order key.
                if (intent.OrderKey != orderKey) throw new InvalidDataException("The vehicle draft belongs to a different order.");
                results.Add(intent);
            }
            return results;
        }
        finally { gate.Release(); }
    }
}
