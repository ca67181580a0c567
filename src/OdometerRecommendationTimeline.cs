// UI presentation mapper for OEM odometer milestones. It does not choose service
// menus; the cashier still relies on service history and advisor confirmation.

namespace MelreVo;

public static class OdometerRecommendationTimeline
{
    private const int PageSize = 6;
    /// <summary>
    /// Only this many recommendation rows are read, and rows skipped for a blank service or action
    /// still count toward the cap, so there can be fewer cards than rows read.
    /// </summary>
    private const int MaximumCards = 36;

    /// <summary>
    /// Paginate always yields at least one page and clamps the requested index into range, so
    /// callers can pass a stale or out-of-range index. Example: 13 cards give (13 + 5) / 6 = 3
    /// pages, and a request for index 5 becomes 2, starts at card 12, holds one card and is
    /// labelled "13–13 of 13 services".
    /// </summary>
    public static OdometerTimelinePage Paginate(
        IReadOnlyList<OdometerTimelineCard> cards,
        int requestedIndex)
    {
        int pageCount = Math.Max(1, (cards.Count + PageSize - 1) / PageSize);
        int index = Math.Clamp(requestedIndex, 0, pageCount - 1);
        int start = index * PageSize;
        OdometerTimelineCard[] page = cards
            .Skip(start)
            .Take(PageSize)
            .ToArray();
        // An empty list still gets page 0 of 1, so the label is replaced rather than reading "1–0
        // of 0".
        string label = cards.Count == 0
            ? "No services to display"
            : $"{start + 1}–{start + page.Length} of {cards.Count} services";
        // The back and forward flags come from the clamped index, so the first page never allows
        // back and the last page never allows forward.
        return new OdometerTimelinePage(page, index, pageCount, label,
            index > 0, index + 1 < pageCount);
    }

