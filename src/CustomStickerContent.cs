/*
 * Immutable record holding a custom sticker's ten text values, from next mileage and date to
 * engine.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

internal sealed record CustomStickerContent(
    string NextMileage,
    string NextDate,
    string Oil,
    string Filter,
    string Vehicle,
    string Plate,
    string Year,
    string Make,
    string Model,
    string Engine);
