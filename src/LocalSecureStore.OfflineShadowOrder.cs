/*
 * Creates or reuses an encrypted local shadow copy of an order already saved on the server, so it
 * can be worked on offline. Under the store's gate and one SQLite transaction, it looks up an open
 * shadow for the same server order. It returns that shadow when every header field and visible
 * line agrees with the request, and throws a conflict when any differs. Otherwise it inserts a
 * placeholder row, reads the new row id, builds the payload around that id, writes it encrypted
 * and commits, then records a best-effort sync event.
 */
using System.ComponentModel;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    public async Task<OfflineOrderPayload> CreateOfflineShadowOrderAsync(OfflineOrderShadowRequest request, CancellationToken cancellationToken)
    {
        // Rejects a non-positive server order id or any line without a client mutation id before
        // the gate is taken; an empty line list passes this check.
        if (request.OriginServerOrderId <= 0 || request.Lines.Any(line => string.IsNullOrWhiteSpace(line.ClientMutationId))) throw new InvalidDataException("A saved order and identified visible invoice lines are required.");
        // The wait sits outside the try, so a cancelled wait never reaches the finally that
        // releases the gate.
        await gate.WaitAsync(cancellationToken, nameof(CreateOfflineShadowOrderAsync));
        try
        {
        await using var connection = OpenConnection();
        await using var transaction = connection.BeginTransaction();
        OfflineOrderPayload? shadow = null;
        await using (var existingCommand = connection.CreateCommand())
        {
            existingCommand.Transaction = transaction;
            // Takes the oldest matching row (lowest id) in either open status, so repeated calls
            // for one server order return the same shadow.
            existingCommand.CommandText = "SELECT encrypted_json FROM offline_orders WHERE server_order_id=$server AND status IN ('open','synced_open') ORDER BY id LIMIT 1";
            existingCommand.Parameters.AddWithValue("$server", request.OriginServerOrderId);
            if (await existingCommand.ExecuteScalarAsync(cancellationToken) is { } existingText)
            {
                // Stored payloads are encrypted, so they are decrypted before being deserialized
                // and compared.
                var current = DeserializeOfflineOrder(Unprotect(existingText.ToString() ?? ""));
                // Any differing header field, a visible-line mismatch or a changed quantity lock
                // throws instead of returning a shadow built from another state. The Single lookup
                // runs only after VisibleMatches has returned true, because || stops at its first
                // true operand.
                if (current is null || current.OriginServerOrderId != request.OriginServerOrderId || current.OrderNumber != request.OrderNumber
                    || current.Kind != request.Kind || current.Vehicle != request.Vehicle || current.Customer != request.Customer
                    || current.VehicleId != request.VehicleId || current.CustomerId != request.CustomerId || current.Odometer != request.Odometer
                    || current.IsWalkIn != request.IsWalkIn || current.Plate != request.Plate || current.Vin != request.Vin
                    || current.FleetAccountId != request.FleetAccountId || current.FleetAccountClientKey != request.FleetAccountClientKey
                    || current.FleetAccountName != request.FleetAccountName
                    || current.Discount != request.Discount || current.DiscountLabel != request.DiscountLabel
                    || current.CouponCode != request.CouponCode || current.DiscountCouponMode != request.DiscountCouponMode
                    || current.DiscountIntentType != request.DiscountIntentType || current.DiscountIntentValue != request.DiscountIntentValue
                    || current.FleetTaxExempt != request.FleetTaxExempt
                    || current.TaxRate != request.TaxRate
                    || !OnlineShadowHandoffPolicy.VisibleMatches(current, request.Lines)
                    || request.Lines.Any(line => current.Items.Single(item => item.ClientMutationId == line.ClientMutationId).QuantityLocked != line.QuantityLocked))
                    throw new OfflineShadowConflictException();
                // The existing row is returned unchanged; nothing is written, and the transaction
                // is disposed without a commit.
                shadow = current;
            }
        }
        if (shadow is null)
        {
        var createdUtc = DateTimeOffset.UtcNow;
        // The key joins the server order id with a fresh GUID in N format, so two shadows of one
        // order never share a key.
        var key = $"SHADOW-{request.OriginServerOrderId}-{Guid.NewGuid():N}";
        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
INSERT INTO offline_orders
    (local_order_key, status, server_order_id, encrypted_json, created_utc, updated_utc)
VALUES ($key, 'open', $serverOrderId, $payload, $createdUtc, $updatedUtc)
""";
        insert.Parameters.AddWithValue("$key", key);
        insert.Parameters.AddWithValue("$serverOrderId", request.OriginServerOrderId);
        // The payload needs the row id, which exists only after this insert, so an encrypted empty
        // JSON object fills the column until the update below.
        insert.Parameters.AddWithValue("$payload", Protect("{}"));
        insert.Parameters.AddWithValue("$createdUtc", createdUtc.ToString("O", CultureInfo.InvariantCulture));
        insert.Parameters.AddWithValue("$updatedUtc", createdUtc.ToString("O", CultureInfo.InvariantCulture));
        await insert.ExecuteNonQueryAsync(cancellationToken);
        int id;
        await using (var identity = connection.CreateCommand())
        {
            identity.Transaction = transaction;
            identity.CommandText = "SELECT last_insert_rowid()";
            // last_insert_rowid reads the id from this same connection; a rowid above int.MaxValue
            // makes Convert.ToInt32 throw before the commit.
            id = Convert.ToInt32(await identity.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
        }
        // Items get negative local ids from their position: index 0 becomes -1 and index 2 becomes
        // -3. A server item id of zero or less is stored as null.
        var items = request.Lines.Select((line, index) => new OfflineOrderItemPayload(-index - 1, line.Name, line.Category, line.Quantity, line.Price, line.Taxable, line.QuantityLocked, line.PricingMode, line.PricingDetail, line.BaseQuarts, line.BasePrice, line.ExtraQuartPrice, line.StockItemId, line.ProductReference, line.PersistEnteredPricing, line.PricingBrand, line.OilType, line.Viscosity, line.ReceiptLabel, line.OriginServerItemId is > 0 ? line.OriginServerItemId : null, line.ClientMutationId, line.PriceLocked)).ToArray();
        // The shadow's id is the negated row id, so row 12 gives -12.
        shadow = new OfflineOrderPayload(
            -id, key, request.Kind, request.VehicleId, request.CustomerId, request.Odometer,
            request.OrderNumber, request.Vehicle, request.Customer, "open", "", "", createdUtc, createdUtc, items,
            request.IsWalkIn, request.Plate, request.Vin, request.FleetAccountId, request.FleetAccountClientKey, request.FleetAccountName, "",
            Discount: request.Discount, DiscountLabel: request.DiscountLabel,
            CouponCode: request.CouponCode, DiscountCouponMode: request.DiscountCouponMode,
            DiscountIntentType: request.DiscountIntentType, DiscountIntentValue: request.DiscountIntentValue, FleetTaxExempt: request.FleetTaxExempt,
            OriginServerOrderId: request.OriginServerOrderId, TaxRate: request.TaxRate,
            ShadowEvidence: OfflineShadowEvidencePolicy.Capture(request));
        await using var update = connection.CreateCommand();
        update.Transaction = transaction;
        update.CommandText = "UPDATE offline_orders SET encrypted_json = $payload WHERE id = $id";
        // Web defaults make System.Text.Json write camelCase property names.
        update.Parameters.AddWithValue("$payload", Protect(JsonSerializer.Serialize(shadow, new JsonSerializerOptions(JsonSerializerDefaults.Web))));
        update.Parameters.AddWithValue("$id", id);
        await update.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        // The event is written after the commit and a failure is only logged, so the shadow stays
        // saved and is still returned.
        try { await RecordSyncEventAsync(connection, "online_order_shadowed", new { request.OriginServerOrderId, key, itemCount = items.Length }, cancellationToken); }
        catch (Exception ex) { FileLogger.Warning($"Local order shadow {key} was committed without its activity event: {ex.Message}"); }
        }
        // Returns either the reused shadow or the one just committed.
        return shadow;
        }
        finally { gate.Release(); }
    }
}
