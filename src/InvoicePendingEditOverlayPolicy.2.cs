/*
 * Replays saved manual-edit payloads onto a copy of the authoritative invoice lines. Apply parses
 * each payload's JSON, finds the line whose ServerItemId equals the payload's itemId, and passes
 * it to ApplyStandard or ApplyMetric according to the command type. Both handlers read fields
 * through the Read helpers and swap in a new line built by Copy or with its own initializer,
 * marked ManualInvoiceEditPending. The metric path also removes the existing extra-oil line and
 * rebuilds it when the plan has extra quarts.
 */
using System.Globalization;
using System.Text.Json;

namespace MelreVo;

/// <summary>
/// Overlays only the exact saved mutation payload. It never changes live inventory
/// or replaces POS totals with a second local calculation.
/// </summary>
public static class InvoicePendingEditOverlayPolicy
{
    public static IReadOnlyList<InvoiceLine> Apply(
        IReadOnlyCollection<InvoiceLine> authoritativeLines,
        IReadOnlyCollection<PendingManualInvoiceUpdate> pendingUpdates)
    {
        // The input is copied, so replacements swap entries in this list and the caller's
        // collection is left as it was.
        var lines = authoritativeLines.ToList();
        // Updates apply in enumeration order, and the lookup runs against this list, so a later
        // update for the same item sees the line left by an earlier one.
        foreach (var pending in pendingUpdates)
        {
            // If a payload is not valid JSON, Parse throws JsonException; the catch below skips
            // only that update and the loop continues.
            try
            {
                // The document stays alive for the whole iteration, because the handlers read
                // JsonElements that belong to it.
                using var document = JsonDocument.Parse(pending.PayloadJson);
                var payload = document.RootElement;
                // Payloads with a missing, non-integer or non-positive itemId are skipped.
                if (!ReadInt(payload, "itemId", out var itemId))
                {
                    continue;
                }

                // Because itemId is positive, a line whose ServerItemId is null can never match.
                var current = lines.FirstOrDefault(line => line.ServerItemId == itemId);
                if (current is null)
                {
                    continue;
                }

                // Command names match case-insensitively, and any other command type leaves the
                // line unchanged.
                if (pending.CommandType.Equals("update_metric_oil_package", StringComparison.OrdinalIgnoreCase))
                {
                    ApplyMetric(lines, current, payload);
                }
                else if (pending.CommandType.Equals("update_item", StringComparison.OrdinalIgnoreCase))
                {
                    ApplyStandard(lines, current, payload);
                }
            }
            catch (JsonException)
            {
            }
        }

        return lines;
    }

    /// <summary>
    /// Quantity, price and taxable are all required, and if any is missing or has the wrong type
    /// the whole update is dropped. The other fields keep the current line's values unless the
    /// payload supplies them, and an explicit JSON null clears baseQuarts, basePrice or
    /// extraQuartPrice.
    /// </summary>
    static void ApplyStandard(List<InvoiceLine> lines, InvoiceLine current, JsonElement payload)
    {
        if (!ReadDecimal(payload, "quantity", out var quantity) ||
            !ReadDecimal(payload, "price", out var price) ||
            !ReadBool(payload, "taxable", out var taxable))
        {
            return;
        }

        var replacement = Copy(
            current,
            quantity: quantity,
            price: price,
            taxable: taxable,
            pricingMode: ReadString(payload, "pricingMode", current.PricingMode),
            pricingDetail: ReadString(payload, "pricingDetail", current.PricingDetail),
            baseQuarts: ReadNullableDecimal(payload, "baseQuarts", current.BaseQuarts),
            basePrice: ReadNullableDecimal(payload, "basePrice", current.BasePrice),
            extraQuartPrice: ReadNullableDecimal(payload, "extraQuartPrice", current.ExtraQuartPrice),
            pricingBrand: ReadString(payload, "pricingBrand", current.PricingBrand),
            oilType: ReadString(payload, "oilType", current.OilType),
            viscosity: ReadString(payload, "viscosity", current.Viscosity));
        lines[lines.IndexOf(current)] = replacement;
    }

