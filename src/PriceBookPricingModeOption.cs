/*
 * Pairs a pricing mode code with the label shown for it.
 */
using System.Windows;

namespace MelreVo
{
    public sealed record PriceBookPricingModeOption(string Code, string Label);
}
