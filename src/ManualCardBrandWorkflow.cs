/*
 * Holds the card network chosen for a manual card charge and renders the choices as selectable
 * cards. Select accepts only one of the fixed brand names, BuildCards marks whichever one equals
 * SelectedBrand, and Clear returns to the empty, unselected state.
 */
using System.Windows.Media;

namespace MelreVo;

/// <summary>
/// Tracks the card network selection that is submitted with a terminal-free card charge.
/// </summary>
public sealed class ManualCardBrandWorkflow
{
    /// <summary>
    /// This order is the display order of BuildCards, and each entry is the canonical spelling that
    /// Select stores.
    /// </summary>
    private static readonly IReadOnlyList<string> AllowedBrands =
    [
        "Visa",
        "Mastercard",
        "American Express",
        "Discover",
        "Debit",
        "Other"
    ];

    public string SelectedBrand { get; private set; } = "";
    public bool HasSelection => !string.IsNullOrWhiteSpace(SelectedBrand);

    /// <summary>
    /// Input is trimmed and compared case-insensitively, so " visa " stores "Visa". Null, blank or
    /// unknown input returns false and keeps the previous selection.
    /// </summary>
    public bool Select(string? cardBrand)
    {
        var brand = AllowedBrands.FirstOrDefault(value =>
            string.Equals(value, cardBrand?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (brand is null)
        {
            return false;
        }

        SelectedBrand = brand;
        return true;
    }

    public void Clear() => SelectedBrand = "";

    /// <summary>
    /// Every card shares the id "manual-card-type", so the brand travels only in Title and in the
    /// DeviceSelection payload.
    /// </summary>
    public IReadOnlyList<ActionCard> BuildCards(Brush selectedAccent, Brush defaultAccent) =>
        AllowedBrands.Select(cardBrand =>
        {
            var selected = string.Equals(SelectedBrand, cardBrand, StringComparison.OrdinalIgnoreCase);
            return new ActionCard
            {
                Id = "manual-card-type",
                Title = cardBrand,
                Subtitle = Subtitle(cardBrand),
                Meta = selected ? "SELECTED" : "CHOOSE",
                Icon = "\uE8C7",
                Accent = selected ? selectedAccent : defaultAccent,
                IsSelected = selected,
                Payload = new DeviceSelection("manual-card-type", cardBrand)
            };
        }).ToArray();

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