    /// <summary>
    /// All five numeric and boolean fields are required. The plan splits the requested quantity:
    /// its base quantity and unit price go on this line, and its extra quantity goes on a separate
    /// extra-oil line.
    /// </summary>
    static void ApplyMetric(List<InvoiceLine> lines, InvoiceLine current, JsonElement payload)
    {
        if (!ReadDecimal(payload, "quantity", out var requestedQuantity) ||
            !ReadDecimal(payload, "baseQuarts", out var baseQuarts) ||
            !ReadDecimal(payload, "basePrice", out var basePrice) ||
            !ReadDecimal(payload, "extraQuartPrice", out var extraPrice) ||
            !ReadBool(payload, "taxable", out var taxable))
        {
            return;
        }

        var plan = MetricOilPackagePolicy.Plan(requestedQuantity, baseQuarts, basePrice, extraPrice);
        // A pricingDetail string in the payload overrides the one the plan produced.
        var pricingDetail = ReadString(payload, "pricingDetail", plan.PricingDetail);
        var pricingBrand = ReadString(payload, "pricingBrand", current.PricingBrand);
        var oilType = ReadString(payload, "oilType", current.OilType);
        var viscosity = ReadString(payload, "viscosity", current.Viscosity);
        // The extra line is looked up while current is still in the list, before it is replaced.
        var existingExtra = MetricOilPackagePolicy.FindExtra(lines, current);
        var replacement = Copy(
            current,
            quantity: plan.BaseQuantity,
            price: plan.BaseUnitPrice,
            taxable: taxable,
            pricingMode: "base_plus_extra",
            pricingDetail: pricingDetail,
            baseQuarts: baseQuarts,
            basePrice: basePrice,
            extraQuartPrice: extraPrice,
            pricingBrand: pricingBrand,
            oilType: oilType,
            viscosity: viscosity);
        var currentIndex = lines.IndexOf(current);
        lines[currentIndex] = replacement;

        // The old extra line is always removed, and a new one is added only when the plan has
        // extra quarts, so a request at or below the base leaves no extra line.
        if (existingExtra is not null)
        {
            lines.Remove(existingExtra);
        }

        if (plan.ExtraQuantity <= 0m)
        {
            return;
        }

        // A rebuilt extra line reuses the old one's key, server id, receipt label and refund
        // amounts, so it keeps its identity; otherwise it gets a new GUID key and no server id.
        // For example, 1.5 extra quarts at 8 gives the detail "1.5 extra qt × $8.00", with the
        // currency symbol taken from the current culture.
        var extra = new InvoiceLine
        {
            Key = existingExtra?.Key ?? Guid.NewGuid().ToString("N"),
            ServerItemId = existingExtra?.ServerItemId,
            StockItemId = existingExtra?.StockItemId ?? current.StockItemId,
            ProductReference = existingExtra?.ProductReference ?? current.ProductReference,
            PersistEnteredPricing = false,
            PricingBrand = pricingBrand,
            OilType = oilType,
            Viscosity = viscosity,
            Category = "oil_extra",
            Name = $"Extra Oil · {current.Name}",
            ReceiptLabel = existingExtra?.ReceiptLabel ?? "",
            Quantity = plan.ExtraQuantity,
            UnitPrice = plan.ExtraUnitPrice,
            Taxable = taxable,
            QuantityLocked = false,
            PriceLocked = current.PriceLocked,
            PricingMode = "extra_quart",
            PricingDetail = $"{plan.ExtraQuantity:0.##} extra qt × {plan.ExtraUnitPrice:C}",
            BaseQuarts = baseQuarts,
            BasePrice = basePrice,
            ExtraQuartPrice = extraPrice,
            RefundedAmount = existingExtra?.RefundedAmount ?? 0m,
            RefundedTaxAmount = existingExtra?.RefundedTaxAmount ?? 0m,
            ManualInvoiceEditPending = true
        };
        // The index is looked up again because removing the old extra line may have shifted
        // positions, and Math.Min keeps the insert position within Count.
        var replacementIndex = lines.IndexOf(replacement);
        lines.Insert(Math.Min(replacementIndex + 1, lines.Count), extra);
    }

