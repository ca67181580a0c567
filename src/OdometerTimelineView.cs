/*
 * Records a timeline view's heading texts and cards, and one page of cards with its index, count,
 * caption and previous/next flags.
 */
using System.Collections.Generic;

namespace MelreVo;

public sealed record OdometerTimelineView(
    string Heading,
    string Summary,
    string Previous,
    string Current,
    string Next,
    IReadOnlyList<OdometerTimelineCard> Cards);

public sealed record OdometerTimelinePage(
    IReadOnlyList<OdometerTimelineCard> Cards,
    int Index,
    int Count,
    string Caption,
    bool HasPrevious,
    bool HasNext);
