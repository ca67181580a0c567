/*
 * Immutable records for nightly exception logs: single entries with occurrence counts and first
 * and last times, batches that group entries under an id and report date, and the result of
 * uploading a batch.
 */
using System.Text.Json.Serialization;

namespace MelreVo;

public sealed record NightlyExceptionEntry(
    int SchemaVersion,
    string Fingerprint,
    int OccurrenceCount,
    string FirstOccurredAt,
    string LastOccurredAt,
    string Severity,
    string Screen,
    string Action,
    string Source,
    string ExceptionType,
    string ExceptionMessage,
    string StackTrace,
    string AppVersion,
    string OsVersion,
    string MachineName);

/// <summary>
/// JsonIgnore makes System.Text.Json leave SourceFiles out, so the serialized batch holds only its
/// id, report date and entries.
/// </summary>
public sealed record NightlyExceptionBatch(
    string BatchId,
    string ReportDate,
    IReadOnlyList<NightlyExceptionEntry> Entries,
    [property: JsonIgnore] IReadOnlyList<string> SourceFiles);

public sealed record NativeExceptionBatchUploadResult(
    bool Accepted,
    string BatchId,
    int EntryCount,
    int OccurrenceCount,
    string Message = "");
