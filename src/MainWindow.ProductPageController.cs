/*
 * Builds and pages the card grid for the product selection screens of the main window: oil,
 * filter, generic service products, and a staged wiper-blade flow. PrepareProductPage stores the
 * screen's context and product list in the window's productPage* fields and resets the page index
 * and search text. RenderCurrentProductPage reads that state back on every redraw. It joins
 * leading cards, search-filtered products and trailing cards into one list, slices one page from
 * it, and adds pagination or an empty-state card. The predicates pick the stage that applies
 * (wiper brand chooser, position chooser, bottled-oil group or drilldown), the count helpers
 * report totals for search, and the rest build single ActionCard values with their titles, prices
 * and icons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using MediaBrush = System.Windows.Media.Brush;

namespace MelreVo;

internal static partial class ProductPageController
{
    /// <summary>
    /// Builds a plain navigation card from its arguments; the window parameter only makes it
    /// callable as an extension, and no window state is read.
    /// </summary>
    internal static ActionCard MenuCard(
    this MainWindow __mainWindow,
    string id,
    string title,
    string subtitle,
    string meta,
    MediaBrush accent,
    string icon) =>
    new()
    {
        Id = id,
        Title = title,
        Subtitle = subtitle,
        Meta = meta,
        Accent = accent,
        Icon = icon
    };

    /// <summary>
    /// Meta text and ToggleState come from the same flag, so "ON" is always paired with true and
    /// "OFF" with false.
    /// </summary>
    internal static ActionCard SettingsToggleCard(
    this MainWindow __mainWindow,
    string id,
    string title,
    string subtitle,
    bool enabled,
    MediaBrush accent,
    string icon) =>
    new()
    {
        Id = id,
        Title = title,
        Subtitle = subtitle,
        Meta = enabled ? "ON" : "OFF",
        Accent = accent,
        Icon = icon,
        IsSettingsToggle = true,
        ToggleState = enabled
    };

    /// <summary>
    /// Appends Previous and Next cards after the cards already in the grid; pageIndex is zero-based
    /// while the page numbers in the labels are one-based.
    /// </summary>
    internal static void AddPaginationCards(
    this MainWindow __mainWindow,
    string previousId,
    string nextId,
    int pageIndex,
    int totalPages,
    string meta,
    MediaBrush previousAccent,
    MediaBrush nextAccent)
    {
        // With one page or none there is nowhere to navigate, so no cards are added.
        if (totalPages <= 1)
        {
            return;
        }

        var hasPrevious = pageIndex > 0;
        var hasNext = pageIndex < totalPages - 1;
        // The layout policy picks the slots from the current card count and the column count, so
        // the navigation lands where that policy places it; any slot name other than previous or
        // next becomes a spacer card.
        foreach (var slot in ResponsiveLayoutPolicy.PaginationSlots(
            __mainWindow.Cards.Count,
            __mainWindow.CardColumns,
            hasPrevious,
            hasNext))
        {
            // Each label names its target page: at pageIndex 1 of 3 pages, Previous reads "Page 1
            // of 3" and Next reads "Page 3 of 3".
            __mainWindow.Cards.Add(slot switch
            {
                "previous" => MenuCard(
                    __mainWindow,
                    previousId,
                    "Previous",
                    $"Page {pageIndex} of {totalPages}",
                    meta,
                    previousAccent,
                    "\uE72B"),
                "next" => MenuCard(
                    __mainWindow,
                    nextId,
                    "Next",
                    $"Page {pageIndex + 2} of {totalPages}",
                    meta,
                    nextAccent,
                    "\uE72A"),
                _ => ProductNavigationPolicy.PaginationSpacerCard()
            });
        }
    }

    /// <summary>
    /// Entry point for opening a product screen. Every later redraw reads back the fields set here,
    /// so all of them are assigned before the render call at the end.
    /// </summary>
    internal static void PrepareProductPage(this MainWindow __mainWindow, 
        string screen,
        string header,
        string title,
        string subtitle,
        string itemId,
        IReadOnlyList<ProductSummary> products,
        int columns,
        string category = "")
    {
        __mainWindow.productPageScreen = screen;
        __mainWindow.productPageHeader = header;
        __mainWindow.productPageTitle = title;
        __mainWindow.productPageSubtitle = subtitle;
        __mainWindow.productPageItemId = itemId;
        __mainWindow.productPageCategory = category;
        __mainWindow.productPageColumns = columns;
        // A new product list always starts on the first page with an empty search, because the
        // filters read ProductPageSearchText during the render below.
        __mainWindow.productPageIndex = 0;
        __mainWindow.productPageSearchText = "";
        // Raised after the backing field changes so that a search box bound to the property clears
        // to match.
        __mainWindow.OnPropertyChanged(nameof(MainWindow.ProductPageSearchText));
        // The products are copied into the window's own list, so later changes to the caller's
        // collection do not change paging.
        __mainWindow.productPageProducts.Clear();
        __mainWindow.productPageProducts.AddRange(products);
        ((__mainWindow)).RenderCurrentProductPage();
    }

    /// <summary>
    /// Redraws the current page from the stored productPage* state. It is called from
    /// PrepareProductPage and can be called again to repaint the same page without resetting index
    /// or search.
    /// </summary>
    internal static void RenderCurrentProductPage(this MainWindow __mainWindow, bool resetFocus = true, bool showImmediately = false)
    {
        // Showing the page immediately is the full refresh that resetFocus also asks for.
        resetFocus |= showImmediately;
        // The wiper stages are checked first, brand chooser before position chooser. Either one
        // replaces the product grid with fixed choice cards and returns before any paging.
        if (((__mainWindow)).IsWiperBrandChooser())
        {
            ((__mainWindow)).RenderWiperBrandChooser(resetFocus);
            return;
        }

        if (((__mainWindow)).IsWiperPositionChooser())
        {
            ((__mainWindow)).RenderWiperPositionChooser(resetFocus);
            return;
        }

        __mainWindow.currentScreen = __mainWindow.productPageScreen;
        __mainWindow.HeaderTitle = __mainWindow.productPageHeader;
        // The title and subtitle are replaced for the bottled-oil drilldown and for the wiper
        // product stage; otherwise the stored title and subtitle are shown.
        __mainWindow.ScreenTitle = ((__mainWindow)).IsBottledOilProductDrilldown()
            ? "Bottled Oil · " + MainWindow.FirstNonBlank(__mainWindow.selectedViscosity, "Selected viscosity")
            : ((__mainWindow)).IsWiperPositionProductStage()
            ? ServiceCatalogPolicy.WiperPositionLabel(__mainWindow.selectedWiperPosition) + " wiper blades"
            : __mainWindow.productPageTitle;
        __mainWindow.ScreenSubtitle = ((__mainWindow)).IsBottledOilProductDrilldown()
            ? "Choose the actual brand and product. Each card keeps its configured per-quart or package-plus-extra price."
            : ((__mainWindow)).IsWiperPositionProductStage()
            ? "Choose the preferred-brand fitment, or use the vehicle specification length when no preferred blade is mapped."
            : __mainWindow.productPageSubtitle;
        __mainWindow.showInput = true;
        __mainWindow.showInvoice = true;
        __mainWindow.CardColumns = __mainWindow.productPageColumns;
        __mainWindow.Cards.Clear();

        // Page size is computed after CardColumns is set above, since it depends on the column
        // count and on the window's current size.
        var pageSize = ((__mainWindow)).ProductPageSize();
        var leadingCards = ((__mainWindow)).BuildProductPageLeadingCards();
        var trailingCards = ((__mainWindow)).BuildProductPageTrailingCards();
        var matchingProducts = ((__mainWindow)).FilteredProductPageProducts();
        // Leading and trailing cards are paged together with the products, so the Custom Item card
        // takes a slot on the first page and the creation cards fall on the last page.
        var pageCards = new List<ActionCard>(leadingCards.Count + matchingProducts.Count + trailingCards.Count);
        pageCards.AddRange(leadingCards);
        // Custom service nodes get their own card shape at every stage. In the wiper product stage
        // other products use the wiper card, and all remaining ones use ProductCard. Its title
        // becomes the brand, or the name when the brand is blank, only in the grouped oil view
        // outside the drilldown.
        pageCards.AddRange(matchingProducts.Select(product =>
            !string.IsNullOrWhiteSpace(product.CustomServiceNodeType)
                ? CustomServiceNodeCard(__mainWindow, product)
                : ((__mainWindow)).IsWiperPositionProductStage()
                    ? WiperProductCard(__mainWindow, product)
                    : ProductCard(
                        __mainWindow,
                        __mainWindow.productPageItemId,
                        product,
                        product.InStock ? __mainWindow.green : __mainWindow.orange,
                        ((__mainWindow)).UsesBottledOilProductGroup() && !((__mainWindow)).IsBottledOilProductDrilldown()
                            ? MainWindow.FirstNonBlank(product.Brand, product.Name)
                            : null)));
        pageCards.AddRange(trailingCards);

        var productCount = pageCards.Count;
        // Example: 23 cards with a page size of 9 give ceil(2.56) = 3 pages. An empty list still
        // counts as one page, so the clamp below never sets a negative index.
        var pageCount = Math.Max(1, (int)Math.Ceiling(productCount / (double)pageSize));
        // A narrower search or a smaller window can leave the stored index past the end; it is
        // pulled back to the last page instead of showing an empty one.
        if (__mainWindow.productPageIndex >= pageCount)
        {
            __mainWindow.productPageIndex = pageCount - 1;
        }

        // At index 2 with a page size of 9 the slice starts at card 18 and takes the remaining 5
        // of 23.
        var start = __mainWindow.productPageIndex * pageSize;
        foreach (var card in pageCards.Skip(start).Take(pageSize))
        {
            __mainWindow.Cards.Add(card);
        }

        // The empty-state card appears only when there are no leading or trailing cards either,
        // because productCount counts every card in the list and not only products.
        if (productCount == 0)
        {
            __mainWindow.Cards.Add(InfoCard(
                __mainWindow,
                "empty",
                "No matching products",
                "Try another service or use the advanced web flow.",
                "Empty",
                __mainWindow.orange,
                "\uE946"));
        }
        else
        {
            ((__mainWindow)).AddPaginationCards(
                "product-page-prev",
                "product-page-next",
                __mainWindow.productPageIndex,
                pageCount,
                "Products",
                __mainWindow.blue,
                __mainWindow.blue);
        }

        // A focus reset goes through RefreshShell(true); otherwise only the service catalog area
        // is refreshed.
        if (resetFocus)
        {
            __mainWindow.RefreshShell(true);
        }
        else
        {
            ((__mainWindow)).RefreshServiceCatalog();
        }
    }

    /// <summary>
    /// True only on the generic service screen when the stored category normalizes to wiper_blade;
    /// the oil and filter screens never qualify.
    /// </summary>
    internal static bool IsWiperProductPage(this MainWindow __mainWindow)
    {
        return string.Equals(__mainWindow.productPageScreen, "service-products", StringComparison.Ordinal)
            && string.Equals(
                MainWindow.NormalizeServiceCategory(__mainWindow.productPageCategory),
                "wiper_blade",
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Brand-line grouping is turned on only for one business, matched by its trimmed name ignoring
    /// case, and only on the wiper page.
    /// </summary>
    internal static bool SupportsJalberelWiperBrandGroups(this MainWindow __mainWindow)
    {
        return ((__mainWindow)).IsWiperProductPage()
            && string.Equals(
                __mainWindow.currentBusinessName.Trim(),
                "JALBEREL QUICK LUBE",
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The brand chooser shows while grouping applies and no brand group has been picked yet.
    /// </summary>
    internal static bool IsWiperBrandChooser(this MainWindow __mainWindow)
    {
        return ((__mainWindow)).SupportsJalberelWiperBrandGroups()
            && string.IsNullOrWhiteSpace(__mainWindow.selectedWiperBrandGroup);
    }

    /// <summary>
    /// The position chooser comes after the brand stage. It applies once no brand choice is
    /// pending, or grouping is off, and while no position is selected.
    /// </summary>
    internal static bool IsWiperPositionChooser(this MainWindow __mainWindow)
    {
        return ((__mainWindow)).IsWiperProductPage()
            && !((__mainWindow)).IsWiperBrandChooser()
            && string.IsNullOrWhiteSpace(__mainWindow.selectedWiperPosition);
    }

    /// <summary>
    /// The product stage applies as soon as a position is set on the wiper page.
    /// RenderCurrentProductPage tests both chooser stages before it reaches this check.
    /// </summary>
    internal static bool IsWiperPositionProductStage(this MainWindow __mainWindow)
    {
        return ((__mainWindow)).IsWiperProductPage()
            && !string.IsNullOrWhiteSpace(__mainWindow.selectedWiperPosition);
    }

    /// <summary>
    /// Replaces the grid with three fixed brand-line cards in three columns, with no pagination and
    /// with the search input hidden.
    /// </summary>
    internal static void RenderWiperBrandChooser(this MainWindow __mainWindow, bool resetFocus)
    {
        __mainWindow.currentScreen = __mainWindow.productPageScreen;
        __mainWindow.HeaderTitle = __mainWindow.productPageHeader;
        __mainWindow.ScreenTitle = "Choose wiper blade line";
        __mainWindow.ScreenSubtitle = "Flex and Conventional are Jalberel-only size-based products. Existing catalog blades remain available.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = true;
        __mainWindow.CardColumns = 3;
        __mainWindow.Cards.Clear();
        __mainWindow.Cards.Add(WiperBrandCard(__mainWindow, "flex", "Flex", "Flexible beam-style blade by vehicle size", __mainWindow.red));
        __mainWindow.Cards.Add(WiperBrandCard(__mainWindow, "conventional", "Conventional", "Traditional blade by vehicle size", __mainWindow.orange));
        __mainWindow.Cards.Add(WiperBrandCard(__mainWindow, "existing", "Existing Brands", "Use the store's existing preferred-brand catalog", __mainWindow.blue));
        if (resetFocus) __mainWindow.RefreshShell(true); else ((__mainWindow)).RefreshServiceCatalog();
    }

    /// <summary>
    /// All brand cards share the Id "wiper-brand", and only the Payload tells which line was
    /// chosen. The match count runs over every product on the page. With 0 matches the subtitle
    /// gains a pricing-setup note and Meta reads "0 FITMENTS". With exactly 1 it reads "1 FITMENT".
    /// </summary>
    internal static ActionCard WiperBrandCard(this MainWindow __mainWindow, string group, string title, string subtitle, System.Windows.Media.Brush accent) =>
        new()
        {
            Id = "wiper-brand",
            Title = title,
            Subtitle = __mainWindow.productPageProducts.Count(product => ProductNavigationPolicy.ProductMatchesWiperBrandGroup(product, group)) > 0
                ? subtitle
                : subtitle + " · pricing setup needed",
            Meta = __mainWindow.productPageProducts.Count(product => ProductNavigationPolicy.ProductMatchesWiperBrandGroup(product, group)) == 1
                ? "1 FITMENT"
                : $"{__mainWindow.productPageProducts.Count(product => ProductNavigationPolicy.ProductMatchesWiperBrandGroup(product, group))} FITMENTS",
            Accent = accent,
            Icon = ServiceIconPresentation.ServiceIcon("wiper_blade"),
            IconFontFamily = "Segoe MDL2 Assets",
            IconGeometry = ServiceIconPresentation.ServiceIconGeometry("wiper_blade"),
            Payload = group
        };


    /// <summary>
    /// Follows the same pattern as the brand chooser: three fixed position cards in driver,
    /// passenger, rear order, with no input box and no paging.
    /// </summary>
    internal static void RenderWiperPositionChooser(this MainWindow __mainWindow, bool resetFocus)
    {
        __mainWindow.currentScreen = __mainWindow.productPageScreen;
        __mainWindow.HeaderTitle = __mainWindow.productPageHeader;
        __mainWindow.ScreenTitle = "Choose wiper position";
        __mainWindow.ScreenSubtitle = "Select Driver, Passenger, or Rear first.";
        __mainWindow.showInput = false;
        __mainWindow.showInvoice = true;
        __mainWindow.CardColumns = 3;
        __mainWindow.Cards.Clear();
        foreach (var position in new[] { "driver", "passenger", "rear" })
        {
            __mainWindow.Cards.Add(WiperPositionCard(__mainWindow, position));
        }

        if (resetFocus) __mainWindow.RefreshShell(true); else ((__mainWindow)).RefreshServiceCatalog();
    }

    /// <summary>
    /// Summarizes what exists for one position, limited to the chosen brand line when grouping
    /// applies.
    /// </summary>
    internal static ActionCard WiperPositionCard(this MainWindow __mainWindow, string position)
    {
        var candidates = __mainWindow.productPageProducts
            .Where(product =>
                !((__mainWindow)).SupportsJalberelWiperBrandGroups()
                || ProductNavigationPolicy.ProductMatchesWiperBrandGroup(product, __mainWindow.selectedWiperBrandGroup))
            .Where(product => string.Equals(
                ServiceCatalogPolicy.WiperPosition(product),
                position,
                StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Ids starting with wiper-spec- are the entries that WiperProductCard shows as vehicle
        // specification lengths. They are left out of the fitment count but still add their
        // lengths.
        var fitmentCount = candidates.Count(product => !product.Id.StartsWith("wiper-spec-", StringComparison.OrdinalIgnoreCase));
        // Lengths are deduplicated and sorted as numbers before formatting, so products at 22, 18
        // and 22 inches give "Length 18" / 22"". The invariant culture keeps the decimal point the
        // same on every machine locale.
        var lengths = candidates
            .Select(ServiceCatalogPolicy.WiperLengthInches)
            .Where(length => length.HasValue)
            .Select(length => length!.Value)
            .Distinct()
            .OrderBy(length => length)
            .Select(length => length.ToString(CultureInfo.InvariantCulture) + "\"")
            .ToArray();
        var lengthLabel = lengths.Length == 0 ? "Length not found" : "Length " + string.Join(" / ", lengths);
        // Brand fitments come first in the subtitle. With none, a known length is shown as a
        // vehicle specification, and with neither the card says nothing is mapped.
        var subtitle = fitmentCount > 0
            ? ProductNavigationPolicy.CompactJoin(lengthLabel, fitmentCount == 1 ? "1 preferred-brand fitment" : $"{fitmentCount} preferred-brand fitments")
            : lengths.Length > 0
                ? ProductNavigationPolicy.CompactJoin(lengthLabel, "Vehicle specification")
                : "No mapped blade or vehicle specification found";
        var label = ServiceCatalogPolicy.WiperPositionLabel(position);
        // The rear position uses the orange accent and both front positions use red; Payload
        // carries the raw position key for the handler.
        return new ActionCard
        {
            Id = "wiper-position",
            Title = label,
            Subtitle = subtitle,
            Meta = label.ToUpperInvariant(),
            Accent = position == "rear" ? __mainWindow.orange : __mainWindow.red,
            Icon = ServiceIconPresentation.ServiceIcon("wiper_blade"),
            IconFontFamily = "Segoe MDL2 Assets",
            IconGeometry = ServiceIconPresentation.ServiceIconGeometry("wiper_blade"),
            Payload = position
        };
    }

    /// <summary>
    /// Search applies on the oil and filter product screens. On service products it applies only
    /// after the wiper chooser stages, whose fixed cards are not filtered.
    /// </summary>
    internal static bool IsProductPageSearchScreen(this MainWindow __mainWindow)
    {
        return __mainWindow.currentScreen is "oil-products" or "filter-products" ||
               (__mainWindow.currentScreen == "service-products"
                && !((__mainWindow)).IsWiperBrandChooser()
                && !((__mainWindow)).IsWiperPositionChooser());
    }

    /// <summary>
    /// Grouping applies only on the oil product page, and only when the navigation policy agrees
    /// given the oil selection sequence and whether an oil choice already exists.
    /// </summary>
    internal static bool UsesBottledOilProductGroup(this MainWindow __mainWindow)
    {
        return ((__mainWindow)).IsOilProductPage()
            && ProductNavigationPolicy.ShouldGroupBottledOilProducts(
                __mainWindow.oilSelectionSequence,
                __mainWindow.selectedOilChoice is not null);
    }

    /// <summary>
    /// The drilldown flag has effect only while grouping applies and is ignored outside the grouped
    /// view.
    /// </summary>
    internal static bool IsBottledOilProductDrilldown(this MainWindow __mainWindow)
    {
        return ((__mainWindow)).UsesBottledOilProductGroup() && __mainWindow.bottledOilProductDrilldown;
    }

    /// <summary>
    /// Gives the base product set before any search. Products are kept by section membership, then
    /// by brand line and by wiper position when those stages apply. The order puts verified
    /// fitments first, then in-stock items, then brand and name alphabetically ignoring case.
    /// </summary>
    internal static IReadOnlyList<ProductSummary> AvailableProductPageProducts(this MainWindow __mainWindow)
    {
        return __mainWindow.productPageProducts
            .Where(product => ServiceCatalogPolicy.ProductBelongsToServiceSection(
                __mainWindow.productPageCategory,
                product))
            .Where(product =>
                !((__mainWindow)).SupportsJalberelWiperBrandGroups()
                || ProductNavigationPolicy.ProductMatchesWiperBrandGroup(product, __mainWindow.selectedWiperBrandGroup))
            .Where(product => !((__mainWindow)).IsWiperPositionProductStage()
                || string.Equals(
                    ServiceCatalogPolicy.WiperPosition(product),
                    __mainWindow.selectedWiperPosition,
                    StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(product => product.FitmentVerified)
            .ThenByDescending(product => product.InStock)
            .ThenBy(product => product.Brand, StringComparer.OrdinalIgnoreCase)
            .ThenBy(product => product.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Bottled products are all available products that are not bulk. Their search uses terms built
    /// by the navigation policy instead of the plain space split used elsewhere.
    /// </summary>
    internal static IReadOnlyList<ProductSummary> MatchingBottledOilGroupProducts(this MainWindow __mainWindow)
    {
        var availableBottledProducts = ((__mainWindow)).AvailableProductPageProducts()
            .Where(product => OilSupplyTypePolicy.FromProduct(product) != "bulk")
            .ToArray();
        var terms = ProductNavigationPolicy.BottledOilProductSearchTerms(((__mainWindow)).ProductPageSearchText);
        // With no terms every bottled product matches.
        return terms.Count == 0
            ? availableBottledProducts
            : availableBottledProducts.Where(product => ProductMatchesSearchTerms(product, terms)).ToArray();
    }

    /// <summary>
    /// Product source for pages without bottled grouping: the available products narrowed by the
    /// space-separated search.
    /// </summary>
    internal static IReadOnlyList<ProductSummary> MatchingProductPageProducts(this MainWindow __mainWindow)
    {
        return ((__mainWindow)).AvailableProductPageProducts()
            .Where(product => ((__mainWindow)).MatchesProductPageSearch(product))
            .ToArray();
    }

    /// <summary>
    /// In the grouped oil view the bulk products stay as direct tiles beside the Bottled Oil group.
    /// </summary>
    internal static IReadOnlyList<ProductSummary> MatchingDirectOilBrandProducts(this MainWindow __mainWindow)
    {
        return ((__mainWindow)).AvailableProductPageProducts()
            .Where(product => OilSupplyTypePolicy.FromProduct(product) == "bulk")
            .Where(product => ((__mainWindow)).MatchesProductPageSearch(product))
            .ToArray();
    }

    /// <summary>
    /// Oil type entries come from a separate collection and skip the section and wiper filters, so
    /// only the search narrows them.
    /// </summary>
    internal static IReadOnlyList<ProductSummary> FilteredOilTypeProducts(this MainWindow __mainWindow)
    {
        return __mainWindow.oilTypeProducts
            .Where(product => ((__mainWindow)).MatchesProductPageSearch(product))
            .ToArray();
    }

    /// <summary>
    /// Picks the product source by view. Ungrouped pages use all matching products, the grouped
    /// view shows only bulk products directly, and the drilldown shows only bottled ones.
    /// </summary>
    internal static IReadOnlyList<ProductSummary> FilteredProductPageProducts(this MainWindow __mainWindow)
    {
        if (!((__mainWindow)).UsesBottledOilProductGroup())
        {
            return ((__mainWindow)).MatchingProductPageProducts();
        }

        return ((__mainWindow)).IsBottledOilProductDrilldown()
            ? ((__mainWindow)).MatchingBottledOilGroupProducts()
            : ((__mainWindow)).MatchingDirectOilBrandProducts();
    }

    /// <summary>
    /// Total for the search count, measured in tiles visible with an empty search rather than in
    /// raw products.
    /// </summary>
    internal static int ProductPageSearchTotalCount(this MainWindow __mainWindow)
    {
        if (((__mainWindow)).IsBottledOilProductDrilldown())
        {
            return ((__mainWindow)).AvailableProductPageProducts().Count(product => OilSupplyTypePolicy.FromProduct(product) != "bulk");
        }

        if (!((__mainWindow)).UsesBottledOilProductGroup())
        {
            // Outside grouping the raw stored product count is used, before section or wiper
            // filtering, plus the oil type entries on the oil page.
            return __mainWindow.productPageProducts.Count + (((__mainWindow)).IsOilProductPage() ? __mainWindow.oilTypeProducts.Count : 0);
        }

        // In the grouped view all bottled products collapse into one tile. For example, 2 oil
        // types, 3 bulk products and 5 bottled ones count as 2 + 3 + 1 = 6.
        var availableDirectProducts = ((__mainWindow)).AvailableProductPageProducts();
        var bulkCount = availableDirectProducts.Count(product => OilSupplyTypePolicy.FromProduct(product) == "bulk");
        var groupTileCount = availableDirectProducts.Any(product => OilSupplyTypePolicy.FromProduct(product) != "bulk")
            ? 1
            : 0;
        return __mainWindow.oilTypeProducts.Count + bulkCount + groupTileCount;
    }

    /// <summary>
    /// Filtered count that pairs with the total above, built from the same sources with the search
    /// applied.
    /// </summary>
    internal static int ProductPageSearchFilteredCount(this MainWindow __mainWindow)
    {
        if (((__mainWindow)).IsBottledOilProductDrilldown())
        {
            return ((__mainWindow)).MatchingBottledOilGroupProducts().Count;
        }

        if (!((__mainWindow)).UsesBottledOilProductGroup())
        {
            return ((__mainWindow)).FilteredProductPageProducts().Count + (((__mainWindow)).IsOilProductPage() ? ((__mainWindow)).FilteredOilTypeProducts().Count : 0);
        }

        // The group tile adds 1 while any bottled product matches the search, which is the same
        // condition under which BuildProductPageLeadingCards adds the group card.
        return ((__mainWindow)).FilteredOilTypeProducts().Count
            + ((__mainWindow)).MatchingDirectOilBrandProducts().Count
            + (((__mainWindow)).MatchingBottledOilGroupProducts().Count > 0 ? 1 : 0);
    }

    /// <summary>
    /// Terms are split on single spaces with empty entries dropped. A blank search therefore gives
    /// no terms, and every product matches.
    /// </summary>
    internal static bool MatchesProductPageSearch(this MainWindow __mainWindow, ProductSummary product)
    {
        var terms = __mainWindow.ProductPageSearchText.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return ProductMatchesSearchTerms(product, terms);
    }

    /// <summary>
    /// A product matches only if every term appears somewhere in its joined fields, ignoring case;
    /// the terms "5w" and "30" both match a viscosity of 5W-30. Null fields join as empty text.
    /// Terms from the space split contain no spaces, so they cannot match across the space that
    /// joins two fields.
    /// </summary>
    internal static bool ProductMatchesSearchTerms(ProductSummary product, IReadOnlyList<string> terms)
    {
        var searchable = string.Join(" ",
            product.Id,
            product.Name,
            product.Brand,
            product.PartNumber,
            product.Position,
            product.Length,
            product.Detail,
            product.Meta,
            product.Viscosity,
            product.Category,
            product.PricingDetail);
        return terms.All(term => searchable.Contains(term, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Both the screen and the item id must match exactly; filter pages and the generic service
    /// page never count as the oil page.
    /// </summary>
    internal static bool IsOilProductPage(this MainWindow __mainWindow)
    {
        return string.Equals(__mainWindow.productPageScreen, "oil-products", StringComparison.Ordinal) &&
               string.Equals(__mainWindow.productPageItemId, "oil-product", StringComparison.Ordinal);
    }

    /// <summary>
    /// Gives the same card total that RenderCurrentProductPage pages over, counted before
    /// pagination or empty-state cards are added.
    /// </summary>
    internal static int ProductVirtualItemCount(this MainWindow __mainWindow)
    {
        return ((__mainWindow)).BuildProductPageLeadingCards().Count
            + ((__mainWindow)).FilteredProductPageProducts().Count
            + ((__mainWindow)).BuildProductPageTrailingCards().Count;
    }

    /// <summary>
    /// Add Product is offered only to pricing admins on the generic service screen, for a
    /// recognized service category other than engine_oil.
    /// </summary>
    internal static bool CanCreateProductFromCurrentService(this MainWindow __mainWindow)
    {
        return MainMenuQuickSaleController.IsPricingAdminUser(__mainWindow) &&
               string.Equals(__mainWindow.productPageScreen, "service-products", StringComparison.Ordinal) &&
               !string.Equals(__mainWindow.productPageCategory, "engine_oil", StringComparison.OrdinalIgnoreCase) &&
               ProductNavigationPolicy.IsServiceCategoryId(__mainWindow.productPageCategory);
    }

    /// <summary>
    /// Create Item needs an admin or manager role, a page opened from a custom service category,
    /// and a category that is not blank.
    /// </summary>
    internal static bool CanCreateCustomServiceEntry(this MainWindow __mainWindow)
    {
        return __mainWindow.currentUserRole is "admin" or "manager" &&
               __mainWindow.productPageCustomServiceCategory &&
               string.Equals(__mainWindow.productPageScreen, "service-products", StringComparison.Ordinal) &&
               !string.IsNullOrWhiteSpace(__mainWindow.productPageCategory);
    }

    /// <summary>
    /// Builds the cards shown before the products, in this order: Custom Item, the
    /// customer-provided card on oil or filter screens, the oil type cards, and then the bottled
    /// oil group card. The drilldown returns none, so only bottled products fill that view.
    /// </summary>
    internal static IReadOnlyList<ActionCard> BuildProductPageLeadingCards(this MainWindow __mainWindow)
    {
        if (((__mainWindow)).IsBottledOilProductDrilldown())
        {
            return Array.Empty<ActionCard>();
        }

        var cards = new List<ActionCard>
        {
            ((__mainWindow)).MenuCard(
                "custom-invoice-item",
                "Custom Item",
                "Add a one-time line under " + __mainWindow.productPageHeader + ". It is saved only on this invoice.",
                "One-time",
                __mainWindow.purple,
                "\uE710")
        };

        // If no customer-provided charge has been loaded, a fallback product from the navigation
        // policy is used, so the card appears on these screens either way.
        if (string.Equals(__mainWindow.productPageScreen, "oil-products", StringComparison.Ordinal))
        {
            cards.Add(((__mainWindow)).ProductCard(
                "customer-provided-oil",
                __mainWindow.customerProvidedOilCharge ?? ProductNavigationPolicy.CustomerProvidedChargeFallback(true),
                __mainWindow.green));
        }
        else if (string.Equals(__mainWindow.productPageScreen, "filter-products", StringComparison.Ordinal))
        {
            cards.Add(((__mainWindow)).ProductCard(
                "customer-provided-filter",
                __mainWindow.customerProvidedFilterCharge ?? ProductNavigationPolicy.CustomerProvidedChargeFallback(false),
                __mainWindow.green));
        }
        if (((__mainWindow)).IsOilProductPage())
        {
            // Oil type cards use the search-filtered list, so a search can hide them.
            cards.AddRange(((__mainWindow)).BuildOilTypeCards(((__mainWindow)).FilteredOilTypeProducts()));
        }

        if (((__mainWindow)).UsesBottledOilProductGroup())
        {
            var bottledOilProducts = ((__mainWindow)).MatchingBottledOilGroupProducts();
            // The group card is skipped when no bottled product matches, so an empty group is
            // never offered.
            if (bottledOilProducts.Count > 0)
            {
                cards.Add(((__mainWindow)).BottledOilGroupCard(bottledOilProducts));
            }
        }

        return cards;
    }

    /// <summary>
    /// Builds the single tile that stands for all matching bottled products.
    /// </summary>
    internal static ActionCard BottledOilGroupCard(this MainWindow __mainWindow, IReadOnlyList<ProductSummary> products)
    {
        // Brands are trimmed, blank ones are skipped, and the rest are compared ignoring case, so
        // " Brand A" and "brand a" count once. With no brands at all the wording counts choices
        // instead.
        var brandCount = products.Select(product => (product.Brand ?? "").Trim()).Where(brand => brand.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        var availability = brandCount > 0
            ? brandCount == 1 ? "1 brand available" : $"{brandCount} brands available"
            : products.Count == 1 ? "1 choice available" : $"{products.Count} choices available";
        // Only configured products priced per quart or as package plus extra count as priced; any
        // other product makes the card say that setup is needed.
        var pricedProducts = products.Where(product =>
                product.PriceConfigured &&
                (OrderWorkflowMath.IsBasePlusExtraPricingMode(product.PricingMode) ||
                 string.Equals(product.PricingMode, "per_quart", StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        var hasPackagePricing = pricedProducts.Any(product => OrderWorkflowMath.IsBasePlusExtraPricingMode(product.PricingMode));
        var hasPerQuartPricing = pricedProducts.Any(product => string.Equals(product.PricingMode, "per_quart", StringComparison.OrdinalIgnoreCase));
        var pricingModel = pricedProducts.Length == 0
            ? "Prices need setup"
            : hasPackagePricing && hasPerQuartPricing
                ? "Per-quart and package + extra pricing"
                : hasPackagePricing
                    ? "Package + extra pricing"
                    : "Per-quart pricing";
        // Example: three products, two configured per quart and one not, give "Per-quart pricing ·
        // some prices need setup".
        if (pricedProducts.Length > 0 && pricedProducts.Length < products.Count)
        {
            pricingModel += " · some prices need setup";
        }

        return new ActionCard
        {
            Id = "bottled-oil",
            Title = "Bottled Oil",
            Subtitle = ProductNavigationPolicy.CompactJoin(availability, pricingModel, "Select to compare"),
            Meta = products.Count == 1 ? "1 choice" : $"{products.Count} choices",
            Accent = __mainWindow.orange,
            Icon = "💧",
            IconFontFamily = "Segoe UI Emoji"
        };
    }

    /// <summary>
    /// Fetches the owner service charge product for customer-supplied oil or filter. Any exception,
    /// including cancellation through the window's lifetime token, makes it return null.
    /// </summary>
    internal static async Task<ProductSummary?> LoadCustomerProvidedChargeAsync(this MainWindow __mainWindow, string category)
    {
        try
        {
            // The fleet account is set on the api before the request so that the returned price
            // uses it; null is passed when no fleet account is selected.
            __mainWindow.api.SetPricingFleetAccount(__mainWindow.selectedFleetAccount?.Id);
            // ConfigureAwait(true) resumes on the captured context, which is the UI thread when
            // called from the window, so the window state can be touched after the await.
            var products = await __mainWindow.api.GetServiceProductsAsync(
                category,
                __mainWindow.selectedVehicle?.Id,
                __mainWindow.lifetime.Token).ConfigureAwait(true);
            // Only a product whose category equals the requested one, ignoring case, is returned;
            // otherwise the result is null.
            return products.FirstOrDefault(product => string.Equals(
                product.Category,
                category,
                StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Adds one invoice line for oil or a filter that the customer supplies, then moves the flow on
    /// to the next step.
    /// </summary>
    internal static async Task AddCustomerProvidedServiceAsync(this MainWindow __mainWindow, ActionCard card, bool isOil = false, bool oil = false)
    {
        // oil is the card router's name for isOil.
        isOil |= oil;
        // A card without a product payload uses the fallback charge, and a negative price is
        // raised to zero.
        var serviceProduct = card.Payload as ProductSummary ?? ProductNavigationPolicy.CustomerProvidedChargeFallback(isOil);
        var ownerCharge = Math.Max(0m, serviceProduct.Price);
        // Adds quantity 1 at the owner charge. The viscosity is recorded only for oil, and
        // "Manual" appears in the title when none is selected.
        await __mainWindow.AddInvoiceLineAsync(
            isOil
                ? "Customer Provided Oil · " + MainWindow.FirstNonBlank(
                    __mainWindow.selectedViscosity,
                    "Manual")
                : "Customer Provided Oil Filter",
            1,
            ownerCharge,
            isOil ? "oil" : "oil_filter",
            serviceProduct.Taxable,
            $"Customer supplies {(isOil ? "engine oil" : "oil filter")} · owner service charge {ownerCharge:C} · no inventory used",
            isOil ? "customer-provided-oil" : "customer-provided-filter",
            productReference: serviceProduct.Id,
            viscosity: isOil ? __mainWindow.selectedViscosity : "");
        // After oil the flow goes on to filter selection. After a filter, quick sale starts
        // payment; otherwise the flow returns to service selection.
        if (isOil)
        {
            await __mainWindow.LoadFilterProductsAsync("customer-provided-oil");
        }
        else if (__mainWindow.isQuickSaleFlow)
        {
            await __mainWindow.BeginPaymentAsync();
        }
        else
        {
            __mainWindow.ShowServiceSelection();
        }
    }


    /// <summary>
    /// Manager and admin creation cards are placed after the products, so paging puts them on the
    /// last page.
    /// </summary>
    internal static IReadOnlyList<ActionCard> BuildProductPageTrailingCards(this MainWindow __mainWindow)
    {
        var cards = new List<ActionCard>();
        if (((__mainWindow)).CanCreateCustomServiceEntry())
        {
            cards.Add(((__mainWindow)).MenuCard(
                "custom-service-create",
                "Create Item",
                "Create an item or another parent inside " + __mainWindow.productPageHeader +
                ". Available only at this location.",
                "Manager",
                __mainWindow.green,
                "\uE710"));
        }

        if (((__mainWindow)).CanCreateProductFromCurrentService())
        {
            cards.Add(((__mainWindow)).MenuCard(
                "service-product-create",
                "Add Product",
                "Create a " + __mainWindow.productPageHeader +
                " product for this location without leaving the order.",
                "Admin",
                __mainWindow.purple,
                "\uE710"));
        }

        return cards;
    }

    /// <summary>
    /// Parent nodes get the parent id, the blue accent and no direct-item flag. Every other node
    /// type becomes a direct item that carries its own price, tax flag and name-prompt setting.
    /// </summary>
    internal static ActionCard CustomServiceNodeCard(this MainWindow __mainWindow, ProductSummary node)
    {
        var parent = string.Equals(node.CustomServiceNodeType, "parent", StringComparison.OrdinalIgnoreCase);
        return new ActionCard
        {
            Id = parent ? "custom-service-parent" : "custom-service-item",
            Title = node.Name,
            DefaultTitle = node.Name,
            Subtitle = node.Detail,
            Meta = node.Meta,
            Accent = parent ? __mainWindow.blue : __mainWindow.green,
            Icon = parent ? "\uE8B7" : "\uE8D4",
            CustomServiceCategory = true,
            DirectCustomItem = !parent,
            PromptForCustomName = node.PromptForCustomName,
            DirectItemPrice = node.Price,
            DirectItemTaxable = node.Taxable,
            Payload = node
        };
    }

    /// <summary>
    /// Has the same display fields as a parent node card but is keyed by the node's category id
    /// instead of a fixed action id.
    /// </summary>
    internal static ActionCard CustomServiceCategoryCard(this MainWindow __mainWindow, ProductSummary node)
    {
        return new ActionCard
        {
            Id = node.CustomServiceCategoryId,
            Title = node.Name,
            DefaultTitle = node.Name,
            Subtitle = node.Detail,
            Meta = node.Meta,
            Accent = __mainWindow.blue,
            Icon = "\uE8B7",
            CustomServiceCategory = true,
            Payload = node
        };
    }

    /// <summary>
    /// Direct-item version of CustomServiceCategoryCard, also keyed by the category id and carrying
    /// price, tax flag and name prompt.
    /// </summary>
    internal static ActionCard ConfiguredCustomServiceCard(this MainWindow __mainWindow, ProductSummary node)
    {
        return new ActionCard
        {
            Id = node.CustomServiceCategoryId,
            Title = node.Name,
            DefaultTitle = node.Name,
            Subtitle = node.Detail,
            Meta = node.Meta,
            Accent = __mainWindow.green,
            Icon = "\uE8D4",
            CustomServiceCategory = true,
            DirectCustomItem = true,
            PromptForCustomName = node.PromptForCustomName,
            DirectItemPrice = node.Price,
            DirectItemTaxable = node.Taxable,
            Payload = node
        };
    }

    /// <summary>
    /// Without an argument all stored oil types are used; BuildProductPageLeadingCards passes the
    /// search-filtered list.
    /// </summary>
    internal static IReadOnlyList<ActionCard> BuildOilTypeCards(this MainWindow __mainWindow, IReadOnlyList<ProductSummary>? products = null)
    {
        return (products ?? __mainWindow.oilTypeProducts)
            .Select(product =>
            {
                var type = product.Name;
                // Selection compares type names ignoring case, and a selected type shows
                // "Selected" in Meta in place of its own meta text.
                var selected = string.Equals(type, __mainWindow.selectedOilType, StringComparison.OrdinalIgnoreCase);
                // Price text is added only when the detail lacks it. A priced type gains its
                // currency price per quart unless the detail already has "/ qt". An unpriced type
                // gains "Price needed" once.
                var price = product.Price > 0
                    ? product.Detail.Contains("/ qt", StringComparison.OrdinalIgnoreCase)
                        ? product.Detail
                        : ProductNavigationPolicy.CompactJoin(product.Detail, product.Price.ToString("C") + " / qt")
                    : product.Detail.Contains("Price needed", StringComparison.OrdinalIgnoreCase)
                        ? product.Detail
                        : ProductNavigationPolicy.CompactJoin(product.Detail, "Price needed");
                return new ActionCard
                {
                    Id = "oil-type",
                    Title = type,
                    Subtitle = price,
                    Meta = selected ? "Selected" : product.Meta,
                    Accent = __mainWindow.blue,
                    Icon = selected ? "\uE73E" : "\uE9CE",
                    Payload = product,
                    IsSelected = selected
                };
            })
            .ToArray();
    }

    /// <summary>
    /// Returns the number of cards per page for RenderCurrentProductPage.
    /// </summary>
    internal static int ProductPageSize(this MainWindow __mainWindow)
    {
        // The one-screen service context always pages by 10, whatever the window size.
        if (__mainWindow.ModernOneScreenServiceContextActive)
        {
            return 10;
        }

        var columns = Math.Max(1, __mainWindow.CardColumns);
        var visibleRows = ((__mainWindow)).EstimateVisibleCardRows(112);
        // The row estimate is capped at 4 and one row is dropped. With 3 columns, 4 visible rows
        // give 3 × 3 = 9 cards. With 1 visible row the Max keeps one row, so 3 cards.
        var usableRows = Math.Max(1, Math.Min(visibleRows, 4) - 1);
        // The page is never smaller than one full row of columns.
        return Math.Max(columns, columns * usableRows);
    }

    /// <summary>
    /// Estimates how many card rows fit the window height: between 1 and 4 below 620 pixels,
    /// between 2 and 4 at 620 or taller.
    /// </summary>
    internal static int EstimateVisibleCardRows(this MainWindow __mainWindow, double targetCardHeight)
    {
        // Before layout the actual size is 0, so the requested Width and Height are used instead.
        var height = __mainWindow.ActualHeight > 0 ? __mainWindow.ActualHeight : __mainWindow.Height;
        var width = __mainWindow.ActualWidth > 0 ? __mainWindow.ActualWidth : __mainWindow.Width;
        // Scale is relative to a 1600×900 design size and kept between 0.62 and 1.05; a 1280×720
        // window gives 0.8.
        var scale = Math.Clamp(Math.Min(width / 1600d, height / 900d), 0.62d, 1.05d);
        var layout = ResponsiveLayoutPolicy.ResponsiveShell(width, height);
        var footerHeight = layout.FooterHeight;
        var headerHeight = __mainWindow.HeaderOperationsStripVisibility == Visibility.Visible
            ? layout.HeaderHeight + (layout.CompactHeight ? 56 : 64)
            : layout.HeaderHeight;
        var inputChrome = __mainWindow.showInput ? (__mainWindow.InputHeight + 20) : 0;
        // The reserved height is the header, the footer, two fixed bands sized by compact height,
        // and the input area when it is shown.
        var reservedChrome = headerHeight +
                             footerHeight +
                             (layout.CompactHeight ? 70 : 82) +
                             (layout.CompactHeight ? 78 : 92) +
                             inputChrome;
        var minimumCardRows = height < 620d ? 1 : 2;
        var maximumCardRows = 4;
        // A floor of 150 or 240 pixels keeps the estimate usable when the reserved chrome is
        // larger than the window.
        var availableCardHeight = Math.Max(height < 620d ? 150d : 240d, height - reservedChrome);
        // With a target of 112 at scale 0.8, a row is max(88, 89.6) + 11.2 = 100.8 pixels, so 400
        // pixels of space give floor(3.97) = 3 rows.
        var rowHeight = Math.Max(88d, targetCardHeight * scale) + (14 * scale);
        return Math.Clamp((int)Math.Floor(availableCardHeight / rowHeight), minimumCardRows, maximumCardRows);
    }

    /// <summary>
    /// Builds a product tile whose subtitle joins detail, price and stock text without repeating
    /// what the detail or meta already says.
    /// </summary>
    internal static ActionCard ProductCard(this MainWindow __mainWindow, string id, ProductSummary product, System.Windows.Media.Brush accent, string? titleOverride = null)
    {
        // Filter and generic service tiles ignore the accent passed in and color by fitment
        // verification instead.
        var filterCatalogCard = id is "filter-product" or "service-product";
        var visualAccent = filterCatalogCard
            ? product.FitmentVerified ? __mainWindow.green : __mainWindow.slate
            : accent;
        var icon = id == "oil-product"
            ? "💧"
            : filterCatalogCard
                ? product.FitmentVerified ? "\uE73E" : "\uE897"
                : product.InStock ? "\uE73E" : "\uE8C8";
        // A zero price reads "FREE" only when the pricing policy says it is configured; otherwise
        // it is shown as needing a price.
        var hasConfiguredZeroPrice = product.Price == 0 && ProductPricePolicy.IsConfigured(product);
        var price = hasConfiguredZeroPrice
            ? "FREE"
            : product.Price > 0
                ? product.Price.ToString("C")
                : id == "oil-product"
                    ? "Price needed: metric or per qt"
                    : "Price needed";
        // Pricing tiles show the quantity with up to two decimals, so 3.5 reads "3.5 on hand";
        // other tiles only say whether the product is in stock.
        var stockState = id == "pricing-product"
            ? $"{product.StockQuantity:0.##} on hand"
            : product.InStock ? "In stock" : "Not in stock";
        var detailText = product.Detail ?? "";
        var metaText = product.Meta ?? "";
        // When a fitment vehicle is known, filter tiles drop the upgrade surcharge phrase from
        // detail and meta, then trim separators left at the ends.
        if (id == "filter-product" && ((__mainWindow)).ProductFitmentVehicleId().HasValue)
        {
            detailText = Regex.Replace(detailText, @"oil\s+filter\s+upgrade(?:\s+surcharge)?", "", RegexOptions.IgnoreCase)
                .Trim(' ', '·', '-', '/');
            metaText = Regex.Replace(metaText, @"oil\s+filter\s+upgrade(?:\s+surcharge)?", "", RegexOptions.IgnoreCase)
                .Trim(' ', '·', '-', '/');
        }

        var compactParts = new List<string>();
        if (!string.IsNullOrWhiteSpace(detailText))
        {
            compactParts.Add(detailText);
        }

        // A price is added only if the detail does not already include it or a per-quart price. An
        // unpriced product adds the needed-price text unless the detail already has it.
        if (product.Price > 0 || hasConfiguredZeroPrice)
        {
            if (!detailText.Contains(price, StringComparison.OrdinalIgnoreCase) &&
                !detailText.Contains("/ qt", StringComparison.OrdinalIgnoreCase))
            {
                compactParts.Add(price);
            }
        }
        else if (!detailText.Contains("Price needed", StringComparison.OrdinalIgnoreCase))
        {
            compactParts.Add(price);
        }

        // Stock text is skipped when either the detail or the meta already contains it.
        if (!detailText.Contains(stockState, StringComparison.OrdinalIgnoreCase) &&
            !metaText.Contains(stockState, StringComparison.OrdinalIgnoreCase))
        {
            compactParts.Add(stockState);
        }

        // The parts reach CompactJoin in the order detail, price, stock, each one only if it was
        // added above.
        var subtitle = ProductNavigationPolicy.CompactJoin(compactParts.ToArray());

        return new ActionCard
        {
            Id = id,
            Title = string.IsNullOrWhiteSpace(titleOverride) ? product.Name : titleOverride,
            Subtitle = subtitle,
            Meta = metaText,
            Accent = visualAccent,
            Icon = icon,
            IconFontFamily = id == "oil-product" ? "Segoe UI Emoji" : "Segoe MDL2 Assets",
            Payload = product
        };
    }

    /// <summary>
    /// Builds a wiper tile for the selected position; verified fitments get green and the check
    /// icon, others get slate.
    /// </summary>
    internal static ActionCard WiperProductCard(this MainWindow __mainWindow, ProductSummary product)
    {
        var position = ((__mainWindow)).selectedWiperPosition;
        var label = ServiceCatalogPolicy.WiperPositionLabel(position);
        var length = ServiceCatalogPolicy.WiperLengthInches(product);
        var lengthLabel = length.HasValue
            ? length.Value.ToString(CultureInfo.InvariantCulture) + "\""
            : "Length not found";
        // Specification-only entries are those with the wiper-spec- id prefix, or with neither
        // brand nor part number. Their title is built from length and position instead of the
        // product name.
        var specificationOnly = product.Id.StartsWith("wiper-spec-", StringComparison.OrdinalIgnoreCase) ||
            (string.IsNullOrWhiteSpace(product.Brand) && string.IsNullOrWhiteSpace(product.PartNumber));
        var title = specificationOnly
            ? lengthLabel + " " + label + " Wiper"
            : ProductNavigationPolicy.CompactJoin(product.Name, length.HasValue ? lengthLabel : "");
        // Unlike ProductCard, any price that is not above zero reads FREE whenever pricing is
        // configured, and PRICE NEEDED otherwise.
        var priceLabel = product.Price > 0
            ? product.Price.ToString("C")
            : ProductPricePolicy.IsConfigured(product)
                ? "FREE"
                : "PRICE NEEDED";
        // The card uses the page's item id, the same id regular product tiles on this page get,
        // with the product in Payload.
        return new ActionCard
        {
            Id = __mainWindow.productPageItemId,
            Title = title,
            Subtitle = specificationOnly ? "Vehicle specification length" : label + " blade",
            Meta = priceLabel,
            Accent = product.FitmentVerified ? __mainWindow.green : __mainWindow.slate,
            Icon = product.FitmentVerified ? "\uE73E" : "\uE897",
            IconFontFamily = "Segoe MDL2 Assets",
            Payload = product
        };
    }

    /// <summary>
    /// A viscosity is weather matched only if its normalized form is not blank and is in the active
    /// set, compared ignoring case. Matched cards are selected, green, and lead with the weather
    /// label.
    /// </summary>
    internal static ActionCard ViscosityCard(this MainWindow __mainWindow, ProductSummary product, string actionId = "oil-viscosity")
    {
        var normalizedViscosity = ProductNavigationPolicy.NormalizeViscosity(product.Name);
        var activeViscosities = ((__mainWindow)).ActiveOilWeatherMatchViscosities();
        var isWeatherMatched = normalizedViscosity.Length > 0 &&
            activeViscosities.Contains(normalizedViscosity, StringComparer.OrdinalIgnoreCase);
        var weatherLabel = __mainWindow.oilExtremeWeatherSelected
            ? "EXTREME WEATHER MATCH"
            : "NORMAL WEATHER MATCH";
        // Quarts print with up to two decimals, so 5.7 gives "Spec qty 5.7 qt"; zero or less reads
        // as not found.
        var quantityLabel = __mainWindow.selectedQuarts > 0
            ? $"Spec qty {__mainWindow.selectedQuarts:0.##} qt"
            : "Spec qty not found";
        var subtitle = isWeatherMatched
            ? ProductNavigationPolicy.CompactJoin(weatherLabel, quantityLabel, product.Detail, product.InStock ? "In stock" : "Catalog")
            : ProductNavigationPolicy.CompactJoin(quantityLabel, product.Detail, product.InStock ? "In stock" : "Catalog");
        return new ActionCard
        {
            Id = actionId,
            Title = product.Name,
            Subtitle = subtitle,
            Meta = isWeatherMatched
                ? __mainWindow.oilExtremeWeatherSelected
                    ? "EXTREME"
                    : "NORMAL"
                : product.Meta,
            Accent = isWeatherMatched ? __mainWindow.green : __mainWindow.slate,
            Icon = "💧",
            IconFontFamily = "Segoe UI Emoji",
            Payload = product,
            IsSelected = isWeatherMatched
        };
    }

    /// <summary>
    /// Chooses accent and icon from keywords in the lowercased method and type. Checks run in order
    /// and the first hit wins, so "cash card" is styled as cash and "charge card" as card. Methods
    /// that match nothing get slate.
    /// </summary>
    internal static (MediaBrush Accent, string Icon) PaymentMethodVisual(this MainWindow __mainWindow, string method, string methodType)
    {
        var searchText = (method + " " + methodType).ToLowerInvariant();
        if (searchText.Contains("cash"))
        {
            return (__mainWindow.orange, "\uEAFD");
        }

        if (searchText.Contains("card") || searchText.Contains("credit") || searchText.Contains("debit") || searchText.Contains("valor"))
        {
            return (__mainWindow.blue, "\uE8C7");
        }

        if (searchText.Contains("fleet") || searchText.Contains("account") || searchText.Contains("charge"))
        {
            return (__mainWindow.purple, "\uE77B");
        }

        if (searchText.Contains("check") || searchText.Contains("cheque"))
        {
            return (__mainWindow.green, "\uE73E");
        }

        return (__mainWindow.slate, "\uE8C7");
    }

    internal static ActionCard InfoCard(this MainWindow __mainWindow, string id, string title, string subtitle, string meta, MediaBrush accent, string icon = "\uE946")
    {
        return new ActionCard
        {
            Id = id,
            Title = title,
            Subtitle = subtitle,
            Meta = meta,
            Accent = accent,
            Icon = icon
        };
    }

    /// <summary>
    /// The invoice panel shows only on screens the policy allows, and only when an order exists (id
    /// above zero) or lines are already present. A null order id counts as no order.
    /// </summary>
    internal static void ApplyInvoiceVisibilityPolicy(this MainWindow __mainWindow)
    {
        __mainWindow.showInvoice = ProductNavigationPolicy.ShouldShowInvoiceForScreen(__mainWindow.currentScreen) && (((__mainWindow)).activeOrderId is > 0 || __mainWindow.InvoiceLines.Count > 0);
    }
}
