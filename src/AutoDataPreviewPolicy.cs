/*
 * Builds the display and pricing text for invoice lines in an auto-data preview, and parses money
 * and payment amounts that users type in. AutoDataPreviewLinePolicy sorts lines and categories
 * into kinds and builds product identities, menu labels, line types, part text and oil names. It
 * also turns quantity text and line totals into unit prices, with FirstNonBlank and CompactJoin as
 * its shared text helpers. AutoDataPreviewPalette holds shared brushes for line kinds.
 * AutoDataPreviewPolicy parses money text, computes after-tax adjustments capped at the total,
 * maps payment method names to a few types, and edits a payment entry string one cent digit at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelreVo
{
    internal static class AutoDataPreviewLinePolicy
    {
        /// <summary>
        /// Used by AutoDataPreviewOilInvoiceName whenever the caller passes a blank oil type.
        /// </summary>
        private const string DefaultOilType = "Conventional";

        /// <summary>
        /// A line counts as the shop fee when its trimmed product or its trimmed part matches,
        /// ignoring case. A null Product or Part compares unequal, so it never matches.
        /// </summary>
        internal static bool IsAutoDataPreviewShopServiceFeeLine(
            AutoDataPreviewInvoiceLine line)
        {
            return string.Equals(line.Product?.Trim(), "Shop Service Fee", StringComparison.OrdinalIgnoreCase)
                || string.Equals(line.Part?.Trim(), "SHOP-FEE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The category is normalized before it is compared with the three fee keys. When no key
        /// matches, the title is searched instead, and a null title is treated as empty.
        /// </summary>
        internal static bool IsAutoDataPreviewShopServiceFeeCategory(string title, string category)
        {
            var normalized = NativePrefetchService.NormalizeServiceCategory(category);
            return string.Equals(normalized, "shop_service_fee", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "shop_fee", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "service_fee", StringComparison.OrdinalIgnoreCase)
                || (title ?? "").Contains("Shop Service Fee", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Pads both grade numbers to three digits so an ordinal string sort follows numeric order,
        /// e.g. "5W-30" gives "005-030" and "10W-40" gives "010-040". Values that don't match get
        /// "999-" in front so they sort after every grade. The argument must not be null, since
        /// Regex.Match rejects null input.
        /// </summary>
        internal static string AutoDataPreviewViscositySortKey(string viscosity)
        {
            var match = System.Text.RegularExpressions.Regex.Match(
                viscosity,
                @"^(?<cold>\d{1,2})W-(?<hot>\d{1,2})$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success
                ? int.Parse(match.Groups["cold"].Value, CultureInfo.InvariantCulture).ToString("000", CultureInfo.InvariantCulture)
                    + "-"
                    + int.Parse(match.Groups["hot"].Value, CultureInfo.InvariantCulture).ToString("000", CultureInfo.InvariantCulture)
                : "999-" + viscosity;
        }

        /// <summary>
        /// The first non-blank key wins: "stock:" plus a positive StockItemId (e.g. 17 gives
        /// "stock:17"), then Id, then the joined name, brand, viscosity and oil type.
        /// </summary>
        internal static string AutoDataPreviewProductIdentity(ProductSummary product)
        {
            return FirstNonBlank(
                product.StockItemId > 0 ? "stock:" + product.StockItemId.ToString(CultureInfo.InvariantCulture) : "",
                product.Id,
                CompactJoin(product.Name, product.Brand, product.Viscosity, product.OilType));
        }

        internal static string AutoDataPreviewProductMenuLabel(
            ProductSummary product,
            string fallbackType,
            bool vehicleMatch = false)
        {
            // Detail order is vehicle match, stock state, then exactly one price term. The result
            // reads like "Name - in stock · $29.99".
            var details = new List<string>();
            if (vehicleMatch) details.Add("vehicle match");
            if (product.InStock) details.Add("in stock");
            // A positive price is shown as currency in the current culture. A zero or negative
            // price shows "price needed" unless ProductPricePolicy treats the price as configured,
            // in which case it shows "free".
            if (product.Price > 0)
            {
                details.Add(product.Price.ToString("C", CultureInfo.CurrentCulture));
            }
            else if (!ProductPricePolicy.IsConfigured(product))
            {
                details.Add("price needed");
            }
            else
            {
                details.Add("free");
            }

            var extra = CompactJoin(details.ToArray());
            // The label falls back to brand, then fallbackType, and may be empty when all three
            // are blank.
            var label = FirstNonBlank(product.Name, product.Brand, fallbackType);
            return string.IsNullOrWhiteSpace(extra) ? label : label + " - " + extra;
        }

        internal static decimal AutoDataPreviewDefaultQuantityForProduct(
            string categoryId,
            ProductSummary product)
        {
            // Only wiper-blade products whose name contains "pair" default to 2 units.
            // Product.Name must be non-null.
            return string.Equals(categoryId, "wiper_blade", StringComparison.OrdinalIgnoreCase)
                && product.Name.Contains("pair", StringComparison.OrdinalIgnoreCase)
                    ? 2
                    : 1M;
        }

        internal static string AutoDataPreviewQuantityText(decimal quantity, string categoryId)
        {
            // "0.##" drops trailing zeros, so 4.50 in the oil categories gives "4.5 qt" and 5 in
            // any other category gives "5".
            return string.Equals(categoryId, "oil", StringComparison.OrdinalIgnoreCase)
                || string.Equals(categoryId, "oil_extra", StringComparison.OrdinalIgnoreCase)
                    ? quantity.ToString("0.##", CultureInfo.CurrentCulture) + " qt"
                    : quantity.ToString("0.##", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The checks run in order, so a categoryId containing both "filter" and "fluid" yields
        /// "Filter". categoryId must be non-null once it reaches the substring checks.
        /// </summary>
        internal static string AutoDataPreviewLineTypeFor(string categoryId, ProductSummary product)
        {
            if (string.Equals(categoryId, "oil", StringComparison.OrdinalIgnoreCase)
                || string.Equals(categoryId, "oil_change", StringComparison.OrdinalIgnoreCase)
                || string.Equals(categoryId, "engine_oil", StringComparison.OrdinalIgnoreCase))
            {
                return "Oil";
            }
            if (categoryId.Contains("filter", StringComparison.OrdinalIgnoreCase))
            {
                return "Filter";
            }
            if (categoryId.Contains("fluid", StringComparison.OrdinalIgnoreCase))
            {
                return "Fluid";
            }
            if (!string.IsNullOrWhiteSpace(product.Category))
            {
                return InvoiceLinePolicy.HumanizeCategory(product.Category);
            }
            return "Service";
        }

        /// <summary>
        /// Brand comes first. Ids starting with "owner-catalog-" are skipped so that the category
        /// is used next. Product.Id must be non-null.
        /// </summary>
        internal static string AutoDataPreviewPartText(ProductSummary product)
        {
            return FirstNonBlank(
                product.Brand,
                product.Id.StartsWith("owner-catalog-", StringComparison.OrdinalIgnoreCase) ? "" : product.Id,
                product.Category);
        }

        internal static string AutoDataPreviewOilInvoiceName(
            ProductSummary product,
            string oilType,
            string viscosity)
        {
            var name = product.Name.Trim();
            var normalizedType = string.IsNullOrWhiteSpace(oilType)
                ? DefaultOilType
                : oilType.Trim();
            // With a blank oil type and viscosity "5W-30" this is "Conventional 5W-30", and with a
            // blank viscosity it is just the type.
            var normalizedViscosity = string.IsNullOrWhiteSpace(viscosity)
                ? normalizedType
                : normalizedType + " " + viscosity;
            // Generic oil-type products get the type-and-viscosity form. For example, a product
            // named "Conventional Blend" with a blank type gives "Engine Oil (Conventional
            // 5W-30)".
            if (product.Id.StartsWith("oil-type-", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, normalizedType, StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(normalizedType + " ", StringComparison.OrdinalIgnoreCase))
            {
                return "Engine Oil (" + normalizedViscosity + ")";
            }
            // Other names are prefixed with "Engine Oil - " unless they already start with "Engine
            // Oil".
            return name.StartsWith("Engine Oil", StringComparison.OrdinalIgnoreCase)
                ? name
                : "Engine Oil - " + name;
        }

        /// <summary>
        /// Stored fields win when the pricing mode is base-plus-extra, base quarts are positive and
        /// both prices are non-negative. Otherwise PricingDetail and Detail are joined and parsed.
        /// On false, the out values still hold the stored fields, with null read as 0.
        /// </summary>
        internal static bool TryResolveAutoDataPreviewMetricPricing(
            ProductSummary product,
            out decimal baseQuarts,
            out decimal basePrice,
            out decimal extraQuartPrice)
        {
            baseQuarts = product.BaseQuarts ?? 0;
            basePrice = product.BasePrice ?? 0;
            extraQuartPrice = product.ExtraQuartPrice ?? 0;
            if (OrderWorkflowMath.IsBasePlusExtraPricingMode(product.PricingMode)
                && baseQuarts > 0
                && basePrice >= 0
                && extraQuartPrice >= 0)
            {
                return true;
            }

            var pricingSource = CompactJoin(product.PricingDetail, product.Detail);
            if (OrderWorkflowMath.TryParseMetricPricing(
                    pricingSource,
                    out var parsedBaseQuarts,
                    out var parsedBasePrice,
                    out var parsedExtraQuartPrice)
                && parsedBaseQuarts > 0
                && parsedBasePrice >= 0
                && parsedExtraQuartPrice >= 0)
            {
                baseQuarts = parsedBaseQuarts;
                basePrice = parsedBasePrice;
                extraQuartPrice = parsedExtraQuartPrice;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the first "Needed &lt;n&gt; qt" phrase, e.g. "Needed 5.5 qt" gives 5.5. Only a dot
        /// counts as the decimal point, and no match gives 0.
        /// </summary>
        internal static decimal ExtractAutoDataPreviewNeededOilQuantity(string text)
        {
            var match = System.Text.RegularExpressions.Regex.Match(
                text ?? "",
                @"\bNeeded\s+(?<quantity>[0-9]+(?:\.[0-9]+)?)\s*qt\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
                    | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            return match.Success
                && decimal.TryParse(
                    match.Groups["quantity"].Value,
                    System.Globalization.NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out var quantity)
                    ? quantity
                    : 0;
        }

        internal static AutoDataPreviewInvoiceLine CopyAutoDataPreviewInvoiceLine(
            AutoDataPreviewInvoiceLine line,
            int lineNumber)
        {
            // The copy takes the new line number. It keeps a positive stored unit price and
            // otherwise derives one from the quantity text and the line total.
            return new AutoDataPreviewInvoiceLine
            {
                LineNumber = lineNumber,
                ServerItemId = line.ServerItemId,
                Product = line.Product,
                Quantity = line.Quantity,
                Type = line.Type,
                Part = line.Part,
                Price = line.Price,
                UnitPrice = line.UnitPrice > 0
                    ? line.UnitPrice
                    : CalculateAutoDataPreviewUnitPrice(line.Quantity, line.Price),
                Taxable = line.Taxable
            };
        }

        /// <summary>
        /// For example, "3 qt" with a 20.00 total gives 6.6667 at four decimals. A zero or
        /// unreadable quantity returns the total unchanged, which treats the line as a single unit.
        /// </summary>
        internal static decimal CalculateAutoDataPreviewUnitPrice(
            string quantityText,
            decimal lineTotal)
        {
            var quantity = ExtractAutoDataPreviewQuantity(quantityText);
            return quantity <= 0
                ? lineTotal
                : decimal.Round(lineTotal / quantity, 4, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Takes the first run of digits and reads a comma as the decimal point, so "1,5 qt" gives
        /// 1.5 and "1,234" gives 1.234. Text with no number gives 0.
        /// </summary>
        internal static decimal ExtractAutoDataPreviewQuantity(string quantityText)
        {
            var match = System.Text.RegularExpressions.Regex.Match(
                quantityText ?? "",
                @"\d+(?:[.,]\d+)?");
            return match.Success
                && decimal.TryParse(
                    match.Value.Replace(',', '.'),
                    System.Globalization.NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out var quantity)
                    ? Math.Max(0, quantity)
                    : 0;
        }

        /// <summary>
        /// Returns the trimmed first value that is not blank, or "" when all are blank. Null
        /// entries are allowed.
        /// </summary>
        private static string FirstNonBlank(params string[] values)
        {
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
        }

        /// <summary>
        /// Trimmed non-blank parts are joined with " · ", and all-blank input gives "". The joined
        /// text also serves as a fallback identity and as text for pricing parses.
        /// </summary>
        private static string CompactJoin(params string[] values)
        {
            return string.Join(" · ", values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()));
        }
    }

    /// <summary>
    /// Each brush is created once and shared by every caller. Oil and Filter use identical color
    /// values.
    /// </summary>
    public static class AutoDataPreviewPalette
    {
        public static System.Windows.Media.Brush Oil { get; } = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38));
        public static System.Windows.Media.Brush Filter { get; } = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38));
        public static System.Windows.Media.Brush Fluid { get; } = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(37, 99, 235));
        public static System.Windows.Media.Brush Fee { get; } = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11));
        public static System.Windows.Media.Brush Tool { get; } = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(13, 148, 136));
        public static System.Windows.Media.Brush Back { get; } = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
    }

    public static class AutoDataPreviewPolicy
    {
        /// <summary>
        /// The mode NormalizeAdjustmentMode returns for anything other than an exact "%".
        /// </summary>
        public const string AdjustmentDollars = "$";

        /// <summary>
        /// The mode is compared ordinally, so only "%" selects percent. For example, 15 percent of
        /// 80.00 gives 12.00, rounded to cents away from zero. In dollar mode "$100" on 80.00 gives
        /// 80.00. A negative total is treated as 0 in both modes.
        /// </summary>
        public static decimal CalculateAfterTaxAdjustment(string text, string mode, decimal afterTaxTotal)
        {
            var amount = ParseMoney(text);
            if (string.Equals(mode, "%", StringComparison.Ordinal))
            {
                var percent = Math.Clamp(amount, 0, 100);
                return decimal.Round(Math.Max(0, afterTaxTotal) * percent / 100, 2, MidpointRounding.AwayFromZero);
            }
            return Math.Min(Math.Max(0, afterTaxTotal), amount);
        }

        public static string NormalizeAdjustmentMode(string mode)
        {
            return string.Equals(mode, "%", StringComparison.Ordinal) ? "%" : AdjustmentDollars;
        }

        /// <summary>
        /// "$12.5" gives "12.50", and unparsable text gives "0.00".
        /// </summary>
        public static string FormatMoneyInput(string value)
        {
            return ParseMoney(value).ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static decimal ParseMoney(string value)
        {
            // Every "$" is removed, not only a leading one, before trimming.
            var clean = (value ?? "").Replace("$", "", StringComparison.Ordinal).Trim();
            // Invariant parsing without group separators is tried first, current-culture parsing
            // second and invariant parsing with group separators last, so "1,234.50" still parses.
            // Negative results become 0, and text that parses no way also gives 0.
            return decimal.TryParse(clean, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var invariant)
                ? Math.Max(0, invariant)
                : decimal.TryParse(clean, NumberStyles.Number, CultureInfo.CurrentCulture, out var currentCulture)
                    ? Math.Max(0, currentCulture)
                    : decimal.TryParse(clean, NumberStyles.Number, CultureInfo.InvariantCulture, out var grouped)
                        ? Math.Max(0, grouped)
                        : 0;
        }

        public static string PaymentMethodType(string methodName)
        {
            // Matching ignores case and surrounding spaces. Null, empty or unknown names map to
            // "cash".
            return (methodName ?? "").Trim().ToLowerInvariant() switch
            {
                "card" => "card",
                "fleet" or "fleet account" => "fleet",
                "check" => "check",
                _ => "cash"
            };
        }

        /// <summary>
        /// The type check alone is enough, and otherwise either phrase in the product text marks an
        /// oil line.
        /// </summary>
        public static bool IsOilLine(string type, string product)
        {
            return string.Equals(type, "Oil", StringComparison.OrdinalIgnoreCase)
                || (product ?? "").Contains("Engine Oil", StringComparison.OrdinalIgnoreCase)
                || (product ?? "").Contains("Oil Change", StringComparison.OrdinalIgnoreCase);
        }

        public static string AppendPaymentDigits(string current, string digitsToAdd)
        {
            // Works like a register keypad where the string holds cents. Non-digits are stripped,
            // leading zeros are dropped and the new digits are appended, so "12.34" plus "5" gives
            // "12345", which becomes "123.45".
            var clean = System.Text.RegularExpressions.Regex.Replace(current ?? "", "\\D", "");
            clean = (clean.TrimStart('0') + digitsToAdd).TrimStart('0');
            // Empty input with no added digits becomes "0", which gives "0.00".
            if (clean.Length == 0) clean = "0";
            // Keeping the last ten digits caps the amount at 99999999.99 and keeps the parse well
            // in range.
            if (clean.Length > 10) clean = clean[^10..];
            return (decimal.Parse(clean, CultureInfo.InvariantCulture) / 100M).ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static string RemovePaymentDigit(string current)
        {
            // Drops the last cent digit, so "123.45" gives "1234", which becomes "12.34". One
            // digit or fewer resets to "0.00".
            var clean = System.Text.RegularExpressions.Regex.Replace(current ?? "", "\\D", "").TrimStart('0');
            if (clean.Length <= 1) return "0.00";
            return (decimal.Parse(clean[..^1], CultureInfo.InvariantCulture) / 100M).ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
