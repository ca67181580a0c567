/*
 * Confirms a locally stored pending recall end-of-day adjustment against a proof and rewrites it
 * as a confirmed recall record. The proof is first checked against the submitted adjustment and
 * against the direction implied by the pending kind. Then, holding the shared gate, the code reads
 * the encrypted row keyed by scope and event hashes and checks that it still matches the
 * submission. It replaces that row in one transaction only if the stored ciphertext is unchanged
 * since the read.
 */
using System.Text.Json;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    public async Task<bool> ConfirmRecallEodProofAsync(
        LocalEodAdjustment submitted,
        LocalRecallProof proof,
        VehicleCreationIntentScope scope,
        CancellationToken cancellationToken)
    {
        // The reference must parse as a bare integer equal to the proof's session id, because
        // NumberStyles.None rejects signs, spaces and separators. Allocations must be
        // non-negative, typed, and sum exactly to the amount. The timestamp must end in Z or
        // +00:00 and parse with a zero offset.
        if (!submitted.Kind.StartsWith("pending_recall_", StringComparison.Ordinal) ||
            !long.TryParse(submitted.Reference, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var recallSessionId) ||
            proof.SessionId != recallSessionId ||
            proof.RequestKey != submitted.LocalKey ||
            proof.ActorUserId != submitted.ActorUserId ||
            proof.SourceOrderId <= 0 || proof.SettlementId <= 0 ||
            proof.Amount is null || proof.RecallSalesDelta is null ||
            proof.RecallTaxDelta is null || proof.Allocations is null ||
            proof.Amount < 0m ||
            proof.Allocations.Any(part => part.Amount < 0m || string.IsNullOrWhiteSpace(part.Type)) ||
            proof.Allocations.Sum(part => part.Amount) != proof.Amount ||
            string.IsNullOrWhiteSpace(proof.OccurredUtc) ||
            (!proof.OccurredUtc.EndsWith("Z", StringComparison.Ordinal) &&
             !proof.OccurredUtc.EndsWith("+00:00", StringComparison.Ordinal)) ||
            !DateTimeOffset.TryParse(proof.OccurredUtc,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var proofTime) ||
            proofTime.Offset != TimeSpan.Zero)
            return false;
        // 15 is the length of "pending_recall_", so "pending_recall_collect" yields "collect".
        var pendingKind = submitted.Kind[15..];
        // Both authorize and zero expect a zero-direction proof, so "pending_recall_authorize"
        // needs proof.Direction "zero" with Amount 0 and RecallSalesDelta 0.
        var direction = pendingKind is "authorize" or "zero" ? "zero" : pendingKind;
        // A collect must match the submitted amount and have only positive allocations. Its sales
        // delta equals +Amount, while a refund's equals -Amount, so a 12.50 refund needs a
        // RecallSalesDelta of -12.50.
        if (proof.Direction != direction ||
            pendingKind == "collect" && (submitted.Amount != proof.Amount ||
                proof.Allocations.Any(part => part.Amount <= 0m))
            || proof.Direction == "collect" && (proof.Amount <= 0m ||
                proof.RecallSalesDelta != proof.Amount)
            || proof.Direction == "refund" && (proof.Amount <= 0m ||
                proof.RecallSalesDelta != -proof.Amount)
            || proof.Direction == "zero" && (proof.Amount != 0m ||
                proof.RecallSalesDelta != 0m))
            return false;
        var scopeHash = VehicleIntentScopeHash(scope);
        // The row's lookup key is derived from the pending kind and the reference.
        var eventHash = VehicleIntentHash($"recall-local:{pendingKind}:{submitted.Reference}");
        await gate.WaitAsync(cancellationToken, "ConfirmRecallEodProofAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            await using var read = connection.CreateCommand();
            read.Transaction = transaction;
            read.CommandText = """
                SELECT encrypted_json FROM local_eod_adjustments
                WHERE scope_hash=$scope AND event_key=$key
                """;
            read.Parameters.AddWithValue("$scope", scopeHash);
            read.Parameters.AddWithValue("$key", eventHash);
            // Returns false when no row exists for this scope and event.
            if (await read.ExecuteScalarAsync(cancellationToken) is not string before)
                return false;
            var current = JsonSerializer.Deserialize<LocalEodAdjustment>(Unprotect(before));
            // A row already rewritten to a recall_ kind, or altered in any compared field, fails
            // here, so a second confirmation returns false.
            if (current is null || current.Kind != submitted.Kind || current.LocalKey != submitted.LocalKey ||
                current.ActorUserId != submitted.ActorUserId || current.Amount != submitted.Amount ||
                current.Category != submitted.Category || current.Reference != submitted.Reference)
                return false;
            // CashAmount sums allocations typed "cash" in any letter case, so cash 20 plus card 5
            // gives 20.
            var confirmed = current with
            {
                Kind = $"recall_{proof.Direction}",
                ServerId = proof.SettlementId,
                OrderId = proof.SourceOrderId,
                Amount = proof.Amount.Value,
                Allocations = proof.Allocations,
                CashAmount = proof.Allocations.Where(part => string.Equals(
                    part.Type, "cash", StringComparison.OrdinalIgnoreCase)).Sum(part => part.Amount),
                OccurredUtc = proofTime,
                RecallSalesDelta = proof.RecallSalesDelta.Value,
                RecallTaxDelta = proof.RecallTaxDelta.Value
            };
            await using var update = connection.CreateCommand();
            update.Transaction = transaction;
            // Matching on the prior ciphertext makes this a compare-and-swap, so a row changed
            // since the read updates zero rows.
            update.CommandText = """
                UPDATE local_eod_adjustments SET encrypted_json=$payload, occurred_utc=$time
                WHERE scope_hash=$scope AND event_key=$key AND encrypted_json=$before
                """;
            update.Parameters.AddWithValue("$payload", Protect(JsonSerializer.Serialize(confirmed)));
            update.Parameters.AddWithValue("$time", proofTime.ToString("O",
                System.Globalization.CultureInfo.InvariantCulture));
            update.Parameters.AddWithValue("$scope", scopeHash);
            update.Parameters.AddWithValue("$key", eventHash);
            update.Parameters.AddWithValue("$before", before);
            var changed = await update.ExecuteNonQueryAsync(cancellationToken);
            // The commit runs even when no row changed, and the result reports whether exactly one
            // did.
            await transaction.CommitAsync(cancellationToken);
            return changed == 1;
        }
        finally
        {
            // The gate is released in finally, so early returns and exceptions also free it.
            gate.Release();
        }
    }
}
