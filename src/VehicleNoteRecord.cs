/*
 * Immutable record pairing a note with its vehicle key and creation time.
 */
namespace MelreVo;

public sealed record VehicleNoteRecord(
    int Id,
    string VehicleKey,
    string Note,
    DateTimeOffset CreatedUtc);
