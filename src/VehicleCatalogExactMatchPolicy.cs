/*
 * Picks the single catalog option that matches a saved identity value, or null when there is none
 * or more than one. It compares the option's value for the chosen field and its Title, after
 * trimming, collapsing inner whitespace and uppercasing. Options with the same Id, ignoring case,
 * count as one match, so only two different Ids make a result ambiguous. When the field is Engine
 * and no exact match was found, it tries again after passing both sides through
 * VehicleEnginePresentation.Format.
 */
using System.Text.RegularExpressions;
using MelreVo.Services;

namespace MelreVo;

public static class VehicleCatalogExactMatchPolicy
{
    public static VehicleCatalogOption? FindUnique(IEnumerable<VehicleCatalogOption> options, VehicleCatalogIdentityField field, string savedValue)
    {
        var saved = Normalize(savedValue);
        if (saved.Length == 0) return null;

        // Copied into an array because the options may be scanned twice, once exactly and once
        // with engine formatting.
        var materialized = options.ToArray();
        var exact = Unique(materialized.Where(option => RawCandidateValues(field, option).Any(value => Normalize(value) == saved)));
        // An ambiguous exact result returns null at once, without the formatted retry, and fields
        // other than Engine never retry.
        if (exact.Option is not null || exact.Ambiguous || field != VehicleCatalogIdentityField.Engine) return exact.Option;

        var friendlySaved = Normalize(VehicleEnginePresentation.Format(savedValue));
        return Unique(materialized.Where(option => RawCandidateValues(field, option).Select(VehicleEnginePresentation.Format).Any(value => Normalize(value) == friendlySaved))).Option;
    }

    private static (VehicleCatalogOption? Option, bool Ambiguous) Unique(IEnumerable<VehicleCatalogOption> options)
    {
        // Two distinct Ids are enough to tell one match from several, so grouping stops after the
        // second.
        var distinct = options.GroupBy(option => option.Id, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).Take(2).ToArray();
        return (distinct.Length == 1 ? distinct[0] : null, distinct.Length > 1);
    }

    private static IEnumerable<string> RawCandidateValues(VehicleCatalogIdentityField field, VehicleCatalogOption option)
    {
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
    /// For example, "  v6   3.5l " becomes "V6 3.5L", and null becomes an empty string.
    /// </summary>
    private static string Normalize(string? value) => Regex.Replace((value ?? "").Trim(), @"\s+", " ").ToUpperInvariant();
}
