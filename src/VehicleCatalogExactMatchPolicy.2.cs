/*
 * Resolves a saved vehicle identity value to a single catalog row. A saved value must match
 * exactly, after whitespace and case are normalized, either the chosen identity field or the row
 * title. Engine values get one more pass that compares formatted presentations. A match that
 * points to more than one catalog id gives no result.
 */
using System.Text.RegularExpressions;
namespace MelreVo;


public static class VehicleCatalogExactMatchPolicy
{
    /// <summary>
    /// Returns null when the saved value is blank, when nothing matches, or when the match is
    /// ambiguous.
    /// </summary>
    public static VehicleCatalogOption? FindUnique(IEnumerable<VehicleCatalogOption> options, VehicleCatalogIdentityField field, string savedValue)
    {
        var saved = Normalize(savedValue);
        if (saved.Length == 0)
        {
            return null;
        }

        // Materialized once because the catalog may be scanned twice, first for raw values and
        // then for the engine fallback.
        var catalog = options.ToArray();
        var exact = Unique(catalog.Where(option => RawCandidateValues(field, option).Any(value => Normalize(value) == saved)));
        // An ambiguous raw match stops here and returns null, so the friendly engine pass can
        // never settle a tie between rows.
        if (exact.Option != null || exact.Ambiguous || field != VehicleCatalogIdentityField.Engine)
        {
            return exact.Option;
        }

        // Engine is the only identity field with a friendly numeric presentation.
        // Raw tokens remain authoritative; the display conversion is used only as a
        // final exact fallback and still requires exactly one catalog row.
        var friendlySaved = Normalize(VehicleEnginePresentation.Format(savedValue));
        return Unique(catalog.Where(option =>
            RawCandidateValues(field, option)
                .Select(VehicleEnginePresentation.Format)
                .Any(value => Normalize(value) == friendlySaved))).Option;
    }

    /// <summary>
    /// Rows are de-duplicated by Id ignoring case, so "A1" and "a1" count as one row. At most two
    /// are taken, which is enough to tell one row from several.
    /// </summary>
    private static (VehicleCatalogOption? Option, bool Ambiguous) Unique(IEnumerable<VehicleCatalogOption> options)
    {
        var distinct = options
            .GroupBy(option => option.Id, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .Take(2)
            .ToArray();
        // Zero rows gives (null, false) and two or more gives (null, true). Only the second case
        // blocks the engine fallback.
        return (distinct.Length == 1 ? distinct[0] : null, distinct.Length > 1);
    }

    /// <summary>
    /// Each row offers its field-specific value and then its title, and a match on either one
    /// counts.
    /// </summary>
    private static IEnumerable<string> RawCandidateValues(VehicleCatalogIdentityField field, VehicleCatalogOption option)
    {
        // An unknown field yields an empty string, which never equals a saved value that has
        // passed the blank check.
        yield return field switch
        {
            VehicleCatalogIdentityField.Year => option.Year,
            VehicleCatalogIdentityField.Make => option.Make,
            VehicleCatalogIdentityField.Model => option.Model,
            VehicleCatalogIdentityField.Engine => option.Engine,
            VehicleCatalogIdentityField.Drive => option.DriveType,
            _ => ""
        };
        yield return option.Title;
    }

    /// <summary>
    /// Trims the value, collapses whitespace runs to one space and upper-cases it, so "  2.0l
    /// turbo " becomes "2.0L TURBO". Null is treated as empty.
    /// </summary>
    private static string Normalize(string? value) => Regex.Replace((value ?? "").Trim(), @"\s+", " ").ToUpperInvariant();
}
