/*
 * Carries one location's sticker layout as an immutable value: label size, gap and four margins in
 * inches, plus print options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using PrintDialog = System.Windows.Controls.PrintDialog;

namespace MelreVo
{
    /// <summary>
    /// Callers may pass only the first twelve values and get normal orientation, an empty template,
    /// 8.5-point text and no bold.
    /// </summary>
    public sealed record StickerDesignSettings(
        int LocationId,
        string LocationName,
        double LabelWidthInches,
        double LabelHeightInches,
        double GapInches,
        double MarginTopInches,
        double MarginRightInches,
        double MarginBottomInches,
        double MarginLeftInches,
        bool Preprinted,
        int Revision,
        string UpdatedAt,
        string PrintOrientation = "normal",
        string ContentTemplate = "",
        double FontSizePoints = 8.5,
        bool Bold = false);
}
