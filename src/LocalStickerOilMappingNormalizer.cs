namespace MelreVo;

public static class LocalStickerOilMappingNormalizer
{
    /// <summary>
    /// The store's sticker oil labels with each blank or unusable label replaced by its default,
    /// by the same rule the sticker printer applies.
    /// </summary>
    public static StickerOilMappingSettings Normalize(StickerOilMappingSettings? settings) =>
        StickerOilMappingPolicy.Normalize(settings);
}