    /// <summary>
    /// Identity, category, name, receipt label, locks and refund amounts come from current; the
    /// pricing fields come from the caller. PersistEnteredPricing is always false and
    /// ManualInvoiceEditPending is always true.
    /// </summary>
    static InvoiceLine Copy(
        InvoiceLine current,
        decimal quantity,
        decimal price,
        bool taxable,
        string pricingMode,
        string pricingDetail,
        decimal? baseQuarts,
        decimal? basePrice,
        decimal? extraQuartPrice,
        string pricingBrand,
        string oilType,
        string viscosity) =>
        new()
        {
            Key = current.Key,
            ServerItemId = current.ServerItemId,
            StockItemId = current.StockItemId,
            ProductReference = current.ProductReference,
            PersistEnteredPricing = false,
            PricingBrand = pricingBrand,
            OilType = oilType,
            Viscosity = viscosity,
            Category = current.Category,
            Name = current.Name,
            ReceiptLabel = current.ReceiptLabel,
            Quantity = quantity,
            UnitPrice = price,
            Taxable = taxable,
            QuantityLocked = current.QuantityLocked,
            PriceLocked = current.PriceLocked,
            PricingMode = pricingMode,
            PricingDetail = pricingDetail,
            BaseQuarts = baseQuarts,
            BasePrice = basePrice,
            ExtraQuartPrice = extraQuartPrice,
            RefundedAmount = current.RefundedAmount,
            RefundedTaxAmount = current.RefundedTaxAmount,
            ManualInvoiceEditPending = true
        };

    /// <summary>
    /// Fails unless the value is a JSON number that fits in an int and is above zero, so an id of 0
    /// or -3 is rejected.
    /// </summary>
    static bool ReadInt(JsonElement payload, string name, out int value)
    {
        value = 0;
        return payload.TryGetProperty(name, out var property) &&
               property.ValueKind == JsonValueKind.Number &&
               property.TryGetInt32(out value) &&
               value > 0;
    }

    static bool ReadDecimal(JsonElement payload, string name, out decimal value)
    {
        value = 0m;
        // Accepts a JSON number or a numeric string parsed in the invariant culture.
        // NumberStyles.Number allows thousands separators, so "1,234.50" reads as 1234.50.
        return payload.TryGetProperty(name, out var property) &&
               (property.ValueKind == JsonValueKind.Number && property.TryGetDecimal(out value) ||
                property.ValueKind == JsonValueKind.String && decimal.TryParse(property.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out value));
    }

    /// <summary>
    /// Only the JSON literals true and false are accepted; the string "true" or the number 1 fails.
    /// </summary>
    static bool ReadBool(JsonElement payload, string name, out bool value)
    {
        value = false;
        if (!payload.TryGetProperty(name, out var property))
        {
            return false;
        }

        if (property.ValueKind == JsonValueKind.True)
        {
            value = true;
            return true;
        }

        return property.ValueKind == JsonValueKind.False;
    }

    /// <summary>
    /// Any non-string kind, including null, falls back to the given value.
    /// </summary>
    static string ReadString(JsonElement payload, string name, string fallback) =>
        payload.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString() ?? ""
            : fallback;

    /// <summary>
    /// A missing property keeps the fallback, JSON null clears the value, and a number replaces it.
    /// Unlike ReadDecimal, a numeric string here falls back.
    /// </summary>
    static decimal? ReadNullableDecimal(JsonElement payload, string name, decimal? fallback)
    {
        if (!payload.TryGetProperty(name, out var property))
        {
            return fallback;
        }

        if (property.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return property.ValueKind == JsonValueKind.Number && property.TryGetDecimal(out var value)
            ? value
            : fallback;
    }
}
