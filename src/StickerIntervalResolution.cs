/*
 * Positional sealed record holding a sticker interval result: a resolved flag, oil type, miles,
 * months and a reason string.
 */
using System.Diagnostics.CodeAnalysis;

namespace MelreVo;

[SuppressMessage("Major Code Smell", "S6581:Record equality should be used on immutable types", Justification = "Small immutable printable-sticker recommendation value; reference equality is adequate.")]
public sealed record StickerIntervalResolution(bool Resolved, string OilType, int Miles, int Months, string Reason);
