using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Media;

namespace MelreVo;

/// <summary>
/// Shared text and navigation rules of the catalog and service screens: compact joins, VIN and
/// viscosity recognition, customer contact parts and which products, screens and card ids belong
/// to which step of the order flow.
/// </summary>
public static partial class ProductNavigationPolicy
{
    /// <summary>
    /// Service categories whose id has no underscore. Every other service category id is
    /// snake_case with at least one underscore, which no fixed card id uses.
    /// </summary>
    private static readonly HashSet<string> SingleWordServiceCategories = new(StringComparer.Ordinal)
    {
        "belt", "plug", "pcv", "coolant", "battery", "wipers", "inspection"
    };

    private static readonly HashSet<string> InvoiceScreens = new(StringComparer.Ordinal)
    {
        "services", "service-products", "oil-viscosity", "oil-choices", "oil-choice-viscosity",
        "oil-products", "filter-products", "order-detail", "quote-detail", "payment-pos",
        "payment-complete", "refund-select"
    };

    /// <summary>
    /// Words naming the Bottled Oil group itself; searching inside the group ignores them.
    /// </summary>
    private static readonly HashSet<string> BottledOilGroupWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "bottle", "bottles", "bottled", "oil", "oils"
    };

    /// <summary>
    /// Blank values are skipped and the rest are trimmed and joined with " · ", so all-blank input
    /// gives an empty string.
    /// </summary>
    public static string CompactJoin(params string?[] values) =>
        string.Join(" · ", values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!.Trim()));

    /// <summary>
    /// Seventeen letters or digits after trimming, without I, O or Q, which a VIN never holds.
    /// </summary>
    public static bool LooksLikeVin(string? value)
    {
        var candidate = (value ?? "").Trim();
        return candidate.Length == 17
            && candidate.All(char.IsAsciiLetterOrDigit)
            && candidate.IndexOfAny(['I', 'O', 'Q', 'i', 'o', 'q']) < 0;
    }

    /// <summary>
    /// The first SAE grade in the text, written as "5W-30" whatever the spacing or case ("5w30",
    /// "10W 40"); text without a grade gives "". Tokens that merely contain a W, such as "2WD",
    /// never match.
    /// </summary>
    public static string NormalizeViscosity(string? value)
    {
        var match = ViscosityPattern().Match(value ?? "");
        return match.Success ? FormatViscosity(match) : "";
    }

    /// <summary>
    /// Every distinct grade in the text in order of appearance, each normalized as above.
    /// </summary>
    public static IReadOnlyList<string> ExtractViscosities(string? value) =>
        ViscosityPattern().Matches(value ?? "")
            .Select(FormatViscosity)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// The first positive quart amount in the text, such as 5.7 in "Capacity 5.7 qt"; null when
    /// none is written.
    /// </summary>
    public static decimal? ExtractQuarts(string? value)
    {
        foreach (Match match in QuartsPattern().Matches(value ?? ""))
        {
            if (decimal.TryParse(match.Groups["quarts"].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var quarts)
                && quarts > 0m)
            {
                return quarts;
            }
        }

        return null;
    }

    /// <summary>
    /// The combined Contact field is "phone · email", but either part may be missing. Index 0
    /// reads the phone (the first part without '@') and index 1 the e-mail (the first part with
    /// '@'); other indexes read the part at that position.
    /// </summary>
    public static string ContactPart(string? contact, int index)
    {
        var parts = (contact ?? "")
            .Split(['·', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return index switch
        {
            0 => parts.FirstOrDefault(part => !part.Contains('@')) ?? "",
            1 => parts.FirstOrDefault(part => part.Contains('@')) ?? "",
            _ => index > 1 && index < parts.Length ? parts[index] : ""
        };
    }

    /// <summary>
    /// The first word of the display name, without a trailing comma; blank or "Not provided"
    /// gives "".
    /// </summary>
    public static string ExtractFirstName(string? displayName)
    {
        var (first, _) = SplitName(displayName);
        return first;
    }

    /// <summary>
    /// Everything after the first word, so "Mary Ann Lee" gives "Ann Lee"; a single word gives "".
    /// </summary>
    public static string ExtractLastName(string? displayName)
    {
        var (_, last) = SplitName(displayName);
        return last;
    }

    /// <summary>
    /// "flex", "conventional" and "existing" are the wiper lines; anything else gives "".
    /// </summary>
    public static string NormalizeWiperBrandGroup(string? group)
    {
        var normalized = (group ?? "").Trim().ToLowerInvariant();
        return normalized is "flex" or "conventional" or "existing" ? normalized : "";
    }

    /// <summary>
    /// Flex and Conventional blades are named by their line; Existing Brands are the other catalog
    /// blades. Vehicle specification entries ("wiper-spec-") carry the vehicle's sizes and belong
    /// to every line, and a blank group filters nothing.
    /// </summary>
    public static bool ProductMatchesWiperBrandGroup(ProductSummary product, string? group)
    {
        var normalized = NormalizeWiperBrandGroup(group);
        if (normalized.Length == 0 || product.Id.StartsWith("wiper-spec-", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var text = string.Join(" ", product.Id, product.Name, product.Brand, product.Detail, product.Meta, product.PricingDetail);
        var isFlex = Regex.IsMatch(text, @"\bflex", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var isConventional = !isFlex && Regex.IsMatch(text, @"\bconventional\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return normalized switch
        {
            "flex" => isFlex,
            "conventional" => isConventional,
            _ => !isFlex && !isConventional
        };
    }

    /// <summary>
    /// Used when the store has no customer-provided charge product: a zero, unconfigured owner
    /// charge, so the card reads "Price needed" and the line is added at $0.00.
    /// </summary>
    public static ProductSummary CustomerProvidedChargeFallback(bool oil) =>
        new(
            oil ? "customer_provided_oil" : "customer_provided_filter",
            oil ? "Customer Provided Oil" : "Customer Provided Oil Filter",
            oil ? "Customer supplies the engine oil" : "Customer supplies the oil filter",
            "Owner service charge",
            0m,
            true,
            false)
        {
            Category = oil ? "customer_provided_oil" : "customer_provided_filter"
        };

    /// <summary>
    /// Lowercase letters and digits with every other run turned into one '-', e.g. "Credit Card"
    /// gives "credit-card"; a value with nothing left gives "other".
    /// </summary>
    public static string SanitizeCardId(string? value)
    {
        var id = Regex.Replace((value ?? "").Trim().ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        return id.Length == 0 ? "other" : id;
    }

    /// <summary>
    /// Service category ids are snake_case ("oil_filter", "engine_air_filter") or one of the few
    /// single-word categories; fixed card ids use hyphens or other words, so they never match.
    /// </summary>
    public static bool IsServiceCategoryId(string? id)
    {
        var value = (id ?? "").Trim();
        if (SingleWordServiceCategories.Contains(value))
        {
            return true;
        }

        return value.Contains('_')
            && value.All(character => character is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_')
            && char.IsAsciiLetterLower(value[0]);
    }

    /// <summary>
    /// A hidden tile that keeps its grid cell, so page navigation stays in its own row.
    /// </summary>
    public static ActionCard PaginationSpacerCard() =>
        new() { Id = "pagination-spacer", Title = "", IsLayoutSpacer = true, Enabled = false, Accent = Brushes.Transparent };

    /// <summary>
    /// A saved vehicle, or one with a plate, VIN or fleet identifier, can head the invoice.
    /// </summary>
    public static bool HasVehicleIdentity(VehicleSummary vehicle) =>
        vehicle.Id != 0
        || !string.IsNullOrWhiteSpace(vehicle.Plate)
        || !string.IsNullOrWhiteSpace(vehicle.Vin)
        || !string.IsNullOrWhiteSpace(vehicle.VehicleIdentifierValue);

    /// <summary>
    /// Bottled products form one group tile on the oil product page, except when an oil choice
    /// picked first (oil-choice-first flow) has already narrowed the list.
    /// </summary>
    public static bool ShouldGroupBottledOilProducts(string? oilSelectionSequence, bool hasSelectedOilChoice) =>
        !(OilServicePolicy.UsesOilChoiceFirst(oilSelectionSequence) && hasSelectedOilChoice);

    /// <summary>
    /// The search words used inside the Bottled Oil group, without the words that name the group
    /// itself, so "bottled mobil" finds the Mobil bottles.
    /// </summary>
    public static IReadOnlyList<string> BottledOilProductSearchTerms(string? searchText) =>
        (searchText ?? "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(term => !BottledOilGroupWords.Contains(term))
            .ToArray();

    /// <summary>
    /// The invoice panel belongs to the order-building, order detail and payment screens.
    /// </summary>
    public static bool ShouldShowInvoiceForScreen(string? screen) =>
        InvoiceScreens.Contains((screen ?? "").Trim());

    private static (string First, string Last) SplitName(string? displayName)
    {
        var words = CustomerFieldPresentation.EditableValue(displayName)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0
            ? ("", "")
            : (words[0].TrimEnd(','), string.Join(" ", words.Skip(1)));
    }

    private static string FormatViscosity(Match match) =>
        match.Groups["winter"].Value + "W-" + match.Groups["operating"].Value;

    [GeneratedRegex(@"\b(?<winter>\d{1,2})\s?W[-\s]?(?<operating>\d{1,2})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ViscosityPattern();

    [GeneratedRegex(@"(?<quarts>\d{1,2}(?:\.\d{1,2})?)\s*(?:qts?|quarts?)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex QuartsPattern();
}
