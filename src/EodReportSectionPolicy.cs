namespace MelreVo;

/// <summary>
/// The sections of the configurable end-of-day and close-shift reports.
/// </summary>
public static class EodReportSectionPolicy
{
    private static readonly string[] KnownSections =
    [
        "daily_sales", "cash_availability", "payments", "store_shifts", "cash_movement",
        "items_used", "sales_by_user", "team_hours_sales", "clock_detail", "order_timeline"
    ];

    /// <summary>
    /// The known section keys the store chose, in report order; case, spaces and hyphens are
    /// ignored. A store that chose none, or sent no list, prints every section.
    /// </summary>
    public static IReadOnlySet<string> Normalize(IEnumerable<string>? sections)
    {
        var chosen = (sections ?? [])
            .Select(section => string.Join('_', (section ?? "").Trim().ToLowerInvariant()
                .Split([' ', '-', '_'], StringSplitOptions.RemoveEmptyEntries)))
            .ToHashSet(StringComparer.Ordinal);
        var known = KnownSections.Where(chosen.Contains).ToArray();
        return (known.Length == 0 ? KnownSections : known).ToHashSet(StringComparer.Ordinal);
    }

    public static bool Includes(IReadOnlySet<string> sections, string section) =>
        sections.Contains(section);

    /// <summary>
    /// Drawer activity belongs on the end-of-day and close-shift reports of a workstation with a
    /// cash drawer set up.
    /// </summary>
    public static bool ShouldPrintDrawerActivity(bool configurableEodReport, CashDrawerSettings? cashDrawer) =>
        configurableEodReport && cashDrawer is { Enabled: true };
}
