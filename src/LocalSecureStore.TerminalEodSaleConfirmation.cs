/*
 * Confirms a staged end-of-day terminal sale once the card terminal reports an approved payment.
 * Under the store's gate and one SQLite transaction, it reads the encrypted pending intent for the
 * scope and server order, rebuilds an offline order from it and checks the totals against the
 * terminal result. It then either saves the completed sale or accepts a matching sale already
 * stored, and moves the intent from pending to confirmed. Every early return happens before the
 * commit, so those paths leave no changes behind.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    public async Task<bool> ConfirmTerminalEodSaleAsync(int serverOrderId, PaymentResult result, VehicleCreationIntentScope scope, CancellationToken cancellationToken = default)
    {
        // Rejects non-positive order ids and any result that is not both Ok and "approved"
        // (compared case-insensitively) before the gate is taken.
        if (serverOrderId <= 0 || !result.Ok || !string.Equals(result.PaymentStatus, "approved", StringComparison.OrdinalIgnoreCase)) return false;
        var scopeHash = VehicleIntentScopeHash(scope);
        // The same hashed key, built from text such as "server:42", identifies the row in both the
        // intent table and the sales table.
        var key = VehicleIntentHash("server:" + serverOrderId.ToString(CultureInfo.InvariantCulture));
        // Serializes access to the store; the finally block releases the gate on every exit path.
        await gate.WaitAsync(cancellationToken, "ConfirmTerminalEodSaleAsync");
        try
        {
            await using var connection = OpenConnection();
            await using var transaction = connection.BeginTransaction();
            await using var intentCommand = connection.CreateCommand();
            intentCommand.Transaction = transaction;
            intentCommand.CommandText = "SELECT encrypted_json,status,created_utc FROM local_eod_terminal_intents WHERE scope_hash=$scope AND order_key=$key";
            intentCommand.Parameters.AddWithValue("$scope", scopeHash);
            intentCommand.Parameters.AddWithValue("$key", key);
            await using var reader = await intentCommand.ExecuteReaderAsync(cancellationToken);
            // With no staged intent for this scope and order, there is nothing to confirm.
            if (!await reader.ReadAsync(cancellationToken)) return false;
            var intent = JsonSerializer.Deserialize<LocalEodTerminalIntent>(Unprotect(reader.GetString(0)))
                ?? throw new InvalidDataException("The staged terminal sale could not be read.");
            var priorStatus = reader.GetString(1);
            var createdUtc = DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture);
            // The reader is closed here because further commands on this connection follow.
            await reader.DisposeAsync();
            // A repeat confirmation returns true without writing anything.
            if (priorStatus == "confirmed") return true;

            var invoice = intent.Invoice;
            // Rebuilt lines get negative ids from their position: index 0 becomes -1 and index 1
            // becomes -2.
            var lines = invoice.Lines.Select((line, index) => new OfflineOrderItemPayload(-index - 1, line.Name, line.Category, line.Quantity, line.Price, line.Taxable, line.QuantityLocked, line.PricingMode, line.PricingDetail, line.BaseQuarts, line.BasePrice, line.ExtraQuartPrice, line.StockItemId, line.ProductReference, line.PersistEnteredPricing, line.PricingBrand, line.OilType, line.Viscosity, line.ReceiptLabel, line.OriginServerItemId, line.ClientMutationId, line.PriceLocked)).ToArray();
            var surcharge = intent.Payments.Sum(p => p.SurchargeAmount);
            // The local order key is the negated server id, so order 42 is stored as -42.
            var orderKey = -serverOrderId;
            var localInvoiceId = "EOD-SERVER-" + serverOrderId.ToString(CultureInfo.InvariantCulture);
            // Both timestamps reuse the intent's creation time, and the final flag is true when
            // the terminal gave no close time.
            var localOrder = new OfflineOrderPayload(orderKey, localInvoiceId, invoice.Kind, invoice.VehicleId, invoice.CustomerId, invoice.Odometer, invoice.OrderNumber, invoice.Vehicle, invoice.Customer, "closed", intent.Payments[0].PaymentMethod, result.Reference, createdUtc, createdUtc, lines, invoice.IsWalkIn, invoice.Plate, invoice.Vin, invoice.FleetAccountId, invoice.FleetAccountClientKey, invoice.FleetAccountName, "", null, intent.Staff.CashierUserId, intent.Staff.CashierName, intent.Staff.PitUserId, intent.Staff.PitName, invoice.Discount, invoice.DiscountLabel, invoice.CouponCode, invoice.DiscountCouponMode, invoice.DiscountIntentType, invoice.DiscountIntentValue, null, 0, 0, invoice.FleetTaxExempt, "", "", null, serverOrderId, invoice.TaxRate, intent.Payments, false, false, null, 1, false, surcharge, result.ClosedAtUtc, result.ClosedAtUtc is null);
            // All three must hold. For a visible total of 100 and a surcharge of 3, the recomputed
            // order must total 100, and both the payment amounts and the terminal total must equal
            // 103.
            if (OfflineOrderAccounting.Calculate(localOrder).Total != intent.VisibleTotal
                || intent.Payments.Sum(p => p.Amount) != result.Total
                || intent.VisibleTotal + surcharge != result.Total)
                return false;

            await using var existingCommand = connection.CreateCommand();
            existingCommand.Transaction = transaction;
            existingCommand.CommandText = "SELECT encrypted_json FROM local_eod_sales WHERE scope_hash=$scope AND order_key=$key";
            existingCommand.Parameters.AddWithValue("$scope", scopeHash);
            existingCommand.Parameters.AddWithValue("$key", key);
            // A sale row stored earlier for this key is kept only if it still matches the intent;
            // otherwise the confirmation fails.
            if (await existingCommand.ExecuteScalarAsync(cancellationToken) is { } existingJson)
            {
                var existing = DeserializeOfflineOrder(Unprotect(Convert.ToString(existingJson, CultureInfo.InvariantCulture) ?? ""));
                var baseline = existing?.ShadowEvidence?.VisibleBaseline;
                // The existing sale must be unedited, and its baseline invoice (ignoring the
                // outbox watermark), payment lines, staff ids and recomputed total must match the
                // intent.
                if (existing?.ShadowEvidence is { InvoiceTouched: false, ContextTouched: false, DiscountTouched: false } evidence && baseline is not null
                    && JsonSerializer.Serialize(baseline with { SnapshotOutboxWatermark = null }) == JsonSerializer.Serialize(invoice with { SnapshotOutboxWatermark = null })
                    && JsonSerializer.Serialize(existing.PaymentLines) == JsonSerializer.Serialize(intent.Payments)
                    && existing.CashierUserId == intent.Staff.CashierUserId
                    && existing.PitUserId == intent.Staff.PitUserId
                    && OfflineOrderAccounting.Calculate(existing).Total == intent.VisibleTotal)
                {
                    // A previous commit may have crossed the final transaction boundary before the UI completed.
                }
                else
                    return false;
            }
            else
                await SaveCompletedEodSaleAsync(connection, transaction, scope, localOrder, cancellationToken);

            await using var updateCommand = connection.CreateCommand();
            updateCommand.Transaction = transaction;
            // The pending condition makes the status change happen at most once for each intent.
            updateCommand.CommandText = "UPDATE local_eod_terminal_intents SET status='confirmed',updated_utc=$now WHERE scope_hash=$scope AND order_key=$key AND status='pending'";
            updateCommand.Parameters.AddWithValue("$scope", scopeHash);
            updateCommand.Parameters.AddWithValue("$key", key);
            updateCommand.Parameters.AddWithValue("$now", UtcNow());
            // Throwing when the row count is not exactly one skips the commit, so the saved sale
            // is not kept.
            if (await updateCommand.ExecuteNonQueryAsync(cancellationToken) != 1)
                throw new InvalidDataException("The terminal ledger intent changed during confirmation.");
            await transaction.CommitAsync(cancellationToken);
            return true;
        }
        finally { gate.Release(); }
    }
}
