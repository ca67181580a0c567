using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Windows;

namespace MelreVo;

/// <summary>Routes layout and property notifications away from unchanged display inputs.</summary>
internal static class ShellPresentationController
{
    /// <summary>
    /// Width kept free beside the card grid for the pagination column, the same allowance the
    /// main card area subtracts.
    /// </summary>
    internal const double DefaultPaginationReservedWidth = 26;

    /// <summary>
    /// The window's own bindable properties, read once. Commands are left out; they are re-queried
    /// through refreshCommands.
    /// </summary>
    private static readonly string[] ShellPropertyNames = typeof(MainWindow)
        .GetProperties(BindingFlags.Instance | BindingFlags.Public)
        .Where(property => property.DeclaringType == typeof(MainWindow)
            && property.GetIndexParameters().Length == 0
            && !typeof(System.Windows.Input.ICommand).IsAssignableFrom(property.PropertyType))
        .Select(property => property.Name)
        .ToArray();

    /// <summary>
    /// Republishes the shell after a screen or state change. Every bindable property is raised
    /// inside one change-diff scope, so values that did not change since they were last announced
    /// are suppressed; the layout metrics are recalculated and the offline status chip follows the
    /// connection state. resetFocus (with focusActiveWorkflow) moves keyboard focus to the first
    /// control of the new screen, and resetViewport scrolls the cards back to the top unless
    /// preserveScroll keeps the position. force, redraw, forceRecard and the other force flags
    /// announce every value again; invalidateLayout (and force or redraw) recalculate the layout
    /// even when its inputs look unchanged. includeRows false leaves the row collections alone,
    /// refreshProductPage false leaves the product search bindings alone, clearFooter empties the
    /// footer first, refreshCommands re-queries every command and playCue sounds the notice cue.
    /// Commands are re-queried by default: a RelayCommand is not re-queried by WPF on its own, so
    /// the buttons bound to it follow the screen only through this.
    /// </summary>
    internal static void RefreshShell(
        this MainWindow __mainWindow,
        bool resetFocus = true,
        bool focusActiveWorkflow = true,
        bool resetViewport = true,
        bool preserveScroll = false,
        bool force = false,
        bool redraw = false,
        bool forceRecard = false,
        bool invalidateLayout = false,
        bool forceInputVisibilityRefresh = false,
        bool forceCatalogImageRefresh = false,
        bool refreshCommands = true,
        bool refreshProductPage = true,
        bool includeRows = true,
        bool clearFooter = false,
        bool playCue = false)
    {
        if (clearFooter)
        {
            __mainWindow.FooterRight = "";
        }

        if (force || redraw || forceRecard || forceInputVisibilityRefresh || forceCatalogImageRefresh)
        {
            __mainWindow.InvalidateShellRefreshSnapshot();
        }

        if (force || redraw || invalidateLayout)
        {
            __mainWindow.lastShellLayoutRefreshKey = null;
        }

        __mainWindow.BeginShellRefreshDiff();
        try
        {
            foreach (string propertyName in ShellPropertyNames)
            {
                if (!refreshProductPage && propertyName.StartsWith("ProductSearch", StringComparison.Ordinal))
                {
                    continue;
                }

                if (!includeRows && IsRowCollection(propertyName))
                {
                    continue;
                }

                __mainWindow.OnPropertyChanged(propertyName);
            }

            RefreshLayoutMetrics(__mainWindow);
            __mainWindow.UpdateOfflineStatusAnimation();
        }
        finally
        {
            __mainWindow.EndShellRefreshDiff();
        }

        if (refreshCommands)
        {
            foreach (var command in CommandProperties.Select(property => property.GetValue(__mainWindow)).OfType<RelayCommand>())
            {
                command.RaiseCanExecuteChanged();
            }

            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        if (resetViewport && !preserveScroll)
        {
            __mainWindow.CardScrollViewer?.ScrollToTop();
        }

        if (resetFocus && focusActiveWorkflow)
        {
            // Queued at Input priority, after the new screen's layout, so the first control of the
            // new screen receives focus.
            _ = __mainWindow.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                new Action(() => KeyboardFocusController.FocusFirstInteractiveControl(__mainWindow)));
        }

        if (playCue)
        {
            System.Media.SystemSounds.Asterisk.Play();
        }
    }

