namespace MelreVo;

/// <summary>
/// Defines the presentation-layout constraints for compact desktop displays.
/// Keeping this policy outside WPF allows the threshold behavior to be
/// verified deterministically, while the window remains responsible for
/// applying the chosen dimensions.
/// </summary>
public static class ResponsiveLayoutPolicy
{
    /// <summary>
    /// Identifies client-device widths where Services should preserve its
    /// side-by-side invoice rail instead of allowing category cards to overlap.
    /// </summary>
    public static bool ShouldCompactOneScreenContext(
        bool oneScreenEnabled, string screen, bool invoiceVisible, double width) =>
        oneScreenEnabled && screen == "services" && invoiceVisible && width <= 1360;

    /// <summary>
    /// Returns the invoice rail dimensions permitted by the current display.
    /// Layouts above 1480 px keep the 420 px rail; narrower Services layouts
    /// narrow the rail.
    /// </summary>
    public static double InvoiceRailWidth(
        bool oneScreenEnabled, string screen, bool invoiceVisible, double width)
    {
        if (!invoiceVisible) return 0;

        // Both breakpoints are inclusive: 1360 gives 350, 1361 to 1480 gives 385, anything wider
        // 420.
        if (oneScreenEnabled && screen == "services")
        {
            if (width <= 1360) return 350;
            if (width <= 1480) return 385;
        }

        return 420;
    }

    /// <summary>
    /// Releases the invoice rail's fixed right gutter when no rail is present.
    /// </summary>
    public static double MainContentRightMargin(
        bool oneScreenEnabled, string screen, bool invoiceVisible, double width)
    {
        if (!invoiceVisible) return 0;

        // Follows the same breakpoints as InvoiceRailWidth so the gutter shrinks together with the
        // rail: 8, 12, then 20.
        if (oneScreenEnabled && screen == "services")
        {
            if (width <= 1360) return 8;
            if (width <= 1480) return 12;
        }

        return 20;
    }

    /// <summary>
    /// Builds the navigation slot contract for category/item pagination.
    /// Spacers fill an incomplete row before navigation so navigation is
    /// isolated; Previous without Next is followed by a spacer row remainder,
    /// and Next is placed in the last column.
    /// </summary>
    public static IReadOnlyList<string> PaginationSlots(
        int itemCount, int columns, bool hasPrevious, bool hasNext)
    {
        // With no navigation there is nothing to place, so no spacers are added either.
        if (!hasPrevious && !hasNext) return [];

        columns = Math.Max(1, columns);
        itemCount = Math.Max(0, itemCount);
        var slots = new List<string>();
        // Example, 5 items, 3 columns, both directions: one spacer completes the second row, then
        // "previous", "spacer", "next" fill a row of their own.
        var partialColumns = itemCount % columns;
        if (partialColumns > 0)
            for (var i = partialColumns; i < columns; i++) slots.Add("spacer");
        if (hasPrevious) slots.Add("previous");
        // With Previous alone the remaining columns of its row are padded, e.g. 3 columns gives
        // "previous", "spacer", "spacer".
        if (hasPrevious && !hasNext)
            for (var i = 1; i < columns; i++) slots.Add("spacer");
        if (hasNext)
        {
            // Starts at 1 when Previous already used a column, so Next always lands in the last
            // column.
            for (var i = hasPrevious ? 1 : 0; i < columns - 1; i++)
                slots.Add("spacer");
            slots.Add("next");
        }
        return slots;
    }

