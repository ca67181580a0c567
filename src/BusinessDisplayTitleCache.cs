/*
 * Normalizes business display titles and keeps the latest one in title.json, in the same folder as
 * the logo cache. EffectiveTitle runs on every save and load. The stored and shown title is
 * therefore either a trimmed title of 1 to 80 runes without control, format or separator
 * characters, or the default. Writes go through a temporary file and a move.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace MelreVo;

public static class BusinessDisplayTitleCache
{
    public const string DefaultTitle = "PitPro POS";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private static string CacheDirectory
    {
        get
        {
            var dataDirectory = App.RuntimeProfile.IsolatedDataDirectory;
            return Path.Combine(
                dataDirectory is { Length: > 0 }
                    ? dataDirectory
                    : Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "IxraRen"),
                "business-branding");
        }
    }

    public static string EffectiveTitle(string? value)
    {
        // The check runs before trimming, so even a trailing newline or tab makes the whole title
        // fall back to the default.
        if (value is null || value.EnumerateRunes().Any(rune => Rune.GetUnicodeCategory(rune) is
            UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
            or UnicodeCategory.Control or UnicodeCategory.Format or UnicodeCategory.Surrogate))
        {
            return DefaultTitle;
        }

        // Trimming "  Shop  " gives "Shop"; whitespace alone trims to empty and gives the default.
        var title = value?.Trim();
        if (string.IsNullOrEmpty(title))
        {
            return DefaultTitle;
        }

        // Runes are counted, not UTF-16 chars, so an emoji counts once; the 81st rune gives the
        // default.
        var runeCount = 0;
        foreach (var unused in title.EnumerateRunes())
        {
            runeCount++;
            if (runeCount > 80)
            {
                return DefaultTitle;
            }
        }

        return title;
    }

    /// <summary>
    /// An optional directory overrides the default location; a missing file, bad JSON or a
    /// non-positive id or revision gives null.
    /// </summary>
    public static CachedBusinessDisplayTitle? TryLoad(string? cacheDirectory = null)
    {
        try
        {
            var path = Path.Combine(cacheDirectory ?? CacheDirectory, "title.json");
            if (!File.Exists(path))
            {
                return null;
            }
            var title = JsonSerializer.Deserialize<CachedBusinessDisplayTitle>(
                File.ReadAllText(path),
                JsonOptions);
            // The stored title is normalized again on load.
            return title is { BusinessId: > 0, Revision: > 0 }
                ? title with { Title = EffectiveTitle(title.Title) }
                : null;
        }
        catch (Exception exception)
        {
            FileLogger.Warning($"Cached business title was ignored safely: {exception.Message}");
            return null;
        }
    }

    public static void Save(int businessId, long revision, string? title, string? cacheDirectory = null)
    {
        // Non-positive ids are ignored without writing.
        if (businessId <= 0)
        {
            return;
        }
        var directory = cacheDirectory ?? CacheDirectory;
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "title.json");
        var temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(
                temporaryPath,
                JsonSerializer.Serialize(new CachedBusinessDisplayTitle(
                    businessId,
                    Math.Max(1, revision),
                    EffectiveTitle(title)), JsonOptions));
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // A delete failure here is not caught and reaches the caller.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}

/// <summary>
/// Serialized to title.json with web defaults, giving camelCase names.
/// </summary>
public sealed record CachedBusinessDisplayTitle(
    int BusinessId,
    long Revision,
    string Title);