    private static readonly PropertyInfo[] CommandProperties = typeof(MainWindow)
        .GetProperties(BindingFlags.Instance | BindingFlags.Public)
        .Where(property => typeof(System.Windows.Input.ICommand).IsAssignableFrom(property.PropertyType))
        .ToArray();

    private static bool IsRowCollection(string propertyName)
    {
        var property = typeof(MainWindow).GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);
        return property is not null
            && property.PropertyType != typeof(string)
            && typeof(System.Collections.IEnumerable).IsAssignableFrom(property.PropertyType);
    }

    // Skips recalculation when the captured screen, viewport and card inputs are unchanged.
    internal static void RefreshLayoutMetrics(this MainWindow __mainWindow)
    {
        long start = Stopwatch.GetTimestamp();
        (double width, double height) = ResponsiveHelpersController.CurrentViewportSize(__mainWindow);
        MainWindow.ShellLayoutRefreshKey refreshKey =
            ScopedRefreshController.CaptureShellLayoutRefreshKey(__mainWindow, width, height);
        // The skip path returns before any property write, so bindings keep the values from the
        // last calculated pass.
        if (!ScopedRefreshController.ShellLayoutInputsChanged(__mainWindow, refreshKey))
        {
            ScopedRefreshController.RecordShellLayoutSkipped(__mainWindow);
            PerformanceTrace.Write(
                "ui-layout",
                nameof(RefreshLayoutMetrics),
                Stopwatch.GetElapsedTime(start).TotalMilliseconds,
                "skipped",
                $"screen={__mainWindow.currentScreen};width={width:0};height={height:0};cards={__mainWindow.Cards.Count}");
            return;
        }

        // Recorded before the work begins. The key is stored only at the end, by
        // CompleteShellLayoutRefresh.
        ScopedRefreshController.RecordShellLayoutCalculated(__mainWindow);
        // One-screen layout can keep orders denser than normal scaling would,
        // but it still must not let cards, status chrome or the payment dialog
        // overflow a typical 768px workstation height.
        ResponsiveShellLayout shell = ResponsiveLayoutPolicy.ResponsiveShell(width, height);

        // Fit against a 1600x900 reference. For example, 1366x768 gives min(0.854, 0.853) = 0.853,
        // 1920x1080 gives 1.2, clamped to 1.05, and 800x500 gives 0.5, clamped to 0.62.
        double scale = Math.Clamp(Math.Min(width / 1600, height / 900), 0.62, 1.05);
        ResponsiveHelpersController.ApplyOneScreenResponsiveShellLayout(__mainWindow, width);

        bool compactInvoiceRail = height < 820;
        // Assign the field before raising, so bindings that read it see the new flag. Any new
        // property depending on it must be added to this list.
        if (__mainWindow.compactInvoiceRailHeight != compactInvoiceRail)
        {
            __mainWindow.compactInvoiceRailHeight = compactInvoiceRail;
            __mainWindow.OnPropertyChanged("InvoiceRailPadding");
            __mainWindow.OnPropertyChanged("InvoiceTimingMargin");
            __mainWindow.OnPropertyChanged("InvoiceContextMargin");
            __mainWindow.OnPropertyChanged("InvoiceContextPadding");
            __mainWindow.OnPropertyChanged("InvoiceMetricPadding");
            __mainWindow.OnPropertyChanged("InvoiceFilterAllowancePadding");
            __mainWindow.OnPropertyChanged("InvoiceMutableActionsMargin");
            __mainWindow.OnPropertyChanged("InvoiceActionButtonHeight");
        }

        if (__mainWindow.compactHeader != shell.CompactHeader)
        {
            __mainWindow.compactHeader = shell.CompactHeader;
            __mainWindow.OnPropertyChanged("FullHeaderNavigationVisibility");
            __mainWindow.OnPropertyChanged("CompactHeaderNavigationVisibility");
            __mainWindow.OnPropertyChanged("HeaderCenterVisibility");
        }

        // The footer compacts on either a narrow or a short window, e.g. 1024x768 compacts on
        // width alone.
        bool compactFooter = width < 1100 || height < 620;
        if (__mainWindow.compactFooter != compactFooter)
        {
            __mainWindow.compactFooter = compactFooter;
            __mainWindow.OnPropertyChanged("FullFooterVisibility");
            __mainWindow.OnPropertyChanged("CompactFooterVisibility");
        }

        // Heights are rewritten every calculated pass, so the Active* notifications are raised
        // unconditionally.
        __mainWindow.ShellHeaderHeight = new GridLength(shell.HeaderHeight);
        __mainWindow.ShellFooterHeight = new GridLength(shell.FooterHeight);
        __mainWindow.OnPropertyChanged("ActiveShellHeaderHeight");
        __mainWindow.OnPropertyChanged("ActiveShellFooterHeight");
        __mainWindow.ShellHeaderMargin = new Thickness(
            shell.OuterHorizontalMargin,
            shell.HeaderVerticalMargin,
            shell.OuterHorizontalMargin,
            shell.CompactHeight ? 5 : 8);
        // The app canvas and header now sit on one centred content column. The
        // interaction wrapper therefore no longer needs to add another screen
        // margin, which would make cards read as a separate nested product area.
        __mainWindow.ShellContentMargin = new Thickness(
            shell.OuterHorizontalMargin,
            0,
            shell.OuterHorizontalMargin,
            shell.CompactHeight ? 5 : 8);
        __mainWindow.ShellFooterMargin = new Thickness(
            shell.OuterHorizontalMargin,
            0,
            shell.OuterHorizontalMargin,
            shell.CompactHeight ? 3 : 8);
        // One-screen services trims 10 from the top padding but keeps at least 8, e.g. 24 becomes
        // 14 and 16 becomes 8.
        double oneScreenInteractionPadding = __mainWindow.oneScreenOrderEnabled && __mainWindow.currentScreen == "services"
            ? Math.Max(8, shell.InteractionPadding - 10)
            : shell.InteractionPadding;
        __mainWindow.InteractionMargin = new Thickness(
            shell.InteractionPadding,
            oneScreenInteractionPadding,
            shell.InteractionPadding,
            shell.InteractionPadding);
        __mainWindow.OnPropertyChanged("ActiveInteractionMargin");
        __mainWindow.TaskPanelPadding = new Thickness(18, shell.TaskVerticalPadding, 18, shell.TaskVerticalPadding);
        __mainWindow.ConfirmationPanelMaxHeight = shell.ConfirmationPanelMaxHeight;
        // Never below 360, even when the window is shorter. A 768 window gives 744.
        __mainWindow.OverlayMaxHeight = Math.Max(360, height - 24);
        // 1366 wide gives 940 and 900 wide gives 868. Below 752 the 720 floor makes the overlay
        // wider than the window minus 32.
        __mainWindow.PaymentOverlayWidth = Math.Clamp(width - 32, 720, 940);

        // At scale 0.853, body text is 16 * 0.853 = 13.65, just above its 13.5 floor.
        __mainWindow.ShellTitleFontSize = Math.Clamp(22 * scale, 18, 24);
        __mainWindow.HeaderTitleFontSize = Math.Clamp(25 * scale, 20, 28);
        __mainWindow.SectionTitleFontSize = Math.Clamp(24 * scale, 19, 26);
        __mainWindow.BodyFontSize = Math.Clamp(16 * scale, 13.5, 18);
        __mainWindow.SmallFontSize = Math.Clamp(13.5 * scale, 11.5, 14.5);
        __mainWindow.LabelFontSize = shell.CompactHeight ? Math.Clamp(21 * scale, 17, 22) : Math.Clamp(24 * scale, 20, 28);
        __mainWindow.InputFontSize = shell.CompactHeight ? Math.Clamp(22 * scale, 18, 23) : Math.Clamp(25 * scale, 20, 28);
        // Only in compact height does a window under 620 lower the button and input floors from 48
        // to 44.
        bool narrowShell = height < 620;
        __mainWindow.ButtonHeight = shell.CompactHeight
            ? Math.Clamp(54 * scale, narrowShell ? 44 : 48, 56)
            : Math.Clamp(58 * scale, 50, 64);
        __mainWindow.InputHeight = shell.CompactHeight
            ? Math.Clamp(56 * scale, narrowShell ? 44 : 48, 58)
            : Math.Clamp(62 * scale, 54, 68);
        // At 1366 wide, 1366 * 0.074 = 101, raised to the 104 floor.
        __mainWindow.VehicleLookupStateWidth = Math.Clamp(width * 0.074, 104, 122);
        __mainWindow.VehicleLookupOdometerWidth = Math.Clamp(width * 0.150, 168, 250);
        __mainWindow.VehicleLookupActionWidth = Math.Clamp(width * 0.110, 142, 184);
        bool serviceListView = __mainWindow.currentScreen is
            "oil-products" or
            "filter-products" or
            "service-products" or
            "pricing-products" or
            "oil-viscosity" or
            "pricing-admin" or
            "pricing-viscosities" or
            "pricing-brands";

        bool serviceCategoryView = __mainWindow.currentScreen == "services";
        bool packageServiceCardView = serviceCategoryView && __mainWindow.oneScreenOrderEnabled;
        // Card chrome uses one adaptive scale. Packages use this tighter
        // treatment only in one-screen; wide layouts retain the earlier spacing.
        __mainWindow.CardTitleFontSize = serviceListView
            ? Math.Clamp(18.5 * scale, 15.5, 19.5)
            : serviceCategoryView
                ? Math.Clamp(19.5 * scale, 16, 20)
                : Math.Clamp(22 * scale, 18, 23);
        __mainWindow.CardSubtitleFontSize = serviceListView
            ? Math.Clamp(12.5 * scale, 10.8, 13.5)
            : serviceCategoryView
                ? Math.Clamp(13.5 * scale, 11.5, 14)
                : Math.Clamp(15 * scale, 12.5, 16);
        __mainWindow.CardMetaFontSize = serviceCategoryView
            ? Math.Clamp(11.5 * scale, 10, 12)
            : Math.Clamp(12 * scale, 10.5, 13);
        __mainWindow.CardIconFontSize = Math.Clamp(25 * scale, 20, 27);
        __mainWindow.CardIconBoxSize = Math.Clamp(56 * scale, 46, 60);
        __mainWindow.CardLineHeight = serviceListView
            ? Math.Clamp(21 * scale, 18, 22.5)
            : Math.Clamp(25 * scale, 20, 27);
        __mainWindow.CardTitleMaxHeight = serviceListView
            ? Math.Clamp(54 * scale, 42, 56)
            : Math.Clamp(56 * scale, 42, 60);
        __mainWindow.CardSubtitleMaxHeight = serviceListView
            ? Math.Clamp(40 * scale, 30, 42)
            : Math.Clamp(44 * scale, 31, 48);
        __mainWindow.CardIconColumnWidth = Math.Clamp(66 * scale, 54, 72);
        __mainWindow.CardIconColumnGridLength = new GridLength(__mainWindow.CardIconColumnWidth);
        __mainWindow.CardPadding = packageServiceCardView
            ? new Thickness(11 * scale, 7 * scale, 11 * scale, 7 * scale)
            : new Thickness(13 * scale, 10 * scale, 13 * scale, 10 * scale);
        // Package cells may touch during stress, but the hover/selection border needs a little boundary air.
        if (packageServiceCardView)
        {
            // At scale 1 the margins are 3.5 horizontal and 2.25 vertical.
            double cardHorizontalMargin = Math.Clamp(3.5 * scale, 2.5, 4.5);
            double cardVerticalMargin = Math.Clamp(2.25 * scale, 1.5, 3);
            __mainWindow.CardMargin = new Thickness(
                cardHorizontalMargin,
                cardVerticalMargin,
                cardHorizontalMargin,
                cardVerticalMargin);
        }
        else
        {
            __mainWindow.CardMargin = new Thickness(Math.Clamp(6 * scale, 4, 7));
        }
        __mainWindow.LoginPanelWidth = Math.Clamp(width * 0.42, 460, 660);
        double availableCardWidth = ResponsiveHelpersController.ResolveMainCardAreaWidth(__mainWindow, width, shell);
        // CardColumns is set only when it changes, so an unchanged count raises no notification.
        int requestedColumns = ResponsiveHelpersController.ResolveResponsiveCardColumns(__mainWindow,
            __mainWindow.requestedCardColumns,
            __mainWindow.Cards.Count,
            width,
            shell);
        if (__mainWindow.cardColumns != requestedColumns)
        {
            __mainWindow.Set(ref __mainWindow.cardColumns, requestedColumns, "CardColumns");
        }

        // This reads CardMargin.Left, so CardMargin must be assigned above this call.
        __mainWindow.CardWidth = ResponsiveLayoutPolicy.ResponsiveCardWidth(
            availableCardWidth,
            requestedColumns,
            __mainWindow.CardMargin.Left,
            shell.MinimumCardWidth);

        int desiredCardHeight = __mainWindow.currentScreen switch
        {
            "menu" => 108,
            "open" => 112,
            "reprint-search" => 112,
            "services" => packageServiceCardView ? 84 : 104,
            "today-closed-orders" => 90,
            "pricing-brands" or "pricing-viscosities" or "oil-products" or "filter-products" or "service-products" or "pricing-products" or "oil-viscosity" or "pricing-admin" => 120,
            _ => 108
        };
        // At least one row even with no cards. Seven cards in three columns give three rows.
        int rows = Math.Max(1, (int)Math.Ceiling(__mainWindow.Cards.Count / (double)requestedColumns));
        double usableHeight = height
            - shell.HeaderHeight
            - shell.FooterHeight
            - (shell.CompactHeight ? 70 : 82)
            - (shell.CompactHeight ? 78 : 92)
            - (__mainWindow.showInput ? __mainWindow.InputHeight + 20 : 0)
            - (__mainWindow.currentScreen == "reprint-search" ? 76 : 0);
        double minimumViewportHeight = height < 620 ? 150 : 260;
        // The viewport floor keeps rows from collapsing in very short windows. For example, 260
        // shared by four rows gives 65 each before margins.
        double verticallyFittedRows = Math.Max(minimumViewportHeight,
            usableHeight) / rows;
        // Subtracts both vertical card margins plus 3 from each row's share.
        double maximumFittedHeight = Math.Min(desiredCardHeight * scale,
            verticallyFittedRows - (__mainWindow.CardMargin.Top + __mainWindow.CardMargin.Bottom + 3));
        // These floors win over the fitted height, so many rows can exceed the usable height.
        int verticalFloor = height < 620 ? __mainWindow.currentScreen switch
        {
            "menu" or "open" or "reprint-search" => 78,
            "services" => packageServiceCardView ? 70 : 72,
            "pricing-brands" or "oil-products" or "filter-products" or "service-products" or "pricing-products" or "oil-viscosity" or "pricing-admin" or "pricing-viscosities" => 84,
            _ => 74
        } : __mainWindow.currentScreen switch
        {
            "menu" => 96,
            "open" => 100,
            "reprint-search" => 100,
            "services" => packageServiceCardView ? 76 : 92,
            "today-closed-orders" => 78,
            "pricing-brands" or "pricing-viscosities" or "oil-products" or "filter-products" or "service-products" or "pricing-products" or "oil-viscosity" or "pricing-admin" => 112,
            _ => 90
        };
        int minimumHeight = verticalFloor;
        double expandedCapacity = Math.Max(minimumHeight, __mainWindow.currentScreen == "open"
            ? 138 * scale
            : 126 * scale);
        // expandedCapacity is never below minimumHeight, so Math.Clamp always gets min <= max.
        // Services without one-screen at scale 1 yields 104, between 92 and 126.
        __mainWindow.CardHeight = Math.Clamp(Math.Min(desiredCardHeight * scale, maximumFittedHeight),
            minimumHeight,
            expandedCapacity);
        // Choice screens are useful only when the choice itself remains visible.
        if (__mainWindow.currentScreen == "customer-confirm")
        {
            // Title and subtitle fonts can only shrink here, and their height budgets can only
            // grow.
            __mainWindow.CardTitleFontSize = Math.Min(__mainWindow.CardTitleFontSize, Math.Clamp(20 * scale, 17, 21));
            __mainWindow.CardSubtitleFontSize = Math.Min(__mainWindow.CardSubtitleFontSize, Math.Clamp(13.5 * scale, 11.5, 14.5));
            __mainWindow.CardTitleMaxHeight = Math.Max(__mainWindow.CardTitleMaxHeight, Math.Clamp(48 * scale, 38, 52));
            __mainWindow.CardSubtitleMaxHeight = Math.Max(__mainWindow.CardSubtitleMaxHeight, Math.Clamp(36 * scale, 28, 40));
        }
        // Repeated actions such as "Choose oil brand" do not need standing
        // vertical space.
        // History lookup metadata (hours/change) is not secondary—it is why the
        // cashier chose that receipt. Keep it visible on the history roster.
        __mainWindow.CardMetaVisibility = __mainWindow.currentScreen == "today-closed-orders"
            ? Visibility.Visible
            : __mainWindow.currentScreen is "menu" or "customer-confirm" or "oil-viscosity" or "oil-products" or "filter-products" or "service-products" ||
              __mainWindow.CardHeight < 96
                ? Visibility.Collapsed
                : Visibility.Visible;
        // Choice cards hide metadata entirely (hours generally), which otherwise
        // left the action title and long history details with no usable width.
        // Keep a widened presentation budget there while normal product cards
        // retain their compact layout.
        double cardMetaReservedWidth = __mainWindow.CardMetaVisibility == Visibility.Visible
            ? 150 * scale
            : 0;
        // Never narrower than 120. A 300 card with a 66 icon column, 150 meta and 70 would leave
        // 14, so 120 is used.
        __mainWindow.CardTextWidth = Math.Max(120,
            __mainWindow.CardWidth
                - __mainWindow.CardIconColumnWidth
                - cardMetaReservedWidth
                - (70 * scale));
        // Runs after the customer-confirm caps, and Math.Min only ever shrinks the values.
        if (__mainWindow.CardHeight < 100 * scale)
        {
            __mainWindow.CardTitleFontSize = Math.Min(__mainWindow.CardTitleFontSize, Math.Clamp(18 * scale, 15.5, 19));
            __mainWindow.CardSubtitleFontSize = Math.Min(__mainWindow.CardSubtitleFontSize, Math.Clamp(12.5 * scale, 11, 13));
            __mainWindow.CardMetaFontSize = Math.Min(__mainWindow.CardMetaFontSize, Math.Clamp(11 * scale, 10, 12));
            __mainWindow.CardIconFontSize = Math.Min(__mainWindow.CardIconFontSize, Math.Clamp(22 * scale, 18, 23));
            __mainWindow.CardIconBoxSize = Math.Min(__mainWindow.CardIconBoxSize, Math.Clamp(48 * scale, 40, 50));
            __mainWindow.CardTitleMaxHeight = Math.Min(__mainWindow.CardTitleMaxHeight, Math.Clamp(44 * scale, 34, 46));
            __mainWindow.CardSubtitleMaxHeight = Math.Min(__mainWindow.CardSubtitleMaxHeight, Math.Clamp(32 * scale, 24, 34));
        }
        if (packageServiceCardView)
        {
            // Assigned outright and last, so these values replace any reductions made above for
            // one-screen services.
            __mainWindow.CardIconFontSize = Math.Clamp(22 * scale, 18, 23);
            __mainWindow.CardIconBoxSize = Math.Clamp(44 * scale, 38, 46);
            __mainWindow.CardIconColumnWidth = Math.Clamp(54 * scale, 48, 58);
            __mainWindow.CardIconColumnGridLength = new GridLength(__mainWindow.CardIconColumnWidth);
            __mainWindow.CardTitleMaxHeight = Math.Clamp(44 * scale, 34, 46);
            __mainWindow.CardSubtitleMaxHeight = Math.Clamp(32 * scale, 25, 34);
        }

        // Stored only after every write, so a skipped pass always matches a fully applied layout.
        ScopedRefreshController.CompleteShellLayoutRefresh(__mainWindow, refreshKey);
        PerformanceTrace.Write(
            "ui-layout",
            nameof(RefreshLayoutMetrics),
            Stopwatch.GetElapsedTime(start).TotalMilliseconds,
            "ok",
            $"screen={__mainWindow.currentScreen};width={width:0};height={height:0};cards={__mainWindow.Cards.Count};columns={__mainWindow.cardColumns}");
    }
}

