/*
 * Keeps an in-memory price book and answers the client interface's catalog and settings calls from
 * it. The price book holds products, service categories, oil pricing rules, preferred brand codes
 * and store settings. Reads filter and project these lists on every call, so each answer reflects
 * the latest change. Oil reads also pass through Oils, which lays any active matching pricing rule
 * over the stored price. Every price book mutation ends in CatalogChanged, but the workflow, print
 * and report switches do not call it. Category lookups trim and ignore case, product ids must
 * match exactly, and a missing id throws InvalidOperationException before anything changes.
 */
namespace MelreVo;

/// <summary>
/// The price book, oil and filter catalog and the store settings of the in-process back office.
/// It opens with a small price book (five service categories, a few oils, filters and services)
/// that the price book screens then change like any other.
/// </summary>
public sealed partial class MockTechApiClient : ITechApiClient
{
    /// <summary>
    /// The navigation text is the compact join of brand and viscosity, so an unbranded product with
    /// no grade, such as the coolant flush, gets empty navigation text. PriceConfigured is true
    /// only for a price above zero, so a service entry saved at 0 counts as unpriced until a price
    /// save sets the flag.
    /// </summary>
    private static ProductSummary Product(string id, string name, string category, decimal price, string brand = "", string viscosity = "", string oilType = "") =>
        new(id, name, ProductNavigationPolicy.CompactJoin(brand, viscosity), "", price, true, false)
        {
            Category = category,
            Brand = brand,
            Viscosity = viscosity,
            OilType = oilType,
            PriceConfigured = price > 0m,
            PriceBookCanDelete = true
        };

    /// <summary>
    /// Products point to a category by its id string. The ids "engine_oil" and "oil_filter" are not
    /// in the categories list; those products are reached through the oil and filter methods, not
    /// the service category screens.
    /// </summary>
    private readonly List<ProductSummary> catalog =
    [
        Product("oil-5w30-conventional", "5W-30 Conventional", "engine_oil", 6.99m, "House", "5W-30", "Conventional"),
        Product("oil-5w20-blend", "5W-20 Synthetic Blend", "engine_oil", 8.49m, "House", "5W-20", "Synthetic Blend"),
        Product("oil-0w20-synthetic", "0W-20 Full Synthetic", "engine_oil", 10.99m, "House", "0W-20", "Full Synthetic"),
        Product("filter-oil", "Oil Filter", "oil_filter", 9.99m, "House"),
        Product("filter-engine-air", "Engine Air Filter", "engine_air_filter", 24.99m, "House"),
        Product("filter-cabin-air", "Cabin Air Filter", "cabin_air_filter", 29.99m, "House"),
        Product("wiper-22", "Wiper Blade 22 in", "wiper_blade", 19.99m, "House"),
        Product("coolant-flush", "Coolant Flush", "coolant_flush", 129.99m)
    ];

    /// <summary>
    /// One service category of the price book. A custom category or entry made in the price book
    /// has a parent id when it is nested.
    /// </summary>
    private sealed class MockCategory
    {
        /// <summary>
        /// Set once when the category is made; every lookup and move finds the category by it.
        /// </summary>
        public required string Id { get; init; }
        public required string Title { get; set; }
        /// <summary>
        /// When not blank, this replaces Title on the cards. Title stays the default title.
        /// </summary>
        public string DisplayName { get; set; } = "";
        /// <summary>
        /// Init-only, so saving an existing entry with another parent leaves the nesting as it was
        /// created.
        /// </summary>
        public string ParentId { get; init; } = "";
        /// <summary>
        /// Only a custom category can be deleted outright when disabled and never sold.
        /// </summary>
        public bool Custom { get; init; }
        /// <summary>
        /// Hides the category from the service screens only; the price book still lists it.
        /// </summary>
        public bool Hidden { get; set; }
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Splits the categories into the two views that MovePriceBookCategoryAsync reorders
        /// separately.
        /// </summary>
        public bool SetupHidden { get; set; }
        public string IconKey { get; set; } = "";
        /// <summary>
        /// Written by service charge saves and by parent price book entries, and shown on the card
        /// as the direct item price.
        /// </summary>
        public decimal DirectPrice { get; set; }
        public bool DirectTaxable { get; set; } = true;
    }

    /// <summary>
    /// List order is display order on every card list. MovePriceBookCategoryAsync reorders by
    /// swapping entries in this list.
    /// </summary>
    private readonly List<MockCategory> categories =
    [
        new() { Id = "oil_change", Title = "Oil Change" },
        new() { Id = "engine_air_filter", Title = "Engine Air Filter" },
        new() { Id = "cabin_air_filter", Title = "Cabin Air Filter" },
        new() { Id = "wiper_blade", Title = "Wiper Blades" },
        new() { Id = "coolant_flush", Title = "Coolant Flush" }
    ];