    /// <summary>
    /// Determines how Services can use the available catalog height.
    /// When every item fits, a single page is used; otherwise one row is
    /// reserved for pagination and the items are spread across pages.
    /// </summary>
    public static ServiceCardPageLayout ServiceCardPagination(
        int itemCount,
        double availableWidth,
        double availableHeight,
        double displayScale,
        bool compactDensity = false)
    {
        itemCount = Math.Max(0, itemCount);
        // Inputs are clamped first so odd window sizes or scales cannot produce zero columns or
        // rows.
        displayScale = Math.Clamp(displayScale, 0.62, 1.05);
        availableWidth = Math.Max(240, availableWidth);
        availableHeight = Math.Max(220, availableHeight);

        var cardSpacing = (compactDensity ? 8 : 14) * displayScale;
        // Each card needs 240 px plus spacing on both sides; at scale 1, normal density, 1000 px
        // fits floor(1000 / 268) = 3 columns.
        var horizontalCapacity = (int)Math.Floor(availableWidth / (240 + cardSpacing * 2));
        var columns = Math.Clamp(horizontalCapacity, 1, 4);
        // Example, scale 1, normal density: 92 + 14 + 3 = 109 px per row, so 400 px gives 3 rows.
        var rowHeight = (compactDensity ? 78 : 92) * displayScale + cardSpacing + 3.0;
        // At least two rows, so one can still hold items after a row is given to pagination.
        var rows = Math.Max(2, (int)Math.Floor(availableHeight / rowHeight));
        var capacity = columns * rows;

        if (itemCount <= capacity)
            return new(columns, rows, Math.Max(1, itemCount), 1, false);

        // One row is kept for the navigation slots. Example: 3 columns, 3 rows, 20 items gives 6
        // items per page and ceil(20 / 6) = 4 pages.
        var paginatedCapacity = columns * Math.Max(1, rows - 1);
        var paginatedPages = Math.Max(1, (int)Math.Ceiling(itemCount / (double)paginatedCapacity));
        return new(
            columns,
            rows,
            paginatedCapacity,
            paginatedPages,
            true);
    }

    /// <summary>
    /// Derives the shell chrome dimensions from the viewport, with compact
    /// breakpoints for narrow and short displays.
    /// </summary>
    public static ResponsiveShellLayout ResponsiveShell(
        double viewportWidth, double viewportHeight)
    {
        viewportWidth = Math.Max(800, viewportWidth);
        viewportHeight = Math.Max(450, viewportHeight);
        var compactWidth = viewportWidth < 1500;
        var compactHeight = viewportHeight < 820;
        var shortHeight = viewportHeight < 620;
        // Short displays win over the compact checks, so a 600 px tall window gets 76 even when
        // wide.
        var headerHeight = viewportHeight < 620 ? 76 : compactWidth || compactHeight ? 88 : 108;
        var footerHeight = shortHeight ? 26 : compactHeight ? 30 : 34;
        var horizontalPadding = viewportWidth < 1000 ? 8
            : viewportWidth < 1150 ? 10
            : viewportWidth < 1450 ? 14
            : 22;
        var sectionPadding = shortHeight ? 12 : compactHeight ? 18 : viewportWidth < 1450 ? 22 : 28;
        var sectionGap = shortHeight ? 6 : compactHeight ? 9 : 13;
        // Content height is the space left after chrome and a fixed allowance, held within a band
        // per height class so it never collapses or overgrows.
        var contentHeight = shortHeight
            ? Math.Clamp(viewportHeight - headerHeight - footerHeight - 210, 180, 300)
            : compactHeight
                ? Math.Clamp(viewportHeight - headerHeight - footerHeight - 260, 270, 370)
                : Math.Clamp(viewportHeight - headerHeight - footerHeight - 260, 370, 520);
        var sidePanelWidth = viewportWidth < 1000 ? 200 : viewportWidth < 1100 ? 220 : 240;
        var navItemWidth = compactWidth ? 58 : 128;
        var navItemCount = compactWidth ? 5 : 8;
        var navItemGap = compactWidth ? 7 : 10;
        // Example at 1600 px wide: 210 + 128 × 8 + 10 × 7 + 22 × 2 = 1348. At 1200 px wide: 184 +
        // 58 × 5 + 7 × 4 + 14 × 2 = 530.
        var minimumShellWidth = (compactWidth ? 184 : 210)
            + navItemWidth * navItemCount
            + navItemGap * Math.Max(0, navItemCount - 1)
            + horizontalPadding * 2;

        return new(
            compactWidth, compactHeight,
            headerHeight, footerHeight, horizontalPadding,
            compactHeight ? 8 : 14,
            sectionPadding, sectionGap,
            contentHeight, sidePanelWidth, minimumShellWidth);
    }

