/*
 * Keeps one business logo and a JSON metadata record in a per-user cache folder and keeps them in
 * step with the branding state the server reports. TryLoad reads the metadata, rehashes the stored
 * logo, decodes it and returns null on any problem. ReconcileAsync either records a no-logo state,
 * returns the cached logo when business id, revision and hash all match, or downloads, checks,
 * decodes and stores a new one. Both files are written to a temporary name and then moved into
 * place, and the logo is moved before its metadata is written.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace MelreVo;

/// <summary>
/// Maintains one explicit image/no-image per-business logo cache under LocalApplicationData.
/// Strict 10-second HTTP timeout, same-origin redirect enforcement, and 2 MB / 1024 px ceilings
/// protect the workstation against malicious logo URLs.
/// </summary>
public static class BusinessBrandingCache
{
    /// <summary>
    /// Applied to the declared and actual download size, the cached file size and, for the
    /// dimension, to each side in Decode: 2 * 1024 * 1024 is 2,097,152 bytes.
    /// </summary>
    internal const int MaxLogoBytes = 2 * 1024 * 1024;
    internal const int MaxLogoDimension = 1024;
    /// <summary>
    /// Shared by every download; a request that runs past 10 seconds fails with an exception that
    /// ReconcileAsync passes to its caller.
    /// </summary>
    private static readonly HttpClient DownloadClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Web defaults write camelCase names and read them case-insensitively, so metadata.json
    /// round-trips through the same options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Returns null instead of throwing when either file is missing, the metadata is unusable, the
    /// hash differs or the image cannot be decoded.
    /// </summary>
    public static CachedBusinessBranding? TryLoad()
    {
        try
        {
            // After a no-logo reconcile the logo file is deleted, so this check alone returns null
            // for that state.
            if (!File.Exists(MetadataPath) || !File.Exists(LogoPath))
            {
                return null;
            }
            var metadata = JsonSerializer.Deserialize<CacheMetadata>(File.ReadAllText(MetadataPath), JsonOptions);
            if (metadata is null || !metadata.HasLogo || metadata.BusinessId <= 0 || metadata.Revision <= 0
                || !IsSha256(metadata.Sha256))
            {
                return null;
            }
            // The rehash catches a logo that no longer matches its metadata, for example when a
            // new logo was moved in but writing its metadata then failed.
            var bytes = ReadValidatedBytes(LogoPath, metadata.Sha256);
            return new CachedBusinessBranding(metadata.BusinessId, metadata.Revision, metadata.Sha256.ToLowerInvariant(), Decode(bytes));
        }
        catch (Exception ex)
        {
            // Every failure, whether I/O, JSON, hash or decode, ends here, so callers see either a
            // usable logo or nothing.
            FileLogger.Warning("Cached business logo was ignored safely: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Throws on incomplete state, bad URLs, redirects, size, hash or decode failures; in each of
    /// these cases the files on disk are not replaced.
    /// </summary>
    public static async Task<CachedBusinessBranding?> ReconcileAsync(BusinessBrandingState state, string baseUrl, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(state);
        // With no positive business id the disk cache is only read, never changed.
        if (state.BusinessId <= 0) return TryLoad();
        if (!state.HasLogo)
        {
            // A negative revision is stored as 0; because HasLogo is false, later TryLoad calls
            // return null.
            WriteMetadata(new CacheMetadata(state.BusinessId, false, Math.Max(0L, state.Revision), "", DateTimeOffset.UtcNow.ToString("O")));
            DeleteLogoFile();
            return null;
        }
        if (string.IsNullOrWhiteSpace(state.LogoUrl) || !IsSha256(state.Sha256))
        {
            throw new InvalidOperationException("The business logo response is incomplete; the last validated cache was preserved.");
        }
        var cached = TryLoad();
        // All three values must match for a hit, so a new revision with an unchanged hash still
        // downloads again.
        if (cached is not null && cached.BusinessId == state.BusinessId && cached.Revision == state.Revision
            && string.Equals(cached.Sha256, state.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            return cached;
        }
        var logoUri = ResolveLogoUri(baseUrl, state.LogoUrl);
        // Reading headers first lets the redirect and declared-length checks run before the body
        // is fetched.
        using var response = await DownloadClient.GetAsync(logoUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // After automatic redirects the request message holds the last URI requested, so a
        // redirect to another scheme, host or port is rejected here.
        var finalUri = response.RequestMessage?.RequestUri;
        if (finalUri is null || !SameOrigin(logoUri, finalUri))
        {
            throw new InvalidOperationException("The business logo download redirected outside the configured SyviDex origin.");
        }
        // A missing Content-Length passes this check, which is why the actual byte count is
        // checked again below.
        if (response.Content.Headers.ContentLength is { } declared && declared > MaxLogoBytes)
        {
            throw new InvalidOperationException("The business logo download exceeds the 2 MB safety limit.");
        }
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        if (bytes.Length is 0 or > MaxLogoBytes)
        {
            throw new InvalidOperationException("The business logo download was empty or too large.");
        }
        var actualHash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        if (!string.Equals(actualHash, state.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The downloaded business logo did not match its authenticated hash.");
        }
        // Decoding before any write means an image that fails to decode or is too large never
        // replaces the cached one.
        var image = Decode(bytes);
        Directory.CreateDirectory(CacheDirectory);
        var temporaryLogo = LogoPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            await File.WriteAllBytesAsync(temporaryLogo, bytes, cancellationToken);
            // If the write or the move fails, the finally block removes the temporary file; after
            // a successful move that file is gone and TryDelete does nothing.
            File.Move(temporaryLogo, LogoPath, overwrite: true);
        }
        finally
        {
            TryDelete(temporaryLogo);
        }
        // If this write fails, the old metadata hash no longer matches the new logo, so TryLoad
        // returns null rather than a mismatched logo.
        WriteMetadata(new CacheMetadata(state.BusinessId, true, state.Revision, actualHash, DateTimeOffset.UtcNow.ToString("O")));
        return new CachedBusinessBranding(state.BusinessId, state.Revision, actualHash, image);
    }

    /// <summary>
    /// Relative logo URLs are resolved against the base; absolute ones must share its scheme, host
    /// and port, so a relative "/logo.png" under an https base stays on that host and port.
    /// </summary>
    public static Uri ResolveLogoUri(string baseUrl, string logoUrl)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var baseUri)
            || (baseUri.Scheme != Uri.UriSchemeHttps && baseUri.Scheme != Uri.UriSchemeHttp))
        {
            throw new InvalidOperationException("The configured SyviDex server URL is invalid.");
        }
        var candidate = Uri.TryCreate(logoUrl, UriKind.Absolute, out var absolute)
            ? absolute : new Uri(baseUri, logoUrl);
        if (candidate is null || !string.Equals(candidate.Scheme, baseUri.Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(candidate.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase)
            || candidate.Port != baseUri.Port)
        {
            throw new InvalidOperationException("The business logo URL is outside the configured SyviDex server.");
        }
        return candidate;
    }

    /// <summary>
    /// Compares the same three parts as ResolveLogoUri: scheme and host without regard to case, and
    /// port.
    /// </summary>
    private static bool SameOrigin(Uri expected, Uri actual) => string.Equals(expected.Scheme, actual.Scheme, StringComparison.OrdinalIgnoreCase)
        && string.Equals(expected.Host, actual.Host, StringComparison.OrdinalIgnoreCase) && expected.Port == actual.Port;

    /// <summary>
    /// The file size is checked before reading so that an oversized file is never loaded into
    /// memory.
    /// </summary>
    private static byte[] ReadValidatedBytes(string path, string expectedHash)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length <= 0 || info.Length > MaxLogoBytes)
        {
            throw new InvalidOperationException("The cached business logo is empty or too large.");
        }
        var bytes = File.ReadAllBytes(path);
        var actual = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        if (!string.Equals(actual, expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The cached business logo hash is invalid.");
        }
        return bytes;
    }

    /// <summary>
    /// OnLoad reads all pixels during EndInit, so the stream can be disposed on return; Freeze lets
    /// the image be used from threads other than the one that decoded it.
    /// </summary>
    private static BitmapImage Decode(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes, writable: false);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
        image.StreamSource = stream;
        image.EndInit();
        if (image.PixelWidth is <= 0 or > MaxLogoDimension || image.PixelHeight is <= 0 or > MaxLogoDimension)
        {
            throw new InvalidOperationException("The business logo dimensions are invalid.");
        }
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Replaces metadata.json in one move, so readers see either the old record or the new one.
    /// </summary>
    private static void WriteMetadata(CacheMetadata metadata)
    {
        Directory.CreateDirectory(CacheDirectory);
        var temporary = MetadataPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(metadata, JsonOptions));
            File.Move(temporary, MetadataPath, overwrite: true);
        }
        finally
        {
            TryDelete(temporary);
        }
    }

    private static void DeleteLogoFile() => TryDelete(LogoPath);

    /// <summary>
    /// Errors are logged and ignored, so cleanup never hides the outcome of the caller.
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
        catch (Exception ex)
        {
            FileLogger.Warning("Business logo cache cleanup was deferred: " + ex.Message);
        }
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case.
    /// </summary>
    private static bool IsSha256(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Uses the isolated data directory when one is configured, otherwise a subfolder of
    /// LocalApplicationData; it is worked out again on every access.
    /// </summary>
    private static string CacheDirectory
    {
        get
        {
            var isolated = App.RuntimeProfile.IsolatedDataDirectory;
            var baseDir = string.IsNullOrEmpty(isolated)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxraRen")
                : isolated;
            return Path.Combine(baseDir, "business-branding");
        }
    }
    private static string LogoPath => Path.Combine(CacheDirectory, "logo.png");
    private static string MetadataPath => Path.Combine(CacheDirectory, "metadata.json");

    /// <summary>
    /// Sha256 is empty for the no-logo state; CachedAtUtc holds a round-trip "O" timestamp.
    /// </summary>
    private sealed record CacheMetadata(int BusinessId, bool HasLogo, long Revision, string Sha256, string CachedAtUtc);
}
