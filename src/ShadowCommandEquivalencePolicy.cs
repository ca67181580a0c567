/*
 * Decides whether a queued order outbox command is already reflected in an offline order's visible
 * shadow baseline. IsCaptured first checks for evidence version 1, a queue revision within the
 * baseline watermark, and a payload, aggregate type and aggregate id that all name the shadow's
 * origin order. It then finds exactly one baseline line for the command and requires the payload's
 * fields to equal that line's values. The private readers accept only the exact JSON value kind,
 * so missing fields, wrong types or malformed JSON give false instead of throwing.
 */
using System.Globalization;
using System.Text.Json;

namespace MelreVo;

/// <summary>
/// Compares only the shadow-safe facts of an outbox command.
/// </summary>
public static class ShadowCommandEquivalencePolicy
{
    public static bool IsCaptured(
        OfflineOrderPayload shadow,
        LocalOutboxCommand command,
        long? queueRevision)
    {
        // The queue revision is the baseline boundary: only commands at or before it
        // are represented by the visible baseline and can be matched against it.
        OfflineShadowEvidence? evidence = shadow.ShadowEvidence;
        OfflineOrderShadowRequest? baseline = evidence?.VisibleBaseline;
        // Any failed guard rejects the command: queue revision 5 against watermark 4 fails, and so
        // does revision 0. The `!` is reached only after `is not > 0` has proved a value exists.
        if (shadow.OriginServerOrderId is not > 0 || evidence?.Version != 1 ||
            baseline?.SnapshotOutboxWatermark is not long watermark || watermark < 0 ||
            queueRevision is not > 0 || queueRevision.Value > watermark ||
            baseline.OriginServerOrderId != shadow.OriginServerOrderId!.Value ||
            !OrderOutboxIdentityPolicy.TryRead(command.PayloadJson, out int commandOrderId) ||
            commandOrderId != shadow.OriginServerOrderId.Value ||
            command.AggregateType != "order" ||
            command.AggregateId != commandOrderId.ToString(CultureInfo.InvariantCulture))
        {
            return false;
        }

        // If the payload is malformed, Parse throws JsonException, and the catch below turns that
        // into false.
        try
        {
            using JsonDocument document = JsonDocument.Parse(command.PayloadJson);
            JsonElement e = document.RootElement;
            OfflineOrderShadowLine line;
            // Only add_item and update_item are handled; any other command type reaches the else
            // branch and is not captured.
            if (command.CommandType == "add_item")
            {
                // Add intent has no server identity, so it matches by client mutation id only.
                if (!String(e, "clientMutationId", out string key) || key.Length < 16 ||
                    !Bool(e, "persistEnteredPricing", out bool persistEnteredPricing) ||
                    persistEnteredPricing)
                {
                    // This is reached when the key is missing or shorter than 16 characters, or
                    // when the payload asks to persist entered pricing.
                    return false;
                }

                // Take(2) is enough to tell a unique match from a duplicate, and both zero and two
                // matches are rejected.
                OfflineOrderShadowLine[] matches = baseline.Lines
                    .Where(x => x.ClientMutationId == key)
                    .Take(2).ToArray();
                if (matches.Length != 1)
                {
                    return false;
                }

                line = matches[0];
                // Add commands must also agree on descriptive fields that update payloads are not
                // checked against.
                if (!StringEquals(e, "name", line.Name) ||
                    !StringEquals(e, "category", line.Category) ||
                    !BoolEquals(e, "quantityLocked", line.QuantityLocked) ||
                    !BoolEquals(e, "priceLocked", line.PriceLocked) ||
                    !NullableIntEquals(e, "stockItemId", line.StockItemId) ||
                    !StringEquals(e, "productReference", line.ProductReference) ||
                    !StringEquals(e, "receiptLabel", line.ReceiptLabel))
                {
                    return false;
                }
            }
            else if (command.CommandType == "update_item")
            {
                // Update commands need a positive itemId, and they must neither persist entered
                // pricing nor be a manual invoice edit.
                if (!Int(e, "itemId", out int itemId) || itemId <= 0 ||
                    !Bool(e, "persistEnteredPricing", out bool persistedPricing) || persistedPricing ||
                    !Bool(e, "manualInvoiceEdit", out bool manual) || manual)
                {
                    return false;
                }

                // Lines are matched by origin server item id, with the same single-match rule as
                // add_item.
                OfflineOrderShadowLine[] matches = baseline.Lines
                    .Where(x => x.OriginServerItemId == itemId).Take(2).ToArray();
                if (matches.Length != 1)
                {
                    return false;
                }

                line = matches[0];
            }
            else
            {
                return false;
            }

            // Both branches end here, and one unequal pricing field makes the command uncaptured.
            return !line.PersistEnteredPricing &&
                DecimalEquals(e, "quantity", line.Quantity) &&
                DecimalEquals(e, "price", line.Price) &&
                BoolEquals(e, "taxable", line.Taxable) &&
                StringEquals(e, "pricingMode", line.PricingMode) &&
                StringEquals(e, "pricingDetail", line.PricingDetail) &&
                NullableDecimalEquals(e, "baseQuarts", line.BaseQuarts) &&
                NullableDecimalEquals(e, "basePrice", line.BasePrice) &&
                NullableDecimalEquals(e, "extraQuartPrice", line.ExtraQuartPrice) &&
                StringEquals(e, "pricingBrand", line.PricingBrand) &&
                StringEquals(e, "oilType", line.OilType) &&
                StringEquals(e, "viscosity", line.Viscosity);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// This fails for an absent property or any non-string kind, including JSON null, and leaves
    /// value empty.
    /// </summary>
    private static bool String(JsonElement e, string key, out string value)
    {
        value = "";
        if (!e.TryGetProperty(key, out JsonElement n) || n.ValueKind != JsonValueKind.String)
        {
            return false;
        }

        value = n.GetString() ?? "";
        return true;
    }

    /// <summary>
    /// A JSON null therefore never equals a line value, not even an empty one.
    /// </summary>
    private static bool StringEquals(JsonElement e, string key, string value) =>
        String(e, key, out string actual) && actual == value;

    /// <summary>
    /// Only literal true or false pass; "true" as a string fails.
    /// </summary>
    private static bool Bool(JsonElement e, string key, out bool value)
    {
        value = false;
        if (!e.TryGetProperty(key, out JsonElement n) ||
            n.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return false;
        }

        value = n.GetBoolean();
        return true;
    }

    private static bool BoolEquals(JsonElement e, string key, bool value) =>
        Bool(e, key, out bool actual) && actual == value;

    /// <summary>
    /// TryGetInt32 also rejects fractions and values outside the int range.
    /// </summary>
    private static bool Int(JsonElement e, string key, out int value)
    {
        value = 0;
        return e.TryGetProperty(key, out JsonElement n) &&
            n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out value);
    }
    /// <summary>
    /// A null expectation matches only an explicit JSON null, and a missing property never matches.
    /// </summary>
    private static bool NullableIntEquals(JsonElement e, string key, int? value) =>
        e.TryGetProperty(key, out JsonElement n)
            ? value is null
                ? n.ValueKind == JsonValueKind.Null
                : n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out int i) && i == value.Value
            : false;
    /// <summary>
    /// Decimal comparison ignores scale, so 2.50 in JSON equals 2.5 on the line.
    /// </summary>
    private static bool DecimalEquals(JsonElement e, string key, decimal value) =>
        e.TryGetProperty(key, out JsonElement n) &&
        n.ValueKind == JsonValueKind.Number &&
        n.TryGetDecimal(out decimal actual) &&
        actual == value;

    private static bool NullableDecimalEquals(JsonElement e, string key, decimal? value) =>
        e.TryGetProperty(key, out JsonElement n)
            ? value is null
                ? n.ValueKind == JsonValueKind.Null
                : n.ValueKind == JsonValueKind.Number && n.TryGetDecimal(out decimal d) &&
                  d == value.Value
            : false;
}
