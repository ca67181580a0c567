/*
 * Immutable record types for supervisor reports: a dashboard snapshot that bundles the selected
 * business and location with its summary and lists, plus the shapes of an alert and a daily sales
 * row.
 */
using System.Collections.Generic;

namespace MelreVo;

public sealed record SupervisorDashboardSnapshot(
    string GeneratedAt,
    int SelectedBusinessId,
    int SelectedLocationId,
    string SelectedLocationName,
    IReadOnlyList<SupervisorLocation> Locations,
    ShiftSummary Summary,
    IReadOnlyList<SupervisorHourlySales> HourlySales,
    IReadOnlyList<SupervisorServiceMetric> TopServices,
    IReadOnlyList<SupervisorActivity> Activity,
    IReadOnlyList<SupervisorCategoryGlance> Categories,
    IReadOnlyList<SupervisorSubcategory> Subcategories,
    IReadOnlyList<SupervisorPriceGroup> PriceGroups,
    IReadOnlyList<SupervisorAlert> Alerts);

public sealed record SupervisorAlert(
    string Severity,
    string Title,
    string Message);

/// <summary>
/// The percentage fields are plain decimals, so nothing here limits their range or ties them to the
/// Tickets or Amount values.
/// </summary>
public sealed record DailySalesGroup(
    string Description,
    decimal Units,
    int Tickets,
    decimal TicketPercent,
    decimal Amount,
    decimal SalesPercent);
