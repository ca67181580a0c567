/*
 * Declares immutable records for poll results: cache versions with optional server time, log and
 * screenshot requests and feature flags, plus a station broadcast message and its optional
 * wrapper.
 */
using System.Collections.Generic;

namespace MelreVo;

public sealed record CacheVersionsResult(
    IReadOnlyDictionary<string, string> Versions,
    string ServerTime = "",
    IReadOnlyList<NativeLogRequest>? LogRequests = null,
    RemoteScreenshotStatus? ScreenshotRequest = null,
    IReadOnlyDictionary<string, bool>? FeatureFlags = null);

public sealed record StationBroadcastMessage(
    long Id,
    string Title,
    string Html,
    string SentAt,
    string Theme = "blue",
    string CloseLabel = "Close message");

public sealed record StationBroadcastPollResult(StationBroadcastMessage? Message);