/// <summary>
/// Suppresses property-changed notifications whose stable value has not changed
/// since it was last emitted within the current context.
/// </summary>
public sealed class ShellPropertyChangeTracker
{
    /// <summary>
    /// Counts nested Begin calls. End never lets it go negative.
    /// </summary>
    private int depth;
    private readonly Dictionary<string, object?> propertySnapshot = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PropertyInfo?> propertyInfo = new(StringComparer.Ordinal);
    private string contextKey = "";

    public bool IsActive => depth > 0;

    /// <summary>
    /// A different context key clears the memoised values, while reusing the same key keeps them
    /// across passes. Returns true only for the outermost Begin.
    /// </summary>
    public bool Begin(string nextContextKey)
    {
        bool outermost = depth == 0;
        if (!StringComparer.Ordinal.Equals(contextKey, nextContextKey))
        {
            Invalidate();
            contextKey = nextContextKey;
        }

        depth++;
        return outermost;
    }

    public bool End()
    {
        // A surplus End leaves depth at zero. Returns true once the outermost scope has closed.
        depth = Math.Max(0, depth - 1);
        return depth == 0;
    }

    // Drop memoised values; the next checked notification re-reads fresh source state.
    public void Invalidate() => propertySnapshot.Clear();
    /// <summary>
    /// True means raise the notification. A blank name, which WPF treats as all properties, is
    /// always raised.
    /// </summary>
    public bool ShouldEmit(object source, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(propertyName))
        {
            return true;
        }

