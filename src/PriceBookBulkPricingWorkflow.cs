/*
 * Backs a bulk price-editing screen for a list of products, in either preferred-brand parts mode
 * or service-charge mode. A caller drives it through a lifecycle: BeginLoading clears everything
 * and shows loading, then ShowRows or ShowError ends the load, while BeginSaving/CompleteSaving
 * and BeginDeleting/CompleteDeleting bracket later operations. Each product becomes a
 * PriceBookEditablePriceRow that compares its edits against the values it was built from, and
 * every row change re-raises the workflow's computed state. Rows keeps every loaded row, and
 * FilteredRows is rebuilt from it by brand and search text whenever either filter changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MelreVo;

/// <summary>Bulk editor for preferred-brand parts or shared labor charges.</summary>
public sealed class PriceBookBulkPricingWorkflow : ObservableViewModel
{
    /// <summary>
    /// Sentinel first entry of BrandOptions meaning "no brand filter"; every comparison against it
    /// is case-insensitive.
    /// </summary>
    const string AllBrands = "All brands";

    /// <summary>
    /// Rows is the master list; FilteredRows only ever holds references taken from Rows, so an edit
    /// made through either list changes the same row object.
    /// </summary>
    public ObservableCollection<PriceBookEditablePriceRow> Rows { get; } = [];
    public ObservableCollection<PriceBookEditablePriceRow> FilteredRows { get; } = [];
    /// <summary>
    /// ClearRows and RefreshBrandOptions both re-add AllBrands as the first item after clearing, so
    /// the sentinel stays at the head of the list.
    /// </summary>
    public ObservableCollection<string> BrandOptions { get; } = [AllBrands];

    string titleText = "Category pricing";
    string summaryText = "Loading preferred-brand items…";
    string statusText = "Changes apply to future selections only.";
    string searchText = "";
    string selectedBrand = AllBrands;
    bool isLoading;
    bool isSaving;
    bool isDeleting;
    bool hasError;
    bool isServiceChargeMode;

    public string TitleText { get => titleText; private set => SetProperty(ref titleText, value); }
    public string SummaryText { get => summaryText; private set => SetProperty(ref summaryText, value); }
    public string StatusText { get => statusText; private set => SetProperty(ref statusText, value); }
    /// <summary>
    /// These four flags feed CanInteract and every visibility, so a real change re-raises all
    /// derived state through NotifyState.
    /// </summary>
    public bool IsLoading { get => isLoading; private set { if (SetProperty(ref isLoading, value)) NotifyState(); } }
    public bool IsSaving { get => isSaving; private set { if (SetProperty(ref isSaving, value)) NotifyState(); } }
    public bool IsDeleting { get => isDeleting; private set { if (SetProperty(ref isDeleting, value)) NotifyState(); } }
    public bool HasError { get => hasError; private set { if (SetProperty(ref hasError, value)) NotifyState(); } }
    public bool IsServiceChargeMode { get => isServiceChargeMode; private set => SetProperty(ref isServiceChargeMode, value); }
    public string SearchText
    {
        get => searchText;
        // Null becomes an empty string so the Length checks below never see null, and the rows are
        // refiltered only when the text actually changed.
        set { if (SetProperty(ref searchText, value ?? "")) ApplyFilters(); }
    }
    public string SelectedBrand
    {
        get => selectedBrand;
        // A blank or null selection falls back to AllBrands, which turns the brand filter off.
        set { var normalized = string.IsNullOrWhiteSpace(value) ? AllBrands : value; if (SetProperty(ref selectedBrand, normalized)) ApplyFilters(); }
    }

    /// <summary>
    /// Scans every row, not just the filtered ones, so edits hidden by the current filter are still
    /// counted.
    /// </summary>
    public int DirtyCount => Rows.Count(row => row.IsDirty);
    public bool CanInteract => !IsLoading && !IsSaving && !IsDeleting && !HasError;
    /// <summary>
    /// Saving does not require dirty rows; the caller can report that case through ShowNoChanges.
    /// </summary>
    public bool CanSave => CanInteract && Rows.Count > 0;
    /// <summary>
    /// Example: with 1 dirty row this reads "Save 1 Change", and with 3 it reads "Save 3 Changes".
    /// </summary>
    public string SaveText => IsSaving ? "Saving…"
        : DirtyCount == 0 ? "Save Changes"
        : $"Save {DirtyCount} Change{(DirtyCount == 1 ? "" : "s")}";

    public System.Windows.Visibility LoadingVisibility => IsLoading ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public System.Windows.Visibility ErrorVisibility => !IsLoading && HasError ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public System.Windows.Visibility EmptyVisibility => !IsLoading && !HasError && Rows.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public System.Windows.Visibility TableVisibility => !IsLoading && !HasError && Rows.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public System.Windows.Visibility FilterBarVisibility => !IsLoading && !HasError && !IsServiceChargeMode && Rows.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    /// <summary>
    /// A count above 2 means at least two real brands besides the sentinel; with a single brand the
    /// picker is hidden.
    /// </summary>
    public System.Windows.Visibility BrandFilterVisibility => BrandOptions.Count > 2 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public System.Windows.Visibility ClearFilterVisibility => SearchText.Length > 0 || !string.Equals(SelectedBrand, AllBrands, System.StringComparison.OrdinalIgnoreCase) ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public System.Windows.Visibility SearchPlaceholderVisibility => SearchText.Length == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    public System.Windows.Visibility NoMatchesVisibility => !IsLoading && !HasError && Rows.Count > 0 && FilteredRows.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    /// <summary>
    /// Example: with all 1234 rows visible this shows "1,234 items"; with 12 matches it shows "12
    /// of 1,234" (grouping follows the current culture).
    /// </summary>
    public string FilterCountText => FilteredRows.Count == Rows.Count ? $"{Rows.Count:N0} items" : $"{FilteredRows.Count:N0} of {Rows.Count:N0}";
    public string EmptyTitle => IsServiceChargeMode ? "No service charges available" : "No preferred-brand items";
    public string EmptyMessage => IsServiceChargeMode
        ? "Reload Price Book and try again."
        : "Choose preferred brands in Management, then reopen this category.";

    /// <summary>
    /// ClearRows runs before the mode flag changes, and the state properties are refreshed as
    /// HasError and IsLoading change.
    /// </summary>
    public void BeginLoading(string title, bool isServiceCharges)
    {
        IsSaving = false;
        IsDeleting = false;
        ClearRows();
        TitleText = title;
        IsServiceChargeMode = isServiceCharges;
        SummaryText = isServiceCharges
            ? "Edit the four location service charges together."
            : "Only products from this location's selected preferred brands are shown.";
        StatusText = "Loading Price Book items…";
        HasError = false;
        IsLoading = true;
    }

    /// <summary>
    /// Replaces the rows rather than merging them, and hooks each row so its edits refresh
    /// DirtyCount, SaveText and CanSave right away.
    /// </summary>
    public void ShowRows(IEnumerable<ProductSummary> products)
    {
        ClearRows();
        foreach (var product in products)
        {
            var row = new PriceBookEditablePriceRow(product, IsServiceChargeMode);
            row.PropertyChanged += (_, _) => NotifyState();
            Rows.Add(row);
        }

        // Brand options are rebuilt before filtering so that a selection missing from the new list
        // resets to AllBrands before any row is tested.
        RefreshBrandOptions();
        ApplyFilters();
        IsLoading = false;
        HasError = false;
        SummaryText = IsServiceChargeMode
            ? $"{Rows.Count} service charges · bulk edit price and tax settings"
            : $"{Rows.Count:N0} preferred-brand item{(Rows.Count == 1 ? "" : "s")} · edit several prices, then save once";
        StatusText = Rows.Count == 0
            ? EmptyMessage
            : "Inventory quantities are shown for reference and are never changed here.";
        NotifyState();
    }

    /// <summary>
    /// Writes the backing fields directly so that ApplyFilters runs once rather than once per
    /// setter, then raises both notifications itself.
    /// </summary>
    public void ClearFilters()
    {
        searchText = "";
        selectedBrand = AllBrands;
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(SelectedBrand));
        ApplyFilters();
    }

    /// <summary>
    /// Clearing the rows together with setting HasError makes ErrorVisibility the only visible
    /// state, and the message is shown as the status.
    /// </summary>
    public void ShowError(string message)
    {
        ClearRows();
        IsLoading = false;
        IsSaving = false;
        IsDeleting = false;
        HasError = true;
        StatusText = message;
        NotifyState();
    }

    /// <summary>
    /// IsSaving makes CanInteract, and therefore CanSave, false until CompleteSaving clears it; no
    /// row validation happens here.
    /// </summary>
    public void BeginSaving()
    {
        IsSaving = true;
        StatusText = "Saving Price Book changes…";
    }

    public void BeginDeleting(PriceBookEditablePriceRow row)
    {
        IsDeleting = true;
        StatusText = "Checking order history for " + row.Name + "…";
    }

    public void CompleteDeleting(string message)
    {
        IsDeleting = false;
        StatusText = message;
        NotifyState();
    }

    public void ShowNoChanges()
    {
        StatusText = "No Price Book changes to save.";
        NotifyState();
    }

    /// <summary>
    /// Example: savedCount 1 with no error gives "1 change saved for future selections.", and
    /// savedCount 2 with error "X" gives "2 saved. X".
    /// </summary>
    public void CompleteSaving(int savedCount, string? error = null)
    {
        IsSaving = false;
        StatusText = error is null
            ? $"{savedCount} change{(savedCount == 1 ? "" : "s")} saved for future selections."
            : $"{savedCount} saved. {error}";
        NotifyState();
    }

    /// <summary>
    /// The filter fields are reset without raising SearchText or SelectedBrand, and the closing
    /// NotifyState refreshes the filter-related visibilities.
    /// </summary>
    void ClearRows()
    {
        Rows.Clear();
        FilteredRows.Clear();
        BrandOptions.Clear();
        BrandOptions.Add(AllBrands);
        searchText = "";
        selectedBrand = AllBrands;
        NotifyState();
    }

    /// <summary>
    /// Brands are trimmed, blanks are dropped, and duplicates are removed case-insensitively while
    /// keeping the first spelling seen, then sorted; "Acme", "acme " and "" give one entry "Acme".
    /// In service-charge mode every Brand is "SERVICE", so the picker stays hidden.
    /// </summary>
    void RefreshBrandOptions()
    {
        BrandOptions.Clear();
        BrandOptions.Add(AllBrands);
        foreach (var brand in Rows.Select(row => row.Brand.Trim())
            .Where(brand => brand.Length > 0)
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .OrderBy(brand => brand, System.StringComparer.OrdinalIgnoreCase))
        {
            BrandOptions.Add(brand);
        }

        // Resets the field directly; the ApplyFilters call that follows in ShowRows raises the
        // filter state.
        if (!BrandOptions.Contains(selectedBrand, System.StringComparer.OrdinalIgnoreCase))
        {
            selectedBrand = AllBrands;
        }
    }

    void ApplyFilters()
    {
        // Splits the search into space-separated tokens; for example, "acme  12" gives "acme" and
        // "12".
        var tokens = SearchText.Split(' ', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        FilteredRows.Clear();
        foreach (var row in Rows)
        {
            if (!string.Equals(SelectedBrand, AllBrands, System.StringComparison.OrdinalIgnoreCase)
                && !string.Equals(row.Brand, SelectedBrand, System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var searchable = string.Join(' ', row.Brand, row.PartNumber, row.Name, row.Detail);
            // A row is kept when none of its tokens is missing from the joined brand, part number,
            // name and detail text, so an empty search keeps every row. For example, "acme 12"
            // matches brand "Acme" with part "1234".
            if (!tokens.Any(token => !searchable.Contains(token, System.StringComparison.OrdinalIgnoreCase)))
            {
                FilteredRows.Add(row);
            }
        }

        NotifyFilterState();
    }

    void NotifyFilterState()
    {
        OnPropertyChanged(nameof(FilterBarVisibility));
        OnPropertyChanged(nameof(BrandFilterVisibility));
        OnPropertyChanged(nameof(ClearFilterVisibility));
        OnPropertyChanged(nameof(SearchPlaceholderVisibility));
        OnPropertyChanged(nameof(NoMatchesVisibility));
        OnPropertyChanged(nameof(FilterCountText));
    }

    /// <summary>
    /// Every property listed here is computed on each read with no backing field, so it has to be
    /// raised explicitly whenever its inputs change.
    /// </summary>
    void NotifyState()
    {
        OnPropertyChanged(nameof(DirtyCount));
        OnPropertyChanged(nameof(CanInteract));
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(SaveText));
        OnPropertyChanged(nameof(LoadingVisibility));
        OnPropertyChanged(nameof(ErrorVisibility));
        OnPropertyChanged(nameof(EmptyVisibility));
        OnPropertyChanged(nameof(TableVisibility));
        NotifyFilterState();
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyMessage));
    }
}

/// <summary>
/// One editable price line that keeps the current price text, taxable flag and lock flag beside the
/// values it was loaded or last saved with, and reports IsDirty by comparing the two.
/// </summary>
public sealed class PriceBookEditablePriceRow : ObservableViewModel
{
    string priceText;
    bool taxable;
    bool priceLocked;
    decimal originalPrice;
    bool originalTaxable;
    bool originalPriceLocked;
    string errorText = "";

    public PriceBookEditablePriceRow(ProductSummary product, bool serviceCharge)
    {
        Product = product;
        IsServiceCharge = serviceCharge;
        // The price is formatted with two decimals in the current culture, so TryGetPrice reads it
        // back with the same separator and the row does not start dirty.
        priceText = product.Price.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture);
        taxable = product.Taxable;
        // Service charges are always locked and cannot be unlocked through CanEditPriceLock, and
        // the original lock is captured after this is forced so a new service row is not dirty.
        priceLocked = serviceCharge || product.PriceLocked;
        originalPrice = product.Price;
        originalTaxable = product.Taxable;
        originalPriceLocked = priceLocked;
    }

    public ProductSummary Product { get; }
    public bool IsServiceCharge { get; }
    /// <summary>
    /// Only non-service rows that are manual Price Book entries and marked deletable offer the
    /// delete action.
    /// </summary>
    public bool CanDeleteFromPriceBook => !IsServiceCharge && Product.PriceBookManualEntry && Product.PriceBookCanDelete;
    public System.Windows.Visibility DeleteVisibility => CanDeleteFromPriceBook ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    /// <summary>
    /// Replaces ':' and '_' in the id with '-', so id "a:b_c" ends in "a-b-c".
    /// </summary>
    public string DeleteAutomationId => "SyviDex.PriceBook.Bulk.Delete." + Product.Id.Replace(':', '-').Replace('_', '-');
    public string Name => Product.Name;
    public string Detail => Product.Detail;
    public string Brand => IsServiceCharge ? "SERVICE" : Product.Brand;
    public string PartNumber => Product.PartNumber;
    /// <summary>
    /// "0.##" drops trailing zeros, so 3.50 shows as "3.5 on hand" and 4 shows as "4 on hand".
    /// </summary>
    public string StockText => IsServiceCharge ? "Service charge" : $"{Product.StockQuantity:0.##} on hand";
    /// <summary>
    /// Every edit clears any row error and raises IsDirty, and the workflow's handler turns that
    /// into a full NotifyState.
    /// </summary>
    public string PriceText { get => priceText; set { if (SetProperty(ref priceText, value)) Changed(); } }
    public bool Taxable { get => taxable; set { if (SetProperty(ref taxable, value)) Changed(); } }
    public bool PriceLocked { get => priceLocked; set { if (SetProperty(ref priceLocked, value)) Changed(); } }
    public bool CanEditPriceLock => !IsServiceCharge;
    public string ErrorText
    {
        get => errorText;
        private set { if (SetProperty(ref errorText, value)) OnPropertyChanged(nameof(ErrorVisibility)); }
    }

    public System.Windows.Visibility ErrorVisibility => ErrorText.Length == 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    /// <summary>
    /// Text that cannot be parsed or is out of range counts as dirty, so the row reaches the save
    /// path where Validate can flag it.
    /// </summary>
    public bool IsDirty => !TryGetPrice(out var price) || price != originalPrice || Taxable != originalTaxable || PriceLocked != originalPriceLocked;

    public bool TryGetPrice(out decimal value)
    {
        var text = (PriceText ?? "").Trim().Replace("$", "", StringComparison.Ordinal);
        // Tries the current culture first, then invariant; text with a dot but no current-culture
        // decimal separator goes straight to invariant, so "12.50" still parses as 12.50 under a
        // culture that uses a comma decimal separator. Example: "$1,234.50" becomes 1234.50 once
        // the dollar sign is stripped.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        var dotIsDecimal = text.Contains('.') && !text.Contains(culture.NumberFormat.NumberDecimalSeparator, StringComparison.Ordinal);
        // A value that parses but lies outside the range 0 to 999,999.99 inclusive still fails,
        // for example -1 or 1,000,000.
        return ((!dotIsDecimal && decimal.TryParse(text, System.Globalization.NumberStyles.Number, culture, out value))
            || decimal.TryParse(text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value))
               && value >= 0m
               && value <= 999_999.99m;
    }

    /// <summary>
    /// Sets or clears ErrorText, which in turn drives this row's ErrorVisibility, and returns
    /// whether the price can be saved.
    /// </summary>
    public bool Validate()
    {
        if (TryGetPrice(out _))
        {
            ErrorText = "";
            return true;
        }

        ErrorText = "Enter $0.00–$999,999.99";
        return false;
    }

    /// <summary>
    /// Uses the saved values as the new originals so that IsDirty becomes false; the price is
    /// passed in, while taxable and lock are taken from the current edits.
    /// </summary>
    public void AcceptSaved(decimal price)
    {
        originalPrice = price;
        originalTaxable = Taxable;
        originalPriceLocked = PriceLocked;
        ErrorText = "";
        OnPropertyChanged(nameof(IsDirty));
    }

    public void MarkError(string message) => ErrorText = message;
    /// <summary>
    /// Editing clears the previous validation error and raises IsDirty.
    /// </summary>
    void Changed() { ErrorText = ""; OnPropertyChanged(nameof(IsDirty)); }
}
