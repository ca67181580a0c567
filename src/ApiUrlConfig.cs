/*
 * Declares immutable positional records for public URL configuration and version-query results;
 * being records, their instances compare by value.
 */
namespace MelreVo;

/// <summary>
/// UpdateScriptUrl is optional and is an empty string when a caller omits it.
/// </summary>
public sealed record NativePublicConfig(string AppUrl, string ApiUrl, string UpdateManifestUrl, string DownloadBaseUrl, string LatestDownloadUrl, string Version, string UpdateScriptUrl = "");

/// <summary>
/// Omitted release fields default to empty strings, and ReleaseNotes defaults to null.
/// </summary>
public sealed record BackendVersionResult(string BackendVersion, string ApiVersion, string ServerTime, string ReleaseVersion = "", string[]? ReleaseNotes = null, string ReleasedAt = "");

/// <summary>
/// Only Versions is required; ServerTime defaults to an empty string and the remaining members to
/// null.
/// </summary>
public sealed record CacheVersionsResult(IReadOnlyDictionary<string, string> Versions, string ServerTime = "", IReadOnlyList<NativeLogRequest>? LogRequests = null, RemoteScreenshotStatus? ScreenshotRequest = null, IReadOnlyDictionary<string, bool>? FeatureFlags = null);
