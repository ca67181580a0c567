/*
 * Holds the state a Price Book screen binds to: a list of rows, status and summary text, counts,
 * loading, empty and error visibility, and the action cards on offer. Callers use it in pairs:
 * BeginRootLoading then ShowRoot for the directory, BeginCustomLoading then ShowCustom for one
 * custom category, or ShowReadOnly or ShowError alone. Each Begin method and ShowReadOnly calls
 * Reset first, which clears rows, counts, actions and the cached root categories. PriceBookRow
 * turns each ActionCard into a row's labels, colours and ordering flags. Computed properties have
 * no setters, so NotifyRowsChanged and NotifyState raise their change events.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows;

namespace MelreVo;

public sealed class PriceBookWorkspaceWorkflow : ObservableViewModel
{
    /// <summary>
    /// These starting texts show only until the first Begin or Show call replaces them.
    /// </summary>
    private string statusText = "Loading Price Book…";
    private string summaryText = "Reading enabled services and store pricing.";
    private bool isLoading;
    private bool hasError;
    /// <summary>
    /// Has no change event of its own; the metric labels that read it are refreshed by
    /// NotifyRowsChanged.
    /// </summary>
    private bool isCustomCategoryView;
    private string emptyTitle = "No entries in this category";
    private string emptyMessage = "Use the actions above to create a subcategory or priced item.";
    private int catalogCount;
    private int customCount;
    private int workflowCount;
    private ActionCard? createCategoryAction;
    private ActionCard? editCategoryAction;
    private ActionCard? createSubcategoryAction;
    private ActionCard? createItemAction;
    /// <summary>
    /// Caches every root category, hidden or not, so switching between the normal and hidden views
    /// re-renders without reloading.
    /// </summary>
    private readonly List<ActionCard> rootCategories = [];
    private bool showingHiddenCategories;

    public ObservableCollection<PriceBookRow> Rows { get; } = [];

    public string StatusText
    {
        get => statusText;
        private set => SetProperty(ref statusText, value);
    }

    public string SummaryText
    {
        get => summaryText;
        private set => SetProperty(ref summaryText, value);
    }

    public int CatalogCount
    {
        get => catalogCount;
        // CatalogCountText is computed from this count, so its change is raised here too.
        private set { if (SetProperty(ref catalogCount, value)) OnPropertyChanged(nameof(CatalogCountText)); }
    }

    public int CustomCount
    {
        get => customCount;
        private set { if (SetProperty(ref customCount, value)) OnPropertyChanged(nameof(CustomCountText)); }
    }

    public int WorkflowCount
    {
        get => workflowCount;
        private set { if (SetProperty(ref workflowCount, value)) OnPropertyChanged(nameof(WorkflowCountText)); }
    }

    public string CatalogCountText => CatalogCount.ToString("N0");
    public string CustomCountText => CustomCount.ToString("N0");
    public string WorkflowCountText => WorkflowCount.ToString("N0");

    public string EmptyTitle
    {
        get => emptyTitle;
        private set => SetProperty(ref emptyTitle, value);
    }

    public string EmptyMessage
    {
        get => emptyMessage;
        private set => SetProperty(ref emptyMessage, value);
    }

    /// <summary>
    /// In the custom view the primary metric is the row count. Otherwise it is the catalog count.
    /// In that view CustomCount counts priced items and WorkflowCount counts subcategories, to
    /// match the labels below.
    /// </summary>
    public string PrimaryMetricLabel => isCustomCategoryView ? "TOTAL ENTRIES" : "CATALOG PRICING";
    public string PrimaryMetricText => isCustomCategoryView ? Rows.Count.ToString("N0") : CatalogCountText;
    public string SecondaryMetricLabel => isCustomCategoryView ? "PRICED ITEMS" : "CUSTOM CATEGORIES";
    public string TertiaryMetricLabel => isCustomCategoryView ? "SUBCATEGORIES" : "WORKFLOW CATEGORIES";

    public bool IsLoading
    {
        get => isLoading;
        private set { if (SetProperty(ref isLoading, value)) NotifyState(); }
    }

    public bool HasError
    {
        get => hasError;
        private set { if (SetProperty(ref hasError, value)) NotifyState(); }
    }

    public Visibility LoadingVisibility => IsLoading ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The empty message shows only when nothing is loading, there is no error and there are no
    /// rows. For example, ShowReadOnly leaves zero rows and no error, so its message appears.
    /// </summary>
    public Visibility EmptyVisibility => IsLoading || HasError || Rows.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// An error stays hidden while loading, even if HasError is set.
    /// </summary>
    public Visibility ErrorVisibility => IsLoading || !HasError ? Visibility.Collapsed : Visibility.Visible;
    public Visibility RootActionVisibility => CreateCategoryAction is null ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Shares the root-view test, since CreateCategoryAction is set only by BeginRootLoading. The
    /// setter does not raise this property, so it is refreshed through NotifyRowsChanged.
    /// </summary>
    public Visibility HiddenCategoriesActionVisibility => CreateCategoryAction is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility CustomActionVisibility => EditCategoryAction is null ? Visibility.Collapsed : Visibility.Visible;
    public bool ShowingHiddenCategories => showingHiddenCategories;
    /// <summary>
    /// Counts across all cached root categories, not just the rows on screen, so the button total
    /// stays right in either view.
    /// </summary>
    public int HiddenCategoryCount => rootCategories.Count(category => category.HiddenFromPriceBookSetup);
    /// <summary>
    /// With three hidden categories in the normal view this reads "Hidden Categories (3)".
    /// </summary>
    public string HiddenCategoriesActionText => ShowingHiddenCategories ? "Back to Price Book" : $"Hidden Categories ({HiddenCategoryCount:N0})";

    public ActionCard? CreateCategoryAction
    {
        get => createCategoryAction;
        private set { if (SetProperty(ref createCategoryAction, value)) OnPropertyChanged(nameof(RootActionVisibility)); }
    }

    public ActionCard? EditCategoryAction
    {
        get => editCategoryAction;
        private set { if (SetProperty(ref editCategoryAction, value)) OnPropertyChanged(nameof(CustomActionVisibility)); }
    }

    public ActionCard? CreateSubcategoryAction
    {
        get => createSubcategoryAction;
        private set => SetProperty(ref createSubcategoryAction, value);
    }

    public ActionCard? CreateItemAction
    {
        get => createItemAction;
        private set => SetProperty(ref createItemAction, value);
    }

    /// <summary>
    /// Reset runs first, so no custom-view actions or old rows carry over. Only
    /// CreateCategoryAction is set, which makes the root and hidden-category actions visible.
    /// </summary>
    public void BeginRootLoading(ActionCard createCategory)
    {
        Reset();
        isCustomCategoryView = false;
        EmptyTitle = "No Price Book categories";
        EmptyMessage = "Create a category or enable a service category for this location.";
        CreateCategoryAction = createCategory;
        StatusText = "Loading enabled categories…";
        SummaryText = "Reading the same categories available on the service screen.";
        IsLoading = true;
    }

    /// <summary>
    /// Replaces the cache and always returns to the non-hidden view.
    /// </summary>
    public void ShowRoot(IEnumerable<ActionCard> categories)
    {
        rootCategories.Clear();
        rootCategories.AddRange(categories);
        showingHiddenCategories = false;
        RenderRootRows();
    }


    /// <summary>
    /// Does nothing outside the root view, where CreateCategoryAction is null.
    /// </summary>
    public void ToggleHiddenCategories()
    {
        if (CreateCategoryAction is null) return;
        showingHiddenCategories = !showingHiddenCategories;
        RenderRootRows();
    }

    /// <summary>
    /// Does nothing if the hidden view is already showing, so repeated calls do not re-render.
    /// </summary>
    public void ShowHiddenCategories()
    {
        if (CreateCategoryAction is null || ShowingHiddenCategories) return;
        showingHiddenCategories = true;
        RenderRootRows();
    }

    private void RenderRootRows()
    {
        Rows.Clear();
        // Normal view keeps categories not hidden; hidden view keeps only hidden ones.
        var visibleCategories = rootCategories.Where(category => category.HiddenFromPriceBookSetup == ShowingHiddenCategories).ToArray();
        for (var index = 0; index < visibleCategories.Length; index++)
        {
            // Positions are 1-based, and only inner rows can move both ways. With three
            // categories: #1 (down only), #2 (both), #3 (up only). A single row can move neither
            // way.
            Rows.Add(PriceBookRow.FromRoot(visibleCategories[index], index + 1, index > 0, index < visibleCategories.Length - 1));
        }
        // SourceKey values come from PriceBookRow.FromRoot. Only displayed rows are counted, so
        // the hidden view counts hidden categories alone.
        CatalogCount = Rows.Count(row => row.SourceKey == "catalog");
        CustomCount = Rows.Count(row => row.SourceKey == "custom");
        WorkflowCount = Rows.Count(row => row.SourceKey == "workflow");
        EmptyTitle = ShowingHiddenCategories ? "No hidden categories" : "No Price Book categories";
        EmptyMessage = ShowingHiddenCategories
            ? "Categories hidden from this setup screen will appear here so they can be restored."
            : "Create a category or restore one from Hidden Categories.";
        // One row gives "1 Price Book section"; any other count adds "s".
        StatusText = ShowingHiddenCategories
            ? $"Hidden categories · {Rows.Count:N0} section{(Rows.Count == 1 ? string.Empty : "s")}"
            : $"{Rows.Count:N0} Price Book section{(Rows.Count == 1 ? string.Empty : "s")}";
        SummaryText = ShowingHiddenCategories
            ? "These categories are hidden only from Price Book setup. Their POS service-screen availability is unchanged."
            : "Related service fees are grouped for editing. Use Hide from setup to simplify this directory without changing the POS.";
        // Clearing IsLoading raises the visibility properties, then NotifyRowsChanged refreshes
        // those that depend on the new Rows.
        IsLoading = false;
        NotifyRowsChanged();
    }

    /// <summary>
    /// The category card supplies only the title. CreateCategoryAction stays null after Reset, so
    /// the root and hidden-category actions collapse.
    /// </summary>
    public void BeginCustomLoading(ActionCard category, ActionCard edit, ActionCard createSubcategory, ActionCard createItem)
    {
        Reset();
        isCustomCategoryView = true;
        EmptyTitle = "No entries in this category";
        EmptyMessage = "Use the actions above to create a subcategory or priced item.";
        EditCategoryAction = edit;
        CreateSubcategoryAction = createSubcategory;
        CreateItemAction = createItem;
        StatusText = "Loading " + category.Title + "…";
        SummaryText = "Reading this category's subcategories and priced items.";
        IsLoading = true;
    }

    /// <summary>
    /// Does not call Reset, so the actions set by BeginCustomLoading stay, and CatalogCount stays
    /// at the zero Reset gave it.
    /// </summary>
    public void ShowCustom(ActionCard category, IEnumerable<ActionCard> entries)
    {
        Rows.Clear();
        foreach (var entry in entries) Rows.Add(PriceBookRow.FromCustom(entry));
        CustomCount = Rows.Count(row => row.SourceKey == "custom-item");
        WorkflowCount = Rows.Count(row => row.SourceKey == "custom-category");
        // One row gives "entry"; any other count, zero included, gives "entries".
        StatusText = $"{category.Title} · {Rows.Count:N0} entr{(Rows.Count == 1 ? "y" : "ies")}";
        SummaryText = "Open a subcategory to browse deeper, or edit an item to update its text and price.";
        IsLoading = false;
        NotifyRowsChanged();
    }

    /// <summary>
    /// Leaves Rows empty with no error, so only the empty title and message explain the category.
    /// Reset has cleared every action card.
    /// </summary>
    public void ShowReadOnly(ActionCard category)
    {
        Reset();
        isCustomCategoryView = false;
        EmptyTitle = "No reusable price list";
        EmptyMessage = category.Title + " is driven by its vehicle specification or guided workflow. It remains enabled, but there are no reusable product prices to edit.";
        StatusText = category.Title;
        SummaryText = "This category is read-only inside Price Book. Use Back to return to the Price Book directory.";
        IsLoading = false;
        NotifyRowsChanged();
    }

    /// <summary>
    /// Does not call Reset, so action cards and counts from the earlier state remain. The error
    /// panel appears once IsLoading is false.
    /// </summary>
    public void ShowError(string message)
    {
        Rows.Clear();
        HasError = true;
        IsLoading = false;
        StatusText = "Price Book unavailable";
        SummaryText = message;
        NotifyRowsChanged();
    }

    /// <summary>
    /// Each setter here raises its own events. The final NotifyRowsChanged covers the computed
    /// properties those setters do not.
    /// </summary>
    private void Reset()
    {
        Rows.Clear();
        HasError = false;
        IsLoading = false;
        CatalogCount = 0;
        CustomCount = 0;
        WorkflowCount = 0;
        CreateCategoryAction = null;
        EditCategoryAction = null;
        CreateSubcategoryAction = null;
        CreateItemAction = null;
        // With the cache empty, HiddenCategoryCount is zero outside the root view.
        rootCategories.Clear();
        showingHiddenCategories = false;
        NotifyRowsChanged();
    }

    /// <summary>
    /// These properties read Rows.Count, the view mode or the cache, so they must be raised by hand
    /// after any of these changes.
    /// </summary>
    private void NotifyRowsChanged()
    {
        OnPropertyChanged(nameof(EmptyVisibility));
        OnPropertyChanged(nameof(PrimaryMetricLabel));
        OnPropertyChanged(nameof(PrimaryMetricText));
        OnPropertyChanged(nameof(SecondaryMetricLabel));
        OnPropertyChanged(nameof(TertiaryMetricLabel));
        OnPropertyChanged(nameof(HiddenCategoryCount));
        OnPropertyChanged(nameof(HiddenCategoriesActionText));
        OnPropertyChanged(nameof(HiddenCategoriesActionVisibility));
    }

    /// <summary>
    /// Raised whenever IsLoading or HasError changes, since all three visibilities depend on both.
    /// </summary>
    private void NotifyState()
    {
        OnPropertyChanged(nameof(LoadingVisibility));
        OnPropertyChanged(nameof(EmptyVisibility));
        OnPropertyChanged(nameof(ErrorVisibility));
    }
}

/// <summary>
/// Read-only row built from one ActionCard. Its source classification is fixed at creation, while
/// title, icon and enabled state are read from the card on each get.
/// </summary>
public sealed class PriceBookRow
{
    /// <summary>
    /// Private, so rows come only from FromRoot or FromCustom. An orderPosition of 0 means the row
    /// has no position.
    /// </summary>
    private PriceBookRow(ActionCard action, string sourceKey, string sourceLabel, string priceText, string actionText, bool rootCategory, int orderPosition = 0, bool canMoveUp = false, bool canMoveDown = false)
    {
        Action = action;
        SourceKey = sourceKey;
        SourceLabel = sourceLabel;
        PriceText = priceText;
        ActionText = actionText;
        RootCategory = rootCategory;
        OrderPosition = orderPosition;
        CanMoveUp = canMoveUp;
        CanMoveDown = canMoveDown;
    }

    public ActionCard Action { get; }
    public string SourceKey { get; }
    public string SourceLabel { get; }
    public string PriceText { get; }
    public string ActionText { get; }
    public bool RootCategory { get; }
    public int OrderPosition { get; }
    /// <summary>
    /// Position 3 shows "#3"; custom rows keep position 0 and show nothing.
    /// </summary>
    public string OrderPositionText => OrderPosition > 0 ? $"#{OrderPosition}" : string.Empty;
    public bool CanMoveUp { get; }
    public bool CanMoveDown { get; }
    public Visibility OrderActionVisibility => RootCategory ? Visibility.Visible : Visibility.Collapsed;
    public string MoveUpAutomationName => "Move " + Title + " up";
    public string MoveDownAutomationName => "Move " + Title + " down";
    public bool IsAggregate => Action.IsPriceBookAggregate;
    public bool HiddenFromSetup => Action.HiddenFromPriceBookSetup;
    public bool Enabled => Action.Enabled;
    /// <summary>
    /// Grouped rows show "GROUPED" whatever their enabled state.
    /// </summary>
    public string StatusText => IsAggregate ? "GROUPED" : Enabled ? "ENABLED" : "DISABLED";
    /// <summary>
    /// Each read creates a new brush, picked with the same aggregate-then-enabled order as
    /// StatusText.
    /// </summary>
    public Brush StatusBackground => new SolidColorBrush(IsAggregate ? Color.FromRgb(224, 242, 254) : Enabled ? Color.FromRgb(220, 252, 231) : Color.FromRgb(241, 245, 249));
    public Brush StatusForeground => new SolidColorBrush(IsAggregate ? Color.FromRgb(3, 105, 161) : Enabled ? Color.FromRgb(21, 128, 61) : Color.FromRgb(100, 116, 139));
    /// <summary>
    /// Custom service categories offer Delete whether enabled or not; others toggle between Disable
    /// and Enable.
    /// </summary>
    public string StateActionText => Action.CustomServiceCategory ? "Delete" : Enabled ? "Disable" : "Enable";
    public Brush StateActionBackground => new SolidColorBrush(Enabled ? Color.FromRgb(255, 247, 237) : Color.FromRgb(236, 253, 245));
    public Brush StateActionForeground => new SolidColorBrush(Enabled ? Color.FromRgb(194, 65, 12) : Color.FromRgb(13, 148, 136));
    /// <summary>
    /// Hidden for grouped rows, and for rows below the root unless the card is a custom service
    /// category.
    /// </summary>
    public Visibility StateActionVisibility => IsAggregate || (!RootCategory && !Action.CustomServiceCategory) ? Visibility.Collapsed : Visibility.Visible;
    public string SetupVisibilityActionText => HiddenFromSetup ? "Show in setup" : "Hide from setup";
    public Visibility SetupVisibilityActionVisibility => RootCategory ? Visibility.Visible : Visibility.Collapsed;
    public string Title => Action.Title;
    public string Subtitle => Action.Subtitle;
    public string Icon => Action.Icon;
    public string IconGeometry => Action.IconGeometry;
    public string IconFontFamily => Action.IconFontFamily;
    public Brush Accent => Action.Accent;
    /// <summary>
    /// Cards with no geometry show their icon text; any geometry shows the shape instead, never
    /// both.
    /// </summary>
    public Visibility IconTextVisibility => IconGeometry.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility IconGeometryVisibility => IconGeometry.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public string AutomationName => ActionText + " " + Title;

    /// <summary>
    /// Checks run in order: aggregate first, then custom service category, then Meta. A custom
    /// direct item shows its price in the current culture's currency format. Any Meta other than
    /// "CATALOG", in any letter case, counts as workflow.
    /// </summary>
    public static PriceBookRow FromRoot(ActionCard action, int orderPosition = 1, bool canMoveUp = false, bool canMoveDown = false)
    {
        if (action.IsPriceBookAggregate) return new PriceBookRow(action, "catalog", "SERVICE FEES", "4 charges", "Manage", true, orderPosition, canMoveUp, canMoveDown);
        if (action.CustomServiceCategory) return new PriceBookRow(action, "custom", action.DirectCustomItem ? "CUSTOM ITEM" : "CUSTOM CATEGORY", action.DirectCustomItem ? action.DirectItemPrice.ToString("C") : "Custom", action.DirectCustomItem ? "Edit" : "Open", true, orderPosition, canMoveUp, canMoveDown);
        var catalog = string.Equals(action.Meta, "CATALOG", StringComparison.OrdinalIgnoreCase);
        return new PriceBookRow(action, catalog ? "catalog" : "workflow", catalog ? "CATALOG" : "WORKFLOW", catalog ? "Managed" : "No price list", catalog ? "Manage" : "View", true, orderPosition, canMoveUp, canMoveDown);
    }

    /// <summary>
    /// Meta "CATEGORY", in any letter case, gives a subcategory row with a dash for price. Anything
    /// else is a priced item. These rows are not root, so their order and setup actions are
    /// collapsed.
    /// </summary>
    public static PriceBookRow FromCustom(ActionCard action)
    {
        var category = string.Equals(action.Meta, "CATEGORY", StringComparison.OrdinalIgnoreCase);
        return new PriceBookRow(action, category ? "custom-category" : "custom-item", category ? "SUBCATEGORY" : "CUSTOM ITEM", category ? "—" : action.DirectItemPrice.ToString("C"), category ? "Open" : "Edit", false);
    }
}
