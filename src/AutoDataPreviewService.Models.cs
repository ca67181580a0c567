/*
 * Turns a menu entry's label, action string, category and optional product into everything a tile
 * needs to draw it, and holds the editable state of one service bay. The menu option works out its
 * match flag, icon glyph, frozen icon geometry, icon background and caption once in the
 * constructor, using ordered keyword tests over the lowercased label, action and category. The
 * tile label and price badge are recomputed from the label and product on every read. The bay
 * state is a plain mutable holder whose amounts are kept as text.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace MelreVo;

public sealed class AutoDataPreviewServiceMenuOption
{
    /// <summary>
    /// The assignment order matters: IsMatch must be set before IconBackground and Caption, because
    /// both take it as input. Action must not be null, since StartsWith is called on it directly,
    /// while a null label is tolerated by the helpers that use it.
    /// </summary>
    public AutoDataPreviewServiceMenuOption(string label, string action, bool highlight = false, ProductSummary? product = null, string category = "", string viscosity = "", bool isMatch = false)
    {
        Label = label;
        Action = action;
        Highlight = highlight;
        Product = product;
        Category = category;
        Viscosity = viscosity;
        // A highlighted viscosity entry counts as a match without the caller saying so. For
        // example, highlight true with action "viscosity|5W-30" gives true, while highlight true
        // with "category|x" stays false unless isMatch was passed.
        IsMatch = isMatch || (highlight && action.StartsWith("viscosity|", StringComparison.OrdinalIgnoreCase));
        IconGlyph = ResolveIconGlyph(label, action, category);
        IconGeometry = BuildIconGeometry(ResolveIconPathData(label, action, category));
        IconBackground = ResolveIconBackground(label, action, category, highlight, IsMatch);
        Caption = ResolveCaption(label, action, category, viscosity, IsMatch);
    }

    public string Label { get; }
    public string Action { get; }
    public bool Highlight { get; }
    public ProductSummary? Product { get; }
    public string Category { get; }
    public string Viscosity { get; }
    public bool IsMatch { get; }
    /// <summary>
    /// Computed on each read, so the regex in CleanTileLabel runs every time a binding asks for it.
    /// </summary>
    public string TileLabel => CleanTileLabel(Label, Product);
    public string IconGlyph { get; }
    public Geometry IconGeometry { get; }
    public Brush IconBackground { get; }
    public Brush IconForeground => Brushes.White;
    public string Caption { get; }
    /// <summary>
    /// Reading this runs the whole price-badge resolution again through PriceBadgeText.
    /// </summary>
    public Visibility PriceBadgeVisibility => string.IsNullOrWhiteSpace(PriceBadgeText) ? Visibility.Collapsed : Visibility.Visible;
    public string PriceBadgeText => ResolvePriceBadgeText(Label, Product);
    public Brush TileBackground => IsMatch ? new SolidColorBrush(Color.FromRgb(236, 253, 245)) : Brushes.White;
    public Brush TileBorderBrush => IsMatch ? new SolidColorBrush(Color.FromRgb(16, 185, 129)) : new SolidColorBrush(Color.FromRgb(215, 225, 240));
    /// <summary>
    /// Matched tiles get a 3-unit border against 1 for the rest, which sets them apart together
    /// with the different background and border brushes.
    /// </summary>
    public Thickness TileBorderThickness => IsMatch ? new Thickness(3) : new Thickness(1);

    public override string ToString()
    {
        return Label;
    }

    /// <summary>
    /// A non-blank product name always wins. Otherwise one run of trailing status or price
    /// suffixes, each led by a hyphen and joined by slashes, is stripped. For example, "Oil Filter
    /// - in stock / $12.99" becomes "Oil Filter".
    /// </summary>
    private static string CleanTileLabel(string label, ProductSummary? product)
    {
        if (!string.IsNullOrWhiteSpace(product?.Name))
        {
            return product.Name.Trim();
        }

        // The pattern is anchored at the end and needs a hyphen before the suffix, so text such as
        // "Oil Filter (free)" is left as it is. Amounts may carry thousands commas and exactly two
        // decimals, as in "$1,234.50".
        var cleaned = Regex.Replace(label ?? "",
            @"\s*-\s*(?:(?:vehicle match|in stock|catalog|price needed|free|\$\d[\d,]*(?:\.\d{2})?)(?:\s*/\s*)?)+$",
            "",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Trim();
        // If stripping empties the label, as with "- free", the trimmed original is returned so
        // the tile is never blank.
        return string.IsNullOrWhiteSpace(cleaned) ? (label ?? "").Trim() : cleaned;
    }

    /// <summary>
    /// The first rule that applies wins: a positive product price formatted as currency in the
    /// current culture, then "FREE" when ProductPricePolicy.IsConfigured reports true, then the
    /// first dollar amount in the label, then "PRICE NEEDED", then "FREE" for any label containing
    /// "free". For example, price 0 and label "Wiper - $24.99" gives "$24.99". An empty result
    /// hides the badge.
    /// </summary>
    private static string ResolvePriceBadgeText(string label, ProductSummary? product)
    {
        if (product != null && product.Price > 0)
        {
            return product.Price.ToString("C", CultureInfo.CurrentCulture);
        }

        if (ProductPricePolicy.IsConfigured(product))
        {
            return "FREE";
        }

        var match = Regex.Match(label ?? "", @"\$\d[\d,]*(?:\.\d{2})?", RegexOptions.CultureInvariant);
        if (match.Success)
        {
            return match.Value;
        }

        if ((label ?? "").Contains("price needed", StringComparison.OrdinalIgnoreCase))
        {
            return "PRICE NEEDED";
        }

        return (label ?? "").Contains("free", StringComparison.OrdinalIgnoreCase) ? "FREE" : "";
    }

    /// <summary>
    /// Every test runs against one lowercased string made of label, action and category, and the
    /// first hit decides. A back action is checked before anything else. Oil and fluid entries
    /// share a glyph.
    /// </summary>
    private static string ResolveIconGlyph(string label, string action, string category)
    {
        var text = $"{label} {action} {category}".ToLowerInvariant();
        if (action.StartsWith("back", StringComparison.OrdinalIgnoreCase)) return "\uE72B";
        if (text.Contains("shop service fee", StringComparison.Ordinal) || text.Contains("fee", StringComparison.Ordinal)) return "\uE8C7";
        if (text.Contains("oil change", StringComparison.Ordinal) || text.Contains("viscosity", StringComparison.Ordinal) || text.Contains("oil-product", StringComparison.Ordinal) || text.Contains("engine oil", StringComparison.Ordinal)) return "\uE9CE";
        if (text.Contains("filter", StringComparison.Ordinal)) return "\uE71C";
        if (text.Contains("wiper", StringComparison.Ordinal)) return "\uE189";
        if (text.Contains("fluid", StringComparison.Ordinal) || text.Contains("transmission", StringComparison.Ordinal) || text.Contains("coolant", StringComparison.Ordinal)) return "\uE9CE";
        if (text.Contains("spark", StringComparison.Ordinal) || text.Contains("plug", StringComparison.Ordinal)) return "\uE945";
        if (text.Contains("belt", StringComparison.Ordinal) || text.Contains("pcv", StringComparison.Ordinal) || text.Contains("fitting", StringComparison.Ordinal) || text.Contains("motorcraft", StringComparison.Ordinal)) return "\uE90F";
        return "\uE8FD";
    }

    /// <summary>
    /// Freezing makes the parsed geometry read-only, so WPF can share it and skip change tracking.
    /// Geometry.Parse throws on path data it cannot read.
    /// </summary>
    private static Geometry BuildIconGeometry(string pathData)
    {
        var geometry = Geometry.Parse(pathData);
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Back entries get an arrow path defined here. Every other category is mapped to a path by
    /// ServiceIconPresentation.
    /// </summary>
    private static string ResolveIconPathData(string label, string action, string category)
    {
        var iconCategory = ResolveIconCategory(label, action, category);
        return string.Equals(iconCategory, "back", StringComparison.OrdinalIgnoreCase)
            ? "M30 12 L18 24 L30 36 M19 24 H40"
            : ServiceIconPresentation.ServiceIconGeometry(iconCategory);
    }

    /// <summary>
    /// Hyphens in the category become underscores, so "cabin-air-filter" matches
    /// "cabin_air_filter". The category is appended to the text with underscores, so phrase tests
    /// containing spaces only match words in the label or action. Order is significant: specific
    /// filter kinds are tested before the catch-all filter. For example, "Transmission Filter"
    /// reaches the "transmission filter" test and never the fluid tests.
    /// </summary>
    private static string ResolveIconCategory(string label, string action, string category)
    {
        if (action.StartsWith("back", StringComparison.OrdinalIgnoreCase)) return "back";
        var normalizedCategory = (category ?? "").Trim().ToLowerInvariant().Replace("-", "_", StringComparison.Ordinal);
        var text = $"{label} {action} {normalizedCategory}".ToLowerInvariant();

        if (text.Contains("skid plate removal", StringComparison.Ordinal) || normalizedCategory == "skid_plate_removal" || normalizedCategory == "skid_plate") return "skid_plate_removal";
        if (text.Contains("shop service fee", StringComparison.Ordinal) || normalizedCategory == "shop_service_fee" || normalizedCategory == "fee") return "shop_service_fee";
        if (text.Contains("cabin", StringComparison.Ordinal) || normalizedCategory == "cabin_air_filter" || normalizedCategory == "cabin_filter") return "cabin_air_filter";
        if (text.Contains("air filter", StringComparison.Ordinal) || normalizedCategory == "engine_air_filter" || normalizedCategory == "air_filter" || normalizedCategory == "engine_filter") return "engine_air_filter";
        if (text.Contains("oil filter", StringComparison.Ordinal) || normalizedCategory == "oil_filter" || normalizedCategory == "filter_product") return "oil_filter";
        if (text.Contains("fuel filter", StringComparison.Ordinal) || normalizedCategory == "fuel_filter") return "fuel_filter";
        if (text.Contains("breather", StringComparison.Ordinal) || normalizedCategory == "breather_filter") return "breather_filter";
        if (text.Contains("transmission filter", StringComparison.Ordinal) || normalizedCategory == "transmission_filter") return "transmission_filter";
        // Any other filter text lands here, before the oil-change test. So a label like "Oil
        // Change & Filter" maps to oil_filter, not oil_change.
        if (text.Contains("filter", StringComparison.Ordinal)) return "oil_filter";
        if (text.Contains("oil change", StringComparison.Ordinal) || text.Contains("viscosity", StringComparison.Ordinal) || text.Contains("oil-product", StringComparison.Ordinal) || text.Contains("engine oil", StringComparison.Ordinal) || normalizedCategory == "oil_change" || normalizedCategory == "engine_oil" || normalizedCategory == "oil" || normalizedCategory == "oil_product" || normalizedCategory == "viscosity") return "oil_change";
        if (text.Contains("wiper", StringComparison.Ordinal) || normalizedCategory == "wiper_blade" || normalizedCategory == "wiper_blades") return "wiper_blade";
        if (text.Contains("belt", StringComparison.Ordinal) || normalizedCategory == "belt") return "belt";
        if (text.Contains("spark", StringComparison.Ordinal) || text.Contains("plug", StringComparison.Ordinal) || normalizedCategory == "plug" || normalizedCategory == "spark_plug" || normalizedCategory == "spark_plug_plug") return "plug";
        if (text.Contains("pcv", StringComparison.Ordinal) || normalizedCategory == "pcv_valve") return "pcv_valve";
        if (text.Contains("motorcraft", StringComparison.Ordinal) || normalizedCategory == "motorcraft_part" || normalizedCategory == "catalog_part") return "motorcraft_part";
        if (text.Contains("fitting", StringComparison.Ordinal) || text.Contains("hardware", StringComparison.Ordinal) || normalizedCategory == "fitting") return "fitting";
        if (text.Contains("brake replacement", StringComparison.Ordinal) || text.Contains("brake service", StringComparison.Ordinal) || normalizedCategory == "brake_service" || normalizedCategory == "brake_replacement") return "brake_service";
        if (text.Contains("brake fluid", StringComparison.Ordinal) || normalizedCategory == "brake_fluid") return "brake_fluid";
        if (text.Contains("power steering", StringComparison.Ordinal) || normalizedCategory == "power_steering_fluid") return "power_steering_fluid";
        if (text.Contains("differential", StringComparison.Ordinal) || normalizedCategory == "differential_fluid") return "differential_fluid";
        if (text.Contains("transfer case", StringComparison.Ordinal) || normalizedCategory == "transfer_case_fluid") return "transfer_case_fluid";
        // Clutch is tested before manual transmission, so "Manual Transmission Clutch Fluid" maps
        // to clutch_fluid.
        if (text.Contains("clutch", StringComparison.Ordinal) || normalizedCategory == "clutch_fluid") return "clutch_fluid";
        if (text.Contains("manual transmission", StringComparison.Ordinal) || normalizedCategory == "manual_transmission_fluid") return "manual_transmission_fluid";
        if (text.Contains("automatic transmission", StringComparison.Ordinal) || text.Contains("transmission fluid", StringComparison.Ordinal) || normalizedCategory == "automatic_transmission_fluid") return "automatic_transmission_fluid";
        if (text.Contains("coolant", StringComparison.Ordinal) || text.Contains("radiator", StringComparison.Ordinal) || normalizedCategory == "coolant_flush" || normalizedCategory == "radiator_service" || normalizedCategory == "coolant_radiator_service") return "coolant_flush";
        if (text.Contains("washer", StringComparison.Ordinal) || normalizedCategory == "washer_fluid") return "washer_fluid";
        if (text.Contains("battery", StringComparison.Ordinal) || normalizedCategory == "battery_service") return "battery_service";
        if (text.Contains("tire pressure", StringComparison.Ordinal) || text.Contains("lug torque", StringComparison.Ordinal) || normalizedCategory == "tire_pressure" || normalizedCategory == "tire_pressure_lug_torque") return "tire_pressure";
        if (text.Contains("inspection", StringComparison.Ordinal) || normalizedCategory == "inspection") return "inspection";
        // Text that matches nothing falls back to the fitting icon.
        return "fitting";
    }

    /// <summary>
    /// A match overrides everything, back entries included. The fluid test comes before the filter
    /// test, so "Transmission Filter" gets the fluid background even though its icon category is
    /// transmission_filter. Oil comes after filter, so "Oil Filter" gets the filter background.
    /// </summary>
    private static Brush ResolveIconBackground(string label, string action, string category, bool highlight, bool isMatch)
    {
        if (isMatch) return AutoDataPreviewPalette.Tool;
        var text = $"{label} {action} {category}".ToLowerInvariant();
        if (action.StartsWith("back", StringComparison.OrdinalIgnoreCase)) return AutoDataPreviewPalette.Back;
        if (text.Contains("shop service fee", StringComparison.Ordinal) || text.Contains("fee", StringComparison.Ordinal)) return AutoDataPreviewPalette.Fee;
        if (text.Contains("fluid", StringComparison.Ordinal) || text.Contains("transmission", StringComparison.Ordinal) || text.Contains("coolant", StringComparison.Ordinal)) return AutoDataPreviewPalette.Fluid;
        if (text.Contains("filter", StringComparison.Ordinal)) return AutoDataPreviewPalette.Filter;
        if (text.Contains("oil", StringComparison.Ordinal) || text.Contains("viscosity", StringComparison.Ordinal)) return AutoDataPreviewPalette.Oil;
        return AutoDataPreviewPalette.Tool;
    }

    /// <summary>
    /// A match caption takes priority. "oil-change" must equal the whole action, while the other
    /// actions are tested as prefixes. An "oil-product" action is caught before the generic
    /// "product" prefix and shows the trimmed viscosity when one is given.
    /// </summary>
    private static string ResolveCaption(string label, string action, string category, string viscosity, bool isMatch)
    {
        if (isMatch) return "Vehicle match";
        if (action.StartsWith("back", StringComparison.OrdinalIgnoreCase)) return "Go back";
        if (string.Equals(action, "oil-change", StringComparison.OrdinalIgnoreCase)) return "Pick viscosity";
        if (action.StartsWith("viscosity|", StringComparison.OrdinalIgnoreCase)) return "Show brands";
        if (action.StartsWith("oil-product", StringComparison.OrdinalIgnoreCase)) return string.IsNullOrWhiteSpace(viscosity) ? "Add oil" : viscosity.Trim();
        // For category actions, the caption depends on whether a category value was passed in, not
        // on what follows the pipe.
        if (action.StartsWith("category|", StringComparison.OrdinalIgnoreCase)) return string.IsNullOrWhiteSpace(category) ? "Open choices" : "Show products";
        if (action.StartsWith("product", StringComparison.OrdinalIgnoreCase)) return "Add to invoice";
        if (action.StartsWith("service|", StringComparison.OrdinalIgnoreCase)) return "Add service";
        return "Select";
    }
}

