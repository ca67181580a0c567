/*
 * Groups two compact flags with the sizes for header, footer, margins, padding and minimum widths
 * of a layout.
 */
namespace MelreVo;

/// <summary>
/// Record value equality makes layouts with identical fields compare equal.
/// </summary>
public sealed record ResponsiveShellLayout(
    bool CompactHeader,
    bool CompactHeight,
    double HeaderHeight,
    double FooterHeight,
    double OuterHorizontalMargin,
    double HeaderVerticalMargin,
    double InteractionPadding,
    double TaskVerticalPadding,
    double ConfirmationPanelMaxHeight,
    double MinimumCardWidth,
    double HeaderCriticalWidth);
