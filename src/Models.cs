/*
 * Immutable positional records that carry sales, activity, category and pricing figures per
 * business location; only the location record computes anything.
 */
using System;
namespace MelreVo;

public sealed record SupervisorLocation(int BusinessId, int LocationId, string BusinessName, string Name)
{
    /// <summary>
    /// Uses Name alone when BusinessName is blank or matches Name ignoring case, so no label
    /// repeats; otherwise joins both, e.g. "Acme" and "North" give "Acme · North".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(BusinessName) || string.Equals(BusinessName, Name, StringComparison.OrdinalIgnoreCase)
        ? Name
        : $"{BusinessName} · {Name}";
}

public sealed record SupervisorHourlySales(int Hour, int Orders, decimal Sales);
public sealed record SupervisorServiceMetric(string Name, decimal Units, decimal Sales);
public sealed record SupervisorActivity(string Time, string Reference, string Status, string Vehicle, decimal Total);
public sealed record SupervisorCategoryGlance(string Id, string Title, string Subtitle, string Meta);
public sealed record SupervisorSubcategory(string ParentId, string Title, decimal? Price, bool IsParent);
public sealed record SupervisorPriceGroup(string Category, int Items, int PricedItems, decimal? MinimumPrice, decimal? MaximumPrice);