        // Misses are cached as null too. The cache is keyed by name only, so one tracker assumes
        // one source type.
        if (!propertyInfo.TryGetValue(propertyName, out PropertyInfo? property))
        {
            property = source.GetType().GetProperty(
                propertyName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            propertyInfo[propertyName] = property;
        }

        // Unknown names and indexers cannot be read without arguments, so they always emit.
        if (property is null || property.GetIndexParameters().Length != 0)
        {
            return true;
        }

        object? value;
        try
        {
            // A throwing getter means the value is unknown, so the notification still goes out.
            value = property.GetValue(source);
        }
        catch
        {
            return true;
        }

        // Only value-like types are memoised. Any other value is emitted every time.
        if (!IsStableValue(value))
        {
            return true;
        }

        // Equals compares boxed values by value, so an int 3 read twice suppresses the second
        // notification.
        if (propertySnapshot.TryGetValue(propertyName, out object? previous) &&
            Equals(previous, value))
        {
            return false;
        }

        // The snapshot updates only when emitting, so it holds the last value actually announced.
        propertySnapshot[propertyName] = value;
        return true;
    }

    /// <summary>
    /// The Enum pattern covers every enum type.
    /// </summary>
    private static bool IsStableValue(object? value) =>
        value is null or string or bool or byte or sbyte or short or ushort or int or uint or long or ulong
            or float or double or decimal or char or DateTime or DateTimeOffset or TimeSpan or Guid or Enum
            or System.Windows.Media.Brush or GridLength;
}
