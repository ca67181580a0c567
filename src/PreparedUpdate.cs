/*
 * Immutable record grouping an update manifest with its staged download details.
 */
namespace MelreVo;

public sealed record PreparedUpdate(
    UpdateManifest Manifest,
    string StagingDirectory,
    string DownloadedExePath,
    string VerifiedSha256,
    DateTimeOffset PreparedUtc);
