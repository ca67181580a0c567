/*
 * View model for the tools area. It holds the current OBD2 lookup result and exposes display
 * strings derived from it. It also builds a ToolsWorkspaceState with its action cards for each
 * tools screen: menu, parts lookup, OBD2 lookup, scanner, diagnostic detail and inspection. Result
 * changes through LookupObd2Async, which stores the API response, CreateObdLookupState, which
 * clears it, and CreateObdDetailState, which sets it. Colours arrive as brushes from the caller.
 */
using System.Windows;
using System.Windows.Media;

namespace MelreVo;

public sealed class ToolsWorkflow : ObservableViewModel
{
    private Obd2CodeResult? result;

    public Obd2CodeResult? Result
    {
        get => result;
        set
        {
            // When SetProperty reports no change, the nine dependent notifications are skipped.
            // Otherwise every derived display property is re-announced, because none of them has
            // its own backing field.
            if (!SetProperty(ref result, value))
            {
                return;
            }

            OnPropertyChanged(nameof(ResultVisibility));
            OnPropertyChanged(nameof(CodeText));
            OnPropertyChanged(nameof(SystemText));
            OnPropertyChanged(nameof(TitleText));
            OnPropertyChanged(nameof(DescriptionText));
            OnPropertyChanged(nameof(EstimateText));
            OnPropertyChanged(nameof(CausesText));
            OnPropertyChanged(nameof(SymptomsText));
            OnPropertyChanged(nameof(RelatedText));
        }
    }

    public Visibility ResultVisibility => Result is null ? Visibility.Collapsed : Visibility.Visible;
    public string CodeText => Result?.Code ?? "";
    public string SystemText => Result?.SystemLabel ?? "";
    public string TitleText => Result?.Title ?? "";
    public string DescriptionText => Result?.Description ?? "";
    /// <summary>
    /// Blank parts are dropped. For example, "Easy", "", "$120" and "High" become "Easy  /  $120  /
    /// High".
    /// </summary>
    public string EstimateText => Result is null ? "" : Join(Result.RepairDifficulty, Result.EstimatedCost, Result.EstimatedTime, Result.Severity);
    public string CausesText => Result is null ? "" : ListText(Result.LikelyCauses);
    public string SymptomsText => Result is null ? "" : ListText(Result.Symptoms);
    /// <summary>
    /// With no result this also yields "No related codes listed", although ResultVisibility hides
    /// the result area then.
    /// </summary>
    public string RelatedText => Result is null || Result.RelatedCodes.Length == 0 ? "No related codes listed" : string.Join(", ", Result.RelatedCodes);

    public async Task<Obd2CodeResult?> LookupObd2Async(ITechApiClient api, string code, CancellationToken cancellationToken)
    {
        // A null response clears Result and collapses the result area. If the call throws or is
        // cancelled, the assignment never runs and the previous result stays.
        Result = await api.LookupObd2CodeAsync(code, cancellationToken);
        return Result;
    }

    /// <summary>
    /// Positional record arguments; the search-style screens (parts, OBD2 lookup, detail) pass true
    /// in the first flag and a button label in the last argument, while this menu passes false and
    /// "".
    /// </summary>
    public ToolsWorkspaceState CreateMenuState(bool showCustomSticker, Brush green, Brush blue, Brush purple, Brush orange) =>
        new(
            "tools",
            "Tools",
            "Choose a tool",
            "Utilities stay inside the simplified native shell.",
            false,
            false,
            2,
            BuildMenuCards(showCustomSticker, green, blue, purple, orange),
            "",
            "");

    public static ToolsWorkspaceState CreatePartsLookupState() =>
        new(
            "parts-lookup",
            "Parts & Fitments",
            "Search part",
            "Search by part number, brand, or category.",
            true,
            false,
            2,
            Array.Empty<ActionCard>(),
            "",
            "Search");

    public ToolsWorkspaceState CreateObdLookupState(Brush orange)
    {
        // Clears any previous diagnosis so the lookup screen opens with the result area collapsed.
        Result = null;
        return new(
            "obd2-lookup",
            "Check Engine",
            "Check engine diagnostic",
            "Lookup a code or connect an ELM scanner when the device is available.",
            true,
            false,
            2,
            BuildObdLookupCards(orange),
            "",
            "Lookup");
    }

    public ToolsWorkspaceState CreateObdScannerState(Brush orange, Brush red, Brush blue) =>
        new(
            "obd2-scan",
            "Check Engine",
            "Read vehicle codes",
            "Connect an ELM327 adapter, then read stored and pending diagnostic codes.",
            false,
            false,
            2,
            BuildScannerCards(orange, red, blue),
            "",
            "");

