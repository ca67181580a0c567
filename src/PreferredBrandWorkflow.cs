/*
 * Keeps one store's preferred-brand selection and builds the cards for its picker screen.
 * LoadAsync fetches the oil or general settings and passes them to Apply, which rebuilds the
 * options and replaces the selection; Toggle and Clear edit the selection in place. SaveAsync
 * sends the sorted codes, forces a cache refresh, then applies the server's reply, and
 * BuildPresentation reads the current state.
 */
using System.Windows.Media;

namespace MelreVo;

public sealed record PreferredBrandPresentationState(
    string ScreenTitle,
    string ScreenSubtitle,
    string PrimaryButtonText,
    string FooterMessage,
    IReadOnlyList<ActionCard> Cards);

public sealed class PreferredBrandsWorkflow
{
    /// <summary>
    /// Codes compare ignoring case, so "abc" and "ABC" are one selection; an empty set means no
    /// brand restriction.
    /// </summary>
    private readonly HashSet<string> selectedCodes = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<PreferredBrandOption> Options { get; private set; } = [];
    public IReadOnlyCollection<string> SelectedCodes => selectedCodes;
    public int SelectedCount => selectedCodes.Count;
    public string LocationName { get; private set; } = "CURRENT STORE";

    public async Task LoadAsync(ITechApiClient api, bool oilOnly, CancellationToken cancellationToken)
    {
        var settings = oilOnly ? await api.GetOilPreferredBrandsAsync(cancellationToken) : await api.GetPreferredBrandsAsync(cancellationToken);
        Apply(settings);
    }

    public async Task<PreferredBrandSettings> SaveAsync(ITechApiClient api, bool oilOnly, CancellationToken cancellationToken)
    {
        // Sorting gives a fixed order for a given selection, e.g. {"b", "A"} is sent as ["A",
        // "b"].
        var codes = selectedCodes.OrderBy(code => code, StringComparer.OrdinalIgnoreCase).ToArray();
        var saved = oilOnly
            ? await api.SaveOilPreferredBrandsAsync(codes, cancellationToken)
            : await api.SavePreferredBrandsAsync(codes, cancellationToken);
        // If the save or this forced refresh throws, Apply is skipped and the edited selection
        // stays as it was.
        await api.RefreshCacheVersionsAsync(cancellationToken, force: true);
        Apply(saved);
        return saved;
    }

    public void Apply(PreferredBrandSettings settings)
    {
        LocationName = string.IsNullOrWhiteSpace(settings.LocationName) ? "CURRENT STORE" : OrderInputPolicy.Uppercase(settings.LocationName);
        // Brands without a code or name are dropped, and duplicate codes (trimmed, any case) keep
        // their first entry, whose code stays untrimmed; the rest sort by name in the current
        // culture.
        Options = (settings.Brands ?? [])
            .Where(brand => !string.IsNullOrWhiteSpace(brand.Code) && !string.IsNullOrWhiteSpace(brand.Name))
            .GroupBy(brand => brand.Code.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(brand => brand.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        // The selection is replaced, not merged; codes are trimmed, blanks skipped, and codes with
        // no matching option are kept.
        selectedCodes.Clear();
        foreach (var code in settings.SelectedCodes ?? [])
        {
            if (!string.IsNullOrWhiteSpace(code)) selectedCodes.Add(code.Trim());
        }
    }

    public void Clear() => selectedCodes.Clear();

    public void Toggle(PreferredBrandOption brand)
    {
        // Remove returns false when the code was absent, so one call either adds or removes it.
        if (!selectedCodes.Remove(brand.Code)) selectedCodes.Add(brand.Code);
    }

    public PreferredBrandPresentationState BuildPresentation(
        string query,
        bool firstSetup,
        bool oilOnly,
        Brush blue,
        Brush green,
        Brush slate,
        Brush orange)
    {
        var count = selectedCodes.Count;
        // The Show All Brands card always comes first and shows as selected while nothing is
        // chosen.
        var cards = new List<ActionCard>
        {
            new()
            {
                Id = "preferred-brand-clear",
                Title = "Show All Brands",
                Subtitle = oilOnly
                    ? "Remove the oil-brand restriction for this store."
                    : "Remove the brand restriction for this store.",
                Meta = count == 0 ? "CURRENT" : "CLEAR FILTER",
                Icon = "\uE71C",
                Accent = blue,
                IsSelected = count == 0,
                EmphasizeMeta = true,
            },
        };

        // A blank query shows every option; otherwise names match in the current culture and codes
        // ordinally, both ignoring case, e.g. "ab" matches a name "Tabor".
        var normalizedQuery = query.Trim();
        var visibleOptions = Options
            .Where(brand => normalizedQuery.Length == 0
                || brand.Name.Contains(normalizedQuery, StringComparison.CurrentCultureIgnoreCase)
                || brand.Code.Contains(normalizedQuery, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        foreach (var brand in visibleOptions)
        {
            var selected = selectedCodes.Contains(brand.Code);
            cards.Add(new ActionCard
            {
                Id = "preferred-brand:" + brand.Code,
                Title = brand.Name,
                Subtitle = selected ? "Included in this store's product flow." : "Tap to make this brand preferred.",
                Meta = selected ? "SELECTED" : "AVAILABLE",
                Icon = selected ? "\uE73E" : "\uE8D4",
                Accent = selected ? green : slate,
                IsSelected = selected,
                EmphasizeMeta = selected,
                Payload = brand,
            });
        }
        // The empty-state card appears only when no option passes the filter, including when none
        // were loaded.
        if (visibleOptions.Length == 0)
        {
            cards.Add(new ActionCard
            {
                Id = "preferred-brands-empty",
                Title = "No matching brands",
                Subtitle = "Clear the filter or add the brand to stock or the product catalog first.",
                Meta = "No results",
                Icon = "\uE783",
                Accent = orange,
            });
        }

        // Counts use the whole selection, not the filtered cards, so selected brands hidden by the
        // query still count.
        var title = firstSetup ? $"Choose preferred brands · {count} selected" : $"{(oilOnly ? "Oil preferred brands" : "Preferred brands")} · {count} selected";
        var subtitle = $"{LocationName} · Choose any number of {(oilOnly ? "oil " : "")}brands. Select none to show every available {(oilOnly ? "oil" : "brand")}.";
        var button = firstSetup ? "Save & Continue" : (oilOnly ? "Save Oil Brands" : "Save Preferred Brands");
        var footer = count == 0 ? "All available brands will be shown in this store." : $"{count} preferred brand(s) selected. Save to apply.";
        return new PreferredBrandPresentationState(title, subtitle, button, footer, cards);
    }
}
