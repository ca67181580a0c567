/*
 * Recomputes the main window's responsive layout metrics from the viewport size, and suppresses
 * repeated property notifications whose values have not changed. RefreshLayoutMetrics builds a
 * refresh key from width and height. If the window reports that key unchanged, it only logs a
 * skipped trace. Otherwise it derives one uiScale factor and a ResponsiveShell result and writes
 * fonts, margins, heights and card sizes into the window in a fixed order, because later steps
 * read values set earlier. ShellPropertyChangeTracker keeps a nesting depth and a context key, and
 * compares reflected property values with cached snapshots so that ShouldEmit reports only real
 * changes of simple values.
 */
using System;
using static System.Math;

namespace MelreVo;

public partial class SettingsWorkspaceView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// InitializeComponent loads the control's XAML content and must run before any named element
    /// is used.
    /// </summary>
    public SettingsWorkspaceView()
    {
        InitializeComponent();
    }
}

// Shell chrome refresh and property-change helpers.
internal static class ShellPresentationController
{
    /// <summary>
    /// Extension on MainWindow that sizes the whole shell from the viewport width and height, the
    /// current screen name, the card count and a few window flags.
    /// </summary>
    internal static void RefreshLayoutMetrics(this MainWindow __mainWindow)
    {
        // Raw timestamp, so both the skipped and the completed trace report the elapsed
        // milliseconds for this call.
        var metricStopwatch = System.Diagnostics.Stopwatch.GetTimestamp();
        var viewport = __mainWindow.CurrentViewportSize();
        var width = viewport.Width;
        var height = viewport.Height;
        var refreshKey = __mainWindow.CaptureShellLayoutRefreshKey(width, height);
        // When the window reports the key unchanged, no layout property is assigned and no layout
        // notification is raised; only the skip counter and the trace are written.
        if (!__mainWindow.ShellLayoutInputsChanged(refreshKey))
        {
            __mainWindow.RecordShellLayoutSkipped();
            PerformanceTrace.Write("ui-layout", "RefreshLayoutMetrics",
                System.Diagnostics.Stopwatch.GetElapsedTime(metricStopwatch).TotalMilliseconds,
                "skipped",
                $"screen={__mainWindow.currentScreen};width={width:0};height={height:0};cards={__mainWindow.Cards.Count}");
            return;
        }
        __mainWindow.RecordShellLayoutCalculated();
        var shell = ResponsiveLayoutPolicy.ResponsiveShell(width, height);
        var compactVertical = height < 620;
        // Scale relative to a 1600x900 reference, taken from the tighter axis: 1280x720 gives 0.8,
        // 1024x600 gives min(0.64, 0.667) = 0.64, and 800x600 gives 0.5, which is raised to the
        // 0.62 floor.
        var uiScale = Clamp(Math.Min(width / 1600.0, height / 900.0), 0.62, 1.05);
        __mainWindow.ApplyOneScreenResponsiveShellLayout(width);
        var compactInvoiceHeight = height < 820;
        // The eight invoice spacing properties are re-announced only when the flag flips across
        // the 820 px height threshold.
        if (__mainWindow.compactInvoiceRailHeight != compactInvoiceHeight)
        {
            __mainWindow.compactInvoiceRailHeight = compactInvoiceHeight;
            __mainWindow.OnPropertyChanged("InvoiceRailPadding");
            __mainWindow.OnPropertyChanged("InvoiceTimingMargin");
            __mainWindow.OnPropertyChanged("InvoiceContextMargin");
            __mainWindow.OnPropertyChanged("InvoiceContextPadding");
            __mainWindow.OnPropertyChanged("InvoiceMetricPadding");
            __mainWindow.OnPropertyChanged("InvoiceFilterAllowancePadding");
            __mainWindow.OnPropertyChanged("InvoiceMutableActionsMargin");
            __mainWindow.OnPropertyChanged("InvoiceActionButtonHeight");
        }
        // Header visibility bindings are notified only when the policy's compact-header decision
        // changes.
        if (__mainWindow.compactHeader != shell.CompactHeader)
        {
            __mainWindow.compactHeader = shell.CompactHeader;
            __mainWindow.OnPropertyChanged("FullHeaderNavigationVisibility");
            __mainWindow.OnPropertyChanged("CompactHeaderNavigationVisibility");
            __mainWindow.OnPropertyChanged("HeaderCenterVisibility");
        }
        // Either a narrow width or a short height is enough to switch to the compact footer.
        var compactFooter = width < 1100 || height < 620;
        if (__mainWindow.compactFooter != compactFooter)
        {
            __mainWindow.compactFooter = compactFooter;
            __mainWindow.OnPropertyChanged("FullFooterVisibility");
            __mainWindow.OnPropertyChanged("CompactFooterVisibility");
        }
        // Header and footer heights are reassigned, and their Active counterparts announced, on
        // every calculated pass, not only when they change.
        __mainWindow.ShellHeaderHeight = new System.Windows.GridLength(shell.HeaderHeight);
        __mainWindow.ShellFooterHeight = new System.Windows.GridLength(shell.FooterHeight);
        __mainWindow.OnPropertyChanged("ActiveShellHeaderHeight");
        __mainWindow.OnPropertyChanged("ActiveShellFooterHeight");
        __mainWindow.ShellHeaderMargin = new System.Windows.Thickness(shell.OuterHorizontalMargin, shell.HeaderVerticalMargin,
            shell.OuterHorizontalMargin, shell.CompactHeight ? 5 : 8);
        __mainWindow.ShellContentMargin = new System.Windows.Thickness(shell.OuterHorizontalMargin, 0,
            shell.OuterHorizontalMargin, shell.CompactHeight ? 5 : 8);
        __mainWindow.ShellFooterMargin = new System.Windows.Thickness(shell.OuterHorizontalMargin, 0,
            shell.OuterHorizontalMargin, shell.CompactHeight ? 3 : 8);
        // On the one-screen services grid, the top padding drops by 10 with a floor of 8: padding
        // 24 gives 14, and padding 16 gives 8 rather than 6.
        var servicesTopClearance = __mainWindow.oneScreenOrderEnabled && __mainWindow.currentScreen == "services"
            ? Math.Max(8, shell.InteractionPadding - 10)
            : shell.InteractionPadding;
        __mainWindow.InteractionMargin = new System.Windows.Thickness(shell.InteractionPadding,
            servicesTopClearance, shell.InteractionPadding, shell.InteractionPadding);
        __mainWindow.OnPropertyChanged("ActiveInteractionMargin");
        __mainWindow.TaskPanelPadding = new System.Windows.Thickness(18, shell.TaskVerticalPadding,
            18, shell.TaskVerticalPadding);
        __mainWindow.ConfirmationPanelMaxHeight = shell.ConfirmationPanelMaxHeight;
        // Leaves 24 px of vertical slack but never goes under 360: height 300 gives 360, height
        // 900 gives 876.
        __mainWindow.OverlayMaxHeight = Math.Max(360, height - 24);
        // Width 1000 gives 968, which is lowered to 940; width 700 gives 668, which is raised to
        // 720.
        __mainWindow.PaymentOverlayWidth = Clamp(width - 32, 720, 940);
        __mainWindow.ShellTitleFontSize = Clamp(22 * uiScale, 18, 24);
        __mainWindow.HeaderTitleFontSize = Clamp(25 * uiScale, 20, 28);
        __mainWindow.SectionTitleFontSize = Clamp(24 * uiScale, 19, 26);
        __mainWindow.BodyFontSize = Clamp(16 * uiScale, 13.5, 18);
        __mainWindow.SmallFontSize = Clamp(13.5 * uiScale, 11.5, 14.5);
        __mainWindow.LabelFontSize = shell.CompactHeight ? Clamp(21 * uiScale, 17, 22) : Clamp(24 * uiScale, 20, 28);
        __mainWindow.InputFontSize = shell.CompactHeight ? Clamp(22 * uiScale, 18, 23) : Clamp(25 * uiScale, 20, 28);
        // The compact button floor drops to 44 only under 620 px of height; at uiScale 0.8 a
        // non-compact button computes 58*0.8 = 46.4 and is raised to 50.
        __mainWindow.ButtonHeight = shell.CompactHeight ? Clamp(54 * uiScale, compactVertical ? 44 : 48, 56) : Clamp(58 * uiScale, 50, 64);
        __mainWindow.InputHeight = shell.CompactHeight ? Clamp(56 * uiScale, compactVertical ? 44 : 48, 58) : Clamp(62 * uiScale, 54, 68);
        __mainWindow.VehicleLookupStateWidth = Clamp(width * 0.074, 104, 122);
        __mainWindow.VehicleLookupOdometerWidth = Clamp(width * 0.150, 168, 250);
        __mainWindow.VehicleLookupActionWidth = Clamp(width * 0.110, 142, 184);
        // Three card families drive the sizes below. Product and pricing screens use the dashboard
        // set, services uses the ordering set, and services in one-screen order mode also gets the
        // tighter grid padding, margins and icon column.
        var dashboardCardMaterial = __mainWindow.currentScreen is "oil-products" or "filter-products" or "service-products" or "pricing-products" or "oil-viscosity" or "pricing-admin" or "pricing-viscosities" or "pricing-brands";
        var orderingCardMaterial = __mainWindow.currentScreen == "services";
        var gridOrderingCardMaterial = orderingCardMaterial && __mainWindow.oneScreenOrderEnabled;
        // Clickable station and workflow cards own a fixed icon column so every
        // card's navigable text begins at the same x-coordinate.
        __mainWindow.CardTitleFontSize = dashboardCardMaterial ? Clamp(18.5 * uiScale, 15.5, 19.5) : orderingCardMaterial ? Clamp(19.5 * uiScale, 16, 20) : Clamp(22 * uiScale, 18, 23);
        __mainWindow.CardSubtitleFontSize = dashboardCardMaterial ? Clamp(12.5 * uiScale, 10.8, 13.5) : orderingCardMaterial ? Clamp(13.5 * uiScale, 11.5, 14) : Clamp(15 * uiScale, 12.5, 16);
        __mainWindow.CardMetaFontSize = orderingCardMaterial ? Clamp(11.5 * uiScale, 10, 12) : Clamp(12 * uiScale, 10.5, 13);
        __mainWindow.CardIconFontSize = Clamp(25 * uiScale, 20, 27);
        __mainWindow.CardIconBoxSize = Clamp(56 * uiScale, 46, 60);
        __mainWindow.CardLineHeight = dashboardCardMaterial ? Clamp(21 * uiScale, 18, 22.5) : Clamp(25 * uiScale, 20, 27);
        __mainWindow.CardTitleMaxHeight = dashboardCardMaterial ? Clamp(54 * uiScale, 42, 56) : Clamp(56 * uiScale, 42, 60);
        __mainWindow.CardSubtitleMaxHeight = dashboardCardMaterial ? Clamp(40 * uiScale, 30, 42) : Clamp(44 * uiScale, 31, 48);
        __mainWindow.CardIconColumnWidth = Clamp(66 * uiScale, 54, 72);
        __mainWindow.CardIconColumnGridLength = new System.Windows.GridLength(__mainWindow.CardIconColumnWidth);
        __mainWindow.CardPadding = gridOrderingCardMaterial ? new System.Windows.Thickness(11 * uiScale, 7 * uiScale, 11 * uiScale, 7 * uiScale) : new System.Windows.Thickness(13 * uiScale, 10 * uiScale, 13 * uiScale, 10 * uiScale);
        if (gridOrderingCardMaterial)
        {
            var cardHorizontalMargin = Clamp(3.5 * uiScale, 2.5, 4.5);
            var cardVerticalMargin = Clamp(2.25 * uiScale, 1.5, 3);
            __mainWindow.CardMargin = new System.Windows.Thickness(cardHorizontalMargin, cardVerticalMargin,
                cardHorizontalMargin, cardVerticalMargin);
        }
        else
        {
            __mainWindow.CardMargin = new System.Windows.Thickness(Clamp(6 * uiScale, 4, 7));
        }
        __mainWindow.LoginPanelWidth = Clamp(width * 0.42, 460, 660);
        var cardAreaWidth = __mainWindow.ResolveMainCardAreaWidth(width, shell);
        // Column count comes from the requested columns, the card count and the width; Set is
        // reached only when the value actually differs.
        var responsiveCardColumns = __mainWindow.ResolveResponsiveCardColumns(__mainWindow.requestedCardColumns, __mainWindow.Cards.Count, width, shell);
        if (__mainWindow.cardColumns != responsiveCardColumns)
        {
            __mainWindow.Set(ref __mainWindow.cardColumns, responsiveCardColumns, "CardColumns");
        }
        // Reads CardMargin.Left and the column count just resolved, so both must be set before
        // this call.
        __mainWindow.CardWidth = ResponsiveLayoutPolicy.ResponsiveCardWidth(cardAreaWidth, responsiveCardColumns,
            __mainWindow.CardMargin.Left, shell.MinimumCardWidth, 900);
        // Height unavailable to cards: header, footer, two chrome bands sized by compact height,
        // the input row when it is shown, and 76 more on the reprint search screen.
        var cardFixedHeight = shell.HeaderHeight + shell.FooterHeight + (shell.CompactHeight ? 70 : 82)
            + (shell.CompactHeight ? 78 : 92)
            + (__mainWindow.showInput ? __mainWindow.InputHeight + 20 : 0)
            + (__mainWindow.currentScreen == "reprint-search" ? 76 : 0);
        var preferredCardHeight = __mainWindow.currentScreen switch
        {
            "menu" => 108,
            "open" or "reprint-search" => 112,
            "services" => gridOrderingCardMaterial ? 84 : 104,
            "today-closed-orders" => 90,
            "pricing-brands" or "pricing-viscosities" or "oil-products" or "filter-products" or "service-products" or "pricing-products" or "oil-viscosity" or "pricing-admin" => 120,
            _ => 108
        };
        // At least one row, so an empty card list still divides by 1; 10 cards in 3 columns give
        // ceil(3.33) = 4 rows.
        var expectedCardRows = Math.Max(1,
            (int)Math.Ceiling(__mainWindow.Cards.Count / (double)responsiveCardColumns));
        int minimumCardHeight;
        switch (__mainWindow.currentScreen)
        {
            case "menu":
                minimumCardHeight = compactVertical ? 78 : 96;
                break;
            case "open":
            case "reprint-search":
                minimumCardHeight = compactVertical ? 78 : 100;
                break;
            case "services":
                minimumCardHeight = gridOrderingCardMaterial ? (compactVertical ? 70 : 76)
                    : compactVertical ? 72 : 92;
                break;
            case "today-closed-orders":
                minimumCardHeight = compactVertical ? 74 : 78;
                break;
            case "pricing-brands":
            case "oil-products":
            case "filter-products":
            case "service-products":
            case "pricing-products":
            case "oil-viscosity":
            case "pricing-admin":
            case "pricing-viscosities":
                minimumCardHeight = compactVertical ? 84 : 112;
                break;
            default:
                minimumCardHeight = compactVertical ? 74 : 90;
                break;
        }
        // The max with the minimum keeps the upper bound at or above the lower bound, which
        // Math.Clamp requires. At uiScale 0.62 the menu ceiling would otherwise be 126*0.62 =
        // 78.1, below its 96 minimum.
        var maxCardHeight = Math.Max(minimumCardHeight,
            __mainWindow.currentScreen == "open" ? 138 * uiScale : 126 * uiScale);
        // Takes the smaller of the scaled preference and a per-row share of the leftover height,
        // less the vertical margins plus 3, then clamps. With 600 px left over, 3 rows and 6 px
        // margins, the share is 200 - 15 = 185, so a menu at uiScale 1 gets its preferred 108.
        __mainWindow.CardHeight = Clamp(
            Math.Min(preferredCardHeight * uiScale,
                Math.Max(compactVertical ? 150 : 260, height - cardFixedHeight) / expectedCardRows
                    - (__mainWindow.CardMargin.Top + __mainWindow.CardMargin.Bottom + 3)),
            minimumCardHeight, maxCardHeight);
        // Confirmation cards cap the title and subtitle font sizes, but raise their max heights to
        // at least a scaled minimum.
        if (__mainWindow.currentScreen == "customer-confirm")
        {
            __mainWindow.CardTitleFontSize = Math.Min(__mainWindow.CardTitleFontSize, Clamp(20 * uiScale, 17, 21));
            __mainWindow.CardSubtitleFontSize = Math.Min(__mainWindow.CardSubtitleFontSize, Clamp(13.5 * uiScale, 11.5, 14.5));
            __mainWindow.CardTitleMaxHeight = Math.Max(__mainWindow.CardTitleMaxHeight, Clamp(48 * uiScale, 38, 52));
            __mainWindow.CardSubtitleMaxHeight = Math.Max(__mainWindow.CardSubtitleMaxHeight, Clamp(36 * uiScale, 28, 40));
        }
        // Meta text is always shown on closed orders, hidden on the listed screens, and otherwise
        // hidden once cards are under 96 px. This depends on CardHeight being assigned above.
        __mainWindow.CardMetaVisibility = __mainWindow.currentScreen is "today-closed-orders" ? System.Windows.Visibility.Visible
            : __mainWindow.currentScreen is "menu" or "customer-confirm" or "oil-viscosity" or "oil-products"
                or "filter-products" or "service-products" || __mainWindow.CardHeight < 96
                ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        var reservedMetaWidth = __mainWindow.CardMetaVisibility == System.Windows.Visibility.Visible ? 150 * uiScale : 0;
        // Subtracts the icon column, 150 scaled units for visible meta text and 70 scaled units of
        // padding, with a floor of 120.
        __mainWindow.CardTextWidth = Math.Max(120, __mainWindow.CardWidth - __mainWindow.CardIconColumnWidth
            - reservedMetaWidth - 70 * uiScale);
        // Short cards can only shrink here, because each value becomes the Math.Min of its current
        // value and a compact cap.
        if (__mainWindow.CardHeight < 100 * uiScale)
        {
            __mainWindow.CardTitleFontSize = Math.Min(__mainWindow.CardTitleFontSize, Clamp(18 * uiScale, 15.5, 19));
            __mainWindow.CardSubtitleFontSize = Math.Min(__mainWindow.CardSubtitleFontSize, Clamp(12.5 * uiScale, 11, 13));
            __mainWindow.CardMetaFontSize = Math.Min(__mainWindow.CardMetaFontSize, Clamp(11 * uiScale, 10, 12));
            __mainWindow.CardIconFontSize = Math.Min(__mainWindow.CardIconFontSize, Clamp(22 * uiScale, 18, 23));
            __mainWindow.CardIconBoxSize = Math.Min(__mainWindow.CardIconBoxSize, Clamp(48 * uiScale, 40, 50));
            __mainWindow.CardTitleMaxHeight = Math.Min(__mainWindow.CardTitleMaxHeight, Clamp(44 * uiScale, 34, 46));
            __mainWindow.CardSubtitleMaxHeight = Math.Min(__mainWindow.CardSubtitleMaxHeight, Clamp(32 * uiScale, 24, 34));
        }
        // These assignments run last and replace both the earlier values and any compact shrink.
        // The GridLength is rebuilt because it holds its own copy of the column width.
        if (gridOrderingCardMaterial)
        {
            __mainWindow.CardIconFontSize = Clamp(22 * uiScale, 18, 23);
            __mainWindow.CardIconBoxSize = Clamp(44 * uiScale, 38, 46);
            __mainWindow.CardIconColumnWidth = Clamp(54 * uiScale, 48, 58);
            __mainWindow.CardIconColumnGridLength = new System.Windows.GridLength(__mainWindow.CardIconColumnWidth);
            __mainWindow.CardTitleMaxHeight = Clamp(44 * uiScale, 34, 46);
            __mainWindow.CardSubtitleMaxHeight = Clamp(32 * uiScale, 25, 34);
        }
        // Reached only after every metric is written; the early-return path above never calls it.
        __mainWindow.CompleteShellLayoutRefresh(refreshKey);
        // Reports the column count that was actually applied, which may differ from the requested
        // one.
        PerformanceTrace.Write("ui-layout", "RefreshLayoutMetrics",
            System.Diagnostics.Stopwatch.GetElapsedTime(metricStopwatch).TotalMilliseconds,
            "ok", $"screen={__mainWindow.currentScreen};width={width:0};height={height:0};cards={__mainWindow.Cards.Count};columns={__mainWindow.cardColumns}");
    }
}