    /// <summary>
    /// Build reads nothing outside its arguments, so the controller can rerun it on every keystroke
    /// to rebuild header labels and one card per usable row.
    /// </summary>
    public static OdometerTimelineView Build(
        int? currentMileage,
        int? previousMileage,
        string previousSource,
        IReadOnlyList<ManufacturerMaintenanceRecommendation> recommendations,
        bool loading,
        bool unavailable)
    {
        // Zero or negative readings count as absent and fall back to the "Enter mileage" and "No
        // previous reading" labels.
        var currentMileageValue = currentMileage is > 0 ? currentMileage : null;
        var previous = previousMileage is > 0 ? previousMileage : null;
        string previousLabel = previous is int value
            ? $"{value:N0} mi · {previousSource}"
            : ("No previous reading");
        string currentLabel = currentMileageValue is int currentValue
            ? $"{currentValue:N0} mi"
            : ("Enter mileage");

        // With no rows, loading is checked first, so a load in progress hides the unavailable text
        // even when both flags are set.
        if (recommendations is null || recommendations.Count == 0)
        {
            string message = loading
                ? "Loading the vehicle's OEM schedule…"
                : unavailable
                    ? "OEM schedule unavailable. You can still save mileage."
                    : "No OEM schedule for this exact vehicle. You can still save mileage.";
            return new OdometerTimelineView(
                "Your mileage journey",
                message,
                previousLabel,
                currentLabel,
                "No milestone available",
                []);
        }

        var cards = new List<OdometerTimelineCard>(recommendations.Count);
        // Holds the nearest due mileage across the mileage-driven rows; it stays int.MaxValue when
        // no row supplies one, and the next label then reads "See OEM schedule".
        int nextDue = int.MaxValue;
        foreach (var row in recommendations.Take(MaximumCards))
        {
            if (string.IsNullOrWhiteSpace(row.Service) || string.IsNullOrWhiteSpace(row.Action))
                continue;

            int interval = row.IntervalMiles ?? 0;
            string frequency = (row.FrequencyCode ?? "").Trim().ToUpperInvariant();
            // Only rows with a positive interval and one of these codes go on the mileage axis;
            // code "1" is one milestone at the interval, and the others repeat every interval.
            bool mileageDriven = interval > 0 &&
                (frequency is "E" or "I" or "1");
            int? milestone = null;
            string state = "OEM GUIDANCE";
            string tip = "Review the manufacturer's schedule and service history.";
            // These defaults describe a row that cannot be placed on the axis: neutral guidance
            // and sort order 3.
            int sortOrder = 3;

            if (mileageDriven && currentMileageValue is int now)
            {
                // For repeating codes the milestone is the current mileage rounded up to a
                // multiple of the interval, at least one interval, computed in long. Example:
                // interval 5,000 and now 12,000 give (12,000 + 4,999) / 5,000 = 3, so 15,000; now
                // 10,000 gives 10,000.
                milestone = frequency is "1"
                    ? interval
                    : (int)Math.Min(int.MaxValue, Math.Max(1L, (now + (long)interval - 1L) / interval) * interval);
                // For repeating codes a milestone is crossed when the first multiple above the
                // previous reading is at or below now; for code "1" the interval must lie between
                // them. Example: previous 9,000, interval 5,000, now 12,000 gives 10,000 ≤ 12,000,
                // so 10,000 is shown as passed. A reading below the previous one is never crossed.
                if (previous is >= 0 && now >= previous &&
                    (frequency is "1"
                        ? previous < interval && interval <= now
                        : ((long)previous / interval + 1L) * interval <= now))
                {
                    int passed = frequency is "1" ? interval
                        : ((now / interval) * interval);
                    milestone = passed;
                    // The source string set by the controller picks the wording, and the match
                    // ignores case.
                    bool fromVisit = string.Equals(previousSource, "last recorded visit", StringComparison.OrdinalIgnoreCase);
                    state = fromVisit ? "CROSSED SINCE LAST VISIT" : "CROSSED SINCE LAST READING";
                    tip = $"Passed {passed:N0} mi since the {(fromVisit ? "recorded visit" : "previous reading")}. Confirm whether this service was performed.";
                    sortOrder = 0;
                }
                else if (milestone <= now)
                {
                    // For repeating codes the rounded-up milestone reaches this branch only when
                    // it equals now, so "MILESTONE PASSED" comes from code "1".
                    state = milestone == now ? "AT THIS MILEAGE" : "MILESTONE PASSED";
                    tip = "Manufacturer milestone reached. Confirm service history before advising.";
                    sortOrder = 1;
                }
                else
                {
                    state = "COMING UP";
                    tip = $"{milestone.Value - now:N0} mi until this mileage milestone.";
                    sortOrder = 2;
                }

                // For repeating codes the next due mileage is strictly above now: now 10,000 with
                // interval 5,000 gives 15,000. A code "1" milestone already reached adds nothing.
                int due = frequency is "1"
                    ? (now < interval ? interval : int.MaxValue)
                    : (int)Math.Min(int.MaxValue, ((long)now / interval + 1L) * interval);
                if (due < nextDue) nextDue = due;
            }
            else if (mileageDriven)
            {
                // Without a current reading the row still shows its interval, but it keeps the
                // neutral state and sort order 3.
                milestone = interval;
                tip = "Enter current mileage to place this service on the journey.";
            }

            if (row.SevereService)
                tip += " Severe use: confirm driving conditions.";
            if ((row.IntervalMonths ?? 0) > 0)
                tip += $" Also {row.IntervalMonths} months; date status needs service history.";
            if (!mileageDriven && interval > 0)
                tip += $" OEM mileage reference: {interval:N0} mi.";

            // The colours follow sortOrder: crossed, reached, upcoming, then plain guidance.
            var (tone, surface) = sortOrder switch
            {
                0 => ("#B91C1C", "#FEF2F2"),
                1 => ("#C2410C", "#FFF7ED"),
                2 => ("#0D9488", "#F0FDFA"),
                _ => ("#475569", "#F8FAFC")
            };
            // The graph spans one interval either side of the milestone and starts at zero for
            // code "1". It is scaled onto a 430-wide axis. Example: an upcoming milestone of
            // 15,000 with interval 5,000 and now 12,000 spans 10,000 to 20,000, with now at 430 ×
            // 2,000 / 10,000 = 86 and the milestone at 215.
            long graphPrevious = mileageDriven && milestone is int graphedMilestone && frequency != "1"
                ? Math.Max(0, graphedMilestone - Math.Max(interval, 1))
                : 0;
            int graphDue = milestone ?? 0;
            long graphNext = mileageDriven && milestone is not null
                ? (long)graphDue + Math.Max(interval, 1)
                : 0;
            // The span is kept at least 1 so the scaling below never divides by zero.
            long graphSpan = Math.Max(1, graphNext - graphPrevious);
            double graphNowX = currentMileageValue is int graphNow && mileageDriven
                ? Math.Clamp(430.0 * (graphNow - graphPrevious) / graphSpan, 0, 430)
                : 0;
            double graphDueX = mileageDriven && milestone is not null
                ? Math.Clamp(430.0 * (graphDue - graphPrevious) / graphSpan, 0, 430)
                : 0;
            // This status compares the current reading with the interval itself, not with the
            // computed milestone.
            bool currentAlreadyDue = currentMileageValue is int graphNowForStatus
                && graphNowForStatus >= interval;
            string statusFill = currentAlreadyDue
                ? "#FCA5A5"
                : "#BFDBFE";
            string statusText = currentAlreadyDue
                ? "#B91C1C"
                : "#1D4ED8";
            string statusLabel = currentMileageValue is null
                ? "ENTER MILEAGE"
                : currentAlreadyDue
                    ? "PAST · VERIFY HISTORY"
                    : "BEFORE FIRST TARGET";

            // The now-label x is moved 34 left and clamped to 0–332 so it stays on the axis. Code
            // "1" ends the axis with "BEYOND" instead of a mileage.
            cards.Add(new OdometerTimelineCard(row.Service,
                row.Action + (row.SevereService ? " · Severe use" : ""), state,
                milestone is null ? row.Interval : (milestone.Value.ToString("N0") + " mi"), tip, tone, surface,
                sortOrder, mileageDriven && milestone is not null, currentMileageValue is not null && mileageDriven,
                graphNowX, Math.Clamp(graphNowX - 34, 0, 332), graphDueX,
                statusFill, statusText, statusLabel,
                graphPrevious.ToString("N0"), graphDue.ToString("N0"),
                frequency == "1" ? "BEYOND" : graphNext.ToString("N0"),
                currentMileageValue is int graphCurrent ? $"NOW {graphCurrent:N0}" : "ENTER MILEAGE"));
        }

        // Cards with a mileage graph come first, then cards are ordered by service and action,
        // ignoring case. sortOrder drives only the colours and the crossed count, not this order.
        cards.Sort((left, right) =>
        {
            int byGraph = right.HasMileageGraph.CompareTo(left.HasMileageGraph);
            if (byGraph != 0) return byGraph;
            int byService = string.Compare(left.Service, right.Service, StringComparison.OrdinalIgnoreCase);
            return byService == 0 ? string.Compare(left.Action, right.Action, StringComparison.OrdinalIgnoreCase) : byService;
        });
        string nextLabel = nextDue == int.MaxValue ? "See OEM schedule" : $"{nextDue:N0} mi";
        // The crossed count is shown only when the entered mileage is not below the previous
        // reading; a lower reading replaces the summary with an odometer warning.
        int crossed = cards.Count(card => card.SortOrder == 0);
        return new OdometerTimelineView(
            "Your mileage journey",
            currentMileageValue is not int entered
                ? "Type mileage to see where this vehicle is on its OEM schedule."
                : previous is null || entered >= previous
                    ? crossed > 0
                        ? $"{crossed} mileage milestone{(crossed == 1 ? "" : "s")} crossed since the {(string.Equals(previousSource, "last recorded visit", StringComparison.OrdinalIgnoreCase) ? "recorded visit" : "previous reading")}. Review service history."
                        : "OEM mileage guidance updates as you type. Service history determines what was actually done."
                    : "Entered mileage is below the previous reading. Verify the odometer before saving.",
            previousLabel,
            currentLabel,
            nextLabel,
            cards);
    }
}
