/*
 * Immutable value-equality record bundling an oil reset result's vehicle, source details, flags
 * and texts.
 */
namespace MelreVo;

public sealed record OilResetResult(
    string Vehicle,
    string Title,
    string Source,
    string SourceLabel,
    bool CacheHit,
    bool Generated,
    string ProcedureText,
    string NotesText,
    string Warning,
    string Message);