    /// <summary>
    /// Oils takes the first active rule whose key matches, so if two rules share a key, list order
    /// decides which one prices the oil.
    /// </summary>
    private readonly List<OilPricingRuleSummary> oilPricingRules = [];
    /// <summary>
    /// Upper-case letters and digits, at most three. Empty means the filter list is not narrowed.
    /// </summary>
    private string[] preferredBrandCodes = [];
    private string[] preferredOilBrandCodes = [];
    /// <summary>
    /// Starts at 1 and grows by one on each CatalogChanged.
    /// </summary>
    private int catalogRevision = 1;
    private bool oneScreenOrder;
    private bool showCustomSticker;
    /// <summary>
    /// Receipts print automatically from the start; stickers do not.
    /// </summary>
    private bool autoPrintReceipt = true;
    private bool autoPrintSticker;
    /// <summary>
    /// Stored as the trimmed text it was given, with no check of its content.
    /// </summary>
    private string oilSelectionSequence = "";
    private ReportCostSettings reportCostSettings = new(0m, false, "");
    /// <summary>
    /// Null until the design is first read or saved.
    /// </summary>
    private StickerDesignSettings? stickerDesign;

    /// <summary>
    /// A null category is treated as empty text. The method throws rather than returning null, so
    /// callers that mutate fail before touching any state.
    /// </summary>
    private MockCategory FindCategory(string category) =>
        categories.FirstOrDefault(row => string.Equals(row.Id, (category ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("The service category was not found.");

    /// <summary>
    /// A price book change makes the screens drop their cached catalog answers.
    /// </summary>
    private void CatalogChanged()
    {
        // Bumped before the cache notice goes out, so the revision already counts the change when
        // the notice is sent.
        catalogRevision++;
        CacheChanged("service_products", "price_book");
    }

    /// <summary>
    /// A nested card is titled with the parent's Title (not its display name), then " › ", then the
    /// child's shown name. For example, child "Diesel" under "oil_change" gives "Oil Change ›
    /// Diesel". FindCategory throws when ParentId names no category, so a nested entry needs its
    /// parent present for any card list to build.
    /// </summary>
    private ActionCard CategoryCard(MockCategory category) =>
        new()
        {
            Id = category.Id,
            Title = string.IsNullOrWhiteSpace(category.ParentId)
                ? FirstText(category.DisplayName, category.Title)
                : FindCategory(category.ParentId).Title + " › " + FirstText(category.DisplayName, category.Title),
            DefaultTitle = category.Title,
            DisplayNameOverride = category.DisplayName,
            CustomServiceCategory = category.Custom,
            DirectItemPrice = category.DirectPrice,
            DirectItemTaxable = category.DirectTaxable,
            PriceBookVisibilityKey = category.Id,
            PriceBookIconKey = category.IconKey,
            HiddenFromPriceBookSetup = category.SetupHidden,
            Enabled = category.Enabled
        };

    /// <summary>
    /// Service screens get only enabled categories that are not hidden. The price book list just
    /// below keeps every row.
    /// </summary>
    public Task<IReadOnlyList<ActionCard>> GetServiceCategoriesAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<ActionCard>>(categories.Where(category => category.Enabled && !category.Hidden).Select(CategoryCard).ToArray());

    /// <summary>
    /// Lists every row in list order, including disabled, hidden and setup-hidden ones, so the
    /// price book can switch them back.
    /// </summary>
    public Task<IReadOnlyList<ActionCard>> GetPriceBookCategoriesAsync(CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<ActionCard>>(categories.Select(CategoryCard).ToArray());

    /// <summary>
    /// Matches a product on either its Category or its custom service category id. Both comparisons
    /// trim the request and ignore case, and a null request matches only products whose field is
    /// empty.
    /// </summary>
    private IEnumerable<ProductSummary> InCategory(string category) =>
        catalog.Where(product => string.Equals(product.Category, (category ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(product.CustomServiceCategoryId, (category ?? "").Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The vehicle id does not narrow the list here, and each call returns a new array.
    /// </summary>
    public Task<IReadOnlyList<ProductSummary>> GetServiceProductsAsync(string category, int? vehicleId, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<ProductSummary>>(InCategory(category).ToArray());

    /// <summary>
    /// Same list as the service screens: the price book view passes no vehicle.
    /// </summary>
    public Task<IReadOnlyList<ProductSummary>> GetPriceBookServiceProductsAsync(string category, CancellationToken cancellationToken) =>
        GetServiceProductsAsync(category, null, cancellationToken);

    /// <summary>
    /// Oils priced by their active oil pricing rule when one matches brand, type and viscosity;
    /// otherwise by their price book price.
    /// </summary>
    private IEnumerable<ProductSummary> Oils(string? viscosity)
    {
        // An empty normalized grade keeps every oil; otherwise only oils whose stored viscosity
        // equals it, ignoring case.
        var normalized = ProductNavigationPolicy.NormalizeViscosity(viscosity);
        // The product is matched to a rule by OilRuleKey on both sides, so spacing, punctuation
        // and case in brand and type do not matter. A per_quart rule replaces Price with its
        // per-quart price. For example, a rule for the 0W-20 Full Synthetic at 12.49 turns 10.99
        // into 12.49. A base_plus_extra rule adds its base and extra figures but keeps the stored
        // Price, so the grade and type lists compare those oils by stored price. Both kinds lock
        // the price and carry the rule's tax flag, and the stored product is left unchanged.
        return InCategory("engine_oil")
            .Where(product => normalized.Length == 0 || string.Equals(product.Viscosity, normalized, StringComparison.OrdinalIgnoreCase))
            .Select(product => oilPricingRules.FirstOrDefault(rule => rule.Active
                    && OilRuleKey(rule.BrandCode, rule.OilType, rule.Viscosity) == OilRuleKey(product.Brand, product.OilType, product.Viscosity)) is { } rule
                ? rule.PricingMode == "base_plus_extra"
                    ? product with { PricingMode = rule.PricingMode, PricingDetail = rule.PriceDisplay, BaseQuarts = rule.BaseQuarts, BasePrice = rule.BasePrice, ExtraQuartPrice = rule.ExtraQuartPrice, Taxable = rule.Taxable, PriceLocked = true }
                    : product with { Price = rule.PerQuartPrice, PricingMode = "per_quart", PricingDetail = rule.PriceDisplay, Taxable = rule.Taxable, PriceLocked = true }
                : product);
    }

    /// <summary>
    /// One card per grade, at the lowest per-quart price of that grade.
    /// </summary>
    public Task<IReadOnlyList<ProductSummary>> GetOilViscositiesAsync(decimal? quarts, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<ProductSummary>>(Oils(null)
            .Where(product => product.Viscosity.Length > 0)
            .GroupBy(product => product.Viscosity, StringComparer.OrdinalIgnoreCase)
            .Select(grade => grade.MinBy(product => product.Price)! with { Id = "viscosity-" + grade.Key, Name = grade.Key })
            .ToArray());

    /// <summary>
    /// One card per oil type and grade, at the lowest per-quart price.
    /// </summary>
    public Task<IReadOnlyList<ProductSummary>> GetOilTypeProductsAsync(string viscosity, decimal? quarts, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<ProductSummary>>(Oils(viscosity)
            .GroupBy(product => (product.OilType, product.Viscosity))
            .Select(type => type.MinBy(product => product.Price)! with { Id = "type-" + type.Key.OilType + "-" + type.Key.Viscosity, Name = type.Key.OilType })
            .ToArray());

    /// <summary>
    /// An empty viscosity keeps every grade, so there is one card per oil type and grade pair
    /// across the whole oil list.
    /// </summary>
    public Task<IReadOnlyList<ProductSummary>> GetOilTypeChoiceProductsAsync(decimal? quarts, CancellationToken cancellationToken) =>
        GetOilTypeProductsAsync("", quarts, cancellationToken);

    /// <summary>
    /// A blank oil type returns every card. Otherwise only cards whose type equals the trimmed
    /// request, ignoring case, are kept.
    /// </summary>
    public async Task<IReadOnlyList<ProductSummary>> GetOilTypeChoiceProductsAsync(decimal? quarts, string oilType, CancellationToken cancellationToken) =>
        (await GetOilTypeProductsAsync("", quarts, cancellationToken))
            .Where(product => string.IsNullOrWhiteSpace(oilType) || string.Equals(product.OilType, oilType.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToArray();

    /// <summary>
    /// The quarts value does not change the prices listed here. Rules are applied through Oils.
    /// </summary>
    public Task<IReadOnlyList<ProductSummary>> GetOilProductsAsync(string viscosity, decimal? quarts, CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<ProductSummary>>(Oils(viscosity).ToArray());

    /// <summary>
    /// The vehicle id is dropped and the answer is the same as without it.
    /// </summary>
    public Task<IReadOnlyList<ProductSummary>> GetOilProductsAsync(string viscosity, decimal? quarts, int? vehicleId, CancellationToken cancellationToken) =>
        GetOilProductsAsync(viscosity, quarts, cancellationToken);

    /// <summary>
    /// Without allBrands only the preferred brands are listed, when any are chosen.
    /// </summary>
    public Task<IReadOnlyList<ProductSummary>> GetFilterProductsAsync(string viscosity, int? vehicleId, CancellationToken cancellationToken, bool allBrands = false, bool fast = true) =>
        Task.FromResult<IReadOnlyList<ProductSummary>>(InCategory("oil_filter")
            .Where(product => allBrands || preferredBrandCodes.Length == 0 || preferredBrandCodes.Contains(BrandCode(product.Brand)))
            .ToArray());

    /// <summary>
    /// A blank or null query lists the whole catalog, service charges and custom services included.
    /// </summary>
    public Task<IReadOnlyList<ProductSummary>> SearchPricingProductsAsync(string query, CancellationToken cancellationToken)
    {
        // Trimmed once, so surrounding spaces in the query never stop a match on name, brand or
        // part number.
        var text = (query ?? "").Trim();
        return Task.FromResult<IReadOnlyList<ProductSummary>>(catalog
            .Where(product => text.Length == 0 || Has(product.Name, text) || Has(product.Brand, text) || Has(product.PartNumber, text))
            .ToArray());
    }

    /// <summary>
    /// The "price_book_service_charges" stage lists every saved service charge, whatever category
    /// is asked for.
    /// </summary>
    public Task<IReadOnlyList<ProductSummary>> BrowsePricingCatalogAsync(string stage, string category, string viscosity, string brand, string query, CancellationToken cancellationToken)
    {
        // The stage is compared exactly, case included. Charges are found by the id prefix that
        // SavePriceBookServiceChargesAsync gives them.
        if (stage == "price_book_service_charges")
        {
            return Task.FromResult<IReadOnlyList<ProductSummary>>(catalog.Where(product => product.Id.StartsWith("service_charge:", StringComparison.Ordinal)).ToArray());
        }

        // Every other stage value is handled the same way. Each blank filter is skipped, and
        // brand, grade and category compare trimmed text without normalizing viscosity or coding
        // brand, so "5w30" does not match "5W-30" here.
        var text = (query ?? "").Trim();
        return Task.FromResult<IReadOnlyList<ProductSummary>>(catalog
            .Where(product => string.IsNullOrWhiteSpace(category) || string.Equals(product.Category, category.Trim(), StringComparison.OrdinalIgnoreCase))
            .Where(product => string.IsNullOrWhiteSpace(viscosity) || string.Equals(product.Viscosity, viscosity.Trim(), StringComparison.OrdinalIgnoreCase))
            .Where(product => string.IsNullOrWhiteSpace(brand) || string.Equals(product.Brand, brand.Trim(), StringComparison.OrdinalIgnoreCase))
            .Where(product => text.Length == 0 || Has(product.Name, text) || Has(product.PartNumber, text))
            .ToArray());
    }

    public Task<ProductSummary> CreatePricingProductAsync(string category, string categoryName, string viscosity, string brand, string partNumber, string description, decimal price, string sourceContext, int? vehicleId, CancellationToken cancellationToken)
    {
        // The name falls back from the description, to the brand joined with the part number, to
        // the category name. When all of them give nothing, the method throws before an id is
        // drawn.
        var name = FirstText(description, JoinName(brand, partNumber), categoryName);
        if (name.Length == 0)
        {
            throw new InvalidOperationException("Enter the product description.");
        }

        // The id takes the next number after "product-", and the grade is normalized as in Oils.
        // No oil type is set, so in Oils only a rule whose oil type has no letters or digits can
        // price a product created here.
        var product = Product("product-" + NextId(), name, (category ?? "").Trim(), price, (brand ?? "").Trim(), ProductNavigationPolicy.NormalizeViscosity(viscosity)) with
        {
            PartNumber = (partNumber ?? "").Trim()
        };
        // Appended at the end, so it lists after the seeded products.
        catalog.Add(product);
        CatalogChanged();
        return Task.FromResult(product);
    }

    /// <summary>
    /// Replaces the record at the same index, so list order is kept. The product id must match
    /// exactly, and an unknown id throws before CatalogChanged. The record returned is the one now
    /// stored.
    /// </summary>
    private ProductSummary SaveProduct(string productId, Func<ProductSummary, ProductSummary> change)
    {
        var index = catalog.FindIndex(product => product.Id == productId);
        if (index < 0)
        {
            throw new InvalidOperationException("The product was not found.");
        }

        catalog[index] = change(catalog[index]);
        CatalogChanged();
        return catalog[index];
    }

    /// <summary>
    /// InStock follows the quantity: 0 or less marks the product out of stock. PriceConfigured
    /// turns true even for a zero price, and a null pricing mode is stored as empty text.
    /// </summary>
    public Task<ProductSummary> SaveProductPriceAsync(string productId, decimal unitPrice, decimal stockQuantity, bool taxable, bool priceLocked, string pricingMode, decimal? baseQuarts, decimal? basePrice, decimal? extraQuartPrice, CancellationToken cancellationToken) =>
        Task.FromResult(SaveProduct(productId, product => product with
        {
            Price = unitPrice,
            StockQuantity = stockQuantity,
            InStock = stockQuantity > 0m,
            Taxable = taxable,
            PriceLocked = priceLocked,
            PriceConfigured = true,
            PricingMode = pricingMode ?? "",
            BaseQuarts = baseQuarts,
            BasePrice = basePrice,
            ExtraQuartPrice = extraQuartPrice
        }));

    /// <summary>
    /// Same as the save above but leaves stock quantity and InStock untouched.
    /// </summary>
    public Task<ProductSummary> SavePriceBookProductPriceAsync(string productId, decimal unitPrice, bool taxable, bool priceLocked, string pricingMode, decimal? baseQuarts, decimal? basePrice, decimal? extraQuartPrice, CancellationToken cancellationToken) =>
        Task.FromResult(SaveProduct(productId, product => product with
        {
            Price = unitPrice,
            Taxable = taxable,
            PriceLocked = priceLocked,
            PriceConfigured = true,
            PricingMode = pricingMode ?? "",
            BaseQuarts = baseQuarts,
            BasePrice = basePrice,
            ExtraQuartPrice = extraQuartPrice
        }));

    /// <summary>
    /// A product already sold is archived (kept for history) rather than deleted.
    /// </summary>
    public Task<PriceBookProductMutationResult> DeletePriceBookProductAsync(string productId, CancellationToken cancellationToken)
    {
        // Counts orders, not lines, that hold the product, and does so before the removal so the
        // count still sees the product id.
        var sold = orders.Values.Count(order => order.Lines.Any(line => line.ProductReference == productId));
        // The product leaves the catalog list in both cases. The sold count only decides the
        // result's two flags (sold == 0 and sold > 0), its count and its message.
        if (catalog.RemoveAll(product => product.Id == productId) == 0)
        {
            throw new InvalidOperationException("The product was not found.");
        }

        CatalogChanged();
        return Task.FromResult(new PriceBookProductMutationResult(productId, sold == 0, sold > 0, sold, sold > 0 ? "Product archived; its sales history is kept." : "Product deleted."));
    }

    public Task<ServiceCategoryDisplayResult> SetServiceCategoryDisplayAsync(string category, string displayName, bool hidden, CancellationToken cancellationToken)
    {
        var row = FindCategory(category);
        // A blank or null display name clears the override, so the card falls back to Title.
        row.DisplayName = (displayName ?? "").Trim();
        // Only the service screen list honours this flag; the price book keeps showing the row.
        row.Hidden = hidden;
        CatalogChanged();
        return Task.FromResult(new ServiceCategoryDisplayResult(row.Id, FirstText(row.DisplayName, row.Title), row.Hidden, "Service category saved."));
    }

    /// <summary>
    /// Always a new entry, taxable and without an icon.
    /// </summary>
    public Task<CustomServiceEntryResult> CreateCustomServiceEntryAsync(string parentCategoryId, bool isParent, string name, decimal price, CancellationToken cancellationToken) =>
        SavePriceBookEntryAsync("", parentCategoryId, isParent, name, price, true, "", cancellationToken);

    /// <summary>
    /// A parent entry is a service category; any other entry is a priced service inside its
    /// parent. An empty entry id makes a new one.
    /// </summary>
    public Task<CustomServiceEntryResult> SavePriceBookEntryAsync(string entryId, string parentCategoryId, bool isParent, string name, decimal price, bool taxable, string iconKey, CancellationToken cancellationToken)
    {
        // The name is checked before any id is drawn, so a rejected save uses no number.
        var title = (name ?? "").Trim();
        if (title.Length == 0)
        {
            throw new InvalidOperationException("Enter the service name.");
        }

        var parent = (parentCategoryId ?? "").Trim();
        // A new id takes the next number after "custom_" for a category or "owner_catalog:" for a
        // service; if that number is 7, a new category is "custom_7". An existing id is only
        // trimmed.
        var id = string.IsNullOrWhiteSpace(entryId) ? (isParent ? "custom_" : "owner_catalog:") + NextId() : entryId.Trim();
        if (isParent)
        {
            // Matched exactly, case included, unlike FindCategory. A differently cased id
            // therefore adds a second category.
            var category = categories.FirstOrDefault(row => row.Id == id);
            if (category is null)
            {
                categories.Add(category = new MockCategory { Id = id, Title = title, ParentId = parent, Custom = true });
            }

            // On an existing category only title, icon, direct price and tax flag change. Parent
            // and the custom flag stay as created.
            category.Title = title;
            category.IconKey = (iconKey ?? "").Trim();
            category.DirectPrice = price;
            category.DirectTaxable = taxable;
        }
        else
        {
            // The service record is rebuilt whole from the arguments, so fields set earlier by a
            // price save, such as the price lock or pricing mode, are reset. Its Category and
            // custom category id are both the parent, which is how InCategory(parent) lists it.
            var service = Product(id, title, parent, price) with
            {
                Taxable = taxable,
                CustomServiceCategoryId = parent,
                CustomServiceParentId = parent,
                CustomServiceNodeType = "service",
                PriceBookIconKey = (iconKey ?? "").Trim(),
                PriceBookManualEntry = true
            };
            // Product ids match exactly. An existing service keeps its place in the list; a new
            // one goes at the end.
            var index = catalog.FindIndex(product => product.Id == id);
            if (index < 0)
            {
                catalog.Add(service);
            }
            else
            {
                catalog[index] = service;
            }
        }

        CatalogChanged();
        // The result echoes the trimmed icon key and the parent as given, even when an existing
        // category kept another parent.
        return Task.FromResult(new CustomServiceEntryResult(id, parent, isParent, title, price, false, "Price book entry saved.", (iconKey ?? "").Trim()));
    }

    /// <summary>
    /// Disabling a custom category that was never sold deletes it; any other is only switched off.
    /// </summary>
    public Task<PriceBookCategoryMutationResult> ChangePriceBookCategoryStateAsync(string category, bool enable, CancellationToken cancellationToken)
    {
        // Throws for an unknown category before orders are scanned.
        var row = FindCategory(category);
        // An order counts once when any line is filed under the category or sells one of its
        // products.
        var sold = orders.Values.Count(order => order.Lines.Any(line =>
            string.Equals(line.Category, row.Id, StringComparison.OrdinalIgnoreCase)
            || InCategory(row.Id).Any(product => product.Id == line.ProductReference)));
        // Only disabling a custom category with no sales deletes it; seeded categories and sold
        // ones are only switched off.
        var deleted = !enable && row.Custom && sold == 0;
        if (deleted)
        {
            // Removes the row and the categories whose parent is this row, then the services filed
            // under the row itself. Services filed under a removed child category are not removed
            // by this step.
            categories.RemoveAll(candidate => candidate == row || candidate.ParentId == row.Id);
            catalog.RemoveAll(product => product.CustomServiceCategoryId == row.Id);
        }
        else
        {
            // Enabling also lands here, and it never recreates a deleted category.
            row.Enabled = enable;
        }

        CatalogChanged();
        return Task.FromResult(new PriceBookCategoryMutationResult(row.Id, deleted, enable, sold, deleted ? "Category deleted." : enable ? "Category enabled." : "Category disabled."));
    }

    public Task<PriceBookSetupVisibilityResult> SetPriceBookSetupVisibilityAsync(string category, bool hidden, CancellationToken cancellationToken)
    {
        var row = FindCategory(category);
        // Changes which view the row belongs to when categories are moved, and the
        // HiddenFromPriceBookSetup flag on its card.
        row.SetupHidden = hidden;
        CatalogChanged();
        return Task.FromResult(new PriceBookSetupVisibilityResult(row.Id, hidden, hidden ? "Hidden from setup." : "Shown in setup."));
    }

    /// <summary>
    /// "up" or "down" swaps the category with its neighbour among the categories of the same view
    /// (hidden from setup or not).
    /// </summary>
    public Task<PriceBookCategoryOrderResult> MovePriceBookCategoryAsync(string category, string direction, bool hiddenView, CancellationToken cancellationToken)
    {
        var row = FindCategory(category);
        // The view keeps full-list order, so neighbours in the view may be far apart in the list.
        var view = categories.Where(candidate => candidate.SetupHidden == hiddenView).ToList();
        var position = view.IndexOf(row);
        // Any direction other than "up" (any case) moves the category down.
        var target = string.Equals(direction, "up", StringComparison.OrdinalIgnoreCase) ? position - 1 : position + 1;
        // Position is -1 when the row belongs to the other view, which ends here like a move past
        // either end, with nothing changed and no cache notice.
        if (position < 0 || target < 0 || target >= view.Count)
        {
            return Task.FromResult(new PriceBookCategoryOrderResult(row.Id, direction, false, "The category is already at that end."));
        }

        // For example, with list [a, x, b] where x is in the other view, moving b up swaps b with
        // a, giving [b, x, a], and x keeps its place.
        var first = categories.IndexOf(row);
        var second = categories.IndexOf(view[target]);
        (categories[first], categories[second]) = (categories[second], categories[first]);
        CatalogChanged();
        return Task.FromResult(new PriceBookCategoryOrderResult(row.Id, direction, true, "Category moved."));
    }

    public Task<PriceBookServiceChargeSaveResult> SavePriceBookServiceChargesAsync(IReadOnlyCollection<PriceBookServiceChargeUpdate> charges, CancellationToken cancellationToken)
    {
        var updated = 0;
        foreach (var charge in charges)
        {
            // Matched ignoring case but not trimmed. An unknown id adds a plain, non-custom
            // category titled with the id itself.
            var row = categories.FirstOrDefault(candidate => string.Equals(candidate.Id, charge.Category, StringComparison.OrdinalIgnoreCase));
            if (row is null)
            {
                categories.Add(row = new MockCategory { Id = charge.Category, Title = charge.Category });
            }

            row.DirectPrice = charge.UnitPrice;
            row.DirectTaxable = charge.Taxable;
            // The charge is also the category's product, so the service charge list and the
            // invoice find it.
            var product = Product("service_charge:" + row.Id, System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(row.Title.Replace('_', ' ')), row.Id, charge.UnitPrice) with { Taxable = charge.Taxable };
            // Removing then re-adding keeps one charge product per category and moves it to the
            // end of the catalog.
            catalog.RemoveAll(saved => saved.Id == product.Id);
            catalog.Add(product);
            // Counts every charge given, including repeats of the same category.
            updated++;
        }

        CatalogChanged();
        return Task.FromResult(new PriceBookServiceChargeSaveResult(updated, $"{updated} service charges saved."));
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased, so "House" and "house" both give "HOUSE", "Full
    /// Synthetic" gives "FULLSYNTHETIC", and null gives empty text.
    /// </summary>
    private static string BrandCode(string brand) =>
        new((brand ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// An oil pricing rule binds a brand and oil type (letters and digits only) and a grade.
    /// </summary>
    private static string OilRuleKey(string brand, string oilType, string? viscosity) =>
        string.Join('|', BrandCode(brand), BrandCode(oilType), ProductNavigationPolicy.NormalizeViscosity(viscosity));

    /// <summary>
    /// Offers one option per distinct brand name in the category, ignoring case and keeping the
    /// first spelling. Each option is marked selected when its code is among the chosen codes.
    /// </summary>
    private PreferredBrandSettings Brands(string category, string[] selected) =>
        new(
            1,
            TestLocationName,
            3,
            selected,
            InCategory(category)
                .Select(product => product.Brand)
                .Where(brand => brand.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(brand => new PreferredBrandOption(BrandCode(brand), brand, selected.Contains(BrandCode(brand))))
                .ToArray());

    /// <summary>
    /// Oil filter brands, the same codes that narrow the filter list.
    /// </summary>
    public Task<PreferredBrandSettings> GetPreferredBrandsAsync(CancellationToken cancellationToken) =>
        Task.FromResult(Brands("oil_filter", preferredBrandCodes));

    public Task<PreferredBrandSettings> SavePreferredBrandsAsync(IReadOnlyCollection<string> brandCodes, CancellationToken cancellationToken)
    {
        // Codes are normalized, and empty ones and duplicates are dropped before the first three
        // are kept in the order given, so ["house", "HOUSE", "x y"] becomes ["HOUSE", "XY"] and a
        // fourth code is silently ignored.
        preferredBrandCodes = brandCodes.Select(BrandCode).Where(code => code.Length > 0).Distinct().Take(3).ToArray();
        CatalogChanged();
        // Returns the stored choice re-read through Brands, so the caller sees what was kept.
        return GetPreferredBrandsAsync(cancellationToken);
    }

    /// <summary>
    /// Engine oil brands, kept apart from the filter brands.
    /// </summary>
    public Task<PreferredBrandSettings> GetOilPreferredBrandsAsync(CancellationToken cancellationToken) =>
        Task.FromResult(Brands("engine_oil", preferredOilBrandCodes));

    public Task<PreferredBrandSettings> SaveOilPreferredBrandsAsync(IReadOnlyCollection<string> brandCodes, CancellationToken cancellationToken)
    {
        // Follows the same rules as the filter brands: normalize, drop empties, remove duplicates
        // and keep the first three.
        preferredOilBrandCodes = brandCodes.Select(BrandCode).Where(code => code.Length > 0).Distinct().Take(3).ToArray();
        CatalogChanged();
        return GetOilPreferredBrandsAsync(cancellationToken);
    }

    public Task<OilPricingAdminSettings> GetOilPricingAdminAsync(CancellationToken cancellationToken)
    {
        // Read once so the brand, type and grade lists all come from the same snapshot of the
        // oils.
        var oils = InCategory("engine_oil").ToArray();
        // Each list is distinct ignoring case and keeps first spellings. The rules are copied into
        // a new array, so later saves do not change this answer.
        return Task.FromResult(new OilPricingAdminSettings(
            1,
            TestLocationName,
            oils.Select(product => product.Brand).Where(brand => brand.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(brand => new OilPricingTargetOption(BrandCode(brand), brand, "brand", "")).ToArray(),
            oils.Select(product => product.OilType).Where(type => type.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            oils.Select(product => product.Viscosity).Where(grade => grade.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            oilPricingRules.ToArray()));
    }

    /// <summary>
    /// Rule id 0 adds a rule; a rule for the same brand, type and grade is replaced.
    /// </summary>
    public Task<OilPricingAdminSettings> SaveOilPricingRuleAsync(int ruleId, string brandCode, string brandName, string oilType, string viscosity, string pricingMode, decimal perQuartPrice, decimal baseQuarts, decimal basePrice, decimal extraQuartPrice, bool taxable, bool active, CancellationToken cancellationToken)
    {
        // Any mode other than "base_plus_extra", ignoring case, including null, is saved as
        // per_quart.
        var mode = string.Equals(pricingMode, "base_plus_extra", StringComparison.OrdinalIgnoreCase) ? "base_plus_extra" : "per_quart";
        var key = OilRuleKey(brandCode, oilType, viscosity);
        // First looks for the rule with this id, then for one with the same key. When only the key
        // matches, that rule is replaced and keeps its id.
        var existing = oilPricingRules.FirstOrDefault(rule => rule.Id == ruleId)
            ?? oilPricingRules.FirstOrDefault(rule => OilRuleKey(rule.BrandCode, rule.OilType, rule.Viscosity) == key);
        if (existing is not null)
        {
            // Removal then Add puts the saved rule last, which matters to Oils when two rules
            // share a key.
            oilPricingRules.Remove(existing);
        }

        // The brand code is stored trimmed but not coded; matching codes it through OilRuleKey
        // anyway.
        oilPricingRules.Add(new OilPricingRuleSummary(
            existing?.Id ?? NextId(),
            (brandCode ?? "").Trim(),
            (brandName ?? "").Trim(),
            (oilType ?? "").Trim(),
            ProductNavigationPolicy.NormalizeViscosity(viscosity),
            mode,
            perQuartPrice,
            baseQuarts,
            basePrice,
            extraQuartPrice,
            taxable,
            active,
            mode == "base_plus_extra"
                ? $"Metric: {basePrice:C} up to {baseQuarts:0.##} qt + {extraQuartPrice:C}/extra qt"
                : $"{perQuartPrice:C}/qt",
            Now()));
        CatalogChanged();
        // Returns the whole admin view so the caller sees every rule after the save.
        return GetOilPricingAdminAsync(cancellationToken);
    }

    /// <summary>
    /// Built fresh on each call from the stored switches and sequence.
    /// </summary>
    public Task<StoreWorkflowSettings> GetStoreWorkflowSettingsAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new StoreWorkflowSettings
        {
            OneScreenOrder = oneScreenOrder,
            ShowCustomSticker = showCustomSticker,
            ForceCloseOpenOrdersOnShiftClose = ForceCloseOpenOrdersOnShiftClose,
            OilSelectionSequence = oilSelectionSequence,
            LocationPhone = "313-555-0100"
        });

    /// <summary>
    /// The store keeps the standard sticker oil codes.
    /// </summary>
    public Task<StickerOilMappingSettings> GetStickerOilMappingsAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new StickerOilMappingSettings());

    /// <summary>
    /// Like the other switches below, this changes only the stored flag and sends no cache notice.
    /// </summary>
    public Task<AutoPrintReceiptResult> SetOneScreenOrderAsync(bool enabled, CancellationToken cancellationToken)
    {
        oneScreenOrder = enabled;
        return Task.FromResult(new AutoPrintReceiptResult(enabled, enabled ? "One-screen order turned on." : "One-screen order turned off."));
    }

    public Task<AutoPrintReceiptResult> SetAutoPrintReceiptAsync(bool enabled, CancellationToken cancellationToken)
    {
        autoPrintReceipt = enabled;
        // The result reports the stored flag.
        return Task.FromResult(new AutoPrintReceiptResult(autoPrintReceipt, enabled ? "Receipts print automatically." : "Receipts print on request."));
    }

    public Task<AutoPrintReceiptResult> SetAutoPrintStickerAsync(bool enabled, CancellationToken cancellationToken)
    {
        autoPrintSticker = enabled;
        return Task.FromResult(new AutoPrintReceiptResult(autoPrintSticker, enabled ? "Stickers print automatically." : "Stickers print on request."));
    }

    public Task<AutoPrintReceiptResult> SetCustomStickerVisibilityAsync(bool enabled, CancellationToken cancellationToken)
    {
        showCustomSticker = enabled;
        return Task.FromResult(new AutoPrintReceiptResult(enabled, enabled ? "Custom sticker shown." : "Custom sticker hidden."));
    }

    public Task<OilSelectionSequenceResult> SetOilSelectionSequenceAsync(string sequence, CancellationToken cancellationToken)
    {
        // Null is stored as empty text.
        oilSelectionSequence = (sequence ?? "").Trim();
        return Task.FromResult(new OilSelectionSequenceResult(oilSelectionSequence, "Oil selection order saved."));
    }

    public Task<ReportCostSettings> SaveReportCostSettingsAsync(decimal laborCostPerHour, bool configured, CancellationToken cancellationToken)
    {
        // A negative labor cost is clamped to zero, so -5 is saved as 0.
        reportCostSettings = new ReportCostSettings(Math.Max(0m, laborCostPerHour), configured, "Report cost settings saved.");
        return Task.FromResult(reportCostSettings);
    }

    /// <summary>
    /// The first design asked for is a plain 2 x 1 inch label; each save is a new revision.
    /// </summary>
    public Task<StickerDesignSettings> GetStickerDesignAsync(CancellationToken cancellationToken) =>
        Task.FromResult(stickerDesign ??= new StickerDesignSettings(1, TestLocationName, 2.0, 1.0, 0.12, 0.05, 0.05, 0.05, 0.05, false, 0, ""));

    public Task<StickerDesignSettings> SaveStickerDesignAsync(StickerDesignSettings design, CancellationToken cancellationToken)
    {
        // Location and time are always replaced. The revision is one more than the stored
        // design's, or 1 when none has been read or saved yet; whatever the caller sent is
        // ignored.
        stickerDesign = design with
        {
            LocationId = 1,
            LocationName = TestLocationName,
            Revision = (stickerDesign?.Revision ?? 0) + 1,
            UpdatedAt = Now()
        };
        // Returns the stored design, so a following read gives the same object.
        return Task.FromResult(stickerDesign);
    }

    /// <summary>
    /// The shop's checklist is not set up in the isolated back office.
    /// </summary>
    public Task<InspectionChecklistSettings> GetInspectionChecklistAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new InspectionChecklistSettings([]));
}
