/*
 * Runs two offline operations against the local store, each holding the shared gate for its whole
 * run and releasing it in a finally block. The PIN check reads the single device registration row
 * and confirms that the business, location and offline window are valid. It then keys an
 * HMAC-SHA256 of the PIN with the decrypted device secret and compares the result with stored
 * verifiers from the same registration generation. The oil package update loads a saved offline
 * order and asks MetricOilPackagePolicy to split the quantity into a base line and an optional
 * Extra Oil line. It then saves the order and records a sync event.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace MelreVo;

public sealed partial class LocalSecureStore
{
    public async Task<OfflineManagerAuthorization?> TryOfflineSettingsManagerPinAsync(
        string businessName,
        string locationName,
        string baseUrl,
        string pin,
        CancellationToken cancellationToken)
    {
        // Anything other than exactly four digits is rejected before the gate or the database is
        // touched, and the result is null rather than an exception.
        if (pin.Length != 4 || pin.Any(ch => !char.IsDigit(ch))) return null;
        await gate.WaitAsync(cancellationToken, nameof(TryOfflineSettingsManagerPinAsync));
        try {
        await using var registrationConnection = OpenConnection();
        string secret;
        long expectedGeneration;
        DateTimeOffset validUntil;
        await using (var registration = registrationConnection.CreateCommand()) {
            registration.CommandText = """
                SELECT encrypted_device_secret, registration_generation, offline_valid_until,
                       business_name, location_name, is_registered
                  FROM device_registration
                 WHERE id = 1
                """;
            await using var reader = await registration.ExecuteReaderAsync(cancellationToken);
            // The row must exist and be flagged as registered. Its business and location must also
            // equal the trimmed arguments, ignoring case, or no authorization is given.
            if (!await reader.ReadAsync(cancellationToken) || reader.GetInt32(5) != 1
                || !string.Equals(reader.GetString(3), businessName.Trim(), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(reader.GetString(4), locationName.Trim(), StringComparison.OrdinalIgnoreCase)) {
                return null;
            }
            secret = Unprotect(reader.GetString(0));
            expectedGeneration = reader.GetInt64(1);
            validUntil = ParseProtectedDate(reader.GetString(2));
        }
        // A secret shorter than 32 characters, or an offline window that has ended, turns off
        // offline PIN checks entirely.
        if (secret.Length < 32 || validUntil <= DateTimeOffset.UtcNow) return null;
        // The expected verifier is the 32-byte HMAC of the PIN's UTF-8 bytes, keyed by the secret,
        // and stored verifiers are decoded from Base64 for comparison with it.
        byte[] expected = System.Security.Cryptography.HMACSHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(secret),
            System.Text.Encoding.UTF8.GetBytes(pin));
        await using var command = registrationConnection.CreateCommand();
        command.CommandText = """
            SELECT user_id, user_name, verifier, offline_valid_until, registration_generation
              FROM offline_manager_pin_verifiers
             WHERE base_url = $baseUrl
               AND business_name = $businessName
               AND location_name = $locationName
            """;
        command.Parameters.AddWithValue("$baseUrl", NormalizeBaseUrl(baseUrl));
        command.Parameters.AddWithValue("$businessName", businessName.Trim());
        command.Parameters.AddWithValue("$locationName", locationName.Trim());
        await using var verifierReader = await command.ExecuteReaderAsync(cancellationToken);
        while (await verifierReader.ReadAsync(cancellationToken)) {
            // Rows from a different registration generation are skipped, so verifiers issued
            // before a re-registration stop working. Rows with an unparseable or past expiry are
            // skipped as well.
            if (verifierReader.GetInt64(4) != expectedGeneration ||
                !DateTimeOffset.TryParse(verifierReader.GetString(3),
                    CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTimeOffset verifierValidUntil) ||
                verifierValidUntil <= DateTimeOffset.UtcNow) continue;
            byte[] verifier;
            // A malformed Base64 verifier only skips that row, and the remaining rows are still
            // checked.
            try { verifier = Convert.FromBase64String(verifierReader.GetString(2)); }
            catch (FormatException) { continue; }
            // The first row that matches returns that user. If every row fails, the loop ends and
            // the result is null.
            if (verifier.Length == expected.Length &&
                System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(verifier, expected)) {
                return new OfflineManagerAuthorization(
                    verifierReader.GetInt32(0), verifierReader.GetString(1));
            }
        }
        return null;
        } finally { gate.Release(); }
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
        await gate.WaitAsync(cancellationToken, nameof(UpdateOfflineMetricOilPackageAsync));
        try
        {
        await using var connection = OpenConnection();
        // A missing order or item throws instead of returning a result, and the finally block
        // still releases the gate.
        OfflineOrderPayload order = await LoadOfflineOrderPayloadAsync(connection, orderId, cancellationToken)
            ?? throw new InvalidOperationException("Offline order was not found.");
        OfflineOrderItemPayload baseLine = order.Items.FirstOrDefault(item => item.LocalItemId == itemId)
            ?? throw new InvalidOperationException("Offline oil package was not found.");
        if (!MetricOilPackagePolicy.IsOfflineBase(baseLine))
            throw new InvalidOperationException("The selected item is not a base-plus-extra oil package.");
        // An extra line belongs to the package if it names this item as its parent or if the
        // policy matches it to the base. More than one such line is ambiguous, so the edit is
        // refused.
        var matchingExtras = order.Items.Where(item => item.IsOfflineExtraOil && (item.ParentOrderItemId == itemId || MetricOilPackagePolicy.IsOfflineMatch(baseLine, item))).ToArray();
        if (matchingExtras.Length > 1)
            throw new InvalidOperationException("The oil package contains duplicate Extra Oil rows and must be reviewed before editing.");
        MetricOilPackagePlan plan = MetricOilPackagePolicy.Plan(quantity, baseQuarts, basePrice, extraQuartPrice);
        OfflineOrderItemPayload updatedBase = baseLine with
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
        // The old base line and its extra are dropped, and the updated base is appended, so the
        // edited line moves to the end of the item order.
        List<OfflineOrderItemPayload> updatedItems = order.Items
            .Where(item => item.LocalItemId != itemId && !matchingExtras.Contains(item))
            .Append(updatedBase)
            .ToList();
        // When the plan has no extra quantity, no extra line is added, which removes any previous
        // Extra Oil row.
        if (plan.ExtraQuantity > 0m)
        {
            // An existing extra keeps its id. Otherwise the new id is one below the smallest id in
            // the order, so for ids 2, 5 and -1 the new id is -2.
            int extraId = matchingExtras.SingleOrDefault()?.LocalItemId ??
                (order.Items.Count == 0 ? -1 : order.Items.Min(item => item.LocalItemId) - 1);
            updatedItems.Add(new OfflineOrderItemPayload(
                extraId,
                "Extra Oil · " + baseLine.Name,
                "oil_extra",
                plan.ExtraQuantity,
                plan.ExtraUnitPrice,
                taxable,
                false,
                "extra_quart",
                $"{plan.ExtraQuantity:0.##} extra qt × {plan.ExtraUnitPrice:C}",
                baseQuarts,
                basePrice,
                extraQuartPrice,
                baseLine.StockItemId,
                baseLine.ProductReference,
                false,
                pricingBrand,
                oilType,
                viscosity,
                ""));
        }
        order = order with { Items = updatedItems.ToArray(), UpdatedUtc = DateTimeOffset.UtcNow };
        await SaveOfflineOrderPayloadAsync(connection, Math.Abs(orderId), order, cancellationToken);
        // The event records the caller's inputs, not the computed plan values.
        await RecordSyncEventAsync(connection, "offline_metric_oil_package_updated",
            new
            {
                order.LocalOrderKey,
                itemId = itemId,
                quantity,
                baseQuarts,
                basePrice,
                extraQuartPrice
            }, cancellationToken);
        // The total is recomputed from the saved order, and the base line total comes from the
        // plan.
        return new OrderCreateResult(
            order.LocalOrderId,
            order.OrderNumber,
            OfflineOrderTotal(order),
            itemId,
            "Offline oil package updated.",
            "",
            plan.BaseLineTotal);
        }
        finally { gate.Release(); }
    }
}
