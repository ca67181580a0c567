/*
 * Two operations on the local SQLite store, each run under the shared gate, which is released in a
 * finally block. The first clears every discount field on a locally stored order, refuses closed
 * orders, saves the order and records a sync event. The second checks a server snapshot of manager
 * PIN verifiers before taking the gate. It then replaces, in one transaction, all stored verifiers
 * for one base URL, business and location.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    public async Task<OrderCreateResult> RemoveOfflineDiscountAsync(int orderId, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken, "RemoveOfflineDiscountAsync");
        try
        {
            await using SqliteConnection connection = OpenConnection();
            // A missing order and a closed order both end in InvalidOperationException before
            // anything is written.
            OfflineOrderPayload payload = await LoadOfflineOrderPayloadAsync(connection, orderId, cancellationToken, null)
                ?? throw new InvalidOperationException("The order was not found.");
            if (string.Equals(payload.Status, "closed", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Closed invoices are read-only.");
            }

            // The `with` copy clears the discount amount, label, coupon and intent, but keeps the
            // coupon mode in normalized form rather than blanking it.
            OfflineOrderPayload updated = payload with
            {
                Discount = decimal.Zero,
                DiscountLabel = "",
                CouponCode = "",
                DiscountCouponMode = PaymentWorkflowPolicy.NormalizeDiscountTaxMode(payload.DiscountCouponMode),
                DiscountIntentType = "",
                DiscountIntentValue = decimal.Zero
            };
            // Once set, this flag stays true. It also becomes true for any order with a positive
            // OriginServerOrderId, so an origin id of 12 sets it even if it was false.
            updated.ShadowDiscountTouched = payload.OriginServerOrderId > 0 || payload.ShadowDiscountTouched;
            updated.UpdatedUtc = DateTimeOffset.UtcNow;
            payload = OfflineShadowEvidencePolicy.Touch(updated, "discount");

            // The save key is the absolute value of orderId (for example, -5 saves under 5), while
            // the load above received orderId unchanged.
            await SaveOfflineOrderPayloadAsync(connection, Math.Abs(orderId), payload, cancellationToken, null);
            await RecordSyncEventAsync(connection, "offline_order_discount_removed", new
            {
                payload.LocalOrderKey
            }, cancellationToken, null);

            // The total is computed from the payload after the discount was cleared, so it
            // reflects the removal.
            return new OrderCreateResult(payload.LocalOrderId, payload.OrderNumber, OfflineOrderTotal(payload), null, "Discount removed.", "");
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task ReplaceOfflineManagerPinSnapshotAsync(string baseUrl, string businessName, string locationName, ManagerPinSnapshotResult snapshot, CancellationToken cancellationToken)
    {
        string normalizedBaseUrl = NormalizeBaseUrl(baseUrl);
        businessName = businessName.Trim();
        locationName = locationName.Trim();
        // Every failed condition gives the same error: a failed snapshot, a blank URL, business or
        // location, a generation of zero or less, an unparseable expiry, or an expiry that is not
        // later than now.
        if (!snapshot.Ok || normalizedBaseUrl.Length == 0 || businessName.Length == 0 || locationName.Length == 0 || snapshot.RegistrationGeneration <= 0L || !DateTimeOffset.TryParse(snapshot.OfflineValidUntil, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset validUntil) || validUntil <= DateTimeOffset.UtcNow)
        {
            throw new InvalidOperationException("The server did not provide a valid offline Settings PIN snapshot.");
        }

        // Entries with a non-positive id or a blank name are dropped. For a repeated UserId, only
        // the last entry is kept, so two entries for user 7 leave only the later one.
        OfflineManagerPinVerifier[] managers = (snapshot.Managers ?? Array.Empty<OfflineManagerPinVerifier>())
            .Where(manager => manager.UserId > 0 && !string.IsNullOrWhiteSpace(manager.UserName))
            .GroupBy(manager => manager.UserId)
            .Select(group => group.Last())
            .ToArray();
        // Every kept verifier must decode from base64 to exactly 32 bytes. Both bad base64 and a
        // wrong length become the same error, all before any stored row is touched.
        foreach (OfflineManagerPinVerifier manager in managers)
        {
            try
            {
                if (Convert.FromBase64String(manager.Verifier).Length != 32)
                {
                    throw new InvalidOperationException();
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException)
            {
                throw new InvalidOperationException("The server returned an invalid offline Settings PIN verifier.");
            }
        }

        await gate.WaitAsync(cancellationToken, "ReplaceOfflineManagerPinSnapshotAsync");
        try
        {
            await using SqliteConnection connection = OpenConnection();
            // The delete and all inserts share this transaction. A failure or cancellation before
            // the commit leaves the old rows in place, because disposing an uncommitted
            // transaction rolls it back.
            await using SqliteTransaction transaction = connection.BeginTransaction();

            await using (SqliteCommand delete = connection.CreateCommand())
            {
                delete.Transaction = transaction;
                // Only rows for this URL, business and location are removed. An empty manager list
                // leaves that location with no verifiers.
                delete.CommandText = "DELETE FROM offline_manager_pin_verifiers\n WHERE base_url = $baseUrl\n   AND business_name = $businessName\n   AND location_name = $locationName";
                delete.Parameters.AddWithValue("$baseUrl", normalizedBaseUrl);
                delete.Parameters.AddWithValue("$businessName", businessName);
                delete.Parameters.AddWithValue("$locationName", locationName);
                await delete.ExecuteNonQueryAsync(cancellationToken);
            }

            foreach (OfflineManagerPinVerifier manager in managers)
            {
                await using SqliteCommand insert = connection.CreateCommand();
                insert.Transaction = transaction;
                insert.CommandText = "INSERT INTO offline_manager_pin_verifiers\n    (base_url, business_name, location_name, user_id, user_name, verifier,\n     offline_valid_until, registration_generation, updated_utc)\nVALUES\n    ($baseUrl, $businessName, $locationName, $userId, $userName, $verifier,\n     $offlineValidUntil, $registrationGeneration, $updatedUtc)";
                insert.Parameters.AddWithValue("$baseUrl", normalizedBaseUrl);
                insert.Parameters.AddWithValue("$businessName", businessName);
                insert.Parameters.AddWithValue("$locationName", locationName);
                insert.Parameters.AddWithValue("$userId", manager.UserId);
                insert.Parameters.AddWithValue("$userName", manager.UserName.Trim());
                insert.Parameters.AddWithValue("$verifier", manager.Verifier);
                // The expiry is stored as the server's original string, not as the parsed value.
                insert.Parameters.AddWithValue("$offlineValidUntil", snapshot.OfflineValidUntil);
                insert.Parameters.AddWithValue("$registrationGeneration", snapshot.RegistrationGeneration);
                insert.Parameters.AddWithValue("$updatedUtc", UtcNow());
                await insert.ExecuteNonQueryAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            gate.Release();
        }
    }
}
