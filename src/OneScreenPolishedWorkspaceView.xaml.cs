/*
 * Turns the host window's action cards into a searchable, paged list of rows and shows them in one
 * of two modes. In root service mode the view filters by category and search terms and pages
 * locally, ten rows at a time. In guided mode the host's previous and next pager cards do the
 * paging, and the view shows at most the first ten matching rows. Once a host is set and the view
 * is loaded, changes to the host's cards, invoice lines or screen titles call RebuildRows. That
 * rebuilds the rows and category list and then calls ApplyFilters, which refreshes the visible
 * page, every derived binding and both page commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace MelreVo;

public static class OneScreenOrderPreferencePolicy
{
    /// <summary>
    /// A deployment preview override wins only in production live preview and only when it has a
    /// value. Otherwise, offline mode uses the offline override, which defaults to true, and online
    /// mode uses the server setting. Example: live preview with a null preview override, online,
    /// server false gives false.
    /// </summary>
    public static bool Resolve(bool serverEnabled, bool? offlineOverride, bool? deploymentPreviewOverride, bool isProductionLivePreview, bool isOffline)
    {
        if (isProductionLivePreview && deploymentPreviewOverride.HasValue)
        {
            return deploymentPreviewOverride.Value;
        }

        return isOffline ? offlineOverride ?? true : serverEnabled;
    }
}

public partial class OneScreenPolishedWorkspaceView : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Root-mode page size, also used for the first option number in guided product-search ranges.
    /// </summary>
    internal const int ServicePageSize = 10;
    /// <summary>
    /// Changing the host calls OnHostChanged, which moves event subscriptions from the old host to
    /// the new one.
    /// </summary>
    public static readonly DependencyProperty HostProperty =
        DependencyProperty.Register(nameof(Host), typeof(MainWindow), typeof(OneScreenPolishedWorkspaceView), new PropertyMetadata(null, OnHostChanged));
    private readonly RelayCommand previousPageCommand;
    private readonly RelayCommand nextPageCommand;
    private readonly List<PolishedServiceRow> allRows = new();
    /// <summary>
    /// Page index is used only in root mode; guided mode reads the host's productPageIndex instead.
    /// </summary>
    private int pageIndex;
    /// <summary>
    /// Count of all rows that pass the filters, not only those on the current page.
    /// </summary>
    private int filteredRowCount;
    private string searchText = "";
    private string selectedCategory = "All Categories";
    private ActionCard? guidedPreviousCard;
    private ActionCard? guidedNextCard;
    /// <summary>
    /// Subscribe runs from both Loaded and OnHostChanged, so this flag stops handlers being
    /// attached twice.
    /// </summary>
    private bool subscribed;
    /// <summary>
    /// Screen the rows were last built for; when it changes, RebuildRows resets the page, category
    /// and search.
    /// </summary>
    private string activeScreen = "";

    public OneScreenPolishedWorkspaceView()
    {
        // The commands are created before InitializeComponent, so bindings evaluated while loading
        // XAML see non-null commands.
        previousPageCommand = new RelayCommand(_ => NavigatePage(-1), _ => CanNavigatePage(-1));
        nextPageCommand = new RelayCommand(_ => NavigatePage(1), _ => CanNavigatePage(1));
        InitializeComponent();
        Categories.Add("All Categories");
        Loaded += (_, _) => Subscribe();
        Unloaded += (_, _) => Unsubscribe();
    }

    public ObservableCollection<PolishedServiceRow> VisibleServiceRows { get; } = new();
    public ObservableCollection<string> Categories { get; } = new();
    public MainWindow? Host { get => (MainWindow?)GetValue(HostProperty); set => SetValue(HostProperty, value); }
    public ICommand PreviousPageCommand => previousPageCommand;
    public ICommand NextPageCommand => nextPageCommand;
    /// <summary>
    /// With no host, the view behaves as root service mode.
    /// </summary>
    public bool IsRootServiceMode => Host is null || ModernOneScreenNavigationPolicy.IsRootScreen(Host.currentScreen);
    public Visibility RootCategoryFilterVisibility => IsRootServiceMode ? Visibility.Visible : Visibility.Collapsed;
    public Visibility GuidedNavigationVisibility => !IsRootServiceMode ? Visibility.Visible : Visibility.Collapsed;
    public string WorkspaceTitle => IsRootServiceMode ? "Services" : FirstNonBlank(Host?.ScreenTitle, "Select an option");
    public string WorkspaceSubtitle => IsRootServiceMode ? "Select a service to add to the invoice" : FirstNonBlank(Host?.ScreenSubtitle, "Choose an option to continue.");
    public string WorkspaceBreadcrumb => IsRootServiceMode ? "" : "Services  ›  " + FirstNonBlank(Host?.HeaderTitle, "Service") + "  ›  " + WorkspaceTitle;
    public string SearchAutomationName => IsRootServiceMode ? "Search services" : "Search " + WorkspaceTitle;
    public string FirstColumnHeader => IsRootServiceMode ? "SERVICE" : "OPTION";
    public string ThirdColumnHeader => IsRootServiceMode ? "CATEGORY" : "DETAIL";
    /// <summary>
    /// Example: 23 filtered rows give ceil(2.3) = 3 pages, and 0 rows still give 1 page.
    /// </summary>
    public int TotalPages => IsRootServiceMode ? Math.Max(1, (int)Math.Ceiling(filteredRowCount / (double)ServicePageSize)) : GuidedTotalPages();
    /// <summary>
    /// The shown page number is 1-based and comes from the local index in root mode or from the
    /// host's product page index in guided mode.
    /// </summary>
    public string PageText => !IsRootServiceMode && TotalPages == 1 ? "SELECT AN OPTION" : $"PAGE {((IsRootServiceMode ? pageIndex : Host?.productPageIndex ?? 0) + 1)} OF {TotalPages}";
    public string RangeText
    {
        get
        {
            if (filteredRowCount == 0)
            {
                return IsRootServiceMode ? "No services" : "No matching options";
            }

            if (IsRootServiceMode)
            {
                // Example: pageIndex 2 with 23 rows gives first 21 and last min(23, 30) = 23.
                var firstRoot = pageIndex * ServicePageSize + 1;
                var lastRoot = Math.Min(filteredRowCount, firstRoot + ServicePageSize - 1);
                return $"Services {firstRoot}–{lastRoot} of {filteredRowCount}";
            }

            if (Host is not null && ProductPageController.IsProductPageSearchScreen(Host.Host))
            {
                var total = ProductPageController.ProductVirtualItemCount(Host.Host);
                // Example: host page index 1 with 10 rows on the page and 40 in total gives
                // "Options 11–20 of 40".
                var first = Host.productPageIndex * ServicePageSize + 1;
                var last = Math.Min(total, first + filteredRowCount - 1);
                return $"Options {first}–{last} of {total}";
            }

            return filteredRowCount == 1 ? "1 available option" : $"{filteredRowCount} available options";
        }
    }

    public string SearchText
    {
        get => searchText;
        set
        {
            // Null becomes empty, and an unchanged value returns early with no refilter.
            var next = value ?? "";
            if (string.Equals(searchText, next, StringComparison.Ordinal)) return;
            searchText = next;
            OnPropertyChanged();
            // On guided product-search screens, the text is pushed to the host only when it
            // differs, so an equal value causes no host update.
            if (!IsRootServiceMode && Host is not null && ProductPageController.IsProductPageSearchScreen(Host.Host) && !string.Equals(Host.ProductPageSearchText, next, StringComparison.Ordinal))
            {
                Host.ProductPageSearchText = next;
            }
            // Resetting the page affects only root mode, because guided paging belongs to the
            // host.
            ApplyFilters(resetPage: true);
        }
    }

    public string SelectedCategory
    {
        get => selectedCategory;
        set
        {
            // A blank value falls back to the all-categories entry.
            var next = string.IsNullOrWhiteSpace(value) ? "All Categories" : value;
            if (string.Equals(selectedCategory, next, StringComparison.Ordinal)) return;
            selectedCategory = next;
            OnPropertyChanged();
            ApplyFilters(resetPage: true);
        }
    }

    public Visibility NoServiceMatchesVisibility => VisibleServiceRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    public event PropertyChangedEventHandler? PropertyChanged;

    private static void OnHostChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
    {
        var view = (OneScreenPolishedWorkspaceView)dependencyObject;
        // The old host comes from the event args, because Host already returns the new value here.
        view.Unsubscribe((MainWindow?)args.OldValue);
        view.Subscribe();
        view.RebuildRows();
    }

    private void Subscribe()
    {
        // Handlers attach only when a host exists and its one-screen service context is active.
        // OnHostChanged still rebuilds rows whether or not this attaches.
        if (subscribed || Host is null || !Host.ModernOneScreenServiceContextActive) return;
        Host.Cards.CollectionChanged += Cards_CollectionChanged;
        Host.InvoiceLines.CollectionChanged += InvoiceLines_CollectionChanged;
        Host.PropertyChanged += Host_PropertyChanged;
        subscribed = true;
        RebuildRows();
    }

    private void Unsubscribe() => Unsubscribe(Host);
    private void Unsubscribe(MainWindow? host)
    {
        // The subscribed flag belongs to the view, so detaching is skipped when nothing was
        // attached.
        if (!subscribed || host is null) return;
        host.Cards.CollectionChanged -= Cards_CollectionChanged;
        host.InvoiceLines.CollectionChanged -= InvoiceLines_CollectionChanged;
        host.PropertyChanged -= Host_PropertyChanged;
        subscribed = false;
    }

    private void Cards_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => RebuildRows();
    private void InvoiceLines_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => RebuildRows();
    /// <summary>
    /// Only these three property names trigger a rebuild; other host changes are ignored.
    /// </summary>
    private void Host_PropertyChanged(object? sender, PropertyChangedEventArgs e) { if (e.PropertyName is nameof(MainWindow.ScreenTitle) or nameof(MainWindow.ScreenSubtitle) or nameof(MainWindow.PolishedOneScreenWorkspaceVisibility)) RebuildRows(); }

    private void RebuildRows()
    {
        // Pager cards are cleared too, so a host without pager cards leaves both page commands
        // disabled in guided mode.
        allRows.Clear();
        guidedPreviousCard = null;
        guidedNextCard = null;
        if (Host is not null)
        {
            var screen = Host.currentScreen;
            var rootScreen = ModernOneScreenNavigationPolicy.IsRootScreen(screen);
            // On a screen change, the backing fields are set directly, which skips the setters'
            // ApplyFilters calls. The notifications are then raised by hand.
            if (!string.Equals(activeScreen, screen, StringComparison.Ordinal))
            {
                activeScreen = screen;
                pageIndex = 0;
                selectedCategory = "All Categories";
                // Guided product-search screens start from the host's current search text; every
                // other screen starts empty.
                searchText = !rootScreen && ProductPageController.IsProductPageSearchScreen(Host.Host) ? Host.ProductPageSearchText : "";
                OnPropertyChanged(nameof(SearchText));
                OnPropertyChanged(nameof(SelectedCategory));
            }
            // Root screens use the dedicated service-selection cards when there are any, and the
            // general card list otherwise.
            IEnumerable<ActionCard> cards = rootScreen && Host.serviceSelectionCards.Count > 0 ? Host.serviceSelectionCards : Host.Cards;
            var allCards = cards.ToArray();
            // Pager cards are kept for navigation but are left out of the rows below, along with
            // spacers and hidden cards.
            guidedPreviousCard = allCards.FirstOrDefault(ModernOneScreenNavigationPolicy.IsPreviousPager);
            guidedNextCard = allCards.FirstOrDefault(ModernOneScreenNavigationPolicy.IsNextPager);
            foreach (var card in allCards.Where(card => !card.IsLayoutSpacer && !ModernOneScreenNavigationPolicy.IsPagerCard(card) && card.CardVisibility == Visibility.Visible))
            {
                // In root mode the detail column holds a derived category. In guided mode it holds
                // the card's Meta, or a label based on the screen.
                var detail = rootScreen ? CategoryFor(card) : FirstNonBlank(card.Meta, GuidedDetail(screen));
                allRows.Add(new PolishedServiceRow(card, detail, ModernServiceSelectionPolicy.IsAdded(card, Host.InvoiceLines), rootScreen));
            }
        }
        // Categories are compared case-insensitively, so "Fees" and "fees" give one entry, and
        // they are sorted alphabetically.
        var categories = allRows.Select(row => row.Category)
            .Where(category => !string.IsNullOrWhiteSpace(category))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(category => category, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        Categories.Clear();
        Categories.Add("All Categories");
        foreach (var category in categories) Categories.Add(category);
        // If the selected category no longer exists, the setter resets it and filters with a page
        // reset, and the call below then filters once more.
        if (!Categories.Contains(SelectedCategory)) SelectedCategory = "All Categories";
        ApplyFilters(resetPage: false);
    }

    private void ApplyFilters(bool resetPage)
    {
        // Every space-separated term must appear somewhere in the row's search text, ignoring
        // case. Example: "oil 5w" keeps only rows that contain both "oil" and "5w".
        var searchTerms = SearchText.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var category = SelectedCategory;
        // The category test is skipped in guided mode, so only search terms narrow guided rows.
        var filtered = allRows.Where(row =>
            (!IsRootServiceMode || string.Equals(category, "All Categories", StringComparison.OrdinalIgnoreCase) || string.Equals(row.Category, category, StringComparison.OrdinalIgnoreCase)) &&
            searchTerms.All(term => row.SearchText.Contains(term, StringComparison.OrdinalIgnoreCase))).ToArray();
        filteredRowCount = filtered.Length;
        if (resetPage && IsRootServiceMode) pageIndex = 0;
        // The clamp keeps the page valid after the count shrinks: pageIndex 3 with only 2 pages
        // left becomes 1.
        if (IsRootServiceMode) pageIndex = Math.Clamp(pageIndex, 0, TotalPages - 1);
        VisibleServiceRows.Clear();
        foreach (var row in IsRootServiceMode ? filtered.Skip(pageIndex * ServicePageSize).Take(ServicePageSize) : filtered.Take(ServicePageSize))
            VisibleServiceRows.Add(row);
        // Every derived property is raised here, because each depends on the mode, the filtered
        // count or the page.
        foreach (var name in new[] { nameof(NoServiceMatchesVisibility), nameof(IsRootServiceMode), nameof(RootCategoryFilterVisibility), nameof(GuidedNavigationVisibility), nameof(WorkspaceTitle), nameof(WorkspaceSubtitle), nameof(WorkspaceBreadcrumb), nameof(SearchAutomationName), nameof(FirstColumnHeader), nameof(ThirdColumnHeader), nameof(TotalPages), nameof(PageText), nameof(RangeText) })
            OnPropertyChanged(name);
        // CanExecute depends on pageIndex and the pager cards, so both commands must be queried
        // again.
        previousPageCommand.RaiseCanExecuteChanged();
        nextPageCommand.RaiseCanExecuteChanged();
    }

    private void NavigatePage(int direction)
    {
        // Guided paging runs the host's pager card through CardCommand. Any resulting host changes
        // come back through the event handlers.
        if (!IsRootServiceMode)
        {
            var card = direction < 0 ? guidedPreviousCard : guidedNextCard;
            if (Host is not null && card is not null && Host.CardCommand.CanExecute(card)) Host.CardCommand.Execute(card);
            return;
        }

        // Math.Sign limits each move to one page, whatever the size of the direction value.
        var next = pageIndex + Math.Sign(direction);
        if (next < 0 || next >= TotalPages) return;
        pageIndex = next;
        ApplyFilters(resetPage: false);
    }

    private bool CanNavigatePage(int direction) => IsRootServiceMode
        ? direction < 0 ? pageIndex > 0 : pageIndex + 1 < TotalPages
        : direction < 0 ? guidedPreviousCard is not null : guidedNextCard is not null;

    private int GuidedTotalPages()
    {
        if (Host is null || !ProductPageController.IsProductPageSearchScreen(Host.Host)) return 1;
        // Math.Max(1, …) on the page size prevents division by zero, and the outer Max keeps at
        // least one page.
        return Math.Max(1, (int)Math.Ceiling(ProductPageController.ProductVirtualItemCount(Host.Host) / (double)Math.Max(1, ProductPageController.ProductPageSize(Host.Host))));
    }

    private static string CategoryFor(ActionCard card)
    {
        // Keywords are checked in order against the Id and Title, and the first match wins.
        // Example: "Oil Filter" lacks "oil change" but has "filter", so it becomes Filters.
        var value = card.Id + " " + card.Title;
        if (value.Contains("shop service fee", StringComparison.OrdinalIgnoreCase)) return "Fees";
        if (value.Contains("oil change", StringComparison.OrdinalIgnoreCase)) return "Oil Service";
        if (value.Contains("filter", StringComparison.OrdinalIgnoreCase)) return "Filters";
        if (value.Contains("wiper", StringComparison.OrdinalIgnoreCase)) return "Wiper Blades";
        if (value.Contains("pcv", StringComparison.OrdinalIgnoreCase) || value.Contains("emission", StringComparison.OrdinalIgnoreCase)) return "Emission Service";
        if (value.Contains("fluid", StringComparison.OrdinalIgnoreCase)) return "Fluid Service";
        // With no keyword match, the trimmed Meta is used, or "Service" when Meta is blank.
        return string.IsNullOrWhiteSpace(card.Meta) ? "Service" : card.Meta.Trim();
    }

    /// <summary>
    /// Label for the guided detail column when a card has no Meta; unknown screens get "Option".
    /// </summary>
    private static string GuidedDetail(string screen) => screen switch
    {
        "oil-viscosity" => "Viscosity",
        "oil-choices" => "Oil type",
        "oil-choice-viscosity" => "Viscosity",
        "oil-products" => "Oil product",
        "filter-products" => "Fitment",
        "service-products" => "Product",
        "quick-quarts" => "Quantity",
        _ => "Option"
    };

    /// <summary>
    /// Returns the first value that isn't blank, trimmed, or an empty string when every value is
    /// blank.
    /// </summary>
    private static string FirstNonBlank(params string?[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? "";
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// Category, IsAdded and ActionText are fixed when the row is built, while the other values are
/// read live from the card.
/// </summary>
public sealed class PolishedServiceRow
{
    public PolishedServiceRow(ActionCard card, string category, bool isAdded, bool rootScreen)
    {
        Card = card;
        Category = category;
        IsAdded = isAdded;
        ActionText = ModernOneScreenNavigationPolicy.ActionText(card, rootScreen, isAdded);
    }

    public ActionCard Card { get; }
    public string Title => Card.Title;
    public string Description => Card.Subtitle;
    public string Category { get; }
    public string? Icon => Card.Icon;
    public string? IconGeometry => Card.IconGeometry;
    public string IconFontFamily => Card.IconFontFamily;
    public Brush Accent => Card.Accent;
    public bool IsAdded { get; }
    /// <summary>
    /// A row can be added only when its card is enabled, it isn't already on the invoice, and the
    /// card is actionable.
    /// </summary>
    public bool CanAdd => Card.Enabled && !IsAdded && !ModernOneScreenNavigationPolicy.IsNonActionable(Card);
    public string ActionText { get; }
    /// <summary>
    /// Rows already added get "already added". Open or Next actions read "Open", and all other
    /// actions read "Select".
    /// </summary>
    public string AutomationName => IsAdded ? Title + " already added" : ActionText.StartsWith("Open", StringComparison.Ordinal) || ActionText.StartsWith("Next", StringComparison.Ordinal) ? "Open " + Title : "Select " + Title;
    /// <summary>
    /// Combined text that ApplyFilters searches; it includes the card's Meta even in root mode,
    /// where Meta may not be shown.
    /// </summary>
    public string SearchText => $"{Title} {Description} {Category} {Card.Meta}";
}
