/*
 * Keeps an encrypted ledger of end-of-day adjustments in the SQLite table local_eod_adjustments,
 * with each row keyed by a scope hash and a hash of an event identity string. Staging methods
 * write pending Recall, reversal or cash-movement rows before a server call, and the observation
 * and confirmation methods later rewrite or delete those rows with a compare-and-swap on the
 * stored ciphertext. SaveEodAdjustmentAsync records server-confirmed adjustments idempotently,
 * using the same prefixes such as "cash-local:" and "reversal-local:", so a confirmation lands on
 * the key its staged row used. Every method waits on the shared gate, opens its own connection and
 * passes payloads through Protect and Unprotect. A final counter reports synced offline cash
 * orders that still have no end-of-day sale row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    public async Task<LocalEodAdjustment> StageRecallEodIntentAsync(VehicleCreationIntentScope scope, string action, long sessionId, decimal amount, string method, string reference, string requestKey, int actor, CancellationToken cancellationToken)
    {
        // The action must be one of four verbs, the request key must be 1 to 120 characters, and a
        // zero amount is allowed, for example for "zero" or "authorize".
        if (action is not ("collect" or "refund" or "zero" or "authorize") || sessionId <= 0 || requestKey.Length == 0 || requestKey.Length > 120 || amount < 0)
            throw new ArgumentException("A valid Recall intent is required.");
        var entry = new LocalEodAdjustment($"pending_recall_{action}", 0, 0, amount, 0, 0, [], reference.Trim(), DateTimeOffset.UtcNow, requestKey, method.Trim(), sessionId.ToString(System.Globalization.CultureInfo.InvariantCulture), actor);
        var scopeHash = VehicleIntentScopeHash(scope);
        // The key depends only on action and session, not on requestKey, so a second "collect" for
        // session 42 hashes "recall-local:collect:42" again and is refused below, whatever its
        // request key.
        var eventKey = VehicleIntentHash($"recall-local:{action}:{sessionId}");
        await gate.WaitAsync(cancellationToken, nameof(StageRecallEodIntentAsync));
        try
        {
            await using var connection = OpenConnection();
            // The find and the insert share one transaction, so the duplicate check and the write
            // commit together.
            await using var transaction = connection.BeginTransaction();
            await using var find = connection.CreateCommand(); find.Transaction = transaction;
            find.CommandText = "SELECT encrypted_json FROM local_eod_adjustments WHERE scope_hash=$scope AND event_key=$key";
            find.Parameters.AddWithValue("$scope", scopeHash); find.Parameters.AddWithValue("$key", eventKey);
            // Any existing row blocks a new attempt, including one that already carries an
            // observed RecallSession, until that row is removed.
            if (await find.ExecuteScalarAsync(cancellationToken) is string) throw new InvalidOperationException("This Recall already has an unresolved settlement attempt.");
            await using var insert = connection.CreateCommand(); insert.Transaction = transaction;
            insert.CommandText = "INSERT INTO local_eod_adjustments(scope_hash,event_key,encrypted_json,occurred_utc) VALUES($scope,$key,$payload,$time)";
            insert.Parameters.AddWithValue("$scope", scopeHash); insert.Parameters.AddWithValue("$key", eventKey);
            insert.Parameters.AddWithValue("$payload", Protect(JsonSerializer.Serialize(entry)));
            insert.Parameters.AddWithValue("$time", entry.OccurredUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            // The returned entry is what SaveRecallEodObservationAsync later expects as pending,
            // so callers should keep it unchanged.
            await insert.ExecuteNonQueryAsync(cancellationToken); await transaction.CommitAsync(cancellationToken); return entry;
        }
        finally { gate.Release(); }
    }

    public async Task SaveRecallEodObservationAsync(VehicleCreationIntentScope scope, LocalEodAdjustment pending, OrderRecallSession response, CancellationToken cancellationToken)
    {
        // Mismatches return silently rather than throw. NumberStyles.None accepts digits only, so
        // a signed or padded Reference is ignored, and the response must belong to the same
        // session.
        if (!long.TryParse(pending.Reference, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var sessionId) || response.SessionId != sessionId || !pending.Kind.StartsWith("pending_recall_", StringComparison.Ordinal)) return;
        // Rebuilds the staging key from the stored kind: "pending_recall_refund" with Reference
        // "42" gives "recall-local:refund:42", the same text StageRecallEodIntentAsync hashed.
        var action = pending.Kind["pending_recall_".Length..]; var scopeHash = VehicleIntentScopeHash(scope); var eventKey = VehicleIntentHash($"recall-local:{action}:{pending.Reference}");
        await gate.WaitAsync(cancellationToken, nameof(SaveRecallEodObservationAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var find = connection.CreateCommand();
            find.CommandText = "SELECT encrypted_json FROM local_eod_adjustments WHERE scope_hash=$scope AND event_key=$key";
            find.Parameters.AddWithValue("$scope", scopeHash); find.Parameters.AddWithValue("$key", eventKey);
            // If no row exists, for example after an earlier authorization deleted it, there is
            // nothing to update.
            if (await find.ExecuteScalarAsync(cancellationToken) is not string before) return;
            // Kind and LocalKey (the request key) must match, so an observation for one attempt
            // cannot overwrite a different attempt's row.
            var entry = JsonSerializer.Deserialize<LocalEodAdjustment>(Unprotect(before)); if (entry is null || entry.Kind != pending.Kind || entry.LocalKey != pending.LocalKey) return;
            // Only an "authorize" action that comes back "authorized" ends the intent. Every other
            // response is kept on the row, which therefore still blocks a new attempt for that
            // action and session.
            await using var update = connection.CreateCommand(); var terminalAuthorization = action == "authorize" && response.Status == "authorized";
            // Matching on encrypted_json=$before makes both statements a compare-and-swap: if the
            // row changed since it was read, zero rows are affected and the observation is dropped
            // without error.
            update.CommandText = terminalAuthorization ? "DELETE FROM local_eod_adjustments WHERE scope_hash=$scope AND event_key=$key AND encrypted_json=$before" : "UPDATE local_eod_adjustments SET encrypted_json=$payload WHERE scope_hash=$scope AND event_key=$key AND encrypted_json=$before";
            update.Parameters.AddWithValue("$scope", scopeHash); update.Parameters.AddWithValue("$key", eventKey); update.Parameters.AddWithValue("$before", before);
            // Only the UPDATE form uses $payload. The row keeps its original fields with the
            // latest response attached.
            if (!terminalAuthorization) update.Parameters.AddWithValue("$payload", Protect(JsonSerializer.Serialize(entry with { RecallSession = response })));
            await update.ExecuteNonQueryAsync(cancellationToken);
        }
        finally { gate.Release(); }
    }

    public async Task SaveEodAdjustmentAsync(VehicleCreationIntentScope scope, LocalEodAdjustment entry, CancellationToken cancellationToken)
    {
        // Only server-confirmed kinds with a positive ServerId and non-negative amounts are
        // accepted. Pending kinds such as "pending_refund" are rejected here.
        if (entry.ServerId <= 0 || entry.Kind is not ("pay_in" or "pay_out" or "refund" or "void") || entry.Amount < 0 || entry.CashAmount < 0 || entry.TaxAmount < 0) throw new ArgumentException("A confirmed adjustment and server identity are required.");
        var scopeHash = VehicleIntentScopeHash(scope);
        string eventSource;
        // With a LocalKey the identity matches the staged row's key, so "reversal-local:" for
        // refund or void and "cash-local:" otherwise. Without one it falls back to the server id,
        // so a refund with ServerId 17 gives "adjustment:17" and a pay_in gives "cash:17".
        if (!string.IsNullOrWhiteSpace(entry.LocalKey)) eventSource = (entry.Kind is "refund" or "void" ? "reversal-local:" : "cash-local:") + entry.LocalKey; else eventSource = (entry.Kind is "refund" or "void" ? "adjustment:" : "cash:") + entry.ServerId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var eventKey = VehicleIntentHash(eventSource);
        var json = JsonSerializer.Serialize(entry);
        await gate.WaitAsync(cancellationToken, nameof(SaveEodAdjustmentAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var find = connection.CreateCommand();
            find.CommandText = "SELECT encrypted_json FROM local_eod_adjustments WHERE scope_hash=$scope AND event_key=$key";
            find.Parameters.AddWithValue("$scope", scopeHash); find.Parameters.AddWithValue("$key", eventKey);
            var existing = await find.ExecuteScalarAsync(cancellationToken);
            if (existing is not null)
            {
                // Convert.ToString yields null only for a null value. That cannot happen here
                // because existing was checked, and the fallback "" only satisfies the nullable
                // type.
                var current = JsonSerializer.Deserialize<LocalEodAdjustment>(Unprotect(Convert.ToString(existing, System.Globalization.CultureInfo.InvariantCulture) ?? ""));
                // The stored entry is re-serialized with the new OccurredUtc, so a retry that
                // differs only in its timestamp counts as identical, while any other difference
                // throws.
                if (current is null || JsonSerializer.Serialize(current with { OccurredUtc = entry.OccurredUtc }) != json) throw new InvalidOperationException("A different adjustment already uses this identity.");
                // Local intent keys are immutable. A retry after an unknown response must not rewrite a cash
                // entry that may already have been drained by discovery.
                return;
            }
            await using var insert = connection.CreateCommand();
            insert.CommandText = "INSERT INTO local_eod_adjustments(scope_hash,event_key,encrypted_json,occurred_utc) VALUES($scope,$key,$payload,$time)";
            // The timestamp is converted to UTC before formatting, so every occurred_utc value
            // carries a +00:00 offset and the text ORDER BY in LoadEodAdjustmentsAsync sorts
            // chronologically.
            insert.Parameters.AddWithValue("$scope", scopeHash); insert.Parameters.AddWithValue("$key", eventKey); insert.Parameters.AddWithValue("$payload", Protect(json)); insert.Parameters.AddWithValue("$time", entry.OccurredUtc.ToUniversalTime().ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            await insert.ExecuteNonQueryAsync(cancellationToken);
        }
        finally { gate.Release(); }
    }

    public async Task<LocalEodAdjustment> SaveLocalCashMovementAsync(VehicleCreationIntentScope scope, string kind, decimal amount, string category, string reference, string notes, int actorUserId, CancellationToken cancellationToken)
    {
        // The amount must be in (0, 1,000,000] with at most two decimals. 12.345 rounds to 12.34,
        // fails the equality and is rejected.
        if (kind is not ("pay_in" or "pay_out") || amount <= 0m || amount > 1000000m || decimal.Round(amount,2) != amount) throw new ArgumentException("Enter a valid cash movement.");
        // A fresh GUID per call means every movement gets its own key, so no duplicate lookup is
        // needed before inserting.
        var immutableKey = Guid.NewGuid().ToString("N");
        // The entry is created unconfirmed and returned. ConfirmLocalCashMovementAsync later needs
        // this exact value back to attach the server id.
        var entry = new LocalEodAdjustment(kind, 0, 0, amount, 0m, amount, [], notes.Trim(), DateTimeOffset.UtcNow, immutableKey, category.Trim(), reference.Trim(), actorUserId);
        var scopeHash = VehicleIntentScopeHash(scope); var eventKey = VehicleIntentHash("cash-local:" + immutableKey); var json = JsonSerializer.Serialize(entry);
        await gate.WaitAsync(cancellationToken, nameof(SaveLocalCashMovementAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            await using var insert = connection.CreateCommand(); insert.Transaction = transaction;
            insert.CommandText = "INSERT INTO local_eod_adjustments(scope_hash,event_key,encrypted_json,occurred_utc) VALUES($scope,$key,$payload,$time)";
            insert.Parameters.AddWithValue("$scope", scopeHash); insert.Parameters.AddWithValue("$key", eventKey); insert.Parameters.AddWithValue("$payload", Protect(json));
            insert.Parameters.AddWithValue("$time", entry.OccurredUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            await insert.ExecuteNonQueryAsync(cancellationToken); await transaction.CommitAsync(cancellationToken); return entry;
        }
        finally { gate.Release(); }
    }

    /// <summary>Persists a server-confirming wrapper before the request can disappear from the local queue.</summary>
    public async Task<LocalEodAdjustment> StageEodReversalAsync(VehicleCreationIntentScope scope, string kind, int orderId, int? itemId, decimal amount, string reason, string requestKey, int actorUserId, CancellationToken cancellationToken)
    {
        // A refund needs a positive amount or a positive itemId, so amount 0 with itemId null is
        // rejected but amount 0 with itemId 5 passes. A void may have a zero amount, and request
        // keys are capped at 80 characters.
        if (kind is not ("refund" or "void") || orderId <= 0 || requestKey.Length == 0 || requestKey.Length > 80 || amount < 0 || (kind == "refund" && amount == 0 && itemId is not > 0))
            throw new ArgumentException("A valid saved adjustment intent is required.");
        // This key format is the one SaveEodAdjustmentAsync builds from a LocalKey for refund and
        // void, so the two methods share one row identity.
        var scopeHash = VehicleIntentScopeHash(scope); var eventKey = VehicleIntentHash("reversal-local:" + requestKey);
        var entry = new LocalEodAdjustment("pending_" + kind, 0, orderId, amount, 0m, 0m, [], reason.Trim(), DateTimeOffset.UtcNow, requestKey, "", "", actorUserId, itemId);
        await gate.WaitAsync(cancellationToken, nameof(StageEodReversalAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            await using var find = connection.CreateCommand(); find.Transaction = transaction;
            find.CommandText = "SELECT encrypted_json FROM local_eod_adjustments WHERE scope_hash=$scope AND event_key=$key";
            find.Parameters.AddWithValue("$scope", scopeHash); find.Parameters.AddWithValue("$key", eventKey);
            // A retry with the same request key is idempotent. If the stored intent matches on
            // every compared field, the first staged copy is returned with its original timestamp.
            if (await find.ExecuteScalarAsync(cancellationToken) is string until)
            {
                var current = JsonSerializer.Deserialize<LocalEodAdjustment>(Unprotect(until));
                // OccurredUtc is not compared, since each retry builds a new timestamp.
                if (current is null || current.Kind != entry.Kind || current.OrderId != entry.OrderId || current.ItemId != entry.ItemId || current.Amount != entry.Amount || current.Note != entry.Note || current.ActorUserId != entry.ActorUserId)
                    throw new InvalidOperationException("A different adjustment already uses this request identity.");
                // Returning here leaves the transaction uncommitted. It is rolled back on
                // disposal, and nothing was written in it anyway.
                return current;
            }
            await using var insert = connection.CreateCommand(); insert.Transaction = transaction;
            insert.CommandText = "INSERT INTO local_eod_adjustments(scope_hash,event_key,encrypted_json,occurred_utc) VALUES($scope,$key,$payload,$time)";
            insert.Parameters.AddWithValue("$scope", scopeHash); insert.Parameters.AddWithValue("$key", eventKey);
            insert.Parameters.AddWithValue("$payload", Protect(JsonSerializer.Serialize(entry)));
            insert.Parameters.AddWithValue("$time", entry.OccurredUtc.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
            await insert.ExecuteNonQueryAsync(cancellationToken); await transaction.CommitAsync(cancellationToken); return entry;
        }
        finally { gate.Release(); }
    }

    public async Task<bool> ConfirmLocalCashMovementAsync(VehicleCreationIntentScope scope, LocalEodAdjustment submitted, int serverId, CancellationToken cancellationToken)
    {
        // Invalid input returns false instead of throwing. The submitted entry must still be
        // unconfirmed (ServerId 0) and carry the local key it was saved under.
        if (serverId <= 0 || submitted.ServerId != 0 || submitted.LocalKey.Length == 0) return false;
        var scopeHash = VehicleIntentScopeHash(scope); var eventKey = VehicleIntentHash("cash-local:" + submitted.LocalKey);
        await gate.WaitAsync(cancellationToken, nameof(ConfirmLocalCashMovementAsync));
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            await using var find = connection.CreateCommand(); find.Transaction = transaction;
            find.CommandText = "SELECT encrypted_json FROM local_eod_adjustments WHERE scope_hash=$scope AND event_key=$key";
            find.Parameters.AddWithValue("$scope", scopeHash); find.Parameters.AddWithValue("$key", eventKey);
            if (await find.ExecuteScalarAsync(cancellationToken) is not string current) return false;
            var local = JsonSerializer.Deserialize<LocalEodAdjustment>(Unprotect(current));
            // The whole serialized entry must match, so callers must pass the value returned by
            // SaveLocalCashMovementAsync unmodified. A second confirm fails because the stored
            // ServerId is no longer 0.
            if (local is null || JsonSerializer.Serialize(local) != JsonSerializer.Serialize(submitted)) return false;
            await using var update = connection.CreateCommand(); update.Transaction = transaction;
            // Matching on the old ciphertext means a row changed by a concurrent writer is left
            // alone and the call reports false.
            update.CommandText = "UPDATE local_eod_adjustments SET encrypted_json=$payload WHERE scope_hash=$scope AND event_key=$key AND encrypted_json=$before";
            update.Parameters.AddWithValue("$payload", Protect(JsonSerializer.Serialize(local with { ServerId = serverId }))); update.Parameters.AddWithValue("$scope", scopeHash); update.Parameters.AddWithValue("$key", eventKey); update.Parameters.AddWithValue("$before", current);
            // True only when exactly one row was rewritten.
            var changed = await update.ExecuteNonQueryAsync(cancellationToken); await transaction.CommitAsync(cancellationToken); return changed == 1;
        }
        finally { gate.Release(); }
    }

    public async Task<IReadOnlyList<LocalEodAdjustment>> LoadEodAdjustmentsAsync(VehicleCreationIntentScope scope, CancellationToken cancellationToken)
    {
        var scopeHash = VehicleIntentScopeHash(scope);
        await gate.WaitAsync(cancellationToken, nameof(LoadEodAdjustmentsAsync));
        try
        {
            await using var connection = OpenConnection(); await using var command = connection.CreateCommand();
            // Results include pending staged rows as well as confirmed ones. event_key breaks ties
            // between rows with the same timestamp, so the order is stable.
            command.CommandText = "SELECT encrypted_json FROM local_eod_adjustments WHERE scope_hash=$scope ORDER BY occurred_utc,event_key";
            command.Parameters.AddWithValue("$scope", scopeHash);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken); var result = new List<LocalEodAdjustment>();
            while (await reader.ReadAsync(cancellationToken)) result.Add(JsonSerializer.Deserialize<LocalEodAdjustment>(Unprotect(reader.GetString(0))) ?? throw new InvalidDataException("A saved report adjustment could not be read."));
            return result;
        }
        finally { gate.Release(); }
    }

    public async Task<int> CountRecoverableHistoricalCashSalesAsync(VehicleCreationIntentScope scope, CancellationToken cancellationToken)
    {
        var scopeHash = VehicleIntentScopeHash(scope); await gate.WaitAsync(cancellationToken, nameof(CountRecoverableHistoricalCashSalesAsync));
        try
        {
            await using var connection = OpenConnection();
            var candidates = new List<(int LocalOrderId, string LocalOrderKey, int ServerOrderId, string Payload)>();
            await using (var find = connection.CreateCommand())
            {
                // Local order ids are negative and the offline row id is their negation, so map id
                // -7 joins offline_orders.id 7. Orders must be synced to the same server id, and
                // local ids mapped under more than one scope are excluded.
                find.CommandText = @"SELECT m.local_order_id,m.local_order_key,m.server_order_id,o.encrypted_json
  FROM local_authoritative_order_maps m
  JOIN offline_orders o ON o.id=-m.local_order_id AND o.local_order_key=m.local_order_key
 WHERE m.scope_hash=$scope AND m.local_order_id<0 AND m.server_order_id>0
   AND o.status='synced' AND o.synced_utc IS NOT NULL AND o.server_order_id=m.server_order_id
   AND m.local_order_id NOT IN (SELECT local_order_id FROM local_authoritative_order_maps
        GROUP BY local_order_id HAVING COUNT(DISTINCT scope_hash)>1)";
                find.Parameters.AddWithValue("$scope", scopeHash);
                await using var reader = await find.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken)) candidates.Add((reader.GetInt32(0), reader.GetString(1), reader.GetInt32(2), reader.GetString(3)));
            }
            var count = 0;
            foreach (var candidate in candidates)
            {
                OfflineOrderPayload? order;
                try { order = DeserializeOfflineOrder(Unprotect(candidate.Payload)); }
                catch (Exception ex) when (ex is JsonException or CryptographicException or FormatException) { continue; }
                if (order is null || !CanBackfillCashSale(order, candidate.LocalOrderId, candidate.LocalOrderKey)) continue;
                await using var find = connection.CreateCommand();
                // A sale may have been recorded under either identity, so both hashes are checked.
                // Local key "abc" and server id 99 check "local:abc" and "server:99".
                find.CommandText = "SELECT COUNT(*) FROM local_eod_sales WHERE scope_hash=$scope AND order_key IN ($local,$server)";
                find.Parameters.AddWithValue("$scope", scopeHash);
                find.Parameters.AddWithValue("$local", VehicleIntentHash("local:" + candidate.LocalOrderKey));
                find.Parameters.AddWithValue("$server", VehicleIntentHash("server:" + candidate.ServerOrderId.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                // A candidate is counted only when neither identity has a sale row in this scope.
                if (Convert.ToInt32(await find.ExecuteScalarAsync(cancellationToken), System.Globalization.CultureInfo.InvariantCulture) == 0) count++;
            }
            return count;
        }
        finally { gate.Release(); }
    }
}