    /// <summary>
    /// Limits the card column count to the requested columns, the item count
    /// and the number of minimum-width cards that fit the container.
    /// </summary>
    public static int ResponsiveCardColumns(
        int requestedColumns,
        int itemCount,
        double containerWidth,
        double minimumCardWidth,
        double horizontalCardMargin)
    {
        requestedColumns = Math.Max(1, requestedColumns);
        itemCount = Math.Max(1, itemCount);
        containerWidth = Math.Max(minimumCardWidth, containerWidth);
        minimumCardWidth = Math.Max(180, minimumCardWidth);
        horizontalCardMargin = Math.Max(0, horizontalCardMargin);

        var occupiedWidth = minimumCardWidth + horizontalCardMargin * 2;
        // Capacity is never below 1, so even a container narrower than one card still yields one
        // column.
        var horizontalCapacity = Math.Max(1, (int)Math.Floor(containerWidth / occupiedWidth));
        // The result never exceeds the requested columns or the item count, counting an empty list
        // as one item.
        return Math.Min(Math.Min(requestedColumns, itemCount), horizontalCapacity);
    }

    /// <summary>
    /// Clamps pagination by the page's requested columns only.
    /// </summary>
    public static int ResponsivePaginationColumns(
        int requestedColumns, double containerWidth,
        double minimumCardWidth, double horizontalCardMargin) =>
        requestedColumns is 2 or 3
            ? ResponsiveCardColumns(requestedColumns, requestedColumns, containerWidth,
                minimumCardWidth, horizontalCardMargin)
            : ResponsiveCardColumns(Math.Max(1, requestedColumns), Math.Max(1, requestedColumns),
                containerWidth, minimumCardWidth, horizontalCardMargin);

    /// <summary>
    /// Expands cards to share the container width evenly across the columns,
    /// never below the minimum width nor above the optional maximum width.
    /// </summary>
    public static double ResponsiveCardWidth(
        double containerWidth,
        int columns,
        double horizontalCardMargin,
        double minimumCardWidth,
        double maximumCardWidth = double.PositiveInfinity)
    {
        columns = Math.Max(1, columns);
        containerWidth = Math.Max(minimumCardWidth, containerWidth);
        horizontalCardMargin = Math.Max(0, horizontalCardMargin);

        // NaN, zero or negative maximums mean no upper limit.
        maximumCardWidth = double.IsNaN(maximumCardWidth) || maximumCardWidth <= 0
            ? double.PositiveInfinity
            : maximumCardWidth;
        // Margins are paid on both sides of every card. Example: 1000 px, 3 columns, 8 px margin
        // gives floor(952 / 3) = 317 px.
        var availableWidth = containerWidth - columns * horizontalCardMargin * 2;
        return Math.Min(maximumCardWidth,
            Math.Max(minimumCardWidth, Math.Floor(availableWidth / columns)));
    }

    /// <summary>
    /// Determines whether the Services-only workspace layer is active.
    /// </summary>
    public static bool SharedWorkspaceLayerVisible(
        bool cardsVisible, bool reportsVisible, bool workforceVisible) =>
        cardsVisible || reportsVisible || workforceVisible;

    /// <summary>
    /// Watermarks are secondary, so dense operational screens keep them quiet
    /// by default. Main Menu, Service and adjacent management/search surfaces
    /// retain their branded context. Age-only vehicle entry deliberately
    /// remains watermark-free.
    /// </summary>
    public static bool ShowsWorkspaceWatermark(string screen)
    {
        var showsDecorativeWatermark = screen is "main-menu"
            or "open"
            or "order-detail"
            or "quote-detail"
            or "quotes"
            or "customer-search"
            or "customer-vehicle-actions"
            or "customer-order-history"
            or "vehicle-lookup"
            or "services"
            or "payment-complete"
            or "tools"
            or "management";
        // Manual vehicle filter screens get the watermark through the shared screen rule, keeping
        // one definition of those screens.
        return showsDecorativeWatermark || VehicleCatalogPresentation.IsManualVehicleFilterScreen(screen);
    }
}
