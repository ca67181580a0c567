/*
 * Immutable records holding oil-sticker interval and oil-label mapping settings, plus the state
 * and outcome of a terms-consent step.
 */
namespace MelreVo;

/// <summary>
/// With no arguments, Enabled is false and all four oil-type rules are null.
/// </summary>
public sealed record StickerOilIntervalSettings(bool Enabled = false, StickerOilIntervalRule? Conventional = null, StickerOilIntervalRule? SyntheticBlend = null, StickerOilIntervalRule? FullSynthetic = null, StickerOilIntervalRule? HighMileage = null);

/// <summary>
/// Each oil brand or type has a default short uppercase code that a caller can override per
/// property.
/// </summary>
public sealed record StickerOilMappingSettings(
    string Mobil = "MOBIL",
    string Amsoil = "AMSOIL",
    string Kendall = "KENDAL",
    string Conventional = "CONV",
    string FullSynthetic = "FSYN",
    string SyntheticBlend = "SYNB",
    string HighMileage = "HIGHM",
    string CustomerProvided = "CUST OIL");

public sealed record CarfaxConsentState(
    bool Required,
    string TermsUrl,
    string TermsVersion,
    string Revision,
    string PartnerLocationId,
    bool QuickvinEnabled,
    bool MileageEnabled);

/// <summary>
/// Pairs a success flag with a message.
/// </summary>
public sealed record CarfaxConsentResult(bool Ok, string Message);
