/*
 * Declares six immutable positional records for results and event data; each compares by value and
 * exposes its constructor parameters as init-only properties.
 */
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading.Channels;

namespace MelreVo;

public sealed record NativeSyncV2ApplyResult(bool Applied, bool RepairRequired, int RecordsApplied, string Message);
/// <summary>
/// Record equality checks Areas with the list's own Equals, not element by element.
/// </summary>
public sealed record CacheAreasChangedEventArgs(IReadOnlyList<string> Areas, int DeletedResponses);
public sealed record OrderPriceImpactResult(bool Affected, int AffectedCount, IReadOnlyList<string> AffectedItems);
public sealed record NativeLogRequest(int Id, int EventId, string CreatedAt, string Note);
public sealed record NativeLogUploadResult(bool Uploaded, int RequestId, string Path);
public sealed record NativeUpdateActivityResult(bool Accepted, string EventType, string TargetVersion);
