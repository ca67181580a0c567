/*
 * Holds the Price Book screen state for three views: the root category directory, one custom
 * category's entries, and a read-only notice, plus an error state. Callers first use a
 * Begin…Loading method, which clears state, sets the empty-state text and installs the action
 * cards. They then call the matching Show… method, which fills Rows and the counts. The workflow
 * keeps the full root list, so hidden and visible categories can be switched without reloading,
 * and it raises change notifications by hand for every computed property. PriceBookRow turns each
 * ActionCard into the text, flags and brushes for one list row.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace MelreVo;

public sealed class PriceBookWorkspaceWorkflow : ObservableViewModel
{
    private string statusText = "Loading Price Book…";
    private string summaryText = "Reading enabled services and store pricing.";
    private int catalogCount;
    private int customCount;
    private int workflowCount;
    private bool isLoading;
    private bool hasError;
    /// <summary>
    /// Selects which label set and primary figure the metric properties return; it has no notifying
    /// setter, so NotifyRowsChanged must run after it changes before the view sees new labels.
    /// </summary>
    private bool isCustomCategoryView;
    private string emptyTitle = "No entries in this category";
    private string emptyMessage = "Use the actions above to create a subcategory or priced item.";
    private ActionCard? createCategoryAction;
    private ActionCard? editCategoryAction;
    private ActionCard? createSubcategoryAction;
    private ActionCard? createItemAction;
    /// <summary>
    /// Every root category passed to ShowRoot, hidden or not; RenderRootRows filters it on each
    /// render and HiddenCategoryCount counts across all of it.
    /// </summary>
    private readonly List<ActionCard> rootCategories = new();
    private bool showingHiddenCategories;

    public ObservableCollection<PriceBookRow> Rows { get; } = new();

    public string StatusText { get => statusText; private set => SetProperty(ref statusText, value); }
    public string SummaryText { get => summaryText; private set => SetProperty(ref summaryText, value); }
    /// <summary>
    /// Each count setter also raises its N0 text property, but only when the value actually
    /// changes.
    /// </summary>
    public int CatalogCount
    {
        get => catalogCount;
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
    public string EmptyTitle { get => emptyTitle; private set => SetProperty(ref emptyTitle, value); }
    public string EmptyMessage { get => emptyMessage; private set => SetProperty(ref emptyMessage, value); }
    public string PrimaryMetricLabel => isCustomCategoryView ? "TOTAL ENTRIES" : "CATALOG PRICING";
    /// <summary>
    /// In the custom view the primary figure is the row count itself; Rows changes do not raise
    /// this property, so it refreshes only through NotifyRowsChanged.
    /// </summary>
    public string PrimaryMetricText => isCustomCategoryView ? Rows.Count.ToString("N0") : CatalogCountText;
    public string SecondaryMetricLabel => isCustomCategoryView ? "PRICED ITEMS" : "CUSTOM CATEGORIES";
    public string TertiaryMetricLabel => isCustomCategoryView ? "SUBCATEGORIES" : "WORKFLOW CATEGORIES";
    /// <summary>
    /// IsLoading and HasError feed the three visibility properties, so each real change re-raises
    /// them through NotifyState.
    /// </summary>
    public bool IsLoading { get => isLoading; private set { if (SetProperty(ref isLoading, value)) NotifyState(); } }
    public bool HasError { get => hasError; private set { if (SetProperty(ref hasError, value)) NotifyState(); } }
    public Visibility LoadingVisibility => IsLoading ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// The empty panel shows only when nothing is loading, no error is set and there are no rows;
    /// loading also hides the error panel, so loading wins over error.
    /// </summary>
    public Visibility EmptyVisibility => IsLoading || HasError || Rows.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
    public Visibility ErrorVisibility => IsLoading || !HasError ? Visibility.Collapsed : Visibility.Visible;
    public Visibility RootActionVisibility => CreateCategoryAction is null ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Same condition as RootActionVisibility, but this property is raised only from
    /// NotifyRowsChanged, not from the CreateCategoryAction setter.
    /// </summary>
    public Visibility HiddenCategoriesActionVisibility => CreateCategoryAction is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility CustomActionVisibility => EditCategoryAction is null ? Visibility.Collapsed : Visibility.Visible;
    public bool ShowingHiddenCategories => showingHiddenCategories;
    /// <summary>
    /// Counts hidden categories across the whole stored root list, not only the rows currently
    /// shown.
    /// </summary>
    public int HiddenCategoryCount => rootCategories.Count(category => category.HiddenFromPriceBookSetup);
    /// <summary>
    /// In hidden mode the button offers the way back; otherwise it shows the hidden count, e.g.
    /// "Hidden Categories (2)".
    /// </summary>
    public string HiddenCategoriesActionText => ShowingHiddenCategories
        ? "Back to Price Book"
        : $"Hidden Categories ({HiddenCategoryCount:N0})";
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
    public ActionCard? CreateSubcategoryAction { get => createSubcategoryAction; private set => SetProperty(ref createSubcategoryAction, value); }
    public ActionCard? CreateItemAction { get => createItemAction; private set => SetProperty(ref createItemAction, value); }

    /// <summary>
    /// Starts the root view by clearing all previous state and then installing the create-category
    /// card, whose presence enables the hidden-categories toggle and root actions; Rows stay empty
    /// until ShowRoot.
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
    /// Replaces the stored root list and always returns to the non-hidden view before rendering.
    /// </summary>
    public void ShowRoot(IEnumerable<ActionCard> categories)
    {
        rootCategories.Clear();
        rootCategories.AddRange(categories);
        showingHiddenCategories = false;
        RenderRootRows();
    }

    /// <summary>
    /// Does nothing outside the root view, which is recognised by a non-null create-category card.
    /// </summary>
    public void ToggleHiddenCategories()
    {
        if (CreateCategoryAction is null)
            return;
        showingHiddenCategories = !showingHiddenCategories;
        RenderRootRows();
    }

    /// <summary>
    /// One-way switch to the hidden list; a call while hidden categories are already shown renders
    /// nothing.
    /// </summary>
    public void ShowHiddenCategories()
    {
        if (CreateCategoryAction is null || ShowingHiddenCategories)
            return;
        showingHiddenCategories = true;
        RenderRootRows();
    }

    private void RenderRootRows()
    {
        Rows.Clear();
        // The equality test picks exactly one group: only non-hidden categories normally, only
        // hidden ones in hidden mode.
        var visibleCategories = rootCategories
            .Where(category => category.HiddenFromPriceBookSetup == ShowingHiddenCategories)
            .ToArray();
        // Order numbers and move flags are relative to the filtered list: with three visible
        // categories the positions are 1, 2 and 3, the first row cannot move up and the last
        // cannot move down.
        for (var index = 0; index < visibleCategories.Length; index++)
        {
            Rows.Add(PriceBookRow.FromRoot(
                visibleCategories[index],
                index + 1,
                index > 0,
                index < visibleCategories.Length - 1));
        }
        // Keys come from PriceBookRow.FromRoot; aggregate service-fee rows use "catalog", so they
        // count toward CatalogCount.
        CatalogCount = Rows.Count(row => row.SourceKey == "catalog");
        CustomCount = Rows.Count(row => row.SourceKey == "custom");
        WorkflowCount = Rows.Count(row => row.SourceKey == "workflow");
        EmptyTitle = ShowingHiddenCategories ? "No hidden categories" : "No Price Book categories";
        EmptyMessage = ShowingHiddenCategories
            ? "Categories hidden from this setup screen will appear here so they can be restored."
            : "Create a category or restore one from Hidden Categories.";
        // Pluralises by row count: 1 gives "1 Price Book section" and 3 gives "3 Price Book
        // sections".
        StatusText = ShowingHiddenCategories
            ? $"Hidden categories · {Rows.Count:N0} section{(Rows.Count == 1 ? "" : "s")}"
            : $"{Rows.Count:N0} Price Book section{(Rows.Count == 1 ? "" : "s")}";
        SummaryText = ShowingHiddenCategories
            ? "These categories are hidden only from Price Book setup. Their POS service-screen availability is unchanged."
            : "Related service fees are grouped for editing. Use Hide from setup to simplify this directory without changing the POS.";
        IsLoading = false;
        // The counts are set before this call, so the metric text raised here reads the new
        // values.
        NotifyRowsChanged();
    }

    /// <summary>
    /// Starts one custom category view: Reset clears state, including the stored root list, then
    /// the edit, subcategory and item cards are installed; the custom metric labels reach the view
    /// at the next NotifyRowsChanged.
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
    /// Does not call Reset, so it relies on BeginCustomLoading having cleared state and installed
    /// the cards; CatalogCount stays at the zero set by that reset.
    /// </summary>
    public void ShowCustom(ActionCard category, IEnumerable<ActionCard> entries)
    {
        Rows.Clear();
        foreach (var entry in entries)
            Rows.Add(PriceBookRow.FromCustom(entry));
        // Keys come from PriceBookRow.FromCustom: items count under CustomCount, matching the
        // "PRICED ITEMS" label, and subcategories under WorkflowCount, matching "SUBCATEGORIES".
        CustomCount = Rows.Count(row => row.SourceKey == "custom-item");
        WorkflowCount = Rows.Count(row => row.SourceKey == "custom-category");
        // One row gives "entry"; any other count, including 0, gives "entries".
        StatusText = $"{category.Title} · {Rows.Count:N0} entr{(Rows.Count == 1 ? "y" : "ies")}";
        SummaryText = "Open a subcategory to browse deeper, or edit an item to update its text and price.";
        IsLoading = false;
        NotifyRowsChanged();
    }

    /// <summary>
    /// Leaves Rows empty and installs no action cards, so the empty panel carries the explanation
    /// and the action-bound visibilities stay collapsed.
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
    /// Unlike the Begin methods, this leaves the action cards and counts from the previous state in
    /// place; the passed message becomes the summary.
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
    /// Shared clearing step for every Begin method and ShowReadOnly; it leaves isCustomCategoryView
    /// alone, so each caller sets the mode afterwards.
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
        rootCategories.Clear();
        showingHiddenCategories = false;
        NotifyRowsChanged();
    }
    /// <summary>
    /// Raises every computed property that depends on Rows, the view mode or the root list, because
    /// changes to the ObservableCollection do not notify these properties.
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
    private void NotifyState()
    {
        OnPropertyChanged(nameof(LoadingVisibility));
        OnPropertyChanged(nameof(EmptyVisibility));
        OnPropertyChanged(nameof(ErrorVisibility));
    }
}

/// <summary>
/// Read-only row, built only through FromRoot or FromCustom; most display properties read through
/// to the wrapped ActionCard on each access, and each brush property creates a new brush per read.
/// </summary>
public sealed class PriceBookRow
{
    private PriceBookRow(
        ActionCard action,
        string sourceKey,
        string sourceLabel,
        string priceText,
        string actionText,
        bool rootCategory,
        int orderPosition = 0,
        bool canMoveUp = false,
        bool canMoveDown = false)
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
    /// Zero or negative positions, which every custom row has, give empty text; 3 gives "#3".
    /// </summary>
    public string OrderPositionText => OrderPosition <= 0 ? "" : $"#{OrderPosition}";
    public bool CanMoveUp { get; }
    public bool CanMoveDown { get; }
    /// <summary>
    /// Ordering buttons appear only on root rows.
    /// </summary>
    public Visibility OrderActionVisibility => RootCategory ? Visibility.Visible : Visibility.Collapsed;
    public string MoveUpAutomationName => "Move " + Title + " up";
    public string MoveDownAutomationName => "Move " + Title + " down";
    public bool IsAggregate => Action.IsPriceBookAggregate;
    public bool HiddenFromSetup => Action.HiddenFromPriceBookSetup;
    public bool Enabled => Action.Enabled;
    /// <summary>
    /// The aggregate flag takes precedence over the enabled flag.
    /// </summary>
    public string StatusText => IsAggregate ? "GROUPED" : Enabled ? "ENABLED" : "DISABLED";
    public Brush StatusBackground => IsAggregate
        ? new SolidColorBrush(Color.FromRgb(224, 242, 254))
        : Enabled ? new SolidColorBrush(Color.FromRgb(220, 252, 231)) : new SolidColorBrush(Color.FromRgb(241, 245, 249));
    public Brush StatusForeground => IsAggregate
        ? new SolidColorBrush(Color.FromRgb(3, 105, 161))
        : Enabled ? new SolidColorBrush(Color.FromRgb(21, 128, 61)) : new SolidColorBrush(Color.FromRgb(100, 116, 139));
    /// <summary>
    /// Custom service categories are deleted rather than toggled, whatever their enabled state.
    /// </summary>
    public string StateActionText => Action.CustomServiceCategory ? "Delete" : Enabled ? "Disable" : "Enable";
    public Brush StateActionBackground => Enabled
        ? new SolidColorBrush(Color.FromRgb(255, 247, 237))
        : new SolidColorBrush(Color.FromRgb(236, 253, 245));
    public Brush StateActionForeground => Enabled
        ? new SolidColorBrush(Color.FromRgb(194, 65, 12))
        : new SolidColorBrush(Color.FromRgb(13, 148, 136));
    /// <summary>
    /// Hidden on aggregate rows; on non-root rows it is shown only for custom service categories.
    /// </summary>
    public Visibility StateActionVisibility => IsAggregate || (!RootCategory && !Action.CustomServiceCategory)
        ? Visibility.Collapsed
        : Visibility.Visible;
    public string SetupVisibilityActionText => HiddenFromSetup ? "Show in setup" : "Hide from setup";
    public Visibility SetupVisibilityActionVisibility => RootCategory ? Visibility.Visible : Visibility.Collapsed;
    public string Title => Action.Title;
    public string Subtitle => Action.Subtitle;
    public string Icon => Action.Icon;
    public string IconGeometry => Action.IconGeometry;
    public string IconFontFamily => Action.IconFontFamily;
    public Brush Accent => Action.Accent;
    /// <summary>
    /// Exactly one of these two is visible: the text icon when the geometry is empty, the geometry
    /// otherwise.
    /// </summary>
    public Visibility IconTextVisibility => IconGeometry.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility IconGeometryVisibility => IconGeometry.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public string AutomationName => ActionText + " " + Title;

    /// <summary>
    /// Chooses the key, labels and button text in a fixed order: aggregate first, then custom
    /// service category, then Meta decides between catalog and workflow.
    /// </summary>
    public static PriceBookRow FromRoot(ActionCard action, int orderPosition = 1, bool canMoveUp = false, bool canMoveDown = false)
    {
        if (action.IsPriceBookAggregate)
            return new PriceBookRow(action, "catalog", "SERVICE FEES", "4 charges", "Manage", true, orderPosition, canMoveUp, canMoveDown);
        // A direct custom item shows its price as currency in the current culture and opens for
        // editing; otherwise the row is a custom category that opens.
        if (action.CustomServiceCategory)
            return new PriceBookRow(
                action,
                "custom",
                action.DirectCustomItem ? "CUSTOM ITEM" : "CUSTOM CATEGORY",
                action.DirectCustomItem ? action.DirectItemPrice.ToString("C") : "Custom",
                action.DirectCustomItem ? "Edit" : "Open",
                true,
                orderPosition,
                canMoveUp,
                canMoveDown);
        // Meta is compared ignoring case; any other value, including empty, falls to the workflow
        // branch.
        var catalog = string.Equals(action.Meta, "CATALOG", StringComparison.OrdinalIgnoreCase);
        return new PriceBookRow(
            action,
            catalog ? "catalog" : "workflow",
            catalog ? "CATALOG" : "WORKFLOW",
            catalog ? "Managed" : "No price list",
            catalog ? "Manage" : "View",
            true,
            orderPosition,
            canMoveUp,
            canMoveDown);
    }
    /// <summary>
    /// Builds rows inside a custom category: Meta "CATEGORY" in any case marks a subcategory and
    /// anything else a priced item; these rows are not root rows and get position 0, so the
    /// ordering and setup-visibility actions stay hidden.
    /// </summary>
    public static PriceBookRow FromCustom(ActionCard action)
    {
        var category = string.Equals(action.Meta, "CATEGORY", StringComparison.OrdinalIgnoreCase);
        return new PriceBookRow(
            action,
            category ? "custom-category" : "custom-item",
            category ? "SUBCATEGORY" : "CUSTOM ITEM",
            category ? "—" : action.DirectItemPrice.ToString("C"),
            category ? "Open" : "Edit",
            false);
    }
}
