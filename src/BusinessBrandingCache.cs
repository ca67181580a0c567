/*
 * Keeps one business logo and its metadata on disk, and rejects any cached or downloaded image
 * that fails the size, SHA-256 hash or pixel-dimension checks. TryLoad reads the metadata JSON,
 * re-hashes the logo file and decodes it into a frozen bitmap; any failure gives null.
 * ReconcileAsync compares server state with that cache. It clears the logo when the server reports
 * none, and reuses the cached file when business id and hash match, updating only the revision.
 * Otherwise it downloads from the configured server's origin, verifies the bytes and writes the
 * logo before the metadata. Both files live under CacheDirectory.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace MelreVo;

public static class BusinessBrandingCache
{
    /// <summary>
    /// Size cap of 2,097,152 bytes, checked against Content-Length, the downloaded body and the
    /// cached file length.
    /// </summary>
    internal const int MaxLogoBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Maximum width and height in pixels, checked by Decode; a 1024x1025 image is rejected.
    /// </summary>
    internal const int MaxLogoDimension = 1024;
    /// <summary>
    /// Shared by every download; a request that runs past 10 seconds fails instead of hanging, and
    /// the exception leaves ReconcileAsync.
    /// </summary>
    private static readonly HttpClient DownloadClient = new()
    {
        Timeout = TimeSpan.FromSeconds(10)
    };
    /// <summary>
    /// Web defaults give camelCase property names on write and case-insensitive matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private static string CacheDirectory
    {
        get
        {
            // A null or empty isolated directory falls back to a subfolder of local application
            // data; either way the result ends in the same "business-branding" folder the title
            // cache computes.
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

    private static string LogoPath => Path.Combine(CacheDirectory, "logo.png");
    private static string MetadataPath => Path.Combine(CacheDirectory, "metadata.json");

    public static CachedBusinessBranding? TryLoad()
    {
        try
        {
            // Both files are required, so the metadata-only state left by the no-logo branch of
            // ReconcileAsync loads as null.
            if (!File.Exists(MetadataPath) || !File.Exists(LogoPath))
            {
                return null;
            }

            var metadata = JsonSerializer.Deserialize<CacheMetadata>(
                File.ReadAllText(MetadataPath),
                JsonOptions);
            // Metadata saying there is no logo, a non-positive id or revision, or a malformed hash
            // all give null without throwing.
            if (metadata is null
                || !metadata.HasLogo
                || metadata.BusinessId <= 0
                || metadata.Revision <= 0
                || !IsSha256(metadata.Sha256))
            {
                return null;
            }

            // The bytes are hashed before decoding, so a logo file that no longer matches its
            // metadata throws and ends in the catch below.
            var bytes = ReadValidatedBytes(LogoPath, metadata.Sha256);
            var image = Decode(bytes);
            return new CachedBusinessBranding(
                metadata.BusinessId,
                metadata.Revision,
                metadata.Sha256.ToLowerInvariant(),
                image);
        }
        catch (Exception exception)
        {
            // I/O, JSON, hash and decode failures are all logged and treated as an empty cache.
            FileLogger.Warning($"Cached business logo was ignored safely: {exception.Message}");
            return null;
        }
    }

    public static async Task<CachedBusinessBranding?> ReconcileAsync(
        BusinessBrandingState state,
        string baseUrl,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(state);
        // A non-positive id does not name a business, so the cache is only read, never written.
        if (state.BusinessId <= 0)
        {
            return TryLoad();
        }

        if (!state.HasLogo)
        {
            // The server reports no logo: metadata is stored with HasLogo false, an empty hash and
            // the revision clamped at zero (-3 becomes 0), then the logo is deleted, so later
            // TryLoad calls return null.
            WriteMetadata(new CacheMetadata(
                state.BusinessId,
                HasLogo: false,
                Math.Max(0, state.Revision),
                "",
                DateTimeOffset.UtcNow.ToString("O")));
            DeleteLogoFile();
            return null;
        }

        // Incomplete state throws before any file is touched, leaving the existing cache as it
        // was.
        if (string.IsNullOrWhiteSpace(state.LogoUrl) || !IsSha256(state.Sha256))
        {
            throw new InvalidOperationException("The business logo response is incomplete; the last validated cache was preserved.");
        }

        // TryLoad re-hashes the file, so a match here means the bytes on disk equal the server's
        // hash and no download is needed.
        var cached = TryLoad();
        if (cached is not null
            && cached.BusinessId == state.BusinessId
            && string.Equals(cached.Sha256, state.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // Only the revision differs, so the metadata is rewritten and the logo file is kept.
            if (cached.Revision != state.Revision)
            {
                WriteMetadata(new CacheMetadata(
                    state.BusinessId,
                    true,
                    state.Revision,
                    cached.Sha256,
                    DateTimeOffset.UtcNow.ToString("O")));
            }
            return cached with { Revision = state.Revision };
        }

        var logoUri = ResolveLogoUri(baseUrl, state.LogoUrl);
        // ResponseHeadersRead returns once headers arrive, letting Content-Length be checked
        // before the body is read.
        using var response = await DownloadClient.GetAsync(
            logoUri,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        response.EnsureSuccessStatusCode();
        // After redirects are followed, the request message holds the final URI, so this compares
        // where the logo actually came from.
        var finalUri = response.RequestMessage?.RequestUri;
        if (finalUri is null || !SameOrigin(logoUri, finalUri))
        {
            throw new InvalidOperationException("The business logo download redirected outside the configured PitPro origin.");
        }
        var contentLength = response.Content.Headers.ContentLength;
        // A missing Content-Length is null and passes this check; the length check after the read
        // covers that case.
        if (contentLength is > MaxLogoBytes)
        {
            throw new InvalidOperationException("The business logo download exceeds the 2 MB safety limit.");
        }

        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        if (bytes.Length is 0 or > MaxLogoBytes)
        {
            throw new InvalidOperationException("The business logo download was empty or too large.");
        }
        // Lowercase hex is stored in the metadata; the comparison ignores case.
        var actualHash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        if (!string.Equals(actualHash, state.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The downloaded business logo did not match its authenticated hash.");
        }

        // Decoding happens before anything is written, so an image with invalid dimensions never
        // replaces the cached logo.
        var image = Decode(bytes);
        Directory.CreateDirectory(CacheDirectory);
        // The logo is written to a uniquely named file and moved over the old one; the finally
        // block removes the temporary file only when the write or move failed.
        var temporaryLogo = LogoPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await File.WriteAllBytesAsync(temporaryLogo, bytes, cancellationToken);
            File.Move(temporaryLogo, LogoPath, overwrite: true);
        }
        finally
        {
            TryDelete(temporaryLogo);
        }
        // Metadata follows the logo. If this write fails, the new bytes no longer match the old
        // hash, and TryLoad returns null rather than a wrong pairing.
        WriteMetadata(new CacheMetadata(
            state.BusinessId,
            true,
            state.Revision,
            actualHash,
            DateTimeOffset.UtcNow.ToString("O")));
        return new CachedBusinessBranding(state.BusinessId, state.Revision, actualHash, image);
    }

    /// <summary>
    /// The base URL must be absolute http or https. An absolute logo URL is used as given; a
    /// relative one such as "/media/logo.png" is resolved against the base. The result must share
    /// the base's scheme, host and port.
    /// </summary>
    public static Uri ResolveLogoUri(string? baseUrl, string? logoUrl)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri)
            || (baseUri.Scheme != Uri.UriSchemeHttps && baseUri.Scheme != Uri.UriSchemeHttp))
        {
            throw new InvalidOperationException("The configured PitPro server URL is invalid.");
        }
        var resolved = Uri.TryCreate(logoUrl, UriKind.Absolute, out var absolute)
            ? absolute
            : new Uri(baseUri, logoUrl);
        if (resolved is null
            || !string.Equals(resolved.Scheme, baseUri.Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(resolved.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase)
            || resolved.Port != baseUri.Port)
        {
            throw new InvalidOperationException("The business logo URL is outside the configured PitPro server.");
        }
        return resolved;
    }

    /// <summary>
    /// Only scheme, host and port are compared; path and query may differ.
    /// </summary>
    private static bool SameOrigin(Uri expected, Uri actual)
        => string.Equals(expected.Scheme, actual.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(expected.Host, actual.Host, StringComparison.OrdinalIgnoreCase)
            && expected.Port == actual.Port;

    /// <summary>
    /// FileInfo's length is checked before reading, so a file over the cap is never loaded into
    /// memory.
    /// </summary>
    private static byte[] ReadValidatedBytes(string path, string expectedHash)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length is <= 0 or > MaxLogoBytes)
        {
            throw new InvalidOperationException("The cached business logo is empty or too large.");
        }
        var bytes = File.ReadAllBytes(path);
        var actualHash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        if (!string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The cached business logo hash is invalid.");
        }
        return bytes;
    }

    private static BitmapImage Decode(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes all pixels during EndInit, which lets the stream be disposed when the
        // method returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
        image.StreamSource = stream;
        image.EndInit();
        // Zero-sized images and any side above 1024 pixels are rejected.
        if (image.PixelWidth is <= 0 or > MaxLogoDimension
            || image.PixelHeight is <= 0 or > MaxLogoDimension)
        {
            throw new InvalidOperationException("The business logo dimensions are invalid.");
        }
        // Freezing makes the bitmap immutable, so it can be handed to the UI thread from wherever
        // this code ran.
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Uses the same temporary-file-and-move pattern as the logo write, so the metadata file is
    /// replaced in one step.
    /// </summary>
    private static void WriteMetadata(CacheMetadata metadata)
    {
        Directory.CreateDirectory(CacheDirectory);
        var temporaryPath = MetadataPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(metadata, JsonOptions));
            File.Move(temporaryPath, MetadataPath, overwrite: true);
        }
        finally
        {
            TryDelete(temporaryPath);
        }
    }

    private static void DeleteLogoFile() => TryDelete(LogoPath);

    /// <summary>
    /// Delete failures are logged instead of thrown, so cleanup never fails the caller.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception)
        {
            FileLogger.Warning($"Business logo cache cleanup was deferred: {exception.Message}");
        }
    }

    /// <summary>
    /// Requires exactly 64 hex digits in either case.
    /// </summary>
    private static bool IsSha256(string? value)
        => value is { Length: 64 } && value.All(Uri.IsHexDigit);

    /// <summary>
    /// CachedAtUtc holds a round-trip "O" timestamp, which TryLoad does not read.
    /// </summary>
    private sealed record CacheMetadata(
        int BusinessId,
        bool HasLogo,
        long Revision,
        string Sha256,
        string CachedAtUtc);
}
