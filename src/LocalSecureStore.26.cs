/*
 * Provides two offline operations on the local SQLite store, each run while holding the shared
 * gate, which is released in a finally block. The PIN check reads the single device registration
 * row and requires it to be registered, unexpired and for the same business and location. It then
 * keys HMAC-SHA256 with the unprotected device secret, hashes the PIN, and compares the result
 * against the stored manager verifiers. The package update loads an offline order and replaces a
 * base-plus-extra oil line and its matching Extra Oil row with lines from
 * MetricOilPackagePolicy.Plan. It then saves the order and records a sync event.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    public async Task<OfflineManagerAuthorization?> TryOfflineSettingsManagerPinAsync(string pin, string businessName, string locationName, string baseUrl, CancellationToken cancellationToken)
    {
        // Malformed PINs are rejected before the gate is awaited, so they never touch the
        // database.
        if (pin.Length != 4 || pin.Any(ch => !char.IsDigit(ch))) return null;
        await gate.WaitAsync(cancellationToken, "TryOfflineSettingsManagerPinAsync");
        try
        {
            await using var connection = OpenConnection();
            string secret;
            long generation;
            DateTimeOffset registrationValidUntil;
            await using (var readRegistration = connection.CreateCommand())
            {
                readRegistration.CommandText = """
                SELECT encrypted_device_secret, registration_generation, offline_valid_until,
                       business_name, location_name, is_registered
                  FROM device_registration
                 WHERE id = 1
                """;
                await using var reader = await readRegistration.ExecuteReaderAsync(cancellationToken);
                // Returns null unless row 1 exists, is_registered is 1, and both stored names
                // match the trimmed inputs ignoring case.
                if (!await reader.ReadAsync(cancellationToken)
                    || reader.GetInt32(5) != 1
                    || !string.Equals(reader.GetString(3), businessName.Trim(), StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(reader.GetString(4), locationName.Trim(), StringComparison.OrdinalIgnoreCase))
                    return null;
                secret = Unprotect(reader.GetString(0));
                generation = reader.GetInt64(1);
                registrationValidUntil = ParseProtectedDate(reader.GetString(2));
            }
            // Both a secret shorter than 32 characters and a registration whose validity time has
            // passed fail the check.
            if (secret.Length < 32 || registrationValidUntil <= DateTimeOffset.UtcNow) return null;

            // The expected verifier is a 32-byte HMAC over the UTF-8 PIN, so a stored verifier
            // must be the base64 of exactly this value to match.
            var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(pin));
            await using var command = connection.CreateCommand();
            command.CommandText = """
                SELECT user_id, user_name, verifier, offline_valid_until, registration_generation
                  FROM offline_manager_pin_verifiers
                 WHERE base_url = $baseUrl
                   AND business_name = $businessName
                   AND location_name = $locationName
                """;
            // Rows are matched on the normalized base URL and trimmed names, so verifiers must
            // have been stored in the same form.
            command.Parameters.AddWithValue("$baseUrl", NormalizeBaseUrl(baseUrl));
            command.Parameters.AddWithValue("$businessName", businessName.Trim());
            command.Parameters.AddWithValue("$locationName", locationName.Trim());
            await using var candidates = await command.ExecuteReaderAsync(cancellationToken);
            while (await candidates.ReadAsync(cancellationToken))
            {
                // Verifiers from another registration generation are skipped, so they stop
                // matching once the generation changes.
                if (candidates.GetInt64(4) != generation) continue;
                // An unparseable or expired per-verifier date skips only that row, not the whole
                // check.
                if (!DateTimeOffset.TryParse(candidates.GetString(3), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var validUntil) || validUntil <= DateTimeOffset.UtcNow) continue;
                byte[] stored;
                // Bad base64 skips the row instead of throwing.
                try { stored = Convert.FromBase64String(candidates.GetString(2)); }
                catch (FormatException) { continue; }
                // The first row whose verifier matches supplies the user id and name.
                if (stored.Length == expected.Length && CryptographicOperations.FixedTimeEquals(stored, expected))
                    return new OfflineManagerAuthorization(candidates.GetInt32(0), candidates.GetString(1));
            }
            return null;
        }
        finally { gate.Release(); }
    }

    public async Task<OrderCreateResult> UpdateOfflineMetricOilPackageAsync(
        int orderId,
        int itemId,
        decimal quantity,
        decimal baseQuarts,
        decimal basePrice,
        decimal extraQuartPrice,
        bool taxable,
        string pricingDetail,
        string pricingBrand,
        string oilType,
        string viscosity,
        CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken, "UpdateOfflineMetricOilPackageAsync");
        try
        {
            await using var connection = OpenConnection();
            // A missing order or item throws, and the finally block still releases the gate.
            var order = await LoadOfflineOrderPayloadAsync(connection, orderId, cancellationToken)
                ?? throw new InvalidOperationException("The order was not found.");
            var baseLine = order.Items.FirstOrDefault(item => item.LocalItemId == itemId)
                ?? throw new InvalidOperationException("The oil package was not found.");
            if (!MetricOilPackagePolicy.IsOfflineBase(baseLine))
                throw new InvalidOperationException("The selected item is not a base-plus-extra oil package.");
            // An extra row counts only if it is in extra_quart mode, has the base line's non-null
            // product id, is priced at the base line's extra quart price, and shares its product
            // reference ignoring case.
            var matchingExtras = order.Items
                .Where(item => item.PricingMode == "extra_quart"
                    && item.ProductId.HasValue
                    && item.ProductId == baseLine.ProductId
                    && item.Price == baseLine.ExtraQuartPrice
                    && string.Equals(item.ProductReference, baseLine.ProductReference, StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // With two or more matches the edit stops rather than choosing which row to keep.
            if (matchingExtras.Length > 1)
                throw new InvalidOperationException("The oil package contains duplicate Extra Oil rows and must be reviewed before editing.");
            var plan = MetricOilPackagePolicy.Plan(quantity, baseQuarts, basePrice, extraQuartPrice);
            // The copy keeps the base line's id, name and stock item, and turns off
            // PersistEnteredPricing.
            var replacementBase = baseLine with
            {
                Quantity = plan.BaseQuantity,
                Price = plan.BaseUnitPrice,
                Taxable = taxable,
                PricingMode = "base_plus_extra",
                PricingDetail = pricingDetail,
                BaseQuarts = baseQuarts,
                BasePrice = basePrice,
                ExtraQuartPrice = extraQuartPrice,
                PersistEnteredPricing = false,
                PricingBrand = pricingBrand,
                OilType = oilType,
                Viscosity = viscosity
            };
            // The old base and any matching extra are removed and the new base is appended, so it
            // moves to the end of the list.
            var items = order.Items
                .Where(item => item.LocalItemId != itemId && !matchingExtras.Any(extra => extra.LocalItemId == item.LocalItemId))
                .Append(replacementBase)
                .ToList();
            if (plan.ExtraQuantity > 0)
            {
                var existingExtra = matchingExtras.SingleOrDefault();
                // A new extra takes an id one below the smallest in the order, e.g. ids 5, -2 and
                // 7 give -3. The list always holds the base line, so the -1 branch is not reached.
                var extraId = existingExtra?.LocalItemId ?? (order.Items.Count == 0 ? -1 : order.Items.Min(item => item.LocalItemId) - 1);
                items.Add(new OfflineOrderItemPayload(extraId, $"Extra Oil · {baseLine.Name}", "oil_extra",
                    plan.ExtraQuantity, plan.ExtraUnitPrice, taxable, false, "extra_quart",
                    $"{plan.ExtraQuantity:0.##} extra qt × {plan.ExtraUnitPrice:C}", baseQuarts, basePrice, extraQuartPrice,
                    baseLine.StockItemId, baseLine.ProductReference, false, pricingBrand, oilType, viscosity));
            }
            order = order with { Items = items.ToArray(), UpdatedUtc = DateTimeOffset.UtcNow };
            order = OfflineShadowEvidencePolicy.Touch(order, "invoice");
            // The order is saved under the absolute value of orderId, while the load used orderId
            // unchanged.
            await SaveOfflineOrderPayloadAsync(connection, Math.Abs(orderId), order, cancellationToken);
            await RecordSyncEventAsync(connection, "offline_metric_oil_package_updated",
                new { order.LocalOrderKey, itemId, quantity, baseQuarts, basePrice, extraQuartPrice },
                cancellationToken);
            // The returned item id is the base line's, with the plan's base line total and the
            // recomputed order total.
            return new OrderCreateResult(order.LocalOrderId, order.OrderNumber, OfflineOrderTotal(order), itemId,
                "Oil package updated.", "", plan.BaseLineTotal, "", false);
        }
        finally { gate.Release(); }
    }
}
