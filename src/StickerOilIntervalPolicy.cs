using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MelreVo;

/// <summary>
/// The store's next-service intervals by oil type, and which one an order's oil line takes.
/// </summary>
public static class StickerOilIntervalPolicy
{
    /// <summary>
    /// Until the store sends its settings no interval is configured, so stickers ask for one.
    /// </summary>
    public static StickerOilIntervalSettings Defaults { get; } = new();

    /// <summary>
    /// Null settings give the defaults; a rule without positive miles and months counts as not
    /// configured and becomes null.
    /// </summary>
    public static StickerOilIntervalSettings Normalize(StickerOilIntervalSettings? settings)
    {
        var value = settings ?? Defaults;
        return new StickerOilIntervalSettings(
            value.Enabled,
            NormalizeRule(value.Conventional),
            NormalizeRule(value.SyntheticBlend),
            NormalizeRule(value.FullSynthetic),
            NormalizeRule(value.HighMileage));
    }

    /// <summary>
    /// Picks the interval of the invoice's oil type. The oil line is the one the sticker prints;
    /// its type is read from the line's oil type, then its name and pricing detail. High Mileage
    /// wins over the other words, then Synthetic Blend, Full Synthetic ("synthetic" alone) and
    /// Conventional. Customer-provided oil has no store interval.
    /// </summary>
    public static StickerIntervalResolution Resolve(StickerOilIntervalSettings? settings, ObservableCollection<InvoiceLine> lines)
    {
        var normalized = Normalize(settings);
        if (!normalized.Enabled)
        {
            return Unresolved("intervals_disabled");
        }

        var oilLine = OilServicePolicy.StickerOilLine(lines);
        if (oilLine is null)
        {
            return Unresolved("no_oil_line");
        }

        var text = string.Join(" ", oilLine.OilType, oilLine.Name, oilLine.PricingDetail, oilLine.PricingBrand).ToLowerInvariant();
        if (text.Contains("customer provided", StringComparison.Ordinal) || text.Contains("customer-provided", StringComparison.Ordinal))
        {
            return Unresolved("customer_provided_oil");
        }

        var (oilType, rule) = text switch
        {
            _ when text.Contains("high mileage", StringComparison.Ordinal) => ("High Mileage", normalized.HighMileage),
            _ when text.Contains("blend", StringComparison.Ordinal) || text.Contains("semi", StringComparison.Ordinal) => ("Synthetic Blend", normalized.SyntheticBlend),
            _ when text.Contains("synthetic", StringComparison.Ordinal) => ("Full Synthetic", normalized.FullSynthetic),
            _ when text.Contains("conventional", StringComparison.Ordinal) => ("Conventional", normalized.Conventional),
            _ => ("", null)
        };
        if (oilType.Length == 0)
        {
            return Unresolved("oil_type_unknown");
        }

        return rule is null
            ? new StickerIntervalResolution(false, oilType, 0, 0, "interval_not_configured")
            : new StickerIntervalResolution(true, oilType, rule.Miles, rule.Months, "configured");
    }

    /// <summary>
    /// An interval chosen at checkout belongs to the order it was chosen for, and only a positive
    /// mileage (with no months or positive months) counts as chosen.
    /// </summary>
    public static bool HasCapturedIntervalForOrder(int orderId, bool chosenForCurrentOrder, int chosenOrderId, int pendingMiles, int? pendingMonths) =>
        orderId > 0
        && chosenForCurrentOrder
        && chosenOrderId == orderId
        && pendingMiles > 0
        && pendingMonths is null or > 0;

    /// <summary>
    /// A digest of what a printed sticker shows: order, vehicle, odometer and each line's category,
    /// name, quantity and total. Any change gives a different value.
    /// </summary>
    public static string Fingerprint(int orderId, int vehicleId, int? odometer, ObservableCollection<InvoiceLine> lines)
    {
        var text = new StringBuilder()
            .Append("order=").Append(orderId.ToString(CultureInfo.InvariantCulture))
            .Append("|vehicle=").Append(vehicleId.ToString(CultureInfo.InvariantCulture))
            .Append("|odometer=").Append(odometer?.ToString(CultureInfo.InvariantCulture) ?? "");
        foreach (var line in lines)
        {
            text.Append("|line=")
                .Append(line.Category.Trim().ToLowerInvariant()).Append(';')
                .Append(line.Name.Trim()).Append(';')
                .Append(line.Quantity.ToString("0.####", CultureInfo.InvariantCulture)).Append(';')
                .Append(line.LineTotal.ToString("0.00", CultureInfo.InvariantCulture));
        }

        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    private static StickerOilIntervalRule? NormalizeRule(StickerOilIntervalRule? rule) =>
        rule is { Miles: > 0, Months: > 0 } ? rule : null;

    private static StickerIntervalResolution Unresolved(string reason) => new(false, "", 0, 0, reason);
}