/// <summary>
/// Holds mutable per-bay order, customer, vehicle, technician and invoice data. Numbers such as
/// mileage, discount and coupon are kept as strings; the amounts default to "0.00" and their modes
/// to "$".
/// </summary>
internal sealed class AutoDataPreviewBayState
{
    public int OrderId { get; set; }
    public bool StickerPrintedForOrder { get; set; }
    public string OrderNumber { get; set; } = "";
    public string BayText { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string AccountNumber { get; set; } = "";
    public int VehicleId { get; set; }
    public string Vin { get; set; } = "";
    public string Street { get; set; } = "";
    public string Mileage { get; set; } = "";
    public string CarId { get; set; } = "";
    public string Zip { get; set; } = "";
    public string Inspect { get; set; } = "";
    public string PlateNumber { get; set; } = "";
    public string LastOil { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Quantity { get; set; } = "";
    public string LastFilter { get; set; } = "";
    public int UpperTechUserId { get; set; }
    public int LowerTechUserId { get; set; }
    public string UpperTechName { get; set; } = "";
    public string LowerTechName { get; set; } = "";
    public string DiscountText { get; set; } = "0.00";
    public string CouponText { get; set; } = "0.00";
    public string DiscountMode { get; set; } = "$";
    public string CouponMode { get; set; } = "$";
    /// <summary>
    /// This list can be replaced outright, whereas DeletedServerItemIds below has no setter and
    /// keeps its one list instance, which callers can only add to or clear.
    /// </summary>
    public List<AutoDataPreviewInvoiceLine> InvoiceLines { get; set; } = new();
    public List<int> DeletedServerItemIds { get; } = new();
}
