/*
 * Promotes a locally stored pending refund or void to its confirmed form once the server reports
 * success. The server result is validated, then the encrypted record is found by scope hash and a
 * key derived from the local key. The record must still match the caller's pending copy before it
 * is rewritten with the server's figures, all inside one transaction while holding the shared
 * gate.
 */
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    public async Task<bool> ConfirmEodReversalAsync(LocalEodAdjustment pending, AdjustmentResult result, VehicleCreationIntentScope scope, CancellationToken cancellationToken = default)
    {
        // A pending refund with a positive local amount must equal the server total. A zero amount
        // skips that check.
        if (pending.Kind is not ("pending_refund" or "pending_void") || !result.Ok || result.AdjustmentId <= 0 || result.Allocations is null || result.Total < 0 || result.TaxAmount < 0 || result.CashDrawerAmount < 0 || (pending.Kind == "pending_refund" && pending.Amount > 0 && pending.Amount != result.Total))
            return false;
        var scopeHash = VehicleIntentScopeHash(scope);
        var key = VehicleIntentHash("reversal-local:" + pending.LocalKey);
        await gate.WaitAsync(cancellationToken, "ConfirmEodReversalAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var tx = connection.BeginTransaction();
            await using var read = connection.CreateCommand(); read.Transaction = tx; read.CommandText = "SELECT encrypted_json FROM local_eod_adjustments WHERE scope_hash=$scope AND event_key=$key"; read.Parameters.AddWithValue("$scope", scopeHash); read.Parameters.AddWithValue("$key", key);
            var current = await read.ExecuteScalarAsync(cancellationToken) as string; if (current is null) return false;
            // Comparing serialized JSON means any field difference from the caller's copy rejects
            // the confirmation.
            var existing = JsonSerializer.Deserialize<LocalEodAdjustment>(Unprotect(current)); if (existing is null || JsonSerializer.Serialize(existing) != JsonSerializer.Serialize(pending)) return false;
            // The slice drops the eight-character "pending_" prefix, so "pending_void" becomes
            // "void".
            var confirmed = existing with { Kind = existing.Kind[8..], ServerId = result.AdjustmentId, Amount = result.Total, TaxAmount = result.TaxAmount, CashAmount = result.CashDrawerAmount, Allocations = result.Allocations, Note = result.Reason ?? existing.Note };
            // Matching on the ciphertext read earlier makes the write a no-op if the row changed
            // in between.
            await using var update = connection.CreateCommand(); update.Transaction = tx; update.CommandText = "UPDATE local_eod_adjustments SET encrypted_json=$payload WHERE scope_hash=$scope AND event_key=$key AND encrypted_json=$before";
            update.Parameters.AddWithValue("$payload", Protect(JsonSerializer.Serialize(confirmed))); update.Parameters.AddWithValue("$scope", scopeHash); update.Parameters.AddWithValue("$key", key); update.Parameters.AddWithValue("$before", current);
            // The commit runs even when no row matched, but only exactly one updated row reports
            // success.
            var changed = await update.ExecuteNonQueryAsync(cancellationToken); await tx.CommitAsync(cancellationToken); return changed == 1;
        }
        finally { gate.Release(); }
    }
}
