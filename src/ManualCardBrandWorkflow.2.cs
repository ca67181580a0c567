/*
 * Tracks which manual card brand the clerk picked from a fixed list of six and turns that list
 * into selectable action cards. Select stores a brand only when the input matches a listed one,
 * and it stores the list's own spelling. BuildCards then flags the card that matches the stored
 * brand.
 */
using System.Windows.Media;

namespace MelreVo;

/// <summary>
/// Owns the small, keyboard-navigable domain set shown after the clerk selects
/// the manual credit/debit tender. Debit is intentionally separate because a
/// physical terminal/reader may require that specific payment method.
/// </summary>
public sealed class ManualCardBrandWorkflow
{
    private static readonly IReadOnlyList<string> AllowedBrands = ["Visa", "Mastercard", "American Express", "Discover", "Debit", "Other"];

    public string SelectedBrand { get; private set; } = "";
    public bool HasSelection => !string.IsNullOrWhiteSpace(SelectedBrand);

    /// <summary>
    /// Comparison ignores case and surrounding spaces, so " visa " stores "Visa". Null, blank or
    /// unlisted input returns false and keeps the previous selection.
    /// </summary>
    public bool Select(string? cardBrand)
    {
        var normalized = AllowedBrands.FirstOrDefault(value => string.Equals(value, cardBrand?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (normalized is null) return false;
        SelectedBrand = normalized;
        return true;
    }

    public void Clear() => SelectedBrand = "";

    /// <summary>
    /// Yields one card per allowed brand, in list order. All cards share the id manual-card-type,
    /// so only the brand in the DeviceSelection payload tells them apart. With no selection, no
    /// card is marked.
    /// </summary>
    public IReadOnlyList<ActionCard> BuildCards(Brush selectedAccent, Brush defaultAccent) =>
        AllowedBrands.Select(cardBrand =>
        {
            bool selected = string.Equals(SelectedBrand, cardBrand, StringComparison.OrdinalIgnoreCase);
            return new ActionCard
            {
                Id = "manual-card-type",
                Title = cardBrand,
                Subtitle = Subtitle(cardBrand),
                Meta = selected ? "SELECTED" : "CHOOSE",
                Icon = "\uE8C7", // Credit card / payment method glyph.
                Accent = selected ? selectedAccent : defaultAccent,
                IsSelected = selected,
                Payload = new DeviceSelection("manual-card-type", cardBrand)
            };
        }).ToArray();

    /// <summary>
    /// Any brand outside the named cases, which in the list is only Other, gets the generic
    /// subtitle.
    /// </summary>
    private static string Subtitle(string cardBrand) => cardBrand switch
    {
        "Visa" => "Visa credit or debit card",
        "Mastercard" => "Mastercard credit or debit card",
        "American Express" => "American Express card",
        "Discover" => "Discover card",
        "Debit" => "Debit card / network not specified",
        _ => "Another card network"
    };
}