// Suppresses duplicate property notifications while a coordinated UI command owns the batch.
public sealed class ShellPropertyChangeTracker
{
    /// <summary>
    /// Last emitted value for each property name. Cleared on Invalidate or on a context change, and
    /// keyed by name only, not by source object.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, object> propertySnapshot
        = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Reflection lookups cached by name for the tracker's lifetime, including null for names with
    /// no matching property; Invalidate leaves this cache intact.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, System.Reflection.PropertyInfo> propertyInfo
        = new(System.StringComparer.Ordinal);
    /// <summary>
    /// Nesting depth of Begin calls; IsActive is true while it is positive.
    /// </summary>
    private int depth;
    private string contextKey = string.Empty;
    public bool IsActive => depth > 0;

    /// <summary>
    /// Returns true only for the call that moves depth from 0 to 1. A new context key, even on a
    /// nested call, drops all snapshots first, so values cached under one context never suppress
    /// notifications under another.
    /// </summary>
    public bool Begin(string nextContextKey)
    {
        var outermost = depth == 0;
        if (!System.String.Equals(contextKey, nextContextKey, System.StringComparison.Ordinal))
        {
            Invalidate();
            contextKey = nextContextKey;
        }
        depth++;
        return outermost;
    }

    /// <summary>
    /// Depth stops at zero, so an unmatched End returns true without error.
    /// </summary>
    public bool End()
    {
        depth = System.Math.Max(0, depth - 1);
        return depth == 0;
    }

