/*
 * Lays out children in rows of Columns equal-width cells, filled left to right, with rows stacked
 * top to bottom. Each row is as tall as its tallest child. Measure and arrange both size cards
 * through CardWidthFor. Arrange uses the DesiredSize values left by the preceding measure. When
 * cards are capped by MaximumCardWidth, the grid is centred horizontally.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MelreVo;

public sealed class ResponsiveCardPanel : Panel
{
    /// <summary>
    /// The AffectsMeasure and AffectsArrange flags make a change to either property trigger a new
    /// layout.
    /// </summary>
    public static readonly DependencyProperty ColumnsProperty =
        DependencyProperty.Register(
            nameof(Columns),
            typeof(int),
            typeof(ResponsiveCardPanel),
            new FrameworkPropertyMetadata(
                1,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    public static readonly DependencyProperty MaximumCardWidthProperty =
        DependencyProperty.Register(
            nameof(MaximumCardWidth),
            typeof(double),
            typeof(ResponsiveCardPanel),
            new FrameworkPropertyMetadata(
                DefaultMaximumCardWidth,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

    private const double DefaultMaximumCardWidth = 900;

    public int Columns
    {
        get => (int)GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    public double MaximumCardWidth
    {
        get => (double)GetValue(MaximumCardWidthProperty);
        set => SetValue(MaximumCardWidthProperty, value);
    }

    /// <summary>
    /// Splits the width evenly and caps the result. For example, 1000 across 3 columns gives about
    /// 333.3, while 3000 across 2 columns gives 1500, which is capped to 900. An infinite width
    /// gives 240. A NaN or non-positive maximum falls back to 900.
    /// </summary>
    private double CardWidthFor(double availableWidth, int columns)
    {
        var calculated = double.IsInfinity(availableWidth)
            ? 240.0
            : Math.Max(1, availableWidth) / Math.Max(1, columns);
        var maximum = double.IsNaN(MaximumCardWidth) || MaximumCardWidth <= 0
            ? DefaultMaximumCardWidth
            : MaximumCardWidth;

        return Math.Min(calculated, maximum);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var columns = Math.Max(1, Columns);
        // With infinite width, 240 per column is used so the returned size stays finite. For
        // example, 3 columns measure at 720.
        var finiteWidth = double.IsInfinity(availableSize.Width)
            ? 240.0 * columns
            : Math.Max(1, availableSize.Width);
        var cardWidth = CardWidthFor(finiteWidth, columns);
        var totalHeight = 0.0;

        for (var start = 0; start < InternalChildren.Count; start += columns)
        {
            var rowHeight = 0.0;
            var end = Math.Min(columns, InternalChildren.Count - start);
            for (var column = 0; column < end; column++)
            {
                var child = InternalChildren[start + column];
                // Children get unlimited height, so each child reports its natural height at the
                // card width.
                child.Measure(new Size(cardWidth, double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            }

            totalHeight += rowHeight;
        }

        return new Size(finiteWidth, totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var columns = Math.Max(1, Columns);
        var cardWidth = CardWidthFor(finalSize.Width, columns);
        var gridWidth = cardWidth * columns;
        // For example, a final width of 3000 with 2 capped cards gives a grid 1800 wide, which
        // starts at 600. If the grid is wider than the final width, it starts at 0.
        var startX = Math.Max(0, (finalSize.Width - gridWidth) / 2d);
        var y = 0.0;

        for (var start = 0; start < InternalChildren.Count; start += columns)
        {
            var end = Math.Min(columns, InternalChildren.Count - start);
            var rowHeight = 0.0;
            for (var column = 0; column < end; column++)
            {
                // Row heights come from the DesiredSize values set during measure, so every cell
                // in a row is arranged with the same height.
                rowHeight = Math.Max(rowHeight, InternalChildren[start + column].DesiredSize.Height);
            }

            for (var column = 0; column < end; column++)
            {
                InternalChildren[start + column].Arrange(new Rect(
                    startX + column * cardWidth,
                    y,
                    cardWidth,
                    rowHeight));
            }

            y += rowHeight;
        }

        return finalSize;
    }
}
