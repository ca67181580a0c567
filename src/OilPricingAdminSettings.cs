/*
 * Groups one location's ID and name with its pricing targets, oil types, viscosities and rule
 * summaries.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelreVo;

/// <summary>
/// Record equality compares the arrays and lists by reference, not by their contents.
/// </summary>
public sealed record OilPricingAdminSettings(
    int LocationId,
    string LocationName,
    IReadOnlyList<OilPricingTargetOption> Targets,
    string[] OilTypes,
    string[] Viscosities,
    IReadOnlyList<OilPricingRuleSummary> Rules);