    public ToolsWorkspaceState CreateObdDetailState(Obd2CodeResult result, Brush red)
    {
        // Set before the state is built, so the bound result texts already describe this code; the
        // subtitle joins code and system label.
        Result = result;
        return new(
            "obd2-detail",
            "Check Engine",
            "Diagnostic result",
            $"{result.Code} / {result.SystemLabel}",
            true,
            false,
            2,
            new[] { Card("obd-print", "Print", "Portrait diagnostic handoff.", "Report", red, "\uE749") },
            "",
            "");
    }

    /// <summary>
    /// Unlike the other screens, it passes 3 in this numeric slot instead of 2.
    /// </summary>
    public ToolsWorkspaceState CreateInspectionState(Brush blue) =>
        new(
            "inspection",
            "Inspection",
            "Touch checklist",
            "One-tap checks for a clean customer handoff.",
            false,
            false,
            3,
            BuildInspectionCards(blue),
            "",
            "");

    /// <summary>
    /// Three fixed sample products; only the third is "Not in stock", with its availability flag
    /// set to false.
    /// </summary>
    public static IReadOnlyList<ProductSummary> BuildMockParts() =>
        new[]
        {
            new ProductSummary("p1", "Mighty CAF2104", "Cabin air filter", "In stock", 19.99m, true, true),
            new ProductSummary("p2", "FRAM PH7317", "Oil filter", "In stock", 6.99m, true, true),
            new ProductSummary("p3", "NAPA 1358", "Oil filter", "Not in stock", 7.99m, false, true)
        };

    public IReadOnlyList<ActionCard> BuildMenuCards(bool showCustomSticker, Brush green, Brush blue, Brush purple, Brush orange)
    {
        var cards = new List<ActionCard>
        {
            Card("tool-specs", "Vehicle Specs", "Oil, fluids, tires, diagrams.", "Lookup", green, "\uE804"),
            Card("tool-parts", "Parts & Fitments", "Search local stock.", "Lookup", blue, "\uE7B8"),
            Card("tool-tpms", "TPMS Service", "Pressure and relearn handoff.", "Tool", green, "\uE90F"),
            Card("tool-inspection", "Inspection", "Touch checklist.", "Tool", purple, "\uE73E"),
            Card("tool-obd2", "Check Engine OBD2", "Lookup or scan codes later.", "Diagnostic", orange, "\uE9D9")
        };
        // The custom sticker card is added last and only when the caller allows it.
        if (showCustomSticker)
        {
            cards.Add(Card("tool-custom-sticker", "Print Custom Sticker", "Print a service sticker without creating an order.", "Printer", orange, "\uE8A5"));
        }

        return cards;
    }

    public IReadOnlyList<ActionCard> BuildObdLookupCards(Brush orange) =>
        new[]
        {
            Card("obd-scan", "Scan Vehicle", "ELM Bluetooth/Wi-Fi/USB ready workflow.", "Scanner", orange, "\uE9D9")
        };

    public IReadOnlyList<ActionCard> BuildScannerCards(Brush orange, Brush red, Brush blue) =>
        new[]
        {
            Card("obd-info", "Scanner Ready", "Bluetooth, Wi-Fi, and USB connection hooks are prepared for the ELM device.", "ELM327", orange, "\uE946"),
            Card("obd-scan", "Start Scan", "When the adapter is connected this will read all codes.", "Read", red, "\uE9D9"),
            Card("tool-obd2", "Manual Lookup", "Enter a code manually.", "Lookup", blue, "\uE721")
        };

    /// <summary>
    /// Each checklist item name serves as both card Id and Title, and every card starts as
    /// "Unchecked".
    /// </summary>
    public IReadOnlyList<ActionCard> BuildInspectionCards(Brush blue) =>
        new[] { "Lights", "Wipers", "Battery", "Air Filter", "Cabin Filter", "Fluids", "Tires", "Leaks", "Underbody" }
            .Select(item => Card(item, item, "Tap to mark status.", "Unchecked", blue, "\uE946"))
            .ToArray();

    private static ActionCard Card(string id, string title, string subtitle, string meta, Brush accent, string icon) =>
        new()
        {
            Id = id,
            Title = title,
            Subtitle = subtitle,
            Meta = meta,
            Accent = accent,
            Icon = icon
        };

    /// <summary>
    /// Shows at most three entries. For example, four causes A, B, C, D become "A / B / C", and an
    /// empty list becomes "Not listed".
    /// </summary>
    private static string ListText(IReadOnlyList<string> values) =>
        values.Count == 0 ? "Not listed" : string.Join(" / ", values.Take(3));

    /// <summary>
    /// Trims each value and skips null or whitespace values before joining with a padded slash.
    /// </summary>
    private static string Join(params string[] values) =>
        string.Join("  /  ", values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()));
}
