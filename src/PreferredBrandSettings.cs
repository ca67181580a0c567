/*
 * Immutable records describing a location's brand options and how many brands it may select.
 */
using System.Collections.Generic;

namespace MelreVo;

public sealed record PreferredBrandOption(string Code, string Name, bool Selected);

/// <summary>
/// Record equality compares SelectedCodes by array reference, not by its contents.
/// </summary>
public sealed record PreferredBrandSettings(
    int LocationId,
    string LocationName,
    int MaxSelections,
    string[] SelectedCodes,
    IReadOnlyList<PreferredBrandOption> Brands);