    public void Invalidate() => propertySnapshot.Clear();

    /// <summary>
    /// The first sighting of a name always emits, and a repeat of an equal simple value returns
    /// false. Any case that cannot be judged emits.
    /// </summary>
    public bool ShouldEmit(object source, string propertyName)
    {
        if (System.String.IsNullOrWhiteSpace(propertyName))
        {
            // A null or empty signal invalidates every binding on the MVVM object.
            return true;
        }

        if (!propertyInfo.TryGetValue(propertyName, out var property))
        {
            property = source.GetType().GetProperty(
                propertyName,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance);
            propertyInfo[propertyName] = property;
        }
        // Unknown names and indexers cannot be read without arguments, so they always emit.
        if (property is null || property.GetIndexParameters().Length > 0)
        {
            return true;
        }

        object value;
        try
        {
            // A getter that throws is treated as a change instead of passing the exception to the
            // caller.
            value = property.GetValue(source);
        }
        catch
        {
            return true;
        }

        // Only values whose equality reflects their content are cached; other objects could change
        // internally while still comparing equal, so they always emit.
        if (!IsStableValue(value))
        {
            return true;
        }

        // Object.Equals compares boxed values by content, so 1.5 matches a later 1.5, but an int
        // and a long of the same number do not match.
        if (propertySnapshot.TryGetValue(propertyName, out var cached) && System.Object.Equals(cached, value))
        {
            return false;
        }

        // Stored before returning true, so the next equal value for this name is suppressed.
        propertySnapshot[propertyName] = value;
        return true;
    }

    /// <summary>
    /// Enums match through their System.Enum base. Brush values compare by reference, because
    /// DependencyObject seals Equals, so only the same brush instance is treated as a repeat.
    /// </summary>
    private static bool IsStableValue(object value)
        => value is null || value is string or bool or byte or sbyte or short or ushort or int or uint or long
            or ulong or float or double or decimal or char or System.DateTime or System.DateTimeOffset
            or System.TimeSpan or System.Guid or System.Enum or System.Windows.Media.Brush or System.Windows.GridLength;
}
