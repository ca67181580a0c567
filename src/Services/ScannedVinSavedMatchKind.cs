/*
 * Three match outcomes; Missing, declared first, is the default value.
 */
namespace MelreVo.Services;

public enum ScannedVinSavedMatchKind
{
    Missing,
    Exact,
    Ambiguous
}
