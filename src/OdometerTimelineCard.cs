/*
 * Holds one immutable timeline card: service text, colours, sort order and mileage-graph positions
 * and labels, plus computed properties that turn its flags into WPF Visibility values and shorten
 * its status.
 */
namespace MelreVo;

public sealed record OdometerTimelineCard(
    string Service,
    string Action,
    string Status,
    string Milestone,
    string Detail,
    string Accent,
    string Surface,
    int SortOrder,
    bool HasMileageGraph,
    bool HasCurrentMarker,
    double GraphCurrentX,
    double GraphLabelX,
    double GraphTargetX,
    string GraphPastColor,
    string GraphPastTextColor,
    string GraphPastLabel,
    string GraphStartLabel,
    string GraphTargetLabel,
    string GraphEndLabel,
    string GraphCurrentLabel)
{
    /// <summary>
    /// Collapsed rather than Hidden, so a card without a graph reserves no layout space for it.
    /// </summary>
    public System.Windows.Visibility GraphVisibility => HasMileageGraph
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    public System.Windows.Visibility CurrentMarkerVisibility => HasCurrentMarker
        ? System.Windows.Visibility.Visible
        : System.Windows.Visibility.Collapsed;

    /// <summary>
    /// Both "crossed" wordings become CROSSED; any unlisted status, including an empty one, passes
    /// through unchanged.
    /// </summary>
    public string CompactStatus => Status switch
    {
        "CROSSED SINCE LAST VISIT" or "CROSSED SINCE LAST READING" => "CROSSED",
        "AT THIS MILEAGE" => "AT TARGET",
        "MILESTONE PASSED" => "PAST TARGET",
        "COMING UP" => "UPCOMING",
        _ => Status
    };
};
