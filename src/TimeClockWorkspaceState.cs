/*
 * Time clock view state: action cards plus an optional footer message.
 */
namespace MelreVo;

public sealed record TimeClockWorkspaceState(
    IReadOnlyList<ActionCard> Cards,
    string FooterMessage = "");
