/*
 * Static helpers decide whether an invoice line, or a request to add one, is the shop service fee
 * or skid plate removal, and build display text for line names, pricing details and category
 * labels. All text matching ignores case. OrderNewestFirst sorts lines by server item id, or by
 * position when no line has an id, then passes the result through
 * OilServicePolicy.KeepExtraOilBelowBase.
 */
using System.ComponentModel;
using System.IO.Ports;
using System.Net.Http;
using System.Printing;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using MelreVo.Services;
using QRCoder;

namespace MelreVo;

public static class InvoiceLinePolicy
{
    public static bool IsShopServiceFeeLine(InvoiceLine line)
    {
        // An existing line is the fee when its untrimmed name matches, its reference is the
        // default fee reference, or it is an owner catalog item whose category is "fee".
        return string.Equals(line.Name, "Shop Service Fee", StringComparison.OrdinalIgnoreCase)
            || string.Equals(line.ProductReference, "default-shop-service-fee", StringComparison.OrdinalIgnoreCase)
            || (line.ProductReference.StartsWith("owner-catalog-", StringComparison.OrdinalIgnoreCase)
                && string.Equals(line.Category, "fee", StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsShopServiceFeeRequest(string name, string category, string pricingMode, string productReference)
    {
        // Unlike the line check, the name is trimmed, and a category of "fee" counts only if the
        // pricing mode is also "fee". No owner catalog prefix is needed.
        return string.Equals(name.Trim(), "Shop Service Fee", StringComparison.OrdinalIgnoreCase)
            || (string.Equals(category, "fee", StringComparison.OrdinalIgnoreCase)
                && string.Equals(pricingMode, "fee", StringComparison.OrdinalIgnoreCase))
            || string.Equals(productReference, "default-shop-service-fee", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsSkidPlateRemovalLine(InvoiceLine line)
    {
        return string.Equals(line.Name, "Skid Plate Removal", StringComparison.OrdinalIgnoreCase)
            || string.Equals(line.ProductReference, "default-skid-plate-removal", StringComparison.OrdinalIgnoreCase)
            || (line.ProductReference.StartsWith("owner-catalog-", StringComparison.OrdinalIgnoreCase)
                && string.Equals(line.Category, "skid_plate_removal", StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsSkidPlateRemovalRequest(string name, string category, string pricingMode, string productReference)
    {
        // Category alone is enough here. pricingMode is accepted but not read.
        return string.Equals(name.Trim(), "Skid Plate Removal", StringComparison.OrdinalIgnoreCase)
            || string.Equals(category, "skid_plate_removal", StringComparison.OrdinalIgnoreCase)
            || string.Equals(productReference, "default-skid-plate-removal", StringComparison.OrdinalIgnoreCase);
    }

    public static string BuildPricingDetail(string category, decimal quantity, decimal price, ProductSummary? product)
    {
        // A non-blank detail on the product overrides the generated text.
        if (!string.IsNullOrWhiteSpace(product?.PricingDetail))
        {
            return product.PricingDetail;
        }

        // Currency uses the current culture's format. For example, an oil line with quantity 2.5
        // and price 7.99 gives "2.5 qt x $7.99/qt" under US settings.
        return string.Equals(category, "oil", StringComparison.OrdinalIgnoreCase)
            ? $"{quantity:0.##} qt x {price:C}/qt"
            : $"{quantity:0.##} x {price:C}";
    }

    public static string BuildName(string productName, string category, string selectedOilType, string defaultOilType, string selectedViscosity)
    {
        if (!string.Equals(category, "oil", StringComparison.OrdinalIgnoreCase))
        {
            return productName;
        }

        // A blank selected type falls back to the default type. Viscosity is appended only when
        // one was selected.
        var typeName = string.IsNullOrWhiteSpace(selectedOilType) ? defaultOilType : selectedOilType.Trim();
        var viscosity = string.IsNullOrWhiteSpace(selectedViscosity) ? "" : selectedViscosity.Trim();
        var display = string.IsNullOrWhiteSpace(viscosity) ? typeName : typeName + " " + viscosity;
        // For example, product "Synthetic 5W-30" with type "Synthetic" and viscosity "0W-20"
        // becomes "Engine Oil (Synthetic 0W-20)". The chosen type and viscosity replace the
        // product name.
        if (string.Equals(productName, typeName, StringComparison.OrdinalIgnoreCase)
            || productName.StartsWith(typeName + " ", StringComparison.OrdinalIgnoreCase))
        {
            return "Engine Oil (" + display + ")";
        }

        // Other oil names keep their own wording and gain the "Engine Oil - " prefix only if they
        // lack it.
        return productName.StartsWith("Engine Oil", StringComparison.OrdinalIgnoreCase)
            ? productName
            : "Engine Oil - " + productName;
    }

    public static string HumanizeCategory(string category)
    {
        // For example, "skid__plate_removal" becomes "skid plate removal". Casing is left
        // unchanged.
        return string.Join(" ",
                category.Replace("__", "_", StringComparison.Ordinal)
                    .Split('_', StringSplitOptions.RemoveEmptyEntries))
            .Trim();
    }

    public static IReadOnlyList<InvoiceLine> OrderNewestFirst(IEnumerable<InvoiceLine> lines)
    {
        // The original position is kept so ties and lines without ids can be ordered by input
        // order.
        var indexed = lines.Select((line, index) => new { line, index }).ToArray();
        IReadOnlyList<InvoiceLine> rows;
        // If any id is negative, ids sort ascending, with null treated as 0, so the most negative
        // id comes first. Ties put the later input line first.
        if (indexed.Any(row => row.line.ServerItemId < 0))
        {
            rows = indexed
                .OrderBy(row => row.line.ServerItemId ?? 0)
                .ThenByDescending(row => row.index)
                .Select(row => row.line)
                .ToArray();
        }
        else if (indexed.Any(row => row.line.ServerItemId > 0))
        {
            // With only non-negative ids, the highest id comes first. Lines with null or zero ids
            // share 0 and fall to the end.
            rows = indexed
                .OrderByDescending(row => row.line.ServerItemId ?? 0)
                .ThenByDescending(row => row.index)
                .Select(row => row.line)
                .ToArray();
        }
        else
        {
            // With no ids at all, the input order is simply reversed.
            rows = indexed
                .OrderByDescending(row => row.index)
                .Select(row => row.line)
                .ToArray();
        }

        return OilServicePolicy.KeepExtraOilBelowBase(rows);
    }
}
